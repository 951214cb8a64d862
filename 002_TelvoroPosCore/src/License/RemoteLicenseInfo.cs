using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.License
{
    /// <summary>注册机对本机的答复（状态查询 / 提交申请）。字符串字段不为 null。</summary>
    public class RemoteLicenseInfo
    {
        /// <summary>NONE / PENDING / APPROVED / REJECTED / REVOKED。</summary>
        public string Status = "";
        public string Message = "";
        /// <summary>服务商签发的授权码（核准后才有）。</summary>
        public string LicenseCode = "";
        /// <summary>DATED = 有到期日；PERPETUAL = 永久。</summary>
        public string Kind = "";
        public string ExpireAt = "";
        public string Phone = "";
        /// <summary>待服务商确认的新手机号。</summary>
        public string PendingPhone = "";
        /// <summary>续期申请时间；未申请续期为 ""。</summary>
        public string RenewAt = "";
        /// <summary>换号申请已被撤销。</summary>
        public bool ChangeCancelled;
        /// <summary>注册机首次见到本机的时间（epoch 毫秒），0 = 未知。</summary>
        public long FirstSeenMs;

        public bool Pending()
        {
            return "PENDING" == Status;
        }

        public bool ApprovedWithCode()
        {
            // Approved without a license code is treated like not approved, so Decide returns NONE
            // for it.
            return "APPROVED" == Status && LicenseCode.Length > 0;
        }

        public static RemoteLicenseInfo FromJson(JObject o)
        {
            RemoteLicenseInfo r = new RemoteLicenseInfo();
            // A null object yields all-empty fields. Status is then "", which matches none of the
            // listed states.
            if (o == null) return r;
            r.Status = LicenseInfo.Str(o, "status");
            r.Message = LicenseInfo.Str(o, "message");
            r.LicenseCode = LicenseInfo.Str(o, "licenseCode");
            r.Kind = LicenseInfo.Str(o, "kind");
            r.ExpireAt = LicenseInfo.Str(o, "expireAt");
            r.Phone = LicenseInfo.Str(o, "phone");
            r.PendingPhone = LicenseInfo.Str(o, "pendingPhone");
            r.RenewAt = LicenseInfo.Str(o, "renewAt");
            r.ChangeCancelled = o.Value<bool?>("changeCancelled") ?? false;
            // A missing value stays 0, which LicenseSync treats as unknown, and the trial
            // alignment is skipped.
            r.FirstSeenMs = o.Value<long?>("firstSeenMs") ?? 0;
            return r;
        }
    }
}
