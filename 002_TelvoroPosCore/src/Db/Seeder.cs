using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// 首配种子。复刻 Java:
    /// - 内置角色「管理员」(全权限)「收银员」(PERM_CASHIER_DEFAULT)
    /// - 初始账号 admin / cashier,密码 123456
    /// - 默认配置 mode=SINGLE / port=18080
    /// - 内置支付方式「现金」10「余额」30「拉卡拉」40(built_in=1)
    /// </summary>
    public static class Seeder
    {
        public const string DefaultAdmin = "admin";

        public const string DefaultCashier = "cashier";

        public const string DefaultPassword = "123456";

        public static void Seed(ISqlDatabase db)
        {
            // One timestamp shared by every row this call inserts.
            string now = Now();
            // INSERT OR IGNORE makes Seed safe to rerun. Existing roles, users (changed passwords
            // included) and config values are left untouched.
            db.Exec("INSERT OR IGNORE INTO roles(name, built_in) VALUES(?,1)", "管理员");
            db.Exec("INSERT OR IGNORE INTO roles(name, built_in) VALUES(?,1)", "收银员");
            foreach (string p in PermissionPoints.All)
            {
                db.Exec("INSERT OR IGNORE INTO role_permissions(role, perm) VALUES(?,?)", "管理员", p);
            }
            foreach (string p in PermissionPoints.CashierDefault)
            {
                db.Exec("INSERT OR IGNORE INTO role_permissions(role, perm) VALUES(?,?)", "收银员", p);
            }
            db.Exec("INSERT OR IGNORE INTO users(username, password, role, status, create_time) VALUES(?,?,?,1,?)",
                DefaultAdmin, Sha256(DefaultPassword), "管理员", now);
            db.Exec("INSERT OR IGNORE INTO users(username, password, role, status, create_time) VALUES(?,?,?,1,?)",
                DefaultCashier, Sha256(DefaultPassword), "收银员", now);
            // Only keys that are missing get these defaults; values already stored are kept.
            object[][] cfg = {
                new object[]{ "app_mode", "SINGLE" },
                new object[]{ "api_port", "18080" },
                // 主控机 IP
                new object[]{ "master_ip", "" },
                new object[]{ "allow_pos_quick_add", "0" },
                // 单品变价限定(0=关闭)
                new object[]{ "price_change_limit", "0" },
                // 允许负库存开单
                new object[]{ "allow_negative_stock", "0" },
                new object[]{ "round_mode", "none" },
                new object[]{ "round_balance", "1" },
                // 电子秤开关
                new object[]{ "scale_enabled", "0" },
                new object[]{ "scale_port", "" },
                new object[]{ "scale_baud", "9600" },
                // 升级通道
                new object[]{ "upgrade_channel", "prod" }
            };
            foreach (object[] c in cfg)
            {
                db.Exec("INSERT OR IGNORE INTO config(key, value) VALUES(?,?)", c[0], c[1]);
            }
            // ---- 内置支付方式:表空/可能是老库升级上来都补一遍 ----
            db.Exec("INSERT OR IGNORE INTO pay_methods(name, sort, enabled, built_in) VALUES(?,?,?,1)",
                "现金", 10, 1);
            db.Exec("INSERT OR IGNORE INTO pay_methods(name, sort, enabled, built_in) VALUES(?,?,?,1)",
                "余额", 30, 1);
            db.Exec("INSERT OR IGNORE INTO pay_methods(name, sort, enabled, built_in) VALUES(?,?,?,1)",
                "拉卡拉", 40, 1);
        }

        public static string Sha256(string text)
        {
            using (SHA256 md = SHA256.Create())
            {
                // Null hashes as the empty string. Text is encoded as UTF-8 before hashing.
                byte[] d = md.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder sb = new StringBuilder(d.Length * 2);
                // Two lowercase hex digits per byte: 32 bytes give 64 characters.
                foreach (byte b in d) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>本地时间 ISO-8601(到毫秒)。各表时间字段与之一致。</summary>
        public static string Now()
        {
            // Local time with no offset, 23 characters. It sorts chronologically as text only
            // while the clock stays in one time zone.
            return DateTime.Now
                .ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
