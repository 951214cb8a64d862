/*
 * Draws a label's paper at one pixels-per-millimetre scale and lets the user select, drag, resize
 * and arrow-key nudge LabelElem items, whose positions and sizes are kept in millimetres. Setup
 * supplies the paper size, the element list and an optional background image. Every mouse, key and
 * paint path recomputes the scale with PxPerMm and the centred paper with PaperRect, then maps
 * each element through ElemRect. Mouse down records the grabbed handle and the starting geometry,
 * mouse move applies the cursor offset to it, and mouse up ends the drag. Edits go straight into
 * the shared element objects and are announced through LayoutChanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Telvoro.Pos.Core.Print;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>所见即所得画布：一张与纸张等比的画布，元素按真实物理尺寸（mm）画在上面。
    /// 单击选中 / 拖动移动 / 选中后出现手柄可缩放；坐标、大小显示并反写绑定的元素。
    /// 画布上的位置、大小数字，就是打印机实际会打出来的位置、大小（按 8 点/mm 换算）。</summary>
    internal class LabelDesignCanvas : Panel
    {
        /// <summary>
        /// Setup stores the caller's list reference itself, so position and size edits land in the
        /// caller's LabelElem objects.
        /// </summary>
        private List<LabelElem> _elems = new List<LabelElem>();
        /// <summary>
        /// Owned by the canvas: Setup disposes the previous image before loading another.
        /// </summary>
        private Image _bg;
        private LabelElem _sel;
        /// <summary>
        /// Default 40×30 mm paper, also used whenever Setup receives a size of zero or less.
        /// </summary>
        private int _widthMm = 40, _heightMm = 30;

        /// <summary>
        /// Move drags the whole body; the compass values name the edge or corner handle being
        /// dragged.
        /// </summary>
        private enum HandleKind { None, Move, E, W, N, S, NE, NW, SE, SW }
        private HandleKind _handle = HandleKind.None;
        /// <summary>
        /// Drag-start snapshot: every mouse move works from this press point and geometry rather
        /// than adding to the last step, so 0.1 mm rounding does not pile up over a drag.
        /// </summary>
        private Point _downPx;
        private double _downXmm, _downYmm, _downWmm, _downHmm;

        // 对齐参考线：拖动时若元素的边/中线贴近纸张或其他元素的边/中线，就画出参考线并吸附过去
        private float _snapX = float.NaN, _snapY = float.NaN;

        /// <summary>选中变化。</summary>
        public event Action SelectionChanged;
        /// <summary>
        /// Raised after each arrow-key nudge and each mouse-move step of a drag, not on mouse up.
        /// </summary>
        public event Action LayoutChanged;

        public LabelElem Selected { get { return _sel; } }

        public LabelDesignCanvas()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = UiKit.SurfaceAlt;
            TabStop = true;   // 可聚焦，方向键微调
        }

        /// <summary>
        /// Non-positive sizes fall back to 40×30 mm, and a null list becomes an empty one.
        /// </summary>
        public void Setup(int widthMm, int heightMm, List<LabelElem> elems, string bgPath)
        {
            _widthMm = widthMm <= 0 ? 40 : widthMm;
            _heightMm = heightMm <= 0 ? 30 : heightMm;
            _elems = elems ?? new List<LabelElem>();
            if (_bg != null) { _bg.Dispose(); _bg = null; }
            if (!string.IsNullOrEmpty(bgPath))
            {
                // The loaded image is copied into a new Bitmap and the original disposed, so the
                // file is not held open; any load failure leaves the canvas without a background.
                try { using (var img = Image.FromFile(bgPath)) _bg = new Bitmap(img); } catch { _bg = null; }
            }
            // Clears the selection if the selected element is not in the new list.
            if (_sel != null && !_elems.Contains(_sel)) _sel = null;
            Invalidate();
        }

        /// <summary>
        /// Null clears the selection; the event fires even when the same element is selected again.
        /// </summary>
        public void Select(LabelElem e)
        {
            _sel = e;
            Invalidate();
            SelectionChanged?.Invoke();
        }

        // ========== 键盘 ==========
        protected override bool IsInputKey(Keys keyData)
        {
            // Modifier bits are masked off so Ctrl+arrow is also treated as an input key and
            // reaches OnKeyDown.
            Keys k = keyData & Keys.KeyCode;
            if (k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down) return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (_sel == null) return;
            // Ctrl gives a fine 0.1 mm step, otherwise 0.5 mm; e.g. X 2.0 with Ctrl+Right becomes
            // 2.1.
            double step = e.Control ? 0.1 : 0.5;
            switch (e.KeyCode)
            {
                case Keys.Left: _sel.XMm = Math.Max(0, _sel.XMm - step); break;
                // Only the origin is clamped to the paper, so the element's body may still extend
                // past the right or bottom edge.
                case Keys.Right: _sel.XMm = Math.Min(_widthMm, _sel.XMm + step); break;
                case Keys.Up: _sel.YMm = Math.Max(0, _sel.YMm - step); break;
                case Keys.Down: _sel.YMm = Math.Min(_heightMm, _sel.YMm + step); break;
                // Keys other than the arrows return here without repainting or raising
                // LayoutChanged.
                default: return;
            }
            Invalidate();
            LayoutChanged?.Invoke();
        }

        // ========== 鼠标（坐标换算统一走 PxPerMm，别直接除以 Width）==========
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Takes focus so later arrow keys reach this canvas.
            Focus();
            float ppm = PxPerMm();
            if (ppm <= 0) return;

            // Handles of the current selection are tested first, so grabbing a handle wins over
            // hit-testing a different element underneath.
            HandleKind h = HitHandle(e.Location);
            if (_sel != null && h != HandleKind.None)
            {
                _handle = h;
                var rr = ElemRect(_sel, ppm, PaperRect(ppm));
                _downPx = e.Location;
                _downXmm = _sel.XMm;
                _downYmm = _sel.YMm;
                // The drawn rectangle can differ from WidthMm/HeightMm when a dimension is
                // automatic (≤ 0) or raised to the pixel minimum.
                _downWmm = rr.Width / ppm;    // 拖动开始时的**实际**宽（含按字数推的自适应宽）
                _downHmm = rr.Height / ppm;
                // 拖的是哪条边，就先把那一维的自适应尺寸固定成当前实际值
                if (TouchesWidth(h) && _sel.WidthMm <= 0) _sel.WidthMm = Math.Round(_downWmm, 1);
                if (TouchesHeight(h) && _sel.HeightMm <= 0) _sel.HeightMm = Math.Round(_downHmm, 1);
                // Capturing keeps mouse moves and the mouse up arriving even when the cursor
                // leaves the control mid-drag.
                Capture = true;
                return;
            }

            // A click on empty space selects null, which deselects.
            LabelElem hit = HitTest(e.Location);
            Select(hit);
            if (hit != null)
            {
                _handle = HandleKind.Move;
                _downPx = e.Location;
                _downXmm = hit.XMm;
                _downYmm = hit.YMm;
                Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // With no drag in progress, a move only updates the cursor to match the handle under
            // the pointer.
            if (_handle == HandleKind.None || _sel == null)
            {
                Cursor = CursorOf(HitHandle(e.Location));
                return;
            }
            float ppm = PxPerMm();
            if (ppm <= 0) return;

            if (_handle == HandleKind.Move)
            {
                // Pixel offset from the press point divided by the scale; e.g. ppm 8 and a 20 px
                // move give 2.5 mm, so a start X of 3.0 becomes 5.5.
                double dxMm = (e.X - _downPx.X) / ppm;
                double dyMm = (e.Y - _downPx.Y) / ppm;
                // The origin is clamped to 0 to paper size and rounded to 0.1 mm before snapping
                // may adjust it further.
                _sel.XMm = Math.Round(Math.Max(0, Math.Min(_widthMm, _downXmm + dxMm)), 1);
                _sel.YMm = Math.Round(Math.Max(0, Math.Min(_heightMm, _downYmm + dyMm)), 1);
                SnapToGuides(ppm);
            }
            else
            {
                // The drag offset is passed in millimetres, measured from the press point rather
                // than from the last move.
                ResizeBy(_handle, (e.X - _downPx.X) / ppm, (e.Y - _downPx.Y) / ppm);
            }
            Invalidate();
            LayoutChanged?.Invoke();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _handle = HandleKind.None;
            Capture = false;
            // Repaints only if guide lines were showing, to erase them.
            if (!float.IsNaN(_snapX) || !float.IsNaN(_snapY)) { _snapX = _snapY = float.NaN; Invalidate(); }
        }

        /// <summary>拖动时把元素的边 / 中线吸附到纸张、其他元素的边 / 中线上，并画出虚线参考线。</summary>
        private void SnapToGuides(float ppm)
        {
            // Guides are reset on every step and stay NaN unless an edge comes within tolerance.
            _snapX = _snapY = float.NaN;
            var paper = PaperRect(ppm);
            var rr = ElemRect(_sel, ppm, paper);
            // e.g. ppm 6 gives max(4, 3) = 4 px, and ppm 12 gives 6 px.
            float tol = Math.Max(4, 0.5f * ppm);   // 约 0.5mm 或 4px，哪个大用哪个

            // The X pass tries the element's left, centre and right against every vertical guide;
            // the pixel correction is converted back to millimetres.
            float dx = SnapDelta(new[] { rr.Left, rr.X + rr.Width / 2, rr.Right }, Guides(ppm, paper, true), tol, out _snapX);
            if (!float.IsNaN(_snapX))
            {
                _sel.XMm = Math.Round(Math.Max(0, Math.Min(_widthMm, _sel.XMm + dx / ppm)), 1);
                // Refreshes the rectangle so the Y pass starts from the element's updated
                // position.
                rr = ElemRect(_sel, ppm, paper);
            }
            float dy = SnapDelta(new[] { rr.Top, rr.Y + rr.Height / 2, rr.Bottom }, Guides(ppm, paper, false), tol, out _snapY);
            if (!float.IsNaN(_snapY))
                _sel.YMm = Math.Round(Math.Max(0, Math.Min(_heightMm, _sel.YMm + dy / ppm)), 1);
        }

        private static float SnapDelta(float[] edges, List<float> guides, float tol, out float line)
        {
            line = float.NaN;
            float best = 0;
            float bestAbs = float.MaxValue;
            foreach (float e in edges)
                foreach (float g in guides)
                {
                    float d = g - e;
                    float a = Math.Abs(d);
                    if (a <= tol && a < bestAbs) { bestAbs = a; best = d; line = g; }
                }
            return best;
        }

        /// <summary>
        /// Lines are the paper's start, centre and end plus the same three for each other visible
        /// element; the selected element is skipped so it never snaps to itself.
        /// </summary>
        private List<float> Guides(float ppm, RectangleF paper, bool xAxis)
        {
            var lines = new List<float>();
            if (xAxis) { lines.Add(paper.Left); lines.Add(paper.X + paper.Width / 2); lines.Add(paper.Right); }
            else { lines.Add(paper.Top); lines.Add(paper.Y + paper.Height / 2); lines.Add(paper.Bottom); }
            foreach (LabelElem el in _elems)
            {
                if (el == null || el == _sel || !el.Visible) continue;
                var r = ElemRect(el, ppm, paper);
                if (xAxis) { lines.Add(r.Left); lines.Add(r.X + r.Width / 2); lines.Add(r.Right); }
                else { lines.Add(r.Top); lines.Add(r.Y + r.Height / 2); lines.Add(r.Bottom); }
            }
            return lines;
        }

        /// <summary>用手柄把元素的宽 / 高拖到给定大小（下限 1mm）。
        /// 只改拖的那条边所在的一维，不超出纸张。</summary>
        private void ResizeBy(HandleKind h, double dxMm, double dyMm)
        {
            if (TouchesWidth(h))
            {
                bool west = h == HandleKind.W || h == HandleKind.NW || h == HandleKind.SW;
                // For west-side handles the right edge stays fixed while the left edge moves.
                double right = _downXmm + _downWmm;
                // e.g. X 5, width 10, dragging W left by 2 mm: dx −2 gives w 12, and X becomes 15
                // − 12 = 3.
                double w = west ? (_downWmm - dxMm) : (_downWmm + dxMm);
                w = Math.Max(1, w);
                // Capping the width at the fixed right edge keeps XMm from going below 0.
                if (west) { w = Math.Min(w, right); _sel.XMm = Math.Round(right - w, 1); }
                else w = Math.Min(w, _widthMm - _sel.XMm);
                _sel.WidthMm = Math.Round(w, 1);
            }
            if (TouchesHeight(h))
            {
                // Same scheme vertically: north handles keep the bottom fixed and move YMm, while
                // south handles are capped at the paper's bottom.
                bool north = h == HandleKind.N || h == HandleKind.NW || h == HandleKind.NE;
                double bottom = _downYmm + _downHmm;
                double hh = north ? (_downHmm - dyMm) : (_downHmm + dyMm);
                hh = Math.Max(1, hh);
                if (north) { hh = Math.Min(hh, bottom); _sel.YMm = Math.Round(bottom - hh, 1); }
                else hh = Math.Min(hh, _heightMm - _sel.YMm);
                _sel.HeightMm = Math.Round(hh, 1);
            }
        }

        private static bool TouchesWidth(HandleKind h)
        {
            return h == HandleKind.E || h == HandleKind.W || h == HandleKind.NE || h == HandleKind.NW
                || h == HandleKind.SE || h == HandleKind.SW;
        }

        private static bool TouchesHeight(HandleKind h)
        {
            return h == HandleKind.N || h == HandleKind.S || h == HandleKind.NE || h == HandleKind.NW
                || h == HandleKind.SE || h == HandleKind.SW;
        }

        // ========== 手柄命中 / 光标 ==========
        private static RectangleF[] HandleRects(RectangleF r)
        {
            // Each handle is a 9 px square centred on a corner or edge midpoint; s is half its
            // side.
            float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, s = 4.5f;
            return new[]
            {
                new RectangleF(r.X - s, r.Y - s, s * 2, s * 2),      // NW
                new RectangleF(cx - s, r.Y - s, s * 2, s * 2),       // N
                new RectangleF(r.Right - s, r.Y - s, s * 2, s * 2),  // NE
                new RectangleF(r.Right - s, cy - s, s * 2, s * 2),   // E
                new RectangleF(r.Right - s, r.Bottom - s, s * 2, s * 2), // SE
                new RectangleF(cx - s, r.Bottom - s, s * 2, s * 2),  // S
                new RectangleF(r.X - s, r.Bottom - s, s * 2, s * 2), // SW
                new RectangleF(r.X - s, cy - s, s * 2, s * 2)        // W
            };
        }

        /// <summary>
        /// The order must match the array built by HandleRects, because HitHandle maps a hit
        /// rectangle's index to this table.
        /// </summary>
        private static readonly HandleKind[] HandleKinds = { HandleKind.NW, HandleKind.N, HandleKind.NE, HandleKind.E,
            HandleKind.SE, HandleKind.S, HandleKind.SW, HandleKind.W };

        /// <summary>
        /// Only the selected element is tested. Handles are enlarged by 3 px per side (15 px
        /// targets), and the body by 4 px counts as Move.
        /// </summary>
        private HandleKind HitHandle(Point p)
        {
            if (_sel == null) return HandleKind.None;
            float ppm = PxPerMm();
            if (ppm <= 0) return HandleKind.None;
            RectangleF r = ElemRect(_sel, ppm, PaperRect(ppm));
            var rects = HandleRects(r);
            for (int i = 0; i < rects.Length; i++)
            {
                var hr = rects[i];
                hr.Inflate(3, 3);
                if (hr.Contains(p)) return HandleKinds[i];
            }
            var body = r;
            body.Inflate(4, 4);
            return body.Contains(p) ? HandleKind.Move : HandleKind.None;
        }

        private static Cursor CursorOf(HandleKind h)
        {
            switch (h)
            {
                case HandleKind.E: case HandleKind.W: return Cursors.SizeWE;
                case HandleKind.N: case HandleKind.S: return Cursors.SizeNS;
                case HandleKind.NE: case HandleKind.SW: return Cursors.SizeNESW;
                case HandleKind.NW: case HandleKind.SE: return Cursors.SizeNWSE;
                case HandleKind.Move: return Cursors.SizeAll;
                default: return Cursors.Default;
            }
        }

        /// <summary>
        /// Walks the list from the end so the last-drawn, topmost element wins; hidden elements can
        /// still be clicked.
        /// </summary>
        private LabelElem HitTest(Point p)
        {
            float ppm = PxPerMm();
            RectangleF paper = PaperRect(ppm);
            for (int i = _elems.Count - 1; i >= 0; i--)
            {
                LabelElem el = _elems[i];
                if (el == null) continue;
                RectangleF r = ElemRect(el, ppm, paper);
                r.Inflate(4, 4);
                if (r.Contains(p)) return el;
            }
            return null;
        }

        // ========== 绘制 ==========
        protected override void OnPaint(PaintEventArgs e)
        {
            // Paint order is shadow, white paper, background stretched to the paper, border, grid,
            // elements, then snap guides on top.
            base.OnPaint(e);
            float ppm = PxPerMm();
            if (ppm <= 0) return;
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            RectangleF paper = PaperRect(ppm);
            using (var shadow = new SolidBrush(Color.FromArgb(30, 0, 0, 0)))
                g.FillRectangle(shadow, paper.X + 2, paper.Y + 2, paper.Width, paper.Height);
            using (var white = new SolidBrush(Color.White))
                g.FillRectangle(white, paper);
            if (_bg != null) g.DrawImage(_bg, paper);
            using (var border = new Pen(Color.FromArgb(200, 205, 212)))
                g.DrawRectangle(border, paper.X, paper.Y, paper.Width, paper.Height);

            // 5mm 刻度网格（淡色，所见即所得的标尺）
            using (var gridPen = new Pen(Color.FromArgb(60, 176, 184, 192)))
            {
                // Grid lines every 5 mm, excluding both paper edges; e.g. a 40 mm width gets lines
                // at 5 through 35, seven in all.
                for (int mm = 5; mm < _widthMm; mm += 5)
                {
                    float x = paper.X + mm * ppm;
                    g.DrawLine(gridPen, x, paper.Y, x, paper.Y + paper.Height);
                }
                for (int mm = 5; mm < _heightMm; mm += 5)
                {
                    float y = paper.Y + mm * ppm;
                    g.DrawLine(gridPen, paper.X, y, paper.X + paper.Width, y);
                }
            }

            // List order is the drawing order, which is why HitTest searches it in reverse.
            foreach (LabelElem el in _elems)
            {
                if (el == null) continue;
                DrawElem(g, el, ppm, paper);
            }

            // 拖动中的对齐参考线（盖在最上面，看得最清楚）
            if (!float.IsNaN(_snapX) || !float.IsNaN(_snapY))
            {
                using (var guide = new Pen(UiKit.Primary, 1f))
                {
                    guide.DashStyle = DashStyle.Dash;
                    if (!float.IsNaN(_snapX)) g.DrawLine(guide, _snapX, paper.Y - 6, _snapX, paper.Bottom + 6);
                    if (!float.IsNaN(_snapY)) g.DrawLine(guide, paper.X - 6, _snapY, paper.Right + 6, _snapY);
                }
            }
        }

        private void DrawElem(Graphics g, LabelElem el, float ppm, RectangleF paper)
        {
            RectangleF r = ElemRect(el, ppm, paper);
            bool selected = el == _sel;
            bool visible = el.Visible;

            // Draws a fixed alternating bar pattern with sample digits underneath, as a size
            // preview of the barcode.
            if ("barcode".Equals(el.Key))
            {
                bool dot = true;   // 先画条，再留空
                using (var bar = new SolidBrush(visible ? Color.FromArgb(30, 33, 38) : Color.FromArgb(150, 154, 160)))
                {
                    float x = r.X;
                    // One unit is 0.25 mm but at least 1 px. Bars fall on even i, and i % 5 == 0
                    // then makes every fifth bar triple width. Each gap advances one unit after
                    // the bar's own extra unit, and the loop stops at the right edge or after 400
                    // steps.
                    float u = Math.Max(1, .25f * ppm);   // 一个 X.dot 的像素数
                    for (int i = 0; x < r.Right && i < 400; i++)
                    {
                        float w = dot ? (i % 5 == 0 ? u * 3 : u) : u;
                        if (dot) g.FillRectangle(bar, x, r.Y, w, r.Height - 4);
                        x += w + (dot ? u : 0);
                        dot = !dot;
                    }
                }
                using (var f = new Font("宋体", Math.Max(5, ppm * 1.1f), FontStyle.Regular, GraphicsUnit.Pixel))
                using (var br = new SolidBrush(Color.FromArgb(120, 126, 134)))
                    g.DrawString("6901234567892", f, br, r.X, r.Bottom - 4);
            }
            else
            {
                // The horizontal scale comes from SizeMm; the vertical scale comes from HeightMm
                // when set, otherwise from the same SizeMm scale.
                int sc = LabelFormat.ScaleOf(el.SizeMm);
                int hs = el.HeightMm > 0 ? LabelFormat.ScaleOf((int)Math.Round(el.HeightMm)) : sc;
                // e.g. hs 2 and ppm 8 give a 48 px em height, never below 5 px.
                float emPx = Math.Max(5, 3 * hs * ppm);
                // e.g. sc 1 and hs 2 give wr 0.5, so glyphs are drawn half as wide as normal.
                float wr = (float)sc / hs;   // 高固定 (24×hs)·ppm px，宽按 (12×sc)/(24×hs) 压扁
                var style = el.Bold ? FontStyle.Bold : FontStyle.Regular;
                using (var f = new Font("微软雅黑", emPx, style, GraphicsUnit.Pixel))
                using (var br = new SolidBrush(visible ? Color.FromArgb(30, 33, 38) : Color.FromArgb(150, 154, 160)))
                {
                    var st0 = g.Save();
                    g.TranslateTransform(r.X, r.Y);
                    g.ScaleTransform(wr, 1f);
                    // A fixed width clips to the box in unscaled units (dividing by wr) with an
                    // ellipsis and no wrapping; automatic width draws the text unbounded.
                    if (el.WidthMm > 0)
                    {
                        using (var sf = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
                            g.DrawString(Sample(el), f, br, new RectangleF(0, 0, r.Width / wr, r.Height), sf);
                    }
                    else
                    {
                        g.DrawString(Sample(el), f, br, 0, 0);
                    }
                    // Restores the transform so the frame and handles below are drawn unscaled.
                    g.Restore(st0);
                }
            }

            // Selected elements get a 2 px primary-colour frame; hidden, unselected ones get a
            // fainter dashed frame. The frame sits 2 px outside the element.
            using (var frame = selected
                ? new Pen(UiKit.Primary, 2f)
                : new Pen(Color.FromArgb(visible ? 150 : 90, 176, 184, 192)))
            {
                if (!visible && !selected) frame.DashStyle = DashStyle.Dash;
                RectangleF fr = r;
                fr.Inflate(2, 2);
                g.DrawRectangle(frame, fr.X, fr.Y, fr.Width, fr.Height);
            }

            if (selected)
            {
                using (var br = new SolidBrush(UiKit.Primary))
                    foreach (var hr in HandleRects(r)) g.FillRectangle(br, hr);
            }
        }

        /// <summary>
        /// Position is offset from the paper's top-left corner. Width is fixed, a barcode estimate,
        /// or a text estimate, all in dots converted at 8 dots per mm. Height is fixed, barcode
        /// size plus 4 mm, or 3 mm per text scale step. The result is never smaller than 10×8 px.
        /// </summary>
        private RectangleF ElemRect(LabelElem el, float ppm, RectangleF paper)
        {
            float x = paper.X + (float)(el.XMm * ppm);
            float y = paper.Y + (float)(el.YMm * ppm);

            bool bar = "barcode".Equals(el.Key);
            float w;
            if (el.WidthMm > 0) w = (float)(el.WidthMm * ppm);
            else if (bar)
            {
                // 自适应宽度含静区（35 点）
                double bytes = ("6901234567892".Length * 22 + 35) / 8.0;
                // (13 × 22 + 35) / 8 = 40.125 mm, so at ppm 5 the automatic barcode width is about
                // 200 px.
                w = (float)(bytes * ppm);
            }
            else
            {
                int sc = LabelFormat.ScaleOf(el.SizeMm);
                w = (float)(TextWidthDots(Sample(el), sc) / 8.0 * ppm);
            }
            float h;
            if (el.HeightMm > 0) h = (float)(el.HeightMm * ppm);
            else if (bar) h = ((el.SizeMm <= 0 ? 10 : el.SizeMm) + 4) * ppm;
            else h = 3f * LabelFormat.ScaleOf(el.SizeMm) * ppm;

            if (w < 10) w = 10;
            if (h < 8) h = 8;
            return new RectangleF(x, y, w, h);
        }

        /// <summary>
        /// Fixed preview text for the known keys; any other key shows its own Text, or a fallback
        /// when that is empty.
        /// </summary>
        private static string Sample(LabelElem el)
        {
            if ("name".Equals(el.Key)) return "精品红富士苹果";
            if ("price".Equals(el.Key)) return "9.90";
            if ("unit".Equals(el.Key)) return "个";
            if ("barcode".Equals(el.Key)) return "6901234567892";
            return string.IsNullOrEmpty(el.Text) ? "自定义文本" : el.Text;
        }

        /// <summary>
        /// Characters at or above U+2E80 count 24 dots per scale step and all others 12; e.g.
        /// "9.90" at scale 1 gives 48 dots, which is 6 mm.
        /// </summary>
        private static int TextWidthDots(string text, int scale)
        {
            int total = 0;
            string t = text ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                total += c >= 0x2E80 ? 24 * scale : 12 * scale;
            }
            return total;
        }

        // ========== 坐标换算 ==========
        private float PxPerMm()
        {
            // The padding scales with DPI. A result of 0 means the control is too small, and every
            // caller stops when it gets 0.
            int pad = UiKit.Dpi(16);
            if (_widthMm <= 0 || _heightMm <= 0 || Width - pad * 2 <= 0 || Height - pad * 2 <= 0) return 0;        float sx = (Width - pad * 2f) / _widthMm, sy = (Height - pad * 2f) / _heightMm;
            // Taking the smaller axis keeps the paper's aspect ratio; e.g. a 400×300 client with
            // 16 px padding gives min(368/40, 268/30) ≈ 8.93.
            return Math.Min(sx, sy);
        }

        /// <summary>
        /// Centres the scaled paper in the control, so the padding is only guaranteed on the
        /// tighter axis.
        /// </summary>
        private RectangleF PaperRect(float ppm)
        {
            float w = _widthMm * ppm, h = _heightMm * ppm;
            return new RectangleF((Width - w) / 2f, (Height - h) / 2f, w, h);
        }
    }
}
