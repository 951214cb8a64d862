/*
 * Builds printer command text for labels at 8 dots per millimetre: TSPL and CPCL price labels, and
 * TSPL cup stickers. Content is first reduced to a list of Item entries. These are either placed
 * from a format's positioned elements or stacked top-down from its show switches and sizes. One
 * writer then turns the list into TSPL or CPCL lines. The same text is what LabelPreview parses
 * back, so field order here and there must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>
    /// 标签指令生成（8 点/mm）：价签 TSPL / CPCL、杯贴 TSPL。
    /// 输出为指令文本（预览据此解析）；真实出票再转 GBK 字节。
    /// 格式有套打元素时按元素定位（打印与画布一致），否则按开关与字号自动排版。
    /// </summary>
    public static class LabelRender
    {
        /// <summary>
        /// Margin is 16 dots, i.e. 2 mm, used as the left edge and the starting top for auto
        /// layout.
        /// </summary>
        private const int Dots = 8;
        private const int Margin = 16;

        /// <summary>杯贴价格文字，如 "￥12.00/杯"；没有价格时为空串。</summary>
        public static string CupPriceText(JObject sticker)
        {
            JToken t = sticker["price"];
            // A missing, null or blank price yields "", which AddText skips, so no price line is
            // printed.
            if (t == null || t.Type == JTokenType.Null || t.ToString().Trim().Length == 0) return "";
            return PriceText(t.Value<double>(), EscPos.Str(sticker, "unit"));
        }

        public static string TsplLabel(LabelFormat fmt, string name, string barcode, double price, string unit = null, int copies = 1)
        {
            return Tspl(fmt, PriceItems(fmt, name, barcode, price, unit), copies);
        }

        /// <summary>CPCL 价签；offset 为 CPCL 头部的横向偏移（点）。</summary>
        public static string CpclLabel(LabelFormat fmt, string name, string barcode, double price, int offset, string unit = null, int copies = 1)
        {
            var sb = new StringBuilder();
            // The header fields are offset, two fixed 200 values, page height in dots and copy
            // count. A 30 mm label gives 240, and copies below 1 print once.
            sb.Append("! ").Append(offset).Append(" 200 200 ").Append(fmt.HeightMm * Dots).Append(' ').Append(copies < 1 ? 1 : copies).Append("\r\n");
            sb.Append("PAGE-WIDTH ").Append(fmt.WidthMm * Dots).Append("\r\n");
            foreach (Item it in PriceItems(fmt, name, barcode, price, unit))
            {
                if (it.Bar)
                {
                    // BARCODE-TEXT is switched on and off around each barcode, so the
                    // human-readable line applies only to barcodes that ask for it.
                    if (it.Human) sb.Append("BARCODE-TEXT 7 0 5\r\n");
                    sb.Append("BARCODE ").Append(it.Type).Append(" 2 1 ").Append(it.H).Append(' ').Append(it.X).Append(' ').Append(it.Y).Append(' ').Append(OneLine(it.Data)).Append("\r\n");
                    if (it.Human) sb.Append("BARCODE-TEXT OFF\r\n");
                }
                else
                {
                    sb.Append("SETMAG ").Append(it.Sx).Append(' ').Append(it.Sy).Append("\r\n");
                    sb.Append("TEXT 24 0 ").Append(it.X).Append(' ').Append(it.Y).Append(' ').Append(OneLine(it.Data)).Append("\r\n");
                }
            }
            sb.Append("SETMAG 0 0\r\nFORM\r\nPRINT\r\n");
            return sb.ToString();
        }

        /// <summary>杯贴 TSPL：取餐号（价格字号）、品名、备注、价格、条码、时间，按开关排版。</summary>
        public static string TsplCupSticker(LabelFormat fmt, JObject sticker, int copies = 1)
        {
            var items = new List<Item>();
            int y = Margin;
            // y runs down the sticker: each present line moves it by its own height, and an empty
            // value adds nothing.
            if (fmt.ShowPickup) y = AddText(items, y, EscPos.Str(sticker, "pickup"), fmt.PriceSize);
            if (fmt.ShowName) y = AddText(items, y, EscPos.Str(sticker, "item"), fmt.NameSize);
            if (fmt.ShowRemark) y = AddText(items, y, EscPos.Str(sticker, "remark"), fmt.NameSize);
            if (fmt.ShowPrice) y = AddText(items, y, CupPriceText(sticker), fmt.NameSize);
            if (fmt.ShowBarcode) y = AddBar(items, y, fmt, EscPos.Str(sticker, "barcode"));
            // The time line always uses size 3 and comes last, so its new y is not needed.
            if (fmt.ShowTime) AddText(items, y, EscPos.Str(sticker, "time"), 3);
            return Tspl(fmt, items, copies);
        }

        private sealed class Item
        {
            public bool Bar, Human;
            public int X, Y, Sx, Sy, H;
            public string Type, Data;
        }

        private static string PriceText(double price, string unit)
        {
            return "￥" + price.ToString("0.00", CultureInfo.InvariantCulture) + (string.IsNullOrEmpty(unit) ? "" : "/" + unit);
        }

        private static List<Item> PriceItems(LabelFormat fmt, string name, string barcode, double price, string unit)
        {
            var items = new List<Item>();
            if (fmt.Elems != null && fmt.Elems.Count > 0)
            {
                foreach (LabelElem el in fmt.Elems)
                {
                    if (el == null || !el.Visible) continue;
                    int x = (int)Math.Round(el.XMm * Dots), y = (int)Math.Round(el.YMm * Dots);
                    if ("barcode".Equals(el.Key))
                    {
                        if (string.IsNullOrEmpty(barcode)) continue;
                        // For a barcode element SizeMm is the bar height, 10 mm (80 dots) when
                        // unset. An empty barcode drops the element.
                        items.Add(new Item { Bar = true, X = x, Y = y, H = (el.SizeMm <= 0 ? 10 : el.SizeMm) * Dots, Type = BarType(fmt, barcode), Data = barcode, Human = fmt.BarText });
                        continue;
                    }
                    // The price element has no unit suffix; an element with any other key prints
                    // its own fixed Text.
                    string text = "name".Equals(el.Key) ? name
                        : "price".Equals(el.Key) ? PriceText(price, null)
                        : "unit".Equals(el.Key) ? unit : el.Text;
                    int sx = LabelFormat.ScaleOf(el.SizeMm);
                    int sy = el.HeightMm > 0 ? LabelFormat.ScaleOf((int)Math.Round(el.HeightMm)) : sx;
                    if (el.WidthMm > 0) text = Fit(text, sx, (int)(el.WidthMm * Dots));
                    if (!string.IsNullOrEmpty(text)) items.Add(new Item { X = x, Y = y, Sx = sx, Sy = sy, Data = text });
                }
                return items;
            }
            int top = Margin;
            if (fmt.ShowName) top = AddText(items, top, name, fmt.NameSize);
            if (fmt.ShowPrice) top = AddText(items, top, PriceText(price, unit), fmt.PriceSize);
            if (fmt.ShowBarcode) AddBar(items, top, fmt, barcode);
            return items;
        }

        private static int AddText(List<Item> items, int y, string text, int sizeMm)
        {
            if (string.IsNullOrEmpty(text)) return y;
            int s = LabelFormat.ScaleOf(sizeMm);
            items.Add(new Item { X = Margin, Y = y, Sx = s, Sy = s, Data = text });
            // Each text row takes 24 dots per scale step plus an 8-dot gap: at scale 2 from y =
            // 16, the next row starts at 72.
            return y + 24 * s + Dots;
        }

        private static int AddBar(List<Item> items, int y, LabelFormat fmt, string barcode)
        {
            if (fmt.BarcodeHeight <= 0 || string.IsNullOrEmpty(barcode)) return y;
            items.Add(new Item { Bar = true, X = Margin, Y = y, H = fmt.BarcodeHeight * Dots, Type = BarType(fmt, barcode), Data = barcode, Human = fmt.BarText });
            // The next y adds bar height, 24 dots for the human-readable line and the 8-dot gap:
            // 10 mm with text from 72 gives 72 + 80 + 24 + 8 = 184.
            return y + fmt.BarcodeHeight * Dots + (fmt.BarText ? 24 : 0) + Dots;
        }

        /// <summary>EAN13 只收 12/13 位数字，其余内容（及 "128"/"CODE128"）按 CODE128 出。</summary>
        private static string BarType(LabelFormat fmt, string data)
        {
            // With type EAN13, "690123456789" stays EAN13, while "ABC123" or an 11-digit code
            // falls back to "128".
            return "EAN13".Equals(fmt.BarcodeType, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(data, @"^\d{12,13}$") ? "EAN13" : "128";
        }

        /// <summary>按点宽截断（汉字 24×倍数，其它 12×倍数），与设计器的宽度估算一致。</summary>
        private static string Fit(string text, int scale, int widthDots)
        {
            if (string.IsNullOrEmpty(text)) return text;
            int total = 0;
            for (int i = 0; i < text.Length; i++)
            {
                // Scale 1 over 160 dots fits six characters of 24 dots (144); the seventh reaches
                // 168 and the text is cut to six.
                total += text[i] >= 0x2E80 ? 24 * scale : 12 * scale;
                if (total > widthDots) return text.Substring(0, i);
            }
            return text;
        }

        private static string Tspl(LabelFormat fmt, List<Item> items, int copies)
        {
            var sb = new StringBuilder();
            // Width and height are written with a " mm" suffix that LabelPreview's Mm strips
            // again.
            sb.Append("SIZE ").Append(fmt.WidthMm).Append(" mm,").Append(fmt.HeightMm).Append(" mm\r\n");
            sb.Append("GAP ").Append(fmt.GapMm).Append(" mm,0 mm\r\n");
            sb.Append("CLS\r\n");
            foreach (Item it in items)
            {
                if (it.Bar)
                    sb.Append("BARCODE ").Append(it.X).Append(',').Append(it.Y).Append(",\"").Append(it.Type).Append("\",").Append(it.H)
                      .Append(',').Append(it.Human ? 1 : 0).Append(",0,2,2,\"").Append(Quote(it.Data)).Append("\"\r\n");
                else
                    sb.Append("TEXT ").Append(it.X).Append(',').Append(it.Y).Append(",\"TSS24.BF2\",0,").Append(it.Sx).Append(',').Append(it.Sy)
                      .Append(",\"").Append(Quote(it.Data)).Append("\"\r\n");
            }
            // Copies below 1 still print one label.
            sb.Append("PRINT 1,").Append(copies < 1 ? 1 : copies).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>TSPL 字符串里的双引号写作 \["]。</summary>
        private static string Quote(string s)
        {
            // Line breaks are flattened first, then each quote becomes \["], which SplitArgs in
            // LabelPreview turns back into a quote.
            return OneLine(s).Replace("\"", "\\[\"]");
        }

        /// <summary>指令一行一条，内容里的换行去掉。</summary>
        private static string OneLine(string s)
        {
            // "a\r\nb" becomes "a b": carriage returns vanish and each line feed becomes one
            // space.
            return s.Replace("\r", "").Replace("\n", " ");
        }
    }
}
