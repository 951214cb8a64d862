/*
 * Starts one in-process core for a test class and gives tests a logged-in API client and an
 * in-memory record of every printer job. The constructor builds AppHostOptions with a fresh temp
 * folder and a loopback port from FreePort. It swaps every printer channel for a Capture that
 * appends to Printed under a lock, then logs in as admin. Login moves the client from the host's
 * service token to a session token, so later calls carry that user's rights until Login runs
 * again. Get, Post and Ok turn any non-OK result into a failed assertion. Dispose stops the host
 * before deleting its folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Print;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>
    /// The core started as Program starts it (AppHost.Start on a temp data folder, a free loopback port),
    /// with an ApiClient logged in as admin/123456 the way LoginForm does, and every printer channel
    /// captured in memory.
    /// </summary>
    public sealed class CoreHost : IDisposable
    {
        /// <summary>
        /// A GUID-named folder per instance keeps each fixture's database separate; Dispose deletes
        /// it after the host has stopped.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "tvpos-core-" + Guid.NewGuid().ToString("N"));
        public readonly AppHost Host;
        public readonly ApiClient Api;
        /// <summary>
        /// Filled by ApplyLogin from the login response; Login copies its Token into Api.
        /// </summary>
        public readonly Session Session = new Session();
        /// <summary>Bytes sent to each printer name (receipt, label, kitchen), in order.</summary>
        public readonly List<KeyValuePair<string, byte[]>> Printed = new List<KeyValuePair<string, byte[]>>();

        public CoreHost()
        {
            // Cloud is off and the device probe and printer list are fixed values. Both channel
            // factories return Capture objects; kitchen channels are named "kitchen:" plus the
            // printer's Name, so tests can tell them from receipt and label jobs.
            Host = AppHost.Start(new AppHostOptions
            {
                DataDir = Dir,
                Port = FreePort(),
                CloudEnabled = false,
                AutoBackupEnabled = true,
                DevicePartsProbe = () => "core-host-test",
                InstalledPrinters = new List<string>(),
                ChannelFactory = name => new Capture(this, name),
                KitchenChannelFactory = p => new Capture(this, "kitchen:" + p.Name)
            });
            // The client starts on the host's service token, which is the token the login route is
            // called with.
            Api = new ApiClient(Host.BaseUrl, Host.MachineCode) { Token = Host.ServiceToken };
            Login("admin", "123456");
        }

        /// <summary>Logs in as LoginForm does and switches the client to the session token.</summary>
        public void Login(string user, string password)
        {
            // Resetting to the service token first means a second Login, as the cashier test does,
            // is not sent with the previous user's session token.
            Api.Token = Host.ServiceToken;
            JObject data = (JObject)Ok(Api.Post("/api/auth/login", new JObject { ["username"] = user, ["password"] = password }));
            Session.ApplyLogin(data);
            Api.Token = Session.Token;
        }

        public JToken Get(string path) { return Ok(Api.Get(path)); }

        public JToken Post(string path, JObject body) { return Ok(Api.Post(path, body ?? new JObject())); }

        /// <summary>
        /// Fails the test with "code message" when the call was not OK; otherwise returns only the
        /// Data part of the result.
        /// </summary>
        public static JToken Ok(ApiResult r)
        {
            Assert.True(r.Ok, r.Code + " " + r.Message);
            return r.Data;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port; the listener is stopped at once so
            // the host can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            Host.Dispose();
            // IO and access errors are ignored, leaving the folder behind instead of failing the
            // run.
            try { Directory.Delete(Dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>A python stand-in from stubs/NAME/ (python3, 127.0.0.1, free port); its request log is kept; killed on Dispose.</summary>
        public sealed class StandIn : IDisposable
        {
            private readonly Process _p;
            private readonly StringBuilder _log = new StringBuilder();
            public readonly string Url;

            public StandIn(string name, string file, string args = "")
            {
                // Walks up from the test binary folder until stubs/name/file exists, so the script
                // is found however deep the build output sits.
                string dir = AppDomain.CurrentDomain.BaseDirectory, script = null;
                while (dir != null && script == null)
                {
                    string p = Path.Combine(dir, "stubs", name, file);
                    if (File.Exists(p)) script = p;
                    dir = Path.GetDirectoryName(dir);
                }
                Assert.NotNull(script);
                // The script is asked for port 0; stderr is collected into the log asynchronously,
                // while stdout must announce the URL on its first line.
                _p = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" --port 0 " + args)
                {
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
                });
                _p.ErrorDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
                _p.BeginErrorReadLine();
                string line = _p.StandardOutput.ReadLine() ?? "";
                Url = line.Substring(line.IndexOf("http://", StringComparison.Ordinal)).Trim();
            }

            public string Log { get { lock (_log) return _log.ToString(); } }

            public void Dispose()
            {
                // Kill can throw when the process has already exited; the wait is capped at five
                // seconds before the handle is released.
                try { _p.Kill(); } catch (Exception) { }
                _p.WaitForExit(5000);
                _p.Dispose();
            }
        }

        /// <summary>
        /// Replaces every real printer channel: Send records the channel name and the bytes in the
        /// owner's Printed list.
        /// </summary>
        private sealed class Capture : IPrinterChannel
        {
            private readonly CoreHost _owner;
            private readonly string _name;

            public Capture(CoreHost owner, string name) { _owner = owner; _name = name; }

            public void Send(byte[] data)
            {
                // Sends can come from host threads; tests take the same lock when clearing or
                // reading Printed.
                lock (_owner.Printed) _owner.Printed.Add(new KeyValuePair<string, byte[]>(_name, data));
            }
        }
    }
}
