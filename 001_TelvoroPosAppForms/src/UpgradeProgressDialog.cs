using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>下载并安装新版本：带进度下载安装包到临时目录，再静默安装（程序随即退出，装完自动重新打开）。</summary>
    internal class UpgradeProgressDialog : Form
    {
        private readonly string _url;
        private readonly string _setup;
        private readonly ProgressBar _bar;
        private readonly Label _state;
        private readonly Button _cancel;
        private WebClient _client;

        public UpgradeProgressDialog(string downloadUrl, string latestName)
        {
            _url = downloadUrl;
            _setup = Path.Combine(Path.GetTempPath(), "TelvoroPOS-Setup-" + (string.IsNullOrEmpty(latestName) ? "latest" : latestName) + ".exe");

            Text = "下载新版本";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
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
                if (_client != null && _client.IsBusy) _client.CancelAsync();
                else DialogResult = DialogResult.Cancel;
            };

            Controls.AddRange(new Control[] { title, _bar, _state, _cancel });
            Shown += (s, e) => StartDownload();
            UiKit.FitDialog(this);
        }

        private void StartDownload()
        {
            _client = new WebClient { Proxy = null };
            _client.DownloadProgressChanged += (s, e) =>
            {
                _bar.Value = Math.Max(0, Math.Min(100, e.ProgressPercentage));
                _state.Text = "已下载 " + (e.BytesReceived / 1024) + " KB" + (e.TotalBytesToReceive > 0 ? " / " + (e.TotalBytesToReceive / 1024) + " KB" : "");
            };
            _client.DownloadFileCompleted += (s, e) => AfterDownload(e);
            try { _client.DownloadFileAsync(new Uri(_url), _setup); }
            catch (Exception ex) { _state.Text = "下载失败：" + ex.Message; _cancel.Text = "关闭"; }
        }

        private void AfterDownload(AsyncCompletedEventArgs e)
        {
            _client.Dispose();
            _client = null;
            if (e.Cancelled) { TryDelete(); DialogResult = DialogResult.Cancel; return; }
            if (e.Error != null)
            {
                TryDelete();
                _state.Text = "下载失败：" + e.Error.Message;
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

        private void TryDelete()
        {
            try { if (File.Exists(_setup)) File.Delete(_setup); } catch (Exception) { }
        }
    }
}
