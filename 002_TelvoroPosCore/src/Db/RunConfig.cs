/*
 * Reads and writes run settings as key/value rows in the config table; every read goes to the
 * table, with no cache. AppMode drives ServerEnabled and ListenAddress: a slave does not listen, a
 * master listens on all interfaces, and any other mode listens on loopback. SetMode and SaveRun
 * validate their arguments before writing, and each writer groups its updates in one transaction.
 */
using System;
using System.Globalization;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// app_mode / api_port 配置。复刻 Java:
    /// - 模式读取:app_mode,读不到或空 -> SINGLE
    /// - 端口:api_port 缺失或解析失败 -> 18080(默认口)
    /// - 模式:单机 / 主控 / 从机 三态
    /// </summary>
    public sealed class RunConfig
    {
        public const string ModeSingle = "SINGLE";
        public const string ModeMaster = "MASTER";
        public const string ModeSlave = "SLAVE";

        private readonly ISqlDatabase _db;

        public RunConfig(ISqlDatabase db)
        {
            _db = db;
        }

        private string Get(string key)
        {
            // A missing key gives null, which the callers map to their own defaults.
            object v = _db.Scalar("SELECT value FROM config WHERE key = ?", key);
            return v == null ? null : v.ToString();
        }

        public string AppMode()
        {
            string mode = Get("app_mode");
            // Only null or empty text falls back to SINGLE; any other stored text, even an unknown
            // mode, is returned unchanged.
            return string.IsNullOrEmpty(mode) ? ModeSingle : mode;
        }

        /// <summary>接口端口;非法或缺失时回落到默认端口 18080。</summary>
        public int Port()
        {
            string v = Get("api_port");
            if (string.IsNullOrEmpty(v)) return 18080;
            int n;
            // Non-numeric text falls back to 18080, but a parsed number is returned with no range
            // check, so a stored 0 or 70000 passes through.
            if (!int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return 18080;
            return n;
        }

        /// <summary>主控机 IP;从机模式下连接的目标。</summary>
        public string MasterIp()
        {
            string v = Get("master_ip");
            return v == null ? "" : v.Trim();
        }

        /// <summary>主控机机器码;首次认主时写入。</summary>
        public string MasterMc()
        {
            string v = Get("master_mc");
            return v == null ? "" : v.Trim();
        }

        /// <summary>
        /// 保存从机已认主主机 IP/端口;机器码若尚未绑定则一并首绑(bind-once)。
        /// 复刻 Java RunConfig#saveMasterHost。
        /// </summary>
        public void SaveMasterHost(string ip, int port, string machineCode)
        {
            string trimmedIp = ip == null ? "" : ip.Trim();
            // Read before the transaction starts. A non-empty bound code is never overwritten
            // here, so only the first non-blank machineCode is kept until SaveRun clears it.
            string bound = MasterMc();
            _db.InTransaction(() =>
            {
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('master_ip', ?)", trimmedIp);
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('api_port', ?)",
                    port.ToString(CultureInfo.InvariantCulture));
                if (bound.Length == 0 && machineCode != null && machineCode.Trim().Length > 0)
                {
                    _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('master_mc', ?)", machineCode.Trim());
                }
            });
        }

        /// <summary>单机与主控均在本机监听;从机不监听。</summary>
        public bool ServerEnabled()
        {
            // An unknown stored mode counts as enabled, since only SLAVE disables the server.
            return !ModeSlave.Equals(AppMode());
        }

        /// <summary>
        /// 监听绑定地址:仅主控对局域网开放;单机 / 从机均为本机回环。
        /// </summary>
        public string ListenAddress()
        {
            return ModeMaster.Equals(AppMode()) ? "0.0.0.0" : "127.0.0.1";
        }

        /// <summary>设置模式 + 主控 IP(独立落盘,不联动端口/重启)。</summary>
        public void SetMode(string mode, string masterIp)
        {
            if (!IsValidMode(mode)) throw new ArgumentException("非法模式: " + mode);
            _db.InTransaction(() =>
            {
                // Unlike the INSERT OR REPLACE writers, UPDATE changes nothing when the key's row
                // is absent. masterIp is also stored untrimmed here.
                _db.Exec("UPDATE config SET value = ? WHERE key = 'app_mode'", mode);
                _db.Exec("UPDATE config SET value = ? WHERE key = 'master_ip'",
                    masterIp == null ? "" : masterIp);
            });
        }

        /// <summary>
        /// 保存当前 UI 的运行 + 通信模式:模式 / 主控 IP / 端口。
        /// 端口必须在 1-65535 之间;非法则抛 ArgumentException。
        /// </summary>
        public void SaveRun(string mode, string masterIp, int port)
        {
            if (!IsValidMode(mode)) throw new ArgumentException("非法模式: " + mode);
            // Both checks run before the transaction, so invalid input writes nothing.
            if (port < 1 || port > 65535) throw new ArgumentException("端口必须在 1-65535 之间");
            string ip = masterIp == null ? "" : masterIp.Trim();
            _db.InTransaction(() =>
            {
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('app_mode', ?)", mode);
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('master_ip', ?)", ip);
                // 主控 IP 清空时一并清空已绑定的机器码,允许重新首绑
                if (ip.Length == 0)
                {
                    _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('master_mc', '')");
                }
                _db.Exec("INSERT OR REPLACE INTO config(key, value) VALUES('api_port', ?)",
                    port.ToString(CultureInfo.InvariantCulture));
            });
        }

        private static bool IsValidMode(string mode)
        {
            // The comparison is exact and case-sensitive, so null or lowercase modes are rejected.
            return ModeSingle.Equals(mode) || ModeMaster.Equals(mode) || ModeSlave.Equals(mode);
        }
    }
}
