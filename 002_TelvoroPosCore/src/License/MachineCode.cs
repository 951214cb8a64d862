/*
 * Derives a fixed-format machine code from fingerprint parts by hashing them, and compares two
 * codes loosely by their letters and digits only.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Telvoro.Pos.Core.License
{
    /// <summary>
    /// 机器码：硬件指纹各段拼接后取 SHA-256，前 10 字节写成 5 组大写十六进制（XXXX-XXXX-XXXX-XXXX-XXXX）。
    /// </summary>
    public static class MachineCode
    {
        /// <summary>由指纹各段算机器码；没有可用的段时返回 ""。</summary>
        public static string Of(IEnumerable<string> parts)
        {
            StringBuilder joined = new StringBuilder();
            if (parts != null)
            {
                foreach (string p in parts)
                {
                    // Blank parts are skipped and the rest joined with '|', so part order matters
                    // and a single part is hashed as is.
                    string t = (p ?? "").Trim();
                    if (t.Length == 0) continue;
                    if (joined.Length > 0) joined.Append('|');
                    joined.Append(t);
                }
            }
            if (joined.Length == 0)
            {
                return "";
            }
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
            {
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes(joined.ToString()));
            }
            StringBuilder sb = new StringBuilder();
            // Ten bytes give 20 hex digits. A dash goes before bytes 2, 4, 6 and 8, giving four
            // dashes and 24 characters.
            for (int i = 0; i < 10; i++)
            {
                if (i > 0 && i % 2 == 0) sb.Append('-');
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>忽略大小写、分隔符与空白后比较；任一为空即不同。</summary>
        public static bool Same(string a, string b)
        {
            string x = Normalize(a);
            string y = Normalize(b);
            // Example: "abcd-ef01" and "ABCD EF01" both normalize to ABCDEF01 and match.
            return x.Length > 0 && x == y;
        }

        private static string Normalize(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                // IsLetterOrDigit also keeps non-ASCII letters and digits.
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }
    }
}
