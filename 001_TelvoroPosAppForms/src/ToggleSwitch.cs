/*
 * Custom-drawn on/off switch. The state lives in _on. The On setter repaints and raises OnChanged
 * only on a real change, and every mouse-down flips it through that setter.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Telvoro.Pos.App.Forms {
    /// <summary>统一开关：圆角滑块式，主色=开，边框色=关。点击切换，触发 <see cref="OnChanged"/>。</summary>
    internal class ToggleSwitch : Control {
        private bool _on;
        public event Action OnChanged;

        public bool On {
            get { return _on; }
            set {
                // Setting the same value does nothing, so handlers never see duplicate
                // notifications. Setting a new value in code fires OnChanged just like a click
                // does.
                if (_on != value) {
                    _on = value;
                    Invalidate();
                    if (OnChanged != null) OnChanged();
                }
            }
        }

        public ToggleSwitch() {
            // The control paints everything itself, double-buffered, and redraws on resize so the
            // geometry follows its size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(46, 24);
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The track radius is half its height, so both ends are fully round. The knob diameter
            // is the track height minus Dpi(6), inset Dpi(3) from the active end.
            var r = new Rectangle(UiKit.Dpi(1), UiKit.Dpi(2), Width - UiKit.Dpi(2), Height - UiKit.Dpi(4));
            using (GraphicsPath p = UiKit.RoundedRect(r, r.Height / 2))
            using (SolidBrush b = new SolidBrush(_on ? UiKit.Primary : UiKit.BtnBorder))
                g.FillPath(b, p);
            int d = r.Height - UiKit.Dpi(6);
            int x = _on ? r.Right - d - UiKit.Dpi(3) : r.Left + UiKit.Dpi(3);
            using (SolidBrush knob = new SolidBrush(Color.White))
                g.FillEllipse(knob, x, r.Top + UiKit.Dpi(3), d, d);
        }

        /// <summary>
        /// Any mouse button toggles the switch on press, not on release.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            On = !On;
        }
    }
}
