/*
 * Tags requests that this machine starts, and after the server answers, prints or opens the cash
 * drawer here only when the returned document asks for it. SelfProvider decides whether a request
 * counts as local, and a null or throwing provider counts as "not local". A print or drawer flag
 * takes effect only when it is a JSON boolean set to true.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 本机打印与开钱箱的请求来源处理：
    ///   发请求前 MarkSelf 为本机发起的请求打上 selfPrint（及自动打印关闭时的 selfNoPrint）旗标；
    ///   收到服务端返回的单据后，带 clientPrint 则在本机打印，带 clientOpenDrawer 则在本机开钱箱。
    /// </summary>
    public static class LocalPrint
    {
        /// <summary>
        /// 本机发起 HTTP 的识别提供者，未设置则全程当"非本机发起"处理（不带自发旗标）。
        /// </summary>
        public static Func<bool> SelfProvider = () => false;

        /// <summary>
        /// Reads SelfProvider into a local once, so the null check and the call use the same
        /// delegate even if it is reassigned in between.
        /// </summary>
        private static bool Self()
        {
            try { Func<bool> fn = SelfProvider; return fn != null && fn(); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// 本机发起的请求带 selfPrint 旗标；本机关闭了自动打印时再带 selfNoPrint。
        /// </summary>
        public static void MarkSelf(JObject body)
        {
            if (body == null || !Self()) return; // 不是本机发起的请求则不生效
            body["selfPrint"] = true;
            // selfNoPrint is only ever added together with selfPrint, because both steps sit after
            // the same early return.
            if (!DeviceBridge.AutoPrint()) body["selfNoPrint"] = true;
        }
        /// <summary>
        /// The two checks are independent, so one receipt can trigger both a print and a drawer
        /// opening.
        /// </summary>
        public static void AfterSale(JObject receipt)
        {
            if (Flag(receipt, "clientPrint")) DeviceBridge.PrintReceipt(receipt);
            if (Flag(receipt, "clientOpenDrawer")) DeviceBridge.OpenDrawer();
        }

        /// <summary>
        /// Slips can only print; they never open the drawer.
        /// </summary>
        public static void AfterSlip(JObject slip)
        {
            if (Flag(slip, "clientPrint")) DeviceBridge.PrintReceipt(slip);
        }

        /// <summary>在本机同步打印单据，返回设备侧结果。</summary>
        public static int PrintSync(JObject receipt) { return DeviceBridge.PrintReceiptSync(receipt); }

        /// <summary>在本机开钱箱。</summary>
        public static void OpenDrawerLocal() { DeviceBridge.OpenDrawer(); }

        private static bool Flag(JObject o, string key)
        {
            // The Boolean type check means a string "true" or the number 1 counts as false.
            try { return o != null && o[key] != null && o[key].Type == JTokenType.Boolean && (bool)o[key]; }
            catch (Exception) { return false; }
        }
    }
}
