/*
 * Uploads one order's electronic receipt image to the WeChat Pay shopping-receipt API. Upload
 * checks the blocker and the inputs, makes sure the image exists and builds a meta JSON object
 * with the image's SHA-256. It signs that object with the merchant key, then either stops as a dry
 * run or calls Send and records the outcome with EReceiptService.MarkUpload. Validation, signing
 * and transport failures come back as a JObject with ok false, built by Result.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Pay;

namespace Telvoro.Pos.Core.EReceipt
{
    /// <summary>
    /// 电子结账单上传微信支付（APIv3 电子小票）：multipart 的 meta（含图片 sha256）+ file，
    /// 按商户 API 私钥签名。ereceipt_upload_enable≠1 时为演练模式：组包、签名但不发送。
    /// 接口地址取 ereceipt_api_base（缺省微信支付 APIv3 域名）。
    /// </summary>
    public static class EReceiptWechatUploader
    {
        /// <summary>微信支付 APIv3 域名（ereceipt_api_base 未配置时用）。</summary>
        public const string DefaultApiBase = "https://api.mch.weixin.qq.com";

        private const string UploadPath = "/v3/marketing/shopping-receipt/shoppingreceipts";

        /// <summary>上传一单的电子结账单；返回 {ok, message, dryRun}。</summary>
        public static JObject Upload(ISqlDatabase db, string dataDir, string orderNo, string transactionId, string openid, string outTradeNo)
        {
            JObject r = new JObject();
            // Set to false up front so every early return carries the field; only the dry-run
            // branch sets it to true.
            r["dryRun"] = false;
            string blocker = EReceiptService.UploadBlocker(db);
            // An empty blocker string means uploading is allowed; any other text is returned as
            // the failure message.
            if (blocker.Length > 0) return Result(r, false, blocker);
            if (string.IsNullOrWhiteSpace(transactionId)) return Result(r, false, "请填写微信支付单号（transaction_id）");
            if (string.IsNullOrWhiteSpace(openid)) return Result(r, false, "请填写顾客 openid");

            string no = (orderNo ?? "").Trim();
            // Called for its side effect of producing the image; the return value is unused, and
            // file_path is read back from e_receipts afterwards.
            EReceiptService.Get(db, dataDir, no, false);   // 图片缺失时现场补生成
            Row row = db.Query("SELECT file_path FROM e_receipts WHERE order_no = ?", no).First();
            string path = row.GetString("file_path");
            byte[] file = File.ReadAllBytes(path);

            string mchid = EReceiptService.Config(db, "ereceipt_mchid");
            string subMchid = EReceiptService.Config(db, "ereceipt_sub_mchid");
            JObject meta = new JObject();
            meta["transaction_id"] = transactionId.Trim();
            // Exactly one of transaction_sub_mchid and transaction_mchid is sent, and the sub
            // merchant id wins when it is configured.
            if (subMchid.Length > 0) meta["transaction_sub_mchid"] = subMchid;
            else meta["transaction_mchid"] = mchid;
            // 商户订单号默认用本单号
            meta["out_trade_no"] = string.IsNullOrWhiteSpace(outTradeNo) ? no : outTradeNo.Trim();
            meta["openid"] = openid.Trim();
            meta["sha256"] = EReceiptService.Sha256Hex(file);
            meta["upload_time"] = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
            // Serialized once without indentation. These exact bytes are both signed and sent as
            // the meta part, so serializing again between the two steps could break the signature
            // check.
            string metaJson = meta.ToString(Formatting.None);

            // 签名串：POST\n路径\n时间戳\n随机串\nmeta\n
            string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            // The random 32-hex-digit nonce and the UTC Unix seconds in ts appear both in the
            // signed text and in the Authorization header, and the two must agree.
            string nonce = Guid.NewGuid().ToString("N");
            string auth;
            try
            {
                // The signature covers only the API path, not the host, so changing
                // ereceipt_api_base does not change it. Key problems raised as
                // InvalidOperationException become a failure result.
                string sig = RsaPem.SignSha256(EReceiptService.Config(db, "ereceipt_private_key"),
                    "POST\n" + UploadPath + "\n" + ts + "\n" + nonce + "\n" + metaJson + "\n");
                auth = "WECHATPAY2-SHA256-RSA2048 mchid=\"" + mchid + "\",nonce_str=\"" + nonce + "\",timestamp=\"" + ts
                    + "\",serial_no=\"" + EReceiptService.Config(db, "ereceipt_serial_no") + "\",signature=\"" + sig + "\"";
            }
            catch (InvalidOperationException ex)
            {
                return Result(r, false, ex.Message);
            }
            r["meta"] = meta;

            // Dry run: anything other than the exact value "1" stops here with ok true and the
            // meta attached, and nothing is recorded through MarkUpload.
            if (!"1".Equals(EReceiptService.Config(db, "ereceipt_upload_enable")))
            {
                r["dryRun"] = true;
                return Result(r, true, "已组包并签名；开启「上传」后才真正提交微信支付");
            }

            string apiBase = EReceiptService.Config(db, "ereceipt_api_base");
            if (apiBase.Length == 0) apiBase = DefaultApiBase;
            string msg;
            bool ok;
            // Connection errors thrown by Send become a failure message, so the upload status is
            // still recorded.
            try
            {
                ok = Send(apiBase.TrimEnd('/') + UploadPath, auth, EReceiptService.Config(db, "ereceipt_public_key_id"),
                    metaJson, file, Path.GetFileName(path), out msg);
            }
            catch (Exception ex)
            {
                ok = false;
                msg = "微信支付接口连接失败：" + ex.Message;
            }
            // Both outcomes are recorded, with Send's message or the connection error text.
            EReceiptService.MarkUpload(db, no, ok ? "已上传" : "失败", transactionId.Trim(), openid.Trim(), msg);
            return Result(r, ok, msg);
        }

        /// <summary>multipart/form-data 提交；2xx 为成功，否则取应答的 message。</summary>
        private static bool Send(string url, string auth, string publicKeyId, string metaJson, byte[] file, string fileName, out string message)
        {
            // A random boundary makes it unlikely that the marker appears inside the JSON or the
            // image bytes.
            string boundary = "----telvoro" + Guid.NewGuid().ToString("N");
            MemoryStream ms = new MemoryStream();
            byte[] head1 = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"meta\"\r\n"
                + "Content-Type: application/json\r\n\r\n" + metaJson + "\r\n");
            // Only a .jpg name gives image/jpeg; every other name, .jpeg included, is labeled
            // image/png.
            string mime = fileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg" : "image/png";
            byte[] head2 = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\""
                + fileName + "\"\r\nContent-Type: " + mime + "\r\n\r\n");
            // The leading CRLF ends the file bytes before the closing boundary, which ends with
            // two extra dashes.
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            ms.Write(head1, 0, head1.Length);
            ms.Write(head2, 0, head2.Length);
            ms.Write(file, 0, file.Length);
            ms.Write(tail, 0, tail.Length);
            byte[] data = ms.ToArray();

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            // Turns off the Expect: 100-continue handshake so the body is sent together with the
            // headers.
            req.ServicePoint.Expect100Continue = false;
            req.ContentType = "multipart/form-data; boundary=" + boundary;
            req.Accept = "application/json";
            req.Headers["Authorization"] = auth;
            // Wechatpay-Serial carries the configured public key id.
            req.Headers["Wechatpay-Serial"] = publicKeyId;
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream())
            {
                s.Write(data, 0, data.Length);
            }
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException we)
            {
                // Non-2xx responses arrive as a WebException, and their response is read like a
                // success so the error body can be parsed. Failures with no response are rethrown
                // to Upload.
                resp = we.Response as HttpWebResponse;
                if (resp == null) throw;
            }
            using (resp)
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                string text = sr.ReadToEnd();
                int code = (int)resp.StatusCode;
                if (code >= 200 && code < 300)
                {
                    message = "微信支付已受理";
                    return true;
                }
                string m = null;
                // A body that is not JSON or has no message falls back to the status, giving e.g.
                // "上传失败：HTTP 500".
                try { m = (string)JObject.Parse(text)["message"]; } catch (Exception) { }
                message = "上传失败：" + (string.IsNullOrEmpty(m) ? "HTTP " + code : m);
                return false;
            }
        }

        private static JObject Result(JObject r, bool ok, string message)
        {
            // Changes and returns the same object, so fields set earlier (dryRun, meta) stay in
            // the result.
            r["ok"] = ok;
            r["message"] = message;
            return r;
        }
    }
}
