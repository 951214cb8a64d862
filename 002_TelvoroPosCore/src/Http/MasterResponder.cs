/*
 * Answers discovery queries on a UDP port from a background thread that Start launches. The reply
 * bytes are built once in the constructor. For each datagram that exactly matches the query, the
 * v1 reply is unicast back to the sender, followed by the v2 reply when a machine code was
 * supplied. Dispose clears _running and closes the socket, which unblocks Receive and ends the
 * loop. Start returns null on any failure instead of throwing.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Telvoro.Pos.Core.License;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 主机端「自动查找主机」小响应器。
    /// 监听 UDP <see cref="DiscoverPort"/> 固定端口。收到本产品探测报文则回
    /// <c>QD-POS-MASTER/1 {port}</c>，与 v1 客户端兼容；
    /// 若传入了机码再追加 v2 一包
    /// <c>QD-POS-MASTER/2 {port} {machineCode}</c>，
    /// 供客户端按绑定机码识别主机。
    /// 只响应本产品探测报文。
    /// 绑定失败（端口被占）静默返回 null，由调用方决定降级。
    /// </summary>
    public sealed class MasterResponder : IDisposable
    {
        /// <summary>固定，客户端在此端口广播探测。</summary>
        public const int DiscoverPort = 18081;
        /// <summary>探测报文，去首尾空白后按原样匹配。</summary>
        public const string Query = "QD-POS-WHOIS/1";
        /// <summary>v1 回复前缀；完整 = PrefixV1 + 端口号。</summary>
        public const string ReplyPrefixV1 = "QD-POS-MASTER/1 ";
        /// <summary>v2 回复前缀；完整 = PrefixV2 + 端口号 + 空白 + 本机机码。</summary>
        public const string ReplyPrefixV2 = "QD-POS-MASTER/2 ";

        private readonly UdpClient _udp;
        private readonly byte[] _replyV1;
        private readonly byte[] _replyV2; // 无机码时保持 null
        private readonly Thread _thread;
        /// <summary>
        /// Volatile, so the loop thread sees the false that Dispose writes.
        /// </summary>
        private volatile bool _running;

        private MasterResponder(UdpClient udp, int apiPort, string machineCode)
        {
            _udp = udp;
            // Read from the socket, so binding port 0 would report the port the OS actually
            // assigned.
            BoundPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            // Example: apiPort 18080 gives "QD-POS-MASTER/1 18080".
            _replyV1 = Encoding.UTF8.GetBytes(ReplyPrefixV1 + apiPort);
            _replyV2 = string.IsNullOrWhiteSpace(machineCode)
                ? null
                : Encoding.UTF8.GetBytes(ReplyPrefixV2 + apiPort + " " + machineCode.Trim());
            _thread = new Thread(Loop) { IsBackground = true, Name = "qd-master-responder" };
        }

        /// <summary>实际绑定端口，常规等于 <see cref="DiscoverPort"/>。</summary>
        public int BoundPort { get; }

        /// <summary>
        /// 在 <see cref="DiscoverPort"/> 启动监听；任何失败返回 null（端口占用/权限问题）。
        /// machineCode 为空时只回 v1。
        /// </summary>
        /// <param name="apiPort">API 端口（回复里携带，客户端合成 baseUrl）。</param>
        public static MasterResponder Start(int apiPort, string machineCode)
        {
            return Start(apiPort, machineCode, DiscoverPort);
        }

        /// <summary>在指定探测端口启动监听；任何失败返回 null。</summary>
        public static MasterResponder Start(int apiPort, string machineCode, int discoverPort)
        {
            try
            {
                UdpClient u = new UdpClient(discoverPort); // 显式绑定 INADDR_ANY
                MasterResponder r = new MasterResponder(u, apiPort, machineCode);
                // Set before the thread starts, so Loop does not see false and exit at once.
                r._running = true;
                r._thread.Start();
                return r;
            }
            catch (Exception) { return null; }
        }

        private void Loop()
        {
            // Reused on every iteration; Receive overwrites it with the sender's endpoint, which
            // is then the reply target.
            IPEndPoint any = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                try
                {
                    byte[] buf = _udp.Receive(ref any);
                    string q = Encoding.UTF8.GetString(buf).Trim();
                    // Ordinal exact match after trimming, so any other payload gets no reply.
                    if (!Query.Equals(q, StringComparison.Ordinal)) continue;
                    _udp.Send(_replyV1, _replyV1.Length, any); // 向探测源回复（单播，不污染同子网设备）
                    // v2 goes out as a separate datagram after v1, and the client parses each one
                    // independently.
                    if (_replyV2 != null) _udp.Send(_replyV2, _replyV2.Length, any);
                }
                catch (ObjectDisposedException) { break; } // Close 后退出
                catch (Exception)
                {
                    // After Dispose, any exception type ends the loop, not just
                    // ObjectDisposedException.
                    if (!_running) break;
                    // 单次收发异常不杀死整个响应器
                }
            }
        }

        /// <summary>
        /// Does not join the thread; the loop ends when the closed socket makes Receive throw.
        /// </summary>
        public void Dispose()
        {
            _running = false;
            try { _udp.Close(); } catch (Exception) { } // Close 让阻塞的 Receive 抛 ObjectDisposedException 退出
        }
    }
}
