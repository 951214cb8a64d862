/*
 * Tests how main and secondary tills find and trust each other. A UDP discovery responder and the
 * client-side parsing and matching of its replies are checked. So are the slot table that limits
 * how many devices may use a main, moving to the next port when the saved one is taken, and a
 * secondary whose saved main address sends its API calls to a running main. Each till is a real
 * AppHost in its own subfolder; its mode, main address and port are written to its database before
 * it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Http;
using Telvoro.Pos.Core.License;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>
    /// Main and secondary tills: the discovery messages (unicast on loopback only, no broadcast),
    /// machine-code matching, device slots, port fallback, and a secondary logging in through a main.
    /// </summary>
    public class MasterSlaveTests : IDisposable
    {
        /// <summary>
        /// One root folder per test instance, holding every till folder; it is removed in Dispose.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tvpos-ms-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Only I/O and access errors are ignored, so a folder still locked by a till does not
            // fail the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>Writes the run config as the settings form does (RunConfig.SaveRun) before the till starts.</summary>
        private string TillDir(string name, string mode, string masterIp, int port)
        {
            string dir = Path.Combine(_dir, name);
            Directory.CreateDirectory(dir);
            // The database is disposed at the end of this block, before the till opens the same
            // file.
            using (var m = new DbManager(SqliteDatabase.Open(Path.Combine(dir, "pos.db"))))
            {
                m.Init();
                new RunConfig(m.Db()).SaveRun(mode, masterIp, port);
            }
            return dir;
        }

        /// <summary>Started as Program starts it (no port in the options: the saved port is used).</summary>
        private static AppHost Start(string dir, string parts)
        {
            // Each till gets a fixed device-parts string, so the two tills in one test have
            // different machine codes. The empty printer list keeps real printers out of the run.
            return AppHost.Start(new AppHostOptions
            {
                DataDir = dir,
                CloudEnabled = false,
                DevicePartsProbe = () => parts,
                InstalledPrinters = new List<string>()
            });
        }

        /// <summary>Sends one probe to 127.0.0.1:port and collects the replies for a short while.</summary>
        private static List<string> Probe(int port, string message, int waitMs)
        {
            var got = new List<string>();
            using (var u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // On timeout, Receive throws a SocketException, which ends the collection loop.
                u.Client.ReceiveTimeout = waitMs;
                byte[] q = Encoding.UTF8.GetBytes(message);
                u.Send(q, q.Length, new IPEndPoint(IPAddress.Loopback, port));
                try
                {
                    // Stops after two replies, the most the responder sends to a single query.
                    while (got.Count < 2)
                    {
                        IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        got.Add(Encoding.UTF8.GetString(u.Receive(ref from)));
                    }
                }
                catch (SocketException) { }
            }
            return got;
        }

        [Fact]
        public void Responder_AnswersOnlyTheProbe_V1ThenV2_ClientParsesBoth()
        {
            // 18090 is the API port advertised in the replies. The machine code is given with
            // spaces around it and comes back trimmed.
            using (MasterResponder r = MasterResponder.Start(18090, " ab12-cd34 ", 0))
            {
                // A message other than the query gets no reply at all: the list is empty after 300
                // ms.
                Assert.Empty(Probe(r.BoundPort, "HELLO", 300));
                // The query is padded with a space and a newline, yet still answered, so the
                // responder trims what it receives.
                List<string> got = Probe(r.BoundPort, " " + MasterClient.Query + "\n", 2000);
                Assert.Equal(new[] { "QD-POS-MASTER/1 18090", "QD-POS-MASTER/2 18090 ab12-cd34" }, got);
                // The v1 reply carries only the port, so its machine code parses as null.
                MasterClient.HostReply v1 = MasterClient.ParseReply(got[0]);
                MasterClient.HostReply v2 = MasterClient.ParseReply(got[1]);
                Assert.Equal(18090, v1.Port);
                Assert.Null(v1.MachineCode);
                Assert.Equal(18090, v2.Port);
                Assert.Equal("ab12-cd34", v2.MachineCode);
            }
        }

        [Fact]
        public void ParseReply_RejectsBadReplies_Acceptable_MatchesBoundMachineCode()
        {
            // Refused: a v2 reply without a machine code, ports 0 and 65536 (outside 1–65535), and
            // a message that is not a reply.
            Assert.Null(MasterClient.ParseReply("QD-POS-MASTER/2 18080"));
            Assert.Null(MasterClient.ParseReply("QD-POS-MASTER/1 0"));
            Assert.Null(MasterClient.ParseReply("QD-POS-MASTER/1 65536"));
            Assert.Null(MasterClient.ParseReply("QD-POS-WHOIS/1"));

            // With no machine code bound (blank), a reply without one is accepted. Codes match
            // ignoring case and dashes. Once a code is bound, a reply without a code is refused.
            Assert.True(MasterClient.Acceptable(null, " "));
            Assert.True(MasterClient.Acceptable("ab12-cd34", "AB12CD34"));
            Assert.False(MasterClient.Acceptable("ab12-cd35", "AB12CD34"));
            Assert.False(MasterClient.Acceptable(null, "AB12CD34"));
        }

        [Fact]
        public void DeviceSlots_KeepOneForTheMain_ExpireAfterFiveMinutes()
        {
            long now = 0;
            var slots = new DeviceSlots(() => now);
            // With a limit of 2 and a slot kept for the main, the first remote address takes the
            // only free slot and the second is denied.
            Assert.Equal(DeviceSlots.Outcome.Claimed, slots.Handle(DeviceSlots.KeyOf("10.0.0.2", ""), true, 2));
            Assert.Equal(DeviceSlots.Outcome.Denied, slots.Handle(DeviceSlots.KeyOf("10.0.0.3", ""), true, 2));
            // With false nothing is claimed: an unknown key is skipped and a known one is only
            // refreshed.
            Assert.Equal(DeviceSlots.Outcome.Skip, slots.Handle(DeviceSlots.KeyOf("10.0.0.3", ""), false, 2));
            Assert.Equal(DeviceSlots.Outcome.Touched, slots.Handle(DeviceSlots.KeyOf("10.0.0.2", ""), false, 2));

            // TimeoutMs + 1 after the last touch at 0, the first device's slot has expired, so the
            // second device can now claim it.
            now = DeviceSlots.TimeoutMs + 1;
            Assert.Equal(DeviceSlots.Outcome.Claimed, slots.Handle(DeviceSlots.KeyOf("10.0.0.3", " mc1 "), true, 2));
            // A key with a machine code becomes "mc:" plus the trimmed code rather than the IP.
            // The expired entry is gone from the snapshot.
            Assert.Equal(new[] { "mc:mc1" }, new List<string>(slots.Snapshot().Keys));
        }

        [Fact]
        public void PortTaken_MovesToNextPort_AndSavesIt()
        {
            // Holds an OS-chosen port for the whole test so the till's saved port is already taken
            // when it starts.
            var hold = new TcpListener(IPAddress.Loopback, 0);
            hold.Start();
            try
            {
                int taken = ((IPEndPoint)hold.LocalEndpoint).Port;
                using (AppHost host = Start(TillDir("single", RunConfig.ModeSingle, "", taken), "ms-single"))
                {
                    Assert.NotEqual(taken, host.Port);
                    // The port actually used is written back to the run config, so the next start
                    // tries it first.
                    Assert.Equal(host.Port, host.LocalRun.Port());
                    Assert.Equal("http://127.0.0.1:" + host.Port, host.BaseUrl);
                }
            }
            finally { hold.Stop(); }
        }

        [Fact]
        public void Secondary_WithSavedMasterIp_LogsInThroughTheMain()
        {
            // Both tills share this port: the main serves on it, and the secondary saves it as the
            // main's port.
            int port = CoreHost.FreePort();
            // The secondary starts first (a saved IP needs no main yet), so the main's start sets the
            // static LocalPrint hook last, as a non-secondary.
            using (AppHost secondary = Start(TillDir("secondary", RunConfig.ModeSlave, "127.0.0.1", port), "ms-secondary"))
            using (AppHost main = Start(TillDir("main", RunConfig.ModeMaster, "", port), "ms-main"))
            {
                // The main's discovery responder advertises its API port and machine code.
                List<string> replies = Probe(MasterResponder.DiscoverPort, MasterClient.Query, 2000);
                // The first reply is v1 and the second is v2, which carries the machine code that
                // must match the main's.
                Assert.Equal(2, replies.Count);
                MasterClient.HostReply v2 = MasterClient.ParseReply(replies[1]);
                Assert.Equal(port, v2.Port);
                Assert.True(MasterClient.Acceptable(v2.MachineCode, main.MachineCode));

                Assert.True(secondary.IsSlave);
                // The secondary runs no server of its own; its BaseUrl is the saved main address
                // and port.
                Assert.Null(secondary.Server);
                Assert.Equal("http://127.0.0.1:" + port, secondary.BaseUrl);
                var api = new ApiClient(secondary.BaseUrl, secondary.MachineCode) { Token = secondary.ServiceToken };
                // The login uses the secondary's machine code and service token but is answered by
                // the main.
                JToken login = CoreHost.Ok(api.Post("/api/auth/login", new JObject { ["username"] = "admin", ["password"] = "123456" }));
                api.Token = (string)login["token"];
                // The health reply reports MASTER mode, which shows the request was answered by
                // the main.
                Assert.Equal("MASTER", (string)CoreHost.Ok(api.Get("/api/health"))["mode"]);
                // Loopback traffic takes no device slot.
                Assert.Equal(0, (int)CoreHost.Ok(api.Get("/api/device/online"))["online"]);
            }
        }
    }
}
