/*
 * Integration tests that drive the running core over HTTP through ApiClient, with the bodies the
 * forms send. One CoreHost fixture is shared across the class; the backup test starts its own host
 * because it wipes data. _core.Post and _core.Get go through the shared admin client and return
 * the response data, while _core.Api returns the raw ApiResult, so refusal codes such as
 * BAD_REQUEST, CONFLICT or NO_PERMISSION can be asserted. Other users get separate clients through
 * As, so the admin token is never replaced. Because state is shared, each test uses its own
 * usernames, roles and barcodes. The test that turns on negative stock turns it off again in a
 * finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Db;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>
    /// Accounts, settings, pay methods, backup, licence, upgrade and online devices through the core
    /// started as Program starts it, called with the bodies the forms send. The licence server is
    /// the stand-in under stubs/license-server on 127.0.0.1.
    /// </summary>
    public class SystemApiTests : IClassFixture<CoreHost>
    {
        /// <summary>
        /// xUnit creates one CoreHost for the whole class and hands the same instance to every
        /// test.
        /// </summary>
        private readonly CoreHost _core;

        public SystemApiTests(CoreHost core) { _core = core; }

        [Fact]
        public void Health_AnswersWithoutToken()
        {
            // An empty token makes the call anonymous, so this also checks that health needs no
            // login.
            ApiResult r = new ApiClient(_core.Host.BaseUrl, "").Get("/api/health");
            Assert.True(r.Ok, r.Message);
            Assert.Equal("UP", (string)r.Data["status"]);
        }

        [Fact]
        public void Cashier_RefusedBackOffice_ChangesOwnPassword_RevokeEndsSession()
        {
            // Uses the existing 收银员 role, so the new account has no back-office permissions.
            _core.Post("/api/user", new JObject { ["username"] = "clerk1", ["password"] = "123456", ["role"] = "收银员" });
            ApiClient clerk = As("clerk1", "123456");
            JObject perms = (JObject)CoreHost.Ok(clerk.Get("/api/auth/permissions"));
            Assert.Equal("收银员", (string)perms["role"]);
            Assert.DoesNotContain("BACK_ROLE", perms["permissions"].Values<string>());
            // Without BACK_ROLE the user list is refused with NO_PERMISSION, matching the
            // RequirePerm check in the admin handlers.
            Assert.Equal("NO_PERMISSION", clerk.Get("/api/user/list").Code);

            // A wrong old password is rejected with BAD_REQUEST and does not change the password,
            // which the next call confirms.
            Assert.Equal("BAD_REQUEST", clerk.Post("/api/auth/change-password", new JObject { ["oldPassword"] = "wrong1", ["newPassword"] = "654321" }).Code);
            CoreHost.Ok(clerk.Post("/api/auth/change-password", new JObject { ["oldPassword"] = "123456", ["newPassword"] = "654321" }));
            // After the change, the old password no longer logs in.
            Assert.Equal("UNAUTHORIZED", Login("clerk1", "123456").Code);
            ApiClient again = As("clerk1", "654321");

            // Revoking ends this token, so the very next call with it is UNAUTHORIZED.
            CoreHost.Ok(again.Post("/api/auth/revoke", new JObject()));
            Assert.Equal("UNAUTHORIZED", again.Get("/api/auth/permissions").Code);
        }

        [Fact]
        public void Passwords_StoredSalted_OldUnsaltedHashLogsInAndIsRehashed()
        {
            _core.Post("/api/user", new JObject { ["username"] = "salt1", ["password"] = "123456", ["role"] = "收银员" });
            _core.Post("/api/user", new JObject { ["username"] = "salt2", ["password"] = "123456", ["role"] = "收银员" });
            // Opens the core's database file directly, to read and overwrite stored hashes.
            using (ISqlDatabase db = SqliteDatabase.Open(Path.Combine(_core.Dir, "pos.db")))
            {
                string oldHash = Seeder.Sha256("123456");
                // The same password for two users gives different stored values, so each hash
                // carries its own salt.
                Assert.NotEqual((string)db.Scalar("SELECT password FROM users WHERE username = 'salt1'"), (string)db.Scalar("SELECT password FROM users WHERE username = 'salt2'"));
                Assert.NotEqual(oldHash, (string)db.Scalar("SELECT password FROM users WHERE username = 'salt1'"));

                // Stores the bare Seeder.Sha256 of the password to check that login still accepts
                // that unsalted form.
                db.Exec("UPDATE users SET password = ? WHERE username = 'salt1'", oldHash);
                CoreHost.Ok(Login("salt1", "123456"));
                // After that login the stored value is no longer the bare hash, so a successful
                // login rewrites it.
                Assert.NotEqual(oldHash, (string)db.Scalar("SELECT password FROM users WHERE username = 'salt1'"));
                // The rewritten hash still accepts the right password and still refuses a wrong
                // one.
                CoreHost.Ok(Login("salt1", "123456"));
                Assert.Equal("UNAUTHORIZED", Login("salt1", "654321").Code);
            }
        }

        [Fact]
        public void CustomRole_GrantsItsPerms_DisabledUserRefused_ResetPasswordLetsIn()
        {
            // Creates a custom role with only two permissions, sent in non-alphabetical order.
            _core.Post("/api/role", new JObject { ["name"] = "店长", ["perms"] = new JArray("POS_OPEN", "BACK_REPORT") });
            _core.Post("/api/user", new JObject { ["username"] = "boss1", ["password"] = "abcdef", ["role"] = "店长" });
            ApiClient boss = As("boss1", "abcdef");
            // The login's permission list comes back sorted, BACK_REPORT before POS_OPEN.
            Assert.Equal(new[] { "BACK_REPORT", "POS_OPEN" }, CoreHost.Ok(boss.Get("/api/auth/permissions"))["permissions"].Values<string>());
            CoreHost.Ok(boss.Get("/api/report/sales"));
            // The role is in use by boss1, so deletion is refused with CONFLICT; the non-ASCII
            // name is escaped for the URL path.
            Assert.Equal("CONFLICT", _core.Api.Delete("/api/role/" + Uri.EscapeDataString("店长")).Code);

            // A disabled account is refused at login with USER_DISABLED rather than UNAUTHORIZED.
            _core.Post("/api/user/status", new JObject { ["username"] = "boss1", ["status"] = 0 });
            Assert.Equal("USER_DISABLED", Login("boss1", "abcdef").Code);
            _core.Post("/api/user/status", new JObject { ["username"] = "boss1", ["status"] = 1 });
            // After re-enabling, resetting the password and switching the role, login with the new
            // password reports the new role.
            _core.Post("/api/user/reset-password", new JObject { ["username"] = "boss1", ["newPassword"] = "fedcba" });
            _core.Post("/api/user/update", new JObject { ["username"] = "boss1", ["role"] = "收银员" });
            Assert.Equal("收银员", (string)CoreHost.Ok(Login("boss1", "fedcba"))["role"]);

            // After deletion the account can neither log in nor appear in the user list.
            _core.Post("/api/user/delete", new JObject { ["username"] = "boss1" });
            Assert.Equal("UNAUTHORIZED", Login("boss1", "fedcba").Code);
            Assert.DoesNotContain(_core.Get("/api/user/list").Children<JObject>(), u => (string)u["username"] == "boss1");
        }

        [Fact]
        public void Settings_NegativeStockAndReceiptHeader_ReachCheckout()
        {
            // Stock is 1 while the sale asks for 3, so checkout must be refused while negative
            // stock is off.
            _core.Post("/api/goods", new JObject { ["barcode"] = "6900000001001", ["name"] = "面包", ["salePrice"] = 5, ["stockQty"] = 1, ["unit"] = "个" });
            JObject sale = new JObject
            {
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000001001", ["price"] = 5, ["qty"] = 3 }),
                ["discount"] = 0, ["payMethod"] = "现金"
            };
            Assert.Contains("库存不足", _core.Api.Post("/api/sale/checkout", sale).Message);

            // Sets two ConfigKeys entries through /api/config, sending numbers; the receipt fields
            // go through their own settings endpoint.
            _core.Post("/api/config", new JObject { ["allow_negative_stock"] = 1, ["expiry_warn_days"] = 7 });
            _core.Post("/api/settings/receipt", new JObject
            {
                ["shopName"] = "测试便利店", ["shopAddress"] = "", ["shopPhone"] = "", ["footerText"] = "谢谢惠顾", ["width"] = "80",
                ["showTime"] = true, ["showOperator"] = true, ["showMember"] = true, ["showDiscount"] = true, ["showPayMethod"] = false
            });
            try
            {
                JObject receipt = (JObject)_core.Post("/api/sale/checkout", sale);
                Assert.Equal("测试便利店", (string)receipt["shopName"]);
                Assert.Equal("80", (string)receipt["width"]);
                Assert.False((bool)receipt["showPayMethod"]);
                // Stock 1 minus the 3 sold leaves -2 once negative stock is allowed.
                Assert.Equal(-2, (double)_core.Get("/api/goods/6900000001001")["stockQty"]);
                Assert.Equal("测试便利店", (string)_core.Get("/api/settings/receipt")["shopName"]);
            }
            finally
            {
                // Switches negative stock off again even if an assert failed, because the fixture
                // is shared with the other tests.
                _core.Post("/api/config", new JObject { ["allow_negative_stock"] = 0 });
            }
        }

        [Fact]
        public void PayMethod_AddedIsAcceptedAtCheckout_DisabledRefused_BuiltInKept()
        {
            _core.Post("/api/goods", new JObject { ["barcode"] = "6900000001002", ["name"] = "牛奶", ["salePrice"] = 4, ["stockQty"] = 10, ["unit"] = "盒" });
            // The returned id is kept so the same method can be updated and deleted below.
            long id = (long)_core.Post("/api/paymethod", new JObject { ["name"] = "微信", ["sort"] = 20, ["enabled"] = 1 })["id"];
            JObject sale = new JObject
            {
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000001002", ["price"] = 4, ["qty"] = 1 }),
                ["discount"] = 0, ["payMethod"] = "微信"
            };
            Assert.Equal("微信", (string)_core.Post("/api/sale/checkout", sale)["payMethod"]);

            // Posting with the existing id updates the method instead of adding a second one;
            // enabled 0 disables it.
            _core.Post("/api/paymethod", new JObject { ["name"] = "微信", ["sort"] = 20, ["enabled"] = 0, ["id"] = id });
            // A disabled method is refused at checkout with the same message as an unknown one.
            Assert.Contains("不支持的支付方式", _core.Api.Post("/api/sale/checkout", sale).Message);
            CoreHost.Ok(_core.Api.Delete("/api/paymethod/" + id));
            Assert.DoesNotContain(_core.Get("/api/paymethod/list").Children<JObject>(), p => (string)p["name"] == "微信");

            // The built-in 现金 method cannot be deleted, so that call answers BAD_REQUEST.
            long cash = (long)_core.Get("/api/paymethod/list").Children<JObject>().Single(p => (string)p["name"] == "现金")["id"];
            Assert.Equal("BAD_REQUEST", _core.Api.Delete("/api/paymethod/" + cash).Code);
        }

        [Fact]
        public void Backup_AutoAndManual_CleanResetDemo_ThenRestore()
        {
            // A private host, so the clean, reset and import steps do not touch the data that the
            // shared fixture's tests rely on.
            using (CoreHost core = new CoreHost())
            {
                // Program starts the host with auto backup on: with business data present, the first check makes up the missed daily copy.
                core.Post("/api/goods", new JObject { ["barcode"] = "6900000001003", ["name"] = "饼干", ["salePrice"] = 6, ["stockQty"] = 9, ["unit"] = "包" });
                string dir = AutoBackup.DirOf(core.Host.DataDir);
                // Waits up to 10 s for exactly one daily auto-backup file, since the copy is
                // written in the background.
                Assert.True(WaitFor(() => Directory.Exists(dir) && Directory.GetFiles(dir, "auto_daily_*.json").Length == 1, 10000));

                // Data operations need the admin's current password; a wrong one is rejected
                // before anything is done.
                Assert.Equal("BAD_REQUEST", core.Api.Post("/api/backup/snapshot", new JObject { ["currentPassword"] = "bad", ["kind"] = "clean-business" }).Code);
                Assert.NotNull((string)core.Post("/api/backup/snapshot", new JObject { ["currentPassword"] = "123456", ["kind"] = "clean-business" })["path"]);
                // A business clean keeps the goods but zeroes their stock (9 becomes 0).
                core.Post("/api/data/clean-business", new JObject { ["currentPassword"] = "123456" });
                Assert.Equal(0, (double)core.Get("/api/goods/6900000001003")["stockQty"]);

                // Both exports are taken while 饼干 is the only goods item, before reset-all removes
                // everything.
                string path = (string)core.Post("/api/backup/export-file", new JObject { ["currentPassword"] = "123456" })["path"];
                JObject inline = (JObject)core.Get("/api/backup/export?currentPassword=123456")["data"];
                core.Post("/api/data/reset-all", new JObject { ["currentPassword"] = "123456" });
                Assert.False(core.Api.Get("/api/goods/6900000001003").Ok);

                // Restoring the file export brings the goods back.
                core.Post("/api/backup/restore-file", new JObject { ["path"] = path, ["currentPassword"] = "123456" });
                Assert.Equal("饼干", (string)core.Get("/api/goods/6900000001003")["name"]);

                core.Post("/api/data/load-demo", new JObject { ["currentPassword"] = "123456" });
                // Loading the demo data gives 36 goods.
                Assert.Equal(36L, (long)core.Get("/api/goods/count")["count"]);
                // An import without currentPassword is refused; with it, the inline export
                // replaces the demo data, leaving the single exported item (count 1).
                Assert.False(core.Api.Post("/api/backup/import", new JObject { ["data"] = inline }).Ok);
                core.Post("/api/backup/import", new JObject { ["data"] = inline, ["currentPassword"] = "123456" });
                Assert.Equal(1L, (long)core.Get("/api/goods/count")["count"]);
            }
        }

        [Fact]
        public void Licence_TrialStatus_RefusalsChangeNothing_RefreshAsksServer()
        {
            // Starts a local licence server process and shuts it down at the end of the block.
            using (CoreHost.StandIn server = new CoreHost.StandIn("license-server", "license_server.py"))
            {
                // The URL is sent with a trailing slash, and the status read below expects it to
                // be stored without one.
                _core.Post("/api/license/server-url", new JObject { ["serverUrl"] = server.Url + "/" });
                JObject status = (JObject)new ApiClient(_core.Host.BaseUrl, "").Get("/api/license/status").Data;
                Assert.Equal("TRIAL", (string)status["status"]);
                Assert.True((bool)status["usable"]);
                Assert.Equal(server.Url, (string)status["serverUrl"]);

                // Each refused call must leave the licence untouched; the TRIAL status and the
                // admin login at the end check this.
                Assert.Equal("BAD_REQUEST", _core.Api.Post("/api/license/activate", new JObject { ["code"] = "AAAA-BBBB-CCCC" }).Code);
                Assert.Equal("BAD_REQUEST", _core.Api.Post("/api/auth/force-reset-password", new JObject { ["code"] = "123456", ["newPassword"] = "abcdef" }).Code);
                Assert.Equal("BAD_REQUEST", _core.Api.Post("/api/license/remote-revoke", new JObject { ["machineCode"] = "ZZZZ-ZZZZ", ["reason"] = "x" }).Code);

                // The refresh reaches the server in the background, so the test polls the server's
                // log for the status POST and uses the log as the failure message.
                _core.Get("/api/license/refresh");
                Assert.True(WaitFor(() => server.Log.Contains("POST /api/license/status"), 10000), server.Log);
                Assert.Equal("TRIAL", (string)_core.Get("/api/license/status")["status"]);
                Assert.True(Login("admin", "123456").Ok);
            }
        }

        [Fact]
        public void UpgradeCheck_ReadsManifestFromLicenceServerRoot()
        {
            // Writes an upgrade manifest with versionCode 99999999 under upgrade/win-prod, which
            // the server serves from the --root directory.
            string root = Path.Combine(_core.Dir, "upgrade-root");
            Directory.CreateDirectory(Path.Combine(root, "upgrade", "win-prod"));
            File.WriteAllText(Path.Combine(root, "upgrade", "win-prod", "version.json"),
                "{\"versionCode\":99999999,\"versionName\":\"9.9.9\",\"changelog\":\"修复\",\"force\":0}");
            using (CoreHost.StandIn server = new CoreHost.StandIn("license-server", "license_server.py", "--root \"" + root + "\""))
            {
                _core.Post("/api/license/server-url", new JObject { ["serverUrl"] = server.Url });
                // The build's own WinVersion.Code is below 99999999, so an update is reported.
                JObject front = (JObject)_core.Get("/api/upgrade/front-check?versionCode=" + WinVersion.Code);
                Assert.True((bool)front["checked"]);
                Assert.True((bool)front["needUpdate"]);
                Assert.Equal("9.9.9", (string)front["latestName"]);
                // The download URL is the server URL followed by upgrade/win-prod/setup.exe.
                Assert.Equal(server.Url + "/upgrade/win-prod/setup.exe", (string)front["downloadUrl"]);

                // login-check needs no token, and at version 99999999 no update is needed.
                JObject login = (JObject)CoreHost.Ok(new ApiClient(_core.Host.BaseUrl, "").Get("/api/upgrade/login-check?versionCode=99999999"));
                Assert.False((bool)login["needUpdate"]);
                // The channel check is refused with NO_PERMISSION even for the admin client.
                Assert.Equal("NO_PERMISSION", _core.Api.Get("/api/upgrade/check?channel=test&versionCode=1").Code);
            }
        }

        [Fact]
        public void DeviceOnline_LocalOnly()
        {
            // Anonymous call; with no devices connected the count is 0.
            JObject online = (JObject)CoreHost.Ok(new ApiClient(_core.Host.BaseUrl, "").Get("/api/device/online"));
            Assert.Equal(0, (int)online["online"]);
        }

        // ---- helpers ----

        private ApiResult Login(string user, string password)
        {
            // A fresh anonymous client for each attempt, returning the raw result so refusal codes
            // can be asserted.
            return new ApiClient(_core.Host.BaseUrl, "").Post("/api/auth/login", new JObject { ["username"] = user, ["password"] = password });
        }

        /// <summary>A separate client logged in as <paramref name="user"/>, so the shared admin client is left alone.</summary>
        private ApiClient As(string user, string password)
        {
            // CoreHost.Ok yields the login data, and its token is put on a new client.
            return new ApiClient(_core.Host.BaseUrl, "") { Token = (string)CoreHost.Ok(Login(user, password))["token"] };
        }

        /// <summary>
        /// Polls every 50 ms until done returns true, or returns false once more than ms
        /// milliseconds have passed; with 10000 that is at most about 200 checks.
        /// </summary>
        private static bool WaitFor(Func<bool> done, int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
