/*
 * Records audit rows in operation_log and reads them back newest first, with optional filters for
 * day, operator and action prefix. Log first calls DailyCleanup, which uses the shared
 * _lastCleanDate field to run Cleanup at most once per local calendar day and delete rows older
 * than KeepDays. List builds its SQL text and its parameter list side by side, so each placeholder
 * it appends gets its argument added in the same order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Telvoro.Pos.Core.License;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// operation_log 审计表。复刻 Java:
    /// - 保留最近 90 天,日期变化时触发一次清理(清理失败不影响业务)
    /// - list 按操作日(create_time)/操作人/操作类型(前缀)过滤,倒序,默认最近 200 条
    /// - opId 为空或纯空白写"系统";action 为前缀匹配(LIKE ?||%)
    /// </summary>
    public static class OperationLog
    {
        /// <summary>保留天数;超出即视为过期,等同于"老数据"水位线。</summary>
        public const int KeepDays = 90;

        /// <summary>
        /// 后台"操作日志"页默认查询条数。
        /// </summary>
        public const int DefaultLimit = 200;

        /// <summary>
        /// Holds the last local day (yyyyMMdd) for which a cleanup was claimed. The initial empty
        /// value never equals today, so the first Log call in a process triggers a cleanup.
        /// </summary>
        private static string _lastCleanDate = "";

        /// <summary>写一条审计。日期变化时顺手清理过期数据。</summary>
        public static void Log(ISqlDatabase db, string @operator, string action, string target, string detail)
        {
            // Cleanup runs before the insert, and its exceptions are caught there, so a failed
            // delete never stops the audit row from being written.
            DailyCleanup(db);
            string op = string.IsNullOrWhiteSpace(@operator) ? "系统" : @operator.Trim();
            db.Exec(
                "INSERT INTO operation_log(operator, action, target, detail, create_time) VALUES(?,?,?,?,?)",
                op, action, target, detail, Seeder.Now());
        }

        /// <summary>
        /// 按日期(单日)/操作人/操作类型过滤,倒序,可限条数。
        /// </summary>
        public static Rows List(ISqlDatabase db, string date, string @operator, string action, int limit)
        {
            return List(db, date, null, @operator, action, limit);
        }

        /// <summary>
        /// 按日期范围过滤:date 给单日(精确到天);from 给起始日(含当天起,无上限);
        /// 两者皆空则不限日期。其余逻辑同上。
        /// </summary>
        public static Rows List(ISqlDatabase db, string date, string from, string @operator, string action,
                                int limit)
        {
            StringBuilder sb = new StringBuilder("SELECT * FROM operation_log WHERE 1=1");
            List<object> args = new List<object>();

            string d = TrimToNull(date);
            string f = TrimToNull(from);
            // A single day takes precedence over from when both are given. A yyyyMMdd date becomes
            // a half-open text range: create_time must sort at or after that day's yyyy-MM-dd and
            // before the next day's.
            if (d != null)
            {
                DateTime dt = ToDate(d);
                sb.Append(" AND create_time >= ? AND create_time < ?");
                args.Add(dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                args.Add(dt.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            else if (f != null)
            {
                DateTime dt = ToDate(f);
                sb.Append(" AND create_time >= ?");
                args.Add(dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }

            string op = TrimToNull(@operator);
            if (op != null)
            {
                sb.Append(" AND operator = ?");
                args.Add(op);
            }
            string ac = TrimToNull(action);
            if (ac != null)
            {
                // This is a prefix match: the value gets a trailing %, and any % or _ inside the
                // value also acts as a LIKE wildcard.
                sb.Append(" AND action LIKE ?");
                args.Add(ac + "%");
            }

            sb.Append(" ORDER BY id DESC LIMIT ?");
            // A zero or negative limit falls back to DefaultLimit, which is 200.
            args.Add(limit <= 0 ? DefaultLimit : limit);
            return db.Query(sb.ToString(), args.ToArray());
        }

        /// <summary>
        /// 清理 keepDays 天之前的日志。返回删除条数(测试或手动调用;
        /// 日常由 Log 透明触发)。
        /// </summary>
        public static int Cleanup(ISqlDatabase db, long now, int keepDays)
        {
            // now is epoch milliseconds. It is shifted to local time so that subtracting keepDays
            // follows the local calendar, then converted back to milliseconds for
            // LicenseService.IsoNow, whose text is the cutoff compared against create_time.
            DateTime cutoffLocal = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                .AddMilliseconds(now).ToLocalTime();
            DateTime threshold = cutoffLocal.AddDays(-keepDays);
            string thresholdIso = LicenseService.IsoNow(
                new DateTimeOffset(threshold).ToUnixTimeMilliseconds());
            return db.Exec("DELETE FROM operation_log WHERE create_time < ?", thresholdIso);
        }

        private static void DailyCleanup(ISqlDatabase db)
        {
            string today = DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            string seen = System.Threading.Volatile.Read(ref _lastCleanDate);
            if (today.Equals(seen)) return;
            // Only the thread whose compare-exchange swaps the seen value for today goes on to
            // clean up. A concurrent caller that loses the swap returns, so parallel Log calls
            // still trigger one cleanup per day.
            if (!ReferenceEquals(seen, System.Threading.Interlocked.CompareExchange(ref _lastCleanDate, today, seen))) return;
            try { Cleanup(db, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), KeepDays); }
            catch (Exception) { /* 清理失败不影响业务;下次重试 */ }
        }

        /// <summary>解析并校验操作日期(yyyyMMdd);非法则抛 ArgumentException。</summary>
        private static DateTime ToDate(string date)
        {
            DateTime dt;
            // The date must be exact yyyyMMdd under the invariant culture. Dashed or 7-digit input
            // is rejected, so List throws before any query runs.
            if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out dt))
                throw new ArgumentException("日期格式应为 yyyyMMdd: " + date);
            return dt;
        }

        /// <summary>空白转 null;否则返回 trim 后的值。</summary>
        private static string TrimToNull(string s)
        {
            if (s == null) return null;
            string t = s.Trim();
            return t.Length == 0 ? null : t;
        }
    }
}
