/*
 * Turns a receipt JSON object into a long raster image. Render picks a canvas width from the
 * "width" field. Draw paints the content onto a white bitmap through DrawContent and encodes a
 * PNG. Render then keeps narrowing the width and redrawing while the bytes exceed MaxBytes, and
 * falls back to a JPEG re-encode if they still do. DrawContent lays out the page from top to
 * bottom by passing a running y coordinate through the row helpers; each helper draws at y and
 * returns the next free y. Missing or null JSON fields are read through Str, Num and Show, which
 * turn them into empty text, zero or "shown".
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.EReceipt
{
    /// <summary>
    /// 电子结账单图片渲染器：用系统 GDI+（System.Drawing）把单据绘制成长图。
    /// 单色品牌头、细浅灰分割线，按收银纸卷宽度排版。
    /// </summary>
    public static class EReceiptRenderer
    {
        /// <summary>
        /// Size limit in bytes (204,800) for the encoded image; Render tries to get under it and
        /// EReceiptService rejects anything still above it.
        /// </summary>
        public const int MaxBytes = 200 * 1024;
        /// <summary>
        /// Font family name used for every Font created in DrawContent.
        /// </summary>
        private const string FontFamily = "Microsoft YaHei";

        /// <summary>
        /// Dark text color for main values, item names and totals.
        /// </summary>
        static readonly Color Ink = Color.FromArgb(32, 36, 41);
        /// <summary>
        /// Grey used for labels, item detail lines and secondary rows.
        /// </summary>
        static readonly Color Sub = Color.FromArgb(122, 128, 136);
        /// <summary>
        /// Light grey for the horizontal rules drawn by DrawRule.
        /// </summary>
        static readonly Color LineColor = Color.FromArgb(206, 211, 218);

        /// <summary>
        /// Encoded image bytes, the file extension to save them under and the pixel size of the
        /// image.
        /// </summary>
        public sealed class ImageResult
        {
            public byte[] Data;
            public string Ext;       // ".png" / ".jpg"
            public int Width;
            public int Height;
        }

        public static ImageResult Render(JObject r)
        {
            // Only the exact string "80" selects the 576-pixel canvas; any other value, or a
            // missing field, gives 384.
            int width = "80".Equals(Str(r["width"])) ? 576 : 384;
            ImageResult image = Draw(r, width);
            // 超 200KB 时按比例缩小画布重绘（最多 3 次，始终保持小票风格）
            for (int shrink = 0; shrink < 3 && image.Data.Length > MaxBytes && image.Width > 260; shrink++)
            {
                // Each pass shrinks the width by 15% with truncation: 576 becomes 489, 415, 352
                // and 384 becomes 326, 277, 235. Below 520 pixels DrawContent switches to smaller
                // fonts and padding, so the first shrink of a 576 canvas also changes the type
                // sizes. The loop stops after three redraws, once the data fits, or when the width
                // is already 260 or less.
                width = (int)(width * 0.85);
                image = Draw(r, width);
            }
            // 仍超限时改用 JPEG 重编码
            if (image.Data.Length > MaxBytes)
            {
                // The JPEG keeps the pixel size of the last PNG and its length is not checked
                // here, so the caller must compare Data.Length with MaxBytes again.
                image = ReencodeJpeg(image);
            }
            return image;
        }

        /// <summary>按估算高度绘制，画布不够时按实际内容高度重绘，最后裁剪并编码为 PNG</summary>
        static ImageResult Draw(JObject r, int width)
        {
            // Starts from a generous guess, because the real height is only known after
            // DrawContent has run.
            int height = EstimateHeight(r);
            for (int attempt = 0; attempt < 3; attempt++)
            {
                using (Bitmap canvas = new Bitmap(width, height))
                using (Graphics g = Graphics.FromImage(canvas))
                {
                    g.Clear(Color.White);
                    g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    int used = DrawContent(g, r, width);
                    // The content plus a 16-pixel bottom margin must fit. Otherwise this bitmap is
                    // disposed and the next attempt uses the measured height plus 64. Example: an
                    // estimate of 900 with 1000 used gives 1016 > 900, so the retry draws on a
                    // 1064-pixel canvas. After three failed attempts the method throws.
                    if (used + 16 > height)
                    {
                        height = used + 64;
                        continue;
                    }
                    // Crops the oversized canvas to the content plus 16 pixels (at least 32) and
                    // converts it to 24-bit RGB, which drops the alpha channel before the PNG
                    // encode.
                    using (Bitmap cropped = canvas.Clone(new Rectangle(0, 0, width, Math.Max(32, used + 16)), PixelFormat.Format24bppRgb))
                    using (MemoryStream ms = new MemoryStream())
                    {
                        cropped.Save(ms, ImageFormat.Png);
                        return new ImageResult { Data = ms.ToArray(), Ext = ".png", Width = width, Height = cropped.Height };
                    }
                }
            }
            throw new InvalidOperationException("电子结账单渲染失败：画布高度不足");
        }

        /// <summary>用 JPEG(质量 82) 重编码以减小体积。</summary>
        static ImageResult ReencodeJpeg(ImageResult png)
        {
            using (MemoryStream src = new MemoryStream(png.Data))
            using (Bitmap bmp = new Bitmap(src))
            using (MemoryStream dst = new MemoryStream())
            {
                // Looks up the installed JPEG encoder by its format GUID, because saving with
                // quality parameters needs an ImageCodecInfo rather than an ImageFormat.
                ImageCodecInfo jpeg = null;
                foreach (ImageCodecInfo c in ImageCodecInfo.GetImageEncoders())
                {
                    if (c.FormatID == ImageFormat.Jpeg.Guid) { jpeg = c; break; }
                }
                using (EncoderParameters ep = new EncoderParameters(1))
                {
                    // Quality 82 on the 0–100 scale; the value is passed as a long.
                    ep.Param[0] = new EncoderParameter(Encoder.Quality, 82L);
                    bmp.Save(dst, jpeg, ep);
                }
                return new ImageResult { Data = dst.ToArray(), Ext = ".jpg", Width = bmp.Width, Height = bmp.Height };
            }
        }

        /// <summary>按内容量给一个偏大的初始画布高度，不够再按实际高度重绘</summary>
        static int EstimateHeight(JObject r)
        {
            JArray items = r["items"] as JArray;
            int n = items != null ? items.Count : 0;
            // At least 900 pixels, otherwise 880 plus 72 per item: 5 items give 1240. An estimate
            // that is too small only costs an extra redraw in Draw.
            return Math.Max(900, 880 + n * 72);
        }

        /// <summary>执行全部排版绘制，返回实际内容高度</summary>
        static int DrawContent(Graphics g, JObject r, int width)
        {
            // Only the unshrunk 576-pixel layout reaches 520, so it alone gets 30-pixel side
            // padding and the larger fonts; every other width uses 22.
            int pad = width >= 520 ? 30 : 22;
            // Usable content width between the paddings, e.g. 576 - 60 = 516.
            int inner = width - pad * 2;
            // Running vertical position; each helper below draws at y and returns the position for
            // the next row.
            int y = pad + 4;
            bool big = width >= 520;

            using (Font fTitle = new Font(FontFamily, big ? 17f : 14.5f, FontStyle.Bold))
            using (Font fSub = new Font(FontFamily, big ? 12f : 10.8f, FontStyle.Bold))
            using (Font fMid = new Font(FontFamily, big ? 10.5f : 9.6f, FontStyle.Regular))
            using (Font fSmall = new Font(FontFamily, big ? 9f : 8.3f, FontStyle.Regular))
            using (Font fBold = new Font(FontFamily, big ? 10.2f : 9.4f, FontStyle.Bold))
            using (Font fTotal = new Font(FontFamily, big ? 18f : 15.5f, FontStyle.Bold))
            using (Font fNote = new Font(FontFamily, big ? 9.2f : 8.6f, FontStyle.Regular))
            {
                // 品牌头（单色，只靠字号与留白建立层次）
                string shop = NonEmpty(Str(r["shopName"]), "星禾收银");
                // The shop name falls back to a fixed default when blank, so the title row is
                // always drawn.
                y = DrawCenter(g, shop, fTitle, Ink, width, y, 8);
                y = DrawCenter(g, "电子结账单", fSub, Sub, width, y, 12);

                // 单据信息
                y = DrawInfoRow(g, "单号", Str(r["orderNo"]), fMid, fMid, inner, pad, y, 5);
                string pickup = Str(r["pickupNo"]);
                // The pickup number row appears only when a value is present, and its value is
                // drawn in the bold font.
                if (pickup.Length > 0)
                {
                    y = DrawInfoRow(g, "取餐号", pickup, fMid, fBold, inner, pad, y, 5);
                }
                // The creation time is shortened by ShortTime; a missing value leaves the right
                // side empty, but the label is still drawn.
                y = DrawInfoRow(g, "时间", ShortTime(Str(r["createTime"])), fMid, fMid, inner, pad, y, 5);
                // Show treats a missing or null flag as true, so the operator and member rows
                // appear unless the flag is false; an empty value still suppresses the row.
                if (Show(r, "showOperator"))
                {
                    string op = Str(r["operator"]);
                    if (op.Length > 0) { y = DrawInfoRow(g, "收银员", op, fMid, fMid, inner, pad, y, 5); }
                }
                if (Show(r, "showMember"))
                {
                    string mp = Str(r["memberPhone"]);
                    if (mp.Length > 0) { y = DrawInfoRow(g, "会员", mp, fMid, fMid, inner, pad, y, 5); }
                }
                string status = Str(r["status"]);
                if (status.Length > 0) { y = DrawInfoRow(g, "状态", status, fMid, fBold, inner, pad, y, 5); }

                // 表格头 商品 | 金额
                y += 8;
                y = DrawRule(g, pad, width - pad, y, 14);
                // A positive origTotal switches items to their original prices in DrawItem,
                // matching the origTotal shown in the total row.
                bool useOrig = Num(r["origTotal"]) > 0;
                y = DrawTableHeader(g, pad, inner, fSmall, y);

                JArray items = r["items"] as JArray;
                if (items != null)
                {
                    foreach (JToken t in items)
                    {
                        JObject it = t as JObject;
                        // Non-object entries in the items array are skipped rather than failing
                        // the whole render.
                        if (it == null) continue;
                        y = DrawItem(g, it, useOrig, fMid, fSmall, fBold, pad, inner, width, y);
                    }
                }

                // 合计
                y += 6;
                y = DrawRule(g, pad, width - pad, y, 12);
                double goodsTotal = Num(r["total"]);
                double discount = Num(r["discount"]);
                double payable = Num(r["payable"]);
                double origTotal = Num(r["origTotal"]);
                // Without an origTotal, the total row falls back to the plain goods total.
                if (origTotal <= 0) { origTotal = goodsTotal; }
                double memberCut = Num(r["memberCut"]);
                string memberBenefit = Str(r["memberBenefit"]);
                // Whatever the goods total minus the discount leaves unexplained in the payable
                // amount is treated as rounding. Example: total 100.37, discount 0 and payable
                // 100.00 give 0.37.
                double rounding = R2(goodsTotal - discount - payable);

                y = DrawSumRow(g, "合计", Money(origTotal), fMid, fMid, Ink, pad, inner, y, 5);
                if (Show(r, "showDiscount"))
                {
                    if (memberCut > 0 && memberBenefit.Length > 0)
                    {
                        y = DrawSumRow(g, memberBenefit, "-" + Money(memberCut), fMid, fMid, Sub, pad, inner, y, 5);
                    }
                    // The discount row shows what remains after the member benefit and the
                    // rounding: origTotal 120, memberCut 10, payable 100 and rounding 0.37 give
                    // 9.63. Amounts at or below 0.004 count as zero, so float noise prints as
                    // ¥0.00 rather than a tiny negative.
                    double manualDiscount = R2(origTotal - memberCut - payable - rounding);
                    y = DrawSumRow(g, "优惠", manualDiscount > 0.004 ? "-" + Money(manualDiscount) : Money(0), fMid, fMid, Sub, pad, inner, y, 5);
                }
                // The rounding row appears only when its absolute value exceeds 0.004. A positive
                // rounding is printed with a minus sign (0.37 becomes -¥0.37), and a negative one
                // with a plus sign.
                if (Math.Abs(rounding) > 0.004) { y = DrawSumRow(g, "抹零", (rounding > 0 ? "-" : "+") + Money(Math.Abs(rounding)), fMid, fMid, Sub, pad, inner, y, 5); }

                y += 4;
                y = DrawRule(g, pad, width - pad, y, 10);
                // The amount paid uses the largest font and a 10-pixel gap after it.
                y = DrawSumRow(g, "实收", Money(payable), fBold, fTotal, Ink, pad, inner, y, 10);
                if (Show(r, "showPayMethod"))
                {
                    y = DrawSumRow(g, "支付方式", Str(r["payMethod"]), fMid, fMid, Ink, pad, inner, y, 5);
                }
                double pts = Num(r["pointsEarned"]);
                // Points use the quantity format, so 12 prints as "12" and 1.5 as "1.5".
                if (pts > 0)
                {
                    y = DrawSumRow(g, "获得积分", FmtQty(pts), fMid, fMid, Sub, pad, inner, y, 5);
                }

                // 页脚（留白 + 一条细分割线）
                y += 8;
                y = DrawRule(g, pad, width - pad, y, 14);
                // The footer falls back to a default thanks line when blank; the address and phone
                // lines are skipped when empty.
                string footer = NonEmpty(Str(r["footerText"]), "谢谢惠顾");
                y = DrawCenter(g, footer, fNote, Ink, width, y, 6);
                string addr = Str(r["shopAddress"]);
                if (addr.Length > 0) { y = DrawCenter(g, addr, fNote, Sub, width, y, 3); }
                string phone = Str(r["shopPhone"]);
                if (phone.Length > 0) { y = DrawCenter(g, "电话 " + phone, fNote, Sub, width, y, 3); }
                y += 6;
                // The generation line repeats the shortened creation time.
                y = DrawCenter(g, "本电子结账单由收银系统生成 · " + ShortTime(Str(r["createTime"])), fSmall, Sub,
                    width, y, 4);
            }
            // Adds bottom padding; Draw compares this total with the canvas height to decide
            // whether to redraw.
            return y + pad;
        }

        static int DrawItem(Graphics g, JObject it, bool useOrig, Font fMid, Font fSmall, Font fBold,
            int pad, int inner, int width, int y)
        {
            string name = Str(it["name"]);
            // Each boolean flag counts only when it is present, non-null and true; gifts and
            // exchanges get a marker appended to their name.
            bool isGift = it["isGift"] != null && it["isGift"].Type != JTokenType.Null && it["isGift"].Value<bool>();
            if (isGift) { name += "（赠）"; }
            bool isEx = it["isExchange"] != null && it["isExchange"].Type != JTokenType.Null && it["isExchange"].Value<bool>();
            if (isEx) { name += "（兑）"; }
            double qty = Num(it["qty"]);
            bool isWeight = it["isWeight"] != null && it["isWeight"].Type != JTokenType.Null && it["isWeight"].Value<bool>();
            double price = Num(it["price"]);
            double sub = Num(it["subtotal"]);
            double origPrice = Num(it["origPrice"]);
            // Gift and exchange lines keep their own price and subtotal even in original-price
            // mode. For other lines the subtotal is recomputed, e.g. origPrice 12.5 × qty 3 =
            // 37.50.
            if (useOrig && !isGift && !isEx && origPrice > 0)
            {
                price = origPrice;
                sub = R2(origPrice * qty);
            }

            // Fixed amount column on the right; the name column gets the rest minus an 8-pixel
            // gap, e.g. 516 - 110 - 8 = 398 on the wide layout.
            int amtW = width >= 520 ? 110 : 88;
            int nameW = inner - amtW - 8;
            // 名称允许按宽度折成多行
            System.Collections.Generic.List<string> lines = WrapText(g, name, fMid, nameW);

            using (SolidBrush b = new SolidBrush(Ink))
            using (SolidBrush sb = new SolidBrush(Sub))
            {
                using (StringFormat rightMark = new StringFormat(StringFormatFlags.NoWrap)
                {
                    Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Near
                })
                {
                    // The amount is drawn once, top-aligned with the first name line, and NoWrap
                    // keeps it on a single line.
                    g.DrawString(Money(sub), fBold, b,
                        new RectangleF(pad + inner - amtW, y, amtW, g.MeasureString("国", fMid).Height + 2), rightMark);
                }

                // Float cursor for the wrapped name lines, advanced by one name-font line height
                // per line.
                float sub2 = y;
                foreach (string ln in lines)
                {
                    g.DrawString(ln, fMid, b, new RectangleF(pad, sub2, nameW, g.MeasureString("国", fMid).Height + 2));
                    sub2 += g.MeasureString("国", fMid).Height;
                }
                // Rounds up past the last name line and adds one pixel before the grey detail
                // line.
                y = (int)Math.Ceiling(sub2) + 1;

                string unit = Str(it["unitName"]);
                // Weighed items always use kg; otherwise the unit name follows the quantity, or
                // nothing when the unit name is blank.
                string qtyText = FmtQty(qty) + (isWeight ? "kg" : (unit.Length > 0 ? unit : ""));
                string detail = isGift
                    ? "赠品 · " + Money(price) + " × " + qtyText
                    : Money(price) + " × " + qtyText;
                // The detail line shows unit price × quantity, with a gift prefix for gifts, and
                // is drawn into a box 18 pixels high.
                g.DrawString(detail, fSmall, sb, new RectangleF(pad, y, inner, 18));
            }
            // Moves past the detail line and adds a 9-pixel gap between items.
            y += (int)Math.Ceiling(g.MeasureString("国", fSmall).Height) + 9;
            return y;
        }

        static int DrawTableHeader(Graphics g, int pad, int inner, Font f, int y)
        {
            using (SolidBrush b = new SolidBrush(Sub))
            {
                g.DrawString("商品", f, b, new RectangleF(pad, y, inner - 90, 18));
                StringFormat rs = new StringFormat { Alignment = StringAlignment.Far };
                // The amount header is right-aligned in a 90-pixel box at the end of the content
                // width.
                g.DrawString("金额", f, b, new RectangleF(pad + inner - 90, y, 90, 18), rs);
                rs.Dispose();
            }
            // Advances by one line of the header font plus 8 pixels.
            return y + (int)Math.Ceiling(g.MeasureString("国", f).Height) + 8;
        }

        static int DrawInfoRow(Graphics g, string label, string value, Font fl, Font fr, int inner, int pad,
            int y, int gap)
        {
            // Measuring a single CJK character gives each font's line height; the taller of the
            // label and value fonts sets the row height.
            float lh = g.MeasureString("国", fl).Height;
            float rh = g.MeasureString("国", fr).Height;
            using (SolidBrush b = new SolidBrush(Sub))
            {
                g.DrawString(label, fl, b, new RectangleF(pad, y, inner, lh + 2));
            }
            StringFormat rs = new StringFormat { Alignment = StringAlignment.Far };
            using (SolidBrush v = new SolidBrush(Ink))
            {
                // The value box starts 64 pixels in, leaving that strip for the label, and the
                // value is right-aligned to the content edge.
                g.DrawString(value, fr, v, new RectangleF(pad + 64, y, inner - 64, rh + 2), rs);
            }
            rs.Dispose();
            return y + (int)Math.Ceiling(Math.Max(lh, rh)) + gap;
        }

        static int DrawSumRow(Graphics g, string label, string value, Font fl, Font fr, Color color,
            int pad, int inner, int y, int gap)
        {
            float lh = g.MeasureString("国", fl).Height;
            float rh = g.MeasureString("国", fr).Height;
            using (SolidBrush b = new SolidBrush(color))
            {
                // The label box ends 120 pixels before the edge, and the value is right-aligned in
                // the last 160 pixels; both use the same color.
                g.DrawString(label, fl, b, new RectangleF(pad, y, inner - 120, lh + 2));
                StringFormat rs = new StringFormat { Alignment = StringAlignment.Far };
                g.DrawString(value, fr, b, new RectangleF(pad + inner - 160, y, 160, rh + 2), rs);
                rs.Dispose();
            }
            return y + (int)Math.Ceiling(Math.Max(lh, rh)) + gap;
        }

        static int DrawRule(Graphics g, int x1, int x2, int y, int gap)
        {
            using (Pen p = new Pen(LineColor, 1))
            {
                // The rule is drawn 3 pixels below y, and the returned position continues 3 pixels
                // plus gap below y.
                g.DrawLine(p, x1, y + 3, x2, y + 3);
            }
            return y + 3 + gap;
        }

        static int DrawCenter(Graphics g, string text, Font f, Color color, int width, int y, int gap)
        {
            // Empty text draws nothing and leaves y unchanged, so optional centered lines take no
            // space.
            if (string.IsNullOrEmpty(text)) { return y; }
            using (SolidBrush b = new SolidBrush(color))
            {
                StringFormat cs = new StringFormat { Alignment = StringAlignment.Center };
                // Measured at the wrap width, so long text wraps and the returned y covers every
                // wrapped line; there are 12-pixel side margins.
                SizeF size = g.MeasureString(text, f, width - 24);
                g.DrawString(text, f, b, new RectangleF(12, y, width - 24, size.Height + 2), cs);
                cs.Dispose();
                return y + (int)Math.Ceiling(size.Height) + gap;
            }
        }

        /// <summary>系统字体换行：按实测宽度折行，保证长商品名不被截断</summary>
        static System.Collections.Generic.List<string> WrapText(Graphics g, string text, Font f, int maxWidth)
        {
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            // An empty name still yields one empty line, so the item keeps one row of height.
            if (string.IsNullOrEmpty(text)) { lines.Add(""); return lines; }
            System.Collections.Generic.List<char> buf = new System.Collections.Generic.List<char>();
            foreach (char c in text)
            {
                buf.Add(c);
                // A newline forces a break and is kept in neither line.
                if (c == '\n')
                {
                    buf.RemoveAt(buf.Count - 1);
                    lines.Add(new string(buf.ToArray()));
                    buf.Clear();
                    continue;
                }
                // When the line grows past maxWidth, the last character moves to a fresh line. A
                // lone character stays even if it is wider than maxWidth, so each step makes
                // progress.
                if (g.MeasureString(new string(buf.ToArray()), f).Width > maxWidth && buf.Count > 1)
                {
                    buf.RemoveAt(buf.Count - 1);
                    lines.Add(new string(buf.ToArray()));
                    buf.Clear();
                    buf.Add(c);
                }
            }
            if (buf.Count > 0) { lines.Add(new string(buf.ToArray())); }
            if (lines.Count == 0) { lines.Add(""); }
            return lines;
        }

        // ---------- 工具 ----------
        static bool Show(JObject r, string key)
        {
            JToken t = r[key];
            // A missing or null flag means shown; only a false value hides a section.
            return t == null || t.Type == JTokenType.Null || t.Value<bool>();
        }

        static string Str(JToken t)
        {
            // Missing or null tokens become an empty string, so callers can test Length without
            // null checks.
            return t == null || t.Type == JTokenType.Null ? "" : t.Value<string>();
        }

        static double Num(JToken t)
        {
            // Only JSON integers and floats are read; strings such as "12.5" and every other token
            // type give 0.
            return t == null || t.Type == JTokenType.Null ? 0 :
                (t.Type == JTokenType.Integer || t.Type == JTokenType.Float ? t.Value<double>() : 0);
        }

        /// <summary>
        /// Rounds to two decimals with halves away from zero: the exactly representable 0.125
        /// becomes 0.13 rather than 0.12.
        /// </summary>
        static double R2(double v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }

        static string NonEmpty(string s, string fallback) { return string.IsNullOrWhiteSpace(s) ? fallback : s; }

        /// <summary>
        /// Always two decimals with a dot separator, whatever the machine culture: 12.5 becomes
        /// ¥12.50.
        /// </summary>
        static string Money(double v) { return "¥" + R2(v).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>
        /// Up to three decimals with no trailing zeros: 2 gives "2", 1.25 gives "1.25" and 0.3333
        /// gives "0.333".
        /// </summary>
        static string FmtQty(double v) { return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture); }

        /// <summary>把 2026-05-30T18:32:05 压成 2026-05-30 18:32</summary>
        static string ShortTime(string text)
        {
            // Only text of at least 16 characters with a 'T' at index 10 is shortened; anything
            // else is returned unchanged.
            if (string.IsNullOrEmpty(text) || text.Length < 16 || text[10] != 'T') { return text; }
            // Keeps the first ten characters, a space, and the five characters after the 'T'.
            return text.Substring(0, 10) + " " + text.Substring(11, 5);
        }
    }
}
