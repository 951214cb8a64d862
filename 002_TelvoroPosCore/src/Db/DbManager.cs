/*
 * Wraps one ISqlDatabase, brings its schema up to date and disposes it with the manager. Init runs
 * the Schema statements, then Migrate, then Seeder.Seed, so migration alters tables that already
 * exist and seeding sees the migrated columns. Migrate can be repeated: each ALTER runs only when
 * HasColumn finds the column missing, each backfill tied to a new column runs only in that same
 * pass, and the supplier-id backfills and CREATE INDEX IF NOT EXISTS statements run on every
 * start.
 */
using System;
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.Db
{
    public sealed class DbManager : IDisposable
    {
        /// <summary>
        /// The single database handle handed out by Db() and disposed by Dispose, so DbManager owns
        /// it.
        /// </summary>
        private readonly ISqlDatabase _db;

        public DbManager(ISqlDatabase db)
        {
            _db = db;
        }

        /// <summary>对外暴露的数据库句柄（ISqlDatabase 接口）。</summary>
        public ISqlDatabase Db() { return _db; }

        /// <summary>
        /// Schema runs first because Migrate probes and alters its tables; Seeder.Seed comes last
        /// so it works on the fully migrated schema.
        /// </summary>
        public void Init()
        {
            foreach (var ddl in Schema.Statements)
            {
                _db.Exec(ddl);
            }
            Migrate();
            Seeder.Seed(_db);
        }

        /// <summary>
        /// 兼容老库：为缺失的列补 ALTER TABLE，并回填部分数据、建立索引。
        /// </summary>
        private void Migrate()
        {
            // SQLite's ALTER TABLE ADD COLUMN needs a default for a NOT NULL column, which is why
            // every NOT NULL addition here carries one; existing rows take that default.
            if (!HasColumn("goods", "unit"))
                _db.Exec("ALTER TABLE goods ADD COLUMN unit TEXT");
            if (!HasColumn("goods", "manage_stock"))
                _db.Exec("ALTER TABLE goods ADD COLUMN manage_stock INTEGER NOT NULL DEFAULT 1");
            if (!HasColumn("goods", "disabled"))
                _db.Exec("ALTER TABLE goods ADD COLUMN disabled INTEGER NOT NULL DEFAULT 0");
            if (!HasColumn("goods", "short_name"))
                _db.Exec("ALTER TABLE goods ADD COLUMN short_name TEXT");
            if (!HasColumn("goods", "member_price"))
            {
                _db.Exec("ALTER TABLE goods ADD COLUMN member_price REAL NOT NULL DEFAULT 0");
                // Runs only on the pass that adds the column, when every existing row holds the
                // default 0, so existing goods start with member_price equal to sale_price
                // (sale_price 12.5 gives 12.5); zeros set later are left alone.
                _db.Exec("UPDATE goods SET member_price = sale_price WHERE member_price = 0");
            }
            if (!HasColumn("members", "category"))
                _db.Exec("ALTER TABLE members ADD COLUMN category TEXT");
            if (!HasColumn("purchase_orders", "supplier_id"))
                _db.Exec("ALTER TABLE purchase_orders ADD COLUMN supplier_id INTEGER");
            if (!HasColumn("sales", "pay_breakdown"))
                _db.Exec("ALTER TABLE sales ADD COLUMN pay_breakdown TEXT");
            if (!HasColumn("sales", "pickup_no"))
                _db.Exec("ALTER TABLE sales ADD COLUMN pickup_no TEXT");
            if (!HasColumn("sales", "orig_total"))
                _db.Exec("ALTER TABLE sales ADD COLUMN orig_total REAL NOT NULL DEFAULT 0");
            if (!HasColumn("sales", "member_cut"))
                _db.Exec("ALTER TABLE sales ADD COLUMN member_cut REAL NOT NULL DEFAULT 0");
            if (!HasColumn("sales", "member_benefit"))
                _db.Exec("ALTER TABLE sales ADD COLUMN member_benefit TEXT");
            if (!HasColumn("recharges", "type"))
            {
                _db.Exec("ALTER TABLE recharges ADD COLUMN type TEXT NOT NULL DEFAULT 'recharge'");
                // Existing rows default to 'recharge'; rows with that particular pay_method value
                // are relabelled 'sale_refund' once, right after the column is added.
                _db.Exec("UPDATE recharges SET type = 'sale_refund' WHERE pay_method = '退货退回'");
            }
            if (!HasColumn("points_flow", "goods_barcode"))
            {
                _db.Exec("ALTER TABLE points_flow ADD COLUMN goods_barcode TEXT");
                // Fills the new column for exchange rows from the first stock_flow row with the
                // same biz_no and matching biz_type; LIMIT 1 keeps the subquery scalar, and rows
                // with no match stay NULL.
                _db.Exec("UPDATE points_flow SET goods_barcode = (SELECT sf.barcode FROM stock_flow sf WHERE sf.biz_no = points_flow.biz_no AND sf.biz_type = '积分兑换' LIMIT 1) WHERE reason = '积分兑换' AND goods_barcode IS NULL");
            }
            if (!HasColumn("refunds", "pay_method"))
                _db.Exec("ALTER TABLE refunds ADD COLUMN pay_method TEXT");
            if (!HasColumn("sale_items", "is_gift"))
                _db.Exec("ALTER TABLE sale_items ADD COLUMN is_gift INTEGER NOT NULL DEFAULT 0");
            if (!HasColumn("sale_items", "is_exchange"))
                _db.Exec("ALTER TABLE sale_items ADD COLUMN is_exchange INTEGER NOT NULL DEFAULT 0");
            if (!HasColumn("sale_items", "exchange_points"))
                _db.Exec("ALTER TABLE sale_items ADD COLUMN exchange_points REAL NOT NULL DEFAULT 0");
            // 销售单位：销售 sale_items 与退货 refund_items 各记一份
            if (!HasColumn("sale_items", "unit_name"))
                _db.Exec("ALTER TABLE sale_items ADD COLUMN unit_name TEXT");
            // Existing rows get factor 1 and a NULL unit_name.
            if (!HasColumn("sale_items", "unit_factor"))
                _db.Exec("ALTER TABLE sale_items ADD COLUMN unit_factor REAL NOT NULL DEFAULT 1");
            if (!HasColumn("refund_items", "unit_name"))
                _db.Exec("ALTER TABLE refund_items ADD COLUMN unit_name TEXT");
            if (!HasColumn("refund_items", "unit_factor"))
                _db.Exec("ALTER TABLE refund_items ADD COLUMN unit_factor REAL NOT NULL DEFAULT 1");
            if (!HasColumn("refund_items", "item_id"))
                _db.Exec("ALTER TABLE refund_items ADD COLUMN item_id INTEGER NOT NULL DEFAULT 0");
            // 商品加料：可绑定品类与附加项目
            if (!HasColumn("addons", "categories"))
                _db.Exec("ALTER TABLE addons ADD COLUMN categories TEXT");
            if (!HasColumn("addons", "items"))
                _db.Exec("ALTER TABLE addons ADD COLUMN items TEXT");
            // 销售单记录对应的 LK 订单号
            if (!HasColumn("sales", "lk_order_id"))
                _db.Exec("ALTER TABLE sales ADD COLUMN lk_order_id TEXT");
            // 商品级保质期
            if (!HasColumn("goods", "shelf_life_days"))
                _db.Exec("ALTER TABLE goods ADD COLUMN shelf_life_days INTEGER NOT NULL DEFAULT 0");
            // expiry_batches 补 shelf_life_days 列（老库可能未包含该列），并从商品主数据回填默认值
            if (!HasColumn("expiry_batches", "shelf_life_days"))
            {
                _db.Exec("ALTER TABLE expiry_batches ADD COLUMN shelf_life_days INTEGER NOT NULL DEFAULT 0");
                // goods.shelf_life_days is added earlier in this method, so this subquery works on
                // old databases; COALESCE gives 0 to batches whose barcode matches no goods row.
                _db.Exec("UPDATE expiry_batches SET shelf_life_days = COALESCE((SELECT g.shelf_life_days FROM goods g WHERE g.barcode = expiry_batches.barcode), 0)");
            }
            // 批次备注
            if (!HasColumn("expiry_batches", "remark"))
                _db.Exec("ALTER TABLE expiry_batches ADD COLUMN remark TEXT");
            // 退款单退回的 LK 抵扣
            if (!HasColumn("refunds", "lk_refund"))
                _db.Exec("ALTER TABLE refunds ADD COLUMN lk_refund REAL NOT NULL DEFAULT 0");
            // 供应商付款的优惠金额
            if (!HasColumn("supplier_payments", "discount"))
                _db.Exec("ALTER TABLE supplier_payments ADD COLUMN discount REAL NOT NULL DEFAULT 0");

            // 回补：把仍挂在供应商名称上的采购/退货单补上供应商编号
            _db.Exec("UPDATE purchase_orders SET supplier_id = (SELECT s.id FROM suppliers s WHERE s.name = purchase_orders.supplier) WHERE (supplier_id IS NULL OR supplier_id = 0) AND EXISTS (SELECT 1 FROM suppliers s WHERE s.name = purchase_orders.supplier)");
            // Both supplier backfills run on every Init. Only rows with a NULL or 0 supplier_id
            // whose supplier text matches a suppliers.name are set, and EXISTS keeps unmatched
            // rows from being written as NULL. If several suppliers share a name, the subquery
            // takes whichever row SQLite returns first.
            _db.Exec("UPDATE purchase_refunds SET supplier_id = (SELECT s.id FROM suppliers s WHERE s.name = purchase_refunds.supplier) WHERE (supplier_id IS NULL OR supplier_id = 0) AND EXISTS (SELECT 1 FROM suppliers s WHERE s.name = purchase_refunds.supplier)");

            // 常用查询索引
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_sales_create_time ON sales(create_time)");
            // Every index uses IF NOT EXISTS, so repeating Init is harmless; composite ones such
            // as (member_phone, create_time) serve a filter on the first column plus a range or
            // ordering on the second.
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_sales_member_time ON sales(member_phone, create_time)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_sale_items_order_no ON sale_items(order_no)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_sale_items_barcode ON sale_items(barcode)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_stock_flow_barcode_time ON stock_flow(barcode, create_time)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_stock_flow_create_time ON stock_flow(create_time)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_price_change_flow_create_time ON price_change_flow(create_time)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_price_change_flow_barcode ON price_change_flow(barcode)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_recharges_create_time ON recharges(create_time)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_recharges_phone ON recharges(phone)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_points_flow_create_time ON points_flow(create_time)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_points_flow_phone ON points_flow(phone)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_operation_log_create_time ON operation_log(create_time)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_refunds_order_no ON refunds(order_no)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_refund_items_order_no_barcode ON refund_items(order_no, barcode)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_purchase_items_order_no ON purchase_items(order_no)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_purchase_items_barcode ON purchase_items(barcode)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_purchase_orders_supplier ON purchase_orders(supplier_id)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_supplier_payments_supplier ON supplier_payments(supplier_id)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_check_items_check_no ON check_items(check_no)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_check_orders_create_time ON check_orders(create_time)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_purchase_refund_items_refund_no ON purchase_refund_items(refund_no)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_purchase_refunds_supplier ON purchase_refunds(supplier_id)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_goods_barcodes_goods ON goods_barcodes(goods_barcode)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_goods_unit_barcode ON goods_unit(unit_barcode)");
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_expiry_batches_barcode ON expiry_batches(barcode)");
            // Status comes first and expire_date second, for lookups by status filtered or ordered
            // by expiry.
            _db.Exec("CREATE INDEX IF NOT EXISTS idx_expiry_batches_status ON expiry_batches(status, expire_date)");
        }

        private bool HasColumn(string table, string column)
        {
            foreach (var r in _db.Query("PRAGMA table_info(" + table + ")"))
            {
                if (column.Equals(r.GetString("name"), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Disposes the wrapped database as well, so the handle returned by Db() should not be used
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            _db.Dispose();
        }
    }
}
