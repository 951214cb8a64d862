/*
 * Serves the cashier's scan-to-pay endpoints against two payment gateways. Each handler first
 * requires the POS_OPEN permission and validates the amount or order id from the body. Where a new
 * payment starts, it generates a local order id. It then calls the gateway and returns the order
 * id with the gateway's status string, leaving the paid, closed or pending decision to the caller.
 * The Lakala calls go through a LakalaClient built from lk_* settings on each request. The Yeepay
 * calls go through the private Yeepay helper, which builds, signs and posts a sorted form and
 * checks the result code. Gateway failures reach the cashier as 400 responses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Pay;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 聚合支付接口（收银台扫码收款）
    ///
    ///   POST /api/pay/lakala/authcode   {amount(元), authCode, goodsName} → {orderId, status}
    ///   POST /api/pay/lakala/query      {orderId} → {status}
    ///   POST /api/pay/yeepay/prepay     {amount(元), goodsName} → {orderId, status, prePayTn}
    ///   POST /api/pay/yeepay/authcode   {amount(元), authCode, goodsName} → {orderId, status}
    ///   POST /api/pay/yeepay/query      {orderId} → {status}
    ///
    /// status：SUCCESS = 已付；FAIL / CLOSE / CLOSED / TIME_OUT = 已关闭；其它 = 未定，收银端继续查单。
    /// </summary>
    internal static class PayHandlers
    {
        /// <summary>易宝开放平台网关（yb_url 未配置时用）。</summary>
        private const string YeepayDefaultUrl = "https://openapi.yeepay.com/yop-center";

        // ---------- 拉卡拉 ----------

        /// <summary>按 lk_* 配置建拉卡拉客户端（退货原路退回也用它）。</summary>
        internal static LakalaClient BuildLakala(ApiContext ctx)
        {
            // Settings are read every time this is called, so a changed setting applies to the
            // next request.
            return new LakalaClient(
                ApiServer.ConfigGet(ctx, "lk_url", ""),
                ApiServer.ConfigGet(ctx, "lk_mch_no", ""),
                ApiServer.ConfigGet(ctx, "lk_term_no", ""),
                ApiServer.ConfigGet(ctx, "lk_app_id", ""),
                ApiServer.ConfigGet(ctx, "lk_serial_no", ""),
                ApiServer.ConfigGet(ctx, "lk_private_key", ""));
        }

        /// <summary>拉卡拉付款码收款：金额按元收，按分下单。</summary>
        public static ApiResponse LakalaAuthCodePay(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            double amount = req.BodyDouble("amount", 0);
            string authCode = req.BodyString("authCode", "").Trim();
            // Amounts below half a fen are rejected because they would round to zero fen.
            if (amount < 0.005) throw ApiException.BadRequest("收款金额必须大于 0");
            if (authCode.Length == 0) throw ApiException.BadRequest("付款码不能为空");
            // The id is generated locally and returned with the status, so the cashier can query
            // this same order while its status is undetermined.
            string orderId = NewOrderId("LK");
            // Yuan are converted to fen by rounding rather than truncating the double product, so
            // 12.34 becomes 1234 even when the product lands just below it. The goods name has a
            // default when absent.
            string status = Call(() => BuildLakala(ctx).AuthCodePay(orderId, (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero), authCode,
                req.BodyString("goodsName", "POS收银")));
            JObject data = new JObject();
            data["orderId"] = orderId;
            data["status"] = status;
            return ApiResponse.Ok(data);
        }

        /// <summary>拉卡拉查单。</summary>
        public static ApiResponse LakalaQuery(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            string orderId = req.BodyString("orderId", "").Trim();
            if (orderId.Length == 0) throw ApiException.BadRequest("订单号不能为空");
            JObject data = new JObject();
            data["orderId"] = orderId;
            // The gateway's status string is passed through unchanged for the cashier to
            // interpret.
            data["status"] = Call(() => BuildLakala(ctx).Query(orderId));
            return ApiResponse.Ok(data);
        }

        // ---------- 易宝 ----------

        /// <summary>易宝预下单（主扫：返回顾客扫的支付串）。</summary>
        public static ApiResponse YeepayPrepay(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            double amount = req.BodyDouble("amount", 0);
            if (amount < 0.005) throw ApiException.BadRequest("收款金额必须大于 0");
            string orderId = NewOrderId("YB");
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["orderId"] = orderId;
            // The gateway receives yuan as invariant-culture text with two decimals, so 12.3 is
            // sent as "12.30".
            p["orderAmount"] = amount.ToString("F2", CultureInfo.InvariantCulture);
            p["goodsName"] = req.BodyString("goodsName", "POS收银");
            JObject r = Yeepay(ctx, "/rest/v1.0/aggpay/pre-pay", p);
            JObject data = new JObject();
            data["orderId"] = orderId;
            // A missing status or payment string becomes an empty string rather than JSON null.
            data["status"] = (string)r["status"] ?? "";
            data["prePayTn"] = (string)r["prePayTn"] ?? "";
            return ApiResponse.Ok(data);
        }

        /// <summary>易宝付款码收款（被扫）。</summary>
        public static ApiResponse YeepayAuthCodePay(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            double amount = req.BodyDouble("amount", 0);
            string authCode = req.BodyString("authCode", "").Trim();
            if (amount < 0.005) throw ApiException.BadRequest("收款金额必须大于 0");
            if (authCode.Length == 0) throw ApiException.BadRequest("付款码不能为空");
            string orderId = NewOrderId("YB");
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["orderId"] = orderId;
            p["orderAmount"] = amount.ToString("F2", CultureInfo.InvariantCulture);
            p["goodsName"] = req.BodyString("goodsName", "POS收银");
            p["authCode"] = authCode;
            JObject r = Yeepay(ctx, "/rest/v1.0/aggpay/pay", p);
            JObject data = new JObject();
            data["orderId"] = orderId;
            data["status"] = (string)r["status"] ?? "";
            return ApiResponse.Ok(data);
        }

        /// <summary>易宝查单。</summary>
        public static ApiResponse YeepayQuery(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            string orderId = req.BodyString("orderId", "").Trim();
            if (orderId.Length == 0) throw ApiException.BadRequest("订单号不能为空");
            Dictionary<string, string> p = new Dictionary<string, string>();
            p["orderId"] = orderId;
            // The query uses the local order id that YeepayPrepay or YeepayAuthCodePay returned.
            JObject r = Yeepay(ctx, "/rest/v1.0/trade/order/query", p);
            JObject data = new JObject();
            data["orderId"] = orderId;
            data["status"] = (string)r["status"] ?? "";
            return ApiResponse.Ok(data);
        }

        /// <summary>
        /// 调易宝网关（yb_url）：表单参数带商户号，按参数名排序后的串用 yb_private_key 做 SHA256withRSA 签名，
        /// Authorization: YOP-RSA2048-SHA256 yop-auth-v3/{yb_app_key}/{timestamp}/1800/{签名}。
        /// 应答 {result:{code, message, ...}}，code 非 00000 抛出网关提示。
        /// </summary>
        private static JObject Yeepay(ApiContext ctx, string path, Dictionary<string, string> p)
        {
            // A trailing slash is stripped so that url + path does not produce a double slash; a
            // blank setting falls back to the default gateway constant.
            string url = ApiServer.ConfigGet(ctx, "yb_url", "").Trim().TrimEnd('/');
            if (url.Length == 0) url = YeepayDefaultUrl;
            string appKey = ApiServer.ConfigGet(ctx, "yb_app_key", "");
            // Both merchant fields are added to the caller's dictionary before sorting, so they
            // are part of the signed text. Both carry the same configured value.
            p["parentMerchantNo"] = ApiServer.ConfigGet(ctx, "yb_mch_no", "");
            p["merchantNo"] = p["parentMerchantNo"];
            List<string> keys = new List<string>(p.Keys);
            // Ordinal sorting gives a culture-independent key order. The same form string is both
            // signed and sent as the body, so the signature covers exactly the bytes posted.
            keys.Sort(StringComparer.Ordinal);
            StringBuilder form = new StringBuilder();
            foreach (string k in keys)
            {
                if (form.Length > 0) form.Append('&');
                // Keys and values are percent-encoded, and a null value is sent as an empty value.
                form.Append(Uri.EscapeDataString(k)).Append('=').Append(Uri.EscapeDataString(p[k] ?? ""));
            }
            // The timestamp is taken in UTC Unix seconds once, before the call, and goes into the
            // Authorization header.
            string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            string text = Call(() =>
            {
                // Signing runs inside Call, so an InvalidOperationException raised while signing
                // becomes a 400 for the cashier, the same as a connection failure.
                string sig = RsaPem.SignSha256(ApiServer.ConfigGet(ctx, "yb_private_key", ""), form.ToString());
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + path);
                req.Method = "POST";
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                // This turns off the Expect: 100-continue handshake, so headers and body go out
                // without waiting for an interim reply.
                req.ServicePoint.Expect100Continue = false;
                req.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                req.Headers["Authorization"] = "YOP-RSA2048-SHA256 yop-auth-v3/" + appKey + "/" + ts + "/1800/" + sig;
                byte[] data = Encoding.UTF8.GetBytes(form.ToString());
                req.ContentLength = data.Length;
                WebResponse resp;
                try
                {
                    using (Stream s = req.GetRequestStream()) { s.Write(data, 0, data.Length); }
                    resp = req.GetResponse();
                }
                catch (WebException we)
                {
                    // With no response at all (for example a refused connection or a timeout), the
                    // error becomes an InvalidOperationException that Call turns into a 400. With
                    // an HTTP error response, its body is still read, so the gateway's own code
                    // and message can be reported.
                    if (we.Response == null) throw new InvalidOperationException("易宝网关连接失败：" + we.Message);
                    resp = we.Response;
                }
                using (resp)
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            });
            JObject result;
            try
            {
                // A parse failure and a reply without an object-valued result are handled the same
                // way and reported as an unparseable reply.
                result = JObject.Parse(text)["result"] as JObject;
            }
            catch (Exception)
            {
                result = null;
            }
            if (result == null) throw ApiException.BadRequest("易宝网关应答无法解析");
            string code = (string)result["code"] ?? "";
            // Only the exact code 00000 counts as success. In every other case, both the gateway
            // message and the code are put into the error text.
            if (!"00000".Equals(code))
            {
                throw ApiException.BadRequest("易宝：" + ((string)result["message"] ?? "") + "（" + code + "）");
            }
            return result;
        }

        /// <summary>本机生成的商户订单号：前缀 + 毫秒时间 + 4 位随机数。</summary>
        private static string NewOrderId(string prefix)
        {
            // The id is local time to the millisecond plus a random suffix from 1000 to 9999. A
            // two-character prefix gives 2 + 17 + 4 = 23 characters. The Random is seeded from a
            // new Guid's hash on each call, so calls within the same millisecond are seeded
            // independently.
            return prefix + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture)
                + new Random(Guid.NewGuid().GetHashCode()).Next(1000, 10000).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>网关调用失败（不可达 / 拒绝 / 私钥问题）转成 400 给收银端提示。</summary>
        private static T Call<T>(Func<T> f)
        {
            // Only InvalidOperationException is converted; ApiException and every other exception
            // type pass through unchanged.
            try
            {
                return f();
            }
            catch (InvalidOperationException ex)
            {
                throw ApiException.BadRequest(ex.Message);
            }
        }
    }
}
