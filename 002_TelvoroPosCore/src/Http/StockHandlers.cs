/*
 * Handles the stock endpoints: single and batch stock-in, stocktakes, purchase returns, and the
 * read-only lists and details for those documents and the stock ledger. Each write endpoint checks
 * a permission, validates the request body and converts the chosen unit to base-unit quantity and
 * price. It then changes goods.stock_qty, and on stock-in goods.cost_price, and appends a
 * stock_flow row. A header and line rows for the document are written as well. Batch writes run
 * inside one ctx.Db.Db().InTransaction callback, and the audit entry and JSON reply are built
 * after it returns. The read endpoints share the date-range and limit parsing helpers, and each
 * builds its query from a WHERE 1=1 base with ? parameters.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Common;
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.Http;

/// <summary>库存接口（/api/stock/*）。</summary>
internal static class StockHandlers
{
    /// <summary>
    /// Turns a possibly null string into a JToken for the reply, falling back to
    /// JValue.CreateNull() when the cast yields no token.
    /// </summary>
    private static JToken N(string? s) => (JToken?)s ?? JValue.CreateNull();

    /// <summary>
    /// Rounds half up by adding 0.5 before flooring, so halves move toward positive infinity: 0.125
    /// gives 12.5 + 0.5 = 13, so 0.13, while -0.125 gives -12.5 + 0.5 = -12, so -0.12.
    /// </summary>
    private static double Round2(double v) => Math.Floor(v * 100.0 + 0.5) / 100.0;
    /// <summary>
    /// Same half-up rule at four decimals. Used for average cost and quantities, while Round2 is
    /// used for money amounts.
    /// </summary>
    private static double Round4(double v) => Math.Floor(v * 10000.0 + 0.5) / 10000.0;

    /// <summary>明细条码（缺失/null 返回空串，已 trim）。</summary>
    private static string BarcodeOf(JObject item)
    {
        // A missing key and an explicit JSON null are treated alike, so callers only need to test
        // for Length == 0.
        var t = item["barcode"];
        return t != null && t.Type != JTokenType.Null ? t.Value<string>()!.Trim() : "";
    }

    /// <summary>明细数值字段（缺失/null 返回 0）。</summary>
    private static double DoubleOf(JObject item, string key)
    {
        // Missing or null numbers become 0, so a line without qty reaches the caller's "must be
        // greater than 0" check instead of failing on conversion.
        var t = item[key];
        return t != null && t.Type != JTokenType.Null ? t.Value<double>() : 0.0;
    }

    // ---- 生成单号（前缀 + yyyyMMddHHmmssfff，撞号顺延 1ms）----

    internal static string NextPurchaseOrderNo(ApiContext ctx) => NextOrderNo(ctx, "CG", "purchase_orders", "order_no");
    /// <summary>
    /// Stocktake numbers share NextOrderNo with purchase orders and refunds. Only the prefix, table
    /// and key column differ.
    /// </summary>
    internal static string NextCheckOrderNo(ApiContext ctx) => NextOrderNo(ctx, "PD", "check_orders", "check_no");

    internal static string NextPurchaseRefundNo(ApiContext ctx)
        => NextOrderNo(ctx, "CT", "purchase_refunds", "refund_no");

    /// <summary>
    /// Builds prefix plus a 17-digit local timestamp down to milliseconds. If that number already
    /// exists in the table, the timestamp moves forward 1 ms and the check repeats until a free one
    /// is found. Callers run this inside their transaction, just before inserting the header, so
    /// the check and the insert happen together.
    /// </summary>
    private static string NextOrderNo(ApiContext ctx, string prefix, string table, string col)
    {
        var t = DateTime.Now;
        var no = prefix + t.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        // table and col come only from the fixed arguments of the three Next*No wrappers. Only the
        // candidate number is passed as a parameter.
        while (ctx.Db.Db().Query($"SELECT {col} FROM {table} WHERE {col} = ?", no).First() != null)
        {
            t = t.AddMilliseconds(1);
            no = prefix + t.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        }
        return no;
    }

    // ============================================================
    // 入库核心：加库存 + 重算平均进价 + 进销存入库流水
    // ============================================================

    /// <summary>单件入库（自带事务）。</summary>
    internal static void StockInCore(ApiContext ctx, string barcode, double qty, double inPrice, string bizType, string? bizNo, string operatorName)
    {
        // The checks run before the transaction opens, so a bad quantity or price leaves the
        // database untouched.
        if (qty <= 0) throw ApiException.BadRequest("入库数量必须大于0");
        if (inPrice < 0) throw ApiException.BadRequest("入库价不能为负数");
        // The read, the update and the ledger insert share one InTransaction callback, so the
        // stock and cost written match the goods row read at the start.
        ctx.Db.Db().InTransaction(() =>
        {
            // A missing barcode throws NotFound inside the callback, before any write.
            var goods = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode).First()
                        ?? throw ApiException.NotFound("未找到商品: " + barcode);
            var oldQty = goods.GetDouble("stock_qty");
            var oldCost = goods.GetDouble("cost_price");
            var newQty = oldQty + qty;
            // Moving weighted average: stock 10 at cost 2 plus 5 received at 3.5 gives (20 + 17.5)
            // / 15 = 2.5. When existing stock is zero or negative, the old cost is dropped and the
            // new cost is simply the inbound price. That also keeps newQty from acting as a
            // divisor that could be zero or distorted.
            var newCost = oldQty <= 0 ? inPrice : Round4((oldQty * oldCost + qty * inPrice) / newQty);
            // Both the quantity and the recalculated cost are written back. stock_qty is not
            // rounded here, because the caller passes an already-rounded base quantity.
            ctx.Db.Db().Exec("UPDATE goods SET stock_qty = ?, cost_price = ? WHERE barcode = ?", newQty, newCost, barcode);
            // The ledger row keeps the inbound price, the new average cost, the line amount qty ×
            // price rounded to cents, and balance_qty, the stock after this movement.
            ctx.Db.Db().Exec("INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                barcode, bizType, bizNo, qty, inPrice, newCost, Round2(qty * inPrice), newQty, operatorName, Seeder.Now());
        });
    }

    /// <summary>入库（不开事务，由调用方包在事务内）。</summary>
    internal static void RestockNoTx(ApiContext ctx, string barcode, double qty, double inPrice, string bizType, string? bizNo, string operatorName, string now)
    {
        // Same steps as StockInCore, but it opens no transaction and takes the timestamp from the
        // caller. That lets StockInBatch give every line of one order the same create_time and
        // keep all lines in its single transaction. It does not repeat the qty/price checks, so
        // callers must validate first.
        var goods = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode).First()
                    ?? throw ApiException.NotFound("未找到商品: " + barcode);
        var oldQty = goods.GetDouble("stock_qty");
        var oldCost = goods.GetDouble("cost_price");
        var newQty = oldQty + qty;
        // Same averaging rule as StockInCore: with non-positive old stock the cost resets to this
        // line's base price.
        var newCost = oldQty <= 0 ? inPrice : Round4((oldQty * oldCost + qty * inPrice) / newQty);
        ctx.Db.Db().Exec("UPDATE goods SET stock_qty = ?, cost_price = ? WHERE barcode = ?", newQty, newCost, barcode);
        ctx.Db.Db().Exec("INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
            barcode, bizType, bizNo, qty, inPrice, newCost, Round2(qty * inPrice), newQty, operatorName, now);
    }

    // ============================================================
    // POST /api/stock/in —— 采购入库（加库存 + 重算平均进价 + 进销存入库流水 + 有效期批次）
    // ============================================================

    internal static ApiResponse StockIn(ApiRequest req, ApiContext ctx)
    {
        // The returned session supplies the operator name written to the ledger and to the expiry
        // batch.
        var session = ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
        var barcode = req.BodyString("barcode");
        var inQty = req.BodyDouble("qty", 0);
        var inPrice = req.BodyDouble("price", 0);            // 入库进价（非负）
        if (string.IsNullOrWhiteSpace(barcode)) throw ApiException.BadRequest("条码不能为空");

        // 单位折算：按所选单位折成基本单位数量，进价折成基本单位进价
        var unitSuffix = "";
        // Resolves the factor before any write. An unknown unit throws BadRequest here, and
        // unitSuffix is filled only for the audit text.
        double factor = ResolveUnitFactor(ctx, barcode!.Trim(), req.BodyString("unitName"), inQty, out unitSuffix);
        double baseQty = SaleHandlers.Round4(inQty * factor);
        // Quantity is multiplied and price divided by the same factor, so the line value stays the
        // same. For example, 2 boxes with factor 12 at 24 per box become 24 base units at 2 each,
        // and both come to 48. With factor 1 the price is passed through unrounded.
        double baseInPrice = factor == 1.0 ? inPrice : SaleHandlers.Round4(inPrice / factor);

        // 生产日期（可选，yyyy-MM-dd）且不能晚于今天——用于有效期批次
        var pdText = req.BodyString("productionDate");
        string? productionDate;
        if (!string.IsNullOrWhiteSpace(pdText))
        {
            // DateText.Parse returns null on a bad format. The value is then written out again as
            // yyyy-MM-dd, so the batch always stores one format.
            var parsed = Common.DateText.Parse(pdText!.Trim());
            if (parsed == null) throw ApiException.BadRequest("生产日期格式应为 yyyy-MM-dd");
            // Only the date parts are compared, so today's date is accepted whatever the current
            // time.
            if (parsed.Value.Date > DateTime.Now.Date) throw ApiException.BadRequest("生产日期不能晚于今天");
            productionDate = parsed.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
        else
        {
            productionDate = null;
        }

        // The ledger row gets biz_no null because this quick stock-in creates no purchase order.
        StockInCore(ctx, barcode!.Trim(), baseQty, baseInPrice, "采购入库", null, session.Username);   // 单件快捷入库与采购入库同视作进货

        // The goods row is read again after StockInCore returns, so the name, shelf life and reply
        // reflect the updated stock and cost.
        var goods = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode!.Trim()).First();
        // 入库即建一条有效期批次
        if (goods != null)
        {
            // The batch is added after StockInCore's own transaction has finished, with its own
            // millisecond-timestamp batch number, and the base quantity is passed with the unit
            // name and factor.
            ExpiryHandlers.AddBatchNoTx(ctx, barcode!.Trim(), goods.GetString("name"),
                batchNo: "单入-" + DateTime.Now.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture),
                productionDate: productionDate, shelfLifeDays: goods.GetLong("shelf_life_days"),
                qty: baseQty, purchaseNo: null, unitName: req.BodyString("unitName"), unitFactor: factor,
                operatorName: session.Username, now: Seeder.Now());
        }
        // The audit text quotes the quantity as the user entered it, in the chosen unit, plus the
        // suffix from ResolveUnitFactor. This differs from the base quantity stored in the ledger.
        ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "stock.in", barcode!.Trim(),
            (goods == null ? "" : goods.GetString("name") + "，") + "采购入库 " + CsvUtil.Fmt(inQty) + unitSuffix);
        return ApiResponse.Ok(GoodsHandlers.GoodsJson(goods));
    }

    // ============================================================
    // 单位折算（按该商品多单位表解析折算系数）
    // ============================================================

    private static string GoodsUnitOf(ApiContext ctx, string barcode)
    {
        // A missing goods row or a null unit both give an empty string, so comparing against it
        // never throws.
        var g = ctx.Db.Db().Query("SELECT unit FROM goods WHERE barcode = ?", barcode).First();
        return (g == null ? null : g.GetString("unit"))?.Trim() ?? "";
    }

    /// <summary>按单位名解析折算系数（未传单位=1；附加单位查 goods_unit；商品自身单位或「基本单位」=1；其余 400）。</summary>
    private static double ResolveUnitFactor(ApiContext ctx, string barcode, string? unitName, double qty, out string unitSuffix)
    {
        // The out value starts empty so that every early return leaves it assigned.
        unitSuffix = "";
        // No unit given means the quantity is already in base units.
        if (string.IsNullOrWhiteSpace(unitName)) return 1.0;
        var unit = unitName!.Trim();
        // The lookup uses the trimmed unit name and an exact match on the barcode plus unit_name
        // pair.
        var row = ctx.Db.Db().Query("SELECT * FROM goods_unit WHERE barcode = ? AND unit_name = ?", barcode, unit).First();
        if (row != null)
        {
            var factor = row.GetDouble("factor");
            // A stored factor of zero or less is treated as 1, so it cannot zero out a quantity or
            // cause a division by zero later.
            if (factor <= 0) factor = 1.0;
            // For example, an extra unit with factor 12 and qty 2 gives a suffix naming that unit,
            // the converted 24, and the goods' own unit in parentheses.
            unitSuffix = " " + unit + "（= " + CsvUtil.Fmt(SaleHandlers.Round4(qty * factor)) + " " + GoodsUnitOf(ctx, barcode) + "）";
            return factor;
        }
        // 不是附加单位时，只接受商品自身单位
        if (!unit.Equals(GoodsUnitOf(ctx, barcode), StringComparison.Ordinal))
        {
            // 「基本单位」系数恒 1
            if (unit == "基本单位") return 1.0;
            // Any name that is neither an extra unit, the goods' own unit, nor the literal
            // base-unit label is rejected. That includes every unit named for a barcode with no
            // goods row, because its own unit comes back empty.
            throw ApiException.BadRequest("该商品未设置单位「" + unit + "」");
        }
        // The goods' own unit resolves to factor 1, and only its name is added to the audit text.
        unitSuffix = " " + unit;
        return 1.0;
    }

    // ============================================================
    // POST /api/stock/check —— 库存盘点（快照 vs 实盘，差异调整 + 进销存 盘盈/盘亏 流水）
    // ============================================================

    internal static ApiResponse StockCheck(ApiRequest req, ApiContext ctx)
    {
        var session = ApiServer.RequirePerm(req, ctx, "BACK_STOCK_CHECK");
        var itemsToken = req.Body["items"];
        // Both a missing items key and a non-array value end up here. The pattern variable arr
        // only serves this test.
        if (itemsToken is not JArray arr || arr.Count == 0) throw ApiException.BadRequest("盘点明细不能为空");
        // Safe to cast because the check above has already rejected anything that is not a
        // non-empty JArray.
        var items = (JArray)itemsToken;
        var now = Seeder.Now();

        var results = new List<JObject>();        // 回显每条明细
        int adjusted = 0;
        string? checkNo = null;
        // Line validation runs inside the transaction, so a bad line thrown partway through comes
        // after the header and earlier lines were already written in this callback.
        ctx.Db.Db().InTransaction(() =>
        {
            // 盘点单号：PD + yyyyMMddHHmmssfff
            var no = NextCheckOrderNo(ctx);
            checkNo = no;
            // item_count is the number of submitted lines. adjusted_count starts at 0 and is
            // filled in after the loop, once the changed lines are known.
            ctx.Db.Db().Exec("INSERT INTO check_orders(check_no, item_count, adjusted_count, operator, create_time) VALUES(?,?,?,?,?)",
                no, items.Count, 0, session.Username, now);

            // Duplicate barcodes are not rejected here. Each line reads the goods row afresh, so a
            // repeated barcode compares against the quantity set by its earlier line.
            foreach (var t in items)
            {
                if (t.Type != JTokenType.Object) throw ApiException.BadRequest("盘点明细格式错误");
                var obj = (JObject)t;
                var barcode = BarcodeOf(obj);
                if (barcode.Length == 0) throw ApiException.BadRequest("盘点明细条码不能为空");
                var actualQty = DoubleOf(obj, "actualQty");
                if (actualQty < 0) throw ApiException.BadRequest("盘点实盘数量不能为负: " + barcode);
                // The book quantity is the live stock_qty at the moment of counting. No separate
                // snapshot is taken.
                var goods = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode).First();
                if (goods == null) throw ApiException.NotFound("未找到商品: " + barcode);

                var bookQty = goods.GetDouble("stock_qty");
                // The difference is rounded to cents. Book 10 and counted 8.5 give diff -1.5,
                // recorded as a loss. Counted 12 gives +2, recorded as a gain.
                var diff = Round2(actualQty - bookQty);

                results.Add(new JObject
                {
                    ["barcode"] = barcode,
                    ["name"] = goods.GetString("name"),
                    ["bookQty"] = bookQty,
                    ["actualQty"] = actualQty,
                    ["diff"] = diff
                });

                ctx.Db.Db().Exec("INSERT INTO check_items(check_no, barcode, name, book_qty, actual_qty, diff) VALUES(?,?,?,?,?,?)",
                    no, barcode, goods.GetString("name"), bookQty, actualQty, diff);

                // Lines with zero difference still get a check_items row but change neither the
                // stock nor the ledger.
                if (diff != 0)
                {
                    var costPrice = goods.GetDouble("cost_price");
                    var bizType = diff > 0 ? "盘盈" : "盘亏";
                    // The new quantity is book plus rounded diff, not the raw counted value, so
                    // the stored stock matches the ledger's qty and balance_qty.
                    var newQty = bookQty + diff;
                    ctx.Db.Db().Exec("UPDATE goods SET stock_qty = ? WHERE barcode = ?", newQty, barcode);
                    ctx.Db.Db().Exec("INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                        barcode, bizType, no, diff, null, costPrice, Round2(diff * costPrice), newQty, session.Username, now);
                    adjusted++;
                }
            }

            // Written last so the header's adjusted_count equals the number of lines that actually
            // changed stock.
            ctx.Db.Db().Exec("UPDATE check_orders SET adjusted_count = ? WHERE check_no = ?", adjusted, no);
        });

        // checked counts the lines returned, which equals the submitted count because every line
        // either passes or throws.
        var data = new JObject
        {
            ["checked"] = results.Count,
            ["adjusted"] = adjusted,
            ["bizNo"] = checkNo,
            // 盘点单号（贯穿进销存 biz_no）
            ["checkNo"] = checkNo
        };
        var itemsArr = new JArray();
        foreach (var r in results) itemsArr.Add(r);
        data["items"] = itemsArr;
        // checkNo was set inside the callback, before any line could fail, so it holds a value
        // once InTransaction returns.
        ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "stock.check", checkNo!, "盘点 " + results.Count + " 项，调整 " + adjusted + " 项");
        return ApiResponse.Ok(data);
    }

    // ============================================================
    // 盘点单查询（check_orders/check_items）
    // ============================================================

    /// <summary>GET /api/stock/checks?from&to&limit —— 盘点记录（不分页，按时间倒序）。</summary>
    internal static ApiResponse StockCheckList(ApiRequest req, ApiContext ctx)
    {
        ApiServer.RequirePerm(req, ctx, "BACK_STOCK_CHECK", "BACK_STOCK_IN");
        ParseDateRange(req, out var from, out var to);
        // The limit is clamped to between 1 and 500, with 100 as the default. It is an int, so it
        // can be appended straight into the SQL text.
        int limit = LimitOf(req, 100, 1, 500);
        var ps = new List<object?>();
        // WHERE 1=1 lets every optional filter be appended with AND, and the ps list grows in the
        // same order as the placeholders.
        var where = new StringBuilder("SELECT * FROM check_orders WHERE 1=1");
        if (from.HasValue) { where.Append(" AND create_time >= ?"); ps.Add(from.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); }
        if (to.HasValue) { where.Append(" AND create_time < ?"); ps.Add(to.Value.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); }  // 单日则当天整日
        where.Append(" ORDER BY create_time DESC, check_no DESC LIMIT ").Append(limit);

        var list = new JArray();
        // The parameter list is passed in the same order the ? placeholders were appended.
        foreach (var o in ctx.Db.Db().Query(where.ToString(), ps.ToArray()))
            list.Add(CheckOrderJson(o));
        return ApiResponse.Ok(list);
    }

    /// <summary>GET /api/stock/checks/:checkNo —— 盘点单明细（rows：条码/品名/账面/实盘/差异）。</summary>
    internal static ApiResponse StockCheckDetail(ApiRequest req, ApiContext ctx)
    {
        ApiServer.RequirePerm(req, ctx, "BACK_STOCK_CHECK", "BACK_STOCK_IN");
        // The route supplies checkNo. An unknown number gets NotFound rather than an empty detail.
        var checkNo = req.PathParam("checkNo")!;
        var order = ctx.Db.Db().Query("SELECT * FROM check_orders WHERE check_no = ?", checkNo).First()
                    ?? throw ApiException.NotFound("未找到盘点记录: " + checkNo);

        var data = CheckOrderJson(order);
        var items = new JArray();
        // Lines are ordered by id, which gives the order they were inserted in during StockCheck.
        foreach (var it in ctx.Db.Db().Query("SELECT * FROM check_items WHERE check_no = ? ORDER BY id", checkNo))
        {
            items.Add(new JObject
            {
                ["barcode"] = it.GetString("barcode"),
                ["name"] = it.GetString("name"),
                ["bookQty"] = it.GetDouble("book_qty"),
                ["actualQty"] = it.GetDouble("actual_qty"),
                ["diff"] = it.GetDouble("diff")
            });
        }
        data["items"] = items;
        return ApiResponse.Ok(data);
    }

    /// <summary>
    /// Shared by the list and detail endpoints, so both return the same header fields. operator and
    /// createTime go through N so an empty column comes back as JSON null.
    /// </summary>
    private static JObject CheckOrderJson(Row o) => new JObject
    {
        ["checkNo"] = o.GetString("check_no"),
        ["itemCount"] = o.GetLong("item_count"),
        ["adjustedCount"] = o.GetLong("adjusted_count"),
        ["operator"] = N(o.GetString("operator")),
        ["createTime"] = N(o.GetString("create_time"))
    };

    // ============================================================
    // GET /api/stock/warning —— 库存预警列表（stockQty <= warnQty 且 warnQty > 0）
    // ============================================================

    internal static ApiResponse StockWarning(ApiRequest req, ApiContext ctx)
    {
        ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN", "BACK_STOCK_CHECK");
        var list = new JArray();
        // Goods with warn_qty 0 or less are left out, so unset thresholds never trigger a warning.
        // Stock equal to the threshold does count.
        var rows = ctx.Db.Db().Query("SELECT * FROM goods WHERE warn_qty > 0 AND stock_qty <= warn_qty ORDER BY barcode");
        // Each row goes through the full goods serializer, which also takes the context.
        foreach (var r in rows) list.Add(GoodsHandlers.GoodsJsonFull(ctx, r));
        return ApiResponse.Ok(list);
    }

    // ============================================================
    // GET /api/stock/flow —— 进销存查询（barcode/from/to/limit 过滤，join 品名）
    // ============================================================

    internal static ApiResponse StockFlow(ApiRequest req, ApiContext ctx)
    {
        ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN", "BACK_STOCK_CHECK");
        var barcode = req.QueryParam("barcode");
        ParseDateRange(req, out var from, out var to);
        // The ledger allows a larger limit than the document lists: up to 1000, defaulting to 100.
        int limit = LimitOf(req, 100, 1, 1000);
        var ps = new List<object?>();
        // LEFT JOIN keeps ledger rows whose barcode no longer has a goods row. Their goods_name is
        // null, which N turns into JSON null.
        var where = new StringBuilder("SELECT f.*, g.name AS goods_name FROM stock_flow f LEFT JOIN goods g ON g.barcode = f.barcode WHERE 1=1");
        // This is a substring match, so a partial barcode returns the rows of every barcode
        // containing it.
        if (!string.IsNullOrWhiteSpace(barcode)) { where.Append(" AND f.barcode LIKE ?"); ps.Add("%" + barcode.Trim() + "%"); }
        if (from.HasValue) { where.Append(" AND f.create_time >= ?"); ps.Add(from.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); }
        if (to.HasValue) { where.Append(" AND f.create_time < ?"); ps.Add(to.Value.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); }  // 单日则当天整日
        where.Append(" ORDER BY f.id DESC LIMIT ").Append(limit);

        var list = new JArray();
        foreach (var r in ctx.Db.Db().Query(where.ToString(), ps.ToArray()))
        {
            var o = new JObject
            {
                ["barcode"] = r.GetString("barcode"),
                ["name"] = N(r.GetString("goods_name")),
                ["bizType"] = r.GetString("biz_type"),
                ["bizNo"] = N(r.GetString("biz_no")),
                ["qty"] = r.GetDouble("qty"),
                ["inPrice"] = r.GetDouble("in_price"),
                ["costPrice"] = r.GetDouble("cost_price"),
                ["amount"] = r.GetDouble("amount"),
                ["balanceQty"] = r.GetDouble("balance_qty"),
                ["operator"] = r.GetString("operator"),
                ["createTime"] = r.GetString("create_time")
            };
            list.Add(o);
        }
        return ApiResponse.Ok(list);
    }

    // ============================================================
    // POST /api/stock/in-batch —— 后台手工补录入库单（多条明细 → 一单）
    // 必填 supplier；加库存 + 重算平均进价 + 一张采购入库单 + 进销存入库流水；
    // 每条明细同时建一条有效期批次（ExpiryHandlers.AddBatchNoTx）
    // ============================================================

    /// <summary>trim 后非空返回，空白/null 返回 null。</summary>
    private static string? TrimOrNull(string? v)
    {
        // Lets optional text fields be tested with ?? and stored as NULL rather than as blank
        // strings.
        if (v == null) return null;
        var t = v.Trim();
        return t.Length == 0 ? null : t;
    }

    /// <summary>取 long 体字段（缺失/null 用默认）。</summary>
    private static long BodyLongOr(ApiRequest req, string key, long def)
        => req.Body[key] is JToken t && t.Type != JTokenType.Null ? t.Value<long>() : def;

    /// <summary>limit 查询参数（缺省默认，夹到 [min,max]）。</summary>
    private static int LimitOf(ApiRequest req, int def, int min, int max)
    {
        // A missing limit or one that does not parse as an invariant-culture integer falls back to
        // the default.
        int n = def;
        var raw = req.QueryParam("limit");
        if (raw != null && int.TryParse(raw.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int v)) n = v;
        // Parsed values are clamped: 0 becomes min, 9999 becomes max, and negatives become min.
        return Math.Min(Math.Max(n, min), max);
    }

    /// <summary>解析单据日期区间（yyyy-MM-dd，含起止日）；格式非法抛 400；起晚于止抛 400。</summary>
    private static void ParseDateRange(ApiRequest req, out DateTime? dayFrom, out DateTime? dayTo)
    {
        var f = req.QueryParam("from");
        var t = req.QueryParam("to");
        dayFrom = null; dayTo = null;
        if (!string.IsNullOrWhiteSpace(f))
        {
            // The raw query text is passed to DateText.Parse. Any non-blank value it cannot parse
            // is rejected with 400 rather than ignored.
            dayFrom = DateText.Parse(f);
            if (dayFrom == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
        }
        if (!string.IsNullOrWhiteSpace(t))
        {
            dayTo = DateText.Parse(t);
            if (dayTo == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
        }
        // Equal dates are allowed and select a single day, because callers turn the end date into
        // an exclusive next-day bound.
        if (dayFrom.HasValue && dayTo.HasValue && dayFrom.Value > dayTo.Value)
            throw ApiException.BadRequest("起始日期不能晚于终止日期");
    }

    internal static ApiResponse StockInBatch(ApiRequest req, ApiContext ctx)
    {
        var session = ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
        var itemsToken = req.Body["items"];
        // An empty list is refused up front, so a purchase order never has zero lines.
        if (itemsToken is not JArray arr || arr.Count == 0) throw ApiException.BadRequest("入库明细不能为空");
        // Supplier is required for stock-in, while the refund endpoint below leaves it optional.
        var supplier = TrimOrNull(req.BodyString("supplier")) ?? throw ApiException.BadRequest("供应商不能为空（必填）");
        // A missing or null supplierId is stored as 0.
        long supplierId = BodyLongOr(req, "supplierId", 0L);
        var source = TrimOrNull(req.BodyString("source")) ?? "手工补录";
        var remark = TrimOrNull(req.BodyString("remark"));
        var items = (JArray)itemsToken;

        // 校验 + 预解析（同单重复条码拒绝）
        var barcodes = new List<string>();
        var qtys = new List<double>();
        var prices = new List<double>();
        var pDates = new List<string?>();       // 有效期批次的生产日期（可空）
        var unitNames = new List<string?>();     // 批次记录所用单位（可空）
        var factors = new List<double>();        // 单位→基本单位折算系数
        // Ordinal comparison means barcodes differing only by case count as different.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in items)
        {
            if (t.Type != JTokenType.Object) throw ApiException.BadRequest("入库明细格式错误");
            var obj = (JObject)t;
            var barcode = BarcodeOf(obj);
            if (barcode.Length == 0) throw ApiException.BadRequest("入库明细条码不能为空");
            // A repeated barcode would run RestockNoTx twice on the same goods and give its expiry
            // batches confusing numbers, so the whole request is refused.
            if (!seen.Add(barcode)) throw ApiException.BadRequest("同一入库单存在重复条码: " + barcode);
            var inQty = DoubleOf(obj, "qty");
            if (inQty <= 0) throw ApiException.BadRequest("入库数量必须大于 0: " + barcode);
            var inPrice = DoubleOf(obj, "inPrice");
            if (inPrice < 0) throw ApiException.BadRequest("入库进价不能为负: " + barcode);
            // 单位折算：按所选单位折成基本单位数量，进价折成基本单位进价
            var itemUnit = obj["unitName"];
            var unitName = itemUnit != null && itemUnit.Type != JTokenType.Null ? itemUnit.Value<string>() : null;
            string unitSuffix;
            // Unit resolution queries the database during validation, before the goods row's
            // existence is checked. That happens only inside the transaction.
            var factor = ResolveUnitFactor(ctx, barcode, unitName, inQty, out unitSuffix);
            // 生产日期（可选，yyyy-MM-dd）→ 进批次台账
            var itemPd = obj["productionDate"];
            // The date is trimmed before validation, and blank or whitespace-only text is treated
            // as no date.
            string? productionDate = itemPd != null && itemPd.Type != JTokenType.Null ? itemPd.Value<string>()!.Trim() : null;
            if (!string.IsNullOrWhiteSpace(productionDate))
            {
                var parsed = Common.DateText.Parse(productionDate!);
                if (parsed == null) throw ApiException.BadRequest("生产日期格式应为 yyyy-MM-dd: " + barcode);
                if (parsed.Value.Date > DateTime.Now.Date) throw ApiException.BadRequest("生产日期不能晚于今天: " + barcode);
                productionDate = parsed.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                productionDate = null;
            }
            barcodes.Add(barcode);
            // The lists are parallel: index i in barcodes, qtys, prices, pDates, unitNames and
            // factors all describe the same request line, and the transaction loop reads them by
            // that index.
            qtys.Add(SaleHandlers.Round4(inQty * factor));      // 基本单位数量
            prices.Add(factor == 1.0 ? inPrice : SaleHandlers.Round4(inPrice / factor));  // 基本单位进价
            pDates.Add(productionDate);
            unitNames.Add(unitName);
            factors.Add(factor);
        }

        var operatorName = session.Username;
        var now = Seeder.Now();
        var lines = new List<JObject>();
        double totalQty = 0, totalAmount = 0;
        string? orderNo = null;
        // Every check has passed before this point. The transaction holds only the writes plus the
        // goods lookups, which can still throw NotFound.
        ctx.Db.Db().InTransaction(() =>
        {
            // 时间戳单号，已存在则 +1ms 重试
            var no = NextPurchaseOrderNo(ctx);
            orderNo = no;
            // Lines are written in request order, so batch suffixes run 1, 2, 3 and match the
            // position in items.
            for (int i = 0; i < barcodes.Count; i++)
            {
                var b = barcodes[i];
                var qty = qtys[i];
                var price = prices[i];
                var goods = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", b).First()
                            ?? throw ApiException.NotFound("未找到商品: " + b);
                var name = goods.GetString("name");

                // The ledger rows take the order number as biz_no, and all of them share the one
                // now timestamp.
                RestockNoTx(ctx, b, qty, price, "采购入库", no, operatorName, now);   // 采购入库

                // 每条入库明细建一条有效期批次
                ExpiryHandlers.AddBatchNoTx(ctx, b, name, batchNo: no + "-" + (i + 1),
                    productionDate: pDates[i], shelfLifeDays: goods.GetLong("shelf_life_days"),
                    qty: qty, purchaseNo: no, unitName: unitNames[i], unitFactor: factors[i],
                    operatorName: operatorName, now: now);

                // The line amount uses base quantity and base price. For example, 24 × 2 = 48.00,
                // the same as the 2-box entry it came from.
                double amount = Round2(qty * price);
                ctx.Db.Db().Exec("INSERT INTO purchase_items(order_no, barcode, name, qty, in_price, amount) VALUES(?,?,?,?,?,?)",
                    no, b, name, qty, price, amount);
                // The goods row is re-read after RestockNoTx, so the reply shows the stock and
                // average cost after this line. A later line's re-read sees every earlier update
                // too.
                var fresh = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", b).First();
                var line = new JObject
                {
                    ["barcode"] = b,
                    ["name"] = name,
                    ["qty"] = qty,
                    ["inPrice"] = price,
                    ["amount"] = amount,
                    ["stockQty"] = fresh!.GetDouble("stock_qty"),
                    ["costPrice"] = fresh.GetDouble("cost_price")
                };
                lines.Add(line);
                totalQty += qty;
                totalAmount += amount;
            }
            // The header is inserted after all lines, once the totals are known. Each line amount
            // is already rounded to cents, and the sum is rounded again to remove floating-point
            // drift.
            ctx.Db.Db().Exec("INSERT INTO purchase_orders(order_no, supplier, supplier_id, source, item_count, total_qty, total_amount, operator, remark, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                no, supplier, supplierId, source, barcodes.Count, Round4(totalQty), Round2(totalAmount), operatorName, remark, now);
        });

        // orderNo was captured inside the callback, so it is reported here after the transaction
        // returns.
        var data = new JObject
        {
            ["orderNo"] = orderNo,
            ["itemCount"] = barcodes.Count,
            ["totalQty"] = Round4(totalQty),
            ["totalAmount"] = Round2(totalAmount)
        };
        var arr2 = new JArray();
        foreach (var it in lines) arr2.Add(it);
        data["items"] = arr2;
        ApiServer.Audit(ctx, operatorName, "stock.in.batch", orderNo!, "批量入库 " + barcodes.Count + " 项，合计数量 " + CsvUtil.Fmt(Round4(totalQty)));
        return ApiResponse.Ok(data);
    }

    // ============================================================
    // 采购单查询（后台只读）
    // ============================================================

    internal static ApiResponse PurchaseOrderList(ApiRequest req, ApiContext ctx)
    {
        ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN", "BACK_STOCK_CHECK");
        // Document lists default to 50 and are capped at 500.
        int take = LimitOf(req, 50, 1, 500);
        var keyword = TrimOrNull(req.QueryParam("keyword"));
        ParseDateRange(req, out var from, out var to);

        var ps = new List<object?>();
        var where = new StringBuilder("SELECT * FROM purchase_orders WHERE 1=1");
        // One keyword is matched against both the order number and the supplier, so it is added
        // twice, once for each placeholder.
        if (keyword != null)
        {
            where.Append(" AND (order_no LIKE ? OR supplier LIKE ?)");
            ps.Add("%" + keyword + "%");
            ps.Add("%" + keyword + "%");
        }
        if (from.HasValue) { where.Append(" AND create_time >= ?"); ps.Add(from.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); }
        if (to.HasValue) { where.Append(" AND create_time < ?"); ps.Add(to.Value.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); }
        where.Append(" ORDER BY order_no DESC LIMIT ").Append(take);

        var list = new JArray();
        foreach (var o in ctx.Db.Db().Query(where.ToString(), ps.ToArray()))
            list.Add(PurchaseOrderJson(o));
        return ApiResponse.Ok(list);
    }

    internal static ApiResponse PurchaseOrderDetail(ApiRequest req, ApiContext ctx)
    {
        ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN", "BACK_STOCK_CHECK");
        var orderNo = req.PathParam("orderNo")!;
        var order = ctx.Db.Db().Query("SELECT * FROM purchase_orders WHERE order_no = ?", orderNo).First()
                    ?? throw ApiException.NotFound("未找到入库单: " + orderNo);

        var data = PurchaseOrderJson(order);
        var items = new JArray();
        foreach (var it in ctx.Db.Db().Query("SELECT * FROM purchase_items WHERE order_no = ? ORDER BY id", orderNo))
        {
            items.Add(new JObject
            {
                ["barcode"] = it.GetString("barcode"),
                ["name"] = it.GetString("name"),
                ["qty"] = it.GetDouble("qty"),
                ["inPrice"] = it.GetDouble("in_price"),
                ["amount"] = it.GetDouble("amount")
            });
        }
        data["items"] = items;
        return ApiResponse.Ok(data);
    }

    /// <summary>
    /// Also used outside this class. Nullable text columns go through N, and supplierId comes back
    /// as 0 when none was given at entry.
    /// </summary>
    internal static JObject PurchaseOrderJson(Row o) => new JObject
    {
        ["orderNo"] = o.GetString("order_no"),
        ["supplier"] = N(o.GetString("supplier")),
        ["supplierId"] = o.GetLong("supplier_id"),
        ["source"] = N(o.GetString("source")),
        ["itemCount"] = o.GetDouble("item_count"),
        ["totalQty"] = o.GetDouble("total_qty"),
        ["totalAmount"] = o.GetDouble("total_amount"),
        ["operator"] = N(o.GetString("operator")),
        ["remark"] = N(o.GetString("remark")),
        ["createTime"] = N(o.GetString("create_time"))
    };

    // ============================================================
    // 采购退货单（商品返还供应商：减库存 + 一张采购退货单 + 进销存「采购退货」流水 qty 为负
    // —— 在库存流水页能看到那一笔）。
    // ============================================================

    private static JObject PurchaseRefundJson(Row o) => new JObject
    {
        ["refundNo"] = o.GetString("refund_no"),
        ["orderNo"] = N(o.GetString("order_no")),
        ["supplier"] = N(o.GetString("supplier")),
        ["supplierId"] = o.GetLong("supplier_id"),
        ["itemCount"] = o.GetDouble("item_count"),
        ["totalQty"] = o.GetDouble("total_qty"),
        ["totalAmount"] = o.GetDouble("total_amount"),
        ["operator"] = N(o.GetString("operator")),
        ["remark"] = N(o.GetString("remark")),
        ["createTime"] = N(o.GetString("create_time"))
    };

    /// <summary>
    /// Reads only the columns that PurchaseRefundBatch writes to purchase_refund_items.
    /// </summary>
    private static JObject PurchaseRefundItemJson(Row it) => new JObject
    {
        ["barcode"] = it.GetString("barcode"),
        ["name"] = it.GetString("name"),
        ["qty"] = it.GetDouble("qty"),
        ["inPrice"] = it.GetDouble("in_price"),
        ["amount"] = it.GetDouble("amount")
    };

    internal static ApiResponse PurchaseRefundBatch(ApiRequest req, ApiContext ctx)
    {
        // Returns are checked against the same stock-in permission as receiving goods.
        var session = ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
        var itemsToken = req.Body["items"];
        // Like stock-in, a return with no lines is refused before anything else is read.
        if (itemsToken is not JArray arr || arr.Count == 0) throw ApiException.BadRequest("退货明细不能为空");
        // The linked purchase order number is optional and is stored as given, without checking
        // that such an order exists.
        var orderNo = TrimOrNull(req.BodyString("orderNo"));     // 关联的原采购单号（可空）
        var supplier = TrimOrNull(req.BodyString("supplier"));
        long supplierId = BodyLongOr(req, "supplierId", 0L);
        var remark = TrimOrNull(req.BodyString("remark"));
        var items = (JArray)itemsToken;

        // 校验 + 预解析（与入库一致：同单重复条码拒绝）
        var barcodes = new List<string>();
        var qtys = new List<double>();
        var prices = new List<double>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in items)
        {
            if (t.Type != JTokenType.Object) throw ApiException.BadRequest("退货明细格式错误");
            var obj = (JObject)t;
            var barcode = BarcodeOf(obj);
            if (barcode.Length == 0) throw ApiException.BadRequest("退货明细条码不能为空");
            if (!seen.Add(barcode)) throw ApiException.BadRequest("同一退货单存在重复条码: " + barcode);
            var qty = DoubleOf(obj, "qty");
            if (qty <= 0) throw ApiException.BadRequest("退货数量必须大于 0: " + barcode);
            var price = DoubleOf(obj, "inPrice");
            if (price < 0) throw ApiException.BadRequest("退货单价不能为负: " + barcode);
            // 单位折算：按所选单位折成基本单位数量，单价折成基本单位单价
            var itemUnit = obj["unitName"];
            var unitName = itemUnit != null && itemUnit.Type != JTokenType.Null ? itemUnit.Value<string>() : null;
            string unitSuffix;
            var factor = ResolveUnitFactor(ctx, barcode, unitName, qty, out unitSuffix);
            barcodes.Add(barcode);
            qtys.Add(SaleHandlers.Round4(qty * factor));
            prices.Add(factor == 1.0 ? price : SaleHandlers.Round4(price / factor));
        }

        var operatorName = session.Username;
        var now = Seeder.Now();
        var lines = new List<JObject>();
        double totalQty = 0, totalAmount = 0;
        string? newNo = null;
        // The negative-stock setting is read once before the transaction, and that value applies
        // to every line.
        bool allowNeg = SaleHandlers.NegativeStockAllowed(ctx);
        ctx.Db.Db().InTransaction(() =>
        {
            var no = NextPurchaseRefundNo(ctx);   // CT + yyyyMMddHHmmssfff + 撞号顺延
            newNo = no;
            for (int i = 0; i < barcodes.Count; i++)
            {
                var b = barcodes[i];
                var qty = qtys[i];
                var price = prices[i];
                var goods = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", b).First()
                            ?? throw ApiException.NotFound("未找到商品: " + b);
                var name = goods.GetString("name");
                double amount = Round2(qty * price);

                // 减库存（不维护平均成本）+ 进销存「采购退货」流水 qty 为负（库存现有不足且未开负库存则拒）
                if (goods.GetBoolean("manage_stock"))
                {
                    // Goods with manage_stock false skip the stock change and the ledger row, but
                    // their refund line and totals are still recorded.
                    var cur = goods.GetDouble("stock_qty");
                    // The small tolerance stops floating-point noise from blocking a return of
                    // exactly the stock on hand. 5 against a stock of 5 passes, but 5.001 fails
                    // unless negative stock is allowed.
                    if (qty > cur + 1e-9 && !allowNeg)
                        throw ApiException.Conflict("退货数量超过当前库存: " + name + "（现有 " + CsvUtil.Fmt(cur) + "）");
                    // The average cost is not recalculated on a return. Only the quantity drops,
                    // rounded to four decimals.
                    var newQty = Round4(cur - qty);
                    var costPrice = goods.GetDouble("cost_price");
                    ctx.Db.Db().Exec("UPDATE goods SET stock_qty = ? WHERE barcode = ?", newQty, b);
                    // The ledger row has negative qty, and its amount is valued at the current
                    // average cost, not the refund price. For example, 3 units at cost 2 give
                    // -6.00 even if the refund price is 2.5.
                    ctx.Db.Db().Exec(
                        "INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                        b, "采购退货", no, -qty, price, costPrice, Round2(-qty * costPrice), newQty, operatorName, now);
                }

                // The refund line stores the positive base quantity and the amount at the refund
                // price, unlike the signed ledger row above.
                ctx.Db.Db().Exec("INSERT INTO purchase_refund_items(refund_no, barcode, name, qty, in_price, amount) VALUES(?,?,?,?,?,?)",
                    no, b, name, qty, price, amount);

                var line = new JObject
                {
                    ["barcode"] = b,
                    ["name"] = name,
                    ["qty"] = qty,
                    ["inPrice"] = price,
                    ["amount"] = amount
                };
                lines.Add(line);
                totalQty += qty;
                totalAmount += amount;
            }

            // Supplier and order number may be NULL here. Totals are the rounded sums of positive
            // quantities and amounts at the refund price.
            ctx.Db.Db().Exec(
                "INSERT INTO purchase_refunds(refund_no, order_no, supplier_id, supplier, item_count, total_qty, total_amount, operator, remark, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                no, orderNo, supplierId, supplier, barcodes.Count, Round4(totalQty), Round2(totalAmount), operatorName, remark, now);
        });

        var data = new JObject
        {
            ["refundNo"] = newNo,
            ["itemCount"] = barcodes.Count,
            ["totalQty"] = Round4(totalQty),
            ["totalAmount"] = Round2(totalAmount)
        };
        var arr2 = new JArray();
        foreach (var it in lines) arr2.Add(it);
        data["items"] = arr2;
        ApiServer.Audit(ctx, operatorName, "purchase.refund", newNo!,
            "采购退货 " + barcodes.Count + " 项，合计数量 " + CsvUtil.Fmt(Round4(totalQty)) + "，金额 " + CsvUtil.Fmt(Round2(totalAmount)));
        return ApiResponse.Ok(data);
    }

    internal static ApiResponse PurchaseRefundList(ApiRequest req, ApiContext ctx)
    {
        ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN", "BACK_STOCK_CHECK");
        int take = LimitOf(req, 50, 1, 500);
        var keyword = TrimOrNull(req.QueryParam("keyword"));
        ParseDateRange(req, out var from, out var to);

        var ps = new List<object?>();
        var where = new StringBuilder("SELECT * FROM purchase_refunds WHERE 1=1");
        if (keyword != null)
        {
            where.Append(" AND (refund_no LIKE ? OR order_no LIKE ?)");
            // The keyword is added twice, once for the refund number and once for the linked
            // purchase order number.
            ps.Add("%" + keyword + "%");
            ps.Add("%" + keyword + "%");
        }
        if (from.HasValue) { where.Append(" AND create_time >= ?"); ps.Add(from.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); }
        if (to.HasValue) { where.Append(" AND create_time < ?"); ps.Add(to.Value.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)); }
        where.Append(" ORDER BY refund_no DESC LIMIT ").Append(take);

        var list = new JArray();
        foreach (var o in ctx.Db.Db().Query(where.ToString(), ps.ToArray()))
            list.Add(PurchaseRefundJson(o));
        return ApiResponse.Ok(list);
    }

    internal static ApiResponse PurchaseRefundDetail(ApiRequest req, ApiContext ctx)
    {
        ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN", "BACK_STOCK_CHECK");
        var refundNo = req.PathParam("refundNo")!;
        // A missing refund number gets NotFound. The lines are then returned in insert order
        // through PurchaseRefundItemJson.
        var refund = ctx.Db.Db().Query("SELECT * FROM purchase_refunds WHERE refund_no = ?", refundNo).First()
                     ?? throw ApiException.NotFound("未找到退货单: " + refundNo);

        var data = PurchaseRefundJson(refund);
        var items = new JArray();
        foreach (var it in ctx.Db.Db().Query("SELECT * FROM purchase_refund_items WHERE refund_no = ? ORDER BY id", refundNo))
            items.Add(PurchaseRefundItemJson(it));
        data["items"] = items;
        return ApiResponse.Ok(data);
    }
}
