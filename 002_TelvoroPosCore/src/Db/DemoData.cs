/*
 * Fills an empty point-of-sale database with ten days of demo activity and returns a summary of
 * what it inserted. Everything runs inside one db.InTransaction delegate, in a fixed order: goods,
 * member categories, members, suppliers, rules, opening stock, recharges, random sales, one
 * refund, then a final stock write-back. The in-memory stockMap is shared across these steps and
 * carries the running quantity for each barcode. Later steps read rows written by earlier ones, so
 * the order matters: balance payments need the recharges, and the refund needs the sales.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>演示数据生成（近 10 天销售、充值、退货）。</summary>
    internal static class DemoData
    {
        // 商品清单：[barcode, name, category, unit, costPrice, salePrice, initialStock]
        private static readonly object[][] Goods = {
            new object[]{"6901010100011","可口可乐 330ml","饮料","瓶",2.2,3.5,120.0},
            new object[]{"6901010100028","雪碧 330ml","饮料","瓶",2.2,3.5,100.0},
            new object[]{"6901010100035","芬达橙味 330ml","饮料","瓶",2.2,3.5,80.0},
            new object[]{"6901010100042","农夫山泉 550ml","饮料","瓶",1.1,2.0,200.0},
            new object[]{"6901010100059","娃哈哈纯净水 596ml","饮料","瓶",1.0,2.0,150.0},
            new object[]{"6901010100066","康师傅冰红茶 500ml","饮料","瓶",2.5,4.0,90.0},
            new object[]{"6901010100073","王老吉 310ml","饮料","罐",2.8,4.5,60.0},
            new object[]{"6901010100080","红牛 250ml","饮料","罐",4.5,6.0,48.0},
            new object[]{"6901010100097","乐事薯片原味 70g","零食","袋",4.5,6.5,70.0},
            new object[]{"6901010100103","奥利奥夹心饼干 116g","零食","盒",5.2,7.5,55.0},
            new object[]{"6901010100110","好丽友派 6枚","零食","盒",6.0,8.5,40.0},
            new object[]{"6901010100127","旺旺雪饼 84g","零食","袋",4.0,6.0,65.0},
            new object[]{"6901010100134","洽洽香瓜子 108g","零食","袋",5.0,7.0,50.0},
            new object[]{"6901010100141","德芙牛奶巧克力 43g","零食","块",6.5,9.0,35.0},
            new object[]{"6901010100158","士力架 51g","零食","块",3.5,5.0,45.0},
            new object[]{"6901010100165","益达口香糖 40粒","零食","瓶",7.5,10.0,30.0},
            new object[]{"6901010100172","蒙牛纯牛奶 250ml","乳品","盒",2.3,3.5,100.0},
            new object[]{"6901010100189","伊利安慕希 205g","乳品","盒",4.8,7.0,60.0},
            new object[]{"6901010100196","光明酸奶 100g×8","乳品","排",8.5,12.0,40.0},
            new object[]{"6901010100202","君乐宝简醇酸奶","乳品","袋",2.5,4.0,50.0},
            new object[]{"6901010100219","康师傅红烧牛肉面","方便食品","袋",3.2,4.5,120.0},
            new object[]{"6901010100226","统一老坛酸菜面","方便食品","袋",3.2,4.5,100.0},
            new object[]{"6901010100233","双汇王中王火腿肠","方便食品","根",1.8,2.5,150.0},
            new object[]{"6901010100240","乡巴佬卤蛋","方便食品","个",1.2,2.0,80.0},
            new object[]{"6901010100257","心相印抽纸 3层","日用","包",3.5,5.0,90.0},
            new object[]{"6901010100264","清风卷纸 10卷","日用","提",9.0,13.0,40.0},
            new object[]{"6901010100271","雕牌洗洁精 500g","日用","瓶",5.0,7.5,45.0},
            new object[]{"6901010100288","立白洗衣液 1kg","日用","瓶",12.0,16.5,30.0},
            new object[]{"6901010100295","舒肤佳香皂 115g","日用","块",3.8,5.5,55.0},
            new object[]{"6901010100301","海飞丝洗发水 200ml","日用","瓶",18.0,25.0,25.0},
            new object[]{"6901010100318","高露洁牙膏 120g","日用","支",6.5,9.5,40.0},
            new object[]{"6901010100325","三笑牙刷 2支装","日用","板",4.0,6.0,50.0},
            new object[]{"6901010100332","金龙鱼调和油 1.8L","粮油","桶",25.0,32.0,20.0},
            new object[]{"6901010100349","福临门大米 5kg","粮油","袋",32.0,42.0,15.0},
            new object[]{"6901010100356","白砂糖 400g","粮油","袋",3.5,5.0,35.0},
            new object[]{"6901010100363","加碘精制盐 400g","粮油","袋",1.5,2.5,60.0}
        };

        /// <summary>
        /// Member prices keyed by barcode. Goods not listed here fall back to their sale price,
        /// both when the goods row is inserted and when PayableForMember prices a VIP order.
        /// </summary>
        private static readonly Dictionary<string, double> MemberPrices = new Dictionary<string, double>
        {
            { "6901010100011", 3.2 }, { "6901010100097", 5.9 }, { "6901010100172", 3.2 }, { "6901010100219", 4.0 }
        };

        /// <summary>
        /// Each entry is phone, name and category name. An empty category is stored as NULL, and
        /// PayableForMember then treats it as having no discount.
        /// </summary>
        private static readonly object[][] Members = {
            new object[]{"13800000001","张伟","普通会员"},
            new object[]{"13800000002","李娜","普通会员"},
            new object[]{"13800000003","王强","VIP会员"},
            new object[]{"13800000004","刘敏","员工"},
            new object[]{"13800000005","陈晨",""},
            new object[]{"13800000006","杨帆","VIP会员"},
            new object[]{"13800000007","赵磊","普通会员"},
            new object[]{"13800000008","周洁","普通会员"}
        };

        /// <summary>
        /// Discount percent per category, where 100 means no discount. It repeats the values in the
        /// member_categories rows inserted in step 2 so sales can be priced without querying the
        /// database, so the two sets of literals have to change together.
        /// </summary>
        private static readonly Dictionary<string, double> CategoryDiscount = new Dictionary<string, double>
        {
            { "普通会员", 95 }, { "VIP会员", 100 }, { "员工", 88 }
        };

        /// <summary>
        /// The counters are captured by the transaction delegate and read after it returns.
        /// stockFlowCount goes up once for every stock_flow insert, whether opening stock, a sale
        /// line or a refund line.
        /// </summary>
        public static JObject Generate(ISqlDatabase db)
        {
            var rnd = new Random();
            DateTime now = DateTime.Now;
            // start is midnight nine days before today, so the sales loop covers ten calendar days
            // including today. For example, at 15:30 on the 20th, start is the 11th at 00:00 and
            // the last day generated is the 20th.
            DateTime start = now.Date.AddDays(-9);

            int saleCount = 0, saleItemCount = 0, rechargeCount = 0, stockFlowCount = 0;
            // Running stock per barcode, seeded from the initial stock and changed by each sale
            // and refund line. It lets each stock_flow row carry a balance_qty without querying
            // goods, and step 10 writes the final values back.
            var stockMap = new Dictionary<string, double>();

            db.InTransaction(delegate
            {
                // 1. 商品档案
                foreach (object[] g in Goods)
                {
                    string barcode = (string)g[0];
                    double cost = (double)g[4], sale = (double)g[5], stock = (double)g[6];
                    double memberPrice;
                    // A member_price column is always filled: it holds the member price when one
                    // exists, otherwise the plain sale price.
                    if (!MemberPrices.TryGetValue(barcode, out memberPrice)) memberPrice = sale;
                    db.Exec(
                        "INSERT INTO goods(barcode, name, category, unit, cost_price, sale_price, member_price, stock_qty, warn_qty, manage_stock, disabled, create_source, create_time) " +
                        "VALUES(?,?,?,?,?,?,?,?,?,1,0,'演示数据',?)",
                        barcode, (string)g[1], (string)g[2], (string)g[3], cost, sale, memberPrice, stock, 5.0, Fmt(start.AddHours(-10)));
                    // This seed must happen before any sale, because step 8 reads
                    // stockMap[barcode] without a ContainsKey check.
                    stockMap[barcode] = stock;
                }

                // 2. 会员分类
                db.Exec("INSERT INTO member_categories(name, discount, use_member_price, create_time) VALUES('普通会员',95,0,?)", Fmt(start.AddHours(-10)));
                db.Exec("INSERT INTO member_categories(name, discount, use_member_price, create_time) VALUES('VIP会员',100,1,?)", Fmt(start.AddHours(-10)));
                db.Exec("INSERT INTO member_categories(name, discount, use_member_price, create_time) VALUES('员工',88,0,?)", Fmt(start.AddHours(-10)));

                // 3. 会员
                foreach (object[] m in Members)
                {
                    string phone = (string)m[0]; string catName = (string)m[2];
                    // Only these two phones receive the 100-point join gift, matching the
                    // open_gift rule inserted below. Their starting points and a matching
                    // points_flow row are written together, so the points ledger agrees with the
                    // balance.
                    bool hasJoinGift = phone == "13800000001" || phone == "13800000003";
                    db.Exec(
                        "INSERT INTO members(phone, name, category, points, balance, reg_source, reg_operator, create_time) VALUES(?,?,?,?,0,'演示数据','admin',?)",
                        phone, (string)m[1], catName.Length == 0 ? null : catName, hasJoinGift ? 100.0 : 0.0, Fmt(start.AddHours(-9)));
                    if (hasJoinGift)
                        db.Exec("INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,100,'开卡赠送',NULL,'admin',?)", phone, Fmt(start.AddHours(-9)));
                }

                // 4. 供应商
                db.Exec("INSERT INTO suppliers(name, contact, phone, create_time) VALUES('崂山百货批发部','刘经理','0532-88880001',?)", Fmt(start.AddHours(-10)));
                db.Exec("INSERT INTO suppliers(name, contact, phone, create_time) VALUES('华东食品配送','王经理','0532-88880002',?)", Fmt(start.AddHours(-10)));
                db.Exec("INSERT INTO suppliers(name, contact, phone, create_time) VALUES('百润日化','张经理','0532-88880003',?)", Fmt(start.AddHours(-10)));

                // 5. 规则
                db.Exec("INSERT INTO rules(rule_type, param1, param2, enabled) VALUES('points_rate','1','1',1)");
                db.Exec("INSERT INTO rules(rule_type, param1, param2, enabled) VALUES('recharge_bonus','100','10',1)");
                db.Exec("INSERT INTO rules(rule_type, param1, param2, enabled) VALUES('open_gift','points','100',1)");
                db.Exec("INSERT INTO rules(rule_type, param1, param2, enabled) VALUES('points_exchange','6901010100011','300',1)");
                db.Exec("INSERT INTO rules(rule_type, param1, param2, enabled) VALUES('points_exchange','6901010100257','500',1)");

                // 6. 期初建档入库流水
                foreach (object[] g in Goods)
                {
                    string barcode = (string)g[0];
                    double stock = (double)g[6]; double cost = (double)g[4];
                    // Opening stock rows are stamped at start minus 8 hours, after the goods
                    // (minus 10 h) and members (minus 9 h). A ledger ordered by time therefore
                    // opens with these entries before any sale. The amount is cost times quantity,
                    // for example 2.2 × 120 = 264.
                    db.Exec(
                        "INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?, '期初建档', NULL, ?, ?, ?, ?, ?, 'admin', ?)",
                        barcode, stock, cost, cost, Round2(cost * stock), stock, Fmt(start.AddHours(-8))); stockFlowCount++;
                }

                // 7. 充值记录
                rechargeCount += Recharge(db, "13800000001", 100, 10, "现金", start.AddDays(1).AddHours(10));
                rechargeCount += Recharge(db, "13800000003", 200, 20, "拉卡拉", start.AddDays(3).AddHours(15));
                rechargeCount += Recharge(db, "13800000006", 50, 0, "现金", start.AddDays(6).AddHours(11));
                rechargeCount += Recharge(db, "13800000002", 100, 10, "拉卡拉", start.AddDays(8).AddHours(16));

                // 8. 销售流水
                for (int d = 0; d < 10; d++)
                {
                    DateTime day = start.AddDays(d);
                    // Random.Next has an exclusive upper bound, so each day gets 4 to 12 orders.
                    int orderCount = rnd.Next(4, 13);
                    for (int k = 0; k < orderCount; k++)
                    {
                        // The hour is from 8 to 20. On today's date a generated time can lie in
                        // the future, so it is pulled back to 1 to 89 minutes before now.
                        DateTime t = day.AddHours(rnd.Next(8, 21)).AddMinutes(rnd.Next(0, 60)).AddSeconds(rnd.Next(0, 60));
                        if (t > now) t = now.AddMinutes(-rnd.Next(1, 90));
                        // Each order gets 1 to 5 distinct goods. The first index is taken without
                        // a check and the loop rejects repeats. With 36 goods and at most 5 lines,
                        // the loop always ends.
                        int lineCount = rnd.Next(1, 6);
                        var picked = new List<int>();
                        picked.Add(rnd.Next(Goods.Length));
                        while (picked.Count < lineCount)
                        {
                            int idx = rnd.Next(Goods.Length);
                            if (!picked.Contains(idx)) picked.Add(idx);
                        }

                        // The total is rounded after every addition so it stays at two decimals.
                        // For example, 3 × 3.5 = 10.5 plus 2 × 6.5 = 13 gives 23.5.
                        double total = 0;
                        var lineData = new List<object[]>(); // idx, qty, subtotal
                        foreach (int i in picked)
                        {
                            int qty = rnd.Next(1, 4);
                            double price = (double)Goods[i][5];
                            double subtotal = Round2(price * qty);
                            lineData.Add(new object[]{ i, qty, subtotal });
                            total = Round2(total + subtotal);
                        }

                        // About 35% of orders are assigned to a random member and priced by that
                        // member's category. The rest may get a small manual discount.
                        bool useMember = rnd.Next(100) < 35;
                        string memberPhone = null;
                        double payable = total;
                        if (useMember)
                        {
                            object[] m = Members[rnd.Next(Members.Length)];
                            memberPhone = (string)m[0];
                            payable = PayableForMember(total, lineData, (string)m[2]);
                        }
                        else
                        {
                            bool manual = rnd.Next(100) < 25;
                            // A quarter of non-member orders take a manual discount from 0.1 to
                            // 1.0. The payable amount is clamped at zero.
                            double disc = manual ? Round2(rnd.Next(1, 11) / 10.0) : 0;
                            payable = Round2(total - disc);
                            if (payable < 0) payable = 0;
                        }

                        string orderNo = NewNo(db, "sales", "order_no", "XS", t, rnd);
                        string payMethod = "现金";
                        // payR below 45 means a card payment (拉卡拉), and 45 to 79 means cash. At 80
                        // and above, a member order pays from balance only when the current stored
                        // balance covers payable; otherwise it stays cash, and non-member orders
                        // stay cash.
                        int payR = rnd.Next(100);
                        if (payR < 45) payMethod = "拉卡拉";
                        if (useMember && payR >= 80)
                        {
                            double bal = Num(db.Scalar("SELECT balance FROM members WHERE phone = ?", memberPhone));
                            payMethod = bal >= payable ? "余额" : "现金";
                        }
                        // Points follow the 1:1 points_rate rule on the floored payable amount,
                        // for example 23.46 gives 23 points. Non-member orders earn nothing.
                        double earned = useMember ? Math.Floor(payable) : 0;

                        // The discount column is derived as total minus payable, so it covers both
                        // category pricing and manual discounts.
                        db.Exec(
                            "INSERT INTO sales(order_no, total, discount, payable, pay_method, member_phone, points_earned, points_paid, operator, status, create_time) " +
                            "VALUES(?,?,?,?,?,?,?,0,'admin','完成',?)",
                            orderNo, total, Round2(total - payable), payable, payMethod, memberPhone, earned, Fmt(t));
                        saleCount++;

                        foreach (object[] ld in lineData)
                        {
                            int idx = (int)ld[0]; int qty = (int)ld[1]; double subtotal = (double)ld[2];
                            double price = (double)Goods[idx][5]; double cost = (double)Goods[idx][4];
                            string barcode = (string)Goods[idx][0];
                            db.Exec(
                                "INSERT INTO sale_items(order_no, barcode, name, price, orig_price, qty, is_weight, subtotal, is_gift, cost_price) VALUES(?,?,?,?,?,?,0,?,0,?)",
                                orderNo, barcode, (string)Goods[idx][1], price, price, (double)qty, subtotal, cost);
                            saleItemCount++;
                            // The running balance drops by the quantity sold. This updated value
                            // is what the following stock_flow row records as balance_qty.
                            stockMap[barcode] = stockMap[barcode] - qty;
                            // Sale-out rows carry a negative quantity and a negative cost amount,
                            // for example 2 units at cost 2.2 give qty -2 and amount -4.4.
                            db.Exec(
                                "INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?, '销售出库', ?, ?, NULL, ?, ?, ?, 'admin', ?)",
                                barcode, orderNo, (double)(-qty), cost, Round2(-cost * qty), stockMap[barcode], Fmt(t)); stockFlowCount++;
                        }

                        if (useMember)
                        {
                            if (earned > 0)
                            {
                                db.Exec("UPDATE members SET points = points + ? WHERE phone = ?", earned, memberPhone);
                                db.Exec("INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?, '消费获得', ?, 'admin', ?)",
                                    memberPhone, earned, orderNo, Fmt(t));
                            }
                            // A balance payment is deducted after the sale row exists. The balance
                            // check above reads the value as it stood before this order.
                            if ("余额".Equals(payMethod))
                                db.Exec("UPDATE members SET balance = balance - ? WHERE phone = ?", payable, memberPhone);
                        }
                    }
                }

                // 9. 退货一笔
                Row latest = db.Query(
                    "SELECT order_no, payable, create_time FROM sales WHERE member_phone IS NULL AND status = '完成' AND pay_method = '现金' ORDER BY create_time DESC LIMIT 1").First();
                if (latest != null)
                {
                    string srcOrderNo = latest.GetString("order_no");
                    double srcPayable = latest.GetDouble("payable");
                    // The parse format must stay identical to the one in Fmt, or ParseExact will
                    // throw.
                    DateTime srcTime = DateTime.ParseExact(latest.GetString("create_time"), "yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
                    // The refund is timed two hours after the sale but never later than now, since
                    // the sale may be only minutes old.
                    DateTime rt = srcTime.AddHours(2) > now ? now : srcTime.AddHours(2);
                    string refundNo = NewNo(db, "refunds", "refund_no", "TH", rt, rnd);
                    db.Exec(
                        "INSERT INTO refunds(refund_no, order_no, amount, reason, pay_method, operator, create_time) VALUES(?,?,?, '顾客不满意', '现金', 'admin', ?)",
                        refundNo, srcOrderNo, srcPayable, Fmt(rt));
                    var items = db.Query("SELECT * FROM sale_items WHERE order_no = ?", srcOrderNo);
                    foreach (Row si in items)
                    {
                        double qty = si.GetDouble("qty"); double cost = si.GetDouble("cost_price"); string barcode = si.GetString("barcode");
                        db.Exec(
                            "INSERT INTO refund_items(refund_no, order_no, barcode, name, price, qty, subtotal) VALUES(?,?,?,?,?,?,?)",
                            refundNo, srcOrderNo, barcode, si.GetString("name"), si.GetDouble("price"), qty, si.GetDouble("subtotal"));
                        // Returned quantity goes back into the running balance. A barcode missing
                        // from the map starts from zero.
                        stockMap[barcode] = (stockMap.ContainsKey(barcode) ? stockMap[barcode] : 0) + qty;
                        db.Exec(
                            "INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?, '退货入库', ?, ?, NULL, ?, ?, ?, 'admin', ?)",
                            barcode, refundNo, qty, cost, Round2(cost * qty), stockMap[barcode], Fmt(rt)); stockFlowCount++;
                    }
                    // Marking the sale 已退货 takes it out of the status = '完成' filter, so the same
                    // order is not picked again by that query.
                    db.Exec("UPDATE sales SET status = '已退货' WHERE order_no = ?", srcOrderNo);
                }

                // 10. 回写库存
                foreach (System.Collections.Generic.KeyValuePair<string, double> kv in stockMap)
                    db.Exec("UPDATE goods SET stock_qty = ? WHERE barcode = ?", kv.Value, kv.Key);
            });

            // goods and members are the table sizes, and the other counts come from the counters
            // incremented inside the transaction.
            return new JObject
            {
                { "goods", Goods.Length },
                { "members", Members.Length },
                { "sales", saleCount },
                { "saleItems", saleItemCount },
                { "refunds", 1 },
                { "recharges", rechargeCount },
                { "stockFlow", stockFlowCount },
                { "days", 10 }
            };
        }

        /// <summary>
        /// Updates the member balance first and then logs the recharge row with amount and bonus
        /// kept separate. It returns 1 so the caller can add the result to rechargeCount.
        /// </summary>
        private static int Recharge(ISqlDatabase db, string phone, double amount, double bonus, string payMethod, DateTime t)
        {
            db.Exec("UPDATE members SET balance = balance + ? WHERE phone = ?", amount + bonus, phone);
            db.Exec("INSERT INTO recharges(phone, amount, bonus, pay_method, operator, create_time, type) VALUES(?,?,?,?,'admin',?, 'recharge')",
                phone, amount, bonus, payMethod, Fmt(t));
            return 1;
        }

        /// <summary>
        /// VIP orders are re-priced line by line from member prices and ignore total. For example,
        /// two colas at member price 3.2 give 6.4 instead of 7.0. Every other category takes a
        /// percentage of total, for example staff at 88 on 10.5 give 9.24.
        /// </summary>
        private static double PayableForMember(double total, List<object[]> lineData, string category)
        {
            if ("VIP会员".Equals(category))
            {
                double sum = 0;
                foreach (object[] ld in lineData)
                {
                    int idx = (int)ld[0]; int qty = (int)ld[1];
                    string barcode = (string)Goods[idx][0];
                    double mp;
                    if (!MemberPrices.TryGetValue(barcode, out mp)) mp = (double)Goods[idx][5];
                    sum += mp * qty;
                }
                return Round2(sum);
            }
            double disc;
            // A null category becomes an empty key, which is not in the map, so the discount is
            // 100 and payable equals total.
            if (!CategoryDiscount.TryGetValue(category ?? "", out disc)) disc = 100;
            return Round2(total * disc / 100.0);
        }

        /// <summary>
        /// Builds a number from the prefix, a 14-digit timestamp and a random 100 to 998, then
        /// checks that table for a duplicate. After 20 collisions it falls back to the prefix plus
        /// 16 hex characters of a new GUID. The table and column names are concatenated into the
        /// SQL, and every call in this class passes literal names.
        /// </summary>
        private static string NewNo(ISqlDatabase db, string table, string column, string prefix, DateTime t, Random rnd)
        {
            for (int i = 0; i < 20; i++)
            {
                string no = prefix + t.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + rnd.Next(100, 999).ToString(CultureInfo.InvariantCulture);
                if (Num(db.Scalar("SELECT COUNT(*) FROM " + table + " WHERE " + column + " = ?", no)) <= 0) return no;
            }
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        /// <summary>
        /// Returns 0 for null or any value that cannot be converted, so a missing member balance
        /// reads as zero.
        /// </summary>
        private static double Num(object v)
        {
            if (v == null) return 0;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch (Exception) { return 0; }
        }
        /// <summary>
        /// Rounds to cents with midpoints away from zero, for example 0.125 becomes 0.13 and -0.125
        /// becomes -0.13.
        /// </summary>
        private static double Round2(double v) { return Math.Round(v, 2, MidpointRounding.AwayFromZero); }
        /// <summary>
        /// Produces fixed-width local timestamps with milliseconds, such as 2024-05-01T09:03:07.000
        /// in shape. The fixed width is what lets text ordering and the ParseExact in step 9 work.
        /// </summary>
        private static string Fmt(DateTime t) { return t.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture); }
    }
}
