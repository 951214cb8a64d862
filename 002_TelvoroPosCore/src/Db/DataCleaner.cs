/*
 * Runs the data-cleaning operations against ISqlDatabase. CleanBusiness and ResetAll each run
 * inside one transaction, so a failure partway leaves the data as it was. LoadDemo calls ResetAll,
 * which commits, and only then runs DemoData.Generate.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// 数据清理（/api/data/*）：
    /// - 清理营业数据：清空流水单据，商品库存归零；保留商品、会员（余额 / 积分）、供货商、账号权限与配置
    /// - 全部清空：删除全部数据（授权 license_* 配置保留），再按首配种子恢复
    /// - 加载演示数据：全部清空后生成演示数据
    /// </summary>
    public static class DataCleaner
    {
        /// <summary>营业流水 / 单据表。</summary>
        public static readonly IList<string> BusinessTables = new List<string>
        {
            "sales", "sale_items", "e_receipts", "price_change_flow", "hang_orders",
            "refunds", "refund_items", "stock_flow", "expiry_batches",
            "purchase_orders", "purchase_items", "purchase_refunds", "purchase_refund_items", "supplier_payments",
            "check_orders", "check_items", "recharges", "points_flow", "card_flow"
        };

        /// <summary>清理营业数据，返回 {表: 删除条数}。一个事务内完成。</summary>
        public static JObject CleanBusiness(ISqlDatabase db)
        {
            JObject counts = new JObject();
            db.InTransaction(delegate
            {
                foreach (string t in BusinessTables)
                {
                    // Each count is the number of rows Exec reports changed by that DELETE.
                    counts[t] = db.Exec("DELETE FROM " + t);
                }
                db.Exec("UPDATE goods SET stock_qty = 0");
            });
            return counts;
        }

        /// <summary>全部清空：删除所有表数据（保留 license_* 配置），再写入首配种子。</summary>
        public static void ResetAll(ISqlDatabase db)
        {
            List<string> tables = new List<string>();
            // The table list is read before the transaction starts and covers every table in the
            // schema, config included, so a table added later is emptied without touching this
            // code.
            foreach (Row r in db.Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'"))
            {
                tables.Add(r.GetString("name"));
            }
            db.InTransaction(delegate
            {
                foreach (string t in tables)
                {
                    if ("config".Equals(t))
                    {
                        // ESCAPE makes the underscore literal; without it '_' in LIKE matches any
                        // single character and more keys than the license_ ones would be kept.
                        db.Exec("DELETE FROM config WHERE key NOT LIKE 'license\\_%' ESCAPE '\\'");
                    }
                    else
                    {
                        db.Exec("DELETE FROM " + t);
                    }
                }
                // Seeding runs in the same transaction, so if it fails the deletions roll back
                // too.
                Seeder.Seed(db);
            });
        }

        /// <summary>全部清空后加载演示数据，返回统计。</summary>
        public static JObject LoadDemo(ISqlDatabase db)
        {
            ResetAll(db);
            return DemoData.Generate(db);
        }
    }
}
