/*
 * Routes a sale's items to kitchen printers and renders their ESC/POS tickets with the EscPos
 * helpers. KitchenRouter.Parse turns a JSON array of printer profiles into KitchenPrinter objects
 * with a clamped KitchenFormat. Route matches each KitchenLine against every printer's excluded
 * barcodes, target barcodes and categories, and yields one KitchenJob per printer that receives at
 * least one line. KitchenTicket.Render turns an order, a printer name, lines and a format into
 * bytes. KitchenPrint.Dispatch passes a receipt to a delegate stored in a process-wide static
 * field and discards any exception it throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Common;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>
    /// 厨房出品单打印入口。
    ///
    /// 结账后调用；分发实现由调用方注入，异常一律吞掉，绝不影响小票结算。
    /// </summary>
    public static class KitchenPrint
    {
        /// <summary>调用方注入的分发实现；未注入时静默返回。</summary>
        public static Action<JObject> DispatchSink;

        /// <summary>结账后入口：分发实现抛出的异常一律吞掉。</summary>
        public static void Dispatch(JObject receipt)
        {
            // Copying the field to a local means the delegate that was null-checked is the same
            // one that gets invoked, even if the field is reassigned in between.
            var sink = DispatchSink;
            if (sink == null) return;
            // Every exception from the delegate is swallowed, so Dispatch itself never throws once
            // a delegate is set.
            try { sink(receipt); } catch (Exception) { /* 厨打失败不影响结账小票 */ }
        }
    }

    /// <summary>一台厨打的档案 + 路由规则。</summary>
    public sealed class KitchenPrinter
    {
        public string Name { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
        /// <summary>接收的商品分类（不区分大小写匹配）。</summary>
        public List<string> Categories { get; set; }
        /// <summary>目标商品条码（商品级路由；命中时优先于 Categories）。</summary>
        public List<string> Items { get; set; }
        /// <summary>排除商品条码（命中则整行从该厨打排除）。</summary>
        public List<string> ExcludeItems { get; set; }
        /// <summary>出单格式（副本数 / 字号 / 内容开关）。</summary>
        public KitchenFormat Format { get; set; }
    }

    /// <summary>一台厨打的出单格式。</summary>
    public sealed class KitchenFormat
    {
        /// <summary>副本数 1-3（循环打印份数）。</summary>
        public int Copies { get; set; }
        /// <summary>商品字号 1=正常 2=中。</summary>
        public int ItemSize { get; set; }
        /// <summary>
        /// When false, each flag hides its header line. Time and pickup are also skipped when the
        /// order has no value for them.
        /// </summary>
        public bool ShowOrderNo { get; set; }
        public bool ShowTime { get; set; }
        public bool ShowPickup { get; set; }

        /// <summary>缺省 format。</summary>
        public static KitchenFormat Default()
        {
            // One normal-size copy with all three header lines shown. Parse starts from this and
            // overrides it only when a format object is present.
            return new KitchenFormat { Copies = 1, ItemSize = 1, ShowOrderNo = true, ShowTime = true, ShowPickup = true };
        }
    }

    /// <summary>一笔待打的出品行，按分类拆单用。</summary>
    public sealed class KitchenLine
    {
        public string Name { get; set; }
        public double Qty { get; set; }
        public bool IsWeight { get; set; }
        /// <summary>
        /// Matched case-insensitively against a printer's Categories. A null or empty category
        /// never matches by category.
        /// </summary>
        public string Category { get; set; }
        /// <summary>商品条码（条码级路由匹配用，可空）。</summary>
        public string Barcode { get; set; }
    }

    /// <summary>一台厨打将领到的一张出单。</summary>
    public sealed class KitchenJob
    {
        /// <summary>
        /// Lines holds only the lines this printer matched, in their input order.
        /// </summary>
        public KitchenPrinter Printer { get; set; }
        public List<KitchenLine> Lines { get; set; }
    }

    /// <summary>
    /// 按排除条码、指定条码、商品分类把出品行路由到各台厨打。
    /// </summary>
    public static class KitchenRouter
    {
        /// <summary>厨房打印机缺省端口。</summary>
        public const int DefaultPort = 9100;

        /// <summary>
        /// 解析厨打档案的 JSON 数组；非法/缺失⇒空（静默）。
        /// 忽略无 IP 或无路由规则的项、缺省端口 9100，
        /// 缺省 format（副本 1 / 字号 1 / 三开关开，见 KitchenFormat.Default）。
        /// </summary>
        public static List<KitchenPrinter> Parse(string json)
        {
            var result = new List<KitchenPrinter>();
            // Null, empty or whitespace-only input gives an empty list.
            if (json == null || json.Trim().Length == 0) return result;
            JArray arr;
            // Malformed JSON, or a top-level value that is not an array, also gives an empty list.
            try { arr = JArray.Parse(json); }
            catch (Exception) { return result; }

            foreach (var jt in arr)
            {
                var o = jt as JObject;
                // Array entries that are not objects are skipped.
                if (o == null) continue;
                string ip = EscPos.Str(o, "ip").Trim();
                // A profile without an IP, after trimming, is dropped.
                if (ip.Length == 0) continue;

                var categories = new List<string>();
                var catArr = o["categories"] as JArray;
                if (catArr != null)
                    foreach (var c in catArr)
                    {
                        // Entries are kept as trimmed text. Null or blank entries are dropped, and
                        // tokens such as numbers are kept as their ToString text.
                        string v = c == null || c.Type == JTokenType.Null ? "" : c.ToString().Trim();
                        if (v.Length > 0) categories.Add(v);
                    }

                var items = new List<string>();
                var itemArr = o["items"] as JArray;
                if (itemArr != null)
                    foreach (var c in itemArr)
                    {
                        string v = c == null || c.Type == JTokenType.Null ? "" : c.ToString().Trim();
                        if (v.Length > 0) items.Add(v);
                    }

                // 排除条码与“出哪些商品”集合正交，不算路由规则
                var excludeItems = new List<string>();
                var excludeArr = o["excludeItems"] as JArray;
                if (excludeArr != null)
                    foreach (var c in excludeArr)
                    {
                        string v = c == null || c.Type == JTokenType.Null ? "" : c.ToString().Trim();
                        if (v.Length > 0) excludeItems.Add(v);
                    }

                // A printer needs at least one category or target barcode. Exclusions alone cannot
                // route anything, so such profiles are dropped.
                if (categories.Count == 0 && items.Count == 0) continue;

                var format = KitchenFormat.Default();
                var fo = o["format"] as JObject;
                if (fo != null)
                {
                    // Copies is truncated to an integer and clamped to 1–3. A missing value (0)
                    // becomes 1, 5 becomes 3, and 2.7 becomes 2.
                    int copies = (int)EscPos.Num(fo, "copies");
                    format.Copies = copies < 1 ? 1 : (copies > 3 ? 3 : copies);
                    // Only 2 selects the medium size, and any other value falls back to 1.
                    format.ItemSize = (int)EscPos.Num(fo, "itemSize") == 2 ? 2 : 1;
                    // Inside a format object, a missing flag still reads as true through Show.
                    format.ShowOrderNo = EscPos.Show(fo, "showOrderNo");
                    format.ShowTime = EscPos.Show(fo, "showTime");
                    format.ShowPickup = EscPos.Show(fo, "showPickup");
                }

                // A missing, zero or negative port falls back to DefaultPort.
                int port = EscPos.ToInt(o, "port");
                string name = EscPos.Str(o, "name").Trim();
                result.Add(new KitchenPrinter
                {
                    Name = name.Length > 0 ? name : ip,
                    Ip = ip,
                    Port = port > 0 ? port : DefaultPort,
                    Categories = categories,
                    Items = items,
                    ExcludeItems = excludeItems,
                    Format = format,
                });
            }
            return result;
        }

        /// <summary>按三规则分发（自顶向下，首条命中）：排除 > 指定商品 > 整类。决定哪台收哪条行。</summary>
        public static List<KitchenJob> Route(List<KitchenLine> lines, List<KitchenPrinter> printers)
        {
            var jobs = new List<KitchenJob>();
            if (lines == null || printers == null) return jobs;
            // Each printer is checked against every line independently, so one line can appear in
            // several printers' jobs. Jobs follow the order of the printers list.
            foreach (var printer in printers)
            {
                var hit = new List<KitchenLine>();
                foreach (var line in lines)
                {
                    // Null lines are skipped, and null lists return no jobs.
                    if (line == null) continue;
                    if (IsMatch(printer, line)) hit.Add(line);
                }
                // Printers that matched nothing get no job at all.
                if (hit.Count > 0)
                    jobs.Add(new KitchenJob { Printer = printer, Lines = hit });
            }
            return jobs;
        }

        // 自顶向下，首条命中即返回：排除条码 → 指定条码 → 分类
        private static bool IsMatch(KitchenPrinter printer, KitchenLine line)
        {
            // An excluded barcode wins even when the line's category or a target barcode would
            // also match this printer.
            if (!string.IsNullOrEmpty(line.Barcode) && ContainsCategory(printer.ExcludeItems, line.Barcode)) return false;
            // A target barcode sends the line regardless of its category. Lines without a barcode
            // are routed by category only.
            if (!string.IsNullOrEmpty(line.Barcode) && ContainsCategory(printer.Items, line.Barcode)) return true;
            return !string.IsNullOrEmpty(line.Category) && ContainsCategory(printer.Categories, line.Category);
        }

        private static bool ContainsCategory(List<string> categories, string category)
        {
            // A null list matches nothing.
            if (categories == null) return false;
            foreach (string c in categories)
                if (c != null && string.Equals(c, category, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    /// <summary>
    /// 厨打出品单小票：打印机名居中放大，
    /// 单号/时间/取餐号按开关，分隔线 + 商品(xN，称重补 kg)。
    /// </summary>
    public static class KitchenTicket
    {
        public static byte[] Render(JObject order, string printerName, List<KitchenLine> lines)
        {
            return Render(order, printerName, lines, null);
        }

        public static byte[] Render(JObject order, string printerName, List<KitchenLine> lines, KitchenFormat format)
        {
            // A null format uses the defaults: one copy, normal size, all header lines on.
            if (format == null) format = KitchenFormat.Default();
            // Values below 1 become 1. Larger values are used as given, and Parse has already
            // limited them to 3.
            int copies = format.Copies < 1 ? 1 : format.Copies;
            byte[] one = RenderOne(order, printerName, lines, format);
            if (copies == 1) return one;

            var repeated = new List<byte[]>();
            // Each copy is a complete ticket with its own init, feed and cut, so the copies come
            // out as separate slips.
            for (int i = 0; i < copies; i++) repeated.Add(one);
            return EscPos.Concat(repeated.ToArray());
        }

        private static byte[] RenderOne(JObject order, string printerName, List<KitchenLine> lines, KitchenFormat format)
        {
            var parts = new List<byte[]>();
            parts.Add(EscPos.Init());
            parts.Add(new byte[] { 0x1B, 0x61, 1 });
            parts.Add(new byte[] { 0x1B, 0x21, 0x30 });
            parts.Add(EscPos.Text(printerName));
            parts.Add(new byte[] { 0x1B, 0x21, 0x00 });
            parts.Add(new byte[] { 0x1B, 0x61, 0 });
            // The order-number line prints whenever its flag is on, even if orderNo is missing.
            if (format.ShowOrderNo) parts.Add(EscPos.Text("单号: " + EscPos.Str(order, "orderNo")));
            string time = EscPos.Str(order, "createTime");
            if (format.ShowTime && time.Length > 0) parts.Add(EscPos.Text("时间: " + time));
            string pickup = EscPos.Str(order, "pickupNo");
            if (format.ShowPickup && pickup.Length > 0) parts.Add(EscPos.Text("取餐号: " + pickup));
            // The rule is always 32 dashes, whatever the printer's paper width.
            parts.Add(EscPos.Text(EscPos.Repeat('-', 32)));
            // Size 2 switches to double height for the item lines only. The matching reset after
            // the loop restores normal size before the closing rule.
            if (format.ItemSize == 2) parts.Add(new byte[] { 0x1B, 0x21, 0x10 });
            foreach (var line in lines)
            {
                // Weighed items get a "kg" suffix on the quantity, printed as "name x" followed by
                // the quantity.
                string qty = CsvUtil.Fmt(line.Qty) + (line.IsWeight ? "kg" : "");
                parts.Add(EscPos.Text(line.Name + " x" + qty));
            }
            if (format.ItemSize == 2) parts.Add(new byte[] { 0x1B, 0x21, 0x00 });
            parts.Add(EscPos.Text(EscPos.Repeat('-', 32)));
            parts.Add(EscPos.Feed(3));
            parts.Add(EscPos.Cut());
            return EscPos.Concat(parts.ToArray());
        }
    }
}
