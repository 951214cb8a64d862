/*
 * Shows a modal, themed message dialog and folds its outcome into OK or Cancel. Show turns a
 * control owner into its form, builds a private MsgForm and runs it modally. The form lays out a
 * wrapped label and one or two buttons in its constructor and sizes itself around them. It keeps
 * the kind and the icon rectangle in fields so that OnPaint can draw the round icon on each
 * repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 主题化消息框：按类型画图标，「确定」（可带「取消」）。不依赖其它窗体，启动前也能弹。
    /// 返回 OK；带取消时点取消/关闭返回 Cancel。
    /// </summary>
    public static class UiMsgBox
    {
        /// <summary>消息类型（决定图标与颜色）。</summary>
        public enum Kind
        {
            Info,
            Warning,
            Error,
            Question
        }

        /// <summary>弹出消息框；owner 可为 null（无主窗体时居中屏幕）。</summary>
        public static DialogResult Show(IWin32Window owner, string text, string caption, Kind kind, bool withCancel)
        {
            // 页面 / 页签传进来时取所在窗体作为父窗口
            Control oc = owner as Control;
            // A page or tab control is replaced by its containing form so the dialog centers over
            // the window. If FindForm returns null, owner becomes null and the dialog centers on
            // the screen instead.
            if (oc != null) owner = oc.FindForm();
            using (MsgForm f = new MsgForm(text ?? "", caption ?? "", kind, withCancel, owner != null))
            {
                DialogResult r = owner != null ? f.ShowDialog(owner) : f.ShowDialog();
                // Any result other than OK, such as closing the window or pressing Escape, becomes
                // Cancel only when a cancel button exists. Without one, callers only ever get OK.
                return r == DialogResult.OK ? DialogResult.OK : (withCancel ? DialogResult.Cancel : DialogResult.OK);
            }
        }

        private sealed class MsgForm : Form
        {
            private readonly Kind _kind;
            /// <summary>
            /// Computed once in the constructor and reused by OnPaint; the label and button
            /// positions are laid out relative to it.
            /// </summary>
            private readonly Rectangle _icon;

            public MsgForm(string text, string caption, Kind kind, bool withCancel, bool hasOwner)
            {
                _kind = kind;
                Text = caption;
                Font = UiKit.FontNormal;
                AutoScaleMode = AutoScaleMode.None;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                // With no owner window, the dialog appears in the taskbar and stays topmost, so it
                // can still be found above other windows.
                ShowInTaskbar = !hasOwner;
                StartPosition = hasOwner ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                TopMost = !hasOwner;
                BackColor = UiKit.Bg;

                int pad = UiKit.Dpi(22);
                int iconSize = UiKit.Dpi(36);
                _icon = new Rectangle(pad, pad, iconSize, iconSize);
                Label msg = UiKit.Label(text, UiKit.FontNormal, UiKit.TextMain);
                // A zero maximum height with a fixed maximum width makes the label wrap and grow
                // downward, so PreferredSize below returns the wrapped size.
                msg.MaximumSize = new Size(UiKit.Dpi(380), 0);
                msg.Location = new Point(pad + iconSize + UiKit.Dpi(14), pad + UiKit.Dpi(6));
                Controls.Add(msg);
                Size ms = msg.PreferredSize;

                int bw = UiKit.Dpi(96), bh = UiKit.Dpi(36);
                // The width is at least 300 scaled units. In unscaled units, the label starts at
                // 22+36+14=72; a 200-wide text gives 72+200+22=294, which is raised to 300.
                int contentW = Math.Max(msg.Left + ms.Width + pad, UiKit.Dpi(300));
                // The buttons sit below whichever is taller, the text block or the icon.
                int textBottom = Math.Max(msg.Top + ms.Height, _icon.Bottom);
                int by = textBottom + UiKit.Dpi(20);
                Button ok = kind == Kind.Error ? UiKit.DangerButton("确定", bw, bh) : UiKit.PrimaryButton("确定", bw, bh);
                ok.DialogResult = DialogResult.OK;
                int right = contentW - pad;
                if (withCancel)
                {
                    Button cancel = UiKit.Button("取消", bw, bh);
                    cancel.DialogResult = DialogResult.Cancel;
                    cancel.Location = new Point(right - bw, by);
                    // Cancel takes the right edge and OK sits one button width plus a 10-unit gap
                    // to its left.
                    ok.Location = new Point(right - bw * 2 - UiKit.Dpi(10), by);
                    Controls.Add(cancel);
                    CancelButton = cancel;
                }
                else
                {
                    ok.Location = new Point(right - bw, by);
                    // With only one button, Escape also triggers OK, which Show reports as OK.
                    CancelButton = ok;
                }
                Controls.Add(ok);
                AcceptButton = ok;
                ClientSize = new Size(contentW, by + bh + pad);
                // Focus is set once the form is shown, so Enter and the keyboard start on OK.
                Shown += (s, e) => ok.Focus();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Info and Question share the primary color; only the drawn mark tells them apart.
                Color c = _kind == Kind.Error ? UiKit.Danger : _kind == Kind.Warning ? UiKit.Warning : UiKit.Primary;
                string mark = _kind == Kind.Error ? "×" : _kind == Kind.Warning ? "!" : _kind == Kind.Question ? "?" : "i";
                using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, _icon);
                // The bold font is created on every paint and disposed right after drawing the
                // mark.
                using (Font f = UiKit.F(15f, FontStyle.Bold))
                    TextRenderer.DrawText(g, mark, f, _icon, Color.White,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
            }
        }
    }
}
