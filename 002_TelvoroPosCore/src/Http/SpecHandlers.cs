/*
 * Implements goods-spec endpoints over the goods_specs table: list, upsert by name, and hard
 * delete. List and Save take the barcode from the path and call RequireGoods first, so an unknown
 * barcode gives NotFound before any spec query. Delete works by spec id alone.
 */
using System;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Db;


namespace Telvoro.Pos.Core.Http
{
    /// <summary>商品规格。</summary>
    public static class SpecHandlers
    {
        /// <summary>spec.list —— 商品的所有规格。</summary>
        public static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            // Either permission code is passed here, unlike Save and Delete, which name only
            // BACK_GOODS.
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");
            string barcode = req.PathParam("barcode");
            RequireGoods(ctx, barcode);
            JArray arr = new JArray();
            // Rows come back ordered by id, and the result is an empty array when the goods item
            // has no specs.
            foreach (Row spec in ctx.Db.Db().Query(
                "SELECT * FROM goods_specs WHERE barcode = ? ORDER BY id", barcode))
            {
                JObject o = new JObject();
                o["id"] = spec.GetLong("id");
                o["specName"] = spec.GetString("spec_name");
                o["priceDiff"] = spec.GetDouble("price_diff");
                arr.Add(o);
            }
            return ApiResponse.Ok(arr);
        }

        /// <summary>spec.save —— 新增规格（已存在则改加价）。</summary>
        public static ApiResponse Save(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS");
            string barcode = req.PathParam("barcode");
            RequireGoods(ctx, barcode);
            string specName = req.BodyString("specName");
            if (specName == null || specName.Trim().Length == 0)
                throw ApiException.BadRequest("规格名不能为空");
            // The name is trimmed before lookup, so " Large " and "Large" match the same row.
            specName = specName.Trim();
            // priceDiff defaults to 0 when absent, and negative values are stored without any
            // check.
            double priceDiff = req.BodyDouble("priceDiff", 0);
            // specName 已存在则改加价
            Row ex = ctx.Db.Db().Query(
                "SELECT * FROM goods_specs WHERE barcode = ? AND spec_name = ?",
                barcode, specName).First();
            long id;
            // An existing row with the same barcode and trimmed name has only its price_diff
            // changed; otherwise a new row is inserted. The id is returned in both cases.
            if (ex != null)
            {
                ctx.Db.Db().Exec("UPDATE goods_specs SET price_diff = ? WHERE id = ?",
                    priceDiff, ex.GetLong("id"));
                id = ex.GetLong("id");
            }
            else
            {
                ctx.Db.Db().Exec(
                    "INSERT INTO goods_specs(barcode, spec_name, price_diff, create_time) VALUES(?,?,?,?)",
                    barcode, specName, priceDiff, Seeder.Now());
                // LastInsertId is read right after the INSERT through the same ctx.Db.Db()
                // accessor.
                id = ctx.Db.Db().LastInsertId();
            }
            JObject data = new JObject();
            data["id"] = id;
            return ApiResponse.Ok(data);
        }

        /// <summary>spec.delete —— 硬删除规格。</summary>
        public static ApiResponse Delete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS");
            string idRaw = req.PathParam("id");
            long id;
            // A null or non-integer id is a BadRequest. For example, "12" parses to 12, while
            // "12a" fails.
            if (idRaw == null || !long.TryParse(idRaw, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out id))
                throw ApiException.BadRequest("规格id无效");
            // This existence check turns an unknown id into NotFound instead of a delete that
            // matches no rows.
            if (ctx.Db.Db().Query("SELECT id FROM goods_specs WHERE id = ?", id).IsEmpty())
                throw ApiException.NotFound("规格不存在");
            ctx.Db.Db().Exec("DELETE FROM goods_specs WHERE id = ?", id);
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>
        /// Throws NotFound, with the barcode in the message, when no goods row has that barcode.
        /// </summary>
        private static void RequireGoods(ApiContext ctx, string barcode)
        {
            if (ctx.Db.Db().Query("SELECT barcode FROM goods WHERE barcode = ?", barcode).IsEmpty())
                throw ApiException.NotFound("未找到商品: " + barcode);
        }
    }
}
