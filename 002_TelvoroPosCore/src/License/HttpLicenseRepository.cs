/*
 * Implements ILicenseRepository in two halves. Calls about this machine's license go through the
 * shared ApiClient and are unwrapped by Local. Registration-server calls (status, apply, reset,
 * feedback) are sent by Remote as JSON POSTs to whatever server URL the caller passes in. Local
 * turns a failed ApiResult into a LicenseException and converts data into a LicenseInfo, while
 * Remote checks both the HTTP status and the envelope's ok flag and returns only its data object.
 * Each public method builds a JObject body, hands it to one of the two helpers and maps the result
 * through a FromJson or a single field read; no state is kept besides the ApiClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.Core.License
{
    /// <summary>
    /// 授权仓储：本机状态经 <see cref="ApiClient"/> 走 /api/license/*；申请、重置、反馈直连注册机
    /// （serverUrl 下的 /api/license/*、/api/reset/*、/api/feedback/*，POST JSON，
    /// 答复 {ok, message, data}）。任何失败都抛异常，Message 可直接展示。
    /// </summary>
    public class HttpLicenseRepository : ILicenseRepository
    {
        /// <summary>
        /// Ten seconds, used both as the request timeout and as the read/write timeout of each
        /// registration-server call.
        /// </summary>
        private const int RemoteTimeoutMs = 10000;

        private readonly ApiClient _api;

        public HttpLicenseRepository(ApiClient api)
        {
            _api = api;
        }

        // ---- 本机 ----

        public LicenseInfo Status()
        {
            return Local(_api.Get("/api/license/status"));
        }

        public LicenseInfo Activate(string code)
        {
            return Local(_api.Post("/api/license/activate", new JObject { ["code"] = code }));
        }

        public LicenseInfo AlignTrialStart(long serverFirstSeenMs)
        {
            return Local(_api.Post("/api/license/align-trial", new JObject { ["serverFirstSeenMs"] = serverFirstSeenMs }));
        }

        public LicenseInfo RemoteRevoke(string machineCode, string reason)
        {
            return Local(_api.Post("/api/license/remote-revoke",
                new JObject { ["machineCode"] = machineCode, ["reason"] = reason }));
        }

        public LicenseInfo SaveShopInfo(string shopName, string phone)
        {
            return Local(_api.Post("/api/license/shop-info", new JObject { ["shopName"] = shopName, ["phone"] = phone }));
        }

        public LicenseInfo SetServerUrl(string serverUrl)
        {
            return Local(_api.Post("/api/license/server-url", new JObject { ["serverUrl"] = serverUrl }));
        }

        public void ForceResetPassword(string username, string code, string newPassword)
        {
            // Only the error check of Local is wanted here; the parsed LicenseInfo is discarded.
            Local(_api.Post("/api/auth/force-reset-password",
                new JObject { ["username"] = username, ["code"] = code, ["newPassword"] = newPassword }));
        }

        private static LicenseInfo Local(ApiResult r)
        {
            if (!r.Ok)
            {
                // An empty message falls back to a generic text carrying r.Code, so the exception
                // still has something to display.
                throw new LicenseException(r.Message.Length > 0 ? r.Message : "操作失败（" + r.Code + "）");
            }
            // If Data is not a JObject the cast yields null, and FromJson then returns an
            // all-default LicenseInfo instead of throwing.
            return LicenseInfo.FromJson(r.Data as JObject);
        }

        // ---- 注册机 ----

        public RemoteLicenseInfo RemoteStatus(string serverUrl, string machineCode)
        {
            return RemoteLicenseInfo.FromJson(Remote(serverUrl, "/api/license/status",
                new JObject { ["machineCode"] = machineCode }));
        }

        public RemoteLicenseInfo Apply(string serverUrl, string shopName, string phone, string machineCode,
                                       string deviceInfo, string versionName)
        {
            return RemoteLicenseInfo.FromJson(Remote(serverUrl, "/api/license/apply", new JObject
            {
                ["shopName"] = shopName,
                ["phone"] = phone,
                ["machineCode"] = machineCode,
                ["deviceInfo"] = deviceInfo,
                ["versionName"] = versionName,
            }));
        }

        public string ResetRequest(string serverUrl, string shopName, string phone, string machineCode)
        {
            JObject data = Remote(serverUrl, "/api/reset/request",
                new JObject { ["shopName"] = shopName, ["phone"] = phone, ["machineCode"] = machineCode });
            // Returns the data's status field as text, or "" when data has no such field.
            return LicenseInfo.Str(data, "status");
        }

        public RemoteResetStatus QueryResetStatus(string serverUrl, string machineCode)
        {
            return RemoteResetStatus.FromJson(Remote(serverUrl, "/api/reset/status",
                new JObject { ["machineCode"] = machineCode }));
        }

        public void ResetConfirm(string serverUrl, string machineCode, string resetCode)
        {
            Remote(serverUrl, "/api/reset/confirm", new JObject { ["machineCode"] = machineCode, ["resetCode"] = resetCode });
        }

        public string SubmitFeedback(string serverUrl, string shopName, string phone, string machineCode, string text)
        {
            // The shorter overload sends an empty images array rather than leaving the field out.
            return SubmitFeedback(serverUrl, shopName, phone, machineCode, text, new List<string>());
        }

        /// <summary>提交意见反馈，附截图（data URI，最多 3 张）；返回反馈编号。</summary>
        public string SubmitFeedback(string serverUrl, string shopName, string phone, string machineCode, string text,
                                     List<string> images)
        {
            JObject data = Remote(serverUrl, "/api/feedback/submit", new JObject
            {
                ["shopName"] = shopName,
                ["phone"] = phone,
                ["machineCode"] = machineCode,
                ["text"] = text,
                ["images"] = new JArray(images ?? new List<string>()),
            });
            return LicenseInfo.Str(data, "id");
        }

        public List<RemoteFeedbackItem> MyFeedback(string serverUrl, string machineCode)
        {
            JObject data = Remote(serverUrl, "/api/feedback/mine", new JObject { ["machineCode"] = machineCode });
            List<RemoteFeedbackItem> items = new List<RemoteFeedbackItem>();
            // A missing or non-array items field gives an empty list; entries that are not objects
            // are skipped.
            if (data["items"] is JArray arr)
            {
                foreach (JToken t in arr)
                {
                    if (t is JObject o) items.Add(RemoteFeedbackItem.FromJson(o));
                }
            }
            return items;
        }

        public void FeedbackSeen(string serverUrl, string machineCode)
        {
            Remote(serverUrl, "/api/feedback/seen", new JObject { ["machineCode"] = machineCode });
        }

        /// <summary>POST 到注册机；返回 data（缺省为空对象）。注册机拒绝或不可达时抛 <see cref="LicenseException"/>。</summary>
        private static JObject Remote(string serverUrl, string path, JObject body)
        {
            // Trimming trailing slashes keeps root + path from producing a double slash; a null or
            // blank URL is rejected before any network work.
            string root = (serverUrl ?? "").Trim().TrimEnd('/');
            if (root.Length == 0)
            {
                throw new LicenseException("未配置注册机地址");
            }
            string text;
            int status;
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(root + path);
                req.Method = "POST";
                req.ContentType = "application/json; charset=utf-8";
                req.Timeout = RemoteTimeoutMs;
                req.ReadWriteTimeout = RemoteTimeoutMs;
                // The body is compact JSON encoded as UTF-8, matching the charset declared in
                // ContentType.
                byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(bytes, 0, bytes.Length);
                }
                HttpWebResponse resp;
                // GetResponse throws a WebException for non-2xx statuses; when that exception
                // carries a response, it is read like a normal one so the server's error envelope
                // and message still reach the caller.
                try
                {
                    resp = (HttpWebResponse)req.GetResponse();
                }
                catch (WebException e) when (e.Response is HttpWebResponse)
                {
                    resp = (HttpWebResponse)e.Response;
                }
                // Status and body are captured inside the using block, before the response and
                // reader are disposed.
                using (resp)
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    status = (int)resp.StatusCode;
                    text = sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                // Any failure up to reading the body, including DNS errors, timeouts and
                // WebExceptions without a response, is reported as a connection failure with the
                // underlying message.
                throw new LicenseException("无法连接注册机：" + e.Message);
            }
            JObject env;
            try
            {
                // A body that is not a JSON object, such as an HTML error page, fails here and is
                // reported together with the HTTP status.
                env = JObject.Parse(text);
            }
            catch (Exception)
            {
                throw new LicenseException("注册机答复无法识别（HTTP " + status + "）");
            }
            // Both conditions must pass: a 2xx status and ok exactly true, so a missing or null ok
            // counts as rejection. The server's message is preferred, otherwise the status is
            // shown.
            if (status < 200 || status >= 300 || env.Value<bool?>("ok") != true)
            {
                string msg = LicenseInfo.Str(env, "message");
                throw new LicenseException(msg.Length > 0 ? msg : "注册机拒绝了请求（HTTP " + status + "）");
            }
            // Missing or non-object data becomes an empty JObject, so callers reading fields with
            // Str get "" instead of a null reference.
            return env["data"] as JObject ?? new JObject();
        }
    }
}
