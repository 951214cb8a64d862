/*
 * Maps a configured printer name to an IPrinterChannel and implements the serial, path and
 * system-queue channels; network names go to Tcp9100Channel. Open checks in a fixed order, so a
 * name listed among installed queues always goes to the queue even if it looks like an address or
 * port. Each channel here opens its target per Send and releases it before returning, reporting
 * failures as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>
    /// 缺省打印通道：按设置里的打印机名选择出口——
    /// ip[:端口] → 网口 RAW；COMn → 串口；LPTn/USBn、设备或文件路径 → 直接写入；其余按系统打印队列 RAW 出票
    /// （Windows 走 winspool，其它系统走 CUPS 的 lp -o raw）；名字留空 → 系统默认打印队列。
    /// </summary>
    internal static class PrinterChannels
    {
        internal static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static readonly Regex NetName = new Regex(@"^(?<host>\d{1,3}(\.\d{1,3}){3}|[A-Za-z0-9.-]+(?=:))(:(?<port>\d{1,5}))?$");
        private static readonly Regex ComName = new Regex(@"^COM\d+$", RegexOptions.IgnoreCase);
        private static readonly Regex DevName = new Regex(@"^(LPT|USB)\d+$", RegexOptions.IgnoreCase);

        internal static IPrinterChannel Open(string name, List<string> installedPrinters)
        {
            string n = name.Trim();
            if (installedPrinters != null && installedPrinters.Contains(n)) return new SpoolerChannel(n);
            Match m = NetName.Match(n);
            if (m.Success)
            {
                // Without an explicit port, the kitchen default port is used.
                int port = m.Groups["port"].Success ? int.Parse(m.Groups["port"].Value) : KitchenRouter.DefaultPort;
                return new Tcp9100Channel(m.Groups["host"].Value, port, 3000);
            }
            if (ComName.IsMatch(n)) return new SerialChannel(n);
            // On Windows, LPT1 becomes \\.\LPT1 so it opens as a device; elsewhere the name is
            // used as is.
            if (DevName.IsMatch(n)) return new PathChannel(IsWindows ? @"\\.\" + n : n);
            // Absolute Unix paths and drive-letter paths are written directly. Anything else,
            // including an empty name, goes to the system queue.
            if (n.StartsWith("/") || Regex.IsMatch(n, @"^[A-Za-z]:\\")) return new PathChannel(n);
            return new SpoolerChannel(n);
        }

        /// <summary>串口打印机（9600 8N1）。</summary>
        private sealed class SerialChannel : IPrinterChannel
        {
            private readonly string _port;
            public SerialChannel(string port) { _port = port; }

            public void Send(byte[] data)
            {
                // A new port is opened for each send. The SerialPort defaults supply 8 data bits,
                // no parity and one stop bit, and a write taking longer than 5 seconds times out.
                using (SerialPort sp = new SerialPort(_port, 9600) { WriteTimeout = 5000 })
                {
                    sp.Open();
                    sp.Write(data, 0, data.Length);
                }
            }
        }

        /// <summary>设备或文件路径：并口/USB 口、/dev/usb/lp0，或用于试打的普通文件（追加写入）。</summary>
        private sealed class PathChannel : IPrinterChannel
        {
            private readonly string _path;
            public PathChannel(string path) { _path = path; }

            public void Send(byte[] data)
            {
                using (FileStream fs = Open())
                {
                    // Regular files are appended to; devices cannot seek and are written from
                    // their current position.
                    if (fs.CanSeek) fs.Seek(0, SeekOrigin.End);
                    fs.Write(data, 0, data.Length);
                }
            }

            private FileStream Open()
            {
                // FileStream refuses \\.\ device names on .NET Framework, so the port is opened
                // through CreateFile there.
                if (!_path.StartsWith(@"\\.\")) return new FileStream(_path, FileMode.OpenOrCreate, FileAccess.Write);
                SafeFileHandle h = CreateFile(_path, 0x40000000, 0, IntPtr.Zero, 3, 0, IntPtr.Zero);
                // An invalid handle becomes an IOException carrying the Win32 error, with the \\.\
                // prefix cut from the port name shown.
                if (h.IsInvalid) throw new IOException("无法打开端口 " + _path.Substring(4) + "（错误 " + Marshal.GetLastWin32Error() + "）");
                return new FileStream(h, FileAccess.Write);
            }

            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);
        }

        /// <summary>系统打印队列 RAW 出票。</summary>
        private sealed class SpoolerChannel : IPrinterChannel
        {
            private readonly string _queue;
            public SpoolerChannel(string queue) { _queue = queue; }

            public void Send(byte[] data)
            {
                if (IsWindows) SendWinspool(data);
                else SendLp(data);
            }

            private void SendLp(byte[] data)
            {
                // Without a queue name no -d is passed, so lp prints to its default destination.
                // Quotes are removed from the name so it cannot end the quoted argument.
                ProcessStartInfo psi = new ProcessStartInfo("lp", (_queue.Length > 0 ? "-d \"" + _queue.Replace("\"", "") + "\" " : "") + "-o raw")
                {
                    UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, RedirectStandardOutput = true
                };
                Process started;
                try { started = Process.Start(psi); }
                catch (Exception e) { throw new IOException("打印队列 " + _queue + " 出票失败：" + e.Message); }
                using (Process p = started)
                {
                    p.StandardInput.BaseStream.Write(data, 0, data.Length);
                    // Closing stdin tells lp the job is complete; stderr is read before waiting so
                    // its text is available for the error.
                    p.StandardInput.Close();
                    string err = p.StandardError.ReadToEnd();
                    p.WaitForExit(10000);
                    // A run still going after 10 seconds, or a non-zero exit code, is reported
                    // with lp's stderr.
                    if (!p.HasExited || p.ExitCode != 0)
                        throw new IOException("打印队列 " + _queue + " 出票失败：" + err.Trim());
                }
            }

            private void SendWinspool(byte[] data)
            {
                IntPtr h;
                // A blank name is the default printer, which PrinterSettings names.
                string queue = _queue.Length > 0 ? _queue : new System.Drawing.Printing.PrinterSettings().PrinterName;
                if (!OpenPrinter(queue, out h, IntPtr.Zero))
                    throw new IOException("打开打印机失败：" + queue + "（错误 " + Marshal.GetLastWin32Error() + "）");
                try
                {
                    // The RAW data type hands the bytes to the printer without driver rendering,
                    // which ESC/POS, TSPL and CPCL need.
                    DOC_INFO_1 doc = new DOC_INFO_1 { pDocName = "TelvoroPos", pDataType = "RAW" };
                    if (!StartDocPrinter(h, 1, doc)) throw new IOException("打印机拒绝任务：" + queue + "（错误 " + Marshal.GetLastWin32Error() + "）");
                    // The page is ended before the result is checked and the document in finally,
                    // then the handle is closed, so a failed write leaves no open job.
                    try
                    {
                        StartPagePrinter(h);
                        int written;
                        bool ok = WritePrinter(h, data, data.Length, out written);
                        EndPagePrinter(h);
                        // A short write counts as a failure, as does a false return.
                        if (!ok || written != data.Length) throw new IOException("写入打印机失败：" + queue + "（错误 " + Marshal.GetLastWin32Error() + "）");
                    }
                    finally { EndDocPrinter(h); }
                }
                finally { ClosePrinter(h); }
            }

            /// <summary>
            /// Mirrors the Win32 DOC_INFO_1 layout in field order with Unicode strings; pOutputFile
            /// stays null.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private class DOC_INFO_1
            {
                public string pDocName;
                public string pOutputFile;
                public string pDataType;
            }

            [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool ClosePrinter(IntPtr handle);
            [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool StartDocPrinter(IntPtr handle, int level, [In] DOC_INFO_1 doc);
            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool EndDocPrinter(IntPtr handle);
            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool StartPagePrinter(IntPtr handle);
            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool EndPagePrinter(IntPtr handle);
            [DllImport("winspool.drv", SetLastError = true)]
            private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);
        }
    }
}
