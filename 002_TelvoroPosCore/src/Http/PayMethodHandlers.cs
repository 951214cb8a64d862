/*
 * Manages the pay_methods table for back-office settings. List returns every row to any logged-in
 * user, Save inserts or updates one row, and Delete removes one row. Save and Delete require the
 * BACK_SETTING_PAY permission and refuse to rename or delete built-in rows. Each writes an audit
 * entry with the operator after its database change.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 支付方式接口（表 pay_methods）：
    ///   GET    /api/paymethod/list   列表（任一登录用户；按 sort, id）
    ///   POST   /api/paymethod        新建 / 带 id 更新 {id?, name(≤20), sort 0-9999, enabled 0/1}（BACK_SETTING_PAY；重名 409；内置项不可改名）
    ///   DELETE /api/paymethod/{id}   删除（BACK_SETTING_PAY；内置项不可删）
    /// </summary>
    internal static class PayMethodHandlers
    {
        /// <summary>GET /api/paymethod/list。</summary>
        internal static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            JArray arr = new JArray();
            // Rows are ordered by sort, and ties on sort are ordered by id.
            foreach (Row r in ctx.Db.Db().Query("SELECT * FROM pay_methods ORDER BY sort, id"))
            {
                arr.Add(new JObject
                {
                    ["id"] = r.GetLong("id"),
                    ["name"] = r.GetString("name"),
                    ["sort"] = r.GetInt("sort"),
                    ["enabled"] = r.GetInt("enabled"),
                    ["builtIn"] = r.GetBoolean("built_in"),
                });
            }
            return ApiResponse.Ok(arr);
        }

        /// <summary>POST /api/paymethod：新建或更新。</summary>
        internal static ApiResponse Save(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_PAY");
            string name = (req.BodyString("name") ?? "").Trim();
            if (name.Length == 0) throw ApiException.BadRequest("请填写名称");
            if (name.Length > 20) throw ApiException.BadRequest("名称不能超过 20 个字");
            // Sort is read as a number, so a string like "5" is accepted. Fractions pass the range
            // check and are truncated when stored, so 12.7 is saved as 12.
            double sort = req.BodyDouble("sort", 0);
            if (sort < 0 || sort > 9999) throw ApiException.BadRequest("排序请填 0-9999");
            // A missing enabled field means enabled.
            int enabled = req.BodyBool("enabled", true) ? 1 : 0;
            ISqlDatabase db = ctx.Db.Db();
            long id;
            // An id in the body switches Save from insert to update.
            if (ApiServer.HasBodyKey(req, "id"))
            {
                // The id is read through BodyDouble, so both 5 and "5" work. A non-numeric id
                // becomes 0 and is looked up like any other id.
                id = (long)req.BodyDouble("id", 0);
                Row old = db.Query("SELECT * FROM pay_methods WHERE id = ?", id).First();
                if (old == null) throw ApiException.NotFound("支付方式不存在: " + id);
                // Built-in rows can still change sort and enabled. Only a name that differs from
                // the stored one, compared case-sensitively, is refused.
                if (old.GetBoolean("built_in") && !name.Equals(old.GetString("name")))
                    throw ApiException.BadRequest("内置支付方式不可改名");
                // The duplicate check excludes the row itself, so saving a row under its own name
                // passes.
                if (!db.Query("SELECT id FROM pay_methods WHERE name = ? AND id <> ?", name, id).IsEmpty())
                    throw ApiException.Conflict("支付方式已存在: " + name);
                db.Exec("UPDATE pay_methods SET name = ?, sort = ?, enabled = ? WHERE id = ?", name, (int)sort, enabled, id);
            }
            else
            {
                if (!db.Query("SELECT id FROM pay_methods WHERE name = ?", name).IsEmpty())
                    throw ApiException.Conflict("支付方式已存在: " + name);
                // Rows created here are never built-in.
                db.Exec("INSERT INTO pay_methods(name, sort, enabled, built_in) VALUES(?, ?, ?, 0)", name, (int)sort, enabled);
                id = db.LastInsertId();
            }
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.paymethod", name,
                "排序 " + (int)sort + " · " + (enabled == 1 ? "启用" : "停用"));
            return ApiResponse.Ok(new JObject { ["id"] = id, ["name"] = name });
        }

        /// <summary>DELETE /api/paymethod/{id}。</summary>
        internal static ApiResponse Delete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_PAY");
            long id;
            // A missing or non-integer path id fails parsing and is reported as 400.
            if (!long.TryParse(req.PathParam("id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                throw ApiException.BadRequest("id 无效");
            Row old = ctx.Db.Db().Query("SELECT * FROM pay_methods WHERE id = ?", id).First();
            if (old == null) throw ApiException.NotFound("支付方式不存在: " + id);
            if (old.GetBoolean("built_in")) throw ApiException.BadRequest("内置支付方式不可删除");
            ctx.Db.Db().Exec("DELETE FROM pay_methods WHERE id = ?", id);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "settings.paymethod.delete", old.GetString("name"), null);
            return ApiResponse.Ok(new JObject { ["id"] = id });
        }
    }
}
