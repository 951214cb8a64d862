/*
 * Runs a background thread that long-polls a relay server for requests, replays each one against
 * the local API with signed headers, and posts the answer back. Run loops until Dispose sets
 * _stop. Each turn it rereads the settings, registers when needed, polls, replays the job and
 * sends the reply. Send records the request in flight in _current so that Dispose can abort a
 * blocked poll. Any exception resets registration and waits RetryMs before the next turn.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Http;

namespace Telvoro.Pos.Core.Cloud
{
    /// <summary>
    /// 云中继客户端：本机主动连中转服务器（cloud_relay_host:cloud_relay_port），把小程序等云端请求
    /// 回放到本机 API，再把应答交回中转。未开启（cloud_enabled≠1）或未配地址时不外连。
    ///
    /// 与中转服务器的约定（HTTP 长轮询）：
    ///   POST /relay/register          CloudIdentity JSON → {ok}
    ///   GET  /relay/poll?mc=机器码     → 200 {id, method, path, token, body}；无请求时 204
    ///   POST /relay/reply?mc=机器码    {id, status, body}
    /// 回放时带 x-timestamp / x-internal-auth（<see cref="RelayInternalAuth"/>）；管理路径（备份 / 授权 / 账号 / 设置）不回放。
    /// </summary>
    public sealed class RelayClient : IDisposable
    {
        /// <summary>未开启 / 连接失败后的重试间隔（毫秒）。</summary>
        private const int RetryMs = 5000;

        /// <summary>一次长轮询的最长等待（毫秒）。</summary>
        private const int PollTimeoutMs = 40000;

        private readonly Func<CloudSettings> _settings;
        private readonly Func<CloudIdentity> _identity;
        private readonly string _localApiBase;
        private readonly Action<string> _log;
        /// <summary>
        /// Signaled by Dispose. WaitOne with a timeout both sleeps and wakes early when a stop is
        /// requested.
        /// </summary>
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private Thread _thread;
        /// <summary>
        /// Volatile because the worker thread sets it while Dispose reads it from another thread.
        /// </summary>
        private volatile HttpWebRequest _current;

        public RelayClient(Func<CloudSettings> settings, Func<CloudIdentity> identity, string localApiBase, Action<string> log = null)
        {
            _settings = settings;
            _identity = identity;
            _localApiBase = (localApiBase ?? "").TrimEnd('/');
            _log = log;
        }

        /// <summary>后台线程开始工作（立即返回）。</summary>
        public void Start()
        {
            // A second Start does nothing. After Dispose, _thread is null again, but _stop stays
            // set, so a new thread's Run would exit at once.
            if (_thread != null) return;
            _thread = new Thread(Run);
            _thread.IsBackground = true;
            _thread.Name = "cloud-relay";
            _thread.Start();
        }

        public void Dispose()
        {
            _stop.Set();
            HttpWebRequest cur = _current;
            // Aborting wakes a worker blocked in GetResponse with a WebException; the catch block
            // then sees the stop signal and leaves the loop.
            if (cur != null) { try { cur.Abort(); } catch (Exception) { } }
            // Waits at most two seconds; the thread is a background thread, so it does not keep
            // the process alive.
            if (_thread != null) { _thread.Join(2000); _thread = null; }
        }

        private void Run()
        {
            bool registered = false;
            string registeredAt = null;
            while (!_stop.WaitOne(0))
            {
                try
                {
                    // 每轮现读配置与身份：开关、地址或门店资料改了下一轮就生效
                    CloudSettings s = _settings();
                    // The port range check also rejects negative values that CloudSettings can
                    // produce. Resetting registered means that turning the relay back on registers
                    // again.
                    if (s == null || !s.Enabled || s.RelayHost.Length == 0 || s.RelayPort < 1 || s.RelayPort > 65535)
                    {
                        registered = false;
                        _stop.WaitOne(RetryMs);
                        continue;
                    }
                    string relay = "http://" + s.RelayHost + ":" + s.RelayPort.ToString(CultureInfo.InvariantCulture);
                    CloudIdentity id = _identity();
                    // Registers again when the host or port changes, or after any error has
                    // cleared the flag.
                    if (!registered || !relay.Equals(registeredAt))
                    {
                        // The register response body is ignored; a non-success status throws from
                        // GetResponse and is handled by the catch block.
                        Send("POST", relay + "/relay/register", id.ToJson().ToString(Formatting.None), 10000);
                        registered = true;
                        registeredAt = relay;
                    }
                    string mc = Uri.EscapeDataString(id.MachineCode);
                    string job = Send("GET", relay + "/relay/poll?mc=" + mc, null, PollTimeoutMs);
                    // A 204 comes back as "", and the loop goes straight to the next poll without
                    // a delay.
                    if (job.Length == 0) continue;
                    // If Replay throws, for example because the local API is unreachable, no reply
                    // is posted for that job and registration is reset.
                    JObject reply = Replay(JObject.Parse(job));
                    Send("POST", relay + "/relay/reply?mc=" + mc, reply.ToString(Formatting.None), 10000);
                }
                catch (Exception ex)
                {
                    // A stop, including one caused by Dispose aborting the request, exits the loop
                    // without logging.
                    if (_stop.WaitOne(0)) break;
                    registered = false;
                    Log("云中继：" + ex.Message);
                    _stop.WaitOne(RetryMs);
                }
            }
        }

        /// <summary>把中转转来的请求打到本机 API（签名），返回 {id, status, body}。</summary>
        private JObject Replay(JObject job)
        {
            string method = ((string)job["method"] ?? "GET").ToUpperInvariant();
            string path = (string)job["path"] ?? "/";
            // The body is forwarded only for POST and PUT; other methods are signed with an empty
            // body.
            string body = (method == "POST" || method == "PUT") ? ((string)job["body"] ?? "") : "";
            JObject reply = new JObject();
            // The job id is echoed back so the relay can match the reply to its request.
            reply["id"] = job["id"];
            // A "/" is added when missing, so a path "api/x" becomes base + "/api/x".
            Uri uri = new Uri(_localApiBase + (path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path));
            // The check runs on the parsed AbsolutePath, so it sees the path as Uri has normalized
            // it, without the query string. Refused jobs get a 403 reply without calling the local
            // API.
            if (ApiServer.IsAdminPath(uri.AbsolutePath))
            {
                reply["status"] = 403;
                reply["body"] = "{\"code\":\"NO_PERMISSION\",\"message\":\"管理接口不经云中继开放\"}";
                return reply;
            }
            // The signature covers the method, the path plus query, and the body. Element 0 goes
            // into x-timestamp and element 1 into x-internal-auth.
            string[] sig = RelayInternalAuth.SignNow(method, uri.AbsolutePath + uri.Query, body);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = method;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 30000;
            req.Proxy = null;
            req.Headers["x-timestamp"] = sig[0];
            req.Headers["x-internal-auth"] = sig[1];
            string token = (string)job["token"];
            // The caller's token is forwarded only when the job carries a non-empty one.
            if (!string.IsNullOrEmpty(token)) req.Headers["x-auth-token"] = token;
            int status;
            string text;
            try
            {
                if (method == "POST" || method == "PUT")
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = data.Length;
                    using (Stream st = req.GetRequestStream()) { st.Write(data, 0, data.Length); }
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    status = (int)resp.StatusCode;
                    text = ReadAll(resp);
                }
            }
            catch (WebException we)
            {
                // HTTP error responses are passed back with their status and body; only failures
                // without a response are rethrown.
                HttpWebResponse resp = we.Response as HttpWebResponse;
                if (resp == null) throw;
                using (resp)
                {
                    status = (int)resp.StatusCode;
                    text = ReadAll(resp);
                }
            }
            reply["status"] = status;
            reply["body"] = text;
            return reply;
        }

        /// <summary>对中转服务器发请求；204 返回空串。</summary>
        private string Send(string method, string url, string body, int timeoutMs)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            // Turning off 100-continue sends the POST body without waiting for an interim server
            // response.
            req.ServicePoint.Expect100Continue = false;
            // Set before the body is written, so Dispose can also abort a request stuck in
            // GetRequestStream; the finally block clears it.
            _current = req;
            try
            {
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(body);
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = data.Length;
                    using (Stream st = req.GetRequestStream()) { st.Write(data, 0, data.Length); }
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // Non-success statuses throw from GetResponse and never reach this line.
                    return resp.StatusCode == HttpStatusCode.NoContent ? "" : ReadAll(resp);
                }
            }
            finally
            {
                _current = null;
            }
        }

        private static string ReadAll(HttpWebResponse resp)
        {
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        private void Log(string msg)
        {
            // Exceptions from the logger are swallowed so they cannot end the relay loop.
            if (_log != null) { try { _log(msg); } catch (Exception) { } }
        }
    }
}
