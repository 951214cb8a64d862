/*
 * Entry point of the Windows Forms point-of-sale app. It sets visual styles and UI zoom, and it
 * quits if a named system mutex shows another instance is already running. It then picks a
 * writable data folder, applies theme and voice preferences, starts the AppHost, and loops between
 * the login dialog and the main window. If the host fell back from listening, or firewall rules
 * seem to be missing, it first offers to run an elevated batch script that adds URL reservations
 * and firewall rules. RestartNow starts a delayed relaunch and then exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Telvoro.Pos.App.Forms;
using Telvoro.Pos.Core;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App
{
    internal static class Program
    {
        /// <summary>
        /// Kept in a static field for the whole run so the mutex object stays reachable and the
        /// single-instance lock lasts until the process ends.
        /// </summary>
        private static Mutex _mutex;

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            UiKit.AutoConfigureUiZoom();

            bool createdNew;
            // createdNew is false when another process already holds this name; the Global\ prefix
            // makes the name visible across user sessions.
            _mutex = new Mutex(true, @"Global\WelreVel_SingleInstance", out createdNew);
            if (!createdNew)
            {
                UiMsgBox.Show(null, "轻蝶POS 已在运行（请在任务栏查看）", "轻蝶POS", UiMsgBox.Kind.Info, false);
                return;
            }

            // 后续新建的窗体统一套用当前主题
            Application.Idle += delegate { UiKit.ThemeOpenFormsOnce(); };

            string dataDir = ResolveDataDir();
            // Must run before any form binds a grid; otherwise column widths are neither loaded
            // nor saved.
            GridLayout.Configure(dataDir);
            AppHost host;
            try
            {
                UiPrefs uiPrefs = new UiPrefs(dataDir);
                uiPrefs.Load();
                // Any value other than "dark", including an unset one, selects the light theme,
                // and a null VoiceAnnounce counts as enabled.
                UiKit.InitTheme(string.Equals(uiPrefs.Theme, "dark", StringComparison.OrdinalIgnoreCase)); // 首次启动默认亮色
                Voice.Enabled = uiPrefs.VoiceAnnounce != false; // 默认开启播报
                if (Voice.Enabled) Voice.Prepare(); // 启动即预热，避免首次播报延迟
            }
            catch (Exception) { /* 主题/播报偏好读取失败不影响启动 */ }

            try
            {
                host = AppHost.Start(new AppHostOptions { DataDir = dataDir, AutoBackupEnabled = true });
            }
            catch (Exception ex)
            {
                string msg = "轻蝶POS 启动失败：" + ex.Message + "\r\n\r\n数据目录：" + dataDir;
                // If the custom dialog throws, the stock MessageBox is used instead, so the
                // startup error is still shown.
                try { UiMsgBox.Show(null, msg, "轻蝶POS", UiMsgBox.Kind.Error, false); }
                catch (Exception) { MessageBox.Show(msg, "轻蝶POS", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                return;
            }
            // 主机模式却拿不到监听前缀（权限未授权）或防火墙规则缺失 → 给一次性提权修复入口
            if (host.HostListenFallback || (!host.IsSlave && FirewallProbe.RulesMissing()))
            {
                PromptHostListenGrant(host);
            }

            try
            {
                LoginAndRun(host);
            }
            finally
            {
                // The host is disposed however LoginAndRun ends, even when it throws.
                host.Dispose();
            }
        }

        /// <summary>登录后打开主窗口；「退出登录」后回到登录窗口，取消登录或关闭主窗口即结束。</summary>
        internal static void LoginAndRun(AppHost host)
        {
            MainForm main;
            do
            {
                LoginForm login = new LoginForm(host);
                // Cancelling login returns to Main, which then disposes the host.
                if (login.ShowDialog() != DialogResult.OK) return;
                main = new MainForm(host, login.Api, login.SessionRef);
                // Run blocks until the main form closes; the loop shows a new login dialog only
                // when that form reports LoggedOut.
                Application.Run(main);
            } while (main.LoggedOut);
        }

        /// <summary>核心能力变更后重启自身（系统设置的「保存并重启」操作）。</summary>
        internal static void RestartNow()
        {
            try
            {
                // ping 延时 2 秒后拉起新进程：主进程先退出释放单例锁与数据库文件，再启动新实例
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c ping -n 3 127.0.0.1 > nul & start \"\" \"" + Application.ExecutablePath + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch (Exception) { /* 拉起失败不影响退出 */ }
            Application.Exit();
        }

        /// <summary>主机监听授权引导：用户点「确定」后以管理员身份一次性创建 URL ACL+放行规则，下次启动真正主机模式生效。</summary>
        private static void PromptHostListenGrant(AppHost host)
        {
            DialogResult r;
            try
            {
                r = UiMsgBox.Show(null,
                    "主机模式需要一次性系统授权才能让副机连接，当前未授权。\r\n\r\n" +
                    "本次已自动回退为「仅本机」运行：本机收银不受影响，但副机暂时无法连接。\r\n\r\n" +
                    "点「确定」立即授权（会弹出系统管理员确认框，请点「是」），完成后重启轻蝶POS生效；\r\n点「取消」跳过（升级或重装新版安装包时会自动完成授权）。",
                    "轻蝶POS", UiMsgBox.Kind.Warning, true);
            }
            catch (Exception) { return; }
            // Only OK goes on; Cancel, or a dialog that throws, leaves the app in its fallback
            // mode with nothing changed.
            if (r != DialogResult.OK) return;
            try
            {
                // 覆盖应用层 18080~18089 全部区间；for 循环里的端口列表用空格分隔
                List<string> urlPorts = new List<string>();
                // The URL list always covers 18080–18089; host.Port is added only when it is
                // positive and outside that range, so port 18100 makes eleven entries.
                for (int p = 18080; p <= 18089; p++)
                {
                    urlPorts.Add(p.ToString());
                }
                if (host.Port > 0 && !urlPorts.Contains(host.Port.ToString()))
                {
                    urlPorts.Add(host.Port.ToString());
                }
                // The firewall rule takes the ports joined by commas, while the batch for loops
                // below take the same ports separated by spaces.
                string portsList = string.Join(",", urlPorts); // 防火墙规则可接受逗号列表
                List<string> cmds = new List<string>();
                cmds.Add("@echo off");
                // 必须同时授权「主机名前缀」与「127.0.0.1」两种绑定（缺哪种哪种绑定就 400 Bad Request）
                cmds.Add("for %%p in (" + string.Join(" ", urlPorts) + ") do netsh http add urlacl url=http://+:%%p/ user=Everyone");
                // %%p is the loop variable as it must be written inside a .bat file.
                cmds.Add("for %%p in (" + string.Join(" ", urlPorts) + ") do netsh http add urlacl url=http://127.0.0.1:%%p/ user=Everyone");
                // 放行规则按协议分 TCP/UDP 两条
                cmds.Add("netsh advfirewall firewall delete rule name=WelreVel-ApiTcp");
                // Deleting both rules first means running the grant again replaces them instead of
                // adding duplicates.
                cmds.Add("netsh advfirewall firewall delete rule name=WelreVel-Discovery");
                cmds.Add("netsh advfirewall firewall add rule name=WelreVel-ApiTcp dir=in action=allow protocol=TCP localport=" + portsList + " profile=any");
                cmds.Add("netsh advfirewall firewall add rule name=WelreVel-Discovery dir=in action=allow protocol=UDP localport=18081 profile=any");
                // The script is started through cmd with the runas verb, which needs
                // UseShellExecute set to true and shows the elevation prompt; Process.Start does
                // not wait for the script to finish.
                string script = Path.Combine(Path.GetTempPath(), "welrevel_grant.bat");
                File.WriteAllLines(script, cmds.ToArray());
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"" + script + "\"",
                    Verb = "runas",
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                UiMsgBox.Show(null, "授权请求已发出。请在系统弹窗点「是」，然后重启轻蝶POS，副机即可连接。", "轻蝶POS", UiMsgBox.Kind.Info, false);
            }
            catch (Exception ex)
            {
                UiMsgBox.Show(null, "授权未完成：" + ex.Message + "\r\n\r\n可手动以管理员身份执行（两种前缀都要）：\r\n" +
                                    "netsh http add urlacl url=http://+:18080/ user=Everyone\r\n" +
                                    "netsh http add urlacl url=http://127.0.0.1:18080/ user=Everyone\r\n" +
                                    "netsh advfirewall firewall add rule name=WelreVel-ApiTcp dir=in action=allow protocol=TCP localport=18080-18089 profile=any\r\n" +
                                    "netsh advfirewall firewall add rule name=WelreVel-Discovery dir=in action=allow protocol=UDP localport=18081 profile=any\r\n" +
                                    "（端口按实际区间 18080~18089 逐个执行，完成后重启软件）",
                    "轻蝶POS", UiMsgBox.Kind.Warning, false);
            }
        }

        /// <summary>优先 exe 同级 data/；EXE 目录不可写时回退到 %LocalAppData%\TelvoroPOS\data。</summary>
        private static string ResolveDataDir()
        {
            string sameFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            try
            {
                // Writing and deleting a probe file checks that the folder can actually be
                // written, not just created; any failure switches to the per-user local
                // application data folder.
                Directory.CreateDirectory(sameFolder);
                string probe = Path.Combine(sameFolder, ".w_probe");
                File.WriteAllText(probe, "1");
                File.Delete(probe);
                return sameFolder;
            }
            catch (Exception)
            {
                string fallback = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelreVel", "data");
                Directory.CreateDirectory(fallback);
                return fallback;
            }
        }
    }
}
