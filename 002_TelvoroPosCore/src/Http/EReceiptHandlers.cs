/*
 * Connects electronic receipt routes to EReceiptService and EReceiptWechatUploader, and keeps the
 * merchant settings they use as config keys. The data handlers need POS_FLOW_QUERY and pass the
 * database and data directory through. Build and Upload audit every call against the order number.
 * The settings pair needs BACK_SETTING_PAY: reading reports whether a private key is stored
 * without returning it, and saving writes only the fields present in the body.
 */
using System;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.EReceipt;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 电子结账单 API
    ///
    /// 收银端：
    ///   GET  /api/e-receipt?orderNo=&amp;image=0|1   读取
    ///   POST /api/e-receipt/build                  {orderNo, force?} 强制重生成（数据变更后的刷新入口）
    ///   POST /api/e-receipt/upload                 {orderNo, transactionId?, openid?, outTradeNo?} 手动上传
    ///
    /// 设置（BACK_SETTING_PAY，含商户 API 私钥）：
    ///   GET  /api/settings/e-receipt
    ///   POST /api/settings/e-receipt
    /// </summary>
    public static class EReceiptHandlers
    {
        // ============== 数据 ==============

        /// <summary>读取订单的电子结账单（image=0 省略大图字段）。</summary>
        public static ApiResponse Get(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_FLOW_QUERY");
            string orderNo = req.QueryParam("orderNo");
            string img = req.QueryParam("image");
            // A missing image parameter counts as "1", and only the trimmed value "0" drops the
            // image, so image=false still includes it.
            bool includeImage = !"0".Equals((img ?? "1").Trim());
            return ApiResponse.Ok(EReceiptService.Get(ctx.Db.Db(), ctx.DataDir, orderNo, includeImage));
        }

        /// <summary>强制重生成。</summary>
        public static ApiResponse Build(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_FLOW_QUERY");
            // A missing orderNo reaches the service as an empty string, and the audit entry is
            // written whatever result comes back.
            string orderNo = req.BodyString("orderNo", "").Trim();
            bool force = req.BodyBool("force", false);
            JObject r = EReceiptService.Build(ctx.Db.Db(), ctx.DataDir, orderNo, force);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "sale.e-receipt", orderNo, "重新生成电子结账单");
            return ApiResponse.Ok(r);
        }

        /// <summary>手动触发上传（可传微信支付单号/用户标识）。</summary>
        public static ApiResponse Upload(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_FLOW_QUERY");
            string orderNo = req.BodyString("orderNo", "").Trim();
            string tx = req.BodyString("transactionId", "").Trim();
            string openid = req.BodyString("openid", "").Trim();
            string outTrade = req.BodyString("outTradeNo", "").Trim();
            JObject r = EReceiptWechatUploader.Upload(ctx.Db.Db(), ctx.DataDir, orderNo, tx, openid, outTrade);
            // A missing or null ok counts as failure, and the audit text then appends
            // r["message"].
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "sale.e-receipt.upload", orderNo,
                ((bool?)r["ok"]).GetValueOrDefault() ? "上传成功" : "上传失败：" + (string)r["message"]);
            return ApiResponse.Ok(r);
        }

        // ============== 商户 API 配置（BACK_SETTING_PAY）==============

        public static ApiResponse SettingsGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_PAY");
            string key = ApiServer.ConfigGet(ctx, "ereceipt_private_key", "");
            // auto counts as on unless it is stored as "0", while uploadEnable is on only for "1",
            // so settings that were never saved read as auto on and upload off.
            return ApiResponse.Ok(new JObject
            {
                ["auto"] = !"0".Equals(ApiServer.ConfigGet(ctx, "ereceipt_auto", "1").Trim()),
                ["mchid"] = ApiServer.ConfigGet(ctx, "ereceipt_mchid", ""),
                ["subMchid"] = ApiServer.ConfigGet(ctx, "ereceipt_sub_mchid", ""),
                ["serialNo"] = ApiServer.ConfigGet(ctx, "ereceipt_serial_no", ""),
                ["publicKeyId"] = ApiServer.ConfigGet(ctx, "ereceipt_public_key_id", ""),
                ["privateKeySet"] = key.Length > 0,                 // 已设置（不回传明文私钥，防泄露）
                ["uploadEnable"] = "1".Equals(ApiServer.ConfigGet(ctx, "ereceipt_upload_enable", "0").Trim()),
                ["uploadHint"] = EReceiptService.UploadBlocker(ctx.Db.Db())
            });
        }

        /// <summary>保存。privateKey 为空表示不修改；clearPrivateKey=true 清空。</summary>
        public static ApiResponse SettingsSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_PAY");

            // Whether the key is present, not its value, decides if auto is written; an absent key
            // leaves the stored setting unchanged.
            if (req.Body["auto"] != null)
                ApiServer.ConfigSet(ctx, "ereceipt_auto", req.BodyBool("auto", true) ? "1" : "0");
            SaveText(req, ctx, "mchid", "ereceipt_mchid", 32);
            SaveText(req, ctx, "subMchid", "ereceipt_sub_mchid", 32);
            SaveText(req, ctx, "serialNo", "ereceipt_serial_no", 128);
            SaveText(req, ctx, "publicKeyId", "ereceipt_public_key_id", 128);
            if (req.Body["uploadEnable"] != null)
                ApiServer.ConfigSet(ctx, "ereceipt_upload_enable", req.BodyBool("uploadEnable", false) ? "1" : "0");

            // clearPrivateKey takes priority over privateKey, and a blank or whitespace privateKey
            // keeps the stored key.
            if (req.BodyBool("clearPrivateKey", false))
                ApiServer.ConfigSet(ctx, "ereceipt_private_key", "");
            else
            {
                string key = req.BodyString("privateKey", "");
                if (key.Trim().Length > 0)
                {
                    // The length limit applies to the untrimmed text. Literal backslash-n pairs
                    // become real newlines, so a key pasted as one line with \n escapes is stored
                    // with line breaks.
                    if (key.Length > 16384) throw ApiException.BadRequest("私钥过长（应为本机粘贴的 PEM 文件内容）");
                    ApiServer.ConfigSet(ctx, "ereceipt_private_key", key.Replace("\\n", "\n"));
                }
            }

            // The label reads the stored upload flag after all writes, so it shows the saved state
            // even when uploadEnable was not in the body.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.e-receipt", null,
                "1".Equals(ApiServer.ConfigGet(ctx, "ereceipt_upload_enable", "0").Trim()) ? "正式上传已开启" : "演练模式");
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }

        /// <summary>
        /// Skips fields missing from the body. The value is trimmed before the length check, so a
        /// 33-character mchid fails its limit of 32, and an empty string overwrites the setting
        /// with "".
        /// </summary>
        private static void SaveText(ApiRequest req, ApiContext ctx, string field, string key, int maxLen)
        {
            if (req.Body[field] == null) return;
            string v = req.BodyString(field, "").Trim();
            if (v.Length > maxLen) throw ApiException.BadRequest(key + " 过长（≤" + maxLen + " 字符）");
            ApiServer.ConfigSet(ctx, key, v);
        }
    }
}
