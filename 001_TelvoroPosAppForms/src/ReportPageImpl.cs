/*
 * Runs a report screen with three parts: a left list of collapsible report groups, a toolbar whose
 * controls depend on the chosen report definition, and a data area with KPI cards and a grid.
 * Picking a report resets the filters and calls LoadReport. LoadReport builds a query string and
 * fetches on a background task, then hands the result back through Ui, where a sequence number
 * drops stale replies and a signature plus a 30-second window lets an identical query reuse the
 * cached data. Render turns the response into cards, grid rows that carry their JSON objects in
 * Tag, and an optional totals row. Cell formatting, drill-down and CSV export all read those tags
 * or the cached data through the same column list, ColsNow. Export asks the server first and
 * builds a CSV locally when no content comes back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Common;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 报表中心 —— 分组报表导航、统一工具栏、KPI 卡片与数据表格。
    /// 报表数据一律走 /api/report/*，导出优先走后端 /api/report/export，
    /// 后端未给出内容时回落本机 CSV，带表头 + UTF-8 BOM，中文列可直接用 Excel 打开。
    /// </summary>
    public class ReportPageImpl : PageBase
    {
        /// <summary>
        /// Built once and shared by every card that KpiCard creates, so a card never allocates its
        /// own value font.
        /// </summary>
        private static readonly Font FontKpiValue = UiKit.F(12.5f, FontStyle.Bold);

        // ───── 左侧报表类型导航 ─────
        private class NavGroup
        {
            /// <summary>
            /// Shown as the text of the group's header row in the navigation list.
            /// </summary>
            public string Name;
            /// <summary>
            /// Flipped by clicking the header row; when true, RebuildNav emits only the header and
            /// none of the items.
            /// </summary>
            public bool Collapsed;
            /// <summary>
            /// Filled by NewGroup in the order the keys were given; a key with no matching
            /// definition is left out.
            /// </summary>
            public readonly List<ReportDef> Items = new List<ReportDef>();
        }

        /// <summary>
        /// One entry of the flattened navigation list; its index in _navRows equals the ListBox
        /// item index, which is how clicks and drawing map back to a group or report.
        /// </summary>
        private class NavRow
        {
            public NavGroup Group;
            public ReportDef Def;          // null = 分组标题行
        }

        /// <summary>
        /// Owner-drawn, so the item strings only fix the row count; DrawNavItem paints each row
        /// from _navRows.
        /// </summary>
        private readonly ListBox _nav;
        /// <summary>
        /// Loaded once from ReportDefs.All; SwitchDef indexes into it, and the first entry is the
        /// report shown at start.
        /// </summary>
        private readonly List<ReportDef> _defs;
        /// <summary>
        /// Group order here is the order the groups appear in the navigation list.
        /// </summary>
        private readonly List<NavGroup> _groups = new List<NavGroup>();
        /// <summary>
        /// Rebuilt by RebuildNav whenever a group is collapsed or expanded.
        /// </summary>
        private readonly List<NavRow> _navRows = new List<NavRow>();
        /// <summary>
        /// Raised while the list is rebuilt or selected from code, so SelectedIndexChanged ignores
        /// those changes and does not treat them as a click.
        /// </summary>
        private bool _suppressNav;
        /// <summary>
        /// Bumped for every new request and for every cache reuse; a background reply is applied
        /// only if the number it captured still matches, so only the latest request can change the
        /// screen.
        /// </summary>
        private int _loadSeq;
        private string _pendingSig;                // 正在拉取的请求签名
        private string _lastSig;                   // 已成功载入的查询签名
        /// <summary>
        /// With _lastSig, sets the 30-second window in which a repeated non-forced load reuses
        /// _data.
        /// </summary>
        private DateTime _lastLoadAt;

        // ───── 工具栏 ─────
        private readonly Panel _toolbar;
        /// <summary>
        /// Labels for the date range, keyword filter and category box; which ones are visible
        /// follows the current report definition.
        /// </summary>
        private readonly Label _lFrom, _lTo, _filterLabel, _catLabel;
        private readonly DateTimePicker _from, _to;
        private readonly TextBox _filter;
        /// <summary>
        /// DropDownList style allows only loaded names to be chosen; it stays hidden until a report
        /// with Cat is selected.
        /// </summary>
        private readonly ComboBox _catBox = new ComboBox
        {
            Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList, Visible = false,
        };
        /// <summary>
        /// Raised while code changes the category selection, so OnCategoryChanged does not start a
        /// reload for those changes.
        /// </summary>
        private bool _catBusy;
        /// <summary>
        /// Layout and width calculations read these flags instead of Control.Visible, whose getter
        /// also reports false while the page itself is hidden; this keeps measurements right before
        /// the page is on screen.
        /// </summary>
        private bool _uiDate = true, _uiFilter, _uiCat;
        /// <summary>
        /// Starts true, but the constructor replaces it with the result of the export permission
        /// check.
        /// </summary>
        private bool _uiExport = true;
        /// <summary>
        /// Loading blocks overlapping category fetches; loaded is cleared on each page show, so the
        /// list is fetched again.
        /// </summary>
        private bool _catsLoaded, _catsLoading;
        /// <summary>
        /// Quick-range, query and export buttons; the layout code positions them, and they are not
        /// anchored.
        /// </summary>
        private readonly Button _qToday, _qYesterday, _qWeek, _query, _export;

        // ───── 数据区 ─────
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        /// <summary>
        /// Hosts the cards; SetCards and Fail hide it when there is nothing to show.
        /// </summary>
        private readonly Panel _cardsPanel;
        /// <summary>
        /// Wrapping flow panel, so cards move onto a new line when the window is narrow.
        /// </summary>
        private readonly FlowLayoutPanel _cards;
        /// <summary>
        /// Columns and rows are rebuilt from ColsNow on every render; the cell text is produced in
        /// OnCellFormatting.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView();
        /// <summary>
        /// Covers the report area while a request is in flight; LoadReport raises it and the reply
        /// handler or a cache hit lowers it.
        /// </summary>
        private readonly Panel _overlay;
        private readonly Label _overlayText;

        // ───── 当前载入状态 ─────
        private ReportDef _def;
        private JToken _data;                       // 上次成功载入的原始数据（{rows,...} 或 array）
        private List<ReportCol> _dynCols;           // 交班报表的动态列（含支付方式列）
        private int _rowCount;                       // 展示行数（用于导出判空）

        /// <summary>
        /// Builds all controls, wires their handlers, adds them in a fixed docking order, then
        /// selects the first report; no data is loaded until OnShowPage or OnPrewarm.
        /// </summary>
        public ReportPageImpl(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            Text = "报表中心";
            // All definitions are loaded before the groups are built, because NewGroup looks keys
            // up in this list.
            _defs = ReportDefs.All();

            // 左侧导航：报表分组，每组可折叠
            var nav = new Panel
            {
                Dock = DockStyle.Left,
                Width = 172,
                BackColor = UiKit.SurfaceAlt,
            };
            // Fixed 40-pixel header above the list, with a divider line on its bottom edge.
            var navTitle = new Panel { Dock = DockStyle.Top, Height = 40 };
            var navTitleLabel = UiKit.Label("报表类型", UiKit.FontSmall, UiKit.TextSub);
            navTitleLabel.Location = new Point(14, 12);
            navTitle.Controls.Add(navTitleLabel);
            BottomLine(navTitle);

            // Fixed item height of 38 lets DrawNavItem size the selection bar from the item
            // bounds; IntegralHeight false lets the list fill its panel exactly.
            _nav = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 38,
                IntegralHeight = false,
                Font = UiKit.FontNormal,
                BackColor = UiKit.SurfaceAlt,
            };
            // Keys are matched against the loaded definitions; a key without a definition is
            // skipped, and its group header still appears even if it ends up empty.
            _groups.Add(NewGroup("销售类", "sales", "margin", "sales-detail", "price-change", "retail-product"));
            _groups.Add(NewGroup("库存类", "cost-detail", "stock-detail", "stock-flow", "inventory"));
            _groups.Add(NewGroup("会员类", "recharge", "points", "member-consume", "member-consume-detail", "points-exchange"));
            _groups.Add(NewGroup("交班类", "shift"));
            // Runs before the handlers are attached, so filling the list does not trigger any
            // report switch.
            RebuildNav();
            _nav.DrawItem += DrawNavItem;
            // A click on a header row folds or unfolds that group; a click on a report row
            // switches to that report.
            _nav.SelectedIndexChanged += delegate
            {
                // Ignores selections made from code and indexes outside the flattened rows.
                if (_suppressNav || _nav.SelectedIndex < 0 || _nav.SelectedIndex >= _navRows.Count) return;
                NavRow row = _navRows[_nav.SelectedIndex];
                // Header rows carry no definition, so a null Def means the click was on a header.
                if (row.Def == null)
                {
                    row.Group.Collapsed = !row.Group.Collapsed;     // 点分组标题：折叠 / 展开
                    // The row list changes, so rebuild it before restoring the selection.
                    RebuildNav();
                    // Puts the highlight back on the current report instead of the clicked header;
                    // if that report sits in a collapsed group, FindIndex yields -1 and nothing is
                    // selected.
                    SelectCurrent();
                }
                else SwitchDef(_defs.IndexOf(row.Def));
            };
            nav.Controls.Add(_nav);        // Fill 先加入
            nav.Controls.Add(navTitle);    // 标题（Top）后加入

            // ── 工具栏 ──
            _toolbar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiKit.CardBg };
            // A 1-pixel divider docked to the bottom edge separates the toolbar from the cards.
            BottomLine(_toolbar);

            _lFrom = UiKit.Label("日期", UiKit.FontNormal);
            _from = NewDateBox();
            _lTo = UiKit.Label("至", UiKit.FontNormal);
            _to = NewDateBox();

            // Today sets both ends to today.
            _qToday = UiKit.QuickButton("今天", 56, 30, UiKit.FontSmall);
            _qToday.Click += delegate { QuickRange(0, false); };
            // Yesterday sets both ends to yesterday.
            _qYesterday = UiKit.QuickButton("昨天", 56, 30, UiKit.FontSmall);
            _qYesterday.Click += delegate { QuickRange(-1, false); };
            // Last 7 days includes today: if today is day 10 of a month, the range runs from day 4
            // to day 10.
            _qWeek = UiKit.QuickButton("近7天", 64, 30, UiKit.FontSmall);
            _qWeek.Click += delegate { QuickRange(-6, true); };

            _query = UiKit.Button("查询", 84, 32);
            // A click is an explicit request, so it forces a fetch even when the query signature
            // and cache are unchanged.
            _query.Click += delegate { LoadReport(true); };

            _filterLabel = UiKit.Label("商品（条码/名称）", UiKit.FontNormal, UiKit.TextSub);
            _filter = UiKit.Input(200);
            // Enter in the filter box runs the query the same way the query button does.
            _filter.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Marking the key as handled stops the TextBox from processing Return itself.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadReport(true); }
            };
            _catLabel = UiKit.Label("分类", UiKit.FontNormal, UiKit.TextSub);
            _catBox.Width = 110;
            // Index 0 is the "all categories" entry; BuildQuery sends a category only when the
            // index is above 0.
            _catBox.Items.Add("全部分类");
            _catBox.SelectedIndex = 0;
            // Attached after the initial selection is set, so setting index 0 above does not
            // trigger a load.
            _catBox.SelectedIndexChanged += OnCategoryChanged;
            _export = UiKit.PrimaryButton("导出 CSV", 110, 32);         // 位置在 LayoutToolbar 里统一摆
            _export.Click += delegate { ExportCsv(); };
            // Without the export permission the button stays hidden and _uiExport is false, which
            // also removes it from every width and layout calculation.
            _uiExport = _session.HasPermission("BACK_REPORT_EXPORT");
            if (!_uiExport) _export.Visible = false;

            // 加入各自父容器以复用显隐/测量逻辑，但不挂 Anchor——换行时由 LayoutToolbar 重新定位
            _toolbar.Controls.AddRange(new Control[]
            {
                _lFrom, _from, _lTo, _to, _qToday, _qYesterday, _qWeek, _query,
                _catLabel, _catBox, _filterLabel, _filter, _export,
            });
            // 工具栏高度随窗口宽度分三档（56 / 96 / 132），见 LayoutToolbar
            _toolbar.SizeChanged += delegate { LayoutToolbar(); };

            // ── KPI 卡片区 ──
            _cardsPanel = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = UiKit.CardBg };
            // Divider under the card strip.
            BottomLine(_cardsPanel);
            // Padding leaves room around the cards; each card's margin sets the gaps between
            // cards.
            _cards = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 12, 12, 4),
                WrapContents = true,
                BackColor = UiKit.CardBg,
            };
            _cardsPanel.Controls.Add(_cards);

            // ── 状态条 ──
            var status = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = UiKit.CardBg };
            // 1-pixel top line separating the status bar from the grid above it.
            var statusLine = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiKit.Divider };
            status.Controls.Add(statusLine);
            // The status label is placed by hand at a fixed offset in the 28-pixel bar.
            _status.Location = new Point(14, 6);
            status.Controls.Add(_status);

            // ── 数据表格 ──
            UiKit.StyleGrid(_grid, true);
            // Data and totals rows copy this height directly, so FillGrid never measures rows one
            // by one.
            _grid.RowTemplate.Height = UiKit.Dpi(32);
            _grid.Dock = DockStyle.Fill;
            // CellFormatting produces every data cell's text from the row's Tag.
            _grid.CellFormatting += OnCellFormatting;
            // Double-click opens the drill dialog for reports that define one.
            _grid.CellDoubleClick += OnCellDoubleClick;

            // 加载遮罩：加载中盖住报表区（卡片 + 表格），底栏状态留在底下显示加载状态
            _overlay = new Panel { Dock = DockStyle.Fill, BackColor = UiKit.Bg, Visible = false };
            // Centred in the overlay and filling it, so the loading text stays in the middle of
            // the report area at any size.
            _overlayText = UiKit.Label("报表加载中…", UiKit.FontNormal, UiKit.TextSub);
            _overlayText.AutoSize = false;
            _overlayText.Dock = DockStyle.Fill;
            _overlayText.TextAlign = ContentAlignment.MiddleCenter;
            _overlay.Controls.Add(_overlayText);

            Controls.Add(_grid);          // Fill 在底部优先加入
            Controls.Add(_overlay);       // 加载遮罩只盖报表区，留出左侧导航（Left）的位置
            Controls.SetChildIndex(_overlay, 0);   // 0 = 最上层
            // WinForms docks children from the last added to the first, so status, cards, toolbar
            // and nav, added after the grid, take their edges first and the grid fills what
            // remains; the toolbar is added after the cards and so sits above them.
            Controls.Add(status);
            Controls.Add(_cardsPanel);
            Controls.Add(_toolbar);
            Controls.Add(nav);
            // 导航最后加入 → 最先停靠到左侧。

            _def = _defs[0];
            // Highlights the first report in the list with _suppressNav set, so no load starts
            // here.
            SelectCurrent();
            // Applies the first report's toolbar visibility; its LayoutToolbar call returns early
            // while the toolbar still has no width.
            ApplyDefUI();
            // Also returns early until the toolbar has a size; SizeChanged repeats the layout once
            // the toolbar gets one.
            LayoutToolbar();
        }

        /// <summary>
        /// Runs when the page is shown: re-lays the toolbar, refreshes categories for the current
        /// report, and loads only on the first show, while the grid still has no columns.
        /// </summary>
        public override void OnShowPage()
        {
            LayoutToolbar();
            _catsLoaded = false;                 // 每次进页刷新分类下拉
            // Categories are fetched only when the current report uses them; other reports fetch
            // them later through ApplyDefUI.
            if (_def != null && _def.Cat) EnsureCategoryOptions();
            // After a successful render the grid has columns, so returning to the page keeps the
            // data already shown.
            if (_grid.Columns.Count == 0) LoadReport();
        }

        /// <summary>
        /// Lets the host start the first load ahead of display, using the same no-columns test as
        /// OnShowPage, so the load never repeats once columns exist.
        /// </summary>
        public override void OnPrewarm()
        {
            if (_grid.Columns.Count == 0) LoadReport();
        }

        /// <summary>
        /// Adds a 1-pixel divider docked to the bottom of the given panel.
        /// </summary>
        private static void BottomLine(Panel p)
        {
            p.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiKit.Divider });
        }

        // 导航：分组标题行 + 报表行，选中项 3px 主色竖线高亮
        private void DrawNavItem(object sender, DrawItemEventArgs e)
        {
            // The ListBox can raise DrawItem with an index of -1 or past the end while it is empty
            // or being refilled.
            if (e.Index < 0 || e.Index >= _navRows.Count) return;
            NavRow row = _navRows[e.Index];

            if (row.Def == null)   // 分组标题：可折叠，右侧箭号示意
            {
                // Header rows never show a selection colour, even when the header is the item just
                // clicked.
                using (var bg = new SolidBrush(UiKit.SurfaceAlt)) e.Graphics.FillRectangle(bg, e.Bounds);
                // Leaves 34 pixels on the right, so a long group name ends in an ellipsis before
                // it reaches the arrow.
                var titleRect = new Rectangle(e.Bounds.X + 10, e.Bounds.Y,
                    e.Bounds.Width - 34, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, row.Group.Name, UiKit.FontSmall, titleRect,
                    UiKit.TextHint, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                // Right-aligned 12 pixels from the edge, so the arrow lines up with the end of the
                // title area.
                var arrowRect = new Rectangle(e.Bounds.X, e.Bounds.Y,
                    e.Bounds.Width - 12, e.Bounds.Height);
                // A right-pointing arrow marks a collapsed group and a down-pointing arrow an
                // expanded one.
                TextRenderer.DrawText(e.Graphics, row.Group.Collapsed ? "▸" : "▾", UiKit.FontSmall,
                    arrowRect, UiKit.TextHint, TextFormatFlags.VerticalCenter | TextFormatFlags.Right);
                return;
            }

            // Only report rows reach this point, so only they get the selected styling.
            bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            using (var bg = new SolidBrush(sel ? UiKit.PrimaryLight : UiKit.SurfaceAlt))
                e.Graphics.FillRectangle(bg, e.Bounds);
            if (sel)
            {
                // A 3-pixel bar inset 8 pixels top and bottom; with the 38-pixel item height it is
                // 22 pixels tall.
                using (var bar = new SolidBrush(UiKit.Primary))
                    e.Graphics.FillRectangle(bar, new Rectangle(
                        e.Bounds.X, e.Bounds.Y + 8, 3, e.Bounds.Height - 16));
            }
            // Report titles are indented 16 pixels, past the bar, under their group header.
            var textRect = new Rectangle(e.Bounds.X + 16, e.Bounds.Y,
                e.Bounds.Width - 20, e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, row.Def.Title, sel ? UiKit.FontBold : UiKit.FontNormal,
                textRect, sel ? UiKit.Primary : UiKit.TextMain,
                TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Switches report: index is checked, filters are reset, toolbar visibility is reapplied,
        /// then a non-forced load runs, which can reuse cached data for the same query.
        /// </summary>
        private void SwitchDef(int index)
        {
            if (index < 0 || index >= _defs.Count) return;
            _def = _defs[index];
            // The filter box has no TextChanged handler, so clearing it starts no load.
            _filter.Text = "";
            // Blocks OnCategoryChanged while the selection is reset, so only the LoadReport at the
            // end fetches, with the new report's query.
            _catBusy = true;
            try { _catBox.SelectedIndex = 0; }    // 切换报表回到全部分类
            finally { _catBusy = false; }
            // Must run before LoadReport so the load sees this report's filters; it also reloads
            // categories if this report uses them.
            ApplyDefUI();
            LoadReport();
        }

        /// <summary>
        /// Builds a group from definition keys, keeping the order of the keys given.
        /// </summary>
        private NavGroup NewGroup(string name, params string[] keys)
        {
            var g = new NavGroup { Name = name };
            foreach (string key in keys)
            {
                // Takes the first definition with that key; no match returns null, and the key is
                // dropped.
                ReportDef d = _defs.Find(delegate(ReportDef x) { return x.Key == key; });
                if (d != null) g.Items.Add(d);
            }
            return g;
        }

        /// <summary>
        /// Flattens the groups into rows: each group adds its header row, then its reports unless
        /// it is collapsed. With the first group collapsed, the rows are header 1, header 2, the
        /// reports of group 2, and so on.
        /// </summary>
        private void RebuildNav()
        {
            _navRows.Clear();
            // Clearing and refilling the ListBox can change its selection, so the guard stays up
            // until the refill is done.
            _suppressNav = true;
            _nav.Items.Clear();
            foreach (NavGroup g in _groups)
            {
                _navRows.Add(new NavRow { Group = g });
                if (g.Collapsed) continue;
                foreach (ReportDef d in g.Items) _navRows.Add(new NavRow { Group = g, Def = d });
            }
            // Item strings are only placeholders; DrawNavItem draws from _navRows.
            foreach (NavRow r in _navRows) _nav.Items.Add(r.Def == null ? r.Group.Name : r.Def.Title);
            _suppressNav = false;
        }

        /// <summary>
        /// Selects the row of the current report; the selection handler is muted for this change.
        /// </summary>
        private void SelectCurrent()
        {
            _suppressNav = true;
            // -1 when the current report sits in a collapsed group, which clears the selection.
            _nav.SelectedIndex = _navRows.FindIndex(delegate(NavRow r) { return r.Def == _def; });
            _suppressNav = false;
        }

        /// <summary>
        /// The shift report uses columns built from its last response; every other report uses its
        /// fixed column list. Render sets _dynCols before FillGrid, so formatting, drill and export
        /// all use the same column indexes.
        /// </summary>
        private List<ReportCol> ColsNow { get { return _dynCols ?? _def.Cols; } }

        /// <summary>
        /// Sets which toolbar controls exist for the current report and records that in the _ui
        /// flags, then re-lays the toolbar.
        /// </summary>
        private void ApplyDefUI()
        {
            ReportDef d = _def;
            // 交班类是当日快照，不按日期区间筛；其余报表日期框照旧
            bool d1 = !d.NoRange, d2 = !d.NoRange;
            // Only the start flag is stored; ShowInToolbar hides every date control through it.
            _uiDate = d1;
            _lFrom.Text = "日期";
            _lFrom.Visible = d1; _from.Visible = d1; _lTo.Visible = d2; _to.Visible = d2;
            _qToday.Visible = d1; _qYesterday.Visible = d1; _qWeek.Visible = d1;
            bool f = d.Filter != null;           // 会员类报表的筛选匹配手机号 / 姓名
            _uiFilter = f;
            _filterLabel.Visible = f;
            _filter.Visible = f;
            // Member reports search by phone or name; any other filter value uses the product
            // label.
            if (f) _filterLabel.Text = d.Filter == "member" ? "会员（手机号/姓名）" : "商品（条码/名称）";
            _uiCat = d.Cat;
            _catLabel.Visible = d.Cat;
            _catBox.Visible = d.Cat;
            // Fetch only when the report filters by category; this does nothing while a fetch is
            // running or once categories are loaded.
            if (d.Cat) EnsureCategoryOptions();     // 分类筛选
            // The set of visible controls changed, so the tier and height must be worked out
            // again.
            LayoutToolbar();
        }

        // 工具栏按宽度分三档：
        //   · 单行放得下 → 56，导出 / 查询右对齐；
        //   · 两行 → 96，导出留在首行最右，分类 / 商品与查询移到第二行；
        //   · 再窄 → 132，分类 / 商品占第二行，导出 / 查询移到第三行右对齐。
        private void LayoutToolbar()
        {
            // Layout uses the inner width, so borders don't count toward the space.
            int W = _toolbar.ClientSize.Width;
            if (W <= 0) return;                  // 尺寸未就绪（构造 / 尺寸为 0 时），首次 SizeChanged / ApplyDefUI 会再跑一遍
            int pad = UiKit.Dpi(14), gap = UiKit.Dpi(8), rowPad = UiKit.Dpi(12);
            int controlH = UiKit.Dpi(32);
            // Picks the tier from the two width needs; if one line needs 900 and two lines need
            // 600, a width of 1000 gives tier 0, 700 gives tier 1 and 500 gives tier 2.
            int tier = W >= SingleLineNeed() ? 0 : (W >= TwoLineNeed() ? 1 : 2);

            // 日期：起始 至 结束 + 今天 / 昨天 / 近7天（首行）
            int x = PlaceRow(pad, rowPad, controlH, _lFrom, _from, _lTo, _to);
            // The extra gap is added only when date controls were placed; with dates hidden, x is
            // still pad and the quick buttons are hidden too.
            if (x > pad) x += UiKit.Dpi(8);
            // The quick buttons follow the dates on the first row in every tier.
            x = PlaceRow(x, rowPad, controlH, _qToday, _qYesterday, _qWeek);

            // Tier 0 puts everything on one row: export at the far right, query to its left,
            // filters between the dates and query.
            if (tier == 0)
            {
                // 单行：导出 / 查询 右对齐（导出在查询右边）
                int right = W - pad;
                // Without export rights, query moves to the right edge itself.
                if (_uiExport)
                {
                    _export.Location = new Point(right - _export.Width, rowPad + (controlH - _export.Height) / 2);
                    right = _export.Left - UiKit.Dpi(12);
                }
                // Buttons are centred vertically within the row height.
                _query.Location = new Point(right - _query.Width, rowPad + (controlH - _query.Height) / 2);
                PlaceFilterRow(x, rowPad, controlH, _query.Left - UiKit.Dpi(12));   // 商品 / 分类塞进同一行
                // SetToolbarHeight applies DPI scaling to the design height.
                SetToolbarHeight(56);
                return;
            }

            if (tier == 1 && _uiExport)          // 两行：导出留在首行最右边
                _export.Location = new Point(W - pad - _export.Width, rowPad + (controlH - _export.Height) / 2);

            // Second row top: the first row's offset plus one control height plus the gap; at a
            // scale where Dpi returns its argument, that is 12 + 32 + 8 = 52.
            int row2 = rowPad + controlH + gap;
            // Right limit for the filter row; it shrinks when query shares this row.
            int fright = W - pad;
            if (tier == 1)
            {
                // In tier 1, query sits at the right of the second row, after the filters.
                _query.Location = new Point(fright - _query.Width, row2 + (controlH - _query.Height) / 2);
                fright = _query.Left - UiKit.Dpi(12);
            }
            // Filters always start at the left padding in tiers 1 and 2.
            PlaceFilterRow(pad, row2, controlH, fright);
            // In tier 2, the second row holds only the filters, so they can use its full width.
            if (tier == 2)
            {
                // 三行：导出 / 查询在第三行右对齐
                int row3 = row2 + controlH + gap;
                int right = W - pad;
                if (_uiExport)
                {
                    _export.Location = new Point(right - _export.Width, row3 + (controlH - _export.Height) / 2);
                    right = _export.Left - UiKit.Dpi(12);
                }
                _query.Location = new Point(right - _query.Width, row3 + (controlH - _query.Height) / 2);
            }
            // The design heights 96 and 132 hold two and three rows of 32-pixel controls with
            // their padding.
            SetToolbarHeight(tier == 1 ? 96 : 132);
        }

        // 分类 / 商品：左起排布，商品输入框按剩余宽度伸缩，不超出 limit
        private void PlaceFilterRow(int x, int y, int rowH, int limit)
        {
            // Category first: label, an 8-pixel gap, the box, then 12 pixels before anything that
            // follows.
            if (_uiCat)
            {
                _catLabel.Location = new Point(x, y + (rowH - _catLabel.Height) / 2);
                _catBox.Location = new Point(_catLabel.Right + UiKit.Dpi(8), y + (rowH - _catBox.Height) / 2);
                x = _catBox.Right + UiKit.Dpi(12);
            }
            // The keyword box takes whatever width is left, within fixed bounds.
            if (_uiFilter)
            {
                _filterLabel.Location = new Point(x, y + (rowH - _filterLabel.Height) / 2);
                int tx = _filterLabel.Right + UiKit.Dpi(8);
                _filter.Location = new Point(tx, y + (rowH - _filter.Height) / 2);
                // Width is limit minus the box's left edge, clamped to 140–360: 500 pixels left
                // gives 360, 200 gives 200, and 100 still gives 140.
                _filter.Width = Math.Max(UiKit.Dpi(140), Math.Min(UiKit.Dpi(360), limit - tx));
            }
        }

        // 按钮组横排摆放：可见的依次左起排，返回右端坐标（控件只做定位，不改其挂的父容器）
        private int PlaceRow(int x, int y, int rowH, params Control[] cs)
        {
            // The first visible control gets no leading gap; each later one gets an 8-pixel gap.
            bool first = true;
            foreach (Control c in cs)
            {
                // Hidden controls are skipped without leaving space, so the gaps stay even.
                if (!ShowInToolbar(c)) continue;
                if (!first) x += UiKit.Dpi(8);
                c.Location = new Point(x, y + (rowH - c.Height) / 2);
                x = c.Right;
                first = false;
            }
            // Returns the right edge of the last placed control, or the start x if none was shown.
            return x;
        }

        // 可见控件的实宽 + 相邻间距
        private int RowWidth(params Control[] cs)
        {
            // Mirrors PlaceRow's spacing, so the width measured here matches the width that
            // PlaceRow uses.
            int w = 0;
            bool first = true;
            foreach (Control c in cs)
            {
                if (!ShowInToolbar(c)) continue;
                if (!first) w += UiKit.Dpi(8);
                w += c.Width;
                first = false;
            }
            return w;
        }

        // 横排放得下所需的宽度
        private int SingleLineNeed()
        {
            // Starts with the left padding; RowWidth gives 0 when the dates are hidden.
            int w = UiKit.Dpi(14) + RowWidth(_lFrom, _from, _lTo, _to);
            // The 8-pixel gap matches the extra gap LayoutToolbar adds before the quick buttons.
            if (_uiDate) w += UiKit.Dpi(8) + RowWidth(_qToday, _qYesterday, _qWeek);
            if (_uiCat) w += UiKit.Dpi(12) + _catLabel.Width + UiKit.Dpi(8) + _catBox.Width;
            // The keyword box counts at its 140-pixel minimum, the narrowest width PlaceFilterRow
            // gives it.
            if (_uiFilter) w += UiKit.Dpi(12) + _filterLabel.Width + UiKit.Dpi(8) + UiKit.Dpi(140);
            // Query is always present, with a 12-pixel gap.
            w += UiKit.Dpi(12) + _query.Width;
            if (_uiExport) w += UiKit.Dpi(12) + _export.Width;
            // Adds the right padding.
            return w + UiKit.Dpi(14);
        }

        // 两行布局所需的宽度：首行（日期 + 导出）与第二行（分类 / 商品 + 查询）取较宽者
        private int TwoLineNeed()
        {
            // First row of tier 1: the dates and quick buttons, plus export when allowed.
            int row1 = UiKit.Dpi(14) + RowWidth(_lFrom, _from, _lTo, _to);
            if (_uiDate) row1 += UiKit.Dpi(8) + RowWidth(_qToday, _qYesterday, _qWeek);
            if (_uiExport) row1 += UiKit.Dpi(12) + _export.Width;

            // Second row starts at the left padding and holds category, keyword and query.
            int row2 = UiKit.Dpi(14);
            if (_uiCat) row2 += _catLabel.Width + UiKit.Dpi(8) + _catBox.Width;
            if (_uiFilter) row2 += UiKit.Dpi(12) + _filterLabel.Width + UiKit.Dpi(8) + UiKit.Dpi(140);
            row2 += UiKit.Dpi(12) + _query.Width;
            // Two lines fit when the wider of the two rows fits.
            return Math.Max(row1, row2) + UiKit.Dpi(14);
        }

        /// <summary>
        /// Maps each toolbar control to its visibility flag; controls not listed, such as query,
        /// always count as shown.
        /// </summary>
        private bool ShowInToolbar(Control c)
        {
            if (c == _lFrom || c == _from || c == _lTo || c == _to
                || c == _qToday || c == _qYesterday || c == _qWeek) return _uiDate;
            if (c == _catLabel || c == _catBox) return _uiCat;
            if (c == _filterLabel || c == _filter) return _uiFilter;
            if (c == _export) return _uiExport;
            return true;
        }

        // 设计尺寸按 DPI 换算
        private void SetToolbarHeight(int design)
        {
            // Changing the height raises SizeChanged, which runs LayoutToolbar again; the width is
            // unchanged, so the same tier and height come out and this check ends the loop.
            int h = UiKit.Dpi(design);
            if (_toolbar.Height != h) _toolbar.Height = h;
        }

        /// <summary>
        /// Date pickers start at today and show year-month-day.
        /// </summary>
        private static DateTimePicker NewDateBox()
        {
            return new DateTimePicker
            {
                // 按实际文本算宽度，避免 DPI 高时被截断
                Width = TextRenderer.MeasureText("2026-10-22", UiKit.FontNormal).Width + 40,
                Font = UiKit.FontNormal,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd",
                Value = DateTime.Today,
                BackColor = UiKit.CardBg,
                ForeColor = UiKit.TextMain,
            };
        }

        private static string FormatDate(DateTime day)
        {
            // Invariant culture keeps the digits and separators the same on any locale, for the
            // query string, file names and the drill dialog.
            return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // ───── 分类下拉 ─────
        private void EnsureCategoryOptions()
        {
            // Returns at once when categories are loaded or a fetch is already running.
            if (_catsLoaded || _catsLoading) return;
            _catsLoading = true;
            Task.Run(delegate
            {
                ApiResult res = null;
                // The request runs on the thread pool; any exception leaves res null, so loaded
                // stays false and a later call tries again.
                try { res = _api.Get("/api/report/categories"); }
                catch (Exception) { }
                // The result goes back to the UI thread before the combo box is touched.
                Ui(delegate
                {
                    // Cleared first, so a failed or ignored reply still allows a new attempt.
                    _catsLoading = false;
                    // Only a successful array reply refills the list; anything else keeps the
                    // current items.
                    if (IsDisposed || res == null || !res.Ok || !(res.Data is JArray arr)) return;
                    // Remembers the chosen category by name, so the selection survives the refill
                    // when that name is still there.
                    string keep = _catBox.SelectedIndex > 0 ? (string)_catBox.SelectedItem : null;
                    // Clearing and refilling change the selection, and the guard stops each change
                    // from starting a reload.
                    _catBusy = true;
                    try
                    {
                        _catBox.Items.Clear();
                        _catBox.Items.Add("全部分类");
                        foreach (JToken t in arr)
                        {
                            string name = MemberPageImpl.Str(t);
                            // Empty names are skipped, so no blank entries appear.
                            if (name.Length > 0) _catBox.Items.Add(name);
                        }
                        // If the remembered name is gone, IndexOf gives -1 and the selection falls
                        // back to "all categories" without a reload.
                        int idx = keep != null ? _catBox.Items.IndexOf(keep) : 0;
                        _catBox.SelectedIndex = idx >= 0 ? idx : 0;
                    }
                    finally { _catBusy = false; }
                    _catsLoaded = true;
                });
            });
        }

        /// <summary>
        /// A user choice of category reloads at once; changes made while busy, before any report is
        /// set, or while the box is hidden are ignored.
        /// </summary>
        private void OnCategoryChanged(object sender, EventArgs e)
        {
            if (_catBusy || _def == null || !_catBox.Visible) return;
            // Forced, so a new category always fetches even within the cache window.
            LoadReport(true);
        }

        /// <summary>
        /// Sets the range from a day offset: with week false both ends are that day, with week true
        /// the range runs from that day to today.
        /// </summary>
        private void QuickRange(int offset, bool week)
        {
            // Offset is in days from today: 0 is today, -1 yesterday, -6 the start of a 7-day
            // range.
            DateTime day = DateTime.Today.AddDays(offset);
            _to.Value = week ? DateTime.Today : day;
            _from.Value = day;
            LoadReport(true);       // 用户的明确操作：始终重新拉取
        }

        // 查询日期/筛选没变时不重发（30 秒内直接渲染缓存，不回服务器）；
        // 用户点「查询」走 force，照旧重拉；新请求会作废上一批请求（seq）
        private void LoadReport(bool force = false)
        {
            // Captured so the callback renders with the definition this request was built for,
            // even if the user switches reports meanwhile.
            ReportDef def = _def;
            if (def == null) return;
            // The query holds every parameter the server sees, so it also marks what counts as the
            // same request.
            string query = BuildQuery(def);
            // The signature joins the report key and its query, for example the key, a bar, then
            // the date range and any filters; an identical signature means an identical request.
            string sig = def.Key + "|" + query;
            if (!force)
            {
                if (sig == _pendingSig) return;                        // 同一份请求已在飞
                // Reuse needs the same signature, data present, and a load under 30 seconds old.
                if (sig == _lastSig && _data != null
                    && (DateTime.Now - _lastLoadAt).TotalSeconds < 30)
                {
                    ++_loadSeq;                                        // 在飞的旧请求一并作废
                    _pendingSig = null;
                    // A reused result still ends any pending request's UI state: query button on,
                    // overlay hidden.
                    _query.Enabled = true;
                    _overlay.Visible = false;
                    Render(def, _data);                                // 直接复用上次数据
                    return;
                }
            }
            // This request's number; any older reply that arrives later no longer matches and is
            // dropped.
            int seq = ++_loadSeq;
            // Marks the request as in flight, so a non-forced load with the same signature returns
            // at once.
            _pendingSig = sig;
            _status.ForeColor = UiKit.TextSub;
            _status.Text = "报表加载中…";
            // The overlay is brought to the front so it covers both the cards and the grid until
            // the reply is handled.
            _overlay.BackColor = UiKit.Bg;                        // 遮罩盖住报表区（保留左侧导航）
            _overlay.Visible = true;                            // 加载中弹出遮罩盖住表格/卡片，完成后再显示数据
            _overlay.BringToFront();
            // Query stays disabled until the reply, or a newer load or cache hit, enables it
            // again.
            _query.Enabled = false;
            // The HTTP call runs on the thread pool so the UI stays responsive; results go back
            // through Ui.
            Task.Run(delegate
            {
                ApiResult res = null;
                string err = null;
                // Url plus the query, which is either empty or starts with a question mark.
                try { res = _api.Get(def.Url + query); }
                catch (ApiClientException ex) { err = ex.Message; }
                catch (Exception ex) { err = ex.Message; }
                Ui(delegate
                {
                    // A newer load or cache hit has taken over, or the page is gone; the newer
                    // request owns the overlay, so this reply changes nothing.
                    if (seq != _loadSeq || IsDisposed) return;
                    _pendingSig = null;
                    _query.Enabled = true;
                    _overlay.Visible = false;
                    // A thrown error is shown as its message.
                    if (err != null) { Fail(err); return; }
                    // An empty message makes Fail show the default failure text.
                    if (res == null || !res.Ok) { Fail(res == null ? "" : res.Message); return; }
                    // Only successful replies update the cache and its signature and time.
                    _data = res.Data;
                    _lastSig = sig;
                    _lastLoadAt = DateTime.Now;
                    // Rendering uses the captured definition, matching the query that was sent.
                    Render(def, _data);
                });
            });
        }

        // 页面可能正在被重建/释放：释放后 BeginInvoke 会抛异常，统一兜住
        private void Ui(Action action)
        {
            // A disposed or disposing page is left alone; its callbacks do nothing.
            if (IsDisposed || Disposing) return;
            try
            {
                // BeginInvoke queues the action onto the UI thread; if it throws because the
                // handle is going away, the action is dropped.
                if (IsHandleCreated) { BeginInvoke(action); return; }
            }
            catch (Exception) { return; }
            // Without a handle there is no message loop to post to, so the action runs at once on
            // the calling thread.
            action();
        }

        /// <summary>
        /// Clears the shown data and status after a failed load; the grid columns are kept, so
        /// OnShowPage and OnPrewarm, which load only without columns, don't retry by themselves.
        /// </summary>
        private void Fail(string message)
        {
            // With the cache cleared, the next non-forced load fetches again, and a zero row count
            // makes export report that there is nothing to export.
            _data = null;
            _rowCount = 0;
            _pendingSig = null;
            _overlay.Visible = false;
            _cardsPanel.Visible = false;
            // Formatting is detached while the rows are cleared and attached again afterwards, as
            // FillGrid does.
            _grid.CellFormatting -= OnCellFormatting;
            _grid.Rows.Clear();
            _grid.CellFormatting += OnCellFormatting;
            _status.ForeColor = UiKit.Danger;
            // Errors show in the danger colour; the next successful render resets the colour.
            _status.Text = message.Length > 0 ? message : "报表加载失败";
        }

        // ───── 查询参数 ─────
        private string BuildQuery(ReportDef def)
        {
            // Parameters are appended in a fixed order: range, category, keyword.
            var sb = new StringBuilder();
            if (!def.NoRange)
            {
                // The /api/reports/* routes read the range as startDate/endDate.
                bool retail = def.Url.StartsWith("/api/reports/", StringComparison.Ordinal);
                // Both dates come from the pickers, formatted as year-month-day and escaped.
                sb.Append(retail ? "startDate=" : "from=").Append(Uri.EscapeDataString(FormatDate(_from.Value)))
                  .Append(retail ? "&endDate=" : "&to=").Append(Uri.EscapeDataString(FormatDate(_to.Value)));
            }
            // Sent only for reports with a category filter and a real category chosen; index 0,
            // "all categories", sends nothing.
            if (def.Cat && _catBox.SelectedIndex > 0 && _catBox.SelectedItem != null)
                AppendParam(sb, "category", (string)_catBox.SelectedItem);
            // Trimmed, so a filter made only of spaces sends no keyword.
            string filter = _filter.Text.Trim();
            if (def.Filter != null && filter.Length > 0)
                AppendParam(sb, def.Filter == "member" ? "mkw" : (def.KwParam ?? "kw"), filter);
            // Returns "" or a string starting with '?', so callers append it straight to a URL;
            // export drops the '?' to join its own parameters.
            return sb.Length > 0 ? "?" + sb : "";
        }

        /// <summary>
        /// Adds '&amp;' only when something precedes it, so a no-range report with only a keyword
        /// yields a query such as "?kw=value".
        /// </summary>
        private static void AppendParam(StringBuilder sb, string name, string value)
        {
            if (sb.Length > 0) sb.Append('&');
            // Only the value is escaped; names are fixed strings.
            sb.Append(name).Append('=').Append(Uri.EscapeDataString(value));
        }

        // ───── 数据 → 卡片 + 表格 ─────
        private void Render(ReportDef def, JToken data)
        {
            // Shift columns are rebuilt from each response because its payment-method columns come
            // from the data; other reports clear them to use their fixed list.
            _dynCols = def.Key == "shift" ? BuildShiftCols(data as JObject) : null;
            // Always an array, possibly empty, so the code below needs no null checks.
            JArray rows = RowsOf(def, data);
            // Kept for ExportCsv's nothing-to-export check.
            _rowCount = rows.Count;

            // Cards come first; FillGrid then reads ColsNow, which was just set above.
            SetCards(BuildCards(def, data, rows));
            FillGrid(def, rows);

            _status.ForeColor = UiKit.TextSub;
            // With no rows, the report's own empty text is used when it has one, otherwise a
            // generic no-data message naming the report.
            if (rows.Count == 0)
            {
                _status.Text = def.EmptyText != null && def.EmptyText.Length > 0
                    ? def.EmptyText : "该日期范围没有" + def.Title + "数据";
                return;
            }
            string s = "共 " + rows.Count + " 行";
            // The drill hint appears only for reports that define a drill target.
            if (def.Drill != null) s += "　双击行可下钻明细";
            // The note appears whenever a ranged report returns 500 or more rows; the count comes
            // from the server, and no cap is applied here.
            if (!def.NoRange && rows.Count >= 500)
                s += "　数据较多，仅保留最近 500 行（合计为展示行合计）";
            _status.Text = s;
        }

        /// <summary>
        /// List reports return a bare array; the other kinds wrap their rows in a "rows" property
        /// next to summary fields. Anything else gives an empty array, never null.
        /// </summary>
        private static JArray RowsOf(ReportDef def, JToken data)
        {
            if (data == null) return new JArray();
            if (def.Kind == "list") return data as JArray ?? new JArray();
            return (data as JObject)?["rows"] as JArray ?? new JArray();
        }

        // 卡片：按顺序写入 _cards；用预设调色板轮换强调色
        private void SetCards(List<KeyValuePair<string, string>> items)
        {
            // Layout is suspended while the old cards are disposed and new ones added, so the
            // panel lays out once.
            _cards.SuspendLayout();
            while (_cards.Controls.Count > 0) _cards.Controls[0].Dispose();
            // No cards means the whole card strip is hidden and the grid moves up.
            if (items == null || items.Count == 0)
            {
                _cardsPanel.Visible = false;
                _cards.ResumeLayout();
                return;
            }
            _cardsPanel.Visible = true;
            // Fixed palette of six colours.
            var accents = new[] { UiKit.Cyan, UiKit.Primary, UiKit.Warning, UiKit.Success, UiKit.Violet, UiKit.Gold };
            for (int i = 0; i < items.Count; i++)
                _cards.Controls.Add(KpiCard(items[i].Key, items[i].Value, accents[i % accents.Length]));
            _cards.ResumeLayout();
        }

        /// <summary>
        /// Fixed-size card with a small label above a bold value; the accent and border are
        /// painted, not made of controls.
        /// </summary>
        private static Panel KpiCard(string label, string value, Color accent)
        {
            var p = new Panel
            {
                BackColor = UiKit.CardBg,
                Size = new Size(UiKit.Dpi(126), UiKit.Dpi(58)),
                Margin = new Padding(0, 0, UiKit.Dpi(8), UiKit.Dpi(6)),
            };
            var l = UiKit.Label(label, UiKit.FontSmall, UiKit.TextSub);
            l.BackColor = UiKit.CardBg;
            l.Location = new Point(UiKit.Dpi(10), UiKit.Dpi(8));
            var v = UiKit.Label(value, FontKpiValue, UiKit.TextMain);
            v.BackColor = UiKit.CardBg;
            v.Location = new Point(UiKit.Dpi(10), UiKit.Dpi(26));
            p.Controls.Add(l);
            p.Controls.Add(v);
            // Paint draws a 3-pixel accent bar along the top and a 1-pixel frame under it, both
            // scaled for DPI.
            p.Paint += delegate(object s, PaintEventArgs e)
            {
                var sp = (Panel)s;
                using (var bar = new SolidBrush(accent))
                    e.Graphics.FillRectangle(bar, 0, 0, sp.Width, UiKit.Dpi(3));
                using (var pen = new Pen(UiKit.Divider))
                    e.Graphics.DrawRectangle(pen, 0, UiKit.Dpi(3), sp.Width - 1, sp.Height - UiKit.Dpi(3) - 1);
            };
            return p;
        }

        /// <summary>
        /// Adds one label and value pair; the card order is the order of these calls.
        /// </summary>
        private static void AddChip(List<KeyValuePair<string, string>> list, string t, string v)
        {
            list.Add(new KeyValuePair<string, string>(t, v));
        }

        // 卡片文案全部写死（业务口径）；部分卡片由表格行汇总或衍生计算（如毛利率）
        private List<KeyValuePair<string, string>> BuildCards(ReportDef def, JToken data, JArray rows)
        {
            // A report without a card style gets an empty list, which hides the card strip.
            var cs = new List<KeyValuePair<string, string>>();
            if (def.Cards == null) return cs;
            // List reports give a null object; the cases that read summary fields then stop and
            // produce no cards.
            JObject o = data as JObject;
            switch (def.Cards)
            {
                // Sales reads its totals from the response object and computes the margin from
                // them.
                case "sales":
                    if (o == null) break;
                    AddChip(cs, "销售笔数", MemberPageImpl.Str(o["orders"]) + " 笔");
                    AddChip(cs, "销售金额", Money(MemberPageImpl.Num(o["total"])));
                    AddChip(cs, "让利优惠", Money(MemberPageImpl.Num(o["discount"])));
                    AddChip(cs, "实收", Money(MemberPageImpl.Num(o["payable"])));
                    AddChip(cs, "成本", Money(MemberPageImpl.Num(o["cost"])));
                    AddChip(cs, "毛利", Money(MemberPageImpl.Num(o["profit"])));
                    double payable = MemberPageImpl.Num(o["payable"]);
                    double profit = MemberPageImpl.Num(o["profit"]);
                    // Margin is profit over amount received, in percent to one decimal: received
                    // 200 and profit 50 give 25.0%; received 0 gives 0.0% instead of dividing by
                    // zero.
                    AddChip(cs, "毛利率", (payable == 0 ? 0 : profit / payable * 100)
                        .ToString("F1", CultureInfo.InvariantCulture) + "%");
                    break;
                case "salesD":
                    if (o == null) break;
                    AddChip(cs, "销售笔数", MemberPageImpl.Str(o["orders"]) + " 笔");
                    AddChip(cs, "销售金额", Money(MemberPageImpl.Num(o["amount"])));
                    AddChip(cs, "让利优惠", Money(MemberPageImpl.Num(o["discount"])));
                    AddChip(cs, "实付", Money(MemberPageImpl.Num(o["paid"])));
                    break;
                case "points":
                    if (o == null) break;
                    // Points in and points out come from the summary; the net is computed here.
                    double inc = MemberPageImpl.Num(o["income"]), exp = MemberPageImpl.Num(o["expense"]);
                    AddChip(cs, "获得积分", QtyFmt(inc));
                    AddChip(cs, "消耗积分", QtyFmt(exp));
                    double net = inc - exp;
                    // Only a positive net gets a plus sign: 120 in and 150 out give -30, 150 in
                    // and 120 out give +30, and equal totals give 0.
                    AddChip(cs, "净变化", net > 0 ? ("+" + QtyFmt(net)) : QtyFmt(net));
                    break;
                case "member":
                    if (o == null) break;
                    AddChip(cs, "消费会员", MemberPageImpl.Str(o["memberCount"]) + " 人");
                    AddChip(cs, "消费笔数", MemberPageImpl.Str(o["orders"]) + " 笔");
                    AddChip(cs, "消费金额", Money(MemberPageImpl.Num(o["amount"])));
                    AddChip(cs, "积分抵现", Money(MemberPageImpl.Num(o["pointsPaid"])));
                    AddChip(cs, "获得积分", QtyFmt(MemberPageImpl.Num(o["pointsEarned"])));
                    break;
                case "memberd":
                    if (o == null) break;
                    AddChip(cs, "消费笔数", MemberPageImpl.Str(o["orders"]) + " 笔");
                    AddChip(cs, "消费金额", Money(MemberPageImpl.Num(o["amount"])));
                    break;
                // Retail totals are summed from the rows, so they always match the rows in the
                // grid.
                case "retail":
                    double amt = 0, prof = 0;
                    foreach (JToken t in rows) { amt += MemberPageImpl.Num(t["totalAmount"]); prof += MemberPageImpl.Num(t["totalProfit"]); }
                    AddChip(cs, "商品种类", rows.Count + " 种");
                    AddChip(cs, "金额合计", Money(amt));
                    AddChip(cs, "毛利合计", Money(prof));
                    break;
                case "recharge":
                    if (o == null) break;
                    AddChip(cs, "充值笔数", MemberPageImpl.Str(o["count"]) + " 笔");
                    AddChip(cs, "充值金额", Money(MemberPageImpl.Num(o["amount"])));
                    AddChip(cs, "赠送金额", Money(MemberPageImpl.Num(o["bonus"])));
                    AddChip(cs, "退款笔数", MemberPageImpl.Str(o["refundCount"]) + " 笔");
                    AddChip(cs, "退款金额", Money(MemberPageImpl.Num(o["refundAmount"])));
                    break;
                case "pointsEx":
                    if (o == null) break;
                    AddChip(cs, "兑换笔数", MemberPageImpl.Str(o["orders"]) + " 笔");
                    AddChip(cs, "兑换会员", MemberPageImpl.Str(o["memberCount"]) + " 人");
                    AddChip(cs, "消耗积分", QtyFmt(MemberPageImpl.Num(o["points"])));
                    break;
                case "stockflow":
                    if (o == null) break;
                    AddChip(cs, "入库数量", QtyFmt(MemberPageImpl.Num(o["inQty"])));
                    AddChip(cs, "入库金额", Money(MemberPageImpl.Num(o["inAmount"])));
                    AddChip(cs, "出库数量", QtyFmt(MemberPageImpl.Num(o["outQty"])));
                    AddChip(cs, "出库金额", Money(MemberPageImpl.Num(o["outAmount"])));
                    AddChip(cs, "记录数", MemberPageImpl.Str(o["count"]) + " 条");
                    break;
                case "inventory":
                    // Inventory totals and the warning count come from the rows.
                    double stockQty = 0, stockAmt = 0;
                    int warn = 0;
                    foreach (JToken t in rows)
                    {
                        double q = MemberPageImpl.Num(t["stockQty"]);
                        stockQty += q;
                        stockAmt += MemberPageImpl.Num(t["stockAmount"]);
                        double wq = MemberPageImpl.Num(t["warnQty"]);
                        // Counts rows where a warning level is set and stock is at or below it,
                        // the same rule OnCellFormatting uses: stock 3 with level 5 counts, and a
                        // level of 0 never counts.
                        if (wq > 0 && q <= wq) warn++;
                    }
                    AddChip(cs, "商品种类", rows.Count + " 种");
                    AddChip(cs, "库存总量", QtyFmt(stockQty));
                    AddChip(cs, "库存金额", Money(stockAmt));
                    AddChip(cs, "低于预警", warn + " 项");
                    break;
                case "shift":
                    if (o == null) break;
                    // Shift cards read the counts and amounts of the current shift from the
                    // response object.
                    AddChip(cs, "销售", MemberPageImpl.Str(o["saleCount"]) + " 笔");
                    AddChip(cs, "金额", Money(MemberPageImpl.Num(o["saleTotal"])));
                    AddChip(cs, "实收", Money(MemberPageImpl.Num(o["salePayable"])));
                    AddChip(cs, "退货", MemberPageImpl.Str(o["refundCount"]) + " 笔");
                    AddChip(cs, "退款金额", Money(MemberPageImpl.Num(o["refundAmount"])));
                    AddChip(cs, "充值", MemberPageImpl.Str(o["rechargeCount"]) + " 笔");
                    AddChip(cs, "充值金额", Money(MemberPageImpl.Num(o["rechargeAmount"])));
                    break;
                case "shiftList":
                    // Shift list cards add up received, refund and recharge amounts over the
                    // returned rows.
                    double sp = 0, sr = 0, sc = 0;
                    foreach (JToken t in rows)
                    {
                        sp += MemberPageImpl.Num(t["salePayable"]);
                        sr += MemberPageImpl.Num(t["refundAmount"]);
                        sc += MemberPageImpl.Num(t["rechargeAmount"]);
                    }
                    AddChip(cs, "交班次数", rows.Count + " 次");
                    AddChip(cs, "实收合计", Money(sp));
                    AddChip(cs, "退款合计", Money(sr));
                    AddChip(cs, "充值合计", Money(sc));
                    break;
            }
            return cs;
        }

        // ───── 表格 ─────
        // 交班报表的动态列：固定列 + 后端下发的「支付方式」列
        private static List<ReportCol> BuildShiftCols(JObject o)
        {
            // Fixed leading columns: close time, operator, shift start, sale count and amount
            // received.
            var cols = new List<ReportCol>
            {
                new ReportCol("closeTime", "交班时间", ColKind.Text, 128, false, false, "time"),
                new ReportCol("operator", "操作员", ColKind.Text, 70, false, false, null),
                new ReportCol("sinceTime", "班次起", ColKind.Text, 120, false, false, "time"),
                new ReportCol("saleCount", "销售单数", ColKind.Qty, 64, true, false, null),
                new ReportCol("salePayable", "实收", ColKind.Money, 86, true, false, null),
            };
            // Payment-method names come from the response's payCols array; without it, only the
            // fixed columns are built.
            JArray pay = o != null ? o["payCols"] as JArray : null;
            if (pay != null)
                foreach (JToken t in pay)
                {
                    // Each non-empty name becomes a money column whose key and header are both
                    // that name, so the row objects carry one property per method; with two names,
                    // two columns go between amount received and the refund columns.
                    string name = MemberPageImpl.Str(t);
                    if (name.Length > 0)
                        cols.Add(new ReportCol(name, name, ColKind.Money, 80, true, false, null));
                }
            // Refund and recharge columns always close the list.
            cols.Add(new ReportCol("refundCount", "退货单数", ColKind.Qty, 64, true, false, null));
            cols.Add(new ReportCol("refundAmount", "退货金额", ColKind.Money, 80, true, false, null));
            cols.Add(new ReportCol("rechargeCount", "充值单数", ColKind.Qty, 64, true, false, null));
            cols.Add(new ReportCol("rechargeAmount", "充值金额", ColKind.Money, 80, true, false, null));
            return cols;
        }

        /// <summary>
        /// Rebuilds the grid's columns and rows from the current columns and rows, then appends a
        /// totals row when any column is summed.
        /// </summary>
        private void FillGrid(ReportDef def, JArray rows)
        {
            // Read once, so the columns, their totals and later formatting all follow the same
            // list.
            List<ReportCol> cols = ColsNow;
            // Detached during the rebuild and attached again at the end.
            _grid.CellFormatting -= OnCellFormatting;
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            foreach (ReportCol c in cols)
            {
                // Column name is the data key and header is the display title; weights split the
                // width in proportion.
                var col = new DataGridViewTextBoxColumn
                {
                    Name = c.K,
                    HeaderText = c.T,
                    FillWeight = c.W,
                    MinimumWidth = UiKit.Dpi(System.Math.Max(64, (int)System.Math.Round(c.W * 0.8))),
                    SortMode = DataGridViewColumnSortMode.NotSortable,
                };
                // Money and quantity columns are right-aligned, so the digits line up.
                if (c.Kind != ColKind.Text)
                    col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                // 表头统一居中
                col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                _grid.Columns.Add(col);
            }
            // 按报表页恢复列布局
            GridLayout.Bind(_grid, "report." + def.Key);

            // 先批量建行再一次 AddRange：比逐行 Rows.Add 少一轮行布局/刷新（大结果集明显更快）
            var batch = new List<DataGridViewRow>(rows.Count);
            // One empty row per data item; cell text comes from OnCellFormatting, not from stored
            // values.
            foreach (JToken t in rows)
            {
                var row = new DataGridViewRow();
                row.Height = _grid.RowTemplate.Height;  // 行高复用模板，
                row.CreateCells(_grid);                  // 不逐行测量
                row.Tag = t as JObject;                 // 格式化与下钻从这里取，不依赖文本反查
                batch.Add(row);
            }
            // AddRange is skipped for an empty result.
            if (batch.Count > 0) _grid.Rows.AddRange(batch.ToArray());

            // 合计行：声明可合计的列求和，其他列留空
            bool anySum = false;
            // A totals row appears only if at least one column is marked for summing.
            foreach (ReportCol c in cols) if (c.Sum) { anySum = true; break; }
            if (anySum)
            {
                var vals = new object[cols.Count];
                // The first column always holds the totals label, so it is never summed, even if
                // it is marked.
                vals[0] = "合计";
                for (int i = 1; i < cols.Count; i++)
                {
                    ReportCol c = cols[i];
                    // Columns not summed stay blank in the totals row.
                    if (!c.Sum) { vals[i] = ""; continue; }
                    double sum = 0;
                    // Sums from the JSON rows, not from the grid text, so number formatting
                    // doesn't affect the total.
                    foreach (JToken t in rows) sum += MemberPageImpl.Num(t[c.K]);
                    // Money sums get the currency format and other sums the quantity format: 12.5
                    // and 7.5 give 20.
                    vals[i] = c.Kind == ColKind.Money ? Money(sum) : QtyFmt(sum);
                }
                // Unlike data rows, this row gets literal cell values, and its null Tag makes
                // OnCellFormatting leave them as they are.
                int idx = _grid.Rows.Add(vals);
                DataGridViewRow last = _grid.Rows[idx];
                last.Tag = null;
                last.Height = _grid.RowTemplate.Height;  // 合计行高与模板一致
                // Selection colours match the normal colours, so the totals row looks the same
                // when selected.
                last.DefaultCellStyle.BackColor = UiKit.PrimaryLight;
                last.DefaultCellStyle.ForeColor = UiKit.TextMain;
                last.DefaultCellStyle.SelectionBackColor = UiKit.PrimaryLight;
                last.DefaultCellStyle.SelectionForeColor = UiKit.TextMain;
                last.DefaultCellStyle.Font = UiKit.FontBold;
            }
            _grid.ResumeLayout();
            // Formatting starts again only once every row is in place.
            _grid.CellFormatting += OnCellFormatting;
        }

        // ───── 格式化：业务类型中文、金额 ¥、数量、红绿涨跌、NULL 兜底 ─────
        private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Header cells and row headers have negative indexes and are not formatted.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            ReportDef def = _def;
            List<ReportCol> cols = ColsNow;
            // Cells in columns past the current list keep their own value.
            if (def == null || e.ColumnIndex >= cols.Count) return;
            JObject row = _grid.Rows[e.RowIndex].Tag as JObject;
            // The totals row has no Tag, so its literal text stays.
            if (row == null) return;
            ReportCol c = cols[e.ColumnIndex];
            JToken raw = row[c.K];
            // Marks the value as final, so the grid doesn't try to convert it again.
            e.Value = CellText(raw, c);
            e.FormattingApplied = true;

            // 红绿涨跌
            if (c.Signed && raw != null)
            {
                double v = MemberPageImpl.Num(raw);
                if (v > 0) e.CellStyle.ForeColor = UiKit.Success;
                else if (v < 0) e.CellStyle.ForeColor = UiKit.Danger;
            }

            // 库存预警着色：库存数量 ≤ 预警数量 → 红色加粗
            if (c.K == "stockQty" && row["warnQty"] != null)
            {
                double wq = MemberPageImpl.Num(row["warnQty"]);
                if (wq > 0 && MemberPageImpl.Num(raw) <= wq)
                {
                    e.CellStyle.ForeColor = UiKit.Danger;
                    e.CellStyle.Font = UiKit.FontBold;
                }
            }
        }

        // 单元格展示文本：金额 / 数量 / 日期时间 / 业务类型 / 启停 / 空值兜底（—）
        private static string CellText(JToken raw, ReportCol c)
        {
            // Missing or JSON-null values show a dash.
            if (raw == null || raw.Type == JTokenType.Null) return "—";
            switch (c.Fmt)
            {
                case "type":
                {
                    string t = MemberPageImpl.Str(raw);
                    // Known business types get readable names; any other value shows as it is.
                    return t == "refund" ? "退款" : (t == "recharge" ? "充值" : t);
                }
                case "disabled":
                {
                    // 0 means active; any other number means disabled.
                    return MemberPageImpl.Num(raw) == 0 ? "正常" : "停用";
                }
                case "time":
                    // Time values are cut to whole seconds.
                    return ShortTime(MemberPageImpl.Str(raw));
            }
            // Format markers are checked before the column kind; unmarked money gets the currency
            // sign, and quantities lose trailing zeros.
            if (c.Kind == ColKind.Money) return Money(MemberPageImpl.Num(raw));
            if (c.Kind == ColKind.Qty) return QtyFmt(MemberPageImpl.Num(raw));
            string s = MemberPageImpl.Str(raw);
            // Empty text also shows a dash.
            return s.Length > 0 ? s : "—";
        }

        // ───── 双击下钻：按报表的 Drill 打开商品明细 ─────
        private void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Needs a real cell and a report with a drill target.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _def == null || _def.Drill == null) return;
            JObject row = _grid.Rows[e.RowIndex].Tag as JObject;
            // The totals row has no Tag and can't be drilled into.
            if (row == null) return;
            string barcode = MemberPageImpl.Str(row["barcode"]);
            // Rows without a barcode open nothing.
            if (barcode.Length == 0) return;
            // The dialog gets the pickers' current dates, not the dates of the loaded query, along
            // with the product name from the row.
            using (var d = new DrillDialog(_api, _def.Drill, barcode,
                MemberPageImpl.Str(row["name"]), FormatDate(_from.Value), FormatDate(_to.Value)))
                d.ShowDialog(this);
        }

        // ───── 导出（优先后端，回落本机 CSV + UTF-8 BOM）─────
        private void ExportCsv()
        {
            ReportDef def = _def;
            if (def == null) return;
            // The count comes from the last render and is zero after a failure, so export stops
            // before the save dialog appears.
            if (_rowCount == 0) { UiKit.Info(this, "当前没有数据可导出", "提示"); return; }
            // File name is the title plus the date range, e.g. title_from_to.csv; NoRange reports
            // use only the title.
            string name = def.Title
                + (def.NoRange ? "" : "_" + FormatDate(_from.Value) + "_" + FormatDate(_to.Value))
                + ".csv";
            using (var dlg = new SaveFileDialog { FileName = name, Filter = "CSV 文件 (*.csv)|*.csv" })
            {
                // Cancelling the dialog does nothing.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                string csv = null;
                string note = null;
                // 首选后端导出（同筛选条件）；后端未返回内容时用本机数据导出
                if (def.Exp != null)
                {
                    // Built again from the current controls, so the server export uses the toolbar
                    // values as they are now.
                    string query = BuildQuery(def);
                    try
                    {
                        // Turns the '?' query into extra parameters after type, e.g. type=sales
                        // plus the date range; the call runs on the UI thread and blocks it until
                        // the reply.
                        ApiResult res = _api.Get("/api/report/export?type=" + def.Exp
                            + (query.Length > 0 ? "&" + query.Substring(1) : ""));
                        // A successful reply is read from its csv field; a failure keeps the
                        // server's message for the final notice.
                        if (res.Ok) csv = MemberPageImpl.Str((res.Data as JObject)?["csv"]);
                        else note = res.Message;
                    }
                    catch (ApiClientException ex) { note = ex.Message; }
                }
                // An empty or missing server CSV, or a report with no export type, falls back to a
                // local CSV built from the cached rows.
                if (csv == null || csv.Length == 0)
                {
                    csv = BuildCsv(def);
                    // The fallback notice appears only if the server failed; an empty success or
                    // no export type falls back without a notice.
                    note = note != null ? "（" + note + "，已用本机数据导出）" : null;
                }
                try
                {
                    // UTF-8 BOM：Excel 双击打开中文列不乱码
                    File.WriteAllText(dlg.FileName, csv, new UTF8Encoding(true));
                    // Reports the saved path, and on a second line the fallback notice when there
                    // is one.
                    UiKit.Info(this, "CSV 已导出：" + dlg.FileName
                        + (note != null ? "\r\n" + note : ""), "提示");
                }
                catch (IOException ex) { UiKit.Error(this, "写入失败：" + ex.Message, "错误"); }
            }
        }

        /// <summary>
        /// Builds the CSV from the cached response and the current columns, so it holds the same
        /// rows as the grid, without the totals row; lines end with '\n'.
        /// </summary>
        private string BuildCsv(ReportDef def)
        {
            JArray rows = RowsOf(def, _data);
            var sb = new StringBuilder();
            var head = new List<string>();
            List<ReportCol> cols = ColsNow;
            // The header row uses the display titles.
            foreach (ReportCol c in cols) head.Add(c.T);
            sb.Append(CsvUtil.Join(head)).Append('\n');
            foreach (JToken t in rows)
            {
                var cells = new List<string>();
                // Each cell is looked up by the column key in the row object.
                foreach (ReportCol c in cols) cells.Add(ExportCell(t[c.K], c));
                sb.Append(CsvUtil.Join(cells)).Append('\n');
            }
            return sb.ToString();
        }

        // 导出文件写原始值（金额保留 2 位、数量去尾 0），不带 ¥ 前缀，空值留空
        private static string ExportCell(JToken raw, ReportCol c)
        {
            // Missing or JSON-null values become empty cells.
            if (raw == null || raw.Type == JTokenType.Null) return "";
            switch (c.Fmt)
            {
                case "type":
                {
                    string t = MemberPageImpl.Str(raw);
                    return t == "refund" ? "退款" : (t == "recharge" ? "充值" : t);
                }
                case "disabled":
                    return MemberPageImpl.Num(raw) == 0 ? "正常" : "停用";
                case "time":
                    return ShortTime(MemberPageImpl.Str(raw));
            }
            // Money is written with two decimals and no currency sign, so spreadsheets read it as
            // a number.
            if (c.Kind == ColKind.Money) return MemberPageImpl.F2(MemberPageImpl.Num(raw));
            if (c.Kind == ColKind.Qty) return QtyFmt(MemberPageImpl.Num(raw));
            // Plain text is written as it is, with no dash for empty values.
            return MemberPageImpl.Str(raw);
        }
        private void OpenShift()
        {
            using (var d = new ShiftCloseDialog(_api)) d.ShowDialog(this);
            if (_def.Key == "shift") LoadReport();
        }

        // ───── 小工具 ─────
        private static string Money(double v) { return "¥" + MemberPageImpl.F2(v); }

        // 数量：去尾 0（3 = "3"，1.5 = "1.5"），避免重量商品 / 积分显示成 .0000
        internal static string QtyFmt(double v)
        {
            // At most four decimals, no trailing zeros: 3 gives "3", 1.50 gives "1.5", 2.12345
            // gives "2.1235".
            string s = v.ToString("0.####", CultureInfo.InvariantCulture);
            // A small negative that rounds to zero can format as "-0", which is shown as "0".
            return s == "-0" ? "0" : s;
        }

        // 秒级时间（2026-07-14 09:30:05.000）→ 2026-07-14 09:30:05；其余值原样返回
        internal static string ShortTime(string t)
        {
            // Null or empty gives an empty string.
            if (string.IsNullOrEmpty(t)) return "";
            // Replaces the date-time separator 'T' with a space.
            string s = t.Replace('T', ' ');
            int dot = s.IndexOf('.');
            // Drops everything from the first dot, so "T09:30:05.123" becomes " 09:30:05"; a value
            // without a dot, or one that starts with a dot, is returned unchanged.
            return dot > 0 ? s.Substring(0, dot) : s;
        }
    }
}
