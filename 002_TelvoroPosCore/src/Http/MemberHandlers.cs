/*
 * Serves the member endpoints of the POS HTTP layer: searching, looking up and importing members,
 * registration, balance top-ups and refunds, points adjustments, and points-for-goods exchange. It
 * also manages the rules table, the global points switch and member categories. Every handler that
 * takes an ApiRequest first calls ApiServer.RequirePerm, then validates input and reads or writes
 * through ctx.Db.Db(), wrapping multi-statement writes in InTransaction. Balance, points and stock
 * changes each leave a row in recharges, points_flow or stock_flow. Every handler that writes ends
 * with an ApiServer.Audit entry, made only after its InTransaction call has returned. MemberJson
 * is the shared output shape, joining a member to its category's discount and member-price flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Text;
using Telvoro.Pos.Core.Common;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Print;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 会员 handler。
    /// 体系：会员类别 + 折扣价体系 + 独立会员价；一条会员 = 一个 (手机号,类别)。
    /// </summary>
    internal static class MemberHandlers
    {
        // JS undefined/null → 写 null（非即 C# null 时 JSON 写入会丢字段，故统一转成 null token）
        private static JToken N(string s) { return s == null ? (JToken)JValue.CreateNull() : s; }

        /// <summary>
        /// Rounds to two decimals with halves going toward positive infinity: 1.235 gives
        /// floor(123.5 + 0.5) = 124, so 1.24, while -1.235 gives floor(-123.0), so -1.23. Values
        /// whose binary form sits just below a half can land on the lower side. Round4 does the
        /// same at four decimals.
        /// </summary>
        private static double Round2(double v) { return Math.Floor(v * 100d + 0.5) / 100d; }
        private static double Round4(double v) { return Math.Floor(v * 10000d + 0.5) / 10000d; }

        /// <summary>数字解析（对应 JS Number(str)）；空→null。</summary>
        private static double? ParseDoubleOrNull(string s)
        {
            // Blank and unparsable text both come back as null rather than as an error, so a
            // malformed rule parameter is treated exactly like a missing one. InvariantCulture
            // with NumberStyles.Float accepts a sign, a '.' decimal point and an exponent, but no
            // thousands separators, so "1,5" gives null.
            if (s == null || s.Trim().Length == 0) return null;
            double d;
            bool ok = double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d);
            return ok ? (double?)d : null;
        }

        /// <summary>数字解析；空→0，格式错误→400。</summary>
        private static double ParseNum(string s)
        {
            // Unlike ParseDoubleOrNull, an empty cell means 0 and bad text throws a 400. Import
            // catches that per row, so one bad number fails only its own line.
            if (s == null || s.Trim().Length == 0) return 0d;
            double d;
            if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            throw ApiException.BadRequest("数字格式错误: " + s);
        }

        /// <summary>
        /// A short CSV row reads its missing trailing columns as "", so the name becomes empty and
        /// points and balance become 0 through ParseNum.
        /// </summary>
        private static string Cell(List<string> row, int idx) { return idx < row.Count ? row[idx] : ""; }

        /// <summary>
        /// Builds the member object returned by List, Get, Register, Recharge, Refund, PointsAdjust
        /// and Update. The category lookup runs one query per member, so a 500-row list issues up
        /// to 500 extra queries.
        /// </summary>
        private static JObject MemberJson(ApiContext ctx, Row m)
        {
            JObject o = new JObject();
            o["phone"] = N(m.GetString("phone"));
            o["name"] = N(m.GetString("name"));
            o["points"] = m.GetDouble("points");
            o["balance"] = m.GetDouble("balance");
            o["regSource"] = N(m.GetString("reg_source"));
            o["regOperator"] = N(m.GetString("reg_operator"));
            o["createTime"] = N(m.GetString("create_time"));
            string cat = m.GetString("category");
            o["category"] = N(cat);
            // Defaults used when the member has no category, or when its category name no longer
            // matches a member_categories row: 100 (no discount, going by CategorySave's range)
            // and no member price.
            double discount = 100d;
            bool useMemberPrice = false;
            if (cat != null && cat.Trim().Length != 0)
            {
                // Categories are matched by name, not id. The null check below covers a name that
                // has no row.
                Row cRow = ctx.Db.Db().Query("SELECT * FROM member_categories WHERE name = ?", cat).First();
                if (cRow != null)
                {
                    discount = cRow.GetDouble("discount");
                    useMemberPrice = cRow.GetBoolean("use_member_price");
                }
            }
            o["categoryDiscount"] = discount;
            o["categoryUseMemberPrice"] = useMemberPrice;
            return o;
        }

        /// <summary>
        /// Returns the bonus of the first enabled recharge_bonus rule, by id, whose param1 equals
        /// the amount and whose param2 is positive. There are no tiers: with rules 100→20 and
        /// 200→50, a top-up of 100 gets 20, but 150 gets 0.
        /// </summary>
        private static double MatchRechargeBonus(ApiContext ctx, double amount)
        {
            var rules = ctx.Db.Db().Query("SELECT param1, param2 FROM rules WHERE rule_type = 'recharge_bonus' AND enabled = 1 ORDER BY id");
            foreach (Row rule in rules)
            {
                double? ruleAmount = ParseDoubleOrNull(rule.GetString("param1"));
                double? ruleBonus = ParseDoubleOrNull(rule.GetString("param2"));
                // Equality is checked within 1e-9 so that a parsed rule amount and a request
                // amount can match despite floating noise. Rules with unparsable params are
                // skipped, not reported.
                if (ruleAmount != null && ruleBonus != null && Math.Abs(ruleAmount.Value - amount) < 1e-9 && ruleBonus.Value > 0)
                    return ruleBonus.Value;
            }
            return 0d;
        }

        /// <summary>
        /// Applies only the first enabled open_gift rule by id. It is called from inside Register's
        /// transaction, right after the member row is inserted, so the UPDATE finds the new phone.
        /// </summary>
        private static void ApplyOpenGift(ApiContext ctx, string phone, string op, string now)
        {
            Row rule = ctx.Db.Db().Query("SELECT param1, param2 FROM rules WHERE rule_type = 'open_gift' AND enabled = 1 ORDER BY id LIMIT 1").First();
            if (rule == null) return;
            string giftType = rule.GetString("param1");
            double? val = ParseDoubleOrNull(rule.GetString("param2"));
            // A gift value that is missing, unparsable, zero or negative means no gift at all.
            if (val == null || val.Value <= 0) return;
            // A money gift raises the balance without any recharges row. A points gift is granted
            // only while the points switch is on, and it writes a points_flow row with no biz_no.
            // Any other param1 value does nothing.
            if ("money".Equals(giftType))
                ctx.Db.Db().Exec("UPDATE members SET balance = balance + ? WHERE phone = ?", val.Value, phone);
            else if ("points".Equals(giftType) && PointsEnabled(ctx))
            {
                ctx.Db.Db().Exec("UPDATE members SET points = points + ? WHERE phone = ?", val.Value, phone);
                ctx.Db.Db().Exec("INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                    phone, val.Value, "开卡赠送", null, op, now);
            }
        }

        // ===== 会员 =====

        internal static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER");
            // A missing keyword becomes "", which takes the LIKE branch below.
            string kw = req.QueryParam("keyword") == null ? "" : req.QueryParam("keyword").Trim();
            JArray list = new JArray();
            // 含字母 → 姓名 / 拼音首字母模糊；否则按手机号 / 姓名 LIKE，截断 500。
            bool hasLetterEarly = false;
            // Only ASCII letters switch the search to name scoring. A keyword such as "zs" is
            // scored against names, while digits or Chinese characters alone use the SQL LIKE
            // branch.
            for (int i = 0; i < kw.Length; i++)
            {
                char c = kw[i];
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')) { hasLetterEarly = true; break; }
            }
            if (hasLetterEarly)
            {
                // 先拉一批按时间倒序（上限 2000）再本地打分并筛选，按分数降序、时间倒序，最多返回 500 条。
                List<InitialHit> hits = new List<InitialHit>();
                // Only the 2000 newest members are scored, so older members cannot be found
                // through a letter keyword.
                foreach (Row m in ctx.Db.Db().Query("SELECT * FROM members ORDER BY create_time DESC LIMIT 2000"))
                {
                    string nRaw = m.GetString("name");
                    // Keeps the higher of the initials score and the full-pinyin score from
                    // GoodsInitialSearch. Members scoring 0 or less are dropped.
                    int score = Math.Max(GoodsInitialSearch.Score(kw, nRaw), GoodsInitialSearch.FullPinyinScore(kw, nRaw));
                    if (score > 0) hits.Add(new InitialHit(m, score));
                }
                // Sorts descending by score by comparing b with a. Ties go newest first by ordinal
                // comparison of create_time text, and a null time is treated as "", so it sorts
                // last.
                hits.Sort(delegate (InitialHit a, InitialHit b) {
                    if (a.Score != b.Score) return b.Score.CompareTo(a.Score);
                    string ta = a.Row.GetString("create_time");
                    string tb = b.Row.GetString("create_time");
                    return string.CompareOrdinal(tb ?? "", ta ?? "");
                });
                const int cap = 500;
                foreach (InitialHit h in hits)
                {
                    list.Add(MemberJson(ctx, h.Row));
                    // The cap is applied after sorting, so the 500 best-scoring hits are returned,
                    // not the first 500 scanned.
                    if (list.Count >= cap) break;
                }
            }
            else
            {
                // The keyword is wrapped in % on both sides. An empty keyword gives "%%", which
                // matches any non-null phone, so the 500 newest members are listed. Any % or _
                // typed by the user act as LIKE wildcards.
                string like = "%" + kw + "%";
                foreach (Row m in ctx.Db.Db().Query("SELECT * FROM members WHERE phone LIKE ? OR name LIKE ? ORDER BY create_time DESC LIMIT 500", like, like))
                    list.Add(MemberJson(ctx, m));
            }
            return ApiResponse.Ok(list);
        }

        internal static ApiResponse Get(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_MEMBER_QUERY", "BACK_MEMBER");
            // Looks up by exact phone from the path, without trimming.
            Row m = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", req.PathParam("phone")).First();
            if (m == null) throw ApiException.NotFound("未找到会员");
            return ApiResponse.Ok(MemberJson(ctx, m));
        }

        internal static ApiResponse Import(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "BACK_MEMBER");
            string csv = req.BodyString("csv");
            // Rejects a missing or whitespace-only body before parsing, and again if the parser
            // yields no rows.
            if (csv == null || csv.Trim().Length == 0) throw ApiException.BadRequest("CSV 内容为空");

            List<List<string>> rows = CsvUtil.Parse(csv);
            if (rows.Count == 0) throw ApiException.BadRequest("CSV 内容为空");
            List<string> header = rows[0];
            // The first cell of the first row must be the phone header text after trimming. The
            // remaining header cells are not checked, and columns are read by position 0 to 4.
            if (header.Count == 0 || !"手机号".Equals(header[0].Trim()))
                throw ApiException.BadRequest("CSV 缺少表头（首行应为：手机号,姓名,类别,积分,余额）");

            JObject result = new JObject();
            JArray errors = new JArray();
            JArray skipped = new JArray();
            int success = 0, skip = 0, fail = 0, total = 0;
            string now = Seeder.Now();

            for (int lineNo = 1; lineNo < rows.Count; lineNo++)
            {
                List<string> cols = rows[lineNo];
                // A row that parsed to a single blank cell is skipped and not counted in total.
                // The total counts only rows that were attempted.
                if (cols.Count == 1 && cols[0].Trim().Length == 0) continue;
                total++;
                int line = lineNo + 1;

                try
                {
                    string phone = Cell(cols, 0).Trim();
                    // The phone must be "1" followed by ten digits, 11 characters in all, after
                    // trimming. The error appends the bad value only when something was entered.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(phone, @"^1\d{10}$"))
                        throw ApiException.BadRequest("手机号格式不正确（应为1开头的11位数字）" + (phone.Length > 0 ? "：" + phone : ""));

                    string name = Cell(cols, 1).Trim();
                    string category = Cell(cols, 2).Trim();
                    // An empty category is stored as NULL. A non-empty one must already exist by
                    // exact name.
                    if (category.Length == 0) category = null;
                    else if (ctx.Db.Db().Query("SELECT id FROM member_categories WHERE name = ?", category).First() == null)
                        throw ApiException.BadRequest("会员类别不存在: " + category + "（请先在「会员类别」里新建）");
                    double points = ParseNum(Cell(cols, 3));
                    double balance = ParseNum(Cell(cols, 4));
                    // Negative opening points or balance fail the row. Zero is allowed.
                    if (points < 0 || balance < 0) throw ApiException.BadRequest("初始积分/余额不能为负数");

                    // An existing phone is counted as skipped and left untouched, not updated. The
                    // row is reported in skippedRows with its line and name.
                    if (ctx.Db.Db().Query("SELECT phone FROM members WHERE phone = ?", phone).First() != null)
                    { skip++;
                        JObject sk = new JObject(); sk["line"] = line; sk["phone"] = phone; sk["name"] = name;
                        skipped.Add(sk); continue; }

                    string fPhone = phone, fName = name, fCategory = category; double fPoints = points, fBalance = balance;
                    // Each row gets its own transaction, so rows imported before a failing row
                    // stay imported. Imported members get no open gift and no recharge bonus.
                    // Opening points are logged in points_flow only when above 0, and the opening
                    // balance writes no recharges row.
                    ctx.Db.Db().InTransaction(() =>
                    {
                        ctx.Db.Db().Exec("INSERT INTO members(phone, name, category, points, balance, reg_source, reg_operator, create_time) VALUES(?,?,?,?,?,'后台导入',?,?)",
                            fPhone, fName, fCategory, fPoints, fBalance, s.Username, now);
                        if (fPoints > 0)
                            ctx.Db.Db().Exec("INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                                fPhone, fPoints, "导入建档", null, s.Username, now);
                    });
                    success++;
                }
                catch (ApiException ex)
                {
                    fail++;
                    JObject err = new JObject(); err["line"] = line; err["message"] = ex.Message;
                    errors.Add(err);
                }
            }

            // Through this loop, success + skip + fail always equals total. The counts and both
            // row lists go back in one object.
            result["total"] = total; result["success"] = success; result["skipped"] = skip;
            result["fail"] = fail; result["errors"] = errors; result["skippedRows"] = skipped;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "member.import", null,
                "成功 " + success + " 条，跳过 " + skip + " 条，失败 " + fail + " 条");
            return ApiResponse.Ok(result);
        }

        internal static ApiResponse Register(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "POS_MEMBER_ADD", "BACK_MEMBER");
            string phone = req.BodyString("phone");
            string name = req.BodyString("name", "");
            string category = req.BodyString("category");
            string createSource = req.BodyString("createSource", "后台");
            bool syncRecharge = req.BodyBool("syncRecharge", false);
            double rechargeAmount = req.BodyDouble("rechargeAmount", 0);
            string payMethod = req.BodyString("payMethod", "");

            // The phone is validated trimmed and then stored trimmed. A null phone fails the same
            // check.
            if (phone == null || !System.Text.RegularExpressions.Regex.IsMatch(phone.Trim(), @"^1\d{10}$"))
                throw ApiException.BadRequest("手机号格式不正确（应为1开头的11位数字）");
            phone = phone.Trim();

            // A blank category becomes NULL, and a non-blank one must exist by exact name before
            // anything is written.
            if (category == null || category.Trim().Length == 0) category = null;
            else
            {
                category = category.Trim();
                if (ctx.Db.Db().Query("SELECT id FROM member_categories WHERE name = ?", category).First() == null)
                    throw ApiException.BadRequest("会员类别不存在: " + category + "（请先在「会员类别」里新建）");
            }
            // Any source other than the two accepted values is silently stored as the default
            // backend source, not rejected.
            if (!"前台".Equals(createSource) && !"后台".Equals(createSource)) createSource = "后台";

            // Opening recharge input is validated before the transaction and only when
            // syncRecharge is true. Otherwise amount and pay method are ignored. Unlike Recharge,
            // the amount here is not rounded.
            if (syncRecharge)
            {
                if (rechargeAmount <= 0) throw ApiException.BadRequest("充值金额必须大于0");
                if (!"现金".Equals(payMethod) && !"拉卡拉".Equals(payMethod))
                    throw ApiException.BadRequest("充值支付方式仅支持现金/拉卡拉");
            }

            string fPhone = phone; string fName = name == null ? "" : name.Trim(); string fCategory = category;
            string fSource = createSource; bool fSync = syncRecharge; double fAmount = rechargeAmount; string fPayMethod = payMethod;
            string now = Seeder.Now();

            // Steps inside the transaction: the duplicate check, the insert with zero points and
            // balance, then the open gift, then the optional recharge. Because the gift and the
            // recharge both add to balance, an open gift of money 10 plus a 100 top-up under a
            // 100→20 rule leaves a balance of 130.
            ctx.Db.Db().InTransaction(() =>
            {
                // The duplicate phone check runs inside the transaction, so a conflict throws
                // before any row is inserted.
                if (ctx.Db.Db().Query("SELECT phone FROM members WHERE phone = ?", fPhone).First() != null)
                    throw ApiException.Conflict("该手机号已注册");
                ctx.Db.Db().Exec("INSERT INTO members(phone, name, category, points, balance, reg_source, reg_operator, create_time) VALUES(?,?,?,0,0,?,?,?)",
                    fPhone, fName, fCategory, fSource, s.Username, now);
                ApplyOpenGift(ctx, fPhone, s.Username, now);
                if (fSync)
                {
                    double bonus = MatchRechargeBonus(ctx, fAmount);
                    ctx.Db.Db().Exec("UPDATE members SET balance = balance + ? WHERE phone = ?", fAmount + bonus, fPhone);
                    // This recharges row names no type column, unlike Recharge and Refund, which
                    // set type explicitly.
                    ctx.Db.Db().Exec("INSERT INTO recharges(phone, amount, bonus, pay_method, operator, create_time) VALUES(?,?,?,?,?,?)",
                        fPhone, fAmount, bonus, fPayMethod, s.Username, now);
                }
            });
            // The member is re-read after commit so that the gift and recharge effects appear in
            // the response.
            Row member = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", fPhone).First();
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "member.register", fPhone, fName + (fCategory == null ? "" : "，类别 " + fCategory));
            return ApiResponse.Ok(MemberJson(ctx, member));
        }

        internal static ApiResponse Recharge(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "POS_MEMBER_RECHARGE", "BACK_MEMBER");
            string phone = req.BodyString("phone");
            double amount = req.BodyDouble("amount", 0);
            string payMethod = req.BodyString("payMethod");
            if (phone == null || phone.Trim().Length == 0) throw ApiException.BadRequest("手机号不能为空");
            phone = phone.Trim();
            // Rounding happens before the zero check, so 0.004 becomes 0 and is rejected, while
            // 0.006 becomes 0.01 and is accepted.
            amount = Round2(amount);
            // 充值可为负数（"冲回"用途），但金额绝不允许为 0；负数时支付方式仍要求合法（"现金/拉卡拉"，与充值保持一致）
            if (Math.Abs(amount) < 0.005) throw ApiException.BadRequest("充值金额不能为0");
            // Both positive and negative amounts require one of the two accepted payment method
            // values, compared exactly without trimming.
            if (!"现金".Equals(payMethod) && !"拉卡拉".Equals(payMethod))
                throw ApiException.BadRequest("充值支付方式仅支持现金/拉卡拉");

            string fPhone = phone; double fAmount = amount; string fPayMethod = payMethod.Trim(); string now = Seeder.Now();

            // Declared outside the lambda so that the bonus chosen inside the transaction is
            // available afterwards for the response, the audit and the voice prompt.
            double bonus = 0;
            ctx.Db.Db().InTransaction(() =>
            {
                Row m = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", fPhone).First();
                if (m == null) throw ApiException.NotFound("未找到会员: " + fPhone);

                // A negative amount is a reversal. Its absolute value may not exceed the balance,
                // within 1e-9: with a balance of 50, an amount of -50 passes and -50.01 fails.
                if (fAmount < 0)
                {
                    // 冲回金额 ≤ 当前余额
                    double refund = Round2(-fAmount);
                    double curBalance = m.GetDouble("balance");
                    if (curBalance + 1e-9 < refund)
                        throw ApiException.BadRequest("冲回金额超过会员余额（当前余额 " + CsvUtil.Fmt(curBalance) + "，冲回 " + CsvUtil.Fmt(refund) + "）");
                }

                // Only positive top-ups look up a bonus, and balance changes once by amount +
                // bonus. For a 100 top-up with a 100→20 rule, balance rises by 120.
                bonus = fAmount > 0 ? MatchRechargeBonus(ctx, fAmount) : 0;
                ctx.Db.Db().Exec("UPDATE members SET balance = balance + ? WHERE phone = ?", fAmount + bonus, fPhone);
                // Reversals are stored with type 'recharge' and a negative amount. Refund stores
                // type 'refund' with a positive amount instead.
                ctx.Db.Db().Exec("INSERT INTO recharges(phone, amount, bonus, pay_method, operator, create_time, type) VALUES(?,?,?,?,?,?,'recharge')",
                    fPhone, fAmount, bonus, fPayMethod, s.Username, now);
            });
            Row member = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", fPhone).First();
            JObject json = MemberJson(ctx, member);
            // Adds the bonus that was applied, so the client can pass it on to RechargePrint.
            json["phone"] = fPhone; json["bonus"] = bonus;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "member.recharge", fPhone,
                (fAmount < 0 ? "冲回 " : "充值 ") + CsvUtil.Fmt(Math.Abs(fAmount)) + "（" + fPayMethod + "），赠送 " + CsvUtil.Fmt(bonus));
            // The voice prompt runs only after the transaction has returned, so a failed top-up is
            // not announced.
            Voice.AnnounceRecharge(fAmount, fPayMethod, bonus);
            return ApiResponse.Ok(json);
        }

        /// <summary>
        /// 会员充值小票打印：构造小票数据；客户端自打时直接回数据，否则入打印队列由网关打印。
        /// </summary>
        internal static ApiResponse RechargePrint(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_MEMBER_RECHARGE", "BACK_MEMBER");
            string phone = req.BodyString("phone");
            // Amount, bonus and payment method are taken from the request as given and are not
            // matched against any recharges row. Only the balance comes from the database, read at
            // print time.
            double amount = req.BodyDouble("amount", 0);
            double bonus = req.BodyDouble("bonus", 0);
            string payMethod = req.BodyString("payMethod", "");
            if (phone == null || phone.Trim().Length == 0) throw ApiException.BadRequest("手机号不能为空");
            Row m = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", phone.Trim()).First();
            if (m == null) throw ApiException.NotFound("未找到会员: " + phone.Trim());

            JObject data = new JObject();
            data["printTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            data["operator"] = ApiServer.OperatorOf(req, ctx);
            data["memberPhone"] = N(m.GetString("phone"));
            data["memberName"] = N(m.GetString("name"));
            data["amount"] = amount;
            data["bonus"] = bonus;
            data["payMethod"] = N(payMethod);
            data["balance"] = m.GetDouble("balance");

            // Receipt settings are applied before the branch, so the self-print payload and the
            // queued print use the same data.
            SaleHandlers.ApplyReceiptConfig(ctx.Db.Db(), data);
            // 客户端模式：打印由前端本地发，网关直接回数据给前端。
            if (req.BodyBool("selfPrint", false))
            {
                data["clientPrint"] = true;
                return ApiResponse.Ok(data);
            }
            // 无客户端：走打印队列。
            PrintQueue.Enqueue(delegate { DeviceBridge.PrintReceipt(data); });
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }

        /// <summary>会员退款：专用入口。
        /// 记 recharges(type='refund')，bonus 固定 0；金额必须 > 0，余额不足 → 400。</summary>
        internal static ApiResponse Refund(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "POS_MEMBER_RECHARGE", "BACK_MEMBER");
            string phone = req.BodyString("phone");
            double amount = req.BodyDouble("amount", 0);
            string payMethod = req.BodyString("payMethod");

            if (phone == null || phone.Trim().Length == 0) throw ApiException.BadRequest("手机号不能为空");
            phone = phone.Trim();

            // 退款金额必须大于 0
            if (amount <= 0) throw ApiException.BadRequest("退款金额必须大于0");

            // 退款支付方式：仅现金 / 拉卡拉
            if (!"现金".Equals(payMethod) && !"拉卡拉".Equals(payMethod))
                throw ApiException.BadRequest("退款支付方式仅支持现金/拉卡拉");

            // The stored refund amount is the rounded value, and that rounded value is what gets
            // compared with the balance.
            string fPhone = phone; double fAmount = Round2(amount); string fPayMethod = payMethod.Trim();
            string now = Seeder.Now();

            ctx.Db.Db().InTransaction(() =>
            {
                Row m = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", fPhone).First();
                if (m == null) throw ApiException.NotFound("未找到会员: " + fPhone);

                double balance = m.GetDouble("balance");
                // The balance must cover the refund within 1e-9: with a balance of 50, a refund of
                // 50 passes and 50.01 fails with 400.
                if (balance < fAmount - 1e-9)
                    throw ApiException.BadRequest("退款金额超过会员余额（余额 " + CsvUtil.Fmt(balance) + "）");

                // 扣减余额
                ctx.Db.Db().Exec("UPDATE members SET balance = balance - ? WHERE phone = ?", fAmount, fPhone);
                // 记录退款流水 type='refund'，bonus=0
                ctx.Db.Db().Exec("INSERT INTO recharges(phone, amount, bonus, pay_method, operator, create_time, type) VALUES(?,?,?,?,?,?,'refund')",
                    fPhone, fAmount, 0, fPayMethod, s.Username, now);
            });

            Row member = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", fPhone).First();
            JObject json = MemberJson(ctx, member);
            json["phone"] = fPhone; json["bonus"] = 0;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "member.refund", fPhone,
                "退款 " + CsvUtil.Fmt(fAmount) + "（" + fPayMethod + "）");
            return ApiResponse.Ok(json);
        }

        /// <summary>
        /// Unlike Exchange, this handler does not consult the points switch, so manual adjustments
        /// work while points are off.
        /// </summary>
        internal static ApiResponse PointsAdjust(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "POS_POINTS_EXCHANGE", "BACK_MEMBER");
            string phone = req.BodyString("phone");
            if (phone == null || phone.Trim().Length == 0) throw ApiException.BadRequest("手机号不能为空");
            phone = phone.Trim();
            // The delta is rounded to two decimals, and anything that rounds to 0 is rejected.
            // Positive deltas add points and negative ones deduct.
            double delta = Round2(req.BodyDouble("delta", 0));
            if (Math.Abs(delta) < 0.005) throw ApiException.BadRequest("调整积分不能为0");
            string rawReason = req.BodyString("reason");
            // A blank or missing reason is recorded as the default manual-adjustment text.
            string reason = rawReason == null || rawReason.Trim().Length == 0 ? "手工调整" : rawReason.Trim();

            string fPhone = phone; double fDelta = delta; string fReason = reason; string now = Seeder.Now();

            ctx.Db.Db().InTransaction(() =>
            {
                Row m = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", fPhone).First();
                if (m == null) throw ApiException.NotFound("未找到会员: " + fPhone);
                double points = m.GetDouble("points");
                // A deduction may take points to exactly zero but not below: with 30 points, -30
                // passes and -30.01 fails.
                if (fDelta < 0 && points + 1e-9 < -fDelta)
                    // 积分扣减也要先校余额（与扣余额一致）
                    throw ApiException.BadRequest("扣减积分超过会员现有积分（当前 " + CsvUtil.Fmt(points) + "，扣减 " + CsvUtil.Fmt(-fDelta) + "）");
                ctx.Db.Db().Exec("UPDATE members SET points = points + ? WHERE phone = ?", fDelta, fPhone);
                // Each adjustment writes one points_flow row with the signed delta and no biz_no
                // or goods barcode.
                ctx.Db.Db().Exec("INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time) VALUES(?,?,?,?,?,?)",
                    fPhone, fDelta, fReason, null, s.Username, now);
            });
            Row member = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", fPhone).First();
            JObject json = MemberJson(ctx, member);
            json["phone"] = fPhone; json["delta"] = fDelta;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "member.points", fPhone,
                (fDelta > 0 ? "增加 " : "扣减 ") + CsvUtil.Fmt(Math.Abs(fDelta)) + " 分（" + fReason + "）");
            return ApiResponse.Ok(json);
        }

        internal static ApiResponse Exchange(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "POS_POINTS_EXCHANGE", "BACK_MEMBER");
            if (!PointsEnabled(ctx)) throw ApiException.Conflict("积分功能未开启");
            string phone = req.BodyString("phone");
            string barcode = req.BodyString("barcode");
            if (phone == null || phone.Trim().Length == 0 || barcode == null || barcode.Trim().Length == 0)
                throw ApiException.BadRequest("手机号和商品条码不能为空");
            phone = phone.Trim();
            barcode = barcode.Trim();
            string fPhone = phone; string fBarcode = barcode; string now = Seeder.Now();
            // The business number is "JF" plus the local time to the millisecond. It tags the
            // stock_flow and points_flow rows of this exchange.
            string bizNo = "JF" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            string mainBc = fBarcode;
            double leftPoints = 0;
            string goodsName = "";
            double needPoints = 0;
            // The negative-stock setting is read once before the transaction.
            bool allowNegative = SaleHandlers.NegativeStockAllowed(ctx);

            ctx.Db.Db().InTransaction(() =>
            {
                Row m = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", fPhone).First();
                if (m == null) throw ApiException.NotFound("未找到会员: " + fPhone);
                Row g = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", fBarcode).First();
                // When the code is not a main goods barcode, it is resolved through goods_barcodes
                // to the main goods. If several goods match, the lowest main barcode wins.
                if (g == null) g = ctx.Db.Db().Query("SELECT g.* FROM goods g JOIN goods_barcodes gb ON gb.goods_barcode = g.barcode WHERE gb.barcode = ? ORDER BY g.barcode LIMIT 1", fBarcode).First();
                if (g == null) throw ApiException.NotFound("未找到商品: " + fBarcode);
                mainBc = g.GetString("barcode");
                // Exchange rules are keyed on the main barcode, so scanning an alias still finds
                // the rule saved for its goods.
                Row rule = ctx.Db.Db().Query("SELECT param2 FROM rules WHERE rule_type = 'points_exchange' AND enabled = 1 AND param1 = ? LIMIT 1", mainBc).First();
                if (rule == null) throw ApiException.BadRequest("该商品未配置积分兑换规则");
                double? needV = ParseDoubleOrNull(rule.GetString("param2"));
                if (needV == null || needV.Value <= 0) throw ApiException.BadRequest("积分兑换规则配置错误");
                // Checks run in this order: points, then disabled goods, then stock. A member
                // short on points gets the points error even for disabled goods.
                if (m.GetDouble("points") < needV.Value)
                    throw ApiException.BadRequest("积分不足（当前 " + CsvUtil.Fmt(m.GetDouble("points")) + "，需 " + CsvUtil.Fmt(needV.Value) + "）");
                bool gDisabled = g.GetBoolean("disabled");
                if (gDisabled) throw ApiException.Conflict("商品已停用: " + g.GetString("name"));
                double stock = g.GetDouble("stock_qty");
                bool manageStock = g.GetBoolean("manage_stock");
                // Stock is checked only for goods with stock management. Stock below 1 is refused
                // unless negative stock is allowed.
                if (manageStock && stock < 1 && !allowNegative) throw ApiException.Conflict("库存不足: " + g.GetString("name"));
                double costPrice = g.GetDouble("cost_price");
                ctx.Db.Db().Exec("UPDATE members SET points = points - ? WHERE phone = ?", needV.Value, fPhone);
                if (manageStock)
                {
                    // Stock is written as the value read above minus one. The stock_flow row
                    // records -1, the cost price, an amount of minus one unit's cost, and the
                    // resulting stock.
                    ctx.Db.Db().Exec("UPDATE goods SET stock_qty = ? WHERE barcode = ?", stock - 1, mainBc);
                    ctx.Db.Db().Exec("INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                        mainBc, "积分兑换", bizNo, -1, null, costPrice, Round2(-costPrice), stock - 1, s.Username, now);
                }
                // 兑换类型的积分流水 chg = -兑换积分；按 bizNo=JF... 可筛查每笔兑换记录。
                ctx.Db.Db().Exec("INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time, goods_barcode) VALUES(?,?,?,?,?,?,?)",
                    fPhone, -needV.Value, "积分兑换", bizNo, s.Username, now, mainBc);
                // Remaining points are computed from the row read at the start of the transaction,
                // not re-read after the update.
                leftPoints = m.GetDouble("points") - needV.Value;
                goodsName = g.GetString("name");
                needPoints = needV.Value;
            });
            JObject o = new JObject();
            o["phone"] = fPhone; o["memberPoints"] = leftPoints; o["goodsBarcode"] = N(mainBc);
            o["goodsName"] = N(goodsName); o["bizNo"] = bizNo;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "member.exchange", fPhone, "兑换 " + goodsName + "，消耗积分 " + CsvUtil.Fmt(needPoints));
            return ApiResponse.Ok(o);
        }

        internal static ApiResponse ExchangeBatch(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session s = ApiServer.RequirePerm(req, ctx, "POS_POINTS_EXCHANGE", "BACK_MEMBER");
            if (!PointsEnabled(ctx)) throw ApiException.Conflict("积分功能未开启");
            string phone = req.BodyString("phone");
            if (phone == null || phone.Trim().Length == 0) throw ApiException.BadRequest("手机号不能为空");
            // items must be a non-empty JSON array. A missing, null, non-array or empty value all
            // give the same 400.
            JToken itemsToken = req.Body["items"];
            if (itemsToken == null || itemsToken.Type != JTokenType.Array || ((JArray)itemsToken).Count == 0)
                throw ApiException.BadRequest("兑换商品不能为空");
            string fPhone = phone.Trim();
            Dictionary<string, double> merged = new Dictionary<string, double>();
            List<string> order = new List<string>();
            foreach (JObject it in (JArray)itemsToken)
            {
                JToken bcTok = it["barcode"];
                // A missing or null barcode becomes "" and is rejected just below. A missing qty
                // defaults to 1.
                string rawBc = bcTok == null || bcTok.Type == JTokenType.Null ? "" : bcTok.Value<string>().Trim();
                JToken qtyTok = it["qty"];
                double qty = qtyTok == null || qtyTok.Type == JTokenType.Null ? 1 : qtyTok.Value<double>();
                if (rawBc.Length == 0) throw ApiException.BadRequest("商品条码不能为空");
                // 数量合理化：整数 + 1~999；超出 = 拒绝（不夹值）
                if (qty < 1 || qty > 999 || Math.Abs(qty - Math.Round(qty)) > 1e-9)
                    throw ApiException.BadRequest("兑换数量应为 1~999 的整数");
                // Repeats of the same raw code are summed into one line, and order keeps
                // first-seen order. [{A,2},{A,3}] becomes A:5. The 1 to 999 limit is applied per
                // item before summing, so a summed quantity can exceed 999.
                if (merged.ContainsKey(rawBc)) merged[rawBc] = merged[rawBc] + qty;
                else { merged[rawBc] = qty; order.Add(rawBc); }
            }
            string now = Seeder.Now();
            string bizNo = "JF" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
            double leftPoints = 0; double totalNeed = 0;
            JArray outItems = new JArray();
            bool allowNegative = SaleHandlers.NegativeStockAllowed(ctx);

            ctx.Db.Db().InTransaction(() =>
            {
                Row m = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", fPhone).First();
                if (m == null) throw ApiException.NotFound("未找到会员: " + fPhone);

                // 第一遍（校验）：先把所有商品 + 兑换规则校齐，再扣积分，"全有或全无"，避免半兑换
                List<object[]> prepared = new List<object[]>();
                double totalNeedV = 0;
                Dictionary<string, double> usedQty = new Dictionary<string, double>();
                foreach (string bc in order)
                {
                    double qty = merged[bc];
                    Row g = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", bc).First();
                    if (g == null) g = ctx.Db.Db().Query("SELECT g.* FROM goods g JOIN goods_barcodes gb ON gb.goods_barcode = g.barcode WHERE gb.barcode = ? ORDER BY g.barcode LIMIT 1", bc).First();
                    if (g == null) throw ApiException.NotFound("未找到商品: " + bc);
                    string mainBc = g.GetString("barcode");
                    Row rule = ctx.Db.Db().Query("SELECT param2 FROM rules WHERE rule_type = 'points_exchange' AND enabled = 1 AND param1 = ? LIMIT 1", mainBc).First();
                    if (rule == null) throw ApiException.BadRequest("商品 " + bc + " 未配置积分兑换规则");
                    double? need = ParseDoubleOrNull(rule.GetString("param2"));
                    if (need == null || need.Value <= 0) throw ApiException.BadRequest("积分兑换规则配置错误: " + bc);
                    bool gDisabled = g.GetBoolean("disabled");
                    if (gDisabled) throw ApiException.Conflict("商品已停用: " + g.GetString("name"));
                    double used = usedQty.ContainsKey(mainBc) ? usedQty[mainBc] : 0;
                    // Example: raw codes X and Y both resolve to main goods M with stock 5. X with
                    // qty 2 sees 5 and records 2 used. Y with qty 3 then sees 3 and passes, while
                    // Y with qty 4 would fail.
                    double stock = g.GetDouble("stock_qty") - used;
                    bool manageStock = g.GetBoolean("manage_stock");
                    // Stock is checked against the merged quantity per barcode. Two different
                    // codes mapping to the same main goods are checked against the stock left
                    // after the earlier lines for that goods.
                    if (manageStock && stock < qty - 1e-9 && !allowNegative)
                        throw ApiException.Conflict("库存不足: " + g.GetString("name"));
                    usedQty[mainBc] = used + qty;
                    // The total is the sum of per-unit points times qty for every line. For 2
                    // units at 50 and 1 at 30, the total is 130.
                    totalNeedV += need.Value * qty;
                    prepared.Add(new object[] { mainBc, qty, need.Value, g.GetString("name"), stock, manageStock, g.GetDouble("cost_price") });
                }
                // Points are checked once against the total of all lines, within 1e-9, after every
                // line has validated. Either every line is exchanged or none is.
                if (m.GetDouble("points") < totalNeedV - 1e-9)
                    throw ApiException.BadRequest("积分不足（当前 " + CsvUtil.Fmt(m.GetDouble("points")) + "，需 " + CsvUtil.Fmt(totalNeedV) + "）");

                // 第二遍（事务内扣）：每商品一条库存流水 + 一条积分流水，积分一次性扣
                ctx.Db.Db().Exec("UPDATE members SET points = points - ? WHERE phone = ?", totalNeedV, fPhone);
                foreach (object[] p in prepared)
                {
                    string mainBc = (string)p[0]; double qty = (double)p[1]; double need = (double)p[2];
                    double stock = (double)p[4]; bool manageStock = (bool)p[5]; double costPrice = (double)p[6];
                    if (manageStock)
                    {
                        // Stock is set from the value read in the first pass minus qty, not
                        // decremented in SQL. A repeated barcode resolving to the same goods starts
                        // from the stock left by the earlier lines for that goods.
                        ctx.Db.Db().Exec("UPDATE goods SET stock_qty = ? WHERE barcode = ?", stock - qty, mainBc);
                        ctx.Db.Db().Exec("INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) VALUES(?,?,?,?,?,?,?,?,?,?)",
                            mainBc, "积分兑换", bizNo, -qty, null, costPrice, Round2(-costPrice * qty), stock - qty, s.Username, now);
                    }
                    ctx.Db.Db().Exec("INSERT INTO points_flow(phone, chg, reason, biz_no, operator, create_time, goods_barcode) VALUES(?,?,?,?,?,?,?)",
                        fPhone, -need * qty, "积分兑换", bizNo, s.Username, now, mainBc);
                }
                leftPoints = m.GetDouble("points") - totalNeedV;
                totalNeed = totalNeedV;
                foreach (object[] p in prepared)
                {
                    JObject io = new JObject();
                    io["barcode"] = N((string)p[0]); io["name"] = N((string)p[3]);
                    // The line total is rounded to four decimals only for display. The deduction
                    // itself used the unrounded sum.
                    io["qty"] = (double)p[1]; io["points"] = (double)p[2]; io["totalPoints"] = Round4((double)p[2] * (double)p[1]);
                    outItems.Add(io);
                }
            });
            JObject o2 = new JObject();
            // Remaining points come from the points read at the start of the transaction minus the
            // total, rounded to four decimals.
            o2["phone"] = fPhone; o2["memberPoints"] = Round4(leftPoints); o2["bizNo"] = bizNo;
            o2["totalPoints"] = Round4(totalNeed);
            o2["count"] = outItems.Count; o2["items"] = outItems;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "member.exchange.batch", fPhone,
                "兑换 " + outItems.Count + " 项商品，消耗积分 " + CsvUtil.Fmt(totalNeed));
            return ApiResponse.Ok(o2);
        }

        internal static ApiResponse ExchangeList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_MEMBER_QUERY", "BACK_MEMBER");
            if (!PointsEnabled(ctx)) throw ApiException.Conflict("积分功能未开启");
            JArray list = new JArray();
            // Rules are joined to goods on param1 directly, which RulesSave requires to be a main
            // barcode. A rule whose goods have since gone yields a null name.
            foreach (Row r in ctx.Db.Db().Query("SELECT r.param1 AS bc, r.param2 AS pts, g.name AS gname, g.stock_qty AS qty FROM rules r LEFT JOIN goods g ON g.barcode = r.param1 WHERE r.rule_type = 'points_exchange' AND r.enabled = 1 ORDER BY r.id"))
            {
                JObject o = new JObject();
                o["barcode"] = N(r.GetString("bc"));
                o["name"] = N(r.GetString("gname"));
                double? v = ParseDoubleOrNull(r.GetString("pts"));
                // An unparsable points value is shown as 0 rather than hiding the rule.
                o["points"] = v == null ? 0 : v.Value;
                double qv = r.GetDouble("qty");
                o["stockQty"] = qv; // 兑换可用库存
                list.Add(o);
            }
            return ApiResponse.Ok(list);
        }

        // ===== 充值/退款/积分流水 =====

        internal static ApiResponse Flow(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "POS_MEMBER_QUERY", "BACK_MEMBER");
            string phone = req.PathParam("phone");
            // An unknown phone gives 404 before any flow query, so an empty result means a member
            // with no rows.
            if (ctx.Db.Db().Query("SELECT phone FROM members WHERE phone = ?", phone).First() == null)
                throw ApiException.NotFound("未找到会员");
            // 会员明细 from/to（本地日期，闭区间；to 含当天）
            string fromTxt = req.QueryParam("from");
            string toTxt = req.QueryParam("to");
            DateTime? fromDate = null, toDate = null;
            // Blank from or to values mean no bound. Text that DateText.Parse rejects gives 400
            // instead of being ignored.
            if (fromTxt != null && fromTxt.Trim().Length != 0) { fromDate = DateText.Parse(fromTxt); if (fromDate == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）"); }
            if (toTxt != null && toTxt.Trim().Length != 0) { toDate = DateText.Parse(toTxt); if (toDate == null) throw ApiException.BadRequest("日期格式应为 yyyy-MM-dd（如 2026-09-02）"); }
            // Equal dates are allowed and select that single day.
            if (fromDate != null && toDate != null && fromDate.Value > toDate.Value) throw ApiException.BadRequest("起始日期不能晚于终止日期");
            JObject o = new JObject();
            JArray recharges = new JArray();
            List<object> rv = new List<object>();
            StringBuilder rsql = new StringBuilder("SELECT * FROM recharges WHERE phone = ?");
            rv.Add(phone);
            // Bounds are compared as text against create_time, so the range works only while
            // create_time text starts with the yyyy-MM-dd date and sorts in time order.
            if (fromDate != null) { rsql.Append(" AND create_time >= ?"); rv.Add(fromDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
            // The end date is inclusive by querying below the following day: to = D becomes
            // create_time < D + 1 day, so every time on day D is kept.
            if (toDate != null) { rsql.Append(" AND create_time < ?"); rv.Add(toDate.Value.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
            // At most the 200 newest rows by id within the range. Older rows in a wide range are
            // not returned.
            rsql.Append(" ORDER BY id DESC LIMIT 200");
            foreach (Row r in ctx.Db.Db().Query(rsql.ToString(), rv.ToArray()))
            {
                JObject j = new JObject();
                j["phone"] = N(r.GetString("phone")); j["amount"] = r.GetDouble("amount"); j["bonus"] = r.GetDouble("bonus");
                j["type"] = N(r.GetString("type")); j["payMethod"] = N(r.GetString("pay_method"));
                j["operator"] = N(r.GetString("operator")); j["createTime"] = N(r.GetString("create_time"));
                recharges.Add(j);
            }
            o["recharges"] = recharges;
            JArray points = new JArray();
            List<object> pv = new List<object>();
            // The left join supplies a goods name for exchange rows. Rows without a goods barcode
            // get a null goodsName.
            StringBuilder psql = new StringBuilder("SELECT pf.*, g.name gname FROM points_flow pf LEFT JOIN goods g ON g.barcode = pf.goods_barcode WHERE pf.phone = ?");
            pv.Add(phone);
            if (fromDate != null) { psql.Append(" AND pf.create_time >= ?"); pv.Add(fromDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
            if (toDate != null) { psql.Append(" AND pf.create_time < ?"); pv.Add(toDate.Value.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
            psql.Append(" ORDER BY pf.id DESC LIMIT 200");
            foreach (Row r in ctx.Db.Db().Query(psql.ToString(), pv.ToArray()))
            {
                JObject j = new JObject();
                j["phone"] = N(r.GetString("phone")); j["chg"] = r.GetDouble("chg"); j["reason"] = N(r.GetString("reason"));
                j["bizNo"] = N(r.GetString("biz_no")); j["operator"] = N(r.GetString("operator"));
                j["createTime"] = N(r.GetString("create_time"));
                j["goodsBarcode"] = N(r.GetString("goods_barcode"));
                j["goodsName"] = N(r.GetString("gname"));
                points.Add(j);
            }
            o["points"] = points;
            return ApiResponse.Ok(o);
        }

        // ===== 规则（充值赠送 / 开卡赠送 / 积分兑换 / 消费积分） =====
        // 兑换规则 param1 = 商品条码，param2 = 所需积分
        // 消费积分（points_rate）：param1 = 每消费X元，param2 = 赠送Y分

        internal static ApiResponse Rules(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER_RULES");
            JArray list = new JArray();
            // Returns every rule, enabled or not, with both params as the stored raw text.
            foreach (Row r in ctx.Db.Db().Query("SELECT * FROM rules ORDER BY id"))
            {
                JObject o = new JObject();
                o["id"] = r.GetLong("id"); o["ruleType"] = N(r.GetString("rule_type"));
                o["param1"] = N(r.GetString("param1")); o["param2"] = N(r.GetString("param2"));
                o["enabled"] = r.GetBoolean("enabled");
                list.Add(o);
            }
            return ApiResponse.Ok(list);
        }

        internal static ApiResponse RulesSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER_RULES");
            string ruleType = req.BodyString("ruleType");
            string param1 = req.BodyString("param1", "");
            string param2 = req.BodyString("param2", "");
            long id = 0;
            JToken tok = req.Body["id"];
            // An id that is missing, null or 0 means insert. A positive id means update of that
            // row.
            if (tok != null && tok.Type != JTokenType.Null) id = tok.Value<long>();

            if (!"recharge_bonus".Equals(ruleType) && !"open_gift".Equals(ruleType) && !"points_exchange".Equals(ruleType) && !"points_rate".Equals(ruleType))
                throw ApiException.BadRequest("规则类型不支持: " + ruleType);

            // 入口校验：充值赠送规则 amount>0 && bonus>=0；开卡赠送大于0
            double? p1 = ParseDoubleOrNull(param1);
            double? p2 = ParseDoubleOrNull(param2);
            if ("recharge_bonus".Equals(ruleType))
            {
                // A recharge_bonus amount must be above 0 and its bonus at least 0. A bonus of 0
                // can be saved, but MatchRechargeBonus ignores it.
                if (p1 == null || p1.Value <= 0 || p2 == null || p2.Value < 0)
                    throw ApiException.BadRequest("充值赠送规则应为 充值金额(>0)/赠送金额(>=0)");
            }
            else if ("open_gift".Equals(ruleType))
            {
                // The open_gift type is compared before trimming, while the stored value is
                // trimmed. The value must be above 0.
                if (!"points".Equals(param1) && !"money".Equals(param1))
                    throw ApiException.BadRequest("开卡赠送类型应为 points/money");
                if (p2 == null || p2.Value <= 0)
                    throw ApiException.BadRequest("开卡赠送数值必须大于0");
            }
            else if ("points_rate".Equals(ruleType))
            {
                if (p1 == null || p1.Value <= 0 || p2 == null || p2.Value < 0)
                    throw ApiException.BadRequest("消费积分规则应为 每消费X元(>0)/赠送Y分(>=0)");
            }
            else
            { // points_exchange：param1 商品条码 + param2 兑换积分
                // The barcode must exist in goods itself, so an alias code from goods_barcodes is
                // rejected here.
                if (param1.Trim().Length == 0 || ctx.Db.Db().Query("SELECT barcode FROM goods WHERE barcode = ?", param1.Trim()).First() == null)
                    throw ApiException.BadRequest("积分兑换商品条码不存在");
                if (p2 == null || p2.Value <= 0)
                    throw ApiException.BadRequest("兑换所需积分必须大于0");
            }

            if (id > 0)
            {
                if (ctx.Db.Db().Query("SELECT id FROM rules WHERE id = ?", id).First() == null) throw ApiException.NotFound("规则不存在");
                // An update may change the rule type and keeps the current enabled flag.
                ctx.Db.Db().Exec("UPDATE rules SET rule_type=?, param1=?, param2=? WHERE id=?", ruleType, param1.Trim(), param2.Trim(), id);
            }
            else
            {
                // New rules always start enabled. The id returned is the database's last insert
                // id.
                ctx.Db.Db().Exec("INSERT INTO rules(rule_type, param1, param2, enabled) VALUES(?,?,?,1)", ruleType, param1.Trim(), param2.Trim());
                id = ctx.Db.Db().LastInsertId();
            }
            JObject o = new JObject(); o["id"] = id;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "rules.save", id.ToString(), ruleType + " " + param1.Trim() + "/" + param2.Trim());
            return ApiResponse.Ok(o);
        }

        internal static ApiResponse RulesDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER_RULES");
            long id;
            // A non-numeric id gives 400 and an unknown id gives 404. Any rule type can be
            // deleted.
            if (!long.TryParse(req.PathParam("id"), out id)) throw ApiException.BadRequest("规则id无效");
            if (ctx.Db.Db().Query("SELECT id FROM rules WHERE id = ?", id).First() == null) throw ApiException.NotFound("规则不存在");
            ctx.Db.Db().Exec("DELETE FROM rules WHERE id = ?", id);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "rules.delete", id.ToString(), null);
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>积分全局开关（关闭时积分兑换拒绝、开卡赠送不加积分）。</summary>
        internal static bool PointsEnabled(ApiContext ctx)
        {
            // Read by ApplyOpenGift, Exchange, ExchangeBatch and ExchangeList. PointsAdjust does
            // not consult it.
            return ApiServer.ConfigGetSwitch(ctx, "points_enabled");
        }

        internal static ApiResponse PointsSwitchGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER_RULES");
            return ApiResponse.Ok(new JObject { ["enabled"] = PointsEnabled(ctx) });
        }

        internal static ApiResponse PointsSwitchSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER_RULES");
            // A request without enabled turns points on. The value is stored as "1" or "0".
            bool enabled = req.BodyBool("enabled", true);
            ApiServer.ConfigSet(ctx, "points_enabled", enabled ? "1" : "0");
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "member.points-switch", "", enabled ? "开启积分" : "关闭积分");
            return ApiResponse.Ok(new JObject { ["enabled"] = enabled });
        }

        // ===== 会员类别（折扣价体系 + 独立会员价） =====

        internal static ApiResponse Categories(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER", "POS_MEMBER_ADD");
            JArray list = new JArray();
            foreach (Row r in ctx.Db.Db().Query("SELECT * FROM member_categories ORDER BY id"))
            {
                JObject o = new JObject();
                o["id"] = r.GetLong("id");
                o["name"] = N(r.GetString("name"));
                o["discount"] = r.GetDouble("discount");
                o["useMemberPrice"] = r.GetBoolean("use_member_price");
                // Member counts are queried by category name, one query per category. A null
                // scalar counts as 0.
                object cnt = ctx.Db.Db().Scalar("SELECT COUNT(*) FROM members WHERE category = ?", r.GetString("name"));
                o["memberCount"] = cnt == null ? 0L : Convert.ToInt64(cnt, CultureInfo.InvariantCulture);
                list.Add(o);
            }
            return ApiResponse.Ok(list);
        }

        internal static ApiResponse CategorySave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER");
            string name = req.BodyString("name");
            if (name == null || name.Trim().Length == 0) throw ApiException.BadRequest("类别名称不能为空");
            name = name.Trim();
            // The length limit is on the trimmed name, in .NET string length units.
            if (name.Length > 20) throw ApiException.BadRequest("类别名称长度需在1~20个字符之间");
            double discount = req.BodyDouble("discount", 100);
            // The accepted range is above 0 and up to 100, and a missing discount means 100.
            if (discount <= 0 || discount > 100) throw ApiException.BadRequest("折扣需在 1~100 之间（如 95=95折，100=不打折）");
            bool useMemberPrice = req.BodyBool("useMemberPrice", false);
            long id = 0;
            JToken tok = req.Body["id"];
            if (tok != null && tok.Type != JTokenType.Null) id = tok.Value<long>();

            if (id > 0)
            {
                Row existing = ctx.Db.Db().Query("SELECT * FROM member_categories WHERE id = ?", id).First();
                if (existing == null) throw ApiException.NotFound("会员类别不存在");
                // The new name must not belong to any other category. Keeping a category's own
                // name is allowed.
                if (ctx.Db.Db().Query("SELECT id FROM member_categories WHERE name = ? AND id != ?", name, id).First() != null)
                    throw ApiException.Conflict("类别名称已存在: " + name);
                string oldName = existing.GetString("name");
                string fName = name; double fDiscount = discount; bool fUse = useMemberPrice; long fId = id; string fOldName = oldName;
                ctx.Db.Db().InTransaction(() =>
                {
                    ctx.Db.Db().Exec("UPDATE member_categories SET name = ?, discount = ?, use_member_price = ? WHERE id = ?", fName, fDiscount, fUse ? 1 : 0, fId);
                    // Members reference their category by name, so a rename rewrites their
                    // category in the same transaction. Without it they would point at no category
                    // and MemberJson would fall back to no discount.
                    if (!fName.Equals(fOldName)) ctx.Db.Db().Exec("UPDATE members SET category = ? WHERE category = ?", fName, fOldName);
                });
            }
            else
            {
                // A new category with a duplicate name gives 409. Otherwise it is inserted and its
                // id read back.
                if (ctx.Db.Db().Query("SELECT id FROM member_categories WHERE name = ?", name).First() != null)
                    throw ApiException.Conflict("类别名称已存在: " + name);
                ctx.Db.Db().Exec("INSERT INTO member_categories(name, discount, use_member_price, create_time) VALUES(?,?,?,?)",
                    name, discount, useMemberPrice ? 1 : 0, Seeder.Now());
                id = ctx.Db.Db().LastInsertId();
            }
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "member.category.save", id.ToString(CultureInfo.InvariantCulture),
                name + "，折扣 " + CsvUtil.Fmt(discount) + (useMemberPrice ? "，享受会员价" : ""));
            JObject o = new JObject(); o["id"] = id;
            return ApiResponse.Ok(o);
        }

        internal static ApiResponse CategoryDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER");
            long id;
            if (!long.TryParse(req.PathParam("id"), out id)) throw ApiException.BadRequest("类别id无效");
            Row r = ctx.Db.Db().Query("SELECT * FROM member_categories WHERE id = ?", id).First();
            if (r == null) throw ApiException.NotFound("会员类别不存在");
            object cntObj = ctx.Db.Db().Scalar("SELECT COUNT(*) FROM members WHERE category = ?", r.GetString("name"));
            long cnt = cntObj == null ? 0L : Convert.ToInt64(cntObj, CultureInfo.InvariantCulture);
            // A category still used by any member cannot be deleted. The error reports how many
            // members use it.
            if (cnt > 0) throw ApiException.BadRequest("类别「" + r.GetString("name") + "」已被 " + cnt + " 位会员使用，不允许删除");
            ctx.Db.Db().Exec("DELETE FROM member_categories WHERE id = ?", id);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "member.category.delete", id.ToString(CultureInfo.InvariantCulture), r.GetString("name"));
            return ApiResponse.Ok(new JObject());
        }

        // ===== 会员信息修改（姓名 / 类别） =====

        internal static ApiResponse Update(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_MEMBER");
            string phone = req.BodyString("phone");
            if (phone == null || phone.Trim().Length == 0) throw ApiException.BadRequest("手机号不能为空");
            phone = phone.Trim();
            if (ctx.Db.Db().Query("SELECT phone FROM members WHERE phone = ?", phone).First() == null)
                throw ApiException.NotFound("未找到会员: " + phone);

            // Both fields are overwritten unconditionally: an omitted name becomes "", and an
            // omitted or blank category becomes NULL and removes the member from its category.
            string name = req.BodyString("name", "");
            string category = req.BodyString("category");
            if (category == null || category.Trim().Length == 0) category = null;
            else
            {
                category = category.Trim();
                if (ctx.Db.Db().Query("SELECT id FROM member_categories WHERE name = ?", category).First() == null)
                    throw ApiException.BadRequest("会员类别不存在: " + category);
            }
            string fName = name == null ? "" : name.Trim();
            // One statement, so no transaction is needed. The member's existence was checked
            // above, and the row is re-read for the response.
            ctx.Db.Db().Exec("UPDATE members SET name = ?, category = ? WHERE phone = ?", fName, category, phone);
            Row m = ctx.Db.Db().Query("SELECT * FROM members WHERE phone = ?", phone).First();
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "member.update", phone, fName + (category == null ? "，无类别" : "，类别 " + category));
            return ApiResponse.Ok(MemberJson(ctx, m));
        }

        /// <summary>本地命中候选（姓名打分 + 时间序）。</summary>
        private sealed class InitialHit
        {
            /// <summary>
            /// The member row and its name-match score, sorted by List on Score and then on the
            /// row's create_time.
            /// </summary>
            public readonly Row Row;
            public readonly int Score;
            public InitialHit(Row row, int score) { this.Row = row; this.Score = score; }
        }
    }
}
