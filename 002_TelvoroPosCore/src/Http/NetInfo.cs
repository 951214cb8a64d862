using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>本机 IPv4 地址：页面直连前告诉用户"请填这个地址"（127.0.0.1 别的设备连不上）。</summary>
    public static class NetInfo
    {
        /// <summary>返回第一张 up 的非回环网卡的 IPv4，否则回退 127.0.0.1。</summary>
        public static string LocalIpv4()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation u in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (u.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        // Also skips loopback addresses that appear on a non-loopback adapter.
                        if (IPAddress.IsLoopback(u.Address)) continue;
                        return u.Address.ToString();
                    }
                }
            }
            catch (System.Exception) { }
            // Reached when no address qualifies, or after an exception is swallowed.
            return "127.0.0.1";
        }
    }
}
