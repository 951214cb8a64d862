/*
 * Edits the network run mode (single, master or slave), the master IP and the API port, and can
 * search the LAN for masters. On Load, the current configuration is copied into the controls, and
 * the original mode, IP and port are recorded. Discovery runs on a thread-pool task and hands its
 * results back to the UI thread through Ui. It fills the fields and remembers the chosen host.
 * Save validates and persists the settings, optionally stores the chosen master's machine code,
 * and restarts the app only when mode, IP or port differ from the recorded originals.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Http;

namespace Telvoro.Pos.App.Forms {
    /// <summary>网络模式配置：主机/副机/单机 + 主机IP + 端口；可自动发现主机。
    /// 保存后配置有变化则自动重启 App 生效。</summary>
    public class NetworkModeDialog : Form {
        private readonly AppHost _host;
        /// <summary>
        /// The item order added in the constructor (single, master, slave) must match ModeValues,
        /// because Save maps the selected index straight into that array.
        /// </summary>
        private readonly ComboBox _mode = new ComboBox {
            DropDownStyle = ComboBoxStyle.DropDownList, Font = UiKit.FontNormal
        };
        private readonly TextBox _masterIp = UiKit.Input(220);
        private readonly TextBox _port = UiKit.Input(100);
        private readonly Button _findBtn;
        private readonly Button _saveBtn;
        private readonly Label _target = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly Label _binding = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        /// <summary>
        /// True while a discovery task is running. It stops a second click from starting an
        /// overlapping search.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Delegate returned by BindModeEnable for the slave index. It is called after discovery
        /// instead of re-enabling the find button directly.
        /// </summary>
        private Action _applyMode;
        /// <summary>
        /// Holds the IP field per mode. Its SaveIp is both the value persisted by Save and the
        /// baseline recorded by LoadCurrent.
        /// </summary>
        private UiKit.ModeIpBinder _ipBinder;
        /// <summary>
        /// Last host chosen by discovery. Save uses it only if its IP still equals the IP being
        /// saved.
        /// </summary>
        private MasterClient.HostInfo _picked;
        /// <summary>
        /// Snapshot taken in LoadCurrent. Save compares against it to decide between restarting and
        /// just closing.
        /// </summary>
        private string _origMode;
        private string _origIp;
        private int _origPort;
        private static readonly string[] ModeValues = { "SINGLE", "MASTER", "SLAVE" };

        public NetworkModeDialog(AppHost host) {
            _host = host;
            Text = "网络模式";
            Font = UiKit.FontNormal;
            // Sizes and positions are scaled by hand through Dpi, so automatic form scaling is
            // turned off to avoid scaling twice.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(UiKit.Dpi(460), UiKit.Dpi(392));
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            var title = UiKit.Label("运行模式", UiKit.FontBold);
            title.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(22));
            var modeLabel = UiKit.Label("模式", UiKit.FontNormal);
            modeLabel.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(62));
            _mode.Items.AddRange(new object[] { "单机模式", "主机模式", "副机模式" });
            _mode.Location = new Point(UiKit.Dpi(110), UiKit.Dpi(58));
            _mode.Width = UiKit.Dpi(160);

            var ipLabel = UiKit.Label("主机 IP", UiKit.FontNormal);
            ipLabel.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(106));
            _masterIp.Location = new Point(UiKit.Dpi(110), UiKit.Dpi(102));
            _findBtn = UiKit.Button("自动发现主机", UiKit.Dpi(120), UiKit.Dpi(32), UiKit.FontSmall);
            _findBtn.Location = new Point(UiKit.Dpi(316), UiKit.Dpi(100));
            _findBtn.Click += (s, e) => Discover();

            var portLabel = UiKit.Label("端口", UiKit.FontNormal);
            portLabel.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(150));
            _port.Location = new Point(UiKit.Dpi(110), UiKit.Dpi(146));
            var portHint = UiKit.Label("主机 API 端口（默认 18080）", UiKit.FontSmall, UiKit.TextSub);
            portHint.Location = new Point(UiKit.Dpi(224), UiKit.Dpi(152));

            _target.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(188));
            _target.MaximumSize = new Size(UiKit.Dpi(412), 0);
            _binding.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(214));
            _binding.MaximumSize = new Size(UiKit.Dpi(412), 0);

            // 主机没开机造成副机登不进来时的逃生口：切回单机模式保存即自动重启进本机
            var hint = UiKit.Label(
                    "提示：主机没开机导致副机登录不进来时，切回「单机模式」保存后自动重启即可继续收银；\r\n单机期间数据存在本机、与主机不同步，主机恢复后再切回「副机模式」。",
                    UiKit.FontSmall, UiKit.TextSub);
            hint.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(244));
            hint.MaximumSize = new Size(UiKit.Dpi(412), 0);

            _status.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(304));
            _status.MaximumSize = new Size(UiKit.Dpi(412), 0);

            _saveBtn = UiKit.PrimaryButton("保存", UiKit.Dpi(150), UiKit.Dpi(42));
            _saveBtn.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(332));
            _saveBtn.Click += (s, e) => Save();
            var close = UiKit.Button("关闭", UiKit.Dpi(110), UiKit.Dpi(42));
            close.Location = new Point(UiKit.Dpi(190), UiKit.Dpi(332));
            close.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] {
                title, modeLabel, _mode, ipLabel, _masterIp, _findBtn,
                portLabel, _port, portHint, _target, _binding, hint, _status, _saveBtn, close
            });
            AcceptButton = _saveBtn;
            // Both binders are built after the controls exist. Index 2 is the slave entry, and 1
            // is the master entry.
            _applyMode = UiKit.BindModeEnable(_mode, 2, _findBtn);
            _ipBinder = new UiKit.ModeIpBinder(_mode, _masterIp, 2, 1, () => NetInfo.LocalIpv4());
            Load += (s, e) => LoadCurrent();
        }

        private void LoadCurrent() {
            RunConfig cfg = _host.LocalRun;
            string mode = cfg.AppMode();
            // Maps the stored mode string to the combo index. Any value other than MASTER or
            // SLAVE, including null, falls back to 0 (single).
            int idx = "MASTER".Equals(mode) ? 1 : ("SLAVE".Equals(mode) ? 2 : 0);
            _ipBinder.Reset(cfg.MasterIp(), idx);
            _port.Text = cfg.Port().ToString();
            _origMode = mode;
            // Taken from the binder after Reset rather than from the raw config, so Save compares
            // like with like.
            _origIp = _ipBinder.SaveIp;
            _origPort = cfg.Port();
            RefreshTarget();
        }

        /// <summary>
        /// Describes what the running host is actually connected to and bound to, not the
        /// still-unsaved choices in the form.
        /// </summary>
        private void RefreshTarget() {
            string baseUrl = _host.BaseUrl;
            if (_host.IsSlave) {
                _target.Text = "当前连接：" + (baseUrl == null
                        ? "未找到主机（可「自动发现主机」或手填 IP）"
                        : baseUrl.Replace("http://", ""));
            } else {
                _target.Text = "当前连接：本机（" + ("MASTER".Equals(_host.Mode) ? "主机模式" : "单机模式") + "）";
            }
            string bound = _host.MasterMc;
            // An empty machine code means no master is bound yet.
            _binding.Text = bound.Length == 0
                    ? "主机绑定：未绑定（首次连上主机后自动绑定，防多站点串台）"
                    : "主机绑定：" + bound + "（换店：副机模式下清空主机 IP 保存即解绑）";
        }

        private void Discover() {
            if (_busy) return;
            _busy = true;
            _findBtn.Enabled = false;
            _status.Text = "正在搜索主机…（约 1 秒）";
            // Read on the UI thread before the task starts and passed along with a 1200 ms limit
            // to the blocking search.
            string boundMc = _host.LocalRun.MasterMc();
            System.Threading.Tasks.Task.Run(() => MasterClient.FindAllBlocking(1200, boundMc))
                    .ContinueWith(t => Ui(() => {
                        _busy = false;
                        _applyMode();
                        var hosts = t.Result;
                        // No hosts found: only the status text changes, and the mode, IP and port
                        // fields stay as they were.
                        if (hosts.Count == 0) {
                            _status.Text = "未发现主机：请确认主机已开机并处于「主机模式」（或手填主机 IP）";
                            return;
                        }
                        // A single result is taken directly. More than one opens a picker, and a
                        // null return means the user cancelled, which changes nothing.
                        MasterClient.HostInfo pick = hosts[0];
                        if (hosts.Count > 1) {
                            _status.Text = "发现 " + hosts.Count + " 台主机，请选择…";
                            pick = HostPickerDialog.Pick(this, hosts);
                            if (pick == null) {
                                _status.Text = "已取消选择（可重试或手填主机 IP）";
                                return;
                            }
                        }
                        // A chosen host fills the IP and port and switches the combo to slave,
                        // since that is the only mode that uses a master address.
                        _ipBinder.ShowSlave(pick.Ip);
                        _port.Text = pick.Port.ToString();
                        _mode.SelectedIndex = 2;
                        _picked = pick;
                        _status.Text = "已锁定主机 " + pick.Ip + ":" + pick.Port
                                + (pick.MachineCode == null ? "" : "（机器码 " + pick.MachineCode + "）")
                                + "；保存后打开软件自动直连，不再检测";
                    }));
        }

        private void Save() {
            int port;
            // Rejects text that isn't an integer or is outside 1..65535. For example, "0", "70000"
            // and "abc" all fail, and the dialog stays open.
            if (!int.TryParse(_port.Text.Trim(), out port) || port < 1 || port > 65535) {
                UiKit.Error(this, "端口必须在 1-65535 之间", "错误");
                return;
            }
            // If nothing is selected (index -1), the mode is saved as single.
            string mode = ModeValues[_mode.SelectedIndex < 0 ? 0 : _mode.SelectedIndex];
            string ip = _ipBinder.SaveIp;
            try {
                _host.LocalRun.SaveRun(mode, ip, port);
                // 副机尚未绑定主机时，记住所选主机的机器码
                if ("SLAVE".Equals(mode) && _picked != null && _picked.Ip == ip
                        && _picked.MachineCode != null && _host.LocalRun.MasterMc().Length == 0) {
                    _host.LocalRun.SaveMasterHost(ip, port, _picked.MachineCode);
                }
            } catch (Exception ex) {
                UiKit.Error(this, "保存失败：" + ex.Message, "错误");
                return;
            }
            // 保存后重启 App 让配置生效；未改动则无需重启
            if (!mode.Equals(_origMode) || ip != _origIp || port != _origPort) {
                _status.Text = "已保存（" + ModeLabel(mode) + "），正在自动重启蓝鹊POS 生效…";
                // Forces the label to repaint now, because the restart follows shortly and the
                // normal paint cycle might not run first.
                _status.Refresh();
                // 让状态文字先画出来再重启
                System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 600 };
                t.Tick += (s, e) => { t.Stop(); t.Dispose(); Program.RestartNow(); };
                t.Start();
            } else {
                // Nothing changed: the dialog closes with OK and no restart happens.
                _status.Text = "配置未变化，无需重启";
                DialogResult = DialogResult.OK;
            }
        }

        private static string ModeLabel(string mode) {
            // Same fallback as LoadCurrent: anything other than MASTER or SLAVE reads as single.
            return "MASTER".Equals(mode) ? "主机模式" : ("SLAVE".Equals(mode) ? "副机模式" : "单机模式");
        }

        /// <summary>
        /// Drops the action if the form is already disposed. BeginInvoke only queues the action,
        /// and an exception from it, such as the handle going away after the check, is swallowed,
        /// so the discovery result is silently discarded.
        /// </summary>
        private void Ui(Action action) {
            if (IsDisposed) return;
            try { BeginInvoke(action); } catch (Exception) { }
        }
    }
}
