/*
 * Rebuilds printable lines from an ESC/POS byte stream for an on-screen preview. Parse walks the
 * bytes once and gathers plain bytes in a buffer until a line feed. It tracks the size and
 * alignment set by earlier commands, so each emitted text line carries the settings in force when
 * it ended. Feed, cut and barcode commands become marker lines of their own. Take decodes the
 * buffer as UTF-8 only at line ends, so multi-byte characters are never split.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>
    /// ESC/POS 回读：把 EscPos / KitchenTicket 生成的 UTF-8 指令流拆回逐行（字号、对齐、走纸、切纸、条码），供小票预览绘制。
    /// </summary>
    public static class TicketPreview
    {
        public static List<TicketPreviewLine> Parse(byte[] utf8EscPos)
        {
            var lines = new List<TicketPreviewLine>();
            var text = new MemoryStream();
            int size = 0, align = 0;
            byte[] d = utf8EscPos ?? new byte[0];
            int i = 0;
            while (i < d.Length)
            {
                byte b = d[i];
                if (b == 0x0A)
                {
                    lines.Add(new TicketPreviewLine { Text = Take(text), Size = size, Align = align });
                    i++;
                }
                else if (b == 0x1B && i + 1 < d.Length)
                {
                    byte c = d[i + 1];
                    // If a command is cut off at the end of the stream, its argument reads as 0;
                    // the index may then step past the end, which simply ends the loop.
                    byte n = i + 2 < d.Length ? d[i + 2] : (byte)0;
                    // ESC @ resets to normal size and left alignment. ESC a accepts the digit form
                    // or the raw value, so 0x31 and 0x01 both give 1. ESC ! adds the double-height
                    // and double-width bits, so 0x30 gives 2. ESC p skips three argument bytes.
                    // Any other ESC command is skipped as two bytes for 0x32 and three otherwise.
                    if (c == 0x40) { size = 0; align = 0; i += 2; }                         // ESC @
                    else if (c == 0x61) { align = n >= 0x30 ? n - 0x30 : n; i += 3; }        // ESC a n
                    else if (c == 0x21) { size = ((n & 0x10) != 0 ? 1 : 0) + ((n & 0x20) != 0 ? 1 : 0); i += 3; } // ESC ! n
                    else if (c == 0x64) { lines.Add(new TicketPreviewLine { IsFeed = true, Text = "" }); i += 3; } // ESC d n
                    else if (c == 0x70) i += 5;                                               // ESC p m t1 t2
                    else i += c == 0x32 ? 2 : 3;
                }
                else if (b == 0x1D && i + 1 < d.Length)
                {
                    byte c = d[i + 1];
                    byte m = i + 2 < d.Length ? d[i + 2] : (byte)0;
                    if (c == 0x56)                                                              // GS V m [n]
                    {
                        lines.Add(new TicketPreviewLine { IsCut = true, Text = "" });
                        // GS V with mode 0x41 or 0x42 carries an extra feed byte and spans four
                        // bytes; other modes span three.
                        i += (m == 0x41 || m == 0x42) ? 4 : 3;
                    }
                    else if (c == 0x6B && m >= 0x41 && i + 3 < d.Length)                       // GS k m n data
                    {
                        // One length byte precedes the data. A length past the end is clipped:
                        // with 10 bytes and start 6, a length of 9 becomes 4, so a truncated
                        // barcode still shows what remains.
                        int len = d[i + 3];
                        int start = i + 4;
                        if (start + len > d.Length) len = d.Length - start;
                        lines.Add(new TicketPreviewLine { IsBarcode = true, Text = Encoding.ASCII.GetString(d, start, len), Align = align });
                        i = start + len;
                    }
                    else i += 3;
                }
                else
                {
                    text.WriteByte(b);
                    i++;
                }
            }
            // Text with no trailing line feed still becomes a final line.
            if (text.Length > 0) lines.Add(new TicketPreviewLine { Text = Take(text), Size = size, Align = align });
            return lines;
        }

        private static string Take(MemoryStream text)
        {
            // Trailing carriage returns are dropped so CRLF endings preview like LF; SetLength(0)
            // empties the buffer for the next line.
            string s = Encoding.UTF8.GetString(text.ToArray()).TrimEnd('\r');
            text.SetLength(0);
            return s;
        }
    }

    /// <summary>预览的一行。</summary>
    public sealed class TicketPreviewLine
    {
        public string Text { get; set; }
        /// <summary>0 正常；1 倍高（ESC ! 0x10）；2 倍高倍宽（ESC ! 0x30）。</summary>
        public int Size { get; set; }
        /// <summary>ESC a：0 左，1 居中，2 右。</summary>
        public int Align { get; set; }
        public bool IsFeed { get; set; }
        public bool IsCut { get; set; }
        public bool IsBarcode { get; set; }
    }
}
