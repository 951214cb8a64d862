/*
 * Manages one stored receipt image per sale. Build checks that the sale exists, renders it with
 * EReceiptRenderer from SaleHandlers.SaleReceiptJson, writes the file into a per-day folder and
 * records the path, hash and size in e_receipts. Get and AutoBuild both go through Build, and Get
 * forces a redraw whenever the row or the file is missing. MarkUpload and UploadBlocker track and
 * gate a later upload step, with credentials read from the config table through Config. MetaOf
 * turns a row into the JSON returned to callers and checks the file on disk each time.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Http;

namespace Telvoro.Pos.Core.EReceipt
{
    /// <summary>
    /// 电子结账单服务：渲染小票图片 + 落盘 + 元数据。
    /// 图片落盘到 &lt;dataDir&gt;/e-receipts/YYYYMMDD/&lt;单据号&gt;.&lt;png|jpg&gt;，数据库只存路径与元数据。
    /// </summary>
    public static class EReceiptService
    {
        /// <summary>
        /// Upload status labels; MarkUpload stores whatever status string it is given.
        /// </summary>
        public static readonly string[] WxStatuses = { "未上传", "已上传", "失败" };

        public static string RootDir(string dataDir)
        {
            // A blank dataDir falls back to the application base directory.
            return Path.Combine(string.IsNullOrWhiteSpace(dataDir) ? AppDomain.CurrentDomain.BaseDirectory : dataDir, "e-receipts");
        }

        // ---------- 生成 / 取图 ----------

        /// <summary>渲染并落盘；单据本就不存在时抛 NotFound</summary>
        public static JObject Build(ISqlDatabase db, string dataDir, string orderNo, bool force)
        {
            string no = (orderNo ?? "").Trim();
            if (no.Length == 0) { throw ApiException.BadRequest("单号不能为空"); }
            // The sale must exist before any e_receipts row is created.
            if (db.Query("SELECT order_no FROM sales WHERE order_no = ?", no).IsEmpty())
            {
                throw ApiException.NotFound("未找到该单据: " + no);
            }
            string now = Seeder.Now();
            // INSERT OR IGNORE creates the placeholder row only once, so create_time keeps the
            // first build's time and later calls reach the UPDATE below.
            db.Exec("INSERT OR IGNORE INTO e_receipts(order_no, wx_status, create_time) VALUES(?, '未生成', ?)", no, now);

            if (!force)
            {
                Row existing = db.Query("SELECT * FROM e_receipts WHERE order_no = ?", no).First();
                string old = existing != null ? (existing.GetString("file_path") ?? "") : "";
                // Without force, an existing file on disk is reused as is and nothing is
                // re-rendered.
                if (old.Length > 0 && File.Exists(old))
                {
                    return MetaOf(db, existing, false);
                }
            }

            // 直接复用订单小票预览的取数路径（SaleReceiptJson）
            var json = Http.SaleHandlers.SaleReceiptJson(db, no);
            EReceiptRenderer.ImageResult img = EReceiptRenderer.Render(json);
            // The renderer can still exceed the limit after its JPEG fallback; such an image is
            // rejected before any file is written.
            if (img.Data.Length > EReceiptRenderer.MaxBytes)
            {
                throw new InvalidOperationException("电子结账单图片超过 200KB，无法用于微信电子小票");
            }

            // The folder is named after the build time, not the sale time, so a forced rebuild on
            // a later day writes into a new folder.
            string dir = Path.Combine(RootDir(dataDir), DateTime.Now.ToString("yyyyMMdd"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, SafeFileName(no) + img.Ext);
            // 重生成换了扩展名（如 png→jpg）时删掉旧文件
            foreach (string ext in new[] { ".png", ".jpg" })
            {
                // Only the current day's folder is checked for a file with the other extension.
                string other = Path.Combine(dir, SafeFileName(no) + ext);
                if (!other.Equals(path, StringComparison.OrdinalIgnoreCase) && File.Exists(other))
                {
                    try { File.Delete(other); } catch (Exception) { }
                }
            }
            File.WriteAllBytes(path, img.Data);
            // Hash of the bytes just written, stored as lowercase hex.
            string sha = Sha256Hex(img.Data);

            // Each successful build resets the upload status to 未上传 and clears the last upload
            // message.
            db.Exec("UPDATE e_receipts SET file_path = ?, sha256 = ?, size = ?, wx_status = '未上传', " +
                    "wx_message = '', update_time = ? WHERE order_no = ?",
                path, sha, img.Data.Length, now, no);

            Row row = db.Query("SELECT * FROM e_receipts WHERE order_no = ?", no).First();
            return MetaOf(db, row, false);
        }

        /// <summary>读取（无记录/文件丢失时现场补生成）</summary>
        public static JObject Get(ISqlDatabase db, string dataDir, string orderNo, bool withImage)
        {
            string no = (orderNo ?? "").Trim();
            if (no.Length == 0) { throw ApiException.BadRequest("单号不能为空"); }

            Row row = db.Query("SELECT * FROM e_receipts WHERE order_no = ?", no).First();
            string path = row != null ? (row.GetString("file_path") ?? "") : "";
            if (row == null || path.Length == 0 || !File.Exists(path))
            {
                // Forced rebuild; it throws NotFound when the sale itself does not exist.
                Build(db, dataDir, no, true);
                row = db.Query("SELECT * FROM e_receipts WHERE order_no = ?", no).First();
            }
            return MetaOf(db, row, withImage);
        }

        /// <summary>结算后调用：吞掉一切异常</summary>
        public static void AutoBuild(ISqlDatabase db, string dataDir, string orderNo)
        {
            try
            {
                // Only a config value of exactly "0" disables automatic builds; a missing key
                // reads as an empty string and keeps them on.
                if ("0".Equals(Config(db, "ereceipt_auto").Trim())) { return; }
                // force is false, so an image already on disk for the order is kept.
                Build(db, dataDir, orderNo, false);
            }
            catch (Exception)
            {
                // 电子小票失败绝不影响已完成的结算
            }
        }

        /// <summary>
        /// 更新上传状态。
        /// transactionId / openid / message 为 null 时写入空串。
        /// </summary>
        public static void MarkUpload(ISqlDatabase db, string orderNo, string status,
            string transactionId, string openid, string message)
        {
            // If no e_receipts row exists for the order, the UPDATE changes nothing.
            db.Exec("UPDATE e_receipts SET wx_status = ?, wx_transaction_id = ?, wx_openid = ?, " +
                    "wx_message = ?, update_time = ? WHERE order_no = ?",
                status, transactionId ?? "", openid ?? "", message ?? "", Seeder.Now(), orderNo);
        }

        /// <summary>
        /// 上传前置条件检查：商户号 / 证书序列号 / 私钥 / 微信支付公钥ID 都就位才返回空串。
        /// </summary>
        public static string UploadBlocker(ISqlDatabase db)
        {
            // The checks run in a fixed order, and the message for the first missing setting is
            // returned.
            if (string.IsNullOrWhiteSpace(Config(db, "ereceipt_mchid"))) { return "未配置微信支付商户号（服务商商户号）"; }
            if (string.IsNullOrWhiteSpace(Config(db, "ereceipt_serial_no"))) { return "未配置商户 API 证书序列号"; }
            if (string.IsNullOrWhiteSpace(Config(db, "ereceipt_private_key"))) { return "未配置商户 API 私钥（PKCS#8）"; }
            if (string.IsNullOrWhiteSpace(Config(db, "ereceipt_public_key_id"))) { return "未配置微信支付公钥ID"; }
            return "";
        }

        public static string Config(ISqlDatabase db, string key)
        {
            object v = db.Scalar("SELECT value FROM config WHERE key = ?", key);
            // A missing key returns an empty string; stored values are trimmed.
            return v != null ? v.ToString().Trim() : "";
        }

        static JObject MetaOf(ISqlDatabase db, Row row, bool withImage)
        {
            var o = new JObject();
            o["orderNo"] = row.GetString("order_no");
            string path = row.GetString("file_path") ?? "";
            // Existence is checked again on disk, so a deleted file reports hasImage false even
            // though its path is still stored.
            bool has = path.Length > 0 && File.Exists(path);
            o["hasImage"] = has;
            // The size comes from the file when it exists, otherwise from the stored column.
            o["size"] = has ? new FileInfo(path).Length : row.GetLong("size");
            o["sha256"] = row.GetString("sha256") ?? "";
            o["ext"] = Path.GetExtension(path);
            // A blank status is shown as 未上传; the placeholder 未生成 written by Build is not blank
            // and passes through unchanged.
            o["wxStatus"] = NonEmpty(row.GetString("wx_status"), "未上传");
            o["wxMessage"] = row.GetString("wx_message") ?? "";
            o["wxTransactionId"] = row.GetString("wx_transaction_id") ?? "";
            o["wxOpenid"] = row.GetString("wx_openid") ?? "";
            o["createTime"] = row.GetString("create_time");
            o["updateTime"] = row.GetString("update_time") ?? "";
            // 上传条件前置检查
            string blocker = UploadBlocker(db);
            o["uploadReady"] = blocker.Length == 0;
            o["uploadHint"] = blocker;
            if (withImage && has)
            {
                // The image is read and base64-encoded only when it is requested and present.
                o["imageBase64"] = Convert.ToBase64String(File.ReadAllBytes(path));
            }
            return o;
        }

        static string NonEmpty(string s, string fallback) { return string.IsNullOrWhiteSpace(s) ? fallback : s; }

        /// <summary>去掉文件名里不允许的字符（理论上单据号安全，做兜底）</summary>
        static string SafeFileName(string name)
        {
            var sb = new StringBuilder(name.Length);
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (char c in name)
            {
                // Each character the platform forbids in file names becomes an underscore.
                sb.Append(Array.IndexOf(bad, c) >= 0 ? '_' : c);
            }
            return sb.ToString();
        }

        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(data);
                var sb = new StringBuilder(h.Length * 2);
                // "x2" gives two lowercase hex digits per byte, 64 characters for SHA-256.
                foreach (byte b in h) { sb.Append(b.ToString("x2")); }
                return sb.ToString();
            }
        }
    }
}
