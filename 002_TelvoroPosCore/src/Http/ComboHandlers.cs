/*
 * Serves combo deals over HTTP by listing, saving and deleting rows in combos and their child
 * lines in combo_items. List reads each combo and then, with one query per combo, its lines,
 * taking name and sale price from goods at read time. Save checks the whole body and each barcode
 * before opening a transaction. It then uses the trimmed name as the key: an existing combo is
 * updated and its lines replaced, otherwise a new combo is inserted. Delete removes the lines
 * before the combo row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// POS 套餐系统。
    ///
    /// 维护 combos + combo_items 表。套餐 = 促销定价（收银按套餐售价一次收款），
    /// 不是库存打包：扣销量/扣料照旧按子品走。
    /// </summary>
    public static class ComboHandlers
    {
        // ---------- 列表 / GET /goods/combo ----------
        public static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            // List passes both the back-office and the POS permission codes, while Save and Delete
            // pass only BACK_GOODS.
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");
            JArray arr = new JArray();
            foreach (Row c in ctx.Db.Db().Query("SELECT * FROM combos ORDER BY id"))
            {
                JObject o = new JObject();
                o["id"] = c.GetLong("id");
                o["name"] = c.GetString("name");
                o["price"] = c.GetDouble("price");
                // enabled is sent as 1 or 0 rather than as a JSON boolean.
                o["enabled"] = c.GetBoolean("enabled") ? 1 : 0;
                JArray items = new JArray();
                // The name and sale_price subqueries read goods at query time, so a line whose
                // barcode is no longer in goods is still listed, and N turns its null name into
                // "".
                Rows lines = ctx.Db.Db().Query(
                    "SELECT ci.barcode, ci.qty, " +
                    "(SELECT name FROM goods WHERE barcode = ci.barcode) AS name, " +
                    "(SELECT sale_price FROM goods WHERE barcode = ci.barcode) AS sale_price " +
                    "FROM combo_items ci WHERE ci.combo_id = ? ORDER BY ci.id",
                    c.GetLong("id"));
                foreach (Row l in lines)
                {
                    JObject li = new JObject();
                    li["barcode"] = l.GetString("barcode");
                    li["name"] = N(l.GetString("name"));
                    li["qty"] = l.GetDouble("qty");
                    li["salePrice"] = l.GetDouble("sale_price");
                    items.Add(li);
                }
                o["items"] = items;
                arr.Add(o);
            }
            return ApiResponse.Ok(arr);
        }

        // ---------- 新增 / 覆盖（同名覆盖）POST /goods/combo ----------
        public static ApiResponse Save(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS");

            string name = req.BodyString("name");
            // Whitespace-only names are rejected, and the trimmed name is what Save matches
            // existing combos on.
            if (name == null || name.Trim().Length == 0) throw ApiException.BadRequest("套餐名不能为空");
            name = name.Trim();

            // A missing price defaults to 0, so a free combo is accepted; only negative prices are
            // rejected.
            double price = req.BodyDouble("price", 0);
            if (price < 0) throw ApiException.BadRequest("套餐价不能为负数");
            int enabled = req.BodyBool("enabled", true) ? 1 : 0;

            JToken itemsTok = req.Body["items"];
            if (itemsTok == null || itemsTok.Type != JTokenType.Array || ((JArray)itemsTok).Count == 0)
                throw ApiException.BadRequest("套餐明细不能为空");

            var lines = new List<JObject>();
            foreach (JToken t in (JArray)itemsTok)
            {
                if (t.Type != JTokenType.Object) throw ApiException.BadRequest("套餐明细格式错误");
                JObject o = (JObject)t;
                JToken bt = o["barcode"];
                // A missing or null barcode becomes "" and is rejected; any other barcode is
                // trimmed, so " 690 " is stored as "690".
                string barcode = bt != null && bt.Type != JTokenType.Null ? ((string)bt).Trim() : "";
                if (barcode.Length == 0) throw ApiException.BadRequest("套餐明细条码不能为空");
                JToken qt = o["qty"];
                // qty defaults to 1 when absent or null, so {barcode:"690"} gets qty 1; zero or a
                // negative qty is rejected.
                double qty = qt != null && qt.Type != JTokenType.Null ? (double)qt : 1;
                if (qty <= 0) throw ApiException.BadRequest("数量必须大于0: " + barcode);

                // The first line whose barcode is not in goods aborts the save before any write.
                // Repeated barcodes are not merged, and each one becomes its own combo_items row.
                if (ctx.Db.Db().Query("SELECT barcode FROM goods WHERE barcode = ?", barcode).IsEmpty())
                    throw ApiException.NotFound("未找到商品: " + barcode);
                lines.Add(new JObject { ["barcode"] = barcode, ["qty"] = qty });
            }

            long id = 0;
            ctx.Db.Db().InTransaction(delegate()
            {
                // A combo with the same name keeps its id and create_time, takes the new price and
                // enabled flag, and loses all its old lines before the new ones are inserted
                // below.
                Row existing = ctx.Db.Db().Query("SELECT * FROM combos WHERE name = ?", name).First();
                if (existing != null)
                {
                    id = existing.GetLong("id");
                    ctx.Db.Db().Exec("UPDATE combos SET price = ?, enabled = ? WHERE id = ?", price, enabled, id);
                    ctx.Db.Db().Exec("DELETE FROM combo_items WHERE combo_id = ?", id);
                }
                else
                {
                    ctx.Db.Db().Exec("INSERT INTO combos(name, price, enabled, create_time) VALUES(?,?,?,?)",
                        name, price, enabled, Seeder.Now());
                    // The id is read right after the insert so the item rows below can reference
                    // the new combo.
                    id = ctx.Db.Db().LastInsertId();
                }
                foreach (JObject l in lines)
                    ctx.Db.Db().Exec("INSERT INTO combo_items(combo_id, barcode, qty) VALUES(?,?,?)",
                        id, (string)l["barcode"], (double)l["qty"]);
            });

            return ApiResponse.Ok(new JObject { ["id"] = id });
        }

        // ---------- DELETE /goods/combo/{id} ----------
        public static ApiResponse Delete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS");

            long id;
            string idTxt = req.PathParam("id");
            // The id must parse as an integer in invariant culture: "12" passes, while "12a" or
            // "1.5" is a bad request.
            if (idTxt == null || !long.TryParse(idTxt, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                throw ApiException.BadRequest("套餐id无效");

            // An unknown id is reported as not found instead of running deletes that match
            // nothing.
            if (ctx.Db.Db().Query("SELECT id FROM combos WHERE id = ?", id).IsEmpty())
                throw ApiException.NotFound("套餐不存在");

            ctx.Db.Db().InTransaction(delegate()
            {
                ctx.Db.Db().Exec("DELETE FROM combo_items WHERE combo_id = ?", id);
                ctx.Db.Db().Exec("DELETE FROM combos WHERE id = ?", id);
            });

            return ApiResponse.Ok(new JObject());
        }

        /// <summary>
        /// Maps null to "" so the list sends an empty name instead of null.
        /// </summary>
        internal static string N(string v) { return v == null ? "" : v; }
    }
}
