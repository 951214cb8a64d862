/*
 * Maps a stored rounding mode to its display label and rounds sale totals to a step of 1, 0.1 or
 * 0.5 yuan. Any unknown mode is treated as none, which still rounds to two decimals. Modes and
 * Labels are parallel arrays indexed through IndexOf.
 */
using System;

namespace Telvoro.Pos.Core.Common
{
    /// <summary>
    /// 抹零（配置项 round_mode）：none 不抹零 / int 四舍五入到元 / 1jiao 四舍五入到角 / 5jiao 四舍五入到 5 角。
    /// 可能向上凑整，小票上记为「抹零: +x」。
    /// </summary>
    public static class RoundOff
    {
        /// <summary>模式值，与 Labels 一一对应（设置页下拉框按下标取）。</summary>
        public static readonly string[] Modes = { "none", "int", "1jiao", "5jiao" };

        /// <summary>模式显示名。</summary>
        public static readonly string[] Labels = { "不抹零", "四舍五入到元", "四舍五入到角", "四舍五入到5角" };

        /// <summary>未知或空值按 none。</summary>
        public static string Normalize(string mode)
        {
            return Modes[IndexOf(mode)];
        }

        /// <summary>模式在 Modes 中的下标；未知为 0（none）。</summary>
        public static int IndexOf(string mode)
        {
            // The match is case-sensitive after trimming, so "INT" falls back to index 0.
            int i = Array.IndexOf(Modes, mode == null ? "" : mode.Trim());
            return i < 0 ? 0 : i;
        }

        public static string Label(string mode)
        {
            return Labels[IndexOf(mode)];
        }

        /// <summary>按模式凑整金额（十进制计算，结果保留两位小数）。</summary>
        public static double Apply(string mode, double amount)
        {
            decimal a = (decimal)amount;
            decimal step;
            switch (Normalize(mode))
            {
                case "int": step = 1m; break;
                case "1jiao": step = 0.1m; break;
                case "5jiao": step = 0.5m; break;
                default: return (double)Math.Round(a, 2, MidpointRounding.AwayFromZero);
            }
            // Divides by the step, rounds halves away from zero and multiplies back. For example,
            // 12.26 in 5jiao mode is 24.52 steps, rounded to 25, giving 12.50. In int mode 12.5
            // gives 13.
            decimal r = Math.Round(a / step, 0, MidpointRounding.AwayFromZero) * step;
            return (double)Math.Round(r, 2, MidpointRounding.AwayFromZero);
        }
    }
}
