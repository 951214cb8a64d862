/*
 * Downloads an installer over HTTP into the temp folder with a progress bar, then launches it
 * through cmd.exe and exits the application. The Shown event starts StartDownload on a thread-pool
 * task, and Ui marshals progress and completion back to the UI thread with BeginInvoke.
 * AfterDownload runs on the UI thread and picks cancel, failure or install. The cancel button and
 * the download loop share _downloading and _cancelled: during the download a click only sets the
 * flag, and afterwards the same button closes the dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>下载并安装新版本：带进度下载安装包到临时目录，再静默安装（程序随即退出）。</summary>
    internal class UpgradeProgressDialog : Form
    {
        private readonly string _url;
        private readonly string _setup;
        private readonly ProgressBar _bar;
        private readonly Label _state;
        private readonly Button _cancel;
        /// <summary>
        /// Stays true until AfterDownload runs, and decides whether a button click requests
        /// cancellation or closes the dialog.
        /// </summary>
        private bool _downloading = true;
        /// <summary>
        /// Volatile because the UI thread writes it while the background loop reads it.
        /// </summary>
        private volatile bool _cancelled;

        public UpgradeProgressDialog(string downloadUrl, string latestName)
        {
            _url = downloadUrl;
            // The file name depends only on the version name, so downloading the same version
            // again overwrites the file (FileMode.Create). An empty name falls back to "latest".
            _setup = Path.Combine(Path.GetTempPath(), "TelvoroPOS-Setup-" + (string.IsNullOrEmpty(latestName) ? "latest" : latestName) + ".exe");

            Text = "下载新版本";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // With no control box, the button is the only way to leave the dialog, and during the
            // download it only raises the cancel flag.
            ControlBox = false;
            ClientSize = new Size(440, 190);
            BackColor = UiKit.Bg;

            var title = UiKit.Label("正在下载 v" + latestName, UiKit.FontBold);
            title.Location = new Point(24, 22);
            _bar = new ProgressBar { Location = new Point(24, 62), Size = new Size(392, 22), Minimum = 0, Maximum = 100 };
            _state = UiKit.Label("连接中…", UiKit.FontSmall, UiKit.TextSub);
            _state.AutoSize = false;
            _state.Location = new Point(24, 94);
            _state.Size = new Size(392, 36);
            _cancel = UiKit.Button("取消", 96, 38);
            _cancel.Location = new Point(320, 136);
            _cancel.Click += (s, e) =>
            {
                // Once the download has ended, for example after a failure has relabeled the
                // button, the same click closes the dialog with Cancel.
                if (_downloading) _cancelled = true;
                else DialogResult = DialogResult.Cancel;
            };

            Controls.AddRange(new Control[] { title, _bar, _state, _cancel });
            // The download starts only after the form is shown, so its window handle exists before
            // the first BeginInvoke call.
            Shown += (s, e) => StartDownload();
            UiKit.FitDialog(this);
        }

        /// <summary>后台下载，进度经 BeginInvoke 回到界面线程；取消只置标志，下载循环自行停下。</summary>
        private void StartDownload()
        {
            Task.Run(() =>
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(_url);
                    // Setting the proxy to null makes the request connect directly, without the
                    // system proxy.
                    req.Proxy = null;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (Stream src = resp.GetResponseStream())
                    using (var dst = new FileStream(_setup, FileMode.Create, FileAccess.Write))
                    {
                        // ContentLength is -1 when the server sends no length; in that case the
                        // bar does not move and the text shows only the downloaded KB.
                        long total = resp.ContentLength, got = 0;
                        var buf = new byte[81920];
                        int n;
                        while ((n = src.Read(buf, 0, buf.Length)) > 0)
                        {
                            // The flag is checked after each read, so a cancel takes effect at the
                            // next chunk. The partial file is deleted later in AfterDownload.
                            if (_cancelled) break;
                            dst.Write(buf, 0, n);
                            got += n;
                            // Copied into a local so the queued lambda shows the count at this
                            // moment, not a later value of got.
                            long g = got;
                            Ui(() =>
                            {
                                // For example, 5,000,000 of 10,000,000 bytes gives 50. Math.Min
                                // caps the value at 100 if more bytes arrive than were declared.
                                if (total > 0) _bar.Value = (int)Math.Min(100, g * 100 / total);
                                _state.Text = "已下载 " + (g / 1024) + " KB" + (total > 0 ? " / " + (total / 1024) + " KB" : "");
                            });
                        }
                    }
                    // Also reached after a cancel break; AfterDownload checks the flag before
                    // treating the download as finished.
                    Ui(() => AfterDownload(null));
                }
                catch (Exception ex) { Ui(() => AfterDownload(ex)); }
            });
        }

        private void AfterDownload(Exception error)
        {
            _downloading = false;
            // Cancellation takes priority over both an error and a completed download.
            if (_cancelled) { TryDelete(); DialogResult = DialogResult.Cancel; return; }
            if (error != null)
            {
                // A failed partial file is removed, and the button is relabeled so that the next
                // click closes the dialog (_downloading is now false).
                TryDelete();
                _state.Text = "下载失败：" + error.Message;
                _cancel.Text = "关闭";
                return;
            }
            _bar.Value = 100;
            _state.Text = "下载完成，正在启动安装…";
            try
            {
                // The launcher waits a few seconds so this process can exit before the installer replaces its files.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = UpgradeInstaller.BuildLauncherArgs(_setup, UpgradeInstaller.DetectCurrentUserInstall()),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
            }
            catch (Exception ex)
            {
                // Without cmd.exe (not Windows) the installer cannot run; the downloaded file is left for a manual install.
                _state.Text = "无法启动安装程序：" + ex.Message + "\r\n安装包已保存：" + _setup;
                _cancel.Text = "关闭";
                return;
            }
            DialogResult = DialogResult.OK;
            Application.Exit();
        }

        /// <summary>窗口关闭后的回调直接丢弃。</summary>
        private void Ui(Action action)
        {
            // BeginInvoke throws once the window handle is gone. The exception is swallowed so the
            // background task ends without faulting.
            try { BeginInvoke(action); } catch { }
        }

        private void TryDelete()
        {
            // Delete failures are ignored, which leaves the file in the temp folder.
            try { if (File.Exists(_setup)) File.Delete(_setup); } catch (Exception) { }
        }
    }
}
