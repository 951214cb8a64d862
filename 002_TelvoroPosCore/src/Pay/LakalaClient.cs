using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Pay
{
    /// <summary>
    /// 拉卡拉开放平台（v3 labs）客户端：付款码支付、查单、原路退款。
    /// 请求按 appId + 证书序列号 + PKCS#8 私钥做 SHA256withRSA 签名；金额一律以分为单位。
    /// </summary>
    public sealed class LakalaClient
    {
        /// <summary>拉卡拉开放平台生产网关（lk_url 未配置时用）。</summary>
        public const string DefaultUrl = "https://s2.lakala.com";

        /// <summary>拉卡拉"成功"返回码。</summary>
        private const string CodeOk = "BBS00000";

        /// <summary>请求网关的超时（毫秒）。</summary>
        private const int TimeoutMs = 15000;

        private readonly string _url;
        private readonly string _mchNo;
        private readonly string _termNo;
        private readonly string _appId;
        private readonly string _serialNo;
        private readonly string _privateKey;

        public LakalaClient(string url, string mchNo, string termNo, string appId, string serialNo, string privateKey)
        {
            // The trailing slash is removed because every path starts with '/'.
            _url = string.IsNullOrWhiteSpace(url) ? DefaultUrl : url.Trim().TrimEnd('/');
            _mchNo = mchNo ?? "";
            _termNo = termNo ?? "";
            _appId = appId ?? "";
            _serialNo = serialNo ?? "";
            _privateKey = privateKey ?? "";
        }

        /// <summary>退款结果。</summary>
        public sealed class RefundResult
        {
            public bool Success;

            public string Message;
        }

        /// <summary>
        /// 识别顾客付款码的渠道（WECHAT / ALIPAY / UNIONPAY）；商品条码（EAN-8/13、ITF-14 等）返回 null。
        /// 微信 18 位 10–15 开头；支付宝 16–24 位 25–30 开头；银联 19 位 62 开头。
        /// </summary>
        public static string DetectPayCodeChannel(string code)
        {
            string c = (code ?? "").Trim();
            // Only 16–24 digits pass, so EAN-8, EAN-13 and ITF-14 codes are rejected here.
            if (c.Length < 16 || c.Length > 24) return null;
            foreach (char ch in c)
            {
                if (ch < '0' || ch > '9') return null;
            }
            // This cannot throw: the checks above guarantee at least 16 ASCII digits.
            int prefix = int.Parse(c.Substring(0, 2), CultureInfo.InvariantCulture);
            // WeChat is checked first and needs exactly 18 digits. Prefixes 10–15 do not overlap
            // the Alipay range.
            if (c.Length == 18 && prefix >= 10 && prefix <= 15) return "WECHAT";
            // Alipay accepts any length from 16 to 24.
            if (prefix >= 25 && prefix <= 30) return "ALIPAY";
            if (c.Length == 19 && prefix == 62) return "UNIONPAY";
            return null;
        }

        /// <summary>
        /// 网关应答 → 收银端状态：BBS00000 取 trade_state（无则 SUCCESS）；
        /// 等待顾客输密码 / 处理中的返回码记为 USERPAYING（收银端继续查单）；其它返回码抛出网关的提示。
        /// </summary>
        private static string StatusOf(JObject resp)
        {
            string code = (string)resp["code"] ?? "";
            // Return codes are compared ordinally and are case-sensitive.
            if (CodeOk.Equals(code))
            {
                JObject data = resp["resp_data"] as JObject;
                string state = data == null ? null : (string)data["trade_state"];
                // A success without trade_state counts as paid. Otherwise the state is trimmed and
                // upper-cased, so " success " becomes "SUCCESS".
                return string.IsNullOrWhiteSpace(state) ? "SUCCESS" : state.Trim().ToUpperInvariant();
            }
            if ("BBS11112".Equals(code) || "BBS11105".Equals(code) || "BBS10000".Equals(code))
            {
                return "USERPAYING";
            }
            // Any other code throws, so a declined payment reaches the caller as an exception, not
            // as a status.
            throw new InvalidOperationException("拉卡拉：" + ((string)resp["msg"] ?? "") + "（" + code + "）");
        }

        /// <summary>付款码支付（被扫）；返回状态（见 <see cref="StatusOf"/>）。</summary>
        public string AuthCodePay(string outTradeNo, long amountCents, string authCode, string subject)
        {
            JObject d = Base();
            d["out_trade_no"] = outTradeNo;
            d["auth_code"] = authCode;
            // The amount goes as a decimal string of cents, so 1234 is sent as "1234".
            d["total_amount"] = amountCents.ToString(CultureInfo.InvariantCulture);
            d["subject"] = subject ?? "";
            // request_ip is always the loopback address.
            d["location_info"] = new JObject { ["request_ip"] = "127.0.0.1" };
            return StatusOf(Post("/api/v3/labs/trans/micropay", d));
        }

        /// <summary>按商户订单号查单；返回状态。</summary>
        public string Query(string outTradeNo)
        {
            JObject d = Base();
            d["out_trade_no"] = outTradeNo;
            return StatusOf(Post("/api/v3/labs/query/tradequery", d));
        }

        /// <summary>原路退款（金额：分）。网关拒绝或不可达都返回 Success=false，不抛异常。</summary>
        public RefundResult Refund(string outRefundNo, string origOrderId, long amountCents)
        {
            RefundResult r = new RefundResult();
            try
            {
                JObject d = Base();
                // The refund's own number goes in out_trade_no, and the original order number goes
                // in origin_out_trade_no.
                d["out_trade_no"] = outRefundNo;
                d["refund_amount"] = amountCents.ToString(CultureInfo.InvariantCulture);
                d["origin_out_trade_no"] = origOrderId;
                d["location_info"] = new JObject { ["request_ip"] = "127.0.0.1" };
                JObject resp = Post("/api/v3/labs/relation/refund", d);
                // Only BBS00000 counts as success. Unlike StatusOf, the processing codes count as
                // failure here.
                r.Success = CodeOk.Equals((string)resp["code"]);
                r.Message = (string)resp["msg"] ?? "";
            }
            catch (Exception ex)
            {
                // Any exception, whether from building, signing, sending or parsing, becomes a
                // failed result.
                r.Success = false;
                r.Message = ex.Message;
            }
            return r;
        }

        private JObject Base()
        {
            JObject d = new JObject();
            d["merchant_no"] = _mchNo;
            d["term_no"] = _termNo;
            return d;
        }

        /// <summary>
        /// 发请求：body = {req_time, version, req_data}；
        /// Authorization: LKLAPI-SHA256withRSA appid,serial_no,timestamp,nonce_str,signature，
        /// 签名串为 appid\nserial_no\ntimestamp\nnonce_str\nbody\n。
        /// </summary>
        private JObject Post(string path, JObject reqData)
        {
            JObject body = new JObject();
            // req_time is local time, while the signed timestamp is UTC epoch seconds.
            body["req_time"] = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            body["version"] = "3.0";
            body["req_data"] = reqData;
            // This compact string is both signed and sent, so the body must not be re-serialised
            // between the two.
            string json = body.ToString(Formatting.None);
            string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            // The nonce is the first 12 hex characters of a new GUID.
            string nonce = Guid.NewGuid().ToString("N").Substring(0, 12);
            // Each of the five values is followed by "\n", including the body, so the string ends
            // with a newline.
            string sig = RsaPem.SignSha256(_privateKey, _appId + "\n" + _serialNo + "\n" + ts + "\n" + nonce + "\n" + json + "\n");

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(_url + path);
            req.Method = "POST";
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            // Without Expect: 100-continue, the body is sent along with the headers instead of
            // waiting for an interim reply.
            req.ServicePoint.Expect100Continue = false;
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            req.Headers["Authorization"] = "LKLAPI-SHA256withRSA appid=\"" + _appId + "\",serial_no=\"" + _serialNo
                + "\",timestamp=\"" + ts + "\",nonce_str=\"" + nonce + "\",signature=\"" + sig + "\"";
            byte[] data = Encoding.UTF8.GetBytes(json);
            // ContentLength is the UTF-8 byte count, not the character count, so a non-ASCII
            // subject still matches.
            req.ContentLength = data.Length;
            WebResponse resp;
            try
            {
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(data, 0, data.Length);
                }
                resp = req.GetResponse();
            }
            catch (WebException we)
            {
                // No response at all means the gateway was never reached, for example a timeout or
                // connection failure.
                if (we.Response == null)
                {
                    throw new InvalidOperationException("拉卡拉网关连接失败：" + we.Message);
                }
                // 网关的错误状态也带 JSON 应答，照常解析
                resp = we.Response;
            }
            string text;
            using (resp)
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                text = sr.ReadToEnd();
            }
            try
            {
                return JObject.Parse(text);
            }
            catch (Exception)
            {
                // A body that is not JSON is reported without its text.
                throw new InvalidOperationException("拉卡拉网关应答无法解析");
            }
        }
    }
}
