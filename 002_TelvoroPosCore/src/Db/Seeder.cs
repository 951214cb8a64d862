/*
 * Seeds a fresh or upgraded database with built-in roles and their permissions, two starting
 * users, default config keys and built-in payment methods, and supplies password hashing plus a
 * shared timestamp format. Every Seed insert uses SQLite's INSERT OR IGNORE, so rows whose keys
 * already exist are kept as they are and Seed can run repeatedly. Passwords are written by
 * HashPassword and later checked by VerifyPassword, which also accepts plain Sha256 hex strings.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// 首配种子。复刻 Java:
    /// - 内置角色「管理员」(全权限)「收银员」(PERM_CASHIER_DEFAULT)
    /// - 初始账号 admin / cashier,密码 123456(加盐 PBKDF2 存储)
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
            // Read once so both seeded users get the same create_time.
            string now = Now();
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
            // HashPassword draws a new salt on every call, so the two users get different stored
            // strings even though their passwords are the same.
            db.Exec("INSERT OR IGNORE INTO users(username, password, role, status, create_time) VALUES(?,?,?,1,?)",
                DefaultAdmin, HashPassword(DefaultPassword), "管理员", now);
            db.Exec("INSERT OR IGNORE INTO users(username, password, role, status, create_time) VALUES(?,?,?,1,?)",
                DefaultCashier, HashPassword(DefaultPassword), "收银员", now);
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
            // Each entry is a key/value pair. OR IGNORE leaves any value already stored for a key
            // unchanged, so a rerun never resets a user's settings.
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

        /// <summary>
        /// Returns 64 lowercase hex characters. A null input is hashed as the empty string.
        /// </summary>
        public static string Sha256(string text)
        {
            using (SHA256 md = SHA256.Create())
            {
                byte[] d = md.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""));
                StringBuilder sb = new StringBuilder(d.Length * 2);
                foreach (byte b in d) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Each hash string records its own iteration count, so changing this affects only new
        /// hashes. Older ones still verify with the count they stored.
        /// </summary>
        private const int PasswordIterations = 100000;

        /// <summary>口令存储串：pbkdf2$迭代次数$盐$摘要（PBKDF2-HMAC-SHA256，16 字节随机盐，Base64）。</summary>
        public static string HashPassword(string password)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            // The result has the form pbkdf2$100000$salt$hash. The 16-byte salt becomes 24 Base64
            // characters and the 32-byte hash becomes 44.
            return "pbkdf2$" + PasswordIterations.ToString(CultureInfo.InvariantCulture) + "$" + Convert.ToBase64String(salt)
                + "$" + Convert.ToBase64String(Pbkdf2(password, salt, PasswordIterations));
        }

        /// <summary>校验口令；老库里的无盐 SHA-256 十六进制串也照旧能认。</summary>
        public static bool VerifyPassword(string password, string stored)
        {
            string[] p = (stored ?? "").Split('$');
            // Anything that does not split into exactly four parts starting with pbkdf2 is
            // compared as a Sha256 hex string. The comparison is ordinal, so uppercase hex will
            // not match.
            if (p.Length != 4 || p[0] != "pbkdf2") return Sha256(password).Equals(stored);
            byte[] expected = Convert.FromBase64String(p[3]);
            byte[] actual = Pbkdf2(password, Convert.FromBase64String(p[2]), int.Parse(p[1], CultureInfo.InvariantCulture));
            // Starting from the length XOR makes differing lengths fail. The loop then ORs in
            // every byte difference without stopping at the first mismatch.
            int diff = expected.Length ^ actual.Length;
            for (int i = 0; i < expected.Length && i < actual.Length; i++) diff |= expected[i] ^ actual[i];
            return diff == 0;
        }

        private static byte[] Pbkdf2(string password, byte[] salt, int iterations)
        {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password ?? ""), salt, iterations, HashAlgorithmName.SHA256))
            {
                // 32 bytes is the size of a SHA-256 output, and it matches the digest length that
                // HashPassword stores.
                return kdf.GetBytes(32);
            }
        }

        /// <summary>本地时间 ISO-8601(到毫秒)。各表时间字段与之一致。</summary>
        public static string Now()
        {
            // The fixed-width, zero-padded 23-character form makes string order match time order
            // for local times. The T is copied literally.
            return DateTime.Now
                .ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
