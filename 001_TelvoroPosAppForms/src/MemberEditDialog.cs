/*
 * Collects a new member's phone, name, category and an optional opening recharge, and creates the
 * member with one POST. The category list is fetched synchronously while the dialog is being
 * built, and the first item is a fixed "no category" entry that Save maps to an empty string. Save
 * checks locally only that the recharge amount parses, when recharge is ticked, and leaves every
 * other rule to the server. On success it keeps the trimmed phone in SavedPhone and closes with
 * OK, so the caller can find the new row.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>新增会员：POST /api/member（可同时充值）。</summary>
    internal class MemberEditDialog : Form
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Sent as createSource, so the server records where the member was created.
        /// </summary>
        private readonly string _source;
        private readonly TextBox _phone;
        private readonly TextBox _name;
        private readonly ComboBox _category;
        private readonly CheckBox _sync;
        private readonly TextBox _amount;
        private readonly ComboBox _payMethod;

        /// <summary>保存成功后的会员手机号。</summary>
        public string SavedPhone { get; private set; }

        /// <summary>phone 预填手机号；source 为建档来源「前台」/「后台」；member 不用（调用方都传 null）。</summary>
        public MemberEditDialog(ApiClient api, JObject member, string phone, string source)
        {
            _api = api;
            _source = source;
            Text = "新增会员";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 336);
            BackColor = UiKit.Bg;

            Label l1 = UiKit.Label("手机号 *", UiKit.FontNormal); l1.Location = new Point(28, 26);
            // A null phone becomes an empty field, which also decides where focus goes on Load.
            _phone = UiKit.Input(280, phone ?? ""); _phone.Location = new Point(112, 22);
            Label l2 = UiKit.Label("姓名", UiKit.FontNormal); l2.Location = new Point(28, 66);
            _name = UiKit.Input(280, ""); _name.Location = new Point(112, 62);
            Label l3 = UiKit.Label("会员类别", UiKit.FontNormal); l3.Location = new Point(28, 106);
            _category = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280, Location = new Point(112, 102), Font = UiKit.FontNormal };
            UiKit.StyleCombo(_category);
            // Makes a blocking network call inside the constructor, so the dialog appears only
            // after categories have loaded or failed.
            LoadCategories();

            _sync = new CheckBox { Text = "开卡同时充值", Location = new Point(112, 146), AutoSize = true, Font = UiKit.FontNormal };
            UiKit.StyleCheck(_sync);
            Label l4 = UiKit.Label("充值金额", UiKit.FontNormal); l4.Location = new Point(28, 186);
            _amount = UiKit.Input(120, ""); _amount.Location = new Point(112, 182);
            NumPadDialog.Hook(_amount, "充值金额", true);
            _payMethod = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140, Location = new Point(252, 182), Font = UiKit.FontNormal };
            _payMethod.Items.AddRange(new object[] { "现金", "拉卡拉" });
            _payMethod.SelectedIndex = 0;
            UiKit.StyleCombo(_payMethod);
            UiKit.BindEnable(_sync, _amount, _payMethod);

            Button ok = UiKit.WithGlyph(UiKit.PrimaryButton("保存", 150, 40), ButtonGlyph.Check);
            ok.Location = new Point(28, 266);
            ok.Click += (s, e) => Save();
            Button cancel = UiKit.WithGlyph(UiKit.Button("取消", 110, 40), ButtonGlyph.Cross);
            cancel.Location = new Point(196, 266);
            // Assigning DialogResult closes the modal dialog without saving.
            cancel.Click += (s, e) => DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] { l1, _phone, l2, _name, l3, _category, _sync, l4, _amount, _payMethod, ok, cancel });
            CancelButton = cancel;
            // With a prefilled phone the cursor starts on the name field; otherwise it starts on
            // the phone field.
            Load += (s, e) => { if (_phone.Text.Length == 0) _phone.Focus(); else _name.Focus(); };
            UiKit.FitDialog(this);
        }

        /// <summary>类别下拉：首项「无类别」，其余来自 /api/member/categories。</summary>
        private void LoadCategories()
        {
            _category.Items.Add("（无类别）");
            // Index 0 is always the placeholder, so Save treats SelectedIndex > 0 as a real
            // category.
            _category.SelectedIndex = 0;
            try
            {
                ApiResult r = _api.Get("/api/member/categories");
                // A failed call or non-array data leaves only the placeholder, just as a network
                // error does.
                if (!r.Ok || !(r.Data is JArray arr)) return;
                foreach (JToken c in arr)
                {
                    string n = MemberPageImpl.Str(c["name"]);
                    // Blank category names are left out, so they never become a selectable empty
                    // choice.
                    if (n.Length == 0) continue;
                    _category.Items.Add(n);
                }
            }
            catch (ApiClientException) { /* 读不到类别时只能选「无类别」 */ }
        }

        private void Save()
        {
            string phone = _phone.Text.Trim();
            string category = _category.SelectedIndex > 0 ? (string)_category.SelectedItem : "";
            // syncRecharge is always sent. rechargeAmount and payMethod are added only when
            // recharge is ticked.
            JObject body = new JObject
            {
                ["phone"] = phone, ["name"] = _name.Text.Trim(), ["category"] = category,
                ["createSource"] = _source, ["syncRecharge"] = _sync.Checked
            };
            if (_sync.Checked)
            {
                double amount;
                // Parsed with the invariant culture and no thousands separators: "12.5" parses,
                // while "12,5" and an empty field are rejected. A leading minus sign is accepted
                // here.
                if (!double.TryParse(_amount.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out amount))
                {
                    UiKit.Error(this, "请输入正确的充值金额", "错误");
                    return;
                }
                body["rechargeAmount"] = amount;
                // The display text itself is sent, so the value is either 现金 or 拉卡拉.
                body["payMethod"] = (string)_payMethod.SelectedItem;
            }
            try
            {
                // The server checks the phone format (1 followed by 10 digits), a recharge amount above 0 and reports duplicates.
                ApiResult r = _api.Post("/api/member", body);
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "保存失败", "错误"); return; }
                // The trimmed phone, as sent, so the caller's reselect matches the row the server
                // returns.
                SavedPhone = phone;
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }
    }
}
