/*
 * Builds the settings page of the point-of-sale client. An owner-drawn list on the left drives two
 * levels of TabControls whose tab strips are hidden, and each child page edits one group of
 * settings: checkout form, printing, receipts, scale, run mode, upgrade channel, backups, data
 * cleanup and the operation log. The constructor adds groups and pages only for the permissions
 * the session holds, and each builder stores its input controls in fields; LoadAll later fills
 * only the pages whose fields exist, so a null field marks a page that was not built. Most
 * settings go through _api to the HTTP API, but on a slave station printing, the cash drawer and
 * run mode are read and written on the local machine instead. Save handlers validate input, post
 * one JSON body and report through a status label or a message box, and backup, restore and
 * cleanup steps ask for the login password again first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Http;
using Telvoro.Pos.Core.Print;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 系统设置：收银形态（快餐/零售）、打印机、小票、门店信息、运行模式。
    /// </summary>
    public class SettingsPageImpl : PageBase
    {
        /// <summary>
        /// Local preferences; the checkout-form choice and the voice switch are written here and
        /// saved at once.
        /// </summary>
        private readonly UiPrefs _prefs;
        /// <summary>
        /// Told the new industry value ("food" or "retail") after a save; it may be null, hence the
        /// ?. call.
        /// </summary>
        private readonly Action<string> _industryChanged;
        /// <summary>
        /// Time of the last LoadAll; the default value means nothing has been loaded yet, and
        /// OnShowPage uses it to skip reloads within 20 seconds.
        /// </summary>
        private DateTime _loadedAt;
        /// <summary>
        /// Kept so that saving the checkout form can call ApplyIndustry; stays null when the
        /// hardware group was not built.
        /// </summary>
        private LabelTab _labelTab;
        private RadioButton _food, _retail;

        // ---- 硬件设置（打印机 / 小票 / 编码 / 钱箱）----
        private ComboBox _printerName, _printerCharset;
        private CheckBox _printAuto;
        private Label _printStatus;
        // 小票设置
        private TextBox _shopName, _shopAddress, _shopPhone, _footerText;
        private ComboBox _width;
        private CheckBox _showTime, _showOperator, _showMember, _showDiscount, _showPayMethod;
        private Label _receiptStatus;
        private TicketPreviewPanel _receiptPreview;
        // 电子结账单
        private CheckBox _erAuto, _erUploadEnable;
        /// <summary>
        /// Merchant and key inputs for the electronic receipt; LoadEReceipt and SaveEReceipt touch
        /// them only when _erMchid is non-null.
        /// </summary>
        private TextBox _erMchid, _erSubMchid, _erSerial, _erPublicKeyId, _erPrivateKey;
        private Label _erStatus, _erKeyHint;

        // ---- 系统运行 ----
        private ComboBox _appMode;
        private TextBox _apiPort, _masterIp;
        private UiKit.ModeIpBinder _modeIp;
        private Label _modeStatus;
        /// <summary>
        /// Run settings as last loaded or saved; FinishModeSave compares a new save against them to
        /// decide whether a restart is needed.
        /// </summary>
        private string _origMode, _origIp;
        private int _origPort;
        // 升级通道
        private ComboBox _channel;
        private Label _upgradeInfo;
        private Button _installBtn;
        /// <summary>
        /// Filled by the last CheckUpdate and read by the install button; _latestName starts empty.
        /// </summary>
        private string _downloadUrl, _latestName = "";
        // ---- 数据管理 ----
        private Label _backupStatus;
        private Label _autoBackupInfo;
        private ComboBox _abHour, _abMinute;
        /// <summary>
        /// Auto-backup hour and minute, starting at 19:00; kept apart from the combos so a failed
        /// server read leaves the last known value, and ApplyAutoBackupTime copies them into the
        /// combos.
        /// </summary>
        private int _abHourValue = 19;
        private int _abMinuteValue;
        private Label _cleanStatus;
        // ---- 操作日志 ----
        private DataGridView _logGrid;
        private ComboBox _logDate, _logType;
        // ---- 营业设置 ----
        private DataGridView _pmGrid;
        /// <summary>
        /// Row objects in the same order as _pmGrid rows; a grid row index is used directly as an
        /// index into this list.
        /// </summary>
        private readonly List<JObject> _pmRows = new List<JObject>();
        private Label _pmStatus;
        private TextBox _lkMchNo, _lkTermNo;
        private Label _lkStatus;
        // ---- 通讯秤设置 ----
        private CheckBox _scaleEnabledBox;
        private ComboBox _scalePort;
        private ComboBox _scaleBaud;
        private Label _scaleStatus;

        // ---- 左侧设置分类（自绘侧栏：标题仍为分组 TabPage）----
        private sealed class SetNavRow
        {
            /// <summary>
            /// Text shown in the side list: the group title for header rows, the child page title
            /// otherwise.
            /// </summary>
            public string Text;
            public int Outer;        // 外层分组 TabPage 下标
            public TabControl Inner; // 内层 TabControl（二级项）；null = 分组标题
            /// <summary>
            /// Stays -1 for header rows and for groups that have no inner TabControl.
            /// </summary>
            public int InnerIndex = -1;
            /// <summary>
            /// True for a group title row, which only folds or unfolds its group and never switches
            /// pages.
            /// </summary>
            public bool Header;
        }

        /// <summary>
        /// Owner-drawn list whose items mirror _navVisible one to one; the draw and click handlers
        /// index _navVisible with the list index.
        /// </summary>
        private readonly ListBox _setNav = new ListBox();
        /// <summary>
        /// Every navigation row in tab order: each group's header followed by its pages; built once
        /// and not filtered.
        /// </summary>
        private readonly List<SetNavRow> _navRows = new List<SetNavRow>();
        /// <summary>
        /// Rows currently shown: every header plus the pages of groups that are not in
        /// _navCollapsed.
        /// </summary>
        private readonly List<SetNavRow> _navVisible = new List<SetNavRow>();
        private readonly HashSet<int> _navCollapsed = new HashSet<int>(); // 已折叠的分组（外层 TabPage 下标）
        private TabControl _tabs;
        /// <summary>
        /// Set while RebuildNav repopulates the list, so the SelectedIndexChanged handler ignores
        /// the selections RebuildNav makes.
        /// </summary>
        private bool _navRebuilding;

        /// <summary>
        /// Builds the tab pages group by group according to permissions and then attaches the
        /// navigation panel; no data is fetched here, only on Load and on later show or prewarm
        /// calls.
        /// </summary>
        public SettingsPageImpl(AppHost host, ApiClient api, Session session, UiPrefs prefs, Action<string> industryChanged)
            : base(host, api, session)
        {
            _prefs = prefs;
            _industryChanged = industryChanged;
            Text = "系统设置";

            var tabs = new TabControl { Dock = DockStyle.Fill, Font = UiKit.FontNormal };
            _tabs = tabs;
            HideTabStrip(tabs); // 分类标题改由左侧自绘导航展示
            // 收银设置（收银台形态快慢切换）
            var cashierTabs = new List<TabPage> { BuildIndustryTab() };
            // Payment methods and users join the first group only with their permissions, so that
            // group holds one to three pages.
            if (session.HasPermission("BACK_SETTING_PAY")) cashierTabs.Add(BuildPayMethodTab());
            if (session.HasPermission("BACK_ROLE")) cashierTabs.Add(new UsersTab(_api, _session));
            tabs.TabPages.Add(GroupTab("系统设置", cashierTabs.ToArray()));

            if (session.HasPermission("BACK_SETTING_DEVICE"))
            {
                // The lambda reads _prefs.Industry at call time, so the label page sees later
                // changes of the checkout form.
                _labelTab = new LabelTab(_api, () => _prefs.Industry);
                tabs.TabPages.Add(GroupTab("硬件设置", BuildPrintTab(), BuildReceiptTab(), new KitchenTab(_api),
                    _labelTab, new AiTab(_api), BuildScaleTab()));
            }

            // 系统运行：运行模式 / 升级通道
            if (session.HasPermission("BACK_SETTING_MODE") || session.HasPermission("BACK_SETTING_CHANNEL"))
            {
                var run = new List<TabPage>();
                if (session.HasPermission("BACK_SETTING_MODE")) run.Add(BuildModeTab());
                if (session.HasPermission("BACK_SETTING_CHANNEL")) run.Add(BuildUpgradeTab());
                tabs.TabPages.Add(GroupTab("系统运行", run.ToArray()));
            }

            // 数据管理：备份恢复 / 数据清理 / 操作日志（BACK_SETTING_BACKUP）
            if (session.HasPermission("BACK_SETTING_BACKUP"))
                tabs.TabPages.Add(GroupTab("数据管理", BuildBackupTab(), BuildCleanTab(), BuildLogTab()));

            // The Fill tab control is added before the Left panel: WinForms docks the most
            // recently added control first, so the panel takes its strip and the tabs fill the
            // rest.
            Controls.Add(tabs);
            Controls.Add(BuildSetNav(tabs));
            // Loading waits for the Load event, when every page and field built above exists for
            // the loaders' null checks.
            Load += (s, e) => LoadAll();
        }

        /// <summary>分组页（标题仅供左侧导航展示，内层 TabControl 仍承载子页切换）。</summary>
        private static TabPage GroupTab(string title, params TabPage[] children)
        {
            // Wraps the child pages in a nested TabControl inside one outer page; BuildSetNav
            // later finds that TabControl as the outer page's first control.
            var g = new TabPage(title) { BackColor = UiKit.Bg };
            var sub = new TabControl { Dock = DockStyle.Fill, Font = UiKit.FontNormal };
            HideTabStrip(sub);
            sub.TabPages.AddRange(children);
            foreach (var c in children)
            {
                if (c is LabelTab) continue; // 标签打印页已是居中布局
                // Every other child gets a Resize handler that recentres its controls; pages that
                // also call CenterPageContent themselves get a second handler, which then finds a
                // shift of zero.
                CenterPageContent(c);
            }
            g.Controls.Add(sub);
            return g;
        }

        private static void HideTabStrip(TabControl t)
        {
            // Tab headers become a flat strip of fixed size, one pixel high, so the page area
            // fills the control and pages change only through SelectedIndex; these lines run after
            // UiKit.StyleTabs, so their values are the last ones applied.
            UiKit.StyleTabs(t, false);
            t.Appearance = TabAppearance.FlatButtons;
            t.ItemSize = new Size(0, 1);
            t.SizeMode = TabSizeMode.Fixed;
        }

        /// <summary>设置子页内容在主区域水平居中：把视口内全部控件整体平移
        /// （不改控件宽度，布局计算照常）；页内含 Dock 类控件时不平移。</summary>
        private static void CenterPageContent(TabPage page)
        {
            // Finds the horizontal extent of all direct child controls and moves them by one
            // offset so the block is centred; a docked child returns from the lambda at once,
            // leaving the page as laid out. Example: a page 1000 wide with controls spanning 28 to
            // 748 gives (1000 − 720) / 2 = 140, so shift = 140 − 28 = 112. When the page is
            // narrower than the block, the target left edge is clamped to 0.
            Action layout = () =>
            {
                int minL = int.MaxValue, maxR = int.MinValue;
                foreach (Control c in page.Controls)
                {
                    if (c.Dock != DockStyle.None) return;
                    minL = Math.Min(minL, c.Left);
                    maxR = Math.Max(maxR, c.Right);
                }
                // No children, or a block of zero width, leaves nothing to centre.
                if (minL == int.MaxValue || maxR <= minL) return;
                int shift = Math.Max(0, (page.ClientSize.Width - (maxR - minL)) / 2) - minL;
                // A block that is already centred needs no move; repeated Resize events at the
                // same width end here.
                if (shift == 0) return;
                foreach (Control c in page.Controls) c.Left += shift;
            };
            // Runs only on Resize, not at once, so centring first happens when the page is laid
            // out at its real size.
            page.Resize += (s, e) => layout();
        }

        /// <summary>左侧两级导航（分组 → 设置页）：占据原顶部横向 tab 区，减少顶部拉伸。
        /// 分组可点 ▼/▶ 折叠（收起本组全部二级项），默认除首组外全部折叠；
        /// 展开分组时自动定位到该组首项。</summary>
        private Panel BuildSetNav(TabControl tabs)
        {
            // Left panel 172 wide, with a 40-high title strip above the list and a one-pixel
            // divider at the strip's bottom.
            var left = new Panel { Dock = DockStyle.Left, Width = 172, BackColor = UiKit.SurfaceAlt };
            var hdr = new Panel { Dock = DockStyle.Top, Height = 40 };
            var lbl = UiKit.Label("设置导航", UiKit.FontSmall, UiKit.TextSub);
            lbl.Location = new Point(14, 12);
            hdr.Controls.Add(lbl);
            hdr.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiKit.Divider });

            _setNav.Dock = DockStyle.Fill;
            _setNav.BorderStyle = BorderStyle.None;
            // OwnerDrawFixed hands all painting to DrawSetNavItem with fixed rows 38 high;
            // IntegralHeight off lets the list fill its docked height exactly.
            _setNav.DrawMode = DrawMode.OwnerDrawFixed;
            _setNav.ItemHeight = 38;
            _setNav.IntegralHeight = false;
            _setNav.Font = UiKit.FontNormal;
            _setNav.BackColor = UiKit.SurfaceAlt;
            // Flattens the two tab levels into _navRows. Example: groups with 3 and 6 pages give
            // header 0, pages 0–2, header 1, pages 0–5, which is 11 rows. An outer page without a
            // non-empty inner TabControl becomes one plain row with Inner null.
            for (int i = 0; i < tabs.TabPages.Count; i++)
            {
                var outer = tabs.TabPages[i];
                var inner = outer.Controls.Count > 0 ? outer.Controls[0] as TabControl : null;
                bool hasInner = inner != null && inner.TabPages.Count > 0;
                if (hasInner)
                {
                    _navRows.Add(new SetNavRow { Text = outer.Text, Outer = i, Header = true });
                    for (int j = 0; j < inner.TabPages.Count; j++)
                        _navRows.Add(new SetNavRow { Text = inner.TabPages[j].Text, Outer = i, Inner = inner, InnerIndex = j });
                }
                else _navRows.Add(new SetNavRow { Text = outer.Text, Outer = i });
            }
            // These first items are replaced by RebuildNav below, which lists only the visible
            // rows.
            foreach (var nr in _navRows) _setNav.Items.Add(nr.Text);

            _setNav.DrawItem += DrawSetNavItem;
            _setNav.SelectedIndexChanged += (s, e) =>
            {
                // Ignores selections made during RebuildNav and indexes outside _navVisible;
                // callers of RebuildNav switch the tabs themselves.
                if (_navRebuilding || _setNav.SelectedIndex < 0 || _setNav.SelectedIndex >= _navVisible.Count) return;
                var nr = _navVisible[_setNav.SelectedIndex];
                if (nr.Header) return; // 分组标题仅展开/折叠，不跳页
                // The outer group is selected first and then its inner page, so the group that
                // becomes visible shows the chosen page.
                tabs.SelectedIndex = nr.Outer;
                if (nr.Inner != null) nr.Inner.SelectedIndex = nr.InnerIndex;
            };
            _setNav.MouseClick += (s, e) =>
            {
                // Headers are handled on MouseClick rather than on selection, so clicking a header
                // that is already selected still toggles it.
                int idx = _setNav.IndexFromPoint(e.Location);
                if (idx >= 0 && idx < _navVisible.Count && _navVisible[idx].Header)
                    ToggleGroup(_navVisible[idx]); // 点分组标题任意位置折叠/展开
            };
            left.Controls.Add(_setNav);
            left.Controls.Add(hdr);

            // 默认折叠：除首个分组外全部折叠（与收银台左栏同款手风琴）
            for (int i = 0; i < tabs.TabPages.Count; i++) _navCollapsed.Add(i);
            _navCollapsed.Remove(0);
            // Prefers the first page of group 0; if group 0 has no page rows, -1 becomes 0 and
            // RebuildNav falls back to the first visible page.
            int first = _navRows.FindIndex(x => x.Outer == 0 && !x.Header);
            var sel = RebuildNav(first >= 0 ? first : 0);
            // RebuildNav mutes the selection handler, so the tabs are switched here to match the
            // highlighted row.
            if (sel != null && !sel.Header)
            {
                tabs.SelectedIndex = sel.Outer;
                if (sel.Inner != null) sel.Inner.SelectedIndex = sel.InnerIndex;
            }
            return left;
        }

        /// <summary>按折叠状态重建可见行表与侧栏项（保持原横向 TabPage 不变）。
        /// 优先选中指定行；该行不可见时回落到第一个可见的设置项。</summary>
        private SetNavRow RebuildNav(int preferRow)
        {
            // The preferred row object is resolved before the visible list changes, so its new
            // position can be found after the rebuild.
            SetNavRow target = (preferRow >= 0 && preferRow < _navRows.Count) ? _navRows[preferRow] : null;
            _navVisible.Clear();
            // Headers stay listed even when their group is collapsed, so any group can be
            // reopened.
            foreach (var nr in _navRows)
                if (nr.Header || !_navCollapsed.Contains(nr.Outer)) _navVisible.Add(nr);
            // The flag and the BeginUpdate/EndUpdate pair are reset in finally, so an exception
            // while repopulating can't leave the list frozen or the handler muted.
            _navRebuilding = true;
            try
            {
                _setNav.BeginUpdate();
                _setNav.Items.Clear();
                foreach (var nr in _navVisible) _setNav.Items.Add(nr.Text);
                // A row of a collapsed group is not in _navVisible, so the first visible page row
                // is chosen instead; if no page row is shown, nothing is selected and null is
                // returned.
                int idx = target == null ? -1 : _navVisible.IndexOf(target);
                if (idx < 0) idx = _navVisible.FindIndex(x => !x.Header);
                if (idx >= 0) _setNav.SelectedIndex = idx;
                return idx >= 0 ? _navVisible[idx] : null;
            }
            finally { _setNav.EndUpdate(); _navRebuilding = false; }
        }

        /// <summary>
        /// Flips one group's folded state and rebuilds the list. Expanding selects the group's
        /// first page and switches the tabs to it; collapsing selects the header and leaves the
        /// page on screen unchanged.
        /// </summary>
        private void ToggleGroup(SetNavRow header)
        {
            bool collapse = !_navCollapsed.Contains(header.Outer);
            if (collapse) _navCollapsed.Add(header.Outer);
            else _navCollapsed.Remove(header.Outer);
            int hi = _navRows.IndexOf(header);
            // 展开时选中该组首个二级项并切页；折叠时选中分组标题（内容页保持原状）。
            if (!collapse)
            {
                // Searches _navRows rather than _navVisible, because the group's pages become
                // visible only after RebuildNav.
                int childIdx = _navRows.FindIndex(x => x.Outer == header.Outer && !x.Header);
                if (childIdx >= 0) hi = childIdx;
            }
            var sel = RebuildNav(hi);
            // Only an expand switches pages; a collapse keeps the current content on screen.
            if (!collapse && sel != null && !sel.Header && _tabs != null)
            {
                _tabs.SelectedIndex = sel.Outer;
                if (sel.Inner != null) sel.Inner.SelectedIndex = sel.InnerIndex;
            }
        }

        private void DrawSetNavItem(object sender, DrawItemEventArgs e)
        {
            // Paints one row of _navVisible; indexes outside it are skipped.
            if (e.Index < 0 || e.Index >= _navVisible.Count) return;
            var nr = _navVisible[e.Index];
            // The background is cleared first for every row, so an unselected row erases an
            // earlier highlight.
            using (var bg = new SolidBrush(UiKit.SurfaceAlt)) e.Graphics.FillRectangle(bg, e.Bounds);
            if (nr.Header)
            {
                // 分组标题：左侧折叠箭头（▼展开 / ▶折叠）+ 组名（灰色小字），点击折叠
                bool collapsed = _navCollapsed.Contains(nr.Outer);
                // The arrow centre sits 13 px from the left edge and is vertically centred: for a
                // 38-high row at Y 0, ay is 19. Collapsed draws a right-pointing triangle with its
                // tip at ax + 4; expanded draws a downward one with its tip at ay + 4.
                int ax = e.Bounds.X + 13, ay = e.Bounds.Y + e.Bounds.Height / 2;
                Point[] arrow = collapsed
                    ? new[] { new Point(ax - 2, ay - 5), new Point(ax + 4, ay), new Point(ax - 2, ay + 5) }
                    : new[] { new Point(ax - 5, ay - 2), new Point(ax + 5, ay - 2), new Point(ax, ay + 4) };
                using (var b = new SolidBrush(UiKit.TextHint)) e.Graphics.FillPolygon(b, arrow);
                TextRenderer.DrawText(e.Graphics, nr.Text, UiKit.FontSmall,
                    new Rectangle(e.Bounds.X + 24, e.Bounds.Y, e.Bounds.Width - 30, e.Bounds.Height),
                    UiKit.TextHint, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                return;
            }
            // Selected page rows get a light fill and a 3-px accent bar inset 8 px at top and
            // bottom, which is 22 px tall on a 38-px row.
            bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            if (sel)
            {
                using (var bg = new SolidBrush(UiKit.PrimaryLight)) e.Graphics.FillRectangle(bg, e.Bounds);
                using (var ind = new SolidBrush(UiKit.Primary))
                    e.Graphics.FillRectangle(ind, new Rectangle(e.Bounds.X, e.Bounds.Y + 8, 3, e.Bounds.Height - 16));
            }
            // Page rows under a group are indented 28 px and standalone rows 16 px; selection
            // switches the text to bold in the primary colour.
            TextRenderer.DrawText(e.Graphics, nr.Text, sel ? UiKit.FontBold : UiKit.FontNormal,
                new Rectangle(e.Bounds.X + (nr.Inner != null ? 28 : 16), e.Bounds.Y, e.Bounds.Width - 32, e.Bounds.Height),
                sel ? UiKit.Primary : UiKit.TextMain, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }

        public override void OnShowPage()
        {
            // Reloads only when nothing has been loaded yet or the last load is at least 20
            // seconds old. Example: shown 15 s after a prewarm, nothing is fetched; at 25 s every
            // section reloads.
            if (_loadedAt != default && (DateTime.Now - _loadedAt).TotalSeconds < 20) return;
            LoadAll();
        }

        /// <summary>
        /// Runs LoadAll whatever _loadedAt holds, which also resets that timestamp.
        /// </summary>
        public override void OnPrewarm()
        {
            LoadAll(); // 启动自动预热：后台把读网络的区块都填上，点进设置时不排队
        }

        /// <summary>
        /// Calls each section's loader only when its key control was built, so pages left out by
        /// permissions are skipped; the loaders catch ApiClientException themselves, and _loadedAt
        /// is set at the end even when some sections failed.
        /// </summary>
        private void LoadAll()
        {
            if (_printerName != null) LoadPrint();
            if (_shopName != null) LoadReceipt();
            if (_erAuto != null) LoadEReceipt();
            if (_appMode != null) LoadMode();
            if (_channel != null) LoadUpgrade();
            if (_logGrid != null) LoadLogs();
            // The auto-backup time is fetched before RefreshAutoBackupInfo, so the info text shows
            // the server's time rather than the 19:00 default.
            if (_abHour != null) LoadAutoBackupTime();
            RefreshAutoBackupInfo();
            // Payment methods and the lk_ numbers sit on the same page, so both load whenever its
            // grid exists.
            if (_pmGrid != null) { LoadPayMethods(); LoadLakala(); }
            if (_scaleEnabledBox != null) LoadScale();
            LoadControlSwitches();
            _loadedAt = DateTime.Now;
        }

        /// <summary>系统设置 →「库存设置/抹零设置」块：读服务端 allow_negative_stock / round_mode / round_balance / expiry_warn_days 回显。</summary>
        private void LoadControlSwitches()
        {
            // Returns when neither the stock nor the rounding controls exist, which is the case
            // when the session lacks BACK_ROLE.
            if (_negStockBox == null && _roundModeCombo == null) return;
            try
            {
                ApiResult r = _api.Get("/api/config/runtime");
                // A failed read is silent: the controls keep their current values.
                if (!r.Ok) return;
                if (!(r.Data is JObject cfg)) return;
                if (_negStockBox != null)
                    _negStockBox.Checked = "1".Equals(MemberPageImpl.Str(cfg["allow_negative_stock"]));
                if (_roundModeCombo != null)
                    _roundModeCombo.SelectedIndex = Telvoro.Pos.Core.Common.RoundOff.IndexOf(MemberPageImpl.Str(cfg["round_mode"]));
                if (_roundBalanceBox != null)
                    _roundBalanceBox.Checked = !"0".Equals(MemberPageImpl.Str(cfg["round_balance"]));
                if (_expiryWarnBox != null)
                {
                    string ew = MemberPageImpl.Str(cfg["expiry_warn_days"]);
                    // An empty value shows 7, the same number SaveNegativeStock sends for an empty
                    // box.
                    _expiryWarnBox.Text = ew.Length > 0 ? ew : "7";
                }
            }
            catch (ApiClientException) { }
        }

        /// <summary>保存负库存开关与临期提醒天数（服务端生效：结算 / 扫码收款 / 采购退货 / 积分兑换共用同一判定）。</summary>
        private void SaveNegativeStock()
        {
            // Validates the expiry days before posting: empty input becomes 7, and a non-number or
            // a value outside 0–365 stops the save with an error. Example: "400" is rejected, and
            // " 30 " is trimmed and sent as 30.
            int expiryDays = 7;
            if (_expiryWarnBox != null)
            {
                string ew = _expiryWarnBox.Text.Trim();
                if (ew.Length > 0)
                {
                    if (!int.TryParse(ew, out expiryDays) || expiryDays < 0 || expiryDays > 365)
                    {
                        UiKit.Error(this, "临期提醒天数应为 0~365 的整数（0=到期当天才提醒）", "错误");
                        return;
                    }
                }
                else expiryDays = 7;
            }
            try
            {
                // Both settings go to /api/config in one body; the server's message is shown when
                // it has one, otherwise a generic failure text.
                ApiResult r = _api.Post("/api/config", new JObject
                {
                    ["allow_negative_stock"] = _negStockBox.Checked ? 1 : 0,
                    ["expiry_warn_days"] = expiryDays
                });
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "保存失败", "错误"); return; }
                // The confirmation repeats the days value that was actually sent.
                UiKit.Info(this, (_negStockBox.Checked ? "已开启「允许负库存出库」：库存不足时仍可结算" : "已关闭「允许负库存出库」：库存不足时收款/结算将被拦截")
                    + "\r\n临期提醒：设了保质期的按剩余 1/3 判定，未设的按到期前 " + expiryDays + " 天进入临期清单", "提示");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>保存抹零 + 会员订单参与抹零（服务端 round_mode/round_balance 全局生效）。</summary>
        private void SaveRoundMode()
        {
            // No selection falls back to index 0. The combo was filled from RoundOff.Labels in
            // order, so indexing RoundOff.Modes with its index relies on both lists sharing the
            // same order.
            int idx = _roundModeCombo.SelectedIndex < 0 ? 0 : _roundModeCombo.SelectedIndex;
            string mode = Telvoro.Pos.Core.Common.RoundOff.Modes[idx];
            try
            {
                ApiResult r = _api.Post("/api/config", new JObject
                {
                    ["round_mode"] = mode,
                    ["round_balance"] = _roundBalanceBox.Checked ? 1 : 0
                });
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "保存失败", "错误"); return; }
                UiKit.Info(this, "抹零已设为：" + Telvoro.Pos.Core.Common.RoundOff.Label(mode)
                    + "\r\n会员订单参与抹零：" + (_roundBalanceBox.Checked ? "开" : "关"), "提示");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>保存收款语音播报开关（本机偏好 Voice + UiPrefs，收款成功后播报，失败静默）。</summary>
        private void SaveVoice()
        {
            // Local-only setting: written to UiPrefs and saved first, then applied to Voice;
            // Prepare runs only when switching on.
            bool on = _voiceBox.Checked;
            _prefs.VoiceAnnounce = on;
            _prefs.Save();
            Voice.Enabled = on;
            if (on) Voice.Prepare();
            UiKit.Info(this, on ? "已开启收款语音播报" : "已关闭收款语音播报", "提示");
        }

        // =================== 收银设置 ===================
        private CheckBox _voiceBox;
        /// <summary>
        /// These four controls are created only with BACK_ROLE and stay null otherwise, which is
        /// why LoadControlSwitches checks each of them.
        /// </summary>
        private CheckBox _negStockBox;
        private TextBox _expiryWarnBox; // 临期提醒天数
        private ComboBox _roundModeCombo; // 抹零方式
        private CheckBox _roundBalanceBox; // 会员订单参与抹零开关
        /// <summary>
        /// Builds the checkout settings page: checkout form, voice announcement and, with
        /// BACK_ROLE, the stock and rounding blocks, all placed at fixed y positions with divider
        /// lines between the sections.
        /// </summary>
        private TabPage BuildIndustryTab()
        {
            var p = new TabPage("收银设置") { BackColor = UiKit.Bg, AutoScroll = true };
            var title = UiKit.Label("收银台形态（切换后收银台立即生效）", UiKit.FontBold); title.Location = new Point(28, 26);
            _food = new RadioButton { Text = "快餐模式：分类大按钮点单、支持取餐号", Location = new Point(28, 70), AutoSize = true, Font = UiKit.FontNormal };
            _retail = new RadioButton { Text = "零售模式：扫码/搜索加购物车", Location = new Point(28, 106), AutoSize = true, Font = UiKit.FontNormal };
            // Only the exact value "retail" selects retail; any other stored value, including
            // none, selects the fast-food form.
            if ("retail".Equals(_prefs.Industry)) _retail.Checked = true; else _food.Checked = true;
            var save = UiKit.PrimaryButton("保存", 120, 38);
            save.Location = new Point(28, 160);
            // Saving stores the choice, notifies the host through the callback and lets the label
            // page re-read the industry.
            save.Click += (s, e) =>
            {
                string v = _food.Checked ? "food" : "retail";
                _prefs.Industry = v;
                _prefs.Save();
                _industryChanged?.Invoke(v);
                _labelTab?.ApplyIndustry();
                UiKit.Info(this, "已切换为" + (_food.Checked ? "快餐" : "零售") + "模式", "提示");
            };
            var ctrls = new List<Control> { title, _food, _retail, save };
            // Dividers are collected so fitDividers can resize all of them together.
            var dividers = new List<Panel>();

            // 收款语音播报（本机偏好）
            var ttlV = new Panel { BackColor = UiKit.Divider, Location = new Point(28, 214), Size = new Size(720, 1) };
            dividers.Add(ttlV);
            var voiceTitle = UiKit.Label("收款语音播报（本机生效）", UiKit.FontBold); voiceTitle.Location = new Point(28, 236);

            _voiceBox = new CheckBox { Text = "收款语音播报：收款成功后播报金额", Location = new Point(28, 274), AutoSize = true, Font = UiKit.FontNormal };
            // The initial state comes from Voice.Enabled, not from UiPrefs; SaveVoice keeps the
            // two in step.
            _voiceBox.Checked = Voice.Enabled;
            var voiceTip = UiKit.Label("收款成功后本机播报金额（收银台/扫码/小程序/网页版通用）；需系统语音引擎，缺失时静默。",
                UiKit.FontSmall, UiKit.TextSub); voiceTip.Location = new Point(48, 304); voiceTip.AutoSize = true;
            var voiceSave = UiKit.PrimaryButton("保存语音设置", 150, 38);
            voiceSave.Location = new Point(28, 340);
            voiceSave.Click += (s, e) => SaveVoice();
            var voiceTest = UiKit.Button("测试播放", 150, 38);
            voiceTest.Location = new Point(190, 340);
            // SelfTest returns the text shown in the dialog, which reports that a test
            // announcement was started.
            voiceTest.Click += (s, e) => UiKit.Info(this, Voice.SelfTest() + "\r\n\r\n刚才已发起一句测试播报。", "语音播报测试");
            ctrls.AddRange(new Control[] { ttlV, voiceTitle, _voiceBox, voiceTip, voiceSave, voiceTest });

            // The stock and rounding sections exist only with BACK_ROLE; their controls stay null
            // otherwise.
            if (_session.HasPermission("BACK_ROLE"))
            {
                var ttl = new Panel { BackColor = UiKit.Divider, Location = new Point(28, 394), Size = new Size(720, 1) };
                dividers.Add(ttl);
                var negTitle = UiKit.Label("库存设置（服务端生效：结算 / 扫码收款 / 采购退货 / 积分兑换共用）", UiKit.FontBold); negTitle.Location = new Point(28, 416);
                _negStockBox = new CheckBox { Text = "允许负库存出库：库存不足时仍可结算，库存可为负数", Location = new Point(28, 454), AutoSize = true, Font = UiKit.FontNormal };
                var negTip = UiKit.Label("关闭（默认）：库存不足时收款/结算被拦截；开启：先卖后补货场景不被拦。", UiKit.FontSmall, UiKit.TextSub); negTip.Location = new Point(48, 484); negTip.AutoSize = true;
                var negSave = UiKit.PrimaryButton("保存库存设置", 150, 38);
                negSave.Location = new Point(28, 520);
                negSave.Click += (s, e) => SaveNegativeStock();
                var expiryLbl = UiKit.Label("临期提醒天数", UiKit.FontNormal); expiryLbl.Location = new Point(210, 530);
                _expiryWarnBox = UiKit.Input(60, "");
                _expiryWarnBox.Location = new Point(318, 524);
                var expiryTip = UiKit.Label("天（仅未设保质期的商品：到期前 N 天提醒，默认 7）", UiKit.FontSmall, UiKit.TextSub); expiryTip.Location = new Point(388, 530); expiryTip.AutoSize = true;
                ctrls.AddRange(new Control[] { ttl, negTitle, _negStockBox, negTip, negSave, expiryLbl, _expiryWarnBox, expiryTip });

                // ---- 抹零设置（配置项 round_mode）----
                var ttl2 = new Panel { BackColor = UiKit.Divider, Location = new Point(28, 580), Size = new Size(720, 1) };
                dividers.Add(ttl2);
                var roundTitle = UiKit.Label("抹零设置（服务端生效：安卓收银端 / 本机收银台 / 小程序收银台共用）", UiKit.FontBold); roundTitle.Location = new Point(28, 602);
                _roundModeCombo = new ComboBox { Location = new Point(28, 640), Width = 220, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
                foreach (var lbl in Telvoro.Pos.Core.Common.RoundOff.Labels) _roundModeCombo.Items.Add(lbl);
                // Index 0 is selected until LoadControlSwitches reads the server's value.
                _roundModeCombo.SelectedIndex = 0;
                var roundTip = UiKit.Label("结算实收按所选方式自动凑整（小票单列「抹零」行）；退款/减让不受影响。", UiKit.FontSmall, UiKit.TextSub); roundTip.Location = new Point(268, 646); roundTip.AutoSize = true;
                var roundSave = UiKit.PrimaryButton("保存抹零设置", 150, 38);
                roundSave.Location = new Point(28, 688);
                roundSave.Click += (s, e) => SaveRoundMode();
                _roundBalanceBox = new CheckBox { Text = "会员订单参与抹零（关闭后绑定会员的订单整单不凑整，不论支付方式）", Location = new Point(196, 696), AutoSize = true, Font = UiKit.FontNormal };
                ctrls.AddRange(new Control[] { ttl2, roundTitle, _roundModeCombo, roundTip, roundSave, _roundBalanceBox });
            }
            p.Controls.AddRange(ctrls.ToArray());
            // Divider width is the page width minus the two 28-px margins, kept between 320 and
            // 720 scaled pixels. If Dpi returns its argument unchanged, a 600-wide page gives 544,
            // a 300-wide page 320 and a 1200-wide page 720.
            Action fitDividers = () =>
            {
                int w = Math.Min(UiKit.Dpi(720), Math.Max(UiKit.Dpi(320), p.ClientSize.Width - UiKit.Dpi(56)));
                foreach (var d in dividers) d.Width = w;
            };
            p.SizeChanged += (s, e) => fitDividers();
            fitDividers();
            CenterPageContent(p);
            return p;
        }

        // =================== 打印设置（打印机 + 钱箱 + 编码，统一收回打印设置）===================
        private TabPage BuildPrintTab()
        {
            // Fields sit in rows 48 px apart from y 24: printer, encoding and auto-print, then the
            // buttons and the drawer link below them.
            var p = new TabPage("打印设置") { BackColor = UiKit.Bg };
            int y = 24;
            var pn = UiKit.Label("小票打印机", UiKit.FontNormal); pn.Location = new Point(28, y + 4);
            // Editable, so a port or printer that is not enumerated can be typed in.
            _printerName = EditableCombo(150, y, 260);
            var portTip = UiKit.Label("本机打印机队列或端口（COM/LPT/USB）；留空则用系统默认打印机",
                UiKit.FontSmall, UiKit.TextSub); portTip.Location = new Point(430, y + 6);
            y += 48;
            var cs = UiKit.Label("打印编码", UiKit.FontNormal); cs.Location = new Point(28, y + 4);
            _printerCharset = new ComboBox { Location = new Point(150, y), Width = 120, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            // Index 0 is GBK and index 1 is UTF-8; LoadPrint relies on this order.
            _printerCharset.Items.Add("GBK"); _printerCharset.Items.Add("UTF-8");
            var csTip = UiKit.Label("小票中文显示乱码时切换另一种", UiKit.FontSmall, UiKit.TextSub); csTip.Location = new Point(286, y + 6);
            y += 48;
            _printAuto = new CheckBox { Text = "结算后自动打印小票", Location = new Point(150, y), AutoSize = true, Font = UiKit.FontNormal };
            y += 48;
            var save = UiKit.PrimaryButton("保存打印设置", 130, 36);
            save.Location = new Point(150, y);
            save.Click += (s, e) => SavePrint();
            var test = UiKit.Button("测试打印", 100, 36);
            test.Location = new Point(290, y);
            test.Click += (s, e) => TestPrint();
            _printStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _printStatus.Location = new Point(410, y + 8);
            var drawer = new LinkLabel
            {
                Text = "开钱箱", Location = new Point(150, y + 52), AutoSize = true,
                Font = UiKit.FontNormal, LinkColor = UiKit.Primary, ActiveLinkColor = UiKit.PrimaryDark
            };
            drawer.LinkClicked += (s, e) => OpenDrawer();
            p.Controls.AddRange(new Control[] { pn, _printerName, portTip, cs, _printerCharset, csTip, _printAuto, save, test, drawer, _printStatus });
            return p;
        }

        /// <summary>可编辑下拉（枚举项 + 任意输入）：枚举不到的打印机或端口允许自填。</summary>
        private static ComboBox EditableCombo(int x, int y, int width)
        {
            // DropDownStyle is left at its default, DropDown, which allows free text alongside the
            // listed items.
            return new ComboBox { Location = new Point(x, y), Width = width, Font = UiKit.FontNormal };
        }

        /// <summary>忽略大小写判重（避免重复追加同名项）。</summary>
        private static bool ComboHasIgnoreCase(ComboBox box, string text)
        {
            // Only string items are compared, with ordinal case-insensitive equality, so "com3"
            // matches "COM3".
            foreach (var o in box.Items)
            {
                if (o is string s && s.Equals(text, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>加载打印配置 + 打印机枚举。</summary>
        private void LoadPrint()
        {
            JObject cfg;
            // A slave builds, from its own printer and port lists and its local config, the same
            // JSON shape the server returns, so the code after the branch fills the controls the
            // same way in both cases.
            if (Host.IsSlave)
            {
                // 副机：枚举本机打印机与端口，回显本机配置
                cfg = new JObject();
                var arr = new JArray();
                foreach (string n in PrinterDiscovery.InstalledPrinters()) arr.Add(n);
                cfg["installed_printers"] = arr;
                var portArr = new JArray();
                foreach (string n in PrinterDiscovery.AvailablePorts()) portArr.Add(n);
                cfg["available_ports"] = portArr;
                cfg["printer_name"] = Host.LocalConfig("printer_name", "");
                cfg["printer_charset"] = Host.LocalConfig("printer_charset", "GBK");
                // Local defaults: no printer name, GBK, auto-print on.
                cfg["print_auto"] = Host.LocalConfig("print_auto", "1");
            }
            else
            {
                try
                {
                    ApiResult cr = _api.Get("/api/device/print-config");
                    // On a failed read the status label shows the error and the controls keep
                    // their old values.
                    if (!cr.Ok) { _printStatus.Text = cr.Message; return; }
                    cfg = (JObject)cr.Data;
                }
                catch (ApiClientException e) { _printStatus.Text = e.Message; return; }
            }
            // The list is rebuilt on each load, printers first, then ports.
            _printerName.Items.Clear();
            if (cfg["installed_printers"] is JArray installed)
                foreach (JToken t in installed) _printerName.Items.Add((string)t);
            if (cfg["available_ports"] is JArray ports)
                foreach (JToken t in ports) _printerName.Items.Add((string)t);
            string current = MemberPageImpl.Str(cfg["printer_name"]).Trim();
            // A saved port that is missing from the enumeration is appended as an item; a saved
            // name that is not a port stays only as typed text.
            if (current.Length > 0 && PrinterDiscovery.IsPortName(current) && !ComboHasIgnoreCase(_printerName, current))
                _printerName.Items.Add(current);   // 已保存的端口枚举里没有 → 兜底追加
            _printerName.Text = MemberPageImpl.Str(cfg["printer_name"]);
            string cs = MemberPageImpl.Str(cfg["printer_charset"]);
            // Only UTF-8, in any case, selects index 1; any other or empty value selects GBK.
            _printerCharset.SelectedIndex = "UTF-8".Equals(cs, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Auto-print is on for any value except "0".
            _printAuto.Checked = !"0".Equals(MemberPageImpl.Str(cfg["print_auto"]));
            _printStatus.Text = "";
        }

        private void SavePrint()
        {
            // All three values are sent as strings, print_auto as "1" or "0".
            var body = new JObject
            {
                ["printer_name"] = _printerName.Text.Trim(),
                ["printer_charset"] = (string)_printerCharset.SelectedItem,
                ["print_auto"] = _printAuto.Checked ? "1" : "0"
            };
            // A slave keeps its printer settings in local config without posting to the server,
            // and ResyncLocalPrinter runs after all three keys are written.
            if (Host.IsSlave)
            {
                Host.SaveLocalConfig("printer_name", (string)body["printer_name"]);
                Host.SaveLocalConfig("printer_charset", (string)body["printer_charset"]);
                Host.SaveLocalConfig("print_auto", (string)body["print_auto"]);
                Host.ResyncLocalPrinter();
                _printStatus.Text = "已保存（" + DateTime.Now.ToString("HH:mm:ss") + "，本机生效）";
                return;
            }
            try
            {
                ApiResult r = _api.Post("/api/device/print-config", body);
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                _printStatus.Text = "已保存（" + DateTime.Now.ToString("HH:mm:ss") + "）";
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        private void TestPrint()
        {
            // On a slave the request carries selfPrint, and the response says where to print: a
            // true clientPrint hands the response itself to LocalPrint.PrintSync, whose return
            // value is shown as a byte count.
            if (Host.IsSlave)
            {
                // 副机：请求测试单内容，需本机打印时由本机直接打印，否则由主机代打
                try
                {
                    ApiResult rs = _api.Post("/api/device/test-print", new JObject { ["selfPrint"] = true });
                    if (!rs.Ok) { UiKit.Error(this, rs.Message, "错误"); return; }
                    var d = (JObject)rs.Data;
                    // Each flag counts only as a JSON boolean true; a string "true" or a number
                    // falls through to the next branch.
                    if (d["clientPrint"] is JToken cpT && cpT.Type == JTokenType.Boolean && (bool)cpT)
                    {
                        try
                        {
                            int n = LocalPrint.PrintSync(d);
                            UiKit.Info(this, "测试小票已发送（" + n + " 字节）", "提示");
                        }
                        catch (Exception ex) { UiKit.Error(this, "打印失败：" + ex.Message, "错误"); }
                    }
                    else if (d["ok"] is JToken okT && okT.Type == JTokenType.Boolean && (bool)okT)
                        UiKit.Info(this, "测试小票已发送（主机代打 " + MemberPageImpl.Str(d["size"]) + " 字节）", "提示");
                    else
                        UiKit.Error(this, "打印失败：" + MemberPageImpl.Str(d["error"]), "错误");
                }
                catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
                return;
            }
            try
            {
                // Single or master station: the server prints and reports ok, size and error.
                ApiResult r = _api.Post("/api/device/test-print", new JObject());
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                if ((bool)r.Data["ok"]) UiKit.Info(this, "测试小票已发送（" + MemberPageImpl.Str(r.Data["size"]) + " 字节）", "提示");
                else UiKit.Error(this, "打印失败：" + MemberPageImpl.Str(r.Data["error"]), "错误");
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        /// <summary>
        /// A slave opens its drawer through LocalPrint directly, showing any exception as an error;
        /// other modes ask the server.
        /// </summary>
        private void OpenDrawer()
        {
            if (Host.IsSlave)
            {
                try { LocalPrint.OpenDrawerLocal(); UiKit.Info(this, "开钱箱指令已发送", "提示"); }
                catch (Exception ex) { UiKit.Error(this, ex.Message, "错误"); }
                return;
            }
            try
            {
                ApiResult r = _api.Post("/api/device/open-drawer", new JObject());
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                UiKit.Info(this, "开钱箱指令已发送", "提示");
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        // =================== 电子结账单 ===================
        private TabPage BuildEReceiptTab()
        {
            // Builds the electronic receipt page with the auto-generate switch and its save
            // button.
            var p = new TabPage("电子结账单") { BackColor = UiKit.Bg, AutoScroll = true };
            int y = 24;
            var title = UiKit.Label("电子结账单", UiKit.F(12, FontStyle.Bold)); title.Location = new Point(28, y);
            y += 36;
            var tip = UiKit.Label(
                "结账后自动生成票据图片（含明细/优惠/实收/支付方式/门店信息），可在「销售流水 → 电子结账单」查看、重新生成、另存为图片。\r\n关闭「自动生成」后结账不再出图，历史单据仍可在销售流水里手动生成。",
                UiKit.FontSmall, UiKit.TextSub); tip.Location = new Point(28, y); tip.AutoSize = true; tip.MaximumSize = new Size(780, 0);
            // Places the switch 16 px below however many lines the 780-wide tip wraps to, so a
            // longer tip doesn't overlap it.
            y = tip.Top + tip.GetPreferredSize(new Size(780, 0)).Height + 16;
            _erAuto = Switch("结账后自动生成电子结账单", 260, y);
            // Stays checked until LoadEReceipt reads the server's value.
            _erAuto.Checked = true;
            y += 40;
            var save = UiKit.PrimaryButton("保存电子结账单设置", 170, 36);
            save.Location = new Point(260, y);
            save.Click += (s, e) => SaveEReceipt();
            _erStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _erStatus.Location = new Point(442, y + 9);

            p.Controls.AddRange(new Control[] { title, tip, _erAuto, save, _erStatus });
            return p;
        }

        /// <summary>
        /// Fills the auto switch, and the merchant fields only when they exist; switches missing
        /// from the response read as on through IsSwitchOn.
        /// </summary>
        private void LoadEReceipt()
        {
            try
            {
                ApiResult r = _api.Get("/api/settings/e-receipt");
                if (!r.Ok) { _erStatus.Text = r.Message; return; }
                JObject d = (JObject)r.Data;
                _erAuto.Checked = IsSwitchOn(d["auto"]);
                if (_erMchid != null)
                {
                    _erMchid.Text = MemberPageImpl.Str(d["mchid"]);
                    _erSubMchid.Text = MemberPageImpl.Str(d["subMchid"]);
                    _erSerial.Text = MemberPageImpl.Str(d["serialNo"]);
                    _erPublicKeyId.Text = MemberPageImpl.Str(d["publicKeyId"]);
                    _erUploadEnable.Checked = IsSwitchOn(d["uploadEnable"]);
                    // The private key is not shown back: the box is cleared, and only
                    // privateKeySet decides the hint's text and colour.
                    _erPrivateKey.Text = "";
                    // privateKeySet counts as false when it is absent or JSON null.
                    bool keySet = d["privateKeySet"] != null && d["privateKeySet"].Type != JTokenType.Null
                        && d["privateKeySet"].Value<bool>();
                    _erKeyHint.Text = keySet ? "私钥已配置（留空保持不变）" : "私钥未配置";
                    _erKeyHint.ForeColor = keySet ? UiKit.Success : UiKit.Danger;
                }
            }
            catch (ApiClientException e) { _erStatus.Text = e.Message; }
        }

        private void SaveEReceipt()
        {
            // auto is always sent; the merchant fields join only when those inputs exist.
            var body = new JObject { ["auto"] = _erAuto.Checked };
            string keyText = "";
            if (_erMchid != null)
            {
                body["mchid"] = _erMchid.Text.Trim();
                body["subMchid"] = _erSubMchid.Text.Trim();
                body["serialNo"] = _erSerial.Text.Trim();
                body["publicKeyId"] = _erPublicKeyId.Text.Trim();
                body["uploadEnable"] = _erUploadEnable.Checked;
                // 私钥留空则不提交该键，保持不变
                keyText = _erPrivateKey.Text.Trim();
                if (keyText.Length > 0) body["privateKey"] = keyText;
            }
            try
            {
                ApiResult r = _api.Post("/api/settings/e-receipt", body);
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                _erStatus.Text = "已保存（" + DateTime.Now.ToString("HH:mm:ss") + "）";
                // After a save that included a key, the box is emptied and the hint turns to
                // configured, matching what LoadEReceipt would show.
                if (keyText.Length > 0)
                {
                    _erPrivateKey.Text = "";
                    _erKeyHint.Text = "私钥已配置（留空保持不变）";
                    _erKeyHint.ForeColor = UiKit.Success;
                }
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        // =================== 小票设置 ===================
        private TabPage BuildReceiptTab()
        {
            // Four 300-wide inputs and the width combo sit in rows 46 px apart from y 24; the five
            // display switches share one row, 120 px apart.
            var p = new TabPage("小票设置") { BackColor = UiKit.Bg };
            int y = 24;
            var l1 = UiKit.Label("店名", UiKit.FontNormal); l1.Location = new Point(28, y + 4);
            _shopName = UiKit.Input(300); _shopName.Location = new Point(120, y);
            y += 46;
            var l2 = UiKit.Label("地址", UiKit.FontNormal); l2.Location = new Point(28, y + 4);
            _shopAddress = UiKit.Input(300); _shopAddress.Location = new Point(120, y);
            y += 46;
            var l3 = UiKit.Label("电话", UiKit.FontNormal); l3.Location = new Point(28, y + 4);
            _shopPhone = UiKit.Input(300); _shopPhone.Location = new Point(120, y);
            y += 46;
            var l4 = UiKit.Label("底部语", UiKit.FontNormal); l4.Location = new Point(28, y + 4);
            _footerText = UiKit.Input(300); _footerText.Location = new Point(120, y);
            y += 46;
            var l5 = UiKit.Label("纸宽", UiKit.FontNormal); l5.Location = new Point(28, y + 4);
            _width = new ComboBox { Location = new Point(120, y), Width = 120, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            // Only these two widths exist; LoadReceipt, SampleReceipt and RefreshReceiptPreview
            // treat anything other than "80" as 58.
            _width.Items.Add("58"); _width.Items.Add("80");
            y += 46;
            var l6 = UiKit.Label("显示项目", UiKit.FontNormal); l6.Location = new Point(28, y + 2);
            _showTime = Switch("打印时间", 120, y);
            _showOperator = Switch("收银员", 240, y);
            _showMember = Switch("会员信息", 360, y);
            _showDiscount = Switch("优惠行", 480, y);
            _showPayMethod = Switch("支付方式", 600, y);
            y += 56;
            var save = UiKit.PrimaryButton("保存小票设置", 130, 36);
            save.Location = new Point(120, y);
            save.Click += (s, e) => SaveReceipt();
            _receiptStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _receiptStatus.Location = new Point(270, y + 8);
            _receiptPreview = new TicketPreviewPanel { Location = new Point(696, 16), Size = new Size(368, 712) };

            // Every field redraws the preview on change, so the sample ticket follows unsaved
            // edits.
            WatchPreview(_shopName); WatchPreview(_shopAddress); WatchPreview(_shopPhone); WatchPreview(_footerText);
            WatchPreview(_width); WatchPreview(_showTime); WatchPreview(_showOperator); WatchPreview(_showMember);
            WatchPreview(_showDiscount); WatchPreview(_showPayMethod);
            // The first render runs before any load; with no width selected it uses 58.
            RefreshReceiptPreview();

            p.Controls.AddRange(new Control[]
            {
                l1, _shopName, l2, _shopAddress, l3, _shopPhone, l4, _footerText, l5, _width, l6,
                _showTime, _showOperator, _showMember, _showDiscount, _showPayMethod, save, _receiptStatus, _receiptPreview
            });

            // 预览固定右栏；窗口变窄时下移成整页可纵向滚动，宽度收到至少 240 保证截断正常
            p.AutoScroll = true;
            // Keeps the 368×712 preview at x 696 when the page fits it plus a 12-px gap; otherwise
            // moves it below the form at y 372 and widens it to the page width minus 56, at least
            // 240. If Dpi returns its argument, a 1100-wide page keeps the right column (696 + 368
            // + 12 = 1076), and a 900-wide page gets an 844-wide preview under the form.
            Action fitPreview = () =>
            {
                int pw = UiKit.Dpi(368), ph = UiKit.Dpi(712);
                if (UiKit.Dpi(696) + pw + UiKit.Dpi(12) <= p.ClientSize.Width)
                {
                    _receiptPreview.Location = new Point(UiKit.Dpi(696), UiKit.Dpi(16));
                    _receiptPreview.Size = new Size(pw, ph);
                }
                else
                {
                    int w = Math.Max(UiKit.Dpi(240), p.ClientSize.Width - UiKit.Dpi(56));
                    _receiptPreview.Location = new Point(UiKit.Dpi(28), UiKit.Dpi(372));
                    _receiptPreview.Size = new Size(w, ph);
                }
            };
            p.SizeChanged += (s, e) => fitPreview();
            // Runs once now so the first placement matches the page size.
            fitPreview();
            return p;
        }

        private static CheckBox Switch(string text, int x, int y)
        {
            return new CheckBox { Text = text, Location = new Point(x, y), AutoSize = true, Font = UiKit.FontNormal };
        }

        /// <summary>
        /// Fills the fields from the server and redraws the preview once more at the end; each
        /// assignment also triggers a redraw through WatchPreview.
        /// </summary>
        private void LoadReceipt()
        {
            try
            {
                ApiResult r = _api.Get("/api/settings/receipt");
                if (!r.Ok) { _receiptStatus.Text = r.Message; return; }
                JObject d = (JObject)r.Data;
                _shopName.Text = MemberPageImpl.Str(d["shopName"]);
                _shopAddress.Text = MemberPageImpl.Str(d["shopAddress"]);
                _shopPhone.Text = MemberPageImpl.Str(d["shopPhone"]);
                _footerText.Text = MemberPageImpl.Str(d["footerText"]);
                // Only "80" selects the wider paper; anything else, including empty, selects 58.
                _width.SelectedIndex = "80".Equals(MemberPageImpl.Str(d["width"])) ? 1 : 0;
                _showTime.Checked = IsSwitchOn(d["showTime"]);
                _showOperator.Checked = IsSwitchOn(d["showOperator"]);
                _showMember.Checked = IsSwitchOn(d["showMember"]);
                _showDiscount.Checked = IsSwitchOn(d["showDiscount"]);
                _showPayMethod.Checked = IsSwitchOn(d["showPayMethod"]);
                RefreshReceiptPreview();
            }
            catch (ApiClientException e) { _receiptStatus.Text = e.Message; }
        }

        /// <summary>
        /// A value that is missing, JSON null or not convertible to bool counts as on, so a
        /// response without a key leaves that receipt line shown.
        /// </summary>
        private static bool IsSwitchOn(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return true; // 默认各项都勾选
            try { return t.Value<bool>(); } catch (Exception) { return true; }
        }

        private void SaveReceipt()
        {
            // Sends the trimmed texts, the selected width string and the five switches as
            // booleans.
            var body = new JObject
            {
                ["shopName"] = _shopName.Text.Trim(),
                ["shopAddress"] = _shopAddress.Text.Trim(),
                ["shopPhone"] = _shopPhone.Text.Trim(),
                ["footerText"] = _footerText.Text.Trim(),
                ["width"] = (string)_width.SelectedItem,
                ["showTime"] = _showTime.Checked,
                ["showOperator"] = _showOperator.Checked,
                ["showMember"] = _showMember.Checked,
                ["showDiscount"] = _showDiscount.Checked,
                ["showPayMethod"] = _showPayMethod.Checked
            };
            try
            {
                ApiResult r = _api.Post("/api/settings/receipt", body);
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                _receiptStatus.Text = "已保存（" + DateTime.Now.ToString("HH:mm:ss") + "）";
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        /// <summary>小票字段改动即时刷新样票（按输入框当前值，不要求先保存）。</summary>
        private void WatchPreview(Control c)
        {
            // Hooks the change event that matches the control's type; controls of any other type
            // get no handler.
            if (c is TextBox tb) tb.TextChanged += (s, e) => RefreshReceiptPreview();
            else if (c is ComboBox cb) cb.SelectedIndexChanged += (s, e) => RefreshReceiptPreview();
            else if (c is CheckBox ck) ck.CheckedChanged += (s, e) => RefreshReceiptPreview();
        }

        /// <summary>
        /// Builds a fixed sample order from the current field values for the preview. The figures
        /// agree: 7.00 + 6.00 + 7.44 = 20.44 total, minus a 2.00 discount = 18.44 payable; the 1.24
        /// × 6.00 line is flagged isWeight.
        /// </summary>
        private JObject SampleReceipt()
        {
            var items = new JArray
            {
                new JObject { ["name"] = "可乐", ["qty"] = 2, ["price"] = 3.5, ["subtotal"] = 7.0 },
                new JObject { ["name"] = "薯条", ["qty"] = 1, ["price"] = 6.0, ["subtotal"] = 6.0 },
                new JObject { ["name"] = "苹果", ["qty"] = 1.24, ["price"] = 6.0, ["subtotal"] = 7.44, ["isWeight"] = true }
            };
            return new JObject
            {
                ["width"] = ((string)_width.SelectedItem) == "80" ? "80" : "58",
                ["shopName"] = _shopName.Text.Trim(),
                ["shopAddress"] = _shopAddress.Text.Trim(),
                ["shopPhone"] = _shopPhone.Text.Trim(),
                ["footerText"] = _footerText.Text.Trim(),
                ["orderNo"] = "20261008-0001",
                ["createTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["operator"] = "01",
                ["memberPhone"] = "13800000000",
                ["showTime"] = _showTime.Checked,
                ["showOperator"] = _showOperator.Checked,
                ["showMember"] = _showMember.Checked,
                ["showDiscount"] = _showDiscount.Checked,
                ["showPayMethod"] = _showPayMethod.Checked,
                ["items"] = items,
                ["total"] = 20.44,
                ["discount"] = 2.0,
                ["payable"] = 18.44,
                ["payMethod"] = "微信支付"
            };
        }

        private void RefreshReceiptPreview()
        {
            // Returns while the preview panel doesn't exist yet; otherwise renders the sample
            // through EscPos.Receipt and shows it at width 80 or 58.
            if (_receiptPreview == null) return;
            _receiptPreview.ShowTicket(EscPos.Receipt(SampleReceipt()), ((string)_width.SelectedItem) == "80" ? 80 : 58);
        }

        // =================== 支付方式（支付方式管理 + 拉卡拉被扫配置）===================
        private TabPage BuildPayMethodTab()
        {
            // Toolbar with add, edit, delete and refresh, then the payment method grid, and below
            // it a card for the lk_ merchant and terminal numbers.
            var p = new TabPage("支付方式") { BackColor = UiKit.Bg };
            var add = UiKit.PrimaryButton("新增", 90, 30);
            add.Location = new Point(12, 14);
            // Passing null to EditPayMethod creates a new method.
            add.Click += (s, e) => EditPayMethod(null);
            var edit = UiKit.Button("编辑", 90, 30);
            edit.Location = new Point(110, 14);
            edit.Click += (s, e) => EditPayMethod(CurrentPayMethod());
            var del = UiKit.DangerOutlineButton("删除", 90, 30);
            del.Location = new Point(208, 14);
            del.Click += (s, e) => DeletePayMethod();
            var refresh = UiKit.Button("刷新", 90, 30);
            refresh.Location = new Point(306, 14);
            refresh.Click += (s, e) => { LoadPayMethods(); LoadLakala(); };
            _pmStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _pmStatus.Location = new Point(410, 20);

            _pmGrid = new DataGridView();
            UiKit.StyleGrid(_pmGrid, "settings.paymethods", true);
            _pmGrid.Columns.Add("name", "名称");
            _pmGrid.Columns.Add("sort", "排序");
            _pmGrid.Columns.Add("enabled", "状态");
            _pmGrid.Columns["name"].FillWeight = 50;
            _pmGrid.Columns["sort"].FillWeight = 20;
            _pmGrid.Columns["enabled"].FillWeight = 30;
            // Sorting is turned off because grid row indexes are used as indexes into _pmRows; a
            // sorted grid would map rows to the wrong objects.
            foreach (DataGridViewColumn c in _pmGrid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            _pmGrid.Location = new Point(12, 56);
            _pmGrid.Size = new Size(800, 300);
            _pmGrid.CellDoubleClick += (s, e) =>
            {
                // RowIndex is -1 for the header row, so header double-clicks are ignored.
                if (e.RowIndex >= 0) EditPayMethod(_pmRows[e.RowIndex]);
            };

            // 拉卡拉配置卡片（聚合支付被扫）
            var card = new Panel { BackColor = UiKit.CardBg, Location = new Point(12, 400), Size = new Size(800, 160) };
            var ttl = UiKit.Label("拉卡拉（聚合支付被扫）配置", UiKit.FontBold); ttl.Location = new Point(16, 12);
            var l1 = UiKit.Label("商户号 *", UiKit.FontNormal); l1.Location = new Point(16, 50);
            _lkMchNo = UiKit.Input(220); _lkMchNo.Location = new Point(110, 46);
            var l2 = UiKit.Label("终端号 *", UiKit.FontNormal); l2.Location = new Point(350, 50);
            _lkTermNo = UiKit.Input(220); _lkTermNo.Location = new Point(444, 46);
            var save = UiKit.PrimaryButton("保存拉卡拉配置", 150, 36);
            save.Location = new Point(16, 100);
            save.Click += (s, e) => SaveLakala();
            _lkStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _lkStatus.Location = new Point(180, 110);
            card.Controls.AddRange(new Control[] { ttl, l1, _lkMchNo, l2, _lkTermNo, save, _lkStatus });

            p.Controls.AddRange(new Control[] { add, edit, del, refresh, _pmStatus, _pmGrid, card });
            // On resize the grid takes the page width minus 24 (at least 400) and the height above
            // a 180-px band; the card sits 170 from the bottom but no higher than y 190. If Dpi
            // returns its argument, a 900×700 page gives an 876×464 grid and a card at y 530.
            p.Resize += (s, e) =>
            {
                int pw = p.ClientSize.Width, ph = p.ClientSize.Height;
                _pmGrid.Width = Math.Max(UiKit.Dpi(400), pw - UiKit.Dpi(24));
                _pmGrid.Height = Math.Max(UiKit.Dpi(120), ph - UiKit.Dpi(56) - UiKit.Dpi(180));
                card.Location = new Point(UiKit.Dpi(12), Math.Max(UiKit.Dpi(190), ph - UiKit.Dpi(170)));
                card.Size = new Size(Math.Max(UiKit.Dpi(400), pw - UiKit.Dpi(24)), UiKit.Dpi(160));
            };
            return p;
        }

        private JObject CurrentPayMethod()
        {
            // Maps the grid's current row to its object in _pmRows; returns null with no grid or
            // no current row.
            return _pmGrid != null && _pmGrid.CurrentRow != null ? _pmRows[_pmGrid.CurrentRow.Index] : null;
        }

        private void LoadPayMethods()
        {
            try
            {
                ApiResult r = _api.Get("/api/paymethod/list");
                if (!r.Ok) { _pmStatus.Text = r.Message; return; }
                // Both lists are cleared together so that row indexes keep matching _pmRows.
                _pmRows.Clear();
                _pmGrid.Rows.Clear();
                if (r.Data is JArray arr)
                {
                    foreach (JToken t in arr)
                    {
                        var o = (JObject)t;
                        _pmRows.Add(o);
                        JToken en = o["enabled"];
                        // enabled counts as on when it is missing or null, a true boolean, or any
                        // non-zero number. Example: 0 shows as disabled, while 1 or 2 shows as
                        // enabled.
                        bool on = en == null || en.Type == JTokenType.Null
                            || (en.Type == JTokenType.Boolean ? en.Value<bool>() : en.Value<int>() != 0);
                        _pmGrid.Rows.Add(MemberPageImpl.Str(o["name"]), MemberPageImpl.Str(o["sort"]), on ? "启用" : "停用");
                    }
                }
                _pmStatus.Text = "共 " + _pmRows.Count + " 项（扫码通道「拉卡拉/易宝」二选一）";
            }
            catch (ApiClientException e) { _pmStatus.Text = e.Message; }
        }

        private void EditPayMethod(JObject row)
        {
            PayMethodEditDialog dlg;
            // Cancelling the dialog changes nothing; otherwise name, sort and the enabled flag as
            // 1 or 0 are posted, plus the row's id when editing, and the list is reloaded.
            using (dlg = new PayMethodEditDialog(row))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var body = new JObject { ["name"] = dlg.MethodName, ["sort"] = dlg.Sort, ["enabled"] = dlg.MethodEnabled ? 1 : 0 };
                if (row != null) body["id"] = row["id"].Value<long>();
                try
                {
                    ApiResult rs = _api.Post("/api/paymethod", body);
                    if (!rs.Ok) { UiKit.Error(this, rs.Message.Length > 0 ? rs.Message : "保存失败", "错误"); return; }
                    LoadPayMethods();
                }
                catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
            }
        }

        private void DeletePayMethod()
        {
            JObject row = CurrentPayMethod();
            // Needs a current row and a confirmation; the id goes into the URL path, and the list
            // reloads after success.
            if (row == null) { UiKit.Info(this, "请先选择支付方式", "提示"); return; }
            string name = MemberPageImpl.Str(row["name"]);
            if (!UiKit.Confirm(this, "确定删除支付方式「" + name + "」？", "确认")) return;
            try
            {
                ApiResult r = _api.Delete("/api/paymethod/" + MemberPageImpl.Str(row["id"]));
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "删除失败", "错误"); return; }
                LoadPayMethods();
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        private void LoadLakala()
        {
            try
            {
                // Reads lk_mch_no and lk_term_no from the same config endpoint that LoadMode and
                // LoadUpgrade use.
                ApiResult r = _api.Get("/api/settings/config");
                if (!r.Ok) { _lkStatus.Text = r.Message; return; }
                var d = (JObject)r.Data;
                _lkMchNo.Text = MemberPageImpl.Str(d["lk_mch_no"]);
                _lkTermNo.Text = MemberPageImpl.Str(d["lk_term_no"]);
            }
            catch (ApiClientException e) { _lkStatus.Text = e.Message; }
        }

        private void SaveLakala()
        {
            string mch = _lkMchNo.Text.Trim(), term = _lkTermNo.Text.Trim();
            // Both numbers are trimmed and required; the post uses the keys mchNo and termNo, not
            // the lk_ names that are read back.
            if (mch.Length == 0 || term.Length == 0) { UiKit.Error(this, "商户号与终端号必填（由拉卡拉提供）", "错误"); return; }
            try
            {
                ApiResult r = _api.Post("/api/settings/lakala", new JObject { ["mchNo"] = mch, ["termNo"] = term });
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "保存失败", "错误"); return; }
                _lkStatus.Text = "已保存（" + DateTime.Now.ToString("HH:mm:ss") + "）";
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        // =================== 通讯秤（电子秤，连续传输模式读重）===================
        // 配置项 enabled / port / baud：启用后收银台扫称重商品时自动读稳定重量作数量

        private TabPage BuildScaleTab()
        {
            // Scale page: enable switch, serial port and baud pickers, a test button and save;
            // both pickers are drop-down lists, so only listed ports and rates can be chosen.
            var p = new TabPage("通讯秤") { BackColor = UiKit.Bg };
            _scaleEnabledBox = new CheckBox { Text = "启用通讯秤（称重商品在收银台扫码后自动读取稳定重量入车）", Location = new Point(28, 30), AutoSize = true, Font = UiKit.FontNormal };
            var portLbl = UiKit.Label("串口", UiKit.FontNormal); portLbl.Location = new Point(28, 78);
            _scalePort = new ComboBox { Location = new Point(140, 74), Width = 160, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            var refresh = UiKit.Button("刷新串口", 100, 30);
            refresh.Location = new Point(310, 73);
            // Refresh keeps the current selection while the ports are re-enumerated.
            refresh.Click += (s, e) => RefreshPorts(_scalePort.Text?.Trim() ?? "");
            var portTip = UiKit.Label("从本机枚举（USB 转串口插入后点「刷新串口」）", UiKit.FontSmall, UiKit.TextSub); portTip.Location = new Point(424, 79);
            var baudLbl = UiKit.Label("波特率", UiKit.FontNormal); baudLbl.Location = new Point(28, 122);
            _scaleBaud = new ComboBox { Location = new Point(140, 118), Width = 160, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            // Fixed baud list; LoadScale picks 9600 when the saved value is not in it.
            _scaleBaud.Items.AddRange(new object[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
            var test = UiKit.Button("测试秤（按当前选择）", 170, 30);
            test.Location = new Point(310, 121);
            test.Click += (s, e) => TestScale();
            var save = UiKit.PrimaryButton("保存通讯秤设置", 150, 38);
            save.Location = new Point(140, 172);
            save.Click += (s, e) => SaveScale();
            _scaleStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _scaleStatus.Location = new Point(310, 181);
            var tip = UiKit.Label(
                "顶尖 OS2/PS1X 设为「连续传输」模式：开机后【清除】→【设定】→调至 C2/连续 →【设定】（默认 9600）。\r\n" +
                "点「测试秤」可先试连确认读数（未保存也可测）；保存后返回收银台即自动连接。\r\n" +
                "收银台顶栏实时显示重量（快餐卤味/水果店称重场景）；称重商品（档案勾选「称重商品」）扫码时自动读稳定重量作数量。",
                UiKit.FontSmall, UiKit.TextSub); tip.Location = new Point(28, 232); tip.MaximumSize = new Size(760, 0);
            p.Controls.AddRange(new Control[] { _scaleEnabledBox, portLbl, _scalePort, refresh, portTip, baudLbl, _scaleBaud, test, save, _scaleStatus, tip });
            UiKit.BindEnable(_scaleEnabledBox, new Control[] { portLbl, baudLbl, _scalePort, _scaleBaud, refresh, test });
            return p;
        }

        /// <summary>
        /// Rebuilds the list from SerialPort.GetPortNames and re-adds keep if it is missing, so a
        /// saved adapter that is unplugged stays selectable. Example: enumerated COM1 and COM3 with
        /// keep "COM7" list all three and select COM7; with keep empty, the first enumerated port
        /// is selected.
        /// </summary>
        private void RefreshPorts(string keep)
        {
            _scalePort.Items.Clear();
            foreach (string n in System.IO.Ports.SerialPort.GetPortNames()) _scalePort.Items.Add(n);
            // 已保存/已选的口不在枚举里时仍保留
            if (!string.IsNullOrEmpty(keep) && !_scalePort.Items.Contains(keep)) _scalePort.Items.Add(keep);
            if (!string.IsNullOrEmpty(keep)) _scalePort.SelectedItem = keep;
            else if (_scalePort.Items.Count > 0) _scalePort.SelectedIndex = 0;
        }

        private void LoadScale()
        {
            try
            {
                ApiResult r = _api.Get("/api/settings/scale");
                if (!r.Ok) { _scaleStatus.Text = r.Message; return; }
                var d = (JObject)r.Data;
                // enabled is on for "1" or "true" in any case; every other value turns it off.
                string en = MemberPageImpl.Str(d["enabled"]);
                _scaleEnabledBox.Checked = en == "1" || "true".Equals(en, StringComparison.OrdinalIgnoreCase);
                RefreshPorts(MemberPageImpl.Str(d["port"]).Trim());
                string baud = MemberPageImpl.Str(d["baud"]).Trim();
                // An empty baud becomes 9600, and a value missing from the list also falls back to
                // the 9600 item.
                int bi = _scaleBaud.FindStringExact(baud.Length == 0 ? "9600" : baud);
                _scaleBaud.SelectedIndex = bi >= 0 ? bi : _scaleBaud.FindStringExact("9600");
            }
            catch (ApiClientException e) { _scaleStatus.Text = e.Message; }
        }

        private void TestScale()
        {
            // Tests the current, possibly unsaved, port and baud: a blank port stops with a hint,
            // and a baud that doesn't parse or isn't positive becomes 9600.
            string port = (_scalePort.Text ?? "").Trim();
            if (port.Length == 0) { UiKit.Info(this, "请先选择串口（点「刷新串口」枚举本机口）", "提示"); return; }
            int baud;
            if (!int.TryParse((_scaleBaud.Text ?? "").Trim(), out baud)) baud = 9600;
            if (baud <= 0) baud = 9600;
            // 弹窗实时显示读数，看得到重量即说明连续传输输出正常
            using (var dlg = new ScaleTestDialog(port, baud))
                dlg.ShowDialog(this);
        }

        private void SaveScale()
        {
            // A port is required only when the scale is enabled; the baud is sent as its text.
            bool en = _scaleEnabledBox.Checked;
            string port = (_scalePort.Text ?? "").Trim();
            if (en && port.Length == 0) { UiKit.Error(this, "请选择串口（点「刷新串口」枚举本机口）", "错误"); return; }
            string baud = (_scaleBaud.Text ?? "9600").Trim();
            try
            {
                ApiResult r = _api.Post("/api/settings/scale", new JObject { ["enabled"] = en, ["port"] = port, ["baud"] = baud });
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "保存失败", "错误"); return; }
                _scaleStatus.Text = "已保存（" + DateTime.Now.ToString("HH:mm:ss") + "），下次进入收银台自动生效";
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        // =================== 运行模式 ===================
        private static readonly string[] AppModeValues = { "SINGLE", "MASTER", "SLAVE" };

        /// <summary>
        /// Mode items are added in the order of AppModeValues, so SaveMode turns the selected index
        /// straight into the mode string.
        /// </summary>
        private TabPage BuildModeTab()
        {
            var p = new TabPage("运行模式") { BackColor = UiKit.Bg };
            int y = 30;
            var l1 = UiKit.Label("站点模式", UiKit.FontNormal); l1.Location = new Point(28, y + 4);
            _appMode = new ComboBox { Location = new Point(140, y), Width = 200, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _appMode.Items.Add("单机"); _appMode.Items.Add("主机"); _appMode.Items.Add("副机");
            y += 50;
            var l2 = UiKit.Label("服务端口", UiKit.FontNormal); l2.Location = new Point(28, y + 4);
            _apiPort = UiKit.Input(200); _apiPort.Location = new Point(140, y);
            y += 50;
            var l3 = UiKit.Label("主机 IP", UiKit.FontNormal); l3.Location = new Point(28, y + 4);
            _masterIp = UiKit.Input(200); _masterIp.Location = new Point(140, y);
            var l3tip = UiKit.Label("主机模式显示本机 IP；副机填主机 IP", UiKit.FontSmall, UiKit.TextSub); l3tip.Location = new Point(360, y + 6);
            // The binder gets the combo, the IP box, the SLAVE index 2, the MASTER index 1 and
            // NetInfo.LocalIpv4; LoadMode and SaveMode go through its Reset and SaveIp rather than
            // reading the IP box.
            _modeIp = new UiKit.ModeIpBinder(_appMode, _masterIp, 2, 1, NetInfo.LocalIpv4);
            y += 60;
            var save = UiKit.PrimaryButton("保存运行模式", 140, 38);
            save.Location = new Point(140, y);
            save.Click += (s, e) => SaveMode();
            var open = UiKit.Button("打开网页后台", 140, 38);
            open.Location = new Point(290, y);
            open.Click += (s, e) => OpenWebAdmin();
            _modeStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _modeStatus.Location = new Point(450, y + 9);
            p.Controls.AddRange(new Control[] { l1, _appMode, l2, _apiPort, l3, _masterIp, l3tip, save, open, _modeStatus });
            return p;
        }

        private void LoadMode()
        {
            // A slave reads mode, port and master IP from its local run config instead of the
            // server.
            if (Host.IsSlave)
            {
                try
                {
                    var lrc = Host.LocalRun;
                    string mode = lrc.AppMode();
                    // MASTER maps to 1 and SLAVE to 2; anything else, including empty, maps to 0,
                    // single.
                    int idx = "MASTER".Equals(mode) ? 1 : "SLAVE".Equals(mode) ? 2 : 0;
                    _apiPort.Text = lrc.Port().ToString();
                    _modeIp.Reset(lrc.MasterIp(), idx);
                    // The originals are taken after Reset, from SaveIp, so FinishModeSave compares
                    // values in the same form SaveMode sends.
                    _origMode = mode; _origIp = _modeIp.SaveIp; _origPort = lrc.Port();
                }
                catch (Exception ex) { _modeStatus.Text = ex.Message; return; }
                _modeStatus.Text = Host.BaseUrl == null
                    ? "副机模式：未连接到主机（可点登录页/本页「网络模式」自动发现，或切回单机）"
                    : "副机模式 → " + Host.BaseUrl.Replace("http://", "");
                return;
            }
            try
            {
                ApiResult r = _api.Get("/api/settings/config");
                if (!r.Ok) { _modeStatus.Text = r.Message; return; }
                var d = (JObject)r.Data;
                string mode = MemberPageImpl.Str(d["app_mode"]);
                int idx = "MASTER".Equals(mode) ? 1 : "SLAVE".Equals(mode) ? 2 : 0;
                _apiPort.Text = MemberPageImpl.Str(d["api_port"]);
                _modeIp.Reset(MemberPageImpl.Str(d["master_ip"]), idx);
                // _origPort becomes 0 when the port text isn't a number, so any later valid save
                // counts as a change.
                _origMode = mode; _origIp = _modeIp.SaveIp; int.TryParse(_apiPort.Text.Trim(), out _origPort);
            }
            catch (ApiClientException e) { _modeStatus.Text = e.Message; }
        }

        private void SaveMode()
        {
            // The port must parse and lie in 1–65535; 0, 70000 or text stop the save.
            if (!int.TryParse(_apiPort.Text.Trim(), out int port) || port < 1 || port > 65535)
            { UiKit.Error(this, "端口必须在 1-65535 之间", "错误"); return; }
            // No selection falls back to SINGLE.
            string mode = AppModeValues[_appMode.SelectedIndex < 0 ? 0 : _appMode.SelectedIndex];
            string ip = _modeIp.SaveIp;
            if (Host.IsSlave)
            {
                // 副机：运行配置保存在本机，保存后自动重启生效
                try { Host.LocalRun.SaveRun(mode, ip, port); }
                catch (Exception ex) { UiKit.Error(this, "保存失败：" + ex.Message, "错误"); return; }
                FinishModeSave(mode, ip, port);
                return;
            }
            var body = new JObject { ["appMode"] = mode, ["port"] = port, ["masterIp"] = ip };
            try
            {
                // Single or master stations post the run config to the server; both branches end
                // in FinishModeSave.
                ApiResult r = _api.Post("/api/settings/mode", body);
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                FinishModeSave(mode, ip, port);
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        /// <summary>保存成功后的收尾：配置与启动时一致则提示无需重启；否则自动重启程序生效
        /// （用户不用手动关了再开）。</summary>
        private void FinishModeSave(string mode, string ip, int port)
        {
            // Unchanged mode, IP and port skip the restart. Otherwise the originals are updated
            // first, so a second click before the restart reports no change.
            if (mode.Equals(_origMode) && ip == _origIp && port == _origPort) { _modeStatus.Text = "配置未变化，无需重启"; return; }
            _origMode = mode; _origIp = ip; _origPort = port;
            _modeStatus.Text = "已保存，正在自动重启收银程序生效…";
            // Refresh paints the status text at once, before the restart is scheduled.
            _modeStatus.Refresh();
            // A 600 ms WinForms timer lets the click handler return and the status show before
            // Program.RestartNow; the tick stops and disposes the timer so it fires once.
            var t = new Timer { Interval = 600 };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); Program.RestartNow(); };
            t.Start();
        }

        private void OpenWebAdmin()
        {
            int port = 18080;
            // Falls back to 18080 when the port text is not a positive number, then passes the
            // local web admin address to Process.Start; a failure is shown as an error.
            if (!int.TryParse(_apiPort.Text.Trim(), out port) || port <= 0) port = 18080;
            try { Process.Start("http://127.0.0.1:" + port + "/web/"); }
            catch (Exception ex) { UiKit.Error(this, "打开浏览器失败：" + ex.Message, "错误"); }
        }

        // =================== 升级通道 ===================
        private TabPage BuildUpgradeTab()
        {
            var p = new TabPage("升级通道") { BackColor = UiKit.Bg };
            var l = UiKit.Label("升级通道", UiKit.FontNormal); l.Location = new Point(28, 34);
            _channel = new ComboBox { Location = new Point(140, 30), Width = 200, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _channel.Items.Add("test"); _channel.Items.Add("prod");
            var switchBtn = UiKit.PrimaryButton("切换通道", 120, 38);
            switchBtn.Location = new Point(140, 86);
            switchBtn.Click += (s, e) => SaveChannel();
            var check = UiKit.Button("检测更新", 110, 38);
            check.Location = new Point(270, 86);
            check.Click += (s, e) => CheckUpdate();
            // Stays hidden until CheckUpdate finds a newer version, and installs with the URL and
            // name stored by that check.
            _installBtn = UiKit.PrimaryButton("下载并安装", 120, 38);
            _installBtn.Location = new Point(390, 86);
            _installBtn.Visible = false;
            _installBtn.Click += (s, e) => UpgradeHelper.RunUpgrade(this, _downloadUrl, _latestName);
            _upgradeInfo = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _upgradeInfo.Location = new Point(28, 150); _upgradeInfo.MaximumSize = new Size(700, 0);
            p.Controls.AddRange(new Control[] { l, _channel, switchBtn, check, _installBtn, _upgradeInfo });
            return p;
        }

        private void LoadUpgrade()
        {
            try
            {
                ApiResult r = _api.Get("/api/settings/config");
                if (!r.Ok) { _upgradeInfo.Text = r.Message; return; }
                JObject d = (JObject)r.Data;
                // Only "test" selects index 0; any other stored channel shows as prod.
                _channel.SelectedIndex = "test".Equals(MemberPageImpl.Str(d["upgrade_channel"])) ? 0 : 1;
                // The info text combines the build's version code, the current channel and each
                // channel's latest version from config.
                _upgradeInfo.Text = "当前版本：v1.0.379（versionCode " + WinVersion.Code + "）\r\n当前通道：" +
                    ("test".Equals(MemberPageImpl.Str(d["upgrade_channel"])) ? "测试" : "正式") + "\r\n" +
                    "测试通道最新版本号：" + MemberPageImpl.Str(d["upgrade_test_latest"]) + "　正式通道最新版本号：" + MemberPageImpl.Str(d["upgrade_prod_latest"]) + "\r\n" +
                    "点「检测更新」查询服务商发布的最新安装包。";
            }
            catch (ApiClientException e) { _upgradeInfo.Text = e.Message; }
        }

        private void SaveChannel()
        {
            // Switching to test asks for a password on the number pad and checks it locally;
            // cancelling returns null and aborts, and a mismatch shows an error. After the server
            // accepts a channel, LoadUpgrade refreshes the info text.
            string v = (string)_channel.SelectedItem;
            // 测试通道需用数字键盘输入当天 yyyyMMdd 密码
            if ("test".Equals(v, StringComparison.OrdinalIgnoreCase))
            {
                string pwd = NumPadDialog.Show(this, "测试通道密码", "", false, "请输入密码", false, true, true);
                if (pwd == null) return;
                if (pwd != DateTime.Now.ToString("yyyyMMdd")) { UiKit.Error(this, "密码错误", "错误"); return; }
            }
            try
            {
                ApiResult r = _api.Post("/api/settings/upgrade-channel", new JObject { ["channel"] = v });
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                UiKit.Info(this, "已切换到「" + v + "」通道", "提示");
                LoadUpgrade();
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        private void CheckUpdate()
        {
            // Shows a wait cursor during the blocking check and restores it in finally.
            Cursor = Cursors.WaitCursor;
            try
            {
                var cr = UpgradeHelper.Check(_api, false);
                // URL and name are stored before the outcome is examined, so the install button
                // uses this check's result.
                _downloadUrl = cr.DownloadUrl;
                _latestName = cr.LatestName;
                // Fallback appends a note to every message that the check went straight to the
                // cloud.
                string note = cr.Fallback ? "\r\n（本机服务未响应，已改由云端直连检测）" : "";
                // Four outcomes: error, no information, update found, up to date; only
                // update-found shows the install button, and it is enabled only when a download
                // URL came back.
                if (!cr.Ok) { _upgradeInfo.Text = cr.Message; _installBtn.Visible = false; }
                else if (!cr.Checked) { _upgradeInfo.Text = "暂时查不到升级信息（网络不通或服务商尚未发布），请稍后再试。" + note; _installBtn.Visible = false; }
                else if (cr.NeedUpdate)
                {
                    _upgradeInfo.Text = "发现新版本：v" + _latestName + "（当前 v1.0.379）" + (cr.Force ? "　【强制升级】" : "") + "\r\n更新内容：" + cr.Changelog + "\r\n点「下载并安装」后自动完成升级（程序会自动关闭并重新打开）。" + note;
                    _installBtn.Visible = true;
                    _installBtn.Enabled = _downloadUrl.Length != 0;
                }
                else { _upgradeInfo.Text = "当前已是最新版本（v1.0.379）。" + note; _installBtn.Visible = false; }
            }
            finally { Cursor = Cursors.Default; }
        }

        // =================== 备份恢复（导出需密码确认；恢复覆盖业务数据）===================
        private TabPage BuildBackupTab()
        {
            var p = new TabPage("备份恢复") { BackColor = UiKit.Bg };
            var title = UiKit.Label("全量备份 / 恢复（业务数据表，不含配置与账号）", UiKit.FontBold); title.Location = new Point(28, 26);
            var tip = UiKit.Label("导出需重新验证登录密码；恢复会覆盖现有业务数据，请谨慎操作。", UiKit.FontSmall, UiKit.TextSub); tip.Location = new Point(28, 58);
            _autoBackupInfo = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _autoBackupInfo.Location = new Point(28, 88); _autoBackupInfo.MaximumSize = new Size(860, 0);
            var abLbl = UiKit.Label("自动备份时刻", UiKit.FontNormal); abLbl.Location = new Point(28, 160);
            // Hour and minute items run 00–23 and 00–59 in order, so each SelectedIndex equals the
            // value itself.
            _abHour = new ComboBox { Location = new Point(150, 156), Width = 70, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _abMinute = new ComboBox { Location = new Point(240, 156), Width = 70, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            for (int hh = 0; hh < 24; hh++) _abHour.Items.Add(hh.ToString("00"));
            for (int mm = 0; mm < 60; mm++) _abMinute.Items.Add(mm.ToString("00"));
            var abColon = UiKit.Label(":", UiKit.FontNormal); abColon.Location = new Point(226, 160);
            var abDaily = UiKit.Label("每天自动备份（保留最近 5 份）", UiKit.FontSmall, UiKit.TextSub); abDaily.Location = new Point(326, 162); abDaily.AutoSize = true;
            var abSave = UiKit.Button("保存时间", 100, 34);
            abSave.Location = new Point(560, 152);
            abSave.Click += (sender, e) => SaveAutoBackupTime();
            // Shows the current values, 19:00 until loaded, as soon as the combos exist.
            ApplyAutoBackupTime();
            // A slave sees the time but cannot edit or save it.
            if (Host.IsSlave)
            {
                _abHour.Enabled = false; _abMinute.Enabled = false; abSave.Enabled = false;
            }
            var export = UiKit.PrimaryButton("导出备份", 140, 42);
            export.Location = new Point(28, 208);
            export.Click += (s, e) => Export();
            var import = UiKit.Button("导入恢复", 140, 42);
            import.Location = new Point(188, 208);
            import.Click += (s, e) => Import();
            var restoreAuto = UiKit.Button("恢复最近自动备份", 180, 42);
            restoreAuto.Location = new Point(348, 208);
            restoreAuto.Click += (s, e) => RestoreLatestAuto();
            var openDir = UiKit.Button("打开备份文件夹", 160, 42);
            openDir.Location = new Point(548, 208);
            openDir.Click += (s, e) => OpenBackupFolder();
            _backupStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _backupStatus.Location = new Point(28, 268); _backupStatus.MaximumSize = new Size(860, 0);
            p.Controls.AddRange(new Control[] { title, tip, _autoBackupInfo, abLbl, _abHour, abColon, _abMinute, abDaily, abSave, export, import, restoreAuto, openDir, _backupStatus });
            CenterPageContent(p);
            RefreshAutoBackupInfo();
            return p;
        }

        private void RefreshAutoBackupInfo()
        {
            // Returns when the backup page wasn't built.
            if (_autoBackupInfo == null) return;
            String hhmm = AutoBackup.FormatTime(_abHourValue, _abMinuteValue);
            var sb = new System.Text.StringBuilder();
            // A slave only sees the time; a single or master station also gets the folder, the
            // newest backup found there and the next due time from AutoBackup.NextDue.
            if (Host.IsSlave)
                sb.Append("自动备份：每天 ").Append(hhmm).Append(" 由主机执行（时刻在主机上设置；副机数据在主机上，本机不备份）");
            else
            {
                sb.Append("自动备份：每天 ").Append(hhmm).Append(" 自动执行，保留最近 ").Append(5).Append(" 份（存于 ").Append(AutoBackup.DirOf(Host.DataDir)).Append("）");
                string latest = AutoBackup.Latest(AutoBackup.DirOf(Host.DataDir));
                // A null from AutoBackup.Latest is shown as no backup yet.
                if (latest == null) sb.Append("\r\n最近自动备份：暂无（可在上方调整时刻；漏备的在下次启动时补一次）");
                else sb.Append("\r\n最近自动备份：").Append(AutoBackup.StampOf(latest).ToString("yyyy-MM-dd HH:mm:ss")).Append("（").Append(Path.GetFileName(latest)).Append("）");
                sb.Append("\r\n下次自动备份：").Append(AutoBackup.NextDue(DateTime.Now, _abHourValue, _abMinuteValue).ToString("yyyy-MM-dd HH:mm"));
            }
            _autoBackupInfo.Text = sb.ToString();
        }

        /// <summary>从服务端取自动备份时刻（默认 19:00）；本机不可用时用默认值。</summary>
        private void LoadAutoBackupTime()
        {
            try
            {
                ApiResult r = _api.Get("/api/backup/config");
                // Values change only when the response is ok and the time parses; otherwise 19:00
                // or the last known time stays.
                if (r.Ok && r.Data != null)
                {
                    TimeSpan? t = AutoBackup.ParseTime((string)r.Data["time"]);
                    if (t.HasValue) { _abHourValue = t.Value.Hours; _abMinuteValue = t.Value.Minutes; }
                }
            }
            catch (ApiClientException) { /* 离线保持默认值 */ }
            // Applies to the combos on every path, including the offline one.
            ApplyAutoBackupTime();
        }

        private void ApplyAutoBackupTime()
        {
            if (_abHour == null || _abMinute == null) return;
            // Clamps to 0–23 and 0–59 before indexing, so an out-of-range value can't throw.
            _abHour.SelectedIndex = Math.Max(0, Math.Min(23, _abHourValue));
            _abMinute.SelectedIndex = Math.Max(0, Math.Min(59, _abMinuteValue));
        }

        private void SaveAutoBackupTime()
        {
            // With no selection the stored value is kept. The server's echoed time, or the sent
            // one when the echo is missing or empty, becomes the new stored value and is shown in
            // the combos and the info text.
            int h = _abHour.SelectedIndex < 0 ? _abHourValue : _abHour.SelectedIndex;
            int m = _abMinute.SelectedIndex < 0 ? _abMinuteValue : _abMinute.SelectedIndex;
            string t = AutoBackup.FormatTime(h, m);
            try
            {
                ApiResult r = _api.Post("/api/backup/config", new JObject { ["time"] = t });
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "保存失败", "错误"); return; }
                string saved = r.Data == null ? t : (string)r.Data["time"];
                if (String.IsNullOrEmpty(saved)) saved = t;
                TimeSpan? st = AutoBackup.ParseTime(saved);
                if (st.HasValue) { _abHourValue = st.Value.Hours; _abMinuteValue = st.Value.Minutes; }
                ApplyAutoBackupTime();
                RefreshAutoBackupInfo();
                UiKit.Info(this, "自动备份时刻已设为每天 " + saved + "（保留最近 " + 5 + " 份；当天错过时段的，下次启动会补备一次）", "提示");
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        private void OpenBackupFolder()
        {
            string dir = AutoBackup.DirOf(Host.DataDir);
            try
            {
                // CreateDirectory leaves an existing folder alone and creates a missing one, so
                // explorer gets an existing path even before the first backup; the path is quoted
                // for spaces.
                Directory.CreateDirectory(dir);
                Process.Start("explorer.exe", "\"" + dir + "\"");
            }
            catch (Exception e)
            {
                UiKit.Error(this, "打开备份文件夹失败：" + e.Message, "错误");
            }
        }

        /// <summary>当前 API 是否本机服务（127/localhost）——本机走文件路径接口避免经网络传大备份；
        /// 远端主机（副机填了主机 IP）仍走内联 JSON。</summary>
        private bool ApiIsLocal
        {
            get
            {
                string u = Host.BaseUrl ?? "";
                return u.IndexOf("127.0.0.1", StringComparison.Ordinal) >= 0 || u.IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        /// <summary>恢复最近一次自动备份：本机经文件路径接口恢复，远端主机则上传备份内容。</summary>
        private void RestoreLatestAuto()
        {
            // The latest backup is looked up in this machine's data folder, even when the API is
            // remote.
            string latest = AutoBackup.Latest(AutoBackup.DirOf(Host.DataDir));
            if (latest == null)
            {
                UiKit.Info(this, "还没有自动备份。自动备份每天 " + AutoBackup.FormatTime(_abHourValue, _abMinuteValue) + " 执行，保留最近 " + 5 + " 份。", "提示");
                return;
            }
            DateTime mtime = AutoBackup.StampOf(latest);
            // When StampOf returns DateTime.MinValue, only the file name is shown.
            string label = mtime == DateTime.MinValue ? Path.GetFileName(latest) : mtime.ToString("yyyy-MM-dd HH:mm:ss") + "（" + Path.GetFileName(latest) + "）";
            if (!UiKit.Confirm(this, "将恢复到 " + label + " 的自动备份。\r\n\r\n"
                + "恢复将清空当前全部业务数据并以该备份覆盖，确定继续？\r\n\r\n"
                + "数据量大时恢复约需 1-3 分钟，期间界面无响应属正常，请勿关闭软件。", "恢复自动备份"))
                return;
            Cursor = Cursors.WaitCursor;
            try
            {
                // The password prompt sits inside try, so cancelling it still runs finally and
                // resets the cursor.
                string pwd = PasswordBox.Ask(this, "恢复自动备份", "请输入当前登录密码以验证身份：");
                if (pwd == null) return;
                // Local: the server restores straight from the file path. Remote: the file is read
                // as UTF-8, parsed here and uploaded as JSON, with parse errors reported on their
                // own.
                if (ApiIsLocal)
                {
                    ApiResult r = _api.Post("/api/backup/restore-file", new JObject { ["path"] = latest, ["currentPassword"] = pwd });
                    if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                }
                else
                {
                    JObject data;
                    try { data = JObject.Parse(File.ReadAllText(latest, System.Text.Encoding.UTF8)); }
                    catch (Exception pEx) { UiKit.Error(this, "备份文件解析失败：" + pEx.Message, "错误"); return; }
                    ApiResult r = _api.Post("/api/backup/import", new JObject { ["data"] = data, ["currentPassword"] = pwd });
                    if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                }
                UiKit.Info(this, "恢复完成", "提示");
                _backupStatus.Text = "已从自动备份 " + label + " 恢复";
                RefreshAutoBackupInfo();
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
            finally { Cursor = Cursors.Default; }
        }

        private void Export()
        {
            // Order: password, then the target file; cancelling either one stops before any
            // request is made.
            string pwd = PasswordBox.Ask(this, "导出备份", "请输入当前登录密码以验证身份：");
            if (pwd == null) return;
            string path;
            using (var dlg = new SaveFileDialog
            {
                Title = "保存备份文件",
                Filter = "备份文件 (*.json)|*.json",
                FileName = "telvoro_backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            // ApiClientException is caught before the general handler, so API errors show their
            // own text while other failures, such as file writes, show as write errors.
            try
            {
                Cursor = Cursors.WaitCursor;
                if (ApiIsLocal)
                {
                    // 本机服务直接落盘（文件路径接口，不经网络传大备份）
                    ApiResult r1 = _api.Post("/api/backup/export-file", new JObject { ["currentPassword"] = pwd });
                    if (!r1.Ok) { UiKit.Error(this, r1.Message, "错误"); return; }
                    // The server writes the export and returns its path; that file is copied over
                    // the chosen target.
                    File.Copy((string)r1.Data["path"], path, true);
                }
                else
                {
                    // 远端主机（副机经网络导出主机数据）走内联 JSON
                    ApiResult r2 = _api.Get("/api/backup/export?currentPassword=" + Uri.EscapeDataString(pwd));
                    if (!r2.Ok) { UiKit.Error(this, r2.Message, "错误"); return; }
                    // The password travels URL-escaped in the query; the data node is written
                    // indented as UTF-8 without a byte-order mark.
                    File.WriteAllText(path, r2.Data["data"].ToString(Newtonsoft.Json.Formatting.Indented), new System.Text.UTF8Encoding(false));
                }
                _backupStatus.Text = "备份已保存：" + path;
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
            catch (Exception e) { UiKit.Error(this, "写入文件失败：" + e.Message, "错误"); }
            finally { Cursor = Cursors.Default; }
        }

        private void Import()
        {
            using (var dlg = new OpenFileDialog { Title = "选择备份文件", Filter = "备份文件 (*.json)|*.json" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Confirmation comes after the file choice and before the password prompt.
                if (!UiKit.Confirm(this, "恢复将清空并覆盖现有业务数据，确定继续？\r\n\r\n" +
                                         "数据量大时恢复约需 1-3 分钟，期间界面无响应属正常，请勿关闭软件。", "确认"))
                    return;
                try
                {
                    Cursor = Cursors.WaitCursor;
                    string pwd = PasswordBox.Ask(this, "导入恢复", "请输入当前登录密码以验证身份：");
                    if (pwd == null) return;
                    if (ApiIsLocal)
                    {
                        // 所选备份先拷进数据目录，再按文件路径恢复
                        string incomingDir = Path.Combine(Host.DataDir, "auto_backup");
                        Directory.CreateDirectory(incomingDir);
                        string incomingPath = Path.Combine(incomingDir, "backup_import_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".json");
                        File.Copy(dlg.FileName, incomingPath, true);
                        // The copy is deleted in finally, whether the restore succeeds, fails or
                        // throws.
                        try
                        {
                            ApiResult r1 = _api.Post("/api/backup/restore-file", new JObject { ["path"] = incomingPath, ["currentPassword"] = pwd });
                            if (!r1.Ok) { UiKit.Error(this, r1.Message, "错误"); return; }
                        }
                        finally
                        {
                            try { File.Delete(incomingPath); } catch (Exception) { /* 一次性文件，删失败无碍 */ }
                        }
                    }
                    else
                    {
                        JObject d;
                        // Remote: the file is parsed here and uploaded as JSON.
                        try { d = JObject.Parse(File.ReadAllText(dlg.FileName, System.Text.Encoding.UTF8)); }
                        catch (Exception pEx) { UiKit.Error(this, "备份文件解析失败：" + pEx.Message, "错误"); return; }
                        ApiResult r2 = _api.Post("/api/backup/import", new JObject { ["data"] = d, ["currentPassword"] = pwd });
                        if (!r2.Ok) { UiKit.Error(this, r2.Message, "错误"); return; }
                    }
                    UiKit.Info(this, "恢复完成", "提示");
                    _backupStatus.Text = "已从 " + Path.GetFileName(dlg.FileName) + " 恢复";
                }
                catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
                catch (Exception e) { UiKit.Error(this, "恢复失败：" + e.Message, "错误"); }
                finally { Cursor = Cursors.Default; }
            }
        }

        // =================== 数据清理（营业数据清理 / 全部清空 / 演示数据）===================
        private TabPage BuildCleanTab()
        {
            var p = new TabPage("数据清理") { BackColor = UiKit.Bg, AutoScroll = true };
            var title = UiKit.Label("数据清理（危险操作，执行前需重新验证登录密码）", UiKit.FontBold); title.Location = new Point(28, 22);
            var tip = UiKit.Label("执行前将自动备份当前数据（存于 auto_backup 文件夹，可在「备份恢复」导入找回）；执行后请重启软件以刷新各页面数据。", UiKit.FontSmall, UiKit.TextSub); tip.Location = new Point(28, 52); tip.MaximumSize = new Size(820, 0);

            var bizTtl = UiKit.Label("① 清理营业数据", UiKit.FontBold); bizTtl.Location = new Point(28, 88);
            var bizDesc = UiKit.Label("保留商品、会员（含余额与积分）、供货商、账号权限、系统配置等基础档案；清除销售、退货、库存、采购、盘点、充值、积分全部流水单据；商品库存归零。", UiKit.FontSmall, UiKit.TextSub); bizDesc.Location = new Point(28, 112); bizDesc.MaximumSize = new Size(820, 0);
            var bizBtn = UiKit.Button("清理营业数据", 150, 38);
            bizBtn.Location = new Point(28, 156);
            // Each kind string is reused by RunDataOp as the snapshot kind and as the last segment
            // of /api/data/.
            bizBtn.Click += (s, e) => RunDataOp("clean-business", "清理营业数据",
                "确定清理营业数据？\r\n\r\n将清除：销售/退货/库存/采购/盘点/充值/积分等全部流水单据（含会员消费记录），商品库存归零。\r\n保留：商品/会员等基础档案（会员余额与积分保留）、供货商、账号权限、系统配置。\r\n\r\n执行前将自动备份当前全部数据（可恢复）。");

            var allTtl = UiKit.Label("② 全部清空（恢复刚安装状态）", UiKit.FontBold); allTtl.Location = new Point(28, 216);
            var allDesc = UiKit.Label("删除全部数据（含商品与会员档案），等同刚安装；登录账号恢复 admin / cashier（密码 123456）；授权与注册信息保留。", UiKit.FontSmall, UiKit.TextSub); allDesc.Location = new Point(28, 240); allDesc.MaximumSize = new Size(820, 0);
            var allBtn = UiKit.DangerOutlineButton("全部清空", 150, 38);
            allBtn.Location = new Point(28, 268);
            allBtn.Click += (s, e) => RunDataOp("reset-all", "全部清空",
                "确定全部清空？\r\n\r\n将删除全部数据（商品/会员/销售等一切数据），恢复为刚安装状态。\r\n登录账号将恢复为：admin / cashier（密码 123456）。\r\n\r\n执行前将自动备份当前全部数据（可恢复）。");

            var demoTtl = UiKit.Label("③ 加载演示数据（近 10 天）", UiKit.FontBold); demoTtl.Location = new Point(28, 328);
            var demoDesc = UiKit.Label("先清空全部数据，再生成演示数据：36 个商品、3 类会员与 8 名会员、供货商、会员规则（充值赠送/开卡赠送/消费积分/积分兑换），以及近 10 天的销售流水、充值记录与退货记录。", UiKit.FontSmall, UiKit.TextSub); demoDesc.Location = new Point(28, 352); demoDesc.MaximumSize = new Size(820, 0);
            var demoBtn = UiKit.Button("加载演示数据", 150, 38);
            demoBtn.Location = new Point(28, 396);
            demoBtn.Click += (s, e) => RunDataOp("load-demo", "加载演示数据",
                "确定加载演示数据？\r\n\r\n将先清空现有全部数据（含商品/会员档案），再按近 10 天生成商品、会员、销售流水等演示数据。\r\n\r\n执行前将自动备份当前全部数据（可恢复）。");

            _cleanStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _cleanStatus.Location = new Point(28, 452); _cleanStatus.MaximumSize = new Size(820, 0);

            p.Controls.AddRange(new Control[] { title, tip, bizTtl, bizDesc, bizBtn, allTtl, allDesc, allBtn, demoTtl, demoDesc, demoBtn, _cleanStatus });
            CenterPageContent(p);
            return p;
        }

        /// <summary>三个操作共用的流程：先密码确认 → 先自动备份（失败即中止，绝不无备份执行）→ 调清理接口 → 展示结果。</summary>
        private void RunDataOp(string kind, string label, string confirmMsg)
        {
            // Password first, then the confirmation; cancelling at either step stops before
            // anything runs.
            string pwd = PasswordBox.Ask(this, label, "请输入当前登录密码以验证身份：");
            if (pwd == null) return;
            if (!UiKit.Confirm(this, confirmMsg, label)) return;
            string backupPath;
            try
            {
                // Local: the server writes the snapshot and returns its path. Remote: the full
                // export comes over HTTP, and DbBackup.WriteAutoSnapshot writes it into this
                // machine's auto_backup folder.
                if (ApiIsLocal)
                {
                    // 走快照接口：备份由本机服务直接落盘，不经 HTTP 回传大备份
                    ApiResult r1 = _api.Post("/api/backup/snapshot", new JObject { ["currentPassword"] = pwd, ["kind"] = kind });
                    if (!r1.Ok) { UiKit.Error(this, "自动备份失败，已中止操作以保护数据：" + r1.Message, "错误"); return; }
                    backupPath = r1.Data == null ? null : (string)r1.Data["path"];
                }
                else
                {
                    // 远端主机（副机经网络给主机清数据）：网络内联 JSON 导出 + 本端落盘
                    ApiResult r1 = _api.Get("/api/backup/export?currentPassword=" + Uri.EscapeDataString(pwd));
                    if (!r1.Ok) { UiKit.Error(this, "自动备份失败，已中止操作以保护数据：" + r1.Message, "错误"); return; }
                    JObject snap = r1.Data == null ? null : r1.Data["data"] as JObject;
                    backupPath = snap == null ? null : DbBackup.WriteAutoSnapshot(snap, Path.Combine(Host.DataDir, "auto_backup"), kind, DateTime.Now);
                }
                // A null or empty path, or any exception in this block, aborts before the
                // destructive call.
                if (String.IsNullOrEmpty(backupPath))
                { UiKit.Error(this, "自动备份失败，已中止操作以保护数据：导出内容为空。", "错误"); return; }
            }
            catch (Exception ex) { UiKit.Error(this, "自动备份失败，已中止操作以保护数据：" + ex.Message, "错误"); return; }
            try
            {
                // The same password goes to the operation itself; this second try catches only
                // ApiClientException.
                ApiResult r2 = _api.Post("/api/data/" + kind, new JObject { ["currentPassword"] = pwd });
                if (!r2.Ok) { UiKit.Error(this, r2.Message, "错误"); return; }
                string msg;
                if ("clean-business".Equals(kind))
                {
                    // Sums the per-table counts. Example: tables {a: 120, b: 30} give 150.
                    long total = 0;
                    JObject tables = r2.Data == null ? null : r2.Data["tables"] as JObject;
                    if (tables != null) foreach (JProperty pr in tables.Properties()) total += (long)MemberPageImpl.Num(pr.Value);
                    msg = "已清理营业数据：共清除 " + total + " 条流水/单据记录。\r\n商品库存已归零；会员余额与积分已保留。";
                }
                else if ("reset-all".Equals(kind)) msg = "已全部清空，恢复刚安装状态。\r\n登录账号：admin / cashier（密码 123456）。";
                else
                {
                    // Each figure shows "-" through Stat when the stats object is absent.
                    JObject st = r2.Data == null ? null : r2.Data["stats"] as JObject;
                    msg = "演示数据已生成：商品 " + Stat(st, "goods") + " 个 · 会员 " + Stat(st, "members")
                          + " 名 · 销售 " + Stat(st, "sales") + " 单（近 10 天）。";
                }
                UiKit.Info(this, msg + "\r\n\r\n已自动备份执行前数据：\r\n" + backupPath + "\r\n\r\n请重启软件以刷新各页面数据。", "提示");
                // The status line names only the backup file; the full path appears in the dialog
                // above.
                _cleanStatus.Text = label + "完成（备份：" + Path.GetFileName(backupPath) + "）：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        private static string Stat(JObject st, string key)
        {
            return st == null ? "-" : MemberPageImpl.Fmt(MemberPageImpl.Num(st[key]));
        }

        // =================== 操作日志（只读列表，按日期/分类筛选）===================
        private TabPage BuildLogTab()
        {
            var p = new TabPage("操作日志") { BackColor = UiKit.Bg };
            var refresh = UiKit.Button("刷新", 90, 30); refresh.Location = new Point(12, 14); refresh.Click += (s, e) => LoadLogs();
            _logGrid = new DataGridView();
            UiKit.StyleGrid(_logGrid, "settings.auditlog", true);
            _logGrid.Columns.Add("time", "时间"); _logGrid.Columns.Add("op", "操作员");
            _logGrid.Columns.Add("action", "动作"); _logGrid.Columns.Add("target", "对象"); _logGrid.Columns.Add("detail", "详情");
            _logGrid.Columns["time"].FillWeight = 20; _logGrid.Columns["op"].FillWeight = 12;
            _logGrid.Columns["action"].FillWeight = 20; _logGrid.Columns["target"].FillWeight = 18; _logGrid.Columns["detail"].FillWeight = 30;
            // Starting size only; the Resize handler below sets the real size.
            _logGrid.Location = new Point(12, 54); _logGrid.Size = new Size(900, 400);
            var dLbl = UiKit.Label("日期", UiKit.FontNormal); dLbl.Location = new Point(116, 20);
            _logDate = new ComboBox { Location = new Point(154, 16), Width = 96, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _logDate.Items.AddRange(new object[] { "今天", "昨天", "近 7 天", "全部" });
            _logDate.SelectedIndexChanged += (s, e) => LoadLogs();
            var tLbl = UiKit.Label("类型", UiKit.FontNormal); tLbl.Location = new Point(266, 20);
            _logType = new ComboBox { Location = new Point(304, 16), Width = 140, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _logType.Items.AddRange(new object[] { "全部", "登录注销", "收银结账", "退货退款", "商品", "会员", "库存采购", "采购退货", "供货商", "用户", "角色权限", "系统设置", "参数配置", "数据维护", "备份恢复", "交班", "效期" });
            _logType.SelectedIndexChanged += (s, e) => LoadLogs();
            var scope = UiKit.Button("记录范围", 100, 30);
            scope.Location = new Point(460, 14);
            // LogScopeDialog opens modally and is disposed when it closes.
            scope.Click += (s, e) => { using (var d = new LogScopeDialog()) d.ShowDialog(this); };
            p.Controls.AddRange(new Control[] { refresh, dLbl, _logDate, tLbl, _logType, scope, _logGrid });
            // The grid fills the width minus 24, at least 400, and the height minus 68, at least
            // 200.
            p.Resize += (s, e) => { _logGrid.Width = Math.Max(UiKit.Dpi(400), p.ClientSize.Width - UiKit.Dpi(24)); _logGrid.Height = Math.Max(UiKit.Dpi(200), p.ClientSize.Height - UiKit.Dpi(68)); };
            // Setting the date index loads once while the type combo has no selection yet, which
            // reads as all types; setting the type then loads again.
            _logDate.SelectedIndex = 0; _logType.SelectedIndex = 0; // 触发首次 LoadLogs
            return p;
        }

        /// <summary>操作日志「类型」→ action 前缀。</summary>
        private static string LogActionPrefix(string type)
        {
            // Maps a type label to the filter sent as the action parameter; "全部" and any unknown
            // label give an empty string, so no filter is sent.
            switch (type)
            {
                case "登录注销": return "auth.";
                case "收银结账": return "sale.checkout";
                case "退货退款": return "sale.refund";
                case "商品": return "goods.";
                case "会员": return "member.";
                case "库存采购": return "stock.";
                case "采购退货": return "purchase.";
                case "供货商": return "supplier.";
                case "用户": return "user.";
                case "角色权限": return "role.";
                case "系统设置": return "settings.";
                case "参数配置": return "config.";
                case "数据维护": return "data.";
                case "备份恢复": return "backup.";
                case "交班": return "shift.";
                case "效期": return "expiry.";
                default: return "";
            }
        }

        private void LoadLogs()
        {
            // Returns when the grid doesn't exist yet or no API client is set.
            if (_logGrid == null || _api == null) return;
            try
            {
                string dSel = _logDate != null ? (_logDate.SelectedItem as string ?? "今天") : "今天";
                string date = "", from = "";
                // Today and yesterday send one day as date; the seven-day choice sends from as
                // today minus 6, covering today and the six days before it; the all choice sends
                // no date at all.
                if (dSel == "今天") date = DateTime.Now.ToString("yyyyMMdd");
                else if (dSel == "昨天") date = DateTime.Now.AddDays(-1).ToString("yyyyMMdd");
                else if (dSel == "近 7 天") from = DateTime.Now.AddDays(-6).ToString("yyyyMMdd");
                string tSel = _logType != null ? (_logType.SelectedItem as string ?? "全部") : "全部";
                string act = LogActionPrefix(tSel);
                // At most 500 rows are requested; each filter is appended only when non-empty, and
                // the action value is URL-escaped.
                string path = "/api/operationlog/list?limit=500";
                if (date.Length > 0) path += "&date=" + date;
                if (from.Length > 0) path += "&from=" + from;
                if (act.Length > 0) path += "&action=" + Uri.EscapeDataString(act);
                ApiResult r = _api.Get(path);
                // A failed read returns before the clear, so the grid keeps its previous rows.
                if (!r.Ok) return;
                _logGrid.Rows.Clear();
                if (r.Data is JArray arr)
                {
                    foreach (JToken t in arr)
                        _logGrid.Rows.Add(MemberPageImpl.Str(t["createTime"]), MemberPageImpl.Str(t["operator"]), MemberPageImpl.Str(t["action"]), MemberPageImpl.Str(t["target"]), MemberPageImpl.Str(t["detail"]));
                }
            }
            catch (ApiClientException) { /* API 未启动时静默，显示空列表 */ }
        }
    }
}
