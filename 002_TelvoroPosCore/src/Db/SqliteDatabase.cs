/*
 * Wraps one native SQLite connection behind ISqlDatabase. Every public call takes the same monitor
 * lock, so statements from different threads run one at a time. Prepare binds arguments to ?
 * placeholders, and Step drives execution, turning error codes into InvalidOperationException with
 * the SQL attached. ColumnValue maps result cells to long, double, string, byte[] or null.
 * InTransaction holds the lock for its whole body and tracks nesting depth, so inner calls join
 * the outer transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SQLitePCL;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// 基于 SQLitePCLRaw 的 ISqlDatabase 实现：单连接，所有调用串行（API 线程池线程共用同一句柄）。
    /// </summary>
    public sealed class SqliteDatabase : ISqlDatabase
    {
        private static readonly object ProviderGate = new object();
        /// <summary>
        /// The native provider is registered once per process, and every later Open skips this
        /// step.
        /// </summary>
        private static bool _providerSet;

        // Reentrant lock: InTransaction holds it for the whole body, and the body's own calls
        // take it again on the same thread.
        private readonly object _gate = new object();
        private sqlite3 _handle;
        /// <summary>
        /// 0 outside a transaction; above 0 while an InTransaction body runs, counting nested
        /// calls.
        /// </summary>
        private int _txDepth;

        private SqliteDatabase(sqlite3 handle)
        {
            _handle = handle;
        }

        /// <summary>打开（不存在则创建）数据库文件。</summary>
        public static SqliteDatabase Open(string path)
        {
            lock (ProviderGate)
            {
                if (!_providerSet)
                {
                    // NativeSqlite loads e_sqlite3.dll through kernel32, which exists on Windows only.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT) NativeSqlite.EnsureLoaded();
                    raw.SetProvider(new SQLite3Provider_e_sqlite3());
                    _providerSet = true;
                }
            }
            sqlite3 handle;
            // FULLMUTEX makes SQLite serialize use of the handle itself, in addition to _gate.
            int rc = raw.sqlite3_open_v2(path, out handle,
                raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE | raw.SQLITE_OPEN_FULLMUTEX, null);
            if (rc != raw.SQLITE_OK)
            {
                string msg = handle == null ? "" : raw.sqlite3_errmsg(handle).utf8_to_string();
                if (handle != null) handle.Dispose();
                throw new InvalidOperationException("无法打开数据库 " + path + "：" + msg);
            }
            // Another process on the same file waits instead of failing at once.
            raw.sqlite3_busy_timeout(handle, 5000);
            return new SqliteDatabase(handle);
        }

        public Rows Query(string sql, params object[] args)
        {
            lock (_gate)
            {
                List<Row> list = new List<Row>();
                using (sqlite3_stmt stmt = Prepare(sql, args))
                {
                    int n = raw.sqlite3_column_count(stmt);
                    while (Step(stmt))
                    {
                        // Column lookups in a Row ignore case, since the dictionary uses
                        // OrdinalIgnoreCase.
                        Dictionary<string, object> values = new Dictionary<string, object>(n, StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < n; i++)
                        {
                            string name = raw.sqlite3_column_name(stmt, i).utf8_to_string();
                            // With duplicate column names (SELECT * over a join) the first one wins.
                            if (!values.ContainsKey(name)) values[name] = ColumnValue(stmt, i);
                        }
                        list.Add(new Row(values));
                    }
                }
                return new Rows(list);
            }
        }

        public object Scalar(string sql, params object[] args)
        {
            lock (_gate)
            {
                using (sqlite3_stmt stmt = Prepare(sql, args))
                {
                    // A statement with no rows and a first column holding NULL both give null, so
                    // callers cannot tell them apart.
                    if (!Step(stmt) || raw.sqlite3_column_count(stmt) == 0) return null;
                    return ColumnValue(stmt, 0);
                }
            }
        }

        public int Exec(string sql, params object[] args)
        {
            lock (_gate)
            {
                using (sqlite3_stmt stmt = Prepare(sql, args))
                {
                    while (Step(stmt)) { }
                }
                // sqlite3_changes reports the most recent INSERT, UPDATE or DELETE on the
                // connection, so for other statements it repeats an earlier count.
                return raw.sqlite3_changes(_handle);
            }
        }

        public long LastInsertId()
        {
            lock (_gate)
            {
                // Reads the connection-wide last rowid. To be sure it belongs to your own insert,
                // call it in the same InTransaction body, which keeps other threads out between
                // the two calls.
                return raw.sqlite3_last_insert_rowid(_handle);
            }
        }

        /// <summary>
        /// Runs body in one transaction and rolls it back when body throws. A nested call runs
        /// inside the outer transaction.
        /// </summary>
        public void InTransaction(Action body)
        {
            lock (_gate)
            {
                // Nested call: no BEGIN or COMMIT here, and an exception propagates to the
                // outermost call, which rolls back everything.
                if (_txDepth > 0)
                {
                    _txDepth++;
                    try { body(); }
                    finally { _txDepth--; }
                    return;
                }
                // IMMEDIATE takes the write lock at BEGIN, so a conflicting writer waits here, up
                // to the busy timeout, instead of failing midway through the body.
                Exec("BEGIN IMMEDIATE");
                _txDepth = 1;
                try
                {
                    body();
                    // Depth is reset before COMMIT, so a COMMIT that throws reaches the catch with
                    // the state already cleared.
                    _txDepth = 0;
                    Exec("COMMIT");
                }
                catch
                {
                    _txDepth = 0;
                    // A failed COMMIT may already have ended the transaction.
                    if (raw.sqlite3_get_autocommit(_handle) == 0) Exec("ROLLBACK");
                    throw;
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_handle == null) return;
                _handle.Dispose();
                _handle = null;
            }
        }

        private sqlite3_stmt Prepare(string sql, object[] args)
        {
            sqlite3_stmt stmt;
            // prepare_v2 compiles only the first statement in sql; any text after it is not
            // executed.
            int rc = raw.sqlite3_prepare_v2(_handle, sql, out stmt);
            if (rc != raw.SQLITE_OK)
            {
                if (stmt != null) stmt.Dispose();
                throw Error(rc, sql);
            }
            try
            {
                if (args != null)
                {
                    // Anonymous ? placeholders are numbered from 1 in order of appearance.
                    for (int i = 0; i < args.Length; i++) Bind(stmt, i + 1, args[i]);
                }
            }
            catch
            {
                stmt.Dispose();
                throw;
            }
            return stmt;
        }

        private static void Bind(sqlite3_stmt stmt, int index, object v)
        {
            // The listed integer types become INTEGER, bool becomes 0 or 1, and decimal is stored
            // as a double. DateTime becomes text in the fixed yyyy-MM-ddTHH:mm:ss.fff form.
            // Anything else, ulong included, is stored as its invariant-culture string.
            if (v == null || v is DBNull) raw.sqlite3_bind_null(stmt, index);
            else if (v is string) raw.sqlite3_bind_text(stmt, index, (string)v);
            else if (v is long || v is int || v is short || v is byte || v is uint) raw.sqlite3_bind_int64(stmt, index, Convert.ToInt64(v, CultureInfo.InvariantCulture));
            else if (v is bool) raw.sqlite3_bind_int64(stmt, index, (bool)v ? 1 : 0);
            else if (v is double || v is float || v is decimal) raw.sqlite3_bind_double(stmt, index, Convert.ToDouble(v, CultureInfo.InvariantCulture));
            else if (v is byte[]) raw.sqlite3_bind_blob(stmt, index, (byte[])v);
            // Dates are stored as text like Seeder.Now().
            else if (v is DateTime) raw.sqlite3_bind_text(stmt, index, ((DateTime)v).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture));
            else raw.sqlite3_bind_text(stmt, index, Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        private bool Step(sqlite3_stmt stmt)
        {
            int rc = raw.sqlite3_step(stmt);
            if (rc == raw.SQLITE_ROW) return true;
            if (rc == raw.SQLITE_DONE) return false;
            throw Error(rc, raw.sqlite3_sql(stmt).utf8_to_string());
        }

        private static object ColumnValue(sqlite3_stmt stmt, int i)
        {
            switch (raw.sqlite3_column_type(stmt, i))
            {
                // Integers come back as a boxed long whatever type was bound, so callers must
                // unbox from long, not int.
                case raw.SQLITE_INTEGER: return raw.sqlite3_column_int64(stmt, i);
                case raw.SQLITE_FLOAT: return raw.sqlite3_column_double(stmt, i);
                case raw.SQLITE_TEXT: return raw.sqlite3_column_text(stmt, i).utf8_to_string();
                case raw.SQLITE_BLOB: return raw.sqlite3_column_blob(stmt, i).ToArray();
                default: return null;
            }
        }

        private Exception Error(int rc, string sql)
        {
            // The message is the connection's latest error text, followed by the SQL that failed.
            return new InvalidOperationException("SQLite 错误(" + rc + ")：" + raw.sqlite3_errmsg(_handle).utf8_to_string() + " | " + sql);
        }
    }
}
