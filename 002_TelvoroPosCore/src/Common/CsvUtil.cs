/*
 * Writes and reads CSV text. Fmt and Join produce cell and row text. Parse walks the whole string
 * once with a quoted flag: it closes a cell at each comma and a row at each line break outside
 * quotes.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Telvoro.Pos.Core.Common
{
    /// <summary>
    /// CSV 读写（RFC 4180：逗号分隔，含逗号/引号/换行的单元格加双引号，引号成对转义）。
    /// </summary>
    public static class CsvUtil
    {
        /// <summary>数字转文本：不带千分位，去掉末尾的 0（36 → "36"，0.5 → "0.5"），最多 4 位小数。</summary>
        public static string Fmt(double v)
        {
            // Four places, because quantities are kept to 4 places (Round4).
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>拼一行 CSV（不含换行）；null 写成空单元格。</summary>
        public static string Join(IEnumerable<string> cells)
        {
            StringBuilder sb = new StringBuilder();
            bool first = true;
            foreach (string c in cells)
            {
                if (!first) sb.Append(',');
                first = false;
                string s = c ?? "";
                // Cells are quoted only when they contain a comma, quote or line break; for
                // example, a"b becomes "a""b". Leading and trailing spaces are kept without
                // quoting.
                if (s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                {
                    sb.Append('"').Append(s.Replace("\"", "\"\"")).Append('"');
                }
                else
                {
                    sb.Append(s);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 解析整段 CSV 为行列表。去掉开头的 BOM；引号内可含换行；空行保留为只有一个空单元格的行
        /// （调用方据此跳过空行并按下标算行号）。单元格不为 null。
        /// </summary>
        public static List<List<string>> Parse(string csv)
        {
            List<List<string>> rows = new List<List<string>>();
            if (string.IsNullOrEmpty(csv)) return rows;
            // The BOM is skipped only at the very first character.
            int i = csv[0] == '\uFEFF' ? 1 : 0;
            List<string> row = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool quoted = false;
            for (; i < csv.Length; i++)
            {
                char c = csv[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote adds one quote and a single quote ends
                    // quoting. Text after the closing quote is appended as is, so "ab"c reads as
                    // abc.
                    if (c != '"') cell.Append(c);
                    else if (i + 1 < csv.Length && csv[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\r' || c == '\n')
                {
                    // CRLF counts as one break; a lone CR or LF also ends the row. For example,
                    // "a,b\r\n\r\nc" gives [a,b], [""], [c].
                    if (c == '\r' && i + 1 < csv.Length && csv[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    rows.Add(row);
                    row = new List<string>();
                }
                else cell.Append(c);
            }
            // Text after the last line break is the last row; a final line break adds no empty row.
            if (cell.Length > 0 || row.Count > 0 || quoted)
            {
                // The quoted check keeps a final empty quoted cell: the input "" gives one row
                // with one empty cell. Likewise, "a," ends with [a,""].
                row.Add(cell.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
