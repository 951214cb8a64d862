/*
 * Draws a scaled preview of one label from a LabelPreviewModel: the paper with a shadow and
 * border, a line where the next label starts, the texts, and rough barcode sketches. Model
 * positions are in printer dots and are turned into millimetres by dividing by 8, then into screen
 * pixels by the fit scale s. ShowLabel only stores the model and invalidates the panel. OnPaint
 * draws nothing for a null model or a width or height that is not positive.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Telvoro.Pos.Core.Print;

namespace Telvoro.Pos.App
{
    /// <summary>标签预览：标签纸 + 文本/条码示意（纯 GDI）</summary>
    internal class LabelPreviewPanel : Panel
    {
        private LabelPreviewModel _model;

        public LabelPreviewPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = UiKit.SurfaceAlt;
        }

        /// <summary>载入 LabelPreviewModel，绘制标签纸边界 + 文字示意 + 条码条</summary>
        public void ShowLabel(LabelPreviewModel model)
        {
            _model = model;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (_model == null || _model.WidthMm <= 0 || _model.HeightMm <= 0) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int pad = UiKit.Dpi(16);
            // The scale is the smaller of two fits; vertically, the label height plus at least 2
            // mm of gap must fit inside three paddings. With a pad of 16, a 40×30 mm label with a
            // 2 mm gap on a 400×300 panel gives sx = 368/40 = 9.2 and sy = 252/32 = 7.875, so the
            // label is drawn at 315×236 px.
            float sx = (float)(Width - pad * 2) / _model.WidthMm;
            float sy = (float)(Height - pad * 3) / (_model.HeightMm + Math.Max(2, _model.GapMm));
            float s = Math.Min(sx, sy);
            int labelW = (int)(_model.WidthMm * s);
            int labelH = (int)(_model.HeightMm * s);
            int x0 = (Width - labelW) / 2;
            int y0 = (Height - labelH) / 2;

            // 标签底 + 投影 + 边框
            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(30, 0, 0, 0)))
            {
                g.FillRectangle(shadow, x0 + UiKit.Dpi(2), y0 + UiKit.Dpi(2), labelW, labelH);
            }
            using (SolidBrush paper = new SolidBrush(Color.White))
            {
                g.FillRectangle(paper, x0, y0, labelW, labelH);
            }
            using (Pen border = new Pen(Color.FromArgb(200, 205, 212)))
            {
                g.DrawRectangle(border, x0, y0, labelW, labelH);
            }
            // 间隙（GAP）示意：下一张标签起点
            using (Pen gap = new Pen(Color.FromArgb(170, 176, 184)))
            {
                // The gap line sits half the scaled gap below the label, but at least Dpi(3) below
                // it, so it stays visible when the gap is zero.
                int gy = y0 + labelH + Math.Max(UiKit.Dpi(3), (int)(_model.GapMm * s / 2));
                g.DrawLine(gap, x0, gy, x0 + labelW, gy);
            }

            using (SolidBrush dark = new SolidBrush(Color.FromArgb(30, 33, 38)))
            using (SolidBrush dim = new SolidBrush(Color.FromArgb(120, 126, 134)))
            {
                // 文本（dot 坐标 /8 折 mm 再折算屏幕 px）
                foreach (LabelPreviewText t in _model.Texts)
                {
                    // ScaleY falls back to Scale when it is not set, and the font is 24 dots tall
                    // per vertical step; ScaleY 2 at s = 8 gives 24*2/8*8 = 48 px, and text under
                    // 4 px is skipped.
                    int my = t.ScaleY > 0 ? t.ScaleY : t.Scale;
                    float fpx = 24f * Math.Max(1, my) / 8f * s;
                    if (fpx < 4) continue;
                    using (Font f = new Font("微软雅黑", fpx, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        float tx = x0 + t.X / 8f * s;
                        float ty = y0 + t.Y / 8f * s;
                        // Horizontal stretch is Scale divided by the vertical factor; the
                        // transform is saved and restored around each text so the stretches don't
                        // add up.
                        float xscale = (float)Math.Max(1, t.Scale) / Math.Max(1, my); // 横向放大
                        GraphicsState st = g.Save();
                        g.TranslateTransform(tx, ty);
                        g.ScaleTransform(xscale, 1f);
                        g.DrawString(t.Text, f, dark, 0, 0);
                        g.Restore(st);
                    }
                }
                // 条码（黑白条示意，高度按 dot，窄条按 module 粗细）
                foreach (LabelPreviewBar b in _model.Barcodes)
                {
                    int bh = (int)(b.HeightDots / 8f * s);
                    int bx = x0 + (int)(b.X / 8f * s);
                    int by = y0 + (int)(b.Y / 8f * s);
                    int module = b.ModuleDots <= 0 ? 2 : b.ModuleDots;
                    // The width is only an estimate from the data length: 10 characters at module
                    // 2 gives (10*22+35)*2/2 = 255 dots, about 31.9 mm.
                    int modules = ((b.Data ?? "").Length * 22 + 35) * module / 2; // 近似预览宽度
                    int barW = Math.Max(UiKit.Dpi(10), (int)(modules / 8f * s));
                    int baseW = Math.Max(1, (int)(module / 8f * s));
                    bool black = true;
                    // The loop stops at the estimated width, at the label's right edge, or after
                    // 400 elements; black elements come at even indexes, and those whose index is
                    // divisible by five are three base widths wide.
                    for (int cx = bx, i = 0; cx < bx + barW && cx < x0 + labelW - baseW && i < 400; i++)
                    {
                        int w = black ? ((i % 5 == 0) ? baseW * 3 : baseW) : baseW;
                        if (black)
                        {
                            using (SolidBrush db = new SolidBrush(Color.FromArgb(30, 33, 38)))
                            {
                                g.FillRectangle(db, cx, by, w, bh);
                            }
                        }
                        // A black bar moves cx by its width plus baseW, and the white step after
                        // it moves cx by another baseW, so bars are two base widths apart.
                        cx += w + (black ? baseW : 0);
                        black = !black;
                    }
                    // The caption font is 28% of the bar height, but never under 4 px.
                    using (Font f = new Font("宋体", Math.Max(4, bh * 0.28f), FontStyle.Regular, GraphicsUnit.Pixel))
                    {
                        g.DrawString(b.Data ?? "", f, dim, bx, by + bh + 1);
                    }
                }
            }
        }
    }
}
