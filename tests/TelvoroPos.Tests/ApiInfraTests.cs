/*
 * Integration tests for the HTTP layer and maintenance jobs. Each test runs in its own temporary
 * directory, which the constructor creates and Dispose removes. They cover route matching order,
 * login throttling and session tokens under an injected clock, and admin rules driven end to end
 * through a real ApiServer and ApiClient. They also cover business-data cleaning and full reset,
 * daily auto-backup scheduling with catch-up, and the client's envelope parsing, error mapping and
 * one-shot address recovery against a small HttpListener server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Http;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>Router, TokenStore, admin routes through ApiServer, DataCleaner, AutoBackup, ApiClient.</summary>
    public class ApiInfraTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix keeps separate test instances and reruns from sharing a directory or
        /// database file.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "telvoro-api-" + Guid.NewGuid().ToString("N"));

        public ApiInfraTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Delete failures such as a file still held open are ignored, so cleanup never fails a
            // test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private DbManager NewDb()
        {
            // Later asserts rely on Init having created the schema and seeded an admin user and
            // the built-in roles.
            var m = new DbManager(SqliteDatabase.Open(Path.Combine(_dir, "pos.db")));
            m.Init();
            return m;
        }

        [Fact]
        public void Router_FirstRegisteredWins_SegmentsMustMatch()
        {
            var router = new Router();
            ApiHandler plu = (r, c) => ApiResponse.Ok("plu");
            ApiHandler barcode = (r, c) => ApiResponse.Ok("barcode");
            // The literal plu route is added before the wildcard routes, so /api/goods/plu/00123
            // resolves to plu even though {barcode}/{x} would also fit its segments.
            router.Add("GET", "/api/goods/plu/{plu}", plu);
            router.Add("GET", "/api/goods/{barcode}/{x}", barcode);
            router.Add("GET", "/api/goods/{a}/{b}", barcode);

            var p = new Dictionary<string, string>();
            Assert.Same(plu, router.Match("GET", "/api/goods/plu/00123", p));
            Assert.Equal("00123", p["plu"]);
            p.Clear();
            Assert.Same(barcode, router.Match("GET", "/api/goods/690/x", p));
            Assert.Equal("690", p["barcode"]);
            // A method mismatch gives null, and so does a path one segment short, so a match needs
            // both the same method and the same segment count.
            Assert.Null(router.Match("POST", "/api/goods/plu/1", p));
            Assert.Null(router.Match("GET", "/api/goods/plu", p));
        }

        [Fact]
        public void TokenStore_ThrottlesByKey_RevokesSessions_ServiceTokenHasNoSession()
        {
            // The clock reads a captured local, so adding 60000 to now moves the store's time
            // without waiting.
            long now = 1000;
            var store = new TokenStore(null, () => now);
            for (int i = 0; i < TokenStore.MaxLoginFails; i++)
            {
                Assert.False(store.LoginBlocked("admin:1.2.3.4"));
                store.RecordFail("admin:1.2.3.4");
            }
            Assert.True(store.LoginBlocked("admin:1.2.3.4"));
            // Failures are counted per key, so the same user from another address is not blocked.
            Assert.False(store.LoginBlocked("admin:127.0.0.1"));
            // After a minute the block on the first key has lapsed.
            now += 60000;
            Assert.False(store.LoginBlocked("admin:1.2.3.4"));

            string t = store.CreateSession("admin", "管理员", new HashSet<string> { "BACK_ROLE" });
            Assert.True(store.IsValidToken(t));
            Assert.Contains("BACK_ROLE", store.GetSession(t).Permissions);
            store.Revoke(t);
            Assert.False(store.IsValidToken(t));
            Assert.Null(store.GetSession(t));

            // The service token is valid at the gate but has no session, so it carries no user or
            // permissions.
            Assert.True(store.IsValidToken(store.ServiceToken));
            Assert.Null(store.GetSession(store.ServiceToken));
            Assert.False(store.IsValidToken(null));
        }

        [Fact]
        public void Server_AdminRules_ThroughApiClient()
        {
            using (DbManager m = NewDb())
            {
                var tokens = new TokenStore(null, () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                // A free port and a running server make this an end-to-end test; starting with the
                // service token shows which routes demand a login.
                int port = CoreHost.FreePort();
                using (var server = new ApiServer(new RunConfig(m.Db()), m, tokens))
                {
                    server.SetDataDir(_dir);
                    server.Start("127.0.0.1", port);
                    var api = new ApiClient("http://127.0.0.1:" + port, "mc") { Token = tokens.ServiceToken };

                    // The service token passes the gate but is not a login.
                    Assert.True(api.Get("/api/health").Ok);
                    // role/list returns UNAUTHORIZED under the service token, even though health
                    // passes with it.
                    ApiResult anon = api.Get("/api/role/list");
                    Assert.False(anon.Ok);
                    Assert.Equal("UNAUTHORIZED", anon.Code);

                    ApiResult login = api.Post("/api/auth/login", new JObject { ["username"] = "admin", ["password"] = "123456" });
                    Assert.True(login.Ok, login.Message);
                    // From here on, requests carry the session token returned by the login.
                    api.Token = (string)login.Data["token"];

                    JArray roles = (JArray)api.Get("/api/role/list").Data;
                    Assert.True((bool)roles.First(r => (string)r["name"] == "管理员")["builtIn"]);
                    // The built-in role cannot be edited and the other seeded role cannot be
                    // deleted, while a role created here can be removed again.
                    Assert.False(api.Post("/api/role/update", new JObject { ["name"] = "管理员", ["perms"] = new JArray("POS_OPEN") }).Ok);
                    Assert.False(api.Delete("/api/role/" + Uri.EscapeDataString("收银员")).Ok);
                    Assert.True(api.Post("/api/role", new JObject { ["name"] = "店长 A", ["perms"] = new JArray("POS_OPEN") }).Ok);
                    Assert.True(api.Delete("/api/role/" + Uri.EscapeDataString("店长 A")).Ok);

                    // The existing user cashier gives CONFLICT; a five-character password gives
                    // BAD_REQUEST.
                    Assert.Equal("CONFLICT", api.Post("/api/user", new JObject { ["username"] = "cashier", ["password"] = "123456", ["role"] = "收银员" }).Code);
                    Assert.Equal("BAD_REQUEST", api.Post("/api/user", new JObject { ["username"] = "u2", ["password"] = "12345", ["role"] = "收银员" }).Code);

                    // A config post that includes app_mode is refused, and app_mode in the
                    // database stays SINGLE.
                    ApiResult bad = api.Post("/api/config", new JObject { ["round_mode"] = "int", ["app_mode"] = "MASTER" });
                    Assert.Equal("BAD_REQUEST", bad.Code);
                    Assert.Equal("SINGLE", m.Db().Scalar("SELECT value FROM config WHERE key = 'app_mode'"));
                    Assert.True(api.Post("/api/config", new JObject { ["round_mode"] = "int", ["allow_negative_stock"] = 1 }).Ok);
                    JObject cfg = (JObject)api.Get("/api/config/runtime").Data;
                    Assert.Equal("int", (string)cfg["round_mode"]);
                    // The numeric 1 comes back as the string "1", and app_mode is not exposed
                    // through the runtime config.
                    Assert.Equal("1", (string)cfg["allow_negative_stock"]);
                    Assert.Null(cfg["app_mode"]);

                    // Revoking the current session makes the next call with the same token
                    // UNAUTHORIZED.
                    Assert.True(api.Post("/api/auth/revoke", new JObject()).Ok);
                    Assert.Equal("UNAUTHORIZED", api.Get("/api/config/runtime").Code);
                }
            }
        }

        [Fact]
        public void Cleaner_KeepsGoodsMembersAndLicenceKeys()
        {
            using (DbManager m = NewDb())
            {
                ISqlDatabase db = m.Db();
                // Demo data brings 36 goods and 8 members. license_code and round_mode are then
                // written so the reset below can show which config keys survive.
                JObject stats = DataCleaner.LoadDemo(db);
                Assert.Equal(36, (int)stats["goods"]);
                db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('license_code', 'X'), ('round_mode', 'int')");

                // CleanBusiness empties sales and zeroes stock but keeps goods and members; its
                // returned counts report what it removed.
                JObject counts = DataCleaner.CleanBusiness(db);
                Assert.True((long)counts["sales"] > 0);
                Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM sales"));
                Assert.Equal(36L, db.Scalar("SELECT COUNT(*) FROM goods"));
                Assert.Equal(8L, db.Scalar("SELECT COUNT(*) FROM members"));
                Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM goods WHERE stock_qty <> 0"));

                // ResetAll clears goods, keeps the licence key, sets round_mode back to none and
                // leaves one admin user.
                DataCleaner.ResetAll(db);
                Assert.Equal(0L, db.Scalar("SELECT COUNT(*) FROM goods"));
                Assert.Equal("X", db.Scalar("SELECT value FROM config WHERE key = 'license_code'"));
                Assert.Equal("none", db.Scalar("SELECT value FROM config WHERE key = 'round_mode'"));
                Assert.Equal(1L, db.Scalar("SELECT COUNT(*) FROM users WHERE username = 'admin'"));
            }
        }

        [Fact]
        public void AutoBackup_NextDue_AndOneCatchUpAtStart()
        {
            // One minute before the 19:00 slot, the next due time is that same day's slot; at
            // exactly 19:00 it is the following day's slot. 24:00 is refused as out of range.
            Assert.Equal(new DateTime(2026, 9, 2, 19, 0, 0), AutoBackup.NextDue(new DateTime(2026, 9, 2, 18, 59, 0), 19, 0));
            Assert.Equal(new DateTime(2026, 9, 3, 19, 0, 0), AutoBackup.NextDue(new DateTime(2026, 9, 2, 19, 0, 0), 19, 0));
            Assert.Null(AutoBackup.ParseTime("24:00"));

            using (DbManager m = NewDb())
            {
                m.Db().Exec("INSERT INTO goods(barcode, name, create_time) VALUES('1', 'g', ?)", Seeder.Now());
                string dir = AutoBackup.DirOf(_dir);
                for (int run = 0; run < 2; run++)
                {
                    using (new AutoBackupService(m.Db(), _dir))
                    {
                        // The wait passes the service's first check plus a 2000 ms margin, and the
                        // service is disposed before the files are counted.
                        Thread.Sleep(AutoBackupService.FirstCheckDelayMs + 2000);
                    }
                    // The missed slot is made up once; a second start finds it and writes nothing.
                    Assert.Single(Directory.GetFiles(dir, "auto_daily_*.json"));
                }
                // The newest backup's file name yields a real timestamp rather than
                // DateTime.MinValue.
                Assert.NotEqual(DateTime.MinValue, AutoBackup.StampOf(AutoBackup.Latest(dir)));
            }
        }

        [Fact]
        public void Client_Envelope_ServerErrors_TransportErrors_AndOneRecovery()
        {
            int port = CoreHost.FreePort();
            // This HttpListener server answers by path: /api/bad gives a 409 CONFLICT envelope,
            // /api/html gives a non-JSON body, and any other path gives a 200 OK envelope. It
            // records each path with its x-auth-token header.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var seen = new List<string>();
            // The thread runs in the background so it cannot keep the test process alive. Closing
            // the listener in finally makes GetContext throw, and the catch ends the loop.
            var loop = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = listener.GetContext();
                        lock (seen) seen.Add(c.Request.Url.AbsolutePath + "|" + c.Request.Headers["x-auth-token"]);
                        string path = c.Request.Url.AbsolutePath;
                        string json = path == "/api/bad" ? "{\"httpStatus\":409,\"code\":\"CONFLICT\",\"message\":\"已存在\"}"
                            : path == "/api/html" ? "<html>" : "{\"httpStatus\":200,\"code\":\"OK\",\"data\":{\"a\":1,\"t\":\"2026-12-13T15:43:04.123\"},\"message\":\"success\"}";
                        c.Response.StatusCode = path == "/api/bad" ? 409 : 200;
                        byte[] b = Encoding.UTF8.GetBytes(json);
                        c.Response.OutputStream.Write(b, 0, b.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true };
            loop.Start();
            try
            {
                int calls = 0;
                // The client starts at a second free port where nothing listens. The first request
                // fails in transport, and Recovery supplies the live address, so the call succeeds
                // with calls at 1. The next request reuses that address without calling Recovery
                // again.
                var api = new ApiClient("http://127.0.0.1:" + CoreHost.FreePort(), "mc") { Token = "tk" };
                api.Recovery = () => { calls++; return "http://127.0.0.1:" + port; };

                ApiResult ok = api.Get("/api/x");
                Assert.True(ok.Ok);
                Assert.Equal(1, (int)ok.Data["a"]);
                Assert.Equal("2026-12-13T15:43:04.123", (string)ok.Data["t"]); // the server's time text (Seeder.Now), as sent
                Assert.Equal(1, calls);
                Assert.True(api.Get("/api/x").Ok);
                Assert.Equal(1, calls);

                // A server error envelope comes back as a failed result with its code and message
                // rather than an exception, whereas a non-JSON body throws ApiClientException.
                ApiResult bad = api.Post("/api/bad", new JObject());
                Assert.False(bad.Ok);
                Assert.Equal("CONFLICT", bad.Code);
                Assert.Equal("已存在", bad.Message);
                Assert.Null(bad.Data);
                Assert.Throws<ApiClientException>(() => api.Get("/api/html"));
                // Every recorded request carried the token, including those made after recovery.
                lock (seen) Assert.All(seen, s => Assert.EndsWith("|tk", s));

                // With no Recovery, or with one that returns null, an unreachable server throws
                // ApiClientException.
                var dead = new ApiClient("http://127.0.0.1:" + CoreHost.FreePort(), "mc");
                Assert.Throws<ApiClientException>(() => dead.Get("/api/x"));
                dead.Recovery = () => null;
                Assert.Throws<ApiClientException>(() => dead.Get("/api/x"));
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
