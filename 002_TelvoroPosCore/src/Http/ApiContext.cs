/*
 * Holds the shared services that every API handler receives. Db, Tokens and Config are fixed at
 * construction and DeviceSlots starts as a fresh instance. DataDir and LicensePublicKeyB64 stay
 * null until they are set after construction.
 */
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 接口上下文：所有 handler 共用的数据库、token 仓库、启动配置与设备席位。
    /// </summary>
    public sealed class ApiContext
    {
        public ApiContext(DbManager db, TokenStore tokens, RunConfig config)
        {
            Db = db;
            Tokens = tokens;
            Config = config;
            // Each context gets its own slot set, which the setter can replace later.
            DeviceSlots = new DeviceSlots();
        }

        /// <summary>数据库管理器。</summary>
        public DbManager Db { get; private set; }

        /// <summary>token / 会话仓库。</summary>
        public TokenStore Tokens { get; private set; }

        /// <summary>启动配置（模式 / 端口）。</summary>
        public RunConfig Config { get; private set; }

        /// <summary>数据目录（备份、小票图片等落盘位置）。</summary>
        public string DataDir { get; set; }

        /// <summary>远程设备席位。</summary>
        public DeviceSlots DeviceSlots { get; set; }

        /// <summary>授权验签公钥（Base64）。</summary>
        public string LicensePublicKeyB64 { get; set; }
    }
}
