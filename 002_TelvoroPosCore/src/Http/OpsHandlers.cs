using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Ops;
using Telvoro.Pos.Core.Print;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>通用写接口，含 generic-handlers.js 全身的设备 / 许可 / AI / 备份 / 升级（ApiServer 拆出）。</summary>
    internal static class OpsHandlers
    {
        // ===== generic —— 备份 =====

        internal static ApiResponse BackupExport(ApiRequest req, ApiContext ctx)
        {
            // The permission check and the sensitive-action check both run before any database
            // access, so a rejected caller never triggers an export.
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            ApiServer.RequireSensitive(req, ctx);
            // The exported backup is wrapped under data; BackupImport reads the same key, so a
            // response body can be posted back unchanged to restore.
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["data"] = DbBackup.Export(ctx.Db.Db()) });
        }

        /// <summary>
        /// Restores business data from a backup object posted inline under data, the shape
        /// BackupExport returns.
        /// </summary>
        internal static ApiResponse BackupImport(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            ApiServer.RequireSensitive(req, ctx);
                                    JToken dataToken = req.Body["data"];
            // A missing key, an explicit JSON null and a non-object value such as an array or
            // string all end up as null and get the 400 below.
            JObject data = (dataToken == null || dataToken.Type == JTokenType.Null) ? null : dataToken as JObject;
            if (data == null)
            {
                throw ApiException.BadRequest("缺少 data");
            }
            // Only ArgumentException is turned into a 400; any other exception from Restore leaves
            // through the normal error path unchanged.
            try
            {
                DbBackup.Restore(ctx.Db.Db(), data);
            }
            catch (ArgumentException e)
            {
                // 包络损坏/篡改：明确报错上抛，绝不半恢复
                throw ApiException.BadRequest(e.Message);
            }
            JObject d = new JObject();
            d["ok"] = true;
            // The audit entry is written only after Restore returned without throwing, with no
            // target and the operator resolved from the request.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "backup.import", null, "从备份文件恢复全部业务数据");
            return ApiResponse.Ok(d);
        }

        // ---- 本机备份文件（一键备份 / 从文件恢复 / 自动备份快照） ----

        /// <summary>一键备份：导出当前业务数据为带签名格式文件，落 &lt;dataDir&gt;/auto_backup/。</summary>
        internal static ApiResponse BackupExportFile(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            ApiServer.RequireSensitive(req, ctx);
            // Manual exports share the auto_backup folder with automatic snapshots but carry a
            // manual_ prefix, which is the only pattern PruneManual deletes.
            string dir = System.IO.Path.Combine(ctx.DataDir, "auto_backup");
            System.IO.Directory.CreateDirectory(dir);
            // The stamp is local time in yyyyMMdd_HHmmss with the invariant culture, so digits
            // stay ASCII; two exports within the same second get the same path.
            string path = System.IO.Path.Combine(dir, "manual_"
                + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
            try
            {
                DbBackup.ExportToFile(ctx.Db.Db(), path);
                if (!DbBackup.VerifyFile(path)) // 写入后回读校验，不信写成功即完好（绝不写出废备份）
                {
                    throw new InvalidOperationException("备份写入后回读校验失败");
                }
            }
            catch (Exception)
            {
                try { System.IO.File.Delete(path); } catch (Exception) { } // 失败不留半截文件
                // Rethrows the original export or verification exception after the cleanup
                // attempt, so the caller never sees a delete error instead.
                throw;
            }
            // Pruning runs after the new file passed verification, so the freshly written file is
            // one of the ten kept when clocks move forward.
            PruneManual(dir, 10); // 手动导出保留最近 10 份
            // The size is read from disk after pruning; FileInfo.Length throws if the file is gone
            // by then.
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["path"] = path, ["size"] = new System.IO.FileInfo(path).Length });
        }

        /// <summary>从本机备份文件恢复。path 必须位于 dataDir 内。</summary>
        internal static ApiResponse BackupRestoreFile(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            ApiServer.RequireSensitive(req, ctx);
            // A relative path is resolved by Path.GetFullPath against the process working
            // directory, not against dataDir, before the containment check sees it.
            string given = req.BodyString("path");
            if (string.IsNullOrEmpty(given))
            {
                throw ApiException.BadRequest("缺少 path");
            }
            string path = ResolveInsideDataDir(ctx, given);
            if (!System.IO.File.Exists(path))
            {
                // The message carries the fully resolved path, which lets the caller see where a
                // relative input actually pointed.
                throw ApiException.BadRequest("备份文件不存在：" + path);
            }
            try
            {
                DbBackup.RestoreFromFile(ctx.Db.Db(), path);
            }
            catch (ArgumentException e)
            {
                throw ApiException.BadRequest(e.Message);
            }
            JObject d = new JObject();
            d["ok"] = true;
            // Uses the same audit action as BackupImport but records only the file name, not the
            // full path.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "backup.import", null, "从备份文件恢复全部业务数据：" + System.IO.Path.GetFileName(path));
            return ApiResponse.Ok(d);
        }

        /// <summary>自动备份写文件。kind 不合规即 400。</summary>
        internal static ApiResponse BackupSnapshot(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            ApiServer.RequireSensitive(req, ctx);
            // A missing kind becomes an empty string and is trimmed before validation, so " daily
            // " is accepted as "daily".
            string kind = (req.BodyString("kind") ?? "").Trim();
            // Only 1 to 32 lowercase ASCII letters, digits and hyphens pass: "daily-close" is
            // accepted, while "Daily", "a_b" or "../x" get a 400.
            if (kind.Length == 0 || !Regex.IsMatch(kind, "^[a-z0-9-]{1,32}$"))
            {
                throw ApiException.BadRequest("kind 非法");
            }
            // Unlike BackupExportFile, no verification or pruning happens here; file naming and
            // any retention are left to DbBackup.WriteAutoSnapshotFile.
            string path = DbBackup.WriteAutoSnapshotFile(ctx.Db.Db(), System.IO.Path.Combine(ctx.DataDir, "auto_backup"), kind, DateTime.Now);
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["path"] = path });
        }

        /// <summary>
        /// Keeps the newest keep manual_*.json files and deletes the rest; every error, including
        /// listing the folder, is swallowed so pruning can never fail the export response.
        /// </summary>
        private static void PruneManual(string dir, int keep)
        {
            try
            {
                string[] files = System.IO.Directory.GetFiles(dir, "manual_*.json");
                // With keep = 10 and 12 files, nothing returns here; after sorting, the loop
                // deletes indices 0 and 1, the two oldest names.
                if (files.Length <= keep)
                {
                    return;
                }
                Array.Sort(files, StringComparer.Ordinal); // 文件名带时间戳，ASCII 字典序即时间序
                for (int i = 0; i < files.Length - keep; i++)
                {
                    // A file that cannot be deleted is skipped so the remaining old files are
                    // still removed.
                    try { System.IO.File.Delete(files[i]); } catch (Exception) { }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>规范化后必须落在 dataDir 之内，杜绝任意路径读取。</summary>
        private static string ResolveInsideDataDir(ApiContext ctx, string path)
        {
            // Both sides go through GetFullPath so ".." segments collapse before comparing:
            // "<dataDir>\..\x.json" resolves outside and is rejected.
            string root = System.IO.Path.GetFullPath(ctx.DataDir);
            string full = System.IO.Path.GetFullPath(path);
            // Appending the separator stops a sibling folder such as "data2" from matching root
            // "data"; trimming first avoids a doubled separator when DataDir already ends with
            // one.
            string prefix = root.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            // Case-insensitive comparison matches Windows path rules; the data directory itself
            // fails because it lacks the trailing separator in the prefix.
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw ApiException.BadRequest("备份文件必须位于数据目录内");
            }
            return full;
        }

        // ---- 每日自动备份时间（config.auto_backup_time，纯 HH:mm；空即默认 19:00） ----

        internal static ApiResponse BackupConfigGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            // Anything ParseTime cannot read, including an unset key, is shown as 19:00; nothing
            // is written back to config here.
            TimeSpan? t = AutoBackup.ParseTime(ApiServer.ConfigGet(ctx, "auto_backup_time", ""));
            return ApiResponse.Ok(new JObject
            {
                ["ok"] = true,
                ["time"] = t != null ? AutoBackup.FormatTime(t.Value.Hours, t.Value.Minutes) : AutoBackup.FormatTime(19, 0),
            });
        }

        internal static ApiResponse BackupConfigSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
                        JToken timeToken = req.Body["time"];
            // A non-string JSON value such as a number is turned into its text and parsed the same
            // way; null or missing becomes "" and goes through ParseTime like any other input.
            string raw = (timeToken == null || timeToken.Type == JTokenType.Null) ? "" : timeToken.ToString().Trim();
            TimeSpan? t = AutoBackup.ParseTime(raw);
            if (t == null)
            {
                throw ApiException.BadRequest("自动备份时间格式应为 HH:mm（00:00 ~ 23:59）");
            }
            // Stores the re-formatted value rather than the raw input, so the config key always
            // has FormatTime's layout whatever spelling ParseTime accepted.
            string normalized = AutoBackup.FormatTime(t.Value.Hours, t.Value.Minutes);
            ApiServer.ConfigSet(ctx, "auto_backup_time", normalized);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "backup.config", null, "每日自动备份时间设为 " + normalized);
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["time"] = normalized });
        }

        // ===== generic —— 设备 =====

        internal static ApiResponse DeviceTestPrint(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            // A synthetic zero-amount order with no items; the TEST prefix plus Unix milliseconds
            // keeps each test order number distinct.
            JObject fake = new JObject();
            fake["orderNo"] = "TEST" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            fake["total"] = 0;
            fake["discount"] = 0;
            fake["payable"] = 0;
            fake["payMethod"] = "现金";
            fake["operator"] = ApiServer.OperatorOf(req, ctx);
            fake["createTime"] = Seeder.Now();
            fake["items"] = new JArray();
            SaleHandlers.ApplyReceiptConfig(ctx.Db.Db(), fake); // 品牌页脚，测试小票也带
            // selfPrint：清单 + 标记交前端自行打印
            if (req.BodyBool("selfPrint", false))
            {
                fake["clientPrint"] = true;
                return ApiResponse.Ok(fake);
            }
            try
            {
                // A printer failure is returned as HTTP OK with ok:false, size 0 and the message,
                // so the UI can show it instead of a request error.
                int size = DeviceBridge.PrintReceiptSync(fake);
                return ApiResponse.Ok(new JObject { ["ok"] = true, ["size"] = size });
            }
            catch (Exception e)
            {
                return ApiResponse.Ok(new JObject { ["ok"] = false, ["size"] = 0, ["error"] = e.Message });
            }
        }

        internal static ApiResponse DeviceOpenDrawer(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            // Unlike the print handlers, a failure here is not caught and leaves through the
            // normal exception path.
            DeviceBridge.OpenDrawer();
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }

        internal static ApiResponse DevicePrintConfigGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            JObject data = new JObject();
            // Values are returned as stored strings with their defaults (charset GBK, print_auto
            // "1"); kitchen_printers is the raw JSON text, not a parsed array.
            data["printer_name"] = ApiServer.ConfigGet(ctx, "printer_name", "");
            data["printer_charset"] = ApiServer.ConfigGet(ctx, "printer_charset", "GBK");
            data["printer_label"] = ApiServer.ConfigGet(ctx, "printer_label", "");
            data["print_auto"] = ApiServer.ConfigGet(ctx, "print_auto", "1");
            data["kitchen_printers"] = ApiServer.ConfigGet(ctx, "kitchen_printers", "");
            JArray installed = new JArray();
            // Installed printers and available ports are enumerated on every call, not cached in
            // config.
            foreach (string printer in PrinterDiscovery.InstalledPrinters())
            {
                installed.Add(printer);
            }
            data["installed_printers"] = installed;
            // 可选端口列表（与已安装打印机一并返回）
            JArray ports = new JArray();
            foreach (string port in PrinterDiscovery.AvailablePorts())
            {
                ports.Add(port);
            }
            data["available_ports"] = ports;
            return ApiResponse.Ok(data);
        }

        internal static ApiResponse DevicePrintConfigSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
                        // Body keys outside this list are ignored; only these five config keys can
                        // be written here.
                        string[] keys = new string[] { "printer_name", "printer_charset", "printer_label", "print_auto", "kitchen_printers" };
            bool wrote = false;
            foreach (string key in keys)
            {
                // Only keys present in the body are written, so a partial save leaves the other
                // printer settings untouched; HasBodyKey tells an absent key from an empty value.
                if (!ApiServer.HasBodyKey(req, key))
                {
                    continue;
                }
                // 注意：printer_name 为空串是有效值（=跟随系统默认）——不做「空则 400」
                string value = (req.BodyString(key, "") ?? "").Trim();
                // A non-empty kitchen_printers must parse as a JSON array; a parse error and a
                // non-array both land in the same catch and give one 400, while an empty value
                // clears the setting.
                if ("kitchen_printers".Equals(key) && value.Length > 0)
                {
                    try
                    {
                        if (!(JToken.Parse(value) is JArray))
                        {
                            throw new FormatException();
                        }
                    }
                    catch (Exception)
                    {
                        throw ApiException.BadRequest("厨打配置格式错误（应为 JSON 数组）");
                    }
                }
                // Each key is written as soon as it passes its check, and kitchen_printers is last
                // in the list, so keys before it are already stored when its 400 is thrown.
                ctx.Db.Db().Exec("INSERT OR REPLACE INTO config(key, value) VALUES(?, ?)", key, value);
                wrote = true;
            }
            if (!wrote)
            {
                throw ApiException.BadRequest("没有可保存的打印设置");
            }
            // Sync runs once after all writes and is skipped whenever a 400 was thrown above.
            DeviceConfigBridge.Sync(ctx);
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }

        internal static ApiResponse DevicePrintLabel(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
                        // Barcode is checked before name, so a body missing both reports the
                        // barcode error.
                        string name = (req.BodyString("name", "") ?? "").Trim();
            string barcode = (req.BodyString("barcode", "") ?? "").Trim();
            if (barcode.Length == 0)
            {
                throw ApiException.BadRequest("条码不能为空");
            }
            if (name.Length == 0)
            {
                throw ApiException.BadRequest("品名不能为空");
            }
            JObject label = new JObject();
            label["name"] = name;
            label["barcode"] = barcode;
            // Price and size fields default to 0 when absent; unit is trimmed but left empty if
            // not given.
            label["price"] = req.BodyDouble("price", 0);
            label["unit"] = (req.BodyString("unit", "") ?? "").Trim(); // 仅 Trim，不加默认值
            label["widthMm"] = req.BodyDouble("widthMm", 0);
            label["heightMm"] = req.BodyDouble("heightMm", 0);
            // The protocol defaults to TSPL and is passed to DeviceBridge without checking here.
            string protocol = req.BodyString("protocol", "TSPL");
            try
            {
                // An object format switches to template printing; a missing or non-object format
                // such as an array falls back to the plain label layout.
                JToken fmtToken = req.Body["format"];
                JObject fmt = fmtToken as JObject;
                int size = fmt != null
                    ? DeviceBridge.PrintLabelTpl(label, fmt, protocol)
                    : DeviceBridge.PrintLabel(label, protocol);
                return ApiResponse.Ok(new JObject { ["ok"] = true, ["size"] = size });
            }
            catch (Exception e)
            {
                return ApiResponse.Ok(new JObject { ["ok"] = false, ["size"] = 0, ["error"] = e.Message });
            }
        }

        // ===== generic —— /api/device/kitchen/*（网口厨打路由） =====

        internal static ApiResponse KitchenGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            JArray printersArr = new JArray();
            // Reads printers back from the same kitchen_printers JSON that KitchenSave writes.
            foreach (KitchenPrinter p in KitchenRouter.Parse(ApiServer.ConfigGet(ctx, "kitchen_printers", "")))
            {
                JObject printer = new JObject();
                printer["name"] = p.Name;
                printer["ip"] = p.Ip;
                printer["port"] = p.Port;
                printer["categories"] = new JArray(p.Categories);
                printer["items"] = new JArray(p.Items);
                printer["excludeItems"] = new JArray(p.ExcludeItems);
                // A printer stored without format is reported with KitchenFormat defaults, so the
                // response always has every format field.
                KitchenFormat fmt = p.Format ?? KitchenFormat.Default();
                JObject format = new JObject();
                format["copies"] = fmt.Copies;
                format["itemSize"] = fmt.ItemSize;
                format["showOrderNo"] = fmt.ShowOrderNo;
                format["showTime"] = fmt.ShowTime;
                format["showPickup"] = fmt.ShowPickup;
                printer["format"] = format;
                printersArr.Add(printer);
            }
            JArray categoriesArr = new JArray();
            // Supplies the routing choices: distinct, non-blank goods categories in SQL order.
            foreach (Row row in ctx.Db.Db().Query("SELECT DISTINCT category FROM goods WHERE category IS NOT NULL AND TRIM(category) <> '' ORDER BY category"))
            {
                categoriesArr.Add(row.GetString("category"));
            }
            return ApiResponse.Ok(new JObject { ["printers"] = printersArr, ["categories"] = categoriesArr });
        }

        internal static ApiResponse KitchenSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            // An empty array is accepted and saves "[]", which removes every kitchen printer.
            JArray printers = req.Body["printers"] as JArray;
            if (printers == null)
            {
                throw ApiException.BadRequest("缺少 printers 数组");
            }
            JArray normalized = new JArray();
            foreach (JToken token in printers)
            {
                // Non-object entries are skipped silently rather than rejected.
                JObject p = token as JObject;
                if (p == null)
                {
                    continue;
                }
                string ip = EscPos.Str(p, "ip").Trim();
                if (ip.Length == 0)
                {
                    continue; // 无 IP 即视为未填写 —— 丢弃
                }
                // Zero or negative becomes 9100, while a value above 65535 rejects the whole save
                // and names the IP in the message.
                int port = (int)EscPos.Num(p, "port");
                if (port <= 0)
                {
                    port = 9100;
                }
                if (port > 65535)
                {
                    throw ApiException.BadRequest("端口超出范围：" + ip);
                }
                JArray categories = new JArray();
                JArray rawCategories = p["categories"] as JArray;
                if (rawCategories != null)
                {
                    foreach (JToken t in rawCategories)
                    {
                        // Entries are trimmed, and null or blank ones are dropped; duplicates are
                        // kept as sent.
                        string c = t == null || t.Type == JTokenType.Null ? "" : t.ToString().Trim();
                        if (c.Length > 0)
                        {
                            categories.Add(c);
                        }
                    }
                }
                JArray items = new JArray();
                JArray rawItems = p["items"] as JArray;
                if (rawItems != null)
                {
                    foreach (JToken t in rawItems)
                    {
                        string it = t == null || t.Type == JTokenType.Null ? "" : t.ToString().Trim();
                        if (it.Length > 0)
                        {
                            items.Add(it);
                        }
                    }
                }
                // A printer with an IP but no category or item route is dropped silently, not
                // rejected.
                if (categories.Count == 0 && items.Count == 0)
                {
                    continue; // 至少要有一个品类或商品路由，否则等于没填
                }
                // Exclusions are collected after the route check, so excludeItems alone never
                // keeps a printer.
                JArray exclObj = new JArray();
                JArray rawExcl = p["excludeItems"] as JArray;
                if (rawExcl != null)
                {
                    foreach (JToken t in rawExcl)
                    {
                        string ni = t == null || t.Type == JTokenType.Null ? "" : t.ToString().Trim();
                        if (ni.Length > 0)
                        {
                            exclObj.Add(ni);
                        }
                    }
                }
                JObject f = new JObject();
                JObject rawF = p["format"] as JObject;
                if (rawF != null)
                {
                    // Copies are clamped to 1..3: 0 becomes 1 and 5 becomes 3.
                    int copies = (int)EscPos.Num(rawF, "copies");
                    if (copies < 1)
                    {
                        copies = 1;
                    }
                    if (copies > 3)
                    {
                        copies = 3;
                    }
                    f["copies"] = copies;
                    // itemSize is stored as 2 only when the value is exactly 2; anything else,
                    // such as 3 or a missing value, becomes 1.
                    f["itemSize"] = ((int)EscPos.Num(rawF, "itemSize") == 2) ? 2 : 1;
                    f["showOrderNo"] = EscPos.Show(rawF, "showOrderNo");
                    f["showTime"] = EscPos.Show(rawF, "showTime");
                    f["showPickup"] = EscPos.Show(rawF, "showPickup");
                }
                else
                {
                    // Without a format object the defaults are written out explicitly, so the
                    // saved JSON always carries every format field.
                    KitchenFormat d = KitchenFormat.Default();
                    f["copies"] = d.Copies;
                    f["itemSize"] = d.ItemSize;
                    f["showOrderNo"] = d.ShowOrderNo;
                    f["showTime"] = d.ShowTime;
                    f["showPickup"] = d.ShowPickup;
                }
                JObject o = new JObject();
                // The name is trimmed and may be empty; it is stored alongside the normalized IP
                // and port.
                o["name"] = EscPos.Str(p, "name").Trim();
                o["ip"] = ip;
                o["port"] = port;
                o["categories"] = categories;
                o["items"] = items;
                o["excludeItems"] = exclObj;
                o["format"] = f;
                normalized.Add(o);
            }
            // The whole list is replaced in one compact config write, and count reports the
            // printers kept, not the number submitted.
            ApiServer.ConfigSet(ctx, "kitchen_printers", normalized.ToString(Formatting.None));
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.kitchen", null, "保存厨打配置 " + normalized.Count + " 台");
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["count"] = normalized.Count });
        }

        internal static ApiResponse DeviceKitchenTest(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            string ip = (req.BodyString("ip", "") ?? "").Trim();
            string name = (req.BodyString("name", "") ?? "").Trim();
            // The port is truncated to int and defaults to 9100; no range check is applied here.
            int port = (int)req.BodyDouble("port", 9100);
            if (ip.Length == 0)
            {
                throw ApiException.BadRequest("IP 地址不能为空");
            }
            // body.test 缺省为 false，即只做连通探针、绝不下发真实打印；
            // 仅当调用方显式传 test:true 时才发送测试厨打单。
            bool test = req.BodyBool("test", false);
            // Probe returns null when the printer answers and an error text otherwise; that null
            // or non-null value becomes ok below.
            string probe = Print.Tcp9100Channel.Probe(ip, port);
            bool sent = false;
            // When sending the test ticket fails, the exception message replaces the probe result,
            // so ok turns false and error carries the send failure.
            if (probe == null && test)
            {
                try
                {
                    JObject order = new JObject();
                    order["orderNo"] = "TEST" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    order["createTime"] = Seeder.Now();
                    List<KitchenLine> lines = new List<KitchenLine>();
                    lines.Add(new KitchenLine { Name = "测试厨打单", Qty = 1 });
                    // The ticket header uses the printer name, or the IP when no name is given,
                    // and is always encoded as GBK here regardless of printer_charset.
                    byte[] data = PrinterCodec.Encode(KitchenTicket.Render(order, (name.Length == 0 ? ip : name), lines), "GBK");
                    Print.Tcp9100Channel channel = new Print.Tcp9100Channel(ip, port, 3000);
                    channel.Send(data);
                    sent = true;
                }
                catch (Exception e)
                {
                    probe = e.Message;
                }
            }
            JObject outObj = new JObject();
            // ok means the probe succeeded and, when a send was attempted, the send succeeded too;
            // sent is true only if the ticket went out.
            outObj["ok"] = probe == null;
            outObj["error"] = probe ?? "";
            outObj["sent"] = sent;
            return ApiResponse.Ok(outObj);
        }

        // ===== generic —— /api/device/label/*（条码标签设置 + 打印） =====

        internal static ApiResponse LabelGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            return ApiResponse.Ok(new JObject
            {
                ["printer_label"] = ApiServer.ConfigGet(ctx, "printer_label", ""),
                ["label_protocol"] = ApiServer.ConfigGet(ctx, "label_protocol", "TSPL"),
                ["label_formats"] = ApiServer.ConfigGet(ctx, "label_formats", ""),
                ["label_default_price_id"] = ApiServer.ConfigGet(ctx, "label_default_price_id", ""),
                ["cup_sticker"] = ApiServer.ConfigGet(ctx, "cup_sticker", ""),
                ["installed_printers"] = new JArray(new List<string>(PrinterDiscovery.InstalledPrinters()).ToArray()),
            });
        }

        internal static ApiResponse LabelSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            // Follows the same present-keys-only pattern as DevicePrintConfigSave, but writes
            // through ApiServer.ConfigSet.
            string[] keys = new string[] { "printer_label", "label_protocol", "label_formats", "label_default_price_id", "cup_sticker" };
            bool wrote = false;
            foreach (string key in keys)
            {
                if (!ApiServer.HasBodyKey(req, key))
                {
                    continue;
                }
                string value = (req.BodyString(key, "") ?? "").Trim();
                // A non-empty label_formats must be a JSON array; empty clears it.
                if ("label_formats".Equals(key) && value.Length > 0)
                {
                    try
                    {
                        if (!(JToken.Parse(value) is JArray))
                        {
                            throw new FormatException();
                        }
                    }
                    catch (Exception)
                    {
                        throw ApiException.BadRequest("标签格式配置应为 JSON 数组");
                    }
                }
                // A non-empty cup_sticker must be a JSON object; an array or scalar gets a 400.
                if ("cup_sticker".Equals(key) && value.Length > 0)
                {
                    try
                    {
                        if (!(JToken.Parse(value) is JObject))
                        {
                            throw new FormatException();
                        }
                    }
                    catch (Exception)
                    {
                        throw ApiException.BadRequest("杯贴配置应为 JSON 对象");
                    }
                }
                // Keys earlier in the list are already saved if a later one fails its JSON check.
                ApiServer.ConfigSet(ctx, key, value);
                wrote = true;
            }
            if (!wrote)
            {
                throw ApiException.BadRequest("没有可保存的标签设置");
            }
            DeviceConfigBridge.Sync(ctx);
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }

        internal static ApiResponse DevicePrintLabelBatch(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            // labels must be a non-empty array; format may be null when absent or not an object,
            // and is passed on as null.
            JArray labels = req.Body["labels"] as JArray;
            if (labels == null || labels.Count == 0)
            {
                throw ApiException.BadRequest("labels 不能为空");
            }
            JObject fmt = req.Body["format"] as JObject;
            string protocol = req.BodyString("protocol", "TSPL");
            try
            {
                JObject result = DeviceBridge.PrintLabelBatch(labels, fmt, protocol);
                // size and failed come from the batch result, so some labels can fail while ok
                // stays true.
                return ApiResponse.Ok(new JObject { ["ok"] = true, ["size"] = result["size"], ["failed"] = result["failed"] });
            }
            catch (Exception e)
            {
                return ApiResponse.Ok(new JObject { ["ok"] = false, ["size"] = 0, ["failed"] = 0, ["error"] = e.Message });
            }
        }

        /// <summary>单位的兜底价（无单位改价时）：基础售价 × 折算系数。</summary>
        private static double UnitFallbackPrice(double baseSale, double factor)
        {
            // Example: base price 2.5 and factor 6 give 15.00; the product is rounded to two
            // decimals by SaleHandlers.Round2.
            return SaleHandlers.Round2(baseSale * factor);
        }

        internal static ApiResponse DevicePrintLabelByBarcode(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE", "BACK_GOODS", "BACK_STOCK_IN");
            string barcode = (req.BodyString("barcode", "") ?? "").Trim();
            if (barcode.Length == 0)
            {
                throw ApiException.BadRequest("条码不能为空");
            }
            // Copies are truncated then clamped to 1..99: 2.7 gives 2, 0 gives 1, 150 gives 99.
            int copies = (int)req.BodyDouble("copies", 1);
            if (copies < 1)
            {
                copies = 1;
            }
            if (copies > 99)
            {
                copies = 99;
            }
            // 前端若传了 unit 则以「按单位命中」优先；否则沿用基础条码逻辑
            bool unitGiven = ApiServer.HasBodyKey(req, "unit");
            string unit = (req.BodyString("unit", "") ?? "").Trim();
            // Unit-aware printing needs the key present and a non-empty unit after trimming; a
            // blank unit falls back to the base-barcode path.
            bool unitAwareFromBody = unitGiven && unit.Length > 0;
            // 基础条码精确命中
            Row goods = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode).First();
            Row unitRow = null;
            if (goods == null)
            {
                // 多单位条码命中优先于旧副条码
                unitRow = ctx.Db.Db().Query(
                    "SELECT gu.unit_name AS hit_unit_name, gu.factor AS hit_factor, "
                    + "gu.sale_price AS hit_sale, gu.unit_barcode AS hit_unit_barcode, g.* "
                    + "FROM goods_unit gu JOIN goods g ON g.barcode = gu.barcode "
                    + "WHERE gu.unit_barcode = ? LIMIT 1", barcode).First();
                // The unit fields are aliased as hit_*, so the goods columns joined in with g.*
                // keep their own names and the row can stand in for goods below.
                if (unitRow != null)
                {
                    goods = unitRow;
                }
            }
            // ORDER BY g.barcode with LIMIT 1 makes the pick deterministic when one secondary
            // barcode maps to several goods.
            if (goods == null)
            {
                // 最后兜底：旧副条码（若表已被迁移清空则恒为空，无副作用）
                goods = ctx.Db.Db().Query(
                    "SELECT g.* FROM goods g JOIN goods_barcodes gb ON gb.goods_barcode = g.barcode "
                    + "WHERE gb.barcode = ? ORDER BY g.barcode LIMIT 1", barcode).First();
            }
            if (goods == null)
            {
                throw ApiException.NotFound("未找到该条码的商品");
            }
            string name = goods.GetString("name");
            string baseBarcode = goods.GetString("barcode");
            string baseUnit = (goods.GetString("unit") ?? "").Trim();
            double baseSale = goods.GetDouble("sale_price");
            // 最终打印的条码/单位/价格（按命中条码与单位推导）
            string printBarcode;
            string printUnit;
            double priceBigSimple;
            // A unit-barcode hit prints the scanned barcode and that unit, and any unit sent in
            // the body is ignored; a case unit with factor 12 and no own price at base 2.5 prints
            // 30.00.
            if (unitRow != null)
            {
                // 多单位条码命中：打印该单位条码/价；
                // 单位无价格时统一走折算兜底，绝不回落基础价（回落会打出错价）
                printUnit = (unitRow.GetString("hit_unit_name") ?? "").Trim();
                printBarcode = barcode;
                // A NULL unit price uses the factor fallback, while a stored 0 is used as 0.
                priceBigSimple = unitRow.IsNull("hit_sale")
                    ? UnitFallbackPrice(baseSale, unitRow.GetDouble("hit_factor"))
                    : unitRow.GetDouble("hit_sale");
            }
            else if (unitAwareFromBody)
            {
                // 扫码命中基础条码但可见单位被切换：拉取该单位条码/价（无则退回基础）
                if (unit.Length == 0 || unit.Equals(baseUnit, StringComparison.Ordinal))
                {
                    // 用户可见单位就是基础单位：基础条码 + 基础价
                    printUnit = baseUnit;
                    printBarcode = baseBarcode;
                    priceBigSimple = baseSale;
                }
                else
                {
                    // Reached when the body unit differs from the base unit, compared ordinally
                    // and case-sensitively; an equal unit prints the base barcode and price.
                    Row unitRow2 = ctx.Db.Db().Query(
                        "SELECT * FROM goods_unit WHERE barcode = ? AND unit_name = ? LIMIT 1",
                        baseBarcode, unit).First();
                    // A unit name not defined for this product gets a 400 that names it.
                    if (unitRow2 == null)
                    {
                        throw ApiException.BadRequest("该商品没有单位「" + unit + "」");
                    }
                    string unitBarcode = (unitRow2.GetString("unit_barcode") ?? "").Trim();
                    printUnit = unit;
                    // A unit with no barcode of its own prints the base barcode, but with that
                    // unit's name and price.
                    printBarcode = unitBarcode.Length > 0 ? unitBarcode : baseBarcode;
                    priceBigSimple = unitRow2.IsNull("sale_price")
                        ? UnitFallbackPrice(baseSale, unitRow2.GetDouble("factor"))
                        : unitRow2.GetDouble("sale_price");
                }
            }
            else
            {
                // 未指定单位：打基础单位的基础条码/价
                printUnit = baseUnit;
                printBarcode = baseBarcode;
                priceBigSimple = baseSale;
            }
            // Protocol and layout come from config here, not from the body; PickPrice chooses
            // among the saved formats using label_default_price_id.
            string protocol = ApiServer.ConfigGet(ctx, "label_protocol", "TSPL");
            List<LabelFormat> formats = LabelFormat.ParseList(ApiServer.ConfigGet(ctx, "label_formats", ""));
            LabelFormat fmt = LabelFormat.PickPrice(formats, ApiServer.ConfigGet(ctx, "label_default_price_id", ""));
            JObject format = fmt.ToJson();
            JArray labels = new JArray();
            JObject entry = new JObject();
            entry["name"] = name;
            entry["barcode"] = printBarcode;
            entry["price"] = priceBigSimple;
            entry["unit"] = printUnit;
            // Copies travel on the entry itself, so the batch printer repeats this one label.
            entry["copies"] = copies;
            labels.Add(entry);
            try
            {
                JObject result = DeviceBridge.PrintLabelBatch(labels, format, protocol);
                // The resolved name, price, barcode, unit and copies are echoed in both outcomes,
                // so the UI can show what was or would have been printed.
                return ApiResponse.Ok(new JObject {
                    ["ok"] = true, ["name"] = name, ["price"] = priceBigSimple,
                    ["barcode"] = printBarcode, ["unit"] = printUnit, ["copies"] = copies,
                    ["size"] = result["size"], ["failed"] = result["failed"]
                });
            }
            catch (Exception e)
            {
                return ApiResponse.Ok(new JObject {
                    ["ok"] = false, ["name"] = name, ["price"] = priceBigSimple,
                    ["barcode"] = printBarcode, ["unit"] = printUnit, ["copies"] = copies,
                    ["size"] = 0, ["failed"] = 0, ["error"] = e.Message
                });
            }
        }

        // 杯贴测试打印：用 1 杯示例订单出一张测试杯贴。
        internal static ApiResponse DeviceTestCupSticker(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            try
            {
                // A fixed one-cup sample order; width is the string "58", and payable matches the
                // single item price.
                JObject order = new JObject
                {
                    ["orderNo"] = "TEST" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    ["pickupNo"] = "A001",
                    ["createTime"] = Seeder.Now(),
                    ["width"] = "58",
                };
                JArray items = new JArray();
                items.Add(new JObject
                {
                    ["name"] = "测试饮品（中杯）",
                    ["qty"] = 1,
                    ["baseName"] = "测试饮品",
                    ["spec"] = "中杯",
                    ["addons"] = new JArray("珍珠", "椰果"),
                    ["price"] = 12d,
                    ["unit"] = "杯",
                });
                order["items"] = items;
                order["payable"] = 12d;
                // TestCupSticker signals success with null and failure with a message; thrown
                // exceptions are reported the same way by the catch.
                string err = DeviceBridge.TestCupSticker(order);
                return ApiResponse.Ok(new JObject { ["ok"] = err == null, ["error"] = err ?? "" });
            }
            catch (Exception e)
            {
                return ApiResponse.Ok(new JObject { ["ok"] = false, ["error"] = e.Message });
            }
        }

        // ===== generic —— /api/ai/*（AI 识别配置 + 识别） =====

        internal static ApiResponse AiGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            // Returns every stored AI setting with its default, including the key; the timeout is
            // read as an int.
            return ApiResponse.Ok(new JObject
            {
                ["enabled"] = ApiServer.ConfigGet(ctx, "ai_enabled", "0"),
                ["vendor"] = ApiServer.ConfigGet(ctx, "ai_vendor", "shifang"),
                ["url"] = ApiServer.ConfigGet(ctx, "ai_url", ""),
                ["path"] = ApiServer.ConfigGet(ctx, "ai_path", "/recognize"),
                ["key"] = ApiServer.ConfigGet(ctx, "ai_key", ""),
                ["timeout"] = ApiServer.ConfigGetInt(ctx, "ai_timeout", 5000),
            });
        }

        internal static ApiResponse AiSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            string[] keys = new string[] { "ai_enabled", "ai_vendor", "ai_url", "ai_path", "ai_key", "ai_timeout" };
            bool wrote = false;
            foreach (string key in keys)
            {
                if (!ApiServer.HasBodyKey(req, key))
                {
                    continue;
                }
                string value;
                // The timeout is clamped to 1000..30000 ms: 500 becomes 1000, 60000 becomes 30000;
                // it is stored as invariant-culture digits.
                if ("ai_timeout".Equals(key))
                {
                    int t = (int)req.BodyDouble("ai_timeout", 5000);
                    if (t < 1000)
                    {
                        t = 1000;
                    }
                    if (t > 30000)
                    {
                        t = 30000;
                    }
                    value = t.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    // Other values are stored as trimmed strings; only an exact "1" in ai_enabled
                    // counts as on elsewhere, so "true" leaves AI disabled.
                    value = (req.BodyString(key, "") ?? "").Trim();
                }
                ApiServer.ConfigSet(ctx, key, value);
                wrote = true;
            }
            if (!wrote)
            {
                throw ApiException.BadRequest("没有可保存的 AI 设置");
            }
            // No sync step is needed: AiTest and AiRecognize read these config keys on every call.
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }

        /// <summary>POS 启动探针：AI 是否启用。仅返回启用态，不泄露 key。</summary>
        internal static ApiResponse AiStatus(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            // Reports a boolean that is true only when ai_enabled is exactly "1".
            return ApiResponse.Ok(new JObject
            {
                ["enabled"] = "1".Equals(ApiServer.ConfigGet(ctx, "ai_enabled", "0")),
            });
        }

        internal static ApiResponse AiTest(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_DEVICE");
            // Tests the saved settings, not values in the body, so new settings must be saved
            // before testing; Probe returns null on success.
            string error = Ai.AiClient.Probe(
                ApiServer.ConfigGet(ctx, "ai_url", ""),
                        ApiServer.ConfigGet(ctx, "ai_path", "/recognize"),
                ApiServer.ConfigGet(ctx, "ai_key", ""),
                ApiServer.ConfigGetInt(ctx, "ai_timeout", 5000));
            return ApiResponse.Ok(new JObject { ["ok"] = error == null, ["error"] = error ?? "" });
        }

        /// <summary>POS 识别：把图片发给识别服务，候选就地返回，不入库。
        /// 识别失败返回空候选而非报错，前端回退手搜。</summary>
        internal static ApiResponse AiRecognize(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            // A disabled feature is a 400, whereas a failing recognition call below still returns
            // HTTP OK with ok:false.
            if (!"1".Equals(ApiServer.ConfigGet(ctx, "ai_enabled", "0")))
            {
                throw ApiException.BadRequest("AI 识别未启用（请在「系统设置→AI 识别」开启）");
            }
            try
            {
                // The image string is passed from the body as-is, defaulting to empty; no format
                // check happens here.
                List<Ai.AiClient.Candidate> candidates = Ai.AiClient.Recognize(
                    ApiServer.ConfigGet(ctx, "ai_url", ""),
                    ApiServer.ConfigGet(ctx, "ai_path", "/recognize"),
                    ApiServer.ConfigGet(ctx, "ai_key", ""),
                    req.BodyString("image", ""),
                    ApiServer.ConfigGetInt(ctx, "ai_timeout", 5000));
                JArray items = new JArray();
                foreach (Ai.AiClient.Candidate c in candidates)
                {
                    JObject item = new JObject();
                    item["name"] = c.Name;
                    item["barcode"] = c.Barcode;
                    item["price"] = c.Price;
                    item["score"] = c.Score;
                    items.Add(item);
                }
                return ApiResponse.Ok(new JObject { ["ok"] = true, ["items"] = items });
            }
            catch (Exception e)
            {
                // On failure the response carries an empty items array alongside the error, so the
                // caller can treat it like no candidates.
                return ApiResponse.Ok(new JObject { ["ok"] = false, ["error"] = e.Message, ["items"] = new JArray() });
            }
        }

        // ===== generic —— 在线设备（本机自用，仅回环） =====

        /// <summary>设备在线快照，仅本机可见。</summary>
        internal static ApiResponse DeviceOnline(ApiRequest req, ApiContext ctx)
        {
            // Only the remote address is checked; a logged-in remote caller still gets 403.
            if (!ApiServer.IsLoopback(req.RemoteIp))
            {
                throw new ApiException(403, "NO_PERMISSION", "无权从远程访问管理接口");
            }
            JObject data = new JObject();
            // Combines the licence service's site device count with the slot table's online count
            // and per-device last-active values.
            data["siteDevices"] = ApiServer.LicenseServiceOf(ctx).SiteDevicesNow();
            data["online"] = ctx.DeviceSlots.OnlineCount();
            JArray devices = new JArray();
            foreach (KeyValuePair<string, long> row in ctx.DeviceSlots.Snapshot())
            {
                JObject one = new JObject();
                one["id"] = row.Key;
                one["lastActiveAt"] = row.Value;
                devices.Add(one);
            }
            data["devices"] = devices;
            return ApiResponse.Ok(data);
        }

        // ===== generic —— 许可（/api/license/*） =====

        internal static ApiResponse LicenseActivate(ApiRequest req, ApiContext ctx)
        {
            string code = (req.BodyString("code", "") ?? "").Trim();
            if (code.Length == 0)
            {
                throw ApiException.BadRequest("请输入授权码");
            }
            // A LicenseException from Activate becomes a 400 with its message; any other exception
            // propagates.
            try
            {
                return ApiResponse.Ok(LicenseHandlers.LicenseJson(
                    ctx, ApiServer.LicenseServiceOf(ctx).Activate(code)));
            }
            catch (Telvoro.Pos.Core.License.LicenseException e)
            {
                throw ApiException.BadRequest(e.Message);
            }
        }

        internal static ApiResponse LicenseAlignTrial(ApiRequest req, ApiContext ctx)
        {
            // A missing value is passed as 0 and fractional milliseconds are truncated; the
            // updated status is returned afterwards.
            long serverFirstSeenMs = (long)req.BodyDouble("serverFirstSeenMs", 0);
            Telvoro.Pos.Core.License.LicenseService svc = ApiServer.LicenseServiceOf(ctx);
            svc.AlignTrialStart(serverFirstSeenMs);
            return ApiResponse.Ok(LicenseHandlers.LicenseJson(ctx, svc.Status()));
        }

        internal static ApiResponse LicenseShopInfo(ApiRequest req, ApiContext ctx)
        {
            string shopName = (req.BodyString("shopName", "") ?? "").Trim();
            string phone = req.BodyString("phone", "");
            if (shopName.Length == 0)
            {
                throw ApiException.BadRequest("店铺名称不能为空");
            }
            // The limit counts UTF-16 characters, so a 40-character Chinese name is allowed.
            if (shopName.Length > 40)
            {
                throw ApiException.BadRequest("店铺名称不能超过 40 个字");
            }
            // The phone is checked with IsMobile and stored only in NormalizePhone form;
            // MarkApplied runs only after the shop info is saved.
            if (!LicenseHandlers.IsMobile(phone))
            {
                throw ApiException.BadRequest("手机号格式不正确，请填写 11 位手机号");
            }
            Telvoro.Pos.Core.License.LicenseService svc = ApiServer.LicenseServiceOf(ctx);
            svc.SaveShopInfo(shopName, LicenseHandlers.NormalizePhone(phone));
            svc.MarkApplied();
            return ApiResponse.Ok(LicenseHandlers.LicenseJson(ctx, svc.Status()));
        }

        internal static ApiResponse LicenseServerUrl(ApiRequest req, ApiContext ctx)
        {
            string url = (req.BodyString("serverUrl", "") ?? "").Trim();
            if (url.Length != 0 && !url.StartsWith("http://") && !url.StartsWith("https://"))
            {
                throw ApiException.BadRequest("注册机地址必须以 http:// 或 https:// 开头");
            }
            // Every trailing slash is removed, so FetchHostedUpgrade can append "/upgrade/..."
            // without producing a double slash.
            while (url.EndsWith("/"))
            {
                url = url.Substring(0, url.Length - 1);
            }
            ApiServer.ConfigSet(ctx, "license_server", url);
            return ApiResponse.Ok(
                LicenseHandlers.LicenseJson(ctx, ApiServer.LicenseServiceOf(ctx).Status()));
        }

        internal static ApiResponse LicenseRemoteRevoke(ApiRequest req, ApiContext ctx)
        {
            Telvoro.Pos.Core.License.LicenseService svc = ApiServer.LicenseServiceOf(ctx);
            string machineCode = (req.BodyString("machineCode", "") ?? "").Trim();
            // An empty code is rejected before comparing; MachineCode.Same decides whether the
            // given code matches this machine.
            if (machineCode.Length == 0
                || !Telvoro.Pos.Core.License.MachineCode.Same(machineCode, svc.MachineCode()))
            {
                // 只校验机器码，防止误发到别的机器
                throw ApiException.BadRequest("机器码与本机不匹配，拒绝执行");
            }
            // The reason defaults to the built-in text when the body has none.
            svc.MarkRevoked(req.BodyString("reason", "服务商终止"));
            return ApiResponse.Ok(LicenseHandlers.LicenseJson(ctx, svc.Status()));
        }

        internal static ApiResponse LicenseRefresh(ApiRequest req, ApiContext ctx)
        {
            // The static delegate is copied to a local once, so a change between the null check
            // and the call cannot cause a null dereference; ok is returned whether or not a
            // trigger exists.
            Action trigger = ApiServer.LicenseRefreshTrigger;
            if (trigger != null)
            {
                trigger();
            }
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }

        // ===== generic —— 强制重置密码（/api/password/force-reset） =====

        /// <summary>
        /// 强制重置登录密码（授权页「忘记密码」通道）。不查会话：重置码经本机许可服务验证通过即可，
        /// 随后重置指定用户的密码并清除失败计数与锁定。
        /// </summary>
        internal static ApiResponse ForceResetPassword(ApiRequest req, ApiContext ctx)
        {
            string code = (req.BodyString("code", "") ?? "").Trim();
            string newPassword = req.BodyString("newPassword", "");
            // The username defaults to admin and is trimmed; the password is not trimmed, so
            // spaces count toward its length.
            string username = (req.BodyString("username", "admin") ?? "admin").Trim();
            if (code.Length == 0)
            {
                throw ApiException.BadRequest("请输入重置码");
            }
            // A null or shorter-than-6-character password is rejected before the reset code is
            // checked.
            if (newPassword == null || newPassword.Length < 6)
            {
                throw ApiException.BadRequest("密码至少 6 位");
            }
            try
            {
                // A bad code throws LicenseException and becomes a 400 before any user lookup, so
                // an invalid code never reveals whether the user exists.
                ApiServer.LicenseServiceOf(ctx).VerifyResetCode(code);
            }
            catch (Telvoro.Pos.Core.License.LicenseException e)
            {
                throw ApiException.BadRequest(e.Message);
            }
            // The user must exist; an unknown name gets 404 and no update runs.
            if (ctx.Db.Db().Query("SELECT username FROM users WHERE username = ?", username).IsEmpty())
            {
                throw ApiException.NotFound("用户不存在");
            }
            // 重置密码并清除账号失败计数/锁定（admin 被登录锁住也要能靠重置码救回）
            ctx.Db.Db().Exec(
                "UPDATE users SET password = ?, fail_count = 0, lock_until = NULL WHERE username = ?",
                Seeder.HashPassword(newPassword), username);
            // The audit target is the reset username, and the response body is an empty object.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.forceResetPassword", username, null);
            return ApiResponse.Ok(new JObject());
        }

        // ===== generic —— 装机包检查更新（GET /upgrade/check?channel&password&versionCode；需登录） =====

        /// <summary>
        /// 装机包「检查更新」。通道 prod / test；test 通道需提供与 <c>config.upgrade_test_password</c> 相同的密码。
        /// 版本信息取自配置键 <c>upgrade_{channel}_*</c>；本地未配置下载地址时读取远端升级通道。
        /// <tt>versionCode</tt> 只用于判定是否需要升级。
        /// </summary>
        internal static ApiResponse UpgradeCheck(ApiRequest req, ApiContext ctx)
        {
                                    ApiServer.RequireLogin(req, ctx);
            string channel = req.QueryParam("channel");
            // Only the exact lowercase names are accepted; a missing channel is rejected too, with
            // an empty name in the message.
            if (!"test".Equals(channel) && !"prod".Equals(channel))
            {
                throw ApiException.BadRequest("非法通道: " + channel);
            }
            if ("test".Equals(channel))
            {
                string pw = req.QueryParam("password");
                string expected = ApiServer.ConfigGet(ctx, "upgrade_test_password", "");
                // The test channel needs a configured, non-empty password and an exact match, so
                // while upgrade_test_password is unset the test channel always answers
                // NoPermission.
                if (pw == null || expected.Length == 0 || !expected.Equals(pw))
                {
                    throw ApiException.NoPermission();
                }
            }
            // The version is parsed only after channel and password checks pass, so those errors
            // take precedence.
            int versionCode = ParseVersionCode(req);
            string prefix = "upgrade_" + channel + "_";
            int latest = ApiServer.ConfigGetInt(ctx, prefix + "latest", 0);
            int force = ApiServer.ConfigGetInt(ctx, prefix + "force", 0);
            string url = ApiServer.ConfigGet(ctx, prefix + "url", "");
            string name = ApiServer.ConfigGet(ctx, prefix + "name", "");
            string changelog = ApiServer.ConfigGet(ctx, prefix + "changelog", "");
            // checked is true when a local URL exists or the remote fetch succeeds, and false when
            // neither gives an answer.
            bool checkedOk = url.Length != 0;
            JObject hosted = null;
            if (url.Length == 0)
            {
                // The remote manifest is read only when no local URL is set; its fields override
                // the local ones, which remain only as fallbacks for missing fields.
                hosted = FetchHostedUpgrade(channel, ctx); // 本地未设置升级地址时读取远端升级通道
                if (hosted != null)
                {
                    latest = HostedInt(hosted, "versionCode", latest);
                    force = HostedInt(hosted, "force", force);
                    url = HostedUrl(hosted, channel);
                    name = HostedString(hosted, "versionName", name);
                    changelog = HostedString(hosted, "changelog", changelog);
                    checkedOk = true;
                }
            }
            // Example: current 10, latest 15, force 12 means an update is needed and forced;
            // current 13 means needed but not forced. Here need does not depend on the download
            // URL being set.
            bool need = versionCode < latest;
            bool forceUpdate = need && force > 0 && versionCode <= force;
            JObject result = new JObject();
            result["needUpdate"] = need;
            result["checked"] = checkedOk;
            result["force"] = forceUpdate;
            result["latest"] = latest;
            result["latestName"] = name;
            result["changelog"] = changelog == null ? "" : changelog;
            result["downloadUrl"] = url;
            AttachPatch(result, hosted);
            return ApiResponse.Ok(result);
        }

        internal static ApiResponse UpgradeFrontCheck(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            // The channel comes from config rather than the query, and the result also carries
            // channel and current.
            return ApiResponse.Ok(BuildFrontCheck(ctx, ParseVersionCode(req)));
        }

        /// <summary>
        /// No login is checked, so this variant can run before sign-in; it builds the same result
        /// as UpgradeFrontCheck.
        /// </summary>
        internal static ApiResponse UpgradeLoginCheck(ApiRequest req, ApiContext ctx)
        {
            return ApiResponse.Ok(BuildFrontCheck(ctx, ParseVersionCode(req)));
        }

        /// <summary>
        /// Builds the front-end update answer for the configured channel, merging local config with
        /// the remote manifest as UpgradeCheck does, but reporting an update only when a download
        /// URL exists.
        /// </summary>
        private static JObject BuildFrontCheck(ApiContext ctx, int versionCode)
        {
            // Any value other than "test", including an unset key, falls back to prod.
            string channel = ApiServer.ConfigGet(ctx, "upgrade_channel", "prod");
            if (!"test".Equals(channel))
            {
                channel = "prod";
            }
            string prefix = "upgrade_" + channel + "_";
            int latest = ApiServer.ConfigGetInt(ctx, prefix + "latest", 0);
            int force = ApiServer.ConfigGetInt(ctx, prefix + "force", 0);
            string url = ApiServer.ConfigGet(ctx, prefix + "url", "");
            string name = ApiServer.ConfigGet(ctx, prefix + "name", "");
            string changelog = ApiServer.ConfigGet(ctx, prefix + "changelog", "");
            bool checked_;
            JObject hosted = null;
            if (url.Length != 0)
            {
                checked_ = true;
            }
            else
            {
                hosted = FetchHostedUpgrade(channel, ctx); // 本地无升级地址时读取远端升级通道
                if (hosted != null)
                {
                    latest = HostedInt(hosted, "versionCode", latest);
                    force = HostedInt(hosted, "force", force);
                    url = HostedUrl(hosted, channel);
                    name = HostedString(hosted, "versionName", name);
                    changelog = HostedString(hosted, "changelog", changelog);
                    checked_ = true;
                }
                else
                {
                    checked_ = false;
                }
            }
            // Without a local or remote URL, needUpdate stays false even if latest exceeds the
            // current version, and force follows need.
            bool need = versionCode < latest && url.Length != 0;
            JObject result = new JObject();
            result["channel"] = channel;
            result["checked"] = checked_;
            result["needUpdate"] = need;
            result["force"] = need && force > 0 && versionCode <= force;
            result["latest"] = latest;
            result["latestName"] = name;
            result["changelog"] = changelog == null ? "" : changelog;
            result["current"] = versionCode;
            result["downloadUrl"] = url;
            AttachPatch(result, hosted);
            return result;
        }

        /// <summary>
        /// Reads the versionCode query parameter as an invariant-culture integer; a missing value,
        /// "12.0" or "abc" gets a 400, while surrounding whitespace is trimmed.
        /// </summary>
        private static int ParseVersionCode(ApiRequest req)
        {
            string raw = req.QueryParam("versionCode");
            int versionCode;
            if (raw == null || !int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out versionCode))
            {
                throw ApiException.BadRequest("versionCode 必须是整数");
            }
            return versionCode;
        }

        /// <summary>
        /// 读取远端升级通道：根地址取 license_server（未配置时用内置默认地址），请求
        /// /upgrade/win-{channel}/version.json，结果附上 baseUrl。两次尝试都失败返回 null。
        /// </summary>
        private static JObject FetchHostedUpgrade(string channel, ApiContext ctx)
        {
            string root = ApiServer.ConfigGet(ctx, "license_server", "");
            root = (root == null ? "" : root.Trim());
            // An unset or blank license_server uses the built-in root, so the remote check is
            // attempted even when no server is configured.
            if (root.Length == 0)
                root = "http://license-server.example";
            while (root.EndsWith("/"))
                root = root.Substring(0, root.Length - 1);
            // Only a configured value made entirely of slashes, such as "///", becomes empty here
            // and skips the fetch.
            if (root.Length == 0)
                return null;

            string url = root + "/upgrade/win-" + channel + "/version.json";
            // Two attempts, each limited by 8000 ms request and read timeouts; any exception on
            // the second attempt returns null.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    request.Timeout = 8000;
                    request.ReadWriteTimeout = 8000;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream()))
                    {
                        // An HTTP error status, a network failure and an unparseable body all
                        // throw, so each counts as a failed attempt and is retried once.
                        JObject envelope = JObject.Parse(reader.ReadToEnd());
                        // baseUrl is attached so HostedUrl and AttachPatch can turn relative paths
                        // into absolute ones.
                        envelope["baseUrl"] = root;
                        return envelope;
                    }
                }
                catch (Exception)
                {
                    if (attempt == 1)
                    {
                        return null;
                    }
                }
            }
            return null;
        }

        /// <summary>远端升级数值字段：缺失或无法转换时回落本地值。</summary>
        private static int HostedInt(JObject hosted, string field, int fallback)
        {
            // A missing field, JSON null or a value that Value<int> cannot convert all return the
            // local fallback.
            JToken token = hosted[field];
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallback;
            }
            try
            {
                return token.Value<int>();
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Returns the trimmed string field, or the fallback when it is missing, null, blank or not
        /// convertible.
        /// </summary>
        private static string HostedString(JObject hosted, string field, string fallback)
        {
            JToken token = hosted[field];
            if (token == null || token.Type == JTokenType.Null)
            {
                return fallback;
            }
            try
            {
                string value = token.Value<string>();
                // A blank value counts as missing, so an empty changelog in the manifest keeps the
                // local one.
                value = value == null ? "" : value.Trim();
                return value.Length == 0 ? fallback : value;
            }
            catch (Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Missing exeUrl means the default setup.exe path under this channel's upgrade folder; an
        /// http or https URL, in any letter case, is returned unchanged.
        /// </summary>
        private static string HostedUrl(JObject hosted, string channel)
        {
            JToken exeToken = hosted["exeUrl"];
            string exeUrl = (exeToken == null || exeToken.Type == JTokenType.Null)
                ? "/upgrade/win-" + channel + "/setup.exe"
                : ((exeToken.Value<string>() ?? "").Trim());
            if (exeUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || exeUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return exeUrl;
            }
            // Any other value is appended to baseUrl as-is: with root R, "/files/x.exe" becomes R
            // + "/files/x.exe".
            return hosted["baseUrl"].Value<string>() + exeUrl;
        }

        /// <summary>
        /// Copies the manifest's patch object and patches array into the result with absolute
        /// patchUrl values; nothing is added when the local URL was used and hosted is null.
        /// </summary>
        private static void AttachPatch(JObject output, JObject hosted)
        {
            if (hosted == null || hosted["baseUrl"] == null)
            {
                return;
            }
            JToken patchToken = hosted["patch"];
            if (patchToken != null && patchToken.Type == JTokenType.Object)
            {
                // A single patch object and a patches array are handled independently, so both can
                // appear in the output.
                output["patch"] = AbsolutePatchUrl((JObject)patchToken, hosted);
            }
            JToken patches = hosted["patches"];
            if (patches != null && patches.Type == JTokenType.Array)
            {
                JArray absolute = new JArray();
                foreach (JToken patch in (JArray)patches)
                {
                    if (patch.Type == JTokenType.Object)
                    {
                        absolute.Add(AbsolutePatchUrl((JObject)patch, hosted));
                    }
                }
                // Non-object array entries are skipped, and an array left empty is omitted rather
                // than written as [].
                if (absolute.Count > 0)
                {
                    output["patches"] = absolute;
                }
            }
        }

        /// <summary>以 / 开头的 patchUrl 回写成与基础包同一 baseUrl 的绝对地址。</summary>
        private static JObject AbsolutePatchUrl(JObject src, JObject hosted)
        {
            // Works on a deep clone so the hosted manifest stays unchanged while it is reused for
            // other fields.
            JObject o = (JObject)src.DeepClone();
            JToken pu = o["patchUrl"];
            // Only a scalar patchUrl is rewritten; array or object values are left as they came.
            if (pu != null && pu.Type != JTokenType.Array && pu.Type != JTokenType.Object)
            {
                string u = (pu.Value<string>() ?? "").Trim();
                // Only paths starting with "/" get baseUrl prepended; absolute URLs and other
                // relative forms pass through unchanged.
                if (u.StartsWith("/")) o["patchUrl"] = hosted["baseUrl"].Value<string>() + u;
            }
            return o;
        }
    }
}
