using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.License
{
    /// <summary>注册机上本机密码重置申请的处理状态。字符串字段不为 null。</summary>
    public class RemoteResetStatus
    {
        /// <summary>NONE / PENDING / APPROVED / REJECTED。</summary>
        public string Status = "";
        public string Message = "";
        /// <summary>核准后服务商签发的重置码。</summary>
        public string ResetCode = "";

        public static RemoteResetStatus FromJson(JObject o)
        {
            RemoteResetStatus r = new RemoteResetStatus();
            // Null input gives empty strings, never null fields.
            if (o == null) return r;
            r.Status = LicenseInfo.Str(o, "status");
            r.Message = LicenseInfo.Str(o, "message");
            // ResetCode stays "" until the reply includes one.
            r.ResetCode = LicenseInfo.Str(o, "resetCode");
            return r;
        }
    }
}
