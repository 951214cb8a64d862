/*
 * Reads weights from a serial-port scale and publishes the latest one for polling. The port's
 * DataReceived handler runs on the serial event thread and appends raw bytes to a shared buffer
 * under _sync. DrainFrames then cuts out STX…ETX frames, or CR/LF-terminated lines when no STX is
 * present, and passes each to ParseFrame. ParseFrame converts the text to kilograms and stores it
 * atomically together with an incrementing reading id. Callers poll LastWeight and ReadingId from
 * any thread, and Start may be called again to switch ports, since it stops the previous one
 * first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 串口电子秤。
    /// - 含 &lt;STX&gt;…&lt;ETX&gt; 的帧取其中的数据解析；
    /// - 没有 STX 时按 CR/LF 结尾的行解析；取最后一个数字作为重量，单位 g 时换算为千克。
    /// </summary>
    public sealed class SerialScale : IDisposable
    {
        private const byte STX = 0x02, ETX = 0x03;
        /// <summary>
        /// BufCap bounds the whole receive buffer (oldest bytes are dropped); HalfFrameCap bounds
        /// how much incomplete, unterminated data is kept while waiting for a frame end.
        /// </summary>
        private const int BufCap = 512, HalfFrameCap = 64;
        private static readonly Regex NumRe = new Regex(@"[-+]?\d+(?:\.\d+)?", RegexOptions.Compiled);

        private readonly object _sync = new object();
        private readonly List<byte> _buf = new List<byte>();
        private SerialPort _port;
        /// <summary>
        /// The double is held as its 64-bit pattern so Interlocked can read and write it atomically
        /// across threads; NaN here means no reading yet.
        /// </summary>
        private long _weightBits = BitConverter.DoubleToInt64Bits(double.NaN);
        private long _readingId;

        public string LastError { get; private set; }
        public string PortName { get; private set; }
        public int BaudRate { get; private set; }

        public bool IsOpen { get { lock (_sync) return _port != null && _port.IsOpen; } }

        /// <summary>最近一次称重读数（千克，已保留 3 位）；NaN = 无读数。</summary>
        public double LastWeight { get { return BitConverter.Int64BitsToDouble(Interlocked.Read(ref _weightBits)); } }

        /// <summary>读数递增标记。面板/主页记下上次的 ID，读数变了才刷新。</summary>
        public long ReadingId { get { return Interlocked.Read(ref _readingId); } }

        /// <summary>
        /// Opens the port at 8 data bits, no parity, one stop bit. It first clears the buffer, the
        /// weight and the id, so readings from a previous port never leak through. If Open throws,
        /// _port stays null and the exception reaches the caller.
        /// </summary>
        public void Start(string portName, int baud)
        {
            Stop();
            lock (_sync)
            {
                _buf.Clear();
                Interlocked.Exchange(ref _weightBits, BitConverter.DoubleToInt64Bits(double.NaN));
                Interlocked.Exchange(ref _readingId, 0);

                var p = new SerialPort(portName, baud, Parity.None, 8, StopBits.One);
                p.ReadTimeout = 500;
                p.WriteTimeout = 500;
                p.DataReceived += OnDataReceived;
                p.Open();
                _port = p;
                PortName = portName;
                BaudRate = baud;
                LastError = null;
            }
        }

        public void Stop()
        {
            SerialPort p;
            // The port is detached under the lock but closed outside it, so closing does not
            // happen while holding _sync, which the receive handler also takes.
            lock (_sync) { p = _port; _port = null; }
            if (p == null) return;
            // Close errors are ignored; the finally block still disposes the port, so Stop can be
            // called repeatedly or after a failure.
            try { p.DataReceived -= OnDataReceived; if (p.IsOpen) p.Close(); }
            catch (Exception) { }
            finally { p.Dispose(); }
        }

        public void Dispose() { Stop(); }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort p;
            // The port is taken as a snapshot; if Stop has already detached it, the event is
            // ignored.
            lock (_sync) p = _port;
            if (p == null) return;
            try
            {
                int n = p.BytesToRead;
                if (n <= 0) return;
                var tmp = new byte[n];
                // Read can return fewer bytes than requested, so only the first read bytes are
                // appended.
                int read = p.Read(tmp, 0, n);
                lock (_sync)
                {
                    for (int i = 0; i < read; i++) _buf.Add(tmp[i]);
                    // On overflow the oldest bytes are dropped and the newest 512 kept, since only
                    // the most recent reading matters.
                    if (_buf.Count > BufCap) _buf.RemoveRange(0, _buf.Count - BufCap);
                    DrainFrames();
                }
            }
            catch (Exception ex) { LastError = ex.Message; }
        }

        /// <summary>循环从缓冲区取出完整帧并解析。</summary>
        private void DrainFrames()
        {
            while (true)
            {
                int stx = _buf.IndexOf(STX);
                if (stx >= 0)
                {
                    // STX 前紧贴 SOH(0x01) 时，帧尾之后的 EOT(0x04) 及随后的 0x00 一并丢弃。
                    bool escaped = stx > 0 && _buf[stx - 1] == 0x01;
                    if (stx > 0) _buf.RemoveRange(0, stx);
                    // The search starts at 1 so the STX now sitting at index 0 is skipped.
                    int etx = _buf.IndexOf(ETX, 1);
                    if (etx < 0)
                    {
                        // An unterminated frame longer than 64 bytes is abandoned: everything
                        // except the last byte is dropped, including the STX, so the next pass
                        // starts over.
                        if (_buf.Count > HalfFrameCap) _buf.RemoveRange(0, _buf.Count - 1);
                        return;
                    }
                    // Payload excludes both markers: bytes 02 '1' '.' '2' 03 give "1.2".
                    byte[] payload = _buf.GetRange(1, etx - 1).ToArray();
                    _buf.RemoveRange(0, etx + 1);
                    if (escaped && _buf.Count > 0 && _buf[0] == 0x04)
                    {
                        _buf.RemoveAt(0);
                        if (_buf.Count > 0 && _buf[0] == 0x00) _buf.RemoveAt(0);
                    }
                    ParseFrame(Encoding.ASCII.GetString(payload));
                    // Loops because one read can deliver several frames; only the newest one
                    // parsed stays as the weight.
                    continue;
                }

                // 没有 STX → 找一行齐整的读数（0x0D/0x0A 结尾）。
                int eol = -1;
                for (int i = 0; i < _buf.Count; i++) { if (_buf[i] == 0x0D || _buf[i] == 0x0A) { eol = i; break; } }
                if (eol < 0)
                {
                    if (_buf.Count > HalfFrameCap) _buf.RemoveRange(0, _buf.Count - HalfFrameCap);
                    return;
                }
                // A terminator at index 0 is an empty line and yields no parse, but the terminator
                // is still consumed.
                byte[] line = eol == 0 ? null : _buf.GetRange(0, eol).ToArray();
                int k = eol;
                while (k < _buf.Count && (_buf[k] == 0x0D || _buf[k] == 0x0A)) k++;
                _buf.RemoveRange(0, k);
                if (line != null) ParseFrame(Encoding.ASCII.GetString(line));
            }
        }

        /// <summary>
        /// Uses the last number in the text as the weight, so "ST,+001.250kg" yields 1.25. Text
        /// with no parsable number is ignored without touching the stored weight.
        /// </summary>
        private void ParseFrame(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            var s = text.Trim();

            Match m = null;
            foreach (Match mm in NumRe.Matches(s)) m = mm;
            if (m == null) return;
            double v;
            if (!double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return;
            string lower = s.ToLowerInvariant();
            // A 'g' unit right after the number counts as grams: 1250 g → 1.25. Markers such as
            // "GS" elsewhere in the text do not.
            if (Regex.IsMatch(lower.Substring(m.Index + m.Length), @"^\s*g\b")) v /= 1000d;
            // Values outside -0.5..300 kg are discarded as noise rather than published.
            if (v < -0.5 || v > 300) return;
            // Small negatives from tare drift, e.g. -0.03, are shown as 0; -0.2 is kept as a real
            // negative reading.
            if (v < 0 && v > -0.05) v = 0;
            v = Math.Round(v, 3);
            // The weight is stored before the id is bumped, so a poller that sees a new id and
            // then reads LastWeight gets that reading or a newer one.
            Interlocked.Exchange(ref _weightBits, BitConverter.DoubleToInt64Bits(v));
            Interlocked.Increment(ref _readingId);
        }
    }
}
