/*
 * Holds one shopping-cart line with its pricing, quantity and flags for weighed, combo, gift and
 * exchange items; Subtotal is the only computed value.
 */
using System.Collections.Generic;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>一行购物车（含称重、规格、做法加料、组合商品、兑换与赠送明细）。</summary>
    public sealed class CartLine
    {
        public string Barcode;
        public string Name;
        public double Price;          // 单价
        public double OrigPrice;      // 商品原价
        public double MemberPrice;    // 商品会员价
        public double Qty;
        public bool IsWeight;         // 称重商品
        public string SpecName;       // 所选规格名
        public List<string> Addons;   // 做法/加料
        public bool IsCombo;          // 组合商品
        public bool IsGift;           // 赠送明细（0 元）
        public bool IsExchange;       // 兑换明细（0 元，积分兑换）
        public double ExchangePoints; // 兑换本行所用的总积分
        public bool ExchangeSplit;
        public bool GiftSplit;
        public string UnitName;       // 所选商品单位名
        public double UnitFactor = 1; // 所选单位→基准单位的换算倍率（基准单位=1）

        public double Subtotal
        {
            // Gift and exchange lines always count as 0 whatever their Price; otherwise Price
            // times Qty is rounded to 2 decimals, e.g. 3.99 × 3 = 11.97, using Math.Round's
            // default round-half-to-even at exact midpoints.
            get { return (IsGift || IsExchange) ? 0 : System.Math.Round(Price * Qty, 2); }
        }
    }
}
