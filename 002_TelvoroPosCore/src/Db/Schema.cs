/*
 * Lists the CREATE TABLE statements for every table of the store database; they are built once
 * into the read-only Statements list when the class is first used. Each statement uses IF NOT
 * EXISTS, so running the list again keeps existing tables and their data, but a column added to a
 * statement here never reaches a table that already exists. No statement declares a foreign key,
 * so links between tables through order_no, barcode, refund_no or check_no hold only as far as the
 * writing code keeps them.
 */
using System;
using System.Collections.Generic;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// 建表语句(CREATE TABLE IF NOT EXISTS,可重复执行)。
    /// </summary>
    public static class Schema
    {
        /// <summary>当前架构版本。</summary>
        public const int Version = 1;

        private static IReadOnlyList<string> Build()
        {
            List<string> s = new List<string>();
            // Holds one text value per unique key, so INSERT OR REPLACE on a key overwrites its
            // value; RunConfig reads and writes these rows.
            s.Add("CREATE TABLE IF NOT EXISTS config ( key TEXT PRIMARY KEY, value TEXT)");
            // Goods are keyed by barcode. Prices and quantities are REAL and default to 0,
            // manage_stock defaults to 1, and the other integer flags default to 0.
            s.Add("CREATE TABLE IF NOT EXISTS goods ( barcode TEXT PRIMARY KEY, name TEXT NOT NULL, category TEXT, unit TEXT, short_name TEXT, cost_price REAL NOT NULL DEFAULT 0, sale_price REAL NOT NULL DEFAULT 0, member_price REAL NOT NULL DEFAULT 0, stock_qty REAL NOT NULL DEFAULT 0, warn_qty REAL NOT NULL DEFAULT 0, shelf_life_days INTEGER NOT NULL DEFAULT 0, is_weight_goods INTEGER NOT NULL DEFAULT 0, scale_plu TEXT, manage_stock INTEGER NOT NULL DEFAULT 1, disabled INTEGER NOT NULL DEFAULT 0, create_source TEXT NOT NULL DEFAULT '后台', create_operator TEXT, create_time TEXT NOT NULL)");
            // Pairs barcode with goods_barcode. The composite key stores each pair once, while one
            // barcode may pair with several goods_barcode values.
            s.Add("CREATE TABLE IF NOT EXISTS goods_barcodes ( barcode TEXT NOT NULL, goods_barcode TEXT NOT NULL, create_time TEXT NOT NULL, PRIMARY KEY (barcode, goods_barcode))");
            // Holds one row per unit_name for each barcode, and factor is required. Unlike the
            // goods prices, the unit prices here are nullable.
            s.Add("CREATE TABLE IF NOT EXISTS goods_unit ( barcode TEXT NOT NULL, unit_name TEXT NOT NULL, factor REAL NOT NULL, unit_barcode TEXT, sale_price REAL, member_price REAL, create_time TEXT NOT NULL, PRIMARY KEY (barcode, unit_name))");
            // UNIQUE(barcode, spec_name) rejects a repeated spec name for the same barcode, while
            // id remains the row key.
            s.Add("CREATE TABLE IF NOT EXISTS goods_specs ( id INTEGER PRIMARY KEY AUTOINCREMENT, barcode TEXT NOT NULL, spec_name TEXT NOT NULL, price_diff REAL NOT NULL DEFAULT 0, create_time TEXT NOT NULL, UNIQUE(barcode, spec_name))");
            // Addons, and combos below, each require a unique name, and enabled defaults to 1.
            s.Add("CREATE TABLE IF NOT EXISTS addons ( id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, price REAL NOT NULL DEFAULT 0, enabled INTEGER NOT NULL DEFAULT 1, create_time TEXT NOT NULL)");
            s.Add("CREATE TABLE IF NOT EXISTS combos ( id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, price REAL NOT NULL DEFAULT 0, enabled INTEGER NOT NULL DEFAULT 1, create_time TEXT NOT NULL)");
            // Items point to their combo only through combo_id, with barcode and a qty defaulting
            // to 1. Nothing in the schema removes them together with their combo.
            s.Add("CREATE TABLE IF NOT EXISTS combo_items ( id INTEGER PRIMARY KEY AUTOINCREMENT, combo_id INTEGER NOT NULL, barcode TEXT NOT NULL, qty REAL NOT NULL DEFAULT 1)");
            s.Add("CREATE TABLE IF NOT EXISTS card_types ( id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, price REAL NOT NULL DEFAULT 0, times INTEGER NOT NULL DEFAULT 1, barcode TEXT, enabled INTEGER NOT NULL DEFAULT 1, create_time TEXT NOT NULL)");
            // card_no is unique. used_times starts at 0 and is counted against total_times, and
            // status defaults to the text 正常.
            s.Add("CREATE TABLE IF NOT EXISTS count_cards ( id INTEGER PRIMARY KEY AUTOINCREMENT, card_no TEXT NOT NULL UNIQUE, type_id INTEGER NOT NULL, type_name TEXT NOT NULL, total_times INTEGER NOT NULL, used_times INTEGER NOT NULL DEFAULT 0, price REAL NOT NULL DEFAULT 0, member_phone TEXT, status TEXT NOT NULL DEFAULT '正常', operator TEXT, create_time TEXT NOT NULL)");
            // This table, like stock_flow, is keyed only by an autoincrement id, so card_no,
            // order_no and barcode may repeat across rows.
            s.Add("CREATE TABLE IF NOT EXISTS card_flow ( id INTEGER PRIMARY KEY AUTOINCREMENT, card_no TEXT NOT NULL, barcode TEXT, order_no TEXT, operator TEXT, create_time TEXT NOT NULL)");
            s.Add("CREATE TABLE IF NOT EXISTS stock_flow ( id INTEGER PRIMARY KEY AUTOINCREMENT, barcode TEXT NOT NULL, biz_type TEXT NOT NULL, biz_no TEXT, qty REAL NOT NULL, in_price REAL, cost_price REAL, amount REAL, balance_qty REAL, operator TEXT, create_time TEXT NOT NULL)");
            // Members are keyed by phone; points and balance are REAL values that default to 0.
            s.Add("CREATE TABLE IF NOT EXISTS members ( phone TEXT PRIMARY KEY, name TEXT, category TEXT, points REAL NOT NULL DEFAULT 0, balance REAL NOT NULL DEFAULT 0, reg_source TEXT NOT NULL DEFAULT '后台', reg_operator TEXT, create_time TEXT NOT NULL)");
            s.Add("CREATE TABLE IF NOT EXISTS member_categories ( id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, discount REAL NOT NULL DEFAULT 100, use_member_price INTEGER NOT NULL DEFAULT 0, create_time TEXT NOT NULL)");
            // Users are keyed by username. status defaults to 1 and fail_count to 0, and
            // lock_until is nullable text.
            s.Add("CREATE TABLE IF NOT EXISTS users ( username TEXT PRIMARY KEY, password TEXT NOT NULL, role TEXT NOT NULL, status INTEGER NOT NULL DEFAULT 1, fail_count INTEGER NOT NULL DEFAULT 0, lock_until TEXT, create_time TEXT NOT NULL)");
            s.Add("CREATE TABLE IF NOT EXISTS roles ( name TEXT PRIMARY KEY, built_in INTEGER NOT NULL DEFAULT 0)");
            // The composite key stores each role and permission pair once.
            s.Add("CREATE TABLE IF NOT EXISTS role_permissions ( role TEXT NOT NULL, perm TEXT NOT NULL, PRIMARY KEY (role, perm))");
            // Sales are keyed by order_no, which sale_items, e_receipts, refunds, refund_items and
            // price_change_flow also carry. status defaults to 完成.
            s.Add("CREATE TABLE IF NOT EXISTS sales ( order_no TEXT PRIMARY KEY, total REAL NOT NULL, discount REAL NOT NULL DEFAULT 0, payable REAL NOT NULL, pay_method TEXT NOT NULL, member_phone TEXT, points_earned REAL NOT NULL DEFAULT 0, points_paid REAL NOT NULL DEFAULT 0, operator TEXT NOT NULL, status TEXT NOT NULL DEFAULT '完成', create_time TEXT NOT NULL, orig_total REAL NOT NULL DEFAULT 0, member_cut REAL NOT NULL DEFAULT 0, member_benefit TEXT, lk_order_id TEXT)");
            // order_no is the key here too, so each order has at most one receipt row; wx_status
            // defaults to 未生成.
            s.Add("CREATE TABLE IF NOT EXISTS e_receipts ( order_no TEXT PRIMARY KEY, file_path TEXT, sha256 TEXT, size INTEGER NOT NULL DEFAULT 0, wx_status TEXT NOT NULL DEFAULT '未生成', wx_transaction_id TEXT, wx_openid TEXT, wx_message TEXT, create_time TEXT NOT NULL, update_time TEXT)");
            // An order_no can have many item rows here. unit_factor defaults to 1, and the gift,
            // exchange and weight flags default to 0.
            s.Add("CREATE TABLE IF NOT EXISTS sale_items ( id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT NOT NULL, barcode TEXT NOT NULL, name TEXT NOT NULL, price REAL NOT NULL, orig_price REAL NOT NULL, qty REAL NOT NULL, is_weight INTEGER NOT NULL DEFAULT 0, subtotal REAL NOT NULL, is_gift INTEGER NOT NULL DEFAULT 0, is_exchange INTEGER NOT NULL DEFAULT 0, exchange_points REAL NOT NULL DEFAULT 0, cost_price REAL NOT NULL DEFAULT 0, unit_name TEXT, unit_factor REAL NOT NULL DEFAULT 1)");
            s.Add("CREATE TABLE IF NOT EXISTS price_change_flow ( id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT NOT NULL, barcode TEXT NOT NULL, orig_price REAL NOT NULL, new_price REAL NOT NULL, operator TEXT NOT NULL, create_time TEXT NOT NULL)");
            s.Add("CREATE TABLE IF NOT EXISTS hang_orders ( id INTEGER PRIMARY KEY AUTOINCREMENT, cart_json TEXT NOT NULL, member_phone TEXT, operator TEXT NOT NULL, create_time TEXT NOT NULL)");
            // type defaults to the text recharge when an insert leaves it out.
            s.Add("CREATE TABLE IF NOT EXISTS recharges ( id INTEGER PRIMARY KEY AUTOINCREMENT, phone TEXT NOT NULL, amount REAL NOT NULL, bonus REAL NOT NULL DEFAULT 0, pay_method TEXT NOT NULL, operator TEXT NOT NULL, create_time TEXT NOT NULL, type TEXT NOT NULL DEFAULT 'recharge')");
            s.Add("CREATE TABLE IF NOT EXISTS points_flow ( id INTEGER PRIMARY KEY AUTOINCREMENT, phone TEXT NOT NULL, chg REAL NOT NULL, reason TEXT NOT NULL, biz_no TEXT, operator TEXT, create_time TEXT NOT NULL, goods_barcode TEXT)");
            s.Add("CREATE TABLE IF NOT EXISTS rules ( id INTEGER PRIMARY KEY AUTOINCREMENT, rule_type TEXT NOT NULL, param1 TEXT, param2 TEXT, enabled INTEGER NOT NULL DEFAULT 1)");
            // The columns match OperationLog's insert: operator and action are required, and the
            // autoincrement id gives the newest-first order that List sorts by.
            s.Add("CREATE TABLE IF NOT EXISTS operation_log ( id INTEGER PRIMARY KEY AUTOINCREMENT, operator TEXT NOT NULL, action TEXT NOT NULL, target TEXT, detail TEXT, create_time TEXT NOT NULL)");
            s.Add("CREATE TABLE IF NOT EXISTS pay_methods ( id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, sort INTEGER NOT NULL DEFAULT 0, enabled INTEGER NOT NULL DEFAULT 1, built_in INTEGER NOT NULL DEFAULT 0)");
            // refund_no is required but not declared unique, and the table is keyed by id;
            // lk_refund defaults to 0.
            s.Add("CREATE TABLE IF NOT EXISTS refunds ( id INTEGER PRIMARY KEY AUTOINCREMENT, refund_no TEXT NOT NULL, order_no TEXT NOT NULL, amount REAL NOT NULL, reason TEXT, pay_method TEXT, operator TEXT NOT NULL, create_time TEXT NOT NULL, lk_refund REAL NOT NULL DEFAULT 0)");
            // item_id defaults to 0 when an insert leaves it out.
            s.Add("CREATE TABLE IF NOT EXISTS refund_items ( id INTEGER PRIMARY KEY AUTOINCREMENT, refund_no TEXT NOT NULL, order_no TEXT NOT NULL, barcode TEXT NOT NULL, name TEXT NOT NULL, price REAL NOT NULL, qty REAL NOT NULL, subtotal REAL NOT NULL, unit_name TEXT, unit_factor REAL NOT NULL DEFAULT 1, item_id INTEGER NOT NULL DEFAULT 0)");
            // Purchase orders are keyed by order_no within this table alone. source defaults to
            // 手工补录, and the counts and totals default to 0.
            s.Add("CREATE TABLE IF NOT EXISTS purchase_orders ( order_no TEXT PRIMARY KEY, supplier TEXT, supplier_id INTEGER, source TEXT NOT NULL DEFAULT '手工补录', item_count INTEGER NOT NULL DEFAULT 0, total_qty REAL NOT NULL DEFAULT 0, total_amount REAL NOT NULL DEFAULT 0, operator TEXT, remark TEXT, create_time TEXT NOT NULL)");
            s.Add("CREATE TABLE IF NOT EXISTS purchase_items ( id INTEGER PRIMARY KEY AUTOINCREMENT, order_no TEXT NOT NULL, barcode TEXT NOT NULL, name TEXT NOT NULL, qty REAL NOT NULL, in_price REAL NOT NULL, amount REAL NOT NULL)");
            s.Add("CREATE TABLE IF NOT EXISTS suppliers ( id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE, contact TEXT, phone TEXT, remark TEXT, create_time TEXT NOT NULL)");
            s.Add("CREATE TABLE IF NOT EXISTS supplier_payments ( id INTEGER PRIMARY KEY AUTOINCREMENT, supplier_id INTEGER NOT NULL, supplier_name TEXT, amount REAL NOT NULL, discount REAL NOT NULL DEFAULT 0, remark TEXT, operator TEXT, create_time TEXT NOT NULL)");
            // Batches keep qty and remain_qty as separate columns. status defaults to active,
            // source to purchase and unit_factor to 1.
            s.Add("CREATE TABLE IF NOT EXISTS expiry_batches ( id INTEGER PRIMARY KEY AUTOINCREMENT, barcode TEXT NOT NULL, name TEXT NOT NULL, batch_no TEXT NOT NULL, production_date TEXT, expire_date TEXT, shelf_life_days INTEGER NOT NULL DEFAULT 0, qty REAL NOT NULL, remain_qty REAL NOT NULL, purchase_no TEXT, unit_name TEXT, unit_factor REAL NOT NULL DEFAULT 1, source TEXT NOT NULL DEFAULT 'purchase', status TEXT NOT NULL DEFAULT 'active', operator TEXT, remark TEXT, create_time TEXT NOT NULL, update_time TEXT)");
            // Stock checks are keyed by check_no, which check_items repeats for each counted
            // barcode; book_qty, actual_qty and diff are all required there.
            s.Add("CREATE TABLE IF NOT EXISTS check_orders ( check_no TEXT PRIMARY KEY, item_count INTEGER NOT NULL DEFAULT 0, adjusted_count INTEGER NOT NULL DEFAULT 0, operator TEXT, create_time TEXT NOT NULL)");
            s.Add("CREATE TABLE IF NOT EXISTS check_items ( id INTEGER PRIMARY KEY AUTOINCREMENT, check_no TEXT NOT NULL, barcode TEXT NOT NULL, name TEXT NOT NULL, book_qty REAL NOT NULL, actual_qty REAL NOT NULL, diff REAL NOT NULL)");
            // Purchase refunds are keyed by refund_no in a table apart from refunds, and order_no
            // is optional.
            s.Add("CREATE TABLE IF NOT EXISTS purchase_refunds ( refund_no TEXT PRIMARY KEY, order_no TEXT, supplier_id INTEGER, supplier TEXT, item_count INTEGER NOT NULL DEFAULT 0, total_qty REAL NOT NULL DEFAULT 0, total_amount REAL NOT NULL DEFAULT 0, operator TEXT, remark TEXT, create_time TEXT NOT NULL)");
            s.Add("CREATE TABLE IF NOT EXISTS purchase_refund_items ( id INTEGER PRIMARY KEY AUTOINCREMENT, refund_no TEXT NOT NULL, barcode TEXT NOT NULL, name TEXT NOT NULL, qty REAL NOT NULL, in_price REAL NOT NULL, amount REAL NOT NULL)");
            return s;
        }

        /// <summary>
        /// 全量建表语句。
        /// </summary>
        public static readonly IReadOnlyList<string> Statements = Build();
    }
}
