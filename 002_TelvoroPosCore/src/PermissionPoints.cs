/*
 * Defines the permission codes a role can hold, plus two fixed lists: All, which holds every valid
 * code, and CashierDefault, which is the default cashier set. CashierDefault leaves out price
 * change, refund and every back-office point. IsValid checks one code against All, so a new code
 * must be added both as a constant and to All, or it will be rejected.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvoro.Pos.Core
{
    /// <summary>
    /// 角色权限点。角色 perms 存 JSON 数组，前端按清单查询，不绑定角色名称/ID。
    /// </summary>
    public static class PermissionPoints
    {
        /// <summary>
        /// POS_ codes gate cashier-counter features and BACK_ codes gate back-office screens. The
        /// string values are what a role's perms array holds, so changing a value means stored
        /// arrays no longer match it.
        /// </summary>
        public const string PosOpen = "POS_OPEN";                 // 收款台开放（侧栏入口）
        public const string PosHang = "POS_HANG";                 // 挂单/取单
        public const string PosPriceChange = "POS_PRICE_CHANGE";  // 临时改价
        public const string PosMemberQuery = "POS_MEMBER_QUERY";  // 会员查询
        public const string PosMemberRecharge = "POS_MEMBER_RECHARGE"; // 提交充值
        public const string PosPointsExchange = "POS_POINTS_EXCHANGE"; // 积分兑换
        public const string PosMemberAdd = "POS_MEMBER_ADD";      // 快速办卡
        public const string PosFlowQuery = "POS_FLOW_QUERY";      // 收款记录
        public const string PosReprint = "POS_REPRINT";           // 补打
        public const string PosRefund = "POS_REFUND";             // 原单退
        public const string BackGoods = "BACK_GOODS";             // 货品档案
        public const string BackGoodsImport = "BACK_GOODS_IMPORT"; // 货品整单导入
        public const string BackStockIn = "BACK_STOCK_IN";        // 入库/出库
        public const string BackStockCheck = "BACK_STOCK_CHECK";  // 盘点
        public const string BackMember = "BACK_MEMBER";           // 会员档案
        public const string BackMemberRules = "BACK_MEMBER_RULES"; // 会员规则
        public const string BackRole = "BACK_ROLE";               // 角色权限
        public const string BackReport = "BACK_REPORT";           // 数据报表
        public const string BackReportExport = "BACK_REPORT_EXPORT"; // 报表导出 CSV
        public const string BackSettingDevice = "BACK_SETTING_DEVICE"; // 设备引导
        public const string BackSettingMode = "BACK_SETTING_MODE";     // 模式信息
        public const string BackSettingPay = "BACK_SETTING_PAY";       // 支付设置
        public const string BackSettingChannel = "BACK_SETTING_CHANNEL"; // 通道设置
        public const string BackSettingBackup = "BACK_SETTING_BACKUP"; // 备份在线

        /// <summary>
        /// These are role names, not permission points, so IsValid returns false for them.
        /// </summary>
        public const string RoleAdmin = "管理员";
        public const string RoleCashier = "收银员";

        /// <summary>全部权限点。</summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            PosOpen, PosHang, PosPriceChange, PosMemberQuery, PosMemberRecharge, PosPointsExchange,
            PosMemberAdd, PosFlowQuery, PosReprint, PosRefund,
            BackGoods, BackGoodsImport, BackStockIn, BackStockCheck,
            BackMember, BackMemberRules, BackRole, BackReport, BackReportExport,
            BackSettingDevice, BackSettingMode, BackSettingPay, BackSettingChannel, BackSettingBackup
        };

        /// <summary>系统默认收银员权限点。</summary>
        public static readonly IReadOnlyList<string> CashierDefault = new[]
        {
            PosOpen, PosHang, PosMemberQuery, PosMemberRecharge, PosPointsExchange,
            PosMemberAdd, PosFlowQuery, PosReprint
        };

        /// <summary>
        /// Exact, case-sensitive match against the 24 entries of All. For example, "pos_open" or
        /// null returns false.
        /// </summary>
        public static bool IsValid(string perm) => All.Contains(perm);
    }
}
