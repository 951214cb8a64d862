/*
 * Finds POS hosts on the LAN by broadcasting a UDP query and collecting replies for a fixed
 * window. FindAllBlocking runs FindAll on a background thread and waits with a hard cap. FindAll
 * sends the query to the limited broadcast address and to each interface's directed broadcast,
 * then parses every datagram with ParseReply until the deadline. Merge then drops unusable
 * replies, collapses duplicates and sorts the rest, and FindBlocking takes the first entry. The
 * host IP comes from the packet's source address, and the port and machine code come from the
 * payload.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using Telvoro.Pos.Core.License;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 局域网「自动查找主机」客户端：向广播地址发 QD-POS-WHOIS/1，收集合法回复
    /// QD-POS-MASTER/1 {port} 或 QD-POS-MASTER/2 {port} {machineCode}（由主机端 MasterResponder 监听），
    /// 以包源 IP + 包内端口作为主机地址。
    /// 持有绑定机码时只接受机码匹配的回复；去重后带机码的回复排在前面。
    /// 调用会阻塞至预算时间结束，请在后台线程调用，别阻塞消息队列。
    /// </summary>
    public static class MasterClient
    {
        /// <summary>与服务端 MasterResponder.DiscoverPort 一致。</summary>
        public const int DiscoverPort = 18081;
        /// <summary>探测报文。</summary>
        public const string Query = "QD-POS-WHOIS/1";
        /// <summary>v1 回复前缀；后面跟主机端口号。</summary>
        public const string ReplyPrefix = "QD-POS-MASTER/1 ";
        /// <summary>v2 回复前缀；端口后必须跟主机设备机码。</summary>
        public const string ReplyPrefixV2 = "QD-POS-MASTER/2 ";

        /// <summary>
        /// Holds one discovered host: Ip is the datagram source, and Port and MachineCode come from
        /// the parsed reply.
        /// </summary>
        public sealed class HostInfo
        {
            public HostInfo(string ip, int port, string machineCode)
            {
                Ip = ip;
                Port = port;
                MachineCode = machineCode;
            }

            public string Ip { get; }
            public int Port { get; }

            /// <summary>v1 回复无机码时为 null。</summary>
            public string MachineCode { get; }
        }

        /// <summary>主机端响应包；旧版 v1 无机码。</summary>
        public sealed class HostReply
        {
            /// <summary>
            /// Holds only what the payload carries; the address is added later from the packet
            /// source.
            /// </summary>
            public HostReply(int port, string machineCode)
            {
                Port = port;
                MachineCode = machineCode;
            }

            public int Port { get; }
            public string MachineCode { get; }
        }

        /// <summary>
        /// 纯解析：v1 任意有效端口可解析为 HostReply(port,null)；
        /// v2 端口后须空白+非空机码。
        /// </summary>
        public static HostReply ParseReply(string reply)
        {
            if (reply == null) return null;
            // Trimming first tolerates surrounding whitespace or a trailing newline. Both prefixes
            // end in a space, so "QD-POS-MASTER/10" matches neither.
            string r = reply.Trim();
            if (r.StartsWith(ReplyPrefix, StringComparison.Ordinal))
            {
                int port;
                // Example: "QD-POS-MASTER/1 18080" gives port 18080, while "QD-POS-MASTER/1 0"
                // fails the range check and returns null.
                if (!int.TryParse(r.Substring(ReplyPrefix.Length).Trim(), out port)) return null;
                return port >= 1 && port <= 65535 ? new HostReply(port, null) : null;
            }
            if (r.StartsWith(ReplyPrefixV2, StringComparison.Ordinal))
            {
                string rest = r.Substring(ReplyPrefixV2.Length).Trim();
                // The first space splits the port from the machine code. sp <= 0 rejects a reply
                // with no machine code (no space after trimming) and a reply with an empty port.
                // Example: "QD-POS-MASTER/2 18080 AB12" gives rest "18080 AB12", sp 5, port 18080
                // and code "AB12". Anything after the first space, including further spaces,
                // becomes the code.
                int sp = rest.IndexOf(' ');
                if (sp <= 0) return null;
                int port;
                if (!int.TryParse(rest.Substring(0, sp).Trim(), out port)) return null;
                string mc = rest.Substring(sp + 1).Trim();
                return port >= 1 && port <= 65535 && mc.Length > 0 ? new HostReply(port, mc) : null;
            }
            return null;
        }

        /// <summary>
        /// 持有绑定机码时（boundMc 非空）只接受机码相同的回复；
        /// boundMc 空/空白时接受任意回复。
        /// </summary>
        public static bool Acceptable(string replyMc, string boundMc)
        {
            // With no bound code (null, empty or whitespace), every reply is accepted, including
            // v1 replies that carry no code.
            if (string.IsNullOrEmpty(boundMc) || boundMc.Trim().Length == 0) return true;
            // Once a code is bound, v1 replies (null code) are always rejected.
            return replyMc != null && MachineCode.Same(replyMc, boundMc);
        }

        /// <summary>
        /// 广播探测并返回排序后的第一个合法主机；没有任何回复返回 null。
        /// </summary>
        public static HostInfo FindBlocking(int budgetMs, string boundMc)
        {
            var all = FindAllBlocking(budgetMs, boundMc);
            return all.Count > 0 ? all[0] : null;
        }

        /// <summary>
        /// 去重后的合法主机列表（在 <paramref name="budgetMs"/> 预算内收集）。
        /// </summary>
        public static List<HostInfo> FindAllBlocking(int budgetMs, string boundMc)
        {
            // A one-element array acts as a box, so the thread's result can be read after the
            // wait. If the wait times out, it may still be null.
            List<HostInfo>[] result = new List<HostInfo>[1];
            using (var done = new System.Threading.ManualResetEvent(false))
            {
                var t = new System.Threading.Thread(() =>
                {
                    try { result[0] = FindAll(budgetMs, boundMc); }
                    finally
                    {
                        // If the caller has already timed out, the using block has disposed the
                        // event, so Set throws and the exception is swallowed.
                        try { done.Set(); }
                        catch (ObjectDisposedException) { /* 调用方已超时返回 */ }
                    }
                }) { IsBackground = true, Name = "qd-master-find" };
                t.Start();
                // 留一点线程/创建余量，同时确保绝不永久阻塞调用方
                done.WaitOne(Math.Max(200, budgetMs) + 400);
            }
            // After a timeout the worker keeps running in the background, and whatever it finds is
            // discarded.
            return result[0] ?? new List<HostInfo>();
        }

        private static List<HostInfo> FindAll(int budgetMs, string boundMc)
        {
            var raw = new List<HostInfo>();
            try
            {
                using (UdpClient u = new UdpClient())
                {
                    u.EnableBroadcast = true;
                    // The short receive timeout lets the loop re-check the deadline about every
                    // 200 ms instead of blocking in Receive.
                    u.Client.ReceiveTimeout = 200;
                    byte[] q = Encoding.UTF8.GetBytes(Query);
                    foreach (IPAddress baddr in BroadcastTargets())
                    {
                        try { u.Send(q, q.Length, new IPEndPoint(baddr, DiscoverPort)); }
                        catch (Exception) { /* 单个网卡发送失败跳过 */ }
                    }
                    // The collection window is at least 200 ms, even if the budget is zero or
                    // negative.
                    int deadline = Environment.TickCount + Math.Max(200, budgetMs);
                    while (Environment.TickCount < deadline)
                    {
                        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        byte[] got;
                        try { got = u.Receive(ref remote); }
                        catch (SocketException) { continue; } // 超时 → 回循环条件继续直到 budget
                        string msg = Encoding.UTF8.GetString(got);
                        HostReply reply = ParseReply(msg);
                        string ip = remote.Address == null ? null : remote.Address.ToString();
                        // Datagrams that do not parse as a reply, including stray traffic on the
                        // socket, are dropped here.
                        if (reply == null || ip == null) continue;
                        raw.Add(new HostInfo(ip, reply.Port, reply.MachineCode));
                    }
                }
            }
            catch (Exception) { /* 套接字创建失败 → 交给调用方走手工配置 */ }
            // Also runs when socket setup failed, in which case raw is empty and the result is an
            // empty list.
            return Merge(raw, boundMc);
        }

        /// <summary>合并/过滤：丢弃回环与机码不匹配；同身份保留带机码复本。</summary>
        internal static List<HostInfo> Merge(List<HostInfo> raw, string boundMc)
        {
            var merged = new List<HostInfo>();
            foreach (HostInfo h in raw)
            {
                if (h == null || h.Ip == null) continue;
                if (h.Ip.StartsWith("127.", StringComparison.Ordinal)) continue;
                if (!Acceptable(h.MachineCode, boundMc)) continue;
                bool dup = false;
                for (int i = 0; i < merged.Count; i++)
                {
                    HostInfo m = merged[i];
                    bool same = (m.MachineCode != null && h.MachineCode != null)
                        ? MachineCode.Same(m.MachineCode, h.MachineCode)
                        : string.Equals(m.Ip, h.Ip, StringComparison.Ordinal) && m.Port == h.Port;
                    if (!same) continue;
                    dup = true;
                    // Keeps the existing entry when it already has a code, or when the new one has
                    // none.
                    if (m.MachineCode != null || h.MachineCode == null) break; // 已带有或本条无，保留
                    // Swaps the codeless entry for the copy that carries a code, keeping its list
                    // position.
                    merged[i] = h; // 无 → 有
                    break;
                }
                if (!dup) merged.Add(h);
            }
            merged.Sort((a, b) =>
            {
                int ar = a.MachineCode == null ? 1 : 0, br = b.MachineCode == null ? 1 : 0;
                if (ar != br) return ar - br;
                return string.CompareOrdinal(a.Ip, b.Ip);
            });
            return merged;
        }

        /// <summary>有限广播 + 各 up 网卡的定向广播，覆盖同网段主机。</summary>
        private static List<IPAddress> BroadcastTargets()
        {
            var list = new List<IPAddress>();
            // The limited broadcast address is added first, so it stays in the list even if
            // interface enumeration throws.
            AddTarget(list, new IPAddress(new byte[] { 255, 255, 255, 255 }));
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation uni in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (uni.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        IPAddress mask = uni.IPv4Mask;
                        if (mask == null) continue;
                        byte[] ipb = uni.Address.GetAddressBytes();
                        byte[] mb = mask.GetAddressBytes();
                        if (ipb.Length != 4 || mb.Length != 4) continue;
                        byte[] bc = new byte[4];
                        bool same = true;
                        for (int i = 0; i < 4; i++)
                        {
                            bc[i] = (byte)(ipb[i] | (byte)~mb[i]);
                            same = same && bc[i] == ipb[i];
                        }
                        // A /32 mask leaves no host bits, so the broadcast would equal the unicast
                        // address and is skipped.
                        if (same) continue; // 主机位宽度为 0
                        AddTarget(list, new IPAddress(bc));
                    }
                }
            }
            catch (Exception) { /* 枚举失败仍保留有限广播 */ }
            return list;
        }

        private static void AddTarget(List<IPAddress> list, IPAddress addr)
        {
            // Drops duplicates by address equality, for example two adapters on the same subnet.
            foreach (IPAddress e in list) if (e.Equals(addr)) return;
            list.Add(addr);
        }
    }
}
