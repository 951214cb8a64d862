/*
 * Parses date text against four fixed patterns with invariant culture and returns only the date
 * part. Normalize rewrites any accepted form as zero-padded yyyy-MM-dd. Blank or unmatched text
 * yields null from both methods.
 */
using System;
using System.Globalization;

namespace Telvoro.Pos.Core.Common
{
    /// <summary>
    /// 日期文本解析：接受 yyyy-MM-dd（也接受 yyyy-M-d、yyyy/M/d、yyyyMMdd），只取日期部分。
    /// </summary>
    public static class DateText
    {
        /// <summary>
        /// The M and d patterns accept single-digit months and days, and yyyyMMdd accepts eight
        /// digits with no separators. Any other shape, including one with a time part, is rejected.
        /// </summary>
        private static readonly string[] Formats = { "yyyy-MM-dd", "yyyy-M-d", "yyyy/M/d", "yyyyMMdd" };

        /// <summary>解析日期；空白或格式不对返回 null。</summary>
        public static DateTime? Parse(string text)
        {
            // The text is trimmed before matching because DateTimeStyles.None allows no
            // surrounding whitespace.
            if (text == null || text.Trim().Length == 0) return null;
            DateTime d;
            if (DateTime.TryParseExact(text.Trim(), Formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                return d.Date;
            }
            return null;
        }

        /// <summary>规范成 yyyy-MM-dd；空白或格式不对返回 null。</summary>
        public static string Normalize(string text)
        {
            DateTime? d = Parse(text);
            // Slash forms and single-digit parts both come out zero-padded with dashes.
            return d == null ? null : d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }
}
