/*
 * Builds ESC/POS byte streams for a receipt printer from JSON documents: cup stickers, sales
 * receipts, shift-handover slips and member recharge slips. Each public renderer collects small
 * byte arrays in a list, holding printer commands and UTF-8 text lines, and then Concat joins them
 * in order. The internal methods ending in Text decode those same bytes as UTF-8 strings. Layout
 * is counted in character columns: 48 when the document's width field is "80", and 32 otherwise.
 * Wide and DisplayWidth count CJK and fullwidth characters as two columns. Str, Num, ToInt and
 * Show read fields so that a missing or JSON-null value falls back to empty, zero or true.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>
    /// ESC/POS 指令构建器（80mm 站位 48，58mm 站位 32）。
    /// </summary>
    public static class EscPos
    {
        /// <summary>
        /// ESC @ resets the printer's modes. Every document here starts with it, so alignment and
        /// size settings left by an earlier job do not carry over.
        /// </summary>
        public static byte[] Init() { return new byte[] { 0x1B, 0x40 }; }
        /// <summary>
        /// The appended newline ends the line, so each call prints exactly one line, and Text("")
        /// prints a blank line.
        /// </summary>
        public static byte[] Text(string s) { return Encoding.UTF8.GetBytes(s + "\n"); }
        /// <summary>
        /// ESC d n prints the buffer and feeds n lines. n is sent as one byte, so for values above
        /// 255 only the low 8 bits remain.
        /// </summary>
        public static byte[] Feed(int n) { return new byte[] { 0x1B, 0x64, (byte)n }; }
        /// <summary>
        /// GS V in function B form feeds and then cuts. Every document built in this code ends with
        /// it.
        /// </summary>
        public static byte[] Cut() { return new byte[] { 0x1D, 0x56, 0x42, 0x00 }; }
        /// <summary>
        /// ESC p sends a pulse to the cash-drawer connector. The last two bytes are the pulse
        /// on-time and off-time.
        /// </summary>
        public static byte[] Drawer() { return new byte[] { 0x1B, 0x70, 0x00, 0x13, 0xFA }; }

        /// <summary>
        /// Sums all the lengths first so the result is allocated once, then copies the parts in
        /// argument order. Zero parts give an empty array.
        /// </summary>
        public static byte[] Concat(params byte[][] parts)
        {
            int total = 0;
            foreach (var p in parts) total += p.Length;
            var all = new byte[total];
            int i = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, all, i, p.Length); i += p.Length; }
            return all;
        }

        /// <summary>Code128 条码（GS k 73）。</summary>
        public static byte[] Barcode128(string data)
        {
            // A null value counts as empty. The ASCII encoder replaces non-ASCII characters with
            // '?', and an empty value returns no bytes, so no barcode prints.
            var bytes = Encoding.ASCII.GetBytes(data ?? "");
            if (bytes.Length == 0) return new byte[0];
            // The GS k length field is one byte and also counts the two code-set bytes, so data
            // longer than 253 bytes is cut to the first 253 to keep the length byte matching the payload.
            if (bytes.Length > 253) { var t = new byte[253]; Array.Copy(bytes, t, 253); bytes = t; }
            // Format B of GS k: 29 is GS, 0x49 selects Code128, the length byte comes before
            // the data, and "{B" selects code set B.
            return Concat(new byte[] { 29, 0x6B, 0x49, (byte)(bytes.Length + 2), 0x7B, 0x42 }, bytes);
        }

        /// <summary>杯贴 → ESC/POS。</summary>
        public static byte[] CupSticker(JObject s)
        {
            // Only the exact string "80" selects the 48-column layout. Any other value, including
            // a missing width, gives 32 columns.
            int w = Str(s, "width") == "80" ? 48 : 32;
            var parts = new List<byte[]>();
            parts.Add(Init());
            // ESC a 1 centers everything up to the ESC a 0 near the end, so the pickup number,
            // text lines and barcode all print centered.
            parts.Add(new byte[] { 0x1B, 0x61, 1 });
            string pu = Str(s, "pickup");
            // ESC ! 0x30 turns on double width and double height for the pickup number only. The
            // ESC ! 0 right after it restores normal size.
            if (pu.Length > 0) { parts.Add(new byte[] { 0x1B, 0x21, 0x30 }); parts.Add(Text(pu)); parts.Add(new byte[] { 0x1B, 0x21, 0x00 }); }
            string item = Str(s, "item");
            // Double height (0x10) keeps the normal character width, so the column count that
            // Center uses for w still holds.
            if (item.Length > 0) { parts.Add(new byte[] { 0x1B, 0x21, 0x10 }); parts.Add(Text(Center(item, w))); parts.Add(new byte[] { 0x1B, 0x21, 0x00 }); }
            string rm = Str(s, "remark");
            if (rm.Length > 0) parts.Add(Text(Center(rm, w)));
            // The price text comes from LabelRender.CupPriceText, and an empty result skips the
            // line.
            string price = LabelRender.CupPriceText(s);
            if (price.Length > 0) parts.Add(Text(Center(price, w)));
            parts.Add(Text(""));
            string bc = Str(s, "barcode");
            if (bc.Length > 0) parts.Add(Barcode128(bc));
            string no = Str(s, "orderNo");
            if (no.Length > 0) parts.Add(Text("单号: " + no));
            string tm = Str(s, "time");
            if (tm.Length > 0) parts.Add(Text(tm));
            // Restores left alignment before the final feed and cut.
            parts.Add(new byte[] { 0x1B, 0x61, 0 });
            parts.Add(Feed(3));
            parts.Add(Cut());
            return Concat(parts.ToArray());
        }

        internal static string CupStickerText(JObject s)
        {
            // Decodes the sticker bytes as UTF-8, so the command bytes appear as raw characters
            // mixed in with the text.
            return Encoding.UTF8.GetString(CupSticker(s));
        }

        /// <summary>收银小票 → ESC/POS。</summary>
        public static byte[] Receipt(JObject r)
        {
            return Concat(ReceiptParts(r).ToArray());
        }

        internal static string ReceiptText(JObject r) { return Encoding.UTF8.GetString(Receipt(r)); }
        /// <summary>
        /// Rounds to two decimals by adding half a cent and flooring. For example, 3.456 gives
        /// floor(345.6 + 0.5) = 346, which is 3.46. Negative halves round upward: -1.235 gives
        /// -1.23.
        /// </summary>
        private static double R2(double v) { return Math.Floor(v * 100.0 + 0.5) / 100.0; }

        /// <summary>
        /// Lays out the receipt from top to bottom: a centered, enlarged shop name, then order
        /// details, an item table between dashed rules, paired summary entries, and finally the
        /// centered footer, address and phone before the feed and cut.
        /// </summary>
        private static List<byte[]> ReceiptParts(JObject r)
        {
            int w = Str(r, "width") == "80" ? 48 : 32;
            // A blank or whitespace-only shop name falls back to the default title.
            string shopName = NonEmpty(Str(r, "shopName"), "星禾收银小票");
            var parts = new List<byte[]>();
            parts.Add(Init());
            parts.Add(new byte[] { 0x1B, 0x61, 1 });
            parts.Add(new byte[] { 0x1B, 0x21, 0x30 });
            parts.Add(Text(shopName));
            parts.Add(new byte[] { 0x1B, 0x21, 0x00 });
            parts.Add(new byte[] { 0x1B, 0x61, 0 });
            parts.Add(Text(""));
            // The order-number line always prints. When orderNo is missing, it shows only the
            // label.
            parts.Add(Text("单号: " + Str(r, "orderNo")));
            string pickup = Str(r, "pickupNo");
            if (pickup.Length > 0) parts.Add(Text("取餐号: " + pickup));
            // Show returns true for a missing flag, so the time, operator, member, discount and
            // payment-method lines appear unless their flags are explicitly false.
            if (Show(r, "showTime")) parts.Add(Text("时间: " + Str(r, "createTime")));
            if (Show(r, "showOperator")) parts.Add(Text("收银员: " + Str(r, "operator")));
            string memberPhone = Str(r, "memberPhone");
            // The member line needs both the flag and a non-empty phone.
            if (Show(r, "showMember") && memberPhone.Length > 0) parts.Add(Text("会员: " + memberPhone));
            parts.Add(Text(Repeat('-', w)));

            // When origTotal is positive, the table shows undiscounted prices and the discounts
            // appear only in the summary below it.
            bool origExist = Num(r, "origTotal") > 0;
            // Without an items array, the column header is skipped too, so the two dashed rules
            // print back to back.
            if (r["items"] != null && r["items"].Type != JTokenType.Null)
            {
                const int qtyW = 4;
                int priceW = w == 48 ? 8 : 7;
                int subW = w == 48 ? 9 : 8;
                // For 48 columns this gives a name width of 48 - 4 - 8 - 9 - 1 = 26. For 32
                // columns it gives 32 - 4 - 7 - 8 - 1 = 12. The 1 is the single space after the
                // name.
                int nameW = w - qtyW - priceW - subW - 1;
                parts.Add(Text(PadRightDisplay("商品", nameW) + " " + PadLeft("数量", qtyW) + PadLeft("单价", priceW) + PadLeft("金额", subW)));
                // Each element is cast to JObject, so the items array is expected to hold only
                // objects.
                foreach (JObject it in (JArray)r["items"])
                {
                    // A flag that is missing or JSON null counts as false.
                    bool isW = it["isWeight"] != null && it["isWeight"].Type != JTokenType.Null && it["isWeight"].Value<bool>();
                    bool isG = it["isGift"] != null && it["isGift"].Type != JTokenType.Null && it["isGift"].Value<bool>();
                    bool isE = it["isExchange"] != null && it["isExchange"].Type != JTokenType.Null && it["isExchange"].Value<bool>();
                    string qty = Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(it, "qty")) + (isW ? "kg" : "");
                    // The gift suffix takes priority over the exchange suffix.
                    string nm = Str(it, "name") + (isG ? "（赠）" : (isE ? "（兑）" : ""));
                    double price = Num(it, "price");
                    double sub = Num(it, "subtotal");
                    double origU = Num(it, "origPrice");
                    // Gift and exchange lines keep their own prices. Other lines are repriced:
                    // origPrice 12.5 with qty 3 prints a unit price of 12.5 and an amount of
                    // R2(37.5) = 37.5.
                    if (origExist && !isG && !isE && origU > 0) { price = origU; sub = R2(origU * Num(it, "qty")); }
                    // The name is cut or padded to nameW display columns. The number columns
                    // right-align but are never cut, so an overlong value shifts the rest of the
                    // line to the right.
                    string line = PadRightDisplay(nm, nameW) + " " + PadLeft(qty, qtyW) + PadLeft(Telvoro.Pos.Core.Common.CsvUtil.Fmt(price), priceW) + PadLeft(Telvoro.Pos.Core.Common.CsvUtil.Fmt(sub), subW);
                    parts.Add(Text(line));
                }
            }
            parts.Add(Text(Repeat('-', w)));

            var left = new List<string>();
            double payable = Num(r, "payable");
            double origT = Num(r, "origTotal");
            // Without a positive origTotal, the headline total falls back to total.
            if (origT <= 0) origT = Num(r, "total");
            left.Add("合计: " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(origT));
            double memCut = Num(r, "memberCut");
            string memBen = Str(r, "memberBenefit");
            // Rounding-off amount: with total 100, discount 10 and payable 89.8, it is R2(0.2) =
            // 0.2.
            double zero = R2(Num(r, "total") - Num(r, "discount") - payable);
            if (Show(r, "showDiscount"))
            {
                if (memCut > 0 && memBen.Length > 0) left.Add(memBen + ": -" + Telvoro.Pos.Core.Common.CsvUtil.Fmt(memCut));
                // Whatever the member cut and rounding-off do not explain is shown as the other
                // discount. With origT 100, memCut 5, payable 89.8 and zero 0.2, therest is 5,
                // printed as a discount of -5.
                double therest = R2(origT - memCut - payable - zero);
                // Amounts within 0.004 of zero count as zero, which absorbs floating-point residue
                // from the subtractions. The same threshold is used for the rounding-off and
                // points lines.
                left.Add("优惠: " + (therest > 0.004 ? "-" + Telvoro.Pos.Core.Common.CsvUtil.Fmt(therest) : Telvoro.Pos.Core.Common.CsvUtil.Fmt(0)));
            }
            // A positive rounding-off prints with "-" and a negative one with "+". For example,
            // zero = -0.3 prints "+0.3".
            if (Math.Abs(zero) > 0.004) left.Add("抹零: " + (zero > 0 ? "-" : "+") + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Math.Abs(zero)));
            double pointsPaid = Num(r, "pointsPaid");
            if (pointsPaid > 0.004) left.Add("积分兑换: " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(pointsPaid) + " 分");
            left.Add("实收: " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(payable));
            if (Show(r, "showPayMethod")) left.Add("支付方式: " + Str(r, "payMethod"));
            // Summary entries print two per line: the first is padded to half the width (24 or 16
            // columns) and the second follows it. An odd last entry gets its own line. A first
            // entry wider than half the width gets no padding, so the two entries run together.
            for (int i = 0; i < left.Count; i += 2)
            {
                if (i + 1 < left.Count) parts.Add(Text(PadCell(left[i], w / 2) + left[i + 1]));
                else parts.Add(Text(left[i]));
            }
            parts.Add(Text(""));
            // Unlike the recharge and shift slips, the receipt always has a footer and falls back
            // to the default thanks text.
            string footer = NonEmpty(Str(r, "footerText"), "谢谢惠顾");
            parts.Add(Text(Center(footer, w)));
            string shopAddr = Str(r, "shopAddress");
            if (shopAddr.Length > 0) parts.Add(Text(Center(shopAddr, w)));
            string shopPhone = Str(r, "shopPhone");
            if (shopPhone.Length > 0) parts.Add(Text(Center("电话: " + shopPhone, w)));
            parts.Add(Feed(3));
            parts.Add(Cut());
            return parts;
        }

        /// <summary>交班小票 → ESC/POS。</summary>
        public static byte[] Shift(JObject r)
        {
            return Concat(ShiftParts(r).ToArray());
        }

        internal static string ShiftText(JObject r) { return Encoding.UTF8.GetString(Shift(r)); }

        /// <summary>会员充值小票 → ESC/POS。</summary>
        public static byte[] Recharge(JObject r)
        {
            return Concat(RechargeParts(r).ToArray());
        }

        internal static string RechargeText(JObject r) { return Encoding.UTF8.GetString(Recharge(r)); }

        /// <summary>
        /// Builds the recharge slip: a centered, enlarged shop name and a title, then time and
        /// operator, the member and amounts between dashed rules, and finally an optional footer,
        /// address and phone.
        /// </summary>
        private static List<byte[]> RechargeParts(JObject r)
        {
            int w = Str(r, "width") == "80" ? 48 : 32;
            string shopName = NonEmpty(Str(r, "shopName"), "星禾收银");
            var parts = new List<byte[]>();
            parts.Add(Init());
            parts.Add(new byte[] { 0x1B, 0x61, 1 });
            parts.Add(new byte[] { 0x1B, 0x21, 0x30 });
            parts.Add(Text(shopName));
            parts.Add(new byte[] { 0x1B, 0x21, 0x00 });
            parts.Add(Text("充值单"));
            parts.Add(new byte[] { 0x1B, 0x61, 0 });
            string ptime = Str(r, "printTime");
            if (ptime.Length > 0) parts.Add(Text("时间: " + ptime));
            parts.Add(Text("操作员: " + Str(r, "operator")));
            parts.Add(Text(Repeat('-', w)));
            string phone = Str(r, "memberPhone");
            string mname = Str(r, "memberName");
            // The member name is appended after a space only when it is non-empty.
            parts.Add(Text("会员: " + phone + (mname.Length == 0 ? "" : " " + mname)));
            parts.Add(Text("充值金额: " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(r, "amount")) + " 元"));
            // The bonus line appears only for a positive bonus.
            if (Num(r, "bonus") > 0) parts.Add(Text("赠送金额: " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(r, "bonus")) + " 元"));
            string pm = Str(r, "payMethod");
            if (pm.Length > 0) parts.Add(Text("支付方式: " + pm));
            parts.Add(Text("当前余额: " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(r, "balance")) + " 元"));
            parts.Add(Text(Repeat('-', w)));
            string footer = Str(r, "footerText");
            if (footer.Length > 0) parts.Add(Text(Center(footer, w)));
            string addr = Str(r, "shopAddress");
            if (addr.Length > 0) parts.Add(Text(Center(addr, w)));
            string phone2 = Str(r, "shopPhone");
            if (phone2.Length > 0) parts.Add(Text(Center("电话: " + phone2, w)));
            parts.Add(Feed(3));
            parts.Add(Cut());
            return parts;
        }

        /// <summary>
        /// Builds the shift-handover slip with the same header pattern as the recharge slip,
        /// followed by sales totals, takings per payment method, refunds and member recharges.
        /// </summary>
        private static List<byte[]> ShiftParts(JObject r)
        {
            int w = Str(r, "width") == "80" ? 48 : 32;
            string shopName = NonEmpty(Str(r, "shopName"), "星禾收银");
            var parts = new List<byte[]>();
            parts.Add(Init());
            parts.Add(new byte[] { 0x1B, 0x61, 1 });
            parts.Add(new byte[] { 0x1B, 0x21, 0x30 });
            parts.Add(Text(shopName));
            parts.Add(new byte[] { 0x1B, 0x21, 0x00 });
            parts.Add(Text("交班单"));
            parts.Add(new byte[] { 0x1B, 0x61, 0 });
            parts.Add(Text("操作员: " + Str(r, "operator")));
            parts.Add(Text("日期: " + Str(r, "date")));
            string ptime = Str(r, "printTime");
            if (ptime.Length > 0) parts.Add(Text("打印时间: " + ptime));
            parts.Add(Text(Repeat('-', w)));
            // A missing or null count prints as 0.
            parts.Add(Text("销售单数: " + ToInt(r, "saleCount") + " 笔"));
            parts.Add(Text("销售额: " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(r, "saleTotal")) + " 元"));
            parts.Add(Text("实收合计: " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(r, "salePayable")) + " 元"));
            parts.Add(Text("-- 收款方式 --"));
            JArray payRows = (r["payRows"] != null && r["payRows"].Type != JTokenType.Null) ? (JArray)r["payRows"] : null;
            // A missing, null or empty payRows array prints a single placeholder line instead of
            // the per-method rows.
            if (payRows == null || payRows.Count == 0) parts.Add(Text("暂无收款"));
            else foreach (JObject row in payRows) parts.Add(Text(Str(row, "method") + ": " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(row, "amount")) + " 元"));
            parts.Add(Text("-- 退货 / 会员 --"));
            parts.Add(Text("退货: " + ToInt(r, "refundCount") + " 笔 " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(r, "refundAmount")) + " 元"));
            JArray refundArray = (r["refundRows"] != null && r["refundRows"].Type != JTokenType.Null) ? (JArray)r["refundRows"] : null;
            // Refund rows are optional and indented two spaces under the refund summary line.
            if (refundArray != null)
                foreach (JObject row in refundArray)
                    parts.Add(Text("  " + Str(row, "method") + ": " + ToInt(row, "count") + " 笔 " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(row, "amount")) + " 元"));
            parts.Add(Text("会员充值: " + ToInt(r, "rechargeCount") + " 笔 " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(r, "rechargeAmount")) + " 元"));
            // The member-refund line appears only when either its count or its amount is positive.
            if (ToInt(r, "rechargeRefundCount") > 0 || Num(r, "rechargeRefundAmount") > 0)
                parts.Add(Text("会员退款: " + ToInt(r, "rechargeRefundCount") + " 笔 " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(r, "rechargeRefundAmount")) + " 元"));
            if (Num(r, "saleRefundBalance") > 0)
                parts.Add(Text("退货退回余额: " + Telvoro.Pos.Core.Common.CsvUtil.Fmt(Num(r, "saleRefundBalance")) + " 元"));
            parts.Add(Text(Repeat('-', w)));
            string footer = Str(r, "footerText");
            if (footer.Length > 0) parts.Add(Text(Center(footer, w)));
            string addr = Str(r, "shopAddress");
            if (addr.Length > 0) parts.Add(Text(Center(addr, w)));
            string phone = Str(r, "shopPhone");
            if (phone.Length > 0) parts.Add(Text(Center("电话: " + phone, w)));
            parts.Add(Feed(3));
            parts.Add(Cut());
            return parts;
        }

        /// <summary>
        /// Pads on the left only. For example, "谢谢惠顾" is 8 columns wide, so on a 32-column line it
        /// gets (32 - 8) / 2 = 12 spaces. Text as wide as or wider than the line is returned
        /// unchanged.
        /// </summary>
        internal static string Center(string s, int width)
        {
            int pad = (width - DisplayWidth(s)) / 2;
            return pad <= 0 ? s : Repeat(' ', pad) + s;
        }

        internal static string Repeat(char c, int n) { return new string(c, n); }

        /// <summary>
        /// Truncates by display columns and then pads with spaces. At width 5, "商品名" keeps "商品" (4
        /// columns) and adds one space, because the third wide character would need columns 5 and
        /// 6.
        /// </summary>
        internal static string PadRightDisplay(string s, int width)
        {
            var sb = new StringBuilder();
            int cw = 0;
            foreach (char c in s)
            {
                int w = Wide(c) ? 2 : 1;
                if (cw + w > width) break;
                sb.Append(c); cw += w;
            }
            while (cw < width) { sb.Append(' '); cw++; }
            return sb.ToString();
        }

        /// <summary>
        /// Right-aligns within width display columns and never truncates.
        /// </summary>
        internal static string PadLeft(string s, int width)
        {
            int w = DisplayWidth(s);
            return w >= width ? s : Repeat(' ', width - w) + s;
        }

        /// <summary>
        /// Left-aligns by adding trailing spaces up to width display columns, and never truncates.
        /// </summary>
        internal static string PadCell(string s, int width)
        {
            int w = DisplayWidth(s);
            return w >= width ? s : s + Repeat(' ', width - w);
        }

        /// <summary>
        /// Counts a UTF-16 char as two columns when it falls in the CJK-related range 0x2E80 to
        /// 0xA4CF, Hangul syllables, CJK compatibility ideographs, CJK compatibility forms, or the
        /// fullwidth forms and signs. Everything else counts as one, including each half of a
        /// surrogate pair.
        /// </summary>
        internal static bool Wide(char c)
        {
            return (c >= 0x2E80 && c <= 0xA4CF) ||
                   (c >= 0xAC00 && c <= 0xD7A3) || (c >= 0xF900 && c <= 0xFAFF) ||
                   (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6);
        }

        /// <summary>
        /// Adds one or two columns per char using Wide. An empty string is 0.
        /// </summary>
        internal static int DisplayWidth(string s)
        {
            int w = 0;
            for (int i = 0; i < s.Length; i++) w += Wide(s[i]) ? 2 : 1;
            return w;
        }

        /// <summary>
        /// Whitespace-only text counts as empty, so the default is used.
        /// </summary>
        private static string NonEmpty(string s, string def) { return string.IsNullOrWhiteSpace(s) ? def : s; }
        /// <summary>
        /// Missing keys and JSON nulls read as an empty string. Other tokens go through ToString,
        /// so a string value comes back as its raw text.
        /// </summary>
        internal static string Str(JObject o, string k) { var t = o[k]; return t == null || t.Type == JTokenType.Null ? "" : t.ToString(); }
        internal static double Num(JObject o, string k) { var t = o[k]; return t == null || t.Type == JTokenType.Null ? 0 : t.Value<double>(); }
        internal static int ToInt(JObject o, string k) { var t = o[k]; return t == null || t.Type == JTokenType.Null ? 0 : t.Value<int>(); }
        /// <summary>
        /// A missing or null flag means show, so every optional section is on by default.
        /// </summary>
        internal static bool Show(JObject o, string k) { var t = o[k]; return t == null || t.Type == JTokenType.Null || t.Value<bool>(); }
    }
}
