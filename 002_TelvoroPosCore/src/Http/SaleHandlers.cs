/*
 * Handles the HTTP endpoints for checkout, hung (held) orders, the sales list, order detail,
 * reprint, refund against an order, and refund without an order. Checkout prices each cart line
 * from the goods, unit, spec and addon tables and checks permissions, points-exchange rules and
 * the payment split. In one InTransaction block it then deducts stock, moves member balance and
 * points, and writes the sales and sale_items rows. Quantities and prices are stored in base
 * units. SaleReceiptJson and the refund code convert them to the chosen display unit with
 * unit_factor. Refund reads refund_items through RowRefundedMap to limit each row and calls the
 * external payment refund last inside its transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Common;
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>销售：结算 / 挂单 / 流水 / 重打 / 退货。</summary>
    internal static class SaleHandlers
    {
        /// <summary>
        /// Working state for one cart line while Checkout runs. Price, OrigPrice and MemberPrice
        /// are per chosen display unit and Qty is in that unit. They are divided or multiplied by
        /// UnitFactor only when sale_items and price_change_flow rows are written.
        /// </summary>
        private sealed class CheckoutLine
        {
            public string Barcode;
            public string Name;
            public double Price;
            public double OrigPrice;
            public double MemberPrice;
            public double Qty;
            public bool IsWeight;
            public double Cost;                 // 商品进价快照（毛利用）
            public bool IsCombo;                // 套餐行（barcode=COMBO:<id>）
            public long ComboId;
            public bool IsGift;
            public bool IsExchange;             // 积分兑换行（金额为0，扣积分）
            public double ExchangePoints;       // 每份商品所需积分（来自 rules.param2）
            public string BaseName;                                // 商品基础名（不含规格/加料/单位）
            public string SpecName;                                // 规格名（无规格时 null）
            public List<string> Addons;                            // 加料名列表（保序，无加料时 null）
            public string Unit;                                    // 显示单位（选用单位或商品基础单位）
            public string UnitName;                                // 选用单位（未选用时 null）
            /// <summary>
            /// Defaults to 1, so combo lines and lines sold in the goods' own unit pass through the
            /// base-unit conversions unchanged.
            /// </summary>
            public double UnitFactor = 1;
        }

        /// <summary>
        /// Working state for one returned line in Refund and OrderlessRefund. Price, Qty and Cost
        /// are kept in base units so restocking uses them directly. RefundAmt is money after
        /// apportioning, and the JSON response converts back to display units with UnitFactor.
        /// </summary>
        private sealed class RefundLine
        {
            public string Barcode;
            public string Name;
            public double Price;                // 基础单位单价
            public double Qty;                  // 基础单位数量
            public double Cost;
            public double RefundAmt;
            public string UnitName;
            public long ItemId;                 // 订单行 id（0 表示按条码定位）
            public bool IsExchange;
            public double ExchangePoints;
            public double PointsBack;           // 本次回补的兑换积分
            /// <summary>
            /// Defaults to 1, so dividing by it for the response never divides by zero.
            /// </summary>
            public double UnitFactor = 1;
        }

        /// <summary>
        /// Copies per-line display details (base name, spec, addons, unit) onto the receipt rows,
        /// matched by position. SaleReceiptJson reads sale_items ORDER BY id, and Checkout inserted
        /// them in the order of lines. These fields are not stored in sale_items, so only the
        /// checkout receipt and the print jobs queued from it carry them.
        /// </summary>
        private static void AttachCupFields(JObject receipt, List<CheckoutLine> lines)
        {
            JArray items = receipt["items"] as JArray;
            // When the counts differ the rows cannot be paired by index, so nothing is attached
            // and the receipt is left as read from the database.
            if (items == null || items.Count != lines.Count) return;
            for (int i = 0; i < lines.Count; i++)
            {
                JObject row = items[i] as JObject;
                if (row == null) continue;
                CheckoutLine ln = lines[i];
                if (!string.IsNullOrEmpty(ln.BaseName)) row["baseName"] = ln.BaseName;
                if (!string.IsNullOrEmpty(ln.SpecName)) row["spec"] = ln.SpecName;
                if (ln.Addons != null && ln.Addons.Count > 0) row["addons"] = new JArray(ln.Addons.ToArray());
                if (!string.IsNullOrEmpty(ln.Unit)) row["unit"] = ln.Unit;
            }
        }

        // ---- 工具 ----

        internal static double Round2(double v) { return Math.Floor(v * 100 + 0.5) / 100; }

        /// <summary>
        /// Rounds half up at four decimals, like Round2 at two, by flooring v*10000+0.5. Used for
        /// quantities and base-unit prices. For example 0.00005 becomes floor(0.5+0.5)/10000 =
        /// 0.0001.
        /// </summary>
        internal static double Round4(double v) { return Math.Floor(v * 10000 + 0.5) / 10000; }

        /// <summary>折扣文字：95 → "95折"，90 → "9折"，84.5 → "84.5折"。
        /// 不在 (0,100) 区间时返回 null，调用方不生成会员权益说明。</summary>
        internal static string DiscountText(double d)
        {
            if (d <= 0 || d >= 100) return null;
            long r = (long)Math.Round(d);
            // The 1e-9 tolerance absorbs floating noise, so a stored 89.9999999999 is treated as
            // the integer 90 and shown as "9折" rather than with decimals.
            if (Math.Abs(d - r) > 1e-9)                      // 非整数折扣如 84.5
                return d.ToString("0.##", CultureInfo.InvariantCulture) + "折";
            return (r % 10 == 0 ? (r / 10).ToString(CultureInfo.InvariantCulture) : r.ToString(CultureInfo.InvariantCulture)) + "折";
        }

        /// <summary>
        /// A line counts as price-changed when its deal price differs from the original price and
        /// is not the member price (or no member price exists). With orig 10 and member 8, a price
        /// of 8 is not a change but 7 is. Gift lines priced 0 with an original price above 0 also
        /// count as changed.
        /// </summary>
        private static bool PriceChanged(CheckoutLine line)
        {
            if (Math.Abs(line.Price - line.OrigPrice) <= 1e-9) return false;
            return line.MemberPrice <= 0 || Math.Abs(line.Price - line.MemberPrice) > 1e-9;
        }

        /// <summary>
        /// Reads a numeric setting from the config table. Returns def when the key is missing, the
        /// value is null, or the trimmed text does not parse as an invariant-culture number.
        /// </summary>
        private static double ConfigDouble(ApiContext ctx, string key, double def)
        {
            Row r = ctx.Db.Db().Query("SELECT value FROM config WHERE key = ?", key).First();
            if (r == null || r.GetString("value") == null) return def;
            double v;
            return double.TryParse(r.GetString("value").Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) ? v : def;
        }

        /// <summary>allow_negative_stock=1 时允许负库存销售。</summary>
        internal static bool NegativeStockAllowed(ApiContext ctx)
        {
            // Only the exact value 1 enables it. A missing key, any other number, or unparseable
            // text leaves negative stock disallowed.
            return ConfigDouble(ctx, "allow_negative_stock", 0) == 1;
        }

        internal static string RoundMode(ApiContext ctx)
        {
            // ConfigValue returns an empty string when round_mode is unset, and RoundOff.Normalize
            // receives that value.
            return RoundOff.Normalize(ConfigValue(ctx.Db.Db(), "round_mode"));
        }

        internal static bool RoundBalanceOn(ApiContext ctx)
        {
            // Balance rounding is on unless the setting is exactly "0", so an unset key counts as
            // on.
            return !"0".Equals(ConfigValue(ctx.Db.Db(), "round_balance"));
        }

        /// <summary>
        /// Builds the order number from the local clock to the millisecond. While a sales row
        /// already has that number, it steps forward 1 ms and tries again. Checkout calls it inside
        /// its transaction, just before inserting the sales row with the returned number.
        /// </summary>
        internal static string NextSaleOrderNo(ApiContext ctx)
        {
            // XS + yyyyMMddHHmmssfff；重号时顺延 1 毫秒
            DateTime t = DateTime.Now;
            string no = "XS" + t.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            while (ctx.Db.Db().Scalar("SELECT order_no FROM sales WHERE order_no = ?", no) != null)
            {
                t = t.AddMilliseconds(1);
                no = "XS" + t.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            }
            return no;
        }

        internal static string NextPickupNo(ApiContext ctx)
        {
            // Reads the running pickup counter (missing or unparseable counts as 0), adds one and
            // writes it back. The counter is never reset here: 41 yields "0042" and 12345 yields
            // "12345".
            long n = (long)ConfigDouble(ctx, "pickup_seq", 0) + 1;
            // 由结算调用方的 InTransaction 保护，不另开事务
            ctx.Db.Db().Exec(
                "INSERT OR REPLACE INTO config(key, value) VALUES('pickup_seq', ?)",
                n.ToString(CultureInfo.InvariantCulture));
            return n.ToString(CultureInfo.InvariantCulture).PadLeft(4, '0');  // 取单号至少 4 位
        }

        /// <summary>
        /// Returns null for null, blank or non-numeric text, so the caller can tell an absent
        /// parameter from a real 0.
        /// </summary>
        private static double? ParseDoubleOrNull(string s)
        {
            if (s == null || s.Trim().Length == 0) return null;
            double v;
            return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : (double?)null;
        }

        /// <summary>积分比例：按第一条启用的 points_rate 规则（param1 金额/元，param2 积分）。</summary>
        private static double PointsByRule(ApiContext ctx, double payable)
        {
            // Only the lowest-id enabled points_rate rule is used. Points are whole multiples of
            // param1 in payable times param2. For example param1 10, param2 1 and payable 57.8
            // give floor(5.78)*1 = 5 points. A missing rule, param1 ≤ 0 or a negative or
            // unparseable param2 gives 0.
            Row r = ctx.Db.Db().Query(
                "SELECT param1, param2 FROM rules WHERE rule_type = 'points_rate' AND enabled = 1 ORDER BY id LIMIT 1").First();
            if (r == null) return 0;
            double? p1 = ParseDoubleOrNull(r.GetString("param1"));
            double? p2 = ParseDoubleOrNull(r.GetString("param2"));
            if (p1.HasValue && p1.Value > 0 && p2.HasValue && p2.Value >= 0)
                return Math.Floor(payable / p1.Value) * p2.Value;
            return 0;
        }

        /// <summary>
        /// Writes an explicit JSON null for a null string, so the key still appears in the output.
        /// </summary>
        private static JToken N(string s) { return s == null ? (JToken)JValue.CreateNull() : s; }

        /// <summary>
        /// Formats the skipped-barcode list for the refund audit text, for example "[A, B]".
        /// </summary>
        private static string ListText(List<string> list) { return "[" + string.Join(", ", list) + "]"; }

        /// <summary>读取 config 表的字符串值（未配置时返回空串）。</summary>
        private static string ConfigValue(ISqlDatabase db, string key)
        {
            // Returns the trimmed text of the value. A missing key yields "", which the receipt
            // and rounding helpers treat as "not configured" or "on".
            object v = db.Scalar("SELECT value FROM config WHERE key = ?", key);
            return v == null ? "" : v.ToString().Trim();
        }

        /// <summary>向小票 JSON 注入门店头尾信息与显示开关：
        /// 未配置的字符串键不输出，开关类以 "0"→false / 其他→true 处理；
        /// receipt_width 为 "80" 时输出 "80"，其他值一律按 "58"。</summary>
        internal static void ApplyReceiptConfig(ISqlDatabase db, JObject o)
        {
            string shopName = ConfigValue(db, "shop_name");
            if (shopName.Length > 0) o["shopName"] = shopName;
            string shopAddress = ConfigValue(db, "shop_address");
            if (shopAddress.Length > 0) o["shopAddress"] = shopAddress;
            string shopPhone = ConfigValue(db, "shop_phone");
            if (shopPhone.Length > 0) o["shopPhone"] = shopPhone;
            string footer = ConfigValue(db, "footer_text");
            if (footer.Length > 0) o["footerText"] = footer;
            o["width"] = "80".Equals(ConfigValue(db, "receipt_width")) ? "80" : "58";
            o["showTime"] = !"0".Equals(ConfigValue(db, "receipt_show_time"));
            o["showOperator"] = !"0".Equals(ConfigValue(db, "receipt_show_operator"));
            o["showMember"] = !"0".Equals(ConfigValue(db, "receipt_show_member"));
            o["showDiscount"] = !"0".Equals(ConfigValue(db, "receipt_show_discount"));
            o["showPayMethod"] = !"0".Equals(ConfigValue(db, "receipt_show_paymethod"));
        }

        // ---- 小票 / 详情 JSON ----

        internal static JObject SaleReceiptJson(ISqlDatabase db, string orderNo)
        {
            // Loads the sales header by order number and expects it to exist. Detail and Reprint
            // check for it first, and Checkout calls this only after its insert. Money fields come
            // straight from the row, while item prices and quantities are converted to display
            // units below.
            Row s = db.Query("SELECT * FROM sales WHERE order_no = ?", orderNo).First();
            JObject o = new JObject();
            o["orderNo"] = s.GetString("order_no");
            string pickup = s.GetString("pickup_no");
            if (pickup != null && pickup.Length > 0) o["pickupNo"] = pickup;
            o["total"] = s.GetDouble("total");
            o["discount"] = s.GetDouble("discount");
            o["payable"] = s.GetDouble("payable");
            // 原价合计 / 会员优惠金额 / 会员权益说明
            o["origTotal"] = s.GetDouble("orig_total");
            o["memberCut"] = s.GetDouble("member_cut");
            string benefit = s.GetString("member_benefit");
            o["memberBenefit"] = benefit == null ? "" : benefit;
            o["payMethod"] = s.GetString("pay_method");
            o["memberPhone"] = N(s.GetString("member_phone"));
            o["pointsEarned"] = s.GetDouble("points_earned");
            o["pointsPaid"] = s.GetDouble("points_paid");
            o["operator"] = s.GetString("operator");
            o["status"] = s.GetString("status");
            o["createTime"] = s.GetString("create_time");
            // Adds shop header and footer text plus the display switches, so every receipt built
            // here carries the current settings rather than those at sale time.
            ApplyReceiptConfig(db, o);
            JArray items = new JArray();
            foreach (Row it in db.Query("SELECT * FROM sale_items WHERE order_no = ? ORDER BY id", orderNo))
            {
                JObject m = new JObject();
                m["barcode"] = it.GetString("barcode");
                m["name"] = it.GetString("name");
                m["itemId"] = it.GetLong("id");   // 退货按明细行退，同条码多行能区分
                // A missing or non-positive unit_factor falls back to 1, which also keeps the
                // later division by unitFactor in SaleDetailJson away from zero.
                double ef = it.GetDouble("unit_factor");
                if (ef <= 0) ef = 1;
                // Stored prices are per base unit. Multiplying by the factor gives the
                // display-unit price: a stored 2.5 with factor 12 shows 30, and a stored qty of 24
                // shows 2.
                m["price"] = Round4(it.GetDouble("price") * ef);             // 显示单位单价（存库为基础单位单价）
                m["origPrice"] = Round4(it.GetDouble("orig_price") * ef);    // 改价行显示原价
                m["qty"] = Round4(it.GetDouble("qty") / ef);                 // 显示单位数量
                m["unitFactor"] = ef;
                string uName = it.GetString("unit_name");
                if (uName != null && uName.Length > 0) m["unitName"] = uName;
                m["isWeight"] = it.GetBoolean("is_weight");
                // The subtotal was computed at checkout from display price × display qty and is
                // returned as stored, not recomputed from the converted fields.
                m["subtotal"] = it.GetDouble("subtotal");
                m["isGift"] = it.GetBoolean("is_gift");                       // 详情/挂单恢复需带赠品标志
                m["isExchange"] = it.GetBoolean("is_exchange");               // 兑换标识
                m["exchangePoints"] = it.GetDouble("exchange_points");
                items.Add(m);
            }
            o["items"] = items;
            return o;
        }

        // ---- 退货 合计与校验 ----

        private static double RefundedQtyOf(ISqlDatabase db, string orderNo, string barcode, string unitName = null)
        {
            // Sums refunded base quantity for one barcode on an order. With unitName, only rows of
            // that unit match, and a NULL unit is compared as ''. Refund passes the unit for its
            // per-unit limit; the all-refunded check omits it and sums every unit.
            object v = unitName == null
                ? db.Scalar("SELECT COALESCE(SUM(qty), 0) FROM refund_items WHERE order_no = ? AND barcode = ?",
                    orderNo, barcode)
                : db.Scalar("SELECT COALESCE(SUM(qty), 0) FROM refund_items WHERE order_no = ? AND barcode = ? AND COALESCE(unit_name,'') = ?",
                    orderNo, barcode, unitName);
            return v == null ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        /// <summary>单据级已退金额合计（无单退货 order_no 为空，不在此累计）。</summary>
        private static double RefundedAmountOf(ISqlDatabase db, string orderNo)
        {
            // Orderless refunds store order_no as "", so they never add to a real order's refunded
            // amount.
            object v = db.Scalar("SELECT COALESCE(SUM(amount), 0) FROM refunds WHERE order_no = ?", orderNo);
            return v == null ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }

        /// <summary>订单已退货行：订单行 id -> 已退数量（优先按 item_id 记账；无 item_id 的历史数据按条码+单位分摊）。</summary>
        private static Dictionary<long, double> RowRefundedMap(ISqlDatabase db, string orderNo)
        {
            // Builds row id → refunded base quantity in two passes. Refunds recorded with an
            // item_id above 0 map directly. Refunds with item_id ≤ 0, which Refund writes as 0
            // when a line was located by barcode, are then spread over that order's rows of the
            // same barcode+unit in id order. Rows whose item_id is NULL match neither query.
            Dictionary<long, double> map = new Dictionary<long, double>();
            foreach (Row r in db.Query(
                "SELECT item_id, SUM(qty) AS q FROM refund_items WHERE order_no = ? AND item_id > 0 GROUP BY item_id",
                orderNo))
            {
                map[r.GetLong("item_id")] = r.GetDouble("q");
            }
            // 历史兜底：无订单行 id 的退货按 条码+单位 依次分摊到订单行
            Dictionary<string, double> legacy = new Dictionary<string, double>();
            foreach (Row r in db.Query(
                "SELECT barcode, COALESCE(unit_name,'') AS un, SUM(qty) AS q FROM refund_items WHERE order_no = ? AND item_id IS NOT NULL AND item_id <= 0 GROUP BY barcode, COALESCE(unit_name,'')",
                orderNo))
            {
                legacy[r.GetString("barcode") + "|" + r.GetString("un")] = r.GetDouble("q");
            }
            // Example: 5 units were refunded by barcode, and the order has row 1 (qty 3) and row 2
            // (qty 4) with no direct refunds. Row 1 is filled to 3 and row 2 gets the remaining 2.
            if (legacy.Count > 0)
            {
                foreach (Row s in db.Query(
                    "SELECT id, barcode, COALESCE(unit_name,'') AS un, qty FROM sale_items WHERE order_no = ? ORDER BY id",
                    orderNo))
                {
                    long id = s.GetLong("id");
                    string key = s.GetString("barcode") + "|" + s.GetString("un");
                    double lq;
                    if (!legacy.TryGetValue(key, out lq) || lq <= 0) continue;
                    double already;
                    map.TryGetValue(id, out already);
                    // Spreads only into what a row still has after its direct refunds, so one row
                    // never shows more refunded than it sold.
                    double lineRefundable = Math.Max(0, Round4(s.GetDouble("qty") - already));
                    double use = Math.Min(lq, lineRefundable);
                    if (use <= 0) continue;
                    map[id] = Round4(already + use);
                    // Whatever is left after the last matching row is not recorded on any row.
                    legacy[key] = Round4(lq - use);
                }
            }
            return map;
        }

        /// <summary>该订单行已退数量（基础单位）。</summary>
        private static double RowRefundedOf(Dictionary<long, double> map, long itemId)
        {
            // A null map or an unknown row id reads as nothing refunded.
            double r;
            return map != null && map.TryGetValue(itemId, out r) ? r : 0;
        }

        /// <summary>行金额按比例压到 cap 之内（最后一行吸收尾差）。cap 为 0 时全部为 0。</summary>
        private static double[] ShrinkRefundLines(double[] lineAmounts, double cap)
        {
            // Scales line amounts so they sum to cap, rounding each to cents and giving the last
            // line the remainder. With amounts 30 and 20 and cap 40, the first becomes 30*40/50 =
            // 24 and the last 40-24 = 16. When the total already fits, the input array itself is
            // returned.
            double[] shrunk = new double[lineAmounts.Length];
            double lineTotal = 0;
            foreach (double v in lineAmounts) lineTotal += v;
            if (cap <= 0 || lineTotal <= 0) return shrunk;
            if (lineTotal <= cap + 1e-9) return lineAmounts;
            double acc = 0;
            for (int i = 0; i < lineAmounts.Length; i++)
            {
                if (i == lineAmounts.Length - 1) { shrunk[i] = Round2(cap - acc); }
                else { shrunk[i] = Round2(lineAmounts[i] * cap / lineTotal); acc += shrunk[i]; }
            }
            return shrunk;
        }

        // 销售详情：小票主体 + 每行已退/可退数量（显示单位）
        private static JObject SaleDetailJson(ISqlDatabase db, string orderNo)
        {
            // Adds per-row refunded and refundable quantities, in display units, to the receipt
            // JSON. It converts the base-unit refunded amount from RowRefundedMap with the row's
            // factor. For example, with factor 12, displayed qty 2 and 12 base units refunded, the
            // row shows refunded 1 and refundable 1.
            JObject o = SaleReceiptJson(db, orderNo);
            JArray items = (JArray)o["items"];
            Dictionary<long, double> refundedMap = RowRefundedMap(db, orderNo);
            foreach (JObject it in items)
            {
                long itemId = (long)it["itemId"];
                double uf = (double)it["unitFactor"];
                double refundedBase = Round4(RowRefundedOf(refundedMap, itemId));
                double refunded = Round4(refundedBase / uf);
                double qty = (double)it["qty"];
                it["refundedQty"] = refunded;
                it["refundableQty"] = Math.Max(0, Round4(qty - refunded));
            }
            // The refunded money is summed over every refunds row for this order number, including
            // amounts reduced by the payable cap.
            o["refundedAmount"] = Round2(RefundedAmountOf(db, orderNo));
            return o;
        }

        // ---- 退货入库 ----

        private static void RestockNoTx(ApiContext ctx, string barcode, double qty, double inPrice,
            string bizType, string bizNo, string operatorName, string now)
        {
            // Adds returned goods back to stock and recomputes the moving-average cost. For
            // example, stock 10 at cost 5 plus 2 returned at 6 gives (50+12)/12 = 5.1667. When old
            // stock is zero or negative the incoming price becomes the cost. It opens no
            // transaction of its own, so callers run it inside theirs.
            Row g = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode).First();
            // Callers look the goods up first and skip deleted ones, so this NotFound only fires
            // if the row disappears in between.
            if (g == null) throw ApiException.NotFound("未找到商品: " + barcode);
            double oldStock = g.GetDouble("stock_qty");
            double costPrice = g.GetDouble("cost_price");
            double balance = oldStock + qty;
            double newCost = oldStock <= 0
                ? inPrice
                : Round4((oldStock * costPrice + qty * inPrice) / balance);
            ctx.Db.Db().Exec("UPDATE goods SET stock_qty = ?, cost_price = ? WHERE barcode = ?",
                balance, newCost, barcode);
            ctx.Db.Db().Exec(
                "INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                barcode, bizType, bizNo, qty, inPrice, newCost, Round2(qty * inPrice), balance, operatorName, now);
        }

        // ---- 结算 POST /api/sale/checkout ----

        public static ApiResponse Checkout(ApiRequest req, ApiContext ctx)
        {
            // The session returned by the POS_OPEN check is used later for the price-change and
            // points-exchange permissions and as the operator name on every row written.
            TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            var items = req.Body["items"];
            if (items == null || items.Type != JTokenType.Array || ((JArray)items).Count == 0)
                throw ApiException.BadRequest("结算明细不能为空");
            // The whole-order discount is an amount, not a rate. It is validated against the
            // computed total further down.
            double discount = req.BodyDouble("discount", 0);
            if (discount < 0) throw ApiException.BadRequest("优惠不能为负数");

            // 支付明细：payments 数组优先，缺省再看单 payMethod
            List<string> payMethods = new List<string>();
            List<double> payAmounts = new List<double>();
            var payments = req.Body["payments"];
            // A non-empty payments array switches to split payment. Each entry needs a method and
            // a positive amount, and their sum must later equal payable exactly to the cent.
            // Otherwise the single payMethod is used and its amount is filled with payable once
            // payable is known.
            bool usingPayments = payments != null && payments.Type == JTokenType.Array && ((JArray)payments).Count > 0;
            if (usingPayments)
            {
                foreach (var pe in (JArray)payments)
                {
                    if (pe.Type != JTokenType.Object) throw ApiException.BadRequest("支付明细格式错误");
                    JObject po = (JObject)pe;
                    var pm = po["method"];
                    string method = pm == null || pm.Type == JTokenType.Null ? "" : pm.Value<string>().Trim();
                    if (method.Length == 0) throw ApiException.BadRequest("支付方式不能为空");
                    var pa = po["amount"];
                    double amount = pa == null || pa.Type == JTokenType.Null ? 0 : pa.Value<double>();
                    if (amount <= 0) throw ApiException.BadRequest("支付金额必须大于0: " + method);
                    // Points exchange (积分兑换) and member balance (余额) are accepted without a
                    // pay_methods row. Any other name must be an enabled row in that table.
                    if (!"积分兑换".Equals(method) && !"余额".Equals(method)
                        && ctx.Db.Db().Query("SELECT * FROM pay_methods WHERE name = ? AND enabled = 1", method).First() == null)
                        throw ApiException.BadRequest("不支持的支付方式: " + method + "（请在「系统设置 → 支付方式」里添加或启用）");
                    payMethods.Add(method);
                    payAmounts.Add(Round2(amount));
                }
            }
            else
            {
                string pay = req.BodyString("payMethod");
                if (pay == null || pay.Trim().Length == 0) throw ApiException.BadRequest("支付方式不能为空");
                pay = pay.Trim();
                if (!"积分兑换".Equals(pay) && !"余额".Equals(pay)
                    && ctx.Db.Db().Query("SELECT * FROM pay_methods WHERE name = ? AND enabled = 1", pay).First() == null)
                    throw ApiException.BadRequest("不支持的支付方式: " + pay + "（请在「系统设置 → 支付方式」里添加或启用）");
                payMethods.Add(pay);
                payAmounts.Add(0);   // 0 表示待计算（=payable）
            }

            string memberPhone = req.BodyString("memberPhone");
            // A blank phone becomes null, so the sale is treated as a non-member sale everywhere
            // below.
            if (memberPhone != null && memberPhone.Trim().Length == 0) memberPhone = null;
            string lkOrderId = req.BodyString("lkOrderId");           // 拉卡拉交易号（仅拉卡拉收款单带；留作退货原路退回）
            if (lkOrderId != null && lkOrderId.Trim().Length == 0) lkOrderId = null;
            // The trimmed external payment transaction id is stored on the sales row. Refund reads
            // it back to send the external refund for that payment.
            if (lkOrderId != null) lkOrderId = lkOrderId.Trim();

            // 会员等级 → 全单折扣 + "会员价"标记：循环外预取一次
            bool memberUsesPrices = false;
            // A discount of 100 means no member discount. memberBenefit stays null for non-members
            // and for categories with no usable benefit.
            double memberDiscount = 100;
            string memberBenefit = null;
            if (memberPhone != null)
            {
                Row mm = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", memberPhone).First();
                if (mm == null) throw ApiException.NotFound("未找到会员: " + memberPhone);
                string cat = mm.GetString("category");
                // A member with no category, or with a category name missing from
                // member_categories, gets no member price or discount but still earns points and
                // may pay by balance.
                if (cat != null && cat.Trim().Length > 0)
                {
                    Row mc = ctx.Db.Db().Query("SELECT * FROM member_categories WHERE name = ?", cat).First();
                    if (mc != null)
                    {
                        memberUsesPrices = mc.GetBoolean("use_member_price");
                        memberDiscount = mc.GetDouble("discount");
                        // The benefit text is either "会员价" or "会员" plus the discount text. It
                        // stays null when DiscountText rejects a discount outside (0,100).
                        if (memberUsesPrices) memberBenefit = "会员价";
                        else { string dt = DiscountText(memberDiscount); memberBenefit = dt == null ? null : ("会员" + dt); }
                    }
                }
            }
            List<CheckoutLine> lines = new List<CheckoutLine>();
            foreach (var item in (JArray)items)
            {
                if (item.Type != JTokenType.Object) throw ApiException.BadRequest("结算明细格式错误");
                JObject o = (JObject)item;
                CheckoutLine l = new CheckoutLine();
                // Missing or null barcode, price and qty read as "" and 0, which the checks below
                // then reject. The client's price is the deal price unless a rule below overrides
                // it.
                l.Barcode = o["barcode"] == null || o["barcode"].Type == JTokenType.Null ? "" : o["barcode"].Value<string>().Trim();
                l.Price = o["price"] == null || o["price"].Type == JTokenType.Null ? 0 : o["price"].Value<double>();
                l.Qty = o["qty"] == null || o["qty"].Type == JTokenType.Null ? 0 : o["qty"].Value<double>();
                // 只认 JSON bool
                l.IsGift = o["gift"] != null && o["gift"].Type == JTokenType.Boolean
                    && o["gift"].Value<bool>();
                l.IsExchange = o["exchange"] != null && o["exchange"].Type == JTokenType.Boolean
                    && o["exchange"].Value<bool>();
                // A line cannot be both gift and exchange, because each forces the price to 0 but
                // they are counted differently in totals and points.
                if (l.IsExchange && l.IsGift) throw ApiException.BadRequest("同一行不能既是赠品又是积分兑换: " + l.Barcode);
                if (l.Barcode.Length == 0) throw ApiException.BadRequest("结算明细条码不能为空");
                if (l.Price < 0) throw ApiException.BadRequest("成交价不能为负数: " + l.Barcode);
                if (l.Qty <= 0) throw ApiException.BadRequest("数量必须大于0: " + l.Barcode);
                // Combo lines ignore the client's price and use the combo's own price, or 0 for a
                // gift. They get no member price, so only gifts can count as price-changed. Stock
                // and cost for their component goods are handled inside the transaction.
                if (l.Barcode.StartsWith("COMBO:", StringComparison.Ordinal))
                {
                    if (l.IsExchange) throw ApiException.BadRequest("套餐不支持积分兑换: " + l.Barcode);

                    // 套餐行：barcode = "COMBO:<id>"
                    string comboIdStr = l.Barcode.Substring(6);
                    long cid;
                    if (!long.TryParse(comboIdStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out cid))
                        throw ApiException.BadRequest("套餐编号无效: " + comboIdStr);
                    Row combo = ctx.Db.Db().Query("SELECT * FROM combos WHERE id = ?", cid).First();
                    if (combo == null) throw ApiException.NotFound("套餐不存在: " + comboIdStr);
                    if (!combo.GetBoolean("enabled"))
                        throw ApiException.BadRequest("套餐已停用: " + combo.GetString("name"));
                    l.IsCombo = true;
                    l.ComboId = cid;
                    l.Name = combo.GetString("name");
                    l.OrigPrice = combo.GetDouble("price");
                    l.Price = l.IsGift ? 0 : l.OrigPrice;
                    // memberPrice 留 0；Cost 在事务内汇总套餐子商品进价（factor × cost_price）
                    lines.Add(l);
                    continue;
                }
                Row g = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", l.Barcode).First();
                if (g == null) throw ApiException.NotFound("未找到商品: " + l.Barcode);
                if (g.GetBoolean("disabled")) throw ApiException.BadRequest("商品已停用: " + g.GetString("name"));
                string defUnit = g.GetString("unit");
                // 选用单位 → factor + 单位售价；单位行未写价格时按基础价 × factor 兜底
                var _un = o["unitName"];
                string unitName = _un == null || _un.Type == JTokenType.Null ? "" : _un.Value<string>().Trim();
                double factor = 1;
                double unitBasePrice = g.GetDouble("sale_price");
                double unitBaseMemberPrice = g.GetDouble("member_price");
                // A unit name equal to the goods' own unit counts as no unit choice, so factor
                // stays 1 and base prices apply.
                bool usingUnit = unitName.Length > 0 && !unitName.Equals(defUnit == null ? "" : defUnit, StringComparison.Ordinal);
                if (usingUnit)
                {
                    Row gu = ctx.Db.Db().Query("SELECT * FROM goods_unit WHERE barcode = ? AND unit_name = ?", l.Barcode, unitName).First();
                    if (gu == null) throw ApiException.BadRequest("该商品未设置单位「" + unitName + "」: " + g.GetString("name"));
                    factor = gu.GetDouble("factor");
                    // When the unit row has no price, the base price × factor is used. For example
                    // a base price of 2.5 with factor 12 gives 30 for the unit.
                    unitBasePrice = gu.IsNull("sale_price") ? Round2(g.GetDouble("sale_price") * factor) : gu.GetDouble("sale_price");
                    unitBaseMemberPrice = gu.IsNull("member_price") ? Round2(g.GetDouble("member_price") * factor) : gu.GetDouble("member_price");
                    l.UnitName = unitName;
                    l.UnitFactor = factor;
                }
                l.Name = g.GetString("name");
                l.BaseName = l.Name;                          // 基础名单独记下供厨打/小票用
                // The unit shown on receipts and tickets is the chosen unit if any, otherwise the
                // goods' base unit.
                l.Unit = usingUnit ? unitName : g.GetString("unit");   // 显示单位

                l.OrigPrice = unitBasePrice;
                l.IsWeight = g.GetBoolean("is_weight_goods");
                // Keeps the unit price before spec and addons. It is both the base of the original
                // price and the fallback when no member price is set.
                double baseOrigPrice = l.OrigPrice;

                // 规格
                double specDiff = 0;
                var _sp = o["specName"];
                string spec = _sp == null || _sp.Type == JTokenType.Null ? "" : _sp.Value<string>().Trim();
                if (spec.Length > 0)
                {
                    Row gs = ctx.Db.Db().Query("SELECT * FROM goods_specs WHERE barcode = ? AND spec_name = ?", l.Barcode, spec).First();
                    if (gs == null) throw ApiException.BadRequest("该商品无此规格: " + spec);
                    specDiff = gs.GetDouble("price_diff");
                    l.SpecName = spec;
                }

                // 加料（名称数组）
                double addonSum = 0;
                List<string> addonNames = new List<string>();
                var addonsTok = o["addons"];
                // Entries that are not strings, or are blank, are skipped. A name listed twice is
                // charged twice, and a missing or disabled addon rejects the whole checkout.
                if (addonsTok != null && addonsTok.Type == JTokenType.Array)
                {
                    foreach (var a in (JArray)addonsTok)
                    {
                        if (a.Type != JTokenType.String) continue;
                        string addonName = a.Value<string>().Trim();
                        if (addonName.Length == 0) continue;
                        Row addon = ctx.Db.Db().Query("SELECT * FROM addons WHERE name = ?", addonName).First();
                        if (addon == null) throw ApiException.BadRequest("加料不存在: " + addonName);
                        if (!addon.GetBoolean("enabled")) throw ApiException.BadRequest("加料已停用: " + addonName);
                        addonSum += addon.GetDouble("price");
                        addonNames.Add(addonName);
                    }
                }
                if (addonNames.Count > 0) l.Addons = addonNames;      // 保序，供小票/厨打使用

                // 实际原价 = 单位售价 + 规格差价 + 加料合价
                double thisOrigPrice = Round2(baseOrigPrice + specDiff + addonSum);
                string prefix = l.Name;
                if (spec.Length > 0) prefix = prefix + "(" + spec + ")";
                foreach (string addon in addonNames)
                    prefix = prefix + "+" + addon;
                if (usingUnit) prefix = prefix + "(" + unitName + ")";   // 选用单位后缀
                // The stored name combines name, spec, addons and unit, for example name X, spec
                // L, addons A and B, unit box give "X(L)+A+B(box)". BaseName keeps the plain name.
                l.Name = prefix;
                l.OrigPrice = thisOrigPrice;

                // 会员价：会员价（单位行未写时按基础会员价 × factor）+ 规格差价 + 加料；或按会员折扣
                if (memberPhone != null)
                {
                    // For member-price categories the member price is the unit or base member
                    // price plus spec and addons. When that member price is 0 or less, the unit
                    // price is used instead, so the member price equals the original.
                    if (memberUsesPrices)
                    {
                        double baseMem = usingUnit ? unitBaseMemberPrice : g.GetDouble("member_price");
                        l.MemberPrice = Round2((baseMem > 0 ? baseMem : baseOrigPrice) + specDiff + addonSum);
                    }
                    else if (memberDiscount > 0 && memberDiscount < 100)
                    {
                        // Otherwise the discount applies to the full original price, for example
                        // 18 at 90 gives 16.2. MemberPrice is only a target: the client must send
                        // it as the deal price for it to apply without counting as a price change.
                        l.MemberPrice = Round2(thisOrigPrice * memberDiscount / 100);
                    }
                }

                if (l.IsGift) l.Price = 0;   // 赠品成交价固定 0
                if (l.IsExchange) l.Price = 0;   // 兑换行成交价固定 0，改扣积分
                lines.Add(l);
            }

            // 改价行需操作员 POS_PRICE_CHANGE 权限
            bool priceChanged = false;
            // Every changed non-exchange line, gifts included, needs POS_PRICE_CHANGE. The first
            // such line without the permission rejects the checkout. priceChanged then enables the
            // limit check below.
            foreach (CheckoutLine l in lines)
            {
                if (!PriceChanged(l)) continue;
                if (l.IsExchange) continue;   // 兑换行不算手动改价
                priceChanged = true;
                if (!s.Permissions.Contains("POS_PRICE_CHANGE"))
                    throw ApiException.NoPermission();
            }

            // 积分兑换行：需开启积分、录入会员、有兑换权限且配置了兑换规则
            double pointsPay = 0;
            // Exchange lines are checked in this order: points feature on, member given,
            // POS_POINTS_EXCHANGE held, then an enabled points_exchange rule whose param1 is the
            // barcode.
            List<CheckoutLine> exchangeLines = new List<CheckoutLine>();   // 每行单独记积分流水
            foreach (CheckoutLine l in lines)
            {
                if (!l.IsExchange) continue;
                if (!MemberHandlers.PointsEnabled(ctx))
                    throw ApiException.Conflict("积分功能未开启，无法积分兑换");
                if (memberPhone == null)
                    throw ApiException.BadRequest("积分兑换必须录入会员: " + l.Name);
                if (!s.Permissions.Contains("POS_POINTS_EXCHANGE"))
                    throw ApiException.NoPermission();
                Row rr = ctx.Db.Db().Query(
                    "SELECT param2 FROM rules WHERE rule_type = 'points_exchange' AND enabled = 1 AND param1 = ? LIMIT 1",
                    l.Barcode).First();
                // 多条码商品：按条码匹配不到规则时，经 goods_barcodes 映射到主条码再查
                if (rr == null)
                {
                    Row gb = ctx.Db.Db().Query(
                        "SELECT g.barcode FROM goods g JOIN goods_barcodes gb ON gb.goods_barcode = g.barcode WHERE gb.barcode = ? LIMIT 1",
                        l.Barcode).First();
                    if (gb != null)
                        rr = ctx.Db.Db().Query(
                            "SELECT param2 FROM rules WHERE rule_type = 'points_exchange' AND enabled = 1 AND param1 = ? LIMIT 1",
                            gb.GetString("barcode")).First();
                }
                if (rr == null) throw ApiException.BadRequest("该商品未配置积分兑换规则: " + l.Name);
                double expPts;
                // The rule's param2 is the points cost per unit and must be a positive number,
                // otherwise the checkout is rejected.
                if (!double.TryParse(rr.GetString("param2"), NumberStyles.Float, CultureInfo.InvariantCulture, out expPts) || expPts <= 0)
                    throw ApiException.BadRequest("积分兑换规则配置错误: " + l.Name);
                l.ExchangePoints = expPts;                 // 每份兑换积分（存入行，退货回补用）
                // Points cost per line is per-unit points × qty, for example 500 × 2 = 1000. These
                // points are deducted from the member inside the transaction and never count
                // toward the payment amount.
                pointsPay += Round2(expPts * l.Qty);     // 只扣积分，不占支付金额
                exchangeLines.Add(l);
            }
            pointsPay = Round2(pointsPay);

            // 改价幅度上限（price_change_limit > 0 时生效，超限即使有权限也拒绝）
            if (priceChanged)
            {
                // With limit 20, an original price of 20 and a deal price of 15, the change is 25%
                // and is rejected. When the original price is 0 or less, the change counts as
                // infinite and any limit above 0 rejects it.
                double limit = ConfigDouble(ctx, "price_change_limit", 0);
                if (limit > 0)
                    foreach (CheckoutLine l in lines)
                    {
                        if (!PriceChanged(l) || l.IsGift || l.IsExchange) continue;
                        double pct = l.OrigPrice <= 0 ? double.MaxValue
                            : Math.Abs(l.Price - l.OrigPrice) / l.OrigPrice * 100;
                        if (pct > limit)
                            throw ApiException.BadRequest(string.Format(CultureInfo.InvariantCulture,
                                "改价幅度 {0:F2}% 超过上限 {1:F2}%: {2}", pct, limit, l.Name));
                    }
            }

            double total = 0;
            // Each line is rounded to cents before summing. Gift and exchange lines add 0 because
            // their price was forced to 0.
            foreach (CheckoutLine l in lines) total += Round2(l.Price * l.Qty);
            total = Round2(total);
            if (discount > total + 1e-9) throw ApiException.BadRequest("优惠不能大于合计");

            // 实付金额（关闭余额抹零开关且有会员时不抹零）
            string mode = RoundMode(ctx);
            // When balance rounding is off ("0") and a member is present, no rounding is applied
            // to payable. Otherwise the configured mode applies to total minus discount.
            if (!RoundBalanceOn(ctx) && memberPhone != null) mode = "none";
            double payable = RoundOff.Apply(mode, Round2(total - discount));
            // 原价合计与会员优惠金额（不含赠品与兑换行）
            double origTotal = 0, memberCut = 0;
            foreach (CheckoutLine l in lines)
            {
                if (l.IsGift) continue;
                if (l.IsExchange) continue;
                origTotal += Round2(l.OrigPrice * l.Qty);
                if (l.MemberPrice > 0
                    && Math.Abs(l.Price - l.MemberPrice) <= 1e-9            // 成交价等于会员价时才算会员优惠
                    && l.MemberPrice < l.OrigPrice)                          // 只算降价
                    memberCut += Round2((l.OrigPrice - l.Price) * l.Qty);
            }
            origTotal = Round2(origTotal);
            memberCut = Round2(memberCut);
            // 会员优惠最多等于原价合计
            if (memberCut > origTotal) memberCut = origTotal;
            if (usingPayments)
            {
                double sum = 0;
                foreach (double amt in payAmounts) sum += amt;
                // Split amounts were each rounded to cents on entry. Their sum must match payable
                // within 1e-6.
                if (Math.Abs(Round2(sum) - payable) > 1e-6)
                    throw ApiException.BadRequest("支付明细合计 " + CsvUtil.Fmt(Round2(sum)) + " 与实付金额 " + CsvUtil.Fmt(payable) + " 不一致");
            }
            else { payAmounts[0] = payable; }

            double balancePart = 0;
            for (int i = 0; i < payMethods.Count; i++)
                if ("余额".Equals(payMethods[i])) balancePart += payAmounts[i];
            balancePart = Round2(balancePart);
            // Any balance portion above half a cent requires a member, whose balance is checked
            // and debited inside the transaction.
            if (balancePart > 0.005 && memberPhone == null) throw ApiException.BadRequest("余额支付必须录入会员");

            // Builds the stored pay_method text. A single method is stored by name; a split lists
            // each method with its amount, for example "现金 20.00 + 余额 10.00".
            StringBuilder payDisplay = new StringBuilder();
            for (int i = 0; i < payMethods.Count; i++)
            {
                if (i > 0) payDisplay.Append(" + ");
                payDisplay.Append(payMethods[i]);
                if (usingPayments) payDisplay.Append(" ").Append(payAmounts[i].ToString("F2", CultureInfo.InvariantCulture));
            }
            // The split is also stored as a JSON array of method and amount objects. Refund parses
            // it to work out what share of payable went to balance and to the external payment
            // method.
            string payBreakdown = null;
            if (usingPayments)
            {
                JArray bd = new JArray();
                for (int i = 0; i < payMethods.Count; i++)
                    bd.Add(new JObject { ["method"] = payMethods[i], ["amount"] = payAmounts[i] });
                payBreakdown = bd.ToString(Formatting.None);
            }
            // These local copies and the variables below are captured by the transaction delegate.
            // orderNo, pickupNo and earned are assigned inside it and read after it returns.
            string now = Seeder.Now();
            string fPayMethod = payDisplay.ToString();
            string fPayBreakdown = payBreakdown;
            string fMemberPhone = memberPhone;
            string fLkOrderId = lkOrderId;
            double fTotal = total;
            double earned = 0;
            string orderNo = null;
            string pickupNo = null;
            bool withPickup = req.BodyBool("withPickup", false);
            // Read before the transaction, so every line in this sale uses the same negative-stock
            // setting.
            bool allowNegative = NegativeStockAllowed(ctx);
            // Order number, pickup number, stock, member and sales writes all run in one
            // InTransaction call. A shortage or balance check that throws stops before the sales
            // row is inserted.
            ctx.Db.Db().InTransaction(delegate
            {
                string no = NextSaleOrderNo(ctx);
                orderNo = no;
                pickupNo = withPickup ? NextPickupNo(ctx) : null;
                foreach (CheckoutLine l in lines)
                {
                    if (l.IsCombo)
                    {
                        // 套餐：逐个子商品扣库存
                        double bundleCost = 0;
                        // For each component, the stock to deduct is its per-combo qty × the combo
                        // qty, and its cost × per-combo qty adds to the combo cost. For example, 2
                        // of A at cost 3 plus 1 of B at cost 5 costs 11 per combo, and selling 3
                        // combos deducts 6 A and 3 B.
                        foreach (Row ci in ctx.Db.Db().Query("SELECT * FROM combo_items WHERE combo_id = ? ORDER BY id", l.ComboId))
                        {
                            string itemBarcode = ci.GetString("barcode");
                            double factor = ci.GetDouble("qty");
                            double deductQty = Round4(factor * l.Qty);
                            Row g = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", itemBarcode).First();
                            if (g == null) throw ApiException.NotFound("套餐商品已删除: " + itemBarcode);
                            double itemCost = g.GetDouble("cost_price");
                            bundleCost += itemCost * factor;
                            if (g.GetBoolean("manage_stock"))
                            {
                                double stock = g.GetDouble("stock_qty");
                                // The 1e-9 tolerance lets a sale take exactly the remaining stock.
                                // When negative stock is allowed, the balance may go below zero.
                                if (deductQty > stock + 1e-9 && !allowNegative)
                                    throw ApiException.Conflict("库存不足: " + g.GetString("name") + "（剩余 " + CsvUtil.Fmt(stock) + "）");
                                double balance = Round4(stock - deductQty);
                                ctx.Db.Db().Exec("UPDATE goods SET stock_qty = ? WHERE barcode = ?", balance, itemBarcode);
                                ctx.Db.Db().Exec(
                                    "INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                                    itemBarcode, "销售出库", no, -deductQty, null, itemCost, Round2(-deductQty * itemCost), balance, s.Username, now);
                            }
                        }
                        l.Cost = Round4(bundleCost);     // 子商品进价合计 (factor × cost_price)，毛利用
                    }
                    else
                    {
                        // 单品
                        Row g = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", l.Barcode).First();
                        if (g == null) throw ApiException.NotFound("未找到商品: " + l.Barcode);
                        double stock = g.GetDouble("stock_qty");
                        double costPrice = g.GetDouble("cost_price");
                        // The cost snapshot is per base unit and is stored on the sale row. Refund
                        // uses it as the inbound price when restocking.
                        l.Cost = costPrice;
                        if (g.GetBoolean("manage_stock"))
                        {
                            // Stock is deducted in base units, for example 2 boxes × factor 12 =
                            // 24.
                            double qty = Round4(l.Qty * l.UnitFactor);
                            if (qty > stock + 1e-9 && !allowNegative)
                                throw ApiException.Conflict("库存不足: " + l.Name + "（剩余 " + CsvUtil.Fmt(stock) + "）");
                            double balance = Round4(stock - qty);
                            ctx.Db.Db().Exec("UPDATE goods SET stock_qty = ? WHERE barcode = ?", balance, l.Barcode);
                            ctx.Db.Db().Exec(
                                "INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                                l.Barcode, "销售出库", no, -qty, null, costPrice, Round2(-qty * costPrice), balance, s.Username, now);
                        }
                    }
                }
                // Price changes are logged per base unit, so they compare directly with the goods'
                // sale price. Gift and exchange lines are never logged.
                foreach (CheckoutLine l in lines)
                {
                    if (!PriceChanged(l) || l.IsGift || l.IsExchange) continue;   // 赠品/兑换行不记改价流水
                    ctx.Db.Db().Exec(
                        "INSERT INTO price_change_flow(order_no, barcode, orig_price, new_price, operator, create_time) VALUES(?,?,?,?,?,?)",
                        no, l.Barcode, Round4(l.OrigPrice / l.UnitFactor), Round4(l.Price / l.UnitFactor), s.Username, now);
                }
                // The member is re-read inside the transaction so the balance and points checks
                // use current values.
                if (fMemberPhone != null)
                {
                    Row m = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", fMemberPhone).First();
                    if (m == null) throw ApiException.NotFound("未找到会员: " + fMemberPhone);
                    if (balancePart > 0.005)
                    {
                        double balance = m.GetDouble("balance");
                        // Balance may be used down to exactly zero: the tolerance allows paying
                        // the full remaining balance but not a fraction of a cent more.
                        if (balance < balancePart - 1e-9)
                            throw ApiException.Conflict("余额不足（余额 " + CsvUtil.Fmt(balance) + "，需支付 " + CsvUtil.Fmt(balancePart) + "）");
                        ctx.Db.Db().Exec("UPDATE members SET balance = balance - ? WHERE phone = ?",
                            balancePart, fMemberPhone);
                    }
                    // Earned points are based on the full payable, including any balance portion,
                    // and only when the points feature is on.
                    double points = MemberHandlers.PointsEnabled(ctx) ? PointsByRule(ctx, payable) : 0;
                    // The points cost is checked against the member's points read in this
                    // transaction before any earned points are added, so points earned by this
                    // sale cannot pay for its own exchange.
                    if (pointsPay > 0)
                    {
                        double cur = m.GetDouble("points");
                        if (cur < pointsPay - 1e-9)
                            throw ApiException.Conflict("积分不足（当前 " + CsvUtil.Fmt(cur) + "，需 " + CsvUtil.Fmt(pointsPay) + "）");
                        // 每个兑换行各记一笔积分流水
                        ctx.Db.Db().Exec("UPDATE members SET points = points - ? WHERE phone = ?",
                            pointsPay, fMemberPhone);
                        // One negative flow row per exchange line, tagged with its barcode. The
                        // total deducted above equals the sum of these rows only up to per-line
                        // rounding.
                        foreach (CheckoutLine l in exchangeLines)
                            ctx.Db.Db().Exec(
                                "INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time, goods_barcode) VALUES(?,?,?,?,?,?,?)",
                                fMemberPhone, -Round2(l.ExchangePoints * l.Qty), "积分兑换", no, s.Username, now, l.Barcode);
                    }
                    if (points > 0)
                    {
                        ctx.Db.Db().Exec("UPDATE members SET points = points + ? WHERE phone = ?",
                            points, fMemberPhone);
                        ctx.Db.Db().Exec(
                            "INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                            fMemberPhone, points, "消费获得", no, s.Username, now);
                    }
                    earned = points;
                }
                // The sale is written with status "完成". Refund later changes it to a partial or
                // full refund status.
                ctx.Db.Db().Exec(
                    "INSERT INTO sales(order_no, total, discount, payable, pay_method, member_phone, points_earned, points_paid, operator, status, create_time, pay_breakdown, pickup_no, orig_total, member_cut, member_benefit, lk_order_id) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                    no, fTotal, discount, payable, fPayMethod, fMemberPhone, earned, pointsPay, s.Username, "完成", now, fPayBreakdown, pickupNo,
                    origTotal, memberCut, memberBenefit, fLkOrderId);
                foreach (CheckoutLine l in lines)
                {
                    // Quantity and prices are stored in base units, while subtotal stays display
                    // price × display qty. exchange_points keeps the per-display-unit points,
                    // which Refund divides back by the factor.
                    double qty = Round4(l.Qty * l.UnitFactor);       // 基础单位数量（与库存/可退量单位一致）
                    ctx.Db.Db().Exec(
                        "INSERT INTO sale_items(order_no, barcode, name, price, orig_price, qty, is_weight, subtotal, cost_price, is_gift, is_exchange, exchange_points, unit_name, unit_factor) VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                        no, l.Barcode, l.Name, Round4(l.Price / l.UnitFactor), Round4(l.OrigPrice / l.UnitFactor), qty,
                        l.IsWeight ? 1 : 0, Round2(l.Price * l.Qty), l.Cost, l.IsGift ? 1 : 0, l.IsExchange ? 1 : 0, Round2(l.ExchangePoints), l.UnitName, l.UnitFactor);
                }
            });
            // The receipt is rebuilt from the committed rows, so it reflects stored values plus
            // the extra line fields from AttachCupFields.
            JObject receipt = SaleReceiptJson(ctx.Db.Db(), orderNo);
            AttachCupFields(receipt, lines);
            // A single method is announced by name; a split payment is announced as "组合支付".
            Voice.AnnouncePay(payable, payMethods.Count == 1 ? payMethods[0] : "组合支付");
            bool selfNoPrint = req.BodyBool("selfNoPrint", false);   // 客户端不打印小票
            bool selfPrint = req.BodyBool("selfPrint", false);       // 由客户端打印小票/开钱箱
            bool hasCash = false;
            foreach (string m in payMethods)
                if ("现金".Equals(m)) { hasCash = true; break; }
            // When the client prints, the response asks it to print (if auto-print is on and
            // selfNoPrint is false) and to open the drawer for cash. The server then only queues
            // the kitchen ticket; no cup stickers are printed on this path.
            if (selfPrint)
            {
                // 客户端打印：响应里带打印/开钱箱标志，服务端只出厨打单
                if (DeviceBridge.AutoPrint() && !selfNoPrint) receipt["clientPrint"] = true;
                if (hasCash) receipt["clientOpenDrawer"] = true;
                Print.PrintQueue.Enqueue(delegate { Print.KitchenPrint.Dispatch(receipt); });
            }
            else
            {
                // When the server prints, the queued job prints the receipt (if auto-print is on),
                // opens the drawer for cash, then sends the kitchen ticket and cup stickers, all
                // in that order.
                Print.PrintQueue.Enqueue(delegate
                {
                    // 服务端打印：按自动打印开关出小票，现金支付开钱箱，再出厨打单和杯贴
                    if (DeviceBridge.AutoPrint()) DeviceBridge.PrintReceipt(receipt);
                    if (hasCash) DeviceBridge.OpenDrawer();
                    Print.KitchenPrint.Dispatch(receipt);
                    Print.CupStickerPrint.Dispatch(receipt);
                });
            }
            ApiServer.Audit(ctx, s.Username, "sale.checkout", orderNo,
                "金额 " + CsvUtil.Fmt(total) + " · " + fPayMethod);
            // 后台生成电子小票
            Print.PrintQueue.Enqueue(delegate
                { EReceipt.EReceiptService.AutoBuild(ctx.Db.Db(), ctx.DataDir, orderNo); });
            // The JSON receipt, including any client print flags, is returned to the caller.
            return ApiResponse.Ok(receipt);
        }

        // ---- 挂单 POST /api/sale/hang  /api/hang/list  /api/hang/{id} ----

        public static ApiResponse Hang(ApiRequest req, ApiContext ctx)
        {
            // Stores the client's cart snapshot as given (trimmed, unparsed) with an optional
            // member phone. Restoring the cart is done by the client from Hangs output.
            TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "POS_HANG");
            string cartJson = req.BodyString("cartJson");
            if (cartJson == null || cartJson.Trim().Length == 0) throw ApiException.BadRequest("购物车快照不能为空");
            string fMember = req.BodyString("memberPhone");
            if (fMember != null && fMember.Trim().Length == 0) fMember = null;
            string fCart = cartJson.Trim();
            long id = 0;
            ctx.Db.Db().InTransaction(delegate
            {
                ctx.Db.Db().Exec(
                    "INSERT INTO hang_orders(cart_json, member_phone, operator, create_time) VALUES(?,?,?,?)",
                    fCart, fMember, s.Username, Seeder.Now());
                // Read inside the same transaction as the insert, so it returns this hung order's
                // id.
                id = ctx.Db.Db().LastInsertId();
            });
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        public static ApiResponse Hangs(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_HANG");
            JArray arr = new JArray();
            // Returns every hung order, newest first, with no limit.
            foreach (Row r in ctx.Db.Db().Query("SELECT * FROM hang_orders ORDER BY id DESC"))
            {
                JObject o = new JObject();
                o["id"] = r.GetLong("id");
                o["cartJson"] = r.GetString("cart_json");
                o["memberPhone"] = N(r.GetString("member_phone"));
                o["operator"] = r.GetString("operator");
                o["createTime"] = r.GetString("create_time");
                arr.Add(o);
            }
            return ApiResponse.Ok(arr);
        }

        public static ApiResponse HangDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_HANG");
            string p = req.PathParam("id");
            long hid;
            // The id must be a plain integer path segment; an unknown id returns NotFound rather
            // than silently succeeding.
            if (p == null || !long.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out hid))
                throw ApiException.BadRequest("挂单id无效");
            if (ctx.Db.Db().Query("SELECT id FROM hang_orders WHERE id = ?", hid).IsEmpty())
                throw ApiException.NotFound("挂单不存在");
            ctx.Db.Db().Exec("DELETE FROM hang_orders WHERE id = ?", hid);
            return ApiResponse.Ok(new JObject());
        }

        // ---- 销售流水 / 详情 / 重打 ----

        private static bool IsBlank(string s) { return s == null || s.Trim().Length == 0; }

        /// <summary>
        /// Lists sales headers with an optional date range. A single date is a shortcut for from =
        /// to = date.
        /// </summary>
        public static ApiResponse Flow(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_FLOW_QUERY");
            // 日期只收 yyyy-MM-dd
            string from = req.QueryParam("from"), to = req.QueryParam("to");
            string date = req.QueryParam("date");
            if (IsBlank(from) && IsBlank(to) && !IsBlank(date)) { from = date; to = date; }   // 未给区间时按 date 查单日
            int limit = 200;
            var lim = req.QueryParam("limit");
            int lv;
            // An unparseable limit keeps 200. The value is then clamped to 1..1000, so 5000
            // becomes 1000 and -3 becomes 1.
            if (lim != null && int.TryParse(lim, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out lv)) limit = lv;
            limit = Math.Min(Math.Max(limit, 1), 1000);
            DateTime? dFrom = null, dTo = null;
            // DateText.Parse returning null is treated as a bad format. The parsed value is kept
            // for the range comparison below.
            if (!IsBlank(from) && (dFrom = DateText.Parse(from)) == null)
                throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
            if (!IsBlank(to) && (dTo = DateText.Parse(to)) == null)
                throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）");
            if (dFrom.HasValue && dTo.HasValue && dFrom.Value > dTo.Value) throw ApiException.BadRequest("起始日期不能晚于终止日期");

            // 区间按 [from, to+1) 半开区间比较 create_time 字符串
            List<object> qp = new List<object>();
            StringBuilder sql = new StringBuilder("SELECT * FROM sales WHERE 1=1");
            if (dFrom.HasValue) { sql.Append(" AND create_time >= ?"); qp.Add(dFrom.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
            if (dTo.HasValue) { sql.Append(" AND create_time < ?"); qp.Add(dTo.Value.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
            // limit is an int by this point and is appended as text. Ties on create_time are
            // ordered by order number.
            sql.Append(" ORDER BY create_time DESC, order_no DESC LIMIT ").Append(limit);
            JArray arr = new JArray();
            foreach (Row r in ctx.Db.Db().Query(sql.ToString(), qp.ToArray()))
            {
                JObject o = new JObject();
                o["orderNo"] = r.GetString("order_no");
                o["total"] = r.GetDouble("total");
                o["discount"] = r.GetDouble("discount");
                o["payable"] = r.GetDouble("payable");
                o["payMethod"] = r.GetString("pay_method");
                o["memberPhone"] = N(r.GetString("member_phone"));
                o["pointsEarned"] = r.GetDouble("points_earned");
                o["operator"] = r.GetString("operator");
                o["status"] = r.GetString("status");
                o["createTime"] = r.GetString("create_time");
                arr.Add(o);
            }
            return ApiResponse.Ok(arr);
        }

        public static ApiResponse Detail(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_FLOW_QUERY");
            string raw = req.QueryParam("orderNo");
            if (IsBlank(raw)) throw ApiException.BadRequest("订单号不能为空");
            string no = raw.Trim();
            if (ctx.Db.Db().Query("SELECT * FROM sales WHERE order_no = ?", no).First() == null)
                throw ApiException.NotFound("未找到该单据: " + no);
            // Returns the receipt plus refunded and refundable quantities per row, which the
            // refund screen uses to cap its inputs.
            return ApiResponse.Ok(SaleDetailJson(ctx.Db.Db(), no));
        }

        public static ApiResponse Reprint(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_REPRINT");
            string orderNo = req.BodyString("orderNo");
            if (IsBlank(orderNo)) throw ApiException.BadRequest("订单号不能为空");
            if (ctx.Db.Db().Query("SELECT order_no FROM sales WHERE order_no = ?", orderNo.Trim()).IsEmpty())
                throw ApiException.NotFound("未找到订单");
            JObject receipt = SaleReceiptJson(ctx.Db.Db(), orderNo.Trim());
            // With selfPrint the receipt is only returned, flagged for the client. Otherwise it is
            // printed at once through DeviceBridge, not through the print queue.
            if (req.BodyBool("selfPrint", false))
                receipt["clientPrint"] = true;          // 由客户端用响应里的小票数据打印
            else
                DeviceBridge.PrintReceipt(receipt);
            return ApiResponse.Ok(receipt);
        }

        /// <summary>
        /// Refunds part or all of an order. It checks each requested line against its row's
        /// remaining quantity and the barcode+unit total, apportions money by payable/total, and
        /// caps the sum at what is left of payable. In one transaction it restocks, deducts earned
        /// points, returns the balance share, restores exchange points and writes the refund rows.
        /// The external payment refund is the last step inside the transaction.
        /// </summary>
        public static ApiResponse Refund(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "POS_REFUND");
            string orderNoRaw = req.BodyString("orderNo");
            if (IsBlank(orderNoRaw)) throw ApiException.BadRequest("订单号不能为空");
            string orderNo = orderNoRaw.Trim();
            string reasonRaw = req.BodyString("reason");
            if (reasonRaw != null && reasonRaw.Trim().Length == 0) reasonRaw = null;
            string reason = reasonRaw == null ? null : reasonRaw.Trim();
            Row sale = ctx.Db.Db().Query("SELECT * FROM sales WHERE order_no = ?", orderNo).First();
            if (sale == null) throw ApiException.NotFound("未找到该单据: " + orderNo);
            // Only a fully refunded order is rejected here. Partially refunded orders can be
            // refunded again until every quantity is used up.
            if ("已退货".Equals(sale.GetString("status")))
                throw ApiException.Conflict("该单据已全部退货");
            // 退货明细：items[{itemId?, barcode, qty, unitName?}]，qty 为显示单位数量；
            // 可退数量 = 订单数量 − 历次已退，超出则拒绝
            var items = req.Body["items"];
            if (items == null || items.Type != JTokenType.Array || ((JArray)items).Count == 0)
                throw ApiException.BadRequest("请选择退货商品");
            List<RefundLine> lines = new List<RefundLine>();
            HashSet<string> seen = new HashSet<string>();
            // Tracks base quantity already requested earlier in this same request per
            // barcode+unit, so two lines for different rows of one barcode cannot together exceed
            // the combined limit.
            Dictionary<string, double> pendingQty = new Dictionary<string, double>();   // 本次请求内 条码+单位 -> 已申请退货量（基础单位）
            // Loaded once before the loop. It reflects only earlier refunds, not lines of this
            // request.
            Dictionary<long, double> refundedMap = RowRefundedMap(ctx.Db.Db(), orderNo);   // 订单行 id -> 已退量

            foreach (var ple in (JArray)items)
            {
                if (ple.Type != JTokenType.Object) throw ApiException.BadRequest("退货明细格式错误");
                JObject po = (JObject)ple;
                string barcode = po["barcode"] == null || po["barcode"].Type == JTokenType.Null ? "" : po["barcode"].Value<string>().Trim();
                var plq = po["qty"];
                double qty = plq == null || plq.Type == JTokenType.Null ? 0 : plq.Value<double>();
                var plun = po["unitName"];
                string uName = plun == null || plun.Type == JTokenType.Null ? "" : plun.Value<string>().Trim();
                long itemId = 0; var plid = po["itemId"]; double rawItemId;   // 订单行 id（可选）
                // The row id may arrive as a number or numeric string. Values below 1 are ignored
                // and fractions are truncated, for example 7.9 becomes row 7.
                if (plid != null && plid.Type != JTokenType.Null && double.TryParse(Convert.ToString(plid, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out rawItemId) && rawItemId >= 1) itemId = (long)rawItemId;
                if (itemId <= 0 && barcode.Length == 0) throw ApiException.BadRequest("退货商品条码不能为空");
                if (qty <= 0) throw ApiException.BadRequest("退货数量必须大于0: " + (barcode.Length == 0 ? itemId.ToString(CultureInfo.InvariantCulture) : barcode));
                // Duplicates are keyed by row id when one is given, otherwise by barcode+unit. A
                // row id and a barcode pointing to the same row are therefore not caught here; the
                // barcode+unit limit, which counts earlier lines of this request, still applies.
                if (!seen.Add(itemId > 0 ? "#" + itemId.ToString() : barcode + "|" + uName))
                    throw ApiException.BadRequest("退货商品重复: " + barcode);
                // 有订单行 id 时按行定位，否则按条码+单位取第一行
                Row si;
                // When a row id is given, the row's own barcode and unit replace whatever the
                // request sent, so both limit checks below use the stored values.
                if (itemId > 0)
                {
                    si = ctx.Db.Db().Query(
                        "SELECT * FROM sale_items WHERE id = ? AND order_no = ?",
                        itemId, orderNo).First();
                    if (si == null) throw ApiException.BadRequest("单据中没有该商品行: " + itemId.ToString(CultureInfo.InvariantCulture));
                    barcode = si.GetString("barcode");
                    uName = si.GetString("unit_name");
                    if (uName == null) uName = "";
                }
                else
                {
                    // Without a row id, the first row with that barcode and unit is used for
                    // price, cost and exchange data, even when several rows match.
                    si = ctx.Db.Db().Query(
                        "SELECT * FROM sale_items WHERE order_no = ? AND barcode = ? AND COALESCE(unit_name,'') = ? ORDER BY id LIMIT 1",
                        orderNo, barcode, uName).First();
                    if (si == null)
                        throw ApiException.BadRequest("单据中没有该商品: " + barcode);
                }
                double factor = si.GetDouble("unit_factor"); if (factor <= 0) factor = 1;
                // The requested qty is in display units and is converted to base units, for
                // example 1 box × 12 = 12.
                double refundBase = Round4(qty * factor);                       // 基础单位数量
                if (itemId > 0)
                {
                    // The per-row limit applies only to lines given by row id: the row's sold base
                    // qty minus what RowRefundedMap assigns to it.
                    double rowRemain = Round4(si.GetDouble("qty") - RowRefundedOf(refundedMap, itemId));
                    if (refundBase > rowRemain + 1e-9)
                        throw ApiException.Conflict("退货数量超过该行可退数量: " + si.GetString("name") + "（该行可退 " + CsvUtil.Fmt(Round4(rowRemain / factor)) + "）");
                }
                // 同条码+单位的订单总量减去历次已退
                object tot = ctx.Db.Db().Scalar(
                    "SELECT COALESCE(SUM(qty),0) FROM sale_items WHERE order_no = ? AND barcode = ? AND COALESCE(unit_name,'') = ?",
                    orderNo, barcode, uName);
                double pendingBase;
                pendingQty.TryGetValue(barcode + "|" + uName, out pendingBase);
                double remain = Round4((tot == null ? 0 : Convert.ToDouble(tot, CultureInfo.InvariantCulture)) - RefundedQtyOf(ctx.Db.Db(), orderNo, barcode, uName) - pendingBase);
                if (refundBase > remain + 1e-9)
                    throw ApiException.Conflict("退货数量超过可退数量: " + si.GetString("name") + "（可退 " + CsvUtil.Fmt(Round4(remain / factor)) + "）");
                // Recorded after both checks pass, so a rejected line never counts toward a later
                // one.
                pendingQty[barcode + "|" + uName] = Round4(pendingBase + refundBase);
                RefundLine l = new RefundLine();
                l.ItemId = itemId;
                l.IsExchange = si.GetBoolean("is_exchange");
                l.ExchangePoints = si.GetDouble("exchange_points");
                l.Barcode = barcode;
                l.Name = si.GetString("name");
                l.Price = si.GetDouble("price");    // 基础单位单价
                l.Qty = refundBase;                  // 基础单位数量（退货入库按此数量）
                l.Cost = si.GetDouble("cost_price");
                l.UnitName = uName.Length == 0 ? null : uName;
                l.UnitFactor = factor;     // 回显时换回显示单位
                lines.Add(l);
            }

            // 退款金额：按行金额 × (实付/合计) 分摊整单优惠
            double headTotal = sale.GetDouble("total");
            double salePayable = sale.GetDouble("payable");
            double ratio = headTotal > 0 ? salePayable / headTotal : 0;
            double[] lineAmounts = new double[lines.Count];
            double lineSum = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                RefundLine rl = lines[i];
                lineAmounts[i] = Round2(rl.Price * rl.Qty * ratio);
                lineSum += lineAmounts[i];
            }
            // 同单多次退货：累计退款不超过实付金额
            double alreadyRefunded = Round2(RefundedAmountOf(ctx.Db.Db(), orderNo));
            if (alreadyRefunded + lineSum > salePayable + 1e-9)
                lineAmounts = ShrinkRefundLines(lineAmounts, Math.Max(0, Round2(salePayable - alreadyRefunded)));
            double refundAmount = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                lines[i].RefundAmt = lineAmounts[i];
                refundAmount += lineAmounts[i];
            }
            refundAmount = Round2(refundAmount);
            // 兑换行按本次退货数量回补积分
            List<RefundLine> pointsRestores = new List<RefundLine>();
            double pointsRestore = 0;
            foreach (RefundLine rl in lines)
            {
                if (!rl.IsExchange || rl.ExchangePoints <= 0) continue;
                // Exchange points were stored per display unit, so the base qty is divided back by
                // the factor. For example 500 points × 24 base / 12 = 1000 points restored.
                rl.PointsBack = Round2(rl.ExchangePoints * rl.Qty / rl.UnitFactor);
                if (rl.PointsBack <= 0) continue;
                pointsRestore += rl.PointsBack;
                pointsRestores.Add(rl);
            }
            pointsRestore = Round2(pointsRestore);

            string refundNo = "TH" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            string now = Seeder.Now();
            string memberPhone = sale.GetString("member_phone");

            // 余额 / 拉卡拉支付占实付的比例：有支付明细按明细计算，否则看单一支付方式
            string payMethod = sale.GetString("pay_method");
            double salePointsEarned = sale.GetDouble("points_earned");
            string saleBreakdown = sale.GetString("pay_breakdown");
            double balanceSum = 0;
            double lkSum = 0;
            if (saleBreakdown != null && saleBreakdown.Trim().Length > 0)
            {
                double bPart = 0, lPart = 0;
                try
                {
                    foreach (var pe in JArray.Parse(saleBreakdown))
                    {
                        JObject po = (JObject)pe;
                        var pm = po["method"]; string method = pm == null || pm.Type == JTokenType.Null ? "" : pm.Value<string>();
                        var pa = po["amount"]; double amount = pa == null || pa.Type == JTokenType.Null ? 0 : pa.Value<double>();
                        if ("余额".Equals(method)) bPart += amount;
                        else if ("拉卡拉".Equals(method)) lPart += amount;
                    }
                }
                catch (Exception) { bPart = 0; lPart = 0; }
                balanceSum = salePayable > 0 ? Math.Min(1, bPart / salePayable) : 0;
                lkSum = salePayable > 0 ? Math.Min(1, lPart / salePayable) : 0;
            }
            else if ("余额".Equals(payMethod)) balanceSum = 1;
            else if ("拉卡拉".Equals(payMethod)) lkSum = 1;
            double fBalanceRatio = balanceSum;
            // 拉卡拉原路退回：只退拉卡拉支付部分，并扣除该单已退的拉卡拉金额
            double lkRefund = Round2(refundAmount * lkSum);
            string lkOrderId = sale.GetString("lk_order_id");
            if (lkRefund > 0.005)
            {
                object pr = ctx.Db.Db().Scalar("SELECT COALESCE(SUM(lk_refund),0) FROM refunds WHERE order_no = ?", orderNo);
                double done = pr == null ? 0 : Convert.ToDouble(pr, CultureInfo.InvariantCulture);
                double pool = Math.Max(0, Round2(salePayable * lkSum - done));
                if (lkRefund > pool) lkRefund = pool;
            }
            // Amounts under half a cent are dropped. A real amount without a stored transaction id
            // stops the refund before any write, with guidance to refund by hand or use orderless
            // refund.
            if (lkRefund <= 0.005) lkRefund = 0;                          // 无拉卡拉部分可退
            else if (string.IsNullOrEmpty(lkOrderId))
                throw ApiException.Conflict("该单为拉卡拉支付但未记录拉卡拉交易号（升级前的旧单据），无法自动原路退回。\r\n请到拉卡拉商户后台按原交易手动退款，或用「无单退货」给顾客退现金（勿重复退款）");

            // These are filled inside the transaction and reported in the response and audit text
            // after it.
            double pointsDeducted = 0;
            double pointsRestored = 0;
            string pointsRestoreSkipped = null;
            double balanceRefunded = 0;   // 实际退到会员余额
            bool allRefunded = true;
            List<string> restockSkipped = new List<string>();   // 商品档案已删除、未回滚库存的条码
            ctx.Db.Db().InTransaction(delegate
            {
                foreach (RefundLine l in lines)
                {
                    // 套餐行：按套餐子商品逐个回库存，进价取销售出库时的进价
                    const string comboPrefix = "COMBO:";
                    // A combo line restocks its current combo components, each at the cost
                    // recorded on this order's outbound flow row, falling back to the goods'
                    // current cost. An unparseable id or an empty combo is only listed as skipped.
                    if (l.Barcode.StartsWith(comboPrefix, StringComparison.Ordinal))
                    {
                        long cid;
                        if (!long.TryParse(l.Barcode.Substring(comboPrefix.Length),
                                NumberStyles.Integer, CultureInfo.InvariantCulture, out cid))
                        {
                            restockSkipped.Add(l.Barcode);
                            continue;
                        }
                        List<Row> citems = new List<Row>();
                        foreach (Row ci in ctx.Db.Db().Query(
                            "SELECT * FROM combo_items WHERE combo_id = ? ORDER BY id", cid))
                            citems.Add(ci);
                        if (citems.Count == 0) { restockSkipped.Add(l.Barcode); continue; }
                        foreach (Row ci in citems)
                        {
                            string itemBarcode = ci.GetString("barcode");
                            Row cg = ctx.Db.Db().Query(
                                "SELECT barcode, manage_stock, cost_price FROM goods WHERE barcode = ?",
                                itemBarcode).First();
                            if (cg == null) { restockSkipped.Add(itemBarcode); continue; }
                            if (!cg.GetBoolean("manage_stock")) continue;
                            object realCp = ctx.Db.Db().Scalar(
                                "SELECT cost_price FROM stock_flow WHERE biz_no = ? AND barcode = ? AND biz_type = '销售出库' LIMIT 1",
                                orderNo, itemBarcode);
                            double rcp = realCp == null ? cg.GetDouble("cost_price") : Convert.ToDouble(realCp, CultureInfo.InvariantCulture);
                            // Component qty = per-combo qty × refunded combo qty. Combo lines have
                            // factor 1, so l.Qty is the combo count.
                            double itemQty = Round4(ci.GetDouble("qty") * l.Qty);
                            RestockNoTx(ctx, itemBarcode, itemQty, rcp, "退货入库", refundNo, s.Username, now);
                        }
                        continue;
                    }
                    // Single goods restock at the cost snapshot from the sale row. Deleted goods
                    // are listed as skipped, and goods without stock management are not restocked.
                    Row g = ctx.Db.Db().Query("SELECT barcode, manage_stock FROM goods WHERE barcode = ?", l.Barcode).First();
                    if (g == null) { restockSkipped.Add(l.Barcode); continue; }    // 商品档案已删除：跳过回库存，其余照常
                    if (g.GetBoolean("manage_stock"))
                        RestockNoTx(ctx, l.Barcode, l.Qty, l.Cost, "退货入库", refundNo, s.Username, now);
                }
                // If the order's member has since been deleted, all member adjustments are skipped
                // and the reason is reported, while stock and refund rows are still written.
                if (memberPhone != null && memberPhone.Trim().Length > 0
                    && ctx.Db.Db().Query("SELECT phone FROM members WHERE phone = ?", memberPhone).IsEmpty())
                {
                    pointsRestoreSkipped = "会员档案已删除（" + memberPhone + "），本次未回补兑换积分与储值";
                }
                else if (memberPhone != null && memberPhone.Trim().Length > 0)
                {
                    Row m = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", memberPhone).First();
                    if (m == null) throw ApiException.NotFound("未找到会员: " + memberPhone);
                    // Sums the earned points already taken back by earlier refunds of this order,
                    // found through their refund numbers, and turns the negative sum into a
                    // positive amount.
                    object prd = ctx.Db.Db().Scalar(
                        "SELECT COALESCE(SUM(chg),0) FROM points_flow pf JOIN refunds rf ON rf.refund_no = pf.biz_no WHERE rf.order_no = ? AND pf.reason = '退货扣回'",
                        orderNo);
                    double alreadyDed = 0;
                    if (prd != null) alreadyDed = -Convert.ToDouble(prd, CultureInfo.InvariantCulture);
                    // 按累计退款占实付的比例扣回当初获得的积分，扣除已扣部分，且不超过会员现有积分
                    double redeemCap = salePayable > 0
                        ? Math.Min(salePointsEarned, Math.Floor(salePointsEarned * (alreadyRefunded + refundAmount) / salePayable))
                        : 0;
                    double dPts = Math.Max(0, Math.Min(redeemCap - alreadyDed, m.GetDouble("points")));
                    if (dPts > 0)
                    {
                        ctx.Db.Db().Exec("UPDATE members SET points = points - ? WHERE phone = ?", dPts, memberPhone);
                        ctx.Db.Db().Exec(
                            "INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                            memberPhone, -dPts, "退货扣回", refundNo, s.Username, now);
                        pointsDeducted = dPts;
                    }
                    if (fBalanceRatio > 0) {
                        // 余额支付部分按比例退回会员余额
                        double refundable = Round2(refundAmount * fBalanceRatio);
                        if (refundable > 0) {
                            ctx.Db.Db().Exec("UPDATE members SET balance = balance + ? WHERE phone = ?", refundable, memberPhone);
                            ctx.Db.Db().Exec("INSERT INTO recharges(phone, amount, bonus, pay_method, operator, create_time, type) VALUES(?,?,?,?,?,?,'sale_refund')",
                                memberPhone, refundable, 0, "退货退回", s.Username, now);
                            balanceRefunded = refundable;
                        }
                    }
                    if (pointsRestores.Count > 0)
                    {
                        // When points are turned off, the exchange points are not restored and the
                        // response and audit say so, while the rest of the refund still completes.
                        if (!MemberHandlers.PointsEnabled(ctx))
                        {
                            pointsRestoreSkipped = "积分功能已关闭，本次未回补兑换积分 " + CsvUtil.Fmt(pointsRestore);
                        }
                        else
                        {
                            ctx.Db.Db().Exec("UPDATE members SET points = points + ? WHERE phone = ?", pointsRestore, memberPhone);
                            foreach (RefundLine rl in pointsRestores)
                                ctx.Db.Db().Exec(
                                    "INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time, goods_barcode) VALUES(?,?,?,?,?,?,?)",
                                    memberPhone, rl.PointsBack, "兑换退货", refundNo, s.Username, now, rl.Barcode);
                            pointsRestored = pointsRestore;
                        }
                    }
                }
                else if (pointsRestores.Count > 0)
                {
                    pointsRestoreSkipped = "本单未绑定会员，本次未回补兑换积分 " + CsvUtil.Fmt(pointsRestore);
                }
                // The refund row records the apportioned total and the external share, which later
                // refunds of this order read back.
                ctx.Db.Db().Exec(
                    "INSERT INTO refunds(refund_no, order_no, amount, reason, pay_method, operator, create_time, lk_refund) VALUES(?,?,?,?,?,?,?,?)",
                    refundNo, orderNo, refundAmount, reason, "原路退回", s.Username, now, lkRefund);
                foreach (RefundLine l in lines)
                {
                    // item_id is 0 for lines located by barcode, which RowRefundedMap then spreads
                    // over rows by barcode+unit.
                    ctx.Db.Db().Exec(
                        "INSERT INTO refund_items(refund_no, order_no, barcode, name, price, qty, subtotal, unit_name, unit_factor, item_id) VALUES(?,?,?,?,?,?,?,?,?,?)",
                        refundNo, orderNo, l.Barcode, l.Name, l.Price, l.Qty, l.RefundAmt, l.UnitName, l.UnitFactor, l.ItemId);   // item_id 记订单行（按条码退时为 0）
                }
                // Runs after this refund's items are inserted, so they are counted. The order is
                // fully refunded only when every barcode, summed over all units, has refunded at
                // least its sold quantity.
                foreach (Row lv in ctx.Db.Db().Query(
                    "SELECT barcode, SUM(qty) AS q FROM sale_items WHERE order_no = ? GROUP BY barcode",
                    orderNo))
                {
                    if (RefundedQtyOf(ctx.Db.Db(), orderNo, lv.GetString("barcode")) < lv.GetDouble("q") - 1e-9)
                    { allRefunded = false; break; }
                }
                // 单据状态按退货总量更新
                ctx.Db.Db().Exec("UPDATE sales SET status = ? WHERE order_no = ?", allRefunded ? "已退货" : "部分退货", orderNo);
                // 拉卡拉原路退回放在事务最后：失败则抛错回滚，单据与库存都不变
                if (lkRefund > 0.005)
                {
                    // The amount is sent in cents, rounded half away from zero (22.5 becomes
                    // 2250), and tagged "TK" plus the refund number. A failure throws here, after
                    // all database writes of this refund.
                    Pay.LakalaClient.RefundResult r = PayHandlers.BuildLakala(ctx).Refund(
                        "TK" + refundNo, lkOrderId, (long)Math.Round(lkRefund * 100, MidpointRounding.AwayFromZero));
                    if (!r.Success)
                        throw ApiException.Conflict("拉卡拉原路退回失败：" + r.Message + "。本次退货已取消；可稍后重试，或用「无单退货」给顾客退现金");
                }
            });
            // Quantities and prices in the response are converted back to display units. Amounts
            // are the apportioned, possibly shrunk, values.
            JObject o = new JObject();
            o["refundNo"] = refundNo;
            o["orderNo"] = orderNo;
            o["amount"] = refundAmount;
            o["payMethod"] = "原路退回";
            o["status"] = allRefunded ? "已退货" : "部分退货";
            o["pointsDeducted"] = pointsDeducted;
            o["pointsRestored"] = pointsRestored;
            if (pointsRestoreSkipped != null) o["pointsRestoreSkipped"] = pointsRestoreSkipped;
            o["balanceRefunded"] = balanceRefunded;   // 储值支付部分实际退回会员余额
            o["lkRefunded"] = lkRefund;               // 拉卡拉原路退回金额（0=无拉卡拉支付部分）
            JArray retLines = new JArray();
            foreach (RefundLine l in lines)
            {
                JObject ro = new JObject();
                ro["barcode"] = l.Barcode;
                ro["name"] = l.Name;
                ro["price"] = Round4(l.Price * l.UnitFactor);        // 换回显示单位单价
                ro["qty"] = Round4(l.Qty / l.UnitFactor);            // 换回显示单位数量
                ro["subtotal"] = l.RefundAmt;
                if (l.UnitName != null) ro["unitName"] = l.UnitName;
                retLines.Add(ro);
            }
            o["items"] = retLines;
            string refDet = "退款金额 " + CsvUtil.Fmt(refundAmount) + " 原因 " + (reason == null ? "无" : reason)
                + " 明细 " + lines.Count + " 行";
            if (lkRefund > 0.005) refDet += " 拉卡拉原路退回 " + CsvUtil.Fmt(lkRefund);
            if (pointsRestored > 0) refDet += " 兑换退货回补积分 " + CsvUtil.Fmt(pointsRestored);
            if (pointsRestoreSkipped != null) refDet += "；" + pointsRestoreSkipped;
            if (restockSkipped.Count > 0) refDet += "；商品档案已删除未回滚库存: " + ListText(restockSkipped);
            // The audit operator comes from ApiServer.OperatorOf, not from the session used in the
            // rows above.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "sale.refund", orderNo, refDet);
            return ApiResponse.Ok(o);
        }

        // ---- 无单退货（找不到原单，按当前商品档案退款到现金/余额）----

        public static ApiResponse OrderlessRefund(ApiRequest req, ApiContext ctx)
        {
            // Refunds goods with no original order, using current sale prices from the goods
            // records as the ceiling. The cashier enters the amount, which is split over lines by
            // price share, and pays out as cash or member balance. Stock comes back at current
            // cost. Refund rows use an empty order number so they stay apart from order-based
            // refunds.
            TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "POS_REFUND");
            var itemsTok = req.Body["items"];
            if (itemsTok == null || itemsTok.Type != JTokenType.Array || ((JArray)itemsTok).Count == 0)
                throw ApiException.BadRequest("请选择退货商品");
            List<RefundLine> lines = new List<RefundLine>();
            HashSet<string> seen = new HashSet<string>();
            double grossTotal = 0;
            foreach (var pe in (JArray)itemsTok)
            {
                if (pe.Type != JTokenType.Object) throw ApiException.BadRequest("退货明细格式错误");
                JObject o = (JObject)pe;
                string barcode = o["barcode"] == null || o["barcode"].Type == JTokenType.Null ? "" : o["barcode"].Value<string>().Trim();
                var qt = o["qty"];
                double qty = qt == null || qt.Type == JTokenType.Null ? 0 : qt.Value<double>();
                var un = o["unitName"];
                string uName = un == null || un.Type == JTokenType.Null ? "" : un.Value<string>().Trim();
                if (barcode.Length == 0) throw ApiException.BadRequest("退货商品条码不能为空");
                if (qty <= 0) throw ApiException.BadRequest("退货数量必须大于0: " + barcode);
                // Duplicate barcode+unit lines are rejected, so each goods and unit appears once
                // per request.
                if (!seen.Add(barcode + "|" + uName)) throw ApiException.BadRequest("退货商品重复: " + barcode);
                Row g = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode).First();
                // Unlike Refund, missing goods reject the whole request here, because their price
                // is needed for the ceiling.
                if (g == null) throw ApiException.BadRequest("商品档案不存在: " + barcode);
                string defUnit = g.GetString("unit");
                bool usingUnit = uName.Length > 0 && !uName.Equals(defUnit == null ? "" : defUnit, StringComparison.Ordinal);
                double factor = 1, unitPrice = g.GetDouble("sale_price");
                if (usingUnit)
                {
                    Row gu = ctx.Db.Db().Query("SELECT * FROM goods_unit WHERE barcode = ? AND unit_name = ?", barcode, uName).First();
                    if (gu == null) throw ApiException.BadRequest("该商品未设置单位「" + uName + "」: " + g.GetString("name"));
                    factor = gu.GetDouble("factor");
                    unitPrice = gu.IsNull("sale_price") ? Round2(g.GetDouble("sale_price") * factor) : gu.GetDouble("sale_price");   // 显示单位售价，未设置时按基础售价 × factor
                }
                RefundLine l = new RefundLine();
                l.Barcode = barcode;
                l.Name = usingUnit ? g.GetString("name") + "(" + uName + ")" : g.GetString("name");
                // Unit price is converted to base units, for example 30 / 12 = 2.5, and qty to
                // base units, matching what RestockNoTx and refund_items expect.
                l.Price = Round4(unitPrice / factor);                     // 基础单位单价
                l.Qty = Round4(qty * factor);                              // 基础单位数量
                l.Cost = g.GetDouble("cost_price");
                l.UnitName = usingUnit ? uName : null;
                l.UnitFactor = factor;
                lines.Add(l);
                // The ceiling uses display price × display qty, rounded per line and on the
                // running sum.
                grossTotal = Round2(grossTotal + Round2(unitPrice * qty));
            }

            // 实退金额由收银员填写，不能超过按售价计算的合计
            var ap = req.Body["amount"];
            // A missing amount reads as -1 and is rejected. The > 0 test also rejects NaN.
            double refundAmount = ap == null || ap.Type == JTokenType.Null ? -1 : ap.Value<double>();
            if (!(refundAmount > 0)) throw ApiException.BadRequest("实退金额必须大于0");
            refundAmount = Round2(refundAmount);
            if (refundAmount > grossTotal + 1e-6)
                throw ApiException.Conflict("实退金额超过退款合计（" + CsvUtil.Fmt(grossTotal) + "）");

            double ratio = grossTotal > 0 ? refundAmount / grossTotal : 0;
            double amtRun = 0;
            for (int i = 0; i < lines.Count; i++)
            {
                // Lines get their price share of the entered amount, and the last line absorbs
                // rounding. For example, 40 over a gross of 50 with lines of 30 and 20 gives 24
                // and 16.
                double line = i == lines.Count - 1
                    ? Round2(refundAmount - amtRun)
                    : Round2(lines[i].Price * lines[i].Qty * ratio);
                lines[i].RefundAmt = line;
                amtRun = Round2(amtRun + line);
            }

            // 退款方式（只能现金/余额）
            var pm = req.BodyString("payMethod");
            string payMethod = pm == null ? "" : pm.Trim();
            if (payMethod.Length == 0) throw ApiException.BadRequest("请选择退款方式");
            if (!"现金".Equals(payMethod) && !"余额".Equals(payMethod))
                throw ApiException.BadRequest("无单退货退款方式仅支持「现金」或「余额」");
            var mb = req.BodyString("memberPhone");
            string memberPhone = mb == null || mb.Trim().Length == 0 ? null : mb.Trim();
            // The member is checked before the transaction, and refunding to balance requires one.
            if (memberPhone != null && ctx.Db.Db().Query("SELECT phone FROM members WHERE phone = ?", memberPhone).IsEmpty())
                throw ApiException.NotFound("未找到会员: " + memberPhone);
            if ("余额".Equals(payMethod) && memberPhone == null) throw ApiException.BadRequest("退到余额需先绑定会员");
            var rs = req.BodyString("reason");
            if (rs != null && rs.Trim().Length == 0) rs = null;
            string reason = rs == null ? null : rs.Trim();

            string refundNo = "TH" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            string now = Seeder.Now();
            double pointsDeducted = 0, balanceRefunded = 0;

            ctx.Db.Db().InTransaction(delegate
            {
                foreach (RefundLine l in lines)   // 管理库存的商品退货入库
                {
                    Row g = ctx.Db.Db().Query("SELECT barcode, manage_stock FROM goods WHERE barcode = ?", l.Barcode).First();
                    // Goods deleted since validation, or without stock management, are not
                    // restocked and are not reported.
                    if (g != null && g.GetBoolean("manage_stock"))
                        RestockNoTx(ctx, l.Barcode, l.Qty, l.Cost, "退货入库", refundNo, s.Username, now);
                }
                if (memberPhone != null)
                {
                    Row m = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", memberPhone).First();
                    if (m == null) throw ApiException.NotFound("未找到会员: " + memberPhone);
                    // The full amount goes to the member's balance and is logged like Refund's
                    // balance return, as a sale_refund recharge.
                    if ("余额".Equals(payMethod))
                    {
                        ctx.Db.Db().Exec("UPDATE members SET balance = balance + ? WHERE phone = ?", refundAmount, memberPhone);
                        ctx.Db.Db().Exec("INSERT INTO recharges(phone, amount, bonus, pay_method, operator, create_time, type) VALUES(?,?,?,?,?,?,'sale_refund')",
                            memberPhone, refundAmount, 0, "退货退回", s.Username, now);
                        balanceRefunded = refundAmount;
                    }
                    double curPts = m.GetDouble("points");
                    // Points for the refund amount are deducted by the points_rate rule whenever a
                    // member is given, limited to the member's current points.
                    double dPts = Math.Min(PointsByRule(ctx, refundAmount), curPts);
                    if (dPts > 0)
                    {
                        ctx.Db.Db().Exec("UPDATE members SET points = points - ? WHERE phone = ?", dPts, memberPhone);
                        ctx.Db.Db().Exec(
                            "INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                            memberPhone, -dPts, "退货扣回", refundNo, s.Username, now);
                        pointsDeducted = dPts;
                    }
                }
                // The empty order number keeps this refund out of RefundedAmountOf and
                // RowRefundedMap for any real order.
                ctx.Db.Db().Exec(
                    "INSERT INTO refunds(refund_no, order_no, amount, reason, pay_method, operator, create_time) VALUES(?,?,?,?,?,?,?)",
                    refundNo, "", refundAmount, reason, payMethod, s.Username, now);
                foreach (RefundLine l in lines)
                {
                    ctx.Db.Db().Exec(
                        "INSERT INTO refund_items(refund_no, order_no, barcode, name, price, qty, subtotal, unit_name, unit_factor) VALUES(?,?,?,?,?,?,?,?,?)",
                        refundNo, "", l.Barcode, l.Name, l.Price, l.Qty, l.RefundAmt, l.UnitName, l.UnitFactor);
                }
            });

            // The response mirrors Refund's shape but has no external payment or exchange-point
            // fields.
            JObject ro = new JObject();
            ro["refundNo"] = refundNo;
            ro["amount"] = refundAmount;
            ro["payMethod"] = payMethod;
            ro["balanceRefunded"] = balanceRefunded;
            ro["pointsDeducted"] = pointsDeducted;
            JArray rl = new JArray();
            foreach (RefundLine l in lines)
            {
                JObject r = new JObject();
                r["barcode"] = l.Barcode; r["name"] = l.Name;
                r["price"] = Round4(l.Price * l.UnitFactor);     // 换回显示单位单价
                r["qty"] = Round4(l.Qty / l.UnitFactor);         // 换回显示单位数量
                r["subtotal"] = l.RefundAmt;
                if (l.UnitName != null) r["unitName"] = l.UnitName;
                rl.Add(r);
            }
            ro["items"] = rl;
            // The audit key is the refund number, since there is no order number.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "sale.refund.orderless", refundNo,
                "无单退货 退款金额 " + CsvUtil.Fmt(refundAmount) + " 退款方式 " + payMethod
                + " 会员 " + (memberPhone == null ? "无" : memberPhone)
                + " 余额回滚 " + CsvUtil.Fmt(balanceRefunded) + " 积分扣回 " + CsvUtil.Fmt(pointsDeducted)
                + " 原因 " + (reason == null ? "无" : reason) + " 明细 " + lines.Count + " 行");
            return ApiResponse.Ok(ro);
        }
    }
}
