/*
 * Three maintenance endpoints share one sequence. Each requires the BACK_SETTING_BACKUP permission
 * and the sensitive-operation check, passes the database to DataCleaner for the work, writes an
 * audit entry under the requesting operator, and returns the result with ok=true.
 */
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 数据管理。清空/灌入后桌面端需重启读库。
    /// </summary>
    internal static class DataHandlers
    {
        /// <summary>清理营业数据（保留基础档案），返回 {tables:{表:条数}}。</summary>
        internal static ApiResponse CleanBusiness(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            ApiServer.RequireSensitive(req, ctx);
            // The audit entry is written only after DataCleaner returns, so an exception from the
            // cleaner leaves no entry; the per-table counts it returns go back as tables.
            JObject r = DataCleaner.CleanBusiness(ctx.Db.Db());
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "data.clean_business", null,
                "清理营业数据（保留商品/会员等基础档案与会员余额/积分；流水清空，商品库存归零）");
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["tables"] = r });
        }

        /// <summary>全部数据清空（一切如刚安装）。</summary>
        internal static ApiResponse ResetAll(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            ApiServer.RequireSensitive(req, ctx);
            DataCleaner.ResetAll(ctx.Db.Db());
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "data.reset_all", null,
                "全部数据清空（恢复刚安装状态；账号 admin/cashier，默认密码 123456）");
            return ApiResponse.Ok(new JObject { ["ok"] = true });
        }

        /// <summary>加载演示数据（近 10 天），返回 {stats:{...}}。</summary>
        internal static ApiResponse LoadDemo(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            ApiServer.RequireSensitive(req, ctx);
            // The stats object from DataCleaner is returned as is under stats.
            JObject stats = DataCleaner.LoadDemo(ctx.Db.Db());
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "data.load_demo", null, "加载演示数据（商品/会员/销售等，时间按近 10 天）");
            return ApiResponse.Ok(new JObject { ["ok"] = true, ["stats"] = stats });
        }
    }
}
