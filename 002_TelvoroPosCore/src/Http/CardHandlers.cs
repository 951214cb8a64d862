/*
 * Handlers for the count-card HTTP API. A card type sets a price, a number of uses and an optional
 * bound goods barcode. Sell issues a card from a type, copying its name, uses and price into
 * count_cards. Get reports a card's remaining uses, the barcode currently bound by its type, and
 * its redemption history. Redeem spends one use on one item: inside one InTransaction call it
 * writes stock, a zero-amount sale, the card update and a card_flow row, then queues printing
 * outside it. Every public handler starts with ApiServer.RequirePerm.
 */
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Common;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Print;
using System;
using System.Data;
using System.Globalization;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>POS API 次卡：次数型卡按 1 次 1 件扣货。可选绑定核销商品（barcode），
    /// 兑换时必须刷到该商品 —— 服务端强校验防换核销。</summary>
    public static class CardHandlers
    {
        public static ApiResponse Types(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");
            var data = new JArray();
            // The correlated subquery fills barcode_name from goods. A type with no barcode, or a
            // barcode no longer in goods, gets null there, and TypeJson turns that into "".
            foreach (var r in ctx.Db.Db().Query(
                @"SELECT ct.*, (SELECT name FROM goods WHERE barcode = ct.barcode) AS barcode_name FROM card_types ct ORDER BY ct.id"))
                data.Add(TypeJson(r));
            return ApiResponse.Ok(data);
        }

        public static ApiResponse TypeSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS");
            // TypeSave is an upsert keyed by the trimmed name, so sending an existing name edits
            // that type rather than creating a second one.
            var name = req.BodyString("name");
            if (string.IsNullOrWhiteSpace(name)) throw ApiException.BadRequest("卡类型名不能为空");
            name = name.Trim();
            // A missing price defaults to 0, which is accepted; only negative values are rejected.
            double price = req.BodyDouble("price", 0);
            if (price < 0) throw ApiException.BadRequest("卡价不能为负数");
            // The cast truncates, so 2.9 saves as 2, and 0.5 becomes 0 and is rejected.
            long times = (long)req.BodyDouble("times", 0);
            if (times <= 0) throw ApiException.BadRequest("次数必须大于0");

            string barcode = req.BodyString("barcode");
            // A missing or blank barcode leaves the type unbound (stored as null). A non-blank
            // barcode must already exist in goods.
            if (barcode != null)
            {
                barcode = barcode.Trim();
                if (barcode.Length == 0) barcode = null;
                else if (ctx.Db.Db().Query("SELECT barcode FROM goods WHERE barcode = ?", barcode).IsEmpty())
                    throw ApiException.NotFound("未找到商品: " + barcode);
            }

            int enabled = req.BodyBool("enabled", true) ? 1 : 0;
            // When the name matches, price, times, barcode and enabled are overwritten in place
            // and the existing id is returned. Cards already sold keep their own copied times and
            // price, but Get and Redeem read the new barcode.
            var existed = ctx.Db.Db().Query("SELECT * FROM card_types WHERE name = ?", name).First();
            long id;
            if (existed != null)
            {
                ctx.Db.Db().Exec("UPDATE card_types SET price = ?, times = ?, barcode = ?, enabled = ? WHERE id = ?",
                    price, times, barcode, enabled, existed.GetLong("id"));
                id = existed.GetLong("id");
            }
            else
            {
                ctx.Db.Db().Exec("INSERT INTO card_types(name, price, times, barcode, enabled, create_time) VALUES(?,?,?,?,?,?)",
                    name, price, times, barcode, enabled, Seeder.Now());
                // The new id comes from LastInsertId, read right after the insert.
                id = ctx.Db.Db().LastInsertId();
            }
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        public static ApiResponse TypeDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS");
            var idStr = req.PathParam("id");
            // A missing id or a non-integer such as "12a" gives BadRequest before any lookup.
            if (idStr == null || !long.TryParse(idStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out long id))
                throw ApiException.BadRequest("卡类型id无效");
            if (ctx.Db.Db().Query("SELECT id FROM card_types WHERE id = ?", id).IsEmpty())
                throw ApiException.NotFound("卡类型不存在");
            // Only the type row is deleted. Cards sold from it keep their type_id and type_name.
            ctx.Db.Db().Exec("DELETE FROM card_types WHERE id = ?", id);
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>
        /// Null text columns become "", and enabled is sent as the integer 1 or 0 rather than a
        /// boolean.
        /// </summary>
        static JObject TypeJson(Row r) => new JObject
        {
            ["id"] = r.GetLong("id"),
            ["name"] = r.GetString("name"),
            ["price"] = r.GetDouble("price"),
            ["times"] = r.GetLong("times"),
            ["barcode"] = N(r.GetString("barcode")),
            ["barcodeName"] = N(r.GetString("barcode_name")),
            ["enabled"] = r.GetBoolean("enabled") ? 1 : 0
        };

        /// <summary>销卡：按卡类型发一张 total_times = 类型次数的空卡给会员。
        /// 次卡商品和次数均由卡类型预设，售卡时不再选商品。</summary>
        public static ApiResponse Sell(ApiRequest req, ApiContext ctx)
        {
            // The session is kept so its Username can be stored as the card's operator.
            var session = ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            // A missing typeId reads as 0 and goes through the same lookup and NotFound check as
            // any other id.
            long typeId = (long)req.BodyDouble("typeId", 0);
            var type = ctx.Db.Db().Query("SELECT * FROM card_types WHERE id = ?", typeId).First();
            if (type == null) throw ApiException.NotFound("卡类型不存在");
            if (!type.GetBoolean("enabled")) throw ApiException.BadRequest("卡类型已停用: " + type.GetString("name"));

            var memberPhone = req.BodyString("memberPhone");
            // A phone that is blank after trimming counts as no phone, so the card is sold without
            // a member. A non-blank phone must exist in members.
            if (memberPhone != null && memberPhone.Trim().Length == 0) memberPhone = null;
            if (memberPhone != null)
            {
                memberPhone = memberPhone.Trim();
                if (ctx.Db.Db().Query("SELECT phone FROM members WHERE phone = ?", memberPhone).IsEmpty())
                    throw ApiException.NotFound("未找到会员: " + memberPhone);
            }

            string cardNo = NextCardNo(ctx);
            // The new card starts with used_times 0 and status "正常". Name, times and price are
            // copied from the type at sale time.
            ctx.Db.Db().Exec(
                "INSERT INTO count_cards(card_no, type_id, type_name, total_times, used_times, price, member_phone, status, operator, create_time) " +
                "VALUES(?,?,?,?,0,?,?,?,?,?)",
                cardNo, type.GetLong("id"), type.GetString("name"), type.GetLong("times"),
                type.GetDouble("price"), memberPhone, "正常", session.Username, Seeder.Now());

            // A fresh card reports remainTimes equal to totalTimes.
            return ApiResponse.Ok(new JObject
            {
                ["cardNo"] = cardNo, ["typeName"] = type.GetString("name"),
                ["totalTimes"] = type.GetLong("times"), ["remainTimes"] = type.GetLong("times"),
                ["price"] = type.GetDouble("price")
            });
        }

        public static ApiResponse Get(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");
            var cardNo = req.PathParam("cardNo");
            // The path value is trimmed before lookup, so " C123 " and "C123" find the same card.
            if (cardNo == null || cardNo.Trim().Length == 0) throw ApiException.BadRequest("卡号不能为空");
            cardNo = cardNo.Trim();
            var row = ctx.Db.Db().Query("SELECT * FROM count_cards WHERE card_no = ?", cardNo).First();
            if (row == null) throw ApiException.NotFound("未找到次卡: " + cardNo);

            var data = new JObject();
            data["cardNo"] = row.GetString("card_no");
            data["typeId"] = row.GetLong("type_id");
            data["typeName"] = row.GetString("type_name");
            long total = row.GetLong("total_times"), used = row.GetLong("used_times");
            data["totalTimes"] = total;
            data["usedTimes"] = used;
            // The remaining count is clamped at zero, e.g. total 5 and used 7 reports 0 instead of
            // -2.
            data["remainTimes"] = Math.Max(0, total - used);
            data["price"] = row.GetDouble("price");
            data["memberPhone"] = N(row.GetString("member_phone"));
            data["status"] = row.GetString("status");
            data["operator"] = N(row.GetString("operator"));
            data["createTime"] = row.GetString("create_time");
            // 兑换商品：卡类型绑定的 barcode
            string cardBarcode = null;
            // The bound barcode is read from the card's current type, not from the card. If the
            // type row is gone, barcode and barcodeName are both "".
            var typeRes = ctx.Db.Db().Query("SELECT * FROM card_types WHERE id = ?", row.GetLong("type_id")).First();
            if (typeRes != null) cardBarcode = typeRes.GetString("barcode");
            data["barcode"] = N(cardBarcode);
            data["barcodeName"] = cardBarcode == null ? "" :
                N((string)ctx.Db.Db().Scalar("SELECT name FROM goods WHERE barcode = ?", cardBarcode));

            var flows = new JArray();
            // Flows come back in card_flow id order. goods_name falls back to "" when the goods
            // row no longer exists.
            foreach (var f in ctx.Db.Db().Query(
                @"SELECT cf.*, (SELECT name FROM goods WHERE barcode = cf.barcode) AS goods_name
                          FROM card_flow cf WHERE cf.card_no = ? ORDER BY cf.id", cardNo))
            {
                flows.Add(new JObject
                {
                    ["barcode"] = N(f.GetString("barcode")), ["name"] = N(f.GetString("goods_name")),
                    ["orderNo"] = N(f.GetString("order_no")), ["operator"] = N(f.GetString("operator")),
                    ["createTime"] = f.GetString("create_time")
                });
            }
            data["flows"] = flows;
            return ApiResponse.Ok(data);
        }

        /// <summary>次卡扣次 + 兑换商品：写一张计次销售单。
        /// 兑一件商品，次卡 used_times++，写 sales 单 pay_method="次卡"。
        /// 兑换商品由次卡类型绑定（card_types.barcode），服务端强校验防换核销。</summary>
        public static ApiResponse Redeem(ApiRequest req, ApiContext ctx)
        {
            var session = ApiServer.RequirePerm(req, ctx, "POS_OPEN");
            string cardNo = req.BodyString("cardNo");
            if (string.IsNullOrWhiteSpace(cardNo)) throw ApiException.BadRequest("卡号不能为空");
            cardNo = cardNo.Trim();
            // The client must send the scanned barcode even when the type binds one; the server
            // compares the two.
            string bk = req.BodyString("barcode");
            if (string.IsNullOrWhiteSpace(bk)) throw ApiException.BadRequest("核销商品条码不能为空");
            string barcode = bk.Trim();

            var card = ctx.Db.Db().Query("SELECT * FROM count_cards WHERE card_no = ?", cardNo).First();
            if (card == null) throw ApiException.NotFound("未找到次卡: " + cardNo);
            // Only "已作废" is rejected by status. A card marked "已用完" is stopped by the used_times
            // check below.
            if ("已作废".Equals(card.GetString("status"))) throw ApiException.Conflict("次卡已作废");
            long total = card.GetLong("total_times"), used = card.GetLong("used_times");
            // This early check gives a quick error; the same check is repeated inside the
            // transaction against a fresh read.
            if (used >= total) throw ApiException.Conflict("次卡次数已用完");

            // 核销一件该商品（次数型）
            if (ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode).First() == null)
                throw ApiException.NotFound("未找到商品: " + barcode);

            // 兑换绑定校验（事务外）
            var typeRes = ctx.Db.Db().Query("SELECT * FROM card_types WHERE id = ?", card.GetLong("type_id")).First();
            // An empty or null bound barcode, including when the type row no longer exists, lets
            // any barcode present in goods be redeemed. On a mismatch the error names the bound
            // goods, or the raw barcode if that goods row is missing.
            string bound = typeRes == null ? null : typeRes.GetString("barcode");
            if (!string.IsNullOrEmpty(bound) && !bound.Equals(barcode))
            {
                string boundName = (string)ctx.Db.Db().Scalar("SELECT name FROM goods WHERE barcode = ?", bound);
                throw ApiException.BadRequest("该卡仅限兑换: " + (boundName ?? bound));
            }

            // One timestamp is shared by the stock_flow, sales, sale_items context and card_flow
            // rows, so they match.
            var now = Seeder.Now();
            string memberPhone = card.GetString("member_phone");
            // Read once before the transaction and used by the stock check inside it.
            bool allowNeg = SaleHandlers.NegativeStockAllowed(ctx);
            string orderNo = null;
            long newUsed = 0;
            string newStatus = null;

            ctx.Db.Db().InTransaction(() =>
            {
                // 重新读一次次卡（事务内），防止并发兑换导致 used_times 越界
                var c = ctx.Db.Db().Query("SELECT * FROM count_cards WHERE card_no = ?", cardNo).First();
                // This check uses the row read inside the transaction, so a use taken by another
                // request since the first read is seen here.
                if (c.GetLong("used_times") >= c.GetLong("total_times"))
                    throw ApiException.Conflict("次卡次数已用完");

                // The order number is allocated inside the transaction with the rows that use it.
                orderNo = SaleHandlers.NextSaleOrderNo(ctx);

                // 扣库存（次数型兑换只扣一件）
                var goods = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode).First();
                double stock = goods.GetDouble("stock_qty");
                double cost = goods.GetDouble("cost_price");
                if (goods.GetBoolean("manage_stock"))
                {
                    const double qty = 1;
                    // The 1e-9 tolerance lets a stock of 0.9999999999 count as one item. With
                    // stock 0 and negative stock allowed, the balance becomes -1.
                    if (qty > stock + 1e-9 && !allowNeg)
                        throw ApiException.Conflict("库存不足: " + goods.GetString("name")
                                                    + "（剩余 " + CsvUtil.Fmt(stock) + "）");
                    // The balance is rounded to four decimals, e.g. 3.5 in stock leaves 2.5. Goods
                    // without manage_stock get no stock change and no stock_flow row.
                    double bal = SaleHandlers.Round4(stock - qty);
                    ctx.Db.Db().Exec("UPDATE goods SET stock_qty = ? WHERE barcode = ?", bal, barcode);
                    // The flow row records qty -1, no in_price, and amount Round2(-cost), e.g.
                    // -3.2 for a cost of 3.2.
                    ctx.Db.Db().Exec(
                        "INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, " +
                                        "balance_qty, operator, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                        barcode, "销售出库", orderNo, -qty, null, cost,
                        SaleHandlers.Round2(-qty * cost), bal, session.Username, now);
                }

                // 落销售单：金额全 0，付款方式 "次卡"（免扣会员余额）
                ctx.Db.Db().Exec(
                    "INSERT INTO sales(order_no, total, discount, payable, pay_method, " +
                    "member_phone, points_earned, points_paid, operator, status, create_time) " +
                    "VALUES(?,?,?,?,?,?,?,?,?,?,?)",
                    orderNo, 0d, 0d, 0d, "次卡", memberPhone, 0d, 0d,
                    session.Username, "完成", now);
                // The item is priced 0 with subtotal 0, while orig_price keeps the goods'
                // sale_price and cost_price keeps the cost. Qty is 1 and the weight flag is copied
                // from the goods.
                ctx.Db.Db().Exec(
                    "INSERT INTO sale_items(order_no, barcode, name, price, orig_price, qty, is_weight, subtotal, cost_price) " +
                    "VALUES(?,?,?,?,?,?,?,?,?)",
                    orderNo, barcode, goods.GetString("name"), 0d, goods.GetDouble("sale_price"),
                    1d, goods.GetBoolean("is_weight_goods") ? 1 : 0, 0d, cost);

                // 扣次数
                newUsed = c.GetLong("used_times") + 1;
                // The card becomes "已用完" on the use that reaches the total, e.g. total 3 and used
                // 2 gives newUsed 3.
                newStatus = newUsed >= c.GetLong("total_times") ? "已用完" : "正常";
                ctx.Db.Db().Exec("UPDATE count_cards SET used_times = ?, status = ? WHERE card_no = ?",
                    newUsed, newStatus, cardNo);
                // This row links the card to the sale order and is what Get lists as the card's
                // flows.
                ctx.Db.Db().Exec(
                    "INSERT INTO card_flow(card_no, barcode, order_no, operator, create_time) VALUES(?,?,?,?,?)",
                    cardNo, barcode, orderNo, session.Username, now);
            });

            // 小票（事务外）。selfPrint=true：由客户端自行打印小票（开启自动打印且未带 selfNoPrint 时标记 clientPrint），
            // 服务端只派发厨打；否则服务端按设置打印小票，并派发厨打与杯贴。
            var receipt = SaleHandlers.SaleReceiptJson(ctx.Db.Db(), orderNo);
            // The receipt is built from the saved order after InTransaction returns, so it
            // reflects the rows just written.
            if (req.BodyBool("selfPrint", false))
            {
                // clientPrint is set only when auto print is on and selfNoPrint is absent or
                // false.
                if (DeviceBridge.AutoPrint() && !req.BodyBool("selfNoPrint", false)) receipt["clientPrint"] = true;
                // Printing is queued on PrintQueue instead of running in the request.
                PrintQueue.Enqueue(() => KitchenPrint.Dispatch(receipt));
            }
            else
            {
                PrintQueue.Enqueue(() =>
                {
                    // The server prints the receipt only when auto print is on. Kitchen and
                    // cup-sticker dispatch are queued either way.
                    if (DeviceBridge.AutoPrint()) DeviceBridge.PrintReceipt(receipt);
                    KitchenPrint.Dispatch(receipt);
                    CupStickerPrint.Dispatch(receipt);
                });
            }

            // remainTimes uses the total read before the transaction, e.g. total 10 and newUsed 4
            // gives 6.
            return ApiResponse.Ok(new JObject
            {
                ["cardNo"] = cardNo, ["remainTimes"] = total - newUsed,
                ["status"] = newStatus, ["orderNo"] = orderNo, ["receipt"] = receipt
            });
        }

        static string NextCardNo(ApiContext ctx)
        {
            System.DateTime t = System.DateTime.Now;
            // The card number is "C" followed by the local time from year down to milliseconds, as
            // 17 digits.
            string card = "C" + t.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            // On a clash with an existing card_no, the time is moved on 1 ms and rebuilt until no
            // row matches.
            while (ctx.Db.Db().Scalar("SELECT card_no FROM count_cards WHERE card_no = ?", card) != null)
            {
                t = t.AddMilliseconds(1);
                card = "C" + t.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            }
            return card;
        }

        /// <summary>
        /// N maps null to "" so JSON fields hold empty strings instead of nulls.
        /// </summary>
        static string N(string v) => v ?? "";
    }
}
