/*
 * Exercises the SQLite layer directly against a file in a temp folder: DbManager initialisation,
 * binding and reading values, nested transactions, and concurrent transactions on one handle.
 * xUnit creates a new instance for each test, so each test gets its own folder from the
 * constructor, and Dispose removes it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Telvoro.Pos.Core.Db;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>SqliteDatabase and DbManager.Init on a temp file.</summary>
    public class DataLayerTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "telvoro-db-" + Guid.NewGuid().ToString("N"));
        private readonly string _path;

        public DataLayerTests()
        {
            Directory.CreateDirectory(_dir);
            _path = Path.Combine(_dir, "pos.db");
        }

        public void Dispose()
        {
            // Only IOException is swallowed, so a folder still locked by an open handle is left
            // behind rather than failing the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void Init_NewFile_CreatesMigratesSeeds_AndRunsAgain()
        {
            // Opening and initialising the same file twice checks that Init can repeat: the second
            // pass must still find exactly one seeded admin, the round_mode value "none", and the
            // sales.pickup_no column.
            for (int i = 0; i < 2; i++)
            {
                using (var m = new DbManager(SqliteDatabase.Open(_path)))
                {
                    m.Init();
                    ISqlDatabase db = m.Db();
                    Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM users WHERE username = ?", Seeder.DefaultAdmin));
                    Assert.Equal("none", db.Scalar("SELECT value FROM config WHERE key = ?", "round_mode"));
                    Assert.Contains(db.Query("PRAGMA table_info(sales)"), r => r.GetString("name") == "pickup_no");
                }
            }
        }

        [Fact]
        public void BoundValues_ComeBackAsLongDoubleStringNullBlob()
        {
            using (var db = SqliteDatabase.Open(_path))
            {
                db.Exec("CREATE TABLE t(id INTEGER PRIMARY KEY AUTOINCREMENT, a, b, c, d, e, f, g, h, i)");
                // Nine CLR types go into untyped columns. The asserts below show how each comes
                // back: int and bool as long (true gives 1), decimal 2.25m as double, the byte
                // array as a blob, and the DateTime as ISO text with milliseconds.
                int changed = db.Exec("INSERT INTO t(a, b, c, d, e, f, g, h, i) VALUES(?,?,?,?,?,?,?,?,?)",
                    5L, 7, true, 1.5, 2.25m, "中文 'x'", null, new byte[] { 1, 2 }, new DateTime(2026, 9, 2, 8, 5, 0));
                Assert.Equal(1, changed);
                Assert.Equal(1L, db.LastInsertId());
                // The int 5 bound in the WHERE clause matches the stored long 5, and the quoted
                // Chinese text round-trips unchanged.
                Row r = db.Query("SELECT * FROM t WHERE a = ? AND f = ?", 5, "中文 'x'").First();
                Assert.Equal(5L, r.Get("a"));
                Assert.Equal(7L, r.Get("b"));
                Assert.Equal(1L, r.Get("c"));
                Assert.Equal(1.5, r.Get("d"));
                Assert.Equal(2.25, r.Get("e"));
                Assert.Equal("中文 'x'", r.Get("f"));
                Assert.Null(r.Get("g"));
                Assert.Equal(new byte[] { 1, 2 }, r.Get("h"));
                Assert.Equal("2026-09-02T08:05:00.000", r.Get("i"));
                // A query with no row yields null, and an UPDATE that matches nothing reports 0
                // changed rows.
                Assert.Null(db.Scalar("SELECT a FROM t WHERE id = ?", 99));
                Assert.Equal(0, db.Exec("UPDATE t SET a = 1 WHERE id = ?", 99));
            }
        }

        [Fact]
        public void InTransaction_BodyThrows_RollsBackItAndNestedWork()
        {
            using (var db = SqliteDatabase.Open(_path))
            {
                db.Exec("CREATE TABLE t(a INTEGER)");
                // The inner InTransaction joins the outer one: when the outer body throws, both
                // inserts (1 and 2) are undone and the exception reaches the caller.
                Assert.Throws<InvalidOperationException>(() => db.InTransaction(() =>
                {
                    db.Exec("INSERT INTO t VALUES(1)");
                    db.InTransaction(() => db.Exec("INSERT INTO t VALUES(2)"));
                    throw new InvalidOperationException("boom");
                }));
                Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM t"));
                // Nesting without an error commits once, leaving exactly one row.
                db.InTransaction(() => db.InTransaction(() => db.Exec("INSERT INTO t VALUES(3)")));
                Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM t"));
            }
        }

        [Fact]
        public void SharedHandle_TransactionsFromManyThreads_DoNotInterleave()
        {
            using (var db = SqliteDatabase.Open(_path))
            {
                db.Exec("CREATE TABLE t(a INTEGER)");
                // 200 transactions on up to 8 threads share one handle. Inside each, LastInsertId
                // must point at that transaction's own row, which holds only if no other thread's
                // insert lands between the INSERT and the SELECT.
                Parallel.For(0, 200, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
                    db.InTransaction(() =>
                    {
                        db.Exec("INSERT INTO t VALUES(?)", i);
                        Assert.Equal((long)i, db.Scalar("SELECT a FROM t WHERE rowid = ?", db.LastInsertId()));
                    }));
                Assert.Equal(200L, db.Scalar("SELECT COUNT(*) FROM t"));
            }
        }
    }
}
