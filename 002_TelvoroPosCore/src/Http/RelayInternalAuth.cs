/*
 * Signs and verifies requests relayed back into this process with an HMAC over the method, path
 * with query, timestamp and body hash. The key is 32 random bytes created once per process, so
 * SignNow and Verify agree only within the same running process; a restart invalidates every
 * earlier signature. Verify first checks the time window, then recomputes the signature with Sign
 * and compares it.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 云中继回源请求的签名（x-timestamp + x-internal-auth）：
    /// HMAC-SHA256(本进程随机密钥, method\npathAndQuery\ntimestamp\nsha256(body))，Base64；
    /// 时间戳（Unix 秒）与本机相差 5 分钟以上视为过期。密钥只在本进程内存里，RelayClient 签、ApiServer 验。
    /// </summary>
    public static class RelayInternalAuth
    {
        /// <summary>允许的时间差（秒）。</summary>
        private const long WindowSeconds = 300;

        private static readonly byte[] Secret = NewSecret();

        /// <summary>按当前时间签名；返回 (x-timestamp, x-internal-auth)。</summary>
        public static string[] SignNow(string method, string pathAndQuery, string rawBody)
        {
            string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            return new[] { ts, Sign(method, pathAndQuery, ts, rawBody) };
        }

        /// <summary>签名值。</summary>
        public static string Sign(string method, string pathAndQuery, string timestamp, string rawBody)
        {
            string bodyHash;
            using (SHA256 sha = SHA256.Create())
            {
                // A null body hashes like an empty one, so signer and verifier agree whether the
                // body is null or "".
                bodyHash = Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(rawBody ?? "")));
            }
            // The method is upper-cased, so "post" and "POST" produce the same signature. The
            // newline-joined text must be built identically on both sides.
            string text = (method ?? "").ToUpperInvariant() + "\n" + (pathAndQuery ?? "") + "\n" + timestamp + "\n" + bodyHash;
            using (HMACSHA256 h = new HMACSHA256(Secret))
            {
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        /// <summary>校验签名与时间窗；缺头、过期或签名不符返回 false。</summary>
        public static bool Verify(string method, string pathAndQuery, string timestamp, string signature, string rawBody)
        {
            if (string.IsNullOrEmpty(timestamp) || string.IsNullOrEmpty(signature)) return false;
            long ts;
            if (!long.TryParse(timestamp, NumberStyles.Integer, CultureInfo.InvariantCulture, out ts)) return false;
            // The window is checked in both directions: a timestamp 300 seconds old or ahead
            // passes, and 301 fails.
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > WindowSeconds) return false;
            byte[] a = Encoding.ASCII.GetBytes(Sign(method, pathAndQuery, timestamp, rawBody));
            byte[] b = Encoding.ASCII.GetBytes(signature);
            if (a.Length != b.Length) return false;
            int diff = 0;
            // Every byte is compared and the differences are accumulated, so the loop's running
            // time does not depend on where the first mismatch is.
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        private static byte[] NewSecret()
        {
            byte[] k = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(k);
            }
            return k;
        }
    }
}
