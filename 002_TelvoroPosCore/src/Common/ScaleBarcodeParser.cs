using System;

namespace Telvoro.Pos.Core.Common
{
    /// <summary>
    /// 电子秤 PLU（称码）规范化：商品保存的 scale_plu 与 /api/goods/plu/{plu} 查询用同一写法。
    /// </summary>
    public static class ScaleBarcodeParser
    {
        /// <summary>
        /// 空白返回 null；否则须为纯数字，去掉前导 0 后返回（"00123" → "123"）。
        /// 不合规抛 ArgumentException（消息给用户看）。
        /// </summary>
        public static string NormalizePlu(string raw)
        {
            if (raw == null || raw.Trim().Length == 0) return null;
            string s = raw.Trim();
            foreach (char c in s)
            {
                if (c < '0' || c > '9') throw new ArgumentException("秤PLU须为纯数字：" + s);
            }
            s = s.TrimStart('0');
            if (s.Length == 0) s = "0";
            return s;
        }
    }
}
