/*
 * Sends JSON HTTP requests to a base URL and turns each response envelope into an ApiResult. Get,
 * Post and Delete all go through Send, which calls SendOnce. On a connect or DNS failure with
 * Recovery set, Send asks Recover for a new base URL and retries exactly once. Recover uses a lock
 * and a counter so that concurrent failures share a single recovery. HTTP error statuses that
 * carry a body are parsed like successes, while transport and format errors become
 * ApiClientException.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.App
{
    /// <summary>
    /// 前端调用本机（或主机）接口的客户端：带 <c>x-auth-token</c> / <c>x-device-mc</c> 请求头，
    /// 解析 <c>{httpStatus, code, data, message}</c> 信封。服务端业务错误返回 Ok=false；
    /// 连不上 / 超时 / 非 JSON 响应抛 <see cref="ApiClientException"/>。
    /// 连接失败时先调一次 <see cref="Recovery"/>，拿到新地址后重试一次。
    /// </summary>
    public sealed class ApiClient
    {
        /// <summary>连接失败时的恢复回调：返回新的服务地址，null 表示放弃。</summary>
        public delegate string HostResolver();

        /// <summary>请求超时（毫秒）。</summary>
        public const int TimeoutMs = 30000;

        private readonly object _recoverLock = new object();
        private readonly string _machineCode;
        /// <summary>
        /// Volatile because Recover replaces it while other threads read it in Send.
        /// </summary>
        private volatile string _baseUrl;
        /// <summary>
        /// Increased on each successful recovery; Send takes a snapshot of it before sending.
        /// </summary>
        private volatile int _recoveries;

        public ApiClient(string baseUrl, string machineCode)
        {
            // The trailing slash is trimmed because paths are appended directly, so a path like
            // "/x" joins without a doubled slash.
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
            _machineCode = machineCode;
        }

        /// <summary>鉴权 token（服务 token 或登录 token）。</summary>
        public string Token { get; set; }

        /// <summary>连接失败恢复回调。</summary>
        public HostResolver Recovery { get; set; }

        /// <summary>GET（路径可带查询串）。</summary>
        public ApiResult Get(string pathAndQuery)
        {
            return Send("GET", pathAndQuery, null);
        }

        /// <summary>POST JSON 请求体。</summary>
        public ApiResult Post(string path, JObject body)
        {
            // A null body is sent as "{}", so every POST carries a JSON body.
            return Send("POST", path, body ?? new JObject());
        }

        /// <summary>DELETE。</summary>
        public ApiResult Delete(string path)
        {
            return Send("DELETE", path, null);
        }

        private ApiResult Send(string method, string path, JObject body)
        {
            // If another thread recovers while this request fails, Recover sees that the counter
            // has changed and reuses that address instead of calling Recovery again.
            int seen = _recoveries;
            try
            {
                return SendOnce(_baseUrl, method, path, body);
            }
            catch (WebException we) when (IsConnectFailure(we) && Recovery != null)
            {
                // Only one retry is made; any WebException from the retry is turned into an
                // ApiClientException.
                string next = Recover(seen);
                if (next == null)
                {
                    // A null address means recovery gave up, so the original connect error is
                    // reported.
                    throw Fail(we);
                }
                try
                {
                    return SendOnce(next, method, path, body);
                }
                catch (WebException we2)
                {
                    throw Fail(we2);
                }
                catch (IOException e)
                {
                    throw new ApiClientException("无法连接收银服务：" + e.Message, e);
                }
            }
            catch (WebException we)
            {
                // Non-connect failures such as timeouts, and connect failures when no Recovery is
                // set, end up here without a retry.
                throw Fail(we);
            }
            catch (IOException e)
            {
                // IO errors while writing the body or reading the response are reported as
                // connection failures.
                throw new ApiClientException("无法连接收银服务：" + e.Message, e);
            }
        }

        // 并发调用方只恢复一次：失败后别的线程已恢复过，就直接用恢复后的地址。
        private string Recover(int seen)
        {
            lock (_recoverLock)
            {
                // Example: threads A and B both take snapshot 0. A recovers and the counter
                // becomes 1. B then enters, sees 1≠0 and returns A's address.
                if (_recoveries != seen)
                {
                    return _baseUrl;
                }
                string url;
                try
                {
                    // An exception from the callback is treated like a null result: recovery gives
                    // up.
                    url = Recovery();
                }
                catch (Exception)
                {
                    url = null;
                }
                if (string.IsNullOrEmpty(url))
                {
                    return null;
                }
                // The new address is stored for all later calls, not only for this retry.
                _baseUrl = url.TrimEnd('/');
                _recoveries++;
                return _baseUrl;
            }
        }

        private ApiResult SendOnce(string baseUrl, string method, string path, JObject body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + path);
            req.Method = method;
            req.Proxy = null;
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.Accept = "application/json";
            if (!string.IsNullOrEmpty(Token))
            {
                req.Headers["x-auth-token"] = Token;
            }
            if (!string.IsNullOrEmpty(_machineCode))
            {
                req.Headers["x-device-mc"] = _machineCode;
            }
            if (body != null)
            {
                // ContentLength is the UTF-8 byte count, not the character count; each Chinese
                // character takes three bytes.
                byte[] buf = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = buf.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(buf, 0, buf.Length);
                }
            }
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException we) when (we.Response is HttpWebResponse)
            {
                // 4xx / 5xx 也带信封，按业务错误返回
                resp = (HttpWebResponse)we.Response;
            }
            // The response is disposed in both cases, including error responses taken from the
            // exception.
            using (resp)
            {
                string text;
                using (StreamReader rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    text = rd.ReadToEnd();
                }
                // The status code is used only in the parse-error message.
                return ApiResult.Parse(text, (int)resp.StatusCode);
            }
        }

        private static bool IsConnectFailure(WebException we)
        {
            // Only these two statuses count as "unreachable"; timeouts and every other status are
            // never retried.
            return we.Status == WebExceptionStatus.ConnectFailure || we.Status == WebExceptionStatus.NameResolutionFailure;
        }

        private static ApiClientException Fail(WebException we)
        {
            // A timeout gets its own message; every other status shares the connection message.
            if (we.Status == WebExceptionStatus.Timeout)
            {
                return new ApiClientException("请求超时，请检查网络或稍后重试", we);
            }
            return new ApiClientException("无法连接收银服务：" + we.Message, we);
        }
    }

    /// <summary>接口结果：Ok 即 code == "OK"。</summary>
    public sealed class ApiResult
    {
        /// <summary>结果码。</summary>
        public string Code { get; private set; }

        /// <summary>提示信息（不为 null）。</summary>
        public string Message { get; private set; }

        /// <summary>业务数据（缺或为 JSON null 时为 null）。</summary>
        public JToken Data { get; private set; }

        /// <summary>是否成功。</summary>
        public bool Ok
        {
            // This is an exact, case-sensitive match, so a missing code (stored as "") is never
            // Ok.
            get { return "OK".Equals(Code); }
        }

        /// <summary>解析信封；非 JSON 抛 <see cref="ApiClientException"/>。</summary>
        internal static ApiResult Parse(string text, int status)
        {
            JObject o;
            try
            {
                // The server's date strings are kept as they are, not turned into DateTime values.
                o = JObject.Load(new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None });
            }
            catch (JsonException)
            {
                // The message includes the HTTP status, so a non-JSON error page from a proxy
                // shows, for example, "HTTP 502".
                throw new ApiClientException("服务响应格式错误（HTTP " + status + "）", null);
            }
            // A missing data key and a JSON null both become null, so callers test only one case.
            JToken data = o["data"];
            return new ApiResult
            {
                Code = (string)o["code"] ?? "",
                Message = (string)o["message"] ?? "",
                Data = data == null || data.Type == JTokenType.Null ? null : data,
            };
        }
    }

    /// <summary>连接失败 / 超时 / 响应非 JSON。</summary>
    public class ApiClientException : Exception
    {
        public ApiClientException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
