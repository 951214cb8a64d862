/*
 * Serves the back-office report endpoints over a single-shop point-of-sale database, plus two
 * logging endpoints. Each handler checks permission or login, reads its filters, and builds
 * parameterised SQL through shared WHERE helpers that append clause text and values to a list in
 * step. It then maps the rows into JObject/JArray payloads returned through ApiResponse.Ok. Money
 * is summed as double and rounded on output, and every store field carries id 0 with the
 * configured shop name. The consumer and performance reports split mixed payments through
 * PaySplit, while the retail shapes share one FROM clause, one cost expression and a
 * once-per-order discount rule.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Common;
using Telvoro.Pos.Core.Db;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// Report route handlers: member consumption, balance log, sales performance, retail,
    /// purchase, inventory and stocktake reports, plus the report-page log endpoints.
    /// </summary>
    internal static class ReportHandlers
    {
        /// <summary>
        /// Turns a C# null into an explicit JSON null, so the key is still present in the payload
        /// with a null value; any non-null string, empty ones included, becomes a string token as
        /// is.
        /// </summary>
        private static JToken N(string s) => s != null ? (JToken)s : JValue.CreateNull();
        /// <summary>
        /// Rounds half up at two decimals by flooring after adding half a cent. For example,
        /// 12.3456 becomes floor(1234.56 + 0.5) = 1235, which gives 12.35. For negatives, -1.234
        /// becomes floor(-123.4 + 0.5) = -123, which gives -1.23.
        /// </summary>
        private static double Round2(double v) => Math.Floor(v * 100.0 + 0.5) / 100.0;
        /// <summary>
        /// Whitespace-only text counts as blank, so a query value of a few spaces turns its filter
        /// off exactly like an absent parameter.
        /// </summary>
        private static bool IsBlank(string s) => s == null || s.Trim().Length == 0;

        /// <summary>Both dates parsed when supplied, start not after end.</summary>
        private static void ParseRange(ApiRequest req, out DateTime? from, out DateTime? to)
        {
            // Both outputs start unset, so a missing or blank parameter leaves that side of the
            // range open. Only a value that is supplied but unparsable is turned into a
            // bad-request error.
            from = null; to = null;
            string fromStr = req.QueryParam("startDate");
            if (!IsBlank(fromStr))
            {
                from = DateText.Parse(fromStr);
                if (from == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
            }
            string toStr = req.QueryParam("endDate");
            if (!IsBlank(toStr))
            {
                to = DateText.Parse(toStr);
                if (to == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
            }
            // The order check runs only when both ends are present. Equal dates pass and, once
            // AppendDateRange widens the end, cover exactly one day.
            if (from != null && to != null && from.Value > to.Value) throw ApiException.BadRequest("起始日期不能晚于终止日期");
        }

        /// <summary>Inclusive from, exclusive <c>to + 1 day</c>, against a timestamp column.</summary>
        private static void AppendDateRange(StringBuilder sql, List<object> args, string col, DateTime? from, DateTime? to)
        {
            // Bounds are bound as yyyy-MM-dd text built with the invariant culture, so the current
            // thread culture cannot change the digits or separators sent to the database.
            if (from != null) { sql.Append(" AND ").Append(col).Append(" >= ?"); args.Add(from.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
            // The end bound is the day after `to` with a strict less-than. A timestamp anywhere on
            // the end day itself, up to its last second, stays inside; using the bare end date
            // would cut off everything after that day's first instant.
            if (to != null) { sql.Append(" AND ").Append(col).Append(" < ?"); args.Add(to.Value.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
        }

        private static int PageOf(ApiRequest req, string name, int def)
        {
            string raw = req.QueryParam(name);
            // Only a positive integer is accepted; "0", "-2", "abc" or blank all fall back to def.
            // Callers turn page and size into LIMIT size OFFSET (page-1)*size, so page 3 with size
            // 50 skips 100 rows.
            if (!IsBlank(raw) && int.TryParse(raw.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int v) && v > 0) return v;
            return def;
        }

        private static string ShopName(ISqlDatabase db)
        {
            // Reads the shop name from the key/value config table. With no such row the scalar is
            // null, and every storeName/store_name field in the reports becomes an empty string.
            object v = db.Scalar("SELECT value FROM config WHERE key = 'shop_name'");
            return v != null ? v.ToString().Trim() : "";
        }

        /// <summary>
        /// Decompose a (possibly mixed) pay string into (method, amount) buckets. Mixed sales
        /// carry the real split in <c>pay_breakdown</c> as a JSON array — parse it, falling back
        /// to a single bucket on empty input OR a parse error.
        /// </summary>
        private static List<KeyValuePair<string, double>> PaySplit(string payMethod, string payBreakdown, double amount)
        {
            var list = new List<KeyValuePair<string, double>>();
            if (!IsBlank(payBreakdown))
            {
                try
                {
                    // Each array element becomes one bucket. A missing or null method becomes "",
                    // which BucketKeyOf files under card_amount, and a missing or null amount
                    // becomes 0. Example: [{method:现金,amount:30},{method:余额,amount:20}] on a 50
                    // sale gives a 30 cash bucket and a 20 balance bucket, and payMethod and
                    // amount are not used.
                    foreach (JToken item in JArray.Parse(payBreakdown))
                    {
                        JToken m = item["method"], a = item["amount"];
                        string method = m != null && m.Type != JTokenType.Null ? m.Value<string>() : "";
                        double amt = a != null && a.Type != JTokenType.Null ? a.Value<double>() : 0;
                        list.Add(new KeyValuePair<string, double>(method, amt));
                    }
                    // An empty array "[]" parses without error but adds nothing. It therefore
                    // reaches the single-bucket fallback below, just as a string that fails to
                    // parse does.
                    if (list.Count > 0) return list;
                }
                catch (JsonException) { /* fall through to single bucket */ }
            }
            // In the single-bucket case the whole amount goes under the raw pay_method text. A
            // plain 微信 sale of 50 gives one bucket of 50, and a null method becomes "".
            list.Add(new KeyValuePair<string, double>(payMethod ?? "", amount));
            return list;
        }

        /// <summary>Method name to summary bucket; 余额 → balance_pay_amount, else card.</summary>
        private static string BucketKeyOf(string method)
        {
            // Matching is exact: only these four texts get their own key. Anything else, including
            // "" and a longer label that merely starts with one of them, lands in card_amount.
            // Every key returned here is one that PerfEntry pre-seeds, and the JObject overload of
            // BucketAdd relies on that.
            switch (method)
            {
                case "现金": return "cash_amount";
                case "微信": return "wechat_amount";
                case "支付宝": return "alipay_amount";
                case "余额": return "balance_pay_amount";
                default: return "card_amount";
            }
        }

        private static void BucketAdd(IDictionary<string, double> buckets, string method, double amount)
        {
            string k = BucketKeyOf(method);
            // A missing key leaves cur at 0, so the first amount creates the bucket. Repeated
            // methods from one breakdown, or from many sales, keep adding to the same entry.
            buckets.TryGetValue(k, out double cur);
            buckets[k] = cur + amount;
        }

        /// <summary>
        /// Both consumer endpoints share this base filter: only sales with a non-empty member phone
        /// count as member consumption, narrowed by the optional sale-time range. The date values
        /// go into args in the same order their placeholders enter where.
        /// </summary>
        private static void MemberSalesWhere(StringBuilder where, List<object> args, DateTime? from, DateTime? to)
        {
            where.Append(" WHERE s.member_phone IS NOT NULL AND s.member_phone <> ''");
            AppendDateRange(where, args, "s.create_time", from, to);
        }

        /// <summary>GET /api/reports/consumer — member consumption detail + header summary.</summary>
        internal static ApiResponse Consumer(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            string memberId = req.QueryParam("memberId");
            string payMethod = req.QueryParam("payMethod");
            string keyword = req.QueryParam("keyword");
            int page = PageOf(req, "page", 1);
            int size = PageOf(req, "pageSize", 50);

            var where = new StringBuilder();
            var args = new List<object>();
            MemberSalesWhere(where, args, from, to);
            // The member id these reports accept and return is the member's phone number, so this
            // is an exact match on the sale's member_phone after trimming.
            if (!IsBlank(memberId)) { where.Append(" AND s.member_phone = ?"); args.Add(memberId.Trim()); }
            // Matches the exact method or the method followed by a space and more text. For
            // example, "现金" matches "现金" and "现金 …" but not a label such as "现金券" that continues
            // without a space.
            if (!IsBlank(payMethod)) { where.Append(" AND (s.pay_method = ? OR s.pay_method LIKE ?)"); args.Add(payMethod.Trim()); args.Add(payMethod.Trim() + " %"); }
            // The keyword is a substring match on the member's name or phone. m.name is only
            // reachable through the members join, which is why the count, summary and page queries
            // all share the same FROM and JOIN.
            if (!IsBlank(keyword)) { where.Append(" AND (m.name LIKE ? OR s.member_phone LIKE ?)"); args.Add("%" + keyword.Trim() + "%"); args.Add("%" + keyword.Trim() + "%"); }
            string whereSql = where.ToString();

            ISqlDatabase db = ctx.Db.Db();
            // The count, the summary pass and the page query use the identical FROM, JOIN,
            // whereSql and args, so total, summary and records describe the same set of sales. The
            // LEFT JOIN keeps sales whose phone has no member row; their member_name comes back
            // null.
            object cntRaw = db.Scalar("SELECT COUNT(*) FROM sales s LEFT JOIN members m ON m.phone = s.member_phone" + whereSql, args.ToArray());
            long total = cntRaw == null ? 0L : Convert.ToInt64(cntRaw, CultureInfo.InvariantCulture);

            // Header summary: re-aggregate every matching order (no LIMIT).
            double totalAmount = 0, totalDiscount = 0, totalPoints = 0, balancePay = 0;
            long orderCount = 0;
            // The header totals run over every matching sale, not just the current page.
            // balancePay takes only the 余额 part of each split: a mixed sale paying 20 of 50 from
            // balance adds 20, and a plain 余额 sale adds its full payable.
            foreach (Row r in db.Query("SELECT s.payable, s.pay_method, s.pay_breakdown, s.discount, s.points_earned FROM sales s LEFT JOIN members m ON m.phone = s.member_phone" + whereSql, args.ToArray()))
            {
                orderCount++;
                totalAmount += r.GetDouble("payable"); totalDiscount += r.GetDouble("discount"); totalPoints += r.GetDouble("points_earned");
                foreach (KeyValuePair<string, double> pm in PaySplit(r.GetString("pay_method"), r.GetString("pay_breakdown"), r.GetDouble("payable")))
                    if ("余额".Equals(pm.Key)) balancePay += pm.Value;
            }
            var summary = new JObject();
            // Rounding is applied once to each grand total rather than to each row, so the per-row
            // rounding of many small amounts does not build up in the header.
            summary["totalAmount"] = Round2(totalAmount); summary["totalDiscount"] = Round2(totalDiscount);
            summary["orderCount"] = orderCount; summary["balancePayAmount"] = Round2(balancePay);
            summary["totalPoints"] = Round2(totalPoints);

            string shop = ShopName(db);
            var records = new JArray();
            // Copies args so that LIMIT and OFFSET follow the filter values, matching the
            // placeholder order of the page query. The count and summary queries above keep the
            // shorter list.
            var ordArgs = new List<object>(args);
            ordArgs.Add(size);
            ordArgs.Add((page - 1) * size);
            // Newest first; order_no breaks ties between sales with the same timestamp, which
            // keeps the page boundaries stable between requests.
            foreach (Row r in db.Query("SELECT s.rowid AS id, s.order_no, s.total, s.discount, s.payable, s.pay_method, s.operator, s.member_phone, s.points_earned, s.points_paid, s.status, s.create_time, m.name AS member_name FROM sales s LEFT JOIN members m ON m.phone = s.member_phone" + whereSql + " ORDER BY s.create_time DESC, s.order_no DESC LIMIT ? OFFSET ?", ordArgs.ToArray()))
            {
                // The sale's rowid becomes the record id and is copied into each item's order_id,
                // which lets items be tied back to their order.
                long oid = r.GetLong("id");
                var rec = new JObject();
                rec["id"] = oid;
                rec["order_no"] = N(r.GetString("order_no"));
                rec["total_amount"] = r.GetDouble("total");
                rec["actual_amount"] = r.GetDouble("payable");
                rec["discount_amount"] = r.GetDouble("discount");
                rec["pay_method"] = N(r.GetString("pay_method"));
                rec["operator"] = N(r.GetString("operator"));
                // store_id is fixed at 0 and store_name is the configured shop for every record.
                // account_name and salesperson_name are always null, and order_type is always
                // "retail".
                rec["store_id"] = 0;
                rec["store_name"] = shop;
                rec["account_name"] = JValue.CreateNull();
                rec["salesperson_name"] = JValue.CreateNull();
                rec["pay_status"] = N(r.GetString("status"));
                rec["created_at"] = N(r.GetString("create_time"));
                rec["member_id"] = N(r.GetString("member_phone"));
                rec["member_name"] = N(r.GetString("member_name"));
                rec["points_earned"] = r.GetDouble("points_earned");
                rec["points_used"] = r.GetDouble("points_paid");
                rec["order_type"] = "retail";
                rec["member_phone"] = N(r.GetString("member_phone"));
                rec["pay_note"] = "";
                var items = new JArray();
                // Runs one extra query per sale on the page, so the cost grows with pageSize.
                // Items come in insertion order (si.id), and the LEFT JOIN to goods gives a null
                // category for a barcode with no goods row.
                foreach (Row it in db.Query("SELECT si.barcode, si.name, si.price, si.qty, si.subtotal, g.category FROM sale_items si LEFT JOIN goods g ON g.barcode = si.barcode WHERE si.order_no = ? ORDER BY si.id", r.GetString("order_no")))
                {
                    var item = new JObject();
                    item["order_id"] = oid;
                    item["product_id"] = N(it.GetString("barcode"));
                    item["product_name"] = N(it.GetString("name"));
                    item["quantity"] = it.GetDouble("qty");
                    item["price"] = it.GetDouble("price");
                    item["subtotal"] = it.GetDouble("subtotal");
                    item["category"] = N(it.GetString("category"));
                    item["is_package"] = 0;
                    items.Add(item);
                }
                rec["items"] = items;
                records.Add(rec);
            }
            var data = new JObject();
            data["records"] = records;
            data["total"] = total;
            data["summary"] = summary;
            return ApiResponse.Ok(data);
        }

        /// <summary>GET /api/reports/consumer/summary — per-member (groupBy=member) or per-store rollup.</summary>
        internal static ApiResponse ConsumerSummary(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            string groupBy = req.QueryParam("groupBy");
            // Only the exact trimmed text "member" selects the per-member shape. Any other value,
            // including "Member" or none at all, returns the single store row.
            bool byMember = "member".Equals(IsBlank(groupBy) ? "" : groupBy.Trim());

            var where = new StringBuilder();
            var args = new List<object>();
            MemberSalesWhere(where, args, from, to);

            ISqlDatabase db = ctx.Db.Db();
            string shop = ShopName(db);
            var orders = new List<Row>();
            // All matching sales are loaded into memory once and reused by whichever branch runs.
            // Each row carries the member's current name and balance from the LEFT JOIN.
            foreach (Row r in db.Query("SELECT s.member_phone, s.payable, s.discount, s.pay_method, s.pay_breakdown, s.points_earned, m.name AS member_name, m.balance AS member_balance FROM sales s LEFT JOIN members m ON m.phone = s.member_phone" + where, args.ToArray()))
                orders.Add(r);

            if (byMember)
            {
                var agg = new Dictionary<string, JObject>();
                foreach (Row r in orders)
                {
                    string mid = r.GetString("member_phone");
                    // Keyed by phone. The first sale seen for a member seeds the name and current
                    // balance; both come from that phone's members row and are the same on each of
                    // its sales.
                    if (!agg.TryGetValue(mid, out JObject row))
                    {
                        row = new JObject();
                        row["member_id"] = mid;
                        row["member_name"] = N(r.GetString("member_name"));
                        row["member_phone"] = mid;
                        row["order_count"] = 0L;
                        row["total_amount"] = 0.0;
                        row["total_discount"] = 0.0;
                        row["balance_pay_amount"] = 0.0;
                        row["total_points"] = 0.0;
                        row["current_balance"] = r.GetDouble("member_balance");
                        agg[mid] = row;
                    }
                    // The seeds above fix each field's type, so these (long) and (double) casts
                    // always read numbers. Each sale then adds its own payable, discount and
                    // points.
                    row["order_count"] = (long)row["order_count"] + 1;
                    row["total_amount"] = (double)row["total_amount"] + r.GetDouble("payable");
                    row["total_discount"] = (double)row["total_discount"] + r.GetDouble("discount");
                    row["total_points"] = (double)row["total_points"] + r.GetDouble("points_earned");
                    foreach (KeyValuePair<string, double> pm in PaySplit(r.GetString("pay_method"), r.GetString("pay_breakdown"), r.GetDouble("payable")))
                        if ("余额".Equals(pm.Key)) row["balance_pay_amount"] = (double)row["balance_pay_amount"] + pm.Value;
                }
                var rankedArr = new JArray();
                // Members are ranked by their unrounded total_amount, highest first, and only then
                // rounded, so rounding cannot reorder two near-equal members. current_balance is
                // passed through unrounded.
                foreach (JObject row in agg.Values.OrderByDescending(x => (double)x["total_amount"]))
                {
                    row["total_amount"] = Round2((double)row["total_amount"]);
                    row["total_discount"] = Round2((double)row["total_discount"]);
                    row["balance_pay_amount"] = Round2((double)row["balance_pay_amount"]);
                    row["total_points"] = Round2((double)row["total_points"]);
                    rankedArr.Add(row);
                }
                return ApiResponse.Ok(rankedArr);
            }

            // Whole-store header rollup.
            var summaryRow = new JObject();
            // The zero seeds mean that an empty range still returns one row, with order_count 0
            // and every amount 0.0.
            summaryRow["store_id"] = 0;
            summaryRow["store_name"] = shop;
            summaryRow["order_count"] = 0L; summaryRow["member_count"] = 0L;
            summaryRow["total_amount"] = 0.0; summaryRow["total_discount"] = 0.0;
            summaryRow["balance_pay_amount"] = 0.0; summaryRow["cash_amount"] = 0.0;
            summaryRow["wechat_amount"] = 0.0; summaryRow["alipay_amount"] = 0.0;
            summaryRow["total_points"] = 0.0;
            var members = new HashSet<string>();
            var buckets = new Dictionary<string, double>();
            foreach (Row r in orders)
            {
                summaryRow["order_count"] = (long)summaryRow["order_count"] + 1;
                // member_count is the number of distinct phones among the matching sales; the
                // HashSet ignores repeat purchases by the same member.
                members.Add(r.GetString("member_phone"));
                summaryRow["total_amount"] = (double)summaryRow["total_amount"] + r.GetDouble("payable");
                summaryRow["total_discount"] = (double)summaryRow["total_discount"] + r.GetDouble("discount");
                summaryRow["total_points"] = (double)summaryRow["total_points"] + r.GetDouble("points_earned");
                foreach (KeyValuePair<string, double> pm in PaySplit(r.GetString("pay_method"), r.GetString("pay_breakdown"), r.GetDouble("payable")))
                    BucketAdd(buckets, pm.Key, pm.Value);
            }
            summaryRow["member_count"] = (long)members.Count;
            summaryRow["total_amount"] = Round2((double)summaryRow["total_amount"]);
            summaryRow["total_discount"] = Round2((double)summaryRow["total_discount"]);
            summaryRow["total_points"] = Round2((double)summaryRow["total_points"]);
            // Only these four buckets are copied onto the row; card_amount is accumulated in
            // buckets but has no field here. A method with no sales gets 0 through TryGetValue's
            // default.
            foreach (string bucket in new string[] { "cash_amount", "wechat_amount", "alipay_amount", "balance_pay_amount" })
            {
                buckets.TryGetValue(bucket, out double v);
                summaryRow[bucket] = Round2(v);
            }
            return ApiResponse.Ok(new JArray { summaryRow });
        }

        /// <summary>GET /api/reports/balance-log — balance change history.</summary>
        internal static ApiResponse BalanceLog(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            string memberId = req.QueryParam("memberId");
            string changeType = req.QueryParam("changeType");
            int page = PageOf(req, "page", 1); int size = PageOf(req, "pageSize", 50);

            // Starting from 1=1 lets every optional filter, the date range included, be appended
            // with a leading AND.
            var where = new StringBuilder(" WHERE 1=1");
            var args = new List<object>();
            AppendDateRange(where, args, "r.create_time", from, to);
            if (!IsBlank(memberId)) { where.Append(" AND r.phone = ?"); args.Add(memberId.Trim()); }
            // changeType is compared exactly against the stored type text, for example "recharge"
            // or "refund".
            if (!IsBlank(changeType)) { where.Append(" AND r.type = ?"); args.Add(changeType.Trim()); }
            string whereSql = where.ToString();

            ISqlDatabase db = ctx.Db.Db();
            // The count needs no members join because none of this endpoint's filters refer to the
            // member table.
            object cntRaw = db.Scalar("SELECT COUNT(*) FROM recharges r" + whereSql, args.ToArray());
            long total = cntRaw == null ? 0L : Convert.ToInt64(cntRaw, CultureInfo.InvariantCulture);
            string shop = ShopName(db);

            var recs = new JArray();
            var ordArgs = new List<object>(args);
            ordArgs.Add(size);
            ordArgs.Add((page - 1) * size);
            foreach (Row r in db.Query("SELECT r.rowid AS id, r.phone, r.amount, r.bonus, r.pay_method, r.operator, r.create_time, r.type, m.name AS member_name FROM recharges r LEFT JOIN members m ON m.phone = r.phone" + whereSql + " ORDER BY r.create_time DESC, r.id DESC LIMIT ? OFFSET ?", ordArgs.ToArray()))
            {
                string type = r.GetString("type");
                double amount = r.GetDouble("amount"); double bonus = r.GetDouble("bonus");
                // A refund subtracts its amount and ignores any bonus; every other type adds
                // amount plus bonus. For example, a 100 recharge with a 20 bonus gives +120, and a
                // 50 refund gives -50.
                double change = "refund".Equals(type) ? -amount : amount + bonus;
                var rec = new JObject();
                rec["id"] = r.GetLong("id");
                rec["member_id"] = N(r.GetString("phone"));
                rec["member_name"] = N(r.GetString("member_name"));
                rec["member_phone"] = N(r.GetString("phone"));
                rec["change_amount"] = Round2(change);
                rec["change_type"] = N(type);
                // Fields this query has no column for are sent as explicit nulls. The balance
                // before and after each change is not derived here.
                rec["order_no"] = JValue.CreateNull();
                rec["remark"] = JValue.CreateNull();
                rec["balance_before"] = JValue.CreateNull();
                rec["balance_after"] = JValue.CreateNull();
                rec["pay_method"] = N(r.GetString("pay_method"));
                rec["operator_id"] = JValue.CreateNull();
                rec["operator_name"] = N(r.GetString("operator"));
                rec["store_id"] = 0;
                rec["store_name"] = shop;
                rec["created_at"] = N(r.GetString("create_time"));
                recs.Add(rec);
            }
            return ApiResponse.Ok(new JObject { ["records"] = recs, ["total"] = total });
        }

        /// <summary>One performance row per operator, pre-seeded with zeros.</summary>
        private static JObject PerfEntry(IDictionary<string, JObject> map, string op, string shopName)
        {
            // Creates an operator's row on first use, with every counter pre-seeded, so later
            // casts never meet a missing key and all rows share one key set. sp_id is always 0 and
            // sp_name is the raw operator text, so two spellings of one name become two rows.
            if (!map.TryGetValue(op, out JObject v))
            {
                v = new JObject();
                v["sp_id"] = 0;
                v["sp_name"] = op;
                v["store_id"] = 0;
                v["store_name"] = shopName;
                v["order_count"] = 0L; v["retail_count"] = 0L; v["times_card_count"] = 0L;
                v["refund_amount"] = 0.0; v["total_sales"] = 0.0;
                v["retail_amount"] = 0.0; v["times_card_amount"] = 0.0;
                v["cash_amount"] = 0.0; v["wechat_amount"] = 0.0; v["alipay_amount"] = 0.0;
                v["balance_pay_amount"] = 0.0; v["card_amount"] = 0.0; v["yeepay_amount"] = 0.0; v["mixed_amount"] = 0.0;
                v["recharge_count"] = 0L; v["recharge_amount"] = 0.0; v["usage_count"] = 0L; v["usage_amount"] = 0.0;
                map[op] = v;
            }
            return v;
        }

        private static void BucketAdd(JObject g, string method, double amount)
        {
            string k = BucketKeyOf(method);
            // Assumes the key already exists on g; BucketKeyOf only returns keys that PerfEntry
            // seeds, so the cast reads a number.
            g[k] = (double)g[k] + amount;
        }

        /// <summary>GET /api/reports/sales-performance — per-operator performance table.</summary>
        internal static ApiResponse SalesPerformance(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            ISqlDatabase db = ctx.Db.Db();
            string shop = ShopName(db);

            var groups = new Dictionary<string, JObject>();
            // Accumulators for activity with a blank operator: these amounts never reach an
            // operator row. orphanSales and orphanRecharge are reported in their own summary
            // fields, and refundTotal is folded into the summary refund total.
            double orphanSales = 0, orphanRecharge = 0, refundTotal = 0;
            var payBuckets = new Dictionary<string, double>(); // pay-method buckets of recharges without an operator

            // Retail order sales by operator — blank operator → orphan, else per-operator +
            // pay-method buckets + mixed flag.
            {
                var sql = new StringBuilder(" WHERE 1=1");
                var args = new List<object>();
                AppendDateRange(sql, args, "s.create_time", from, to);
                // This pass applies only the date range. The sales status is not tested, unlike
                // the retail report shapes, so a sale of any status counts toward its operator.
                foreach (Row r in db.Query("SELECT s.operator, s.payable, s.pay_method, s.pay_breakdown FROM sales s" + sql, args.ToArray()))
                {
                    string op = r.GetString("operator");
                    double amount = r.GetDouble("payable");
                    // Orphan sales only add to orphanSales: they create no operator row and are
                    // not split into pay-method buckets.
                    if (IsBlank(op)) { orphanSales += amount; continue; }
                    JObject g = PerfEntry(groups, op, shop);
                    g["order_count"] = (long)g["order_count"] + 1;
                    g["retail_count"] = (long)g["retail_count"] + 1;
                    g["total_sales"] = (double)g["total_sales"] + amount;
                    g["retail_amount"] = (double)g["retail_amount"] + amount;
                    // Example: a 50 sale split 30 cash and 20 balance adds 30 to cash_amount and
                    // 20 to balance_pay_amount. Because it has a breakdown, it also adds the full
                    // 50 to mixed_amount.
                    foreach (KeyValuePair<string, double> pm in PaySplit(r.GetString("pay_method"), r.GetString("pay_breakdown"), amount))
                        BucketAdd(g, pm.Key, pm.Value);
                    // A sale counts as mixed when it carries a non-blank breakdown.
                    if (!IsBlank(r.GetString("pay_breakdown")))
                        g["mixed_amount"] = (double)g["mixed_amount"] + amount;
                }
            }

            // Refund amounts by operator.
            {
                var sql = new StringBuilder(" WHERE 1=1");
                var args = new List<object>();
                AppendDateRange(sql, args, "create_time", from, to);
                foreach (Row r in db.Query("SELECT operator, amount FROM refunds" + sql, args.ToArray()))
                {
                    string op = r.GetString("operator");
                    double amount = r.GetDouble("amount");
                    // An operator with only refunds still gets a row, with zero sales, because
                    // PerfEntry is called here too.
                    if (IsBlank(op)) { refundTotal += amount; continue; }
                    JObject g = PerfEntry(groups, op, shop);
                    g["refund_amount"] = (double)g["refund_amount"] + amount;
                }
            }

            // Recharge (type='recharge') by operator — feeds recharge_count/recharge_amount
            // (deliberately NOT total_sales).
            {
                var sql = new StringBuilder(" WHERE r.type = 'recharge'");
                var args = new List<object>();
                AppendDateRange(sql, args, "r.create_time", from, to);
                // Only amount is read: a bonus stored on the recharge row is not part of
                // recharge_amount.
                foreach (Row r in db.Query("SELECT r.operator, r.amount, r.pay_method FROM recharges r" + sql, args.ToArray()))
                {
                    string op = r.GetString("operator");
                    double amount = r.GetDouble("amount");
                    // Unlike an orphan sale, an orphan recharge is also bucketed by its pay
                    // method, so the summary's pay-method totals include it.
                    if (IsBlank(op)) { orphanRecharge += amount; BucketAdd(payBuckets, r.GetString("pay_method"), amount); continue; }
                    JObject g = PerfEntry(groups, op, shop);
                    g["recharge_count"] = (long)g["recharge_count"] + 1;
                    g["recharge_amount"] = (double)g["recharge_amount"] + amount;
                    BucketAdd(g, r.GetString("pay_method"), amount);
                }
            }

            // Rank by total sales + recharge (ties keep insertion order).
            var rankedArr = new JArray();
            // total_performance is written after ranking and also adds usage_amount. No pass in
            // this handler writes usage_amount, so it stays at its 0 seed.
            foreach (JObject g in groups.Values.OrderByDescending(x => (double)x["total_sales"] + (double)x["recharge_amount"]))
            {
                g["total_performance"] = Round2((double)g["total_sales"] + (double)g["recharge_amount"] + (double)g["usage_amount"]);
                rankedArr.Add(g);
            }

            // Grand totals over every operator row, plus orphan refunds and orphan recharge buckets.
            var summary = new JObject();
            // tRefund starts from the orphan refund total, so the loop adds each operator's
            // refunds on top of it.
            double tSales = 0, tRetail = 0, tCard = 0, tRecharge = 0, tRefund = refundTotal, tUsage = 0;
            long tOrders = 0, tRetailCnt = 0, tRechargeCnt = 0, tTimesCnt = 0, tUsageCnt = 0;
            double tCash = 0, tWechat = 0, tAlipay = 0, tBalance = 0, tCardPay = 0, tYeepay = 0, tMixed = 0;
            foreach (JObject g in rankedArr)
            {
                tSales += (double)g["total_sales"]; tRetail += (double)g["retail_amount"]; tCard += (double)g["times_card_amount"];
                tRecharge += (double)g["recharge_amount"]; tRefund += (double)g["refund_amount"]; tUsage += (double)g["usage_amount"];
                tOrders += (long)g["order_count"]; tRetailCnt += (long)g["retail_count"]; tRechargeCnt += (long)g["recharge_count"]; tTimesCnt += (long)g["times_card_count"]; tUsageCnt += (long)g["usage_count"];
                tCash += (double)g["cash_amount"]; tWechat += (double)g["wechat_amount"]; tAlipay += (double)g["alipay_amount"];
                tBalance += (double)g["balance_pay_amount"]; tCardPay += (double)g["card_amount"]; tYeepay += (double)g["yeepay_amount"]; tMixed += (double)g["mixed_amount"];
            }
            // Folds in the pay buckets of orphan recharges. yeepay_amount and mixed_amount have no
            // orphan counterpart, so their totals are sums of operator rows only.
            payBuckets.TryGetValue("cash_amount", out double v); tCash += v;
            payBuckets.TryGetValue("wechat_amount", out v); tWechat += v;
            payBuckets.TryGetValue("alipay_amount", out v); tAlipay += v;
            payBuckets.TryGetValue("balance_pay_amount", out v); tBalance += v;
            payBuckets.TryGetValue("card_amount", out v); tCardPay += v;

            summary["total_sales"] = Round2(tSales); summary["retail_amount"] = Round2(tRetail); summary["times_card_amount"] = Round2(tCard);
            summary["recharge_amount"] = Round2(tRecharge); summary["refund_amount"] = Round2(tRefund); summary["usage_amount"] = Round2(tUsage);
            // The summary's performance is operator sales plus operator recharges. Orphan sales
            // and orphan recharges sit in their own fields below and are not part of total_sales
            // or recharge_amount.
            summary["total_performance"] = Round2(tSales + tRecharge);
            summary["cash_amount"] = Round2(tCash); summary["wechat_amount"] = Round2(tWechat); summary["alipay_amount"] = Round2(tAlipay);
            summary["balance_pay_amount"] = Round2(tBalance); summary["card_amount"] = Round2(tCardPay); summary["yeepay_amount"] = Round2(tYeepay); summary["mixed_amount"] = Round2(tMixed);
            summary["order_count"] = tOrders; summary["retail_count"] = tRetailCnt; summary["times_card_count"] = tTimesCnt;
            summary["recharge_count"] = tRechargeCnt; summary["usage_count"] = tUsageCnt;
            // Counts every operator row, including rows created only by a refund or a recharge.
            summary["salesman_count"] = rankedArr.Count;
            summary["orphan_sales"] = Round2(orphanSales);
            summary["orphan_recharge"] = Round2(orphanRecharge);

            return ApiResponse.Ok(new JObject { ["records"] = rankedArr, ["summary"] = summary });
        }

        private static int QueryInt(ApiRequest req, string name)
        {
            string raw = req.QueryParam(name);
            // Returns 0 for a missing, blank or non-integer value. Callers only filter when the
            // result is above 0, so 0 and negatives both mean "no supplier filter".
            return (!IsBlank(raw) && int.TryParse(raw.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int v)) ? v : 0;
        }

        /// <summary>A null/empty string becomes "", not null.</summary>
        private static string BlankToEmpty(string s) => string.IsNullOrEmpty(s) ? "" : s;

        /// <summary>
        /// The common WHERE clause + params behind every retail report shape: returned orders
        /// (已退货) are excluded; payMethod matches exactly OR as a space-delimited prefix;
        /// productId matches the barcode; category matches the product's category or a product
        /// without one; supplierId matches lines whose barcode was purchased from that supplier.
        /// </summary>
        private static void RetailWhere(ApiRequest req, StringBuilder where, List<object> args, DateTime? from, DateTime? to)
        {
            where.Append(" WHERE IFNULL(s.status,'完成') <> '已退货'");
            // IFNULL makes a null status count as completed, so sales with no status stay in the
            // report. Every placeholder here refers to s, si or g, so this helper only fits a
            // query built on RetailFrom.
            AppendDateRange(where, args, "s.create_time", from, to);

            string payMethod = req.QueryParam("payMethod");
            if (!IsBlank(payMethod)) { where.Append(" AND (s.pay_method = ? OR s.pay_method LIKE ?)"); args.Add(payMethod.Trim()); args.Add(payMethod.Trim() + " %"); }

            string productId = req.QueryParam("productId");
            // Filters sale lines rather than orders: with productId set, only lines of that
            // barcode survive, and an order's other lines drop out of the totals.
            if (!IsBlank(productId)) { where.Append(" AND si.barcode = ?"); args.Add(productId.Trim()); }

            string category = req.QueryParam("category");
            if (!IsBlank(category)) { where.Append(" AND (g.category IS NULL OR g.category = ?)"); args.Add(category.Trim()); }

            int supplierId = QueryInt(req, "supplierId");
            // The supplier test looks at the barcode's purchase history at any time, not within
            // the report's date range. Any one purchase from that supplier keeps every sale line
            // of that barcode.
            if (supplierId > 0) { where.Append(" AND EXISTS (SELECT 1 FROM purchase_items pi INNER JOIN purchase_orders po ON po.order_no = pi.order_no WHERE pi.barcode = si.barcode AND po.supplier_id = ?)"); args.Add(supplierId); }
        }

        // Shared FROM clause of every retail shape: sale_items per line joined to its header
        // (sales), the product (goods, LEFT JOIN — a retired product keeps its sale line) and
        // the member (members, LEFT JOIN).
        private const string RetailFrom = " FROM sale_items si INNER JOIN sales s ON s.order_no = si.order_no LEFT JOIN goods g ON g.barcode = si.barcode LEFT JOIN members m ON m.phone = s.member_phone";

        /// <summary>
        /// Per-sale line cost for profit — the sale line's own snapshot (sale_items.cost_price)
        /// first, falling back to the product's current cost; 0 is treated as unset.
        /// </summary>
        private const string RetailEffCost = "COALESCE(NULLIF(si.cost_price,0), NULLIF(g.cost_price,0), 0)";

        /// <summary>GET /api/reports/retail/by-store — single-store client ⇒ at most one store aggregate.</summary>
        internal static ApiResponse RetailStore(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            ISqlDatabase db = ctx.Db.Db();
            string shop = ShopName(db);
            var where = new StringBuilder();
            var args = new List<object>();
            RetailWhere(req, where, args, from, to);

            var data = new JArray();
            // Order header amounts counted once per order (not per line): the first item
            // row of each order carries it.
            string sql = "SELECT COUNT(DISTINCT t.order_no) AS orderCount, IFNULL(SUM(t.subtotal),0) AS totalAmount, IFNULL(SUM(t.qty),0) AS totalQuantity, IFNULL(SUM(CASE WHEN t.rn = 1 THEN t.discount ELSE 0 END),0) AS totalDiscount, IFNULL(SUM(t.qty * t.eff),0) AS totalCost FROM (SELECT s.order_no, s.discount, si.subtotal, si.qty, " + RetailEffCost + " AS eff, ROW_NUMBER() OVER(PARTITION BY s.order_no ORDER BY si.id) AS rn" + RetailFrom + where + ") t";
            // The inner query numbers each order's surviving lines by si.id, and only rn = 1
            // carries the order's header discount. Example: an order with three lines and a
            // discount of 6 adds 6, not 18. Since ROW_NUMBER is evaluated after WHERE, a filter
            // that drops the first line still leaves a line with rn = 1. Cost is qty times the
            // effective cost of each line.
            foreach (Row r in db.Query(sql, args.ToArray()))
            {
                long orderCount = r.GetLong("orderCount");
                // An aggregate without GROUP BY always returns one row, so an empty range comes
                // back as zeros. That row is skipped so the client gets an empty array.
                if (orderCount == 0 && r.GetDouble("totalAmount") == 0) continue; // nothing sold → no store row
                double amount = r.GetDouble("totalAmount"), cost = r.GetDouble("totalCost"), profit = amount - cost;
                var rec = new JObject();
                rec["storeId"] = 0;
                rec["storeName"] = shop;
                rec["orderCount"] = orderCount;
                rec["totalAmount"] = amount;
                rec["totalQuantity"] = r.GetDouble("totalQuantity");
                rec["totalDiscount"] = r.GetDouble("totalDiscount");
                rec["totalCost"] = cost;
                rec["totalProfit"] = profit;
                // Margin is profit over amount as a percentage. For example, amount 200 and cost
                // 150 give profit 50 and margin 25. A zero amount gives 0 instead of dividing, and
                // a cost above the amount gives a negative margin.
                rec["profitMargin"] = (amount != 0 ? Round2(profit / amount * 100) : 0.0);
                data.Add(rec);
            }
            return ApiResponse.Ok(data);
        }

        /// <summary>GET /api/reports/retail/by-product — one row per sold product (goods LEFT JOIN: a retired product falls back to si.name).</summary>
        internal static ApiResponse RetailProduct(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            ISqlDatabase db = ctx.Db.Db();
            var where = new StringBuilder();
            var args = new List<object>();
            RetailWhere(req, where, args, from, to);
            string keyword = req.QueryParam("keyword");
            // Appended after RetailWhere, so its four values follow RetailWhere's in args. It
            // matches the current goods name, barcode or short name, or the name stored on the
            // sale line; that last one is how products with no goods row can be found.
            if (!IsBlank(keyword)) { where.Append(" AND (g.name LIKE ? OR g.barcode LIKE ? OR g.short_name LIKE ? OR si.name LIKE ?)"); string pattern = "%" + keyword.Trim() + "%"; args.Add(pattern); args.Add(pattern); args.Add(pattern); args.Add(pattern); }

            var data = new JArray();
            // product_name prefers the current goods name, then the sale line's own name, then the
            // barcode. The discount attributed to a product is the header discount of the orders
            // whose first surviving line is that product, so a product that is never first in its
            // orders carries none.
            string sql = "SELECT t.barcode AS barcode, MAX(t.product_name) AS productName, MAX(t.category) AS categoryName, MAX(t.unit) AS unit, COUNT(DISTINCT t.order_no) AS orderCount, IFNULL(SUM(t.qty),0) AS totalQuantity, IFNULL(SUM(t.subtotal),0) AS totalAmount, IFNULL(SUM(CASE WHEN t.rn = 1 THEN t.discount ELSE 0 END),0) AS totalDiscount, IFNULL(SUM(t.qty * t.eff),0) AS totalCost FROM (SELECT si.barcode, s.order_no, s.discount, si.subtotal, si.qty, COALESCE(NULLIF(g.name,''), NULLIF(si.name,''), si.barcode) AS product_name, g.category, g.unit, " + RetailEffCost + " AS eff, ROW_NUMBER() OVER(PARTITION BY s.order_no ORDER BY si.id) AS rn" + RetailFrom + where + ") t GROUP BY t.barcode ORDER BY totalAmount DESC";
            foreach (Row r in db.Query(sql, args.ToArray()))
            {
                double amount = r.GetDouble("totalAmount"), qty = r.GetDouble("totalQuantity"), cost = r.GetDouble("totalCost"), profit = amount - cost;
                var rec = new JObject();
                rec["productId"] = r.GetString("barcode");
                rec["productName"] = r.GetString("productName");
                rec["barcode"] = r.GetString("barcode");
                rec["categoryId"] = 0;
                rec["categoryName"] = BlankToEmpty(r.GetString("categoryName"));
                rec["brandId"] = 0;
                rec["brandName"] = "";
                rec["unit"] = BlankToEmpty(r.GetString("unit"));
                rec["orderCount"] = r.GetLong("orderCount");
                rec["totalQuantity"] = qty;
                rec["totalAmount"] = amount;
                // Average selling price per unit: for example, an amount of 30 over a quantity of
                // 4 gives 7.5. A quantity of 0 or less gives 0.
                rec["avgPrice"] = qty > 0 ? amount / qty : 0.0;
                rec["totalDiscount"] = r.GetDouble("totalDiscount");
                rec["totalCost"] = cost;
                rec["totalProfit"] = profit;
                rec["profitMargin"] = (amount != 0 ? Round2(profit / amount * 100) : 0.0);
                data.Add(rec);
            }
            return ApiResponse.Ok(data);
        }

        /// <summary>GET /api/reports/retail/by-order — one row per sale order (flat header + item summary).</summary>
        internal static ApiResponse RetailOrder(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            ISqlDatabase db = ctx.Db.Db();
            string shop = ShopName(db);
            var where = new StringBuilder();
            var args = new List<object>();
            RetailWhere(req, where, args, from, to);
            string keyword = req.QueryParam("keyword");
            if (!IsBlank(keyword)) { where.Append(" AND s.order_no LIKE ?"); args.Add("%" + keyword.Trim() + "%"); }

            var data = new JArray();
            // Grouped by order_no, so orderCount is 1 on every row, and itemCount is the number of
            // sale lines that passed the filters. MAX picks each order's single header value, such
            // as operator, member name and pay method.
            string sql = "SELECT MAX(t.sale_id) AS orderId, t.order_no AS orderNo, MAX(t.create_time) AS create_time, MAX(t.operator) AS operatorName, MAX(t.member_name) AS memberName, MAX(t.pay_method) AS payMethod, COUNT(t.id) AS itemCount, COUNT(DISTINCT t.order_no) AS orderCount, IFNULL(SUM(t.qty),0) AS totalQuantity, IFNULL(SUM(CASE WHEN t.rn = 1 THEN t.discount ELSE 0 END),0) AS totalDiscount, IFNULL(SUM(t.subtotal),0) AS totalAmount, IFNULL(SUM(t.qty * t.eff),0) AS totalCost FROM (SELECT si.id, s.rowid AS sale_id, s.order_no, s.create_time, s.operator, s.pay_method, s.discount, IFNULL(m.name,'') AS member_name, si.subtotal, si.qty, " + RetailEffCost + " AS eff, ROW_NUMBER() OVER(PARTITION BY s.order_no ORDER BY si.id) AS rn" + RetailFrom + where + ") t GROUP BY t.order_no ORDER BY create_time DESC";
            foreach (Row r in db.Query(sql, args.ToArray()))
            {
                double amount = r.GetDouble("totalAmount"), qty = r.GetDouble("totalQuantity"), cost = r.GetDouble("totalCost"), profit = amount - cost;
                string t = r.GetString("create_time");
                var rec = new JObject();
                rec["orderId"] = r.GetLong("orderId");
                rec["orderNo"] = N(r.GetString("orderNo"));
                rec["storeName"] = shop;
                // The sale date is the first ten characters of create_time; a missing or shorter
                // value gives "".
                rec["saleDate"] = (t != null && t.Length >= 10 ? t.Substring(0, 10) : "");
                rec["operatorName"] = N(r.GetString("operatorName"));
                rec["memberName"] = BlankToEmpty(r.GetString("memberName"));
                rec["payMethod"] = N(r.GetString("payMethod"));
                rec["source"] = "pc";
                rec["itemCount"] = r.GetLong("itemCount");
                rec["giftCount"] = 0L; // POS has no gift flag on an order line
                rec["orderCount"] = r.GetLong("orderCount");
                rec["totalQuantity"] = qty;
                rec["totalDiscount"] = r.GetDouble("totalDiscount");
                rec["totalAmount"] = amount;
                rec["totalCost"] = cost;
                rec["totalProfit"] = profit;
                rec["profitMargin"] = (amount != 0 ? Round2(profit / amount * 100) : 0.0);
                data.Add(rec);
            }
            return ApiResponse.Ok(data);
        }

        /// <summary>GET /api/reports/retail/by-cashier — one row per operator; accountId is always 0 and amount duplicates totalAmount.</summary>
        internal static ApiResponse RetailCashier(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            ISqlDatabase db = ctx.Db.Db();
            string shop = ShopName(db);
            var where = new StringBuilder();
            var args = new List<object>();
            RetailWhere(req, where, args, from, to);

            var data = new JArray();
            // One row per distinct operator text; sales with a null operator are grouped together
            // and come back with a null cashierName.
            string sql = "SELECT t.operator AS cashierName, COUNT(DISTINCT t.order_no) AS orderCount, IFNULL(SUM(t.qty),0) AS quantity, IFNULL(SUM(t.subtotal),0) AS totalAmount, IFNULL(SUM(CASE WHEN t.rn = 1 THEN t.discount ELSE 0 END),0) AS totalDiscount, IFNULL(SUM(t.qty * t.eff),0) AS totalCost FROM (SELECT s.order_no, s.operator, s.discount, si.subtotal, si.qty, " + RetailEffCost + " AS eff, ROW_NUMBER() OVER(PARTITION BY s.order_no ORDER BY si.id) AS rn" + RetailFrom + where + ") t GROUP BY t.operator ORDER BY totalAmount DESC";
            foreach (Row r in db.Query(sql, args.ToArray()))
            {
                double amount = r.GetDouble("totalAmount"), cost = r.GetDouble("totalCost"), profit = amount - cost;
                var rec = new JObject();
                rec["storeName"] = shop;
                rec["accountId"] = 0;
                rec["cashierName"] = N(r.GetString("cashierName"));
                rec["orderCount"] = r.GetLong("orderCount");
                rec["quantity"] = r.GetDouble("quantity");
                rec["totalAmount"] = amount;
                rec["amount"] = amount;
                rec["totalDiscount"] = r.GetDouble("totalDiscount");
                rec["totalCost"] = cost;
                rec["totalProfit"] = profit;
                rec["profitMargin"] = (amount != 0 ? Round2(profit / amount * 100) : 0.0);
                data.Add(rec);
            }
            return ApiResponse.Ok(data);
        }

        /// <summary>GET /api/reports/retail/by-pay-method — grouped by the RAW pay_method string (NOT the breakdown-aware buckets the consumer/performance reports use).</summary>
        internal static ApiResponse RetailPayMethod(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            ISqlDatabase db = ctx.Db.Db();
            var where = new StringBuilder();
            var args = new List<object>();
            RetailWhere(req, where, args, from, to);
            string cashier = req.QueryParam("operator");
            // Appended after RetailWhere, so the operator value follows its args. This is an exact
            // match on the operator text after trimming.
            if (!IsBlank(cashier)) { where.Append(" AND s.operator = ?"); args.Add(cashier.Trim()); }

            var data = new JArray();
            // This shape computes no cost or profit. Grouping on the raw text means two spellings
            // of one method form two rows, and a mixed sale stays under its own label with its
            // full line subtotals.
            string sql = "SELECT t.pay_method AS payMethod, COUNT(DISTINCT t.order_no) AS orderCount, IFNULL(SUM(t.subtotal),0) AS totalAmount, IFNULL(SUM(t.qty),0) AS totalQuantity, IFNULL(SUM(CASE WHEN t.rn = 1 THEN t.discount ELSE 0 END),0) AS totalDiscount FROM (SELECT s.order_no, s.pay_method, s.discount, si.subtotal, si.qty, ROW_NUMBER() OVER(PARTITION BY s.order_no ORDER BY si.id) AS rn" + RetailFrom + where + ") t GROUP BY t.pay_method ORDER BY totalAmount DESC";
            foreach (Row r in db.Query(sql, args.ToArray()))
            {
                double amount = r.GetDouble("totalAmount");
                var rec = new JObject();
                rec["payMethod"] = N(r.GetString("payMethod"));
                rec["orderCount"] = r.GetLong("orderCount");
                rec["amount"] = amount;
                rec["totalAmount"] = amount;
                rec["totalQuantity"] = r.GetDouble("totalQuantity");
                rec["totalDiscount"] = r.GetDouble("totalDiscount");
                data.Add(rec);
            }
            return ApiResponse.Ok(data);
        }

        /// <summary>GET /api/reports/retail/by-date — substr(create_time,1,10) day bucket, newest first.</summary>
        internal static ApiResponse RetailDate(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            ISqlDatabase db = ctx.Db.Db();
            var where = new StringBuilder();
            var args = new List<object>();
            RetailWhere(req, where, args, from, to);

            var data = new JArray();
            // Each day bucket is the first ten characters of create_time, and rows sort by that
            // text, newest first.
            string sql = "SELECT t.sale_date AS saleDate, COUNT(DISTINCT t.order_no) AS orderCount, IFNULL(SUM(t.subtotal),0) AS totalAmount, IFNULL(SUM(t.qty),0) AS totalQuantity, IFNULL(SUM(CASE WHEN t.rn = 1 THEN t.discount ELSE 0 END),0) AS totalDiscount, IFNULL(SUM(t.qty * t.eff),0) AS totalCost FROM (SELECT substr(s.create_time,1,10) AS sale_date, s.order_no, s.discount, si.subtotal, si.qty, " + RetailEffCost + " AS eff, ROW_NUMBER() OVER(PARTITION BY s.order_no ORDER BY si.id) AS rn" + RetailFrom + where + ") t GROUP BY t.sale_date ORDER BY t.sale_date DESC";
            foreach (Row r in db.Query(sql, args.ToArray()))
            {
                double amount = r.GetDouble("totalAmount"), cost = r.GetDouble("totalCost"), profit = amount - cost;
                long orders = r.GetLong("orderCount");
                string d = r.GetString("saleDate");
                var rec = new JObject();
                rec["saleDate"] = N(d);
                rec["date"] = N(d);
                rec["orderCount"] = orders;
                rec["totalAmount"] = amount;
                rec["totalQuantity"] = r.GetDouble("totalQuantity");
                // Average order value for the day: for example, 300 over 4 orders gives 75. A day
                // with no orders gives 0.
                rec["avgOrderAmount"] = (orders > 0 ? amount / orders : 0.0);
                rec["totalDiscount"] = r.GetDouble("totalDiscount");
                rec["totalCost"] = cost;
                rec["totalProfit"] = profit;
                rec["profitMargin"] = (amount != 0 ? Round2(profit / amount * 100) : 0.0);
                data.Add(rec);
            }
            return ApiResponse.Ok(data);
        }

        /// <summary>
        /// Same half-up rule as Round2 at four decimals: 3.14159 becomes floor(31415.9 + 0.5) =
        /// 31416, which gives 3.1416. It is used for unit cost, where two decimals would lose
        /// precision.
        /// </summary>
        private static double Round4(double v) => Math.Floor(v * 10000.0 + 0.5) / 10000.0;

        /// <summary>GET /api/reports/wholesale/profit — no wholesale data in POS, always empty.</summary>
        internal static ApiResponse WholesaleProfit(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            // No wholesale-order table in POS — an empty array; filters are only validated.
            return ApiResponse.Ok(new JArray());
        }

        /// <summary>GET /api/reports/transfer/profit — no transfer data in POS either.</summary>
        internal static ApiResponse TransferProfit(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            // ParseRange still rejects malformed or reversed dates with an error; otherwise the
            // result is always an empty array.
            ParseRange(req, out DateTime? from, out DateTime? to);
            return ApiResponse.Ok(new JArray());
        }

        // ============== 采购统计（仓库聚合 / 商品 / 供应商）==============

        /// <summary>GET /api/reports/purchase/by-store — one aggregate row over every matching purchase order (client is single-store; no row when there are no orders).</summary>
        internal static ApiResponse PurchaseStore(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            string productId = req.QueryParam("productId");
            string categoryId = req.QueryParam("categoryId");
            int supplierId = QueryInt(req, "supplierId");

            var sql = new StringBuilder();
            var args = new List<object>();
            // The amount is computed as qty times in_price for each line. The LEFT JOIN keeps
            // orders with no lines, which count in orderCount and add 0 through COALESCE.
            sql.Append("SELECT COUNT(DISTINCT po.order_no) AS orderCount, ")
               .Append("COALESCE(SUM(pi.qty * pi.in_price), 0) AS totalAmount, ")
               .Append("COALESCE(SUM(pi.qty), 0) AS totalQuantity ")
               .Append("FROM purchase_orders po ")
               .Append("LEFT JOIN purchase_items pi ON pi.order_no = po.order_no ")
               .Append("WHERE 1 = 1");
            if (supplierId > 0) { sql.Append(" AND po.supplier_id = ?"); args.Add(supplierId); }
            // Independent EXISTS predicates: each filter narrows the orders on its own.
            if (!IsBlank(productId))
            {
                // Because the filter keeps whole orders, an order holding the chosen product and
                // other products contributes all of its lines. The other products' quantities and
                // amounts are therefore included in the totals.
                sql.Append(" AND EXISTS (SELECT 1 FROM purchase_items pi2 WHERE pi2.order_no = po.order_no AND pi2.barcode = ?)");
                args.Add(productId.Trim());
            }
            if (!IsBlank(categoryId))
            {
                sql.Append(" AND EXISTS (SELECT 1 FROM purchase_items pi2 INNER JOIN goods g2 ON g2.barcode = pi2.barcode WHERE pi2.order_no = po.order_no AND g2.category = ?)");
                args.Add(categoryId.Trim());
            }
            AppendDateRange(sql, args, "po.create_time", from, to);

            ISqlDatabase db = ctx.Db.Db();
            string shop = ShopName(db);
            var data = new JArray();
            foreach (Row r in db.Query(sql.ToString(), args.ToArray()))
            {
                long orderCount = r.GetLong("orderCount");
                // An aggregate without GROUP BY always returns one row; a zero orderCount means
                // nothing matched, and the empty array is returned.
                if (orderCount == 0) continue; // no purchase orders at all → empty
                var rec = new JObject();
                rec["storeId"] = 0;
                rec["storeName"] = shop;
                rec["orderCount"] = orderCount;
                rec["totalAmount"] = r.GetDouble("totalAmount");
                rec["totalQuantity"] = r.GetDouble("totalQuantity");
                data.Add(rec);
            }
            return ApiResponse.Ok(data);
        }

        /// <summary>
        /// GET /api/reports/purchase/by-product — purchase_items LEFT-joined to goods, net of
        /// purchase-return items for the same barcode. Rows without a goods name are skipped.
        /// </summary>
        internal static ApiResponse PurchaseProduct(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            string keyword = req.QueryParam("keyword");
            string productId = req.QueryParam("productId");
            string categoryId = req.QueryParam("categoryId");
            int supplierId = QueryInt(req, "supplierId");

            var sql = new StringBuilder();
            var args = new List<object>();
            // totalQuantity/totalAmount net out purchase-return items per product, keyed by barcode.
            sql.Append("SELECT pi.barcode AS productId, MAX(pi.name) AS productName, ")
               .Append("pi.barcode AS barcode, MAX(g.category) AS categoryName, MAX(g.unit) AS unit, ")
               .Append("IFNULL(MAX(po.supplier), '未指定') AS supplierName, ")
               .Append("COUNT(DISTINCT po.order_no) AS orderCount, ")
               .Append("COALESCE(SUM(pi.qty), 0) - IFNULL((SELECT SUM(pri.qty) FROM purchase_refund_items pri ")
               .Append("WHERE pri.barcode = pi.barcode), 0) AS totalQuantity, ")
               .Append("COALESCE(SUM(pi.amount), 0) - IFNULL((SELECT SUM(pri.amount) FROM purchase_refund_items pri ")
               .Append("WHERE pri.barcode = pi.barcode), 0) AS totalAmount, ")
               .Append("COALESCE(AVG(pi.in_price), 0) AS avgPrice ")
               .Append("FROM purchase_items pi ")
               .Append("INNER JOIN purchase_orders po ON po.order_no = pi.order_no ")
               .Append("LEFT JOIN goods g ON g.barcode = pi.barcode ")
               .Append("WHERE g.name IS NOT NULL AND g.name <> ''");
            // Filters here narrow the purchase lines themselves, unlike the order-level EXISTS
            // tests in the store and supplier shapes, so the totals cover only lines of the chosen
            // supplier, product or category.
            if (supplierId > 0) { sql.Append(" AND po.supplier_id = ?"); args.Add(supplierId); }
            if (!IsBlank(productId)) { sql.Append(" AND pi.barcode = ?"); args.Add(productId.Trim()); }
            if (!IsBlank(categoryId)) { sql.Append(" AND g.category = ?"); args.Add(categoryId.Trim()); }
            if (!IsBlank(keyword))
            {
                sql.Append(" AND (pi.name LIKE ? OR pi.barcode LIKE ? OR g.short_name LIKE ?)");
                string pattern = "%" + keyword.Trim() + "%";
                args.Add(pattern); args.Add(pattern); args.Add(pattern);
            }
            AppendDateRange(sql, args, "po.create_time", from, to);
            // Grouped by barcode only, so productName is MAX of the purchase line names.
            // supplierName is MAX of the supplier texts, so a product bought from several
            // suppliers shows one of them, or 未指定 when all are null. Rows sort by the amount net
            // of returns.
            sql.Append(" GROUP BY pi.barcode ORDER BY totalAmount DESC");

            ISqlDatabase db = ctx.Db.Db();
            var data = new JArray();
            foreach (Row r in db.Query(sql.ToString(), args.ToArray()))
            {
                var rec = new JObject();
                rec["productId"] = N(r.GetString("productId"));
                rec["productName"] = N(r.GetString("productName"));
                rec["barcode"] = N(r.GetString("barcode"));
                rec["categoryId"] = 0; // no category entity keyed by id
                rec["categoryName"] = N(r.GetString("categoryName"));
                rec["brandId"] = 0;
                rec["brandName"] = "";
                rec["unit"] = N(r.GetString("unit"));
                rec["supplierName"] = N(r.GetString("supplierName"));
                rec["orderCount"] = r.GetLong("orderCount");
                rec["totalQuantity"] = r.GetDouble("totalQuantity");
                rec["totalAmount"] = r.GetDouble("totalAmount");
                // This is a plain average of in_price over purchase lines, not weighted by
                // quantity: lines at 2 for 1 unit and 4 for 9 units give 3, not 3.8.
                rec["avgPrice"] = r.GetDouble("avgPrice");
                data.Add(rec);
            }
            return ApiResponse.Ok(data);
        }

        /// <summary>
        /// GET /api/reports/purchase/by-supplier — purchase_orders grouped by supplier_id AND
        /// supplier name (two orders sharing a name but differing ids are two suppliers);
        /// orders without a supplier name are skipped.
        /// </summary>
        internal static ApiResponse PurchaseSupplier(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            string productId = req.QueryParam("productId");
            string categoryId = req.QueryParam("categoryId");
            int supplierId = QueryInt(req, "supplierId");

            var sql = new StringBuilder();
            var args = new List<object>();
            sql.Append("SELECT po.supplier_id AS supplierId, po.supplier AS supplierName, ")
               .Append("COUNT(DISTINCT po.order_no) AS orderCount, ")
               .Append("COALESCE(SUM(pi.qty * pi.in_price), 0) AS totalAmount, ")
               .Append("COALESCE(SUM(pi.qty), 0) AS totalQuantity ")
               .Append("FROM purchase_orders po ")
               .Append("LEFT JOIN purchase_items pi ON pi.order_no = po.order_no ")
               .Append("WHERE po.supplier IS NOT NULL AND po.supplier <> ''");
            if (supplierId > 0) { sql.Append(" AND po.supplier_id = ?"); args.Add(supplierId); }
            if (!IsBlank(productId))
            {
                sql.Append(" AND EXISTS (SELECT 1 FROM purchase_items pi2 WHERE pi2.order_no = po.order_no AND pi2.barcode = ?)");
                args.Add(productId.Trim());
            }
            if (!IsBlank(categoryId))
            {
                sql.Append(" AND EXISTS (SELECT 1 FROM purchase_items pi2 INNER JOIN goods g2 ON g2.barcode = pi2.barcode WHERE pi2.order_no = po.order_no AND g2.category = ?)");
                args.Add(categoryId.Trim());
            }
            AppendDateRange(sql, args, "po.create_time", from, to);
            // Grouping on both id and name splits one supplier whose name text differs between
            // orders. Orders without lines still count in orderCount with zero amounts.
            sql.Append(" GROUP BY po.supplier_id, po.supplier ORDER BY totalAmount DESC");

            ISqlDatabase db = ctx.Db.Db();
            var data = new JArray();
            foreach (Row r in db.Query(sql.ToString(), args.ToArray()))
            {
                var rec = new JObject();
                rec["supplierId"] = r.GetLong("supplierId");
                rec["supplierName"] = N(r.GetString("supplierName"));
                rec["orderCount"] = r.GetLong("orderCount");
                rec["totalAmount"] = r.GetDouble("totalAmount");
                rec["totalQuantity"] = r.GetDouble("totalQuantity");
                data.Add(rec);
            }
            return ApiResponse.Ok(data);
        }

        // ============== 进销存报表 ==============

        /// <summary>
        /// keyword/categoryId/supplierId predicates over the goods alias <c>g</c> shared by every
        /// inventory-report shape. supplierId matches goods purchased at least once from that
        /// supplier, as a scalar EXISTS predicate.
        /// </summary>
        private static void InvGoodsWhere(ApiRequest req, StringBuilder sql, List<object> args)
        {
            // Every predicate starts with AND and refers to goods as g, so the caller's SQL must
            // already hold a WHERE and expose that alias. The same helper narrows both the
            // movement rows and the closing stock totals, so both cover the same goods.
            string keyword = req.QueryParam("keyword");
            if (!IsBlank(keyword))
            {
                sql.Append(" AND (g.name LIKE ? OR g.barcode LIKE ? OR g.short_name LIKE ?)");
                string pattern = "%" + keyword.Trim() + "%";
                args.Add(pattern); args.Add(pattern); args.Add(pattern);
            }
            string categoryId = req.QueryParam("categoryId");
            if (!IsBlank(categoryId)) { sql.Append(" AND g.category = ?"); args.Add(categoryId.Trim()); }
            int supplierId = QueryInt(req, "supplierId");
            if (supplierId > 0)
            {
                sql.Append(" AND EXISTS (SELECT 1 FROM purchase_items pi INNER JOIN purchase_orders po ON po.order_no = pi.order_no WHERE pi.barcode = g.barcode AND po.supplier_id = ?)");
                args.Add(supplierId);
            }
        }

        /// <summary>GET /api/reports/inventory/by-store — every stock movement row plus a store summary row.</summary>
        internal static ApiResponse InventoryStore(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            ISqlDatabase db = ctx.Db.Db();
            string shop = ShopName(db);

            // prevCost is the previous movement's cost_price for the same barcode (LAG).
            var moveSql = new StringBuilder();
            var moveArgs = new List<object>();
            // LAG runs in the subquery over the whole stock_flow table, before the goods and date
            // filters. The first movement inside the range therefore still gets the cost of the
            // movement just before it rather than null.
            moveSql.Append("SELECT t.barcode AS barcode, t.biz_type AS bizType, t.biz_no AS bizNo, ")
                .Append("t.qty AS qty, t.in_price AS inPrice, t.cost_price AS costPrice, ")
                .Append("t.amount AS amount, t.balance_qty AS balanceQty, ")
                .Append("t.create_time AS createTime, t.prev_cost AS prevCost, ")
                .Append("g.rowid AS productId, g.name AS productName, g.unit AS unit ")
                .Append("FROM (SELECT sf.id AS id, sf.barcode AS barcode, sf.biz_type AS biz_type, ")
                .Append("sf.biz_no AS biz_no, sf.qty AS qty, sf.in_price AS in_price, ")
                .Append("sf.cost_price AS cost_price, sf.amount AS amount, ")
                .Append("sf.balance_qty AS balance_qty, sf.create_time AS create_time, ")
                .Append("LAG(sf.cost_price) OVER (PARTITION BY sf.barcode ")
                .Append("ORDER BY sf.create_time, sf.id) AS prev_cost ")
                .Append("FROM stock_flow sf) t ")
                .Append("JOIN goods g ON g.barcode = t.barcode ")
                .Append("WHERE 1 = 1");
            // The inner JOIN to goods drops movements whose barcode has no goods row. The filters
            // then apply to the goods fields and to the movement time.
            InvGoodsWhere(req, moveSql, moveArgs);
            AppendDateRange(moveSql, moveArgs, "t.create_time", from, to);
            // Ascending time order matters: seenBarcodes below takes the first row per barcode as
            // that barcode's opening position.
            moveSql.Append(" ORDER BY t.create_time ASC, t.id ASC");

            var records = new JArray();
            var seenBarcodes = new HashSet<string>();
            double openingQtyTotal = 0, openingAmtTotal = 0, inQtyTotal = 0, inAmtTotal = 0, outQtyTotal = 0, outAmtTotal = 0;
            foreach (Row r in db.Query(moveSql.ToString(), moveArgs.ToArray()))
            {
                string barcode = r.GetString("barcode");
                double qty = r.GetDouble("qty");
                double balance = r.GetDouble("balanceQty");
                double costPrice = r.GetDouble("costPrice");
                bool hasPrev = !r.IsNull("prevCost");
                double prevCost = hasPrev ? r.GetDouble("prevCost") : 0;
                // The opening quantity is the stock before this movement. For example, a balance
                // of 8 after a movement of -2 means 10 were on hand before it.
                double openingQty = balance - qty;

                var rec = new JObject();
                rec["productId"] = r.GetLong("productId");
                rec["productName"] = N(r.GetString("productName"));
                rec["barcode"] = N(barcode);
                rec["unitName"] = N(r.GetString("unit"));
                rec["storeId"] = 0;
                rec["storeName"] = shop;
                string bizType = r.GetString("bizType");
                // A doc type containing the stocktake surplus or loss marker (盘盈/盘亏) is an
                // adjustment whatever its sign. Otherwise a negative quantity is outbound, and
                // zero or positive is inbound.
                rec["rowType"] = (bizType != null && (bizType.Contains("盘盈") || bizType.Contains("盘亏"))
                    ? "adjust" : (qty < 0 ? "outbound" : "inbound"));
                rec["docType"] = N(bizType);
                rec["docDate"] = N(r.GetString("createTime"));
                rec["docNo"] = N(r.GetString("bizNo"));
                rec["openingQty"] = openingQty;
                // The opening price is shown only when stock was on hand and a previous movement
                // exists. openingAmt uses prevCost 0 in that case, so the first movement ever
                // recorded for a barcode opens at 0.
                rec["openingPrice"] = (openingQty > 0 && hasPrev) ? (JToken)prevCost : JValue.CreateNull();
                double openingAmt = Round2(openingQty * prevCost);
                rec["openingAmt"] = openingAmt;

                double rowInQty = 0, rowInAmt = 0, rowOutQty = 0, rowOutAmt = 0;
                if (qty > 0)
                {
                    double inPrice = r.GetDouble("inPrice");
                    double amount = r.GetDouble("amount");
                    rowInQty = qty;
                    // A stored amount of 0 or less is shown as null and counted as 0 in the
                    // totals; the quantity is still counted.
                    rowInAmt = amount > 0 ? amount : 0;
                    rec["inQty"] = qty;
                    rec["inPrice"] = (inPrice > 0 ? (JToken)inPrice : JValue.CreateNull());
                    rec["inAmt"] = (amount > 0 ? (JToken)amount : JValue.CreateNull());
                    rec["outQty"] = JValue.CreateNull();
                    rec["outPrice"] = JValue.CreateNull();
                    rec["outAmt"] = JValue.CreateNull();
                }
                else if (qty < 0)
                {
                    double amount = r.GetDouble("amount");
                    rowOutQty = -qty;
                    rowOutAmt = amount > 0 ? amount : 0;
                    rec["inQty"] = JValue.CreateNull();
                    rec["inPrice"] = JValue.CreateNull();
                    rec["inAmt"] = JValue.CreateNull();
                    rec["outQty"] = -qty;
                    // The outbound price is this movement's own cost_price, while the inbound
                    // branch shows in_price.
                    rec["outPrice"] = (costPrice > 0 ? (JToken)costPrice : JValue.CreateNull());
                    rec["outAmt"] = (amount > 0 ? (JToken)amount : JValue.CreateNull());
                }
                else
                {
                    rec["inQty"] = JValue.CreateNull();
                    rec["inPrice"] = JValue.CreateNull();
                    rec["inAmt"] = JValue.CreateNull();
                    rec["outQty"] = JValue.CreateNull();
                    rec["outPrice"] = JValue.CreateNull();
                    rec["outAmt"] = JValue.CreateNull();
                }

                rec["closingQty"] = balance;
                // Closing values use the balance after the movement and its cost: a balance of 8
                // at cost 2.5 gives closingAmt 20. With no stock left the price is null, but the
                // amount is still computed.
                rec["closingPrice"] = (balance > 0 ? (JToken)costPrice : JValue.CreateNull());
                rec["closingAmt"] = Round2(balance * costPrice);
                records.Add(rec);

                // Opening totals take only each barcode's first row in the range. Example: barcode
                // A with movements opening at 10 and then at 8 adds 10, not 18. Inbound and
                // outbound totals add every row.
                if (seenBarcodes.Add(barcode))
                {
                    openingQtyTotal += openingQty;
                    openingAmtTotal += openingAmt;
                }
                inQtyTotal += rowInQty;
                inAmtTotal += rowInAmt;
                outQtyTotal += rowOutQty;
                outAmtTotal += rowOutAmt;
            }

            if (records.Count > 0)
            {
                // Closing totals come from the current stock of the matching enabled goods.
                var invSql = new StringBuilder();
                var invArgs = new List<object>();
                // Closing totals come from the goods table's current stock_qty and cost_price, not
                // from the last movement in the range. Disabled goods are left out even though
                // their movements appear above.
                invSql.Append("SELECT COALESCE(SUM(g.stock_qty), 0) AS stockQty, ")
                    .Append("COALESCE(SUM(g.stock_qty * g.cost_price), 0) AS stockAmount ")
                    .Append("FROM goods g WHERE g.disabled = 0");
                InvGoodsWhere(req, invSql, invArgs);
                double closingQtyTotal = 0, closingAmtTotal = 0;
                foreach (Row r in db.Query(invSql.ToString(), invArgs.ToArray()))
                {
                    closingQtyTotal = r.GetDouble("stockQty");
                    closingAmtTotal = r.GetDouble("stockAmount");
                }
                var summary = new JObject();
                summary["productId"] = 0L;
                summary["productName"] = "【" + shop + " 汇总】";
                summary["barcode"] = "";
                summary["unitName"] = "";
                summary["storeId"] = 0;
                summary["storeName"] = shop;
                summary["rowType"] = "store_summary";
                summary["openingQty"] = openingQtyTotal;
                summary["openingPrice"] = JValue.CreateNull();
                summary["openingAmt"] = Round2(openingAmtTotal);
                summary["inQty"] = inQtyTotal;
                summary["inPrice"] = JValue.CreateNull();
                summary["inAmt"] = Round2(inAmtTotal);
                summary["outQty"] = outQtyTotal;
                summary["outPrice"] = JValue.CreateNull();
                summary["outAmt"] = Round2(outAmtTotal);
                summary["closingQty"] = closingQtyTotal;
                summary["closingPrice"] = JValue.CreateNull();
                summary["closingAmt"] = Round2(closingAmtTotal);
                records.Add(summary);
            }

            return ApiResponse.Ok(records);
        }

        /// <summary>GET /api/reports/inventory/by-product — current stock per enabled product plus a store summary row.</summary>
        internal static ApiResponse InventoryProduct(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            // The dates are only validated: this shape reports current stock, so the range does
            // not change any value.
            ParseRange(req, out DateTime? from, out DateTime? to);
            ISqlDatabase db = ctx.Db.Db();
            string shop = ShopName(db);

            var goodsSql = new StringBuilder();
            var goodsArgs = new List<object>();
            goodsSql.Append("SELECT g.rowid AS id, g.name AS productName, g.barcode AS barcode, ")
                .Append("g.unit AS unitName, COALESCE(g.stock_qty, 0) AS stock, ")
                .Append("COALESCE(g.cost_price, 0) AS costPrice ")
                .Append("FROM goods g WHERE g.disabled = 0");
            InvGoodsWhere(req, goodsSql, goodsArgs);
            // Sorting by name and then by rowid keeps the order stable for goods that share a
            // name.
            goodsSql.Append(" ORDER BY g.name, g.rowid");

            var records = new JArray();
            double stockTotal = 0, stockAmountTotal = 0;
            foreach (Row r in db.Query(goodsSql.ToString(), goodsArgs.ToArray()))
            {
                double stock = r.GetDouble("stock");
                double costPrice = r.GetDouble("costPrice");
                double amount = stock * costPrice;
                stockTotal += stock;
                stockAmountTotal += amount;
                var rec = new JObject();
                rec["id"] = r.GetLong("id");
                rec["storeId"] = 0;
                rec["storeName"] = shop;
                rec["productName"] = N(r.GetString("productName"));
                rec["barcode"] = N(r.GetString("barcode"));
                rec["unitName"] = N(r.GetString("unitName"));
                rec["stock"] = Round2(stock);
                // Unit cost is kept to four decimals while stock and amount use two. Amounts are
                // computed from the unrounded values and only rounded on output.
                rec["costPrice"] = Round4(costPrice);
                rec["stockAmount"] = Round2(amount);
                records.Add(rec);
            }

            // The summary row is appended even when no goods match, so an empty filter returns a
            // single summary row with zero totals.
            var summary = new JObject();
            summary["id"] = 0L;
            summary["storeId"] = 0;
            summary["storeName"] = shop;
            summary["productName"] = "【" + shop + " 汇总】";
            summary["barcode"] = "";
            summary["unitName"] = "";
            summary["rowType"] = "store_summary";
            summary["stock"] = Round2(stockTotal);
            summary["costPrice"] = 0.0;
            summary["stockAmount"] = Round2(stockAmountTotal);
            records.Add(summary);
            return ApiResponse.Ok(records);
        }

        /// <summary>GET /api/reports/stocktake/diff — stocktake differences per order (group=order) or per line.</summary>
        internal static ApiResponse StocktakeDiff(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_REPORT");
            ParseRange(req, out DateTime? from, out DateTime? to);
            string group = req.QueryParam("group");
            // Only the exact trimmed text "order" selects the per-check-order shape; any other
            // value returns one row per checked line.
            bool byOrder = "order".Equals(IsBlank(group) ? "" : group.Trim());
            string keyword = req.QueryParam("keyword");
            ISqlDatabase db = ctx.Db.Db();
            string shop = ShopName(db);
            var records = new JArray();
            if (byOrder)
            {
                // Book quantity vs actual quantity vs the stored diff column, summed per check order.
                var sql = new StringBuilder();
                var args = new List<object>();
                // The INNER JOIN leaves out check orders with no items. Each group adds the book
                // quantity, the counted quantity and the stored diff column separately, so
                // diffTotal is the sum of stored diffs, not actualTotal minus systemTotal.
                sql.Append("SELECT o.rowid AS orderId, o.check_no AS documentNo, ")
                    .Append("o.create_time AS createdAt, COUNT(ci.id) AS itemCount, ")
                    .Append("COALESCE(SUM(ci.book_qty), 0) AS systemTotal, ")
                    .Append("COALESCE(SUM(ci.actual_qty), 0) AS actualTotal, ")
                    .Append("COALESCE(SUM(ci.diff), 0) AS diffTotal ")
                    .Append("FROM check_orders o ")
                    .Append("INNER JOIN check_items ci ON ci.check_no = o.check_no ")
                    .Append("WHERE 1 = 1");
                if (!IsBlank(keyword)) { sql.Append(" AND o.check_no LIKE ?"); args.Add("%" + keyword.Trim() + "%"); }
                AppendDateRange(sql, args, "o.create_time", from, to);
                sql.Append(" GROUP BY o.check_no ORDER BY o.create_time DESC");
                foreach (Row r in db.Query(sql.ToString(), args.ToArray()))
                {
                    var rec = new JObject();
                    rec["orderId"] = r.GetLong("orderId");
                    rec["documentNo"] = N(r.GetString("documentNo"));
                    rec["createdAt"] = N(r.GetString("createdAt"));
                    rec["storeId"] = 0;
                    rec["storeName"] = shop;
                    rec["stocktakeType"] = "";
                    // Convert.ToInt32(double) rounds to the nearest integer, with ties going to
                    // the even one: 2.5 gives 2 and 3.5 gives 4. Per-order totals lose any
                    // fraction here, while the line shape below keeps doubles.
                    rec["itemCount"] = Convert.ToInt32(r.GetDouble("itemCount"));
                    rec["systemTotal"] = Convert.ToInt32(r.GetDouble("systemTotal"));
                    rec["actualTotal"] = Convert.ToInt32(r.GetDouble("actualTotal"));
                    rec["diffTotal"] = Convert.ToInt32(r.GetDouble("diffTotal"));
                    records.Add(rec);
                }
            }
            else
            {
                var sql = new StringBuilder();
                var args = new List<object>();
                sql.Append("SELECT ci.id AS id, ci.barcode AS barcode, ci.name AS productName, ")
                    .Append("g.unit AS unit, ci.book_qty AS systemQty, ci.actual_qty AS actualQty, ")
                    .Append("ci.diff AS diffQty, o.rowid AS orderId, o.check_no AS documentNo, ")
                    .Append("o.create_time AS createdAt ")
                    .Append("FROM check_items ci ")
                    .Append("INNER JOIN check_orders o ON o.check_no = ci.check_no ")
                    .Append("LEFT JOIN goods g ON g.barcode = ci.barcode ")
                    .Append("WHERE 1 = 1");
                // In line mode the keyword matches the item name stored on the check line, while
                // in order mode it matches the check number.
                if (!IsBlank(keyword)) { sql.Append(" AND ci.name LIKE ?"); args.Add("%" + keyword.Trim() + "%"); }
                AppendDateRange(sql, args, "o.create_time", from, to);
                sql.Append(" ORDER BY o.create_time DESC, ci.id ASC");
                foreach (Row r in db.Query(sql.ToString(), args.ToArray()))
                {
                    var rec = new JObject();
                    rec["orderId"] = r.GetLong("orderId");
                    rec["documentNo"] = N(r.GetString("documentNo"));
                    rec["createdAt"] = N(r.GetString("createdAt"));
                    rec["storeId"] = 0;
                    rec["storeName"] = shop;
                    rec["stocktakeType"] = "";
                    rec["productName"] = N(r.GetString("productName"));
                    rec["barcode"] = N(r.GetString("barcode"));
                    rec["unit"] = N(r.GetString("unit"));
                    rec["systemQty"] = r.GetDouble("systemQty");
                    rec["actualQty"] = r.GetDouble("actualQty");
                    rec["diffQty"] = r.GetDouble("diffQty");
                    records.Add(rec);
                }
            }
            return ApiResponse.Ok(records);
        }

        /// <summary>POST /api/log/retail-report — append one line to data/retail_report_frontend.log (rotated to .1 past 2 MB).</summary>
        internal static ApiResponse LogRetailReport(ApiRequest req, ApiContext ctx)
        {
            // This endpoint asks only for a logged-in caller, not the BACK_REPORT permission the
            // report handlers check.
            ApiServer.RequireLogin(req, ctx);
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "retail_report_frontend.log");
            // Each entry is one line: a local-time stamp with milliseconds, then the request body
            // serialised without indentation, so a multi-line body still fits on one line.
            string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "] "
                + req.Body.ToString(Formatting.None) + "\n";
            // The static lock serialises rotation and appending across concurrent requests in this
            // process, so two requests cannot both move the file or interleave writes.
            lock (RrFrontendLogLock)
            {
                try
                {
                    var info = new FileInfo(file);
                    // Rotation happens only once the file is larger than 2097152 bytes, checked
                    // before the append. Only one backup is kept: the old .1 file is deleted and
                    // the current file takes its place.
                    if (info.Exists && info.Length > 2097152L)
                    {
                        string rotated = file + ".1";
                        try { File.Delete(rotated); } catch (Exception) { }
                        File.Move(file, rotated);
                    }
                }
                catch (Exception) { }
                // Any failure during rotation is swallowed and the append still runs. An exception
                // from the append itself is not caught here.
                File.AppendAllText(file, line);
            }
            return ApiResponse.Ok(new JObject { ["success"] = true });
        }

        /// <summary>
        /// Unlike ParseRange, an unparsable date here simply becomes null instead of raising an
        /// error, and start and end are not checked against each other.
        /// </summary>
        private static void BodyDateRange(ApiRequest req, out DateTime? from, out DateTime? to)
        {
            from = null; to = null;
            string s = req.BodyString("startDate");
            if (!IsBlank(s)) from = DateText.Parse(s);
            string e = req.BodyString("endDate");
            if (!IsBlank(e)) to = DateText.Parse(e);
        }

        /// <summary>
        /// POST /api/log/debug-retail-summary — diagnostics for the retail report: echoes the
        /// body parameters, order/item statistics for the date range, and the by-product report
        /// result for the same filters.
        /// </summary>
        internal static ApiResponse DebugRetailSummary(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            BodyDateRange(req, out DateTime? from, out DateTime? to);
            string startStr = BlankToEmpty(req.BodyString("startDate"));
            string endStr = BlankToEmpty(req.BodyString("endDate"));
            // The (int) cast truncates toward zero, so 3.9 gives 3. storeId and brandId are only
            // echoed back in parameters and filter nothing.
            int storeId = (int)req.BodyDouble("storeId", 0);
            int brandId = (int)req.BodyDouble("brandId", 0);
            int supplierId = (int)req.BodyDouble("supplierId", 0);
            JToken categoryTok = req.Body["categoryId"];
            // A string categoryId is kept as text for the by-product replay. A numeric categoryId
            // is only echoed in parameters.
            bool categorySupplied = categoryTok != null && categoryTok.Type == JTokenType.String;
            string categorySuppliedStr = categorySupplied ? categoryTok.Value<string>() : null;
            ISqlDatabase db = ctx.Db.Db();

            var result = new JObject();
            var parameters = new JObject();
            parameters["startDate"] = startStr;
            parameters["endDate"] = endStr;
            parameters["storeId"] = storeId;
            // Echoes 0 when categoryId came as a string, otherwise its numeric value truncated to
            // int.
            parameters["categoryId"] = categorySupplied ? 0 : (int)req.BodyDouble("categoryId", 0);
            parameters["brandId"] = brandId;
            parameters["supplierId"] = supplierId;
            result["parameters"] = parameters;

            var dateClause = new StringBuilder();
            var dateParams = new List<object>();
            // The date clause and its values are built once and reused by each statistics query
            // below; each of those queries contains only these placeholders, so one args list fits
            // them all.
            AppendDateRange(dateClause, dateParams, "s.create_time", from, to);

            var ordersStats = new JArray();
            // An aggregate without GROUP BY returns one row. success_orders counts sales whose
            // status is not 已退货, with a null status counted as completed, just as RetailWhere
            // treats it.
            foreach (Row r in db.Query("SELECT COUNT(*) AS total_orders, COUNT(*) AS retail_orders, COUNT(CASE WHEN IFNULL(s.status,'完成') <> '已退货' THEN 1 END) AS success_orders FROM sales s WHERE 1 = 1" + dateClause, dateParams.ToArray()))
            {
                var row = new JObject();
                row["total_orders"] = r.GetLong("total_orders");
                row["retail_orders"] = r.GetLong("retail_orders");
                row["success_orders"] = r.GetLong("success_orders");
                ordersStats.Add(row);
            }
            result["ordersStats"] = ordersStats;

            var payStatusStats = new JArray();
            foreach (Row r in db.Query("SELECT IFNULL(s.status,'完成') AS pay_status, COUNT(*) AS count FROM sales s WHERE 1 = 1" + dateClause + " GROUP BY pay_status ORDER BY count DESC", dateParams.ToArray()))
            {
                var row = new JObject();
                row["pay_status"] = r.GetString("pay_status");
                row["count"] = r.GetLong("count");
                payStatusStats.Add(row);
            }
            result["payStatusStats"] = payStatusStats;

            var recentOrders = new JArray();
            // Lists at most the 100 newest sales in the range, with a null status shown as 完成.
            foreach (Row r in db.Query("SELECT s.order_no AS id, IFNULL(s.status,'完成') AS pay_status, 'retail' AS order_type, s.create_time AS created_at FROM sales s WHERE 1 = 1" + dateClause + " ORDER BY s.create_time DESC LIMIT 100", dateParams.ToArray()))
            {
                var row = new JObject();
                row["id"] = r.GetString("id");
                row["pay_status"] = r.GetString("pay_status");
                row["order_type"] = r.GetString("order_type");
                row["created_at"] = r.GetString("created_at");
                recentOrders.Add(row);
            }
            result["recentOrders"] = recentOrders;

            var itemStats = new JArray();
            // Counts sale lines whose order falls in the range, and the distinct barcodes among
            // them; no status filter applies here.
            foreach (Row r in db.Query("SELECT COUNT(*) AS total_items, COUNT(*) AS retail_items, COUNT(DISTINCT si.barcode) AS distinct_products FROM sale_items si INNER JOIN sales s ON s.order_no = si.order_no WHERE 1 = 1" + dateClause, dateParams.ToArray()))
            {
                var row = new JObject();
                row["total_items"] = r.GetLong("total_items");
                row["retail_items"] = r.GetLong("retail_items");
                row["distinct_products"] = r.GetLong("distinct_products");
                itemStats.Add(row);
            }
            result["orderItemsStats"] = itemStats;

            // Replays the by-product handler with a synthesized query map instead of
            // duplicating its SQL here.
            var qm = new Dictionary<string, string>();
            // Dates are re-formatted from the parsed values, so a body date that failed to parse
            // is dropped and the replay runs without that bound.
            if (from != null) qm["startDate"] = from.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (to != null) qm["endDate"] = to.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Stored under "category" because that is the key RetailWhere reads; the supplier id
            // is passed as invariant text so QueryInt can parse it back.
            if (!IsBlank(categorySuppliedStr)) qm["category"] = categorySuppliedStr;
            if (supplierId > 0) qm["supplierId"] = supplierId.ToString(CultureInfo.InvariantCulture);
            // The synthetic GET carries the caller's token, remote IP and headers, so
            // RetailProduct's own BACK_REPORT check runs against this caller. Its Data is used
            // when it is a JArray; otherwise an empty array is used.
            JArray retailSummary = RetailProduct(new ApiRequest("GET", "/api/reports/retail/product", qm,
                new JObject(), req.Token, req.RemoteIp, req.Headers), ctx).Data as JArray ?? new JArray();
            result["retailSummary"] = retailSummary;
            result["retailSummaryCount"] = retailSummary.Count;

            var allProducts = new JArray();
            // DISTINCT covers the barcode and name pair, so one barcode sold under two names
            // appears twice.
            foreach (Row r in db.Query("SELECT DISTINCT si.barcode AS product_id, si.name AS product_name FROM sale_items si INNER JOIN sales s ON s.order_no = si.order_no WHERE 1 = 1" + dateClause + " ORDER BY si.name", dateParams.ToArray()))
            {
                var row = new JObject();
                row["product_id"] = r.GetString("product_id");
                row["product_name"] = r.GetString("product_name");
                allProducts.Add(row);
            }
            result["allProductsInOrderItems"] = allProducts;
            result["allProductsCount"] = allProducts.Count;
            return ApiResponse.Ok(result);
        }

        /// <summary>
        /// One static lock object serves every LogRetailReport call. It is created with the type,
        /// so it exists before the first request arrives.
        /// </summary>
        private static readonly object RrFrontendLogLock = new object();
    }
}
