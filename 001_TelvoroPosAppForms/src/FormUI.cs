/*
 * A touch-screen numeric keypad dialog, plus a base class for pages. NumPadDialog lays out a fixed
 * grid of on-screen keys. Their handlers and the physical-keyboard handlers all edit one
 * StringBuilder buffer, and every edit ends in Sync, which repaints the display label from that
 * buffer. OK normalizes the buffer into _result and closes the dialog, so the static Show returns
 * a string only after a successful confirm and null otherwise. Hook wires Show to a TextBox's left
 * click. PageBase holds the host, API client and session for pages, and offers an error check and
 * a text fingerprint of goods rows.
 */
using Telvoro.Pos.Core.App;
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>数字键盘（触屏弹窗）：小键盘 + 确定/取消。
    /// allowNegative = 显示「+ / -」切换符号；password = 只显示圆点（密码）。</summary>
    internal class NumPadDialog : Form
    {
        /// <summary>
        /// Layout sizes in pixels. Key positions, the display box and the dialog size are all
        /// computed from them, so changing one moves the whole grid.
        /// </summary>
        private const int BtnW = 84;
        private const int BtnH = 64;
        private const int Gap = 8;
        private const int PadMargin = 14;

        /// <summary>
        /// The typed value as text, optionally led by a single '-'. Digit keys stop adding once it
        /// reaches 13 characters.
        /// </summary>
        private readonly StringBuilder _buf = new StringBuilder();
        private readonly Label _value = new Label();
        private readonly bool _allowDecimal;
        private readonly bool _allowNegative;
        private readonly bool _allowLeadingZero;
        private readonly bool _password;
        private readonly Label _hint;
        /// <summary>
        /// True only when the dialog opened with non-empty initial text. The sign, backspace and
        /// clear keys turn it off without overwriting.
        /// </summary>
        private bool _fresh;       // 首键覆盖原值
        /// <summary>
        /// Set only by PressOk, so it stays null when the dialog is cancelled or closed.
        /// </summary>
        private string _result;

        private NumPadDialog(string title, string initial, bool allowDecimal, string hint,
            bool allowNegative, bool password, bool allowLeadingZero)
        {
            _allowDecimal = allowDecimal;
            _allowNegative = allowNegative;
            _password = password;
            _allowLeadingZero = allowLeadingZero;
            Text = title ?? "输入数字";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = UiKit.Bg;
            KeyPreview = true;

            // Client width is 14*2 + 84*4 + 8*3 = 388 pixels for four key columns. padW comes out
            // equal to it, and the display box is 388 - 28 = 360 wide.
            int w = PadMargin * 2 + BtnW * 4 + Gap * 3;
            int padW = PadMargin * 2 + w - PadMargin * 2; // = w
            var box = new Panel
            {
                Location = new Point(PadMargin, 12),
                Size = new Size(padW - PadMargin * 2, 70),
                BackColor = UiKit.CardBg,
                BorderStyle = BorderStyle.None
            };
            box.Paint += (s, e) =>
            {
                using (var p = new Pen(UiKit.BtnBorder, 1f * UiKit.DpiScale))
                e.Graphics.DrawRectangle(p, 0, 0, box.Width - 1, box.Height - 1);
            };
            // With no hint given, the corner text depends on whether decimals are allowed.
            _hint = UiKit.Label(hint ?? (allowDecimal ? "支持小数" : "仅整数"), UiKit.FontSmall, UiKit.TextSub);
            _hint.Location = new Point(12, 7);
            _value.AutoSize = false;
            _value.Dock = DockStyle.Fill;
            _value.TextAlign = ContentAlignment.MiddleRight;
            _value.Padding = new Padding(0, 0, PadMargin, 0);
            _value.Font = UiKit.F(26f, FontStyle.Bold);
            _value.ForeColor = UiKit.TextMain;
            _value.BackColor = Color.Transparent;
            box.Controls.Add(_hint);
            box.Controls.Add(_value);

            // 数字键 3×4 + 底行(0、+/-、取消、确定)
            int padTop = box.Bottom + 12;
            // Three digit rows, each with a function key in column 3. The fourth row is null
            // slots, skipped when controls are added, because the bottom keys change width
            // depending on allowNegative.
            var keys = new Control[]
            {
                DigitKey("7", 0, 0), DigitKey("8", 1, 0), DigitKey("9", 2, 0), FuncKey("←", 3, 0, (s, e) => PressBack()),
                DigitKey("4", 0, 1), DigitKey("5", 1, 1), DigitKey("6", 2, 1), FuncKey(".", 3, 1, (s, e) => PressDot()),
                DigitKey("1", 0, 2), DigitKey("2", 1, 2), DigitKey("3", 2, 2), FuncKey("清空", 3, 2, (s, e) => PressClear()),
                null, null, null, null // 底行占位，下面单独建
            };
            // Without a sign key, the zero key spans two columns: 84*2 + 8 = 176 pixels. The
            // bottom row's y is padTop + 3*(64+8) = 94 + 216 = 310.
            var zero = UiKit.Button("0", _allowNegative ? BtnW : BtnW * 2 + Gap, BtnH, UiKit.F(20f, FontStyle.Bold));
            zero.Location = new Point(PadMargin, padTop + 3 * (BtnH + Gap));
            zero.Click += (s, e) => PressDigit('0');

            Button sign = null;
            if (_allowNegative)
            {
                sign = UiKit.Button("+ / -", BtnW, BtnH, UiKit.F(15f));
                sign.Location = new Point(PadMargin + BtnW + Gap, padTop + 3 * (BtnH + Gap));
                sign.Click += (s, e) => PressSign();
            }
            var cancel = UiKit.Button("取消", BtnW, BtnH, UiKit.F(15f));
            // Both branches give 14 + 84*2 + 16 = 198, which is column 2. OK takes column 3 at 14
            // + 3*(84+8) = 290.
            cancel.Location = new Point(PadMargin + (_allowNegative ? BtnW * 2 + Gap * 2 : BtnW * 2 + Gap * 2), padTop + 3 * (BtnH + Gap));
            cancel.DialogResult = DialogResult.Cancel;
            var ok = UiKit.PrimaryButton("确定", BtnW, BtnH, UiKit.F(16f, FontStyle.Bold));
            ok.Location = new Point(PadMargin + 3 * (BtnW + Gap), padTop + 3 * (BtnH + Gap));
            ok.Click += (s, e) => PressOk();

            // Height follows the bottom row: 310 + 64 + 14 = 388.
            ClientSize = new Size(padW, zero.Bottom + PadMargin);
            Controls.Add(box);
            foreach (var k in keys)
                if (k != null) Controls.Add(k);
            Controls.Add(zero);
            if (sign != null) Controls.Add(sign);
            Controls.Add(cancel);
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;
            // Buttons are kept out of the tab order and focus is cleared, so key input reaches the
            // form's handlers rather than a focused key.
            foreach (Control c in Controls)
                if (c is Button b) b.TabStop = false;
            ActiveControl = null;

            // 初值 = 点开时输入框里的旧数字
            string init = (initial ?? "").Trim();
            // The initial text is filtered, not copied. Only digits survive, plus dots when
            // decimals are allowed and a leading '-' when negatives are allowed; e.g. " -12.50 "
            // gives "-12.50" with both flags on. _fresh is set whenever the trimmed text was
            // non-empty, even if nothing survived.
            _fresh = init.Length > 0;
            if (init.StartsWith("-") && allowNegative) _buf.Append('-');
            foreach (char ch in init)
                if (char.IsDigit(ch) || (ch == '.' && allowDecimal)) _buf.Append(ch);
            Sync();

            // 键盘直接敲（物理键盘）：数字 / 小数点
            KeyPress += (s, e) =>
            {
                // KeyPreview lets the form see key presses first. Only digits and, when allowed,
                // the dot are taken here; Enter, Escape and Backspace go through ProcessCmdKey.
                if (char.IsDigit(e.KeyChar)) { PressDigit(e.KeyChar); e.Handled = true; }
                else if (e.KeyChar == '.' && _allowDecimal) { PressDot(); e.Handled = true; }
            };
            // 尺寸就位后才定好字号（FitDialog）
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Runs before any control sees the key. Enter goes through the same validation as the OK
        /// key, and Escape closes with Cancel, leaving _result null.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            if (k == Keys.Return) { PressOk(); return true; }
            if (k == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
            if (k == Keys.Back) { PressBack(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Builds a digit key at grid cell (col, row). Its click feeds the first character of its
        /// label to PressDigit.
        /// </summary>
        private Button DigitKey(string text, int col, int row)
        {
            var b = UiKit.Button(text, BtnW, BtnH, UiKit.F(20f, FontStyle.Bold));
            b.Location = new Point(PadMargin + col * (BtnW + Gap), RowY(row));
            b.Click += (s, e) => PressDigit(text[0]);
            return b;
        }
        private Button FuncKey(string text, int col, int row, EventHandler onClick)
        {
            var b = UiKit.Button(text, BtnW, BtnH, UiKit.F(15f));
            b.Location = new Point(PadMargin + col * (BtnW + Gap), RowY(row));
            b.Click += onClick;
            // In integer mode the dot key is shown but disabled, and PressDot checks the flag as
            // well.
            if (text == "." && !_allowDecimal) b.Enabled = false;
            return b;
        }
        /// <summary>
        /// Row 0 starts at 94, the same value as padTop in the constructor (box top 12, height 70,
        /// gap 12). Both must change together if the box height changes.
        /// </summary>
        private static int RowY(int row) { return 94 + row * (BtnH + Gap); } // 12 + 70 + 12 为键盘起点

        private void PressDigit(char d)
        {
            // The first digit after opening replaces the initial value but keeps its sign: "-8"
            // then 3 gives "-3".
            if (_fresh) { bool neg = _buf.Length > 0 && _buf[0] == '-'; _buf.Clear(); if (neg) _buf.Append('-'); _fresh = false; }
            // The 13-character cap counts the '-' and '.' too. Further digits are ignored
            // silently.
            if (_buf.Length >= 13) return;
            // 单个前导 0：当前是 0 时替换
            string cur = _buf.ToString();
            // A lone zero is replaced instead of extended: "0" then 5 gives "5", and "-0" then 5
            // gives "-5". With allowLeadingZero the zero stays, so "007" can be typed.
            if (!_allowLeadingZero && (cur == "0" || cur == "-0")) { _buf.Length = 0; _buf.Append(cur == "-0" ? "-" : ""); }
            _buf.Append(d);
            Sync();
        }
        /// <summary>
        /// Toggles a leading '-' even on an empty buffer, which leaves just "-". Norm later turns a
        /// bare "-" into empty.
        /// </summary>
        private void PressSign()
        {
            _fresh = false;
            if (_buf.Length > 0 && _buf[0] == '-') _buf.Remove(0, 1);
            else _buf.Insert(0, '-');
            Sync();
        }
        private void PressDot()
        {
            if (!_allowDecimal) return;
            // On the first key after opening, the dot starts a new value: "0.", or "-0." if the
            // initial value was negative.
            if (_fresh) { bool neg = _buf.Length > 0 && _buf[0] == '-'; _buf.Clear(); if (neg) _buf.Append('-'); _fresh = false; _buf.Append("0."); Sync(); return; }
            string cur = _buf.ToString();
            // An empty or sign-only buffer gets "0.", so the display never begins with a dot. A
            // second dot is ignored, so "3.2" stays "3.2".
            if (cur.Length == 0 || cur == "-") _buf.Append("0.");
            else if (cur.IndexOf('.') < 0) _buf.Append('.');
            Sync();
        }
        /// <summary>
        /// Both keys drop the first-key overwrite mode. Backspace on an empty buffer only refreshes
        /// the display.
        /// </summary>
        private void PressBack() { _fresh = false; if (_buf.Length > 0) _buf.Length--; Sync(); }
        private void PressClear() { _fresh = false; _buf.Clear(); Sync(); }
        private void PressOk()
        {
            string n = Norm(_buf.ToString());
            // An empty result does not close the dialog. The display turns red with a prompt, and
            // the next key's Sync restores the colour and the buffer text.
            if (n.Length == 0) { _value.ForeColor = UiKit.Danger; _value.Text = _password ? "请输入密码" : "请输入数字"; return; }
            _result = n;
            DialogResult = DialogResult.OK;
        }
        /// <summary>
        /// Strips trailing dots and a bare sign: "12." gives "12", and "-." gives "-" and then "".
        /// </summary>
        private static string Norm(string s)
        {
            string t = (s ?? "").Trim();
            while (t.Length > 0 && t[t.Length - 1] == '.') t = t.Substring(0, t.Length - 1);
            if (t == "-") t = "";
            return t;
        }
        /// <summary>
        /// In password mode the label shows one dot per buffered character, never the digits.
        /// </summary>
        private void Sync()
        {
            _value.ForeColor = UiKit.TextMain;
            _value.Text = _password ? new string('●', _buf.Length) : _buf.ToString();
        }

        /// <summary>弹出数字键盘 → 确定返回字符串，取消/关闭返回 null。</summary>
        public static string Show(IWin32Window owner, string title, string initial,
            bool allowDecimal = true, string hint = null, bool allowNegative = false, bool password = false,
            bool allowLeadingZero = false)
        {
            // The dialog is disposed after closing; _result is read after ShowDialog returns and
            // is null unless PressOk set it.
            using (var dlg = new NumPadDialog(title, initial, allowDecimal, hint, allowNegative, password, allowLeadingZero))
            {
                if (owner != null) dlg.ShowDialog(owner); else dlg.ShowDialog();
                return dlg._result;
            }
        }

        /// <summary>给输入框挂触屏数字键盘：单击弹出键盘，确定后写回输入框（并把值交给 after 更新合计）。
        /// 键盘框随本框标题。允许负数会显示符号键。</summary>
        public static void Hook(TextBox tb, string title, bool allowDecimal = true,
            string hint = null, Action<string> after = null, bool allowNegative = false,
            bool allowLeadingZero = false)
        {
            // Opens on a mouse press rather than on focus, so tabbing into the box does not open
            // the keypad.
            tb.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left || tb.ReadOnly || !tb.Enabled) return; // 锁定时不弹键盘
                // The box's current text becomes the initial value, and password mode is always
                // off here.
                var r = Show(tb.FindForm(), title, (tb.Text ?? "").Trim(), allowDecimal, hint, allowNegative, false, allowLeadingZero);
                // A cancelled keypad leaves both the text box and the after callback untouched.
                if (r == null) return;
                tb.Text = r;
                if (after != null) after(r);
            };
        }
    }

    /// <summary>
    /// Base for full-window pages. It fills its parent, takes the theme background and passes the
    /// host, API client and session to subclasses. Its three virtual hooks do nothing here.
    /// </summary>
    public abstract class PageBase : UserControl
    {
        protected readonly AppHost Host;
        protected readonly ApiClient _api;
        protected readonly Session _session;
        // 页面记下构建时的深浅色主题
        public bool AppliedDark;
        protected PageBase(AppHost host, ApiClient api, Session session)
        {
            Host = host; _api = api; _session = session;
            Dock = DockStyle.Fill;
            BackColor = UiKit.Bg;
            // Captured once at construction; later changes to UiKit.IsDark do not update it.
            AppliedDark = UiKit.IsDark;
        }
        public virtual void OnShowPage() { }
        public virtual void OnShownPage() { }
        /// <summary>预热：数据存到页面字段，留给 OnShowPage 直接用。</summary>
        public virtual void OnPrewarm() { }
        protected bool Check(ApiResult r)
        {
            // Shows an error dialog with the result's message, or a generic failure text when it
            // is empty. Returning false lets callers stop early.
            if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "操作失败", "错误"); return false; }
            return true;
        }

        /// <summary>商品列表的条码+名称+分类+两价+成本+库存+预警+单位+停用 指纹。</summary>
        protected static string GoodsSignature(System.Collections.Generic.List<Newtonsoft.Json.Linq.JObject> rows)
        {
            // One segment per row, with fields joined by '|' and each row ended by ';'. Two lists
            // give equal strings only if these fields match in the same row order.
            if (rows == null) return "";
            var sb = new System.Text.StringBuilder(rows.Count * 32);
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // Numbers are written with up to four decimals and no trailing zeros, so 12.5 and
                // 12.50 give the same text. Disabled becomes "1" only when it is a JSON boolean
                // true; a string "true" yields "0".
                sb.Append(TextOf(r["barcode"])).Append('|').Append(TextOf(r["name"])).Append('|')
                  .Append(TextOf(r["category"])).Append('|')
                  .Append(NumOf(r["salePrice"]).ToString("0.####")).Append('|')
                  .Append(NumOf(r["memberPrice"]).ToString("0.####")).Append('|')
                  .Append(NumOf(r["costPrice"]).ToString("0.####")).Append('|')
                  .Append(NumOf(r["stockQty"]).ToString("0.####")).Append('|')
                  .Append(NumOf(r["warnQty"]).ToString("0.####")).Append('|')
                  .Append(TextOf(r["unit"])).Append('|')
                  .Append((r["disabled"] != null && r["disabled"].Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)r["disabled"]) ? "1" : "0")
                  .Append(';');
            }
            return sb.ToString();
        }
        /// <summary>
        /// Missing or null tokens become empty text.
        /// </summary>
        private static string TextOf(Newtonsoft.Json.Linq.JToken t)
        { return (t != null && t.Type != Newtonsoft.Json.Linq.JTokenType.Null) ? t.ToString() : ""; }
        /// <summary>
        /// Missing, null or unparseable values count as 0, so they fingerprint the same as an
        /// explicit zero.
        /// </summary>
        private static double NumOf(Newtonsoft.Json.Linq.JToken t)
        { double d; return (t != null && t.Type != Newtonsoft.Json.Linq.JTokenType.Null && double.TryParse(t.ToString(), out d)) ? d : 0; }
    }
}
