/*
 * Two small modal dialogs. A cash payment dialog takes the amount tendered for a known amount due
 * and shows change or a shortfall as the user types. Quick buttons fill in the amount due, common
 * bills or a rounded-up total. Confirming is blocked until the amount covers what is due, and the
 * static Ask wraps the whole exchange. A change-password dialog checks its three fields locally
 * and posts the old and new password to the server, which gives the final answer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>现金收款弹窗：填实收现金，实时算找零；确认前校验"实收 ≥ 应收"。</summary>
    internal class CashPayDialog : Form
    {
        /// <summary>
        /// Amount due, fixed at construction: rounded to two places and never negative. For
        /// example, -3 becomes 0 and 12.3456 becomes 12.35.
        /// </summary>
        private readonly double _payable;
        private readonly TextBox _paidBox;
        private readonly Label _changeLabel;
        private readonly Button _ok;
        /// <summary>
        /// Stays 0 unless Confirm accepts the amount, so a cancelled dialog reports 0.
        /// </summary>
        public double Paid { get; private set; }

        /// <summary>开个收款弹窗：用户确认返回 true 与实收现金，否则 false。</summary>
        public static bool Ask(IWin32Window owner, double payable, out double paid)
        {
            using (CashPayDialog dialog = new CashPayDialog(payable))
            {
                DialogResult result = dialog.ShowDialog(owner);
                // `paid` is assigned even on cancel, and then it holds 0. Callers should rely on
                // the boolean result.
                paid = dialog.Paid;          // DialogResult.OK 时已校验 ≥ 应收，收银员确认收款
                return result == DialogResult.OK;
            }
        }

        public CashPayDialog(double payable)
        {
            _payable = Math.Round(payable < 0 ? 0 : payable, 2);
            Text = "现金收款"; Font = UiKit.FontNormal; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            BackColor = UiKit.Bg;

            Label header = UiKit.Label("现金收款", UiKit.F(16f, FontStyle.Bold), UiKit.TextMain);
            header.Location = new Point(24, 16);
            Label payLabel = UiKit.Label("应收", UiKit.FontNormal, UiKit.TextSub);
            payLabel.Location = new Point(24, 54);
            Label payValue = UiKit.Label("¥" + Money(_payable), UiKit.FontMoney, UiKit.Danger);
            payValue.Location = new Point(24, 76);
            Label paidLabel = UiKit.Label("实收现金", UiKit.FontNormal, UiKit.TextSub);
            paidLabel.Location = new Point(24, 128);
            _paidBox = UiKit.Input(512, "");
            _paidBox.Location = new Point(24, 154);
            _paidBox.Font = UiKit.F(14f, FontStyle.Bold);
            // Every edit refreshes the change line, including text set by the quick buttons.
            _paidBox.TextChanged += (s, e) => Recalc();
            _paidBox.KeyPress += OnlyNumber;
            NumPadDialog.Hook(_paidBox, "实收现金", true, "顾客交给的现金，自动算找零");

            // 常用面额快捷：一键把实收填成某张整钞或凑整金额
            List<Control> controls = new List<Control> { header, payLabel, payValue, paidLabel, _paidBox };
            AddQuick(controls, "按应收", _payable, 24, 200);
            AddQuick(controls, "¥20", 20, 152, 200);
            AddQuick(controls, "¥50", 50, 280, 200);
            AddQuick(controls, "¥100", 100, 408, 200);
            AddQuick(controls, "¥200", 200, 24, 256);
            // Rounds the amount due up to the next 5 or 10. For example, 37.50 gives 40 for both
            // buttons, and 40.00 stays 40.
            AddQuick(controls, "凑整5元", Ceil(_payable, 5), 152, 256);
            AddQuick(controls, "凑整10元", Ceil(_payable, 10), 280, 256);

            _changeLabel = UiKit.Label("", UiKit.F(14f, FontStyle.Bold), UiKit.TextHint);
            _changeLabel.Location = new Point(24, 314); _changeLabel.Size = new Size(512, 30);
            _changeLabel.TextAlign = ContentAlignment.MiddleRight;
            controls.Add(_changeLabel);

            Button cancelBtn = UiKit.Button("取消", 140, 56, UiKit.F(13f));
            cancelBtn.Location = new Point(24, 354);
            cancelBtn.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            _ok = UiKit.PrimaryButton("确认收款", 356, 56, UiKit.F(15f, FontStyle.Bold));
            _ok.Location = new Point(180, 354);
            _ok.Click += (s, e) => Confirm();
            controls.Add(cancelBtn); controls.Add(_ok);

            ClientSize = new Size(560, 434);
            Controls.AddRange(controls.ToArray());
            CancelButton = cancelBtn;
            // Runs once on show so the blank field displays its hint before any typing.
            Load += (s, e) => Recalc();
            UiKit.FitDialog(this);
        }

        /// <summary>加一个快捷面额按钮：点了把实收写成该金额。</summary>
        private void AddQuick(List<Control> controls, string text, double amount, int x, int y)
        {
            Button b = UiKit.QuickButton(text, 118, 46, UiKit.F(12f, FontStyle.Bold));
            b.Location = new Point(x, y);
            // The amount is rounded once, and that value is captured by the click handler.
            double val = Math.Round(amount, 2);
            b.Click += (s, e) =>
            {
                _paidBox.Text = val.ToString("0.00", CultureInfo.InvariantCulture);
                // Puts the caret at the end so further typing appends to the filled-in amount.
                _paidBox.SelectionStart = _paidBox.Text.Length;
            };
            controls.Add(b);
        }

        private static double Ceil(double v, double unit)
        {
            if (v <= 0) return 0;
            // The small epsilon keeps exact multiples from rounding up because of floating-point
            // error. For example, 40/5 computed as 8.0000000001 still yields 40, not 45.
            return Math.Ceiling(v / unit - 1e-9) * unit;
        }

        private double PaidInput()
        {
            double v;
            // Blank or unparsable text counts as the amount due, so confirming an empty field
            // takes exactly that amount with no change.
            if (!double.TryParse(_paidBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return _payable;
            v = Math.Round(v, 2);
            return v < 0 ? 0 : v;
        }

        private void Recalc()
        {
            bool blank = _paidBox.Text.Trim().Length == 0;
            // For example, 37.50 due with 50 typed gives change 12.50; 30 typed gives -7.50, which
            // is shown as a 7.50 shortfall.
            double change = Math.Round(PaidInput() - _payable, 2);
            if (blank) { _changeLabel.Text = "不填即按应收收款，无需找零"; _changeLabel.ForeColor = UiKit.TextHint; return; }
            if (change >= 0) { _changeLabel.Text = "找零 ¥" + Money(change); _changeLabel.ForeColor = UiKit.Success; }
            else { _changeLabel.Text = "现金不足，还差 ¥" + Money(-change); _changeLabel.ForeColor = UiKit.Danger; }
        }

        private void Confirm()
        {
            double paid = PaidInput();
            // Allows half a cent of rounding slack. For example, 9.99 against 10.00 due is
            // blocked, because 9.995 is still below 10.
            if (paid + 0.005 < _payable)   // 实收不足：拦住，避免亏本
            {
                UiKit.Error(this, "实收现金不足，还差 ¥" + Money(Math.Round(_payable - paid, 2)) + "\r\n请让顾客补够，或改小实收金额", "错误");
                return;
            }
            Paid = paid;
            DialogResult = DialogResult.OK;
        }

        private void OnlyNumber(object sender, KeyPressEventArgs e)
        {
            TextBox box = (TextBox)sender;
            // Typed characters are limited to digits, control keys such as Backspace, and the
            // decimal point.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.') { e.Handled = true; return; }
            // A second decimal point is refused.
            if (e.KeyChar == '.' && box.Text.IndexOf('.') >= 0) e.Handled = true;
        }

        /// <summary>
        /// Enter anywhere in the form confirms when the OK button is enabled. Enter is always
        /// consumed, so it never reaches other controls.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) { if ((keyData & Keys.KeyCode) == Keys.Return) { if (_ok.Enabled && CanFocus) Confirm(); return true; } return base.ProcessCmdKey(ref msg, keyData); }
        private static string Money(double v) { return v.ToString("F2", CultureInfo.InvariantCulture); }
    }

    /// <summary>改密码弹窗：校验原密码 → 设新密码。</summary>
    public class ChangePasswordDialog : Form
    {
        private readonly ApiClient _api;
        private readonly TextBox _old, _new1, _new2;
        private readonly Label _err;
        private readonly Button _save;

        public ChangePasswordDialog(ApiClient api, string username)
        {
            _api = api;
            Text = "修改密码"; Font = UiKit.FontNormal; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle; Icon = BrandLogo.AppIcon(); MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(420, 306); BackColor = UiKit.Bg;

            Label title = UiKit.Label("修改密码", UiKit.FontTitle);
            title.Location = new Point(24, 20);
            Label who = UiKit.Label("账号：" + username + "；新密码至少 6 位，修改后请牢记", UiKit.FontSmall, UiKit.TextSub);
            who.Location = new Point(26, 52);

            Label lblOld = UiKit.Label("原密码", UiKit.FontNormal); lblOld.Location = new Point(26, 92);
            _old = UiKit.Input(250, "");
            _old.Location = new Point(122, 88); _old.UseSystemPasswordChar = true;

            Label lblNew1 = UiKit.Label("新密码", UiKit.FontNormal); lblNew1.Location = new Point(26, 136);
            _new1 = UiKit.Input(250, "");
            _new1.Location = new Point(122, 132); _new1.UseSystemPasswordChar = true;

            Label lblNew2 = UiKit.Label("确认新密码", UiKit.FontNormal); lblNew2.Location = new Point(26, 180);
            _new2 = UiKit.Input(250, "");
            _new2.Location = new Point(122, 176); _new2.UseSystemPasswordChar = true;

            _err = UiKit.Label("", UiKit.FontSmall, UiKit.Danger);
            _err.Location = new Point(122, 208); _err.MaximumSize = new Size(270, 0);

            _save = UiKit.PrimaryButton("保存", 130, 40);
            _save.Location = new Point(122, 240);
            _save.Click += (s, e) => Save();
            Button cancel = UiKit.Button("取消", 104, 40);
            cancel.Location = new Point(268, 240);
            cancel.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { title, who, lblOld, _old, lblNew1, _new1, lblNew2, _new2, _err, _save, cancel });
            AcceptButton = _save; CancelButton = cancel;
            Load += (s, e) => { _old.Focus(); };
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Checks the fields in order and stops at the first problem: old password present, new
        /// password at least 6 characters, then the two new entries match. Only then does it post
        /// to the server.
        /// </summary>
        private void Save()
        {
            _err.Text = "";
            string old = _old.Text, n1 = _new1.Text, n2 = _new2.Text;
            if (old.Length == 0) { _err.Text = "请输入原密码"; return; }
            if (n1.Length < 6) { _err.Text = "新密码至少 6 位"; return; }
            if (n1 != n2) { _err.Text = "两次输入的新密码不一致"; return; }
            _save.Enabled = false;
            try
            {
                // The confirmation field is checked only locally; the request carries just the old
                // password and one copy of the new one.
                ApiResult res = _api.Post("/api/auth/change-password", new JObject { ["oldPassword"] = old, ["newPassword"] = n1 });
                // A server rejection with no message falls back to a generic failure text, and the
                // dialog stays open.
                if (!res.Ok) { _err.Text = res.Message.Length > 0 ? res.Message : "修改失败"; return; }
                UiKit.Info(this, "密码已修改，请牢记新密码。", "提示");
                // Setting OK closes the modal dialog. The finally block still re-enables the
                // button on every path.
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex) { _err.Text = ex.Message; }
            finally { _save.Enabled = true; }
        }
    }
}
