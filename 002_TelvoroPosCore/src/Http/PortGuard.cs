/*
 * Tries a range of ports in turn with a start action that the caller supplies, and moves to the
 * next port only when the failure counts as "port taken". IsPortTaken makes that call from a
 * PortHijackedException or from structured Win32 error codes, never from message text. Any other
 * exception propagates from the first port where it occurs. ListenFallback uses the same public
 * IsPortTaken to decide whether to rethrow the original error.
 */
using System;
using System.ComponentModel;
using System.Net;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 本地服务端口区间兜底。
    /// 从首选端口起最多尝试 <see cref="DefaultTries"/> 个端口；
    /// 仅在端口被占（或被其他程序劫持）时换下一个端口，其它错误原样抛出。
    /// 静态纯逻辑、零副作用，不碰 HttpListener 与注册表。
    /// </summary>
    public static class PortGuard
    {
        /// <summary>默认可尝试的端口个数。调用方也可显式传更小窗口。</summary>
        public const int DefaultTries = 100;

        /// <summary>
        /// 以 <paramref name="preferred"/> 为起点、共 <paramref name="tries"/> 个端口，
        /// 依次调用 <paramref name="tryStart"/>直到某个端口真正启起来（不抛异常）。
        ///
        /// <para>仅在「端口真的被占」时换下一个。判定见 <see cref="IsPortTaken(Exception)"/>
        /// （Win32 32 / 183 / WSAEADDRINUSE 10048 / 端口劫持）。
        /// 其它错误换端口也救不了，直接原样抛出。</para>
        /// </summary>
        /// <param name="tryStart">绑定地址到具体端口（如 listener.Start()）；抛 <see cref="PortHijackedException"/>
        /// 表示端口虽可绑但不是本产品服务（被劫持），仍算"换端口"而非失败。</param>
        /// <param name="tries">可尝试的端口个数。</param>
        /// <returns>成功绑定的端口。</returns>
        public static int StartWithFallback(Action<string, int> tryStart, string address, int preferred, int tries = DefaultTries)
        {
            if (tryStart == null) throw new ArgumentNullException("tryStart");
            if (preferred < 1 || preferred > 65535) throw new ArgumentOutOfRangeException("preferred", "首选端口必须在 1-65535 之间");
            // A zero or negative count still makes one attempt.
            if (tries < 1) tries = 1;
            // Clamped to the top of the port range. Example: 18080 with 10 tries covers 18080 to
            // 18089, while 65530 with 100 tries covers only 6 ports.
            int end = Math.Min(65535, preferred + tries - 1);
            for (int p = preferred; p <= end; p++)
            {
                // Returns the first port whose start action does not throw.
                try { tryStart(address, p); return p; }
                catch (Exception e) when (IsPortTaken(e)) { continue; }
            }
            // Reached only when every port in the range counted as taken.
            throw new InvalidOperationException(
                "本机端口 " + preferred + "-" + end + " 均已被其他程序占用，无法启动本地服务。" +
                "请关闭占用端口的程序（如 adb 端口转发、调试工具）或在设置中更换端口后重试。");
        }

        /// <summary>错误码是否表示 "端口已被占用" —— 是则可以安全换端口。</summary>
        private static bool IsPortTaken(int errorCode)
        {
            // ERROR_SHARING_VIOLATION 32 / ERROR_ALREADY_EXISTS 183 / WSAEADDRINUSE 10048：已有监听者占据该端口。
            switch (errorCode)
            {
                case 32:
                case 183:
                    return true;
                default:
                    return errorCode == 10048;
            }
        }

        /// <summary>
        /// 从异常的结构化错误码（ErrorCode / NativeErrorCode）判断是不是"端口已被占用"，
        /// 不依赖本地化的 Message。
        /// </summary>
        public static bool IsPortTaken(Exception e)
        {
            // 端口被劫持：视作"被他人占用"，继续试下一个端口。
            if (e is PortHijackedException) return true;

            HttpListenerException h = e as HttpListenerException;
            // Checks both codes, because either one may carry the Win32 error, possibly in HRESULT
            // form.
            if (h != null) return IsPortTaken(Normalize(h.ErrorCode)) || IsPortTaken(Normalize(h.NativeErrorCode));

            Win32Exception w = e as Win32Exception;
            // SocketException derives from Win32Exception, so a socket bind failure with 10048 is
            // also caught here.
            return w != null && IsPortTaken(Normalize(w.NativeErrorCode));
        }

        /// <summary>HRESULT 形式的 Win32 错误码（如 0x80070020）还原成 Win32 错误码（32）。</summary>
        private static int Normalize(int errorCode)
        {
            if (errorCode >= 0) return errorCode;
            // Example: 0x80070020 is negative as an int, and masking it with 0xFFFF gives 0x20,
            // which is 32.
            return errorCode & 0xFFFF;
        }
    }

    /// <summary>选中的端口上是另一个程序（非本产品）在应答，而不是抛了端口占用类错误。要换端口。</summary>
    public sealed class PortHijackedException : Exception
    {
        /// <summary>
        /// Keeps the hijacked port so a caller can report which port was skipped.
        /// </summary>
        public PortHijackedException(int port)
            : base("本机端口 " + port + " 的请求已被其他程序应答（非云帆收银服务），自动换端口重试。")
        {
            Port = port;
        }

        public int Port { get; private set; }
    }
}
