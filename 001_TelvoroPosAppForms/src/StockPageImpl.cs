using System;
using System.Globalization;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>商品与库存页；也放进销存弹窗共用的进价/应付款小工具。</summary>
    public class StockPageImpl : PageBase
    {
        public StockPageImpl(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            Text = "商品管理";
        }

        /// <summary>列表「上次进价」列：有上次进价用上次进价，否则用成本价。</summary>
        public static double ShownPrice(JObject goods)
        {
            JToken last = goods["lastInPrice"];
            return last != null && last.Type != JTokenType.Null ? MemberPageImpl.Num(last) : MemberPageImpl.Num(goods["costPrice"]);
        }

        /// <summary>
        /// 按供货商查上次进价（该供货商优先，其次任意供货商），查不到或查询失败回落成本价。
        /// </summary>
        public static double LastOrCostPrice(ApiClient api, string barcode, double costPrice, string supplier)
        {
            try
            {
                string q = "/api/goods/lookup?code=" + Uri.EscapeDataString(barcode ?? "");
                if (!string.IsNullOrEmpty(supplier)) q += "&supplier=" + Uri.EscapeDataString(supplier);
                ApiResult r = api.Get(q);
                JObject main = r.Ok && r.Data != null ? r.Data["main"] as JObject : null;
                JToken last = main == null ? null : main["lastInPrice"];
                return last != null && last.Type != JTokenType.Null ? MemberPageImpl.Num(last) : costPrice;
            }
            catch (ApiClientException) { return costPrice; }
        }

        /// <summary>应付款文字：正数欠款、负数预付、±0.005 以内为已结清。</summary>
        public static string PayableText(double payable)
        {
            if (payable > 0.005) return "¥" + payable.ToString("F2", CultureInfo.InvariantCulture) + "（欠款）";
            if (payable < -0.005) return "¥" + (-payable).ToString("F2", CultureInfo.InvariantCulture) + "（预付）";
            return "¥0.00（已结清）";
        }
    }
}
