using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>
    /// 标签格式模板（价签 price / 杯贴 cup）：纸张、字号、条码与显示开关；
    /// Elems 非空时按套打设计器的元素定位打印，否则自动排版。
    /// 存于 config.label_formats（JSON 数组，字段为属性名的 camelCase）。
    /// </summary>
    public sealed class LabelFormat
    {
        /// <summary>文字字号挡位（mm）：3 mm 一挡，对应 TSPL 字体放大 1-4 倍。</summary>
        public static readonly int[] TextSizeSteps = { 3, 6, 9, 12 };

        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>"price" 价签 / "cup" 杯贴。</summary>
        public string Type { get; set; }
        public int WidthMm { get; set; }
        public int HeightMm { get; set; }
        public int NameSize { get; set; }
        public int PriceSize { get; set; }
        /// <summary>"128"（CODE128）或 "EAN13"。</summary>
        public string BarcodeType { get; set; }
        /// <summary>条码高度 mm；0 = 不排条码位。</summary>
        public int BarcodeHeight { get; set; }
        public int GapMm { get; set; }
        public bool ShowName { get; set; }
        public bool ShowPrice { get; set; }
        public bool ShowBarcode { get; set; }
        public bool ShowPickup { get; set; }
        public bool ShowRemark { get; set; }
        public bool ShowTime { get; set; }
        /// <summary>条码下方印数字。</summary>
        public bool BarText { get; set; }
        /// <summary>设计器对位底图（本机照片路径），不打印。</summary>
        public string BgImage { get; set; }
        public List<LabelElem> Elems { get; set; } = new List<LabelElem>();

        public override string ToString() { return Name; }

        /// <summary>预置格式：[0] 为 40×30 标准价签，另有一个杯贴；每次调用生成新 Id。</summary>
        public static List<LabelFormat> Defaults()
        {
            return new List<LabelFormat>
            {
                Preset("40×30 标准价签", "price", 40, 30, 10, false),
                Preset("50×40 杯贴", "cup", 50, 40, 8, true),
            };
        }

        private static LabelFormat Preset(string name, string type, int w, int h, int barHeight, bool cup)
        {
            return new LabelFormat
            {
                Id = Guid.NewGuid().ToString("N").Substring(0, 8),
                Name = name, Type = type, WidthMm = w, HeightMm = h,
                NameSize = 3, PriceSize = 6, BarcodeType = "128", BarcodeHeight = barHeight, GapMm = 2,
                ShowName = true, ShowPrice = true, ShowBarcode = true,
                ShowPickup = cup, ShowRemark = cup, ShowTime = cup, BarText = true, BgImage = ""
            };
        }

        /// <summary>按默认 Id 取价签格式；找不到取第一个价签，再没有取预置 [0]。不返回 null。</summary>
        public static LabelFormat PickPrice(List<LabelFormat> formats, string defaultId)
        {
            if (formats != null)
            {
                if (!string.IsNullOrEmpty(defaultId))
                    foreach (LabelFormat f in formats)
                        if ("price".Equals(f.Type) && defaultId.Equals(f.Id, StringComparison.OrdinalIgnoreCase)) return f;
                foreach (LabelFormat f in formats)
                    if ("price".Equals(f.Type)) return f;
            }
            return Defaults()[0];
        }

        /// <summary>最接近的字号挡位。</summary>
        public static int NearestTextSize(int mm)
        {
            int best = TextSizeSteps[0];
            foreach (int s in TextSizeSteps)
                if (Math.Abs(s - mm) < Math.Abs(best - mm)) best = s;
            return best;
        }

        /// <summary>新元素的缺省尺寸：条码为条高（fmt 有则取其条码高度，缺省 10），文字取对应字号（缺省 3）。</summary>
        public static int DefaultElemSize(string key, LabelFormat fmt)
        {
            if ("barcode".Equals(key)) return fmt != null && fmt.BarcodeHeight > 0 ? fmt.BarcodeHeight : 10;
            if (fmt == null) return 3;
            if ("name".Equals(key)) return NearestTextSize(fmt.NameSize);
            if ("price".Equals(key)) return NearestTextSize(fmt.PriceSize);
            return 3;
        }

        /// <summary>字号（mm）→ TSPL 字体放大倍数：24 点 = 3 mm 一倍，取 1-10。</summary>
        public static int ScaleOf(int sizeMm)
        {
            int s = (int)Math.Round(sizeMm / 3.0);
            return s < 1 ? 1 : (s > 10 ? 10 : s);
        }

        public JObject ToJson()
        {
            JArray elems = new JArray();
            if (Elems != null)
                foreach (LabelElem e in Elems)
                    if (e != null) elems.Add(e.ToJson());
            return new JObject
            {
                ["id"] = Id, ["name"] = Name, ["type"] = Type,
                ["widthMm"] = WidthMm, ["heightMm"] = HeightMm,
                ["nameSize"] = NameSize, ["priceSize"] = PriceSize,
                ["barcodeType"] = BarcodeType, ["barcodeHeight"] = BarcodeHeight, ["gapMm"] = GapMm,
                ["showName"] = ShowName, ["showPrice"] = ShowPrice, ["showBarcode"] = ShowBarcode,
                ["showPickup"] = ShowPickup, ["showRemark"] = ShowRemark, ["showTime"] = ShowTime,
                ["barText"] = BarText, ["bgImage"] = BgImage ?? "", ["elems"] = elems,
            };
        }

        /// <summary>从 JSON 读回；缺的数值取预置价签的值，缺的开关为开。</summary>
        internal static LabelFormat FromJson(JObject o)
        {
            LabelFormat d = Defaults()[0];
            LabelFormat f = new LabelFormat
            {
                Id = Str(o, "id", d.Id), Name = Str(o, "name", ""), Type = Str(o, "type", "price"),
                WidthMm = Int(o, "widthMm", d.WidthMm), HeightMm = Int(o, "heightMm", d.HeightMm),
                NameSize = Int(o, "nameSize", d.NameSize), PriceSize = Int(o, "priceSize", d.PriceSize),
                BarcodeType = Str(o, "barcodeType", "128"), BarcodeHeight = Int(o, "barcodeHeight", d.BarcodeHeight),
                GapMm = Int(o, "gapMm", d.GapMm),
                ShowName = EscPos.Show(o, "showName"), ShowPrice = EscPos.Show(o, "showPrice"),
                ShowBarcode = EscPos.Show(o, "showBarcode"), ShowPickup = EscPos.Show(o, "showPickup"),
                ShowRemark = EscPos.Show(o, "showRemark"), ShowTime = EscPos.Show(o, "showTime"),
                BarText = EscPos.Show(o, "barText"), BgImage = Str(o, "bgImage", ""),
            };
            JArray elems = o["elems"] as JArray;
            if (elems != null)
                foreach (JToken t in elems)
                    if (t is JObject eo) f.Elems.Add(LabelElem.FromJson(eo));
            return f;
        }

        /// <summary>解析格式列表；空、非法或非数组返回空表。</summary>
        public static List<LabelFormat> ParseList(string json)
        {
            List<LabelFormat> list = new List<LabelFormat>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            JArray arr;
            try { arr = JToken.Parse(json) as JArray; }
            catch (Exception) { return list; }
            if (arr == null) return list;
            foreach (JToken t in arr)
            {
                if (!(t is JObject o)) continue;
                try { list.Add(FromJson(o)); } catch (Exception) { /* 坏条目跳过 */ }
            }
            return list;
        }

        /// <summary>格式列表 → 紧凑 JSON 数组文本。</summary>
        public static string ToJsonList(List<LabelFormat> formats)
        {
            JArray arr = new JArray();
            if (formats != null)
                foreach (LabelFormat f in formats) arr.Add(f.ToJson());
            return arr.ToString(Formatting.None);
        }

        private static string Str(JObject o, string k, string def) { string v = EscPos.Str(o, k); return v.Length == 0 ? def : v; }

        private static int Int(JObject o, string k, int def) { JToken t = o[k]; return t == null || t.Type == JTokenType.Null ? def : (int)Math.Round(t.Value<double>()); }
    }

    /// <summary>套打设计器的一个元素（位置/尺寸均为 mm）。</summary>
    public sealed class LabelElem
    {
        /// <summary>"name" | "price" | "barcode" | "unit" | "text"。</summary>
        public string Key { get; set; }
        /// <summary>自定义文本内容（Key = "text" 时）。</summary>
        public string Text { get; set; }
        public double XMm { get; set; }
        public double YMm { get; set; }
        /// <summary>文字字号 mm；条码为条高 mm。</summary>
        public int SizeMm { get; set; }
        /// <summary>0 = 按内容自动。</summary>
        public double WidthMm { get; set; }
        /// <summary>0 = 按字号自动。</summary>
        public double HeightMm { get; set; }
        public bool Visible { get; set; }
        public bool Bold { get; set; }

        /// <summary>列表显示：名称 + 位置（拖动后刷新）。</summary>
        public override string ToString()
        {
            string label = "name".Equals(Key) ? "品名" : "price".Equals(Key) ? "价格" : "barcode".Equals(Key) ? "条码"
                : "unit".Equals(Key) ? "单位" : (string.IsNullOrEmpty(Text) ? "自定义文本" : Text);
            return (Visible ? "" : "（隐藏）") + label + "  (" + XMm.ToString("0.#", CultureInfo.InvariantCulture) + ", " + YMm.ToString("0.#", CultureInfo.InvariantCulture) + ") mm";
        }

        internal JObject ToJson()
        {
            return new JObject
            {
                ["key"] = Key, ["text"] = Text ?? "", ["xMm"] = XMm, ["yMm"] = YMm, ["sizeMm"] = SizeMm,
                ["widthMm"] = WidthMm, ["heightMm"] = HeightMm, ["visible"] = Visible, ["bold"] = Bold,
            };
        }

        internal static LabelElem FromJson(JObject o)
        {
            return new LabelElem
            {
                Key = EscPos.Str(o, "key"), Text = EscPos.Str(o, "text"),
                XMm = EscPos.Num(o, "xMm"), YMm = EscPos.Num(o, "yMm"), SizeMm = EscPos.ToInt(o, "sizeMm"),
                WidthMm = EscPos.Num(o, "widthMm"), HeightMm = EscPos.Num(o, "heightMm"),
                Visible = EscPos.Show(o, "visible"), Bold = o["bold"] != null && o["bold"].Type == JTokenType.Boolean && (bool)o["bold"],
            };
        }
    }
}
