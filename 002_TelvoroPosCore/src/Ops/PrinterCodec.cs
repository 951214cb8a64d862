using System;
using System.IO;
using System.Text;

namespace Telvoro.Pos.Core.Ops
{
    /// <summary>
    /// ESC/POS 字库转码：EscPos 以 UTF-8 写文字，这里只把文字段转成打印机字库（GBK），
    /// 指令字节（含钱箱脉冲、条码长度与数据）原样保留。
    /// </summary>
    public static class PrinterCodec
    {
        /// <summary>charset 为 UTF-8 时原样返回；其它（空 = GBK）按该编码重写文字段。</summary>
        public static byte[] Encode(byte[] utf8EscPos, string charset)
        {
            string cs = string.IsNullOrWhiteSpace(charset) ? "GBK" : charset.Trim();
            if ("UTF-8".Equals(cs, StringComparison.OrdinalIgnoreCase) || "UTF8".Equals(cs, StringComparison.OrdinalIgnoreCase))
                return utf8EscPos;
            Encoding target = Encoding.GetEncoding(cs);
            var outp = new MemoryStream(utf8EscPos.Length);
            int i = 0;
            while (i < utf8EscPos.Length)
            {
                int n = CommandLength(utf8EscPos, i);
                if (n > 0)
                {
                    outp.Write(utf8EscPos, i, n);
                    i += n;
                    continue;
                }
                // A text run ends at the next ESC/GS/FS; UTF-8 never uses bytes below 0x80 inside
                // a multi-byte character, so the split cannot cut a character in half.
                int start = i;
                while (i < utf8EscPos.Length && !IsCommandStart(utf8EscPos[i])) i++;
                byte[] text = target.GetBytes(Encoding.UTF8.GetString(utf8EscPos, start, i - start));
                outp.Write(text, 0, text.Length);
            }
            return outp.ToArray();
        }

        private static bool IsCommandStart(byte b) { return b == 0x1B || b == 0x1D || b == 0x1C; }

        /// <summary>从 i 起的一条指令的字节数；不是指令返回 0。截断的指令按剩余长度算。</summary>
        private static int CommandLength(byte[] d, int i)
        {
            if (!IsCommandStart(d[i])) return 0;
            int left = d.Length - i;
            if (left < 2) return left;
            byte c = d[i + 1];
            int n;
            if (d[i] == 0x1B)
            {
                // ESC @ / ESC 2 have no parameter; ESC p m t1 t2 has three; the rest take one.
                n = (c == 0x40 || c == 0x32) ? 2 : (c == 0x70 ? 5 : 3);
            }
            else if (d[i] == 0x1D && c == 0x56)
            {
                // GS V m, plus a feed byte when m is 65 or 66.
                n = left > 2 && (d[i + 2] == 0x41 || d[i + 2] == 0x42) ? 4 : 3;
            }
            else if (d[i] == 0x1D && c == 0x6B)
            {
                if (left < 3) return left;
                byte m = d[i + 2];
                if (m >= 0x41)
                {
                    // GS k m n d1..dn: length byte, then the data.
                    n = left > 3 ? 4 + d[i + 3] : left;
                }
                else
                {
                    // GS k m d1..dk NUL.
                    int j = i + 3;
                    while (j < d.Length && d[j] != 0) j++;
                    n = j - i + (j < d.Length ? 1 : 0);
                }
            }
            else if (d[i] == 0x1C)
            {
                // FS & / FS . switch the Chinese mode and take no parameter.
                n = 2;
            }
            else
            {
                n = 3;
            }
            return n > left ? left : n;
        }
    }
}
