/*
 * Scores how well a typed pinyin keyword matches a goods name. Match turns the name into a list of
 * units, one per ASCII letter or digit and one per character found in the embedded table, and
 * skips everything else. Each unit holds its alternative spellings: whole readings, or
 * deduplicated initials in initials mode. MatchFrom then tries each start unit and backtracks over
 * the alternatives until the keyword is used up exactly. The table is loaded lazily on first use
 * and shared by all calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telvoro.Pos.Core.Common
{
    /// <summary>
    /// 按拼音搜名称：Score 比对拼音首字母（"kkkl" → 可口可乐），FullPinyinScore 比对整音节（"zhang" → 张）。
    /// 返回 0 为不命中；从名称开头命中（渐进式输入）高于名称中间命中。多音字任一读音均可。
    /// 拼音表为内嵌资源 pinyin-gb2312.txt（GB2312 汉字，每行「字\t拼音[,拼音]」）。
    /// </summary>
    public static class GoodsInitialSearch
    {
        /// <summary>
        /// A match that starts at the name's first unit ranks above one that starts later, so
        /// callers sorting by score see progressive-input hits first; both rank above the 0
        /// returned for no match.
        /// </summary>
        private const int PrefixScore = 2;
        private const int ContainsScore = 1;

        /// <summary>
        /// Built by LoadTable on first access and reused by every later call; maps one character to
        /// the readings listed for it in the resource.
        /// </summary>
        private static readonly Lazy<Dictionary<char, string[]>> Table =
            new Lazy<Dictionary<char, string[]>>(LoadTable);

        /// <summary>关键字与名称各字拼音首字母比对（名称里的字母、数字按原样比）。</summary>
        public static int Score(string keyword, string name)
        {
            return Match(keyword, name, true);
        }

        /// <summary>关键字须由名称中连续各字的完整拼音拼成（ü 写作 v）。</summary>
        public static int FullPinyinScore(string keyword, string name)
        {
            return Match(keyword, name, false);
        }

        private static int Match(string keyword, string name, bool initials)
        {
            if (keyword == null || name == null) return 0;
            // The keyword is trimmed and lowercased, while table readings are compared as they
            // are, ordinally, so only lowercase readings can ever match.
            string kw = keyword.Trim().ToLowerInvariant();
            if (kw.Length == 0) return 0;
            List<string[]> units = new List<string[]>();
            foreach (char c in name)
            {
                string[] readings;
                // Only ASCII letters and digits pass through, one lowercased unit each: "Coke 500"
                // gives units c,o,k,e,5,0,0 with the space dropped, so "coke500" matches.
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    units.Add(new[] { char.ToLowerInvariant(c).ToString() });
                }
                else if (Table.Value.TryGetValue(c, out readings))
                {
                    if (!initials)
                    {
                        units.Add(readings);
                        continue;
                    }
                    // In initials mode each reading is cut to its first letter and duplicates are
                    // dropped, so a character whose readings share an initial yields one
                    // alternative, not several.
                    List<string> firsts = new List<string>();
                    foreach (string r in readings)
                    {
                        if (!firsts.Contains(r.Substring(0, 1))) firsts.Add(r.Substring(0, 1));
                    }
                    units.Add(firsts.ToArray());
                }
                // Other characters (spaces, punctuation, characters outside the table) are skipped.
            }
            // Starts are tried from 0 upward and the first hit returns, so a prefix match is
            // reported even when a later start would also match.
            for (int start = 0; start < units.Count; start++)
            {
                if (MatchFrom(kw, 0, units, start)) return start == 0 ? PrefixScore : ContainsScore;
            }
            return 0;
        }

        /// <summary>kw[pos..] 是否由 units[idx..] 依次各取一个读音恰好拼成。</summary>
        private static bool MatchFrom(string kw, int pos, List<string[]> units, int idx)
        {
            // Success once the keyword is used up; units left over are ignored, which is what lets
            // a partial input match the start of a longer name.
            if (pos == kw.Length) return true;
            if (idx >= units.Count) return false;
            foreach (string r in units[idx])
            {
                // A reading must fit entirely within the rest of the keyword, so in full mode
                // "zha" does not match a character read zhang. In initials mode every reading is
                // one letter, so any prefix of the initials works. Trying each reading and
                // recursing gives backtracking over polyphonic characters.
                if (string.CompareOrdinal(kw, pos, r, 0, r.Length) == 0 && pos + r.Length <= kw.Length
                    && MatchFrom(kw, pos + r.Length, units, idx + 1))
                {
                    return true;
                }
            }
            return false;
        }

        private static Dictionary<char, string[]> LoadTable()
        {
            Dictionary<char, string[]> table = new Dictionary<char, string[]>();
            using (Stream s = typeof(GoodsInitialSearch).Assembly.GetManifestResourceStream("Telvoro.Pos.Core.Common.pinyin-gb2312.txt"))
            using (StreamReader sr = new StreamReader(s, Encoding.UTF8))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    // Lines starting with # are comments.
                    if (line.Length < 3 || line[0] == '#') continue;
                    // Column 0 is the character and index 1 is skipped as the tab; the rest is
                    // split on commas. A later line for the same character replaces the earlier
                    // one.
                    table[line[0]] = line.Substring(2).Split(',');
                }
            }
            return table;
        }
    }
}
