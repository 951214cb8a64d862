/*
 * Unit tests for the shared helpers: CSV round-tripping, day-only date parsing, cash rounding
 * modes, pinyin-initial and full-pinyin matching of goods names, and PLU normalisation. Each test
 * makes pure calls against fixed inputs, so none needs a database or files.
 */
using System;
using System.Collections.Generic;
using Telvoro.Pos.Core.Common;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>CsvUtil, DateText, RoundOff, GoodsInitialSearch, ScaleBarcodeParser.</summary>
    public class CommonTests
    {
        [Fact]
        public void Csv_JoinThenParse_KeepsQuotesNewlinesAndBlankLines_StripsBom()
        {
            // Fields containing commas, quotes or line breaks are quoted, with inner quotes
            // doubled; null becomes an empty unquoted field.
            string row = CsvUtil.Join(new List<string> { "a,b", "say \"hi\"", "line1\r\nline2", null, "x" });
            Assert.Equal("\"a,b\",\"say \"\"hi\"\"\",\"line1\r\nline2\",,x", row);

            // The leading BOM is dropped from the first header cell. The quoted CRLF stays inside
            // its field, and the blank line before last parses as one empty field, which gives
            // four rows.
            List<List<string>> rows = CsvUtil.Parse("\uFEFF手机号,姓名\r\n" + row + "\n\nlast");
            Assert.Equal(4, rows.Count);
            Assert.Equal("手机号", rows[0][0]);
            Assert.Equal(new[] { "a,b", "say \"hi\"", "line1\r\nline2", "", "x" }, rows[1]);
            Assert.Equal(new[] { "" }, rows[2]);
            Assert.Equal(new[] { "last" }, rows[3]);
            // Fmt keeps at most four decimals and drops trailing zeros, so 1.23456 becomes 1.2346
            // and 36 stays 36.
            Assert.Equal("0.5|36|1.2346", CsvUtil.Fmt(0.5) + "|" + CsvUtil.Fmt(36) + "|" + CsvUtil.Fmt(1.23456));
        }

        [Fact]
        public void DateText_AcceptsDayFormats_RefusesOthers()
        {
            // Accepted inputs are trimmed. They may use - or / separators and omit leading zeros,
            // or be eight compact digits; each normalises to yyyy-MM-dd.
            foreach (string ok in new[] { "2026-09-02", " 2026-9-2 ", "2026/09/02", "2026/9/2", "20260902" })
            {
                Assert.Equal(new DateTime(2026, 9, 2), DateText.Parse(ok));
                Assert.Equal("2026-09-02", DateText.Normalize(ok));
            }
            // Impossible dates such as month 13 or February 30 are refused as null, as are
            // day-first order, any time part and blank input.
            foreach (string bad in new[] { null, " ", "2026-13-01", "2026-02-30", "02/09/2026", "2026-09-02 10:00", "abc" })
            {
                Assert.Null(DateText.Parse(bad));
                Assert.Null(DateText.Normalize(bad));
            }
        }

        /// <summary>
        /// Each mode rounds half up to its step: int to 1, 1jiao to 0.1 and 5jiao to 0.5. So 12.25
        /// gives 12.5, 12.24 gives 12 and 12.76 gives 13. An unknown mode leaves the amount
        /// unchanged.
        /// </summary>
        [Theory]
        [InlineData("none", 12.37, 12.37)]
        [InlineData("int", 12.5, 13)]
        [InlineData("int", 12.49, 12)]
        [InlineData("1jiao", 12.35, 12.4)]
        [InlineData("1jiao", 12.34, 12.3)]
        [InlineData("5jiao", 12.25, 12.5)]
        [InlineData("5jiao", 12.24, 12)]
        [InlineData("5jiao", 12.76, 13)]
        [InlineData("bogus", 12.37, 12.37)]
        public void RoundOff_Apply_RoundsToNearestStepOfMode(string mode, double amount, double expected)
        {
            Assert.Equal(expected, RoundOff.Apply(mode, amount));
        }

        [Fact]
        public void RoundOff_UnknownModeIsNone_LabelsFollowModes()
        {
            // Null and unknown modes map to none at index 0. Labels lines up with Modes by index,
            // with 5jiao at index 3.
            Assert.Equal("none", RoundOff.Normalize(null));
            Assert.Equal("none", RoundOff.Normalize("ceil"));
            Assert.Equal(0, RoundOff.IndexOf("ceil"));
            Assert.Equal(3, RoundOff.IndexOf("5jiao"));
            Assert.Equal(RoundOff.Labels[3], RoundOff.Label("5jiao"));
            Assert.Equal(RoundOff.Modes.Length, RoundOff.Labels.Length);
        }

        [Fact]
        public void InitialSearch_PrefixRanksAboveContained_PolyphonesAndLettersMatch()
        {
            // Letters are matched case-insensitively against each character's pinyin initial. A
            // match at the start of the name scores higher than one inside it. A polyphonic
            // character such as 乐 matches through any of its readings, and Latin letters in the
            // name match themselves.
            int prefix = GoodsInitialSearch.Score("kk", "可口可乐");
            int contained = GoodsInitialSearch.Score("KK", "百事可口");
            Assert.True(contained > 0);
            Assert.True(prefix > contained);
            Assert.True(GoodsInitialSearch.Score("yy", "音乐") > 0);          // 乐 yue
            Assert.True(GoodsInitialSearch.Score("ab", "AB奶") > 0);
            Assert.Equal(0, GoodsInitialSearch.Score("kx", "可口可乐"));
            Assert.Equal(0, GoodsInitialSearch.Score("kk", null));
        }

        [Fact]
        public void FullPinyin_MatchesWholeSyllablesOnly()
        {
            // Only whole syllables count, so zhan does not match zhang and initials alone score 0.
            // A match on the first syllable outscores one on a later syllable, and lv matches 绿.
            Assert.True(GoodsInitialSearch.FullPinyinScore("zhang", "张三") > GoodsInitialSearch.FullPinyinScore("san", "张三"));
            Assert.True(GoodsInitialSearch.FullPinyinScore("san", "张三") > 0);
            Assert.True(GoodsInitialSearch.FullPinyinScore("ZhangSan", "张三") > 0);
            Assert.True(GoodsInitialSearch.FullPinyinScore("lv", "绿茶") > 0);
            Assert.Equal(0, GoodsInitialSearch.FullPinyinScore("zhan", "张三"));
            Assert.Equal(0, GoodsInitialSearch.FullPinyinScore("zs", "张三"));
        }

        [Fact]
        public void Plu_NormalisedOrRefused()
        {
            // Whitespace and leading zeros are removed; empty or null input gives null, and a
            // non-digit character throws.
            Assert.Equal("123", ScaleBarcodeParser.NormalizePlu(" 00123 "));
            Assert.Null(ScaleBarcodeParser.NormalizePlu(""));
            Assert.Null(ScaleBarcodeParser.NormalizePlu(null));
            Assert.Throws<ArgumentException>(() => ScaleBarcodeParser.NormalizePlu("12a"));
        }
    }
}
