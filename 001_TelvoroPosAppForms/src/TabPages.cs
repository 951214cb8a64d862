/*
 * Provides the settings-area dialogs and the user and role administration tab of the WinForms
 * client. LogScopeDialog shows fixed read-only text. PayMethodEditDialog validates a name, sort
 * value and enabled flag, and exposes them as properties only after OK. PasswordBox.Ask runs a
 * modal masked prompt. UsersTab fills two grids from the server through ApiClient and keeps each
 * row's JObject in its Tag. Every successful add, role change, status change or delete calls Load
 * again, and the role names Load gathers are the choices handed to the user dialogs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>操作日志记录范围说明</summary>
    internal class LogScopeDialog : Form
    {
        /// <summary>
        /// The lines are joined with \r\n because a multiline TextBox only breaks lines on CRLF.
        /// The text is display only, and nothing in this class applies the scope or the retention
        /// it describes.
        /// </summary>
        private const string TextBody =
            "【会记录】\r\n" +
            "· 登录 / 注销（含角色、来源 IP）\r\n" +
            "· 收银结账（单号、金额、支付方式）\r\n" +
            "· 销售退货 / 无单退货\r\n" +
            "· 交班关闭\r\n" +
            "· 商品：新增、修改、删除、导入\r\n" +
            "· 会员：注册、修改、充值、兑换、退款、导入、分类\r\n" +
            "· 采购收货（单条 / 批量）、盘点提交、采购退货\r\n" +
            "· 供货商档案、应付款支付\r\n" +
            "· 用户 / 角色 / 权限、系统设置、参数配置\r\n" +
            "· 备份 / 恢复、数据清理、载入演示数据\r\n" +
            "· 商品效期：登记 / 修改 / 报损 / 清除\r\n" +
            "\r\n" +
            "【不记录】\r\n" +
            "· 查询商品、查看报表、切换页面、点按钮\r\n" +
            "· 库存预警 / 库存流水 / 效期页面的日常浏览\r\n" +
            "· 打印小票、打印标签、导出表格\r\n" +
            "· 收银过程中的挂单 / 取单、单品改价与整单优惠\r\n" +
            "  （最终金额与支付方式会在「收银结账」里体现）\r\n" +
            "\r\n" +
            "【保留期限】\r\n" +
            "日志保留最近 90 天，系统每日首次写入前自动清理更早记录。";

        public LogScopeDialog()
        {
            Text = "操作日志记录范围";
            this.Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 520);
            this.BackColor = UiKit.Bg;

            var hint = UiKit.Label("下表说明哪些操作会出现在日志里；日常浏览、查询不记录，避免日志被刷满。", UiKit.FontSmall, UiKit.TextSub);
            // A MaximumSize height of 0 means no height limit, so only the width is capped at 480.
            hint.MaximumSize = new Size(480, 0);
            hint.Location = new Point(20, 14);

            // The box is read-only with a vertical scrollbar, so text longer than its fixed 404 px
            // height scrolls inside the box instead of growing the dialog.
            var body = new TextBox { Location = new Point(20, 44), Size = new Size(480, 404), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = UiKit.CardBg, Font = UiKit.FontNormal, Text = TextBody };

            var btnOk = UiKit.PrimaryButton("知道了", 100, 34);
            btnOk.Location = new Point(400, 466);
            btnOk.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { hint, body, btnOk });
            // With AcceptButton set, Enter closes the dialog as well as the button does.
            AcceptButton = btnOk;
        }
    }

    /// <summary>
    /// A null row opens the dialog in add mode with defaults, and a non-null row opens it in edit
    /// mode prefilled from that row.
    /// </summary>
    internal class PayMethodEditDialog : Form
    {
        /// <summary>
        /// These stay at their defaults (null, 0, false) unless Save passes validation, so callers
        /// should read them only when ShowDialog returns OK.
        /// </summary>
        public string MethodName { get; private set; }
        public int Sort { get; private set; }
        public bool MethodEnabled { get; private set; }

        public PayMethodEditDialog(JObject row)
        {
            var isAdd = row == null;
            Text = isAdd ? "新增支付方式" : "编辑支付方式";
            this.Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(380, 250);
            this.BackColor = UiKit.Bg;

            var lblName = UiKit.Label("名称 *（不超过 20 字）", UiKit.FontSmall);
            lblName.Location = new Point(24, 18);
            var name = UiKit.Input(300, isAdd ? "" : MemberPageImpl.Str(row["name"]));
            name.Location = new Point(24, 40);

            var lblSort = UiKit.Label("排序（越小越靠前）", UiKit.FontSmall);
            lblSort.Location = new Point(24, 82);
            var sort = UiKit.Input(120, isAdd ? "0" : MemberPageImpl.Str(row["sort"]));
            sort.Location = new Point(24, 104);
            // Letters and signs are blocked, so a minus cannot be typed, while control keys such
            // as Backspace still pass. Pasted text does not go through this filter, which is why
            // Save parses and range-checks the value again.
            sort.KeyPress += (s, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };

            // A new method starts enabled. An edited one takes its flag from EnabledOf.
            var enabled = new CheckBox { Text = "启用（收银台结算可选）", Location = new Point(24, 146), AutoSize = true, Font = UiKit.FontNormal, Checked = isAdd || EnabledOf(row) };

            var btnOk = UiKit.PrimaryButton("保存", 100, 36);
            btnOk.Location = new Point(70, 190);
            // The checks run in order: trimmed name not empty, at most 20 characters, then sort as
            // an integer from 0 to 9999. For example, name " 现金 " trims to length 2 and passes,
            // and sort "10000" fails the range. Each failure shows an error and returns without
            // setting DialogResult, so the dialog stays open.
            btnOk.Click += (s, e) =>
            {
                var n = name.Text.Trim();
                if (n.Length == 0) { UiKit.Error(this, "名称必填", "错误"); return; }
                if (n.Length > 20) { UiKit.Error(this, "名称不能超过 20 个字", "错误"); return; }
                int so;
                if (!int.TryParse(sort.Text.Trim(), out so) || so < 0 || so > 9999) { UiKit.Error(this, "排序请填 0-9999", "错误"); return; }
                MethodName = n;
                Sort = so;
                MethodEnabled = enabled.Checked;
                // Setting DialogResult on a modal form closes it, and the caller sees OK.
                DialogResult = DialogResult.OK;
            };
            var btnCancel = UiKit.Button("取消", 100, 36);
            btnCancel.Location = new Point(190, 190);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { lblName, name, lblSort, sort, enabled, btnOk, btnCancel });
            AcceptButton = btnOk;
            // Focus is set in Shown, once the form is visible.
            Shown += (s, e) => name.Focus();

            UiKit.FitDialog(this);
        }

        /// <summary>
        /// A missing or null "enabled" counts as enabled. A JSON boolean is used as is, and any
        /// other value is read as an integer where nonzero is true. For example, 0 gives false and
        /// 1 gives true.
        /// </summary>
        private static bool EnabledOf(JObject row)
        {
            var t = row == null ? null : row["enabled"];
            if (t == null || t.Type == JTokenType.Null) return true;
            return t.Type == JTokenType.Boolean ? t.Value<bool>() : t.Value<int>() != 0;
        }
    }

    internal static class PasswordBox
    {
        /// <summary>
        /// Builds a throwaway modal form and returns the typed text on OK. It returns null on
        /// Cancel, Esc, closing the window, or OK with an empty box, so callers treat null as
        /// "nothing to do".
        /// </summary>
        public static string Ask(IWin32Window owner, string title, string message)
        {
            using (var dlg = new Form())
            {
                dlg.Text = title;
                dlg.Font = UiKit.FontNormal;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ClientSize = new Size(360, 140);
                dlg.BackColor = UiKit.Bg;

                var lblText = UiKit.Label(message, UiKit.FontNormal);
                lblText.Location = new Point(20, 18);
                lblText.MaximumSize = new Size(320, 0);
                // UseSystemPasswordChar masks the input with the system password character.
                var input = new TextBox { Location = new Point(20, 52), Width = 320, Font = UiKit.FontNormal, UseSystemPasswordChar = true, BackColor = UiKit.CardBg };
                var btnOk = UiKit.PrimaryButton("确定", 100, 34);
                btnOk.Location = new Point(130, 96);
                btnOk.Click += (s, e) => { dlg.DialogResult = DialogResult.OK; };
                var btnCancel = UiKit.Button("取消", 90, 34);
                btnCancel.Location = new Point(240, 96);
                btnCancel.Click += (s, e) => { dlg.DialogResult = DialogResult.Cancel; };
                dlg.Controls.AddRange(new Control[] { lblText, input, btnOk, btnCancel });
                dlg.AcceptButton = btnOk;
                // CancelButton makes Esc return DialogResult.Cancel.
                dlg.CancelButton = btnCancel;
                UiKit.FitDialog(dlg);

                // The text is read here, inside the using block, before the form and its TextBox
                // are disposed.
                var result = dlg.ShowDialog(owner) == DialogResult.OK ? input.Text : null;
                // Only an exactly empty string turns into null. Text made only of spaces is not
                // trimmed and is returned unchanged.
                return result != null && result.Length == 0 ? null : result;
            }
        }
    }

    /// <summary>用户账号与角色权限</summary>
    internal class UsersTab : TabPage
    {
        private readonly ApiClient _api;
        private readonly Session _session;
        /// <summary>
        /// The two grids are shown side by side: users on the left and roles on the right.
        /// </summary>
        private readonly DataGridView _userGrid = new DataGridView();
        private readonly DataGridView _roleGrid = new DataGridView();
        /// <summary>
        /// _users and _roles hold the same JObjects as the grid rows' Tags. _roleNames lists the
        /// role names in server order for the user dialogs.
        /// </summary>
        private readonly List<JObject> _users = new List<JObject>();
        private readonly List<JObject> _roles = new List<JObject>();
        private readonly List<string> _roleNames = new List<string>();
        /// <summary>
        /// The status label shows the counts after a load, or the error message when a load fails.
        /// </summary>
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly Button _btnAddUser, _btnChangeRole, _btnToggle, _btnReset, _btnDeleteUser, _btnRefresh;
        private readonly Button _btnAddRole, _btnEditRole, _btnDeleteRole;

        public UsersTab(ApiClient api, Session session)
        {
            _api = api;
            _session = session;
            Text = "用户账号";
            BackColor = UiKit.Bg;

            var lblUsers = UiKit.Label("用户列表", UiKit.FontBold);
            lblUsers.Location = new Point(12, 10);
            _userGrid.Location = new Point(12, 36);
            _userGrid.Size = new Size(560, 360);
            UiKit.StyleGrid(_userGrid, "settings.users", true);
            _userGrid.Columns.Add("username", "用户名");
            _userGrid.Columns.Add("role", "角色");
            _userGrid.Columns.Add("status", "状态");
            _userGrid.Columns.Add("time", "创建时间");
            // FillWeight values are relative shares and take effect only when the grid's columns
            // fill its width.
            _userGrid.Columns["username"].FillWeight = 22;
            _userGrid.Columns["role"].FillWeight = 22;
            _userGrid.Columns["status"].FillWeight = 14;
            _userGrid.Columns["time"].FillWeight = 30;

            var lblRoles = UiKit.Label("角色权限", UiKit.FontBold);
            lblRoles.Location = new Point(590, 10);
            _roleGrid.Location = new Point(590, 36);
            _roleGrid.Size = new Size(320, 360);
            UiKit.StyleGrid(_roleGrid, "settings.roles", true);
            _roleGrid.Columns.Add("name", "角色");
            _roleGrid.Columns.Add("count", "权限数");
            _roleGrid.Columns.Add("builtIn", "内置");
            _roleGrid.Columns["name"].FillWeight = 40;
            _roleGrid.Columns["count"].FillWeight = 30;
            _roleGrid.Columns["builtIn"].FillWeight = 30;
            // Double-clicking a role row opens the permission editor. Header clicks come with
            // RowIndex -1 and are ignored.
            _roleGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditRole(); };

            _btnAddUser = UiKit.PrimaryButton("新增用户", 88, 30);
            _btnAddUser.Click += (s, e) => AddUser();
            _btnChangeRole = UiKit.Button("修改角色", 88, 30);
            _btnChangeRole.Click += (s, e) => ChangeRole();
            _btnToggle = UiKit.Button("启用停用", 88, 30);
            _btnToggle.Click += (s, e) => ToggleStatus();
            _btnReset = UiKit.Button("重置密码", 88, 30);
            _btnReset.Click += (s, e) => ResetPassword();
            _btnDeleteUser = UiKit.DangerOutlineButton("删除用户", 88, 30);
            _btnDeleteUser.Click += (s, e) => DeleteUser();
            _btnRefresh = UiKit.Button("刷新", 88, 30);
            _btnRefresh.Click += (s, e) => Load();

            _btnAddRole = UiKit.PrimaryButton("新增角色", 88, 30);
            _btnAddRole.Click += (s, e) => AddRole();
            _btnEditRole = UiKit.Button("编辑权限", 88, 30);
            _btnEditRole.Click += (s, e) => EditRole();
            _btnDeleteRole = UiKit.DangerOutlineButton("删除角色", 88, 30);
            _btnDeleteRole.Click += (s, e) => DeleteRole();

            _status.MaximumSize = new Size(560, 0);
            Controls.AddRange(new Control[] { lblUsers, _userGrid, lblRoles, _roleGrid,
                _btnAddUser, _btnChangeRole, _btnToggle, _btnReset, _btnDeleteUser, _btnRefresh,
                _btnAddRole, _btnEditRole, _btnDeleteRole, _status });

            // Recomputes the layout from ClientSize: the user grid is anchored left, the role grid
            // right. Where Dpi returns its argument, a 1000×600 client gives gridH = 600-132 =
            // 468, avail = 1000-24-18 = 958, userW = min(560, 958-320) = 560, roleW = min(320,
            // 958-560) = 320 and roleX = 1000-12-320 = 668. At width 700, avail = 658 and userW
            // shrinks to 338, while roleW stays at 320 and roleX becomes 368.
            Action relayout = () =>
            {
                int pad = UiKit.Dpi(12);
                int gridH = Math.Max(UiKit.Dpi(160), ClientSize.Height - UiKit.Dpi(132));
                int gap = UiKit.Dpi(18);
                int avail = Math.Max(UiKit.Dpi(480), ClientSize.Width - pad * 2 - gap);
                int userW = Math.Min(UiKit.Dpi(560), Math.Max(UiKit.Dpi(280), avail - UiKit.Dpi(320)));
                int roleW = Math.Min(UiKit.Dpi(320), Math.Max(UiKit.Dpi(240), avail - userW));
                int roleX = ClientSize.Width - pad - roleW;
                _userGrid.Location = new Point(pad, UiKit.Dpi(36));
                _userGrid.Size = new Size(userW, gridH);
                lblRoles.Location = new Point(roleX, UiKit.Dpi(10));
                _roleGrid.Location = new Point(roleX, UiKit.Dpi(36));
                _roleGrid.Size = new Size(roleW, gridH);
                // Buttons sit 66 px above the bottom, 94 px apart (88 wide plus a 6 gap). The
                // status line sits just above them, at 90 px.
                int rowY = ClientSize.Height - UiKit.Dpi(66);
                _btnAddUser.Location = new Point(UiKit.Dpi(12), rowY);
                _btnChangeRole.Location = new Point(UiKit.Dpi(106), rowY);
                _btnToggle.Location = new Point(UiKit.Dpi(200), rowY);
                _btnReset.Location = new Point(UiKit.Dpi(294), rowY);
                _btnDeleteUser.Location = new Point(UiKit.Dpi(388), rowY);
                _btnRefresh.Location = new Point(UiKit.Dpi(482), rowY);
                _btnAddRole.Location = new Point(roleX, rowY);
                _btnEditRole.Location = new Point(roleX + UiKit.Dpi(94), rowY);
                _btnDeleteRole.Location = new Point(roleX + UiKit.Dpi(188), rowY);
                _status.Location = new Point(UiKit.Dpi(12), ClientSize.Height - UiKit.Dpi(90));
            };
            Resize += (s, e) => relayout();
            // Runs once right away so the layout matches the initial size, then again on every
            // Resize.
            relayout();

            // Data loads the first time the tab is entered. If the user list is still empty, for
            // instance after a failed request, each later entry tries again.
            Enter += (s, e) => { if (_users.Count == 0) Load(); };
        }

        /// <summary>
        /// Fetches users first, then roles. If the user request is not Ok, the message goes to the
        /// status line and both grids keep their old contents. A failed role request still clears
        /// the role grid and lists, and the status then reports 0 roles. An ApiClientException from
        /// the role call leaves the previous role data in place, because the clears come after that
        /// call.
        /// </summary>
        private void Load()
        {
            try
            {
                var u = _api.Get("/api/user/list");
                if (!u.Ok) { _status.Text = u.Message; return; }
                _users.Clear();
                _userGrid.Rows.Clear();
                var users = u.Data as JArray;
                if (users != null)
                {
                    foreach (JObject it in users)
                    {
                        _users.Add(it);
                        // A status greater than 0 shows as enabled. Zero, a negative value or a
                        // missing status shows as disabled.
                        int rowIdx = _userGrid.Rows.Add(MemberPageImpl.Str(it["username"]), MemberPageImpl.Str(it["role"]),
                            MemberPageImpl.Num(it["status"]) > 0 ? "启用" : "停用", MemberPageImpl.Str(it["createTime"]));
                        _userGrid.Rows[rowIdx].Tag = it;
                    }
                }
                var r = _api.Get("/api/role/list");
                _roles.Clear();
                _roleNames.Clear();
                _roleGrid.Rows.Clear();
                if (r.Ok)
                {
                    var roles = r.Data as JArray;
                    if (roles != null)
                    {
                        foreach (JObject it in roles)
                        {
                            _roles.Add(it);
                            _roleNames.Add(MemberPageImpl.Str(it["name"]));
                            // The permission count is the length of the "perms" array, or 0 when
                            // it is missing or not an array.
                            int cnt = it["perms"] is JArray arr ? arr.Count : 0;
                            int rowIdx = _roleGrid.Rows.Add(MemberPageImpl.Str(it["name"]), cnt, IsBuiltIn(it) ? "是" : "");
                            _roleGrid.Rows[rowIdx].Tag = it;
                        }
                    }
                }
                _status.Text = "用户 " + _users.Count + " 名 · 角色 " + _roles.Count + " 个";
            }
            catch (ApiClientException ex) { _status.Text = ex.Message; }
        }

        /// <summary>
        /// Only a JSON boolean true counts as built-in. A string "true" or the number 1 does not.
        /// </summary>
        private static bool IsBuiltIn(JObject role)
        {
            return role["builtIn"] != null && role["builtIn"].Type == JTokenType.Boolean && (bool)role["builtIn"];
        }

        private JObject CurrentUser()
        {
            // Reads the user object that Load stored in the row's Tag, so sorting the grid rows
            // still acts on the account shown in the selected row.
            return _userGrid.CurrentRow == null ? null : _userGrid.CurrentRow.Tag as JObject;
        }

        private JObject CurrentRole()
        {
            // Same as CurrentUser, with the role object stored in the _roleGrid row's Tag.
            return _roleGrid.CurrentRow == null ? null : _roleGrid.CurrentRow.Tag as JObject;
        }

        /// <summary>
        /// The dialog receives the role names from the last Load, and the grids reload only when it
        /// returns OK.
        /// </summary>
        private void AddUser()
        {
            using (var dlg = new UserEditDialog(_api, _roleNames))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) Load();
            }
        }

        /// <summary>
        /// The check against the session user uses ordinal, case-sensitive string equality on the
        /// username.
        /// </summary>
        private void ChangeRole()
        {
            var it = CurrentUser();
            if (it == null) { UiKit.Info(this, "请先选择用户", "提示"); return; }
            string name = MemberPageImpl.Str(it["username"]);
            if (name == _session.Username) { UiKit.Info(this, "不能修改自己的角色，请由其他管理员操作", "提示"); return; }
            using (var dlg = new UserRoleDialog(_api, name, MemberPageImpl.Str(it["role"]), _roleNames))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) Load();
            }
        }

        /// <summary>
        /// Flips status between 1 and 0. Disabling asks for confirmation and is refused for the
        /// logged-in account. Enabling needs no confirmation, even for one's own account.
        /// </summary>
        private void ToggleStatus()
        {
            var it = CurrentUser();
            if (it == null) { UiKit.Info(this, "请先选择用户", "提示"); return; }
            string name = MemberPageImpl.Str(it["username"]);
            bool enabled = MemberPageImpl.Num(it["status"]) > 0;
            if (enabled && name == _session.Username) { UiKit.Info(this, "不能停用自己的账号", "提示"); return; }
            if (enabled && !UiKit.Confirm(this, "确定停用账号「" + name + "」？", "确认")) return;
            try
            {
                var r = _api.Post("/api/user/status", new JObject { ["username"] = name, ["status"] = enabled ? 0 : 1 });
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                Load();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        private void ResetPassword()
        {
            var it = CurrentUser();
            if (it == null) { UiKit.Info(this, "请先选择用户", "提示"); return; }
            string name = MemberPageImpl.Str(it["username"]);
            // A null result means the prompt was cancelled or left empty, so nothing is sent.
            string pass = PasswordBox.Ask(this, "重置密码", "为「" + name + "」设置新密码（至少 6 位）：");
            if (pass == null) return;
            // The length is counted in string characters, so "12345" fails and "123456" passes.
            if (pass.Length < 6) { UiKit.Error(this, "密码至少 6 位", "错误"); return; }
            try
            {
                var r = _api.Post("/api/user/reset-password", new JObject { ["username"] = name, ["newPassword"] = pass });
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                // No reload follows, because the user grid shows nothing that changes when a
                // password changes.
                UiKit.Info(this, "密码已重置", "提示");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Deleting refuses the logged-in account and always asks for confirmation first, because
        /// the deletion cannot be undone.
        /// </summary>
        private void DeleteUser()
        {
            var it = CurrentUser();
            if (it == null) { UiKit.Info(this, "请先选择用户", "提示"); return; }
            string name = MemberPageImpl.Str(it["username"]);
            if (name == _session.Username) { UiKit.Info(this, "不能删除自己的账号", "提示"); return; }
            if (!UiKit.Confirm(this, "确定删除账号「" + name + "」？删除后不可恢复。", "确认")) return;
            try
            {
                var r = _api.Post("/api/user/delete", new JObject { ["username"] = name });
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                Load();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        private void AddRole()
        {
            // Passes null for both the role name and the permissions, unlike EditRole, which
            // passes the selected role's values.
            using (var dlg = new RoleEditDialog(_api, null, null))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) Load();
            }
        }

        private void EditRole()
        {
            var it = CurrentRole();
            if (it == null) { UiKit.Info(this, "请先选择角色", "提示"); return; }
            // Built-in roles are blocked here and in DeleteRole, before any dialog or request.
            if (IsBuiltIn(it)) { UiKit.Info(this, "内置角色不可修改", "提示"); return; }
            var perms = new List<string>();
            var arr = it["perms"] as JArray;
            // The permission tokens are copied into a new list of strings, so the dialog does not
            // work on the JArray held in the row's Tag.
            if (arr != null) foreach (JToken t in arr) perms.Add((string)t);
            using (var dlg = new RoleEditDialog(_api, MemberPageImpl.Str(it["name"]), perms))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK) Load();
            }
        }

        private void DeleteRole()
        {
            var it = CurrentRole();
            if (it == null) { UiKit.Info(this, "请先选择角色", "提示"); return; }
            if (IsBuiltIn(it)) { UiKit.Info(this, "内置角色不可删除", "提示"); return; }
            string name = MemberPageImpl.Str(it["name"]);
            if (!UiKit.Confirm(this, "确定删除角色「" + name + "」？删除后不可恢复。", "确认")) return;
            try
            {
                // The role name goes into the URL path, so it is percent-encoded. For example, a
                // space becomes %20 and Chinese characters become their UTF-8 %XX bytes.
                var r = _api.Delete("/api/role/" + Uri.EscapeDataString(name));
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                Load();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }
    }
}
