/*
 * Hands a whole receipt to a host-assigned sink unless the host-assigned industry provider reports
 * retail. Any exception the sink throws is swallowed, so checkout never sees it.
 */
using System;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>
    /// 奶茶杯贴派发口：把整张回执派发给已接入的出口（DispatchSink）。
    /// 行业为 retail 时静默短路，不派发。
    /// 派发异常在此吞掉，绝不影响结账打印与会话清理。
    /// </summary>
    public static class CupStickerPrint
    {
        /// <summary>行业读取口。</summary>
        public static Func<string> IndustryProvider;

        /// <summary>派发出口：未接时无操作。</summary>
        public static Action<JObject> DispatchSink;

        public static void Dispatch(JObject receipt)
        {
            var provider = IndustryProvider;
            string industry = provider == null ? null : provider();
            // A missing provider or a null result counts as not retail, so dispatch goes ahead.
            // The match ignores case, so "Retail" also stops dispatch.
            if ("retail".Equals(industry, StringComparison.OrdinalIgnoreCase)) return;
            // Both hooks are read into locals once, so another thread clearing a field between the
            // null check and the call cannot cause a null dereference.
            var sink = DispatchSink;
            if (sink == null) return;
            try { sink(receipt); } catch (Exception) { /* 渲染异常不回炸调用方 */ }
        }
    }
}
