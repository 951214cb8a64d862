/*
 * Declares the report catalogue as data. Each ReportDef names an endpoint, a layout kind, its
 * filter options and a list of ReportCol entries. Each ReportCol holds a key/caption pair plus a
 * column kind, a width-like number, a summing flag, a sign flag and an optional format key.
 * ReportDefs.All builds the whole catalogue afresh on every call, and the code that consumes it is
 * not in this file. Fifteen reports are defined, and several share an endpoint while showing
 * different columns.
 */
using System.Collections.Generic;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// Selects how a column is treated. In the catalogue below, quantities and percentages use Qty,
    /// amounts and prices use Money, and everything else uses Text.
    /// </summary>
    internal enum ColKind { Text, Qty, Money, StockZero }

    /// <summary>
    /// One column definition. It is plain data with public fields, and it is built only through the
    /// constructor.
    /// </summary>
    internal class ReportCol
    {
        /// <summary>
        /// K gets the first constructor argument, a lower-camel key such as "barcode". T gets the
        /// second, the caption shown beside it in the catalogue.
        /// </summary>
        public string K, T;
        public ColKind Kind;
        /// <summary>
        /// In the catalogue, Signed is set only on columns that also have Sum set, such as profit,
        /// price difference, points change, outgoing stock and stock-flow quantity and amount.
        /// </summary>
        public bool Sum, Signed;
        /// <summary>
        /// Non-null only for the recharge type column ("type") and the inventory status column
        /// ("disabled").
        /// </summary>
        public string Fmt;
        public int W;
        /// <summary>
        /// Every argument after the caption is optional: Text kind, 100 for w, no sum, no sign and
        /// no format. Most catalogue entries pass at least the kind and w.
        /// </summary>
        public ReportCol(string k, string t, ColKind kind = ColKind.Text, int w = 100, bool sum = false, bool signed = false, string fmt = null)
        { K = k; T = t; Kind = kind; W = w; Sum = sum; Signed = signed; Fmt = fmt; }
    }

    internal class ReportDef
    {
        /// <summary>
        /// Kind defaults to "wrap", and the catalogue sets it to "wrap" or "list". Whenever Exp is
        /// set it equals Key; margin, retail-product and shift leave it null. Drill is set only on
        /// sales and cost-detail. Filter is "goods" or "member", and only shift omits it.
        /// </summary>
        public string Key, Title, Url, Kind = "wrap", Cards, Filter, Drill, Exp;
        /// <summary>
        /// Cat is set on every goods-filtered report and on no member one. NoRange is set only on
        /// the inventory report.
        /// </summary>
        public bool Cat, NoRange;
        /// <summary>
        /// Only retail-product sets this, to "keyword".
        /// </summary>
        public string KwParam;
        /// <summary>
        /// Only inventory and shift supply their own empty-table text; the others leave it null.
        /// </summary>
        public string EmptyText;
        /// <summary>
        /// Initialised here, so a definition with no columns (shift) still has an empty list. The
        /// `Cols = { ... }` initialisers in All call Add on this list rather than replacing it.
        /// </summary>
        public List<ReportCol> Cols = new List<ReportCol>();
    }

    internal static class ReportDefs
    {
        /// <summary>
        /// Builds new definition and column objects on every call, so a caller that changes one
        /// cannot affect another caller's copy.
        /// </summary>
        public static List<ReportDef> All()
        {
            // sales and margin both query /api/report/sales but list different columns: margin
            // adds cost, profit and rate, and its rate column is Qty without Sum. retail-product
            // is the only entry under /api/reports/. cost-detail has 15 columns with smaller
            // widths (58 to 110). Order count columns in member-consume and retail-product are
            // Text kind but still have Sum set.
            return new List<ReportDef>
            {
                new ReportDef { Key="sales", Title="销售汇总", Url="/api/report/sales", Kind="wrap", Cards="sales", Filter="goods", Cat=true, Drill="goodsflow", Exp="sales",
                    Cols = { new ReportCol("barcode","条码",ColKind.Text,120), new ReportCol("name","商品名称",ColKind.Text,150), new ReportCol("qty","数量",ColKind.Qty,80,true),
                             new ReportCol("amount","金额",ColKind.Money,95,true), new ReportCol("discount","优惠",ColKind.Money,95,true), new ReportCol("paid","实付",ColKind.Money,95,true) } },
                new ReportDef { Key="margin", Title="毛利报表", Url="/api/report/sales", Kind="wrap", Cards="sales", Filter="goods", Cat=true,
                    Cols = { new ReportCol("barcode","条码",ColKind.Text,110), new ReportCol("name","商品名称",ColKind.Text,140), new ReportCol("qty","数量",ColKind.Qty,70,true),
                             new ReportCol("paid","实收",ColKind.Money,95,true), new ReportCol("cost","成本",ColKind.Money,90,true), new ReportCol("profit","毛利",ColKind.Money,90,true,true),
                             new ReportCol("rate","毛利率%",ColKind.Qty,75) } },
                new ReportDef { Key="sales-detail", Title="销售明细", Url="/api/report/sales-detail", Kind="wrap", Cards="salesD", Filter="goods", Cat=true, Exp="sales-detail",
                    Cols = { new ReportCol("createTime","时间",ColKind.Text,150), new ReportCol("orderNo","单号",ColKind.Text,150), new ReportCol("name","商品",ColKind.Text,140),
                             new ReportCol("barcode","条码",ColKind.Text,110), new ReportCol("qty","数量",ColKind.Qty,70,true), new ReportCol("price","单价",ColKind.Money,80),
                             new ReportCol("subtotal","金额",ColKind.Money,95,true), new ReportCol("discount","优惠",ColKind.Money,90,true), new ReportCol("paid","实付",ColKind.Money,90,true),
                             new ReportCol("operator","操作员",ColKind.Text,80) } },
                new ReportDef { Key="price-change", Title="改价记录", Url="/api/report/price-change", Kind="list", Filter="goods", Cat=true, Exp="price-change",
                    Cols = { new ReportCol("createTime","时间",ColKind.Text,150), new ReportCol("orderNo","单号",ColKind.Text,150), new ReportCol("name","商品",ColKind.Text,140),
                             new ReportCol("barcode","条码",ColKind.Text,110), new ReportCol("origPrice","原价",ColKind.Money,80), new ReportCol("newPrice","改后价",ColKind.Money,80), new ReportCol("diff","差额",ColKind.Money,80,true,true),
                             new ReportCol("operator","操作员",ColKind.Text,80) } },
                new ReportDef { Key="recharge", Title="充值汇总", Url="/api/report/recharge", Kind="wrap", Cards="recharge", Filter="member", Exp="recharge",
                    Cols = { new ReportCol("createTime","时间",ColKind.Text,150), new ReportCol("phone","手机号",ColKind.Text,110), new ReportCol("memberName","会员",ColKind.Text,90),
                             new ReportCol("type","类型",ColKind.Text,70,false,false,"type"), new ReportCol("amount","金额",ColKind.Money,95,true), new ReportCol("bonus","赠送",ColKind.Money,85,true),
                             new ReportCol("payMethod","方式",ColKind.Text,80), new ReportCol("operator","操作员",ColKind.Text,80) } },
                new ReportDef { Key="points", Title="积分流水", Url="/api/report/points", Kind="wrap", Cards="points", Filter="member", Exp="points",
                    Cols = { new ReportCol("createTime","时间",ColKind.Text,150), new ReportCol("phone","手机号",ColKind.Text,110), new ReportCol("memberName","会员",ColKind.Text,90),
                             new ReportCol("chg","变动",ColKind.Qty,80,true,true), new ReportCol("balance","余额",ColKind.Qty,80), new ReportCol("reason","原因",ColKind.Text,110),
                             new ReportCol("goodsName","关联商品",ColKind.Text,130), new ReportCol("bizNo","单号",ColKind.Text,150), new ReportCol("operator","操作员",ColKind.Text,80) } },
                new ReportDef { Key="cost-detail", Title="成本明细", Url="/api/report/cost-detail", Kind="list", Filter="goods", Cat=true, Drill="costflow", Exp="cost-detail",
                    Cols = { new ReportCol("barcode","条码",ColKind.Text,90), new ReportCol("name","商品名称",ColKind.Text,110), new ReportCol("category","分类",ColKind.Text,60),
                             new ReportCol("beginQty","期初数量",ColKind.Qty,58,true), new ReportCol("beginPrice","期初单价",ColKind.Money,72), new ReportCol("beginAmount","期初金额",ColKind.Money,82,true),
                             new ReportCol("inQty","入库数量",ColKind.Qty,58,true), new ReportCol("inPrice","入库单价",ColKind.Money,72), new ReportCol("inAmount","入库金额",ColKind.Money,82,true),
                             new ReportCol("outQty","出库数量",ColKind.Qty,58,true,true), new ReportCol("outPrice","出库单价",ColKind.Money,72), new ReportCol("outAmount","出库金额",ColKind.Money,82,true,true),
                             new ReportCol("endQty","期末数量",ColKind.Qty,58,true), new ReportCol("endCost","期末单价",ColKind.Money,72), new ReportCol("endAmount","期末金额",ColKind.Money,82,true) } },
                new ReportDef { Key="stock-detail", Title="出入库汇总", Url="/api/report/stock-detail", Kind="list", Filter="goods", Cat=true, Exp="stock-detail",
                    Cols = { new ReportCol("barcode","条码",ColKind.Text,110), new ReportCol("name","商品名称",ColKind.Text,140), new ReportCol("category","分类",ColKind.Text,90),
                             new ReportCol("beginQty","期初",ColKind.Qty,80,true), new ReportCol("inQty","入库",ColKind.Qty,80,true), new ReportCol("outQty","出库",ColKind.Qty,80,true),
                             new ReportCol("endQty","期末",ColKind.Qty,80,true) } },
                new ReportDef { Key="stock-flow", Title="出入库明细", Url="/api/report/stock-flow", Kind="wrap", Cards="stockflow", Filter="goods", Cat=true, Exp="stock-flow",
                    Cols = { new ReportCol("createTime","时间",ColKind.Text,150), new ReportCol("name","商品",ColKind.Text,130), new ReportCol("barcode","条码",ColKind.Text,110),
                             new ReportCol("bizType","业务",ColKind.Text,80), new ReportCol("qty","数量",ColKind.Qty,80,true,true), new ReportCol("price","单价",ColKind.Money,80),
                             new ReportCol("amount","金额",ColKind.Money,90,true,true), new ReportCol("balanceQty","结存",ColKind.Qty,80), new ReportCol("bizNo","单据号",ColKind.Text,140),
                             new ReportCol("operator","操作员",ColKind.Text,80) } },
                new ReportDef { Key="inventory", Title="库存报表", Url="/api/report/inventory", Kind="list", Cards="inventory", Filter="goods", Cat=true, NoRange=true, Exp="inventory", EmptyText="暂无商品数据",
                    Cols = { new ReportCol("barcode","条码",ColKind.Text,110), new ReportCol("name","商品名称",ColKind.Text,140), new ReportCol("category","分类",ColKind.Text,90),
                             new ReportCol("stockQty","库存",ColKind.Qty,80,true), new ReportCol("warnQty","预警值",ColKind.Qty,80), new ReportCol("costPrice","进价",ColKind.Money,80),
                             new ReportCol("stockAmount","库存金额",ColKind.Money,95,true), new ReportCol("salePrice","售价",ColKind.Money,80), new ReportCol("disabled","状态",ColKind.Text,70,false,false,"disabled") } },
                new ReportDef { Key="member-consume", Title="会员消费汇总", Url="/api/report/member-consume", Kind="wrap", Cards="member", Filter="member", Exp="member-consume",
                    Cols = { new ReportCol("phone","手机号",ColKind.Text,110), new ReportCol("memberName","会员",ColKind.Text,90), new ReportCol("orders","消费笔数",ColKind.Text,90,true),
                             new ReportCol("amount","消费金额",ColKind.Money,100,true), new ReportCol("pointsPaid","积分抵现",ColKind.Money,90,true), new ReportCol("pointsEarned","获得积分",ColKind.Qty,90,true) } },
                new ReportDef { Key="member-consume-detail", Title="会员消费明细", Url="/api/report/member-consume-detail", Kind="wrap", Cards="memberd", Filter="member", Exp="member-consume-detail",
                    Cols = { new ReportCol("createTime","时间",ColKind.Text,150), new ReportCol("orderNo","单号",ColKind.Text,150), new ReportCol("phone","手机号",ColKind.Text,110),
                             new ReportCol("memberName","会员",ColKind.Text,90), new ReportCol("payable","实收",ColKind.Money,90,true), new ReportCol("payMethod","方式",ColKind.Text,80),
                             new ReportCol("pointsEarned","获得积分",ColKind.Qty,90,true), new ReportCol("pointsPaid","积分抵现",ColKind.Money,90,true), new ReportCol("operator","操作员",ColKind.Text,80) } },
                new ReportDef { Key="points-exchange", Title="积分兑换", Url="/api/report/points-exchange", Kind="wrap", Cards="pointsEx", Filter="member", Exp="points-exchange",
                    Cols = { new ReportCol("createTime","时间",ColKind.Text,150), new ReportCol("phone","手机号",ColKind.Text,110), new ReportCol("memberName","会员",ColKind.Text,90),
                             new ReportCol("goodsName","兑换商品",ColKind.Text,130), new ReportCol("barcode","条码",ColKind.Text,110), new ReportCol("points","消耗积分",ColKind.Qty,90,true),
                             new ReportCol("bizNo","单号",ColKind.Text,150), new ReportCol("operator","操作员",ColKind.Text,80) } },
                new ReportDef { Key="retail-product", Title="零售商品", Url="/api/reports/retail/product", Kind="list", Cards="retail", Filter="goods", Cat=true, KwParam="keyword",
                    Cols = { new ReportCol("barcode","条码",ColKind.Text,110), new ReportCol("productName","品名",ColKind.Text,140), new ReportCol("categoryName","分类",ColKind.Text,90),
                             new ReportCol("unit","单位",ColKind.Text,60), new ReportCol("orderCount","单数",ColKind.Text,70,true), new ReportCol("totalQuantity","数量",ColKind.Qty,80,true),
                             new ReportCol("totalAmount","金额",ColKind.Money,95,true), new ReportCol("totalDiscount","优惠",ColKind.Money,90,true), new ReportCol("totalProfit","毛利",ColKind.Money,90,true) } },
                new ReportDef { Key="shift", Title="交班汇总", Url="/api/report/shift-list", Kind="wrap", Cards="shiftList", EmptyText="该时间范围没有交班记录" }
            };
        }
    }
}
