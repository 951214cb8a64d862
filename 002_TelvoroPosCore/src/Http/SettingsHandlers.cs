/*
 * Implements the settings HTTP endpoints. Each handler first checks login or permission through
 * ApiServer, then reads or writes flat string config keys with ApiServer.ConfigGet/ConfigSet, and
 * answers with an ApiResponse. Read endpoints fill a JObject with stored values and fallback
 * defaults, show stored payment keys only as "***", and map receipt values onto a fixed set.
 * ConfigGet also reads the cloud fields through CloudSettings.Load. Save endpoints check body
 * fields and throw ApiException.BadRequest on bad input, and most of them write an audit entry
 * afterwards. The helpers SaveVersion, SaveUrl and SaveReceiptSwitch write a key only when its
 * body field is present, so an omitted field keeps its stored value.
 */
using System;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Db;


namespace Telvoro.Pos.Core.Http
{
    /// <summary>设置类 HTTP 端点的处理逻辑。</summary>
    internal static class SettingsHandlers
    {
        /// <summary>config.get —— 读取系统配置。</summary>
        public static ApiResponse ConfigGet(ApiRequest req, ApiContext ctx)
        {
            // This single permission check covers the whole response, which spans device, mode,
            // payment, channel and backup fields. It runs before any config value is read.
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE", "BACK_SETTING_MODE",
                "BACK_SETTING_PAY", "BACK_SETTING_CHANNEL", "BACK_SETTING_BACKUP");
            JObject data = new JObject();
            data["app_mode"] = ApiServer.ConfigGet(ctx, "app_mode", "SINGLE");
            data["master_ip"] = ApiServer.ConfigGet(ctx, "master_ip", "");
            // api_port is read as an int with fallback 18080. The other values stay strings, so
            // the upgrade latest and force values come back as stored text, for example "0".
            data["api_port"] = ApiServer.ConfigGetInt(ctx, "api_port", 18080);
            data["upgrade_channel"] = ApiServer.ConfigGet(ctx, "upgrade_channel", "prod");
            data["upgrade_test_latest"] = ApiServer.ConfigGet(ctx, "upgrade_test_latest", "0");
            data["upgrade_prod_latest"] = ApiServer.ConfigGet(ctx, "upgrade_prod_latest", "0");
            data["upgrade_test_force"] = ApiServer.ConfigGet(ctx, "upgrade_test_force", "0");
            data["upgrade_prod_force"] = ApiServer.ConfigGet(ctx, "upgrade_prod_force", "0");
            data["upgrade_test_url"] = ApiServer.ConfigGet(ctx, "upgrade_test_url", "");
            data["upgrade_prod_url"] = ApiServer.ConfigGet(ctx, "upgrade_prod_url", "");
            data["yb_mch_no"] = ApiServer.ConfigGet(ctx, "yb_mch_no", "");
            data["yb_url"] = ApiServer.ConfigGet(ctx, "yb_url", "");
            data["yb_app_key"] = ApiServer.ConfigGet(ctx, "yb_app_key", "");
            // AES 密钥 / RSA 私钥——永不回传明文，只给「是否已配置」占位符，免密钥泄露给任意登录员工
            string ybKey = ApiServer.ConfigGet(ctx, "yb_key", "");
            // Only presence is revealed: an empty stored key gives "", and anything else gives
            // "***". Pay leaves yb_key unchanged when the submitted key is blank.
            data["yb_key"] = ybKey.Length == 0 ? "" : "***";
            string ybPriv = ApiServer.ConfigGet(ctx, "yb_private_key", "");
            // Same masking for the RSA key. Pay overwrites yb_private_key whenever privateKey is
            // present in the body, even as an empty string, and this then reports "".
            data["yb_private_key"] = ybPriv.Length == 0 ? "" : "***";
            // 拉卡拉参数——私钥 PKCS8 PEM 不回传明文，只给「是否已配置」占位符
            data["lk_mch_no"] = ApiServer.ConfigGet(ctx, "lk_mch_no", "");
            data["lk_term_no"] = ApiServer.ConfigGet(ctx, "lk_term_no", "");
            data["lk_url"] = ApiServer.ConfigGet(ctx, "lk_url", "");
            string lkPriv = ApiServer.ConfigGet(ctx, "lk_private_key", "");
            data["lk_private_key"] = lkPriv.Length == 0 ? "" : "***";
            // The cloud values come from CloudSettings.Load over a DbKvStore on the same database,
            // not from ApiServer.ConfigGet.
            Telvoro.Pos.Core.Cloud.CloudSettings cs =
                Telvoro.Pos.Core.Cloud.CloudSettings.Load(new Telvoro.Pos.Core.Db.DbKvStore(ctx.Db));
            data["cloud_saas_url"] = cs.SaasBaseUrl;
            data["cloud_relay_host"] = cs.RelayHost;
            data["cloud_relay_port"] = cs.RelayPort;
            // Enabled is a bool and is sent as the string "1" or "0".
            data["cloud_enabled"] = cs.Enabled ? "1" : "0";
            return ApiResponse.Ok(data);
        }

        /// <summary>settings.cloud —— 保存 总部/SAAS 云接入配置。</summary>
        public static ApiResponse Cloud(ApiRequest req, ApiContext ctx)
        {
            // Only BACK_SETTING_MODE is needed. Unlike the other save handlers here, this one
            // writes no audit entry.
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_MODE");
            string saasUrl = req.BodyString("saasUrl");
            string relayHost = req.BodyString("relayHost");
            string relayPort = req.BodyString("relayPort");
            // Null and whitespace-only values are both rejected. The stored values are the trimmed
            // text.
            if (saasUrl == null || saasUrl.Trim().Length == 0)
                throw ApiException.BadRequest("请填写 SAAS 地址");
            if (relayHost == null || relayHost.Trim().Length == 0)
                throw ApiException.BadRequest("请填写中转地址");
            int port;
            // A missing port is parsed as "" and fails as not-a-number. With NumberStyles.Integer,
            // " 9000 " parses to 9000, but "9000.0" fails.
            if (!int.TryParse((relayPort == null ? "" : relayPort.Trim()),
                System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out port))
                throw ApiException.BadRequest("中转端口必须是数字");
            // Values such as "0" or "70000" parse but are rejected by this range check.
            if (port < 1 || port > 65535)
                throw ApiException.BadRequest("中转端口不合法");
            ApiServer.ConfigSet(ctx, "cloud_saas_url", saasUrl.Trim());
            ApiServer.ConfigSet(ctx, "cloud_relay_host", relayHost.Trim());
            ApiServer.ConfigSet(ctx, "cloud_relay_port", port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            // This handler has no path that writes "0", so saving here always marks cloud access
            // as enabled.
            ApiServer.ConfigSet(ctx, "cloud_enabled", "1");
            return ApiResponse.Ok();
        }

        /// <summary>settings.mode —— 切换 单机/主机/从机 模式。</summary>
        public static ApiResponse Mode(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_MODE");
            string appMode = req.BodyString("appMode");
            // The comparison ignores case, so "master" passes. The value is stored exactly as
            // sent, so app_mode can hold "master".
            if (appMode == null || (!"SINGLE".Equals(appMode, StringComparison.OrdinalIgnoreCase)
                && !"MASTER".Equals(appMode, StringComparison.OrdinalIgnoreCase)
                && !"SLAVE".Equals(appMode, StringComparison.OrdinalIgnoreCase)))
                throw ApiException.BadRequest("非法模式: " + appMode);
            // The port comes from the body as a double with fallback 18080. The int cast drops the
            // fraction, so 18080.9 becomes 18080 before the range check.
            int port = (int)req.BodyDouble("port", 18080);
            if (port < 1 || port > 65535) throw ApiException.BadRequest("端口必须在 1-65535 之间");
            // masterIp is not validated and defaults to "", so saving without it clears master_ip.
            string masterIp = req.BodyString("masterIp", "");
            ApiServer.ConfigSet(ctx, "app_mode", appMode);
            ApiServer.ConfigSet(ctx, "master_ip", masterIp.Trim());
            ApiServer.ConfigSet(ctx, "api_port", port.ToString(System.Globalization.CultureInfo.InvariantCulture));
            JObject data = new JObject();
            data["ok"] = true;
            // The audit entry records the mode as sent plus the port, and it is written after all
            // three keys are stored.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.mode", appMode, "端口 " + port.ToString());
            return ApiResponse.Ok(data);
        }

        /// <summary>settings.pay —— 保存易宝参数。</summary>
        public static ApiResponse Pay(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_PAY");
            string mchNo = req.BodyString("mchNo");
            if (mchNo == null || mchNo.Trim().Length == 0) throw ApiException.BadRequest("商户号不能为空");
            // The merchant number is the only required field and is written before the optional
            // ones are read.
            ApiServer.ConfigSet(ctx, "yb_mch_no", mchNo.Trim());
            string url = req.BodyString("url");
            // For url, appKey and privateKey, an absent field (null) keeps the stored value. A
            // present field, even an empty string, overwrites it after trimming.
            if (url != null) ApiServer.ConfigSet(ctx, "yb_url", url.Trim());
            string appKey = req.BodyString("appKey");
            if (appKey != null) ApiServer.ConfigSet(ctx, "yb_app_key", appKey.Trim());
            string privateKey = req.BodyString("privateKey");
            if (privateKey != null) ApiServer.ConfigSet(ctx, "yb_private_key", privateKey.Trim());
            // 密钥：留空表示保持原值不动（不清空已有密钥）
            string key = req.BodyString("key");
            // Both checks are needed: an empty or all-space string counts as "keep" here, which
            // differs from privateKey above.
            if (key != null && key.Trim().Length > 0) ApiServer.ConfigSet(ctx, "yb_key", key.Trim());
            JObject data = new JObject();
            data["ok"] = true;
            // Only the trimmed merchant number goes into the audit entry, with no detail text.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.pay", mchNo.Trim(), null);
            return ApiResponse.Ok(data);
        }

        /// <summary>settings.lakala —— 保存拉卡拉参数。</summary>
        public static ApiResponse Lakala(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_PAY");
            string mchNo = req.BodyString("mchNo");
            // Both numbers are checked before anything is written, so a missing termNo leaves
            // lk_mch_no untouched.
            if (mchNo == null || mchNo.Trim().Length == 0) throw ApiException.BadRequest("商户号不能为空");
            string termNo = req.BodyString("termNo");
            if (termNo == null || termNo.Trim().Length == 0) throw ApiException.BadRequest("终端号不能为空");
            ApiServer.ConfigSet(ctx, "lk_mch_no", mchNo.Trim());
            ApiServer.ConfigSet(ctx, "lk_term_no", termNo.Trim());
            string url = req.BodyString("url");
            if (url != null) ApiServer.ConfigSet(ctx, "lk_url", url.Trim());
            string appId = req.BodyString("appId");
            // lk_app_id and lk_serial_no follow the same rule (absent keeps, present overwrites),
            // and ConfigGet does not return either of them.
            if (appId != null) ApiServer.ConfigSet(ctx, "lk_app_id", appId.Trim());
            string serialNo = req.BodyString("serialNo");
            if (serialNo != null) ApiServer.ConfigSet(ctx, "lk_serial_no", serialNo.Trim());
            string privateKey = req.BodyString("privateKey");
            // A present but empty privateKey clears lk_private_key, and ConfigGet then reports ""
            // for it.
            if (privateKey != null) ApiServer.ConfigSet(ctx, "lk_private_key", privateKey.Trim());
            JObject data = new JObject();
            data["ok"] = true;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.lakala", mchNo.Trim(), "终端号 " + termNo.Trim());
            return ApiResponse.Ok(data);
        }

        // ---------- 电子秤（串口称重）----------

        /// <summary>scale.get —— 读电子秤启用状态 / 串口 / 波特率。任意登录员工可读（收银称重判定要知道秤有无启用）。</summary>
        public static ApiResponse ScaleGet(ApiRequest req, ApiContext ctx)
        {
            // Only login is required, with no settings permission.
            ApiServer.RequireLogin(req, ctx);
            JObject data = new JObject();
            // enabled stays the stored string with fallback "0", while baud is read as an int with
            // fallback 9600.
            data["enabled"] = ApiServer.ConfigGet(ctx, "scale_enabled", "0");
            data["port"] = ApiServer.ConfigGet(ctx, "scale_port", "");
            data["baud"] = ApiServer.ConfigGetInt(ctx, "scale_baud", 9600);
            return ApiResponse.Ok(data);
        }

        /// <summary>scale.save —— 保存电子秤串口/波特率（写 scale_*）。</summary>
        public static ApiResponse ScaleSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            bool enabled = req.BodyBool("enabled", false);
            // The port is trimmed and uppercased before the check, so " com3 " becomes "COM3".
            string port = req.BodyString("port", "").Trim().ToUpperInvariant();
            // The pattern is enforced only when enabling and accepts COM followed by one to three
            // digits. A disabled scale can be saved with any port text, including "".
            if (enabled && !System.Text.RegularExpressions.Regex.IsMatch(port, @"^COM\d{1,3}$"))
                throw ApiException.BadRequest("请选择有效串口（如 COM3）");
            // baud is read as a string with default "9600". "9601" parses but fails IsValidBaud,
            // "abc" fails to parse, and both give the same error.
            string baudStr = req.BodyString("baud", "9600").Trim();
            int baud;
            if (!int.TryParse(baudStr, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out baud) || !IsValidBaud(baud))
                throw ApiException.BadRequest("波特率不合法：" + baudStr);
            // All three keys are written only after both checks pass, so a rejected request
            // changes nothing.
            ApiServer.ConfigSet(ctx, "scale_enabled", enabled ? "1" : "0");
            ApiServer.ConfigSet(ctx, "scale_port", port);
            ApiServer.ConfigSet(ctx, "scale_baud", baud.ToString(System.Globalization.CultureInfo.InvariantCulture));
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.scale", port,
                (enabled ? "启用" : "停用") + " · 波特率 " + baud.ToString());
            JObject data = new JObject();
            data["ok"] = true;
            return ApiResponse.Ok(data);
        }

        /// <summary>
        /// This is a whitelist of eight rates. Every other int, including 0 and negative values,
        /// returns false.
        /// </summary>
        private static bool IsValidBaud(int baud)
        {
            switch (baud)
            {
                case 1200: case 2400: case 4800: case 9600:
                case 19200: case 38400: case 57600: case 115200:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>settings.upgrade ——保存升级通道各自的最新版本号 / 强制标志 / 下载地址。
        /// 一次保存写「测试通道 + 正式通道」两组 key，
        /// key 名带通道（<c>upgrade_&lt;channel&gt;_latest</c> / <c>_force</c> / <c>_url</c>）。
        /// 只在请求体携带了对应字段时才写，未携带则保留原值（不清空）。</summary>
        public static ApiResponse Upgrade(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_CHANNEL");
            string testPassword = req.BodyString("testPassword");
            // An absent testPassword keeps the stored one, while a present but blank one is
            // rejected rather than cleared. ConfigGet does not return upgrade_test_password.
            if (testPassword != null)
            {
                if (testPassword.Trim().Length == 0) throw ApiException.BadRequest("测试口令不能为空");
                ApiServer.ConfigSet(ctx, "upgrade_test_password", testPassword.Trim());
            }
            // Each call handles one field on its own, in this order. The force flags pass through
            // the same integer check as versions, so any non-negative integer is accepted, not
            // only 0 or 1.
            SaveVersion(req, ctx, "testLatest", "upgrade_test_latest");
            SaveVersion(req, ctx, "prodLatest", "upgrade_prod_latest");
            SaveVersion(req, ctx, "testForce", "upgrade_test_force");
            SaveVersion(req, ctx, "prodForce", "upgrade_prod_force");
            SaveUrl(req, ctx, "testUrl", "upgrade_test_url");
            SaveUrl(req, ctx, "prodUrl", "upgrade_prod_url");
            JObject data = new JObject();
            data["ok"] = true;
            // The audit entry carries neither a target nor a detail.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.upgrade", null, null);
            return ApiResponse.Ok(data);
        }

        /// <summary>
        /// The body field is read as text. For example, " 42 " is trimmed, parses to 42 and is
        /// stored as "42". "4.2" or "v42" fails to parse, and "-1" parses but is rejected. An
        /// absent field returns without touching the key.
        /// </summary>
        private static void SaveVersion(ApiRequest req, ApiContext ctx, string field, string key)
        {
            string value = req.BodyString(field);
            if (value == null) return;
            int version;
            if (!int.TryParse(value.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out version))
                throw ApiException.BadRequest(field + " 必须是整数");
            // Zero passes this check.
            if (version < 0) throw ApiException.BadRequest(field + " 不能为负数");
            ApiServer.ConfigSet(ctx, key, version.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The value gets no format check. A present value is stored trimmed, so "" clears the URL.
        /// </summary>
        private static void SaveUrl(ApiRequest req, ApiContext ctx, string field, string key)
        {
            string value = req.BodyString(field);
            if (value != null) ApiServer.ConfigSet(ctx, key, value.Trim());
        }

        /// <summary>settings.upgradeChannel —— 保存升级通道。</summary>
        public static ApiResponse UpgradeChannel(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_CHANNEL");
            string channel = req.BodyString("channel");
            // The comparison is ordinal and case-sensitive, so "Test" is rejected. A missing
            // channel is null, fails both checks, and ends up in the message as empty text.
            if (!"test".Equals(channel) && !"prod".Equals(channel))
                throw ApiException.BadRequest("非法通道: " + channel);
            ApiServer.ConfigSet(ctx, "upgrade_channel", channel);
            JObject data = new JObject();
            data["ok"] = true;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.upgradeChannel", channel, null);
            return ApiResponse.Ok(data);
        }

        // ---------- 小票定制 + 打印机 ----------

        /// <summary>receiptGet —— 返回店名/地址/电话/页脚/纸宽/打印机配置。</summary>
        public static ApiResponse ReceiptGet(ApiRequest req, ApiContext ctx)
        {
            // Reading the receipt settings also requires BACK_SETTING_DEVICE.
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            JObject data = new JObject();
            data["shopName"] = ApiServer.ConfigGet(ctx, "shop_name", "");
            data["shopAddress"] = ApiServer.ConfigGet(ctx, "shop_address", "");
            data["shopPhone"] = ApiServer.ConfigGet(ctx, "shop_phone", "");
            data["footerText"] = ApiServer.ConfigGet(ctx, "footer_text", "");
            // Only a trimmed "80" reports 80. Any other stored value, such as "" or "100", reports
            // "58".
            data["width"] = "80".Equals(ApiServer.ConfigGet(ctx, "receipt_width", "58").Trim()) ? "80" : "58";
            data["printerVid"] = ApiServer.ConfigGet(ctx, "printer_vid", "");
            data["printerPid"] = ApiServer.ConfigGet(ctx, "printer_pid", "");
            // A stored "utf-8" in any case reports "UTF-8". Every other value reports "GBK".
            data["printerCharset"] = "UTF-8".Equals(ApiServer.ConfigGet(ctx, "printer_charset", "GBK").Trim(),
                StringComparison.OrdinalIgnoreCase) ? "UTF-8" : "GBK";
            // This is true unless the trimmed stored value is exactly "0", and the fallback "1"
            // makes it on by default.
            data["printAuto"] = !"0".Equals(ApiServer.ConfigGet(ctx, "print_auto", "1").Trim());
            data["showTime"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_time");
            data["showOperator"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_operator");
            data["showMember"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_member");
            data["showDiscount"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_discount");
            data["showPayMethod"] = ApiServer.ConfigGetSwitch(ctx, "receipt_show_paymethod");
            return ApiResponse.Ok(data);
        }

        /// <summary>receiptSave —— 保存小票定制 + 打印机配置。</summary>
        public static ApiResponse ReceiptSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            string width = req.BodyString("width", "58");
            // The match is exact, so " 80" is rejected. The check runs before any write, so a bad
            // width stores nothing.
            if (!"58".Equals(width) && !"80".Equals(width))
                throw ApiException.BadRequest("纸宽仅支持 58/80: " + width);
            // The shop name, address, phone and footer are always written, so any of them omitted
            // from the body becomes "".
            string shopName = req.BodyString("shopName", "");
            ApiServer.ConfigSet(ctx, "shop_name", shopName.Trim());
            ApiServer.ConfigSet(ctx, "shop_address", req.BodyString("shopAddress", "").Trim());
            ApiServer.ConfigSet(ctx, "shop_phone", req.BodyString("shopPhone", "").Trim());
            ApiServer.ConfigSet(ctx, "footer_text", req.BodyString("footerText", "").Trim());
            ApiServer.ConfigSet(ctx, "receipt_width", width);
            // The printer fields are written only when their key is in the body, so a partial save
            // keeps the stored printer settings.
            if (req.Body["printerVid"] != null)
            {
                string vid = req.BodyString("printerVid", "").Trim();
                // An empty value clears the key. Otherwise it must be one to five decimal digits,
                // so "123456" is rejected.
                if (vid.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(vid, @"^\d{1,5}$"))
                    throw ApiException.BadRequest("打印机 VID 不合法: " + vid);
                ApiServer.ConfigSet(ctx, "printer_vid", vid);
            }
            if (req.Body["printerPid"] != null)
            {
                string pid = req.BodyString("printerPid", "").Trim();
                if (pid.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(pid, @"^\d{1,5}$"))
                    throw ApiException.BadRequest("打印机 PID 不合法: " + pid);
                ApiServer.ConfigSet(ctx, "printer_pid", pid);
            }
            if (req.Body["printerCharset"] != null)
            {
                // The charset is stored in the case it was sent. ReceiptGet compares ignoring case
                // when reading it back.
                string charset = req.BodyString("printerCharset", "GBK").Trim();
                if (!"GBK".Equals(charset, StringComparison.OrdinalIgnoreCase)
                    && !"UTF-8".Equals(charset, StringComparison.OrdinalIgnoreCase))
                    throw ApiException.BadRequest("打印编码仅支持 GBK / UTF-8: " + charset);
                ApiServer.ConfigSet(ctx, "printer_charset", charset);
            }
            if (req.Body["printAuto"] != null)
                ApiServer.ConfigSet(ctx, "print_auto", req.BodyBool("printAuto", true) ? "1" : "0");
            SaveReceiptSwitch(req, ctx, "showTime", "receipt_show_time");
            SaveReceiptSwitch(req, ctx, "showOperator", "receipt_show_operator");
            SaveReceiptSwitch(req, ctx, "showMember", "receipt_show_member");
            SaveReceiptSwitch(req, ctx, "showDiscount", "receipt_show_discount");
            SaveReceiptSwitch(req, ctx, "showPayMethod", "receipt_show_paymethod");
            // Sync runs only after every write above has happened. A validation error earlier in
            // the method throws before reaching it.
            DeviceConfigBridge.Sync(ctx);
            // The audit detail is the trimmed shop name, or a fixed "not set" text when it is
            // empty.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.receipt", null,
                shopName.Trim().Length == 0 ? "店名未设置" : ("店名 " + shopName.Trim()));
            JObject data = new JObject();
            data["ok"] = true;
            return ApiResponse.Ok(data);
        }

        /// <summary>
        /// An absent key leaves the stored switch alone. A present key stores "1" or "0", using
        /// true as the BodyBool fallback.
        /// </summary>
        private static void SaveReceiptSwitch(ApiRequest req, ApiContext ctx, string field, string key)
        {
            if (req.Body[field] != null)
                ApiServer.ConfigSet(ctx, key, req.BodyBool(field, true) ? "1" : "0");
        }
    }
}
