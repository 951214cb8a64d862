/*
 * Pushes the printer settings from the config table to a callback registered by the host shell,
 * turning the stored text into a vendor id, product id, charset and auto-print flag. Sync binds
 * the lookup to the live config, while SyncWith accepts any lookup function.
 */
using System;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 打印层设备配置同步通道（对齐 PosDeviceBridge 的配置入口）：
    /// POST /print/paper 写入 printer_vid/pid/charset 后，经此通道通知外壳重设打印器；
    /// print_auto 在出票时实时读取，无需经此通道。
    /// </summary>
    public static class DeviceConfigBridge
    {
        /// <summary>外壳注入的设备 VID/PID/字库重设回调；未注册时静默。</summary>
        public static System.Action<int, int, string, bool> Sink;

        /// <summary>
        /// 从当前配置表读取打印机 VID/PID/字库/自动打印并通知构件。
        /// 由 /print/paper、/api/config 端点调用；外壳 AttachPrinterSelection 时也主动调用一次，
        /// 确保构件初始化时持有正确值。
        /// </summary>
        internal static void Sync(ApiContext ctx)
        {
            SyncWith(k => ApiServer.ConfigGet(ctx, k, ""));
        }

        /// <summary>测试接缝：读取函数外参，避免依赖 SQLite 全局连接。</summary>
        internal static void SyncWith(System.Func<string, string> get)
        {
            // The whole body is guarded, so a failure in the lookup or inside the sink is
            // swallowed and the calling endpoint still completes.
            try
            {
                System.Action<int, int, string, bool> sink = Sink;
                if (sink == null || get == null) return;
                // A blank or non-numeric id becomes -1, so the sink receives -1 rather than an
                // exception when no printer is set.
                int vid = ParseInt(get("printer_vid"), -1);
                int pid = ParseInt(get("printer_pid"), -1);
                string charset = (get("printer_charset") ?? "").Trim();
                if (charset.Length == 0) charset = "GBK";
                // Only the exact text 0, after trimming, turns auto-print off; a missing or blank
                // value leaves it on.
                bool autoPrint = !"0".Equals((get("print_auto") ?? "").Trim());
                sink(vid, pid, charset, autoPrint);
            }
            catch (System.Exception) { /* 构件侧失败不拖垮宿主流程 */ }
        }

        private static int ParseInt(string text, int def)
        {
            int v;
            return int.TryParse((text ?? "").Trim(), out v) ? v : def;
        }
    }
}
