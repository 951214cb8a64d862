/*
 * Sends raw bytes to a network printer over TCP. Each Send opens a new connection with a bounded
 * connect wait, writes the whole buffer, flushes, half-closes and disposes the socket. Probe uses
 * the same connect routine with a fixed 3000 ms limit and turns any failure into a message instead
 * of throwing.
 */
using System;
using System.IO;
using System.Net.Sockets;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>网口打印机（RAW 9100）：连接、写入、关闭；超时按毫秒。</summary>
    public sealed class Tcp9100Channel : IPrinterChannel
    {
        private readonly string _ip;
        private readonly int _port;
        private readonly int _timeoutMs;

        public Tcp9100Channel(string ip, int port, int timeoutMs)
        {
            _ip = ip;
            _port = port;
            _timeoutMs = timeoutMs;
        }

        public void Send(byte[] data)
        {
            using (TcpClient client = Connect(_ip, _port, _timeoutMs))
            {
                NetworkStream stream = client.GetStream();
                // The same millisecond value bounds both the connect wait and each write, so a
                // printer that stops reading makes Send throw rather than block.
                stream.WriteTimeout = _timeoutMs;
                stream.Write(data, 0, data.Length);
                stream.Flush();
                // Half-closing tells the printer the job is complete before the socket goes away.
                client.Client.Shutdown(SocketShutdown.Send);
            }
        }

        /// <summary>连通探针：null = 可连通，否则为给用户看的错误说明。</summary>
        public static string Probe(string ip, int port)
        {
            try
            {
                // The empty using disposes the connected client at once; only whether Connect
                // throws matters here.
                using (Connect(ip, port, 3000)) { }
                return null;
            }
            catch (Exception e)
            {
                return "无法连接 " + ip + ":" + port + "（" + e.Message + "）";
            }
        }

        private static TcpClient Connect(string ip, int port, int timeoutMs)
        {
            TcpClient client = new TcpClient();
            try
            {
                IAsyncResult ar = client.BeginConnect(ip, port, null, null);
                // If WaitOne returns false, the connect did not finish in time; throwing lands in
                // the catch, which closes the half-open client.
                if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                    throw new IOException("连接超时");
                client.EndConnect(ar);
                return client;
            }
            catch
            {
                client.Close();
                throw;
            }
        }
    }
}
