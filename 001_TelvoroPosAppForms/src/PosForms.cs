/*
 * Small modal dialogs for the sales screen. CartEditDialog edits a cart line's quantity and price
 * through one shared on-screen keypad. Whichever box last took focus becomes the keypad's target,
 * held in _target, and a _fresh flag makes the first key replace the selected text. Confirm
 * validates and rounds both values into Qty and Price. The delete key instead sets Deleted and
 * also closes with OK. TextInputDialog asks for one line of text and can hook the numeric keypad
 * onto its box.
 */
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Telvoro.Pos.App.Forms
{
    internal class CartEditDialog : Form
    {
        private const int Pad = 14;
        private const int KeyW = 84, KeyH = 64, Gap = 8;
        private readonly CartLine _line;
        private readonly TextBox _qty, _price;
        private readonly Panel _qtyWrap, _priceWrap;
        private TextBox _target;                 // 触屏键盘作用的输入框：数量 / 价格
        private bool _programmatic;              // 键盘写入不算手动编辑 → 不重新选中
        public double Qty { get; private set; }
        public double Price { get; private set; }
        /// <summary>
        /// Set by the delete key together with DialogResult OK. Qty and Price are then never
        /// assigned and stay 0, so callers must test this flag first.
        /// </summary>
        public bool Deleted { get; private set; }
        private bool _fresh = true;              // 目标框从被选中状态起跳；第一个数字键覆盖，再按才追加

        public CartEditDialog(CartLine line)
        {
            _line = line;
            Text = "修改：" + line.Name;
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            BackColor = UiKit.Bg;
            // tw = 14*2 + 360 = 388 is the client width before scaling. w is the width of both
            // input frames and of the zero key.
            int w = 360, tw = Pad * 2 + w, pad = UiKit.Dpi(Pad);
            int kw = UiKit.Dpi(KeyW), kh = UiKit.Dpi(KeyH), gap = UiKit.Dpi(8);

            // —— 触屏输入行：输入框由带框面板包住，撑满 360 宽便于点中 ——
            var lbQty = UiKit.Label("数量" + (line.IsWeight ? "（kg，支持小数）" : ""), UiKit.FontSmall, UiKit.TextSub);
            lbQty.Location = new Point(pad, UiKit.Dpi(12));
            // Quantity shows up to three decimals with a '.' separator whatever the culture,
            // matching the invariant parsing in Confirm.
            _qty = MakeInput(line.Qty.ToString("0.###", CultureInfo.InvariantCulture));
            _qtyWrap = WrapInput(_qty, UiKit.Dpi(w));
            _qtyWrap.Location = new Point(pad, UiKit.Dpi(12) + lbQty.PreferredHeight + UiKit.Dpi(4));
            // For a gift line, the label reports the stored price that applies again once the gift
            // is undone, while the box shows 0.00. Otherwise it notes the original price only when
            // the price was changed.
            var lbPrice = UiKit.Label(
                line.IsGift
                    ? "成交价（赠品行：0 元结算，退赠后恢复 " + line.Price.ToString("F2") + "）"
                    : "成交价" + (line.Price != line.OrigPrice ? "（已改价，原价 " + line.OrigPrice.ToString("F2") + "）" : ""),
                UiKit.FontSmall, UiKit.TextSub);
            lbPrice.MaximumSize = new Size(UiKit.Dpi(w), 0);
            lbPrice.Location = new Point(pad, _qtyWrap.Bottom + UiKit.Dpi(Pad));
            _price = MakeInput(line.IsGift ? "0.00" : line.Price.ToString("F2", CultureInfo.InvariantCulture));
            // A read-only box is refused by SetTarget, so the keypad can never type into a gift
            // line's price.
            if (line.IsGift) _price.ReadOnly = true;
            _priceWrap = WrapInput(_price, UiKit.Dpi(w));
            _priceWrap.Location = new Point(pad, lbPrice.Bottom + UiKit.Dpi(4));

            // 触屏数字键盘（数量 / 价格 两个输入框共用）
            int padTop = _priceWrap.Bottom + UiKit.Dpi(Pad);
            string[][] rows = new string[][] { new[] { "7", "8", "9" }, new[] { "4", "5", "6" }, new[] { "1", "2", "3" } };
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                {
                    string n = rows[r][c];
                    // n is declared inside the loop, so each key's lambda captures its own digit.
                    AddKey(n, kw, pad + c * (kw + gap), padTop + r * (kh + gap), () => TypeDigit(n[0]));
                }
            // Function keys take column 3 of the first three rows. The zero key below spans the
            // full 360-wide row.
            AddKey("←", kw, pad + 3 * (kw + gap), padTop, TypeBack, 15f);
            AddKey(".", kw, pad + 3 * (kw + gap), padTop + (kh + gap), TypeDot, 15f);
            AddKey("清空", kw, pad + 3 * (kw + gap), padTop + 2 * (kh + gap), TypeClear, 15f);
            AddKey("0", UiKit.Dpi(w), pad, padTop + 3 * (kh + gap), () => TypeDigit('0'));

            // The buttons sit below the four key rows: padTop plus four key heights, three gaps
            // and 12.
            int buttonY = padTop + 4 * kh + 3 * gap + UiKit.Dpi(12);
            var ok = UiKit.PrimaryButton("确定", UiKit.Dpi(180), UiKit.Dpi(52)); ok.Location = new Point(pad, buttonY);
            ok.Click += (s, e) => Confirm();
            // Delete and cancel follow OK with 8-unit gaps: 180 + 8 = 188, and 188 + 82 + 8 = 278,
            // written as 180 + 98.
            var del = UiKit.DangerButton("删除", UiKit.Dpi(82), UiKit.Dpi(52)); del.Location = new Point(pad + UiKit.Dpi(180 + 8), buttonY);
            del.Click += (s, e) => { Deleted = true; DialogResult = DialogResult.OK; };
            var cancel = UiKit.Button("取消", UiKit.Dpi(82), UiKit.Dpi(52)); cancel.Location = new Point(pad + UiKit.Dpi(180 + 98), buttonY);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            Controls.AddRange(new Control[] { lbQty, _qtyWrap, lbPrice, _priceWrap, ok, del, cancel });
            ClientSize = new Size(UiKit.Dpi(tw), buttonY + UiKit.Dpi(52) + pad);
            // 默认编辑数量，并把框内容选中（按数字直接覆盖输入）；点中价格框切换目标
            _target = _qty;
            // Focus arriving at either box, by click, tab or panel click, makes it the keypad
            // target.
            _qty.Enter += (s, e) => SetTarget(_qty);
            _price.Enter += (s, e) => SetTarget(_price);
            Shown += (s, e) => _qty.Focus();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            // Enter confirms through the same validation as the OK button, and Escape cancels. No
            // AcceptButton is set, so Enter is handled only here.
            if (k == Keys.Return) { Confirm(); return true; }
            if (k == Keys.Escape) { DialogResult = DialogResult.Cancel; return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private static TextBox MakeInput(string text)
        {
            return new TextBox { Text = text, Font = UiKit.FontBigBtn, BackColor = UiKit.CardBg,
                ForeColor = UiKit.TextMain, BorderStyle = BorderStyle.None };
        }
        // 用一个带框的面板包住输入框，整个框可点 → 就地切换输入目标 + 高亮
        private Panel WrapInput(TextBox tb, int w)
        {
            // Frame height is at least 42 scaled units and grows with the text box. The box is
            // centred vertically, with a minimum top offset of 1.
            int h = Math.Max(UiKit.Dpi(42), tb.PreferredHeight + UiKit.Dpi(12));
            var bg = tb.ReadOnly ? UiKit.SurfaceAlt : UiKit.CardBg;
            var p = new Panel { Size = new Size(w, h), BackColor = bg };
            tb.BackColor = bg; tb.Width = w - UiKit.Dpi(20);
            tb.Location = new Point(UiKit.Dpi(10), Math.Max(1, (h - tb.PreferredHeight) / 2));
            // Typing on a physical keyboard ends overwrite mode. Keypad writes go through Set,
            // which raises _programmatic so they leave the flag alone.
            tb.TextChanged += (s, e) => { if (!_programmatic) _fresh = false; };
            // A plain click inside the current target reselects its whole text.
            tb.MouseUp += (s, e) => { if (tb == _target && !tb.ReadOnly && tb.SelectionLength == 0) tb.SelectAll(); };
            // The current target gets a 2-unit border in the primary colour, the other a 1-unit
            // border. SetTarget invalidates both panels so the highlight moves.
            p.Paint += (s, e) =>
            {
                bool cur = _target == tb;
                float inset = (cur ? 1f : 0.5f) * UiKit.DpiScale;
                using (var pen = new Pen(cur ? UiKit.Primary : UiKit.BtnBorder, (cur ? 2f : 1f) * UiKit.DpiScale))
                    e.Graphics.DrawRectangle(pen, inset, inset, p.Width - inset * 2, p.Height - inset * 2);
            };
            p.Click += (s, e) => tb.Focus();   // 触发输入框的 Enter → SetTarget
            p.Controls.Add(tb);
            return p;
        }
        // 触屏数字键：点中数量/价格任一输入框即可输入（目标 = 上次选中的输入框）
        private void AddKey(string text, int w, int x, int y, Action act, float fontSize = 20f)
        {
            var b = UiKit.Button(text, w, UiKit.Dpi(KeyH), UiKit.F(fontSize, fontSize >= 18 ? FontStyle.Bold : FontStyle.Regular));
            b.Location = new Point(x, y); b.TabStop = false;   // 焦点始终留在真输入框上
            b.Click += (s, e) => act();
            Controls.Add(b);
        }
        /// <summary>
        /// Ignores null and read-only boxes. Otherwise it arms overwrite mode and selects all of
        /// the box's text.
        /// </summary>
        private void SetTarget(TextBox tb)
        {
            if (tb == null || tb.ReadOnly) return;
            _target = tb; _fresh = true; tb.SelectAll();
            _qtyWrap.Invalidate();
            _priceWrap.Invalidate();
        }
        private void TypeDigit(char d)
        {
            if (_target == null) return;
            // In overwrite mode the box's text is ignored: "2.5" then 7 gives "7". A lone "0" is
            // also replaced, so "0" then 5 gives "5".
            string cur = _fresh ? "" : _target.Text;
            if (cur == "0") cur = "";
            Set(cur + d); _fresh = false;
        }
        private void TypeDot()
        {
            if (_target == null) return;
            string cur = _fresh ? "" : _target.Text;
            // Adds a dot only if none exists: empty text becomes "0.", "3" becomes "3.", and "3.2"
            // is left as is.
            if (cur.IndexOf('.') < 0) cur = cur.Length == 0 ? "0." : cur + ".";
            Set(cur); _fresh = false;
        }
        private void TypeBack()
        {
            if (_target == null) return;
            // Backspace always edits the visible text, even in overwrite mode, removing its last
            // character.
            _fresh = false;
            string cur = _target.Text;
            Set(cur.Length > 0 ? cur.Substring(0, cur.Length - 1) : "");
        }
        private void TypeClear()
        {
            if (_target == null) return;
            _fresh = false; Set("");
        }
        private void Set(string s)
        {
            _programmatic = true;
            // The caret moves to the end so the new text is not left selected. The finally block
            // clears _programmatic even if the assignment throws.
            try { _target.Text = s; _target.SelectionStart = s.Length; }
            finally { _programmatic = false; }
        }
        private void Confirm()
        {
            double qty, price;
            // Both fields parse with the invariant culture, so only '.' works as the decimal
            // point. Quantity must be above zero, and price zero or more.
            if (!double.TryParse(_qty.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out qty) || qty <= 0)
            { UiKit.Error(this, "数量必须大于0", "错误"); return; }
            if (!double.TryParse(_price.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out price) || price < 0)
            { UiKit.Error(this, "成交价不能为负", "错误"); return; }
            // Quantity rounds to three decimals (1.23456 gives 1.235) and price to two. A gift
            // line keeps its stored price and ignores the 0.00 in the box.
            Qty = Math.Round(qty, 3); Price = _line.IsGift ? _line.Price : Math.Round(price, 2);
            DialogResult = DialogResult.OK;
        }
    }

    internal class TextInputDialog : Form
    {
        public string Value { get; private set; }
        /// <summary>
        /// The short form is a plain text prompt with no keypad.
        /// </summary>
        public TextInputDialog(string title, string prompt, string initial) : this(title, prompt, initial, false, true) { }
        public TextInputDialog(string title, string prompt, string initial, bool numeric, bool allowDecimal = true)
        {
            // 先设字号再建控件；尺寸就位后由 FitDialog 定好字号。
            Text = title; Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(360, 150); BackColor = UiKit.Bg;
            var lb = UiKit.Label(prompt, UiKit.FontNormal); lb.Location = new Point(20, 20);
            var tb = UiKit.Input(310, initial ?? ""); tb.Location = new Point(20, 48);
            // When numeric, a left click opens the keypad with leading zeros allowed, so values
            // like "007" are kept as typed.
            if (numeric) NumPadDialog.Hook(tb, title, allowDecimal, allowLeadingZero: true);
            var ok = UiKit.PrimaryButton("确定", 90, 34); ok.Location = new Point(150, 92);
            // Value is the raw box text, set only on OK; a cancel leaves it null.
            ok.Click += (s, e) => { Value = tb.Text; DialogResult = DialogResult.OK; };
            var cancel = UiKit.Button("取消", 90, 34); cancel.Location = new Point(250, 92);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            Controls.AddRange(new Control[] { lb, tb, ok, cancel }); AcceptButton = ok;
            Shown += (s, e) => tb.Focus();
            UiKit.FitDialog(this);
        }
    }
}
