using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 收银台结算区圆角卡片（支付方式 / 结算 / 实收）：FillBack 底色，Accent 强调色描边（悬停浅染），
    /// 文字色取 TextColor，未设时取 Accent，再没有取 ForeColor。
    /// </summary>
    internal sealed class PayCard : Control
    {
        private int _radius = 10;
        private Color _fill = Color.Empty;
        private Color _text = Color.Empty;
        private Color _accent = Color.Empty;
        private bool _hover;
        private bool _down;
        private bool _lookEnabled = true;

        public PayCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            ForeColor = UiKit.TextMain;
            BackColor = UiKit.CardBg;
        }

        /// <summary>圆角半径（设计单位）。</summary>
        public int Radius { get { return _radius; } set { _radius = value; Invalidate(); } }

        /// <summary>卡片底色；未设时为卡片色。</summary>
        public Color FillBack { get { return _fill; } set { _fill = value; Invalidate(); } }

        /// <summary>文字颜色；未设时取 Accent / ForeColor。</summary>
        public Color TextColor { get { return _text; } set { _text = value; Invalidate(); } }

        /// <summary>强调色：描边与文字。</summary>
        public Color Accent { get { return _accent; } set { _accent = value; Invalidate(); } }

        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }
        protected override void OnForeColorChanged(EventArgs e) { Invalidate(); base.OnForeColorChanged(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

        /// <summary>
        /// 按禁用样式画否。Mono 弹模态框时把整个主窗体 Enabled 置 false，此时沿用上次外观，免得满屏变灰。
        /// </summary>
        private bool LooksEnabled()
        {
            Form f = FindForm();
            if (f == null || f.Enabled) _lookEnabled = Enabled;
            return _lookEnabled;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color outside = Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : UiKit.CardBg;
            using (SolidBrush ob = new SolidBrush(outside)) g.FillRectangle(ob, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            bool filled = !_fill.IsEmpty;
            Color fill = filled ? _fill : UiKit.CardBg;
            Color accent = _accent.IsEmpty ? UiKit.Primary : _accent;
            // 悬停：实底加深，白底染一层强调色
            bool on = LooksEnabled();
            if (on && (_hover || _down))
                fill = filled ? Blend(fill, Color.Black, _down ? 0.16f : 0.08f) : Blend(fill, accent, _down ? 0.18f : 0.09f);
            Color line = filled ? fill : (!_accent.IsEmpty || _hover ? accent : UiKit.Divider);
            Color fore = !_text.IsEmpty ? _text : !_accent.IsEmpty ? _accent : ForeColor;
            if (!on) { fill = UiKit.BtnDisabledBg; line = UiKit.BtnDisabledBg; fore = UiKit.BtnDisabledFg; }

            using (GraphicsPath path = UiKit.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), UiKit.Dpi(_radius)))
            {
                using (SolidBrush fb = new SolidBrush(fill)) g.FillPath(fb, path);
                using (Pen p = new Pen(line, 1f)) g.DrawPath(p, path);
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(UiKit.Dpi(4), 0, Math.Max(0, Width - UiKit.Dpi(8)), Height), fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }

        private static Color Blend(Color a, Color b, float k)
        {
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * k),
                (int)(a.G + (b.G - a.G) * k),
                (int)(a.B + (b.B - a.B) * k));
        }
    }
}
