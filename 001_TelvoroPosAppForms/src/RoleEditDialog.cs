/*
 * Presents a dialog for creating a role or changing an existing role's permissions, with one check
 * box per permission code. The codes come from the fixed Groups table and are laid out as four
 * headed groups in two columns. The constructor renders every box into _boxes before the first
 * RefreshCount, so the "selected / total" label starts out correct. Save reads the code stored in
 * each checked box's Tag and posts the name and codes to a create or an update endpoint, chosen by
 * whether a name was supplied. The dialog closes with OK only when the server reports success.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 角色新增 / 编辑对话框：权限按业务分组，每个权限右侧写明解锁的操作
    /// （而不是只有一列裸的权限码）。
    /// </summary>
    internal class RoleEditDialog : Form
    {
        /// <summary>
        /// Each inner array starts with a group heading, and the rest are permission codes. The
        /// heading count is Length − 1, so the first group shows as "前台收银（6 项）". There are 24 codes
        /// in all. A code in the incoming list that is not in this table gets no box, so Save does
        /// not send it.
        /// </summary>
        private static readonly string[][] Groups = new[]
        {
            new[] { "前台收银", "POS_OPEN", "POS_HANG", "POS_PRICE_CHANGE", "POS_FLOW_QUERY", "POS_REPRINT", "POS_REFUND" },
            new[] { "会员业务", "POS_MEMBER_QUERY", "POS_MEMBER_RECHARGE", "POS_POINTS_EXCHANGE", "POS_MEMBER_ADD", "BACK_MEMBER", "BACK_MEMBER_RULES" },
            new[] { "商品与库存", "BACK_GOODS", "BACK_GOODS_IMPORT", "BACK_STOCK_IN", "BACK_STOCK_CHECK" },
            new[] { "报表与设置", "BACK_REPORT", "BACK_REPORT_EXPORT", "BACK_ROLE", "BACK_SETTING_DEVICE", "BACK_SETTING_MODE", "BACK_SETTING_PAY", "BACK_SETTING_CHANNEL", "BACK_SETTING_BACKUP" },
        };

        private readonly ApiClient _api;
        /// <summary>
        /// Null means a new role is being created. Otherwise this is the name posted on save, and
        /// the text box is ignored.
        /// </summary>
        private readonly string _editingName;
        private readonly TextBox _name;
        /// <summary>
        /// This holds the boxes in render order. RenderColumn fills it, and SetAll, RefreshCount
        /// and Save read it.
        /// </summary>
        private readonly List<CheckBox> _boxes = new List<CheckBox>();
        private readonly Label _count = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        public RoleEditDialog(ApiClient api, string name, List<string> perms)
        {
            _api = api;
            _editingName = name;
            Text = name == null ? "新增角色" : "编辑角色：" + name;
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(680, 672);
            BackColor = UiKit.Bg;

            var lblName = UiKit.Label("角色名称 *");
            lblName.Location = new Point(28, 27);
            _name = UiKit.Input(220);
            _name.Location = new Point(140, 23);
            // When editing, the name is shown but locked, because Save uses _editingName and never
            // the text.
            if (name != null) { _name.Text = name; _name.ReadOnly = true; }
            var hint = UiKit.Label(name == null ? "例如：店长、库管" : "角色名不可修改，仅调整权限勾选", UiKit.FontSmall, UiKit.TextSub);
            hint.Location = new Point(372, 27);

            // 左右两栏分组展示权限。
            RenderColumn(new[] { Groups[0], Groups[1] }, 28, 96, 300, perms);
            // The right column starts at x 356, which is the left column's x of 28 plus its width
            // of 300 plus a 28 px gap.
            RenderColumn(new[] { Groups[2], Groups[3] }, 356, 96, 300, perms);

            // Both columns end at y 552. On the left, each group takes 24 + 6×32 + 12 = 228, and
            // 96 + 2×228 = 552. On the right, 164 + 292 = 456 also lands at 552. The counter and
            // buttons sit just below.
            _count.Location = new Point(28, 558);
            var all = UiKit.Button("全 选", 96, 30);
            all.Location = new Point(402, 552);
            // Setting Checked raises each box's CheckedChanged, so the counter refreshes without
            // an explicit call.
            all.Click += (s, e) => SetAll(true);
            var none = UiKit.Button("清 空", 96, 30);
            none.Location = new Point(510, 552);
            none.Click += (s, e) => SetAll(false);
            var ok = UiKit.PrimaryButton("保存", 160, 42);
            ok.Location = new Point(170, 600);
            ok.Click += (s, e) => Save();
            var cancel = UiKit.Button("取消", 160, 42);
            cancel.Location = new Point(350, 600);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { lblName, _name, hint, _count, all, none, ok, cancel });
            // Setting CancelButton lets Esc trigger the same cancel path as the button.
            CancelButton = cancel;
            // The initial count must be computed after both RenderColumn calls have filled _boxes.
            RefreshCount();
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// This stacks each group top to bottom from (x, y): a 24 px heading, 32 px per box, and a
        /// 12 px gap after the group. y is a local copy, so each call lays out its column
        /// independently. A null perms leaves every box unchecked.
        /// </summary>
        private void RenderColumn(string[][] groups, int x, int y, int w, List<string> perms)
        {
            foreach (var g in groups)
            {
                var head = new Panel { Location = new Point(x, y), Size = new Size(w, 24), BackColor = Color.Transparent };
                var title = g[0] + "（" + (g.Length - 1) + " 项）";
                // The title string is captured per group, so each heading repaints its own text.
                // The bar and text offsets pass through UiKit.Dpi.
                head.Paint += (s, e) =>
                {
                    using (var bar = new SolidBrush(UiKit.Primary))
                        e.Graphics.FillRectangle(bar, 0, UiKit.Dpi(5), UiKit.Dpi(3), UiKit.Dpi(14));
                    using (var br = new SolidBrush(UiKit.TextSub))
                        e.Graphics.DrawString(title, UiKit.FontSmall, br, UiKit.Dpi(10), UiKit.Dpi(4));
                };
                Controls.Add(head);
                y += 24;

                for (int i = 1; i < g.Length; i++)
                {
                    var perm = g[i];
                    // Text shows the description from DescribePerm, while Tag keeps the raw code
                    // that Save posts back.
                    var cb = new CheckBox
                    {
                        Text = DescribePerm(perm),
                        Tag = perm,
                        Location = new Point(x, y),
                        Size = new Size(w, 32),
                        Font = UiKit.FontNormal,
                        Checked = perms != null && perms.Contains(perm),
                    };
                    cb.CheckedChanged += (s, e) => RefreshCount();
                    UiKit.StyleCheck(cb);
                    _boxes.Add(cb);
                    Controls.Add(cb);
                    y += 32;
                }
                y += 12;
            }
        }

        private void SetAll(bool value)
        {
            foreach (var box in _boxes) box.Checked = value;
        }

        private void RefreshCount()
        {
            // The count is rebuilt from scratch, so 3 checked of 24 shows "已选 3 / 24 项".
            int chosen = 0;
            foreach (var box in _boxes) if (box.Checked) chosen++;
            _count.Text = "已选 " + chosen + " / " + _boxes.Count + " 项";
        }

        /// <summary>
        /// The name is only validated when creating, and the server rejects nothing locally beyond
        /// an empty name or an empty selection. A failed response or an ApiClientException shows a
        /// message and leaves the dialog open. Other exceptions propagate.
        /// </summary>
        private void Save()
        {
            string name;
            if (_editingName == null)
            {
                name = _name.Text.Trim();
                if (name.Length == 0) { UiKit.Error(this, "请填写角色名称", "错误"); return; }
            }
            else
            {
                name = _editingName;
            }
            var perms = new JArray();
            foreach (var box in _boxes)
                if (box.Checked) perms.Add((string)box.Tag);
            // Saving a role with no permissions is refused before any request is sent.
            if (perms.Count == 0) { UiKit.Error(this, "请至少勾选一项权限", "错误"); return; }
            try
            {
                // A new role posts to /api/role, and an existing one posts to /api/role/update
                // with the same body shape.
                var path = _editingName == null ? "/api/role" : "/api/role/update";
                var res = _api.Post(path, new JObject { ["name"] = name, ["perms"] = perms });
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
                // Setting DialogResult on a modal form closes it. OK is reached only after a
                // successful response.
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>权限码 → 中文说明。</summary>
        private static string DescribePerm(string perm)
        {
            // Unknown codes fall through to the default and are displayed as the code itself.
            switch (perm)
            {
                case "POS_OPEN": return "收银开单";
                case "POS_HANG": return "挂单/取单";
                case "POS_PRICE_CHANGE": return "前台改价";
                case "POS_MEMBER_QUERY": return "会员查询/录入";
                case "POS_MEMBER_RECHARGE": return "会员充值";
                case "POS_POINTS_EXCHANGE": return "积分换物";
                case "POS_MEMBER_ADD": return "前台开卡";
                case "POS_FLOW_QUERY": return "销售流水查询";
                case "POS_REPRINT": return "重打小票";
                case "POS_REFUND": return "退单（退货）";
                case "BACK_GOODS": return "商品档案管理";
                case "BACK_GOODS_IMPORT": return "商品 CSV 导入导出";
                case "BACK_STOCK_IN": return "入库管理";
                case "BACK_STOCK_CHECK": return "库存盘点";
                case "BACK_MEMBER": return "会员管理";
                case "BACK_MEMBER_RULES": return "会员规则配置";
                case "BACK_ROLE": return "角色权限管理";
                case "BACK_REPORT": return "报表查看";
                case "BACK_REPORT_EXPORT": return "报表 CSV 导出";
                case "BACK_SETTING_DEVICE": return "外设设置";
                case "BACK_SETTING_MODE": return "模式切换（单/多站点）";
                case "BACK_SETTING_PAY": return "支付配置";
                case "BACK_SETTING_CHANNEL": return "升级通道切换";
                case "BACK_SETTING_BACKUP": return "备份恢复";
                default: return perm;
            }
        }
    }
}
