using System;
using System.Security.Cryptography;
using System.Text;

namespace Telvoro.Pos.Core.Pay
{
    /// <summary>
    /// PKCS#8 PEM 私钥（-----BEGIN PRIVATE KEY-----）读取与 SHA256withRSA 签名；
    /// 拉卡拉、易宝与微信支付电子小票上传共用；DER 读取（<see cref="Read"/>、<see cref="Int"/>）也供授权公钥解析用。
    /// </summary>
    internal static class RsaPem
    {
        /// <summary>用 PKCS#8 PEM 私钥对 UTF-8 文本做 SHA256withRSA 签名，返回 Base64。</summary>
        internal static string SignSha256(string pem, string text)
        {
            if (string.IsNullOrWhiteSpace(pem))
            {
                throw new InvalidOperationException("未配置 API 私钥（PKCS#8）");
            }
            using (RSACryptoServiceProvider rsa = FromPkcs8(pem))
            {
                byte[] sig = rsa.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return Convert.ToBase64String(sig);
            }
        }

        /// <summary>PKCS#8 PrivateKeyInfo → RSA 私钥。</summary>
        private static RSACryptoServiceProvider FromPkcs8(string pem)
        {
            byte[] der;
            try
            {
                StringBuilder b64 = new StringBuilder();
                foreach (string line in pem.Split('\n'))
                {
                    string l = line.Trim();
                    if (l.Length > 0 && !l.StartsWith("-----", StringComparison.Ordinal)) b64.Append(l);
                }
                der = Convert.FromBase64String(b64.ToString());
                int pos = 0;
                Read(der, ref pos, 0x30);                       // PrivateKeyInfo
                Skip(der, ref pos, 0x02);                       // version
                Skip(der, ref pos, 0x30);                       // AlgorithmIdentifier
                Read(der, ref pos, 0x04);                       // privateKey OCTET STRING
                Read(der, ref pos, 0x30);                       // RSAPrivateKey
                Skip(der, ref pos, 0x02);                       // version
                byte[] n = Int(der, ref pos), e = Int(der, ref pos), d = Int(der, ref pos);
                byte[] p = Int(der, ref pos), q = Int(der, ref pos);
                byte[] dp = Int(der, ref pos), dq = Int(der, ref pos), qi = Int(der, ref pos);
                int half = (n.Length + 1) / 2;
                RSAParameters rp = new RSAParameters
                {
                    Modulus = n, Exponent = e, D = Pad(d, n.Length),
                    P = Pad(p, half), Q = Pad(q, half), DP = Pad(dp, half), DQ = Pad(dq, half), InverseQ = Pad(qi, half)
                };
                RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(rp);
                return rsa;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("API 私钥格式不正确（须为 PKCS#8 PEM）：" + ex.Message);
            }
        }

        /// <summary>读一个 TLV 头，返回内容长度，pos 停在内容起点。</summary>
        internal static int Read(byte[] der, ref int pos, byte tag)
        {
            if (der[pos++] != tag) throw new FormatException("DER 标签不符");
            int len = der[pos++];
            if (len > 0x7f)
            {
                int bytes = len & 0x7f;
                len = 0;
                for (int i = 0; i < bytes; i++) len = (len << 8) | der[pos++];
            }
            return len;
        }

        private static void Skip(byte[] der, ref int pos, byte tag)
        {
            int len = Read(der, ref pos, tag);
            pos += len;
        }

        /// <summary>读 INTEGER，去掉符号位补的前导 0。</summary>
        internal static byte[] Int(byte[] der, ref int pos)
        {
            int len = Read(der, ref pos, 0x02);
            int start = pos;
            pos += len;
            while (len > 1 && der[start] == 0) { start++; len--; }
            byte[] v = new byte[len];
            Buffer.BlockCopy(der, start, v, 0, len);
            return v;
        }

        private static byte[] Pad(byte[] v, int size)
        {
            if (v.Length >= size) return v;
            byte[] r = new byte[size];
            Buffer.BlockCopy(v, 0, r, size - v.Length, v.Length);
            return r;
        }
    }
}
