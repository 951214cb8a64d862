/*
 * Serves the goods HTTP API: scan lookup across main, shared and unit barcodes, filtered listing
 * and counting, fuzzy search, create/update with shared barcodes and package units, guarded
 * deletion, scale PLU lookup, and CSV export and import. All state lives in the database reached
 * through ctx.Db.Db(); the handlers keep nothing between calls. Save and Import both fill a
 * GoodsFields, run ValidateGoods on it, which trims fields and settles ScalePlu in place, and only
 * then pass it to UpsertGoods. Alias and unit rows are then replaced wholesale by
 * delete-then-insert. Export writes the alias and unit columns in the formats that
 * ParseImportAliases and ParseImportUnits read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Common;
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 商品域 API。
    /// GET  /api/goods/get/{barcode}          读取商品（登录即可）
    /// GET  /api/goods/plu/{plu}              按秤 PLU 读称重商品（登录即可；收银选品用）
    /// GET  /api/goods/list                   商品列表（query：keyword category status withAliases supplier limit offset）
    /// GET  /api/goods/categories             商品分类列表
    /// GET  /api/goods/units                  单位列表（进销存开单单位下拉）
    /// GET  /api/goods/export                 导出商品 CSV（后台：BACK_GOODS_IMPORT）
    /// POST /api/goods/import                 导入商品 CSV（body: {csv}，后台：BACK_GOODS_IMPORT）
    /// GET  /api/goods/search?q=...&amp;limit=    商品模糊搜索（BACK_GOODS 或 POS_OPEN）
    /// POST /api/goods/save                   新建/更新商品（新建：BACK_GOODS 或 POS_OPEN；编辑：BACK_GOODS）
    /// POST /api/goods/delete/{barcode}       删除商品（后台：BACK_GOODS）
    /// </summary>
    internal static class GoodsHandlers
    {
        // 导入按表头列名解析，列顺序不限
        private const string CsvHeader = "条码,名称,简称,分类,单位,进价,售价,会员价,库存,预警库存,是否称重,秤PLU," +
            "是否管理库存,是否停用,其他条码,多单位";

        /// <summary>首字母搜索命中的最大条码数。</summary>
        private const int InitialMatchLimit = 500;

        // ---------------------------------------------------------------- 查询

        public static ApiResponse Lookup(ApiRequest req, ApiContext ctx)
        {
            // Resolves one scanned code to every goods it can mean: the goods whose own barcode it
            // is, goods bound to it as a shared barcode, and goods that carry it as a package-unit
            // barcode. The code comes from the "code" query parameter. The response holds exists,
            // main (the direct hit or JSON null) and the deduplicated goods array.
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");
            string code = req.QueryParam("code");
            if (code == null || code.Trim().Length == 0)
            {
                throw ApiException.BadRequest("条码不能为空");
            }
            code = code.Trim();
            // A blank supplier becomes null, so LastInPrice goes straight to the latest purchase
            // price from any supplier instead of matching an empty supplier name.
            string supplier = TrimOrNull(req.QueryParam("supplier"));

            JObject result = new JObject();
            JArray list = new JArray();
            // Holds primary barcodes already emitted. HashSet.Add returns false for a goods
            // reached again by a later query, so such a goods appears only once, in the earliest
            // category that found it.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);

            // 命中按「直接条码命中的主条码 → 共享附加条码命中 → 单位条码命中」
            // 顺序收集，按主条码去重
            Row main = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", code).First();
            // main is null when no goods has exactly this barcode; the list then starts with
            // shared-barcode hits.
            if (main != null)
            {
                list.Add(GoodsJsonWithLast(ctx, main, supplier));
                seen.Add(main.GetString("barcode"));
            }

            // In goods_barcodes, barcode is the shared code and goods_barcode is the owning goods.
            // Ordering by g.barcode keeps the order stable when several goods share one code.
            foreach (Row g in ctx.Db.Db().Query(
                "SELECT g.* FROM goods g JOIN goods_barcodes gb ON gb.goods_barcode = g.barcode "
                + "WHERE gb.barcode = ? ORDER BY g.barcode", code))
            {
                if (seen.Add(g.GetString("barcode")))
                {
                    list.Add(GoodsJsonWithLast(ctx, g, supplier));
                }
            }

            foreach (Row g in ctx.Db.Db().Query(
                "SELECT g.*, gu.unit_name uname FROM goods_unit gu JOIN goods g ON g.barcode = gu.barcode "
                + "WHERE gu.unit_barcode = ? ORDER BY g.barcode", code))
            {
                // Only unit-barcode hits get scannedUnitName. For example, scanning a case barcode
                // yields the goods plus scannedUnitName "箱", whose factor can be found in that
                // goods' units array.
                if (seen.Add(g.GetString("barcode")))
                {
                    JObject json = GoodsJsonWithLast(ctx, g, supplier);
                    json["scannedUnitName"] = g.GetString("uname");
                    list.Add(json);
                }
            }

            result["exists"] = list.Count > 0;
            // main is serialized again by its own GoodsJsonWithLast call, so it is a separate
            // JObject from the first list element and runs its units and last-price queries a
            // second time.
            result["main"] = main == null ? (JToken)JValue.CreateNull() : GoodsJsonWithLast(ctx, main, supplier);
            result["goods"] = list;
            return ApiResponse.Ok(result);
        }

        /// <summary>
        /// Lists the shared barcodes bound to the goods in the path, oldest first by create_time,
        /// then by barcode. For each one it reports which other goods also answer to that code.
        /// </summary>
        public static ApiResponse Aliases(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");
            string barcode = req.PathParam("barcode");

            JArray result = new JArray();
            foreach (Row b in ctx.Db.Db().Query(
                "SELECT barcode FROM goods_barcodes WHERE goods_barcode = ? ORDER BY create_time, barcode",
                barcode))
            {
                string code = b.GetString("barcode");
                JArray others = new JArray();
                // The first SELECT finds a goods whose own barcode equals the alias. The second
                // finds other goods bound to the same alias, excluding the requesting goods. UNION
                // drops duplicate rows. shared is true when either part returns anything.
                foreach (Row g in ctx.Db.Db().Query(
                    "SELECT g.barcode, g.name FROM goods g WHERE g.barcode = ? "
                    + "UNION SELECT g.barcode, g.name FROM goods g "
                    + "JOIN goods_barcodes gb ON gb.goods_barcode = g.barcode "
                    + "WHERE gb.barcode = ? AND g.barcode <> ?",
                    code, code, barcode))
                {
                    others.Add(new JObject
                    {
                        ["barcode"] = g.GetString("barcode"),
                        ["name"] = g.GetString("name")
                    });
                }
                result.Add(new JObject
                {
                    ["barcode"] = code,
                    ["shared"] = others.Count > 0,
                    ["others"] = others
                });
            }
            return ApiResponse.Ok(result);
        }

        /// <summary>
        /// Needs only a login, not a goods permission. Returns 404 for an unknown barcode;
        /// otherwise the full JSON including the units array.
        /// </summary>
        public static ApiResponse Get(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequireLogin(req, ctx);
            string barcode = req.PathParam("barcode");

            Row g = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", barcode).First();
            if (g == null)
            {
                throw ApiException.NotFound("未找到该商品");
            }
            return ApiResponse.Ok(GoodsJsonFull(ctx, g));
        }

        /// <summary>
        /// Builds the filtered query shared with Count, orders by barcode and applies optional
        /// paging. Each row is serialized with its units, plus lastInPrice when a supplier is
        /// given, plus extraBarcodes when withAliases is on.
        /// </summary>
        public static ApiResponse List(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");

            List<object> args = new List<object>();
            // "WHERE 1=1" lets GoodsFilterSql append every condition with a leading AND. args
            // gathers values in the same order as the ? placeholders.
            StringBuilder sql = new StringBuilder("SELECT * FROM goods WHERE 1=1");
            GoodsFilterSql(req, ctx, sql, args);
            sql.Append(" ORDER BY barcode");
            // Must come after ORDER BY because ApplyPage appends LIMIT/OFFSET to the end of the
            // statement.
            ApplyPage(req, sql);

            string supplier = TrimOrNull(req.QueryParam("supplier"));
            // With a supplier, last purchase prices for all goods are loaded once by
            // LastInPriceMap instead of one query per row. Without a supplier lastMap stays null
            // and no row gets lastInPrice, unlike Lookup and Search.
            Dictionary<string, double> lastMap = supplier == null ? null : LastInPriceMap(ctx, supplier);

            // withAliases=true：把附加条码（goods_barcodes，一码多品共享）内联到商品上（扫码枪选品以它匹配）
            string withAliasesStr = req.QueryParam("withAliases");
            // Accepts "1" or "true" in any letter case after trimming. Any other value, such as
            // "yes", leaves aliases off.
            bool withAliases = withAliasesStr != null
                && ("1".Equals(withAliasesStr.Trim()) || "true".Equals(withAliasesStr.Trim(), StringComparison.OrdinalIgnoreCase));
            // Reads the whole goods_barcodes table in one query; it is looked up per row below.
            Dictionary<string, List<string>> aliasMap = withAliases ? AliasMap(ctx) : null;

            JArray result = new JArray();
            foreach (Row g in ctx.Db.Db().Query(sql.ToString(), args.ToArray()))
            {
                JObject json = GoodsJsonWithLast(ctx, g, lastMap);
                if (withAliases)
                {
                    JArray extras = new JArray();
                    List<string> extra;
                    // When withAliases is on, goods without shared barcodes still get an empty
                    // extraBarcodes array. The field's presence therefore depends only on the
                    // flag.
                    if (aliasMap.TryGetValue(g.GetString("barcode"), out extra))
                    {
                        foreach (string s in extra)
                        {
                            extras.Add(s);
                        }
                    }
                    json["extraBarcodes"] = extras;
                }
                result.Add(json);
            }
            return ApiResponse.Ok(result);
        }

        /// <summary>
        /// GET /api/goods/count — 按 list 相同筛选条件统计商品条数（不拉字段）。
        /// query 与 list 共用：keyword category status。
        /// </summary>
        public static ApiResponse Count(ApiRequest req, ApiContext ctx)
        {
            // Uses the same WHERE as List but ignores limit and offset, so it gives the total
            // needed for paging.
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");

            List<object> args = new List<object>();
            StringBuilder sql = new StringBuilder("SELECT COUNT(*) AS c FROM goods WHERE 1=1");
            GoodsFilterSql(req, ctx, sql, args);
            // A null scalar maps to 0. Convert.ToInt64 accepts whichever numeric type the database
            // returns for COUNT(*).
            object cnt = ctx.Db.Db().Scalar(sql.ToString(), args.ToArray());
            return ApiResponse.Ok(new JObject
            {
                ["count"] = cnt == null ? 0L : Convert.ToInt64(cnt)
            });
        }

        /// <summary>list / count 共用的筛选 WHERE（不含 ORDER BY / LIMIT / SELECT 列）。</summary>
        private static void GoodsFilterSql(ApiRequest req, ApiContext ctx, StringBuilder sb, List<object> args)
        {
            // Appends the status, keyword and category conditions and pushes matching values onto
            // args. Callers own the SELECT and anything after WHERE.
            string keyword = req.QueryParam("keyword");
            string category = req.QueryParam("category");
            string status = req.QueryParam("status");

            // An absent or blank status, or "normal", shows only enabled goods, and "disabled"
            // shows only disabled ones. Any other value, such as "all", adds no condition, so both
            // kinds appear.
            if (status == null || status.Trim().Length == 0 || "normal".Equals(status.Trim()))
            {
                sb.Append(" AND disabled = 0");
            }
            else if ("disabled".Equals(status.Trim()))
            {
                sb.Append(" AND disabled = 1");
            }

            if (keyword != null && keyword.Trim().Length > 0)
            {
                string kw = keyword.Trim();
                // The keyword, wrapped in % on both sides, is matched against barcode, name,
                // short_name and any shared barcode of the goods. The four args below follow the
                // four placeholders in that order. The parenthesis opened here is closed after the
                // optional IN list.
                sb.Append(" AND (barcode LIKE ? OR name LIKE ? OR short_name LIKE ?");
                sb.Append(" OR EXISTS (SELECT 1 FROM goods_barcodes gb WHERE gb.goods_barcode = goods.barcode AND gb.barcode LIKE ?)");
                args.Add("%" + kw + "%");
                args.Add("%" + kw + "%");
                args.Add("%" + kw + "%");
                args.Add("%" + kw + "%");
                // 纯字母关键字时按拼音首字母命中，并与普通 LIKE 命中合并（渐进式输入友好）
                if (Regex.IsMatch(kw, "^[A-Za-z]+$"))
                {
                    // For a letters-only keyword such as "kl", goods whose names score on pinyin
                    // initials are ORed in by barcode. They match even when the letters never
                    // occur literally.
                    List<string> initialCodes = InitialMatchBarcodes(ctx, kw);
                    if (initialCodes.Count > 0)
                    {
                        sb.Append(" OR barcode IN (");
                        for (int i = 0; i < initialCodes.Count; i++)
                        {
                            // One placeholder per matched barcode; InitialMatchBarcodes caps this
                            // at InitialMatchLimit (500).
                            sb.Append(i == 0 ? "?" : ",?");
                            args.Add(initialCodes[i]);
                        }
                        sb.Append(")");
                    }
                }
                // Closes the keyword group, so the LIKE and IN alternatives form one OR block
                // ANDed with the status and category conditions.
                sb.Append(")");
            }
            if (category != null && category.Trim().Length > 0)
            {
                // Exact match on the trimmed category, with no LIKE.
                sb.Append(" AND category = ?");
                args.Add(category.Trim());
            }
        }

        /// <summary>纯字母关键字按拼音首字母命中的商品条码（评分池为按条码排序的前 2000 条）。</summary>
        private static List<string> InitialMatchBarcodes(ApiContext ctx, string keyword)
        {
            // Scores only the first 2000 goods by barcode, disabled ones included; the outer
            // status condition still filters the final result. Goods past the 2000th barcode can
            // match only through the LIKE conditions. Scanning stops once 500 barcodes are
            // collected.
            List<string> result = new List<string>();
            foreach (Row g in ctx.Db.Db().Query(
                "SELECT barcode, name, short_name FROM goods ORDER BY barcode LIMIT 2000"))
            {
                // Takes the better of the name and short-name scores; any score above 0 counts as
                // a match.
                int score = Math.Max(
                    GoodsInitialSearch.Score(keyword, g.GetString("name")),
                    GoodsInitialSearch.Score(keyword, g.GetString("short_name")));
                if (score > 0)
                {
                    result.Add(g.GetString("barcode"));
                    if (result.Count >= InitialMatchLimit)
                    {
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>GET /api/goods/list?limit=&amp;offset= — 可选分页（导出/选品大表用）；无 limit 行为不变。</summary>
        private static void ApplyPage(ApiRequest req, StringBuilder sql)
        {
            // Without a limit parameter, or with one that does not parse as an integer, nothing is
            // appended and offset is ignored too.
            string limitStr = req.QueryParam("limit");
            if (limitStr == null)
            {
                return;
            }
            int limit;
            if (!int.TryParse(limitStr.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out limit))
            {
                return;
            }
            // Clamps limit to 1..1000: 0 becomes 1, -3 becomes 1, 5000 becomes 1000.
            limit = Math.Min(Math.Max(limit, 1), 1000);
            sql.Append(" LIMIT ").Append(limit);

            string offsetStr = req.QueryParam("offset");
            int offset;
            // OFFSET is added only for a positive integer and only after LIMIT. Both values are
            // parsed ints, so they are appended as literal text rather than bound as parameters.
            if (offsetStr != null && int.TryParse(offsetStr.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out offset) && offset > 0)
            {
                sql.Append(" OFFSET ").Append(offset);
            }
        }

        public static ApiResponse Categories(ApiRequest req, ApiContext ctx)
        {
            // Returns distinct categories, sorted. The TRIM condition drops whitespace-only
            // categories as well as empty ones.
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");
            JArray result = new JArray();
            foreach (Row r in ctx.Db.Db().Query(
                "SELECT DISTINCT category FROM goods WHERE category IS NOT NULL AND TRIM(category) <> '' ORDER BY category"))
            {
                result.Add(r.GetString("category"));
            }
            return ApiResponse.Ok(result);
        }

        public static ApiResponse Units(ApiRequest req, ApiContext ctx)
        {
            // Result order is: units used on goods, then unit names from goods_unit, then
            // CommonUnits. The set compares trimmed text exactly, so a unit keeps its first
            // position and is not repeated later.
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");
            // 已用单位（去重）+ 常用单位兜底
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            JArray result = new JArray();
            foreach (Row r in ctx.Db.Db().Query(
                "SELECT DISTINCT unit FROM goods WHERE unit IS NOT NULL AND TRIM(unit) <> '' ORDER BY unit"))
            {
                // SQL DISTINCT works on untrimmed values, so " 瓶" and "瓶" both come back; trimming
                // plus the set merges them into one entry.
                string u = (r.GetString("unit") ?? "").Trim();
                if (u.Length > 0 && set.Add(u))
                {
                    result.Add(u);
                }
            }
            foreach (Row r in ctx.Db.Db().Query(
                "SELECT DISTINCT unit_name FROM goods_unit WHERE unit_name IS NOT NULL AND TRIM(unit_name) <> '' ORDER BY unit_name"))
            {
                string u = (r.GetString("unit_name") ?? "").Trim();
                if (u.Length > 0 && set.Add(u))
                {
                    result.Add(u);
                }
            }
            foreach (string u in CommonUnits)
            {
                if (set.Add(u))
                {
                    result.Add(u);
                }
            }
            return ApiResponse.Ok(result);
        }

        /// <summary>
        /// Fallback units appended in this order after every unit already in use.
        /// </summary>
        private static readonly string[] CommonUnits = {
            "个", "瓶", "箱", "袋", "包", "件", "提", "罐", "盒", "桶",
            "支", "条", "根", "把", "份", "杯", "张", "套"
        };

        // ---------------------------------------------------------------- 保存/删除

        public static ApiResponse Save(ApiRequest req, ApiContext ctx)
        {
            // Picks the permission by whether the goods already exists, then reads the body into
            // GoodsFields and validates it. Next it checks shared barcodes and package units and
            // records the old sale price. It then upserts the goods, replaces alias and unit rows
            // when sent, logs any price change and an audit entry, and returns the re-read goods
            // with a created flag.
            string barcodeIn = req.BodyString("barcode");
            bool autoNew = req.BodyBool("autoNewBarcode", false);
            TokenStore.Session session;
            // A non-empty barcode that matches an existing goods after trimming makes this an
            // edit. Anything else, including autoNewBarcode or an unknown or empty barcode, is
            // treated as creation.
            if (!autoNew
                && barcodeIn != null
                && barcodeIn.Length > 0
                && !ctx.Db.Db().Query("SELECT barcode FROM goods WHERE barcode = ?", barcodeIn.Trim()).IsEmpty())
            {
                // 编辑已有商品：须有后台商品权限
                session = ApiServer.RequirePerm(req, ctx, "BACK_GOODS");
            }
            else
            {
                // 新建（autoNewBarcode 分配内部条码）：POS 收银员可现场建档
                session = ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");
            }

            // expectNew means the caller is creating. With an empty selfBarcode, any goods using
            // this code as main, shared or unit barcode counts as a conflict, including a goods
            // whose own barcode it is.
            if (!autoNew && req.BodyBool("expectNew", false)
                && barcodeIn != null && barcodeIn.Trim().Length > 0)
            {
                string owner = FindBarcodeOwner(ctx, barcodeIn.Trim(), "");
                if (owner != null)
                {
                    throw ApiException.BadRequest("条码已存在：商品「" + owner + "」已使用该条码，不允许重复（一码多品请用共享条码）");
                }
            }

            // The generated QD barcode replaces whatever was sent. The permission and expectNew
            // checks above therefore looked at the client's barcode, not this one.
            if (autoNew)
            {
                barcodeIn = GenInternalBarcode(ctx);
            }

            GoodsFields f = new GoodsFields();
            f.Barcode = barcodeIn;
            f.Name = req.BodyString("name");
            f.Category = req.BodyString("category");
            f.Unit = req.BodyString("unit");
            f.ShortName = req.BodyString("shortName");
            // BodyDouble falls back to 0 when a key is missing, so an omitted price saves as 0.
            f.CostPrice = req.BodyDouble("costPrice", 0);
            f.SalePrice = req.BodyDouble("salePrice", 0);
            // memberPrice 显式 JSON null = 清空会员价（写入时以售价代替）；
            // 无法解析的字符串同样视为无会员价
            f.MemberPrice = null;
            // Numeric tokens are taken directly. Strings are parsed with invariant culture, so
            // "12.5" gives 12.5, while "12,5" or "abc" leave MemberPrice null.
            JToken memberToken = req.Body["memberPrice"];
            if (memberToken != null && memberToken.Type != JTokenType.Null)
            {
                if (memberToken.Type == JTokenType.Float || memberToken.Type == JTokenType.Integer)
                {
                    f.MemberPrice = memberToken.Value<double>();
                }
                else
                {
                    double mp;
                    f.MemberPrice = double.TryParse(memberToken.Value<string>(),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out mp) ? mp : (double?)null;
                }
            }
            f.WarnQty = req.BodyDouble("warnQty", 0);
            // The cast truncates fractions: 7.9 becomes 7 and -0.5 becomes 0, which passes the
            // range check.
            f.ShelfLifeDays = (long)req.BodyDouble("shelfLifeDays", 0);
            if (f.ShelfLifeDays < 0 || f.ShelfLifeDays > 3650)
            {
                throw ApiException.BadRequest("保质期天数应在 0~3650 之间（0=不管理效期）");
            }
            f.IsWeight = req.BodyBool("isWeightGoods", false);
            // Stored raw here; ValidateGoods normalizes it or, for non-weight goods, clears it.
            f.ScalePlu = req.BodyString("scalePlu");
            // 「管理库存」默认 1
            f.ManageStock = req.BodyBool("manageStock", true);
            // 「停用」可选：不传保留 DB 原值（编辑保存不该悄悄启用停用的商品）
            if (ApiServer.HasBodyKey(req, "disabled"))
            {
                // When the key is absent, Disabled stays null and UpsertGoods keeps the stored
                // value through COALESCE.
                f.Disabled = req.BodyBool("disabled", false);
            }
            // Used only when the goods is inserted, as opening stock and its stock_flow row.
            // UPDATE leaves stock_qty alone.
            f.StockQty = req.BodyDouble("stockQty", 0);
            // createSource = 前台 时标记来自收银/前台
            bool goodsFromPos = "前台".Equals(req.BodyString("createSource", "后台"));

            // Trims the barcode and settles ScalePlu. The alias and unit checks below compare
            // against this trimmed f.Barcode, so it must run first.
            ValidateGoods(ctx, f);

            // 一码多品：请求里显式带了 extraBarcodes 才处理附加条码；不带则保留原绑定不动
            JToken extraToken = req.Body["extraBarcodes"];
            // A present, non-null extraBarcodes replaces the whole set: an empty array clears
            // every shared barcode. A value that is not an array is also treated as empty.
            bool setAliases = extraToken != null && extraToken.Type != JTokenType.Null;
            List<string> aliases = new List<string>();
            if (setAliases)
            {
                JArray arr = extraToken as JArray ?? new JArray();
                // Counts raw entries, blank ones included, so 21 entries with one blank are still
                // rejected.
                if (arr.Count > 20)
                {
                    throw ApiException.BadRequest("附加条码最多 20 个");
                }
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (JToken t in arr)
                {
                    JObject o = t as JObject;
                    // An entry that is not an object, or has no code, yields a null code and is
                    // skipped as blank below.
                    string code = (o == null || o["code"] == null || o["code"].Type == JTokenType.Null)
                        ? null : o["code"].Value<string>();
                    bool createNew = false;
                    JToken st = o == null ? null : o["share"];
                    if (st != null && st.Type != JTokenType.Null)
                    {
                        // share may be a JSON boolean or the string "true" in any case. When
                        // createNew is true, FindBarcodeOwner is skipped, so the code may already
                        // belong to other goods.
                        createNew = st.Type == JTokenType.Boolean
                            ? st.Value<bool>()
                            : "true".Equals(st.Value<string>(), StringComparison.OrdinalIgnoreCase);
                    }
                    if (code == null || code.Trim().Length == 0)
                    {
                        continue;  // 空行忽略
                    }
                    code = code.Trim();
                    // string.Equals is ordinal here, so only an exact case match with the main
                    // barcode is rejected.
                    if (code.Equals(f.Barcode))
                    {
                        throw ApiException.BadRequest("附加条码不能与主条码相同：" + code);
                    }
                    // Rejects the same code given twice in one request; it is checked after
                    // trimming.
                    if (!seen.Add(code))
                    {
                        throw ApiException.BadRequest("附加条码重复：" + code);
                    }
                    if (!createNew)
                    {
                        // 未确认共享：条码不能已被其他商品使用
                        string owner = FindBarcodeOwner(ctx, code, f.Barcode);
                        // Passing f.Barcode as self means codes already bound to this goods are
                        // not conflicts, so re-saving an unchanged alias list passes.
                        if (owner != null)
                        {
                            throw ApiException.BadRequest("条码 " + code + " 已被商品「" + owner + "」使用；如需共用请确认一码多品共享");
                        }
                    }
                    aliases.Add(code);
                }
                // A goods created with a generated barcode must carry at least one shared code.
                // Both this branch and the one below throw when extraBarcodes is missing or holds
                // no usable code.
                if (autoNew && aliases.Count == 0)
                {
                    throw ApiException.BadRequest("共享新建必须提供共享条码");
                }
            }
            else if (autoNew)
            {
                throw ApiException.BadRequest("共享新建必须提供共享条码");
            }

            // 多单位：请求里显式带了 units 才处理；不带则保留原多单位不动
            JToken unitsToken = req.Body["units"];
            // Same presence rule as extraBarcodes: absent or null keeps the stored units, while an
            // empty array clears them.
            bool setUnits = unitsToken != null && unitsToken.Type != JTokenType.Null;
            List<UnitFields> units = new List<UnitFields>();
            if (setUnits)
            {
                JArray arr = unitsToken as JArray ?? new JArray();
                // Counts raw entries before non-objects are skipped. Five extra units plus the
                // base unit give six levels.
                if (arr.Count > 5)
                {
                    throw ApiException.BadRequest("多单位最多 5 个（含基本单位共 6 档）");
                }
                // A weight goods may send an empty array, which clears any stored units, but
                // nothing more.
                if (f.IsWeight && arr.Count > 0)
                {
                    throw ApiException.BadRequest("称重商品不支持多单位（按重量售卖，无包装换算）");
                }
                HashSet<string> nameSet = new HashSet<string>(StringComparer.Ordinal);
                HashSet<string> ubcSet = new HashSet<string>(StringComparer.Ordinal);
                foreach (JToken t in arr)
                {
                    JObject o = t as JObject;
                    // Non-object entries are skipped without error.
                    if (o == null)
                    {
                        continue;
                    }
                    UnitFields u = new UnitFields();
                    u.UnitName = o["unitName"] == null || o["unitName"].Type == JTokenType.Null
                        ? null : o["unitName"].Value<string>();
                    JToken fTok = o["factor"];
                    // A missing or null factor becomes 0 and is rejected by the factor check
                    // below.
                    u.Factor = fTok == null || fTok.Type == JTokenType.Null ? 0 : fTok.Value<double>();
                    u.UnitBarcode = o["unitBarcode"] == null || o["unitBarcode"].Type == JTokenType.Null
                        ? null : o["unitBarcode"].Value<string>();
                    u.SalePrice = NullableDouble(o["salePrice"]);
                    u.MemberPrice = NullableDouble(o["memberPrice"]);
                    if (u.UnitName == null || u.UnitName.Trim().Length == 0)
                    {
                        throw ApiException.BadRequest("多单位名称不能为空");
                    }
                    u.UnitName = u.UnitName.Trim();
                    // f.Unit was trimmed by ValidateGoods, and null compares as "". So base "瓶"
                    // and unit " 瓶 " collide after this trim.
                    if (u.UnitName.Equals(f.Unit == null ? "" : f.Unit.Trim(), StringComparison.Ordinal))
                    {
                        throw ApiException.BadRequest("单位名称与基本单位重复: " + u.UnitName);
                    }
                    if (!nameSet.Add(u.UnitName))
                    {
                        throw ApiException.BadRequest("多单位名称重复: " + u.UnitName);
                    }
                    // !(Factor > 0) also catches NaN, and the infinity check rejects overflowed
                    // input such as 1e400. Factor 24 means 1 unit equals 24 base units.
                    if (!(u.Factor > 0) || double.IsInfinity(u.Factor) || double.IsNaN(u.Factor))
                    {
                        throw ApiException.BadRequest("换算率必须大于 0（1 " + u.UnitName + " = ? 个基本单位）");
                    }
                    if (u.SalePrice.HasValue && u.SalePrice.Value < 0)
                    {
                        throw ApiException.BadRequest("单位售价不能为负数: " + u.UnitName);
                    }
                    if (u.MemberPrice.HasValue && u.MemberPrice.Value < 0)
                    {
                        throw ApiException.BadRequest("单位会员价不能为负数: " + u.UnitName);
                    }
                    // A blank unit barcode is stored as NULL. A non-blank one must differ from the
                    // main barcode, be unique within this request, and be unused by any other
                    // goods as main, shared or unit barcode.
                    if (u.UnitBarcode != null)
                    {
                        u.UnitBarcode = u.UnitBarcode.Trim();
                        if (u.UnitBarcode.Length == 0)
                        {
                            u.UnitBarcode = null;
                        }
                        else
                        {
                            if (u.UnitBarcode.Equals(f.Barcode, StringComparison.Ordinal))
                            {
                                throw ApiException.BadRequest("单位条码不能与主条码相同: " + u.UnitBarcode);
                            }
                            if (!ubcSet.Add(u.UnitBarcode))
                            {
                                throw ApiException.BadRequest("单位条码重复: " + u.UnitBarcode);
                            }
                            string owner = FindBarcodeOwner(ctx, u.UnitBarcode, f.Barcode);
                            if (owner != null)
                            {
                                throw ApiException.BadRequest("条码 " + u.UnitBarcode + " 已被商品「" + owner + "」使用，不能作为单位条码");
                            }
                        }
                    }
                    units.Add(u);
                }
            }

            // 保存前先读旧价（UPSERT 会覆盖 sale_price），用于写改价流水
            Row existedRow = ctx.Db.Db().Query(
                "SELECT sale_price FROM goods WHERE barcode = ?", f.Barcode).First();

            // Returns true when a row was inserted. existedRow was read before the write so the
            // old sale price is still available.
            bool created = UpsertGoods(ctx, f, session.Username, goodsFromPos);

            // Runs in its own transaction after UpsertGoods has finished. Deleting first and then
            // inserting leaves exactly the requested codes bound to the goods.
            if (setAliases)
            {
                string gb = f.Barcode;
                List<string> codes = aliases;
                ctx.Db.Db().InTransaction(delegate
                {
                    ctx.Db.Db().Exec("DELETE FROM goods_barcodes WHERE goods_barcode = ?", gb);
                    foreach (string code in codes)
                    {
                        ctx.Db.Db().Exec(
                            "INSERT INTO goods_barcodes(barcode, goods_barcode, create_time) VALUES(?,?,?)",
                            code, gb, Seeder.Now());
                    }
                });
            }

            // Same delete-then-insert replacement for units. Each row gets its create_time from
            // Seeder.Now() at insert.
            if (setUnits)
            {
                string gb = f.Barcode;
                List<UnitFields> us = units;
                ctx.Db.Db().InTransaction(delegate
                {
                    ctx.Db.Db().Exec("DELETE FROM goods_unit WHERE barcode = ?", gb);
                    foreach (UnitFields u in us)
                    {
                        ctx.Db.Db().Exec(
                            "INSERT INTO goods_unit(barcode, unit_name, factor, unit_barcode, sale_price, member_price, create_time) "
                            + "VALUES(?,?,?,?,?,?,?)",
                            gb, u.UnitName, u.Factor, u.UnitBarcode, u.SalePrice, u.MemberPrice, Seeder.Now());
                    }
                });
            }

            // Only edits are logged, and only when the sale price moved by more than 1e-9. Delete
            // ignores rows with order_no '档案改价', so a price edit alone does not block deletion.
            if (existedRow != null)
            {
                double oldSale = existedRow.GetDouble("sale_price");
                if (Math.Abs(oldSale - f.SalePrice) > 1e-9)
                {
                    ctx.Db.Db().Exec(
                        "INSERT INTO price_change_flow(order_no, barcode, orig_price, new_price, operator, create_time) "
                        + "VALUES('档案改价',?,?,?,?,?)",
                        f.Barcode, oldSale, f.SalePrice, session.Username, Seeder.Now());
                }
            }

            // The audit text shows old and new sale price; "无" marks a newly created goods.
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "goods.save", f.Barcode,
                f.Name + "，售价 " + (existedRow == null ? "无" : CsvUtil.Fmt(existedRow.GetDouble("sale_price"))) + " → " + CsvUtil.Fmt(f.SalePrice));

            // Re-reads the row so the response reflects stored values: the kept manage_stock or
            // disabled, and member_price defaulted to the sale price.
            Row saved = ctx.Db.Db().Query("SELECT * FROM goods WHERE barcode = ?", f.Barcode).First();
            JObject result = GoodsJsonFull(ctx, saved);
            result["created"] = created;
            return ApiResponse.Ok(result);
        }

        public static ApiResponse Delete(ApiRequest req, ApiContext ctx)
        {
            // Deletion needs BACK_GOODS only; a POS_OPEN session cannot delete.
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS");
            string barcode = req.PathParam("barcode");

            // The 404 comes before the business-record checks.
            if (ctx.Db.Db().Query("SELECT barcode FROM goods WHERE barcode = ?", barcode).IsEmpty())
            {
                throw ApiException.NotFound("未找到该商品");
            }

            // 有业务记录（销售/退货/库存流水/改价/采购/采退/盘点）
            // 不能删，提示停用；无业务记录才删 goods + 附加条码 + 单位
            bool hasSale = !ctx.Db.Db().Query(
                "SELECT id FROM sale_items WHERE barcode = ? LIMIT 1", barcode).IsEmpty();
            bool hasRefund = !ctx.Db.Db().Query(
                "SELECT id FROM refund_items WHERE barcode = ? LIMIT 1", barcode).IsEmpty();
            // Stock flow of type '期初建档', written by UpsertGoods for opening stock, does not count.
            // A goods created with opening stock can therefore still be deleted.
            bool hasStockFlow = !ctx.Db.Db().Query(
                "SELECT id FROM stock_flow WHERE barcode = ? AND biz_type <> '期初建档' LIMIT 1", barcode).IsEmpty();
            bool hasPriceFlow = !ctx.Db.Db().Query(
                "SELECT id FROM price_change_flow WHERE barcode = ? AND order_no <> '档案改价' LIMIT 1", barcode).IsEmpty();
            bool hasPurchase = !ctx.Db.Db().Query(
                "SELECT id FROM purchase_items WHERE barcode = ? LIMIT 1", barcode).IsEmpty();
            bool hasPurchaseRefund = !ctx.Db.Db().Query(
                "SELECT id FROM purchase_refund_items WHERE barcode = ? LIMIT 1", barcode).IsEmpty();
            bool hasCheck = !ctx.Db.Db().Query(
                "SELECT id FROM check_items WHERE barcode = ? LIMIT 1", barcode).IsEmpty();

            // Any one kind of record blocks deletion with a 400 that suggests disabling instead.
            if (hasSale || hasRefund || hasStockFlow || hasPriceFlow || hasPurchase || hasPurchaseRefund || hasCheck)
            {
                throw ApiException.BadRequest("该商品已有业务记录，不能删除；建议在编辑中停用");
            }

            // Removes the goods row and its shared and unit rows. The excluded opening stock_flow
            // and '档案改价' price rows stay in place.
            ctx.Db.Db().Exec("DELETE FROM goods WHERE barcode = ?", barcode);
            ctx.Db.Db().Exec("DELETE FROM goods_barcodes WHERE goods_barcode = ?", barcode);
            ctx.Db.Db().Exec("DELETE FROM goods_unit WHERE barcode = ?", barcode);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "goods.delete", barcode, null);
            return ApiResponse.Ok(new JObject());
        }

        // ---------------------------------------------------------------- 秤 PLU / 导入导出 / 模糊搜索

        public static ApiResponse Plu(ApiRequest req, ApiContext ctx)
        {
            // Needs only a login. NormalizePlu reports bad input with ArgumentException, which
            // becomes a 400 carrying the same message.
            ApiServer.RequireLogin(req, ctx);
            string pluRaw = req.PathParam("plu");
            string plu;
            try
            {
                plu = ScaleBarcodeParser.NormalizePlu(pluRaw);
            }
            catch (ArgumentException e)
            {
                throw ApiException.BadRequest(e.Message);
            }

            // Only weight goods match. A null PLU matches no row because "= NULL" is never true in
            // SQL, so the result is a 404.
            Row g = ctx.Db.Db().Query(
                "SELECT * FROM goods WHERE scale_plu = ? AND is_weight_goods = 1", plu).First();
            if (g == null)
            {
                throw ApiException.NotFound("未找到该 PLU 对应的称重商品");
            }
            // Returns GoodsJson without the units array.
            return ApiResponse.Ok(GoodsJson(g));
        }

        public static ApiResponse Export(ApiRequest req, ApiContext ctx)
        {
            // Columns follow CsvHeader. Shared barcodes are joined with ';', and unit specs use
            // the format ParseImportUnits reads, so an export can be imported again.
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS_IMPORT");

            StringBuilder sb = new StringBuilder(CsvHeader).Append('\n');
            Dictionary<string, List<string>> aliasMap = AliasMap(ctx);
            Dictionary<string, List<string>> unitMap = UnitSpecMap(ctx);
            foreach (Row g in ctx.Db.Db().Query("SELECT * FROM goods ORDER BY barcode"))
            {
                string bc = g.GetString("barcode");
                List<string> aliases;
                List<string> specs;
                List<string> row = new List<string>();
                row.Add(g.GetString("barcode"));
                row.Add(g.GetString("name"));
                row.Add(g.GetString("short_name"));
                row.Add(g.GetString("category"));
                row.Add(g.GetString("unit"));
                row.Add(CsvUtil.Fmt(g.GetDouble("cost_price")));
                row.Add(CsvUtil.Fmt(g.GetDouble("sale_price")));
                row.Add(CsvUtil.Fmt(g.GetDouble("member_price")));
                row.Add(CsvUtil.Fmt(g.GetDouble("stock_qty")));
                row.Add(CsvUtil.Fmt(g.GetDouble("warn_qty")));
                // Flags are written as 是/否; IsTruthy reads "是" as true and "否" as false on import.
                row.Add(g.GetBoolean("is_weight_goods") ? "是" : "否");
                row.Add(g.GetString("scale_plu"));
                row.Add(g.GetBoolean("manage_stock") ? "是" : "否");
                row.Add(g.GetBoolean("disabled") ? "是" : "否");
                row.Add(aliasMap.TryGetValue(bc, out aliases) ? string.Join(";", aliases) : "");
                row.Add(unitMap.TryGetValue(bc, out specs) ? string.Join(";", specs) : "");
                sb.Append(CsvUtil.Join(row)).Append('\n');
            }
            // The CSV comes back as a JSON string with '\n' line ends, not as a file response.
            // Shelf life has no column; Import keeps the stored value for existing goods.
            return ApiResponse.Ok(new JObject { ["csv"] = sb.ToString() });
        }

        public static ApiResponse Import(ApiRequest req, ApiContext ctx)
        {
            // Parses the CSV and maps its header. Each data row is then validated and upserted
            // independently. A failing row is recorded with its file line and does not stop later
            // rows.
            TokenStore.Session session = ApiServer.RequirePerm(req, ctx, "BACK_GOODS_IMPORT");

            string csv = req.BodyString("csv");
            if (csv == null || csv.Trim().Length == 0)
            {
                throw ApiException.BadRequest("CSV 内容为空");
            }
            List<List<string>> rows = CsvUtil.Parse(csv);
            if (rows.Count == 0)
            {
                throw ApiException.BadRequest("CSV 内容为空");
            }

            Dictionary<string, int> head = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < rows[0].Count; i++)
            {
                // Headers are trimmed, and the first occurrence of a repeated header wins. Only 条码
                // and 名称 are required; other columns are read only when present.
                string h = rows[0][i] == null ? "" : rows[0][i].Trim();
                if (h.Length > 0 && !head.ContainsKey(h))
                {
                    head[h] = i;
                }
            }
            if (!head.ContainsKey("条码") || !head.ContainsKey("名称"))
            {
                throw ApiException.BadRequest(
                    "CSV 缺少表头（首行须含「条码」「名称」列；模板：" + CsvHeader + "）");
            }

            JObject result = new JObject();
            JArray errors = new JArray();
            int success = 0;
            int fail = 0;
            int total = 0;
            HashSet<string> seenPlus = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> seenBarcodes = new HashSet<string>(StringComparer.Ordinal);

            for (int r = 1; r < rows.Count; r++)
            {
                List<string> row = rows[r];
                // A row parsed as a single blank cell is an empty line; it is skipped and not
                // counted in total.
                if (row.Count == 1 && row[0].Trim().Length == 0)
                {
                    continue; // 空行跳过，不计入 total
                }
                total++;
                int line = r + 1;

                try
                {
                    GoodsFields f = new GoodsFields();
                    f.Barcode = Cell(row, head["条码"]);
                    f.Name = Cell(row, head["名称"]);
                    // Starts empty rather than null. For a weight goods without a PLU,
                    // ValidateGoods falls back to the barcode.
                    f.ScalePlu = "";
                    if (head.ContainsKey("简称"))
                    {
                        // Without a 简称 column ShortName stays null, and UpsertGoods keeps the
                        // stored short_name. Other absent columns go in with their default values.
                        f.ShortName = Cell(row, head["简称"]);
                    }
                    if (head.ContainsKey("分类"))
                    {
                        f.Category = Cell(row, head["分类"]);
                    }
                    if (head.ContainsKey("单位"))
                    {
                        f.Unit = Cell(row, head["单位"]);
                    }
                    if (head.ContainsKey("进价"))
                    {
                        f.CostPrice = ParseNum(Cell(row, head["进价"]));
                    }
                    if (head.ContainsKey("售价"))
                    {
                        f.SalePrice = ParseNum(Cell(row, head["售价"]));
                    }
                    if (head.ContainsKey("会员价"))
                    {
                        string mp = Cell(row, head["会员价"]);
                        // A blank 会员价 becomes null, and UpsertGoods stores the sale price in its
                        // place.
                        f.MemberPrice = mp.Trim().Length != 0 ? (double?)ParseNum(mp) : (double?)null;
                    }
                    if (head.ContainsKey("库存"))
                    {
                        f.StockQty = ParseNum(Cell(row, head["库存"]));
                    }
                    if (head.ContainsKey("预警库存"))
                    {
                        f.WarnQty = ParseNum(Cell(row, head["预警库存"]));
                    }
                    if (head.ContainsKey("是否称重"))
                    {
                        f.IsWeight = IsTruthy(Cell(row, head["是否称重"]));
                    }
                    if (head.ContainsKey("秤PLU"))
                    {
                        f.ScalePlu = Cell(row, head["秤PLU"]);
                    }
                    if (head.ContainsKey("是否管理库存"))
                    {
                        string ms = Cell(row, head["是否管理库存"]);
                        // A blank cell becomes null: on update the stored flag is kept, on insert
                        // the default applies (managed, enabled).
                        f.ManageStock = ms.Trim().Length != 0 ? (bool?)IsTruthy(ms) : (bool?)null;
                    }
                    if (head.ContainsKey("是否停用"))
                    {
                        string dis = Cell(row, head["是否停用"]);
                        f.Disabled = dis.Trim().Length != 0 ? (bool?)IsTruthy(dis) : (bool?)null;
                    }

                    ValidateGoods(ctx, f);
                    // seenBarcodes is filled only after a row succeeds. If rows 2 and 5 share a
                    // barcode and row 2 imports, row 5 gets this Conflict; had row 2 failed, row 5
                    // would go through.
                    if (seenBarcodes.Contains(f.Barcode))
                    {
                        throw ApiException.Conflict("条码在 CSV 中重复");
                    }
                    // Catches PLUs repeated among weight goods in this file. PLUs already held by
                    // other goods in the database are checked by ValidateGoods.
                    if (f.IsWeight && seenPlus.Contains(f.ScalePlu))
                    {
                        throw ApiException.Conflict("秤PLU在 CSV 中重复");
                    }

                    // 「其他条码」与「多单位」列；按行独立校验、失败记 errors
                    List<string> importAliases = head.ContainsKey("其他条码")
                        ? ParseImportAliases(ctx, Cell(row, head["其他条码"]), f.Barcode)
                        : null;
                    // Both columns are parsed before any write, so a bad alias or unit spec fails
                    // the row without touching the goods. null means the column was blank and the
                    // stored rows stay.
                    List<UnitFields> importUnits = head.ContainsKey("多单位")
                        ? ParseImportUnits(ctx, Cell(row, head["多单位"]), f)
                        : null;

                    // The CSV carries no shelf life, so the stored value is copied in; without it
                    // UPDATE would write 0.
                    Row existingShelf = ctx.Db.Db().Query(
                        "SELECT shelf_life_days FROM goods WHERE barcode = ?", f.Barcode).First();
                    if (existingShelf != null)
                    {
                        f.ShelfLifeDays = existingShelf.GetLong("shelf_life_days");
                    }
                    // Imported goods are recorded with source 后台.
                    UpsertGoods(ctx, f, session.Username, false);
                    if (importAliases != null)
                    {
                        SaveAliasRows(ctx, f.Barcode, importAliases);
                    }
                    if (importUnits != null)
                    {
                        SaveUnitRows(ctx, f.Barcode, importUnits);
                    }
                    seenBarcodes.Add(f.Barcode);
                    if (f.IsWeight)
                    {
                        seenPlus.Add(f.ScalePlu);
                    }
                    success++;
                }
                catch (ApiException e)
                {
                    fail++;
                    errors.Add(new JObject { ["line"] = line, ["message"] = e.Message });
                }
            }

            // total counts non-empty data rows, so success + fail equals total when every row ends
            // normally or with an ApiException.
            result["total"] = total;
            result["success"] = success;
            result["fail"] = fail;
            result["errors"] = errors;
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "goods.import", null,
                "成功 " + success + " 条，失败 " + fail + " 条");
            return ApiResponse.Ok(result);
        }

        /// <summary>GET /api/goods/search?q=&amp;limit=&amp;supplier= — 商品模糊搜索（收银辅助；lastInPrice 未传 supplier 时为全表最后进价；带 supplier 时该供货商优先）。</summary>
        public static ApiResponse Search(ApiRequest req, ApiContext ctx)
        {
            // An empty or blank q returns an empty array without querying.
            ApiServer.RequirePerm(req, ctx, "BACK_GOODS", "POS_OPEN");
            JArray result = new JArray();
            string q = TrimOrNull(req.QueryParam("q"));
            if (q == null)
            {
                return ApiResponse.Ok(result);
            }
            int limit = 20;
            string limitStr = req.QueryParam("limit");
            int parsedLimit;
            if (limitStr != null && int.TryParse(limitStr.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedLimit))
            {
                limit = parsedLimit;
            }
            // limit defaults to 20 and is clamped to 1..100: limit=500 gives 100, limit=0 gives 1,
            // limit=abc keeps 20.
            limit = Math.Min(Math.Max(limit, 1), 100);
            string supplier = TrimOrNull(req.QueryParam("supplier"));

            // 纯字母关键字时启用拼音首字母匹配：取名称/简称的最佳分，
            // 再按「分数/名称长度/条码」排序截取
            if (Regex.IsMatch(q, "^[A-Za-z]+$"))
            {
                // A letters-only query is matched only by pinyin-initial score here, with no LIKE.
                // So "ab" does not find barcode "AB123" unless the name scores. GoodsFilterSql ORs
                // both instead.
                List<KeyValuePair<Row, int>> scored = new List<KeyValuePair<Row, int>>();
                // 评分池上限 2000 条（避免大库全表评分卡顿）
                foreach (Row g in ctx.Db.Db().Query(
                    "SELECT * FROM goods WHERE disabled = 0 ORDER BY barcode LIMIT 2000"))
                {
                    int score = Math.Max(
                        GoodsInitialSearch.Score(q, g.GetString("name")),
                        GoodsInitialSearch.Score(q, g.GetString("short_name")));
                    if (score > 0)
                    {
                        scored.Add(new KeyValuePair<Row, int>(g, score));
                    }
                }
                // Higher score first, then shorter name, then barcode ordinal. With scores 3, 3
                // and 2 and name lengths 4 and 2 among the 3s, the length-2 name comes first.
                scored.Sort(delegate(KeyValuePair<Row, int> a, KeyValuePair<Row, int> b)
                {
                    if (a.Value != b.Value)
                    {
                        return b.Value.CompareTo(a.Value);
                    }
                    int la = NameLength(a.Key), lb = NameLength(b.Key);
                    if (la != lb)
                    {
                        return la.CompareTo(lb);
                    }
                    return string.CompareOrdinal(a.Key.GetString("barcode"), b.Key.GetString("barcode"));
                });
                // Takes the first limit entries after sorting; the pool is the first 2000 enabled
                // goods by barcode.
                for (int i = 0; i < scored.Count && i < limit; i++)
                {
                    result.Add(GoodsJsonWithLast(ctx, scored[i].Key, supplier));
                }
            }
            else
            {
                string pattern = "%" + q + "%";
                // Disabled goods are excluded. limit is a clamped int, so it is concatenated into
                // the SQL as a literal.
                var rows = ctx.Db.Db().Query(
                    "SELECT * FROM goods WHERE disabled = 0 AND (barcode LIKE ? OR name LIKE ? OR short_name LIKE ?) "
                    + "ORDER BY barcode LIMIT " + limit,
                    pattern, pattern, pattern);
                foreach (Row g in rows)
                {
                    // Each result runs its own units query and one or two last-price queries.
                    result.Add(GoodsJsonWithLast(ctx, g, supplier));
                }
            }
            return ApiResponse.Ok(result);
        }

        // ---------------------------------------------------------------- 内部：校验/写入/序列化

        /// <summary>JSON 值转 double?（不存在/null 为 null；数字直取；字符串尝试解析）。</summary>
        private static double? NullableDouble(JToken t)
        {
            // Missing or JSON null gives null, and numbers are taken directly. Other tokens are
            // read as strings with invariant culture: "3.5" gives 3.5, and "abc" gives null rather
            // than an error.
            if (t == null || t.Type == JTokenType.Null)
            {
                return null;
            }
            if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer)
            {
                return t.Value<double>();
            }
            double d;
            return double.TryParse(t.Value<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                ? d : (double?)null;
        }

        private static string Cell(List<string> row, int idx)
        {
            // A row shorter than the header reads its missing trailing cells as "".
            return idx < row.Count ? row[idx] : "";
        }

        private static double ParseNum(string s)
        {
            // Blank gives 0. Otherwise invariant-culture float parsing, without thousands
            // separators: "1,234" is rejected with a 400, which Import records against that row.
            if (s == null || s.Trim().Length == 0)
            {
                return 0;
            }
            double d;
            if (!double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                throw ApiException.BadRequest("数字格式错误: " + s);
            }
            return d;
        }

        private static bool IsTruthy(string s)
        {
            if (s == null)
            {
                return false;
            }
            string t = s.Trim();
            // Accepts "是", "true" in any case, "1" and "y"/"Y". Everything else is false,
            // including "yes", "否" and "0".
            return t.Equals("是") || t.Equals("true", StringComparison.OrdinalIgnoreCase)
                || t.Equals("1") || t.Equals("y", StringComparison.OrdinalIgnoreCase);
        }

        private static string TrimOrNull(string s)
        {
            if (s == null)
            {
                return null;
            }
            string t = s.Trim();
            // Collapses null, empty and whitespace-only strings to null; otherwise returns the
            // trimmed text.
            return t.Length == 0 ? null : t;
        }

        private static int NameLength(Row g)
        {
            string name = g.GetString("name");
            // A null name counts as length 0, so it sorts first among equal scores.
            return name == null ? 0 : name.Length;
        }

        /// <summary>
        /// Separators for the 其他条码 column, including ASCII and fullwidth semicolons and a space.
        /// The unit spec split uses the same set without the space.
        /// </summary>
        private static readonly char[] ImportAliasSep = {';', '；', '|', '、', ' '};

        /// <summary>「其他条码」列解析（一码多品共享）；空串 = 不修改，「-」= 清空。</summary>
        private static List<string> ParseImportAliases(ApiContext ctx, string cell, string mainBarcode)
        {
            // null means leave stored shared barcodes unchanged. An empty list, from "-" or
            // fullwidth "－", means clear them all.
            string raw = (cell ?? "").Trim();
            if (raw.Length == 0)
            {
                return null;
            }
            if (raw == "-" || raw == "－")
            {
                return new List<string>();
            }
            List<string> aliases = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            string[] parts = raw.Split(ImportAliasSep, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string code = part.Trim();
                if (code.Length == 0)
                {
                    continue;
                }
                // Checked before adding, so 20 codes pass and the 21st throws.
                if (aliases.Count >= 20)
                {
                    throw ApiException.BadRequest("其他条码最多 20 个");
                }
                if (code.Equals(mainBarcode, StringComparison.Ordinal))
                {
                    throw ApiException.BadRequest("其他条码不能与主条码相同：" + code);
                }
                if (!seen.Add(code))
                {
                    throw ApiException.BadRequest("其他条码重复：" + code);
                }
                // Unlike Save, there is no share confirmation: any code used by another goods is
                // rejected. Import therefore cannot bind a code that another goods already uses.
                string owner = FindBarcodeOwner(ctx, code, mainBarcode);
                if (owner != null)
                {
                    throw ApiException.BadRequest("条码 " + code + " 已被商品「" + owner + "」使用");
                }
                aliases.Add(code);
            }
            return aliases;
        }

        /// <summary>「多单位」列解析（格式 箱=24[:单位条码][@售价][#会员价]）；空串 = 不修改，「-」= 清空。</summary>
        private static List<UnitFields> ParseImportUnits(ApiContext ctx, string cell, GoodsFields f)
        {
            // Parses specs such as 箱=24:B1@48#45: unit name, factor, optional unit barcode, sale
            // price and member price. Blank means no change, and "-" or "－" clears.
            string raw = (cell ?? "").Trim();
            if (raw.Length == 0)
            {
                return null;
            }
            if (raw == "-" || raw == "－")
            {
                return new List<UnitFields>();
            }
            // Checked after the clear case, so "-" is still allowed for a weight goods.
            if (f.IsWeight)
            {
                throw ApiException.BadRequest("称重商品不支持多单位（按重量售卖，无包装换算）");
            }
            string baseUnit = f.Unit == null ? "" : f.Unit.Trim();
            List<UnitFields> units = new List<UnitFields>();
            HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> ubcSeen = new HashSet<string>(StringComparer.Ordinal);
            string[] parts = raw.Split(new char[] {';', '；', '|', '、'}, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string seg = part.Trim();
                if (seg.Length == 0)
                {
                    continue;
                }
                // Rejects a spec without '=' or with nothing before it, e.g. "箱24" or "=24".
                int eq = seg.IndexOf('=');
                if (eq <= 0)
                {
                    throw ApiException.BadRequest("多单位格式应为「箱=24」：" + seg);
                }
                UnitFields u = new UnitFields();
                u.UnitName = seg.Substring(0, eq).Trim();
                string rest = seg.Substring(eq + 1).Trim();
                // Suffixes are peeled off in the order '#', '@', ':'. For "24:B1@48#45": member
                // 45, rest "24:B1@48"; sale 48, rest "24:B1"; barcode B1, rest "24"; factor 24.
                // The reverse order "24#45@48" makes "45@48" reach ParseNum and fail.
                int at = rest.IndexOf('#');
                if (at >= 0)
                {
                    string mp = rest.Substring(at + 1).Trim();
                    rest = rest.Substring(0, at).Trim();
                    if (mp.Length > 0)
                    {
                        double m = ParseNum(mp);
                        if (m < 0)
                        {
                            throw ApiException.BadRequest("单位会员价不能为负数：" + u.UnitName);
                        }
                        u.MemberPrice = m;
                    }
                }
                // An empty value after a marker, as in "24@", leaves that price null.
                int pAt = rest.IndexOf('@');
                if (pAt >= 0)
                {
                    string pr = rest.Substring(pAt + 1).Trim();
                    rest = rest.Substring(0, pAt).Trim();
                    if (pr.Length > 0)
                    {
                        double p = ParseNum(pr);
                        if (p < 0)
                        {
                            throw ApiException.BadRequest("单位售价不能为负数：" + u.UnitName);
                        }
                        u.SalePrice = p;
                    }
                }
                int colon = rest.IndexOf(':');
                if (colon >= 0)
                {
                    string ubc = rest.Substring(colon + 1).Trim();
                    rest = rest.Substring(0, colon).Trim();
                    if (ubc.Length > 0)
                    {
                        u.UnitBarcode = ubc;
                    }
                }
                // A blank factor parses to 0 and is rejected by the positive check.
                double factor = ParseNum(rest);
                if (!(factor > 0) || double.IsInfinity(factor) || double.IsNaN(factor))
                {
                    throw ApiException.BadRequest("换算率必须大于 0（1 " + u.UnitName + " = ? 个基本单位）");
                }
                u.Factor = factor;
                if (u.UnitName.Length == 0)
                {
                    throw ApiException.BadRequest("多单位名称不能为空");
                }
                // f.Unit was already trimmed by ValidateGoods, which Import runs before this
                // parse.
                if (u.UnitName.Equals(baseUnit, StringComparison.Ordinal))
                {
                    throw ApiException.BadRequest("单位名称与基本单位重复：" + u.UnitName);
                }
                if (!names.Add(u.UnitName))
                {
                    throw ApiException.BadRequest("多单位名称重复：" + u.UnitName);
                }
                if (u.UnitBarcode != null)
                {
                    // Same rules as Save: not the main barcode, unique within the cell, and unused
                    // by any other goods.
                    if (u.UnitBarcode.Equals(f.Barcode, StringComparison.Ordinal))
                    {
                        throw ApiException.BadRequest("单位条码不能与主条码相同：" + u.UnitBarcode);
                    }
                    if (!ubcSeen.Add(u.UnitBarcode))
                    {
                        throw ApiException.BadRequest("单位条码重复：" + u.UnitBarcode);
                    }
                    string owner = FindBarcodeOwner(ctx, u.UnitBarcode, f.Barcode);
                    if (owner != null)
                    {
                        throw ApiException.BadRequest("条码 " + u.UnitBarcode + " 已被商品「" + owner + "」使用，不能作为单位条码");
                    }
                }
                units.Add(u);
                // Checked after adding, so five specs pass and the sixth throws.
                if (units.Count > 5)
                {
                    throw ApiException.BadRequest("多单位最多 5 个（含基本单位共 6 档）");
                }
            }
            return units;
        }

        private static void SaveAliasRows(ApiContext ctx, string barcode, List<string> codes)
        {
            // Deleting and inserting in one transaction leaves exactly codes bound to the goods.
            // An empty list removes every row.
            ctx.Db.Db().InTransaction(delegate
            {
                ctx.Db.Db().Exec("DELETE FROM goods_barcodes WHERE goods_barcode = ?", barcode);
                foreach (string code in codes)
                {
                    ctx.Db.Db().Exec(
                        "INSERT INTO goods_barcodes(barcode, goods_barcode, create_time) VALUES(?,?,?)",
                        code, barcode, Seeder.Now());
                }
            });
        }

        private static void SaveUnitRows(ApiContext ctx, string barcode, List<UnitFields> units)
        {
            // Same replacement for unit rows; NULL prices are stored when a spec gave none.
            ctx.Db.Db().InTransaction(delegate
            {
                ctx.Db.Db().Exec("DELETE FROM goods_unit WHERE barcode = ?", barcode);
                foreach (UnitFields u in units)
                {
                    ctx.Db.Db().Exec(
                        "INSERT INTO goods_unit(barcode, unit_name, factor, unit_barcode, sale_price, member_price, create_time) "
                        + "VALUES(?,?,?,?,?,?,?)",
                        barcode, u.UnitName, u.Factor, u.UnitBarcode, u.SalePrice, u.MemberPrice, Seeder.Now());
                }
            });
        }

        private static void ValidateGoods(ApiContext ctx, GoodsFields f)
        {
            // Checks required text and non-negative numbers, then normalizes f in place. Blank
            // category and unit become null, ShortName is trimmed, and ScalePlu is normalized or
            // cleared. Callers rely on these changes afterwards.
            if (f.Barcode == null || f.Barcode.Trim().Length == 0)
            {
                throw ApiException.BadRequest("条码不能为空");
            }
            if (f.Name == null || f.Name.Trim().Length == 0)
            {
                throw ApiException.BadRequest("名称不能为空");
            }
            // Only the four plain numbers are checked here; a nullable member price is checked
            // just below.
            if (f.CostPrice < 0 || f.SalePrice < 0 || f.WarnQty < 0 || f.StockQty < 0)
            {
                throw ApiException.BadRequest("价格、预警库存和期初库存不能为负数");
            }
            if (f.MemberPrice.HasValue && f.MemberPrice.Value < 0)
            {
                throw ApiException.BadRequest("会员价不能为负数");
            }
            f.Barcode = f.Barcode.Trim();
            f.Name = f.Name.Trim();
            f.Category = f.Category == null ? null : f.Category.Trim();
            if (f.Category != null && f.Category.Length == 0)
            {
                f.Category = null;
            }
            f.Unit = f.Unit == null ? null : f.Unit.Trim();
            if (f.Unit != null && f.Unit.Length == 0)
            {
                f.Unit = null;
            }
            // An empty ShortName stays "" rather than null. UpsertGoods treats "" as clearing
            // short_name and null as keeping it.
            if (f.ShortName != null)
            {
                f.ShortName = f.ShortName.Trim();
            }

            if (f.IsWeight)
            {
                string plu;
                try
                {
                    plu = ScaleBarcodeParser.NormalizePlu(f.ScalePlu);
                }
                catch (ArgumentException e)
                {
                    throw ApiException.BadRequest(e.Message);
                }
                // When no PLU is given, the barcode itself must normalize as a PLU; otherwise the
                // row is a 400.
                if (plu == null)
                {
                    try
                    {
                        plu = ScaleBarcodeParser.NormalizePlu(f.Barcode);
                    }
                    catch (ArgumentException)
                    {
                        throw ApiException.BadRequest("称重商品条码须为纯数字（条码即秤PLU）：" + f.Barcode);
                    }
                }
                f.ScalePlu = plu;
                // "barcode != ?" excludes the goods being saved, so it can keep its own PLU.
                Row dup = ctx.Db.Db().Query(
                    "SELECT barcode FROM goods WHERE scale_plu = ? AND is_weight_goods = 1 AND barcode != ?",
                    plu, f.Barcode).First();
                if (dup != null)
                {
                    throw ApiException.Conflict("秤PLU已被其他称重商品使用: " + dup.GetString("barcode"));
                }
            }
            else
            {
                // Non-weight goods never keep a PLU; on update scale_plu is set to NULL.
                f.ScalePlu = null;
            }
        }

        /// <summary>分配内部 8 位数字条码 QD########（新建商品使用）。</summary>
        private static string GenInternalBarcode(ApiContext ctx)
        {
            // Takes the largest number among goods barcodes of the form QD plus 1–8 digits. It
            // then tries each next number, up to 100000 further, that is unused as main, shared or
            // unit barcode. With QD7 and QD00000041 present, maxN is 41 and the result is
            // QD00000042.
            Regex internalPattern = new Regex("^QD\\d{1,8}$");
            long maxN = 0;
            foreach (Row b in ctx.Db.Db().Query(
                "SELECT barcode FROM goods WHERE barcode LIKE 'QD%'"))
            {
                string s = b.GetString("barcode");
                long n;
                if (s != null && internalPattern.IsMatch(s)
                    && long.TryParse(s.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                {
                    maxN = Math.Max(maxN, n);
                }
            }
            for (long n = maxN + 1; n <= maxN + 100000; n++)
            {
                string candidate = "QD" + n.ToString("D8", CultureInfo.InvariantCulture);
                if (ctx.Db.Db().Query("SELECT barcode FROM goods WHERE barcode = ?", candidate).IsEmpty()
                    && ctx.Db.Db().Query("SELECT barcode FROM goods_barcodes WHERE barcode = ? LIMIT 1", candidate).IsEmpty()
                    && ctx.Db.Db().Query("SELECT barcode FROM goods_unit WHERE unit_barcode = ? LIMIT 1", candidate).IsEmpty())
                {
                    return candidate;
                }
            }
            // Reached only when 100000 consecutive candidates are all taken.
            throw ApiException.BadRequest("内部条码分配失败，请重试");
        }

        /// <summary>
        /// 条码占用者名称（直接条码 / 附加条码 / 单位条码）；selfBarcode 为自身主条码——
        /// 占用者=自身则视为无冲突（编辑场合）。
        /// </summary>
        private static string FindBarcodeOwner(ApiContext ctx, string code, string selfBarcode)
        {
            // Checks main barcodes, then shared barcodes, then unit barcodes, and returns the name
            // of the first owner found, or null. Rows belonging to selfBarcode are skipped, so a
            // goods' own codes do not conflict with it.
            Row g = ctx.Db.Db().Query(
                "SELECT name FROM goods WHERE barcode = ? AND barcode <> ?", code, selfBarcode).First();
            if (g != null)
            {
                return g.GetString("name");
            }
            Row a = ctx.Db.Db().Query(
                "SELECT g.name FROM goods_barcodes gb JOIN goods g ON g.barcode = gb.goods_barcode "
                + "WHERE gb.barcode = ? AND gb.goods_barcode <> ? LIMIT 1", code, selfBarcode).First();
            if (a != null)
            {
                return a.GetString("name");
            }
            Row u = ctx.Db.Db().Query(
                "SELECT g.name FROM goods_unit gu JOIN goods g ON g.barcode = gu.barcode "
                + "WHERE gu.unit_barcode = ? AND gu.barcode <> ? LIMIT 1", code, selfBarcode).First();
            if (u != null)
            {
                return u.GetString("name");
            }
            return null;
        }

        /// <param name="fromPos">true=createSource 为 前台（收银建档），建档来源与期初库存流水单号按前台记。</param>
        private static bool UpsertGoods(ApiContext ctx, GoodsFields f, string @operator, bool fromPos)
        {
            // The existence check runs before the transaction; the return value is its negation,
            // true meaning inserted.
            bool exists = !ctx.Db.Db().Query("SELECT barcode FROM goods WHERE barcode = ?", f.Barcode).IsEmpty();
            string now = Seeder.Now();

            ctx.Db.Db().InTransaction(delegate
            {
                // A null MemberPrice writes the sale price: sale 10 with no member price stores
                // 10. The short_name flag is 1 whenever ShortName is not null: null keeps the
                // column, "" writes NULL, and "ab" writes "ab". stock_qty and create_* are not
                // touched on update.
                if (exists)
                {
                    // COALESCE(?, col): ?=NULL 保留原值（此字段没动）
                    ctx.Db.Db().Exec(
                        "UPDATE goods SET name=?, category=?, unit=?, cost_price=?, sale_price=?, member_price=?, warn_qty=?, shelf_life_days=?, "
                        + "is_weight_goods=?, scale_plu=?, short_name=CASE WHEN ? THEN ? ELSE short_name END, "
                        + "manage_stock=COALESCE(?, manage_stock), disabled=COALESCE(?, disabled) "
                        + "WHERE barcode=?",
                        f.Name, f.Category, f.Unit, f.CostPrice, f.SalePrice,
                        f.MemberPrice == null ? (object)f.SalePrice : f.MemberPrice.Value, f.WarnQty,
                        f.ShelfLifeDays, f.IsWeight ? 1 : 0, f.ScalePlu,
                        f.ShortName != null ? 1 : 0, f.ShortName == null || f.ShortName.Length == 0 ? null : f.ShortName,
                        f.ManageStock == null ? null : (object)(f.ManageStock.Value ? 1 : 0),
                        f.Disabled == null ? null : (object)(f.Disabled.Value ? 1 : 0),
                        f.Barcode);
                }
                else
                {
                    // manage_stock：1=管理库存，0=不管理（未指定时默认管理）
                    ctx.Db.Db().Exec(
                        "INSERT INTO goods(barcode, name, category, unit, short_name, cost_price, sale_price, member_price, "
                        + "stock_qty, warn_qty, shelf_life_days, is_weight_goods, scale_plu, manage_stock, disabled, create_source, create_operator, create_time) "
                        + "VALUES(?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?,?)",
                        f.Barcode, f.Name, f.Category, f.Unit, f.ShortName == null || f.ShortName.Length == 0 ? null : f.ShortName,
                        f.CostPrice, f.SalePrice, f.MemberPrice == null ? (object)f.SalePrice : f.MemberPrice.Value,
                        f.StockQty, f.WarnQty, f.ShelfLifeDays, f.IsWeight ? 1 : 0, f.ScalePlu,
                        (f.ManageStock != null && !f.ManageStock.Value) ? 0 : 1,
                        f.Disabled != null && f.Disabled.Value ? 1 : 0,
                        fromPos ? "前台" : "后台", @operator, now);
                    // Opening stock gets one flow row: 12 units at cost 3.5 give amount 42 and
                    // balance_qty 12. Negatives never reach here because ValidateGoods rejects
                    // them.
                    if (f.StockQty != 0)
                    {
                        ctx.Db.Db().Exec(
                            "INSERT INTO stock_flow(barcode, biz_type, biz_no, qty, in_price, cost_price, amount, balance_qty, operator, create_time) "
                            + "VALUES(?,?,?,?,?,?,?,?,?,?)",
                            f.Barcode, "期初建档", fromPos ? "前台建档" : "建档", f.StockQty, f.CostPrice, f.CostPrice,
                            f.StockQty * f.CostPrice, f.StockQty, @operator, now);
                    }
                }
            });

            return !exists;
        }

        internal static JObject GoodsJson(Row g)
        {
            // Flat goods fields only, with no units or last price; Plu returns this directly.
            JObject json = new JObject();
            json["barcode"] = g.GetString("barcode");
            json["name"] = g.GetString("name");
            json["category"] = g.GetString("category");
            json["unit"] = g.GetString("unit");
            json["shortName"] = g.GetString("short_name");
            json["costPrice"] = g.GetDouble("cost_price");
            json["salePrice"] = g.GetDouble("sale_price");
            json["memberPrice"] = g.GetDouble("member_price");
            json["stockQty"] = g.GetDouble("stock_qty");
            json["warnQty"] = g.GetDouble("warn_qty");
            json["shelfLifeDays"] = g.GetLong("shelf_life_days");
            json["isWeightGoods"] = g.GetBoolean("is_weight_goods");
            json["scalePlu"] = g.GetString("scale_plu");
            json["manageStock"] = g.GetBoolean("manage_stock");
            json["disabled"] = g.GetBoolean("disabled");
            json["createSource"] = g.GetString("create_source");
            json["createOperator"] = g.GetString("create_operator");
            json["createTime"] = g.GetString("create_time");
            return json;
        }

        private static JObject GoodsJsonWithLast(ApiContext ctx, Row g, string supplier)
        {
            // Adds lastInPrice only when LastInPrice finds a positive purchase price; otherwise
            // the field is absent.
            JObject json = GoodsJsonFull(ctx, g);
            double? lastInPrice = LastInPrice(ctx, g.GetString("barcode"), supplier);
            if (lastInPrice.HasValue)
            {
                json["lastInPrice"] = lastInPrice.Value;
            }
            return json;
        }

        private static JObject GoodsJsonWithLast(ApiContext ctx, Row g, Dictionary<string, double> lastMap)
        {
            // Same shape as the per-row version, but reads the price from a map prepared by
            // LastInPriceMap.
            JObject json = GoodsJsonFull(ctx, g);
            double lastInPrice;
            if (lastMap != null && lastMap.TryGetValue(g.GetString("barcode"), out lastInPrice))
            {
                json["lastInPrice"] = lastInPrice;
            }
            return json;
        }

        /// <summary>最近进价（进销存开单预填新进价）：传 supplier 时该供货商最近采购明细优先，
        /// 否则取全表最近采购明细。</summary>
        private static double? LastInPrice(ApiContext ctx, string barcode, string supplier)
        {
            // "Latest" means the highest purchase_items id, not a date. The supplier's own latest
            // positive price wins; otherwise the latest positive price from any supplier is used.
            if (supplier != null)
            {
                Row sup = ctx.Db.Db().Query(
                    "SELECT pi.in_price FROM purchase_items pi JOIN purchase_orders po ON po.order_no = pi.order_no "
                    + "WHERE pi.barcode = ? AND pi.in_price > 0 AND po.supplier = ? ORDER BY pi.id DESC LIMIT 1",
                    barcode, supplier.Trim()).First();
                if (sup != null)
                {
                    return sup.GetDouble("in_price");
                }
            }
            Row g = ctx.Db.Db().Query(
                "SELECT in_price FROM purchase_items WHERE barcode = ? AND in_price > 0 ORDER BY id DESC LIMIT 1",
                barcode).First();
            return g == null ? (double?)null : g.GetDouble("in_price");
        }

        /// <summary>批量最近进价（purchase_items.id 最新）；与 LastInPrice 同口径。</summary>
        private static Dictionary<string, double> LastInPriceMap(ApiContext ctx, string supplier)
        {
            // Rows come in descending id order, so the first price seen for a barcode is the
            // latest. Example: id 9 at 6 from another supplier and id 7 at 5 from supplier S give
            // 6, or 5 when S is requested, matching LastInPrice.
            Dictionary<string, double> map = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (Row pi in ctx.Db.Db().Query(
                "SELECT barcode, in_price FROM purchase_items WHERE in_price > 0 ORDER BY id DESC"))
            {
                string bc = pi.GetString("barcode");
                if (!map.ContainsKey(bc))
                {
                    map[bc] = pi.GetDouble("in_price");
                }
            }
            if (supplier != null)
            {
                // 该供货商的最近进价优先覆盖
                Dictionary<string, double> sup = new Dictionary<string, double>(StringComparer.Ordinal);
                foreach (Row pi in ctx.Db.Db().Query(
                    "SELECT pi.barcode, pi.in_price FROM purchase_items pi JOIN purchase_orders po ON po.order_no = pi.order_no "
                    + "WHERE pi.in_price > 0 AND po.supplier = ? ORDER BY pi.id DESC",
                    supplier.Trim()))
                {
                    string bc = pi.GetString("barcode");
                    if (!sup.ContainsKey(bc))
                    {
                        sup[bc] = pi.GetDouble("in_price");
                    }
                }
                foreach (KeyValuePair<string, double> kv in sup)
                {
                    map[kv.Key] = kv.Value;
                }
            }
            return map;
        }

        /// <summary>商品 JSON 附带单位列表（首项为基本单位）。</summary>
        internal static JObject GoodsJsonFull(ApiContext ctx, Row g)
        {
            // Extends GoodsJson with the units array.
            JObject json = GoodsJson(g);
            json["units"] = UnitsJson(ctx, g);
            return json;
        }

        internal static JArray UnitsJson(ApiContext ctx, Row g)
        {
            JArray arr = new JArray();
            // The base unit comes first with factor 1, the main barcode and the goods' own prices.
            // Extra units follow in ascending factor order.
            string baseUnit = g.GetString("unit");
            arr.Add(new JObject
            {
                ["unitName"] = baseUnit,
                ["factor"] = 1.0,
                ["unitBarcode"] = g.GetString("barcode"),
                ["salePrice"] = g.GetDouble("sale_price"),
                ["memberPrice"] = g.GetDouble("member_price"),
                ["base"] = true
            });
            string goodsBarcode = g.GetString("barcode");
            foreach (Row u in ctx.Db.Db().Query(
                "SELECT * FROM goods_unit WHERE barcode = ? ORDER BY factor", goodsBarcode))
            {
                arr.Add(UnitJson(u));
            }
            return arr;
        }

        internal static JObject UnitJson(Row u)
        {
            // Unit prices that are NULL in the table stay JSON null rather than becoming 0.
            return new JObject
            {
                ["unitName"] = u.GetString("unit_name"),
                ["factor"] = u.GetDouble("factor"),
                ["unitBarcode"] = u.GetString("unit_barcode"),
                ["base"] = false,
                ["salePrice"] = u.IsNull("sale_price") ? (JToken)JValue.CreateNull() : u.GetDouble("sale_price"),
                ["memberPrice"] = u.IsNull("member_price") ? (JToken)JValue.CreateNull() : u.GetDouble("member_price")
            };
        }

        private static Dictionary<string, List<string>> AliasMap(ApiContext ctx)
        {
            // Maps each owning goods to its shared barcodes, in create_time then barcode order,
            // the same order as the Aliases endpoint.
            Dictionary<string, List<string>> map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (Row b in ctx.Db.Db().Query(
                "SELECT barcode, goods_barcode FROM goods_barcodes ORDER BY create_time, barcode"))
            {
                string bc = b.GetString("goods_barcode");
                List<string> list;
                if (!map.TryGetValue(bc, out list))
                {
                    list = new List<string>();
                    map[bc] = list;
                }
                list.Add(b.GetString("barcode"));
            }
            return map;
        }

        private static Dictionary<string, List<string>> UnitSpecMap(ApiContext ctx)
        {
            Dictionary<string, List<string>> map = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Builds specs in the format ParseImportUnits reads, ordered by factor. A unit 箱 with
            // factor 24, no unit barcode, sale 48 and no member price gives "箱=24@48".
            foreach (Row u in ctx.Db.Db().Query("SELECT * FROM goods_unit ORDER BY barcode, factor"))
            {
                string bc = u.GetString("barcode");
                List<string> list;
                if (!map.TryGetValue(bc, out list))
                {
                    list = new List<string>();
                    map[bc] = list;
                }
                StringBuilder sb = new StringBuilder();
                sb.Append(u.GetString("unit_name")).Append('=').Append(CsvUtil.Fmt(u.GetDouble("factor")));
                string ubc = u.GetString("unit_barcode");
                if (!string.IsNullOrEmpty(ubc))
                {
                    sb.Append(':').Append(ubc);
                }
                if (!u.IsNull("sale_price"))
                {
                    sb.Append('@').Append(CsvUtil.Fmt(u.GetDouble("sale_price")));
                }
                if (!u.IsNull("member_price"))
                {
                    sb.Append('#').Append(CsvUtil.Fmt(u.GetDouble("member_price")));
                }
                list.Add(sb.ToString());
            }
            return map;
        }

        // ---------------------------------------------------------------- 入参载体

        private sealed class GoodsFields
        {
            /// <summary>
            /// Carries one goods' input from Save or Import through ValidateGoods, which trims and
            /// rewrites fields, into UpsertGoods.
            /// </summary>
            public string Barcode;
            public string Name;
            public string Category;
            public string Unit;
            public string ShortName;
            public string ScalePlu;
            public double CostPrice;
            public double SalePrice;
            public double? MemberPrice;
            public double WarnQty;
            public double StockQty;
            public long ShelfLifeDays;
            public bool IsWeight;
            public bool? ManageStock;  // null=保留原值（仅更新）
            public bool? Disabled;     // null=保留原值（同上）
        }

        /// <summary>多单位解析载体。</summary>
        private sealed class UnitFields
        {
            /// <summary>
            /// A null SalePrice or MemberPrice is stored as NULL in goods_unit and returned as JSON
            /// null by UnitJson.
            /// </summary>
            public string UnitName;
            public double Factor;
            public string UnitBarcode;
            public double? SalePrice;
            public double? MemberPrice;
        }
    }
}
