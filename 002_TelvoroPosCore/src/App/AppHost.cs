/*
 * Starts and owns the desktop POS runtime. Start opens {dataDir}/pos.db, initialises it and
 * derives a machine code. What it does next depends on the stored app mode. A SINGLE or MASTER
 * host starts the local API on a port chosen through PortGuard. A SLAVE starts no server and only
 * resolves a master URL. Start then assembles the printer service and sets static hooks that
 * capture this host. It may also start the discovery responder and the cloud relay. Port and
 * BaseUrl change later through RestartLocalServer and RebindSlave. Dispose releases backup,
 * discovery, relay and server, and closes the database last.
 */
using System;
using System.IO;
using Telvoro.Pos.Core.Cloud;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Http;
using Telvoro.Pos.Core.Print;

namespace Telvoro.Pos.Core.App
{
    /// <summary>
    /// 桌面端的启动宿主：打开数据库、启动本机 API，并组装打印、主机发现与云中继。
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        public string DataDir { get; }

        public string DbPath { get; }

        /// <summary>API 实际监听的 TCP 端口。</summary>
        public int Port { get; private set; }

        public string ServiceToken { get; }

        /// <summary>API 的根地址（本机访问用 127.0.0.1）。</summary>
        public string BaseUrl { get; private set; }

        /// <summary>
        /// 副机把 BaseUrl 改成主机地址（自动发现后由 App 调）。
        /// </summary>
        public void RebindSlave(string url)
        {
            // No validation is done. ModeBadge and the license refresh hook read BaseUrl when they
            // run, so they follow the new address.
            BaseUrl = url;
        }
        /// <summary>
        /// The database manager is disposed last in Dispose, after everything that might still use
        /// it.
        /// </summary>
        private readonly DbManager _db;
        private ApiServer _server;
        private MasterResponder _discovery;

        /// <summary>
        /// Private, so Start is the only way to build a host. A null machine code or master code
        /// becomes "", and a null mode becomes "SINGLE".
        /// </summary>
        private AppHost(string dataDir, string dbPath, int port,
                        string serviceToken, ApiServer server, DbManager db,
                        PrinterService printer, string apiBaseUrl,
                        string machineCode, string masterMc, string mode)
        {
            DataDir = dataDir;
            DbPath = dbPath;
            Port = port;
            ServiceToken = serviceToken;
            Server = server;
            _db = db;
            Printer = printer;
            BaseUrl = apiBaseUrl;
            MachineCode = machineCode ?? "";
            MasterMc = masterMc ?? "";
            Mode = mode ?? "SINGLE";
        }

        /// <summary>
        /// 单/主机：关掉旧 HttpListener、用当前 port 重新 start（用于保存系统设置里改监听地址 / 端口后立刻生效）。
        /// 副机、没有 server 或重启失败时返回 null。
        /// </summary>
        public string RestartLocalServer()
        {
            // A slave was built without a server, so there is nothing to restart.
            if (Server == null || IsSlave) return null;
            int prev = Port;
            // Stop errors are ignored so that the restart is still attempted on a listener that
            // may be half-closed.
            try { Server.Stop(); } catch (Exception) { }
            try
            {
                // A fresh RunConfig reads the listen address saved just before, which is what
                // makes a settings change take effect.
                RunConfig cfg = new RunConfig(_db.Db());
                // The port search starts from the previous port and goes through the same
                // PortGuard call that Start uses.
                int newPort = PortGuard.StartWithFallback(
                    (listenAddress, candidate) => Server.Start(listenAddress, candidate),
                    cfg.ListenAddress(), prev, 100);
                // The port is saved only when it moved, so the next launch tries the port that
                // actually worked.
                if (newPort != prev)
                {
                    // 持久化实际监听端口
                    try { cfg.SaveRun(cfg.AppMode(), cfg.MasterIp(), newPort); } catch (Exception) { }
                }
                Port = newPort;
                // A local host is always reached through loopback, whatever listen address the
                // server bound.
                BaseUrl = "http://127.0.0.1:" + newPort;
                // Discovery advertises the port, so in MASTER mode the responder is replaced to
                // announce the new one.
                if ("MASTER".Equals(Mode))
                {
                    // 端口可能变了，重启发现响应
                    if (_discovery != null) { try { _discovery.Dispose(); } catch (Exception) { } _discovery = null; }
                    StartDiscovery(newPort, MachineCode);
                }
                // The relay is built with the API URL baked in, so it is recreated only if it was
                // running and only with the new port.
                if (_cloud != null)
                {
                    try { _cloud.Dispose(); } catch (Exception) { }
                    _cloud = null;
                    StartCloud(_db, newPort);
                }
                // Any exception in the restart sequence returns null instead of an address.
                return BaseUrl;
            }
            catch (Exception) { return null; }
        }

        public string MachineCode { get; }

        /// <summary>副机记录的主机机器码（保存系统设置时保留）。</summary>
        public string MasterMc { get; }

        /// <summary>SINGLE / MASTER / SLAVE</summary>
        public string Mode { get; }

        /// <summary>
        /// This is an exact, case-sensitive match, so "slave" in lower case counts as not being a
        /// slave.
        /// </summary>
        public bool IsSlave => "SLAVE".Equals(Mode);

        /// <summary>窗口角标。</summary>
        public string ModeBadge
        {
            get
            {
                if (IsSlave)
                {
                    return BaseUrl != null ? "副机 → " + BaseUrl.Replace("http://", "")
                                           : "副机（未连接主机）";
                }
                if ("MASTER".Equals(Mode)) return "主机";
                return "单机";
            }
        }

        public ApiServer Server { get; }

        /// <summary>API 只能退到仅本机监听时为 true。</summary>
        public bool HostListenFallback => Server != null && Server.LocalOnlyFallback;
        public PrinterService Printer { get; }
        private RelayClient _cloud;

        /// <summary>自动备份服务；副机或未启用时为 null。</summary>
        private AutoBackupService _backup;
        public AutoBackupService AutoBackup => _backup;

        /// <summary>启动宿主；SQLite 库路径 = {dataDir}/pos.db。</summary>
        public static AppHost Start(AppHostOptions options)
        {
            if (options == null) throw new ArgumentNullException("options");
            if (string.IsNullOrWhiteSpace(options.DataDir))
                throw new ArgumentException("DataDir 不能为空", "options");
            // A relative DataDir is resolved against the current directory, and the directory is
            // created if it is missing.
            string dataDir = System.IO.Path.GetFullPath(options.DataDir);
            Directory.CreateDirectory(dataDir);
            string dbPath = System.IO.Path.Combine(dataDir, "pos.db");

            // The database is opened before the try block. In the catch, it is disposed directly
            // when no manager took ownership of it, and otherwise through the manager.
            SqliteDatabase db = SqliteDatabase.Open(dbPath);
            DbManager manager = null;
            ApiServer server = null;
            AutoBackupService backup = null;
            try
            {
                manager = new DbManager(db);
                manager.Init();

                // 机器码：库里还没有设备指纹时先采集落库（可由选项注入探针）。
                string machineCode = "";
                // Any failure while deriving the machine code leaves it as "", and startup goes
                // on.
                try
                {
                    License.LicenseService license = new License.LicenseService(
                        new DbKvStore(manager),
                        () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    // The fingerprint is collected only once, when no stored device parts exist.
                    // Later launches reuse the stored value.
                    if (string.IsNullOrEmpty(license.Get("license_device_parts")))
                    {
                        Func<string> probe = options.DevicePartsProbe
                            ?? new Func<string>(() => Telvoro.Pos.Core.License.WindowsFingerprint.Collect());
                        license.EnsureDeviceParts(probe());
                    }
                    machineCode = license.MachineCode();
                } catch (Exception) { /* 计算失败回退空串，启动不因此失败 */ }

                RunConfig runCfg = new RunConfig(db);
                TokenStore tokenStore = new TokenStore(
                    null,
                    () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                bool isSlave = "SLAVE".Equals(runCfg.AppMode());
                int port;
                string apiBaseUrl;
                // A slave starts no API server. Its port comes from config and is used only as
                // part of the host description.
                if (isSlave)
                {
                    port = runCfg.Port();
                    apiBaseUrl = ResolveSlaveTarget(runCfg);
                }
                else
                {
                    server = new ApiServer(runCfg, manager, tokenStore);
                    server.SetDataDir(dataDir);
                    // A positive options.Port overrides the stored port. Zero or a negative value
                    // uses the configured one.
                    int defaultPort = options.Port > 0 ? options.Port : runCfg.Port();
                    port = PortGuard.StartWithFallback(
                        (listenAddress, candidate) => server.Start(listenAddress, candidate),
                        runCfg.ListenAddress(), defaultPort, 100);
                    if (port != defaultPort)
                    {
                        // 持久化实际监听端口
                        try { runCfg.SaveRun(runCfg.AppMode(), runCfg.MasterIp(), port); } catch (Exception) { }
                    }
                    apiBaseUrl = "http://127.0.0.1:" + port;
                }
                // Backup is skipped for slaves. A constructor failure leaves it null and does not
                // abort startup.
                if (options.AutoBackupEnabled && !isSlave)
                {
                    try { backup = new AutoBackupService(manager.Db(), dataDir); }
                    catch (Exception) { backup = null; /* 备份服务不影响主流程 */ }
                }

                // 组装打印服务：配置、商品分类与当前行业都从本机读取。
                PrinterService bootAssembledPrinter = PrintBootstrap.Assemble(
                    options.InstalledPrinters ?? PrinterDiscovery.InstalledPrinters(),
                    key =>
                    {
                        // These lookups query the database on each call, so the printer service
                        // sees config and goods changes made after startup.
                        object v = db.Scalar("SELECT value FROM config WHERE key = ?", key);
                        return v != null ? v.ToString() : null;
                    },
                    barcode =>
                    {
                        object v = db.Scalar("SELECT category FROM goods WHERE barcode = ?", barcode);
                        return v != null ? v.ToString() : null;
                    },
                    options.ChannelFactory,
                    options.KitchenChannelFactory,
                    () =>
                    {
                        // ui.json is read again on each call. A missing or bad file yields a null
                        // industry.
                        UiPrefs prefs = new UiPrefs(dataDir);
                        prefs.Load();
                        return prefs.Industry;
                    });

                // The host is built only after every required part has started. Failures past this
                // point are in try blocks or hooks that do not undo startup.
                AppHost host = new AppHost(dataDir, dbPath, port, tokenStore.ServiceToken,
                                           server, manager, bootAssembledPrinter, apiBaseUrl, machineCode,
                                           runCfg.MasterMc(), runCfg.AppMode());
                host._backup = backup;

                // 本机打印代理据此判断本机是否副机。
                LocalPrint.SelfProvider = () => host.IsSlave;

                // 授权守护的刷新钩子（GET /api/license/refresh）：后台向注册机同步一次本机授权。
                ApiServer.LicenseRefreshTrigger = () => System.Threading.Tasks.Task.Run(() =>
                {
                    // host.BaseUrl is read when the hook runs, so after RebindSlave the sync
                    // targets the master. Only SyncOnce failures are swallowed.
                    License.HttpLicenseRepository repo = new License.HttpLicenseRepository(
                        new ApiClient(host.BaseUrl, host.MachineCode) { Token = host.ServiceToken });
                    try { License.LicenseSync.SyncOnce(repo, repo.Status()); } catch (Exception) { }
                });

                // 主机自动发现响应：让副机能找到它。
                if (runCfg.ServerEnabled() && "MASTER".Equals(runCfg.AppMode()))
                {
                    // Discovery runs only when the server is enabled and the stored mode is
                    // MASTER. Its own start failure just leaves it off.
                    host.StartDiscovery(port, machineCode);
                }

                // 云中继
                if (options.CloudEnabled && runCfg.ServerEnabled())
                {
                    // The relay needs both the option and the stored server switch. A failure
                    // inside StartCloud leaves _cloud null.
                    host.StartCloud(manager, port);
                }

                return host;
            }
            catch
            {
                // 启动失败时按逆序释放已建的资源，吞掉释放自身的异常。
                if (backup != null) { try { backup.Dispose(); } catch (Exception) { } }
                // The server is disposed before the database, matching the reverse of creation
                // order.
                if (server != null) { try { server.Dispose(); } catch (Exception) { } }
                if (manager != null) { try { manager.Dispose(); } catch (Exception) { } } else { try { db.Dispose(); } catch (Exception) { } }
                // A bare throw rethrows the original exception with its stack trace, after
                // cleanup.
                throw;
            }
        }

        // ---- 主机发现 ----

        private void StartDiscovery(int port, string machineCode)
        {
            // A responder failure is swallowed, so a master still runs without being discoverable.
            try { _discovery = MasterResponder.Start(port, machineCode); }
            catch (Exception) { _discovery = null; }
        }

        /// <summary>
        /// 副机启动时找主机：先用保存的主机 IP，否则按保存的主机机器码查找主机并记下。
        /// </summary>
        private static string ResolveSlaveTarget(RunConfig config)
        {
            string ip = config.MasterIp();
            if (ip.Length > 0)
            {
                return "http://" + ip + ":" + config.Port();
            }
            string expectedMc = config.MasterMc();
            // Startup blocks until FindBlocking returns. A found master is saved with its IP, port
            // and machine code, so later launches skip the search.
            MasterClient.HostInfo info = MasterClient.FindBlocking(900, expectedMc);
            if (info != null)
            {
                try { config.SaveMasterHost(info.Ip, info.Port, info.MachineCode); }
                catch (Exception) { }
                return "http://" + info.Ip + ":" + info.Port;
            }
            return null; // 还没连上主机 → 副机提示"等待主机启动"
        }

        /// <summary>本机直连 DB 的运行配置。</summary>
        public RunConfig LocalRun
        {
            // Each access builds a new RunConfig over the live database and caches nothing.
            get { return new RunConfig(_db.Db()); }
        }

        public string LocalConfig(string key, string def)
        {
            object v = _db.Db().Scalar("SELECT value FROM config WHERE key = ?", key);
            return v != null ? v.ToString() : def;
        }

        public void SaveLocalConfig(string key, string value)
        {
            // INSERT OR REPLACE acts as an upsert on the key, and a null value is stored as "".
            _db.Db().Exec("INSERT OR REPLACE INTO config(key, value) VALUES(?, ?)",
                key, value ?? "");
        }

        /// <summary>DB 写完后让本机 HTTP 打印链路立刻读到新配置。</summary>
        public void ResyncLocalPrinter()
        {
            // Missing keys reach the bridge as "" rather than null.
            DeviceConfigBridge.SyncWith(k => LocalConfig(k, ""));
        }

        /// <summary>以本机 API 启动云中继；起不来不影响本机。</summary>
        private void StartCloud(DbManager manager, int port)
        {
            try
            {
                // The license service is created once. The identity delegate reads shop name,
                // phone and device parts whenever the relay asks, so later edits are picked up.
                License.LicenseService license = new License.LicenseService(
                    new DbKvStore(manager),
                    () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                _cloud = new RelayClient(
                    () => CloudSettings.Load(new DbKvStore(manager)),
                    () => new CloudIdentity(
                        license.MachineCode(),
                        license.Get("license_shop_name"),
                        license.Get("license_phone"),
                        WinVersion.Name,
                        "Windows " + System.Environment.OSVersion.Version,
                        license.Get("license_device_parts")),
                    "http://127.0.0.1:" + port,
                    null);
                // Any exception from building or starting the relay leaves _cloud null, and the
                // local API keeps running.
                _cloud.Start();
            }
            catch (Exception)
            {
                _cloud = null;
            }
        }

        public void Dispose()
        {
            // Each optional part is disposed with its own exceptions swallowed and its field
            // cleared, so calling Dispose twice skips them.
            if (_backup != null) { try { _backup.Dispose(); } catch (Exception) { } _backup = null; }
            if (_discovery != null) { try { _discovery.Dispose(); } catch (Exception) { } _discovery = null; }
            if (_cloud != null) { try { _cloud.Dispose(); } catch (Exception) { } _cloud = null; }
            // The finally block closes the database even when disposing the server throws.
            try { if (Server != null) Server.Dispose(); }
            finally { _db.Dispose(); }
        }
    }
}
