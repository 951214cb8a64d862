/*
 * Runs the licence registration and renewal dialog: it sends the machine code, shop name and phone
 * number to the licence service, then waits for the provider to act and applies the result on this
 * machine. Reload, DoApply, ManualQuery, PollTick and ActivateCode each do their repository calls
 * on a Task.Run worker and hand results back through Ui, which queues them onto the UI thread.
 * Bind and HandlePolled turn a local or remote status into state text, and they decide whether to
 * start or stop the polling timer. _info holds the last status seen and is shared by every
 * handler, and SetBusy's _busy flag keeps timer ticks from overlapping a foreground request.
 */
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Telvoro.Pos.Core.License;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>注册申请 / 续期：提交机器码 + 店铺名 + 手机号 → 服务商审核设定到期日 → 本机自动开通（无需输入注册码）。</summary>
    public class RegisterDialog : Form
    {
        /// <summary>
        /// Together with PollMax this caps polling: 5000 ms × 1440 ticks = 7,200,000 ms, which is
        /// two hours of counted ticks before PollTick gives up.
        /// </summary>
        private const int PollMs = 5000;
        private const int PollMax = 1440; // 约 2 小时

        private readonly HttpLicenseRepository _repo;
        /// <summary>
        /// Replaced only in Bind. Handlers read it to get the machine code, server URL and status,
        /// so it must describe the latest bound state before any apply or query.
        /// </summary>
        private LicenseInfo _info;

        private readonly Label _mc;
        private readonly TextBox _shop;
        private readonly TextBox _phone;
        private readonly Label _state;
        private readonly Button _apply;
        private readonly Button _query;
        /// <summary>
        /// This is the WinForms timer, so Tick runs on the UI thread. It is started and stopped
        /// only through StartPolling and StopPolling, apart from the FormClosed handler.
        /// </summary>
        private readonly Timer _poll = new Timer { Interval = PollMs };

        /// <summary>
        /// _polling makes StartPolling idempotent, _busy is written by SetBusy and makes PollTick
        /// skip, and _pollCount counts ticks since the last StartPolling.
        /// </summary>
        private bool _polling;
        private bool _busy;
        private int _pollCount;

        public RegisterDialog(HttpLicenseRepository repo, LicenseInfo initial)
        {
            _repo = repo;
            // A null initial status becomes an empty LicenseInfo, so the first Bind's old-phone
            // compare and the constructor-time reads work before Reload finishes.
            _info = initial ?? new LicenseInfo();

            Text = "注册申请";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(470, 434);
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            var title = UiKit.Label("注册申请 / 续期", UiKit.FontTitle);
            title.Location = new Point(24, 22);
            var tip = UiKit.Label("提交后等待服务商审核，设定使用期限后本机自动开通（无需输入注册码）", UiKit.FontSmall, UiKit.TextSub);
            tip.Location = new Point(26, 54);
            tip.MaximumSize = new Size(420, 0);

            _mc = UiKit.Label("机器码：读取中…", UiKit.FontSmall, UiKit.TextSub);
            _mc.Location = new Point(26, 86);
            _mc.MaximumSize = new Size(330, 0);
            var copy = UiKit.Button("复制", 64, 26, UiKit.FontSmall);
            copy.Location = new Point(382, 80);
            copy.Click += (s, e) => CopyMachineCode();

            var shopLb = UiKit.Label("店铺名称", UiKit.FontNormal);
            shopLb.Location = new Point(26, 122);
            _shop = UiKit.Input(332, "");
            _shop.Location = new Point(112, 118);

            var phoneLb = UiKit.Label("手机号", UiKit.FontNormal);
            phoneLb.Location = new Point(26, 166);
            _phone = UiKit.Input(332, "");
            _phone.Location = new Point(112, 162);

            var card = new Panel { Location = new Point(24, 210), Size = new Size(422, 132), BackColor = UiKit.CardBg };
            card.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, card.ClientRectangle, UiKit.Divider, ButtonBorderStyle.Solid);
            _state = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _state.AutoSize = false;
            _state.Location = new Point(14, 12);
            _state.Size = new Size(394, 108);
            card.Controls.Add(_state);

            _apply = UiKit.PrimaryButton("提交申请", 150, 42);
            _apply.Location = new Point(24, 362);
            _apply.Click += (s, e) => DoApply();
            _query = UiKit.Button("查询处理结果", 130, 42);
            _query.Location = new Point(197, 362);
            _query.Click += (s, e) => ManualQuery();
            var close = UiKit.Button("关闭", 96, 42);
            close.Location = new Point(350, 362);
            close.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { title, tip, _mc, copy, shopLb, _shop, phoneLb, _phone, card, _apply, _query, close });
            AcceptButton = _apply;
            CancelButton = close;
            _poll.Tick += (s, e) => PollTick();
            // The status is read on Load rather than in the constructor, so the window handle
            // exists when Ui calls BeginInvoke with the result.
            Load += (s, e) => Reload();
            // Stopping the timer on close keeps later ticks from starting remote queries for a
            // form that is gone.
            FormClosed += (s, e) => _poll.Stop();

            // Runs last, after every control has been added at its fixed position.
            UiKit.FitDialog(this);
        }

        private void Reload()
        {
            // Disabling the buttons during the read also sets _busy, so poll ticks are skipped
            // until the result is bound.
            SetBusy(true);
            Task.Run(() =>
            {
                try
                {
                    var st = _repo.Status();
                    var after = st;
                    // If SyncOnce reports a change, the status is read again so that Bind shows
                    // the state after the sync rather than the stale first read.
                    if (LicenseSync.SyncOnce(_repo, st)) after = _repo.Status();
                    Ui(() => { SetBusy(false); Bind(after); });
                }
                catch (Exception ex) { var msg = Friendly(ex); Ui(() => { SetBusy(false); _state.Text = "无法读取授权状态：" + msg; }); }
            });
        }

        private void Bind(LicenseInfo info)
        {
            // Taken before _info is overwritten, so the compare below sees the previous and new
            // numbers. A change is reported only when both have digits and they differ.
            var oldPhone = Digits(_info.Phone);
            _info = info;
            _mc.Text = "机器码：" + (info.MachineCode.Length > 0 ? info.MachineCode : "获取失败（可重新打开本窗口）");
            // The boxes are filled only when empty, so text the user has typed survives a reload.
            if (_shop.Text.Trim().Length == 0 && info.ShopName.Length > 0) _shop.Text = info.ShopName;
            if (_phone.Text.Trim().Length == 0 && info.Phone.Length > 0) _phone.Text = info.Phone;

            var msg = new System.Text.StringBuilder();
            if (oldPhone.Length > 0 && Digits(info.Phone).Length > 0 && Digits(info.Phone) != oldPhone)
                msg.Append("手机号已更新为 ").Append(info.Phone).Append("。\r\n");
            msg.Append("当前状态：").Append(info.Message);

            // The checks run in order: licensed, expired, revoked, applied. Only the applied
            // branch starts polling, and an expired licence just shows the waiting text. Any other
            // status shows only the message.
            if (info.Licensed())
            {
                StopPolling();
                msg.Append("\r\n已授权。手机号不变 = 续期；改成新号 = 换号（服务商后台确认后本机自动生效）。");
                _apply.Text = "续期 / 修改手机号";
            }
            else if ("LICENSED_EXPIRED" == info.Status)
            {
                msg.Append("\r\n等待服务商续期后本机自动开通，无需操作。");
            }
            else if ("REVOKED" == info.Status)
            {
                msg.Append("\r\n可修改信息后重新申请注册。");
                _apply.Text = "重新申请注册";
            }
            else if (info.Applied())
            {
                msg.Append("\r\n注册申请已提交，正在等待服务商设定使用期限…（本机自动开通，无需输入注册码）");
                StartPolling();
            }
            _state.Text = msg.ToString();
        }

        private void DoApply()
        {
            var shop = _shop.Text.Trim();
            var phone = _phone.Text.Trim();
            if (shop.Length == 0) { UiKit.Error(this, "请填写店铺名称", "错误"); return; }
            // The check strips non-digits first, so a number typed with spaces or dashes passes if
            // 11 digits remain. The trimmed text as typed is what gets submitted.
            if (!IsMobile(phone)) { UiKit.Error(this, "手机号格式不正确，请填写 11 位手机号", "错误"); return; }
            // With no machine code yet, a reload starts and the user is told to retry. Nothing is
            // submitted.
            if (_info.MachineCode.Length == 0) { Reload(); UiKit.Error(this, "正在读取本机机器码，请稍候重试", "错误"); return; }

            SetBusy(true);
            Task.Run(() =>
            {
                try
                {
                    // A licensed or expired machine skips SaveShopInfo and reuses the current
                    // status. Only first or repeat registrations save the shop info first.
                    var saved = (_info.Licensed() || "LICENSED_EXPIRED" == _info.Status) ? _info : _repo.SaveShopInfo(shop, phone);
                    // Falls back to the code already bound when the saved record has none.
                    var mc = saved.MachineCode.Length > 0 ? saved.MachineCode : _info.MachineCode;
                    var r = _repo.Apply(_info.ServerUrl, shop, phone, mc, DeviceInfo(), "1.0.379");
                    Ui(() => { SetBusy(false); AfterApply(r); });
                }
                catch (Exception ex) { var msg = Friendly(ex); Ui(() => { SetBusy(false); _state.Text = msg; }); }
            });
        }

        /// <summary>注册申请 / 续期提交后的本地判定：由 LicenseSync.Decide 统一裁决。</summary>
        private void AfterApply(RemoteLicenseInfo r)
        {
            // Decide gets first say. An ACTIVATE whose dated term has already expired falls
            // through to the renewal branches below instead of activating.
            var action = LicenseSync.Decide(_info, r);
            if ("REVOKE" == action) { SyncRevoke(r.Message); return; }
            if ("ACTIVATE" == action && !Expired(r)) { ActivateCode(r.LicenseCode); return; }
            if (r.ChangeCancelled)
            {
                StopPolling();
                _state.Text = "换号申请已撤销（本机手机号保持 " + _info.Phone + "）。如需续期或再次换号，修改信息后可重新提交。";
                _apply.Text = "续期 / 修改手机号";
                return;
            }
            // Order matters: a cancelled phone change wins over a pending one. Every branch from
            // here on, except the cancellation, starts polling.
            if (r.PendingPhone.Length > 0)
            {
                _state.Text = "换号申请已提交：" + _info.Phone + " → " + r.PendingPhone + "，等待服务商确认后自动生效（本机手机号自动更新）；号码填错可修改后重新提交。";
                StartPolling();
                return;
            }
            if (WasLicensed())
            {
                _state.Text = Expired(r) ? "续期申请已提交，等待服务商延长使用期限后自动开通（无需操作）。"
                                         : "续期申请已提交，正在等待服务商处理…（处理完成后本机自动续期）";
                StartPolling();
                return;
            }
            _state.Text = "注册申请已提交，正在等待服务商设定使用期限…（本机自动开通，无需输入注册码）";
            StartPolling();
        }

        /// <summary>是否已持有过授权（授权中 / 已到期），用于区分“续期”与“首次注册”。</summary>
        private bool WasLicensed()
        {
            return _info.Licensed() || "LICENSED_EXPIRED" == _info.Status;
        }

        private void ActivateCode(string code)
        {
            // Polling stops first so ticks cannot trigger a second activation while this one runs.
            StopPolling();
            _state.Text = "已收到服务商授权，正在自动开通…";
            Task.Run(() =>
            {
                try
                {
                    var after = _repo.Activate(code);
                    // After activating, one sync runs and the status is read again if it reports a
                    // change. Bind then decides whether polling resumes.
                    if (LicenseSync.SyncOnce(_repo, after)) after = _repo.Status();
                    Ui(() =>
                    {
                        Bind(after);
                        if (after.Licensed()) UiKit.Info(this, "注册成功，" + after.Message, "提示");
                    });
                }
                catch (Exception ex)
                {
                    var msg = Friendly(ex);
                    // An error mentioning expiry leaves polling stopped and waits for renewal. Any
                    // other error restarts polling so a later tick can retry the activation.
                    Ui(() => { if (msg.Contains("到期")) _state.Text = msg + "（等待服务商续期后本机自动开通，无需操作）"; else { _state.Text = "已收到服务商授权，正在自动开通…（" + msg + "）"; StartPolling(); } });
                }
            });
        }

        private void SyncRevoke(string reason)
        {
            StopPolling();
            Task.Run(() =>
            {
                // A failing remote revoke is ignored, so the revoked text is shown whether or not
                // the call succeeded.
                try { _repo.RemoteRevoke(_info.MachineCode, reason); } catch { }
                Ui(() => { _state.Text = "授权已被服务商终止：" + reason; _apply.Text = "重新申请注册"; });
            });
        }

        private void StartPolling()
        {
            // Calling this while already polling does not reset the tick count, so repeated calls
            // keep the two-hour limit intact.
            if (_polling) return;
            _polling = true;
            _pollCount = 0;
            _poll.Start();
        }

        private void StopPolling()
        {
            _polling = false;
            _poll.Stop();
        }

        private void PollTick()
        {
            // Skipped ticks are not counted, so time spent busy does not use up PollMax.
            if (_busy) return;
            _pollCount++;
            // The 1441st counted tick ends polling; ticks 1 to 1440 each query.
            if (_pollCount > PollMax) { StopPolling(); _state.Text = "仍未收到服务商的处理结果，可稍后重新打开本窗口自动检查。"; return; }
            var mc = _info.MachineCode;
            var serverUrl = _info.ServerUrl;
            // Remote failures are swallowed, so a network error just waits for the next tick.
            Task.Run(() =>
            {
                try
                {
                    var r = _repo.RemoteStatus(serverUrl, mc);
                    Ui(() => HandlePolled(r, false));
                }
                catch { }
            });
        }

        private void ManualQuery()
        {
            // Without a machine code, a reload runs instead, since there is nothing yet to query
            // by.
            if (_info.MachineCode.Length == 0) { Reload(); return; }
            if (!_info.Applied() && !WasLicensed()) { UiKit.Info(this, "请先提交注册申请。", "提示"); return; }
            SetBusy(true);
            Task.Run(() =>
            {
                try
                {
                    var r = _repo.RemoteStatus(_info.ServerUrl, _info.MachineCode);
                    Ui(() => { SetBusy(false); HandlePolled(r, true); });
                }
                catch (Exception ex)
                {
                    var msg = Friendly(ex);
                    Ui(() => { SetBusy(false); _state.Text = "查询失败：" + msg; });
                }
            });
        }

        /// <summary>
        /// Decide is checked first. If the licence is current, the server has approved with a code
        /// and the server's phone digits differ from the local ones, polling stops and a reload
        /// picks up the new phone. After that the pending-phone, renewal and message texts are
        /// tried in turn.
        /// </summary>
        private void HandlePolled(RemoteLicenseInfo r, bool manual)
        {
            if (r == null) return;
            var action = LicenseSync.Decide(_info, r);
            if ("REVOKE" == action) { SyncRevoke(r.Message); return; }
            if ("ACTIVATE" == action)
            {
                if (Expired(r)) { _state.Text = "当前授权期限（至 " + r.ExpireAt + "）已到期，等待服务商续期后自动开通（无需操作）。"; return; }
                ActivateCode(r.LicenseCode);
                return;
            }
            // 续期 / 换号已通过：本机仍显示旧手机号时立即同步
            if (_info.Licensed() && r.ApprovedWithCode() && Digits(r.Phone).Length > 0 && Digits(r.Phone) != Digits(_info.Phone))
            { StopPolling(); Reload(); return; }

            if (r.PendingPhone.Length > 0) { _state.Text = "换号申请已提交（" + _info.Phone + " → " + r.PendingPhone + "），等待服务商确认后自动生效；号码填错可修改后重新提交。"; return; }
            if (r.RenewAt.Length > 0) { _state.Text = "续期申请已提交，等待服务商延长使用期限后自动开通。"; return; }
            if (!r.Pending() && r.Message.Length > 0) { _state.Text = r.Message; return; }
            // Only a manual query reports that nothing has changed; timer ticks leave the text as
            // it is.
            if (manual) _state.Text = "服务商尚未处理完成，请稍候（本窗口会自动查询）。";
        }

        private void CopyMachineCode()
        {
            if (_info.MachineCode.Length == 0) { UiKit.Error(this, "机器码尚未读取到，请稍候重试", "错误"); return; }
            // Clipboard errors are swallowed, and the confirmation is shown only if SetText
            // returns.
            try { Clipboard.SetText(_info.MachineCode); UiKit.Info(this, "机器码已复制", "提示"); } catch { }
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            // Both request buttons are disabled together, so an apply and a manual query cannot
            // run at the same time.
            _apply.Enabled = !busy;
            _query.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        private void Ui(Action action)
        {
            // BeginInvoke queues the action without waiting. If it throws, as it does once the
            // handle is gone, the update is silently dropped.
            try { BeginInvoke(action); } catch { }
        }

        private static bool Expired(RemoteLicenseInfo r)
        {
            // Only DATED licences can expire here. An unparseable ExpireAt counts as not expired,
            // and an expiry date equal to today is still valid because the compare is strictly
            // earlier.
            if (r == null || "DATED" != r.Kind) return false;
            DateTime d;
            return DateTime.TryParse(r.ExpireAt, out d) && d.Date < DateTime.Today;
        }

        private static bool IsMobile(string text)
        {
            // Eleven digits starting with 1 and then 3 to 9. For example, 13800138000 passes and
            // 12800138000 fails on its second digit.
            return Regex.IsMatch(Digits(text), "^1[3-9]\\d{9}$");
        }

        private static string Digits(string s)
        {
            // A null string gives an empty string, so callers can compare lengths without null
            // checks.
            if (s == null) return "";
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var c in s)
                if (c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }

        private static string DeviceInfo()
        {
            // Sent with every apply as the device description.
            return Environment.OSVersion.VersionString;
        }

        private static string Friendly(Exception e)
        {
            // Falls back to a generic failure text when the exception carries no message.
            return !string.IsNullOrEmpty(e.Message) ? e.Message : "操作失败";
        }
    }
}
