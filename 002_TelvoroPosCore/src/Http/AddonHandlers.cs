/*
 * Serves the addon endpoints: List reads every row of the addons table into a JSON array, Save
 * inserts or updates a row keyed by its trimmed name, and Delete removes one row by numeric id.
 * The categories and items scopes are stored as compact JSON array text. ScopeText cleans up what
 * a request sends before it is stored. ScopeArray turns the stored text back into an array when
 * listing, so a stored null and unreadable text both come back as an empty array.
 */
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 饮品加料 (CRUD)。
    /// GET    /api/addons → [{id,name,price,enabled,categories,items}]
    /// POST   /api/addons (同名=覆盖更新)
    /// DELETE /api/addons/{id}
    /// categories/items 为 null（或 JSON [] / 空白串）= 分类/单品级加料（全部适用）；
    /// 非空 JSON 数组 = 指定作用于这些分类名 / 单品名。以 JSON 文本存取。
    /// </summary>
    public static class AddonHandlers
    {
        public static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            // 既后台设商品的人，也下单收银的人
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");
            JArray arr = new JArray();
            foreach (Row r in ctx.Db.Db().Query("SELECT * FROM addons ORDER BY id"))
            {
                JObject o = new JObject();
                o["id"] = r.GetLong("id");
                o["name"] = r.GetString("name");
                o["price"] = r.GetDouble("price");
                // Reported as 1 unless the column reads false, so clients get a number rather than
                // a boolean.
                o["enabled"] = r.GetBoolean("enabled") != false ? 1 : 0;
                o["categories"] = ScopeArray(r.GetString("categories"));
                o["items"] = ScopeArray(r.GetString("items"));
                arr.Add(o);
            }
            return ApiResponse.Ok(arr);
        }

        public static ApiResponse Save(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS");
            string name = req.BodyString("name");
            if (name == null || name.Trim().Length == 0)
                throw ApiException.BadRequest("加料名不能为空");
            name = name.Trim();
            // A missing price defaults to 0, which passes the negative check, so a free addon is
            // valid.
            double price = req.BodyDouble("price", 0);
            if (price < 0)
                throw ApiException.BadRequest("加料价不能为负数");
            int enabled = req.BodyBool("enabled", true) ? 1 : 0;
            // 无此字段 = null = 全部适用；传了 = 逐项去空格、去空串后重存
            string categories = ScopeText(req.Body["categories"]);
            string items = ScopeText(req.Body["items"]);
            // The trimmed name is the upsert key. A second POST with the same name rewrites the
            // existing row's price, flag and both scopes instead of adding a row, so leaving
            // categories or items out of that request clears them back to null.
            Row exist = ctx.Db.Db().Query("SELECT * FROM addons WHERE name = ?", name).First();
            long id;
            if (exist != null)
            {
                ctx.Db.Db().Exec(
                    "UPDATE addons SET price = ?, enabled = ?, categories = ?, items = ? WHERE id = ?",
                    price, enabled, categories, items, exist.GetLong("id"));
                id = exist.GetLong("id");
            }
            else
            {
                ctx.Db.Db().Exec(
                    "INSERT INTO addons(name, price, enabled, categories, items, create_time) " +
                    "VALUES(?,?,?,?,?,?)",
                    name, price, enabled, categories, items, Seeder.Now());
                // The new id is read right after the insert so the response can return it, just as
                // the update branch does.
                id = ctx.Db.Db().LastInsertId();
            }
            JObject data = new JObject();
            data["id"] = id;
            return ApiResponse.Ok(data);
        }

        public static ApiResponse Delete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS");
            string sid = req.PathParam("id");
            long id;
            if (sid == null || !long.TryParse(sid, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                throw ApiException.BadRequest("加料id无效");
            // Checked first so an unknown id yields a not-found error rather than a silent
            // success.
            if (ctx.Db.Db().Query("SELECT id FROM addons WHERE id = ?", id).IsEmpty())
                throw ApiException.NotFound("加料不存在");
            ctx.Db.Db().Exec("DELETE FROM addons WHERE id = ?", id);
            return ApiResponse.Ok(new JObject());
        }

        // ---- 作用域存取（null/坏文本 = 全部适用，与持久层语义一致）----

        private static JArray ScopeArray(string json)
        {
            if (json == null || json.Trim().Length == 0) return new JArray();
            // Text that is not a JSON array, such as an object, makes Parse throw and falls back
            // to the empty array, the same as null.
            try { return JArray.Parse(json); } catch (System.Exception) { return new JArray(); }
        }

        /// <summary>从请求体取值为 JSON 文本：null=全部适用；数组=逐项去空格去空串重存。</summary>
        private static string ScopeText(JToken t)
        {
            JArray a = t as JArray;
            // Anything that is not an array, including an absent field, maps to null.
            if (a == null) return null;
            JArray clean = new JArray();
            foreach (JToken el in a)
            {
                // Non-string elements are dropped, so for example [" Tea ", "", 3] is stored as
                // ["Tea"].
                if (el.Type == JTokenType.String)
                {
                    string s = el.Value<string>().Trim();
                    if (s.Length > 0) clean.Add(s);
                }
            }
            // An array that cleans down to nothing is stored as null rather than [], so it reads
            // back the same as no scope.
            return clean.Count == 0 ? null : clean.ToString(Formatting.None);
        }
    }
}
