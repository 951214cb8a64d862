/*
 * Lists what the printer setting can offer: installed system queues and directly connectable
 * ports. IsPortName recognises port-style names.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.IO.Ports;
using System.Text.RegularExpressions;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>本机打印机队列与端口枚举（系统设置「小票打印机」下拉的可选项）。</summary>
    public static class PrinterDiscovery
    {
        private static readonly Regex PortPattern = new Regex(@"^((COM|LPT|USB)\d+|/dev/\S+)$", RegexOptions.IgnoreCase);

        /// <summary>系统打印队列名；枚举失败返回空表。</summary>
        public static List<string> InstalledPrinters()
        {
            List<string> list = new List<string>();
            try
            {
                // Any failure, such as a missing printing subsystem, returns the names gathered so
                // far, usually none.
                foreach (string name in PrinterSettings.InstalledPrinters) list.Add(name);
            }
            catch (Exception) { /* 无打印子系统时按没有打印机处理 */ }
            return list;
        }

        /// <summary>可直连的端口：串口，外加 Windows 的 LPT1 或 Linux 的 /dev/usb/lp*。</summary>
        public static IEnumerable<string> AvailablePorts()
        {
            List<string> list = new List<string>();
            try { list.AddRange(SerialPort.GetPortNames()); } catch (Exception) { }
            if (PrinterChannels.IsWindows)
            {
                // LPT1 is always offered on Windows without checking that it exists;
                // PrinterChannels opens it as \\.\LPT1.
                list.Add("LPT1");
            }
            else if (Directory.Exists("/dev/usb"))
            {
                // Full paths such as /dev/usb/lp0 are returned, which PrinterChannels treats as
                // path channels.
                try { list.AddRange(Directory.GetFiles("/dev/usb", "lp*")); } catch (Exception) { }
            }
            return list;
        }

        /// <summary>COMn / LPTn / USBn，或 /dev/ 下的设备路径。</summary>
        public static bool IsPortName(string name)
        {
            // Null gives false; "com3" and "/dev/usb/lp0" match, but "COM" alone does not.
            return name != null && PortPattern.IsMatch(name.Trim());
        }
    }
}
