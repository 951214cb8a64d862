/*
 * Renders a receipt preview. ShowTicket parses a UTF-8 print stream into TicketPreviewLine records
 * and picks 48 columns for 80 mm paper, otherwise 32. OnPaint lays the lines out from top to
 * bottom on a white paper strip using a fixed character width. Each line becomes a dashed cut
 * mark, a barcode sketch, a small spacer, or normal or large text, and drawing stops once y passes
 * the panel height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Telvoro.Pos.Core.Print;

namespace Telvoro.Pos.App
{
    /// <summary>打印预览：纸张底 + 等宽小票（纯 GDI）</summary>
    internal class TicketPreviewPanel : Panel
    {
        private List<TicketPreviewLine> _lines = new List<TicketPreviewLine>();
        private int _cols = 32;

        public TicketPreviewPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = UiKit.SurfaceAlt;
        }

        /// <summary>载入小票 UTF8 流（TicketBuilder.BuildUtf8）与纸张宽度（58/80）。</summary>
        public void ShowTicket(byte[] utf8Stream, int widthMm)
        {
            // Any width other than 80, including 58, uses 32 columns.
            _cols = widthMm == 80 ? 48 : 32;
            _lines = TicketPreview.Parse(utf8Stream);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            int charW = UiKit.Dpi(7);        // 等宽小字符尺寸（粗略按宋体 12px 等效）
            int lineH = UiKit.Dpi(18);
            int bigH = UiKit.Dpi(36);
            // Paper width is columns times the character width plus a margin on each side; with
            // Dpi unscaled, 32 columns give 32*7+16 = 240 px.
            int paperW = _cols * charW + UiKit.Dpi(16);
            int paperX = (Width - paperW) / 2;
            // On a panel narrower than the paper, the left edge stays at an 8-unit margin instead
            // of going negative, and the right side is cut off.
            if (paperX < UiKit.Dpi(8)) paperX = UiKit.Dpi(8);
            int y = UiKit.Dpi(12);

            using (SolidBrush paper = new SolidBrush(Color.White))
            {
                // The paper runs from just above the first line to the bottom of the panel,
                // however many lines there are.
                g.FillRectangle(paper, paperX, y - UiKit.Dpi(8), paperW, Height - y + UiKit.Dpi(8));
            }
            using (Pen shadow = new Pen(Color.FromArgb(210, 214, 220)))
            {
                g.DrawLine(shadow, paperX, y - UiKit.Dpi(8), paperX + paperW, y - UiKit.Dpi(8));
            }

            int x = paperX + UiKit.Dpi(8);
            int fullW = _cols * charW;
            using (Font f = new Font("宋体", UiKit.Dpi(12), FontStyle.Regular, GraphicsUnit.Pixel))
            using (Font big = new Font("宋体", UiKit.Dpi(24), FontStyle.Bold, GraphicsUnit.Pixel))
            using (SolidBrush dark = new SolidBrush(Color.FromArgb(35, 38, 42)))
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(150, 155, 162)))
            {
                foreach (TicketPreviewLine ln in _lines)
                {
                    if (y > Height) break;
                    if (ln.IsCut)
                    {
                        using (Pen dash = new Pen(dim.Color) { DashStyle = DashStyle.Dash })
                        {
                            g.DrawLine(dash, x, y + lineH / 2, x + fullW, y + lineH / 2);
                        }
                        g.DrawString("✂", f, dim, x + fullW / 2 - UiKit.Dpi(6), y + UiKit.Dpi(2));
                        y += lineH + UiKit.Dpi(6);
                        continue;
                    }
                    if (ln.IsBarcode)
                    {
                        // DrawBarcode returns the next y, so a barcode moves down by its own
                        // height rather than lineH; Align 1 centers it.
                        y = DrawBarcode(g, ln.Text, x, y, fullW, f, dim, ln.Align == 1);
                        continue;
                    }
                    // Feed lines and empty text only add a small gap, not a full line height.
                    if (ln.IsFeed || string.IsNullOrEmpty(ln.Text))
                    {
                        y += UiKit.Dpi(6);
                        continue;
                    }
                    // Size 1 or more uses the 24 px bold font and the taller bigH step.
                    if (ln.Size >= 1)
                    {
                        g.DrawString(ln.Text, big, dark, x, y - UiKit.Dpi(2));
                        y += bigH;
                    }
                    else
                    {
                        g.DrawString(ln.Text, f, dark, x, y);
                        y += lineH;
                    }
                }
            }
        }

        /// <summary>小票条码预览：按数据长度估算条数，粗细交替的示意条，下方附数据文字。</summary>
        private int DrawBarcode(Graphics g, string data, int x, int y, int w, Font font, Brush dim, bool center)
        {
            data = data ?? "";
            int module = Math.Max(1, UiKit.Dpi(2));
            // The bar count is held between 18 and 64: 5 characters give 5*4+8 = 28 bars, while 20
            // characters give 88, which is capped at 64.
            int modules = Math.Min(64, Math.Max(18, data.Length * 4 + 8)); // Code128 近似宽度
            // barW counts each bar as two modules and is used only to find the centered start.
            int barW = modules * module * 2; // 估算总宽，用于居中
            int barX = center ? x + Math.Max(0, (w - barW) / 2) : x;
            int barH = UiKit.Dpi(34);
            using (SolidBrush black = new SolidBrush(Color.FromArgb(35, 38, 42)))
            {
                for (int i = 0; i < modules; i++)
                {
                    // Every seventh bar is three modules wide, other multiples of three are two,
                    // and the rest are one, each followed by a one-module gap.
                    int segW = (i % 7 == 0) ? module * 3 : ((i % 3 == 0) ? module * 2 : module);
                    g.FillRectangle(black, barX, y, segW, barH);
                    barX += segW + module;
                }
            }
            int ty = y + barH + UiKit.Dpi(2);
            g.DrawString(data, font, dim, x, ty);
            // Returns the y below the caption so the caller goes on after it.
            return ty + UiKit.Dpi(18);
        }
    }
}
