/*
 * Fetches a member by phone and shows their details, then lets the cashier bind that member,
 * switch member, recharge, exchange points for goods, or check out as the member; the file also
 * holds the exchange dialog and a picker for several members who share one phone. MemberInfoDialog
 * loads the member on Load through RefreshInfo and caches display strings in fields, and its
 * owner-drawn panels paint from those strings once invalidated. Recharge and exchange open child
 * dialogs, then reload the member and call onChanged. Results reach the caller through
 * DialogResult and the SwitchRequested and CheckoutRequested flags, and binding also passes the
 * loaded JObject to onBind.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>会员信息弹框：显示姓名/余额/积分，可确定绑定或取消。</summary>
    internal class MemberInfoDialog : Form
    {
        private readonly ApiClient _api;
        private readonly string _phone;
        private readonly bool _isBound;
        private readonly Action<JObject> _onBind;   // 绑定或更换会员
        private readonly Action _onChanged;         // 余额/积分有变化（充值/兑换）
        /// <summary>
        /// Stays null until a successful load returns a JObject; Bind and CheckoutNow refuse to act
        /// while it is null.
        /// </summary>
        private JObject _member;
        private readonly Panel _headerPanel;
        private readonly Panel _statPanel;
        private readonly Label _info;
        /// <summary>
        /// These four strings are what the paint handlers draw, so they show placeholders until
        /// RefreshInfo replaces them and invalidates the panels.
        /// </summary>
        private string _headerName = "读取中…";
        private string _avatarChar = "会";
        private string _balanceText = "—";
        private string _pointsText = "—";

        /// <summary>是否提供「会员结账」按钮。</summary>
        private readonly bool _canCheckout;

        /// <summary>
        /// Set just before Close, so the caller must read it after the dialog returns, because
        /// DialogResult is not OK on that path.
        /// </summary>
        public bool SwitchRequested { get; private set; }   // 请求更换会员
        public bool CheckoutRequested { get; private set; } // 请求使用当前会员结账

        // isBound=true 表示已绑定：按钮改为「更换会员」+「关闭」
        // canCheckout=false 时不提供「会员结账」按钮
        public MemberInfoDialog(ApiClient api, string phone, bool isBound, bool canRecharge,
                                bool canExchange, bool canCheckout, Action<JObject> onBind, Action onChanged)
        {
            _api = api; _phone = phone; _isBound = isBound; _canCheckout = canCheckout; _onBind = onBind; _onChanged = onChanged;
            Text = "会员信息"; Font = UiKit.FontNormal; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(460, 424); BackColor = UiKit.Bg;

            _headerPanel = new Panel { Location = new Point(20, 16), Size = new Size(420, 92), BackColor = Color.Transparent };
            _headerPanel.Paint += (s, e) => PaintHeader(e.Graphics);
            _statPanel = new Panel { Location = new Point(20, 120), Size = new Size(420, 84), BackColor = Color.Transparent };
            _statPanel.Paint += (s, e) => PaintStats(e.Graphics);
            _info = UiKit.Label("读取中…", UiKit.FontSmall, UiKit.TextSub);
            _info.Location = new Point(20, 216);
            _info.MaximumSize = new Size(414, 0);

            var rechBtn = UiKit.PrimaryButton("充值", 200, 52);
            rechBtn.Visible = canRecharge;
            // The button is positioned and wired only when visible; the exchange button moves to
            // the left slot when there is no recharge button.
            if (canRecharge) { rechBtn.Location = new Point(20, 292); rechBtn.Click += (s, e) => Recharge(); }
            var excBtn = UiKit.Button("积分换物", 200, 52);
            excBtn.Visible = canExchange;
            if (canExchange) { excBtn.Location = new Point(canRecharge ? 240 : 20, 292); excBtn.Click += (s, e) => Exchange(); }

            // 会员结账按钮：canCheckout=true 时显示
            var checkoutBtn = UiKit.PrimaryButton("会员结账", 420, 52, UiKit.F(15, FontStyle.Bold));
            // The checkout button is always wired and positioned below, even when hidden.
            checkoutBtn.Visible = _canCheckout;
            checkoutBtn.Click += (s, e) => CheckoutNow();

            Button primary;
            if (_isBound)
            {
                primary = UiKit.Button("更换会员", 200, 48);
                primary.Click += (s, e) => { SwitchRequested = true; Close(); };
            }
            else
            {
                // When checkout is offered, the checkout button takes the primary style and 确定
                // drops to a plain button.
                primary = _canCheckout ? UiKit.Button("确定", 200, 48) : UiKit.PrimaryButton("确定", 200, 48);
                primary.Click += (s, e) => Bind();
            }
            // The action row starts at 292, or at 356 when a recharge/exchange row takes 292; the
            // checkout row adds 64 more. Example: recharge plus checkout puts checkout at 356, the
            // 确定/取消 row at 420 and the height at 488. With neither and no checkout, that row sits
            // at 292 in a 360-high dialog. With one of them but no checkout, the height stays at
            // 424.
            var acts = canRecharge || canExchange ? 356 : 292;
            var ok = acts + (_canCheckout ? 64 : 0);
            checkoutBtn.Location = new Point(20, acts);
            primary.Location = new Point(20, ok);
            if (canRecharge || canExchange)
            {
                if (_canCheckout) ClientSize = new Size(460, 488);
            }
            else ClientSize = new Size(460, _canCheckout ? 424 : 360);

            var cancel = UiKit.Button(_isBound ? "关闭" : "取消", 200, 48);
            cancel.Location = new Point(240, ok);
            cancel.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { _headerPanel, _statPanel, _info, rechBtn, excBtn, checkoutBtn, primary, cancel });
            CancelButton = cancel;
            // Only an unbound dialog treats Enter as confirm; a bound dialog has no accept button.
            if (!_isBound) AcceptButton = primary;

            Load += (s, e) =>
            {
                // Loading happens in Load, not in the constructor, so the form's handle and
                // controls exist before the labels and panels are updated.
                RefreshInfo();
                if (!_isBound && primary.CanFocus) primary.Focus();
            };
            UiKit.FitDialog(this);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter is consumed here in every case: unbound it runs Bind as 确定 does, and bound it
            // does nothing, so Enter never reaches a focused button.
            if ((keyData & Keys.KeyCode) == Keys.Return) { if (!_isBound) Bind(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void RefreshInfo()
        {
            try
            {
                var r = _api.Get("/api/member/" + Uri.EscapeDataString(_phone));
                // On failure the cached name, balance and points keep their earlier values and
                // only the info line shows the message.
                if (!r.Ok) { _info.Text = "会员资料读取失败：" + r.Message; return; }
                _member = r.Data as JObject;
                // A successful reply whose data is not an object clears _member and leaves the
                // text as it was.
                if (_member == null) return;

                var name = MemberPageImpl.Str(_member["name"]);
                _headerName = name.Length == 0 ? "会员" : name;
                // Safe because _headerName is never empty; a blank name falls back to 会员.
                _avatarChar = _headerName.Substring(0, 1);
                _balanceText = MemberPageImpl.F2(MemberPageImpl.Num(_member["balance"]));
                _pointsText = MemberPageImpl.Fmt(MemberPageImpl.Num(_member["points"]));

                var cat = MemberPageImpl.Str(_member["category"]);
                _info.Text =
                    "类别：" + (cat.Length == 0 ? "（无类别）" : cat + BenefitText()) + "\r\n" +
                    "注册时间：" + MemberPageImpl.Str(_member["createTime"]);
                // The panels are painted from the cached strings, so they must be invalidated to
                // show the new values.
                _headerPanel.Invalidate();
                _statPanel.Invalidate();
            }
            catch (ApiClientException ex) { _info.Text = ex.Message; }
        }

        private string BenefitText()
        {
            // The member-price flag is honoured only when it is a real JSON boolean true. It wins
            // over any discount.
            var useMp = _member["categoryUseMemberPrice"] != null && _member["categoryUseMemberPrice"].Type == JTokenType.Boolean
                        && (bool)_member["categoryUseMemberPrice"];
            var disc = MemberPageImpl.Num(_member["categoryDiscount"]);
            if (useMp) return "（享受商品会员价）";
            // A discount counts only strictly between 0 and 100; e.g. 85 shows as (85折), while 0,
            // 100 or a missing value shows 原价.
            if (disc > 0 && disc < 100) return "（" + MemberPageImpl.Fmt(disc) + "折）";
            return "（原价）";
        }

        private void PaintHeader(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is one pixel smaller than the panel so the border stroke stays inside
            // the painted area.
            using (var path = UiKit.RoundedRect(new Rectangle(0, 0, _headerPanel.Width - 1, _headerPanel.Height - 1), UiKit.Dpi(12)))
            {
                using (var fill = new SolidBrush(UiKit.PrimaryLight)) g.FillPath(fill, path);
                using (var border = new Pen(UiKit.Primary)) g.DrawPath(border, path);
            }

            var avatarRect = new Rectangle(UiKit.Dpi(16), UiKit.Dpi(18), UiKit.Dpi(56), UiKit.Dpi(56));
            using (var avatar = new SolidBrush(UiKit.Primary)) g.FillEllipse(avatar, avatarRect);
            TextRenderer.DrawText(g, _avatarChar, UiKit.FontTitle, avatarRect, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            TextRenderer.DrawText(g, _headerName, UiKit.FontTitle, new Point(UiKit.Dpi(88), UiKit.Dpi(26)), UiKit.TextMain);
            TextRenderer.DrawText(g, _phone, UiKit.FontSmall, new Point(UiKit.Dpi(88), UiKit.Dpi(60)), UiKit.TextSub);

            var badgeText = _isBound ? "已绑定结算" : "未绑定";
            var badgeColor = _isBound ? UiKit.Success : UiKit.TextHint;
            var badgeTextSize = TextRenderer.MeasureText(badgeText, UiKit.FontSmall);
            // The badge is right-aligned: its width is the measured text plus 22, and its left
            // edge sits that width plus 16 in from the panel's right edge.
            var badge = new Rectangle(_headerPanel.Width - UiKit.Dpi(16) - badgeTextSize.Width - UiKit.Dpi(22),
                                      UiKit.Dpi(32), badgeTextSize.Width + UiKit.Dpi(22), UiKit.Dpi(28));
            using (var path = UiKit.RoundedRect(badge, UiKit.Dpi(14)))
            {
                using (var fill = new SolidBrush(UiKit.CardBg)) g.FillPath(fill, path);
                using (var border = new Pen(badgeColor)) g.DrawPath(border, path);
            }
            TextRenderer.DrawText(g, badgeText, UiKit.FontSmall, badge, badgeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        private void PaintStats(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Two 202-wide stat cards side by side, the second starting at 218, which leaves a 16
            // gap.
            PaintStat(g, new Rectangle(0, 0, UiKit.Dpi(202), UiKit.Dpi(84)), "余额（元）", _balanceText, UiKit.Danger);
            PaintStat(g, new Rectangle(UiKit.Dpi(218), 0, UiKit.Dpi(202), UiKit.Dpi(84)), "积分", _pointsText, UiKit.Violet);
        }

        private static void PaintStat(Graphics g, Rectangle r, string caption, string value, Color valueColor)
        {
            using (var path = UiKit.RoundedRect(new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1), UiKit.Dpi(10)))
            {
                using (var fill = new SolidBrush(UiKit.CardBg)) g.FillPath(fill, path);
                using (var border = new Pen(UiKit.BtnBorder)) g.DrawPath(border, path);
            }
            TextRenderer.DrawText(g, caption, UiKit.FontSmall, new Point(r.X + UiKit.Dpi(16), r.Y + UiKit.Dpi(12)), UiKit.TextSub);
            TextRenderer.DrawText(g, value, UiKit.FontMoney, new Point(r.X + UiKit.Dpi(16), r.Y + UiKit.Dpi(34)), valueColor);
        }

        private void Recharge()
        {
            using (var dlg = new MemberMoneyDialog(_api, _phone, recharge: true))
            {
                // A cancelled recharge changes nothing, and the caller is not told.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                MemberPageImpl.ShowMoneyResult(this, dlg);
                RefreshInfo();
                // After a recharge the balance is reloaded here, and onChanged lets the owner
                // refresh its own view.
                if (_onChanged != null) _onChanged();
            }
        }

        private void Exchange()
        {
            using (var dlg = new ExchangeDialog(_api, _phone))
            {
                // No result message is shown here, unlike Recharge; ExchangeDialog shows its own
                // success box.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    RefreshInfo();
                    if (_onChanged != null) _onChanged();
                }
            }
        }

        /// <summary>用当前会员结算：已绑定则直接采用，未绑定则先绑定。</summary>
        private void CheckoutNow()
        {
            // Nothing is flagged unless the member has loaded, so the caller never sees
            // CheckoutRequested without a member.
            if (_member == null) { UiKit.Error(this, "会员资料未就绪，请稍后重试"); return; }
            CheckoutRequested = true; // 让调用方把当前会员带进结账
            if (_isBound) { DialogResult = DialogResult.OK; return; } // 已绑定的会员直接采用
            // Bind both calls onBind and sets DialogResult, so an unbound member is bound before
            // the caller starts checkout.
            Bind(); // 未绑定时按「确定」动作绑定（内部会置 DialogResult）
        }

        private void Bind()
        {
            if (_member == null) { UiKit.Error(this, "会员资料未就绪，请稍后重试"); return; }
            // onBind is optional; the dialog still closes with OK without it.
            if (_onBind != null) _onBind(_member);
            DialogResult = DialogResult.OK;
        }
    }

    /// <summary>积分换物：选择可兑换商品，确认后提交兑换。</summary>
    internal class ExchangeDialog : Form
    {
        private readonly ApiClient _api;
        private readonly string _phone;
        /// <summary>
        /// Each row's Tag holds the item's barcode, and Submit sends that barcode to the server.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _title;
        private readonly Button _ok;
        private readonly Panel _headPanel;
        private string _pointsText = "—";

        public ExchangeDialog(ApiClient api, string phone)
        {
            _api = api; _phone = phone;
            Text = "积分换物"; Font = UiKit.FontNormal; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(560, 464); BackColor = UiKit.Bg;

            _headPanel = new Panel { Location = new Point(24, 16), Size = new Size(512, 64), BackColor = Color.Transparent };
            _headPanel.Paint += (s, e) => PaintHead(e.Graphics);
            _title = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _title.Location = new Point(24, 88);
            _grid.Location = new Point(24, 112); _grid.Size = new Size(512, 272);
            UiKit.StyleGrid(_grid, "pos.exchange", true);
            _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.RowTemplate.Height = UiKit.Dpi(42); _grid.ColumnHeadersHeight = UiKit.Dpi(38);
            _grid.Columns.Add("name", "品名"); _grid.Columns.Add("points", "所需积分"); _grid.Columns.Add("stock", "库存");
            _grid.Columns["name"].FillWeight = 52; _grid.Columns["points"].FillWeight = 24; _grid.Columns["stock"].FillWeight = 24;
            _grid.Columns["points"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns["stock"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            _ok = UiKit.PrimaryButton("确认兑换", 150, 48);
            _ok.Location = new Point(180, 400);
            _ok.Click += (s, e) => Submit();
            var cancel = UiKit.Button("取消", 120, 48);
            cancel.Location = new Point(346, 400);
            cancel.Click += (s, e) => DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] { _headPanel, _title, _grid, _ok, cancel });
            CancelButton = cancel;
            Load += (s, e) => LoadAll();
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// The two requests run in separate try blocks, so a failed points lookup silently leaves —
        /// in the header while the item list still loads.
        /// </summary>
        private void LoadAll()
        {
            try
            {
                var m = _api.Get("/api/member/" + Uri.EscapeDataString(_phone));
                if (m.Ok)
                {
                    var o = m.Data as JObject;
                    if (o != null)
                    {
                        _pointsText = MemberPageImpl.Fmt(MemberPageImpl.Num(o["points"]));
                        _headPanel.Invalidate();
                    }
                }
            }
            catch (ApiClientException) { }

            try
            {
                var r = _api.Get("/api/member/exchange-list");
                // The grid is cleared before filling, so a failed or non-array reply leaves it
                // empty and the empty-list message below appears.
                _grid.Rows.Clear();
                if (r.Ok && r.Data is JArray arr)
                {
                    foreach (var it in arr)
                    {
                        var i = _grid.Rows.Add(MemberPageImpl.Str(it["name"]),
                                               MemberPageImpl.Fmt(MemberPageImpl.Num(it["points"])),
                                               MemberPageImpl.Fmt(MemberPageImpl.Num(it["stockQty"])));
                        _grid.Rows[i].Tag = MemberPageImpl.Str(it["barcode"]);
                    }
                }
                if (_grid.Rows.Count == 0)
                {
                    // With no items the confirm button stays disabled, so Submit cannot run.
                    _ok.Enabled = false;
                    _title.Text = "暂无可兑换商品：请先在会员管理的兑换规则中配置";
                }
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        private void PaintHead(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = UiKit.RoundedRect(new Rectangle(0, 0, _headPanel.Width - 1, _headPanel.Height - 1), UiKit.Dpi(12)))
            {
                using (var fill = new SolidBrush(UiKit.PrimaryLight)) g.FillPath(fill, path);
                using (var border = new Pen(UiKit.Primary)) g.DrawPath(border, path);
            }
            TextRenderer.DrawText(g, "当前积分", UiKit.FontSmall, new Point(UiKit.Dpi(18), UiKit.Dpi(8)), UiKit.TextSub);
            TextRenderer.DrawText(g, _pointsText, UiKit.FontTitle, new Point(UiKit.Dpi(18), UiKit.Dpi(26)), UiKit.Violet);
            var phoneSize = TextRenderer.MeasureText(_phone, UiKit.FontSmall);
            TextRenderer.DrawText(g, _phone, UiKit.FontSmall, new Point(_headPanel.Width - UiKit.Dpi(18) - phoneSize.Width, UiKit.Dpi(24)), UiKit.TextSub);
        }

        private void Submit()
        {
            if (_grid.SelectedRows.Count == 0) { UiKit.Error(this, "请先选择要兑换的商品"); return; }
            // Selection is single, full-row, so the first selected row is the only one.
            var barcode = _grid.SelectedRows[0].Tag as string;
            var req = new JObject { ["phone"] = _phone, ["barcode"] = barcode };
            // The button is disabled during the request so a second click cannot submit twice;
            // finally re-enables it on every path.
            _ok.Enabled = false;
            try
            {
                var r = _api.Post("/api/member/exchange", req);
                if (!r.Ok) { UiKit.Error(this, r.Message); return; }
                // Only the success path reads the reply; it shows the item name and the points
                // left, then closes with OK so the caller reloads the member.
                var d = r.Data as JObject;
                UiKit.Info(this, "兑换成功：" + MemberPageImpl.Str(d["goodsName"]) +
                                 "\r\n剩余积分 " + MemberPageImpl.Fmt(MemberPageImpl.Num(d["memberPoints"])), "兑换成功");
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
            finally { _ok.Enabled = true; }
        }
    }

    /// <summary>
    /// 会员手机号查重命中多人时弹出：表格罗列所有同手机号的会员（姓名/类别/积分/余额），
    /// 让用户选中一位再确定绑定。
    /// </summary>
    internal class MemberPickListDialog : Form
    {
        /// <summary>用户选中的会员手机号（确定时有值）。</summary>
        public string SelectedPhone { get; private set; }

        /// <summary>数据由调用方直接传入。</summary>
        public MemberPickListDialog(System.Collections.Generic.List<JObject> members, string keyword)
        {
            Text = "选择会员"; Font = UiKit.FontNormal; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(780, 540); BackColor = UiKit.Bg;

            // The hint reports how many members were passed in; the grid lists them in the same
            // order.
            var hint = UiKit.Label("「" + keyword + "」命中 " + members.Count + " 位会员：点选后按「选择」（双击行直接选择）", UiKit.FontBold);
            hint.AutoSize = false;
            hint.Location = new Point(16, 12);
            hint.Size = new Size(748, 24);
            var grid = new DataGridView { Location = new Point(16, 42), Size = new Size(748, 432) };
            UiKit.StyleGrid(grid, "pos.member.pick", true);
            grid.Columns.Add("phone", "手机号");
            grid.Columns.Add("name", "姓名");
            grid.Columns.Add("category", "类别");
            grid.Columns.Add("points", "积分");
            grid.Columns.Add("balance", "储值余额");
            grid.Columns["phone"].FillWeight = 26;
            grid.Columns["name"].FillWeight = 22;
            grid.Columns["category"].FillWeight = 18;
            grid.Columns["points"].FillWeight = 14;
            grid.Columns["balance"].FillWeight = 20;
            grid.Columns["phone"].MinimumWidth = UiKit.Dpi(110);
            grid.Columns["name"].MinimumWidth = UiKit.Dpi(80);
            grid.Columns["balance"].DefaultCellStyle.Font = UiKit.FontBold;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.RowTemplate.Height = UiKit.Dpi(40);
            // Sorting is disabled, so rows keep the order of the list that was passed in.
            foreach (DataGridViewColumn c in grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            foreach (var m in members)
            {
                var ph = MemberPageImpl.Str(m["phone"]);
                var i = grid.Rows.Add(ph, MemberPageImpl.Str(m["name"]), MemberPageImpl.Str(m["category"]),
                                      MemberPageImpl.Fmt(MemberPageImpl.Num(m["points"])),
                                      MemberPageImpl.Num(m["balance"]).ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                // The row Tag holds the phone, which Confirm returns as SelectedPhone.
                grid.Rows[i].Tag = ph;
            }
            // Setting CurrentCell as well as Selected lets Enter or 选择 confirm the first member at
            // once, because Confirm reads CurrentRow.
            if (grid.Rows.Count > 0) { grid.Rows[0].Selected = true; grid.CurrentCell = grid.Rows[0].Cells[0]; }

            var cancel = UiKit.Button("取消", 120, 48);
            cancel.Location = new Point(516, 484);
            // Cancel closes through the button's DialogResult alone, so SelectedPhone stays null.
            cancel.DialogResult = DialogResult.Cancel;
            var ok = UiKit.PrimaryButton("选择", 120, 48);
            ok.Location = new Point(644, 484);
            ok.Click += (s, e) => Confirm(grid);
            // A double-click on the header row has index -1 and is ignored.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Confirm(grid); };

            Controls.AddRange(new Control[] { hint, grid, cancel, ok });
            AcceptButton = ok;
            CancelButton = cancel;
            UiKit.FitDialog(this);
        }

        private void Confirm(DataGridView grid)
        {
            // With an empty list there is no current row, so confirming does nothing and the
            // dialog stays open.
            if (grid.CurrentRow == null) return;
            SelectedPhone = grid.CurrentRow.Tag as string; // 行标签里保存了手机号
            DialogResult = DialogResult.OK;
        }
    }
}
