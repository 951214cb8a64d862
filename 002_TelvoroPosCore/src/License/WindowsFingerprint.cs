using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace Telvoro.Pos.Core.License
{
    /// <summary>
    /// 硬件指纹：Windows 上取 WMI（CPU、主板、BIOS、系统盘序列号）与注册表 MachineGuid；
    /// 没有 WMI / 注册表的系统（Mono on Linux）取本机 machine-id。读不到任何一段时返回 ""。
    /// </summary>
    public static class WindowsFingerprint
    {
        public static string Collect()
        {
            List<string> parts = new List<string>();
            // Any platform other than Win32NT falls back to machine-id only.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Add(parts, "cpu", Wmi("SELECT ProcessorId FROM Win32_Processor", "ProcessorId"));
                Add(parts, "board", Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"));
                Add(parts, "bios", Wmi("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber"));
                // Only the disk with index 0 is read.
                Add(parts, "disk", Wmi("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index = 0", "SerialNumber"));
                Add(parts, "guid", MachineGuid());
            }
            else
            {
                Add(parts, "machine-id", ReadFirst("/etc/machine-id", "/var/lib/dbus/machine-id"));
            }
            // Parts come out as name=value joined by ';'. A source that cannot be read is left out
            // entirely, which changes the result.
            return string.Join(";", parts);
        }

        private static void Add(List<string> parts, string name, string value)
        {
            value = (value ?? "").Trim();
            // Blank values are dropped, so an empty serial never adds a bare "name=".
            if (value.Length > 0) parts.Add(name + "=" + value);
        }

        /// <summary>取第一条结果的字段；WMI 出错返回 null。</summary>
        private static string Wmi(string query, string field)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
                {
                    foreach (ManagementBaseObject o in searcher.Get())
                    {
                        object v = o[field];
                        // Rows with a null field are skipped, and the first non-null value wins
                        // even if it is blank. Add then discards a blank value.
                        if (v != null) return v.ToString();
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        private static string MachineGuid()
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the same MachineGuid as a 64-bit
                // one, not the redirected WOW6432Node copy.
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    // A missing key or a non-string value gives null.
                    return key == null ? null : key.GetValue("MachineGuid") as string;
                }
            }
            catch (Exception) { return null; }
        }

        private static string ReadFirst(params string[] paths)
        {
            foreach (string p in paths)
            {
                try
                {
                    // Paths are tried in order, and a missing, unreadable or empty file falls
                    // through to the next.
                    if (File.Exists(p))
                    {
                        string v = File.ReadAllText(p).Trim();
                        if (v.Length > 0) return v;
                    }
                }
                catch (Exception) { }
            }
            return null;
        }
    }
}
