using System;
using System.IO;
using Microsoft.Win32;

namespace Telvoro.Pos.Core.App
{
    /// <summary>
    /// 静默安装器的参数拼接，以及"是否按当前用户范围安装"的自动检测：
    /// 按当前用户安装时补 /CURRENTUSER，升级时不弹 UAC 框。
    /// </summary>
    public static class UpgradeInstaller
    {
        /// <summary>安装器静默标志。</summary>
        public const string SilentFlags = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

        /// <summary>安装器卸载注册节点名（HKLM 或 HKCU 下）。</summary>
        public const string UninstallKey =
            "{9C4B7A31-5E2D-4F86-B0A9-3D7E1C6F2A48}_is1";

        /// <summary>安装器参数：静默标志，按当前用户安装时再补 /CURRENTUSER。纯字符串拼接，可单测。</summary>
        public static string BuildArgs(bool currentUser)
        {
            // For example, true gives "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CURRENTUSER".
            return currentUser ? (SilentFlags + " /CURRENTUSER") : SilentFlags;
        }

        /// <summary>
        /// 检测当前程序是否按当前用户范围安装：程序目录在 LocalAppData\Programs 下 → 是；
        /// 否则看 HKCU 下的卸载注册节点是否存在。查询异常一律 false。
        /// </summary>
        public static bool DetectCurrentUserInstall()
        {
            // 1) 程序目录在 LocalAppData\Programs 下即按当前用户安装
            string asm = AppDomain.CurrentDomain.BaseDirectory;
            string lapSub = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs");
            // The separator is appended so a sibling folder such as "ProgramsX" does not match.
            // The comparison ignores case.
            if (!string.IsNullOrEmpty(asm)
                && asm.StartsWith(lapSub + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // 2) 查 HKCU 卸载注册节点是否存在
            try
            {
                // Only HKCU is checked, so an install registered under HKLM alone reports false.
                using (var k = Registry.CurrentUser.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\"
                        + UninstallKey))
                {
                    return k != null;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 启动器的 cmd /c 行：<c>ping -n 4 127.0.0.1 &gt; nul &amp; start "" "&lt;installer&gt;" &lt;args&gt;</c>，
        /// 先等几秒让本进程退出再启动安装器。纯字符串拼接，可单测。
        /// </summary>
        public static string BuildLauncherArgs(string setupPath, bool currentUser)
        {
            // ping -n 4 waits about three seconds, one second between echoes. The empty "" is the
            // window title for start, so the quoted installer path is not taken as the title.
            return "/c ping -n 4 127.0.0.1 > nul & start \"\" \"" + setupPath + "\" "
                + BuildArgs(currentUser);
        }
    }
}
