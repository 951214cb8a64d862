/*
 * Endpoints and helpers for tracking product batches by expiry date, stored as rows in
 * expiry_batches. Each batch gets a derived state from its status, its days to expiry and a
 * warning threshold; WarnDays, WarnThreshold and DaysLeft produce that state for list, summary and
 * checkout hints. Add, Update and the purchase import (AddBatchNoTx) share one rule: when a
 * production date and a positive shelf life are known but no expiry date is given, the expiry date
 * is production date plus shelf life minus one day. Clear and Scrap close batches, and only Scrap
 * changes goods stock and writes a stock_flow row. List first creates batches for stocked goods
 * that have a shelf life but no batch yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Common;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Http;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 效期管理。
    ///
    /// 数据模型：
    ///   expiry_batches 一条 = 一个商品的一个批次（含生产/到期日与数量），状态 active/cleared/scrapped。
    /// API（账号需 BACK_STOCK_IN）：/api/expiry/list /add /update /clear（已售完结清）/scrap（报损减账）/summary；
    ///   /api/expiry/hints（开单提示）任意登录用户可读。
    /// </summary>
    internal static class ExpiryHandlers
    {
        // ---------- helpers ----------
        internal static int WarnDays(ApiContext ctx)
        {
            // Reads the configured warning window; a missing row leaves the default of 7 days in
            // place.
            Object o = ctx.Db.Db().Scalar("SELECT value FROM config WHERE key = 'expiry_warn_days'");
            int days = 7;
            int parsed;
            // Text that does not parse as an integer, such as "abc", is ignored and the default
            // stays.
            if (o != null && Int32.TryParse(o.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                days = parsed;
            }
            // Clamps to 0..365, so a stored "500" gives 365 and "-3" gives 0.
            return Math.Min(Math.Max(days, 0), 365);
        }

        /// <summary>
        /// Uses the local clock. The yyyy-MM-dd text orders correctly under a string comparison,
        /// which Summary's SQL date filters depend on.
        /// </summary>
        private static String Today()
        {
            return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds half up toward positive infinity, not away from zero: -0.125 gives floor(-12.5 +
        /// 0.5) / 100 = -0.12, while 0.125 gives 0.13.
        /// </summary>
        private static Double Round2(Double v) { return Math.Floor(v * 100 + 0.5) / 100; }
        private static Double Round4(Double v) { return Math.Floor(v * 10000 + 0.5) / 10000; }

        /// <summary>
        /// Returns null when the date is absent or cannot be parsed. Callers treat null as having
        /// no known expiry.
        /// </summary>
        private static Int32? DaysLeft(String expireDate)
        {
            DateTime? ed = DateText.Parse(expireDate);
            if (ed == null) return null;
            // Compares whole days only, so an expiry of today gives 0 and still counts as not
            // expired, while yesterday gives -1.
            return (Int32)(ed.Value.Date - DateTime.Now.Date).TotalDays;
        }

        /// <summary>
        /// The warning window depends on the batch. With a positive shelf life it is one third of
        /// that life, rounded up, and the configured warnDays is ignored. Only batches without a
        /// shelf life use warnDays.
        /// </summary>
        private static Int32 WarnThreshold(Row b, Int32 warnDays)
        {
            Int64 lifeDays = b.GetLong("shelf_life_days");
            if (lifeDays <= 0) return warnDays;
            // Examples: a 30-day life gives Ceiling(10.0) = 10 days; a 10-day life gives
            // Ceiling(3.33) = 4 days.
            return (Int32)Math.Ceiling(lifeDays / 3.0);
        }

        /// <summary>
        /// Closed statuses take priority over dates. A closed batch is labelled cleared or scrapped
        /// even if its expiry date has passed.
        /// </summary>
        private static String StateOf(Row b, Int32 warnDays)
        {
            String status = b.GetString("status");
            if ("cleared".Equals(status)) return "已售完";
            if ("scrapped".Equals(status)) return "已报损";
            Int32? left = DaysLeft(b.GetString("expire_date"));
            // An active batch with no usable expiry date is shown as normal. List's pending view
            // finds these batches by their NULL expire_date instead.
            if (left == null) return "正常";
            if (left.Value < 0) return "已过期";
            // Example: 30-day shelf life, expiry in 10 days. Then left = 10, threshold = 10, and
            // the batch is near expiry; at 11 days left it is normal.
            if (left.Value <= WarnThreshold(b, warnDays)) return "临期";
            return "正常";
        }

        /// <summary>
        /// Builds the JSON shape that every endpoint returns for a batch. Nullable text columns map
        /// to JSON null rather than empty strings, and daysLeft and state are computed at call
        /// time.
        /// </summary>
        private static JObject BatchJson(Row b, Int32 warnDays)
        {
            Int32? left = DaysLeft(b.GetString("expire_date"));
            JObject o = new JObject();
            o["id"] = b.GetLong("id");
            o["barcode"] = b.GetString("barcode");
            o["name"] = b.GetString("name");
            o["batchNo"] = b.GetString("batch_no");
            // The explicit JToken cast is needed so both branches of the conditional share one
            // type.
            o["productionDate"] = b.IsNull("production_date") ? (JToken)JValue.CreateNull() : b.GetString("production_date");
            o["expireDate"] = b.IsNull("expire_date") ? (JToken)JValue.CreateNull() : b.GetString("expire_date");
            o["shelfLifeDays"] = b.GetLong("shelf_life_days");
            // daysLeft is null when the expiry date is missing or unparsable.
            o["daysLeft"] = left == null ? (JToken)JValue.CreateNull() : left.Value;
            o["qty"] = b.GetDouble("qty");
            o["remainQty"] = b.GetDouble("remain_qty");
            o["purchaseNo"] = b.IsNull("purchase_no") ? (JToken)JValue.CreateNull() : b.GetString("purchase_no");
            o["unitName"] = b.IsNull("unit_name") ? (JToken)JValue.CreateNull() : b.GetString("unit_name");
            o["unitFactor"] = b.GetDouble("unit_factor");
            o["status"] = b.GetString("status");
            o["state"] = StateOf(b, warnDays);
            o["remark"] = b.IsNull("remark") ? (JToken)JValue.CreateNull() : b.GetString("remark");
            o["operator"] = b.IsNull("operator") ? (JToken)JValue.CreateNull() : b.GetString("operator");
            o["createTime"] = b.IsNull("create_time") ? (JToken)JValue.CreateNull() : b.GetString("create_time");
            o["updateTime"] = b.IsNull("update_time") ? (JToken)JValue.CreateNull() : b.GetString("update_time");
            return o;
        }

        // ---------- API ----------
        /// <summary>/api/expiry/list —— 批次清单，参数 view=open/closed/pending/active/all，keyword；需 BACK_STOCK_IN。</summary>
        internal static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
            // Runs before the query so that stocked goods which have a shelf life but no batch
            // show up in this listing.
            EnsureStockBatches(ctx);
            // 默认 open（进行中）；all 或其它值不加状态过滤
            String view = req.QueryParam("view");
            // A missing view defaults to open. A value outside the four known views, including
            // "all", adds no status filter.
            view = view == null ? "open" : view.Trim();
            String keyword = (req.QueryParam("keyword") ?? "").Trim();
            StringBuilder sb = new StringBuilder("SELECT * FROM expiry_batches WHERE 1=1");
            // pending means active without an expiry date; active means active with one; open is
            // both of these together; closed is cleared plus scrapped.
            if ("pending".Equals(view))
            {
                sb.Append(" AND status = 'active' AND expire_date IS NULL");
            }
            else if ("active".Equals(view))
            {
                sb.Append(" AND status = 'active' AND expire_date IS NOT NULL");
            }
            else if ("open".Equals(view))
            {
                sb.Append(" AND status = 'active'");
            }
            else if ("closed".Equals(view))
            {
                sb.Append(" AND status IN ('cleared','scrapped')");
            }
            if (keyword.Length > 0)
            {
                sb.Append(" AND (barcode LIKE ? OR name LIKE ? OR batch_no LIKE ?)");
            }
            // Sort order: active rows first, then dated before undated, then earliest expiry
            // first, then newest id first within ties.
            sb.Append(" ORDER BY status = 'active' DESC, expire_date IS NULL ASC, expire_date ASC, id DESC");
            JArray arr = new JArray();
            Int32 warnDays = WarnDays(ctx);
            // The same %keyword% pattern is bound three times to match the three LIKE placeholders
            // in order.
            Rows rows = keyword.Length > 0
                ? ctx.Db.Db().Query(sb.ToString(), "%" + keyword + "%", "%" + keyword + "%", "%" + keyword + "%")
                : ctx.Db.Db().Query(sb.ToString());
            foreach (Row b in rows)
            {
                arr.Add(BatchJson(b, warnDays));
            }
            return ApiResponse.Ok(arr);
        }

        /// <summary>
        /// /api/expiry/update —— 编辑批次的生产日期/保质期/到期日/备注/数量。
        /// 请求体：{ id, productionDate?, shelfLifeDays?, expireDate?, remark?, qty? }
        /// 规则：
        ///   - 仅 status='active' 的批次可改（cleared/scrapped 锁定）；
        ///   - productionDate: yyyy-MM-dd，可空；不得晚于今天；
        ///   - shelfLifeDays: 0~3650，可空（0=未设置）；
        ///   - expireDate: yyyy-MM-dd，可空；不能早于生产日期；未给 expireDate 而有生产日期与保质期时，
        ///     用 生产日期 + (shelfLifeDays-1) 自动补齐到期日；
        ///   - remark 最长 100 字（空串写库 NULL）；
        ///   - qty（可选）：不能为负，remain_qty 同步夹紧到不超过新数量；不调 goods.stock_qty、不记流水。
        /// 需要 BACK_STOCK_IN 权限。
        /// </summary>
        internal static ApiResponse Update(ApiRequest req, ApiContext ctx)
        {
            Telvoro.Pos.Core.Http.TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
            Int64 id = BodyId(req);
            // Checking for null here is how a missing batch becomes a not-found response.
            Row b = ctx.Db.Db().Query("SELECT * FROM expiry_batches WHERE id = ?", id).First();
            if (b == null) throw ApiException.NotFound("批次不存在");
            if (!"active".Equals(b.GetString("status")))
            {
                throw ApiException.BadRequest("该批次已结清/报损，不能再编辑");
            }

            // A field that is sent replaces the stored value, and an explicit null or blank clears
            // it. A field left out keeps the stored value. The same rule applies to shelfLifeDays,
            // expireDate, remark and qty.
            String production = BodyHas(req, "productionDate") ? OptionalDate(req, "productionDate") : b.GetString("production_date");
            if (production != null)
            {
                DateTime pd = DateText.Parse(production).Value;
                if (pd.Date > DateTime.Now.Date) throw ApiException.BadRequest("生产日期不能晚于今天");
            }
            // A shelfLifeDays that is sent but blank or null becomes 0, which means no shelf life
            // is set.
            Int64 lifeDays = BodyHas(req, "shelfLifeDays")
                ? OptionalDays(req, "shelfLifeDays", 0, 3650, "保质期天数应在 0~3650 之间（0=未设置）")
                : b.GetLong("shelf_life_days");

            // OptionalDate parses expireDate even when it was not sent; in that case it returns
            // null, and the branches below then decide the value.
            Boolean expireGiven = BodyHas(req, "expireDate");
            String expire = OptionalDate(req, "expireDate");
            if (production != null && expire != null)
            {
                DateTime ed = DateText.Parse(expire).Value;
                DateTime pd = DateText.Parse(production).Value;
                if (ed.Date < pd.Date) throw ApiException.BadRequest("到期日不能早于生产日期");
            }
            // An expiry date is derived only when expireDate was left out entirely. Example: shelf
            // life 30 with production day D gives D + 29, because the production day counts as day
            // one. An explicit null for expireDate clears it and skips this derivation.
            if (!expireGiven && production != null && lifeDays > 0)
            {
                DateTime pd = DateText.Parse(production).Value;
                expire = pd.AddDays(lifeDays - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            else if (!expireGiven)
            {
                // With no expireDate sent and no derivation possible, the stored expiry is kept.
                // This also applies when the production date was just cleared.
                expire = b.IsNull("expire_date") ? null : b.GetString("expire_date");
            }

            // A remark that is sent is trimmed; a remark left out keeps the stored one. The length
            // limit is checked before an empty result is turned into NULL.
            String remark = BodyHas(req, "remark")
                ? (req.BodyString("remark") ?? "").Trim()
                : (b.IsNull("remark") ? null : b.GetString("remark"));
            if (remark != null && remark.Length > 100) throw ApiException.BadRequest("备注最多 100 字");
            if (remark != null && remark.Length == 0) remark = null;

            Double qty = b.GetDouble("qty");
            Double remain = b.GetDouble("remain_qty");
            // If BodyDouble yields its -1 default, the negative check below rejects it.
            if (BodyHas(req, "qty"))
            {
                qty = req.BodyDouble("qty", -1);
                if (qty < 0) throw ApiException.BadRequest("数量不能为负");
                // Remaining quantity can only shrink here. Stored remain 8 with new qty 5 gives
                // remain 5; new qty 10 leaves remain at 8.
                remain = Math.Min(remain, qty);
            }

            String now = Seeder.Now();
            // Writes every editable column in one statement, so fields that were not sent are
            // written back with their stored values. Goods stock is not touched.
            ctx.Db.Db().Exec("UPDATE expiry_batches SET production_date = ?, expire_date = ?, shelf_life_days = ?, qty = ?, remain_qty = ?, remark = ?, operator = ?, update_time = ? WHERE id = ?",
                production, expire, lifeDays, SaleHandlers.Round4(qty), SaleHandlers.Round4(remain), remark, s.Username, now, id);
            ApiServer.Audit(ctx, s.Username, "expiry.update",
                b.GetString("batch_no"), "效期编辑：生产 " + (production ?? "未填") + " / 保质期 "
                + lifeDays + " 天 / 到期 " + (expire ?? "未填"));

            // Reads the row back so the response reflects what was stored, with state computed
            // using the current warning days.
            return ApiResponse.Ok(BatchJson(ctx.Db.Db().Query("SELECT * FROM expiry_batches WHERE id = ?", id).First(), WarnDays(ctx)));
        }

        /// <summary>/api/expiry/add —— 手工录入一个效期批次；需 BACK_STOCK_IN。</summary>
        internal static ApiResponse Add(ApiRequest req, ApiContext ctx)
        {
            Telvoro.Pos.Core.Http.TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
            String barcode = (req.BodyString("barcode") ?? "").Trim();
            if (barcode.Length == 0) throw ApiException.BadRequest("条码不能为空");
            // The batch name is copied from goods at insert time, so a later rename of the product
            // does not change existing batches.
            Row goods = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode).First();
            if (goods == null) throw ApiException.NotFound("未找到商品: " + barcode);

            String production = OptionalDate(req, "productionDate");
            if (production != null)
            {
                DateTime pd = DateText.Parse(production).Value;
                if (pd.Date > DateTime.Now.Date) throw ApiException.BadRequest("生产日期不能晚于今天");
            }
            // If shelfLifeDays is left out, the product's own shelf life is inherited. If it is
            // sent blank, the value becomes 0.
            Int64 lifeDays = BodyHas(req, "shelfLifeDays")
                ? OptionalDays(req, "shelfLifeDays", 0, 3650, "保质期天数应在 0~3650 之间（0=未设置）")
                : goods.GetLong("shelf_life_days");

            Boolean expireGiven = BodyHas(req, "expireDate");
            String expire = OptionalDate(req, "expireDate");
            if (production != null && expire != null)
            {
                DateTime ed = DateText.Parse(expire).Value;
                DateTime pd = DateText.Parse(production).Value;
                if (ed.Date < pd.Date) throw ApiException.BadRequest("到期日不能早于生产日期");
            }
            // Same derivation as in Update, but without a stored fallback. If the date cannot be
            // derived, expire stays null and the batch counts as pending.
            if (!expireGiven && production != null && lifeDays > 0)
            {
                DateTime pd = DateText.Parse(production).Value;
                expire = pd.AddDays(lifeDays - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            // 未传 qty 时以商品当前库存（不小于 0）作为批次数量
            Double qty = BodyHas(req, "qty") ? req.BodyDouble("qty", -1) : Math.Max(0, goods.GetDouble("stock_qty"));
            // Example: when qty is left out and goods stock is -3, the batch quantity becomes 0
            // instead of negative.
            if (qty < 0) throw ApiException.BadRequest("数量不能为负");
            qty = SaleHandlers.Round4(qty);

            String remark = (req.BodyString("remark") ?? "").Trim();
            if (remark.Length > 100) throw ApiException.BadRequest("备注最多 100 字");
            if (remark.Length == 0) remark = null;

            String now = Seeder.Now();
            // Manual batch numbers use a fixed prefix and a millisecond timestamp. Two adds within
            // the same millisecond would get the same number.
            String manualBatchNo = "手建-" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            // qty and remain_qty start out equal. purchase_no and unit_name are NULL, unit_factor
            // is 1, and source is 'manual'. Goods stock is left unchanged.
            ctx.Db.Db().Exec("INSERT INTO expiry_batches(barcode, name, batch_no, production_date, expire_date, shelf_life_days, qty, remain_qty, purchase_no, unit_name, unit_factor, source, status, remark, operator, create_time) "
                            + "VALUES(?,?,?,?,?,?,?,?,?,?,?,'manual','active',?,?,?)",
                barcode, goods.GetString("name"), manualBatchNo, production, expire, lifeDays, qty, qty, (Object)null, (Object)null, 1, remark, s.Username, now);
            Int64 bid = ctx.Db.Db().LastInsertId();
            ApiServer.Audit(ctx, s.Username, "expiry.add", manualBatchNo,
                "加入效期管理：" + goods.GetString("name") + "，数量 " + CsvUtil.Fmt(qty)
                + (production == null ? "，未填日期" : "，生产 " + production + "，到期 " + expire));
            return ApiResponse.Ok(BatchJson(ctx.Db.Db().Query("SELECT * FROM expiry_batches WHERE id = ?", bid).First(), WarnDays(ctx)));
        }

        /// <summary>/api/expiry/clear —— 已售完结清（active → cleared）；需 BACK_STOCK_IN。</summary>
        internal static ApiResponse Clear(ApiRequest req, ApiContext ctx)
        {
            Telvoro.Pos.Core.Http.TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
            Int64 id = BodyId(req);
            Row b = ctx.Db.Db().Query("SELECT * FROM expiry_batches WHERE id = ?", id).First();
            if (b == null) throw ApiException.NotFound("批次不存在");
            if (!"active".Equals(b.GetString("status")))
            {
                throw ApiException.BadRequest("该批次已结清/报损");
            }
            // Closing a batch as sold out only changes its status; remain_qty and goods stock are
            // left as they were.
            ctx.Db.Db().Exec("UPDATE expiry_batches SET status = 'cleared', operator = ?, update_time = ? WHERE id = ?",
                s.Username, Seeder.Now(), id);
            ApiServer.Audit(ctx, s.Username, "expiry.clear", b.GetString("batch_no"), "已售完结清");
            // Returns only the id, not the full batch JSON that the other mutating endpoints
            // return.
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        /// <summary>
        /// /api/expiry/scrap —— 报损；需 BACK_STOCK_IN。
        /// 报损数量默认为批次未处置数量，不能超过它，也不能超过商品账面库存。
        /// 同一事务内：扣减 goods.stock_qty → 追加 stock_flow（报损出库，按商品成本价计金额）
        /// → 扣减批次 remain_qty，扣完即置为 scrapped。
        /// </summary>
        internal static ApiResponse Scrap(ApiRequest req, ApiContext ctx)
        {
            Telvoro.Pos.Core.Http.TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
            Int64 id = BodyId(req);
            Row b = ctx.Db.Db().Query("SELECT * FROM expiry_batches WHERE id = ?", id).First();
            if (b == null) throw ApiException.NotFound("批次不存在");
            if (!"active".Equals(b.GetString("status")))
            {
                throw ApiException.BadRequest("该批次已结清/报损");
            }
            Double remain = b.GetDouble("remain_qty");
            // When qty is not sent, the whole remaining quantity is scrapped.
            Double qty = req.BodyDouble("qty", remain);
            if (qty <= 0) throw ApiException.BadRequest("报损数量必须大于 0");
            // Example: remain 5 with qty 6 is rejected; qty 5 or less goes ahead.
            if (qty > remain)
            {
                throw ApiException.BadRequest("报损数量不能超过未处置数量 " + CsvUtil.Fmt(remain));
            }
            String barcode = b.GetString("barcode");
            Row goods = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode).First();
            if (goods == null) throw ApiException.NotFound("未找到商品: " + barcode);
            // The book stock check prevents scrapping from driving goods stock below zero.
            Double stock = goods.GetDouble("stock_qty");
            if (stock < qty)
            {
                throw ApiException.BadRequest("账面库存不足（当前 " + CsvUtil.Fmt(stock) + "），请先盘点校正再报损");
            }
            Double newStock = stock - qty;
            Double cost = goods.GetDouble("cost_price");
            String now = Seeder.Now();
            // The stock update, the flow row and the batch update all run inside InTransaction, so
            // they are applied together. The audit entry is written after the transaction.
            ctx.Db.Db().InTransaction(() =>
            {
                ctx.Db.Db().Exec("UPDATE goods SET stock_qty = ? WHERE barcode = ?", newStock, barcode);
                ctx.Db.Db().Exec("INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                    barcode, "报损出库", b.GetString("batch_no"), -qty, (Object)null, cost, Round2(-qty * cost), newStock, s.Username, now);
                Double left = remain - qty;
                // A tolerance absorbs floating-point leftovers. Example: remain 5 minus qty 5
                // gives 0, so remain is set to 0 and the status to scrapped; remain 5 minus qty 2
                // gives 3, and the batch stays active.
                Boolean done = left <= 1e-5;
                ctx.Db.Db().Exec("UPDATE expiry_batches SET remain_qty = ?, status = ?, operator = ?, update_time = ? WHERE id = ?",
                    done ? 0 : Round4(left), done ? "scrapped" : "active", s.Username, now, id);
            });
            ApiServer.Audit(ctx, s.Username, "expiry.scrap", b.GetString("batch_no"),
                "报损 " + CsvUtil.Fmt(qty) + "，账面库存 " + CsvUtil.Fmt(stock) + " → " + CsvUtil.Fmt(newStock));

            JObject resp = BatchJson(ctx.Db.Db().Query("SELECT * FROM expiry_batches WHERE id = ?", id).First(), WarnDays(ctx));
            // Adds the new goods stock so the caller can refresh it without another request.
            resp["stockQty"] = newStock;
            return ApiResponse.Ok(resp);
        }

        /// <summary>
        /// 迁移：为本地仓存货中"有保质期但没有效期批次"的商品补建一条效期批次，
        /// 使打开效期管理时能看到这些商品。幂等：只补没有任何批次的商品，已建过的跳过。
        /// 补建批次不带生产/到期日，批号 期初-&lt;barcode&gt;。
        /// </summary>
        private static void EnsureStockBatches(ApiContext ctx)
        {
            // The NOT EXISTS check covers batches of any status. A product whose batches are all
            // cleared or scrapped is therefore never recreated, which makes repeated calls add
            // nothing new.
            Rows missing = ctx.Db.Db().Query(
                "SELECT g.barcode, g.name, g.shelf_life_days, g.stock_qty FROM goods g "
                + "WHERE g.disabled = 0 AND g.shelf_life_days > 0 AND g.stock_qty > 0 "
                + "AND NOT EXISTS (SELECT 1 FROM expiry_batches b WHERE b.barcode = g.barcode)");
            // Returns early when nothing is missing, so Seeder.Now is not called.
            if (missing.IsEmpty()) return;
            String now = Seeder.Now();
            foreach (Row r in missing)
            {
                String barcode = r.GetString("barcode");
                Double qty = r.GetDouble("stock_qty");
                // Seed batches have no dates, so they show up as pending. Both qty and remain_qty
                // are the current stock, source is 'stock', the operator is "system", and the
                // batch number is a fixed prefix plus the barcode.
                ctx.Db.Db().Exec(
                    "INSERT INTO expiry_batches(barcode, name, batch_no, production_date, expire_date, shelf_life_days, qty, remain_qty, purchase_no, unit_name, unit_factor, source, status, operator, create_time) "
                    + "VALUES(?,?,?,?,?,?,?,?,?,?,?,'stock','active',?,?)",
                    barcode, r.GetString("name"), "期初-" + barcode, (Object)null, (Object)null, r.GetLong("shelf_life_days"),
                    qty, qty, (Object)null, (Object)null, 1, "system", now);
            }
        }

        /// <summary>
        /// /api/expiry/hints —— 开单提示：有"已过期 / 临期"在售批次的商品 barcode 清单，
        /// 供收银加购/扫码时提示。任意登录用户可读。
        /// </summary>
        internal static ApiResponse Hints(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            Int32 warnDays = WarnDays(ctx);
            JObject items = new JObject();
            // Only active batches with a stored expiry date can produce a hint; pending batches
            // never do.
            Rows rows = ctx.Db.Db().Query(
                "SELECT barcode, expire_date, shelf_life_days FROM expiry_batches WHERE status = 'active' AND expire_date IS NOT NULL");
            foreach (Row b in rows)
            {
                Int32? left = DaysLeft(b.GetString("expire_date"));
                if (left == null) continue;
                // Uses the same near-expiry rule as StateOf, including the per-batch threshold
                // taken from shelf life.
                if (left.Value < 0 || left.Value <= WarnThreshold(b, warnDays))
                {
                    String bc = b.GetString("barcode");
                    String v = left.Value < 0 ? "expired" : "expiring";
                    // A barcode can have several batches. An expired batch always overwrites the
                    // entry, while an expiring batch fills it only when it is empty; this way
                    // expired wins regardless of row order.
                    if ("expired".Equals(v) || items[bc] == null)
                    {
                        items[bc] = v; // 同码既过期又临期 → 过期优先
                    }
                }
            }
            return ApiResponse.Ok(new JObject { ["items"] = items, ["warnDays"] = warnDays });
        }

        /// <summary>/api/expiry/summary —— 汇总：待定日期 / 临期 / 已过期 数量；需 BACK_STOCK_IN。</summary>
        internal static ApiResponse Summary(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
            Int32 warnDays = WarnDays(ctx);
            String today = Today();
            // pending, expired and expiring are separate counts of batches, not of products.
            Int64 pending = Count(ctx, "SELECT COUNT(*) AS c FROM expiry_batches WHERE status = 'active' AND expire_date IS NULL");
            // Expired is decided in SQL by comparing the stored text with today's yyyy-MM-dd
            // string.
            Int64 expired = Count(ctx, "SELECT COUNT(*) AS c FROM expiry_batches WHERE status = 'active' AND expire_date IS NOT NULL AND expire_date < ?", today);
            Int64 expiring = 0;
            // Near-expiry depends on each batch's shelf life, so it cannot be done as one SQL
            // count. Batches dated today or later are fetched and checked one by one in code.
            Rows actives = ctx.Db.Db().Query("SELECT expire_date, shelf_life_days FROM expiry_batches WHERE status = 'active' AND expire_date IS NOT NULL AND expire_date >= ?", today);
            foreach (Row b in actives)
            {
                Int32? left = DaysLeft(b.GetString("expire_date"));
                // left >= 0 excludes anything the expired count already covered.
                if (left != null && left.Value >= 0 && left.Value <= WarnThreshold(b, warnDays))
                {
                    expiring++;
                }
            }
            return ApiResponse.Ok(new JObject { ["pending"] = pending, ["expiring"] = expiring, ["expired"] = expired, ["warnDays"] = warnDays });
        }

        private static Int64 Count(ApiContext ctx, String sql, params Object[] args)
        {
            Object o = ctx.Db.Db().Scalar(sql, args);
            // A null scalar becomes 0; any other value is converted to Int64.
            return o == null ? 0 : Convert.ToInt64(o);
        }

        // ---------- body 解析 ----------
        private static Int64 BodyId(ApiRequest req)
        {
            JToken t = req.Body["id"];
            if (t == null || t.Type == JTokenType.Null) throw ApiException.BadRequest("缺少批次 id");
            // The id must be present and not null. Its conversion is left to Value<Int64>.
            return t.Value<Int64>();
        }

        private static Boolean BodyHas(ApiRequest req, String key)
        {
            JToken t = req.Body[key];
            // An explicit JSON null counts as present. This is how Update tells "clear this field"
            // apart from "leave it unchanged".
            return t != null && t.Type != JTokenType.Undefined;
        }

        private static String OptionalDate(ApiRequest req, String key)
        {
            JToken t = req.Body[key];
            // Missing, null and blank all mean no date. Text that is present but unparsable is
            // rejected.
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return null;
            String s = (String)t.ToString().Trim();
            if (s.Length == 0) return null;
            DateTime? d = DateText.Parse(s);
            if (d == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-10-15）");
            // Reformats any input accepted by DateText.Parse into yyyy-MM-dd, so stored dates keep
            // one format.
            return d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>可空整数天数：缺省/空返回 min；不是整数或超出 [min, max] 时以 errMsg 报错。</summary>
        private static Int64 OptionalDays(ApiRequest req, String key, Int64 min, Int64 max, String errMsg)
        {
            JToken t = req.Body[key];
            // A missing, null or blank value returns min. For shelfLifeDays min is 0, which means
            // not set.
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined) return min;
            String s = (String)t.ToString().Trim();
            if (s.Length == 0) return min;
            Int64 v;
            // Only whole integers are accepted, so "3.5" is rejected. Values outside [min, max],
            // such as 3651 for shelf life, are rejected too.
            if (!Int64.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) || v < min || v > max)
            {
                throw ApiException.BadRequest(errMsg);
            }
            return v;
        }

        // ---------- 进货单导入联动（v1.2.2）----------

        /// <summary>
        /// 按进货行建效期批次，在调用方开启的事务内执行。
        /// 有生产日期且有保质期时自动推算到期日；既无保质期又无生产日期时不建批次。
        /// </summary>
        internal static void AddBatchNoTx(ApiContext ctx, String barcode, String name, String batchNo,
            String productionDate, Int64 shelfLifeDays, Double qty, String purchaseNo, String unitName, Double unitFactor,
            String operatorName, String now)
        {
            String prod = null, exp = null;
            // A blank production date is treated as none. An unparsable or future date throws with
            // the barcode added, and that exception reaches the caller running the transaction.
            if (productionDate != null && productionDate.Trim().Length > 0)
            {
                DateTime? d = DateText.Parse(productionDate.Trim());
                if (d == null) throw ApiException.BadRequest("生产日期格式应为 yyyy-MM-dd: " + barcode);
                if (d.Value.Date > DateTime.Now.Date) throw ApiException.BadRequest("生产日期不能晚于今天: " + barcode);
                prod = d.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // With a production date and a positive shelf life, expiry is derived by the same
                // rule as elsewhere; with a production date alone, it stays null.
                if (shelfLifeDays > 0)
                {
                    exp = d.Value.AddDays(shelfLifeDays - 1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                }
            }
            // Rows with neither a shelf life nor a production date produce no batch. A row with a
            // shelf life but no production date still produces one, as a pending batch.
            if (shelfLifeDays <= 0 && prod == null) return;

            // The insert runs on the shared connection without opening its own transaction; source
            // is 'purchase' and remain_qty starts equal to qty.
            ctx.Db.Db().Exec("INSERT INTO expiry_batches(barcode, name, batch_no, production_date, expire_date, shelf_life_days, qty, remain_qty, purchase_no, unit_name, unit_factor, source, status, operator, create_time) "
                            + "VALUES(?,?,?,?,?,?,?,?,?,?,?,'purchase','active',?,?)",
                barcode, name, batchNo, prod, exp, shelfLifeDays, qty, qty, purchaseNo, unitName, unitFactor, operatorName, now);
        }
    }
}
