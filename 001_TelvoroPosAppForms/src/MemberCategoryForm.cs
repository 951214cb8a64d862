/*
 * Manages member categories through a list dialog and an edit dialog. The list dialog fetches
 * categories from /api/member/categories, keeps each JSON object in _rows, and shows one formatted
 * grid row per object in the same order. Adding or editing opens the edit dialog, which posts the
 * category; only an OK result makes the list reload from the server. Deleting sends a DELETE with
 * the selected row's id and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>会员类别管理（折扣 / 会员价），仅增删改。</summary>
    internal class MemberCategoryForm : Form
    {
        private readonly ApiClient _api;
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        /// <summary>
        /// Holds the source objects in grid order, so a grid row index is also an index into this
        /// list.
        /// </summary>
        private readonly List<JObject> _rows = new List<JObject>();

        public MemberCategoryForm(ApiClient api)
        {
            _api = api;
            Text = "会员类别（折扣 / 会员价）";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            Icon = BrandLogo.AppIcon();
            ClientSize = new Size(560, 420);
            MinimumSize = new Size(520, 360);
            BackColor = UiKit.Bg;

            UiKit.StyleGrid(_grid, "member.category", true);
            _grid.Dock = DockStyle.Fill;
            _grid.ReadOnly = true;
            _grid.Columns.Add("name", "类别名称");
            _grid.Columns.Add("benefit", "优惠");
            _grid.Columns.Add("discount", "折扣值");
            _grid.Columns.Add("count", "会员数");
            _grid.Columns["name"].FillWeight = 34;
            _grid.Columns["benefit"].FillWeight = 22;
            _grid.Columns["discount"].FillWeight = 22;
            _grid.Columns["count"].FillWeight = 22;
            // Sorting is turned off because a sorted grid would no longer line up with _rows by
            // index.
            for (int i = 0; i < _grid.Columns.Count; i++) _grid.Columns[i].SortMode = DataGridViewColumnSortMode.NotSortable;
            // A RowIndex of -1 means the header was double-clicked, which would otherwise index
            // _rows out of range.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Edit(_rows[e.RowIndex]); };

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 52, BackColor = UiKit.CardBg };
            Button b1 = UiKit.PrimaryButton("新增类别", 110, 34);
            b1.Location = new Point(12, 9);
            b1.Click += (s, e) => Edit(null);
            Button b2 = UiKit.Button("编辑", 90, 34);
            b2.Location = new Point(132, 9);
            b2.Click += (s, e) =>
            {
                JObject r = Current();
                if (r == null) { UiKit.Info(this, "请先选择类别", "提示"); return; }
                Edit(r);
            };
            Button b3 = UiKit.DangerOutlineButton("删除", 90, 34);
            b3.Location = new Point(232, 9);
            b3.Click += (s, e) => Delete();
            bottom.Controls.AddRange(new Control[] { b1, b2, b3 });

            _status.Dock = DockStyle.Bottom;
            _status.Height = 24;
            Controls.Add(_grid);
            Controls.Add(bottom);
            Controls.Add(_status);

            Load += (s, e) => LoadList();
            UiKit.FitDialog(this);
        }

        private JObject Current()
        {
            return _grid.CurrentRow == null ? null : _rows[_grid.CurrentRow.Index];
        }

        private void LoadList()
        {
            try
            {
                ApiResult res = _api.Get("/api/member/categories");
                // On failure it returns before clearing, so the grid keeps the last loaded rows
                // and only the status text changes.
                if (!res.Ok) { _status.Text = res.Message; return; }
                _rows.Clear();
                _grid.Rows.Clear();
                // If Data is not an array, both lists stay cleared and the status reports 0
                // categories.
                JArray arr = res.Data as JArray;
                if (arr != null)
                {
                    foreach (JObject o in arr)
                    {
                        _rows.Add(o);
                        _grid.Rows.Add(
                            MemberPageImpl.Str(o["name"]),
                            BenefitText(o),
                            MemberPageImpl.Fmt(MemberPageImpl.Num(o["discount"])),
                            MemberPageImpl.Fmt(MemberPageImpl.Num(o["memberCount"])));
                    }
                }
                _status.Text = "共 " + _rows.Count + " 个类别（双击行可编辑；会员正在使用的类别须先改类再删）";
            }
            catch (ApiClientException ex)
            {
                _status.Text = ex.Message;
            }
        }

        /// <summary>
        /// Member price wins over discount, and it counts only when useMemberPrice is a JSON
        /// boolean true. Otherwise a discount of 95 shows as Fmt(95) followed by 折. A discount of
        /// 0, 100 or any value outside that open range shows 无优惠.
        /// </summary>
        private static string BenefitText(JObject o)
        {
            JToken mp = o["useMemberPrice"];
            if (mp != null && mp.Type == JTokenType.Boolean && mp.Value<bool>()) return "会员价";
            double d = MemberPageImpl.Num(o["discount"]);
            if (d > 0 && d < 100) return MemberPageImpl.Fmt(d) + "折";
            return "无优惠";
        }

        private void Edit(JObject row)
        {
            // A null row opens the dialog in create mode. The using block disposes the dialog
            // after it closes.
            using (MemberCategoryEditForm f = new MemberCategoryEditForm(_api, row))
            {
                // Cancel or closing the dialog leaves the grid as it is.
                if (f.ShowDialog(this) == DialogResult.OK) LoadList();
            }
        }

        private void Delete()
        {
            JObject r = Current();
            if (r == null) { UiKit.Info(this, "请先选择类别", "提示"); return; }
            string name = MemberPageImpl.Str(r["name"]);
            double count = MemberPageImpl.Num(r["memberCount"]);
            string hint = "确定删除类别【" + name + "】？";
            // The count only adds a warning to the prompt. The request is still sent, and the
            // server decides whether the delete is allowed.
            if (count > 0)
            {
                hint += "\r\n当前有 " + MemberPageImpl.Fmt(count) + " 位会员使用该类别，须先改到其他类别（否则服务端拒绝删除）。";
            }
            if (!UiKit.Confirm(this, hint, "删除类别")) return;
            try
            {
                // The id is escaped because it becomes a path segment of the URL.
                ApiResult res = _api.Delete("/api/member/categories/" + Uri.EscapeDataString(MemberPageImpl.Str(r["id"])));
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
                LoadList();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }
    }

    /// <summary>会员类别编辑：提交到 /api/member/categories（带 id 时为更新）。</summary>
    internal class MemberCategoryEditForm : Form
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Null means the dialog creates a new category. Otherwise it holds the row being edited,
        /// and its id is sent back on save.
        /// </summary>
        private readonly JObject _editing;
        private readonly TextBox _name;
        private readonly TextBox _discount;
        private readonly CheckBox _memberPrice;

        public MemberCategoryEditForm(ApiClient api, JObject row)
        {
            _api = api;
            _editing = row;
            Text = row == null ? "新增类别" : "编辑类别";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(470, 260);
            BackColor = UiKit.Bg;

            Label l1 = UiKit.Label("类别名称 *");
            l1.Location = new Point(28, 26);
            _name = UiKit.Input(240);
            _name.Location = new Point(130, 22);
            _name.MaxLength = 20;

            Label l2 = UiKit.Label("折扣");
            l2.Location = new Point(28, 76);
            _discount = UiKit.Input(90);
            _discount.Location = new Point(130, 72);
            Label hint = UiKit.Label("1~100：95=95折，100=不打折", UiKit.FontSmall, UiKit.TextSub);
            hint.Location = new Point(232, 77);

            _memberPrice = new CheckBox { Text = "享受商品会员价（优先于折扣）", Location = new Point(130, 116), AutoSize = true, Font = UiKit.FontNormal };
            UiKit.StyleCheck(_memberPrice);

            Button ok = UiKit.PrimaryButton("保存", 120, 40);
            ok.Location = new Point(120, 175);
            ok.Click += (s, e) => Save();
            Button cancel = UiKit.Button("取消", 120, 40);
            cancel.Location = new Point(260, 175);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            Controls.AddRange(new Control[] { l1, _name, l2, _discount, hint, _memberPrice, ok, cancel });

            if (row != null)
            {
                _name.Text = MemberPageImpl.Str(row["name"]);
                _discount.Text = MemberPageImpl.Fmt(MemberPageImpl.Num(row["discount"]));
                JToken mp = row["useMemberPrice"];
                // Uses the same boolean-only test as BenefitText, so the checkbox matches the 会员价
                // text shown in the list.
                _memberPrice.Checked = (mp != null && mp.Type == JTokenType.Boolean && mp.Value<bool>());
            }
            else
            {
                // New categories default to 100, which means no discount.
                _discount.Text = "100";
            }
            UiKit.FitDialog(this);
        }

        private void Save()
        {
            string name = _name.Text.Trim();
            if (name.Length == 0) { UiKit.Info(this, "请输入类别名称", "提示"); return; }
            double d;
            // Invariant culture means "95.5" parses the same way under any system locale. Empty or
            // unparsable input falls back to 100 instead of being rejected.
            if (!double.TryParse(_discount.Text.Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out d)) d = 100;
            // Accepts values greater than 0 and up to 100. For example, 0 and 120 show the hint,
            // while 95 and 100 pass.
            if (d <= 0 || d > 100) { UiKit.Info(this, "折扣需在 1~100 之间（95=95折，100=不打折）", "提示"); return; }

            // The discount is rounded to two decimals, so 95.456 is sent as 95.46.
            JObject body = new JObject
            {
                ["name"] = name,
                ["discount"] = Math.Round(d, 2),
                ["useMemberPrice"] = _memberPrice.Checked,
            };
            // Creates and updates use the same POST endpoint, and the presence of id is what makes
            // the request an update. The cast to long drops any fractional part of the parsed
            // number.
            if (_editing != null) body["id"] = (long)MemberPageImpl.Num(_editing["id"]);
            try
            {
                ApiResult res = _api.Post("/api/member/categories", body);
                // On failure the dialog stays open with the user's input kept, so it can be
                // corrected and saved again.
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
                // Setting DialogResult closes the modal dialog, and the caller then reloads the
                // list.
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }
    }
}
