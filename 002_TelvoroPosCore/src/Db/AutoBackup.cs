/*
 * Helpers for the daily auto-backup schedule and its snapshot files: parsing and formatting the
 * configured HH:mm time, locating the snapshot directory, and reading the timestamp at the end of
 * each file name. They also compute the next and the most recent due moments. The backup service
 * pairs LastDue with HasDailySince to decide whether the current slot already has a snapshot.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// 每日自动备份的时刻与文件工具：时刻为 config.auto_backup_time（HH:mm，缺省 19:00），
    /// 快照落 &lt;dataDir&gt;/auto_backup/auto_&lt;tag&gt;_yyyyMMdd_HHmmss.json。
    /// </summary>
    public static class AutoBackup
    {
        /// <summary>缺省时刻 19:00。</summary>
        public static readonly TimeSpan DefaultTime = new TimeSpan(19, 0, 0);

        /// <summary>每日快照的标签。</summary>
        public const string DailyTag = "daily";

        /// <summary>解析 HH:mm（00:00 ~ 23:59）；非法返回 null。</summary>
        public static TimeSpan? ParseTime(string text)
        {
            // One or two hour digits and exactly two minute digits: "7:05" parses to 07:05, while
            // "7:5" and "24:00" return null.
            Match m = Regex.Match((text ?? "").Trim(), "^([0-9]{1,2}):([0-9]{2})$");
            if (!m.Success)
            {
                return null;
            }
            int h = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            int min = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            if (h > 23 || min > 59)
            {
                return null;
            }
            return new TimeSpan(h, min, 0);
        }

        /// <summary>格式化为 HH:mm。</summary>
        public static string FormatTime(int h, int m)
        {
            // Pads each part to two digits, so (7, 5) gives "07:05"; the values are not
            // range-checked.
            return h.ToString("00", CultureInfo.InvariantCulture) + ":" + m.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>自动备份目录：&lt;dataDir&gt;/auto_backup。</summary>
        public static string DirOf(string dataDir)
        {
            return Path.Combine(dataDir, "auto_backup");
        }

        /// <summary>目录中最新的 auto_*.json（按文件名时间戳）；没有则 null。</summary>
        public static string Latest(string dir)
        {
            if (!Directory.Exists(dir))
            {
                return null;
            }
            string best = null;
            DateTime bestStamp = DateTime.MinValue;
            // Order comes from the stamp parsed out of the name, not from file times. Names with
            // no stamp count as DateTime.MinValue, and ties keep the first file enumerated.
            foreach (string f in Directory.GetFiles(dir, "auto_*.json"))
            {
                DateTime s = StampOf(f);
                if (best == null || s > bestStamp)
                {
                    best = f;
                    bestStamp = s;
                }
            }
            return best;
        }

        /// <summary>文件名里的 yyyyMMdd_HHmmss 时间戳；读不出返回 DateTime.MinValue。</summary>
        public static DateTime StampOf(string file)
        {
            string name = Path.GetFileNameWithoutExtension(file ?? "");
            DateTime t;
            // Takes the last 15 characters of the base name, so any prefix and tag may come before
            // the stamp; a shorter name such as "auto_x" yields MinValue.
            if (name.Length >= 15 && DateTime.TryParseExact(name.Substring(name.Length - 15), "yyyyMMdd_HHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
            {
                return t;
            }
            return DateTime.MinValue;
        }

        /// <summary>下一次备份时刻：今天 h:m 未到则今天，否则明天。</summary>
        public static DateTime NextDue(DateTime now, int h, int m)
        {
            DateTime today = now.Date.AddHours(h).AddMinutes(m);
            // At exactly h:m today's time counts as passed, so the next one is tomorrow.
            return now < today ? today : today.AddDays(1);
        }

        /// <summary>最近一个已到的备份时刻（今天的已到则今天，否则昨天）。</summary>
        internal static DateTime LastDue(DateTime now, TimeSpan time)
        {
            DateTime today = now.Date + time;
            // Unlike NextDue, the exact moment counts as reached. With a time of 19:00, now =
            // 18:30 yields yesterday 19:00, and now = 19:00 yields today 19:00.
            return now >= today ? today : today.AddDays(-1);
        }

        /// <summary>目录里是否已有该时刻之后的每日快照。</summary>
        internal static bool HasDailySince(string dir, DateTime slot)
        {
            if (!Directory.Exists(dir))
            {
                return false;
            }
            foreach (string f in Directory.GetFiles(dir, "auto_" + DailyTag + "_*.json"))
            {
                // Only files carrying the daily tag are checked, and a snapshot stamped exactly at
                // the slot counts.
                if (StampOf(f) >= slot)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
