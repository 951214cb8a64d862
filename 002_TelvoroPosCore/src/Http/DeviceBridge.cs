/*
 * Holds the delegates through which the host shell wires in receipt printing, label printing, the
 * cup-sticker self-test, the cash drawer and the auto-print setting, and gives the library
 * internal methods that call them. Every method copies its field into a local before testing it,
 * so another thread clearing the field between the check and the call cannot cause a null
 * invocation. Receipt printing and the drawer do nothing when no delegate is set. The label
 * methods throw InvalidOperationException instead, as does the cup-sticker test, because their
 * callers need a result.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 设备出口总闸（对齐 DeviceBridge）：打印层在外壳侧注入构件，
    /// 未注入构件（单元测试等场景）即静默——绝不能让库层回归时打印机真出票/真弹钱箱。
    /// </summary>
    public static class DeviceBridge
    {
        /// <summary>run 时注册；库层默认静默。</summary>
        public static System.Action<JObject> PrintReceiptSink;

        /// <summary>同步小票打印接线（409）；未注册=库层默认（PrintReceiptSink+true）。</summary>
        public static System.Func<JObject, int> TestPrintSink;

        /// <summary>打印标签（方法标签打印）。</summary>
        public static System.Func<JObject, string, int> PrintLabelSink;

        /// <summary>自定义标签格式打印。</summary>
        public static System.Func<JObject, JObject, string, int> PrintLabelTplSink;

        /// <summary>批量标签打印（逐张，返回 {size, attempted, printed, failed, failures}）。</summary>
        public static System.Func<JArray, JObject, string, JObject> PrintLabelBatchSink;

        /// <summary>打印层自检杯贴（成功返回 null，否则返回错误说明）。</summary>
        public static System.Func<JObject, string> TestCupStickerSink;

        /// <summary>弹钱箱。</summary>
        public static System.Action OpenDrawerSink;

        /// <summary>系统设置打印开关的权威读取；外壳 Run 时接上。
        /// 返回 false 时库层真下单完成也不出票——凡例记录方给默认值。</summary>
        public static System.Func<bool> AutoPrintProvider = () => true;

        /// <summary>库层真下单后的自动出票判定：默认开（直连协议/迁移一致），provider 接上后上架。</summary>
        internal static bool AutoPrint()
        {
            // A missing provider and one that throws both count as auto-print on, so a failing
            // settings read does not turn receipts off.
            try
            {
                System.Func<bool> p = AutoPrintProvider;
                return p == null || p();
            }
            catch (System.Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Nothing is returned, and with no sink the receipt is simply dropped, which keeps
        /// library-only runs from printing.
        /// </summary>
        internal static void PrintReceipt(JObject receipt)
        {
            System.Action<JObject> sink = PrintReceiptSink;
            if (sink != null)
            {
                sink(receipt);
            }
        }

        /// <summary>同步打印一张小票（设置页"打印小票"按钮，409）；未注册=库层默认。</summary>
        internal static int PrintReceiptSync(JObject receipt)
        {
            // A registered synchronous sink decides the result itself.
            System.Func<JObject, int> sink = TestPrintSink;
            if (sink != null) return sink(receipt);
            PrintReceipt(receipt); // 库层兜底：投递出口，同步默认成功
            // 0 is reported whatever the receipt sink did, because that sink gives nothing back.
            return 0;
        }

        /// <summary>同步打印一张标签（POST /labels/print）。未注册时抛 InvalidOperationException。</summary>
        internal static int PrintLabel(JObject label, string protocol)
        {
            System.Func<JObject, string, int> sink = PrintLabelSink;
            // Unlike receipts, labels have no silent default: the caller needs the printer's
            // result, so an unset sink is reported as an error.
            if (sink == null)
                throw new System.InvalidOperationException("未配置标签打印机（请在「系统设置→标签打印」选择打印机）");
            return sink(label, protocol);
        }

        /// <summary>同步打印自定义格式标签（POST /labels/print-tpl）。未注册时抛 InvalidOperationException。</summary>
        internal static int PrintLabelTpl(JObject label, JObject format, string protocol)
        {
            System.Func<JObject, JObject, string, int> sink = PrintLabelTplSink;
            if (sink == null)
                throw new System.InvalidOperationException("未配置标签打印机（请在「系统设置→标签打印」选择打印机）");
            return sink(label, format, protocol);
        }

        /// <summary>批量打印标签（POST /labels/print-batch）。未注册时抛 InvalidOperationException。</summary>
        internal static JObject PrintLabelBatch(JArray labels, JObject format, string protocol)
        {
            System.Func<JArray, JObject, string, JObject> sink = PrintLabelBatchSink;
            if (sink == null)
                throw new System.InvalidOperationException("未配置标签打印机（请在「系统设置→标签打印」选择打印机）");
            return sink(labels, format, protocol);
        }

        /// <summary>打印层自检杯贴（POST /print/test-cup-sticker）。未注册时抛 InvalidOperationException。</summary>
        internal static string TestCupSticker(JObject receipt)
        {
            // The cup-sticker self-test needs its result back (null or an error text), so there is no silent default
            // and a missing sink throws.
            System.Func<JObject, string> sink = TestCupStickerSink;
            if (sink == null)
                throw new System.InvalidOperationException("打印层未就绪（请检查打印机配置后重试）");
            return sink(receipt);
        }

        internal static void OpenDrawer()
        {
            // Same silent default as receipts: with no sink, opening the drawer has no effect.
            System.Action sink = OpenDrawerSink;
            if (sink != null) sink();
        }
    }
}
