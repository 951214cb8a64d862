using System;
using System.Diagnostics;

namespace Telvoro.Pos.Core.App
{
    /// <summary>
    /// Windows 防火墙入站规则探测：手机扫码打不开时，多半是 API 入站规则没放行。
    /// 探测失败绝不影响启动。
    /// </summary>
    public static class FirewallProbe
    {
        /// <summary>入站 TCP API 规则名。</summary>
        public const string ApiTcpRuleName = "WelreVel-ApiTcp";

        /// <summary>
        /// 进程外调 <c>netsh advfirewall firewall show rule name=WelreVel-ApiTcp</c>;返回 true =
        /// 规则缺失（api 入站未放行）。netsh 不可用 / 出错一律返回 false。
        /// </summary>
        public static bool RulesMissing()
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = "netsh.exe";
                psi.Arguments = "advfirewall firewall show rule name=" + ApiTcpRuleName;
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                using (Process proc = Process.Start(psi))
                {
                    // 顺序排干 stdout/stderr：防输出量超管道缓冲导致 WaitForExit 死锁——两端必须都读。
                    string output = proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd();
                    // The wait is bounded to 3 s. The result is taken from the output whatever the
                    // exit code is.
                    proc.WaitForExit(3000);
                    return RuleMissing(output);
                }
            }
            catch (Exception)
            {
                // Any error reports the rule as present, so a failed probe never raises a firewall
                // warning.
                return false;
            }
        }

        /// <summary>
        /// 纯逻辑（可单测）：netsh show rule 输出中缺失 <see cref="ApiTcpRuleName"/> → 规则缺失。
        /// netsh 返回空串 / null / 不含规则名一律视为缺失。
        /// </summary>
        internal static bool RuleMissing(string netshOutput)
        {
            if (string.IsNullOrEmpty(netshOutput))
            {
                return true;
            }
            // Case-sensitive ordinal search for the rule name anywhere in the output.
            return netshOutput.IndexOf(ApiTcpRuleName, StringComparison.Ordinal) < 0;
        }
    }
}
