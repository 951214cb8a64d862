/*
 * Serves the POS HTTP API from an embedded HttpListener. Start binds the configured host and port,
 * falling back through ListenFallback, then runs a background accept loop that hands each request
 * to the thread pool. For each request the static site dispatcher is tried first. If it does not
 * answer, DoServe checks the relay signature and token, matches a route, applies the loopback-only
 * admin gate and the device-slot limit, then calls the handler, and the result or ApiException is
 * written as a JSON envelope. Handlers all share one ApiContext built in the constructor and use
 * the static helpers at the bottom for login, permission, config and audit.
 */
using System;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.License;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 嵌入式 HTTP 接口服务：用 HttpListener() + Prefixes.Add + Start 绑定监听。
    ///
    /// 路由族：
    ///   系统     health
    ///   鉴权     auth · role · user
    ///   配置     config · operationlog · settings
    ///   商品域   goods · spec · addon · combo · card · stock · expiry
    ///   收银域   sale · sale/hang · purchase/refund
    ///   会员域   member · paymethod · supplier
    ///   报表域   reports/* · report/*
    ///   运维域   backup · data · device · ai · license · upgrade · pay
    ///
    /// 鉴权：token header = <c>x-auth-token</c>；公开路径免 token；管理路径（备份 / 授权 / 账号 / 设置）只允许本机调用；
    /// 远程设备按授权设备数占槽。
    /// </summary>
    public class ApiServer : IDisposable
    {
        /// <summary>token 请求头名。</summary>
        public const string HeaderToken = "x-auth-token";

        /// <summary>设备机器码请求头。</summary>
        public const string HeaderDeviceMc = "x-device-mc";
        /// <summary>
        /// Every handler receives this same context: the database, token store and run config, plus
        /// the license key, device slots and data directory that are set after construction.
        /// </summary>
        private readonly ApiContext _ctx;
        /// <summary>
        /// Routes are added only while RegisterRoutes runs in the constructor. After that the table
        /// is only read, by Match on pool threads.
        /// </summary>
        private readonly Router _router = new Router();

        /// <summary>
        /// Assigned only after a listener has started successfully, and set back to null by Stop.
        /// The accept loop reads it to block for the next request.
        /// </summary>
        private HttpListener _listener;
        private Thread _acceptThread;
        /// <summary>
        /// Volatile so that the false written by Stop on one thread is seen by the accept loop
        /// running on another.
        /// </summary>
        private volatile bool _running;

        /// <summary>授权守护的进程内刷新触发钩子（默认 <c>null</c>）。</summary>
        internal static Action LicenseRefreshTrigger;

        /// <summary>
        /// <c>true</c> 表示监听地址绑定失败、已自动回落到本机绑定。
        /// </summary>
        public bool LocalOnlyFallback
        {
            // Holds the boolean that ListenFallback.Bind returns during Start. It stays false
            // until Start has run.
            get;
            private set;
        }

        /// <summary>按启动配置构造（使用内置授权公钥）。</summary>
        public ApiServer(RunConfig config, DbManager db, TokenStore tokens)
            : this(config, db, tokens, "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA1fkkWyXWqVdGt6iik60eIhasM+00plv6tW/xWMa8QXK1efL1aDYwKpuKUsUWaekLrGdrMEncHom5Wq215hdV1xrwleAKDPWOgTwdA8B2+FmkWkJQfpmSnyAuQtpUecM16MAZcLd+Ec7ljlg3od+6DAoGrFE85A31JBngJhZQ7LpHXIADxgQhylxR1swlkSWRstNzPfyg9+mtB0FEj0PCq0Z32WxNeLTsAW8GOoj9JTUvsBQnbEVxrw8pOeyq50upzPYxmvKf3HZOowMBzz9nyDLnnYQPavoIJeP1i7u0bAAYULcmk/NycOiuFkKdDu2PDJtpC7URH8dRKbP+1ve87QIDAQAB")
        {
        }

        /// <summary>按启动配置 + 授权公钥构造。</summary>
        public ApiServer(RunConfig config, DbManager db, TokenStore tokens, string licensePublicKeyB64)
        {
            // The context is built first because RegisterRoutes and DeviceConfigBridge.Sync both
            // work against it.
            _ctx = new ApiContext(db, tokens, config);
            // Stored on the context so that LicenseServiceOf can build a license service from it
            // on every device-limit check.
            _ctx.LicensePublicKeyB64 = licensePublicKeyB64;
            // The route table is filled here, so it is complete before Start can accept any
            // traffic.
            RegisterRoutes();
            // 设备配置同步
            DeviceConfigBridge.Sync(_ctx);
        }

        /// <summary>
        /// 注入设备终端槽（<see cref="DeviceSlots"/>）。
        /// </summary>
        public void SetDeviceSlots(DeviceSlots slots)
        {
            // EnforceDeviceSlot dereferences this whenever a remote, non-public request arrives
            // and the license reports a device limit of 1 or more. It should be set before Start.
            _ctx.DeviceSlots = slots;
        }

        /// <summary>The 设置DATA目录 operation.</summary>
        public void SetDataDir(string dataDir)
        {
            // The health route loads UiPrefs from this directory. If it is blank, the industry
            // field is left out of the health response.
            _ctx.DataDir = dataDir;
        }

        /// <summary>The 开始 operation.</summary>
        public void Start()
        {
            // Uses the listen address and port from the run config. Otherwise identical to calling
            // the two-argument overload.
            Start(_ctx.Config.ListenAddress(), _ctx.Config.Port());
        }

        /// <summary>按配置绑定监听地址 + 端口。</summary>
        public void Start(string listenAddress, int port)
        {
            // 空或 0.0.0.0 按通配处理，用 HttpListener 的强通配 "+"；其它地址原样绑定。
            string bindHost = string.IsNullOrEmpty(listenAddress) || "0.0.0.0".Equals(listenAddress) ? "+" : listenAddress;
            // 绑定失败时自动回落本机
            LocalOnlyFallback = ListenFallback.Bind(bindHost, delegate(string host)
            {
                // ListenFallback.Bind calls this once for each host it tries. An exception thrown
                // by BindListener tells Bind that the host could not be bound.
                BindListener(host, port);
            });
            // If starting the thread or the hijack check throws, Stop closes the listener before
            // the exception is rethrown, so a failed Start leaves no open port.
            try
            {
                // Must be set before the thread starts, or AcceptLoop would see false and exit at
                // once.
                _running = true;
                _acceptThread = new Thread(AcceptLoop);
                // A background thread, so a blocked GetContext cannot keep the process alive on
                // exit.
                _acceptThread.IsBackground = true;
                _acceptThread.Name = "qd-api-accept";
                _acceptThread.Start();
                // Runs after the accept loop is live, because the self-request to /api/health has
                // to be answered by this process's own loop.
                VerifyNotHijacked(port);
            }
            catch
            {
                Stop();
                throw;
            }
        }

        /// <summary>
        /// 为 <paramref name="host"/> 构造监听前缀。
        /// 抽出为静态便于单测，无需真起监听。
        /// </summary>
        public static string[] PrefixesFor(string host, int port)
        {
            return new string[] { "http://" + host + ":" + port + "/" };
        }

        private void BindListener(string host, int port)
        {
            // A fresh listener is created for each host attempt, so a failed attempt leaves
            // nothing behind for the next one.
            HttpListener l = new HttpListener();
            foreach (string p in PrefixesFor(host, port))
            {
                l.Prefixes.Add(p);
            }
            try
            {
                // Start throws if the prefix cannot be reserved or the port is taken.
                l.Start();
            }
            catch
            {
                try
                {
                    // Closing releases the failed listener's resources. A second failure during
                    // Close is ignored so the original exception is the one rethrown.
                    l.Close();
                }
                catch (Exception)
                {
                }
                // Rethrown so that ListenFallback sees the failure and can move to the next host.
                throw;
            }
            // The field is assigned only on success, so Stop never touches a half-started
            // listener.
            _listener = l;
        }

        // 端口劫持检测：请求本机 127.0.0.1:port 的 health，
        // 若响应体无本进程 health 签名，说明端口被另一软件占着 → 上抛 PortHijackedException。
        private void VerifyNotHijacked(int port)
        {
            // Always probes over IPv4 loopback, whatever host was bound, because a wildcard or
            // fallback bind still answers there.
            string url = "http://127.0.0.1:" + port + "/api/health";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                // With no proxy, the probe cannot be routed to a system proxy instead of the local
                // port.
                req.Proxy = null;
                // Two-second limits cap the extra time this check adds to startup.
                req.Timeout = 2000;
                req.ReadWriteTimeout = 2000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    string body;
                    using (StreamReader rd = new StreamReader(resp.GetResponseStream()))
                    {
                        body = rd.ReadToEnd();
                    }
                    // A successful status with a body that lacks the health signature means
                    // another program answered on the port.
                    if (!LooksLikeOwnHealth(body))
                    {
                        throw new PortHijackedException(port);
                    }
                }
            }
            catch (PortHijackedException)
            {
                // Rethrown here so the catch-all block below cannot swallow it.
                throw;
            }
            catch (WebException we)
            {
                // With no response at all (refused or timed out) there is no body to judge, so
                // startup continues.
                if (we.Response == null)
                {
                    return; // 连接错误无响应体，放行
                }
                // HttpWebRequest throws WebException for error status codes. Those responses still
                // carry a body, so it is checked the same way.
                string body;
                using (StreamReader rd = new StreamReader(we.Response.GetResponseStream()))
                {
                    body = rd.ReadToEnd();
                }
                if (!LooksLikeOwnHealth(body))
                {
                    throw new PortHijackedException(port);
                }
            }
            catch (Exception)
            {
                // 健康自检是启动加固，不因自检异常阻断启动
            }
        }

        /// <summary>
        /// 响应体是否像本进程 health 签名（即 <c>{"code":"OK","data":{"status":"UP",...}}</c>）。
        /// 非 JSON 或无签名返回 false。
        /// </summary>
        public static bool LooksLikeOwnHealth(string body)
        {
            // Null, empty and whitespace-only bodies fail at once, without parsing.
            if (string.IsNullOrWhiteSpace(body))
            {
                return false;
            }
            try
            {
                // JObject.Parse throws on arrays, scalars and invalid JSON, and the catch turns
                // that into false.
                JObject o = JObject.Parse(body);
                JToken data = o["data"];
                // Ordinal, case-sensitive comparisons. {"code":"OK","data":{"status":"UP"}}
                // returns true. "ok", or a data value that is the string "UP" rather than an
                // object, returns false. Extra fields such as httpStatus and message are ignored.
                return "OK".Equals((string)o["code"], StringComparison.Ordinal)
                    && data != null
                    && data.Type == JTokenType.Object
                    && "UP".Equals((string)data["status"], StringComparison.Ordinal);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The 停止 operation.</summary>
        public void Stop()
        {
            // Cleared first so the accept loop stops. Closing the listener also makes its blocked
            // GetContext throw, which ends the loop.
            _running = false;
            try
            {
                if (_listener != null)
                {
                    // Any exception from Stop or Close is swallowed, so shutdown always reaches
                    // the null assignment below.
                    _listener.Stop();
                    _listener.Close();
                }
            }
            catch (Exception)
            {
            }
            // With the field null, calling Stop or Dispose again skips the listener calls.
            _listener = null;
        }

        /// <summary>The 资源释放 operation.</summary>
        public void Dispose()
        {
            // Dispose just calls Stop, so disposing after an explicit Stop repeats nothing
            // harmful.
            Stop();
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                HttpListenerContext hc;
                try
                {
                    // Blocks until a request arrives, or throws once the listener is stopped or
                    // closed.
                    hc = _listener.GetContext();
                }
                catch (Exception)
                {
                    // Any exception ends the loop, not only the one caused by shutdown. A new loop
                    // only starts through another Start call.
                    break;
                }
                // Each request is handled on a pool thread, so a slow handler does not hold up
                // accepting the next connection.
                ThreadPool.QueueUserWorkItem(HandleContext, hc);
            }
        }

        private void HandleContext(object state)
        {
            HttpListenerContext hc = (HttpListenerContext)state;
            try
            {
                // Front-end pages and static assets are served here. Only paths that TryServe
                // declines reach the API pipeline.
                if (WebHost.TryServe(hc.Request, hc.Response))
                {
                    return; // 已由静态站点分发器响应（前端页面 / 静态资源）
                }
                ApiResponse resp = DoServe(hc);
                // The response's HttpStatus is used both as the HTTP status code and inside the
                // JSON envelope.
                WriteJson(hc, resp.HttpStatus, Serialize(resp));
            }
            catch (ApiException ae)
            {
                // Typed API errors, such as 401, 403, 404 and 400, keep their status and code in
                // the envelope.
                WriteJson(hc, ae.Status, Serialize(ApiResponse.From(ae)));
            }
            catch (Exception ex)
            {
                // Any other exception becomes a 500 SERVER_ERROR whose message includes the
                // exception's own message text.
                WriteJson(hc, 500, Serialize(ApiResponse.Error(500, "SERVER_ERROR", "服务器内部错误：" + ex.Message)));
            }
        }

        /// <summary>鉴权 → 路由 → handler。</summary>
        private ApiResponse DoServe(HttpListenerContext hc)
        {
            HttpListenerRequest request = hc.Request;
            // A missing method counts as GET. The method is uppercased so that, for example,
            // "post" matches routes registered as "POST".
            string method = (request.HttpMethod ?? "GET").ToUpperInvariant();
            // AbsolutePath excludes the query string, so routing, public-path lookup and the admin
            // gate all ignore it.
            string uri = request.Url.AbsolutePath;
            string rawBody = "";
            // Starts as an empty object so handlers can read body keys safely on GET and DELETE,
            // whose bodies are never read.
            JObject jsonBody = new JObject();
            if (method == "POST" || method == "PUT")
            {
                // The raw text is kept because the relay signature is checked against the body
                // exactly as sent.
                rawBody = ReadRawBody(request);
                // A non-empty body that is not a JSON object is rejected with 400 here, before any
                // token check.
                jsonBody = ParseJsonObject(rawBody);
            }

            // 1) 中继内部请求签名校验
            string pathAndQuery = request.Url.Query;
            // Url.Query includes the leading '?'. For example, "/api/merchant-info" with "?a=1" is
            // signed as "/api/merchant-info?a=1".
            string pqForSig = string.IsNullOrEmpty(pathAndQuery) ? uri : uri + pathAndQuery;
            // Computed for every request, but only consulted for the store-profile and
            // merchant-info paths below.
            bool isRelayInternal = RelayInternalAuth.Verify(
                method, pqForSig,
                HeaderOf(request, "x-timestamp"),
                HeaderOf(request, "x-internal-auth"), rawBody);

            // 2) 上游 token
            string token = HeaderOf(request, HeaderToken);
            // 门店资料接口只接受带合法中继签名的请求
            if ("/api/system/store-profile".Equals(uri))
            {
                // For store-profile a valid token is not enough. Only a request with a valid relay
                // signature gets through.
                if (!isRelayInternal)
                {
                    throw ApiException.Unauthorized("无效 token");
                }
            }
            else if (!PublicPaths.Contains(uri) && !_ctx.Tokens.IsValidToken(token))
            {
                // /api/merchant-info 允许带合法中继签名的回源请求免 token
                if (!(isRelayInternal && "/api/merchant-info".Equals(uri)))
                {
                    // Reached when the path is not public and the token is invalid. Merchant-info
                    // is spared when the relay signature is valid. Because this check runs before
                    // route matching, an unknown path without a token gets 401, not 404.
                    throw ApiException.Unauthorized("无效 token");
                }
            }

            // Query parameters are flattened to one value per key (see FlattenQuery).
            IDictionary<string, string> queryParams = FlattenQuery(request);
            // The remote IP drives both the loopback-only admin gate and the device-slot key. It
            // may be null.
            string remote = RemoteIpOf(request);
            IDictionary<string, string> headers = HeaderDict(request);
            ApiRequest req = new ApiRequest(method, uri, queryParams, jsonBody, token, remote, headers);
            Dictionary<string, string> pathParams = new Dictionary<string, string>();
            // Match fills pathParams from template segments, for example "/api/goods/123" gives
            // barcode=123. A null handler means no route matched this method and path.
            ApiHandler handler = _router.Match(method, uri, pathParams);
            if (handler == null)
            {
                // Only authenticated or public requests reach this 404.
                throw ApiException.NotFound("接口不存在: " + method + " " + uri);
            }

            // 3) 管理路径（备份 / 授权 / 账号 / 设置）只允许本机调用
            if (IsAdminPath(uri))
            {
                // GET /api/license/status 为只读状态，任何来源均放行
                if (!("GET".Equals(method) && "/api/license/status".Equals(uri)))
                {
                    // Every other method and path under the admin prefixes must come from
                    // loopback, or it gets 403.
                    RequireLocal(remote);
                }
            }
            // Runs after the admin gate. Admin paths that fail that gate therefore never take a
            // device slot.
            EnforceDeviceSlot(remote, uri, token, req);

            foreach (KeyValuePair<string, string> kv in pathParams)
            {
                // Path parameters are copied in only after all checks pass, and a captured value
                // overwrites any entry with the same key.
                req.PathParams[kv.Key] = kv.Value;
            }
            // Whatever the handler returns or throws is turned into the response by HandleContext.
            return handler(req, _ctx);
        }

        private void RegisterRoutes()
        {
            // 系统
            _router.Add("GET", "/api/health", delegate(ApiRequest req, ApiContext c)
            {
                // The status UP field is what LooksLikeOwnHealth looks for, so the startup hijack
                // check depends on this response.
                JObject info = new JObject();
                info["status"] = "UP";
                info["mode"] = c.Config.AppMode();
                info["port"] = c.Config.Port();
                info["time"] = LicenseService.IsoNow(NowMs());
                try
                {
                    // A database failure is swallowed and goodsCount is left out. Health still
                    // reports UP, so the hijack check does not fail when the DB does.
                    object goodsCount = c.Db.Db().Scalar("SELECT COUNT(*) AS c FROM goods");
                    info["goodsCount"] = goodsCount == null ? 0L : Convert.ToInt64(goodsCount);
                }
                catch (Exception)
                {
                }
                try
                {
                    if (!string.IsNullOrWhiteSpace(c.DataDir))
                    {
                        // UI preferences are loaded from disk on every health call. Any error is
                        // ignored, and a null Industry leaves the field out.
                        App.UiPrefs ui = new App.UiPrefs(c.DataDir);
                        ui.Load();
                        if (ui.Industry != null)
                        {
                            info["industry"] = ui.Industry;
                        }
                    }
                }
                catch (Exception)
                {
                }
                info["os"] = "win";
                // A fixed version string, reported next to the numeric code from WinVersion.
                info["version"] = "1.0.379";
                info["versionCode"] = WinVersion.Code;
                return ApiResponse.Ok(info);
            });
            // 认证与角色账号（auth / role / user）
            _router.Add("POST", "/api/auth/login", AuthHandlers.Login);
            _router.Add("GET", "/api/auth/permissions", AuthHandlers.Permissions);
            _router.Add("POST", "/api/auth/revoke", AuthHandlers.Revoke);
            // License status is public and, for GET, exempt from the loopback gate, so it can be
            // read remotely without a token.
            _router.Add("GET", "/api/license/status", LicenseHandlers.Status);
            // 角色 / 用户账号维护 + 改密
            _router.Add("GET", "/api/role/list", AdminHandlers.RoleList);
            // Role routes are not under an admin prefix, so IsAdminPath does not restrict them to
            // loopback. They still need a valid token.
            _router.Add("POST", "/api/role/update", AdminHandlers.RoleUpdate);
            _router.Add("POST", "/api/role", AdminHandlers.RoleSave);
            _router.Add("DELETE", "/api/role/{name}", AdminHandlers.RoleDelete);
            // Every /api/user route falls under the admin prefix and is loopback-only.
            _router.Add("GET", "/api/user/list", AdminHandlers.UserList);
            _router.Add("POST", "/api/user/status", AdminHandlers.UserStatus);
            _router.Add("POST", "/api/user/update", AdminHandlers.UserUpdate);
            _router.Add("POST", "/api/user/delete", AdminHandlers.UserDelete);
            _router.Add("POST", "/api/user/reset-password", AdminHandlers.UserResetPassword);
            _router.Add("POST", "/api/user", AdminHandlers.UserSave);
            // Change-password sits under /api/auth, so it can be called remotely with a valid
            // token.
            _router.Add("POST", "/api/auth/change-password", AuthHandlers.ChangePassword);
            // 基础配置群（config / operationlog / settings）
            _router.Add("GET", "/api/config", AdminHandlers.ConfigGet);
            _router.Add("POST", "/api/config", AdminHandlers.ConfigSave);
            _router.Add("GET", "/api/config/runtime", AdminHandlers.ConfigRuntime);
            _router.Add("GET", "/api/operationlog/list", AdminHandlers.OperationLogList);
            // All /api/settings routes, for both GET and POST, are loopback-only.
            _router.Add("GET", "/api/settings/config", SettingsHandlers.ConfigGet);
            _router.Add("POST", "/api/settings/mode", SettingsHandlers.Mode);
            _router.Add("POST", "/api/settings/cloud", SettingsHandlers.Cloud);
            _router.Add("POST", "/api/settings/pay", SettingsHandlers.Pay);
            _router.Add("POST", "/api/settings/lakala", SettingsHandlers.Lakala);
            _router.Add("GET", "/api/settings/scale", SettingsHandlers.ScaleGet);
            _router.Add("POST", "/api/settings/scale", SettingsHandlers.ScaleSave);
            _router.Add("POST", "/api/settings/upgrade", SettingsHandlers.Upgrade);
            _router.Add("POST", "/api/settings/upgrade-channel", SettingsHandlers.UpgradeChannel);
            _router.Add("GET", "/api/settings/receipt", SettingsHandlers.ReceiptGet);
            _router.Add("POST", "/api/settings/receipt", SettingsHandlers.ReceiptSave);
            _router.Add("GET", "/api/settings/e-receipt", EReceiptHandlers.SettingsGet);
            _router.Add("POST", "/api/settings/e-receipt", EReceiptHandlers.SettingsSave);
            _router.Add("GET", "/api/settings/kitchen", OpsHandlers.KitchenGet);
            _router.Add("POST", "/api/settings/kitchen", OpsHandlers.KitchenSave);
            _router.Add("GET", "/api/settings/label", OpsHandlers.LabelGet);
            _router.Add("POST", "/api/settings/label", OpsHandlers.LabelSave);
            _router.Add("GET", "/api/settings/ai", OpsHandlers.AiGet);
            _router.Add("POST", "/api/settings/ai", OpsHandlers.AiSave);
            // 商品域（goods / spec / combo / card / stock ...）
            _router.Add("GET", "/api/goods/list", GoodsHandlers.List);
            _router.Add("GET", "/api/goods/count", GoodsHandlers.Count);
            _router.Add("GET", "/api/goods/categories", GoodsHandlers.Categories);
            _router.Add("GET", "/api/goods/units", GoodsHandlers.Units);
            _router.Add("GET", "/api/goods/export", GoodsHandlers.Export);
            _router.Add("GET", "/api/goods/plu/{plu}", GoodsHandlers.Plu); // 须在 {barcode} 前：按 PLU 精确匹配
            // Like plu, these literal goods paths are added before the /api/goods/{barcode}
            // template.
            _router.Add("GET", "/api/goods/search", GoodsHandlers.Search);
            _router.Add("GET", "/api/goods/lookup", GoodsHandlers.Lookup);
            _router.Add("GET", "/api/goods/{barcode}/aliases", GoodsHandlers.Aliases);
            _router.Add("GET", "/api/goods/{barcode}", GoodsHandlers.Get);
            _router.Add("POST", "/api/goods", GoodsHandlers.Save);
            _router.Add("POST", "/api/goods/import", GoodsHandlers.Import);
            _router.Add("DELETE", "/api/goods/{barcode}", GoodsHandlers.Delete);
            // GET and POST take a barcode while DELETE takes a spec id. The methods differ, so the
            // same path shape serves all three.
            _router.Add("GET", "/api/spec/{barcode}", SpecHandlers.List);
            _router.Add("POST", "/api/spec/{barcode}", SpecHandlers.Save);
            _router.Add("DELETE", "/api/spec/{id}", SpecHandlers.Delete);
            _router.Add("GET", "/api/addon/list", AddonHandlers.List);
            _router.Add("POST", "/api/addon", AddonHandlers.Save);
            _router.Add("DELETE", "/api/addon/{id}", AddonHandlers.Delete);
            _router.Add("GET", "/api/combo/list", ComboHandlers.List);
            _router.Add("POST", "/api/combo", ComboHandlers.Save);
            _router.Add("DELETE", "/api/combo/{id}", ComboHandlers.Delete);
            _router.Add("GET", "/api/card/types", CardHandlers.Types);
            _router.Add("POST", "/api/card/type", CardHandlers.TypeSave);
            _router.Add("DELETE", "/api/card/type/{id}", CardHandlers.TypeDelete);
            _router.Add("POST", "/api/card/sell", CardHandlers.Sell);
            _router.Add("POST", "/api/card/redeem", CardHandlers.Redeem);
            // Added after the literal /api/card/types path, which has the same segment count.
            _router.Add("GET", "/api/card/{cardNo}", CardHandlers.Get);
            _router.Add("POST", "/api/stock/in", StockHandlers.StockIn);
            _router.Add("POST", "/api/stock/in/batch", StockHandlers.StockInBatch);
            _router.Add("GET", "/api/stock/in/orders", StockHandlers.PurchaseOrderList);
            _router.Add("GET", "/api/stock/in/orders/{orderNo}", StockHandlers.PurchaseOrderDetail);
            _router.Add("POST", "/api/stock/check", StockHandlers.StockCheck);
            _router.Add("GET", "/api/stock/checks", StockHandlers.StockCheckList);
            _router.Add("GET", "/api/stock/checks/{checkNo}", StockHandlers.StockCheckDetail);
            _router.Add("GET", "/api/stock/warning", StockHandlers.StockWarning);
            _router.Add("GET", "/api/stock/flow", StockHandlers.StockFlow);
            _router.Add("GET", "/api/expiry/list", ExpiryHandlers.List);
            _router.Add("POST", "/api/expiry/add", ExpiryHandlers.Add);
            // Both register and update go to the same Update handler.
            _router.Add("POST", "/api/expiry/register", ExpiryHandlers.Update);
            _router.Add("POST", "/api/expiry/update", ExpiryHandlers.Update);
            _router.Add("POST", "/api/expiry/clear", ExpiryHandlers.Clear);
            _router.Add("POST", "/api/expiry/scrap", ExpiryHandlers.Scrap);
            _router.Add("GET", "/api/expiry/hints", ExpiryHandlers.Hints);
            _router.Add("GET", "/api/expiry/summary", ExpiryHandlers.Summary);
            // 收银域（purchase/refund / sale / sale/hang / e-receipt）
            _router.Add("POST", "/api/purchase/refund/batch", StockHandlers.PurchaseRefundBatch);
            _router.Add("GET", "/api/purchase/refunds", StockHandlers.PurchaseRefundList);
            _router.Add("GET", "/api/purchase/refunds/{refundNo}", StockHandlers.PurchaseRefundDetail);
            _router.Add("POST", "/api/sale/checkout", SaleHandlers.Checkout);
            _router.Add("POST", "/api/sale/hang", SaleHandlers.Hang);
            _router.Add("GET", "/api/sale/hangs", SaleHandlers.Hangs);
            _router.Add("DELETE", "/api/sale/hang/{id}", SaleHandlers.HangDelete);
            _router.Add("GET", "/api/sale/flow", SaleHandlers.Flow);
            _router.Add("POST", "/api/sale/reprint", SaleHandlers.Reprint);
            _router.Add("GET", "/api/sale/detail", SaleHandlers.Detail);
            _router.Add("POST", "/api/sale/refund", SaleHandlers.Refund);
            _router.Add("POST", "/api/sale/refund/orderless", SaleHandlers.OrderlessRefund);
            _router.Add("GET", "/api/sale/e-receipt", EReceiptHandlers.Get);
            _router.Add("POST", "/api/sale/e-receipt/build", EReceiptHandlers.Build);
            _router.Add("POST", "/api/sale/e-receipt/upload", EReceiptHandlers.Upload);
            // 会员域（member / reports / paymethod / supplier）
            _router.Add("GET", "/api/member/exchange-list", MemberHandlers.ExchangeList);
            _router.Add("GET", "/api/member/list", MemberHandlers.List);
            _router.Add("GET", "/api/member/categories", MemberHandlers.Categories);
            _router.Add("POST", "/api/member/categories", MemberHandlers.CategorySave);
            _router.Add("DELETE", "/api/member/categories/{id}", MemberHandlers.CategoryDelete);
            _router.Add("POST", "/api/member/update", MemberHandlers.Update);
            _router.Add("GET", "/api/member/rules", MemberHandlers.Rules);
            _router.Add("POST", "/api/member/rules", MemberHandlers.RulesSave);
            _router.Add("DELETE", "/api/member/rules/{id}", MemberHandlers.RulesDelete);
            _router.Add("GET", "/api/member/points-switch", MemberHandlers.PointsSwitchGet);
            _router.Add("POST", "/api/member/points-switch", MemberHandlers.PointsSwitchSave);
            _router.Add("GET", "/api/member/flow/{phone}", MemberHandlers.Flow);
            _router.Add("GET", "/api/member/{phone}", MemberHandlers.Get);
            _router.Add("POST", "/api/member/recharge", MemberHandlers.Recharge);
            _router.Add("POST", "/api/member/recharge/print", MemberHandlers.RechargePrint);
            _router.Add("POST", "/api/member/refund", MemberHandlers.Refund);
            _router.Add("POST", "/api/member/points/adjust", MemberHandlers.PointsAdjust);
            _router.Add("POST", "/api/member/exchange", MemberHandlers.Exchange);
            _router.Add("POST", "/api/member/exchange-batch", MemberHandlers.ExchangeBatch);
            // A POST to the bare /api/member path registers a new member.
            _router.Add("POST", "/api/member", MemberHandlers.Register);
            _router.Add("POST", "/api/member/import", MemberHandlers.Import);
            _router.Add("GET", "/api/reports/consumer", ReportHandlers.Consumer);
            _router.Add("GET", "/api/reports/consumer-summary", ReportHandlers.ConsumerSummary);
            _router.Add("GET", "/api/reports/balance-log", ReportHandlers.BalanceLog);
            _router.Add("GET", "/api/reports/sales-performance", ReportHandlers.SalesPerformance);
            _router.Add("GET", "/api/reports/retail/store", ReportHandlers.RetailStore);
            _router.Add("GET", "/api/reports/retail/product", ReportHandlers.RetailProduct);
            _router.Add("GET", "/api/reports/retail/order", ReportHandlers.RetailOrder);
            _router.Add("GET", "/api/reports/retail/cashier", ReportHandlers.RetailCashier);
            _router.Add("GET", "/api/reports/retail/paymethod", ReportHandlers.RetailPayMethod);
            _router.Add("GET", "/api/reports/retail/date", ReportHandlers.RetailDate);
            _router.Add("GET", "/api/reports/wholesale/profit", ReportHandlers.WholesaleProfit);
            _router.Add("GET", "/api/reports/transfer/profit", ReportHandlers.TransferProfit);
            _router.Add("GET", "/api/reports/purchase/store", ReportHandlers.PurchaseStore);
            _router.Add("GET", "/api/reports/purchase/product", ReportHandlers.PurchaseProduct);
            _router.Add("GET", "/api/reports/purchase/supplier", ReportHandlers.PurchaseSupplier);
            _router.Add("GET", "/api/reports/inventory/store", ReportHandlers.InventoryStore);
            _router.Add("GET", "/api/reports/inventory/product", ReportHandlers.InventoryProduct);
            _router.Add("GET", "/api/reports/stocktake/diff", ReportHandlers.StocktakeDiff);
            // The log and debug endpoints sit outside /api/reports but are handled by
            // ReportHandlers.
            _router.Add("POST", "/api/log/retail-report", ReportHandlers.LogRetailReport);
            _router.Add("POST", "/api/debug/retail-summary", ReportHandlers.DebugRetailSummary);
            _router.Add("GET", "/api/paymethod/list", PayMethodHandlers.List);
            _router.Add("POST", "/api/paymethod", PayMethodHandlers.Save);
            _router.Add("DELETE", "/api/paymethod/{id}", PayMethodHandlers.Delete);
            _router.Add("GET", "/api/supplier/list", SupplierHandlers.List);
            _router.Add("GET", "/api/supplier/detail", SupplierHandlers.Detail);
            _router.Add("POST", "/api/supplier", SupplierHandlers.Save);
            _router.Add("POST", "/api/supplier/pay", SupplierHandlers.Pay);
            _router.Add("DELETE", "/api/supplier/{id}", SupplierHandlers.Delete);
            // Merchant-info accepts either a valid token or a valid relay signature (see DoServe).
            _router.Add("GET", "/api/merchant-info", LicenseHandlers.MerchantInfo);
            // Store-profile accepts only a valid relay signature (see DoServe).
            _router.Add("POST", "/api/system/store-profile", LicenseHandlers.StoreProfile);
            // 报表域（report/* / backup / data / device / ai / license / upgrade）
            _router.Add("GET", "/api/report/sales", ReportCenterHandlers.Sales);
            _router.Add("GET", "/api/report/sales-detail", ReportCenterHandlers.SalesDetail);
            _router.Add("GET", "/api/report/sales-goods-flow", ReportCenterHandlers.SalesGoodsFlow);
            _router.Add("GET", "/api/report/price-change", ReportCenterHandlers.PriceChange);
            _router.Add("GET", "/api/report/recharge", ReportCenterHandlers.Recharge);
            _router.Add("GET", "/api/report/points", ReportCenterHandlers.Points);
            _router.Add("GET", "/api/report/member-consume", ReportCenterHandlers.MemberConsume);
            _router.Add("GET", "/api/report/member-consume-detail", ReportCenterHandlers.MemberConsumeDetail);
            _router.Add("GET", "/api/report/points-exchange", ReportCenterHandlers.PointsExchange);
            _router.Add("GET", "/api/report/cost-detail", ReportCenterHandlers.CostDetail);
            _router.Add("GET", "/api/report/cost-detail/flow", ReportCenterHandlers.CostFlow);
            _router.Add("GET", "/api/report/stock-detail", ReportCenterHandlers.StockDetail);
            _router.Add("GET", "/api/report/stock-flow", ReportCenterHandlers.StockFlow);
            _router.Add("GET", "/api/report/inventory", ReportCenterHandlers.Inventory);
            _router.Add("GET", "/api/report/categories", ReportCenterHandlers.Categories);
            _router.Add("GET", "/api/report/export", ReportCenterHandlers.Export);
            _router.Add("GET", "/api/report/shift", ReportCenterHandlers.ShiftReport);
            _router.Add("GET", "/api/report/shift-list", ReportCenterHandlers.ShiftListReport);
            // Shift close is under /api/pos but is served by the report center handlers.
            _router.Add("POST", "/api/pos/shift/close", ReportCenterHandlers.ShiftClose);
            _router.Add("GET", "/api/report/overview", ReportCenterHandlers.Overview);
            // All /api/backup routes are loopback-only.
            _router.Add("GET", "/api/backup/export", OpsHandlers.BackupExport);
            _router.Add("POST", "/api/backup/import", OpsHandlers.BackupImport);
            _router.Add("POST", "/api/backup/export-file", OpsHandlers.BackupExportFile);
            _router.Add("POST", "/api/backup/restore-file", OpsHandlers.BackupRestoreFile);
            _router.Add("POST", "/api/backup/snapshot", OpsHandlers.BackupSnapshot);
            _router.Add("GET", "/api/backup/config", OpsHandlers.BackupConfigGet);
            _router.Add("POST", "/api/backup/config", OpsHandlers.BackupConfigSave);
            // /api/data is not an admin prefix, so these routes pass the loopback gate and rely on
            // their handlers for any further checks.
            _router.Add("POST", "/api/data/clean-business", DataHandlers.CleanBusiness);
            _router.Add("POST", "/api/data/reset-all", DataHandlers.ResetAll);
            _router.Add("POST", "/api/data/load-demo", DataHandlers.LoadDemo);
            _router.Add("POST", "/api/device/test-print", OpsHandlers.DeviceTestPrint);
            _router.Add("POST", "/api/device/open-drawer", OpsHandlers.DeviceOpenDrawer);
            _router.Add("POST", "/api/device/print-label", OpsHandlers.DevicePrintLabel);
            _router.Add("GET", "/api/device/print-config", OpsHandlers.DevicePrintConfigGet);
            _router.Add("POST", "/api/device/print-config", OpsHandlers.DevicePrintConfigSave);
            _router.Add("POST", "/api/device/kitchen-test", OpsHandlers.DeviceKitchenTest);
            _router.Add("POST", "/api/device/print-label-batch", OpsHandlers.DevicePrintLabelBatch);
            _router.Add("POST", "/api/device/print-label-by-barcode", OpsHandlers.DevicePrintLabelByBarcode);
            _router.Add("POST", "/api/device/test-cup", OpsHandlers.DeviceTestCupSticker);
            _router.Add("GET", "/api/ai/status", OpsHandlers.AiStatus);
            _router.Add("POST", "/api/ai/test", OpsHandlers.AiTest);
            _router.Add("POST", "/api/ai/recognize", OpsHandlers.AiRecognize);
            // Device-online is a public path, so it needs no token and never takes a device slot.
            _router.Add("GET", "/api/device/online", OpsHandlers.DeviceOnline);
            // All /api/license routes except GET status are loopback-only.
            _router.Add("POST", "/api/license/activate", OpsHandlers.LicenseActivate);
            _router.Add("POST", "/api/license/align-trial", OpsHandlers.LicenseAlignTrial);
            _router.Add("POST", "/api/license/shop-info", OpsHandlers.LicenseShopInfo);
            _router.Add("POST", "/api/license/server-url", OpsHandlers.LicenseServerUrl);
            _router.Add("POST", "/api/license/remote-revoke", OpsHandlers.LicenseRemoteRevoke);
            // Refresh needs no token, being public, but it is still loopback-only under the
            // license prefix.
            _router.Add("GET", "/api/license/refresh", OpsHandlers.LicenseRefresh);
            // Force-reset-password is public and not under an admin prefix.
            _router.Add("POST", "/api/auth/force-reset-password", OpsHandlers.ForceResetPassword);
            _router.Add("GET", "/api/upgrade/check", OpsHandlers.UpgradeCheck);
            _router.Add("GET", "/api/upgrade/front-check", OpsHandlers.UpgradeFrontCheck);
            // Login-check is public, so the login screen can call it before a token exists.
            _router.Add("GET", "/api/upgrade/login-check", OpsHandlers.UpgradeLoginCheck);
            // 支付群（pay/yeepay · pay/lakala）
            _router.Add("POST", "/api/pay/yeepay/prepay", PayHandlers.YeepayPrepay);
            _router.Add("POST", "/api/pay/yeepay/authcode", PayHandlers.YeepayAuthCodePay);
            _router.Add("POST", "/api/pay/yeepay/query", PayHandlers.YeepayQuery);
            _router.Add("POST", "/api/pay/lakala/authcode", PayHandlers.LakalaAuthCodePay);
            _router.Add("POST", "/api/pay/lakala/query", PayHandlers.LakalaQuery);
        }

        /// <summary>是不是管理路径（备份 / 授权 / 账号 / 设置），管理路径只允许本机调用。</summary>
        internal static bool IsAdminPath(string uri)
        {
            // A plain prefix check on the path. "/api/settings/pay" is admin, while "/api/config"
            // and "/api/role/list" are not.
            return uri.StartsWith("/api/backup") || uri.StartsWith("/api/license") || uri.StartsWith("/api/user") || uri.StartsWith("/api/settings");
        }

        /// <summary>是不是本机地址（兼容 IPv4/IPv6 回环与 IPv4 映射形式）。</summary>
        internal static bool IsLoopback(string ip)
        {
            // A null IP, from a missing or unreadable remote endpoint, counts as remote.
            if (ip == null)
            {
                return false;
            }
            // A fast path for the usual textual forms, before parsing.
            if ("127.0.0.1".Equals(ip) || "::1".Equals(ip) || "0:0:0:0:0:0:0:1".Equals(ip))
            {
                return true;
            }
            IPAddress a;
            if (IPAddress.TryParse(ip, out a))
            {
                if (IPAddress.IsLoopback(a))
                {
                    return true;
                }
                return a.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(a.MapToIPv4());
            }
            return false;
        }

        private static void RequireLocal(string remoteIp)
        {
            if (!IsLoopback(remoteIp))
            {
                // Returns 403 NO_PERMISSION, not 401, because the caller may hold a valid token.
                throw new ApiException(403, "NO_PERMISSION", "无权从远程访问管理接口");
            }
        }

        /// <summary>
        /// 终端槽（<see cref="DeviceSlots"/>）：远程流量按 IP + 设备机器码请求头占槽位，上限为授权设备数；
        /// 满额 403 DEVICE_LIMIT；本机流量不计也不拦。
        /// health 只在带登录态时登记槽位；登录请求与其它公开路径直接放行。
        /// </summary>
        private void EnforceDeviceSlot(string remoteIp, string uri, string token, ApiRequest req)
        {
            // Traffic from the host itself never takes a slot, so the local UI is never counted or
            // refused.
            if (IsLoopback(remoteIp))
            {
                return; // 本机流量不计槽位也不拦截
            }
            // Health is the one public path that still goes through slot handling, as a keep-alive
            // for logged-in devices.
            bool guarded = "/api/health".Equals(uri);
            if (!guarded)
            {
                // Login must pass even when all slots are full, or a device could never sign in.
                if ("/api/auth/login".Equals(uri))
                {
                    return; // 登录请求放行
                }
                if (PublicPaths.Contains(uri))
                {
                    return; // 公开路径放行
                }
            }
            // Reads the current license on every remote request. A new LicenseService is built
            // each time (see LicenseServiceOf).
            int maxDevices = LicenseServiceOf(_ctx).SiteDevicesNow();
            if (maxDevices < 1)
            {
                // A limit of 0 or a negative value turns slot enforcement off entirely.
                return; // 无设备上限
            }
            // The slot key combines the IP with the optional machine-code header, so two devices
            // behind one IP can be told apart when they send it.
            string key = DeviceSlots.KeyOf(remoteIp, req.Header(HeaderDeviceMc));
            if (guarded)
            {
                // Health only records a slot for a logged-in session and never denies, whatever
                // Handle returns.
                if (_ctx.Tokens.GetSession(token) != null)
                {
                    _ctx.DeviceSlots.Handle(key, true, maxDevices);
                }
                return; // health 不拦截
            }
            // The login flag goes to Handle. Only the Denied outcome blocks the request here.
            bool registered = _ctx.Tokens.GetSession(token) != null; // 是否处于登录态
            if (_ctx.DeviceSlots.Handle(key, registered, maxDevices) == DeviceSlots.Outcome.Denied)
            {
                // The message includes the limit. For example, with a limit of 3 it reports 3
                // devices, counting the host.
                throw new ApiException(403, "DEVICE_LIMIT",
                    "站点数已满（授权 " + maxDevices + " 台设备同时在线，含主机）：请让其它设备退出登录或关闭其 APP 后重试");
            }
        }

        /// <summary>当前生效授权 Service（每次调用新建，读 kv_store 现算）。</summary>
        internal static LicenseService LicenseServiceOf(ApiContext ctx)
        {
            // Nothing is cached. Each call reads license state through the kv store, using NowMs
            // as its clock.
            return new LicenseService(new DbKvStore(ctx.Db), delegate() { return NowMs(); }, ctx.LicensePublicKeyB64);
        }

        /// <summary>要求已登录；返回当前 session。</summary>
        internal static TokenStore.Session RequireLogin(ApiRequest req, ApiContext ctx)
        {
            // A null session, from a missing, unknown or expired token, gives 401 "未登录".
            TokenStore.Session s = ctx.Tokens.GetSession(req.Token);
            if (s == null)
            {
                throw ApiException.Unauthorized("未登录");
            }
            return s;
        }

        /// <summary>要求已登录且具备 perms 中任一权限点；返回当前 session。</summary>
        internal static TokenStore.Session RequirePerm(ApiRequest req, ApiContext ctx, params string[] perms)
        {
            TokenStore.Session s = RequireLogin(req, ctx);
            // Passes if the session holds any one of the listed points. Called with no points, it
            // always throws NoPermission.
            foreach (string p in perms)
            {
                if (s.Permissions.Contains(p))
                {
                    return s;
                }
            }
            throw ApiException.NoPermission();
        }

        /// <summary>敏感操作二次认证：当前用户密码缺失或错误则 BAD_REQUEST「需要重新验证登录密码」。</summary>
        internal static void RequireSensitive(ApiRequest req, ApiContext ctx)
        {
            // Without a session the username is null, so the result is 400, not 401.
            TokenStore.Session s = ctx.Tokens.GetSession(req.Token);
            string username = s == null ? null : s.Username;
            // The body is checked first. A missing or empty body value falls back to the query
            // string.
            string password = req.BodyString("currentPassword");
            if (password == null || password.Length == 0)
            {
                password = req.QueryParam("currentPassword");
            }
            if (username == null || username.Trim().Length == 0 || password == null || password.Length == 0)
            {
                throw ApiException.BadRequest("敏感操作需要重新验证登录密码");
            }
            // The username is trimmed for the lookup but the password is not, so surrounding
            // spaces in the password must match.
            Row user = ctx.Db.Db().Query("SELECT password FROM users WHERE username = ?", username.Trim()).First();
            // An unknown user and a wrong password get the same 400 message.
            if (user == null || !Seeder.VerifyPassword(password, user.GetString("password")))
            {
                throw ApiException.BadRequest("敏感操作需要重新验证登录密码");
            }
        }

        /// <summary>读 config 表（即时读；缺则返回缺省值）。</summary>
        internal static string ConfigGet(ApiContext ctx, string key, string def)
        {
            // A null scalar, meaning no row, returns the default. Any other value is converted
            // with ToString.
            object v = ctx.Db.Db().Scalar("SELECT value FROM config WHERE key = ?", key);
            return v == null ? def : v.ToString();
        }

        /// <summary>读 config 表 int（缺省/解析失败回缺省值）。</summary>
        internal static int ConfigGetInt(ApiContext ctx, string key, int def)
        {
            int v;
            // The stored text is trimmed and parsed with the invariant culture. " 15 " gives 15,
            // while "abc" or a missing key gives the default.
            return int.TryParse(ConfigGet(ctx, key, def.ToString(System.Globalization.CultureInfo.InvariantCulture)).Trim(),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : def;
        }

        /// <summary>写 config 表。</summary>
        internal static void ConfigSet(ApiContext ctx, string key, string value)
        {
            // INSERT OR REPLACE is SQLite's upsert form: a conflicting row with the same key is
            // replaced rather than causing an error.
            ctx.Db.Db().Exec("INSERT OR REPLACE INTO config(key, value) VALUES(?, ?)", key, value);
        }

        /// <summary>读开关型 config（仅显式写 0 视为关）。</summary>
        internal static bool ConfigGetSwitch(ApiContext ctx, string key)
        {
            // A missing key reads as "1", which means on. Only "0", after trimming, means off, so
            // "false" still counts as on.
            return !"0".Equals(ConfigGet(ctx, key, "1").Trim());
        }

        /// <summary>请求体里该键是否被传了非 null 的值（区分"未传"与"显式传 null"）。</summary>
        internal static bool HasBodyKey(ApiRequest req, string key)
        {
            // The indexer returns null for an absent key and a Null-typed token for an explicit
            // JSON null. Both count as not passed.
            JToken t = req.Body[key];
            return t != null && t.Type != JTokenType.Null;
        }

        /// <summary>权限点清单校验：非空 + 每个元素必须是合法权限点。</summary>
        internal static void ValidatePerms(List<string> perms)
        {
            // A null or empty list is rejected, so a role cannot be saved with no permissions.
            if (perms == null || perms.Count == 0)
            {
                throw ApiException.BadRequest("至少勾选一个权限点");
            }
            foreach (string p in perms)
            {
                // Stops at the first invalid point and names it in the 400 message.
                if (!PermissionPoints.IsValid(p))
                {
                    throw ApiException.BadRequest("非法权限点: " + p);
                }
            }
        }

        /// <summary>是否为内置角色。</summary>
        internal static bool IsBuiltInRole(ApiContext ctx, string name)
        {
            // An unknown role name returns false, as does a role whose built_in flag is false.
            Rows rs = ctx.Db.Db().Query("SELECT built_in FROM roles WHERE name = ?", name);
            return !rs.IsEmpty() && rs.First().GetBoolean("built_in");
        }

        /// <summary>当前登录操作人用户名（未登录为"系统"）。</summary>
        internal static string OperatorOf(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session s = ctx.Tokens.GetSession(req.Token);
            // A null session or a null username falls back to the fixed operator label.
            return s == null || s.Username == null ? "系统" : s.Username;
        }

        /// <summary>审计落库 operation_log；落库失败吞异常不影响业务。</summary>
        internal static void Audit(ApiContext ctx, string op, string action, string target, string detail)
        {
            try
            {
                // Any failure while writing the log is swallowed, so auditing never fails the
                // request that caused it.
                OperationLog.Log(ctx.Db.Db(), op, action, target, detail);
            }
            catch (Exception)
            {
            }
        }

        private static string Serialize(ApiResponse resp)
        {
            // The envelope has httpStatus, code, an optional data field and message. For example,
            // a 404 gives {"httpStatus":404,"code":...,"message":...} with no data key.
            JObject o = new JObject();
            o["httpStatus"] = resp.HttpStatus;
            o["code"] = resp.Code;
            if (resp.Data != null)
            {
                o["data"] = resp.Data;
            }
            o["message"] = resp.Message;
            // Compact output without indentation.
            return o.ToString(Formatting.None);
        }

        private static void WriteJson(HttpListenerContext hc, int status, string json)
        {
            try
            {
                // Status and headers must be set before the first body write, because the response
                // headers go out with it.
                hc.Response.StatusCode = status;
                hc.Response.ContentType = "application/json; charset=utf-8";
                byte[] buf = Encoding.UTF8.GetBytes(json);
                // The length is the UTF-8 byte count, not the character count. A two-character
                // Chinese message is six bytes.
                hc.Response.ContentLength64 = buf.Length;
                hc.Response.OutputStream.Write(buf, 0, buf.Length);
                // Closing the output stream completes the response for HttpListener.
                hc.Response.OutputStream.Close();
            }
            catch (Exception)
            {
                // 客户端可能已断开连接 — 忽略
            }
        }

        private static string HeaderOf(HttpListenerRequest req, string name)
        {
            // WebHeaderCollection lookups ignore case. An absent header gives null.
            return req.Headers[name];
        }

        private static string ReadRawBody(HttpListenerRequest req)
        {
            try
            {
                // Always decoded as UTF-8, whatever charset the request declares. A read failure
                // gives an empty string, which becomes an empty body object.
                using (StreamReader rd = new StreamReader(req.InputStream, Encoding.UTF8))
                {
                    return rd.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static JObject ParseJsonObject(string raw)
        {
            // A null or whitespace-only body becomes an empty object instead of a parse error.
            string t = raw == null ? "" : raw.Trim();
            if (t.Length == 0)
            {
                return new JObject();
            }
            try
            {
                // Only a JSON object is accepted. Arrays and scalars throw and become 400 "请求体必须是
                // JSON 对象".
                return JObject.Parse(t);
            }
            catch (Exception)
            {
                throw ApiException.BadRequest("请求体必须是 JSON 对象");
            }
        }

        /// <summary>查询参数摊平：同名键保留第一个值；键和值都做 URL 解码。</summary>
        private static IDictionary<string, string> FlattenQuery(HttpListenerRequest req)
        {
            // Returns an empty map when there is no URL or no query string.
            Dictionary<string, string> map = new Dictionary<string, string>();
            string qs = req.Url == null ? null : req.Url.Query;
            if (qs == null || qs.Length == 0)
            {
                return map;
            }
            if (qs[0] == '?')
            {
                qs = qs.Substring(1);
            }
            // For example, "?a=1&a=2&b&=x" gives a="1" and b="", while "=x" is skipped because its
            // key is empty.
            string[] pairs = qs.Split('&');
            foreach (string pair in pairs)
            {
                if (pair.Length == 0)
                {
                    continue;
                }
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                // Keys are decoded before the empty and duplicate checks, so "%61" and "a" count
                // as the same key. UnescapeDataString does not turn '+' into a space.
                key = Uri.UnescapeDataString(key);
                if (key.Length == 0)
                {
                    continue;
                }
                if (!map.ContainsKey(key))
                {
                    // The first occurrence wins. Later values for the same key are dropped.
                    map[key] = Uri.UnescapeDataString(value);
                }
            }
            return map;
        }

        private static string RemoteIpOf(HttpListenerRequest req)
        {
            try
            {
                // A null endpoint or an exception gives null. IsLoopback then treats the request
                // as remote.
                return req.RemoteEndPoint == null ? null : req.RemoteEndPoint.Address.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static IDictionary<string, string> HeaderDict(HttpListenerRequest req)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();
            // Null keys are skipped. For repeated headers, the collection indexer returns the
            // values joined with commas.
            foreach (string k in req.Headers.AllKeys)
            {
                if (k != null)
                {
                    map[k] = req.Headers[k];
                }
            }
            return map;
        }

        internal static long NowMs()
        {
            // Unix epoch milliseconds in UTC. Used as the health timestamp and as the license
            // service's clock.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Exact-path matches on AbsolutePath, so queries do not matter and templates are not
        /// supported. These paths skip the token check, and all except health also skip device-slot
        /// enforcement.
        /// </summary>
        private static readonly HashSet<string> PublicPaths = new HashSet<string>
        {
            "/api/health", "/api/auth/login", "/api/license/status", "/api/upgrade/login-check",
            // 强制改密：未登录也要能调用
            "/api/auth/force-reset-password",
            // 授权刷新：外层仍由管理路径本机化限制
            "/api/license/refresh",
            "/api/device/online"
        };
    }
}
