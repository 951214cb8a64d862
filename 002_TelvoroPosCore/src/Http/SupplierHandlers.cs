/*
 * Serves supplier records and supplier payments. Every handler first passes ApiServer.RequirePerm
 * for BACK_STOCK_IN and then works through ctx.Db.Db(). SupplierJson is the shared step: it totals
 * purchase_orders and purchase_refunds that match by supplier_id or, when a row has no id, by
 * supplier name, and totals supplier_payments by id. Delete uses its payable figure to allow or
 * block deletion, while Save and Pay return its output. Save keeps names unique and backfills
 * supplier_id on name-only orders and refunds, so that those rows stay linked when the name
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 供货商档案/详情/保存/删除 + 付款 接口：
    ///   GET    /api/suppliers              档案列表（BACK_STOCK_IN；keyword 按名称/联系人/电话模糊匹配；每行附进货/已付/退货/应付合计）
    ///   GET    /api/suppliers/detail?id=   单个供货商档案详情（缺失 404）
    ///   POST   /api/supplier/save          保存供货商档案（name 非空，按 name 去重；可带 id 则更新并回填关联进/退货单；返回保存后的详情）
    ///   DELETE /api/suppliers/{id}         删除供货商档案（应付=0 才允许）
    ///   POST   /api/supplier/pay           供货商付款（supplierId/amount/discount/remark）
    /// </summary>
    internal static class SupplierHandlers
    {
        /// <summary>
        /// Turns null into an explicit JSON null, so the key is always present in the output.
        /// </summary>
        private static JToken N(string s) { if (s == null) return JValue.CreateNull(); return s; }
        /// <summary>
        /// Rounds half up to two decimals. Example: 0.125 becomes floor(12.5 + 0.5) / 100 = 0.13,
        /// and -0.125 becomes -0.12.
        /// </summary>
        private static double Round2(double v) { return Math.Floor(v * 100.0 + 0.5) / 100.0; }
        /// <summary>
        /// Whitespace-only input becomes null, so optional fields are stored as NULL rather than as
        /// empty strings.
        /// </summary>
        private static string TrimOrNull(string v) { if (v == null) return null; string t = v.Trim(); return t.Length == 0 ? null : t; }
        /// <summary>
        /// A missing or unparseable value becomes 0, so Detail then looks up id 0.
        /// </summary>
        private static long LongQuery(ApiRequest req, string key)
        {
            string v = req.QueryParam(key);
            if (v == null) return 0;
            long n;
            return long.TryParse(v.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out n) ? n : 0L;
        }

        // ================= 供货商档案 =================

        /// <summary>GET /api/suppliers：档案列表() —— BACK_STOCK_IN；query keyword。</summary>
        internal static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
            string keyword = TrimOrNull(req.QueryParam("keyword"));
            List<object> args = new List<object>();
            string sql = "SELECT * FROM suppliers";
            if (keyword != null)
            {
                sql += " WHERE name LIKE ? OR contact LIKE ? OR phone LIKE ?";
                // One pattern is bound to all three placeholders. Example: keyword "li" matches
                // any name, contact or phone that contains "li".
                string pat = "%" + keyword + "%";
                args.Add(pat); args.Add(pat); args.Add(pat);
            }
            sql += " ORDER BY id DESC";
            JArray arr = new JArray();
            // SupplierJson runs four aggregate queries for each listed supplier.
            foreach (Telvoro.Pos.Core.Db.Row r in ctx.Db.Db().Query(sql, args.ToArray()))
                arr.Add(SupplierJson(ctx, r));
            return ApiResponse.Ok(arr);
        }

        /// <summary>GET /api/suppliers/detail?id=：档案详情() —— BACK_STOCK_IN（缺失 404）。</summary>
        internal static ApiResponse Detail(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
            long id = LongQuery(req, "id");
            Telvoro.Pos.Core.Db.Row s = ctx.Db.Db().Query("SELECT * FROM suppliers WHERE id = ?", id).First();
            if (s == null) throw ApiException.NotFound("未找到供货商: " + id);
            // The name feeds the fallback match for orders that have no supplier_id.
            string name = s.GetString("name");

            JObject o = SupplierJson(ctx, s);
            JArray orders = new JArray();
            // Lists the 30 most recent orders by order_no, using the same id-or-name rule as the
            // totals.
            foreach (Telvoro.Pos.Core.Db.Row r in ctx.Db.Db().Query(
                "SELECT * FROM purchase_orders WHERE supplier_id = ? OR ((supplier_id IS NULL OR supplier_id = 0) AND supplier = ?) ORDER BY order_no DESC LIMIT 30", id, name))
                orders.Add(StockHandlers.PurchaseOrderJson(r));
            o["orders"] = orders;
            JArray pays = new JArray();
            // Payments are matched only by supplier_id, never by name.
            foreach (Telvoro.Pos.Core.Db.Row r in ctx.Db.Db().Query(
                "SELECT * FROM supplier_payments WHERE supplier_id = ? ORDER BY id DESC LIMIT 30", id))
                pays.Add(SupplierPaymentJson(r));
            o["payments"] = pays;
            return ApiResponse.Ok(o);
        }

        /// <summary>POST /api/supplier/save：保存供货商档案() —— BACK_STOCK_IN。name 非空、contact、phone、remark、id 可选（更新）。</summary>
        internal static ApiResponse Save(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session op = ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
            string name = TrimOrNull(req.BodyString("name"));
            if (name == null) throw ApiException.BadRequest("供货商名称不能为空");
            string contact = TrimOrNull(req.BodyString("contact"));
            string phone = TrimOrNull(req.BodyString("phone"));
            string remark = TrimOrNull(req.BodyString("remark"));
            // When no id is sent, it stays 0 and the handler takes the insert path.
            long idProvided = ApiServer.HasBodyKey(req, "id") ? req.Body["id"].Value<long>() : 0;

            // 名称重复校验(新增按 name；更新排除自身)
            Telvoro.Pos.Core.Db.Row dup = ctx.Db.Db().Query("SELECT * FROM suppliers WHERE name = ? AND id != ?", name, idProvided).First();
            if (dup != null) throw ApiException.BadRequest("供货商名称已存在: " + name);

            long id;
            if (idProvided > 0)
            {
                Telvoro.Pos.Core.Db.Row cur = ctx.Db.Db().Query("SELECT * FROM suppliers WHERE id = ?", idProvided).First();
                if (cur == null) throw ApiException.NotFound("未找到供货商: " + idProvided);
                string oldName = cur.GetString("name");
                ctx.Db.Db().Exec("UPDATE suppliers SET name = ?, contact = ?, phone = ?, remark = ? WHERE id = ?",
                    name, contact, phone, remark, idProvided);
                // Only on rename: orders and refunds that carry the old name but no id are
                // attached to this id first, because the totals' name fallback will now use the
                // new name.
                if (!oldName.Equals(name, StringComparison.Ordinal))
                    BackfillOrders(ctx, idProvided, oldName);
                id = idProvided;
            }
            else
            {
                ctx.Db.Db().Exec("INSERT INTO suppliers(name, contact, phone, remark, create_time) VALUES(?,?,?,?,?)",
                    name, contact, phone, remark, Seeder.Now());
                // Read straight after the insert, so it returns this row's id.
                id = ctx.Db.Db().LastInsertId();
                // A new supplier takes over existing orders and refunds recorded under its name
                // that have no id yet.
                BackfillOrders(ctx, id, name);
            }
            ApiServer.Audit(ctx, op.Username, "supplier.save", name, idProvided > 0 ? "更新供货商档案" : "新增供货商档案");
            // Re-reads the row so the response reflects exactly what was stored.
            Telvoro.Pos.Core.Db.Row after = ctx.Db.Db().Query("SELECT * FROM suppliers WHERE id = ?", id).First();
            return ApiResponse.Ok(SupplierJson(ctx, after));
        }

        private static void BackfillOrders(ApiContext ctx, long id, string name)
        {
            // Touches only rows with a NULL or 0 supplier_id, so orders already linked to another
            // supplier are never moved.
            ctx.Db.Db().Exec("UPDATE purchase_orders SET supplier_id = ? WHERE (supplier_id IS NULL OR supplier_id = 0) AND supplier = ?", id, name);
            ctx.Db.Db().Exec("UPDATE purchase_refunds SET supplier_id = ? WHERE (supplier_id IS NULL OR supplier_id = 0) AND supplier = ?", id, name);
        }

        /// <summary>DELETE /api/suppliers/{id}：删除供货商档案() —— BACK_STOCK_IN（应付=0 才允许）。</summary>
        internal static ApiResponse Delete(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session op = ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
            // A missing path parameter becomes "", which fails to parse and returns 400.
            string pid = (req.PathParam("id") ?? "").Trim();
            long id; if (!long.TryParse(pid, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out id))
                throw ApiException.BadRequest("供货商id无效");
            Telvoro.Pos.Core.Db.Row s = ctx.Db.Db().Query("SELECT * FROM suppliers WHERE id = ?", id).First();
            if (s == null) throw ApiException.NotFound("未找到供货商: " + id);
            // Uses the same formula as the list view. The 0.005 threshold absorbs rounding, and a
            // negative payable (overpaid) does not block deletion.
            double payable = SupplierJson(ctx, s).Value<double>("payable");
            if (payable > 0.005) throw ApiException.BadRequest("该供货商尚有应付未结清（¥" + payable.ToString("0.00", CultureInfo.InvariantCulture) + "），请先结清后再删除");
            ctx.Db.Db().Exec("DELETE FROM suppliers WHERE id = ?", id);
            ApiServer.Audit(ctx, op.Username, "supplier.delete", s.GetString("name"), "删除供货商档案");
            return ApiResponse.Ok(new JObject { ["deleted"] = true });
        }

        /// <summary>POST /api/supplier/pay：供货商付款() —— BACK_STOCK_IN。supplierId 必填，amount/discount 至少一项 &gt; 0。</summary>
        internal static ApiResponse Pay(ApiRequest req, ApiContext ctx)
        {
            TokenStore.Session op = ApiServer.RequirePerm(req, ctx, "BACK_STOCK_IN");
            // A missing supplierId becomes 0, so the lookup below fails with 404.
            long supplierId = ApiServer.HasBodyKey(req, "supplierId") ? req.Body["supplierId"].Value<long>() : 0L;
            Telvoro.Pos.Core.Db.Row s = ctx.Db.Db().Query("SELECT * FROM suppliers WHERE id = ?", supplierId).First();
            if (s == null) throw ApiException.NotFound("未找到供货商: " + supplierId);
            double amount = req.BodyDouble("amount", 0.0);
            double discount = req.BodyDouble("discount", 0.0);
            if (amount < 0 || discount < 0) throw ApiException.BadRequest("付款金额与优惠金额都不能为负数");
            // Example: amount 0 with discount 5 is accepted, but 0 and 0 is rejected.
            if (amount <= 0 && discount <= 0) throw ApiException.BadRequest("付款金额与优惠金额不能同时为 0");
            string remark = TrimOrNull(req.BodyString("remark"));
            ctx.Db.Db().Exec("INSERT INTO supplier_payments(supplier_id, supplier_name, amount, discount, remark, operator, create_time) VALUES(?,?,?,?,?,?,?)",
                supplierId, s.GetString("name"), Round2(amount), Round2(discount), remark, op.Username, Seeder.Now());
            // The audit text formats the unrounded amount to two decimals.
            string detail = "付款 ¥" + amount.ToString("0.00", CultureInfo.InvariantCulture);
            if (discount > 0.005) detail += "，优惠 ¥" + discount.ToString("0.00", CultureInfo.InvariantCulture);
            ApiServer.Audit(ctx, op.Username, "supplier.pay", s.GetString("name"), detail);
            // SupplierJson re-queries the totals, so the returned payable already includes this
            // payment even though s was read before the insert.
            return ApiResponse.Ok(new JObject { ["paid"] = true, ["supplier"] = SupplierJson(ctx, s) });
        }

        /// <summary>把供货商档案行转为 JSON：每行附该供货商的进货/已付/优惠/退货/应付合计字段。</summary>
        internal static JObject SupplierJson(ApiContext ctx, Telvoro.Pos.Core.Db.Row s)
        {
            // The supplier's id and name are the keys for all four aggregate queries below.
            long sid = s.GetLong("id");
            string name = s.GetString("name");
            JObject o = new JObject
            {
                ["id"] = sid, ["name"] = name,
                ["contact"] = N(s.GetString("contact")), ["phone"] = N(s.GetString("phone")),
                ["remark"] = N(s.GetString("remark")), ["createTime"] = N(s.GetString("create_time"))
            };
            double purchaseTotal = 0;
            Telvoro.Pos.Core.Db.Row tp = ctx.Db.Db().Query(
                "SELECT SUM(total_amount) AS t FROM purchase_orders WHERE supplier_id = ? OR ((supplier_id IS NULL OR supplier_id = 0) AND supplier = ?)", sid, name).First();
            // SUM returns NULL when no rows match, and checking the string first keeps the total
            // at 0 in that case.
            if (tp != null && tp.GetString("t") != null) purchaseTotal = tp.GetDouble("t");
            double paidTotal = 0;
            Telvoro.Pos.Core.Db.Row pp = ctx.Db.Db().Query("SELECT SUM(amount) AS t FROM supplier_payments WHERE supplier_id = ?", sid).First();
            if (pp != null && pp.GetString("t") != null) paidTotal = pp.GetDouble("t");
            double refundTotal = 0;
            Telvoro.Pos.Core.Db.Row pr = ctx.Db.Db().Query(
                "SELECT SUM(total_amount) AS t FROM purchase_refunds WHERE supplier_id = ? OR ((supplier_id IS NULL OR supplier_id = 0) AND supplier = ?)", sid, name).First();
            if (pr != null && pr.GetString("t") != null) refundTotal = pr.GetDouble("t");
            double discountTotal = 0;
            Telvoro.Pos.Core.Db.Row pd = ctx.Db.Db().Query("SELECT SUM(discount) AS t FROM supplier_payments WHERE supplier_id = ?", sid).First();
            if (pd != null && pd.GetString("t") != null) discountTotal = pd.GetDouble("t");
            o["purchaseTotal"] = Round2(purchaseTotal);
            o["paidTotal"] = Round2(paidTotal);
            o["discountTotal"] = Round2(discountTotal);
            o["refundTotal"] = Round2(refundTotal);
            // Example: purchases 1000, paid 600, discount 50 and refunds 100 give a payable of
            // 250.
            o["payable"] = Round2(purchaseTotal - paidTotal - discountTotal - refundTotal);
            return o;
        }

        /// <summary>供货商付款流水 JSON。</summary>
        private static JObject SupplierPaymentJson(Telvoro.Pos.Core.Db.Row r)
        {
            // Maps one supplier_payments row, turning nullable text columns into JSON nulls.
            return new JObject
            {
                ["id"] = r.GetLong("id"), ["supplierId"] = r.GetLong("supplier_id"), ["supplierName"] = N(r.GetString("supplier_name")),
                ["amount"] = r.GetDouble("amount"), ["discount"] = r.GetDouble("discount"),
                ["remark"] = N(r.GetString("remark")), ["operator"] = N(r.GetString("operator")),
                ["createTime"] = N(r.GetString("create_time"))
            };
        }
    }
}
