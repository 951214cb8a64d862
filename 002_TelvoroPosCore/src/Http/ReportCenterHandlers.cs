/*
 * Serves the report-center HTTP endpoints of a point-of-sale backend. Each handler that takes an
 * ApiRequest first checks login or a permission code, then reads the date range and filters from
 * the query string, runs parameterized SQL over the sales, stock, member and points tables, and
 * builds a Json.NET response. RangeOf, KwOf, MkwOf and CatOf give every report the same filter
 * rules, and most figures pass through Round2 or Round4. The stock reports share PartitionFlows,
 * and several CSV exporters reuse the JSON row builders, so a screen and its export show the same
 * numbers. The shift reports split takings by payment method through AddPayToMap. ShiftClose
 * builds a slip covering the time since the previous close and then logs the new close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Common;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Http;

namespace Telvoro.Pos.Core.Http {

    /// <summary>
    /// 报表中心主类报表 -- 迁移自 server-core.js 的
    ///   1353 report-categories / 1357 report/sales(及 sales/detail)
    ///   / 1364 report/overview / 1396 report/sales/detail
    ///   / 1425 report/sales/goods-flow / 1438 report/price-change
    ///   / 1459 report/recharge / 1491 report/points / 1527 report/member-consume
    ///   / 1561 report/member-consume/detail / 1586 report/points-exchange
    ///   / 1615 report/cost-detail / 1651 report/cost-flow / 1677 report/stock-detail
    ///   / 1710 report/stock-flow(+Export:stockFlowCsv) / 1733 report/inventory
    ///   (+Export:inventoryCsv) / 1760 report/export(全部 csv 行)。
    ///
    /// 这一批没有新增表,读的都是已有表:
    ///   goods / sales / sale_items / refunds / stock_flow / price_change_flow
    ///   / recharges / points_flow / members / operation_log。
    ///
    /// 【路由差异】
    ///  · report/stock-flow 的 Export 按 kw/category 过滤,不带条件即全表。
    ///  · report/cost-flow 只有 GET 查询,没有导出版本。
    ///  · report/points 的导出在明细行之后追加"合计收入/合计支出"两行。
    ///  · report/export 的 recharge 导出按类型 "refund" / "sale_refund" 显示名称,其余显示为"充值"。
    /// </summary>
    internal static class ReportCenterHandlers {

        /// <summary>把可能为 null 的 C# 字符串转成 JSON:null 变 null 而不是空串。</summary>
        private static JToken N(string s) { return s == null ? JValue.CreateNull() : (JToken)s; }

        /// <summary>
        /// 对齐原版 Node 的 Math.floor(x*100+0.5)/100。
        /// </summary>
        private static double Round2(double v) { return Math.Floor(v * 100 + 0.5) / 100; }

        /// <summary>
        /// 对齐原版 Node 的 Math.floor(x*10000+0.5)/10000。
        /// </summary>
        private static double Round4(double v) { return Math.Floor(v * 10000 + 0.5) / 10000; }

        // ------------------------------------------------------------------
        //  公共辅助:查询约定
        // ------------------------------------------------------------------

        /// <summary>
        /// 报表"起止区间"统一范围的上下界 -- 返回 [from,to],未传时用 0000-01-01/9999-12-31 这两个极端日期兜底,
        /// 让 WHERE create_time &gt;= ? AND &lt;= ? 无条件覆盖全库,省去各个 SQL 单独判空。
        ///
        /// 未传或全是空白就用兜底日期;Normalize 失败返回 null 时抛 400。
        ///
        /// 下界补 T00:00:00、上界补 T23:59:59.999999999 -- 库里时间列是 TEXT,按字符串比较才能"当天全天都算在内"。
        /// </summary>
        internal static string[] RangeOf(ApiRequest req) {
            // Only a from value that is present and not blank is validated. A missing or
            // whitespace-only value keeps the lower sentinel, so a request with no dates spans
            // every stored row.
            string fromV = req.QueryParam("from");
            string from = "0000-01-01";
            if (fromV != null && fromV.Trim().Length > 0) {
                string normalized = DateText.Normalize(fromV);
                // A null from DateText.Normalize means the text could not be read as a date. The
                // request then fails with 400 instead of quietly widening the range.
                if (normalized == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
                from = normalized;
            }
            // The upper bound is handled the same way but on its own, so either end may be given
            // alone. Nothing checks that from precedes to; a reversed pair just matches no rows,
            // because both bounds are compared as text.
            string toV = req.QueryParam("to");
            string to = "9999-12-31";
            if (toV != null && toV.Trim().Length > 0) {
                string normalized = DateText.Normalize(toV);
                if (normalized == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
                to = normalized;
            }
            // Example: from=D with no to yields DT00:00:00 and the upper sentinel. Any stored time
            // on day D compares above the lower bound. On the to day, any time also stays below
            // the upper bound, because its nine-digit fraction outranks shorter or smaller tails
            // in ordinal text order.
            return new string[] { from + "T00:00:00", to + "T23:59:59.999999999" };
        }

        /// <summary>?kw= 关键字,原样 Trim 后返回,空则 null(调用方就不加那段 WHERE)。</summary>
        private static string KwOf(ApiRequest req) {
            // Trimmed, so ' abc ' searches for 'abc'. Callers wrap the value as %kw% for LIKE,
            // which turns it into a substring match on barcode or name.
            string kw = req.QueryParam("kw");
            return kw != null && kw.Trim().Length > 0 ? kw.Trim() : null;
        }

        /// <summary>?mkw= 会员关键字(手机号/姓名),跟 KwOf 分开是因为会员搜索不走商品表。</summary>
        private static string MkwOf(ApiRequest req) {
            // Same trimming rule as KwOf. Callers match this value against the member phone or the
            // member name and never against goods columns.
            string mkw = req.QueryParam("mkw");
            return mkw != null && mkw.Trim().Length > 0 ? mkw.Trim() : null;
        }

        /// <summary>?category= 商品分类过滤,同 KwOf 规则。</summary>
        private static string CatOf(ApiRequest req) {
            // Unlike kw, callers compare the category with = rather than LIKE, so after trimming
            // it must equal the stored category name exactly.
            string category = req.QueryParam("category");
            return category != null && category.Trim().Length > 0 ? category.Trim() : null;
        }

        // ------------------------------------------------------------------
        //  报表中心 -- 商品分类(供销售/进销存报表按分类筛选)
        // ------------------------------------------------------------------

        /// <summary>
        /// 报表中心 -- 商品分类(供"销售报表/进销存报表"按分类筛选)
        /// 迁移自 Node 版 GET /api/report-categories;
        /// 权限同销售报表(BACK_REPORT)。
        /// DISTINCT + 非空 + 非空白 TRIM,按分类名排序。
        /// </summary>
        internal static ApiResponse Categories(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            JArray rows = new JArray();
            // DISTINCT collapses repeated names, and rows whose category is NULL or only spaces
            // are dropped, so every returned value works as a filter.
            var rs = ctx.Db.Db().Query(
                "SELECT DISTINCT category FROM goods WHERE category IS NOT NULL AND TRIM(category) <> '' ORDER BY category");
            // The response is a plain JSON array of strings rather than objects, sorted by the SQL
            // ORDER BY.
            foreach (Row r in rs) rows.Add((JToken)r.GetString("category"));
            return ApiResponse.Ok(rows);
        }

        // ------------------------------------------------------------------
        //  报表中心 -- 销售报表 + 销售明细
        // ------------------------------------------------------------------

        /// <summary>
        /// 报表中心 -- 销售报表:顶部合计 + 按商品汇总的明细行 + 商品数,一次算好返回。
        ///
        /// 合计字段:
        ///   ① 订单数 orders       = 无筛选时为区间内 sales 单数;有 kw/category 时为
        ///                           COUNT(DISTINCT sale_items.order_no),即"含符合条件商品"的订单数。
        ///   ② 销售金额 total       = SUM(orig_price * qty),原价口径。
        ///   ③ 优惠 discount       = 行级让利 SUM(orig_price*qty - subtotal) + 整单优惠;
        ///                           有筛选时整单优惠按行项目小计占单据总价的比例分摊到每个 item 上。
        ///   ④ 实收 payable        = total − discount。
        ///   ⑤ 成本 cost           = SUM(qty * cost_price);利润 profit = payable − cost。
        ///
        /// 无任何筛选条件(无 kw 且无 category)时不 join goods。
        /// </summary>
        internal static ApiResponse Sales(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            string[] range = RangeOf(req);
            string kw = KwOf(req);
            string category = CatOf(req);

            // Exactly one of the two branches below fills these five totals. The unfiltered branch
            // counts orders from sales itself; the filtered one counts orders through matching
            // sale_items rows.
            long orders;
            double total;
            double rawDisc;
            double saleDisc;
            double cost;
            Db.ISqlDatabase db = ctx.Db.Db();

            // With no filters, the order count comes straight from sales, so an order with no item
            // rows still counts. The whole-order discount is also taken at face value from
            // sales.discount rather than being spread over lines.
            if (kw == null && category == null) {
                // One query returns both the order count and the list-price total. The scalar
                // subquery repeats the range parameters, so both figures cover the same window.
                Row head = db.Query(
                    "SELECT COUNT(*) c, " +
                    "(SELECT IFNULL(SUM(si.orig_price * si.qty),0) " +
                    " FROM sale_items si JOIN sales s2 ON si.order_no = s2.order_no " +
                    " WHERE s2.create_time >= ? AND s2.create_time <= ?) t " +
                    "FROM sales WHERE create_time >= ? AND create_time <= ?",
                    range[0], range[1], range[0], range[1]).First();
                // Cost is qty times the cost_price column stored on each sale_items row.
                // goods.cost_price is not used here.
                Row costInfo = db.Query(
                    "SELECT IFNULL(SUM(si.qty * si.cost_price),0) cost FROM sale_items si " +
                    "JOIN sales sa ON si.order_no = sa.order_no " +
                    "WHERE sa.create_time >= ? AND sa.create_time <= ?",
                    range[0], range[1]).First();
                // rd is the line-level markdown: list price times qty minus the charged subtotal.
                // sd is the sum of every whole-order discount in the range.
                Row heads = db.Query(
                    "SELECT " +
                    "(SELECT IFNULL(SUM(si.orig_price * si.qty - si.subtotal),0) " +
                    " FROM sale_items si JOIN sales sa ON si.order_no = sa.order_no " +
                    " WHERE sa.create_time >= ? AND sa.create_time <= ?) rd, " +
                    "(SELECT IFNULL(SUM(discount),0) FROM sales " +
                    " WHERE create_time >= ? AND create_time <= ?) sd",
                    range[0], range[1], range[0], range[1]).First();
                orders = head.GetLong("c");
                total = head.GetDouble("t");
                // Round2 adds half a cent and floors, so halves go toward positive infinity: 0.125
                // becomes 0.13, but -0.125 becomes -0.12. The two discount parts are added before
                // rounding, so only one rounding step applies.
                rawDisc = Round2(heads.GetDouble("rd") + heads.GetDouble("sd"));
                // payable is derived as total minus discount, not read from sales.payable. This
                // keeps it consistent with the total and discount shown next to it. total itself
                // is returned unrounded.
                saleDisc = Round2(total - rawDisc);
                cost = Round2(costInfo.GetDouble("cost"));
            } else {
                string like = "%" + kw + "%";
                StringBuilder sb = new StringBuilder();
                // The filter SQL is built in sb and its parameters in p0 in the same order, so
                // each ? lines up with its value: the two range bounds, then the two LIKE
                // patterns, then the category.
                List<object> p0 = new List<object>() { range[0], range[1] };
                if (kw != null) {
                    sb.Append(" AND (si.barcode LIKE ? OR si.name LIKE ?)");
                    p0.Add(like); p0.Add(like);
                }
                // The category comes from goods, joined by barcode. Under a category filter, an
                // item whose barcode has no goods row gets a NULL category, fails the = test and
                // drops out.
                if (category != null) {
                    sb.Append(" AND g.category = ?");
                    p0.Add(category);
                }
                // goods is joined only when the category filter needs it. The kw filter reads
                // barcode and name straight from sale_items, so renamed goods still match by the
                // name stored at sale time.
                string join = category != null
                    ? " LEFT JOIN goods g ON g.barcode = si.barcode"
                    : "";
                // od spreads each order's discount over its lines by their share of the order
                // total. Example: an order with total 200 and discount 20 gives a line with
                // subtotal 50 an od of 20*50/200 = 5. Orders whose total is not positive
                // contribute 0, which also avoids dividing by zero.
                Row head = db.Query(
                    "SELECT COUNT(DISTINCT si.order_no) c, " +
                    "IFNULL(SUM(si.orig_price * si.qty),0) t, " +
                    "IFNULL(SUM(si.orig_price * si.qty - si.subtotal),0) rd, " +
                    "IFNULL(SUM(CASE WHEN sa.total > 0 THEN sa.discount * si.subtotal / sa.total ELSE 0 END),0) od, " +
                    "IFNULL(SUM(si.qty * si.cost_price),0) cst " +
                    "FROM sale_items si JOIN sales sa ON si.order_no = sa.order_no" + join +
                    " WHERE sa.create_time >= ? AND sa.create_time <= ?" +
                    sb.ToString(),
                    p0.ToArray()).First();
                // Here orders counts distinct orders that contain at least one matching line. A
                // mixed order is counted once, even if only one of its lines matches.
                orders = head.GetLong("c");
                total = head.GetDouble("t");
                rawDisc = Round2(head.GetDouble("rd") + head.GetDouble("od"));
                saleDisc = Round2(total - rawDisc);
                cost = Round2(head.GetDouble("cst"));
            }

            JObject result = new JObject();
            result["orders"] = orders;
            result["total"] = total;
            result["discount"] = rawDisc;
            result["payable"] = saleDisc;
            result["cost"] = cost;
            // profit is rounded again after subtracting two already-rounded doubles, because their
            // difference can carry binary float noise such as 0.30000000000000004.
            result["profit"] = Round2(saleDisc - cost);

            // Per-goods rows use the same markdown plus prorated-discount split as the filtered
            // header, grouped by barcode. MAX(name) picks one name when a barcode was sold under
            // different names.
            string itemsSql = "SELECT si.barcode bc, MAX(si.name) nm, SUM(si.qty) q, " +
                "SUM(si.orig_price * si.qty) amt, SUM(si.orig_price * si.qty - si.subtotal) rd, " +
                "SUM(CASE WHEN sa.total > 0 THEN sa.discount * si.subtotal / sa.total ELSE 0 END) od, " +
                "IFNULL(SUM(si.qty * si.cost_price),0) cst " +
                "FROM sale_items si JOIN sales sa ON si.order_no = sa.order_no" +
                (category != null ? " LEFT JOIN goods g ON g.barcode = si.barcode" : "") +
                " WHERE sa.create_time >= ? AND sa.create_time <= ?";
            // A fresh parameter list is built because the unfiltered branch never creates p0. Its
            // order must keep matching the conditions appended to itemsSql.
            List<object> pItems = new List<object>() { range[0], range[1] };
            if (kw != null) {
                itemsSql += " AND (si.barcode LIKE ? OR si.name LIKE ?)";
                pItems.Add("%" + kw + "%"); pItems.Add("%" + kw + "%");
            }
            if (category != null) { itemsSql += " AND g.category = ?"; pItems.Add(category); }
            // Only the 500 barcodes with the highest list-price amount are returned. The header
            // totals and goodsCount are not capped.
            itemsSql += " GROUP BY si.barcode ORDER BY amt DESC LIMIT 500";

            JArray rows = new JArray();
            foreach (Row r in db.Query(itemsSql, pItems.ToArray())) {
                double amount = Round2(r.GetDouble("amt"));
                // Each row: discount = markdown + allocated order discount, paid = amount -
                // discount, and each value is rounded to cents before the next one is derived from
                // it.
                double discount = Round2(r.GetDouble("rd") + r.GetDouble("od"));
                double paid = Round2(amount - discount);
                double goodsCost = Round2(r.GetDouble("cst"));
                JObject item = new JObject();
                item["barcode"] = r.GetString("bc");
                item["name"] = r.GetString("nm");
                item["qty"] = Round4(r.GetDouble("q"));
                item["amount"] = amount;
                item["discount"] = discount;
                item["paid"] = paid;
                item["cost"] = goodsCost;
                item["profit"] = Round2(paid - goodsCost);
                // rate is the profit margin on paid, as a percentage. Example: paid 24.30 and cost
                // 18.00 give profit 6.30 and rate 6.3/24.3*100 = 25.9259, shown as 25.93. A row
                // with paid 0 gets rate 0 instead of a division by zero.
                item["rate"] = paid != 0 ? Round2((paid - goodsCost) / paid * 100) : 0;
                rows.Add(item);
            }
            // goodsCount counts every distinct matching barcode with the same join and filters, so
            // it can be larger than the number of rows returned.
            string cSql = "SELECT COUNT(DISTINCT si.barcode) c FROM sale_items si JOIN sales sa ON si.order_no = sa.order_no"
                + (category != null ? " LEFT JOIN goods g ON g.barcode = si.barcode" : "")
                + " WHERE sa.create_time >= ? AND sa.create_time <= ?";
            List<object> pC = new List<object>() { range[0], range[1] };
            if (kw != null) { cSql += " AND (si.barcode LIKE ? OR si.name LIKE ?)"; pC.Add("%" + kw + "%"); pC.Add("%" + kw + "%"); }
            if (category != null) { cSql += " AND g.category = ?"; pC.Add(category); }
            result["goodsCount"] = db.Query(cSql, pC.ToArray()).First().GetLong("c");
            result["rows"] = rows;
            return ApiResponse.Ok(result);
        }

        // ------------------------------------------------------------------
        //  首页概览(仪表盘)
        // ------------------------------------------------------------------

        /// <summary>
        /// 首页概览 -- 迁移自 Node 版 GET /api/report/overview。
        /// 权限守卫是 RequireLogin(任意已登录用户可看)。
        ///
        /// 当天销售合计(金额/优惠/实收/成本/利润,利润 = 实收 − 成本)、退货、收款方式分布、
        /// 近 7 天实收趋势(扣除退货)和销售额前 8 的商品。
        /// </summary>
        internal static ApiResponse Overview(ApiRequest req, ApiContext ctx) {
            ApiServer.RequireLogin(req, ctx);
            // date defaults to today on the server's local clock. A supplied value is trimmed and
            // normalized, and an unreadable one fails with 400.
            string date = req.QueryParam("date");
            if (date == null || date.Trim().Length == 0)
                date = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            else date = date.Trim();
            string dayNorm = DateText.Normalize(date);
            if (dayNorm == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
            // Unlike RangeOf, this window is always one day: from the start of dayNorm up to the
            // fractional upper bound on that same day.
            string from = dayNorm + "T00:00:00";
            string to = dayNorm + "T23:59:59.999999999";

            Db.ISqlDatabase db = ctx.Db.Db();
            // The header figures use the same unfiltered formulas as Sales, so for a one-day range
            // the dashboard and the sales report give the same totals.
            Row saleHead = db.Query(
                "SELECT COUNT(*) c, " +
                "(SELECT IFNULL(SUM(si.orig_price * si.qty),0) " +
                " FROM sale_items si JOIN sales s2 ON si.order_no = s2.order_no " +
                " WHERE s2.create_time >= ? AND s2.create_time <= ?) t " +
                "FROM sales WHERE create_time >= ? AND create_time <= ?",
                from, to, from, to).First();
            Row costInfo = db.Query(
                "SELECT IFNULL(SUM(si.qty * si.cost_price),0) cost FROM sale_items si JOIN sales sa ON si.order_no = sa.order_no " +
                "WHERE sa.create_time >= ? AND sa.create_time <= ?",
                from, to).First();
            Row headers = db.Query(
                "SELECT " +
                "(SELECT IFNULL(SUM(si.orig_price * si.qty - si.subtotal),0) " +
                " FROM sale_items si JOIN sales s3 ON si.order_no = s3.order_no " +
                " WHERE s3.create_time >= ? AND s3.create_time <= ?) rd, " +
                "(SELECT IFNULL(SUM(discount),0) FROM sales " +
                " WHERE create_time >= ? AND create_time <= ?) sd",
                from, to, from, to).First();

            // total is kept as summed, while discount, payable and cost are rounded to cents.
            double total = saleHead.GetDouble("t");
            double disc = Round2(headers.GetDouble("rd") + headers.GetDouble("sd"));
            double payable = Round2(total - disc);
            double cost = Round2(costInfo.GetDouble("cost"));

            JObject result = new JObject();
            result["date"] = dayNorm;
            result["orders"] = saleHead.GetLong("c");
            result["total"] = total;
            result["discount"] = disc;
            result["payable"] = payable;
            result["cost"] = cost;
            result["profit"] = Round2(payable - cost);

            // Refund count and amount come from refunds. refundCost is read separately as the
            // summed amount of stock_flow rows whose biz_type marks goods returned into stock.
            Row ref1 = db.Query(
                "SELECT COUNT(*) c, IFNULL(SUM(amount),0) a FROM refunds WHERE create_time >= ? AND create_time <= ?",
                from, to).First();
            Row ref2 = db.Query(
                "SELECT IFNULL(SUM(amount),0) a FROM stock_flow WHERE biz_type = '退货入库' AND create_time >= ? AND create_time <= ?",
                from, to).First();
            result["refundOrders"] = ref1.GetLong("c");
            result["refundAmount"] = Round2(ref1.GetDouble("a"));
            result["refundCost"] = Round2(ref2.GetDouble("a"));

            // 当天收款方式分布 -- 逐条读 sales.pay_method(+pay_breakdown),
            // 拆分多方式收款的金额。顺序按首次出现。
            Dictionary<string, double> payMap = new Dictionary<string, double>();
            // payOrd keeps method names in the order they first appear, because the Dictionary
            // promises no order. Sales are read by create_time, so the day's earliest sale decides
            // which method is listed first.
            List<string> payOrd = new List<string>();
            foreach (Row m in db.Query(
                    "SELECT pay_method, pay_breakdown, payable FROM sales " +
                    "WHERE create_time >= ? AND create_time <= ? ORDER BY create_time", from, to)) {
                AddPayToMap(payMap, payOrd, m.GetString("pay_method"), m.GetString("pay_breakdown"), m.GetDouble("payable"));
            }
            JArray payRows = new JArray();
            foreach (string p in payOrd) {
                JObject item = new JObject();
                item["method"] = p;
                item["amount"] = Round2(payMap[p]);
                payRows.Add(item);
            }
            result["payRows"] = payRows;

            // The trend covers seven days: it starts six days before the chosen day and ends at
            // the end of that day.
            DateTime dayAnchor = DateTime.ParseExact(dayNorm, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            Dictionary<string, double> trendMap = new Dictionary<string, double>();
            // Sales are grouped by the first ten characters of create_time, the date part, and
            // payable is summed and rounded per day.
            foreach (Row t in db.Query(
                    "SELECT substr(create_time,1,10) dd, IFNULL(SUM(payable),0) p FROM sales " +
                    "WHERE create_time >= ? AND create_time <= ? GROUP BY dd",
                    dayAnchor.AddDays(-6).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00",
                    to)) {
                trendMap[t.GetString("dd")] = Round2(t.GetDouble("p"));
            }
            // Refunds in the same window are then subtracted per day. A day with refunds but no
            // sales gets a negative value instead of being skipped.
            foreach (Row t in db.Query(
                    "SELECT substr(create_time,1,10) dd, IFNULL(SUM(amount),0) a FROM refunds " +
                    "WHERE create_time >= ? AND create_time <= ? GROUP BY dd",
                    dayAnchor.AddDays(-6).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "T00:00:00",
                    to)) {
                string td = t.GetString("dd");
                double cur;
                trendMap[td] = trendMap.TryGetValue(td, out cur) ? Round2(cur - t.GetDouble("a")) : Round2(-t.GetDouble("a"));
            }
            JArray trend = new JArray();
            // Output walks from six days back to the chosen day, oldest first. Days missing from
            // trendMap get 0, so trend always has exactly seven entries.
            for (int i = 6; i >= 0; i--) {
                string td = dayAnchor.AddDays(-i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                double x;
                JObject row = new JObject();
                row["date"] = td;
                row["payable"] = trendMap.TryGetValue(td, out x) ? x : 0.0;
                trend.Add(row);
            }
            result["trend"] = trend;

            JArray topRows = new JArray();
            // Top goods are ranked by list-price amount rather than by paid amount, and only eight
            // are returned.
            foreach (Row t in db.Query(
                    "SELECT MAX(si.name) nm, SUM(si.qty) q, SUM(si.orig_price * si.qty) amt FROM sale_items si " +
                    "JOIN sales sa ON si.order_no = sa.order_no " +
                    "WHERE sa.create_time >= ? AND sa.create_time <= ? GROUP BY si.barcode ORDER BY amt DESC LIMIT 8",
                    from, to)) {
                JObject item = new JObject();
                item["name"] = t.GetString("nm");
                item["qty"] = Round4(t.GetDouble("q"));
                item["amount"] = Round2(t.GetDouble("amt"));
                topRows.Add(item);
            }
            result["topGoods"] = topRows;

            return ApiResponse.Ok(result);
        }

        /// <summary>
        /// 销售明细 -- 每一行是一笔 sale_items(一笔订单内的一行商品,带那一行的数量/单价/实收),
        /// 不是"订单头";按商品追溯售出情况用的就是这个粒度。
        ///
        /// LIMIT 500 -- 大范围筛选(如按年)不会拖出整库。
        ///
        /// 合计 orders/amount/discount/paid 的算法和 Sales 对齐:
        /// 让利按 item 级的 subtotal 相对 orig_price 算,整单优惠按行项目小计/单据总价比例分摊 discount。
        /// paid = amount − discount,也就是"实收"那列。
        /// </summary>
        internal static ApiResponse SalesDetail(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            string[] range = RangeOf(req);
            string kw = KwOf(req);
            string category = CatOf(req);

            // The header totals follow Sales: the unfiltered path takes whole-order discounts as
            // stored, and the filtered path prorates them onto the matching lines.
            long orders;
            double amount, discount, paid;
            Db.ISqlDatabase db = ctx.Db.Db();
            if (kw == null && category == null) {
                // Even unfiltered, orders counts distinct order numbers that appear in sale_items.
                // Unlike Sales, an order with no item rows is not counted here.
                Row head = db.Query(
                    "SELECT COUNT(DISTINCT si.order_no) c, IFNULL(SUM(si.orig_price * si.qty),0) a, " +
                    "IFNULL(SUM(si.orig_price * si.qty - si.subtotal),0) rd " +
                    "FROM sale_items si " +
                    "JOIN sales sa ON si.order_no = sa.order_no " +
                    "WHERE sa.create_time >= ? AND sa.create_time <= ?",
                    range[0], range[1]).First();
                // The whole-order discount total comes from a second query over sales, so it
                // includes discounts on any sale in range, even one without item rows.
                Row disc = db.Query(
                    "SELECT IFNULL(SUM(discount),0) d FROM sales WHERE create_time >= ? AND create_time <= ?",
                    range[0], range[1]).First();
                orders = head.GetLong("c");
                amount = head.GetDouble("a");
                discount = Round2(head.GetDouble("rd") + disc.GetDouble("d"));
                paid = Round2(amount - discount);
            } else {
                string like = "%" + kw + "%";
                StringBuilder sb = new StringBuilder();
                List<object> p0 = new List<object>() { range[0], range[1] };
                if (kw != null) { sb.Append(" AND (si.barcode LIKE ? OR si.name LIKE ?)"); p0.Add(like); p0.Add(like); }
                if (category != null) { sb.Append(" AND g.category = ?"); p0.Add(category); }
                string join = category != null ? " LEFT JOIN goods g ON g.barcode = si.barcode" : "";
                Row head = db.Query(
                    "SELECT COUNT(DISTINCT si.order_no) c, IFNULL(SUM(si.orig_price * si.qty),0) a, " +
                    "IFNULL(SUM(si.orig_price * si.qty - si.subtotal),0) rd, " +
                    "IFNULL(SUM(CASE WHEN sa.total > 0 THEN sa.discount * si.subtotal / sa.total ELSE 0 END),0) od " +
                    "FROM sale_items si JOIN sales sa ON si.order_no = sa.order_no" + join +
                    " WHERE sa.create_time >= ? AND sa.create_time <= ?" + sb.ToString(),
                    p0.ToArray()).First();
                orders = head.GetLong("c");
                amount = head.GetDouble("a");
                discount = Round2(head.GetDouble("rd") + head.GetDouble("od"));
                paid = Round2(amount - discount);
            }

            JObject result = new JObject();
            result["orders"] = orders;
            result["amount"] = amount;
            result["discount"] = discount;
            result["paid"] = paid;

            string rowsSql = "SELECT si.barcode, si.name, si.qty, si.price, si.subtotal, si.orig_price, sa.order_no, sa.create_time, sa.operator, " +
                "sa.total sa_total, sa.discount sa_disc FROM sale_items si JOIN sales sa ON si.order_no = sa.order_no" +
                (category != null ? " LEFT JOIN goods g ON g.barcode = si.barcode" : "") +
                " WHERE sa.create_time >= ? AND sa.create_time <= ?";
            List<object> pr = new List<object>() { range[0], range[1] };
            if (kw != null) { rowsSql += " AND (si.barcode LIKE ? OR si.name LIKE ?)"; pr.Add("%" + kw + "%"); pr.Add("%" + kw + "%"); }
            if (category != null) { rowsSql += " AND g.category = ?"; pr.Add(category); }
            // Newest first; si.id breaks ties between lines with the same timestamp. Only 500
            // lines are returned, while the header totals cover all matches.
            rowsSql += " ORDER BY sa.create_time DESC, si.id DESC LIMIT 500";

            JArray rows = new JArray();
            foreach (Row r in db.Query(rowsSql, pr.ToArray())) {
                double sub = r.GetDouble("subtotal");
                double sTotal = r.GetDouble("sa_total");
                // Worked line: orig_price 10, qty 3, subtotal 27, order total 100, order discount
                // 10. Markdown is 30-27 = 3 and the allocated share is 10*27/100 = 2.7, so
                // discount is 5.7 and paid is 30-5.7 = 24.3.
                double saleDisc = sTotal > 0 ? r.GetDouble("sa_disc") * sub / sTotal : 0.0;
                double rawD = r.GetDouble("orig_price") * r.GetDouble("qty") - sub;
                double origAmt = Round2(r.GetDouble("orig_price") * r.GetDouble("qty"));
                double lineDiscount = Round2(rawD + saleDisc);
                JObject item = new JObject();
                item["createTime"] = r.GetString("create_time");
                item["orderNo"] = r.GetString("order_no");
                item["barcode"] = r.GetString("barcode");
                item["name"] = r.GetString("name");
                item["qty"] = r.GetDouble("qty");
                // The price and subtotal fields carry the list price and the list-price amount,
                // not si.price and si.subtotal. Discount and paid are therefore measured from list
                // price.
                item["price"] = r.GetDouble("orig_price");
                item["subtotal"] = origAmt;
                item["discount"] = lineDiscount;
                item["paid"] = Round2(origAmt - lineDiscount);
                item["operator"] = r.GetString("operator");
                rows.Add(item);
            }
            result["rows"] = rows;
            return ApiResponse.Ok(result);
        }

        // ------------------------------------------------------------------
        //  商品流水(单商品销售明细)
        // ------------------------------------------------------------------

        /// <summary>
        /// 商品流水(单表)。
        /// 迁移自 Node 版 GET /api/report/sales/goods-flow;权限同销售报表(BACK_REPORT)。
        /// 只返回明细行,合计由前端用 rows 自己 reduce 出来。
        /// </summary>
        internal static ApiResponse SalesGoodsFlow(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            string barcode = req.QueryParam("barcode");
            // The barcode check runs before the range is parsed, so a request with no barcode and
            // a bad date reports the barcode error first.
            if (barcode == null || barcode.Trim().Length == 0) throw ApiException.BadRequest("条码不能为空");
            string[] range = RangeOf(req);
            Db.ISqlDatabase db = ctx.Db.Db();
            JArray rows = new JArray();
            // The barcode is matched exactly after trimming. Each row is computed with the same
            // per-line split as SalesDetail, newest first, at most 500 rows.
            foreach (Row r in db.Query(
                    "SELECT si.qty, si.price, si.subtotal, si.orig_price, sa.order_no, sa.create_time, sa.total sa_total, sa.discount sa_disc " +
                    "FROM sale_items si JOIN sales sa ON si.order_no = sa.order_no " +
                    "WHERE si.barcode = ? AND sa.create_time >= ? AND sa.create_time <= ? ORDER BY sa.create_time DESC, si.id DESC LIMIT 500",
                    barcode.Trim(), range[0], range[1])) {
                double sub = r.GetDouble("subtotal");
                double sTot = r.GetDouble("sa_total");
                double saleDisc = sTot > 0 ? r.GetDouble("sa_disc") * sub / sTot : 0.0;
                double rawD = r.GetDouble("orig_price") * r.GetDouble("qty") - sub;
                double origAmt = Round2(r.GetDouble("orig_price") * r.GetDouble("qty"));
                double d = Round2(rawD + saleDisc);
                JObject item = new JObject();
                item["createTime"] = r.GetString("create_time");
                item["orderNo"] = r.GetString("order_no");
                item["qty"] = r.GetDouble("qty");
                item["price"] = r.GetDouble("orig_price");
                item["subtotal"] = origAmt;
                item["discount"] = d;
                item["paid"] = Round2(origAmt - d);
                rows.Add(item);
            }
            return ApiResponse.Ok(rows);
        }

        // ------------------------------------------------------------------
        //  价格变动报表(单表)
        // ------------------------------------------------------------------

        /// <summary>
        /// 价格变动报表(来自表 price_change_flow 的单表记录)。
        /// 迁移自 Node 版 GET /api/report/price-change;权限同销售报表(BACK_REPORT)。
        /// </summary>
        internal static ApiResponse PriceChange(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            string[] range = RangeOf(req);
            string kw = KwOf(req);
            string category = CatOf(req);
            // goods is LEFT JOINed, so a price change whose barcode has no goods row still
            // appears, with a null name. The kw test wraps g.name in IFNULL, so such a row can
            // still match by barcode.
            string sql = "SELECT p.*, g.name nm FROM price_change_flow p LEFT JOIN goods g ON g.barcode = p.barcode " +
                "WHERE p.create_time >= ? AND p.create_time <= ?";
            List<object> p0 = new List<object>() { range[0], range[1] };
            if (kw != null) { sql += " AND (p.barcode LIKE ? OR IFNULL(g.name,'') LIKE ?)"; p0.Add("%" + kw + "%"); p0.Add("%" + kw + "%"); }
            // A category filter uses g.category =, which excludes changes whose barcode has no
            // goods row.
            if (category != null) { sql += " AND g.category = ?"; p0.Add(category); }
            // Ordered by insert id, newest first, with no row limit.
            sql += " ORDER BY p.id DESC";
            JArray rows = new JArray();
            foreach (Row r in ctx.Db.Db().Query(sql, p0.ToArray())) {
                JObject item = new JObject();
                item["orderNo"] = r.GetString("order_no");
                item["barcode"] = r.GetString("barcode");
                item["name"] = N(r.GetString("nm"));
                item["origPrice"] = r.GetDouble("orig_price");
                item["newPrice"] = r.GetDouble("new_price");
                // diff is the new price minus the old one, so a price cut shows as negative: 12.5
                // lowered to 9.9 gives -2.6.
                item["diff"] = Round2(r.GetDouble("new_price") - r.GetDouble("orig_price"));
                item["operator"] = r.GetString("operator");
                item["createTime"] = r.GetString("create_time");
                rows.Add(item);
            }
            return ApiResponse.Ok(rows);
        }

        // ------------------------------------------------------------------
        //  充值记录 + 积分记录
        // ------------------------------------------------------------------

        /// <summary>
        /// 储值充值报表。
        /// 迁移自 Node 版 GET /api/report/recharge;权限同销售报表(BACK_REPORT)。
        /// 会员关键词走 mkw(手机号/姓名),不混进销售查询参数里。明细 LIMIT 500。
        /// </summary>
        internal static ApiResponse Recharge(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            string[] range = RangeOf(req);
            string mkw = MkwOf(req);
            Db.ISqlDatabase db = ctx.Db.Db();

            Row head, refundHead;
            // The summary counts only rows typed 'recharge' and 'refund'. Rows of any other type,
            // such as 'sale_refund', appear in the detail list but in neither total.
            if (mkw == null) {
                head = db.Query(
                    "SELECT COUNT(*) c, IFNULL(SUM(amount),0) a, IFNULL(SUM(bonus),0) b FROM recharges " +
                    "WHERE type = 'recharge' AND create_time >= ? AND create_time <= ?",
                    range[0], range[1]).First();
                refundHead = db.Query(
                    "SELECT COUNT(*) c, IFNULL(SUM(amount),0) a FROM recharges " +
                    "WHERE type = 'refund' AND create_time >= ? AND create_time <= ?",
                    range[0], range[1]).First();
            } else {
                // With mkw, members is LEFT JOINed on phone, so a recharge whose phone has no
                // member row can still match by phone. IFNULL stops the null name from making the
                // whole OR unknown.
                string like = "%" + mkw + "%";
                head = db.Query(
                    "SELECT COUNT(*) c, IFNULL(SUM(rc.amount),0) a, IFNULL(SUM(rc.bonus),0) b FROM recharges rc " +
                    "LEFT JOIN members m ON m.phone = rc.phone " +
                    "WHERE rc.type = 'recharge' AND rc.create_time >= ? AND rc.create_time <= ? " +
                    "AND (rc.phone LIKE ? OR IFNULL(m.name,'') LIKE ?)",
                    range[0], range[1], like, like).First();
                refundHead = db.Query(
                    "SELECT COUNT(*) c, IFNULL(SUM(rc.amount),0) a FROM recharges rc " +
                    "LEFT JOIN members m ON m.phone = rc.phone " +
                    "WHERE rc.type = 'refund' AND rc.create_time >= ? AND rc.create_time <= ? " +
                    "AND (rc.phone LIKE ? OR IFNULL(m.name,'') LIKE ?)",
                    range[0], range[1], like, like).First();
            }
            JObject result = new JObject();
            result["count"] = head.GetLong("c");
            // The count and sums are returned as summed, without Round2.
            result["amount"] = head.GetDouble("a");
            result["bonus"] = head.GetDouble("b");
            result["refundCount"] = refundHead.GetLong("c");
            result["refundAmount"] = refundHead.GetDouble("a");

            // Detail rows include every recharge type in range, newest id first, at most 500.
            string dSql = "SELECT rc.*, m.name nm FROM recharges rc LEFT JOIN members m ON m.phone = rc.phone " +
                "WHERE rc.create_time >= ? AND rc.create_time <= ?";
            List<object> pD = new List<object>() { range[0], range[1] };
            if (mkw != null) {
                dSql += " AND (rc.phone LIKE ? OR IFNULL(m.name,'') LIKE ?)";
                pD.Add("%" + mkw + "%"); pD.Add("%" + mkw + "%");
            }
            dSql += " ORDER BY rc.id DESC LIMIT 500";
            JArray rows = new JArray();
            foreach (Row r in db.Query(dSql, pD.ToArray())) {
                JObject item = new JObject();
                item["createTime"] = r.GetString("create_time");
                item["phone"] = r.GetString("phone");
                item["memberName"] = N(r.GetString("nm"));
                item["type"] = r.GetString("type");
                item["amount"] = r.GetDouble("amount");
                item["bonus"] = r.GetDouble("bonus");
                item["payMethod"] = r.GetString("pay_method");
                item["operator"] = r.GetString("operator");
                rows.Add(item);
            }
            result["rows"] = rows;
            return ApiResponse.Ok(result);
        }

        /// <summary>
        /// 积分变动报表(积分赚取/消耗流水)。
        /// 迁移自 Node 版 GET /api/report/points;权限同销售报表(BACK_REPORT)。
        /// 返回区间内"合计收入/合计支出"和明细;明细的 balance 为会员当前积分减去该行之后的全部变动。
        /// </summary>
        internal static ApiResponse Points(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            string[] range = RangeOf(req);
            string mkw = MkwOf(req);
            Db.ISqlDatabase db = ctx.Db.Db();

            Row head;
            if (mkw == null) {
                // income sums the positive changes and expense sums the size of the negative ones,
                // so both are non-negative. Example: changes +100, -30 and -20 give income 100 and
                // expense 50.
                head = db.Query(
                    "SELECT IFNULL(SUM(CASE WHEN chg > 0 THEN chg ELSE 0 END),0) inc, IFNULL(SUM(CASE WHEN chg < 0 THEN -chg ELSE 0 END),0) exp " +
                    "FROM points_flow WHERE create_time >= ? AND create_time <= ?",
                    range[0], range[1]).First();
            } else {
                string like = "%" + mkw + "%";
                head = db.Query(
                    "SELECT IFNULL(SUM(CASE WHEN pf.chg > 0 THEN pf.chg ELSE 0 END),0) inc, IFNULL(SUM(CASE WHEN pf.chg < 0 THEN -pf.chg ELSE 0 END),0) exp " +
                    "FROM points_flow pf LEFT JOIN members m ON m.phone = pf.phone " +
                    "WHERE pf.create_time >= ? AND pf.create_time <= ? AND (pf.phone LIKE ? OR IFNULL(m.name,'') LIKE ?)",
                    range[0], range[1], like, like).First();
            }
            JObject result = new JObject();
            result["income"] = head.GetDouble("inc");
            result["expense"] = head.GetDouble("exp");

            // later sums every change for the same phone with a higher id, over all time rather
            // than only inside the range. The balance after a row is the member's current points
            // minus later. Example: current points 500 and later changes totalling +30 give 470
            // right after this row.
            string dSql = "SELECT pf.*, m.name nm, m.points mp, g.name gname, " +
                "(SELECT IFNULL(SUM(p2.chg),0) FROM points_flow p2 WHERE p2.phone = pf.phone AND p2.id > pf.id) later " +
                "FROM points_flow pf LEFT JOIN members m ON m.phone = pf.phone LEFT JOIN goods g ON g.barcode = pf.goods_barcode " +
                "WHERE pf.create_time >= ? AND pf.create_time <= ?";
            List<object> pD = new List<object>() { range[0], range[1] };
            if (mkw != null) { dSql += " AND (pf.phone LIKE ? OR IFNULL(m.name,'') LIKE ?)"; pD.Add("%" + mkw + "%"); pD.Add("%" + mkw + "%"); }
            dSql += " ORDER BY pf.id DESC LIMIT 500";
            JArray rows = new JArray();
            foreach (Row r in db.Query(dSql, pD.ToArray())) {
                JObject item = new JObject();
                item["createTime"] = r.GetString("create_time");
                item["phone"] = r.GetString("phone");
                item["memberName"] = N(r.GetString("nm"));
                item["chg"] = r.GetDouble("chg");
                // Without a member row m.points is null, so no balance can be derived and the
                // field is null rather than 0.
                if (r.IsNull("mp")) item["balance"] = JValue.CreateNull();
                else item["balance"] = Round4(r.GetDouble("mp") - r.GetDouble("later"));
                item["reason"] = r.GetString("reason");
                item["goodsBarcode"] = N(r.GetString("goods_barcode"));
                item["goodsName"] = N(r.GetString("gname"));
                item["bizNo"] = N(r.GetString("biz_no"));
                item["operator"] = N(r.GetString("operator"));
                rows.Add(item);
            }
            result["rows"] = rows;
            return ApiResponse.Ok(result);
        }

        // ------------------------------------------------------------------
        //  会员消费统计
        // ------------------------------------------------------------------

        /// <summary>
        /// 会员消费报表 -- 按会员汇总(单数/金额/积分抵扣/积分获得),明细 LIMIT 500。
        /// 迁移自 Node 版 GET /api/report/member-consume;权限同销售报表(BACK_REPORT)。
        /// memberCount 用 COUNT(DISTINCT member_phone) -- 按手机号算人数。
        /// </summary>
        internal static ApiResponse MemberConsume(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            string[] range = RangeOf(req);
            string mkw = MkwOf(req);
            Db.ISqlDatabase db = ctx.Db.Db();

            Row head;
            if (mkw == null) {
                // Only sales with a non-empty member_phone count. COUNT(DISTINCT member_phone)
                // gives people, counted by phone, and COUNT(*) gives orders.
                head = db.Query(
                    "SELECT COUNT(DISTINCT member_phone) mc, COUNT(*) c, IFNULL(SUM(payable),0) a, IFNULL(SUM(points_paid),0) pp, IFNULL(SUM(points_earned),0) pe " +
                    "FROM sales WHERE member_phone IS NOT NULL AND member_phone <> '' AND create_time >= ? AND create_time <= ?",
                    range[0], range[1]).First();
            } else {
                string like = "%" + mkw + "%";
                head = db.Query(
                    "SELECT COUNT(DISTINCT s.member_phone) mc, COUNT(*) c, IFNULL(SUM(s.payable),0) a, IFNULL(SUM(s.points_paid),0) pp, IFNULL(SUM(s.points_earned),0) pe " +
                    "FROM sales s LEFT JOIN members m ON m.phone = s.member_phone " +
                    "WHERE s.member_phone IS NOT NULL AND s.member_phone <> '' AND s.create_time >= ? AND s.create_time <= ? " +
                    "AND (s.member_phone LIKE ? OR IFNULL(m.name,'') LIKE ?)",
                    range[0], range[1], like, like).First();
            }
            JObject result = new JObject();
            result["memberCount"] = head.GetLong("mc");
            result["orders"] = head.GetLong("c");
            result["amount"] = head.GetDouble("a");
            result["pointsPaid"] = head.GetDouble("pp");
            result["pointsEarned"] = head.GetDouble("pe");

            // Rows are grouped per phone and ranked by spend. m.name is null for a phone with no
            // member row. The 500-row cap does not touch the header totals.
            string dSql = "SELECT s.member_phone ph, m.name nm, COUNT(*) c, IFNULL(SUM(s.payable),0) amt, IFNULL(SUM(s.points_paid),0) pp, IFNULL(SUM(s.points_earned),0) pe " +
                "FROM sales s LEFT JOIN members m ON m.phone = s.member_phone " +
                "WHERE s.member_phone IS NOT NULL AND s.member_phone <> '' AND s.create_time >= ? AND s.create_time <= ?";
            List<object> pD = new List<object>() { range[0], range[1] };
            if (mkw != null) { dSql += " AND (s.member_phone LIKE ? OR IFNULL(m.name,'') LIKE ?)"; pD.Add("%" + mkw + "%"); pD.Add("%" + mkw + "%"); }
            dSql += " GROUP BY s.member_phone ORDER BY amt DESC LIMIT 500";
            JArray rows = new JArray();
            foreach (Row r in db.Query(dSql, pD.ToArray())) {
                JObject item = new JObject();
                item["phone"] = r.GetString("ph");
                item["memberName"] = N(r.GetString("nm"));
                item["orders"] = r.GetLong("c");
                item["amount"] = r.GetDouble("amt");
                item["pointsPaid"] = r.GetDouble("pp");
                item["pointsEarned"] = r.GetDouble("pe");
                rows.Add(item);
            }
            result["rows"] = rows;
            return ApiResponse.Ok(result);
        }

        /// <summary>
        /// 会员消费报表 -- 明细(每一单一行,带本单自身积分的获赠/抵扣)。
        /// 迁移自 Node 版 GET /api/report/member-consume/detail;权限同销售报表(BACK_REPORT)。
        /// </summary>
        internal static ApiResponse MemberConsumeDetail(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            string[] range = RangeOf(req);
            string mkw = MkwOf(req);
            Db.ISqlDatabase db = ctx.Db.Db();

            Row head;
            if (mkw == null) {
                // The header counts member sales and sums their payable. The rows below use the
                // same filter, newest first, at most 500.
                head = db.Query(
                    "SELECT COUNT(*) c, IFNULL(SUM(payable),0) a FROM sales " +
                    "WHERE member_phone IS NOT NULL AND member_phone <> '' AND create_time >= ? AND create_time <= ?",
                    range[0], range[1]).First();
            } else {
                string like = "%" + mkw + "%";
                head = db.Query(
                    "SELECT COUNT(*) c, IFNULL(SUM(s.payable),0) a FROM sales s LEFT JOIN members m ON m.phone = s.member_phone " +
                    "WHERE s.member_phone IS NOT NULL AND s.member_phone <> '' AND s.create_time >= ? AND s.create_time <= ? " +
                    "AND (s.member_phone LIKE ? OR IFNULL(m.name,'') LIKE ?)",
                    range[0], range[1], like, like).First();
            }
            JObject result = new JObject();
            result["orders"] = head.GetLong("c");
            result["amount"] = head.GetDouble("a");

            string dSql = "SELECT s.*, m.name nm FROM sales s LEFT JOIN members m ON m.phone = s.member_phone " +
                "WHERE s.member_phone IS NOT NULL AND s.member_phone <> '' AND s.create_time >= ? AND s.create_time <= ?";
            List<object> pD = new List<object>() { range[0], range[1] };
            if (mkw != null) {
                dSql += " AND (s.member_phone LIKE ? OR IFNULL(m.name,'') LIKE ?)";
                pD.Add("%" + mkw + "%"); pD.Add("%" + mkw + "%");
            }
            dSql += " ORDER BY s.create_time DESC LIMIT 500";
            JArray rows = new JArray();
            foreach (Row r in db.Query(dSql, pD.ToArray())) {
                JObject item = new JObject();
                item["createTime"] = r.GetString("create_time");
                item["orderNo"] = r.GetString("order_no");
                item["phone"] = r.GetString("member_phone");
                item["memberName"] = N(r.GetString("nm"));
                item["payable"] = r.GetDouble("payable");
                item["payMethod"] = r.GetString("pay_method");
                item["pointsEarned"] = r.GetDouble("points_earned");
                item["pointsPaid"] = r.GetDouble("points_paid");
                item["operator"] = r.GetString("operator");
                rows.Add(item);
            }
            result["rows"] = rows;
            return ApiResponse.Ok(result);
        }

        // ------------------------------------------------------------------
        //  积分兑换统计
        // ------------------------------------------------------------------

        /// <summary>
        /// 积分兑换报表 -- 积分流水里 reason = '积分兑换' 的记录:合计兑换笔数、兑换人数、消耗积分(chg &lt; 0 部分)+ 明细。
        /// 迁移自 Node 版 GET /api/report/points-exchange;权限同销售报表(BACK_REPORT)。
        ///
        /// 只看积分流水,和 sales.points_paid(消费抵扣的积分)无关。
        /// </summary>
        internal static ApiResponse PointsExchange(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            string[] range = RangeOf(req);
            string mkw = MkwOf(req);
            Db.ISqlDatabase db = ctx.Db.Db();

            Row head;
            if (mkw == null) {
                // Only rows with the exchange reason are read. points sums only negative changes,
                // as positive sizes, so a positive row with that reason adds to orders but not to
                // points.
                head = db.Query(
                    "SELECT COUNT(*) c, COUNT(DISTINCT phone) mc, IFNULL(SUM(CASE WHEN chg < 0 THEN -chg ELSE 0 END),0) p " +
                    "FROM points_flow WHERE reason = '积分兑换' AND create_time >= ? AND create_time <= ?",
                    range[0], range[1]).First();
            } else {
                string like = "%" + mkw + "%";
                head = db.Query(
                    "SELECT COUNT(*) c, COUNT(DISTINCT pf.phone) mc, IFNULL(SUM(CASE WHEN pf.chg < 0 THEN -pf.chg ELSE 0 END),0) p " +
                    "FROM points_flow pf LEFT JOIN members m ON m.phone = pf.phone " +
                    "WHERE pf.reason = '积分兑换' AND pf.create_time >= ? AND pf.create_time <= ? AND (pf.phone LIKE ? OR IFNULL(m.name,'') LIKE ?)",
                    range[0], range[1], like, like).First();
            }
            JObject result = new JObject();
            result["orders"] = head.GetLong("c");
            result["memberCount"] = head.GetLong("mc");
            result["points"] = head.GetDouble("p");

            string dSql = "SELECT pf.*, m.name nm, g.name gname FROM points_flow pf " +
                "LEFT JOIN members m ON m.phone = pf.phone LEFT JOIN goods g ON g.barcode = pf.goods_barcode " +
                "WHERE pf.reason = '积分兑换' AND pf.create_time >= ? AND pf.create_time <= ?";
            List<object> pD = new List<object>() { range[0], range[1] };
            if (mkw != null) { dSql += " AND (pf.phone LIKE ? OR IFNULL(m.name,'') LIKE ?)"; pD.Add("%" + mkw + "%"); pD.Add("%" + mkw + "%"); }
            dSql += " ORDER BY pf.id DESC LIMIT 500";
            JArray rows = new JArray();
            foreach (Row r in db.Query(dSql, pD.ToArray())) {
                JObject item = new JObject();
                item["createTime"] = r.GetString("create_time");
                item["phone"] = r.GetString("phone");
                item["memberName"] = N(r.GetString("nm"));
                item["barcode"] = N(r.GetString("goods_barcode"));
                item["goodsName"] = N(r.GetString("gname"));
                // points is the negated change, so a deduction of -200 shows as 200.
                item["points"] = -r.GetDouble("chg");
                item["bizNo"] = N(r.GetString("biz_no"));
                item["operator"] = N(r.GetString("operator"));
                rows.Add(item);
            }
            result["rows"] = rows;
            return ApiResponse.Ok(result);
        }

        // ------------------------------------------------------------------
        //  成本账 / 库存流水 / 库存明细 / 盘点 / 进销存流水
        // ------------------------------------------------------------------

        /// <summary>
        /// 把库存流水按区间 [from, to] 拆成"期初"和"区间内入/出"三段求和 -- 返回 {beginQty, beginAmt, inQty, inAmt, outQty, outAmt}。
        ///
        /// 期初段取"期初建档"流水以及时间早于区间左端(或无时间)的全部流水;
        /// 区间内按 qty 正负分入库/出库,晚于区间右端的流水不计。
        /// </summary>
        private static double[] PartitionFlows(IEnumerable<Row> flows, string fromTime, string toTime) {
            // Six running sums. Outbound quantity and amount are kept as positive sizes.
            double beginQty = 0, beginAmt = 0, inQty = 0, inAmt = 0, outQty = 0, outAmt = 0;
            foreach (Row f in flows) {
                string t = f.GetString("create_time");
                double q = f.GetDouble("qty");
                double amt = f.GetDouble("amount");
                // A flow counts toward the opening balance when it has the opening-entry biz_type
                // (whatever its time), has no time, or sorts before fromTime by ordinal text
                // comparison.
                if ("期初建档".Equals(f.GetString("biz_type")) || t == null || string.CompareOrdinal(t, fromTime) < 0) {
                    beginQty += q; beginAmt += amt;
                } else if (string.CompareOrdinal(t, toTime) <= 0) {
                    if (q >= 0) { inQty += q; inAmt += amt; } else { outQty += -q; outAmt += -amt; }
                }
            }
            // Callers read the result by fixed position: 0 beginQty, 1 beginAmt, 2 inQty, 3 inAmt,
            // 4 outQty, 5 outAmt.
            return new double[] { beginQty, beginAmt, inQty, inAmt, outQty, outAmt };
        }

        /// <summary>
        /// Builds one cost-ledger row. Opening and outbound amounts are valued at the goods'
        /// current cost price, while the inbound amount is the recorded flow amount, so the in
        /// price is that amount divided by the in quantity. Example: cost 2, opening 10, in 5 worth
        /// 15, out 3 give opening 20, in price 3, out amount 6, closing qty 12, closing amount 29
        /// and closing unit cost 29/12 = 2.4167.
        /// </summary>
        private static JObject CostDetailJson(string barcode, string name, string category,
                double[] p, double costPrice) {
            double beginQty = p[0], inQty = p[2], outQty = p[4];
            double beginAmt = beginQty * costPrice;
            double outAmtAbs = outQty * costPrice;
            double endQty = beginQty + inQty - outQty;
            double endAmount = beginAmt + p[3] - outAmtAbs;

            JObject r = new JObject();
            r["barcode"] = barcode;
            r["name"] = name;
            r["category"] = N(category);
            // Zero-quantity cells become JSON null. The Qty2 fields always hold the number, so
            // CostDetailCsv can test for zero without reading a null.
            r["beginQty"] = beginQty == 0 ? JValue.CreateNull() : (JToken)Round4(beginQty);
            r["beginQty2"] = Round4(beginQty);
            r["beginPrice"] = beginQty == 0 ? JValue.CreateNull() : (JToken)Round4(costPrice);
            r["beginAmount"] = beginQty == 0 ? JValue.CreateNull() : (JToken)Round2(beginAmt);
            r["inQty"] = inQty == 0 ? JValue.CreateNull() : (JToken)Round4(inQty);
            r["inQty2"] = Round4(inQty);
            r["inPrice"] = inQty == 0 ? JValue.CreateNull() : (JToken)Round4(p[3] / inQty);
            r["inAmount"] = inQty == 0 ? JValue.CreateNull() : (JToken)Round2(p[3]);
            // Outbound quantity and amount are output as negatives, made from the positive sizes
            // PartitionFlows returns.
            r["outQty"] = outQty == 0 ? JValue.CreateNull() : (JToken)Round4(-outQty);
            r["outQty2"] = Round4(-outQty);
            r["outPrice"] = outQty == 0 ? JValue.CreateNull() : (JToken)Round4(costPrice);
            r["outAmount"] = outQty == 0 ? JValue.CreateNull() : (JToken)Round2(-outAmtAbs);
            r["endQty"] = Round4(endQty);
            // With a closing quantity of zero the unit cost is 0 instead of a division by zero.
            r["endCost"] = endQty == 0 ? 0.0 : (JToken)Round4(endAmount / endQty);
            r["endAmount"] = Round2(endAmount);
            return r;
        }

        /// <summary>
        /// Lists goods by an optional exact trimmed category and a barcode/name substring, in
        /// barcode order. For each goods row it then loads every stock_flow row of that barcode,
        /// not just those in range, because the opening balance needs all earlier flows. This means
        /// one flow query per goods row.
        /// </summary>
        private static JArray CostDetailArray(ApiContext ctx, string[] range, string category, string kw) {
            Db.ISqlDatabase db = ctx.Db.Db();
            string goodsSql = "SELECT * FROM goods WHERE 1=1";
            List<object> gp = new List<object>();
            if (category != null && category.Trim().Length > 0) { goodsSql += " AND category = ?"; gp.Add(category.Trim()); }
            if (kw != null && kw.Trim().Length > 0) {
                string like = "%" + kw.Trim() + "%";
                goodsSql += " AND (barcode LIKE ? OR name LIKE ?)"; gp.Add(like); gp.Add(like);
            }
            goodsSql += " ORDER BY barcode";
            JArray rows = new JArray();
            // Each goods row is valued at its own current cost_price, read from this same goods
            // row.
            foreach (Row g in db.Query(goodsSql, gp.ToArray())) {
                var flows = db.Query(
                    "SELECT * FROM stock_flow WHERE barcode = ? ORDER BY id", g.GetString("barcode"));
                double[] p = PartitionFlows(flows, range[0], range[1]);
                rows.Add(CostDetailJson(g.GetString("barcode"), g.GetString("name"),
                                        g.GetString("category"), p, g.GetDouble("cost_price")));
            }
            return rows;
        }

        /// <summary>
        /// 报表中心 -- 成本账(每个商品的"期初/入库/出库/期末"统计)。
        /// 迁移自 Node 版 GET /api/report/cost-detail;权限同销售报表(BACK_REPORT)。
        /// </summary>
        internal static ApiResponse CostDetail(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            // The category is passed untrimmed and is trimmed inside CostDetailArray; kw has
            // already been through KwOf.
            return ApiResponse.Ok(CostDetailArray(ctx, RangeOf(req),
                req.QueryParam("category"), KwOf(req)));
        }

        /// <summary>
        /// 成本账单商品明细 -- 某一个商品在区间内的全部 stock_flow;
        /// 一次 SELECT join goods 取出单位和当前成本价。
        /// 迁移自 Node 版 GET /api/report/cost-flow;权限同销售报表(BACK_REPORT)。
        /// </summary>
        internal static ApiResponse CostFlow(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            string barcode = req.QueryParam("barcode");
            if (barcode == null || barcode.Trim().Length == 0) throw ApiException.BadRequest("条码不能为空");
            string[] range = RangeOf(req);
            Db.ISqlDatabase db = ctx.Db.Db();
            JArray rows = new JArray();
            // Unlike the ledger, only flows inside the range are listed, in id order, joined to
            // goods for the unit and the current cost price.
            foreach (Row f in db.Query(
                    "SELECT f.*, g.unit gunit, g.cost_price gcost FROM stock_flow f LEFT JOIN goods g ON g.barcode = f.barcode " +
                    "WHERE f.barcode = ? AND f.create_time >= ? AND f.create_time <= ? ORDER BY f.id",
                    barcode.Trim(), range[0], range[1])) {
                double q = f.GetDouble("qty");
                double balAfter = f.GetDouble("balance_qty");
                double inP = f.GetDouble("in_price");
                double costP = f.GetDouble("gcost");
                JObject item = new JObject();
                item["createTime"] = f.GetString("create_time");
                item["bizType"] = f.GetString("biz_type");
                item["qty"] = q;
                // Inbound rows show in_price when it is positive, otherwise the flow's own
                // cost_price. Outbound rows use the goods' current cost price.
                item["price"] = q >= 0 ? (inP > 0 ? inP : f.GetDouble("cost_price")) : costP;
                // balance_qty is the stock after the flow, so the stock before it is balance minus
                // qty. Example: 12 after a flow of -3 means 15 before.
                item["beforeQty"] = Round4(balAfter - q);
                item["afterQty"] = Round4(balAfter);
                // The inbound amount is the stored flow amount. The outbound amount is recomputed
                // as qty times the current cost, which is negative because qty is.
                item["amount"] = q >= 0 ? f.GetDouble("amount") : Round2(q * costP);
                item["bizNo"] = N(f.GetString("biz_no"));
                item["operator"] = N(f.GetString("operator"));
                item["unit"] = N(f.GetString("gunit"));
                rows.Add(item);
            }
            return ApiResponse.Ok(rows);
        }

        /// <summary>
        /// Uses the same goods selection and full per-goods flow read as CostDetailArray, but
        /// outputs quantities only. The closing figure is opening + in - out computed from the
        /// flows, independent of goods.stock_qty.
        /// </summary>
        internal static JArray StockDetailArray(ApiContext ctx, string[] range, string category, string kw) {
            Db.ISqlDatabase db = ctx.Db.Db();
            string goodsSql = "SELECT * FROM goods WHERE 1=1";
            List<object> gp = new List<object>();
            if (category != null && category.Trim().Length > 0) { goodsSql += " AND category = ?"; gp.Add(category.Trim()); }
            if (kw != null && kw.Trim().Length > 0) {
                string like = "%" + kw.Trim() + "%";
                goodsSql += " AND (barcode LIKE ? OR name LIKE ?)"; gp.Add(like); gp.Add(like);
            }
            goodsSql += " ORDER BY barcode";
            JArray rows = new JArray();
            foreach (Row g in db.Query(goodsSql, gp.ToArray())) {
                var flows = db.Query(
                    "SELECT * FROM stock_flow WHERE barcode = ? ORDER BY id", g.GetString("barcode"));
                double[] p = PartitionFlows(flows, range[0], range[1]);
                JObject item = new JObject();
                item["barcode"] = g.GetString("barcode");
                item["name"] = g.GetString("name");
                item["category"] = N(g.GetString("category"));
                item["beginQty"] = Round4(p[0]);
                item["inQty"] = Round4(p[2]);
                item["outQty"] = Round4(p[4]);
                item["endQty"] = Round4(p[0] + p[2] - p[4]);
                rows.Add(item);
            }
            return rows;
        }

        /// <summary>
        /// 报表中心 -- 库存明细(按商品汇总"期初/入库/出库/期末"统计)。
        /// 迁移自 Node 版 GET /api/report/stock-detail;权限同销售报表(BACK_REPORT)。
        /// 数据源同成本账 -- stock_flow 区间分段,期末=期初+入库−出库,不取 goods.stock_qty。
        /// </summary>
        internal static ApiResponse StockDetail(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            // kw is passed raw here; StockDetailArray trims it and ignores it when blank.
            return ApiResponse.Ok(StockDetailArray(ctx, RangeOf(req),
                req.QueryParam("category"), req.QueryParam("kw")));
        }

        /// <summary>
        /// 进销存流水 -- 所有 stock_flow 的区间明细 + 四个"入库/出库+数量/金额"总计。
        /// 迁移自 Node 版 GET /api/report/stock-flow;权限同销售报表(BACK_REPORT)。
        /// balanceQty(变动后的余额)是 stock_flow 落库时就算好的,这里直接取出而不重算。
        /// </summary>
        internal static ApiResponse StockFlow(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            string[] range = RangeOf(req);
            string kw = req.QueryParam("kw");
            string category = CatOf(req);
            // joinWhere holds the shared FROM, JOIN and WHERE, so the summary and the rows query
            // filter identically and bind the same p0 list.
            string joinWhere = " FROM stock_flow f LEFT JOIN goods g ON g.barcode = f.barcode " +
                "WHERE f.create_time >= ? AND f.create_time <= ?";
            List<object> p0 = new List<object>() { range[0], range[1] };
            if (kw != null && kw.Trim().Length > 0) {
                // kw matches the flow barcode or the goods name. For a flow with no goods row,
                // g.name LIKE yields NULL, but the barcode half of the OR can still match.
                joinWhere += " AND (f.barcode LIKE ? OR g.name LIKE ?)";
                string like = "%" + kw.Trim() + "%";
                p0.Add(like); p0.Add(like);
            }
            if (category != null) { joinWhere += " AND g.category = ?"; p0.Add(category); }
            Db.ISqlDatabase db = ctx.Db.Db();

            // The summary splits by sign: qty > 0 is inbound and qty < 0 is outbound, as positive
            // sizes. Zero-quantity flows count in c but on neither side.
            Row head = db.Query(
                "SELECT COUNT(*) c, " +
                "IFNULL(SUM(CASE WHEN f.qty > 0 THEN f.qty ELSE 0 END),0) iq, " +
                "IFNULL(SUM(CASE WHEN f.qty > 0 THEN f.amount ELSE 0 END),0) ia, " +
                "IFNULL(SUM(CASE WHEN f.qty < 0 THEN -f.qty ELSE 0 END),0) oq, " +
                "IFNULL(SUM(CASE WHEN f.qty < 0 THEN -f.amount ELSE 0 END),0) oa" +
                joinWhere,
                p0.ToArray()).First();
            JObject result = new JObject();
            result["count"] = head.GetLong("c");
            result["inQty"] = Round4(head.GetDouble("iq"));
            result["inAmount"] = Round2(head.GetDouble("ia"));
            result["outQty"] = Round4(head.GetDouble("oq"));
            result["outAmount"] = Round2(head.GetDouble("oa"));

            JArray rows = new JArray();
            // Rows are newest id first, at most 500, while the summary covers every matching flow.
            foreach (Row r in db.Query("SELECT f.*, g.name gname" + joinWhere + " ORDER BY f.id DESC LIMIT 500",
                    p0.ToArray())) {
                double q2 = r.GetDouble("qty");
                double inP = r.GetDouble("in_price");
                JObject item = new JObject();
                item["createTime"] = r.GetString("create_time");
                item["barcode"] = r.GetString("barcode");
                item["name"] = N(r.GetString("gname"));
                item["bizType"] = r.GetString("biz_type");
                item["qty"] = q2;
                // The unit price falls back to the flow's cost_price when in_price is zero or
                // negative.
                item["price"] = inP > 0 ? inP : r.GetDouble("cost_price");
                item["amount"] = r.GetDouble("amount");
                item["balanceQty"] = r.GetDouble("balance_qty");
                item["bizNo"] = N(r.GetString("biz_no"));
                item["operator"] = N(r.GetString("operator"));
                rows.Add(item);
            }
            result["rows"] = rows;
            return ApiResponse.Ok(result);
        }

        /// <summary>
        /// Reads current stock straight from goods, unlike the flow-based reports, and values it at
        /// the current cost price. No date range applies. Example: stock 12.5 at cost 3.2 gives
        /// stockAmount 40.
        /// </summary>
        internal static JArray InventoryArray(ApiContext ctx, string category, string kw) {
            string sql = "SELECT barcode, name, category, stock_qty, warn_qty, cost_price, sale_price, disabled FROM goods WHERE 1=1";
            List<object> p0 = new List<object>();
            if (category != null && category.Trim().Length > 0) { sql += " AND category = ?"; p0.Add(category.Trim()); }
            if (kw != null && kw.Trim().Length > 0) {
                string like = "%" + kw.Trim() + "%";
                sql += " AND (barcode LIKE ? OR name LIKE ?)"; p0.Add(like); p0.Add(like);
            }
            sql += " ORDER BY barcode";
            JArray rows = new JArray();
            foreach (Row r in ctx.Db.Db().Query(sql, p0.ToArray())) {
                double sq = r.GetDouble("stock_qty");
                double cp = r.GetDouble("cost_price");
                JObject item = new JObject();
                item["barcode"] = r.GetString("barcode");
                item["name"] = r.GetString("name");
                item["category"] = N(r.GetString("category"));
                item["stockQty"] = Round4(sq);
                item["warnQty"] = Round4(r.GetDouble("warn_qty"));
                item["costPrice"] = Round2(cp);
                item["stockAmount"] = Round2(sq * cp);
                item["salePrice"] = Round2(r.GetDouble("sale_price"));
                // disabled is read as a boolean; InventoryCsv turns it into a status word.
                item["disabled"] = r.GetBoolean("disabled");
                rows.Add(item);
            }
            return rows;
        }

        internal static ApiResponse Inventory(ApiRequest req, ApiContext ctx) {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            // Both filters go through CatOf and KwOf, and no range is parsed because the data is
            // the current goods snapshot.
            return ApiResponse.Ok(InventoryArray(ctx, CatOf(req), KwOf(req)));
        }

        // ------------------------------------------------------------------
        //  统一导出(/api/report/export)
        // ------------------------------------------------------------------

        /// <summary>
        /// 统一导出 CSV。
        /// 迁移自 Node 版 GET /api/report/export;权限 BACK_REPORT_EXPORT。
        /// 返回 JSON 包装 { csv },前端取出 csv 字符串自行保存。
        /// </summary>
        internal static ApiResponse Export(ApiRequest req, ApiContext ctx) {
            // Export checks its own permission code, separate from BACK_REPORT.
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT_EXPORT");
            string type = req.QueryParam("type");
            // The range and all three filters are parsed for every type before dispatch. A bad
            // date therefore fails with 400 even for the inventory export, which does not use the
            // range.
            string[] range = RangeOf(req);
            string kw = KwOf(req);
            string mkw = MkwOf(req);
            string category = CatOf(req);
            string csv;
            // Each type string selects one CSV builder. Member-based types receive mkw, and
            // goods-based types receive category and kw, mirroring their screen reports.
            if ("sales".Equals(type)) {
                csv = SalesCsv(ctx, range, category, kw);
            } else if ("price-change".Equals(type)) {
                csv = PriceChangeCsv(ctx, range, category, kw);
            } else if ("recharge".Equals(type)) {
                csv = RechargeCsv(ctx, range, mkw);
            } else if ("points".Equals(type)) {
                csv = PointsCsv(ctx, range, mkw);
            } else if ("cost-detail".Equals(type)) {
                csv = CostDetailCsv(ctx, range, category, kw);
            } else if ("stock-detail".Equals(type)) {
                csv = StockDetailCsv(ctx, range, category, kw);
            } else if ("stock-flow".Equals(type)) {
                csv = StockFlowCsv(ctx, range, category, kw);
            } else if ("inventory".Equals(type)) {
                csv = InventoryCsv(ctx, category, kw);
            } else if ("member-consume".Equals(type)) {
                csv = MemberConsumeCsv(ctx, range, mkw);
            } else if ("member-consume-detail".Equals(type)) {
                csv = MemberConsumeDetailCsv(ctx, range, mkw);
            } else if ("points-exchange".Equals(type)) {
                csv = PointsExchangeCsv(ctx, range, mkw);
            } else if ("sales-detail".Equals(type)) {
                csv = SalesDetailCsv(ctx, range, category, kw);
            } else {
                // Any other or missing type is rejected with 400; a null type is concatenated as
                // empty text.
                throw ApiException.BadRequest("不支持的报表类型: " + type);
            }
            // The CSV text is returned inside a JSON object under csv, not as a file download.
            return ApiResponse.Ok(new JObject { ["csv"] = csv });
        }

        /// <summary>
        /// Writes one CSV line per sale item, oldest first and with no 500 cap. It uses the same
        /// per-line discount split as SalesDetail, adds a cost column, and ends with a totals line.
        /// </summary>
        private static string SalesCsv(ApiContext ctx, string[] range, string category, string kw) {
            StringBuilder sb = new StringBuilder("日期,单号,条码,名称,数量,单价,金额,优惠,实收,结转成本\n");
            double sumCost = 0, sumAmt = 0, sumDisc = 0, sumPaid = 0;
            string sql = "SELECT si.*, sa.create_time ct, sa.total sa_total, sa.discount sa_disc FROM sale_items si " +
                "JOIN sales sa ON si.order_no = sa.order_no" +
                (category != null && category.Trim().Length > 0 ? " LEFT JOIN goods g ON g.barcode = si.barcode" : "") +
                " WHERE sa.create_time >= ? AND sa.create_time <= ?";
            List<object> p0 = new List<object>() { range[0], range[1] };
            if (kw != null && kw.Trim().Length > 0) { sql += " AND (si.barcode LIKE ? OR si.name LIKE ?)"; p0.Add("%" + kw.Trim() + "%"); p0.Add("%" + kw.Trim() + "%"); }
            if (category != null && category.Trim().Length > 0) { sql += " AND g.category = ?"; p0.Add(category.Trim()); }
            sql += " ORDER BY sa.create_time, si.id";
            foreach (Row r in ctx.Db.Db().Query(sql, p0.ToArray())) {
                double sub = r.GetDouble("subtotal");
                // Per-line cost is qty times the sale item's own cost_price and is not rounded;
                // only the totals line applies Round2 to its sum.
                double cost = r.GetDouble("qty") * r.GetDouble("cost_price");
                double saTot = r.GetDouble("sa_total");
                double saleDisc = saTot > 0 ? r.GetDouble("sa_disc") * sub / saTot : 0.0;
                double rawD = r.GetDouble("orig_price") * r.GetDouble("qty") - sub;
                double amt = Round2(r.GetDouble("orig_price") * r.GetDouble("qty"));
                double d = Round2(rawD + saleDisc);
                double p = Round2(amt - d);
                // The totals add the already-rounded per-line amount, discount and paid, so they
                // equal the sum of the printed cells rather than a fresh SQL aggregate.
                sumCost += cost; sumAmt += amt; sumDisc += d; sumPaid += p;
                List<string> row = new List<string>();
                row.Add(r.GetString("ct")); row.Add(r.GetString("order_no"));
                row.Add(r.GetString("barcode")); row.Add(r.GetString("name"));
                row.Add(CsvUtil.Fmt(r.GetDouble("qty"))); row.Add(CsvUtil.Fmt(r.GetDouble("orig_price")));
                row.Add(CsvUtil.Fmt(amt)); row.Add(CsvUtil.Fmt(d)); row.Add(CsvUtil.Fmt(p)); row.Add(CsvUtil.Fmt(cost));
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            // The label plus five blanks cover date through unit price, so the four totals fall
            // under amount, discount, paid and cost, giving ten fields like the header.
            List<string> t = new List<string>() { "合计", "", "", "", "", "" };
            t.Add(CsvUtil.Fmt(Round2(sumAmt)));
            t.Add(CsvUtil.Fmt(Round2(sumDisc)));
            t.Add(CsvUtil.Fmt(Round2(sumPaid)));
            t.Add(CsvUtil.Fmt(Round2(sumCost)));
            sb.Append(CsvUtil.Join(t)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// "销售明细(按行)"对应的导出(不导出结转成本列,末列为操作员)。
        /// 合计行按页面各列的合计写。
        /// </summary>
        private static string SalesDetailCsv(ApiContext ctx, string[] range, string category, string kw) {
            // Column order mirrors the SalesDetail rows, sorted newest first like the screen but
            // with no 500 cap.
            StringBuilder sb = new StringBuilder("时间,单号,条码,名称,数量,单价,金额,优惠,实收,操作员\n");
            double sumAmt = 0, sumDisc = 0, sumPaid = 0;
            string sql = "SELECT si.barcode, si.name, si.qty, si.price, si.subtotal, si.orig_price, sa.order_no, sa.create_time, sa.operator, " +
                "sa.total sa_total, sa.discount sa_disc FROM sale_items si JOIN sales sa ON si.order_no = sa.order_no" +
                (category != null && category.Trim().Length > 0 ? " LEFT JOIN goods g ON g.barcode = si.barcode" : "") +
                " WHERE sa.create_time >= ? AND sa.create_time <= ?";
            List<object> p0 = new List<object>() { range[0], range[1] };
            if (kw != null && kw.Trim().Length > 0) { sql += " AND (si.barcode LIKE ? OR si.name LIKE ?)"; p0.Add("%" + kw.Trim() + "%"); p0.Add("%" + kw.Trim() + "%"); }
            if (category != null && category.Trim().Length > 0) { sql += " AND g.category = ?"; p0.Add(category.Trim()); }
            // No LIMIT here, so the export can hold more lines than the screen shows.
            sql += " ORDER BY sa.create_time DESC, si.id DESC";
            foreach (Row r in ctx.Db.Db().Query(sql, p0.ToArray())) {
                double sub = r.GetDouble("subtotal");
                double sTotal = r.GetDouble("sa_total");
                double saleDisc = sTotal > 0 ? r.GetDouble("sa_disc") * sub / sTotal : 0.0;
                double rawD = r.GetDouble("orig_price") * r.GetDouble("qty") - sub;
                double amt = Round2(r.GetDouble("orig_price") * r.GetDouble("qty"));
                double disc = Round2(rawD + saleDisc);
                double paid = Round2(amt - disc);
                sumAmt += amt; sumDisc += disc; sumPaid += paid;
                List<string> row = new List<string>();
                row.Add(r.GetString("create_time")); row.Add(r.GetString("order_no"));
                row.Add(r.GetString("barcode")); row.Add(r.GetString("name"));
                row.Add(CsvUtil.Fmt(r.GetDouble("qty"))); row.Add(CsvUtil.Fmt(r.GetDouble("orig_price")));
                row.Add(CsvUtil.Fmt(amt)); row.Add(CsvUtil.Fmt(disc)); row.Add(CsvUtil.Fmt(paid));
                // A null operator is written as an empty cell.
                row.Add(r.GetString("operator") == null ? "" : r.GetString("operator"));
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            List<string> t = new List<string>() { "合计", "", "", "", "", "" };
            t.Add(CsvUtil.Fmt(Round2(sumAmt)));
            t.Add(CsvUtil.Fmt(Round2(sumDisc)));
            t.Add(CsvUtil.Fmt(Round2(sumPaid)));
            // A trailing empty cell fills the operator column, so the totals line has ten fields
            // like the header.
            t.Add("");
            sb.Append(CsvUtil.Join(t)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Same query and ordering as PriceChange, written as CSV with no totals line.
        /// </summary>
        private static string PriceChangeCsv(ApiContext ctx, string[] range, string category, string kw) {
            StringBuilder sb = new StringBuilder("日期,单号,条码,名称,原价,新价,差价,操作员\n");
            string sql = "SELECT p.*, g.name nm FROM price_change_flow p LEFT JOIN goods g ON g.barcode = p.barcode " +
                "WHERE p.create_time >= ? AND p.create_time <= ?";
            List<object> p0 = new List<object>() { range[0], range[1] };
            if (kw != null && kw.Trim().Length > 0) { sql += " AND (p.barcode LIKE ? OR IFNULL(g.name,'') LIKE ?)"; p0.Add("%" + kw.Trim() + "%"); p0.Add("%" + kw.Trim() + "%"); }
            if (category != null && category.Trim().Length > 0) { sql += " AND g.category = ?"; p0.Add(category.Trim()); }
            sql += " ORDER BY p.id DESC";
            foreach (Row r in ctx.Db.Db().Query(sql, p0.ToArray())) {
                List<string> row = new List<string>();
                row.Add(r.GetString("create_time")); row.Add(r.GetString("order_no"));
                row.Add(r.GetString("barcode")); row.Add(r.GetString("nm"));
                row.Add(CsvUtil.Fmt(r.GetDouble("orig_price"))); row.Add(CsvUtil.Fmt(r.GetDouble("new_price")));
                row.Add(CsvUtil.Fmt(Round2(r.GetDouble("new_price") - r.GetDouble("orig_price"))));
                row.Add(r.GetString("operator"));
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same rows as Recharge with no 500 cap and no summary.
        /// </summary>
        private static string RechargeCsv(ApiContext ctx, string[] range, string mkw) {
            StringBuilder sb = new StringBuilder("时间,手机号,姓名,类型,金额,赠送,支付方式,操作员\n");
            string sql = "SELECT rc.*, m.name nm FROM recharges rc LEFT JOIN members m ON m.phone = rc.phone " +
                "WHERE rc.create_time >= ? AND rc.create_time <= ?";
            List<object> p0 = new List<object>() { range[0], range[1] };
            if (mkw != null && mkw.Trim().Length > 0) {
                sql += " AND (rc.phone LIKE ? OR IFNULL(m.name,'') LIKE ?)";
                p0.Add("%" + mkw.Trim() + "%"); p0.Add("%" + mkw.Trim() + "%");
            }
            sql += " ORDER BY rc.id DESC";
            foreach (Row r in ctx.Db.Db().Query(sql, p0.ToArray())) {
                string type = r.GetString("type");
                List<string> row = new List<string>();
                row.Add(r.GetString("create_time")); row.Add(r.GetString("phone"));
                row.Add(r.GetString("nm") == null ? "" : r.GetString("nm"));
                // The stored type code becomes a label: the two refund codes get their own labels,
                // and every other type, including unknown ones, is labelled as a top-up.
                row.Add("refund".Equals(type) ? "退款" : ("sale_refund".Equals(type) ? "退货退回" : "充值"));
                row.Add(CsvUtil.Fmt(r.GetDouble("amount"))); row.Add(CsvUtil.Fmt(r.GetDouble("bonus")));
                row.Add(r.GetString("pay_method")); row.Add(r.GetString("operator"));
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The LIKE pattern is built once; null means no member filter, so the totals query and the
        /// rows query bind the same pattern.
        /// </summary>
        private static string PointsCsv(ApiContext ctx, string[] range, string mkw) {
            string like = mkw == null || mkw.Trim().Length == 0 ? null : "%" + mkw.Trim() + "%";
            Db.ISqlDatabase db = ctx.Db.Db();
            Row head;
            // Totals come from a separate aggregate query over the same filter, so they do not
            // depend on the lines being written below.
            if (like == null) {
                head = db.Query(
                    "SELECT IFNULL(SUM(CASE WHEN chg > 0 THEN chg ELSE 0 END),0) inc, IFNULL(SUM(CASE WHEN chg < 0 THEN -chg ELSE 0 END),0) exp " +
                    "FROM points_flow WHERE create_time >= ? AND create_time <= ?",
                    range[0], range[1]).First();
            } else {
                head = db.Query(
                    "SELECT IFNULL(SUM(CASE WHEN pf.chg > 0 THEN pf.chg ELSE 0 END),0) inc, IFNULL(SUM(CASE WHEN pf.chg < 0 THEN -pf.chg ELSE 0 END),0) exp " +
                    "FROM points_flow pf LEFT JOIN members m ON m.phone = pf.phone " +
                    "WHERE pf.create_time >= ? AND pf.create_time <= ? AND (pf.phone LIKE ? OR IFNULL(m.name,'') LIKE ?)",
                    range[0], range[1], like, like).First();
            }
            StringBuilder sb = new StringBuilder("时间,手机号,姓名,变动,剩余,原因,商品,单号,操作员\n");
            string sql = "SELECT pf.*, m.name nm, m.points mp, g.name gname, " +
                "(SELECT IFNULL(SUM(p2.chg),0) FROM points_flow p2 WHERE p2.phone = pf.phone AND p2.id > pf.id) later " +
                "FROM points_flow pf LEFT JOIN members m ON m.phone = pf.phone LEFT JOIN goods g ON g.barcode = pf.goods_barcode " +
                "WHERE pf.create_time >= ? AND pf.create_time <= ?";
            List<object> p0 = new List<object>() { range[0], range[1] };
            if (like != null) { sql += " AND (pf.phone LIKE ? OR IFNULL(m.name,'') LIKE ?)"; p0.Add(like); p0.Add(like); }
            sql += " ORDER BY pf.id DESC";
            foreach (Row r in db.Query(sql, p0.ToArray())) {
                List<string> row = new List<string>();
                row.Add(r.GetString("create_time")); row.Add(r.GetString("phone"));
                row.Add(r.GetString("nm") == null ? "" : r.GetString("nm"));
                row.Add(CsvUtil.Fmt(r.GetDouble("chg")));
                // Balance uses the same rule as Points: current points minus later changes. A dash
                // marks rows with no member row.
                row.Add(r.IsNull("mp") ? "-" : CsvUtil.Fmt(Round4(r.GetDouble("mp") - r.GetDouble("later"))));
                row.Add(r.GetString("reason"));
                row.Add(r.GetString("gname") == null ? "" : r.GetString("gname"));
                row.Add(r.GetString("biz_no") == null ? "" : r.GetString("biz_no"));
                row.Add(r.GetString("operator") == null ? "" : r.GetString("operator"));
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            // Each totals line has nine fields: the label, two blanks, the figure under the change
            // column, then five blanks.
            List<string> inc = new List<string>() { "合计收入", "", "", CsvUtil.Fmt(head.GetDouble("inc")) };
            for (int i = 0; i < 5; i++) inc.Add("");
            sb.Append(CsvUtil.Join(inc)).Append('\n');
            List<string> exp = new List<string>() { "合计支出", "", "", CsvUtil.Fmt(head.GetDouble("exp")) };
            for (int i = 0; i < 5; i++) exp.Add("");
            sb.Append(CsvUtil.Join(exp)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// Reuses CostDetailArray, so the exported figures match the ledger screen. A zero quantity
        /// prints a dash in all three cells of its group.
        /// </summary>
        private static string CostDetailCsv(ApiContext ctx, string[] range, string category, string kw) {
            StringBuilder sb = new StringBuilder("条码,名称,分类,期初数量,期初单价,期初金额,入库数量,入库单价,入库金额,出库数量,出库单价,出库金额,期末数量,期末单价,期末金额\n");
            foreach (JObject r in CostDetailArray(ctx, range, category, kw)) {
                // The Qty2 fields are read because the plain quantity fields are JSON null when
                // zero and could not be cast to double.
                double beginQty = (double)r["beginQty2"];
                double inQty = (double)r["inQty2"];
                double outQty = (double)r["outQty2"];
                List<string> row = new List<string>();
                row.Add((string)r["barcode"]); row.Add((string)r["name"]);
                row.Add(r["category"].Type == JTokenType.Null ? "" : (string)r["category"]);
                row.Add(beginQty == 0 ? "-" : CsvUtil.Fmt(beginQty));
                // Price and amount cells are cast only when their quantity is non-zero, the same
                // condition under which CostDetailJson filled them with numbers.
                row.Add(beginQty == 0 ? "-" : CsvUtil.Fmt((double)r["beginPrice"]));
                row.Add(beginQty == 0 ? "-" : CsvUtil.Fmt((double)r["beginAmount"]));
                row.Add(inQty == 0 ? "-" : CsvUtil.Fmt(inQty));
                row.Add(inQty == 0 ? "-" : CsvUtil.Fmt((double)r["inPrice"]));
                row.Add(inQty == 0 ? "-" : CsvUtil.Fmt((double)r["inAmount"]));
                row.Add(outQty == 0 ? "-" : CsvUtil.Fmt(outQty));
                row.Add(outQty == 0 ? "-" : CsvUtil.Fmt((double)r["outPrice"]));
                row.Add(outQty == 0 ? "-" : CsvUtil.Fmt((double)r["outAmount"]));
                row.Add(CsvUtil.Fmt((double)r["endQty"])); row.Add(CsvUtil.Fmt((double)r["endCost"])); row.Add(CsvUtil.Fmt((double)r["endAmount"]));
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reuses StockDetailArray. All its quantities are numeric, so only the category needs null
        /// handling.
        /// </summary>
        private static string StockDetailCsv(ApiContext ctx, string[] range, string category, string kw) {
            StringBuilder sb = new StringBuilder("条码,名称,分类,期初数量,入库数量,出库数量,期末数量\n");
            foreach (JObject r in StockDetailArray(ctx, range, category, kw)) {
                List<string> row = new List<string>();
                row.Add((string)r["barcode"]); row.Add((string)r["name"]);
                row.Add(r["category"].Type == JTokenType.Null ? "" : (string)r["category"]);
                row.Add(CsvUtil.Fmt((double)r["beginQty"])); row.Add(CsvUtil.Fmt((double)r["inQty"])); row.Add(CsvUtil.Fmt((double)r["outQty"]));
                row.Add(CsvUtil.Fmt((double)r["endQty"]));
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reuses InventoryArray, so stock value and prices match the inventory screen.
        /// </summary>
        private static string InventoryCsv(ApiContext ctx, string category, string kw) {
            StringBuilder sb = new StringBuilder("条码,名称,分类,库存,预警值,进价,库存金额,售价,状态\n");
            foreach (JObject r in InventoryArray(ctx, category, kw)) {
                List<string> row = new List<string>();
                row.Add((string)r["barcode"]); row.Add((string)r["name"]);
                row.Add(r["category"].Type == JTokenType.Null ? "" : (string)r["category"]);
                row.Add(CsvUtil.Fmt((double)r["stockQty"])); row.Add(CsvUtil.Fmt((double)r["warnQty"]));
                row.Add(CsvUtil.Fmt((double)r["costPrice"])); row.Add(CsvUtil.Fmt((double)r["stockAmount"]));
                // The boolean disabled flag becomes one of two status words.
                row.Add(CsvUtil.Fmt((double)r["salePrice"])); row.Add((bool)r["disabled"] ? "停用" : "正常");
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same filter as StockFlow, except category is trimmed here. Rows are unlimited and no
        /// summary line is written.
        /// </summary>
        private static string StockFlowCsv(ApiContext ctx, string[] range, string category, string kw) {
            StringBuilder sb = new StringBuilder("时间,条码,名称,类型,数量,单价,金额,结存数量,单号,操作员\n");
            string joinWhere = " FROM stock_flow f LEFT JOIN goods g ON g.barcode = f.barcode " +
                "WHERE f.create_time >= ? AND f.create_time <= ?";
            List<object> p0 = new List<object>() { range[0], range[1] };
            if (kw != null && kw.Trim().Length > 0) {
                joinWhere += " AND (f.barcode LIKE ? OR g.name LIKE ?)";
                string like = "%" + kw.Trim() + "%";
                p0.Add(like); p0.Add(like);
            }
            // The category condition follows the kw condition in both the SQL and p0, keeping the
            // placeholders aligned.
            if (category != null && category.Trim().Length > 0) { joinWhere += " AND g.category = ?"; p0.Add(category.Trim()); }
            Db.ISqlDatabase db = ctx.Db.Db();
            string sql = "SELECT f.*, g.name gname" + joinWhere + " ORDER BY f.id DESC";
            foreach (Row r in db.Query(sql, p0.ToArray())) {
                double q = r.GetDouble("qty");
                double inP = r.GetDouble("in_price");
                List<string> row = new List<string>();
                row.Add(r.GetString("create_time")); row.Add(r.GetString("barcode"));
                row.Add(r.GetString("gname") == null ? "" : r.GetString("gname")); row.Add(r.GetString("biz_type"));
                row.Add(CsvUtil.Fmt(q));
                row.Add(CsvUtil.Fmt(inP > 0 ? inP : r.GetDouble("cost_price")));
                row.Add(CsvUtil.Fmt(r.GetDouble("amount"))); row.Add(CsvUtil.Fmt(r.GetDouble("balance_qty")));
                row.Add(r.GetString("biz_no") == null ? "" : r.GetString("biz_no"));
                row.Add(r.GetString("operator") == null ? "" : r.GetString("operator"));
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes per-member lines as in MemberConsume without the cap, followed by a totals line
        /// built from the lines written.
        /// </summary>
        private static string MemberConsumeCsv(ApiContext ctx, string[] range, string mkw) {
            StringBuilder sb = new StringBuilder("手机号,姓名,消费单数,消费金额,积分抵扣,积分获得\n");
            long sumC = 0; double sumAmt = 0, sumPp = 0, sumPe = 0;
            string sql = "SELECT s.member_phone ph, m.name nm, COUNT(*) c, IFNULL(SUM(s.payable),0) amt, IFNULL(SUM(s.points_paid),0) pp, IFNULL(SUM(s.points_earned),0) pe " +
                "FROM sales s LEFT JOIN members m ON m.phone = s.member_phone " +
                "WHERE s.member_phone IS NOT NULL AND s.member_phone <> '' AND s.create_time >= ? AND s.create_time <= ?";
            List<object> p0 = new List<object>() { range[0], range[1] };
            if (mkw != null && mkw.Trim().Length > 0) { sql += " AND (s.member_phone LIKE ? OR IFNULL(m.name,'') LIKE ?)"; p0.Add("%" + mkw.Trim() + "%"); p0.Add("%" + mkw.Trim() + "%"); }
            sql += " GROUP BY s.member_phone ORDER BY amt DESC";
            foreach (Row r in ctx.Db.Db().Query(sql, p0.ToArray())) {
                sumC += r.GetLong("c");
                sumAmt += r.GetDouble("amt");
                sumPp += r.GetDouble("pp");
                sumPe += r.GetDouble("pe");
                List<string> row = new List<string>();
                row.Add(r.GetString("ph"));
                row.Add(r.GetString("nm") == null ? "" : r.GetString("nm"));
                // The order count is formatted with the invariant culture, like the other numbers
                // in the file.
                row.Add(r.GetLong("c").ToString(CultureInfo.InvariantCulture));
                row.Add(CsvUtil.Fmt(r.GetDouble("amt")));
                row.Add(CsvUtil.Fmt(r.GetDouble("pp")));
                row.Add(CsvUtil.Fmt(r.GetDouble("pe")));
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            List<string> tot = new List<string>();
            tot.Add("合计"); tot.Add("");
            tot.Add(sumC.ToString(CultureInfo.InvariantCulture));
            tot.Add(CsvUtil.Fmt(Round2(sumAmt)));
            // Only the amount total is rounded; the two points totals are written as summed.
            tot.Add(CsvUtil.Fmt(sumPp));
            tot.Add(CsvUtil.Fmt(sumPe));
            sb.Append(CsvUtil.Join(tot)).Append('\n');
            return sb.ToString();
        }

        /// <summary>
        /// One line per member sale, newest first and uncapped. pay_method is written exactly as
        /// stored, without the per-method split.
        /// </summary>
        private static string MemberConsumeDetailCsv(ApiContext ctx, string[] range, string mkw) {
            StringBuilder sb = new StringBuilder("时间,单号,手机号,姓名,金额,支付方式,积分获得,积分抵扣,操作员\n");
            string sql = "SELECT s.*, m.name nm FROM sales s LEFT JOIN members m ON m.phone = s.member_phone " +
                "WHERE s.member_phone IS NOT NULL AND s.member_phone <> '' AND s.create_time >= ? AND s.create_time <= ?";
            List<object> p0 = new List<object>() { range[0], range[1] };
            if (mkw != null && mkw.Trim().Length > 0) { sql += " AND (s.member_phone LIKE ? OR IFNULL(m.name,'') LIKE ?)"; p0.Add("%" + mkw.Trim() + "%"); p0.Add("%" + mkw.Trim() + "%"); }
            sql += " ORDER BY s.create_time DESC";
            foreach (Row r in ctx.Db.Db().Query(sql, p0.ToArray())) {
                List<string> row = new List<string>();
                row.Add(r.GetString("create_time")); row.Add(r.GetString("order_no"));
                row.Add(r.GetString("member_phone"));
                row.Add(r.GetString("nm") == null ? "" : r.GetString("nm"));
                row.Add(CsvUtil.Fmt(r.GetDouble("payable"))); row.Add(r.GetString("pay_method"));
                row.Add(CsvUtil.Fmt(r.GetDouble("points_earned"))); row.Add(CsvUtil.Fmt(r.GetDouble("points_paid")));
                row.Add(r.GetString("operator") == null ? "" : r.GetString("operator"));
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// The count and total are accumulated while writing, so they cover exactly the exported
        /// lines.
        /// </summary>
        private static string PointsExchangeCsv(ApiContext ctx, string[] range, string mkw) {
            StringBuilder sb = new StringBuilder("时间,手机号,姓名,商品条码,商品名称,消耗积分,单号,操作员\n");
            long cnt = 0; double totalP = 0;
            string sql = "SELECT pf.*, m.name nm, g.name gname FROM points_flow pf " +
                "LEFT JOIN members m ON m.phone = pf.phone LEFT JOIN goods g ON g.barcode = pf.goods_barcode " +
                "WHERE pf.reason = '积分兑换' AND pf.create_time >= ? AND pf.create_time <= ?";
            List<object> p0 = new List<object>() { range[0], range[1] };
            if (mkw != null && mkw.Trim().Length > 0) { sql += " AND (pf.phone LIKE ? OR IFNULL(m.name,'') LIKE ?)"; p0.Add("%" + mkw.Trim() + "%"); p0.Add("%" + mkw.Trim() + "%"); }
            sql += " ORDER BY pf.id DESC";
            foreach (Row r in ctx.Db.Db().Query(sql, p0.ToArray())) {
                cnt++;
                totalP += -r.GetDouble("chg");
                List<string> row = new List<string>();
                row.Add(r.GetString("create_time"));
                row.Add(r.GetString("phone"));
                row.Add(r.GetString("nm") == null ? "" : r.GetString("nm"));
                row.Add(r.GetString("goods_barcode") == null ? "" : r.GetString("goods_barcode"));
                row.Add(r.GetString("gname") == null ? "" : r.GetString("gname"));
                row.Add(CsvUtil.Fmt(-r.GetDouble("chg")));
                row.Add(r.GetString("biz_no") == null ? "" : r.GetString("biz_no"));
                row.Add(r.GetString("operator") == null ? "" : r.GetString("operator"));
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            // The totals lines are built by hand: five commas put the figure in the sixth field,
            // under consumed points, and two more commas pad the line to eight fields like the
            // header.
            sb.Append("合计消耗积分,,,,,").Append(CsvUtil.Fmt(totalP)).Append(",,\n");
            sb.Append("兑换笔数,,,,,").Append(cnt.ToString(CultureInfo.InvariantCulture)).Append(",,\n");
            return sb.ToString();
        }
        // ------------------------------------------------------------------
        //  交接班报表系列(shift-list + shift-report + shift-close)
        // ------------------------------------------------------------------

        /// <summary>
        /// 交接班报表列表(自定义时间范围)。
        /// 迁移自 Node 版 GET /api/report/shift-list;权限 = 已登录(无具体权限码)。
        /// from/to 必须是合法日期,否则 400。
        /// 以区间内每条 action = 'shift.close' 的 operation_log 为一行,统计该员工自上次交班
        /// (没有则从区间起点)到本次交班之间的销售/收款方式/退货/充值。
        /// </summary>
        internal static ApiResponse ShiftListReport(ApiRequest req, ApiContext ctx) {
            ApiServer.RequireLogin(req, ctx);
            // Both dates are required and normalized; if either yields null the request fails with
            // 400, and no default range is applied.
            string f = DateText.Normalize(req.QueryParam("from"));
            string t = DateText.Normalize(req.QueryParam("to"));
            if (f == null || t == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
            Db.ISqlDatabase db = ctx.Db.Db();
            string from = f + "T00:00:00";
            string to = t + "T23:59:59.999999999";

            JArray rows = new JArray();
            JArray payCols = new JArray();
            HashSet<string> seen = new HashSet<string>();
            // Each shift.close log row in the range becomes one report row, newest first.
            var closes = db.Query(
                "SELECT create_time t, operator op FROM operation_log " +
                "WHERE action = 'shift.close' AND create_time >= ? AND create_time <= ? ORDER BY create_time DESC",
                from, to);
            foreach (Row c in closes) {
                string closeTime = c.GetString("t");
                string op = c.GetString("op");
                // 该员工上一次交班时间(没有则从区间起点算起),每行额外一次子查询。
                string prevClose = db.Query(
                    "SELECT IFNULL(MAX(create_time), '') p FROM operation_log " +
                    "WHERE action = 'shift.close' AND operator = ? AND create_time < ?", op, closeTime)
                    .First().GetString("p");
                // With a previous close, the window starts strictly after it (>), so a sale
                // stamped exactly at that close, already counted in the earlier shift, is not
                // counted twice. Without one, it starts at the range start, inclusive. Example:
                // closes at 12:00 and 20:00 give the later row the window (12:00, 20:00].
                string sinceTime = prevClose.Length > 0 ? prevClose : from;
                string cmp = prevClose.Length > 0 ? ">" : ">=";
                // cmp is spliced into the SQL text because a comparison operator cannot be bound
                // as a parameter; it is always one of the two fixed strings chosen above, and all
                // values stay bound.
                Row sales = db.Query(
                    "SELECT COUNT(*) c, IFNULL(SUM(payable),0) p FROM sales WHERE operator = ? AND create_time " + cmp + " ? AND create_time <= ?",
                    op, sinceTime, closeTime).First();
                Dictionary<string, double> map = new Dictionary<string, double>();
                List<string> ord = new List<string>();
                foreach (Row m in db.Query(
                        "SELECT pay_method, pay_breakdown, payable FROM sales WHERE operator = ? AND create_time " + cmp + " ? AND create_time <= ? ORDER BY create_time",
                        op, sinceTime, closeTime)) {
                    AddPayToMap(map, ord, m.GetString("pay_method"), m.GetString("pay_breakdown"),
                        m.GetDouble("payable"));
                }
                Row refunds = db.Query(
                    "SELECT COUNT(*) c, IFNULL(SUM(amount),0) a FROM refunds WHERE operator = ? AND create_time " + cmp + " ? AND create_time <= ?",
                    op, sinceTime, closeTime).First();
                // Only 'recharge' rows are counted and summed for the shift.
                Row recharges = db.Query(
                    "SELECT IFNULL(SUM(CASE WHEN type = 'recharge' THEN 1 ELSE 0 END),0) cc, IFNULL(SUM(CASE WHEN type = 'recharge' THEN amount ELSE 0 END),0) ca FROM recharges WHERE operator = ? AND create_time " + cmp + " ? AND create_time <= ?",
                    op, sinceTime, closeTime).First();
                JObject item = new JObject();
                item["closeTime"] = closeTime;
                item["operator"] = op;
                // sinceTime reports the raw previous close, so it is empty for an employee's first
                // recorded close, even though counting then began at from.
                item["sinceTime"] = prevClose;
                item["saleCount"] = sales.GetLong("c");
                item["salePayable"] = Round2(sales.GetDouble("p"));
                item["refundCount"] = refunds.GetLong("c");
                item["refundAmount"] = Round2(refunds.GetDouble("a"));
                item["rechargeCount"] = recharges.GetLong("cc");
                item["rechargeAmount"] = Round2(recharges.GetDouble("ca"));
                // Each payment method becomes a property of the row, named after the method.
                // payCols collects these names across all rows in first-seen order.
                foreach (string pn in ord) {
                    item[pn] = Round2(map[pn]);
                    if (!seen.Contains(pn)) { seen.Add(pn); payCols.Add(pn); }
                }
                rows.Add(item);
            }
            JObject result = new JObject();
            result["rows"] = rows;
            result["payCols"] = payCols;
            return ApiResponse.Ok(result);
        }

        /// <summary>
        /// 交接班报表(按日查询,可指定 sinceLast 用于"自上次交班后"窗口)。
        /// 迁移自 Node 版 GET /api/report/shift;权限 = 已登录(无具体权限码)。
        /// 统计对象是当前登录员工;date 未传时取今天。sinceLast=true/"1" 时从该员工最近一次交班之后算起。
        /// </summary>
        internal static ApiResponse ShiftReport(ApiRequest req, ApiContext ctx) {
            TokenStore.Session s = ApiServer.RequireLogin(req, ctx);
            // The report always covers the logged-in user's own username, taken from the session.
            string dateIn = req.QueryParam("date");
            string date = dateIn == null || dateIn.Trim().Length == 0
                ? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : dateIn.Trim();
            string sinceLastIn = req.QueryParam("sinceLast");
            // sinceLast is on only for exactly '1' or for 'true' in any letter case; anything
            // else, including absent, gives the whole-day window.
            bool sinceLast = sinceLastIn == "1" || "true".Equals(sinceLastIn, StringComparison.OrdinalIgnoreCase);
            return ApiResponse.Ok(ShiftReportJson(ctx, date, s.Username, sinceLast));
        }

        /// <summary>
        /// 交接班核心统计(对齐 Node 原版 shiftReportJson):
        ///   date 必须合法(否则 400);区间为当天全天,sinceLast 时起点改为该员工最近一次交班(不含那一刻);
        ///   销售:笔数 + total + payable;
        ///   收款拆分:逐条 pay_method(+pay_breakdown)走 AddPayToMap;按首次出现排序;
        ///   退货:refunds 表,合计 + 按退款方式分组;
        ///   储值:recharges 里 recharge / refund / sale_refund 三类分别合计。
        /// shiftClosed 表示当天最后一笔交易之后是否已登记交班。
        /// </summary>
        internal static JObject ShiftReportJson(ApiContext ctx, string date, string op, bool sinceLast = false) {
            string d = DateText.Normalize(date);
            if (d == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
            string from = d + "T00:00:00";
            string to = d + "T23:59:59.999999999";
            Db.ISqlDatabase db = ctx.Db.Db();
            // fromOp and from start as the inclusive start of the day and change together only
            // when a previous close is found.
            string fromOp = ">=";
            string since = "";
            if (sinceLast) {
                // 自上次交班后的窗口：从该员工在 to 之前最近一次交班的 create_time 开始算起（不含那一刻）；
                // 没有历史交班记录则回退到整日窗口。
                since = db.Query(
                    "SELECT IFNULL(MAX(create_time), '') t FROM operation_log WHERE action = 'shift.close' AND operator = ? AND create_time <= ?",
                    op, to).First().GetString("t");
                // The close is looked up with no lower bound, so it may fall on an earlier day.
                // The window then runs from that close to the end of date and can span several
                // days; the end bound never moves.
                if (since.Length > 0) { from = since; fromOp = ">"; }
            }

            // Every query below filters by the same operator and window, with the operator spliced
            // in and all values bound.
            Row payHead = db.Query(
                "SELECT COUNT(*) c, IFNULL(SUM(total),0) t, IFNULL(SUM(payable),0) p FROM sales WHERE operator = ? AND create_time " + fromOp + " ? AND create_time <= ?",
                op, from, to).First();

            Dictionary<string, double> payMap = new Dictionary<string, double>();
            List<string> payOrd = new List<string>();
            foreach (Row r in db.Query(
                    "SELECT pay_method, pay_breakdown, payable FROM sales WHERE operator = ? AND create_time " + fromOp + " ? AND create_time <= ? ORDER BY create_time",
                    op, from, to)) {
                AddPayToMap(payMap, payOrd, r.GetString("pay_method"), r.GetString("pay_breakdown"),
                    r.GetDouble("payable"));
            }

            Row refundHead = db.Query(
                "SELECT COUNT(*) c, IFNULL(SUM(amount),0) a FROM refunds WHERE operator = ? AND create_time " + fromOp + " ? AND create_time <= ?",
                op, from, to).First();
            JArray refundRows = new JArray();
            // Refunds with a null or empty pay_method are grouped under one fixed placeholder
            // label, and groups are ordered by amount, largest first.
            foreach (Row r in db.Query(
                    "SELECT CASE WHEN pay_method IS NULL OR pay_method = '' THEN '未标记' ELSE pay_method END m, COUNT(*) c, IFNULL(SUM(amount),0) a FROM refunds WHERE operator = ? AND create_time " + fromOp + " ? AND create_time <= ? GROUP BY m ORDER BY a DESC",
                    op, from, to)) {
                JObject item = new JObject();
                item["method"] = r.GetString("m");
                item["count"] = r.GetLong("c");
                item["amount"] = Round2(r.GetDouble("a"));
                refundRows.Add(item);
            }

            // One pass over recharges gives three per-type totals: top-ups (count and amount),
            // refunds (count and amount) and sale refunds (amount only).
            Row rechargeHead = db.Query(
                "SELECT IFNULL(SUM(CASE WHEN type = 'recharge' THEN amount ELSE 0 END),0) ca, IFNULL(SUM(CASE WHEN type = 'recharge' THEN 1 ELSE 0 END),0) cc, IFNULL(SUM(CASE WHEN type = 'refund' THEN amount ELSE 0 END),0) ra, IFNULL(SUM(CASE WHEN type = 'refund' THEN 1 ELSE 0 END),0) rcc, IFNULL(SUM(CASE WHEN type = 'sale_refund' THEN amount ELSE 0 END),0) sra FROM recharges WHERE operator = ? AND create_time " + fromOp + " ? AND create_time <= ?",
                op, from, to).First();

            JObject result = new JObject();
            result["operator"] = op;
            result["date"] = d;
            result["saleCount"] = payHead.GetLong("c");
            // saleTotal, salePayable, refundAmount and the recharge sums are returned unrounded;
            // only the per-method rows are rounded.
            result["saleTotal"] = payHead.GetDouble("t");
            result["salePayable"] = payHead.GetDouble("p");
            JArray payRows = new JArray();
            foreach (string pname in payOrd) {
                JObject item = new JObject();
                item["method"] = pname;
                item["amount"] = Round2(payMap[pname]);
                payRows.Add(item);
            }
            result["payRows"] = payRows;
            result["refundCount"] = refundHead.GetLong("c");
            result["refundAmount"] = refundHead.GetDouble("a");
            result["refundRows"] = refundRows;
            result["rechargeCount"] = rechargeHead.GetLong("cc");
            result["rechargeAmount"] = rechargeHead.GetDouble("ca");
            result["rechargeRefundCount"] = rechargeHead.GetLong("rcc");
            result["rechargeRefundAmount"] = rechargeHead.GetDouble("ra");
            result["saleRefundBalance"] = rechargeHead.GetDouble("sra");
            // sinceTime is present only when a previous close narrowed the window.
            if (since.Length > 0) result["sinceTime"] = since;
            // shiftClosed always checks the whole day from midnight, whichever window sinceLast
            // chose for the figures.
            result["shiftClosed"] = ShiftClosedAfterLastTx(db, d, op, d + "T00:00:00", to);
            return result;
        }

        /// <summary>
        /// 判断"该员工当天最后一笔交易之后,有没有登记过交班";等价 Node 端的 SQL:
        ///   SELECT MAX(create_time) t FROM (...UNION ALL...)  -- sales/refunds/recharges 三表的最后交易
        ///   SELECT MAX(create_time) t FROM operation_log WHERE action='shift.close' AND operator=? AND target=?;
        /// 当天没有任何交易时返回 false。
        /// </summary>
        private static bool ShiftClosedAfterLastTx(Db.ISqlDatabase db, string d, string op, string from, string to) {
            // MAX over the union skips the NULL that a table with no matching rows returns, and
            // IFNULL maps the all-empty case to ''. Example: last sale 17:40, last refund 18:05,
            // no recharge gives 18:05.
            string latestTx = db.Query(
                "SELECT IFNULL(MAX(m), '') t FROM (" +
                    "SELECT MAX(create_time) m FROM sales WHERE operator = ? AND create_time >= ? AND create_time <= ? " +
                    "UNION ALL SELECT MAX(create_time) FROM refunds WHERE operator = ? AND create_time >= ? AND create_time <= ? " +
                    "UNION ALL SELECT MAX(create_time) FROM recharges WHERE operator = ? AND create_time >= ? AND create_time <= ?)",
                op, from, to, op, from, to, op, from, to).First().GetString("t");
            if (string.IsNullOrEmpty(latestTx)) return false;
            // Only closes whose target equals this day count, and they must also fall within the
            // same day window.
            string closedAt = db.Query(
                    "SELECT IFNULL(MAX(create_time), '') t FROM operation_log WHERE action = 'shift.close' AND operator = ? AND target = ? AND create_time >= ? AND create_time <= ?",
                    op, d, from, to).First().GetString("t");
            // The shift counts as closed when the latest close is at or after the last
            // transaction, compared as ordinal text, so a transaction stamped at the very moment
            // of the close still counts as closed.
            return !string.IsNullOrEmpty(closedAt) && string.CompareOrdinal(latestTx, closedAt) <= 0;
        }

        /// <summary>
        /// 收款方式记账器 -- 对齐 Node 版 addPayToMap。
        ///
        /// 一笔 sales 记录的收款方式有两种存法:
        ///   ① pay_breakdown 为 JSON 数组 [{method, amount}, ...],优先按它逐项累加;
        ///   ② 否则解析 pay_method:多方式如 "现金 50 + 支付宝 50.50" 按段拆出金额;
        ///      单方式如 "现金" 或 "现金 50" 取方式名,金额记为 payable。
        /// </summary>
        private static void AddPayToMap(Dictionary<string, double> map, List<string> order,
                string payMethod, string breakdown, double payable) {
            // A non-blank breakdown takes precedence. pay_method is parsed only when there is no
            // breakdown or when reading it throws.
            if (breakdown != null && breakdown.Trim().Length > 0) {
                try {
                    Newtonsoft.Json.Linq.JArray parts = Newtonsoft.Json.Linq.JArray.Parse(breakdown);
                    foreach (JToken p in parts) {
                        // An item with no method or amount, or an amount that cannot be converted,
                        // throws inside the try and sends control to the pay_method fallback.
                        MergePay(map, order, (string)p["method"], (double)p["amount"]);
                    }
                    return;
                } catch (Exception) { /* breakdown 解析失败时回退到 pay_method 解析 */ }
            }
            // A sale with neither a breakdown nor a method adds nothing to the map, even if its
            // payable is not zero.
            if (payMethod == null || payMethod.Trim().Length == 0) return;
            string s = payMethod.Trim();
            // Without ' + ' the value names one method. A trailing number is removed from the
            // name, but the amount recorded is always payable, not that number. Example: 'A 50'
            // with payable 48 records A: 48, and 'A' alone records A: payable.
            if (!s.Contains(" + ")) {
                int sp = s.LastIndexOf(' ');
                if (sp > 0) {
                    string name = s.Substring(0, sp).Trim();
                    // The trailing token is removed only if it parses as a number and non-empty
                    // text remains before it, so a name whose last word is not numeric is kept
                    // whole.
                    if (name.Length > 0 && ParseNumOrNull(s.Substring(sp + 1)) != null) s = name;
                }
                MergePay(map, order, s, payable);
                return;
            }
            // With several methods, each segment must end in a space and an amount. Example: 'A 50
            // + B 50.50' records A: 50 and B: 50.5, and payable is ignored. A segment with no
            // inner space or a non-numeric tail is skipped.
            string[] segs = s.Split(new string[] { " + " }, StringSplitOptions.None);
            foreach (string seg in segs) {
                int sp = seg.LastIndexOf(' ');
                if (sp <= 0) continue;
                double? n = ParseNumOrNull(seg.Substring(sp + 1));
                string name = seg.Substring(0, sp).Trim();
                if (n != null && name.Length > 0) MergePay(map, order, name, n.Value);
            }
        }

        /// <summary>
        /// 按方式名累加收款金额 -- 顺序按首次写入 map 的先后记在 order 里,报表/小票显示时第一次出现的方式排在前面。
        /// 对齐 Node 版 mergePay。
        /// </summary>
        private static void MergePay(Dictionary<string, double> map, List<string> order,
                string name, double amount) {
            // A null name throws. Inside AddPayToMap's breakdown loop this exception is caught and
            // leads to the pay_method fallback.
            if (name == null) throw new ArgumentNullException("name");
            double cur;
            // An existing name accumulates its amount, and a new name is appended to order exactly
            // once, which fixes the display order to first appearance.
            if (map.TryGetValue(name, out cur)) map[name] = cur + amount;
            else { map[name] = amount; order.Add(name); }
        }

        /// <summary>
        /// 尝试把一个字符串解析成 double;非法返回 null(调用方用来判断最后一个空格后面
        /// 到底是"金额"还是方式名的一部分)。
        /// </summary>
        private static double? ParseNumOrNull(string s) {
            double n;
            // The invariant culture makes '50.50' parse with a dot as the decimal separator.
            // NumberStyles.Float also accepts a sign, an exponent and surrounding spaces, while
            // empty text fails and yields null.
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return null;
            return n;
        }

        /// <summary>
        /// 交接班结班 -- 对齐 Node 版 shift-close(doShiftClose):
        ///   ① 把 config 里的 pickup_seq 清零(交班后取餐号重新开始);
        ///   ② 生成"自上次交班后"的交班报表 slip,套用小票配置;
        ///      selfPrint=true 时把 slip 标记 clientPrint 并返回给客户端自行打印,否则交给本机打印队列;
        ///      生成或打印入队失败不影响结班;
        ///   ③ 写 operation_log(action='shift.close', target=日期, 附 summary)。
        /// </summary>
        internal static ApiResponse ShiftClose(ApiRequest req, ApiContext ctx) {
            TokenStore.Session s = ApiServer.RequireLogin(req, ctx);
            // date comes from the request body, not the query string as in ShiftReport. Blank
            // means today on the server's local clock.
            string dateIn = req.BodyString("date", "");
            string date = dateIn == null || dateIn.Trim().Length == 0
                ? DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : dateIn.Trim();
            string normalized = DateText.Normalize(date);
            if (normalized == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
            date = normalized;
            // summary is optional; an empty one is logged as null.
            string summary = req.BodyString("summary", "");
            JObject slip = null;
            bool selfPrint = req.BodyBool("selfPrint", false);
            // The pickup counter reset that follows runs before the report is built and is not
            // undone if anything later fails.
            Db.ISqlDatabase db = ctx.Db.Db();
            // 交班后取餐号从 0 重新开始。
            db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('pickup_seq', '0')");
            // The slip is built before the audit row is written. With sinceLast, ShiftReportJson
            // then measures from the previous close; logging this close first would start the
            // window at now and leave it empty.
            try {
                slip = ShiftReportJson(ctx, date, s.Username, true);
                // printTime is the local time of this close, added after the report figures are
                // computed.
                slip["printTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                SaleHandlers.ApplyReceiptConfig(ctx.Db.Db(), slip);
                if (selfPrint) {
                    slip["clientPrint"] = true;
                } else {
                    JObject qslip = slip;
                    // The lambda captures qslip, the local bound to this slip, and printing runs
                    // later on the queue, so its outcome does not affect this response.
                    Print.PrintQueue.Enqueue(() => DeviceBridge.PrintReceipt(qslip));
                }
            } catch (Exception) { slip = null; }
            // A failure while building or queueing the slip only leaves slip null, and the close
            // is still logged. The log target is the normalized date, which ShiftClosedAfterLastTx
            // matches on.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "shift.close", date,
                string.IsNullOrEmpty(summary) ? null : summary);
            // The slip is returned only when selfPrint was requested and the slip was built;
            // otherwise the client gets an empty object, including when printing was queued
            // locally.
            return ApiResponse.Ok(selfPrint && slip != null ? slip : new JObject());
        }
    }
}
