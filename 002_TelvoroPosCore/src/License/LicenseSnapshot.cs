/*
 * Holds one computed moment of the local license as returned by LicenseService.Status; only Usable
 * carries logic.
 */
namespace Telvoro.Pos.Core.License
{
    /// <summary>某一刻现算的授权状态（<see cref="LicenseService.Status"/> / Activate 的结果）。字符串字段不为 null。</summary>
    public class LicenseSnapshot
    {
        public LicenseStatus Status;
        public string MachineCode = "";
        /// <summary>已激活时取授权里的商家名，否则取本机填写的店铺名。</summary>
        public string ShopName = "";
        public string Phone = "";
        /// <summary>提交注册申请的时间；未申请为 ""。</summary>
        public string AppliedAt = "";
        /// <summary>
        /// Clamped to zero and counted from the trial origin even while licensed.
        /// </summary>
        public int TrialDaysLeft;
        /// <summary>自试用原点起已使用的天数。</summary>
        public int UsedDays;
        public bool Perpetual;
        /// <summary>授权到期日（yyyy-MM-dd）；永久或未授权为 ""。</summary>
        public string ExpireAt = "";
        /// <summary>授权码里的设备数。</summary>
        public int MaxDevices;
        /// <summary>当前生效的同时在线设备数（含主机），&lt;1 = 不限。</summary>
        public int SiteDevices;
        public string Message = "";

        /// <summary>试用中或授权有效期内可用。</summary>
        public bool Usable()
        {
            // LICENSED_EXPIRED, TRIAL_EXPIRED and REVOKED all return false.
            return Status == LicenseStatus.TRIAL || Status == LicenseStatus.LICENSED;
        }
    }
}
