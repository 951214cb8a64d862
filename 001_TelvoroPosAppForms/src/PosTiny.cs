/*
 * Supplies the small custom-drawn pieces of the point-of-sale window: a cue-text helper for text
 * boxes, a goods card, an operations chip with an optional hint and badge, and a borderless
 * payment status dialog. Each control paints itself in OnPaint with double buffering and repaints
 * through Invalidate on hover or state change. GoodsCard works out its sold-out and low-stock
 * flags once in the constructor. It rebuilds its price sub-line on every paint and caches only the
 * shortened name. PayStatusDialog can be driven from any thread through its Set methods, which
 * move the change onto the UI thread and switch between the paying, success and failure views.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>POS 轻量界面组件：输入框占位、商品卡、业务 Chip、支付状态。</summary>
    internal static class PosTiny
    {
        /// <summary>
        /// Win32 edit-control message that sets the grey cue text shown while the box is empty.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// CharSet.Unicode marshals the cue string as UTF-16 into lParam.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>给空输入框加灰色占位提示（Windows 通用控件能力）。</summary>
        public static void SetCue(TextBox tb, string cue)
        {
            try
            {
                // A wParam of 1 keeps the cue visible even while the box has focus. Without a
                // handle yet, the send waits for HandleCreated, and that handler stays attached,
                // so the cue is sent again each time the handle is recreated.
                if (tb.IsHandleCreated) SendMessage(tb.Handle, EM_SETCUEBANNER, (IntPtr)1, cue);
                else tb.HandleCreated += (s, e) => SendMessage(tb.Handle, EM_SETCUEBANNER, (IntPtr)1, cue);
            }
            catch { /* 仅视觉增强，失败不影响功能 */ }
        }
    }

    // ============================================================
    // 商品卡：白卡 + 圆角细边，hover 变主色边，低库存左侧警示条
    // ============================================================
    internal sealed class GoodsCard : Control
    {
        /// <summary>
        /// These fonts are static and shared by every card instance.
        /// </summary>
        private static readonly Font NameFont = UiKit.F(8F);
        private static readonly Font PriceFont = UiKit.F(12F, FontStyle.Bold);
        /// <summary>
        /// Same face with strikeout, used for the price only when the card is blocked as sold out.
        /// </summary>
        private static readonly Font PriceFontOut = UiKit.F(12F, FontStyle.Bold | FontStyle.Strikeout);
        private static readonly Font SubFont = UiKit.F(7F);

        private readonly string _barcode;
        private readonly string _name;
        private readonly double _price;
        private readonly double _memberPrice;
        private readonly bool _showStock;
        private readonly double _stock;
        private readonly bool _lowStock;
        private readonly bool _soldOut;
        private readonly bool _allowNeg;
        private bool _hover;
        // 库存子行/会员价：每次绘制时计算，供 PaintSubLine 使用
        private string _subMember;
        /// <summary>
        /// The sub-line fields are written by PrepareSubLine and read by PaintSubLine in the same
        /// OnPaint pass, so PrepareSubLine must run first.
        /// </summary>
        private string _subStock;
        private Color _subStockCol;
        private int _subMemberW;
        private int _subStockW;
        // 名称截断缓存：宽度不变时复用
        private string _nameShown;
        /// <summary>
        /// -1 never matches a real width, since NameForPaint uses at least 10, so the first paint
        /// always computes the shortened name.
        /// </summary>
        private int _nameShownW = -1;

        public GoodsCard(string barcode, string name, double price, double memberPrice,
                         bool manageStock, double stock, double warn, bool allowNegativeStock)
        {
            _barcode = barcode;
            // A null or empty name falls back to the barcode, so the card never shows a blank
            // title.
            _name = string.IsNullOrEmpty(name) ? barcode : name;
            _price = price;
            _memberPrice = memberPrice;
            _showStock = manageStock;
            _stock = stock;
            _allowNeg = allowNegativeStock;
            // Stock at or below 1e-9 counts as sold out, which absorbs floating-point leftovers.
            // With warn 5, stock 0 is sold out, 3 or 5 is low and 5.1 is neither, so the two flags
            // never both hold. Both stay false when stock is not managed.
            _soldOut = manageStock && stock <= 1e-9;
            _lowStock = manageStock && stock > 1e-9 && stock <= warn + 1e-9;
            // ResizeRedraw repaints on every size change, which the cached name width and the
            // sub-line fit depend on.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // A blocked card is disabled, so it ignores clicks and keeps the default cursor.
            if (SoldOutBlocked) { Enabled = false; Cursor = Cursors.Default; }
            else Cursor = Cursors.Hand;
            BackColor = UiKit.CardBg;
        }

        /// <summary>缺货默认禁点；开了负库存允许超卖就照常收（角标标注库存）。</summary>
        private bool SoldOutBlocked { get { return _soldOut && !_allowNeg; } }
        public string Barcode { get { return _barcode; } }
        public string GoodsName { get { return _name; } }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        /// <summary>
        /// Blocked cards draw every color at alpha 115 of 255, about 45% opacity; other cards get
        /// the color unchanged.
        /// </summary>
        private Color Fade(Color c)
        {
            // 禁点的缺货卡整体褪淡
            if (!SoldOutBlocked) return c;
            return Color.FromArgb(115, c.R, c.G, c.B);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Filling the whole client area first with the parent's opaque background makes the
            // corners outside the rounded path match what lies behind the card; a translucent
            // parent color falls back to the card's own.
            Color bg = Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : BackColor;
            using (SolidBrush back = new SolidBrush(bg)) g.FillRectangle(back, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Color fill = Fade(_hover ? UiKit.PrimaryLight : UiKit.CardBg);
            Color line = Fade(_hover ? UiKit.Primary : UiKit.Divider);
            // Width - 1 and Height - 1 keep the one-pixel outline inside the client area.
            using (GraphicsPath path = UiKit.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), UiKit.Dpi(10)))
            {
                using (SolidBrush fb = new SolidBrush(fill)) g.FillPath(fb, path);
                using (Pen p = new Pen(line)) g.DrawPath(p, path);
                if (_lowStock)
                {
                    // Clipping to the rounded path makes the warning strip follow the rounded left
                    // corners; the strip is at least 2 pixels wide.
                    g.SetClip(path);
                    using (SolidBrush wb = new SolidBrush(Fade(UiKit.Warning)))
                        g.FillRectangle(wb, 0, 0, Math.Max(2, UiKit.Dpi(3)), Height);
                    g.ResetClip();
                }
            }

            // 商品名最多两行，在顶部区域内居中
            TextRenderer.DrawText(g, NameForPaint(g), NameFont,
                new Rectangle(UiKit.Dpi(4), UiKit.Dpi(2), Math.Max(0, Width - UiKit.Dpi(8)), UiKit.Dpi(38)),
                Fade(UiKit.TextMain),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

            // Seven units of padding on each side; inner is the width shared by the price row and
            // the sub-line.
            int px = UiKit.Dpi(7);
            int inner = Math.Max(0, Width - px * 2);
            // The member price shows only when it is positive and lower than retail by more than
            // 1e-9: retail 10 with member 9.5 shows it, member 10 or 0 does not.
            bool hasMember = _memberPrice > 0 && _memberPrice < _price - 1e-9;
            // Zero means neither the stock nor the member text remains, so no sub-line is painted.
            int reserveSub = PrepareSubLine(g, hasMember, inner);
            // "0.##" with the invariant culture prints 12.5 as "12.5" and 12 as "12", always with
            // a dot.
            string priceText = "¥" + _price.ToString("0.##", CultureInfo.InvariantCulture);
            Font priceFont = SoldOutBlocked ? PriceFontOut : PriceFont;
            int priceY = UiKit.Dpi(40);
            int priceH = UiKit.Dpi(22);
            // 零售价整宽一行：避免塞进小格子被截成 "¥…"
            TextRenderer.DrawText(g, priceText, priceFont,
                new Rectangle(px, priceY, inner, priceH), Fade(UiKit.TextMain),
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // The sub-line sits directly under the 22-unit price band.
            if (reserveSub > 0) PaintSubLine(g, new Rectangle(px, priceY + priceH, inner, UiKit.Dpi(13)));
        }

        private string NameForPaint(Graphics g)
        {
            // Same width as the name rectangle in OnPaint, floored at 10 so measuring never gets a
            // zero or negative width.
            int w = Math.Max(10, Width - UiKit.Dpi(8));
            // The cache is keyed on width alone; the name is readonly, so only a resize changes
            // the result.
            if (_nameShown != null && _nameShownW == w) return _nameShown;
            _nameShownW = w;
            _nameShown = ClipToTwoLines(g, _name, NameFont, w);
            return _nameShown;
        }

        /// <summary>名称超两行时换行绘制会暴露下半截，给出安全截断。</summary>
        private static string ClipToTwoLines(Graphics g, string text, Font font, int maxW)
        {
            Size sz = new Size(maxW, int.MaxValue);
            TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
            // Height of one wrapped line, measured from a single "W"; the limit used below is
            // twice this.
            int twoLines = TextRenderer.MeasureText(g, "W", font, sz, f).Height;
            // Text that already fits in two lines comes back unchanged, with no ellipsis.
            if (TextRenderer.MeasureText(g, text, font, sz, f).Height <= twoLines * 2) return text;
            // Binary search for the longest prefix that still fits in two lines once trailing
            // spaces are trimmed and "…" is added. best starts at 1, so even when nothing fits the
            // result is the first character plus "…".
            int lo = 1, hi = text.Length, best = 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                string cand = text.Substring(0, mid).TrimEnd() + "…";
                // A prefix that fits moves lo up and one that does not moves hi down; for a
                // 40-character name mid goes 20, then 30 or 10, and ends after about six
                // measurements.
                if (TextRenderer.MeasureText(g, cand, font, sz, f).Height <= twoLines * 2) { best = mid; lo = mid + 1; }
                else hi = mid - 1;
            }
            return text.Substring(0, best).TrimEnd() + "…";
        }

        // 会员价放左、库存放右，同一行：卡越窄越要省纵向高度
        private int PrepareSubLine(Graphics g, bool hasMember, int inner)
        {
            // Resets every field so nothing from the previous paint carries over, such as a member
            // price dropped on a narrower width.
            _subMember = null; _subStock = null; _subStockCol = Color.Empty; _subMemberW = 0; _subStockW = 0;
            if (_showStock)
            {
                // The sold-out wording depends on overselling: when allowed it shows "缺货" in the
                // warning color, when blocked "已售罄" in the danger color. Otherwise it shows the
                // stock count, in the warning color when low and the hint color when not.
                _subStock = _soldOut ? (_allowNeg ? "缺货" : "已售罄")
                    : "库存" + _stock.ToString("0.##", CultureInfo.InvariantCulture);
                _subStockCol = _soldOut ? (_allowNeg ? UiKit.Warning : UiKit.Danger) : (_lowStock ? UiKit.Warning : UiKit.TextHint);
                _subStockW = TextRenderer.MeasureText(g, _subStock, SubFont).Width;
            }
            if (hasMember)
            {
                _subMember = "会员" + _memberPrice.ToString("0.##", CultureInfo.InvariantCulture);
                _subMemberW = TextRenderer.MeasureText(g, _subMember, SubFont).Width;
            }
            // 窄卡丢会员价，保留库存
            if (_subMember != null && _subMemberW + _subStockW + UiKit.Dpi(8) > inner) { _subMember = null; _subMemberW = 0; }
            return _subMemberW + _subStockW;
        }

        private void PaintSubLine(Graphics g, Rectangle r)
        {
            if (_subMember != null)
                TextRenderer.DrawText(g, _subMember, SubFont,
                    new Rectangle(r.X, r.Y, _subMemberW, r.Height), Fade(UiKit.Primary),
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            if (_subStock != null)
            {
                // Stock is right-aligned but never starts left of the row, so on a very narrow
                // card it runs past the right edge instead.
                int sx = Math.Max(r.X, r.Right - _subStockW);
                TextRenderer.DrawText(g, _subStock, SubFont,
                    new Rectangle(sx, r.Y, _subStockW, r.Height), Fade(_subStockCol),
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            }
        }
    }

    // ============================================================
    // 业务 Chip：文本 + 可选副提示，危险态用 Danger 色做语义区分
    // ============================================================
    internal sealed class OpsChip : Control
    {
        // 缩放感知字体：缩放因子不变时复用静态缓存，变化时按因子重建
        private static Font _labelFontK;
        private static Font _hintFontK;
        private static Font _badgeFontK;
        private static float _fontK = -1f;

        /// <summary>
        /// Fonts are static and shared by every chip. A new set is built only when the scale
        /// differs from the cached one by 0.005 or more, so chips of one height share fonts, while
        /// chips of different heights rebuild them each time they paint in turn.
        /// </summary>
        private static void EnsureFonts(float k)
        {
            if (_labelFontK != null && Math.Abs(k - _fontK) < 0.005f) return;
            _fontK = k;
            _labelFontK = new Font("微软雅黑", 9F * k);
            _hintFontK = new Font("微软雅黑", 7F * k);
            _badgeFontK = new Font("微软雅黑", 7.5F * k, FontStyle.Bold);
        }

        private readonly string _hint;
        private readonly bool _danger;
        private bool _hover;
        private string _badge;

        /// <summary>角标文本：null 或空时隐藏</summary>
        public string Badge
        {
            get { return _badge; }
            // Assigning the same value returns early, so no repaint is queued.
            set { if (_badge == value) return; _badge = value; Invalidate(); }
        }

        public OpsChip(string text, string hint, bool danger)
        {
            // A null hint becomes empty, which OnPaint treats as having no hint.
            _hint = hint ?? "";
            _danger = danger;
            Text = text;
            // 96 by 42 is the base size; OnPaint scales every measure by Height / 42.
            Width = 96;
            Height = 42;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // k is 1 at the default height of 42; at 63 it is 1.5, which gives a 13.5-point label.
            float k = Height / 42F;
            EnsureFonts(k);
            Color fill = _hover ? UiKit.Elevated : UiKit.BtnNeutral;
            Color line = _hover ? UiKit.Primary : UiKit.BtnBorder;
            // The corner radius scales with k but is never below 2.
            using (GraphicsPath path = UiKit.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), Math.Max(2, (int)Math.Round(10 * k))))
            {
                using (SolidBrush fb = new SolidBrush(fill)) g.FillPath(fb, path);
                using (Pen p = new Pen(line, 1f)) g.DrawPath(p, path);
            }
            int textRight = Width - (int)Math.Round(6 * k);
            // 角标：右上角徽标，文本区收窄到角标左侧
            Rectangle badgeRect = Rectangle.Empty;
            if (!string.IsNullOrEmpty(_badge))
            {
                Size bz = TextRenderer.MeasureText(g, _badge, _badgeFontK, Size.Empty, TextFormatFlags.NoPadding);
                int bh = (int)Math.Round(19 * k);
                // The badge is at least as wide as it is tall, so a one-character badge stays
                // square. Longer text widens it by 12k of padding.
                int bw = Math.Max(bh, bz.Width + (int)Math.Round(12 * k));
                badgeRect = new Rectangle(Width - bw - (int)Math.Round(4 * k), (int)Math.Round(2 * k), bw, bh);
                // The text area ends 3k left of the badge, so the label never runs under it.
                textRight = badgeRect.Left - (int)Math.Round(3 * k);
            }
            int padL = (int)Math.Round(8 * k);
            Color fg = _danger ? UiKit.Danger : UiKit.TextMain;
            if (_hint.Length == 0)
            {
                TextRenderer.DrawText(g, Text, _labelFontK,
                    new Rectangle(padL, 0, textRight - padL, Height), fg,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
            else
            {
                // 副提示靠右；与主标签放不下时不画副提示
                Size hs = TextRenderer.MeasureText(g, _hint, _hintFontK);
                Size ls = TextRenderer.MeasureText(g, Text, _labelFontK);
                // The hint width is its measured width plus 4k, capped at the space available for
                // text.
                int hw = Math.Min(hs.Width + (int)Math.Round(4 * k), Math.Max(0, textRight - padL));
                // If the label and the hint cannot both fit, the hint is dropped and the label
                // gets the whole width, with an ellipsis if it is still too long.
                if (hw > 0 && padL + ls.Width + hw > textRight) hw = 0;
                TextRenderer.DrawText(g, Text, _labelFontK,
                    new Rectangle(padL, 0, textRight - padL - hw, Height), fg,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                if (hw > 0)
                    TextRenderer.DrawText(g, _hint, _hintFontK,
                        new Rectangle(textRight - hw, 0, hw, Height), UiKit.TextHint,
                        TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
            // The badge is drawn last so it sits on top of the text.
            if (badgeRect.Width > 0) UiKit.DrawAlertBadge(g, badgeRect, _badge);
        }
    }

    // ============================================================
    // 收银支付状态弹窗
    // ============================================================
    internal sealed class PayStatusDialog : Form
    {
        private static readonly Font AmountFont = UiKit.F(22F, FontStyle.Bold);
        /// <summary>
        /// Paying is the starting state; Success and Fail pick the icon color and shape.
        /// </summary>
        private enum St { Paying, Success, Fail }

        /// <summary>
        /// _spin drives the paying arc; _autoClose closes the dialog after a success.
        /// </summary>
        private readonly Timer _spin = new Timer();
        private readonly Timer _autoClose = new Timer();
        private readonly Rectangle _iconRect;
        private St _st = St.Paying;
        private float _angle;
        private readonly Label _amountLabel;
        private readonly Label _textLabel;
        private readonly Button _closeBtn;
        private readonly Button _retryBtn;
        private Action _retryAction;

        public PayStatusDialog(double amount)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(380, 256);
            _iconRect = new Rectangle(UiKit.Dpi(162), UiKit.Dpi(26), UiKit.Dpi(56), UiKit.Dpi(56));
            BackColor = UiKit.CardBg;
            Font = UiKit.FontNormal;
            ShowInTaskbar = false;
            _amountLabel = new Label
            {
                Text = "¥ " + amount.ToString("F2", CultureInfo.InvariantCulture),
                Font = AmountFont, ForeColor = UiKit.Danger, AutoSize = false,
                Size = new Size(380, 38), Location = new Point(0, 90),
                TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent
            };
            _textLabel = new Label
            {
                Text = "支付中，请让顾客在付款码页面确认…", Font = UiKit.FontNormal,
                ForeColor = UiKit.TextSub, AutoSize = false,
                Size = new Size(320, 60), Location = new Point(30, 134),
                TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent
            };
            _closeBtn = UiKit.PrimaryButton("关 闭", 120, 36, null);
            _closeBtn.Location = new Point(130, 204);
            _closeBtn.Visible = false;
            _closeBtn.Click += (s, e) => Close();
            _retryBtn = UiKit.PrimaryButton("重试落单", 120, 36, null);
            _retryBtn.Location = new Point(65, 204);
            _retryBtn.Visible = false;
            // The retry action is taken and cleared before it runs, so a second click does nothing
            // until SetFailWithRetry supplies a new one. It runs on the thread pool, so it has to
            // report back through the Set methods, which move to the UI thread.
            _retryBtn.Click += (s, e) => { var a = _retryAction; if (a == null) return; _retryAction = null; SetPaying("正在重试落单…"); System.Threading.Tasks.Task.Run(a); };
            Controls.AddRange(new Control[] { _amountLabel, _textLabel, _retryBtn, _closeBtn });

            _spin.Interval = 80;
            // 36 degrees every 80 ms turns the arc once every 800 ms; only the icon rectangle is
            // invalidated.
            _spin.Tick += (s, e) => { _angle = (_angle + 36F) % 360F; Invalidate(_iconRect); };
            _autoClose.Interval = 1600;
            // Stopping inside Tick makes the 1600 ms timer fire only once.
            _autoClose.Tick += (s, e) => { _autoClose.Stop(); Close(); };
            // The dialog opens in the paying state with the spinner already running.
            _spin.Start();
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// The Set methods can be called from any thread; each one queues its change through
        /// PostUi.
        /// </summary>
        public void SetPaying(string text) { PostUi(() => Apply(St.Paying, text, false)); }
        public void SetSuccess(string text) { PostUi(() => Apply(St.Success, text, false)); }
        public void SetFail(string text) { PostUi(() => Apply(St.Fail, text, true)); }
        public void SetFailWithRetry(string text, Action onRetry)
        {
            PostUi(() =>
            {
                // Apply hides the retry button and recentres the close button, so showing retry
                // and shifting close must come after it.
                _retryAction = onRetry;
                Apply(St.Fail, text, true);
                _retryBtn.Visible = true;
                _closeBtn.Location = new Point(UiKit.Dpi(195), UiKit.Dpi(204));   // 失败态双按钮并排：保留重试
            });
        }

        private void PostUi(Action action)
        {
            // Before the handle exists the update is dropped, not queued; a BeginInvoke failure on
            // a closed form is swallowed.
            try { if (IsHandleCreated) BeginInvoke(action); } catch { /* 窗体已关 */ }
        }

        private void Apply(St st, string text, bool showClose)
        {
            _st = st;
            _textLabel.Text = text;
            _textLabel.ForeColor = st == St.Fail ? UiKit.Danger : (st == St.Success ? UiKit.Success : UiKit.TextSub);
            _amountLabel.ForeColor = st == St.Success ? UiKit.Success : UiKit.Danger;
            // Every state change starts from the single centred close button; only
            // SetFailWithRetry brings back the retry button.
            _retryBtn.Visible = false;
            _closeBtn.Location = new Point(UiKit.Dpi(130), UiKit.Dpi(204));
            _closeBtn.Visible = showClose;
            // The spinner runs only while paying.
            if (st == St.Paying) _spin.Start(); else _spin.Stop();
            if (st == St.Success) _autoClose.Start();
            else _autoClose.Stop();   // 失败时不自动关闭，留给收银员处理
            // A full invalidate lets the icon switch between the arc, the check mark and the
            // cross.
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateRegion();
        }

        /// <summary>无系统边框，自己裁出圆角窗体区域</summary>
        private void UpdateRegion()
        {
            // Skips the region update while the form has no size.
            if (Width <= 0 || Height <= 0) return;
            using (GraphicsPath path = UiKit.RoundedRect(new Rectangle(0, 0, Width, Height), UiKit.Dpi(12)))
            {
                // The old region is disposed only after the new one is assigned.
                Region old = Region;
                Region = new Region(path);
                if (old != null) old.Dispose();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The outline is drawn here because the form has no system border.
            using (Pen border = new Pen(UiKit.Divider)) g.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            if (_st == St.Paying)
            {
                using (Pen arc = new Pen(UiKit.Primary, 5F * UiKit.DpiScale))
                {
                    arc.StartCap = LineCap.Round;
                    arc.EndCap = LineCap.Round;
                    // A 280-degree arc leaves an 80-degree gap whose position turns with _angle,
                    // which makes the spinning effect.
                    g.DrawArc(arc, _iconRect, _angle, 280F);
                }
                TextRenderer.DrawText(g, "¥", UiKit.FontBold, _iconRect, UiKit.TextSub,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // Returning here skips the result icon while paying.
                return;
            }
            using (SolidBrush dot = new SolidBrush(_st == St.Success ? UiKit.Success : UiKit.Danger))
                g.FillEllipse(dot, _iconRect);
            using (Pen pen = new Pen(Color.White, 3.2F * UiKit.DpiScale))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                int cx = _iconRect.X + _iconRect.Width / 2;
                int cy = _iconRect.Y + _iconRect.Height / 2;
                if (_st == St.Success)
                {
                    // The check mark is a three-point polyline in white over the green circle.
                    g.DrawLines(pen, new[] {
                        new Point(cx - UiKit.Dpi(12), cy + UiKit.Dpi(1)),
                        new Point(cx - UiKit.Dpi(4), cy + UiKit.Dpi(9)),
                        new Point(cx + UiKit.Dpi(12), cy - UiKit.Dpi(8))
                    });
                }
                else
                {
                    // The cross is two diagonals reaching 9 units each way from the centre.
                    g.DrawLine(pen, cx - UiKit.Dpi(9), cy - UiKit.Dpi(9), cx + UiKit.Dpi(9), cy + UiKit.Dpi(9));
                    g.DrawLine(pen, cx - UiKit.Dpi(9), cy + UiKit.Dpi(9), cx + UiKit.Dpi(9), cy - UiKit.Dpi(9));
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Both timers are disposed together with the form.
                _spin.Dispose();
                _autoClose.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
