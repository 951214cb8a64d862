/*
 * Implements every print output the device bridge exposes: receipts, drawer pulses, price labels,
 * cup stickers and kitchen tickets. Each call reads its settings fresh through the config
 * function, renders content to bytes and hands them to a channel from the factory. Receipt-printer
 * output is ESC/POS through PrinterCodec with the synced charset; label text and kitchen tickets
 * use GBK. Only _charset is held between calls; Configure sets it and it defaults to GBK. Receipt
 * and single-label errors propagate to the caller, while batch labels and kitchen printers record
 * or drop them per item.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Ops;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>
    /// 打印服务：小票 / 交班单 / 充值单、钱箱、标签、杯贴与厨打的出票实现（由 PrintBootstrap 接到各出口）。
    /// 配置经查询函数实时读取（printer_name、printer_label、label_*、cup_sticker、kitchen_printers），
    /// 打印机名经通道工厂变成通道；小票打印机名留空则跟随系统默认打印机。
    /// </summary>
    public sealed class PrinterService
    {
        private const string NoLabelPrinter = "未配置标签打印机（请在「系统设置→标签打印」选择打印机）";

        private readonly Func<string, string> _config;
        private readonly Func<string, string> _categoryOf;
        private readonly Func<string, IPrinterChannel> _channelFactory;
        private readonly Func<KitchenPrinter, IPrinterChannel> _kitchenChannelFactory;
        private string _charset = "GBK";

        internal PrinterService(Func<string, string> config, Func<string, string> categoryOf,
                                Func<string, IPrinterChannel> channelFactory, Func<KitchenPrinter, IPrinterChannel> kitchenChannelFactory)
        {
            _config = config;
            _categoryOf = categoryOf;
            _channelFactory = channelFactory;
            _kitchenChannelFactory = kitchenChannelFactory;
        }

        /// <summary>DeviceConfigBridge 同步来的设备配置：小票字库。VID/PID 无直连 USB 通道，不用。</summary>
        internal void Configure(int vid, int pid, string charset, bool autoPrint)
        {
            // Only the charset is kept and the other values are ignored. The next receipt, or cup
            // sticker sent to the receipt printer, uses the new charset.
            _charset = charset;
        }

        private string Cfg(string key)
        {
            string v = _config(key);
            // Null becomes "" and values are trimmed, so callers test emptiness with Length.
            return v == null ? "" : v.Trim();
        }

        // ---- 小票机 ----

        /// <summary>打印一张单据（按内容分交班单 / 充值单 / 销售小票），返回发出的字节数；打印机名留空则出到系统默认打印机。</summary>
        internal int PrintReceipt(JObject r)
        {
            // An empty printer_name reaches the channel factory as ""; with the default factory,
            // that sends to the system default queue.
            return Send(Cfg("printer_name"), PrinterCodec.Encode(Render(r), _charset));
        }

        /// <summary>设置页"测试打印"：同步打印，出错时报给用户。</summary>
        internal int TestPrint(JObject r)
        {
            // Takes the same path as automatic receipts but is called directly, not through
            // PrintQueue, so exceptions reach the caller.
            return PrintReceipt(r);
        }

        internal void OpenDrawer()
        {
            // The drawer pulse is binary and goes out as is, never through the codec.
            Send(Cfg("printer_name"), EscPos.Drawer());
        }

        /// <summary>交班单带 saleCount/payRows/date；充值单带 balance 而无 orderNo；其余为销售小票。</summary>
        private static byte[] Render(JObject r)
        {
            // Checked in order: a shift report needs all three keys; a recharge needs balance and
            // amount without orderNo; anything else is a sale receipt.
            if (r["saleCount"] != null && r["payRows"] != null && r["date"] != null) return EscPos.Shift(r);
            if (r["orderNo"] == null && r["balance"] != null && r["amount"] != null) return EscPos.Recharge(r);
            return EscPos.Receipt(r);
        }

        private int Send(string printerName, byte[] data)
        {
            // Channel errors propagate. The return value is the byte count handed over, not a
            // printer acknowledgement.
            _channelFactory(printerName).Send(data);
            return data.Length;
        }

        // ---- 标签机 ----

        /// <summary>按默认价签格式打一张标签（标签里的 widthMm/heightMm 大于 0 时覆盖纸张尺寸）。</summary>
        internal int PrintLabel(JObject label, string protocol)
        {
            // The format is re-read from label_formats on each call, picking the configured
            // default price format.
            LabelFormat fmt = LabelFormat.PickPrice(LabelFormat.ParseList(Cfg("label_formats")), Cfg("label_default_price_id"));
            // Sizes are rounded, so 39.6 becomes 40; 0 or a missing value keeps the format's own
            // size.
            int w = (int)Math.Round(EscPos.Num(label, "widthMm")), h = (int)Math.Round(EscPos.Num(label, "heightMm"));
            if (w > 0) fmt.WidthMm = w;
            if (h > 0) fmt.HeightMm = h;
            return PrintLabelWith(label, fmt, protocol, 1);
        }

        internal int PrintLabelTpl(JObject label, JObject format, string protocol)
        {
            return PrintLabelWith(label, LabelFormat.FromJson(format), protocol, 1);
        }

        /// <summary>逐条打印（每条按 copies 张数），单条失败记入 failures 继续下一条。</summary>
        internal JObject PrintLabelBatch(JArray labels, JObject format, string protocol)
        {
            // A supplied format applies to every label. Otherwise the default price format is
            // used, as in PrintLabel but without size overrides.
            LabelFormat fmt = format != null ? LabelFormat.FromJson(format)
                : LabelFormat.PickPrice(LabelFormat.ParseList(Cfg("label_formats")), Cfg("label_default_price_id"));
            int size = 0, attempted = 0, printed = 0, failed = 0;
            JArray failures = new JArray();
            foreach (JToken t in labels)
            {
                JObject label = t as JObject;
                if (label == null) continue;
                // Counts are in copies: labels with copies 2, 1 and 0 give attempted = 4, since 0
                // is raised to 1. Non-object entries are skipped and not counted.
                int copies = Math.Max(1, EscPos.ToInt(label, "copies"));
                attempted += copies;
                try
                {
                    // size sums the bytes of successful sends only. A failure adds that label's
                    // barcode, name and error message, and the loop continues.
                    size += PrintLabelWith(label, fmt, protocol, copies);
                    printed += copies;
                }
                catch (Exception e)
                {
                    failed += copies;
                    failures.Add(new JObject { ["barcode"] = EscPos.Str(label, "barcode"), ["name"] = EscPos.Str(label, "name"), ["error"] = e.Message });
                }
            }
            return new JObject { ["size"] = size, ["attempted"] = attempted, ["printed"] = printed, ["failed"] = failed, ["failures"] = failures };
        }

        private int PrintLabelWith(JObject label, LabelFormat fmt, string protocol, int copies)
        {
            string printer = Cfg("printer_label");
            // Checked before rendering, so a missing label printer raises the message shown to the
            // user.
            if (printer.Length == 0) throw new InvalidOperationException(NoLabelPrinter);
            if (string.IsNullOrWhiteSpace(protocol)) protocol = Cfg("label_protocol");
            string name = EscPos.Str(label, "name"), barcode = EscPos.Str(label, "barcode"), unit = EscPos.Str(label, "unit");
            double price = EscPos.Num(label, "price");
            // Only "CPCL", in any case, selects CPCL, with offset 0; any other protocol, empty
            // included, yields TSPL.
            string text = "CPCL".Equals(protocol, StringComparison.OrdinalIgnoreCase)
                ? LabelRender.CpclLabel(fmt, name, barcode, price, 0, unit, copies)
                : LabelRender.TsplLabel(fmt, name, barcode, price, unit, copies);
            return Send(printer, Encoding.GetEncoding("GBK").GetBytes(text));
        }

        // ---- 杯贴 ----

        /// <summary>结账后出杯贴：cup_sticker.enabled 为 "1" 时按设置出。</summary>
        internal void DispatchCup(JObject receipt)
        {
            JObject cfg = CupConfig();
            // Anything other than exactly "1" prints nothing, including a config that failed to
            // parse.
            if ("1".Equals(EscPos.Str(cfg, "enabled"))) PrintCups(receipt, cfg, false);
        }

        /// <summary>杯贴自检：不看 enabled 与适用商品，按当前设置出示例杯贴；null = 成功，否则为错误说明。</summary>
        internal string TestCup(JObject order)
        {
            return PrintCups(order, CupConfig(), true);
        }

        private JObject CupConfig()
        {
            // An empty or invalid setting becomes an empty object, so the caller works with no
            // settings instead of failing.
            try { return JObject.Parse(Cfg("cup_sticker")); }
            catch (Exception) { return new JObject(); }
        }

        private string PrintCups(JObject receipt, JObject cfg, bool allItems)
        {
            List<JObject> stickers = Stickers(receipt, cfg, allItems);
            // No matching rows means no output, and the label-printer check is not reached.
            if (stickers.Count == 0) return null;
            if ("receipt".Equals(EscPos.Str(cfg, "out"), StringComparison.OrdinalIgnoreCase))
            {
                string name = Cfg("printer_name");
                // out = receipt prints ESC/POS stickers on the receipt printer with the synced
                // charset. Every other value uses the label printer with GBK TSPL.
                foreach (JObject s in stickers) Send(name, PrinterCodec.Encode(EscPos.CupSticker(s), _charset));
                return null;
            }
            string printer = Cfg("printer_label");
            if (printer.Length == 0) return NoLabelPrinter;
            LabelFormat fmt = CupFormat(EscPos.Str(cfg, "formatId"));
            foreach (JObject s in stickers) Send(printer, Encoding.GetEncoding("GBK").GetBytes(LabelRender.TsplCupSticker(fmt, s)));
            return null;
        }

        /// <summary>formatId 对应的杯贴格式，否则第一个杯贴格式，再没有取预置杯贴。</summary>
        private LabelFormat CupFormat(string id)
        {
            List<LabelFormat> all = LabelFormat.ParseList(Cfg("label_formats"));
            foreach (LabelFormat f in all)
                if ("cup".Equals(f.Type) && f.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) return f;
            all.AddRange(LabelFormat.Defaults());
            // After the presets are appended, Find returns the first configured cup format if
            // there is one, else the first preset cup, else null.
            return all.Find(f => "cup".Equals(f.Type));
        }

        /// <summary>
        /// 适用商品（分类名或条码，都不选 = 全部）内的行 → 杯贴：
        /// mode=item 每杯一张（按数量拆，称重按一张），否则整单一张。
        /// </summary>
        private List<JObject> Stickers(JObject receipt, JObject cfg, bool allItems)
        {
            List<string> cats = Strings(cfg["categories"] as JArray), items = Strings(cfg["items"] as JArray);
            List<JObject> rows = new List<JObject>();
            JArray arr = receipt["items"] as JArray;
            if (arr != null)
                foreach (JToken t in arr)
                {
                    JObject it = t as JObject;
                    if (it == null) continue;
                    string barcode = EscPos.Str(it, "barcode");
                    // The category lookup runs only when categories are configured.
                    string cat = cats.Count > 0 ? _categoryOf(barcode) ?? "" : "";
                    // A row qualifies on test runs, when no filter is set, when its barcode is
                    // listed exactly, or when its category matches ignoring case.
                    if (allItems || (cats.Count == 0 && items.Count == 0) || items.Contains(barcode)
                        || cats.Exists(c => c.Equals(cat, StringComparison.OrdinalIgnoreCase)))
                        rows.Add(it);
                }
            List<JObject> stickers = new List<JObject>();
            if (rows.Count == 0) return stickers;
            string time = EscPos.Str(receipt, "createTime");
            // Keeps the 11 characters from index 5; for a value laid out as yyyy-MM-dd HH:mm:ss,
            // that is MM-dd HH:mm.
            if (time.Length >= 16) time = time.Substring(5, 11);
            // A factory rather than one object, so each sticker gets its own JObject and setting
            // item or price on one never changes another.
            Func<JObject> head = () => new JObject
            {
                ["width"] = EscPos.Str(receipt, "width"), ["pickup"] = EscPos.Str(receipt, "pickupNo"),
                ["barcode"] = EscPos.Str(receipt, "orderNo"), ["orderNo"] = EscPos.Str(receipt, "orderNo"), ["time"] = time,
            };
            if ("item".Equals(EscPos.Str(cfg, "mode"), StringComparison.OrdinalIgnoreCase))
            {
                foreach (JObject it in rows)
                {
                    bool weight = IsWeight(it);
                    // Weighed rows give one sticker. Others round qty with a floor of 1, so 2.6
                    // gives 3 stickers and 0 gives 1.
                    int n = weight ? 1 : Math.Max(1, (int)Math.Round(EscPos.Num(it, "qty")));
                    for (int k = 0; k < n; k++)
                    {
                        JObject s = head();
                        string baseName = EscPos.Str(it, "baseName"), spec = EscPos.Str(it, "spec");
                        // A baseName with a spec reads like "Latte(Large)"; without a baseName the
                        // row name is used.
                        s["item"] = baseName.Length > 0 ? baseName + (spec.Length > 0 ? "(" + spec + ")" : "") : EscPos.Str(it, "name");
                        JArray addons = it["addons"] as JArray;
                        if (addons != null) s["remark"] = string.Join("+", Strings(addons));
                        s["price"] = EscPos.Num(it, "price");
                        s["unit"] = EscPos.Str(it, "unit");
                        stickers.Add(s);
                    }
                }
            }
            else
            {
                JObject s = head();
                List<string> names = new List<string>();
                // Each row becomes name, "x" and quantity, joined with "、" into one line. The
                // price is the order's payable total.
                foreach (JObject it in rows) names.Add(EscPos.Str(it, "name") + "x" + Common.CsvUtil.Fmt(EscPos.Num(it, "qty")));
                s["item"] = string.Join("、", names);
                s["price"] = EscPos.Num(receipt, "payable");
                stickers.Add(s);
            }
            return stickers;
        }

        private static bool IsWeight(JObject it)
        {
            JToken t = it["isWeight"];
            // A missing or null isWeight counts as not weighed.
            return t != null && t.Type != JTokenType.Null && t.Value<bool>();
        }

        private static List<string> Strings(JArray arr)
        {
            List<string> list = new List<string>();
            if (arr != null)
                foreach (JToken t in arr)
                {
                    // Null entries and blank strings are dropped, and the rest are trimmed.
                    string v = t == null || t.Type == JTokenType.Null ? "" : t.ToString().Trim();
                    if (v.Length > 0) list.Add(v);
                }
            return list;
        }

        // ---- 厨打 ----

        /// <summary>按 kitchen_printers 把小票行按分类 / 条码路由到各台厨打；一台失败不影响其它台。</summary>
        internal void DispatchKitchen(JObject receipt)
        {
            List<KitchenPrinter> printers = KitchenRouter.Parse(Cfg("kitchen_printers"));
            JArray arr = receipt["items"] as JArray;
            // Nothing happens without configured kitchen printers or an items array.
            if (printers.Count == 0 || arr == null) return;
            List<KitchenLine> lines = new List<KitchenLine>();
            foreach (JToken t in arr)
            {
                JObject it = t as JObject;
                if (it == null) continue;
                string barcode = EscPos.Str(it, "barcode");
                lines.Add(new KitchenLine
                {
                    Name = EscPos.Str(it, "name"),
                    Qty = EscPos.Num(it, "qty"),
                    IsWeight = IsWeight(it),
                    Barcode = barcode,
                    Category = barcode.Length == 0 ? null : _categoryOf(barcode),
                });
            }
            foreach (KitchenJob job in KitchenRouter.Route(lines, printers))
            {
                try
                {
                    // Kitchen tickets are always GBK, independent of the receipt charset.
                    byte[] data = PrinterCodec.Encode(KitchenTicket.Render(receipt, job.Printer.Name, job.Lines, job.Printer.Format), "GBK");
                    // A missing factory, or one returning null for this printer, falls back to a
                    // TCP channel at the printer's Ip and Port.
                    IPrinterChannel ch = (_kitchenChannelFactory == null ? null : _kitchenChannelFactory(job.Printer))
                        ?? new Tcp9100Channel(job.Printer.Ip, job.Printer.Port, 3000);
                    ch.Send(data);
                }
                catch (Exception) { /* 一台厨打失败不影响其它台 */ }
            }
        }
    }
}
