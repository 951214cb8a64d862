/*
 * Reads the cloud settings from a key-value store into a snapshot whose values cannot change
 * afterwards; Load is the only way to build one. Missing or blank keys fall back to empty strings,
 * port 0 and disabled.
 */
using System.Globalization;
using Telvoro.Pos.Core.License;

namespace Telvoro.Pos.Core.Cloud
{
    /// <summary>
    /// 总部 / SAAS 云接入配置（config 表 cloud_*）。未显式开启（cloud_enabled=1）时云中继不外连。
    /// </summary>
    public sealed class CloudSettings
    {
        /// <summary>SAAS 地址（cloud_saas_url）。</summary>
        public string SaasBaseUrl { get; private set; }

        /// <summary>中转服务器地址（cloud_relay_host）。</summary>
        public string RelayHost { get; private set; }

        /// <summary>中转服务器端口（cloud_relay_port；缺省或非法为 0）。</summary>
        public int RelayPort { get; private set; }

        /// <summary>云中继开关（cloud_enabled 为 "1" 才开）。</summary>
        public bool Enabled { get; private set; }

        /// <summary>从键值表读取；缺的键回落空串 / 0 / 关。</summary>
        public static CloudSettings Load(IKvStore kv)
        {
            CloudSettings s = new CloudSettings();
            s.SaasBaseUrl = (kv.Get("cloud_saas_url") ?? "").Trim();
            s.RelayHost = (kv.Get("cloud_relay_host") ?? "").Trim();
            int port;
            // Parsing uses invariant culture after trimming, so " 8080 " gives 8080, while "80a"
            // or an out-of-range number gives 0. NumberStyles.Integer allows a leading sign, so
            // "-1" stays -1; RelayClient's range check rejects it.
            s.RelayPort = int.TryParse((kv.Get("cloud_relay_port") ?? "").Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out port) ? port : 0;
            // Only an exact "1" after trimming turns the relay on; values like "true" leave it
            // off.
            s.Enabled = "1".Equals((kv.Get("cloud_enabled") ?? "").Trim());
            return s;
        }
    }
}
