/*
 * Runs the daily auto-backup on a thread-pool timer that first fires two seconds after
 * construction, then every minute. Each tick reads the configured time and finds the latest due
 * slot. It writes a snapshot only if that slot is new since the previous tick, no daily file
 * covers it and the database holds business data. Dispose clears the timer under the same lock, so
 * a waiting tick returns without work.
 */
using System;
using System.Threading;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// 每日自动备份服务：每分钟检查一次；到了当天时刻且该时刻之后还没有每日快照时经 DbBackup 写一份。
    /// 启动后先查一次，漏备的（上一个时刻之后没有快照）补一次。空库不备份；任何异常都不抛给宿主。
    /// </summary>
    public sealed class AutoBackupService : IDisposable
    {
        /// <summary>检查间隔（1 分钟）。</summary>
        public const int CheckIntervalMs = 60000;

        /// <summary>启动后首次检查（补备）的延迟。</summary>
        public const int FirstCheckDelayMs = 2000;

        private readonly ISqlDatabase _db;
        private readonly string _dataDir;
        private readonly object _lock = new object();
        private Timer _timer;
        /// <summary>
        /// Null until the first tick, which makes that tick catch up on a missed slot.
        /// </summary>
        private DateTime? _lastCheck;

        public AutoBackupService(ISqlDatabase db, string dataDir)
        {
            _db = db;
            _dataDir = dataDir;
            _timer = new Timer(delegate { Check(DateTime.Now); }, null, FirstCheckDelayMs, CheckIntervalMs);
        }

        private void Check(DateTime now)
        {
            lock (_lock)
            {
                try
                {
                    if (_timer == null)
                    {
                        return;
                    }
                    object v = _db.Scalar("SELECT value FROM config WHERE key = ?", "auto_backup_time");
                    TimeSpan time = AutoBackup.ParseTime(v == null ? null : v.ToString()) ?? AutoBackup.DefaultTime;
                    DateTime slot = AutoBackup.LastDue(now, time);
                    // 首次检查补备上一个时刻；之后只在跨过时刻时备份
                    bool due = _lastCheck == null || slot > _lastCheck.Value;
                    // Updated before the snapshot is written, so a tick whose write throws does
                    // not retry until the next slot is crossed. With 19:00, ticks at 18:59 and
                    // then 19:00 make the second tick due.
                    _lastCheck = now;
                    string dir = AutoBackup.DirOf(_dataDir);
                    if (!due || AutoBackup.HasDailySince(dir, slot) || !DbBackup.HasBusinessData(_db))
                    {
                        return;
                    }
                    DbBackup.WriteAutoSnapshotFile(_db, dir, AutoBackup.DailyTag, now);
                }
                catch (Exception)
                {
                    // 备份失败不影响主流程；下一个时刻再试
                }
            }
        }

        /// <summary>停止定时器。</summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }
    }
}
