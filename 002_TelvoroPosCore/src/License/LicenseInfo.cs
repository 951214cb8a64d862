/*
 * Plain data holder for the local license status returned by the API, filled by FromJson from the
 * response's data object; Str is also reused by the repository and by feedback parsing to read
 * string fields.
 */
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.License
{
    /// <summary>
    /// 客户端看到的本机授权状态（/api/license/status 的 data）。字符串字段不为 null。
    /// </summary>
    public class LicenseInfo
    {
        /// <summary>TRIAL / TRIAL_EXPIRED / LICENSED / LICENSED_EXPIRED / REVOKED。</summary>
        public string Status = "";
        public bool Usable;
        public string MachineCode = "";
        public string ShopName = "";
        /// <summary>展示用门店名（授权商家名优先，否则本机设置的门店名）。</summary>
        public string DisplayName = "";
        public string Phone = "";
        /// <summary>注册机地址（config.license_server）；"" = 未配置。</summary>
        public string ServerUrl = "";
        public string Message = "";
        public string ExpireAt = "";
        public string AppliedAt = "";
        public int TrialDaysLeft;
        public int UsedDays;
        public int MaxDevices;
        public int SiteDevices;
        public bool Perpetual;

        public bool Licensed()
        {
            // Exact match, so LICENSED_EXPIRED and the other statuses return false.
            return "LICENSED" == Status;
        }

        /// <summary>已提交过注册申请。</summary>
        public bool Applied()
        {
            // Any non-empty AppliedAt counts; its format is not checked.
            return AppliedAt.Length > 0;
        }

        public static LicenseInfo FromJson(JObject o)
        {
            LicenseInfo i = new LicenseInfo();
            // A null object yields the defaults: empty strings, false and zero.
            if (o == null) return i;
            i.Status = Str(o, "status");
            i.Usable = o.Value<bool?>("usable") ?? false;
            i.MachineCode = Str(o, "machineCode");
            i.ShopName = Str(o, "shopName");
            i.DisplayName = Str(o, "displayName");
            i.Phone = Str(o, "phone");
            i.ServerUrl = Str(o, "serverUrl");
            i.Message = Str(o, "message");
            i.ExpireAt = Str(o, "expireAt");
            i.AppliedAt = Str(o, "appliedAt");
            // Missing or null numeric and boolean fields fall back to 0 or false.
            i.TrialDaysLeft = o.Value<int?>("trialDaysLeft") ?? 0;
            i.UsedDays = o.Value<int?>("usedDays") ?? 0;
            i.MaxDevices = o.Value<int?>("maxDevices") ?? 0;
            i.SiteDevices = o.Value<int?>("siteDevices") ?? 0;
            i.Perpetual = o.Value<bool?>("perpetual") ?? false;
            return i;
        }

        internal static string Str(JObject o, string field)
        {
            JToken t = o[field];
            // Missing fields and JSON null both give ""; any other token goes through ToString, so
            // a number 5 becomes "5". Unlike LicenseService.Text, the result is not trimmed.
            return t == null || t.Type == JTokenType.Null ? "" : t.ToString();
        }
    }
}
