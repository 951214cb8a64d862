using System;
using System.Runtime.ExceptionServices;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 本地服务监听的地址兜底。纯逻辑，不碰 HttpListener 本身所以可单测。
    ///
    /// 先用调用方给出的主机段绑定；失败时：
    ///   主机段是 127.0.0.1 → 降级到 "+" 通配重试；
    ///   其余主机段        → 降级到 127.0.0.1 重试（此时局域网设备无法访问）。
    /// 两次都失败时，若任一失败属于端口占用则原样抛出，交给 PortGuard 换端口；
    /// 否则抛出带 URL 授权命令提示的异常。
    /// </summary>
    public static class ListenFallback
    {
        /// <summary>回环地址。</summary>
        public const string LoopbackHost = "127.0.0.1";

        /// <summary>通配主机段（HttpListener 前缀中的 "+"）。</summary>
        public const string WildcardHost = "+";

        /// <summary>
        /// 对某端口尝试监听：优先用 <paramref name="host"/>；失败时回环主机降级到 "+" 通配，其余主机降级到 127.0.0.1。
        /// </summary>
        /// <param name="bind">绑定动作，参数是 URL 主机段；抛异常表示 Start 失败。由调用方注入
        /// （真实实现会调用 listener.Prefixes.Add / listener.Start），保持本类与 HttpListener 解耦。</param>
        /// <returns>true 表示 host 失败、改用了 127.0.0.1（局域网设备将无法访问）。</returns>
        public static bool Bind(string host, Action<string> bind)
        {
            if (bind == null) throw new ArgumentNullException("bind");
            // Ordinal equality: "localhost" or "127.1" are not treated as loopback and so fall
            // back to 127.0.0.1.
            bool loopback = LoopbackHost.Equals(host);
            string first = loopback ? WildcardHost : LoopbackHost;
            Exception firstError;
            // A first success returns false, meaning no downgrade to loopback-only access took
            // place.
            try { bind(host); return false; }
            catch (Exception e) { firstError = e; }

            // host 失败时降级重试。
            try { bind(first); return !loopback; }
            catch (Exception e)
            {
                // 两种地址都失败：端口占用类错误原样抛出，调用方据此换端口而不报错。
                if (PortGuard.IsPortTaken(firstError)) ExceptionDispatchInfo.Capture(firstError).Throw();
                // Port-in-use errors are rethrown with their original stack so
                // PortGuard.StartWithFallback will skip to the next port instead of showing the
                // urlacl hint.
                if (PortGuard.IsPortTaken(e)) ExceptionDispatchInfo.Capture(e).Throw();

                throw new InvalidOperationException(
                    "本地服务监听失败（" + host + " 与 " + first + " 均不可用）：" +
                    firstError.Message + " / " + e.Message + "。" +
                    "请以管理员身份执行授权命令后重试：\r\n" +
                    "netsh http add urlacl url=http://+:18080/ user=Everyone\r\n" +
                    "netsh http add urlacl url=http://127.0.0.1:18080/ user=Everyone\r\n" +
                    "（端口按实际区间 18080~18089 逐个执行，完成后重启软件；或在设置中更换端口）",
                    firstError);
            }
        }
    }
}
