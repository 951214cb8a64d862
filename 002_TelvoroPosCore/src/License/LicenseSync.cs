/*
 * Reconciles the local license with the registration server in one pass. SyncOnce fetches the
 * remote status, aligns the trial origin, then asks Decide whether to revoke, activate or do
 * nothing, and applies that through the repository. Decide only compares local and remote license
 * kind and expiry; the small helpers compare dates and phone digits.
 */
using System;
using System.Globalization;
using System.Text;

namespace Telvoro.Pos.Core.License
{
    /// <summary>本机授权与注册机同步：对齐试用原点、按注册机的答复吊销或自动开通。</summary>
    public static class LicenseSync
    {
        /// <summary>
        /// 向注册机查询一次并落到本机；本机状态有变化返回 true（调用方随后重读 Status）。
        /// 未配置注册机、没有机器码、网络或注册机出错都按「无变化」返回 false。
        /// </summary>
        public static bool SyncOnce(ILicenseRepository repo, LicenseInfo info)
        {
            // Without a server URL or machine code there is nothing to query, which is reported as
            // no change.
            if (repo == null || info == null || info.ServerUrl.Length == 0 || info.MachineCode.Length == 0)
            {
                return false;
            }
            try
            {
                RemoteLicenseInfo r = repo.RemoteStatus(info.ServerUrl, info.MachineCode);
                if (r == null) return false;
                bool changed = false;
                if (r.FirstSeenMs > 0)
                {
                    LicenseInfo aligned = repo.AlignTrialStart(r.FirstSeenMs);
                    // Aligning counts as a change only when it alters UsedDays.
                    changed = aligned != null && aligned.UsedDays != info.UsedDays;
                }
                string action = Decide(info, r);
                if ("REVOKE" == action)
                {
                    // Revocation returns at once and skips the activation checks, passing the
                    // server's message as the reason.
                    repo.RemoteRevoke(info.MachineCode, r.Message);
                    return true;
                }
                // 换号已核准：本机仍是旧手机号时同样用新授权码开通
                bool phoneChanged = info.Licensed() && r.ApprovedWithCode()
                    && Digits(r.Phone).Length > 0 && Digits(r.Phone) != Digits(info.Phone);
                // An expired remote code is never activated. A phone that differs only in spaces
                // or dashes gives the same digits and does not trigger activation.
                if (("ACTIVATE" == action || phoneChanged) && !Expired(r))
                {
                    repo.Activate(r.LicenseCode);
                    return true;
                }
                return changed;
            }
            catch (Exception)
            {
                // Any exception, including one from Activate after an alignment already happened,
                // is reported as false.
                return false;
            }
        }

        /// <summary>
        /// 按注册机答复裁决：注册机已吊销而本机未吊销 → "REVOKE"；已核准且授权码会改变本机状态
        /// （本机未授权、或授权类型 / 到期日不同）→ "ACTIVATE"；否则 "NONE"。
        /// </summary>
        public static string Decide(LicenseInfo local, RemoteLicenseInfo r)
        {
            if (local == null || r == null)
            {
                return "NONE";
            }
            if ("REVOKED" == r.Status)
            {
                // A machine that is already revoked locally is not revoked again.
                return "REVOKED" == local.Status ? "NONE" : "REVOKE";
            }
            if (!r.ApprovedWithCode())
            {
                return "NONE";
            }
            if (!local.Licensed())
            {
                return "ACTIVATE";
            }
            // Any kind other than exactly DATED, including empty, is treated as perpetual; unlike
            // LicenseService, there is no upper-casing here.
            bool remotePerpetual = "DATED" != r.Kind;
            if (remotePerpetual != local.Perpetual)
            {
                return "ACTIVATE";
            }
            // When both sides are DATED, only a different expiry day triggers activation.
            return remotePerpetual || SameDate(r.ExpireAt, local.ExpireAt) ? "NONE" : "ACTIVATE";
        }

        /// <summary>同 RegisterDialog：只有 DATED 会到期，按日期比较，到期当天仍有效。</summary>
        private static bool Expired(RemoteLicenseInfo r)
        {
            DateTime d;
            // Uses the current culture and DateTime.Today; an unreadable date counts as not
            // expired here.
            return "DATED" == r.Kind && DateTime.TryParse(r.ExpireAt, out d) && d.Date < DateTime.Today;
        }

        private static bool SameDate(string a, string b)
        {
            DateTime x, y;
            if (DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out x)
                && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out y))
            {
                return x.Date == y.Date;
            }
            // If either side fails to parse, the trimmed strings are compared instead, so two
            // empty dates are equal.
            return (a ?? "").Trim() == (b ?? "").Trim();
        }

        private static string Digits(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                // Only ASCII 0-9 are kept.
                if (c >= '0' && c <= '9') sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
