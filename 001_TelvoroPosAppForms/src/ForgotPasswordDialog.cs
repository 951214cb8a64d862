/*
 * Runs a two-stage password reset in a dialog: first it asks the service provider to approve a
 * reset, then it uses the returned reset code to set a new local password. When the dialog loads,
 * Reload reads the local licence info into _info. DoRequest submits the request with that info and
 * starts a UI timer, and PollTick then queries the approval state on each tick until HandleStatus
 * sees a code or a rejection. DoReset applies the code and new password and closes the dialog with
 * OK. Every server call runs on Task.Run and comes back through Ui, and SetBusy holds both action
 * buttons and the poll ticks while one is in flight.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Telvoro.Pos.Core.License;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>忘记密码：向服务商提交重置申请 → 服务商核准后下发重置码（自动查询，也可手工填入）→ 用重置码设置新密码。</summary>
    internal class ForgotPasswordDialog : Form
    {
        /// <summary>核准查询间隔与上限：5000 ms × 720 次，约 1 小时。</summary>
        private const int PollMs = 5000;
        /// <summary>
        /// PollTick raises the count before comparing it, so ticks 1 to 720 each send a query and
        /// tick 721 stops the timer.
        /// </summary>
        private const int PollMax = 720;

        private readonly HttpLicenseRepository _repo;
        /// <summary>
        /// Replaced only on the UI thread, by Reload's callback. DoRequest, PollTick and DoReset
        /// each take a local reference to it before starting background work.
        /// </summary>
        private LicenseInfo _info = new LicenseInfo();

        private readonly TextBox _user;
        private readonly TextBox _code;
        private readonly TextBox _pwd1;
        private readonly TextBox _pwd2;
        private readonly Label _state;
        private readonly Button _request;
        private readonly Button _reset;
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread and PollTick can touch
        /// controls and _pollCount without Ui.
        /// </summary>
        private readonly Timer _poll = new Timer { Interval = PollMs };
        /// <summary>
        /// Written only by SetBusy. PollTick also reads it to skip ticks while another call is
        /// running.
        /// </summary>
        private bool _busy;
        private int _pollCount;

        public ForgotPasswordDialog(HttpLicenseRepository repo)
        {
            _repo = repo;

            Text = "忘记密码";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(470, 440);
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            var title = UiKit.Label("忘记密码", UiKit.FontTitle);
            title.Location = new Point(24, 22);
            var tip = UiKit.Label("提交申请，服务商核准后自动填入重置码，再设置新密码。", UiKit.FontSmall, UiKit.TextSub);
            tip.Location = new Point(26, 54);
            tip.MaximumSize = new Size(420, 0);

            var userLb = UiKit.Label("账号", UiKit.FontNormal); userLb.Location = new Point(26, 100);
            _user = UiKit.Input(300, "admin"); _user.Location = new Point(128, 96);
            var codeLb = UiKit.Label("重置码", UiKit.FontNormal); codeLb.Location = new Point(26, 144);
            _code = UiKit.Input(300, ""); _code.Location = new Point(128, 140);
            var pwd1Lb = UiKit.Label("新密码", UiKit.FontNormal); pwd1Lb.Location = new Point(26, 188);
            _pwd1 = UiKit.Input(300, ""); _pwd1.Location = new Point(128, 184); _pwd1.UseSystemPasswordChar = true;
            var pwd2Lb = UiKit.Label("确认新密码", UiKit.FontNormal); pwd2Lb.Location = new Point(26, 232);
            _pwd2 = UiKit.Input(300, ""); _pwd2.Location = new Point(128, 228); _pwd2.UseSystemPasswordChar = true;

            var card = new Panel { Location = new Point(24, 272), Size = new Size(422, 86), BackColor = UiKit.CardBg };
            card.Paint += (s, e) => ControlPaint.DrawBorder(e.Graphics, card.ClientRectangle, UiKit.Divider, ButtonBorderStyle.Solid);
            _state = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _state.AutoSize = false;
            _state.Location = new Point(14, 10);
            _state.Size = new Size(394, 66);
            card.Controls.Add(_state);

            _request = UiKit.Button("提交重置申请", 140, 42);
            _request.Location = new Point(24, 376);
            _request.Click += (s, e) => DoRequest();
            _reset = UiKit.PrimaryButton("重置密码", 140, 42);
            _reset.Location = new Point(176, 376);
            _reset.Click += (s, e) => DoReset();
            var close = UiKit.Button("关闭", 96, 42);
            close.Location = new Point(350, 376);
            close.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { title, tip, userLb, _user, codeLb, _code, pwd1Lb, _pwd1, pwd2Lb, _pwd2, card, _request, _reset, close });
            AcceptButton = _reset;
            CancelButton = close;
            _poll.Tick += (s, e) => PollTick();
            Load += (s, e) => Reload();
            FormClosed += (s, e) => _poll.Stop();

            UiKit.FitDialog(this);
        }

        /// <summary>读本机授权信息（机器码、店铺、手机号、服务商地址），提交申请时要用。</summary>
        private void Reload()
        {
            // Disables both buttons until the licence read finishes, so a request cannot go out
            // with the placeholder _info.
            SetBusy(true);
            Task.Run(() =>
            {
                try
                {
                    var st = _repo.Status();
                    // _info is replaced even when the machine code is empty, so the next DoRequest
                    // sees length 0 and calls Reload again.
                    Ui(() => { SetBusy(false); _info = st; _state.Text = "机器码：" + (st.MachineCode.Length > 0 ? st.MachineCode : "获取失败"); });
                }
                catch (Exception ex) { var msg = Friendly(ex); Ui(() => { SetBusy(false); _state.Text = "无法读取授权信息：" + msg; }); }
            });
        }

        private void DoRequest()
        {
            // Covers a click made before Reload finished or after it failed: it starts another
            // read and tells the user to retry instead of sending an empty machine code.
            if (_info.MachineCode.Length == 0) { Reload(); UiKit.Error(this, "正在读取本机机器码，请稍候重试", "错误"); return; }
            var info = _info;
            SetBusy(true);
            Task.Run(() =>
            {
                try
                {
                    _repo.ResetRequest(info.ServerUrl, info.ShopName, info.Phone, info.MachineCode);
                    Ui(() =>
                    {
                        SetBusy(false);
                        _state.Text = "重置申请已提交，等待服务商核准…（核准后自动填入重置码）";
                        // The count restarts on every successful submission, so each request gets
                        // its own 720 ticks (about an hour).
                        _pollCount = 0;
                        _poll.Start();
                    });
                }
                catch (Exception ex) { var msg = Friendly(ex); Ui(() => { SetBusy(false); _state.Text = "提交失败：" + msg; }); }
            });
        }

        /// <summary>轮询核准结果；查询出错时下一次再试。</summary>
        private void PollTick()
        {
            // Skipped ticks are not counted, so time spent on a reset or reload does not use up
            // the polling budget.
            if (_busy) return;
            _pollCount++;
            if (_pollCount > PollMax) { _poll.Stop(); _state.Text = "仍未收到服务商的处理结果，可稍后重新打开本窗口再提交。"; return; }
            var info = _info;
            Task.Run(() =>
            {
                try
                {
                    // Any exception is swallowed below, so a failed query just waits for the next
                    // tick and the status text stays as it was.
                    RemoteResetStatus st = _repo.QueryResetStatus(info.ServerUrl, info.MachineCode);
                    Ui(() => HandleStatus(st));
                }
                catch { }
            });
        }

        private void HandleStatus(RemoteResetStatus st)
        {
            if (st == null) return;
            // A reset code wins over any status value. Once the code is filled in, polling stops
            // for good until a new request is made.
            if (!string.IsNullOrEmpty(st.ResetCode))
            {
                _poll.Stop();
                _code.Text = st.ResetCode;
                _state.Text = "服务商已核准，重置码已填入。请设置新密码后点「重置密码」。";
                return;
            }
            // An exact, case-sensitive match. Any other status keeps the timer running and only
            // refreshes the message, if the server sent one.
            if ("REJECTED" == st.Status)
            {
                _poll.Stop();
                _state.Text = st.Message.Length > 0 ? st.Message : "服务商未同意本次重置申请，可联系服务商后重新提交。";
                return;
            }
            if (st.Message.Length > 0) _state.Text = st.Message;
        }

        private void DoReset()
        {
            string user = _user.Text.Trim();
            string code = _code.Text.Trim();
            string pwd = _pwd1.Text;
            // Only a mismatch is checked here. The user name, code and password go to
            // ForceResetPassword as typed, apart from trimming the first two.
            if (pwd != _pwd2.Text) { UiKit.Error(this, "两次输入的新密码不一致", "错误"); return; }
            var info = _info;
            SetBusy(true);
            Task.Run(() =>
            {
                try
                {
                    // If this throws, the server confirmation below is never attempted and the
                    // catch at the end shows the error.
                    _repo.ForceResetPassword(user, code, pwd);
                    // The local reset has already taken effect; telling the server the code was used may fail without undoing it.
                    try { if (info.MachineCode.Length > 0) _repo.ResetConfirm(info.ServerUrl, info.MachineCode, code); } catch { }
                    Ui(() =>
                    {
                        SetBusy(false);
                        _poll.Stop();
                        UiKit.Info(this, "账号 " + user + " 的密码已重置，请用新密码登录", "提示");
                        // Setting DialogResult closes a modal form, and FormClosed then stops the
                        // timer as well.
                        DialogResult = DialogResult.OK;
                    });
                }
                catch (Exception ex) { var msg = Friendly(ex); Ui(() => { SetBusy(false); UiKit.Error(this, "重置失败：" + msg, "错误"); }); }
            });
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            _request.Enabled = !busy;
            _reset.Enabled = !busy;
            Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        }

        /// <summary>窗口关闭后后台任务的回调直接丢弃。</summary>
        private void Ui(Action action)
        {
            // BeginInvoke queues the action onto the UI thread. If the window handle is already
            // gone, the throw is caught and the action never runs.
            try { BeginInvoke(action); } catch { }
        }

        private static string Friendly(Exception e)
        {
            return !string.IsNullOrEmpty(e.Message) ? e.Message : "操作失败";
        }
    }
}
