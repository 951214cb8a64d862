/*
 * Runs the licence service against a fresh SQLite database in a temp folder. Time comes from a
 * millisecond clock field that tests move forward instead of waiting. Every Service() call builds
 * a new LicenseService over the same config store, so anything checked across calls has to survive
 * through the database, not the object. The tests cover the trial countdown and expiry, moving the
 * trial origin, refusing unsigned codes, revocation, machine-code comparison, the sync decision
 * table, and a licence server that refuses every remote call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.License;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>
    /// 授权、试用与机器码。只走拒绝路径：不生成密钥对、不签发任何授权码或重置码。
    /// </summary>
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// One day in the clock's unit: 24 × 3600 × 1000 = 86,400,000 ms. Tests add multiples of it
        /// to _now to simulate elapsed days.
        /// </summary>
        private const long Day = 24L * 3600 * 1000;

        private readonly string _dir;
        private readonly DbManager _db;
        /// <summary>
        /// Fixed starting instant in Unix milliseconds. It is a mutable field because the clock
        /// lambda in Service() reads it on every call, so later changes are seen by every service
        /// built afterwards.
        /// </summary>
        private long _now = new DateTimeOffset(2026, 3, 1, 10, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

        public LicenseTests()
        {
            // xUnit creates a new class instance for each test, so every test gets its own folder
            // and database file.
            _dir = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_dir);
            _db = new DbManager(SqliteDatabase.Open(Path.Combine(_dir, "pos.db")));
            // Init runs once here, before any service is built over the store.
            _db.Init();
        }

        public void Dispose()
        {
            _db.Dispose();
            // A failed delete is swallowed so a file still held open cannot fail a test that
            // otherwise passed.
            try { Directory.Delete(_dir, true); } catch (Exception) { }
        }

        /// <summary>同 ApiServer.LicenseServiceOf：每次新建，读 config 表现算。</summary>
        private LicenseService Service()
        {
            // The clock is passed as a lambda rather than a value, so advancing _now after
            // construction still reaches services built later.
            LicenseService svc = new LicenseService(new DbKvStore(_db), () => _now);
            // The same fingerprint string is used every time, so the machine code stays the same
            // across all the fresh services one test builds.
            svc.EnsureDeviceParts("machine-id=test-host");
            return svc;
        }

        [Fact]
        public void NewDatabaseCountsTrialDaysDown()
        {
            Assert.Equal(LicenseStatus.TRIAL, Service().Status().Status);
            // Advancing TrialDays − 1 days should leave exactly one trial day, with the licence
            // still usable.
            _now += (LicenseService.TrialDays - 1) * Day;
            LicenseSnapshot s = Service().Status();
            Assert.Equal(LicenseStatus.TRIAL, s.Status);
            Assert.Equal(1, s.TrialDaysLeft);
            Assert.True(s.Usable());
        }

        [Fact]
        public void TrialExpiresByClock()
        {
            // Status is read once before the clock moves, so the trial is counted from the
            // starting instant.
            Service().Status();
            // Exactly TrialDays days later, the trial reads as expired, with zero days left and
            // Usable false.
            _now += LicenseService.TrialDays * Day;
            LicenseSnapshot s = Service().Status();
            Assert.Equal(LicenseStatus.TRIAL_EXPIRED, s.Status);
            Assert.False(s.Usable());
            Assert.Equal(0, s.TrialDaysLeft);
        }

        [Fact]
        public void AlignTrialOnlyMovesOriginEarlier()
        {
            // The trial origin is set at _now. Moving it to 10 days back takes effect. The
            // 2-days-back and 1-day-ahead calls are later than that origin, so they are ignored.
            // The 0 call is also ignored, so UsedDays ends at 10 rather than the number of days
            // since the epoch.
            Service().Status();
            Service().AlignTrialStart(_now - 10 * Day);
            Service().AlignTrialStart(_now - 2 * Day);
            Service().AlignTrialStart(_now + Day);
            Service().AlignTrialStart(0);
            Assert.Equal(10, Service().Status().UsedDays);
        }

        [Theory]
        [InlineData("garbage")]
        [InlineData("tampered")]
        public void UnverifiedCodesAreRefused(string which)
        {
            LicenseService svc = Service();
            // The payload carries this device's own machine code, so a refusal cannot come from a
            // machine mismatch.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(new JObject
            {
                ["machineCode"] = svc.MachineCode(), ["kind"] = "PERPETUAL", ["maxDevices"] = 9,
            }.ToString()));
            // "garbage" is not in payload.signature form at all. "tampered" is well formed, but
            // its signature part was never produced by signing the payload.
            string code = which == "garbage" ? "ABCD-1234-not-a-code" : payload + "." + Convert.ToBase64String(new byte[256]);

            Assert.Throws<LicenseException>(() => svc.Activate(code));
            // A refused code must leave the stored state alone: a fresh service still reports
            // TRIAL.
            Assert.Equal(LicenseStatus.TRIAL, Service().Status().Status);
        }

        [Fact]
        public void ForgedResetCodeIsRefused()
        {
            LicenseService svc = Service();
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                new JObject { ["machineCode"] = svc.MachineCode(), ["kind"] = "RESET" }.ToString()));
            // A reset code goes through the same kind of check: a correct machine code without a
            // real signature is refused.
            Assert.Throws<LicenseException>(() => svc.VerifyResetCode(payload + "." + Convert.ToBase64String(new byte[256])));
        }

        [Fact]
        public void RevokeLocksAndLeavesHostOnly()
        {
            // The revocation reason passed in here is expected back verbatim as the snapshot
            // message.
            Service().MarkRevoked("欠费停用");
            LicenseSnapshot s = Service().Status();
            Assert.Equal(LicenseStatus.REVOKED, s.Status);
            Assert.False(s.Usable());
            Assert.Equal("欠费停用", s.Message);
            // Once revoked, only the host itself is counted as a site device.
            Assert.Equal(1, Service().SiteDevicesNow());
        }

        [Fact]
        public void MachineCodeMatchesLoginFormAndComparesLoosely()
        {
            // LoginForm 用 MachineCode.Of(new[]{ 指纹 }) 现算；须与核心按落库指纹算的一致
            string mc = Service().MachineCode();
            // A machine code computed straight from the fingerprint string must equal the one the
            // service derives from the stored fingerprint.
            Assert.Equal(MachineCode.Of(new[] { "machine-id=test-host" }), mc);
            // Same ignores case and separators: the lower-cased code with dashes turned into
            // spaces still matches.
            Assert.True(MachineCode.Same(mc.ToLowerInvariant().Replace("-", " "), mc));
            Assert.False(MachineCode.Same(mc, MachineCode.Of(new[] { "machine-id=other" })));
            // Two empty codes do not count as the same, so two unset machine codes cannot match.
            // An empty fingerprint yields an empty code.
            Assert.False(MachineCode.Same("", ""));
            Assert.Equal("", MachineCode.Of(new[] { "" }));
        }

        [Fact]
        public void DecideRevokesActivatesOrLeaves()
        {
            LicenseInfo trial = new LicenseInfo { Status = "TRIAL" };
            LicenseInfo licensed = new LicenseInfo { Status = "LICENSED", ExpireAt = "2027-01-31" };
            RemoteLicenseInfo approved = new RemoteLicenseInfo { Status = "APPROVED", LicenseCode = "x.y", Kind = "DATED", ExpireAt = "2027-01-31" };

            // A licensed till whose remote record is REVOKED gets REVOKE. A till already revoked
            // does not get it again.
            Assert.Equal("REVOKE", LicenseSync.Decide(licensed, new RemoteLicenseInfo { Status = "REVOKED" }));
            Assert.NotEqual("REVOKE", LicenseSync.Decide(new LicenseInfo { Status = "REVOKED" }, new RemoteLicenseInfo { Status = "REVOKED" }));
            // A trial till with an APPROVED remote code activates. A PENDING remote record does
            // not activate it.
            Assert.Equal("ACTIVATE", LicenseSync.Decide(trial, approved));
            Assert.NotEqual("ACTIVATE", LicenseSync.Decide(trial, new RemoteLicenseInfo { Status = "PENDING" }));
            // A licensed till whose remote expiry equals its own does not re-activate. Moving the
            // remote expiry later makes ACTIVATE come back.
            Assert.NotEqual("ACTIVATE", LicenseSync.Decide(licensed, approved));
            approved.ExpireAt = "2028-01-31";
            Assert.Equal("ACTIVATE", LicenseSync.Decide(licensed, approved));
        }

        [Fact]
        public void RefusingLicenseServerRefusesRemoteCallsAndSyncChangesNothing()
        {
            using (CoreHost.StandIn server = new CoreHost.StandIn("license-server", "license_server.py"))
            {
                HttpLicenseRepository repo = new HttpLicenseRepository(new ApiClient("http://127.0.0.1:9", ""));
                Assert.Throws<LicenseException>(() => repo.RemoteStatus(server.Url, "AAAA-BBBB"));
                Assert.Throws<LicenseException>(() => repo.SubmitFeedback(server.Url, "店", "13800138000", "AAAA-BBBB", "打印机不出纸", new List<string>()));
                // A refused remote call makes SyncOnce return false instead of throwing.
                Assert.False(LicenseSync.SyncOnce(repo, new LicenseInfo { ServerUrl = server.Url, MachineCode = "AAAA-BBBB", Status = "TRIAL" }));
            }
        }
    }
}
