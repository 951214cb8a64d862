/*
 * Turns label command text back into a LabelPreviewModel for drawing. ParseTspl and ParseCpcl walk
 * the text line by line, act only on the commands LabelRender emits and ignore the rest. Sizes
 * come out in millimetres and content positions in dots. Int and Mm parse leniently, so a
 * malformed number becomes 0 rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>
    /// 标签指令回读：把 TSPL / CPCL 文本解析回几何（点，8 点/mm），供标签预览绘制。
    /// 只认 LabelRender 写出的指令，其余行忽略。
    /// </summary>
    public static class LabelPreview
    {
        public static LabelPreviewModel ParseTspl(string tspl)
        {
            var m = new LabelPreviewModel();
            foreach (string raw in Lines(tspl))
            {
                string line = raw.Trim();
                int sp = line.IndexOf(' ');
                // Lines with no space, such as CLS, have no arguments and are skipped.
                if (sp <= 0) continue;
                string cmd = line.Substring(0, sp).ToUpperInvariant();
                List<string> a = SplitArgs(line.Substring(sp + 1));
                // SIZE arrives as "40 mm,30 mm"; Mm strips the unit from "40 mm" to give 40.
                if (cmd == "SIZE" && a.Count >= 2) { m.WidthMm = Mm(a[0]); m.HeightMm = Mm(a[1]); }
                else if (cmd == "GAP" && a.Count >= 1) m.GapMm = Mm(a[0]);
                else if (cmd == "TEXT" && a.Count >= 7)
                    m.Texts.Add(new LabelPreviewText { X = Int(a[0]), Y = Int(a[1]), Scale = Int(a[4]), ScaleY = Int(a[5]), Text = a[6] });
                else if (cmd == "BARCODE" && a.Count >= 9)
                    m.Barcodes.Add(new LabelPreviewBar { X = Int(a[0]), Y = Int(a[1]), HeightDots = Int(a[3]), ModuleDots = Int(a[6]), Data = a[8] });
            }
            return m;
        }

        public static LabelPreviewModel ParseCpcl(string cpcl)
        {
            var m = new LabelPreviewModel();
            // SETMAG state carries over to every later TEXT line. Clamping to at least 1 turns the
            // closing "SETMAG 0 0" into 1.
            int magX = 1, magY = 1;
            foreach (string raw in Lines(cpcl))
            {
                string line = raw.Trim();
                string[] p = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0) continue;
                // The header's fifth token is the page height in dots, so 240 becomes 30 mm.
                // BARCODE-TEXT lines do not equal "BARCODE" and match no branch.
                if (p[0] == "!" && p.Length >= 5) m.HeightMm = Int(p[4]) / 8f;
                else if (p[0] == "PAGE-WIDTH" && p.Length >= 2) m.WidthMm = Int(p[1]) / 8f;
                else if (p[0] == "SETMAG" && p.Length >= 3) { magX = Math.Max(1, Int(p[1])); magY = Math.Max(1, Int(p[2])); }
                else if (p[0] == "TEXT" && p.Length >= 6)
                    m.Texts.Add(new LabelPreviewText { X = Int(p[3]), Y = Int(p[4]), Scale = magX, ScaleY = magY, Text = Rest(line, 5) });
                else if (p[0] == "BARCODE" && p.Length >= 8)
                    m.Barcodes.Add(new LabelPreviewBar { ModuleDots = Int(p[2]), HeightDots = Int(p[4]), X = Int(p[5]), Y = Int(p[6]), Data = Rest(line, 7) });
            }
            return m;
        }

        private static string[] Lines(string s)
        {
            return (s ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>第 n 个空格分隔字段起的余下内容（文字里可含空格）。</summary>
        private static string Rest(string line, int n)
        {
            // For "TEXT 24 0 16 40 Milk tea" with n = 5 the result is "Milk tea"; a line with too
            // few fields gives an empty string.
            int i = 0;
            for (int k = 0; k < n; k++)
            {
                while (i < line.Length && line[i] != ' ') i++;
                while (i < line.Length && line[i] == ' ') i++;
            }
            return line.Substring(i);
        }

        /// <summary>逗号分隔，双引号内的逗号不拆；\["] 还原为双引号。</summary>
        private static List<string> SplitArgs(string s)
        {
            var list = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // This applies only inside quotes; i moves 3 further so all four characters become
                // one quote.
                if (quoted && c == '\\' && string.CompareOrdinal(s, i, "\\[\"]", 0, 4) == 0) { sb.Append('"'); i += 3; }
                else if (c == '"') quoted = !quoted;
                else if (c == ',' && !quoted) { list.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(c);
            }
            // The last field is always added, so an empty string returns one empty entry.
            list.Add(sb.ToString().Trim());
            return list;
        }

        private static float Mm(string s)
        {
            float v;
            return float.TryParse(s.Replace("mm", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private static int Int(string s)
        {
            int v;
            return int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : 0;
        }
    }

    /// <summary>解析出的一张标签（尺寸 mm，内容坐标为点）。</summary>
    public sealed class LabelPreviewModel
    {
        public float WidthMm { get; set; }
        public float HeightMm { get; set; }
        public float GapMm { get; set; }
        public List<LabelPreviewText> Texts { get; } = new List<LabelPreviewText>();
        public List<LabelPreviewBar> Barcodes { get; } = new List<LabelPreviewBar>();
    }

    /// <summary>一行文字：左上角（点）与横/纵放大倍数（每倍 24 点）。</summary>
    public sealed class LabelPreviewText
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Scale { get; set; }
        public int ScaleY { get; set; }
        public string Text { get; set; }
    }

    /// <summary>一个条码：左上角、条高与窄条宽度（点）及数据。</summary>
    public sealed class LabelPreviewBar
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int HeightDots { get; set; }
        public int ModuleDots { get; set; }
        public string Data { get; set; }
    }
}
