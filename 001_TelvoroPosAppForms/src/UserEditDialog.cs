/*
 * Shows a dialog that collects a username, a password and one role chosen from a supplied list,
 * then posts them to create a user. Save validates the three inputs in order and stops at the
 * first failure. A failed response or a client exception is reported and keeps the dialog open,
 * and only a successful response closes it with OK.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 新增用户：用户名 + 密码 + 角色。
    /// </summary>
    internal class UserEditDialog : Form
    {
        private readonly ApiClient _api;
        private readonly TextBox _username;
        private readonly TextBox _password;
        private readonly ComboBox _role;

        /// <summary>
        /// The roles list fills the drop-down. It is iterated directly, so it must not be null.
        /// </summary>
        public UserEditDialog(ApiClient api, List<string> roles)
        {
            _api = api;
            Text = "新增用户";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(400, 250);
            BackColor = UiKit.Bg;

            var lblUser = UiKit.Label("用户名 *");
            lblUser.Location = new Point(28, 28);
            _username = UiKit.Input(200);
            _username.Location = new Point(120, 24);

            var lblPass = UiKit.Label("密码 *");
            lblPass.Location = new Point(28, 74);
            _password = UiKit.Input(200);
            _password.Location = new Point(120, 70);
            // The password field masks its input.
            _password.UseSystemPasswordChar = true;

            var lblRole = UiKit.Label("角色 *");
            lblRole.Location = new Point(28, 120);
            _role = new ComboBox
            {
                Location = new Point(120, 116),
                Width = 200,
                Font = UiKit.FontNormal,
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            foreach (var r in roles) _role.Items.Add(r);
            if (_role.Items.Count > 0)
            {
                // "收银员" is preselected when present, and otherwise the first role is. An empty
                // list leaves nothing selected, so Save refuses.
                int idx = _role.Items.IndexOf("收银员");
                _role.SelectedIndex = idx >= 0 ? idx : 0;
            }

            var ok = UiKit.PrimaryButton("保存", 120, 40);
            ok.Location = new Point(80, 180);
            ok.Click += (s, e) => Save();
            var cancel = UiKit.Button("取消", 120, 40);
            cancel.Location = new Point(220, 180);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { lblUser, _username, lblPass, _password, lblRole, _role, ok, cancel });
            CancelButton = cancel;
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// The username is trimmed but the password is not. A password of "12345" (length 5) is
        /// rejected, while "123456" passes.
        /// </summary>
        private void Save()
        {
            string username = _username.Text.Trim();
            if (username.Length == 0) { UiKit.Error(this, "用户名不能为空", "错误"); return; }
            if (_password.Text.Length < 6) { UiKit.Error(this, "密码至少 6 位", "错误"); return; }
            if (_role.SelectedItem == null) { UiKit.Error(this, "请选择角色", "错误"); return; }
            try
            {
                // The role is sent as the selected item's string, exactly as it appeared in the
                // list.
                var res = _api.Post("/api/user", new JObject
                {
                    ["username"] = username,
                    ["password"] = _password.Text,
                    ["role"] = (string)_role.SelectedItem,
                });
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }
    }
}
