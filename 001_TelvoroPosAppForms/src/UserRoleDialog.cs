/*
 * Shows a dialog for switching one account's role. The username is fixed and displayed read-only,
 * and only the role drop-down is editable. The drop-down starts on the current role when it is
 * listed, and falls back to the first entry. Save posts the username and new role to the update
 * endpoint. Choosing the unchanged role closes with OK without any request.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 修改账号角色：账号本身只读显示，仅可切换角色。
    /// </summary>
    internal class UserRoleDialog : Form
    {
        private readonly ApiClient _api;
        private readonly string _username;
        /// <summary>
        /// This is compared in Save to skip the request when nothing changed.
        /// </summary>
        private readonly string _currentRole;
        private readonly ComboBox _role;

        public UserRoleDialog(ApiClient api, string username, string currentRole, List<string> roles)
        {
            _api = api;
            _username = username;
            _currentRole = currentRole;
            Text = "修改角色";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(430, 250);
            BackColor = UiKit.Bg;

            var lblUser = UiKit.Label("账号");
            lblUser.Location = new Point(28, 34);
            var user = UiKit.Label(username, UiKit.FontBold);
            user.Location = new Point(140, 33);

            var lblRole = UiKit.Label("新角色 *");
            lblRole.Location = new Point(28, 86);
            _role = new ComboBox
            {
                Location = new Point(140, 82),
                Width = 220,
                Font = UiKit.FontNormal,
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            foreach (var r in roles) _role.Items.Add(r);
            // If the current role is absent from the list, the first role is preselected. If the
            // list is empty, no index is set and Save reports that no role is chosen.
            int idx = _role.Items.IndexOf(currentRole);
            if (idx < 0 && _role.Items.Count > 0) idx = 0;
            if (idx >= 0) _role.SelectedIndex = idx;

            var hint = UiKit.Label("变更后该账号的在线会话将被吊销，需重新登录", UiKit.FontSmall, UiKit.TextSub);
            hint.Location = new Point(28, 128);

            var ok = UiKit.PrimaryButton("保存", 140, 40);
            ok.Location = new Point(65, 190);
            ok.Click += (s, e) => Save();
            var cancel = UiKit.Button("取消", 140, 40);
            cancel.Location = new Point(225, 190);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { lblUser, user, lblRole, _role, hint, ok, cancel });
            CancelButton = cancel;
            UiKit.FitDialog(this);
        }

        private void Save()
        {
            if (_role.SelectedItem == null) { UiKit.Error(this, "请选择角色", "错误"); return; }
            string role = (string)_role.SelectedItem;
            // Returning OK for an unchanged role lets the caller treat it as a completed save even
            // though no update was sent.
            if (role == _currentRole) { DialogResult = DialogResult.OK; return; }
            try
            {
                // Only the username and role are sent. Failure shows the server's message and
                // keeps the dialog open.
                var res = _api.Post("/api/user/update", new JObject
                {
                    ["username"] = _username,
                    ["role"] = role,
                });
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }
    }
}
