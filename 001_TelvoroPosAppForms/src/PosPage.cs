/*
 * Runs the cashier screen of a WinForms point-of-sale client: a search bar, category chips, a grid
 * of goods cards, a column of operation buttons, and a cart side panel with a member card, totals
 * and pay buttons. Goods rows fetched from the goods API are kept in _cache, which the card grid,
 * AddToCart and the pricing helpers all read. AddToCart resolves units, food options, scale weight
 * and a stock precheck before merging into _cart. Every cart change ends in RenderCart, which
 * rebuilds the grid and recomputes the rounded received amount. Binding a member rewrites line
 * prices through OrigPrice and MemberPrice, and lines can be marked as gifts or points exchanges,
 * which split a line when only part of its quantity is marked. A sale goes out through
 * CheckoutDialog, through PostSale for a single method, or through a background pay-code flow that
 * polls the pay query endpoint and then settles with the same pay order id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Common;
using Telvoro.Pos.Core.Pay;
using static Telvoro.Pos.App.Forms.MemberPageImpl;

namespace Telvoro.Pos.App.Forms {
    /// <summary>
    /// All cart, member and layout state lives in instance fields touched on the UI thread. The
    /// exceptions are the quiet goods refresh and the pay-code flow, which run on pool threads and
    /// hand their UI work back through Ui.
    /// </summary>
    public class PosPage : PageBase {
        // 返回三态：Added=进购物车；Fallback=没查到商品或取消了选项，上层走查询+建档；
        // Blocked=查到了但无法加入（已提示原因），上层不再弹建档
        private enum AddResult { Added, Fallback, Blocked }
        /// <summary>
        /// Layout sizes in unscaled pixels. The layout methods pass them through UiKit.Dpi, while
        /// the constructor uses some of them raw as first sizes until the first SizeChanged pass
        /// replaces them.
        /// </summary>
        private const int SideWidth = 500;
        private const int SideMinW = 400;
        private const int SideCompactMinW = 340;
        private const int SideCompactMaxW = 380;
        private const int SideLargeWidth = 560;
        private const int OpsWidth = 108;
        private const int OpsWidthCompact = 104;
        private const int CardW = 104;
        private const int CardH = 78;
        private const int CardMinW = 92;

        private readonly MainForm _main;
        /// <summary>
        /// Goods rows keyed by barcode. LoadGoods, the quiet refresh, the lookup inside AddToCart,
        /// quick-create and BlockStockShortage all write to it. LineMemberPrice and
        /// MemberTargetPrice read salePrice, memberPrice and units from it, so a line whose barcode
        /// has no entry gets no member pricing.
        /// </summary>
        private readonly Dictionary<string, JObject> _cache = new Dictionary<string, JObject>();
        /// <summary>
        /// Cart lines in display order. RenderCart rebuilds the grid from this list every time, so
        /// a grid row index is also the index into this list, and the delete, edit, gift and
        /// exchange handlers rely on that.
        /// </summary>
        private readonly List<CartLine> _cart = new List<CartLine>();
        /// <summary>
        /// Category names seen so far. The empty string stands for the 「全部」 chip. This code only
        /// ever adds to the set, so categories stay listed after a filtered load returns fewer
        /// goods.
        /// </summary>
        private readonly HashSet<string> _categories = new HashSet<string>();
        /// <summary>
        /// A null phone means no member is bound; most member logic tests this field rather than
        /// _hasMemberInfo, which only says whether the member row was loaded.
        /// </summary>
        private string _memberPhone;      // 已绑定会员的手机号
        private string _memberText;       // 绑定的会员信息（姓名  手机号  余额/积分）
        private string _memberName;       // 绑定会员姓名（会员卡头像/姓名）
        private double _memberBalance;    // 绑定会员余额
        private double _memberPoints;     // 绑定会员积分
        private bool _hasMemberInfo;      // 绑定会员信息是否已加载成功
        private bool _unbindHover;        // 会员卡「取消会员」按钮悬浮态
        private bool _memberUseMemberPrice; // 绑定会员分类是否用会员价
        /// <summary>
        /// Percentage where 100 means full price; MemberTargetPrice only discounts when the value
        /// lies strictly between 0 and 100.
        /// </summary>
        private double _memberCatDiscount = 100d; // 绑定会员分类折扣
        /// <summary>
        /// Amount taken off CartTotal after the cashier lowers the received amount in SetReceived;
        /// RenderCart drops it back to 0 whenever it exceeds the current cart total.
        /// </summary>
        private double _discount;
        private string _roundMode;            // 抹零/四舍五入：none / int / 1jiao / 5jiao
        /// <summary>
        /// False until RoundMode has read the runtime config; OnShowPage and ClearCart reset it so
        /// the next total re-reads the rounding settings.
        /// </summary>
        private bool _roundModeLoaded;
        private bool _roundBalanceOn = true;  // 会员余额支付是否按抹零后金额
        /// <summary>
        /// _goodsQuietBusy keeps a second background refresh from starting while one is running;
        /// _goodsLoadedAt drives its 30-second throttle.
        /// </summary>
        private bool _goodsQuietBusy;
        private DateTime _goodsLoadedAt;
        private bool _foodMode;
        /// <summary>
        /// All enabled add-ons, filled by LoadAllAddons. Null means not fetched since the page was
        /// last shown; an empty array means none were found or the fetch failed.
        /// </summary>
        private JArray _addonCache;
        /// <summary>
        /// Current category filter sent to the goods list API; the empty string means all
        /// categories and matches the 「全部」 chip.
        /// </summary>
        private string _category = "";
        private bool _scanPaying;             // 扫码付款流程中（防重复提交）
        private bool _payingBusy;             // 直接收款进行中（防连点重复收款）
        private string _lastSaleError;        // 最近一次落单失败的提示
        private string _lastGoodsKeyword = "";
        /// <summary>
        /// Signature of the list last rendered, compared by the quiet refresh so an unchanged list
        /// is not rebuilt.
        /// </summary>
        private string _goodsSig = "";
        /// <summary>
        /// Barcode to hint kind; AddToCart treats "expired" as expired and any other kind as near
        /// expiry. The dictionary is replaced whole on each refresh rather than edited.
        /// </summary>
        private Dictionary<string, string> _expiryHints = new Dictionary<string, string>(StringComparer.Ordinal);

        private readonly TextBox _search;
        private Panel _searchBox;
        private Button _addBtn;
        private Panel _topBar;
        private readonly Panel _categoryBar = new Panel();
        private readonly FlowLayoutPanel _goodsGrid = new FlowLayoutPanel();
        private Panel _opsCol;
        private FlowLayoutPanel _opsPanel;
        private Control _comboBtn;
        private Control _cardBtn;  // 次卡（快餐功能）
        private OpsChip _takeBtn;
        /// <summary>
        /// Last hang count shown on the take button; the badge is only rewritten when this changes.
        /// </summary>
        private int _hangCount;
        private Control _aiBtn;        // 智能识别（配置开启时显示）
        private Control _sepTop;

        private Panel _sidePanel;
        private readonly DataGridView _cartGrid = new DataGridView();
        /// <summary>
        /// _catBusy stops RenderCategories from running again while it resizes the bar, and
        /// _catLastW lets the bar's SizeChanged handler ignore height-only changes.
        /// </summary>
        private bool _catBusy;
        private int _catLastW;
        /// <summary>
        /// Set while LayoutCartColumns assigns widths, because a width change can resize the client
        /// area and raise ClientSizeChanged again.
        /// </summary>
        private bool _cartColsBusy;
        private readonly Label _totalLabel = UiKit.Label("0.00", UiKit.F(17, FontStyle.Bold), UiKit.TextMain);
        private Control _receivedBtn;
        private readonly Panel _payRow = new Panel();
        private Control _settleBtn;
        private readonly Panel _memberCard = new Panel();
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        private Panel _printBox;     // 打印开关（右侧）
        private ToggleSwitch _printSw;
        private bool _printOn = true;
        /// <summary>
        /// Set while SyncPrintSwitch pushes the saved setting into the switch, so
        /// OnPrintSwitchToggled does not save that value back.
        /// </summary>
        private bool _printSync;
        private SerialScale _scale;
        /// <summary>
        /// "enabled|port|baud" of the last applied scale config; ReloadScaleConfig only reopens the
        /// port when this changes, and a null value forces a reopen.
        /// </summary>
        private string _scaleCfgSig;
        private bool _scaleEnabled;
        private string _scaleOpenError;
        /// <summary>
        /// Guards ReloadScaleConfig against running again while it is still inside its API call.
        /// </summary>
        private bool _scaleCfgLoading;
        private Panel _scaleCard;
        private Label _scaleBig;
        private Label _scaleState;
        private readonly ToolTip _scaleTip = new ToolTip();
        private string _scaleTipText;
        private Timer _scaleTimer;
        /// <summary>
        /// Stability tracking for TickScale: the id of the last reading seen, its weight (NaN when
        /// none yet), and a count of consecutive near-equal readings capped at 5.
        /// </summary>
        private long _scaleLastId = -1;
        private double _scaleLast = double.NaN;
        private int _scaleStable;

        /// <summary>
        /// Builds four docked regions. Docking is processed from the last added control backwards,
        /// so the top bar, added last, spans the full width; the cart panel then takes the right
        /// edge, the operations column sits to its left, and the middle area fills the rest.
        /// </summary>
        public PosPage(AppHost host, ApiClient api, Session session, MainForm main)
            : base(host, api, session) {
            _main = main;
            Text = "收银台";
            // Any industry other than "retail" turns on food mode, which shows the combo and
            // punch-card buttons and loads specs and add-ons when goods are added.
            _foodMode = main.Industry != "retail";

            // 顶部条：搜索框 + 加入按钮 + 状态 + 打印开关
            var top = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiKit.CardBg };
            _topBar = top;
            // 搜索框外框 + 描边
            var searchBox = new Panel {
                Location = new Point(12, 9), Size = new Size(348, 38), BackColor = UiKit.CardBg,
            };
            _searchBox = searchBox;
            // The outer panel draws the rounded border and magnifier itself; a click anywhere on
            // it passes focus to the borderless text box inside.
            searchBox.Paint += (s, e) => PaintSearchBox(e.Graphics, searchBox);
            searchBox.MouseClick += (s, e) => _search.Focus();
            _search = UiKit.InputFlat(294, "");
            _search.Font = UiKit.F(12f);
            PosTiny.SetCue(_search, "扫码 / 输入条码品名，回车加入");
            // SuppressKeyPress keeps the Return key from reaching the text box after AddByInput
            // has handled it.
            _search.KeyDown += (s, e) => {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AddByInput(); }
            };
            // The border color depends on _search.Focused, so the box is repainted whenever focus
            // enters or leaves.
            _search.Enter += (s, e) => searchBox.Invalidate();
            _search.Leave += (s, e) => searchBox.Invalidate();
            // Keeps 42 px on the left for the magnifier and 54 px in total off the width, never
            // narrower than 60 px, and centers the text box vertically inside the outer panel.
            Action searchLayout = () => {
                _search.Left = UiKit.Dpi(42);
                _search.Width = Math.Max(UiKit.Dpi(60), searchBox.Width - UiKit.Dpi(54));
                _search.Top = Math.Max(UiKit.Dpi(2), (searchBox.Height - _search.Height) / 2);
            };
            searchBox.Layout += (s, e) => searchLayout();
            searchBox.Controls.Add(_search);
            searchLayout();
            Button add = UiKit.PrimaryButton("加入 (Enter)", 120, 36);
            _addBtn = add;
            // Only a RoundButton has CornerRadius, so the cast is checked before setting it.
            var addRound = add as RoundButton;
            if (addRound != null) addRound.CornerRadius = 10;  // 微圆角
            add.Click += (s, e) => AddByInput();
            _status.AutoSize = false;
            _status.AutoEllipsis = true;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            // 打印开关（右侧）
            _printSw = new ToggleSwitch();
            // SyncPrintSwitch wraps its own assignments in _printSync so this handler only saves
            // changes the cashier makes.
            _printSw.OnChanged += OnPrintSwitchToggled;
            var printBox = new Panel { BackColor = UiKit.CardBg, Size = new Size(140, 56) };
            _printBox = printBox;
            printBox.Controls.Add(_printSw);
            printBox.Paint += (s, e) => PaintPrintSwitch(e.Graphics);
            printBox.Cursor = Cursors.Hand;
            // Clicking the label part of the box toggles the switch as well, which raises the same
            // OnChanged path.
            printBox.Click += (s, e) => TogglePrintSwitchByClick();
            top.Controls.AddRange(new Control[] { searchBox, add, _status, printBox });
            // The top bar is laid out in code, because the search width, add button and status
            // text depend on the space left by the print box.
            top.SizeChanged += (s, e) => LayoutPosTop();

            // 右侧操作列
            var opsCol = new Panel { Dock = DockStyle.Right, Width = OpsWidth, BackColor = UiKit.SurfaceAlt };
            _opsCol = opsCol;
            var ops = new FlowLayoutPanel {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, BackColor = UiKit.SurfaceAlt, Padding = new Padding(6, 6, 6, 0),
            };
            _opsPanel = ops;
            // The combo and punch-card buttons and the separator below them only apply in food
            // mode; OnShowPage toggles them again when the industry changes.
            _comboBtn = OpsButton(ops, "套餐", "", (s, e) => PickCombo());
            _cardBtn = OpsButton(ops, "次卡", "", (s, e) => OpenCards());
            _comboBtn.Visible = _foodMode;
            _cardBtn.Visible = _foodMode;
            _sepTop = OpsSeparator(ops);
            _sepTop.Visible = _foodMode;
            OpsButton(ops, "改价/数量", "F2", (s, e) => EditSelected());
            OpsButton(ops, "删行", "F5", (s, e) => DeleteSelected(), true);
            OpsSeparator(ops);
            OpsButton(ops, "会员", "F3", (s, e) => PickMember());
            OpsButton(ops, "挂单", "F4", (s, e) => HangCart());
            // OpsButton returns the chip typed as Control; the cast keeps an OpsChip so
            // RefreshHangCount can set its badge.
            _takeBtn = (OpsChip)OpsButton(ops, "取单", "F6", (s, e) => PickHang());
            // The refund button only exists with POS_REFUND; the F7 shortcut checks the same
            // permission separately.
            if (_session.HasPermission("POS_REFUND"))
                OpsButton(ops, "退货", "F7", (s, e) => OpenRefund(), true);
            // Passing true twice asks for confirmation and reports 购物车已清空 afterwards.
            OpsButton(ops, "清空", "F8", (s, e) => ClearCart(true, true), true);
            OpsSeparator(ops);
            OpsButton(ops, "交班", "F9", (s, e) => OpenShiftClose());
            _aiBtn = OpsButton(ops, "AI 识别", "", (s, e) => OpenAiRecognize());
            // Hidden until RefreshAiState finds the feature enabled.
            _aiBtn.Visible = false;

            var middle = new Panel { Dock = DockStyle.Fill, BackColor = UiKit.Bg };
            // 分类条（最多两行，放不下的收进「更多 ▾」）
            _categoryBar.Dock = DockStyle.Top;
            _categoryBar.Height = 52;
            _categoryBar.BackColor = UiKit.Bg;
            _categoryBar.AutoScroll = false;
            _goodsGrid.Dock = DockStyle.Fill;
            _goodsGrid.AutoScroll = true;
            _goodsGrid.BackColor = UiKit.Bg;
            _goodsGrid.Padding = new Padding(3);
            middle.Controls.Add(_goodsGrid);
            // The category bar is added after the goods grid so it docks to the top first and the
            // grid fills what is left below it.
            middle.Controls.Add(_categoryBar);
            _goodsGrid.SizeChanged += (s, e) => ResizeGoodsCards();
            // RenderCategories changes the bar's height, which raises SizeChanged again; the busy
            // flag and the width check keep that from causing another full re-render.
            _categoryBar.SizeChanged += (s, e) => { if (_catBusy) return; if (_categoryBar.ClientSize.Width != _catLastW) RenderCategories(); };

            // 右侧购物车
            var side = new Panel { Dock = DockStyle.Right, Width = SideWidth, BackColor = UiKit.CardBg };
            _sidePanel = side;
            _memberCard.Dock = DockStyle.Bottom;
            _memberCard.Height = 76;
            _memberCard.BackColor = UiKit.CardBg;
            _memberCard.Cursor = Cursors.Hand;
            _memberCard.Paint += (s, e) => PaintMemberCard(e.Graphics);
            _memberCard.MouseClick += (s, e) => MemberCardClick(e.Location);
            _memberCard.MouseMove += (s, e) => MemberCardMouseMove(e.Location);
            // Clears the cancel-button hover state when the mouse leaves the card, so it does not
            // stay highlighted.
            _memberCard.MouseLeave += (s, e) => { if (_unbindHover) { _unbindHover = false; _memberCard.Invalidate(); } };

            // 购物车表格样式统一交 UiKit.StyleGrid
            ConfigureCartGrid();
            // Clicking a plain cell opens the line editor; clicks on the gift, exchange and delete
            // button columns are handled in CellContentClick instead.
            _cartGrid.CellClick += (s, e) => {
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (!(_cartGrid.Columns[e.ColumnIndex] is DataGridViewButtonColumn)) EditCartLine(e.RowIndex);
            };
            // The bounds check against _cart.Count matters because the handler indexes _cart
            // directly; the delete column removes the line without asking.
            _cartGrid.CellContentClick += (s, e) => {
                if (e.RowIndex < 0 || e.RowIndex >= _cart.Count) return;
                string col = _cartGrid.Columns[e.ColumnIndex].Name;
                if (col == "gift") GiftLine(e.RowIndex);
                else if (col == "exch") ExchangeLine(e.RowIndex);
                else if (col == "del") { _cart.RemoveAt(e.RowIndex); RenderCart(); }
            };

            // 底部结算区
            var foot = new Panel { Dock = DockStyle.Bottom, BackColor = UiKit.CardBg };
            // Draws a one-pixel divider along the top edge of the footer.
            foot.Paint += (s, e) => {
                using (var pen = new Pen(UiKit.Divider)) e.Graphics.DrawLine(pen, 0, 0, foot.Width, 0);
            };
            var lHj = UiKit.Label("合计", UiKit.FontSmall, UiKit.TextSub);
            // The received button starts with a placeholder width that footLayout replaces with
            // the footer width.
            _receivedBtn = new PayCard { Text = "实收：按合计", Width = SideMinW, Height = 34, Font = UiKit.FontSmall, Radius = 10 };
            _receivedBtn.Click += (s, e) => SetReceived();
            _payRow.BackColor = UiKit.CardBg;
            // BuildPayRow fetches the configured pay methods from the API while the page is being
            // built.
            BuildPayRow();
            _settleBtn = new PayCard {
                Text = "结 算", Width = SideMinW, Height = 44,
                Font = UiKit.F(14f, FontStyle.Bold), Radius = 12, FillBack = UiKit.Primary, TextColor = Color.White,
            };
            _settleBtn.Click += (s, e) => OpenCheckout();
            foot.Controls.AddRange(new Control[] { lHj, _totalLabel, _receivedBtn, _payRow, _settleBtn });

            // Stacks the footer from the top down: total line, received button, pay row 44 px
            // high, then the settle button. The footer height is derived from the bottom of that
            // stack, so the row's content decides the footer size rather than the other way round.
            Action footLayout = () => {
                int fm = UiKit.Dpi(12);
                int fw = Math.Max(UiKit.Dpi(300), foot.ClientSize.Width - UiKit.Dpi(24));
                _receivedBtn.Width = fw;
                lHj.Location = new Point(fm, UiKit.Dpi(3) + Math.Max(0, (_totalLabel.PreferredHeight - lHj.PreferredHeight) / 2));
                _totalLabel.Location = new Point(fm + lHj.PreferredWidth + UiKit.Dpi(6), UiKit.Dpi(3));
                _receivedBtn.Location = new Point(fm, _totalLabel.Location.Y + _totalLabel.PreferredHeight + UiKit.Dpi(2));
                _payRow.SetBounds(fm, _receivedBtn.Location.Y + _receivedBtn.Height + UiKit.Dpi(6), fw, UiKit.Dpi(44));
                LayoutPayRow();
                _settleBtn.Width = fw;
                _settleBtn.Location = new Point(fm, _payRow.Location.Y + _payRow.Height + UiKit.Dpi(8));
                foot.Height = _settleBtn.Location.Y + _settleBtn.Height + UiKit.Dpi(10);
            };
            foot.SizeChanged += (s, e) => footLayout();
            footLayout();

            // Add order sets dock order: the footer, added last, takes the very bottom, the member
            // card sits above it, and the cart grid fills the rest. The scale card added by
            // InitScaleCard docks at the top of the panel, above the grid.
            side.Controls.Add(_cartGrid);
            side.Controls.Add(_memberCard);
            side.Controls.Add(foot);

            InitScaleCard(side);

            opsCol.Controls.Add(ops);
            Controls.Add(middle);
            Controls.Add(opsCol);
            Controls.Add(side);
            Controls.Add(top);
            // Order matters here: LayoutOpsColumn sets the compact column width that
            // LayoutSideWidth subtracts, and the categories and cards are laid out against the
            // middle width that results.
            SizeChanged += (s, e) => { LayoutPosTop(); LayoutOpsColumn(); LayoutSideWidth(); RenderCategories(); ResizeGoodsCards(); };
        }

        /// <summary>
        /// Sets up the seven cart columns that LayoutCartColumns expects and hooks the custom
        /// painters; the grid is only ever filled by RenderCart.
        /// </summary>
        private void ConfigureCartGrid() {
            _cartGrid.Dock = DockStyle.Fill;
            UiKit.StyleGrid(_cartGrid, "pos.cart", false);
            UiKit.LightHeader(_cartGrid, true);
            _cartGrid.ColumnHeadersDefaultCellStyle.Font = UiKit.F(10.5f, FontStyle.Bold);
            _cartGrid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False; // 列窄时列头不换行
            _cartGrid.ColumnHeadersHeight = UiKit.Dpi(32);
            _cartGrid.CellBorderStyle = DataGridViewCellBorderStyle.None;
            _cartGrid.Font = UiKit.F(9.5f);
            _cartGrid.RowTemplate.Height = UiKit.Dpi(46);
            _cartGrid.DefaultCellStyle.SelectionBackColor = UiKit.PrimaryLight;
            _cartGrid.DefaultCellStyle.SelectionForeColor = UiKit.TextMain;
            _cartGrid.AlternatingRowsDefaultCellStyle.SelectionBackColor = UiKit.PrimaryLight;
            _cartGrid.AlternatingRowsDefaultCellStyle.SelectionForeColor = UiKit.TextMain;
            _cartGrid.Columns.Add("name", "商品名称");
            _cartGrid.Columns.Add("price", "单价");
            _cartGrid.Columns.Add("qty", "数量");
            _cartGrid.Columns.Add("sub", "小计");
            var btn = new DataGridViewButtonColumn { Name = "gift", HeaderText = "赠", ToolTipText = "点击标记/取消赠品（小计不计价）",
                FlatStyle = FlatStyle.Flat, FillWeight = 9 };
            btn.DefaultCellStyle.BackColor = Color.Empty; // 以 CellPainting 绘制（圆按钮 + 礼盒）样式
            var exch = new DataGridViewButtonColumn { Name = "exch", HeaderText = "兑", ToolTipText = "把该行标成积分兑换（0 元，按件扣会员积分，随本单一起结算）",
                FlatStyle = FlatStyle.Flat };
            exch.DefaultCellStyle.BackColor = Color.Empty; // 以 CellPainting 绘制（圆按钮 + 兑）样式
            var del = new DataGridViewButtonColumn { Name = "del", HeaderText = "删", ToolTipText = "点击从购物车删除该行", Text = "",
                FlatStyle = FlatStyle.Flat };
            del.DefaultCellStyle.BackColor = Color.Empty; // 以 CellPainting 绘制（圆按钮 + 垃圾桶）样式
            // The delete column is kept out of auto-sizing with a fixed width, so the trash button
            // always has room.
            del.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            del.Width = UiKit.Dpi(50);
            del.MinimumWidth = UiKit.Dpi(50);
            _cartGrid.Columns.Add(btn);
            _cartGrid.Columns.Add(exch);
            _cartGrid.Columns.Add(del);
            // 各列权重与最小宽度（实际宽度由 LayoutCartColumns 按表格宽度摆放）
            _cartGrid.Columns["name"].FillWeight = 61;
            _cartGrid.Columns["price"].FillWeight = 9;
            _cartGrid.Columns["qty"].FillWeight = 6;
            _cartGrid.Columns["sub"].FillWeight = 9;
            _cartGrid.Columns["gift"].FillWeight = 8;
            _cartGrid.Columns["price"].MinimumWidth = CartHeaderMinWidth("单价", UiKit.Dpi(40));
            _cartGrid.Columns["qty"].MinimumWidth = CartHeaderMinWidth("数量", UiKit.Dpi(38));
            _cartGrid.Columns["sub"].MinimumWidth = CartHeaderMinWidth("小计", UiKit.Dpi(40));
            _cartGrid.Columns["gift"].MinimumWidth = CartHeaderMinWidth("赠", UiKit.Dpi(30));
            _cartGrid.Columns["exch"].MinimumWidth = CartHeaderMinWidth("兑", UiKit.Dpi(30));
            _cartGrid.Columns["del"].MinimumWidth = CartHeaderMinWidth("删", UiKit.Dpi(50));
            // Header clicks must not re-sort rows, because row index has to keep matching the
            // _cart index.
            foreach (DataGridViewColumn c in _cartGrid.Columns)
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
            // All three painters run for every cell; each returns early for columns it does not
            // own, and the one that draws sets Handled to stop the default painting.
            _cartGrid.CellPainting += OnCartActionCellPainting;
            _cartGrid.CellPainting += OnCartNameCellPainting;
            _cartGrid.CellPainting += OnCartPriceCellPainting;
            _cartGrid.RowPostPaint += OnCartRowPostPaint;
            _cartGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _cartGrid.ScrollBars = ScrollBars.Vertical;
            // Column widths are recomputed whenever the grid's client area changes, including when
            // a vertical scrollbar appears.
            _cartGrid.ClientSizeChanged += (s, e) => LayoutCartColumns();
            LayoutCartColumns();
        }

        // 按表格实际宽度摆列：两侧固定列按列头最小宽度，商品名称列吃满剩余宽度
        private void LayoutCartColumns() {
            // Needs all seven columns and at least 160 px of client width. The six fixed columns
            // get their header-based minimum widths and the name column takes the rest. For
            // example, at 96 DPI with every header narrower than its minimum, 600 px leaves 600 −
            // 30 − 30 − 50 − 52 − 40 − 44 = 354 px for the name.
            if (_cartGrid == null || _cartColsBusy || _cartGrid.Columns.Count < 7) return;
            int w = _cartGrid.ClientSize.Width;
            if (w <= UiKit.Dpi(160)) return;
            // Setting a width can change the client area and re-enter through ClientSizeChanged;
            // the flag turns that nested call into a no-op.
            _cartColsBusy = true;
            try {
                int gw = CartHeaderMinWidth("赠", UiKit.Dpi(30));
                int ew = CartHeaderMinWidth("兑", UiKit.Dpi(30));
                int dw = CartHeaderMinWidth("删", UiKit.Dpi(50));
                int pw = CartHeaderMinWidth("单价", UiKit.Dpi(52));
                int qw = CartHeaderMinWidth("数量", UiKit.Dpi(40));
                int sw = CartHeaderMinWidth("小计", UiKit.Dpi(44));
                int nw = Math.Max(0, w - gw - ew - dw - pw - qw - sw);
                SetCartColWidth("name", nw);
                SetCartColWidth("price", pw);
                SetCartColWidth("qty", qw);
                SetCartColWidth("sub", sw);
                SetCartColWidth("gift", gw);
                SetCartColWidth("exch", ew);
                SetCartColWidth("del", dw);
            } finally { _cartColsBusy = false; }
        }

        /// <summary>
        /// Returns the header text width plus 18 px of padding, but never less than minPx. For
        /// example, a one-character header measuring 14 px gives 32 px against a 30 px floor.
        /// </summary>
        private int CartHeaderMinWidth(string header, int minPx) {
            Font f = _cartGrid.ColumnHeadersDefaultCellStyle.Font ?? _cartGrid.Font;
            if (f == null || string.IsNullOrEmpty(header)) return minPx;
            var sz = TextRenderer.MeasureText(header, f, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return Math.Max(minPx, sz.Width + UiKit.Dpi(18));
        }

        private void SetCartColWidth(string name, int width) {
            var col = _cartGrid.Columns[name];
            // Unknown column names and non-positive widths are ignored, and an unchanged width is
            // not reassigned, which avoids another layout pass.
            if (col == null || width <= 0) return;
            if (col.Width != width) col.Width = width;
        }

        // 「赠」「兑」「删」列绘制为圆角按钮；删除 = 灰底 + 垃圾桶线描
        private void OnCartActionCellPainting(object sender, DataGridViewCellPaintingEventArgs e) {
            // Draws the gift, exchange and delete cells as filled rounded squares. Their color
            // comes from the line's state in _cart, not from the cell value.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string colName = _cartGrid.Columns[e.ColumnIndex].Name;
            if (colName != "gift" && colName != "exch" && colName != "del") return;
            e.PaintBackground(e.CellBounds, true);
            Rectangle cb = e.CellBounds;
            // The button side is the smallest of 34 px, the cell width minus 8 and the cell height
            // minus 8. For example, a 30 px wide, 46 px high cell gives min(34, 22, 38) = 22.
            // Below 18 only the background is painted.
            int dia = Math.Min(UiKit.Dpi(34), Math.Min(cb.Width - UiKit.Dpi(8), cb.Height - UiKit.Dpi(8)));
            if (dia < 18) { e.Handled = true; return; }
            var r = new Rectangle(cb.X + (cb.Width - dia) / 2, cb.Y + (cb.Height - dia) / 2, dia, dia);
            // Rows past the end of _cart are painted as neutral buttons, which guards against
            // painting during a rebuild.
            bool isGift = colName == "gift" && e.RowIndex < _cart.Count && _cart[e.RowIndex].IsGift;
            bool isExch = colName == "exch" && e.RowIndex < _cart.Count && _cart[e.RowIndex].IsExchange;
            Color bg = isGift ? UiKit.Success : isExch ? UiKit.Violet : UiKit.BtnNeutral; // 赠=绿 / 兑=紫 / 其余灰
            var old = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            try {
                using (var p = UiKit.RoundedRect(r, UiKit.Dpi(9)))
                using (var b = new SolidBrush(bg)) e.Graphics.FillPath(b, p);
                // The glyph box is inset by 2/16 of the button on each side, leaving 12/16 of it
                // for the glyph.
                var inner = new Rectangle(r.X + dia * 2 / 16, r.Y + dia * 2 / 16, dia * 12 / 16, dia * 12 / 16);
                if (colName == "gift") DrawGiftGlyph(e.Graphics, inner, isGift ? Color.White : UiKit.TextSub, bg);
                else if (colName == "exch")
                    TextRenderer.DrawText(e.Graphics, "兑", UiKit.FontSmall, r, isExch ? Color.White : UiKit.TextSub,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                else DrawTrashGlyph(e.Graphics, inner, UiKit.TextSub);
            } finally { e.Graphics.SmoothingMode = old; }
            e.Handled = true;
        }

        // 赠/删 图标在 SmoothingMode.AntiAlias 下绘制（按 16 格网格线描）
        private static void DrawGiftGlyph(Graphics g, Rectangle r, Color color, Color bg) {
            float x = r.X;
            float y = r.Y;
            float u = r.Width / 16f;
            using (var b = new SolidBrush(color)) {
                using (var box = UiKit.RoundedRect(new Rectangle((int)(x + 2f * u), (int)(y + 7f * u), (int)(12f * u), (int)(8f * u)),
                    Math.Max(1, (int)(1.2f * u))))
                    g.FillPath(b, box);
                g.FillRectangle(b, x + 1f * u, y + 5f * u, 14f * u, 3f * u);
            }
            // 盒盖缝 + 竖丝带（以底色镂空）
            using (var cut = new SolidBrush(bg)) {
                g.FillRectangle(cut, x + 1f * u, y + 7.6f * u, 14f * u, Math.Max(1f, 0.9f * u));
                g.FillRectangle(cut, x + 7.1f * u, y + 5f * u, 1.8f * u, 10f * u);
            }
            // 蝴蝶结
            using (var pen = new Pen(color, Math.Max(1.4f, 1f * u))) {
                g.DrawEllipse(pen, x + 2.1f * u, y + 0.6f * u, 5.4f * u, 4.8f * u);
                g.DrawEllipse(pen, x + 8.5f * u, y + 0.6f * u, 5.4f * u, 4.8f * u);
            }
        }

        /// <summary>
        /// Draws a trash can outline on the same 16-unit grid; the pen width is 1/11 of the box
        /// width, at least 1.5 px.
        /// </summary>
        private static void DrawTrashGlyph(Graphics g, Rectangle r, Color color) {
            float x = r.X;
            float y = r.Y;
            float w = r.Width;
            float h = r.Height;
            float pw = Math.Max(1.5f, w / 11f);
            using (var pen = new Pen(color, pw)) {
                // 桶盖 + 提手
                g.DrawLine(pen, x + w * 2f / 16f, y + h * 4f / 16f, x + w * 14f / 16f, y + h * 4f / 16f);
                g.DrawLine(pen, x + w * 6f / 16f, y + h * 4f / 16f, x + w * 6f / 16f, y + h * 2f / 16f);
                g.DrawLine(pen, x + w * 10f / 16f, y + h * 4f / 16f, x + w * 10f / 16f, y + h * 2f / 16f);
                g.DrawLine(pen, x + w * 6f / 16f, y + h * 2f / 16f, x + w * 10f / 16f, y + h * 2f / 16f);
                // 桶身
                g.DrawLine(pen, x + w * 4f / 16f, y + h * 4f / 16f, x + w * 5f / 16f, y + h * 14f / 16f);
                g.DrawLine(pen, x + w * 12f / 16f, y + h * 4f / 16f, x + w * 11f / 16f, y + h * 14f / 16f);
                g.DrawLine(pen, x + w * 5f / 16f, y + h * 14f / 16f, x + w * 11f / 16f, y + h * 14f / 16f);
                // 竖纹
                g.DrawLine(pen, x + w * 7f / 16f, y + h * 6f / 16f, x + w * 7f / 16f, y + h * 12f / 16f);
                g.DrawLine(pen, x + w * 9f / 16f, y + h * 6f / 16f, x + w * 9f / 16f, y + h * 12f / 16f);
            }
        }

        // 名称列「赠」/「兑」标记：名称文本与彩色胶囊标记分槽绘制
        private void OnCartNameCellPainting(object sender, DataGridViewCellPaintingEventArgs e) {
            // Only gift and exchange lines get custom painting; other lines return before
            // PaintBackground so the default name cell is drawn.
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (_cartGrid.Columns[e.ColumnIndex].Name != "name") return;
            if (e.RowIndex >= _cart.Count) return;
            CartLine cartLine = _cart[e.RowIndex];
            string tag;
            Color tagColor;
            if (cartLine.IsGift) { tag = "赠"; tagColor = UiKit.Success; }
            else if (cartLine.IsExchange) { tag = "兑"; tagColor = UiKit.Violet; }
            else return; // 落回默认绘制
            e.PaintBackground(e.CellBounds, true);
            Rectangle cb = e.CellBounds;
            int padX = UiKit.Dpi(8);
            int badgeW = UiKit.Dpi(22);
            int badgeH = UiKit.Dpi(16);
            bool selected = (e.State & DataGridViewElementStates.Selected) != 0;
            // The text comes from the cell value, which RenderCart set to the line name.
            string text = Convert.ToString(_cartGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value) ?? "";
            // The text slot ends where the badge begins: it leaves room for 8 px padding on both
            // sides, the 22 px badge and a 6 px gap, and long names end in an ellipsis.
            var textRect = new Rectangle(cb.X + padX, cb.Y, Math.Max(0, cb.Width - padX * 2 - badgeW - UiKit.Dpi(6)), cb.Height);
            TextRenderer.DrawText(e.Graphics, text, _cartGrid.Font,
                textRect, selected ? UiKit.TextMain : UiKit.TextSub,
                TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The badge is right-aligned inside the padding and vertically centered; its corner
            // radius of half its height makes it a pill.
            var badgeRect = new Rectangle(cb.Right - padX - badgeW, cb.Y + (cb.Height - badgeH) / 2, badgeW, badgeH);
            var old = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            try {
                using (var path = UiKit.RoundedRect(badgeRect, badgeH / 2))
                using (var b = new SolidBrush(tagColor)) e.Graphics.FillPath(b, path);
                TextRenderer.DrawText(e.Graphics, tag, UiKit.FontSmall, badgeRect, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            } finally { e.Graphics.SmoothingMode = old; }
            e.Handled = true;
        }

        // 单价列会员价双行展示：已按会员价收时上排原价（灰、中划线）、下排会员价（主色）；
        // 未按会员价收时上排售价、下排「会员 xx」。赠品/兑换行走默认绘制。
        private static readonly Font CartPriceSmallFont = UiKit.F(7.5f);
        private static readonly Font CartPriceStrikeFont = UiKit.F(8f, FontStyle.Strikeout);

        /// <summary>
        /// Splits the price cell into two halves when the line has a lower member price. For
        /// example, with original 10, sale 10 and member 8, LineMemberPrice gives 8. A line charged
        /// at 8 then shows 10 struck through over 8; a line still at 10 shows 10 over 会员8.
        /// </summary>
        private void OnCartPriceCellPainting(object sender, DataGridViewCellPaintingEventArgs e) {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (_cartGrid.Columns[e.ColumnIndex].Name != "price") return;
            if (e.RowIndex >= _cart.Count) return;
            CartLine l = _cart[e.RowIndex];
            if (l.IsGift || l.IsExchange) return;
            double mp = LineMemberPrice(l);
            if (mp < 0) return;  // 落回普通绘制
            // A line counts as charged at member price only when MemberPrice is set, equals Price,
            // and is within half a cent of the computed member price.
            bool isMember = l.MemberPrice > 0 && Math.Abs(l.Price - l.MemberPrice) <= 1e-9 && Math.Abs(l.Price - mp) <= 0.005;
            double showMember = isMember ? l.Price : mp;
            // 保留默认底色（选中/斑马纹）
            e.PaintBackground(e.CellBounds, true);
            var r = e.CellBounds;
            int half = r.Height / 2;
            var top = new Rectangle(r.X, r.Y, r.Width, half);
            var bottom = new Rectangle(r.X, r.Y + half, r.Width, r.Height - half);
            if (isMember) {
                // 上排原价（灰、中划线），下排会员价（主色）
                TextRenderer.DrawText(e.Graphics, Fmt(l.OrigPrice), CartPriceStrikeFont, top, UiKit.TextHint,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(e.Graphics, Fmt(l.Price), _cartGrid.Font, bottom, UiKit.Primary,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            } else {
                // 售价 + 会员价（小字，主色）
                TextRenderer.DrawText(e.Graphics, Fmt(l.Price), _cartGrid.Font, top, UiKit.TextMain,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(e.Graphics, "会员" + Fmt(showMember), CartPriceSmallFont, bottom, UiKit.Primary,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            e.Handled = true;
        }

        // 单价列：本行按会员价应收的单价；无会员价（或会员价不低于售价）→ 返回 -1
        private double LineMemberPrice(CartLine l) {
            if (l == null || l.IsGift || l.IsExchange || l.IsCombo || string.IsNullOrEmpty(l.Barcode)) return -1;
            JObject g;
            if (!_cache.TryGetValue(l.Barcode, out g)) return -1;
            double salePrice = Num(g["salePrice"]);
            double memberPrice = Num(g["memberPrice"]);
            // Lines sold in a secondary unit compare that unit's prices; if the unit row has since
            // been removed from the goods row, no member price is shown.
            if (!string.IsNullOrEmpty(l.UnitName)) {
                JObject unit = FindUnitRow(g, l.UnitName);
                if (unit == null) return -1;
                salePrice = UnitSalePrice(g, unit);
                memberPrice = UnitMemberPrice(g, unit);
            }
            if (memberPrice <= 0 || memberPrice >= salePrice - 1e-9) return -1;
            double diff = Math.Round(l.OrigPrice - (salePrice - memberPrice), 2);
            return diff < 0 ? 0 : diff;
        }

        // 选中行左侧主色竖条
        private void OnCartRowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e) {
            if (e.RowIndex < 0 || e.RowIndex >= _cartGrid.Rows.Count) return;
            var row = _cartGrid.Rows[e.RowIndex];
            if ((row.State & DataGridViewElementStates.Selected) == 0) return;
            using (var bar = new SolidBrush(UiKit.Primary))
                e.Graphics.FillRectangle(bar, new Rectangle(0, e.RowBounds.Y, UiKit.Dpi(4), e.RowBounds.Height));
        }

        // 顶条布局：打印开关靠右，搜索框宽度 240~720，放得下才显示加入按钮，剩余给状态文字
        private void LayoutPosTop() {
            // The print box is placed first at the right edge. Of the space left, 200 px is kept
            // for status text, and the search box gets what remains after the 120 px add button,
            // clamped to 240..720. For example, right = 1000 gives avail 768 and search 648, with
            // exactly 120 left for the button. right = 500 gives avail 268 and search 240, so the
            // button is hidden.
            if (_topBar == null || _searchBox == null || _addBtn == null || _status == null) return;
            int w = _topBar.ClientSize.Width;
            if (w <= 0) return;
            int margin = UiKit.Dpi(12);
            int gap = UiKit.Dpi(10);
            int addW = UiKit.Dpi(120);
            int statusMin = UiKit.Dpi(200);
            int printW = PrintBoxWidth();
            int printX = w - margin - printW;
            LayoutPrintBox(printX);
            int right = printX - gap;
            int avail = right - margin - gap * 2 - statusMin;
            int searchW = Math.Min(UiKit.Dpi(720), Math.Max(UiKit.Dpi(240), avail - addW));
            bool showAdd = avail - searchW >= addW;
            _addBtn.Visible = showAdd;
            _searchBox.SetBounds(margin, UiKit.Dpi(9), searchW, UiKit.Dpi(38));
            int x = _searchBox.Right + gap;
            if (showAdd) {
                _addBtn.SetBounds(x, UiKit.Dpi(10), addW, UiKit.Dpi(36));
                x = _addBtn.Right + gap;
            }
            int statusW = right - x;
            // The status label is hidden when it would get less than 60 px.
            _status.Visible = statusW >= UiKit.Dpi(60);
            if (_status.Visible) _status.SetBounds(x, 0, statusW, _topBar.Height);
        }

        /// <summary>
        /// Measures both the on and off captions and uses the wider one, so the switch does not
        /// shift when the text changes.
        /// </summary>
        private int PrintTextWidth() {
            Size on = TextRenderer.MeasureText(PrintSwitchText(true), UiKit.FontSmall);
            Size off = TextRenderer.MeasureText(PrintSwitchText(false), UiKit.FontSmall);
            return Math.Max(on.Width, off.Width) + UiKit.Dpi(6);
        }

        private static string PrintSwitchText(bool on) {
            return on ? "打印小票：开" : "打印小票：关";
        }

        private int PrintBoxWidth() {
            // Text width plus an 8 px gap plus the switch; 0 when there is no switch.
            return _printSw != null ? PrintTextWidth() + UiKit.Dpi(8) + _printSw.Width : 0;
        }

        private void LayoutPrintBox(int x) {
            if (_printBox == null || _printSw == null) return;
            int h = _topBar.Height;
            // The switch sits just after the caption, vertically centered in the top bar's height.
            _printSw.Location = new Point(PrintTextWidth() + UiKit.Dpi(8), Math.Max(0, (h - _printSw.Height) / 2));
            _printBox.SetBounds(x, 0, PrintBoxWidth(), h);
            _printBox.Invalidate();
        }

        /// <summary>
        /// The caption is painted on the box rather than placed in a Label, and its color follows
        /// _printOn.
        /// </summary>
        private void PaintPrintSwitch(Graphics g) {
            if (_printBox == null || _printSw == null) return;
            var textRect = new Rectangle(0, 0, PrintTextWidth(), _printBox.Height);
            TextRenderer.DrawText(g, PrintSwitchText(_printOn), UiKit.FontSmall, textRect, _printOn ? UiKit.Primary : UiKit.TextSub,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        // 按主窗当前设置同步打印开关（不触发保存）
        internal void SyncPrintSwitch() {
            _printOn = _main.PrintReceiptOn();
            if (_printSw != null) {
                _printSync = true;
                try { _printSw.On = _printOn; } finally { _printSync = false; }
            }
            LayoutPosTop();
            if (_printBox != null) _printBox.Invalidate();
        }

        private void TogglePrintSwitchByClick() {
            if (_printSw == null) return;
            _printSw.On = !_printSw.On;
        }

        /// <summary>
        /// Saves the new setting through the main form. If saving fails, SyncPrintSwitch puts the
        /// switch back to the stored value.
        /// </summary>
        private void OnPrintSwitchToggled() {
            if (_printSync || _printSw == null) return;
            bool on = _printSw.On;
            if (!_main.SetPrintReceipt(on)) { SyncPrintSwitch(); return; }
            _printOn = on;
            if (_printBox != null) _printBox.Invalidate();
            _status.Text = on ? "小票打印：开（结算后自动出单）" : "小票打印：关（结算不出小票）";
        }

        private void LayoutOpsColumn() {
            if (_opsCol == null || _opsPanel == null) return;
            int w = ClientSize.Width;
            if (w <= 0) return;
            // Below 1180 px of page width the column uses the compact width. Chips, and separators
            // at most 2 px high, are stretched to the inner width.
            int colW = UiKit.Dpi(w < UiKit.Dpi(1180) ? OpsWidthCompact : OpsWidth);
            int pad = UiKit.Dpi(6);
            if (_opsCol.Width != colW) _opsCol.Width = colW;
            if (_opsPanel.Padding.Left != pad) _opsPanel.Padding = new Padding(pad, UiKit.Dpi(6), pad, 0);
            int inner = colW - pad * 2;
            foreach (Control c in _opsPanel.Controls) {
                if (c is OpsChip || c.Height <= UiKit.Dpi(2)) {
                    if (c.Width != inner) c.Width = inner;
                }
            }
        }

        // 购物车栏宽度按窗口宽度取比例，并给中间商品区至少留出一块空间
        private void LayoutSideWidth() {
            // The side width is a share of the page width within per-size bounds. For example, at
            // 1366 px (normal size, at 96 DPI) it is round(1366 × 0.31) = 423 within 400..500. It
            // is then capped so the ops column plus 296 px stay free for the goods, but only when
            // that cap would not fall below the minimum.
            if (_sidePanel == null) return;
            int w = ClientSize.Width;
            if (w <= 0) return;
            bool compact = w < UiKit.Dpi(1180);
            bool large = w >= UiKit.Dpi(1500);
            int minW = UiKit.Dpi(compact ? SideCompactMinW : SideMinW);
            int maxW = UiKit.Dpi(large ? SideLargeWidth : compact ? SideCompactMaxW : SideWidth);
            double ratio = large ? 0.32 : compact ? 0.3 : 0.31;
            int sideW = Math.Max(minW, Math.Min(maxW, (int)Math.Round(w * ratio)));
            int reserved = (_opsCol != null && _opsCol.Width > 0 ? _opsCol.Width : UiKit.Dpi(OpsWidth)) + UiKit.Dpi(296);
            if (w - reserved >= minW && sideW > w - reserved) sideW = w - reserved;
            // The cart columns are only laid out again when the width actually changes.
            if (sideW != _sidePanel.Width) {
                _sidePanel.Width = sideW;
                LayoutCartColumns();
            }
            // The big weight label follows the side width: sideW − 120, clamped to 150..244.
            if (_scaleBig != null) {
                int bigW = Math.Max(UiKit.Dpi(150), Math.Min(UiKit.Dpi(244), sideW - UiKit.Dpi(120)));
                if (_scaleBig.Width != bigW) _scaleBig.Width = bigW;
            }
        }

        // 商品卡尺寸：按约 116px 一列算列数（3~16 列），卡宽平分可用宽度
        private void GoodsCardMetrics(out int cardW, out int cardH) {
            // For example, with 700 px available: round(700 / 116) = 6 columns and (700 − 36) / 6
            // − 1 = 109 px per card, at least 92. The 6 px gap per column equals the card's 3 px
            // margin on each side, and with no width yet the default card size is used.
            cardH = UiKit.Dpi(CardH);
            int avail = _goodsGrid.ClientSize.Width - _goodsGrid.Padding.Horizontal;
            int gap = UiKit.Dpi(6);
            if (avail <= 0) { cardW = UiKit.Dpi(CardW); return; }
            int target = UiKit.Dpi(116);
            int cols = (int)Math.Round((double)avail / target);
            cols = Math.Max(3, Math.Min(16, cols));
            int w = (avail - gap * cols) / cols - 1;
            cardW = Math.Max(UiKit.Dpi(CardMinW), w);
        }

        /// <summary>
        /// Resizes existing cards in place; cards are only recreated by RenderGoods.
        /// </summary>
        private void ResizeGoodsCards() {
            if (_goodsGrid.Controls.Count == 0) return;
            int cardW, cardH;
            GoodsCardMetrics(out cardW, out cardH);
            foreach (Control c in _goodsGrid.Controls) {
                if (c.Width != cardW) c.Width = cardW;
                if (c.Height != cardH) c.Height = cardH;
            }
        }

        /// <summary>
        /// The border and the magnifier turn to the primary color and the border thickens while the
        /// text box has focus; the magnifier handle runs diagonally from the circle edge.
        /// </summary>
        private void PaintSearchBox(Graphics g, Control box) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            bool focused = _search.Focused;
            using (var p = UiKit.RoundedRect(new Rectangle(0, 0, box.Width - 1, box.Height - 1), UiKit.Dpi(10))) {
                using (var bg = new SolidBrush(UiKit.CardBg)) g.FillPath(bg, p);
                using (var pen = new Pen(focused ? UiKit.Primary : UiKit.BtnBorder, (focused ? 1.6f : 1f) * UiKit.DpiScale))
                    g.DrawPath(pen, p);
            }
            // 放大镜图标（圆 + 手柄线）
            int cx = UiKit.Dpi(21);
            int cy = box.Height / 2;
            int r = UiKit.Dpi(6);
            using (var sp = new Pen(focused ? UiKit.Primary : UiKit.TextHint, 1.6f * UiKit.DpiScale)) {
                g.DrawEllipse(sp, cx - r, cy - r, r * 2, r * 2);
                int k = (int)Math.Round(r * 0.72);
                g.DrawLine(sp, cx + k, cy + k, cx + k + UiKit.Dpi(4), cy + k + UiKit.Dpi(4));
            }
        }

        /// <summary>
        /// Each chip gets a 1 px vertical margin and is added in call order, so the order of
        /// OpsButton calls in the constructor is the order on screen.
        /// </summary>
        private static Control OpsButton(FlowLayoutPanel ops, string text, string hint, EventHandler onClick, bool danger = false) {
            var chip = new OpsChip(text, hint, danger);
            chip.Margin = new Padding(0, 1, 0, 1);
            chip.Click += onClick;
            ops.Controls.Add(chip);
            return chip;
        }

        private static Control OpsSeparator(FlowLayoutPanel ops) {
            // The 96 px width is only a starting value; LayoutOpsColumn resizes separators to the
            // column width because they are at most 2 px high.
            var sep = new Panel {
                Width = 96, Height = 1, BackColor = UiKit.Divider,
                Margin = new Padding(0, 4, 0, 4),
            };
            ops.Controls.Add(sep);
            return sep;
        }

        // 切到收银台：按行业切换快餐按钮，重读加料/抹零/通讯秤/打印配置，刷新商品与购物车
        public override void OnShowPage() {
            // Settings can change on other pages, so this re-evaluates food mode, clears the
            // add-on and rounding caches, and re-reads the scale and print settings. Leaving food
            // mode also drops the category filter. The calls wrapped in Ui run later through
            // BeginInvoke, still on the UI thread.
            bool wantFood = _main.Industry != "retail";
            if (wantFood != _foodMode) {
                _foodMode = wantFood;
                _comboBtn.Visible = wantFood;
                _cardBtn.Visible = wantFood;
                _sepTop.Visible = wantFood;
                if (!wantFood) _category = "";
            }
            _addonCache = null;
            _roundModeLoaded = false;
            ReloadScaleConfig();
            SyncPrintSwitch();
            LayoutPosTop();
            LayoutOpsColumn();
            LayoutSideWidth();
            RefreshGoodsQuietly();
            RenderCart();
            Ui(RefreshAiState);
            Ui(RefreshExpiryHints);
            Ui(RefreshHangCount);
            Ui(() => _search.Focus());
        }

        /// <summary>
        /// Loads the unfiltered keyword list (the current category still applies) so the page has
        /// cards before it is first shown.
        /// </summary>
        public override void OnPrewarm() {
            LoadGoods("");
            RenderCart();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Modifier bits are masked off, so Shift or Ctrl with a function key triggers the same
            // action; handled keys return true so the focused control never sees them.
            switch (keyData & Keys.KeyCode) {
                case Keys.F2: EditSelected(); return true;
                case Keys.F3: PickMember(); return true;
                case Keys.F4: HangCart(); return true;
                case Keys.F5: DeleteSelected(); return true;
                case Keys.F6: PickHang(); return true;
                case Keys.F7:
                    if (_session.HasPermission("POS_REFUND")) OpenRefund();
                    else UiKit.Error(this, "无退货权限，请联系店长", "错误");
                    return true;
                case Keys.F8: ClearCart(true, true); return true;
                case Keys.F9: OpenShiftClose(); return true;
                default: return base.ProcessCmdKey(ref msg, keyData);
            }
        }

        private void OpenShiftClose() {
            // The shift-close dialog is modal and disposed when it closes.
            using (var dlg = new ShiftCloseDialog(_api)) dlg.ShowDialog(this);
        }

        private void OpenAiRecognize() {
            // The dialog calls AddAiCandidate for each recognized item it adds.
            using (var dlg = new AiRecognizeDialog(_api, AddAiCandidate)) dlg.ShowDialog(this);
        }

        // 临期/过期提示：条码 → expired / near
        private void RefreshExpiryHints() {
            // Expects data.items as an object whose property names are barcodes. A non-OK response
            // replaces the hints with an empty set, while a client exception keeps the previous
            // hints.
            try {
                ApiResult r = _api.Get("/api/expiry/hints");
                var hints = new Dictionary<string, string>(StringComparer.Ordinal);
                if (r.Ok) {
                    var data = r.Data as JObject;
                    var items = data == null ? null : data["items"] as JObject;
                    if (items != null)
                        foreach (JProperty p in items.Properties()) hints[p.Name] = Str(p.Value);
                }
                _expiryHints = hints;
            } catch (ApiClientException) { }
        }

        /// <summary>
        /// The AI button is shown only when the status endpoint reports enabled; an error is shown
        /// in the status line.
        /// </summary>
        private void RefreshAiState() {
            try {
                ApiResult r = _api.Get("/api/ai/status");
                if (r.Ok) _aiBtn.Visible = Bool(r.Data?["enabled"]);
            } catch (ApiClientException e) { _status.Text = e.Message; }
        }

        // 智能识别结果加入购物车：没有条码时按名称查一次商品
        private bool AddAiCandidate(string barcode, string name) {
            // Without a barcode, the first goods matched by name are used. Only Added counts as
            // success; Blocked has already shown its reason, so only Fallback gets a not-found
            // message here.
            if (string.IsNullOrEmpty(barcode) && !string.IsNullOrEmpty(name)) barcode = FindBarcodeByName(name);
            if (string.IsNullOrEmpty(barcode)) {
                UiKit.Error(this, "未匹配到商品档案：" + name + "\r\n可先在商品管理建档（或前台快速建档）后重试", "错误");
                return false;
            }
            AddResult result = AddToCart(barcode);
            if (result == AddResult.Added) return true;
            if (result == AddResult.Fallback)
                UiKit.Error(this, "未找到商品：" + (string.IsNullOrEmpty(name) ? barcode : name), "错误");
            return false;
        }

        /// <summary>
        /// Takes the barcode of the first row in the keyword search result; returns an empty string
        /// when nothing matches or the call fails.
        /// </summary>
        private string FindBarcodeByName(string name) {
            try {
                ApiResult r = _api.Get("/api/goods/list?keyword=" + Uri.EscapeDataString(name));
                if (r.Ok) {
                    var arr = r.Data as JArray;
                    if (arr != null && arr.Count > 0) {
                        var g = arr[0] as JObject;
                        if (g != null) return Str(g["barcode"]);
                    }
                }
            } catch (ApiClientException e) { _status.Text = e.Message; }
            return "";
        }

        private void OpenRefund() {
            // The pick dialog chooses between a refund against an existing order number and a
            // refund with no order.
            using (var pick = new RefundPickDialog(_api)) {
                if (pick.ShowDialog(this) != DialogResult.OK) return;
                if (pick.OrderMode) {
                    using (var dlg = new RefundDialog(_api, pick.OrderNo)) if (!dlg.IsDisposed) dlg.ShowDialog(this);
                    return;
                }
                using (var orderless = new OrderlessRefundDialog(_api)) orderless.ShowDialog(this);
            }
        }

        // ---------- 商品 ----------
        private int LoadGoods(string keyword) {
            // Builds the query from whichever filters are set and trims the trailing separator.
            // For example, keyword "a" with no category gives /api/goods/list?keyword=a, and
            // neither gives /api/goods/list. Returns the number of goods, or -1 on failure.
            try {
                var qs = new System.Text.StringBuilder("?");
                if (!string.IsNullOrEmpty(keyword)) qs.Append("keyword=").Append(Uri.EscapeDataString(keyword)).Append('&');
                if (!string.IsNullOrEmpty(_category)) qs.Append("category=").Append(Uri.EscapeDataString(_category)).Append('&');
                string path = "/api/goods/list" + qs.ToString().TrimEnd('&', '?');
                ApiResult r = _api.Get(path);
                if (!r.Ok) { _status.Text = r.Message; return -1; }
                var arr = r.Data as JArray;
                if (arr == null) return -1;
                var list = new List<JObject>();
                foreach (JObject g in arr) {
                    string bc = Str(g["barcode"]);
                    if (bc != null) _cache[bc] = g;
                    string cat = Str(g["category"]);
                    if (!string.IsNullOrEmpty(cat)) _categories.Add(cat);
                    list.Add(g);
                }
                // The 「全部」 chip entry is only added once there are goods or an active filter, so
                // an empty shop without filters shows no chips.
                if (list.Count > 0 || !string.IsNullOrEmpty(keyword) || !string.IsNullOrEmpty(_category))
                    _categories.Add("");
                _status.ForeColor = UiKit.TextSub;
                _status.Text = "商品 " + list.Count + " 项";
                RenderList(list);
                _lastGoodsKeyword = keyword ?? "";
                _goodsLoadedAt = DateTime.Now;
                // Keyword, load time and signature are recorded so RefreshGoodsQuietly can repeat
                // the same query and detect changes.
                _goodsSig = GoodsSignature(list);
                return list.Count;
            } catch (ApiClientException e) { _status.Text = e.Message; return -1; }
        }

        private void RenderList(List<JObject> list) {
            RenderGoods(list);
            RenderCategories();
        }

        private void RefreshGoodsQuietly() {
            // The first load, or a load with no cards yet, runs synchronously. After that the list
            // is refetched in the background at most once every 30 seconds.
            if (_goodsLoadedAt == default(DateTime) || _goodsGrid.Controls.Count == 0) {
                LoadGoods(_lastGoodsKeyword);
                return;
            }
            if (_goodsQuietBusy || (DateTime.Now - _goodsLoadedAt).TotalSeconds < 30) return;
            _goodsQuietBusy = true;
            // Keyword and category are captured before the task starts, so the background request
            // uses the filters as they were when the refresh began.
            string keyword = _lastGoodsKeyword;
            string category = _category;
            System.Threading.Tasks.Task.Run(() => {
                JArray arr = null;
                try {
                    var qs = new System.Text.StringBuilder("?");
                    if (!string.IsNullOrEmpty(keyword)) qs.Append("keyword=").Append(Uri.EscapeDataString(keyword)).Append('&');
                    if (!string.IsNullOrEmpty(category)) qs.Append("category=").Append(Uri.EscapeDataString(category)).Append('&');
                    ApiResult r = _api.Get("/api/goods/list" + qs.ToString().TrimEnd('&', '?'));
                    if (r.Ok) arr = r.Data as JArray;
                } catch (ApiClientException) { }
                // Parsing, caching and rendering happen back on the UI thread. A failed fetch only
                // clears the busy flag and leaves the load time alone, so the next page show tries
                // again.
                Ui(() => {
                    _goodsQuietBusy = false;
                    if (arr == null) return;
                    var list = new List<JObject>();
                    foreach (JToken t in arr) { var g = t as JObject; if (g != null) list.Add(g); }
                    string sig = GoodsSignature(list);
                    // The load time is reset even when nothing changed, which pushes the next
                    // background check another 30 seconds out.
                    _goodsLoadedAt = DateTime.Now;
                    if (sig == _goodsSig) return;
                    foreach (JObject g in list) {
                        string bc = Str(g["barcode"]);
                        if (bc != null) _cache[bc] = g;
                        string cat = Str(g["category"]);
                        if (!string.IsNullOrEmpty(cat)) _categories.Add(cat);
                    }
                    _status.ForeColor = UiKit.TextSub;
                    _status.Text = "商品 " + list.Count + " 项";
                    RenderList(list);
                    _goodsSig = sig;
                });
            });
        }

        /// <summary>
        /// Disposes the old cards and builds up to 240 new ones, skipping rows without a barcode.
        /// Missing or null manageStock counts as stock-managed. The negative-stock setting is read
        /// once per render and passed to every card.
        /// </summary>
        private void RenderGoods(List<JObject> list) {
            bool allowNegative = NegativeStockAllowed();
            int cardW, cardH;
            GoodsCardMetrics(out cardW, out cardH);
            _goodsGrid.SuspendLayout();
            while (_goodsGrid.Controls.Count > 0) _goodsGrid.Controls[0].Dispose();
            int shown = 0;
            foreach (JObject g in list) {
                if (shown >= 240) break; // 避免一次挂上千张卡片导致卡死
                string bc = Str(g["barcode"]);
                if (string.IsNullOrEmpty(bc)) continue;
                JToken ms = g["manageStock"];
                bool manage = ms == null || ms.Type == JTokenType.Null || (bool)ms;
                var card = new GoodsCard(bc, Str(g["name"]), Num(g["salePrice"]), Num(g["memberPrice"]), manage, Num(g["stockQty"]), Num(g["warnQty"]), allowNegative) {
                    Width = cardW, Height = cardH, Margin = new Padding(UiKit.Dpi(3)),
                };
                // Clicking a card adds by barcode. A Fallback result from a card click shows
                // nothing beyond the status line set by AddToCart.
                card.Click += (s, e) => AddToCart(card.Barcode);
                _goodsGrid.Controls.Add(card);
                shown++;
            }
            _goodsGrid.ResumeLayout();
            ResizeGoodsCards();
        }

        private void RenderCategories() {
            // Lays out category chips in at most two rows. A first pass tries every chip to see
            // whether a third row would be needed; the second pass places chips, keeping room on
            // row two for the 更多 ▾ button when it is needed, and sends the rest to its menu.
            if (_catBusy) return;
            _catBusy = true;
            _categoryBar.SuspendLayout();
            try {
            while (_categoryBar.Controls.Count > 0) _categoryBar.Controls[0].Dispose();
            _categoryBar.AutoScroll = false;
            var items = new List<string>(_categories);
            items.Remove("");
            // Categories are sorted case-insensitively with 「全部」 forced to the front.
            items.Sort(StringComparer.OrdinalIgnoreCase);
            items.Insert(0, "");

            int w = _categoryBar.ClientSize.Width;
            // Before the bar has a size, its width is estimated as the page width minus the ops
            // column and the side panel, with a 600 px last resort.
            if (w <= 0 && _sidePanel != null) w = ClientSize.Width - (_opsCol != null && _opsCol.Width > 0 ? _opsCol.Width : UiKit.Dpi(OpsWidth)) - _sidePanel.Width;
            if (w <= 0) w = UiKit.Dpi(600); // 首帧兜底宽度
            _catLastW = w;
            const int pad = 8, innerLeft = 8, rowGap = 6, chipGap = 6;
            int chipH = UiKit.Dpi(36);
            int rowY = UiKit.Dpi(8);
            int chipGapPx = UiKit.Dpi(chipGap);
            int rightEdge = w - UiKit.Dpi(pad);
            // 中栏较窄时分类按钮收窄一点，尽量多放几个
            bool narrowMid = w < UiKit.Dpi(920);
            int chipExtra = UiKit.Dpi(narrowMid ? 18 : 26);
            int chipMin = UiKit.Dpi(narrowMid ? 54 : 64);
            Func<string, int> chipWidthOf = label =>
                Math.Max(chipMin, TextRenderer.MeasureText(label, UiKit.FontSmall).Width + chipExtra);
            int moreW = chipWidthOf("更多 ▾");

            // 先试排：两行放不下就需要「更多 ▾」
            bool overflow = false;
            int x = UiKit.Dpi(innerLeft);
            int r = 1;
            foreach (string c in items) {
                int cw = chipWidthOf(c.Length == 0 ? "全部" : c);
                // A chip that starts a row is always placed even if it is wider than the row; only
                // later chips wrap.
                if (x > UiKit.Dpi(innerLeft) && x + cw > rightEdge) {
                    if (r >= 2) { overflow = true; break; }
                    r++; x = UiKit.Dpi(innerLeft);
                }
                x += cw + chipGapPx;
            }

            int placeX = UiKit.Dpi(innerLeft), placeRowY = rowY, placeRow = 1;
            var overflowCats = new List<string>();
            bool toMore = false;
            foreach (string cat in items) {
                if (toMore) { overflowCats.Add(cat); continue; }
                string captured = cat;
                string label = cat.Length == 0 ? "全部" : cat;
                int chipW = chipWidthOf(label);
                // 有「更多 ▾」时，第二行要给它预留宽度
                int rightBorder = overflow && placeRow >= 2 ? moreW + chipGapPx : 0;
                if (placeX > UiKit.Dpi(innerLeft) && placeX + chipW > rightEdge - rightBorder) {
                    // Once one chip overflows, every later chip also goes to the menu, even a
                    // shorter one that might have fit.
                    if (placeRow >= 2) { toMore = true; overflowCats.Add(cat); continue; }
                    placeRow++; placeX = UiKit.Dpi(innerLeft); placeRowY += chipH + UiKit.Dpi(rowGap);
                }
                var chip = UiKit.Button(label, chipW, chipH, UiKit.FontSmall);
                var chipRound = chip as RoundButton;
                if (chipRound != null) chipRound.CornerRadius = -1; // 分类：全圆角
                chip.Location = new Point(placeX, placeRowY);
                chip.BackColor = _category == cat ? UiKit.Primary : UiKit.CardBg;
                chip.ForeColor = _category == cat ? Color.White : UiKit.TextSub;
                chip.FlatAppearance.BorderColor = _category == cat ? UiKit.Primary : UiKit.Divider;
                // Choosing a chip replaces the filter and reloads with an empty keyword, which
                // also re-renders the chips to move the highlight.
                chip.Click += (s, e) => { _category = captured; LoadGoods(""); RenderCategories(); };
                _categoryBar.Controls.Add(chip);
                placeX += chipW + chipGapPx;
            }
            if (overflowCats.Count > 0) {
                // The more button drops to a new row if it does not fit after the last chip.
                if (placeX > UiKit.Dpi(innerLeft) && placeX + moreW > rightEdge) {
                    placeX = UiKit.Dpi(innerLeft); placeRowY += chipH + UiKit.Dpi(rowGap);
                }
                var more = UiKit.Button("更多 ▾", moreW, chipH, UiKit.FontSmall);
                var moreRound = more as RoundButton;
                if (moreRound != null) moreRound.CornerRadius = -1;
                more.Location = new Point(placeX, placeRowY);
                more.BackColor = UiKit.CardBg; more.ForeColor = UiKit.TextSub; more.FlatAppearance.BorderColor = UiKit.Divider;
                more.Click += (s, e) => ShowMoreCats(overflowCats, more);
                _categoryBar.Controls.Add(more);
            }

            // 栏高 = 最后一行位置 + 一行 + 底边距
            int needH = placeRowY + chipH + UiKit.Dpi(8);
            if (_categoryBar.Height != needH) _categoryBar.Height = needH;
            } finally { _categoryBar.ResumeLayout(); _catBusy = false; }
        }

        /// <summary>
        /// Builds a throwaway menu below the anchor; it disposes itself when closed.
        /// </summary>
        private void ShowMoreCats(List<string> cats, Control anchor) {
            var menu = new ContextMenuStrip {
                Font = UiKit.FontNormal,
                Renderer = new QdMenuRenderer(),
                ShowImageMargin = false,
            };
            foreach (string cat in cats) {
                string captured = cat;
                var item = new ToolStripMenuItem(cat.Length == 0 ? "全部" : cat);
                item.Padding = new Padding(0, UiKit.Dpi(5), 0, UiKit.Dpi(5));
                item.Click += (s, e) => { _category = captured; LoadGoods(""); RenderCategories(); };
                menu.Items.Add(item);
            }
            menu.Closed += (s, e) => menu.Dispose();
            menu.Show(anchor, new Point(0, anchor.Height + UiKit.Dpi(2)));
        }

        // ---------- 购物车 ----------
        private void AddByInput() {
            // An empty entry just reloads the full list. A Fallback result from AddToCart drops
            // through the switch to a keyword search.
            if (_scanPaying) return; // 扫码付款流程中，避免并发
            string key = _search.Text.Trim();
            if (key.Length == 0) { LoadGoods(""); return; }

            switch (AddToCart(key)) {
                case AddResult.Added:
                    _search.Clear();
                    return;
                case AddResult.Blocked: // 已提示原因（如秤重商品未取到重量）
                    _search.Clear();
                    return;
            }

            // When the search finds nothing, the entry is checked as a pay code first and only
            // then offered for quick creation. A load failure (-1), or any results, leaves the
            // list showing for the cashier to pick from.
            int n = LoadGoods(key);
            if (n == 0) {
                // 查不到商品时先判断是否是付款码——识别到就发起收款，不弹「未找到商品」
                if (LakalaClient.DetectPayCodeChannel(key) != null) {
                    _search.Clear();
                    LoadGoods("");
                    StartScanPay(key);
                    return;
                }
                LoadGoods("");
                AskQuickCreate(key);
            }
        }

        // 确认后弹出快速建档窗，建档成功后加入购物车
        private void AskQuickCreate(string barcode) {
            // The new goods row is cached under the scanned barcode before AddToCart, so the add
            // finds it without another lookup.
            if (!UiKit.Confirm(this, "未找到商品：" + barcode + "\r\n\r\n是否添加新商品（前台快速建档）？", "确认")) return;
            using (var dlg = new QuickCreateDialog(_api, barcode, CollectCategories(), CollectUnits())) {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Saved == null) return;
                _cache[barcode] = dlg.Saved;
                string cat = Str(dlg.Saved["category"]);
                if (!string.IsNullOrEmpty(cat)) _categories.Add(cat);
                _search.Clear();
                bool added = AddToCart(barcode) == AddResult.Added;
                LoadGoods("");
                _status.Text = added ? "建档成功，已加入购物车" : "建档成功";
            }
        }

        /// <summary>
        /// Category choices for the quick-create dialog come from every cached goods row,
        /// deduplicated and sorted case-insensitively; CollectUnits does the same for unit names.
        /// </summary>
        private List<string> CollectCategories() {
            var set = new HashSet<string>();
            foreach (var g in _cache.Values) {
                string c = Str(g["category"]);
                if (!string.IsNullOrEmpty(c)) set.Add(c);
            }
            var list = new List<string>(set);
            list.Sort((a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        private List<string> CollectUnits() {
            var set = new HashSet<string>();
            foreach (var g in _cache.Values) {
                string u = Str(g["unit"]);
                if (!string.IsNullOrEmpty(u)) set.Add(u);
            }
            var list = new List<string>(set);
            list.Sort((a, b) => string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
            return list;
        }

        // 缓存没命中就按码查后端（可能是辅助单位码，带出对应单位）
        private AddResult AddToCart(string barcode) {
            // Resolves the code to a goods row: cache first, then the lookup API, which can match
            // a secondary-unit code and returns the main row. The row is cached under its
            // canonical barcode, so a secondary code is looked up again on every scan. Then it
            // applies the unit factor, food options, scale weight and stock check, and merges into
            // an existing line or adds a new one.
            if (string.IsNullOrEmpty(barcode)) return AddResult.Fallback;
            JObject g;
            if (!_cache.TryGetValue(barcode, out g)) {
                try {
                    ApiResult r = _api.Get("/api/goods/lookup?code=" + Uri.EscapeDataString(barcode));
                    if (r.Ok) {
                        var obj = r.Data as JObject;
                        var goods = obj == null ? null : obj["goods"] as JArray;
                        if (goods != null && goods.Count > 0) {
                            // The lookup's "main" object is preferred over the first match when
                            // present.
                            g = obj["main"] != null && obj["main"].Type == JTokenType.Object
                                ? (JObject)obj["main"] : (JObject)goods[0];
                            _cache[Str(g["barcode"])] = g;
                        }
                    }
                } catch (ApiClientException e) { _status.Text = e.Message; }
                if (g == null) { _status.Text = "未找到商品：" + barcode; return AddResult.Fallback; }
            }
            string scannedUnit = Str(g["scannedUnitName"]); // lookup 附带：码上对应的非基本单位
            // scannedUnitName is removed from the same object that now sits in _cache, so a later
            // hit on the main barcode adds the base unit.
            g.Remove("scannedUnitName");                    // 与缓存里的商品行同形
            string lookupCode = Str(g["barcode"]);          // 规范商品码（购物车行、库存都按主码）
            string unitName = string.IsNullOrEmpty(scannedUnit) ? null : scannedUnit;
            JObject unit = null;
            double factor = 1;
            if (unitName != null) {
                unit = FindUnitRow(g, unitName);
                if (unit == null) {
                    // 没有这个单位行 → 提示检查商品档案
                    _status.Text = "该商品未设置单位「" + unitName + "」，请检查商品档案后重扫";
                    return AddResult.Blocked;
                }
                double f = Num(unit["factor"]);
                // A missing or non-positive factor counts as 1. For example, a case of 24 with
                // factor 24 needs 24 base units of stock per scan.
                factor = f > 0 ? f : 1;                     // 换算倍数（1 件纸箱 = 24 瓶等）
            }
            string specName = null;
            List<string> addons = null;
            double price = unit == null ? Num(g["salePrice"]) : UnitSalePrice(g, unit);
            double qty = 1;                                 // 扫一下 = 1 件
            // 称重商品：数量取通讯秤实时重量
            bool isWeight = g["isWeightGoods"] != null && g["isWeightGoods"].Type == JTokenType.Boolean && (bool)g["isWeightGoods"];

            // Specs and add-ons are only loaded in food mode; specs are fetched by the code as
            // entered.
            JArray specs = _foodMode ? LoadSpecs(barcode) : null;
            JArray addons2 = _foodMode ? LoadAddonsFor(barcode, Str(g["category"])) : null;
            if ((specs != null && specs.Count > 0) || (addons2 != null && addons2.Count > 0)) {
                using (var dlg = new FastfoodOptionDialog(Str(g["name"]), price, specs, addons2)) {
                    // Cancelling the options returns Fallback, so AddByInput goes on to a keyword
                    // search.
                    if (dlg.ShowDialog(this) != DialogResult.OK) return AddResult.Fallback;
                    specName = dlg.SpecName;
                    addons = dlg.Addons;
                    price = dlg.Price;
                    qty = dlg.Qty;
                }
            }

            // The weight is read after the options dialog and replaces any quantity chosen there;
            // reading the scale blocks for up to about 2.4 seconds.
            if (isWeight) {
                double w = ReadScaleWeight();
                if (double.IsNaN(w) || w <= 0) {
                    UiKit.Info(this, "未读到重量，已取消加入「" + Str(g["name"]) + "」\r\n" +
                        "称重商品按秤重出售：请把商品放到电子秤上，待「实时称重」读数稳定后再点选；\r\n" +
                        "未启用通讯秤请先到 系统设置 → 硬件设置 → 通讯秤 启用并测试连接。",
                        "称重商品");
                    _search.Focus();
                    return AddResult.Blocked;
                }
                qty = w;
            }

            // 库存预检：购物车里同款累计 + 本次数量（按基本单位）不超过库存才允许加入
            double baseNeed = Math.Round(qty * factor, 3);
            if (BlockStockShortage(g, lookupCode, baseNeed)) return AddResult.Blocked;

            // Lines merge only when barcode, spec, add-on list and unit all match; a new line
            // starts at quantity 0 and the shared step below adds this scan's amount.
            CartLine line = FindLine(lookupCode, specName, addons, unitName);
            if (line == null) {
                line = new CartLine {
                    Barcode = lookupCode, Name = FastfoodOptionDialog.ComposeName(Str(g["name"]), specName, addons) + (unitName == null ? "" : "(" + unitName + ")"),
                    SpecName = specName, Addons = addons, Price = price, OrigPrice = price, IsWeight = isWeight, Qty = 0,
                    UnitName = unitName, UnitFactor = factor,
                };
                _cart.Add(line);
            }
            // Rounding to 3 decimals keeps repeated weighed additions from building up
            // floating-point noise.
            line.Qty = Math.Round(line.Qty + qty, 3);
            // A new or merged line picks up member pricing at once when a member is bound; lines
            // with a manual price are left alone by that method.
            if (_memberPhone != null) ApplyMemberPricingToLine(line);
            RenderCart();
            string msg = "已加入：" + line.Name + "  ¥" + Fmt(line.Price)
                + (isWeight ? "  " + Fmt(qty) + "kg" : "");
            string expKind;
            // The status color shows the expiry hint: danger for "expired", warning for any other
            // hint.
            if (_expiryHints.TryGetValue(lookupCode, out expKind)) {
                _status.ForeColor = expKind == "expired" ? UiKit.Danger : UiKit.Warning;
                _status.Text = msg + (expKind == "expired" ? "  ·  该商品已过期，请留意" : "  ·  该商品临期，请留意");
            } else {
                _status.ForeColor = UiKit.TextSub;
                _status.Text = msg;
            }
            return AddResult.Added;
        }

        // 加入购物车前的库存预检；不足时弹窗并返回 true（调用方中止加入）。
        // goods 为空时按条码取一次；购物车同条码累计量（按基本单位）+ addQty 超出库存、
        // 且未开启「允许负库存出库」时，再取一次最新库存确认后拦截。
        private bool BlockStockShortage(JObject goods, string barcode, double addQty) {
            // Returns true, after showing a message, when the add would push the cart past stock.
            // Quantities of zero or less, unmanaged goods, or goods that cannot be fetched never
            // block. For example, stock 10 with 8 already in the cart blocks an add of 3 unless
            // negative stock is allowed or a fresh read shows at least 11.
            if (addQty <= 1e-9) return false;
            if (goods == null) goods = FetchGoods(barcode);
            if (goods == null || !ManageStockOf(goods)) return false;
            // 已在购物车里的同条码累计量（按基本单位）
            double cartBase = 0;
            // The sum covers every line with this barcode, gift and exchange lines included,
            // converted to base units by each line's factor.
            foreach (CartLine line in _cart)
                if (string.Equals(line.Barcode, barcode, StringComparison.Ordinal))
                    cartBase += line.Qty * line.UnitFactor;
            double stock = Num(goods["stockQty"]);
            if (addQty <= stock - cartBase + 1e-9) return false;
            if (NegativeStockAllowed()) return false;
            // A second read guards against a stale cached stock figure; the fresh row also
            // replaces the cache entry.
            JObject fresh = FetchGoods(barcode); // 库存可能由其他收银机刚变动
            if (fresh != null) {
                if (!ManageStockOf(fresh)) return false;
                stock = Num(fresh["stockQty"]);
                _cache[barcode] = fresh;
                if (addQty <= stock - cartBase + 1e-9) return false;
            }
            string goodsName = Str(goods["name"]);
            if (string.IsNullOrEmpty(goodsName)) goodsName = barcode;
            string unit = Str(goods["unit"]);
            string unitTxt = string.IsNullOrEmpty(unit) ? "" : " " + unit;
            UiKit.Info(this, "库存不足：「" + goodsName + "」剩余 " + stock.ToString("0.##", CultureInfo.InvariantCulture) + unitTxt
                + "（本单需 " + (cartBase + addQty).ToString("0.##", CultureInfo.InvariantCulture) + unitTxt + "）\r\n"
                + "未开启「允许负库存出库」：请先入库，或到「系统设置 → 收银设置」开启后再销售。",
                "库存不足");
            _search.Focus();
            return true;
        }

        /// <summary>
        /// Missing or null manageStock means the goods are stock-managed.
        /// </summary>
        private static bool ManageStockOf(JObject g) {
            JToken ms = g["manageStock"];
            return ms == null || ms.Type == JTokenType.Null || (bool)ms;
        }

        /// <summary>
        /// Returns null when the call fails or the data is not an array, which AddToCart treats as
        /// no specs.
        /// </summary>
        private JArray LoadSpecs(string barcode) {
            try {
                ApiResult r = _api.Get("/api/spec/" + Uri.EscapeDataString(barcode));
                return r.Ok ? r.Data as JArray : null;
            } catch (ApiClientException) { return null; }
        }

        /// <summary>
        /// Fetches the add-on list once and keeps only entries whose enabled field is 1. A failed
        /// fetch is cached as an empty list, so it is not retried until OnShowPage clears the
        /// cache.
        /// </summary>
        private JArray LoadAllAddons() {
            if (_addonCache == null) {
                var all = new JArray();
                try {
                    ApiResult r = _api.Get("/api/addon/list");
                    if (r.Ok) {
                        var list = r.Data as JArray;
                        if (list != null) foreach (JToken a in list) if ((int)a["enabled"] == 1) all.Add(a);
                    }
                } catch (ApiClientException) { }
                _addonCache = all;
            }
            return _addonCache.Count > 0 ? _addonCache : null;
        }

        // 某商品可用的加料清单（指定商品 或 商品分类 匹配）
        private JArray LoadAddonsFor(string barcode, string category) {
            JArray all = LoadAllAddons();
            if (all == null) return null;
            var applicable = new JArray();
            foreach (JToken a in all) if (AddonApplies(a, barcode, category)) applicable.Add(a);
            return applicable.Count > 0 ? applicable : null;
        }

        /// <summary>
        /// An add-on applies when its items list names this exact barcode, or its categories list
        /// names the goods' category. An empty category never matches the categories list.
        /// </summary>
        private static bool AddonApplies(JToken addon, string barcode, string category) {
            var items = addon["items"] as JArray;
            if (items != null) foreach (JToken t in items) if (barcode.Equals(Str(t), StringComparison.Ordinal)) return true;
            if (category != null && category.Length > 0) {
                var cats = addon["categories"] as JArray;
                if (cats != null) foreach (JToken t in cats) if (category.Equals(Str(t), StringComparison.Ordinal)) return true;
            }
            return false;
        }

        // 条码、规格、加料、单位都相同才并入同一行（赠品/兑换行不合并）
        private CartLine FindLine(string barcode, string specName, List<string> addons, string unitName) {
            string key = LineKey(barcode, specName, addons, unitName);
            foreach (CartLine l in _cart)
                if (!l.IsGift && !l.IsExchange && LineKey(l.Barcode, l.SpecName, l.Addons, l.UnitName) == key) return l;
            return null;
        }

        /// <summary>
        /// Null and empty parts both become empty text, and add-on order is part of the key. For
        /// example, barcode A, no spec, add-ons x and y, no unit gives "A||x,y|".
        /// </summary>
        private static string LineKey(string barcode, string specName, List<string> addons, string unitName) {
            return barcode + "|" + specName + "|" + (addons == null ? "" : string.Join(",", addons.ToArray())) + "|" + unitName;
        }

        // 单位行（多单位）：goods["units"] 里按 unitName 取 {factor, salePrice?, memberPrice?, barcode?}
        private static JObject FindUnitRow(JObject goods, string unitName) {
            var arr = goods == null ? null : goods["units"] as JArray;
            if (arr == null) return null;
            foreach (JToken t in arr) {
                var u = t as JObject;
                if (u != null && unitName.Equals(Str(u["unitName"]), StringComparison.Ordinal)) return u;
            }
            return null;
        }

        // 单位行价格：行价为空就按「商品主价 × 换算倍数」折算
        private static double UnitSalePrice(JObject goods, JObject unit) {
            JToken p = unit["salePrice"];
            return p != null && p.Type != JTokenType.Null ? Num(p)
                : FoldPrice(Num(goods["salePrice"]) * Num(unit["factor"]));
        }

        /// <summary>
        /// Returns 0 when neither the unit nor the goods row has a member price, which callers
        /// treat as none.
        /// </summary>
        private static double UnitMemberPrice(JObject goods, JObject unit) {
            JToken p = unit["memberPrice"];
            if (p != null && p.Type != JTokenType.Null) return Num(p);
            double mp = Num(goods["memberPrice"]);
            return mp > 0 ? FoldPrice(mp * Num(unit["factor"])) : 0;
        }

        // 折算后金额保留 2 位（四舍五入到分）
        private static double FoldPrice(double v) {
            return Math.Floor(v * 100 + 0.5) / 100;
        }

        /// <summary>
        /// Rebuilds every grid row from _cart and tries to keep the current row selected, falling
        /// back to the first row. It then clears an oversized discount, refreshes the total and
        /// received button, and re-lays the columns.
        /// </summary>
        private void RenderCart() {
            int keep = _cartGrid.CurrentRow == null ? -1 : _cartGrid.CurrentRow.Index;
            _cartGrid.Rows.Clear();
            foreach (CartLine line in _cart) {
                // Gift and exchange rows show a unit price of 0; the action columns get empty
                // values because their painters draw them from line state.
                int idx = _cartGrid.Rows.Add(line.Name, Fmt(line.IsGift || line.IsExchange ? 0 : line.Price), Fmt(line.Qty), Fmt(line.Subtotal), "", "", "");
                // 赠品/兑换行：名称右侧带「赠」「兑」徽章，灰淡样式、单价归零
                if (line.IsGift || line.IsExchange) {
                    var dr = _cartGrid.Rows[idx];
                    dr.DefaultCellStyle.BackColor = UiKit.SurfaceAlt;
                    dr.DefaultCellStyle.SelectionBackColor = UiKit.PrimaryLight; // 选中底色柔和（不成黑框）
                    dr.DefaultCellStyle.SelectionForeColor = UiKit.TextMain;
                    foreach (string c in new[] { "name", "price", "qty", "sub" })
                        dr.Cells[c].Style.ForeColor = UiKit.TextSub;
                }
            }
            if (_cart.Count > 0) {
                int sel = keep >= 0 && keep < _cartGrid.Rows.Count ? keep : 0;
                _cartGrid.Rows[sel].Selected = true;
                _cartGrid.CurrentCell = _cartGrid.Rows[sel].Cells["name"];
            }
            // A discount larger than the cart total, for example after lines are removed, is
            // dropped to 0.
            if (_discount > CartTotal() + 1e-9) _discount = 0;
            _totalLabel.Text = Fmt(Received());
            UpdateReceivedBtn();
            LayoutCartColumns();
            // When the cart empties, a leftover 已加入 message is cleared so it does not describe
            // goods no longer in the cart.
            if (_cart.Count == 0 && _status.Text != null && _status.Text.StartsWith("已加入：", StringComparison.Ordinal)) {
                _status.ForeColor = UiKit.TextSub;
                _status.Text = "";
            }
        }

        private void EditSelected() {
            // Both F2 and F5 act on the grid's current row, whose index is the _cart index.
            if (_cartGrid.CurrentRow == null) return;
            EditCartLine(_cartGrid.CurrentRow.Index);
        }

        private void DeleteSelected() {
            if (_cartGrid.CurrentRow == null) return;
            _cart.RemoveAt(_cartGrid.CurrentRow.Index);
            RenderCart();
        }

        // ---------- 赠品 ----------
        // 再点一次「赠」按钮取消；整行 >1 件需先选赠送件数（部分赠送时拆出一行赠品）
        private void GiftLine(int index) {
            // Clicking again on a gift line un-marks it; a split-off gift line then stays as a
            // separate normal line, because gift lines are never merged back.
            if (index < 0 || index >= _cart.Count) return;
            CartLine line = _cart[index];
            if (line.IsGift) {
                line.IsGift = false;
                line.GiftSplit = false;
                RenderCart();
                _status.Text = "已取消赠品：" + line.Name;
                return;
            }
            // Marking a gift needs the price-change permission, but un-marking does not.
            if (!_session.HasPermission("POS_PRICE_CHANGE")) {
                UiKit.Error(this, "无赠品权限（需改价权限）", "错误");
                return;
            }
            if (!GiftNeedsQtyInput(line.Qty)) {
                line.IsGift = true;
                RenderCart();
                _status.Text = "已赠送：" + line.Name;
                return;
            }
            double max = line.Qty;
            string suggest = Fmt(max);
            double n = 0;
            // The prompt repeats with the previous input until the value is positive and not above
            // the line quantity, or the cashier cancels.
            while (true) {
                string v = NumPadDialog.Show(this, "赠送数量", suggest, true,
                    "本行共 " + Fmt(max) + " 件，赠送部分免费（不能超过本行数量）");
                if (v == null) return; // 点了「取消」
                if (!double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n) || n <= 0) {
                    UiKit.Error(this, "赠送数量必须大于 0", "错误");
                    suggest = v; continue;
                }
                n = Math.Round(n, 3);
                if (n > max + 1e-9) {
                    UiKit.Error(this, "赠送数量不能超过本行数量 " + Fmt(max), "错误");
                    suggest = v; continue;
                }
                break;
            }
            // Giving away the whole quantity marks the line itself. For example, with a line of 5
            // and 2 given, the line keeps 3 and a new gift line of 2 is inserted right after it.
            if (Math.Abs(n - max) <= 1e-9) {
                line.IsGift = true; // 整行赠送，不切分
            } else {
                line.Qty = Math.Round(line.Qty - n, 3);
                // The split line copies prices, spec, add-ons and unit. Its add-on list is a new
                // copy, so later changes to one line's add-ons do not affect the other.
                _cart.Insert(index + 1, new CartLine {
                    Barcode = line.Barcode, Name = line.Name, Price = line.Price, OrigPrice = line.OrigPrice,
                    MemberPrice = line.MemberPrice, Qty = n, IsWeight = line.IsWeight,
                    SpecName = line.SpecName,
                    Addons = line.Addons == null ? null : new List<string>(line.Addons),
                    IsCombo = line.IsCombo, IsGift = true, GiftSplit = true,
                    UnitName = line.UnitName, UnitFactor = line.UnitFactor,
                });
            }
            RenderCart();
            _status.Text = "已赠 " + Fmt(n) + " 件：" + line.Name;
        }

        // 数量超过 1 件时先问赠送件数
        private static bool GiftNeedsQtyInput(double qty) {
            return qty > 1 + 1e-9;
        }

        // ---------- 积分兑换 ----------
        // 再点一次「兑」取消；整行 >1 件先选兑几件（部分兑换时拆出一行兑换行）
        // 兑换行按 0 元结算，按件从会员积分里扣，随本单结算
        private void ExchangeLine(int index) {
            // Clicking again on an exchange line clears the mark and its points. Marking needs, in
            // order: permission, a bound member, a line that is neither gift nor combo, and a
            // positive points rule for the barcode.
            if (index < 0 || index >= _cart.Count) return;
            CartLine line = _cart[index];
            if (line.IsExchange) {
                line.IsExchange = false;
                line.ExchangeSplit = false;
                line.ExchangePoints = 0;
                RenderCart();
                _status.ForeColor = UiKit.TextSub;
                _status.Text = "已取消积分兑换：" + line.Name;
                return;
            }
            if (!_session.HasPermission("POS_POINTS_EXCHANGE")) {
                UiKit.Error(this, "无积分换物权限", "错误");
                return;
            }
            if (_memberPhone == null) {
                UiKit.Error(this, "积分兑换要先选会员（点右边会员卡或按 F3）", "错误");
                return;
            }
            if (line.IsGift) {
                UiKit.Error(this, "该行已是赠品，不能再标积分兑换", "错误");
                return;
            }
            if (line.IsCombo) {
                UiKit.Error(this, "套餐不支持积分兑换", "错误");
                return;
            }
            double per;
            if (!TryExchangePoints(line.Barcode, out per)) return;
            double max = line.Qty;
            // Lines of 1 or less are exchanged whole without a prompt.
            double n = max;
            if (max > 1 + 1e-9) {
                string suggest = Fmt(max);
                while (true) {
                    string v = NumPadDialog.Show(this, "兑换几件", suggest, true,
                        "本行共 " + Fmt(max) + " 件，每件 " + Fmt(per) + " 分（其余照常收费）");
                    if (v == null) return; // 点了「取消」
                    if (!double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out n) || n <= 0) {
                        UiKit.Error(this, "兑换数量必须大于 0", "错误");
                        suggest = v; continue;
                    }
                    n = Math.Round(n, 3);
                    if (n > max + 1e-9) {
                        UiKit.Error(this, "兑换数量不能超过本行数量 " + Fmt(max), "错误");
                        suggest = v; continue;
                    }
                    break;
                }
                // Partial exchange splits like gifts. For example, 3 at 100 points each with 1
                // exchanged leaves 2 charged and inserts an exchange line of 1 worth 100 points.
                if (Math.Abs(n - max) > 1e-9) {
                    line.Qty = Math.Round(max - n, 3);
                    _cart.Insert(index + 1, new CartLine {
                        Barcode = line.Barcode, Name = line.Name, Price = line.Price, OrigPrice = line.OrigPrice,
                        MemberPrice = line.MemberPrice, Qty = n, IsWeight = line.IsWeight, SpecName = line.SpecName,
                        Addons = line.Addons == null ? null : new List<string>(line.Addons), IsCombo = line.IsCombo,
                        IsExchange = true, ExchangeSplit = true, ExchangePoints = per,
                        UnitName = line.UnitName, UnitFactor = line.UnitFactor,
                    });
                }
            }
            if (Math.Abs(n - max) <= 1e-9) {
                line.IsExchange = true;
                line.ExchangePoints = per;
            }
            double needPts = ExchangeNeedPoints();
            RenderCart();
            // The shortage warning only appears when the member row was loaded; the exchange is
            // marked either way.
            bool lack = _hasMemberInfo && needPts > _memberPoints + 1e-9;
            _status.ForeColor = lack ? UiKit.Warning : UiKit.TextSub;
            _status.Text = "已标记积分兑换 " + Fmt(n) + " 件（" + Fmt(per * n) + " 分）：" + line.Name
                + (lack ? "　积分不够（现有 " + Fmt(_memberPoints) + "）" : "");
        }

        // 本单积分兑换行合计所需积分
        private double ExchangeNeedPoints() {
            double need = 0;
            foreach (CartLine l in _cart)
                if (l.IsExchange) need += Math.Round(l.ExchangePoints * l.Qty, 2);
            return Math.Round(need, 2);
        }

        // 查这件商品的积分兑换规则：1 件值多少分（0 或查询出错都不放行）
        private bool TryExchangePoints(string barcode, out double points) {
            points = 0;
            if (string.IsNullOrEmpty(barcode)) return false;
            try {
                ApiResult r = _api.Get("/api/member/exchange-list");
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return false; }
                var arr = r.Data as JArray;
                if (arr != null) {
                    foreach (JToken t in arr) {
                        if (barcode.Equals(Str(t["barcode"]), StringComparison.Ordinal)) {
                            points = Num(t["points"]);
                            break;
                        }
                    }
                }
            } catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); return false; }
            if (points <= 0) {
                UiKit.Error(this, "该商品未配置积分兑换规则（会员管理 → 兑换规则里添加）", "错误");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The dialog can delete the line or change quantity and price. Only a quantity increase is
        /// stock-checked, in base units. For example, going from 2 to 5 with factor 1 checks 3
        /// more. If blocked, nothing changes.
        /// </summary>
        private void EditCartLine(int index) {
            if (index < 0 || index >= _cart.Count) return;
            CartLine line = _cart[index];
            using (var dlg = new CartEditDialog(line)) {
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    if (dlg.Deleted) _cart.RemoveAt(index);
                    else {
                        // 数量增加时先做库存预检
                        double inc = Math.Round(dlg.Qty - line.Qty, 3);
                        if (inc > 1e-9) {
                            JObject cached;
                            _cache.TryGetValue(line.Barcode, out cached);
                            if (BlockStockShortage(cached, line.Barcode, Math.Round(inc * line.UnitFactor, 3))) return;
                        }
                        line.Qty = dlg.Qty;
                        if (!line.IsGift && !line.IsExchange) line.Price = dlg.Price; // 赠品/兑换行价格固定为 0
                    }
                    RenderCart();
                }
            }
        }

        private void ClearCart(bool ask, bool sayCleared = false) {
            // An already empty cart returns at once, so the member binding stays when there is
            // nothing to clear.
            if (_cart.Count == 0) return;
            if (ask && !UiKit.Confirm(this, "确定清空购物车？", "确认")) return;
            // Clearing also unbinds the member, drops the discount and forces the rounding
            // settings to be read again.
            _cart.Clear();
            _memberPhone = null;
            _memberText = null;
            _memberName = null;
            _memberBalance = 0;
            _memberPoints = 0;
            _hasMemberInfo = false;
            _memberUseMemberPrice = false;
            _memberCatDiscount = 100;
            _unbindHover = false;
            _memberCard.Invalidate();
            _discount = 0;
            _roundModeLoaded = false;
            RenderCart();
            _status.ForeColor = UiKit.TextSub;
            _status.Text = sayCleared ? "购物车已清空" : "";
        }

        // ---------- 会员 ----------
        // 选会员：先按手机号/尾号查，找到 → 会员信息弹窗（可绑定）；没找到且是完整手机号 → 提示新增，
        // 保存后再查一次；不完整 → 提示未找到。绑定成功后购物车按会员分类改价重算。
        private void PickMember() {
            // Kept as the F3 and button entry point; it only forwards to PickMemberQuery.
            PickMemberQuery();
        }

        /// <summary>
        /// Without BACK_MEMBER only an exact lookup by full phone is allowed. With it, a fuzzy list
        /// search runs: no match offers creation for a full phone, one match opens its info,
        /// several open a pick list.
        /// </summary>
        private void PickMemberQuery() {
            bool hasBound = _memberPhone != null;
            string hint = hasBound ? "当前已选会员 " + _memberPhone + "，输入新手机号或尾号即可更换" : "请输入手机号或尾号（支持模糊查询）";
            string phone = NumPadDialog.Show(this, hasBound ? "重新选择会员" : "选择会员", "", false, hint, false, false, true);
            if (phone == null) return;
            phone = phone.Trim();
            if (phone.Length == 0) return;
            if (!_session.HasPermission("BACK_MEMBER")) {
                if (!IsFullPhone(phone)) { UiKit.Info(this, "请输入完整手机号（11 位）", "提示"); return; }
                QueryMemberOrCreate(phone);
                return;
            }
            try {
                ApiResult r = _api.Get("/api/member/list?keyword=" + Uri.EscapeDataString(phone));
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "查询会员失败", "错误"); return; }
                var list = new List<JObject>();
                var arr = r.Data as JArray;
                if (arr != null) {
                    foreach (JToken t in arr) {
                        var m = t as JObject;
                        if (m != null) list.Add(m);
                    }
                }
                if (list.Count == 0) {
                    if (IsFullPhone(phone)) AskCreateMember(phone);
                    else UiKit.Info(this, "未找到会员：" + phone, "提示");
                    return;
                }
                if (list.Count == 1) { ShowMemberInfo(Str(list[0]["phone"])); return; }
                using (var dlg = new MemberPickListDialog(list, phone)) {
                    if (dlg.ShowDialog(this) == DialogResult.OK && dlg.SelectedPhone != null) ShowMemberInfo(dlg.SelectedPhone);
                }
            } catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        /// <summary>
        /// True only for an 11-character string whose first character is '1' and whose remaining
        /// characters are ASCII digits.
        /// </summary>
        private static bool IsFullPhone(string s) {
            if (s == null || s.Length != 11 || s[0] != '1') return false;
            for (int i = 1; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
            return true;
        }

        // 按完整手机号查会员；不存在时提示新增
        private void QueryMemberOrCreate(string phone) {
            try {
                ApiResult r = _api.Get("/api/member/" + Uri.EscapeDataString(phone));
                if (!r.Ok) {
                    // The NOT_FOUND code is the only failure that offers to create a member; other
                    // failures show the server message.
                    if (r.Code == "NOT_FOUND") AskCreateMember(phone);
                    else UiKit.Error(this, r.Message.Length > 0 ? r.Message : "查询会员失败", "错误");
                    return;
                }
                ShowMemberInfo(phone);
            } catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        // 会员信息弹窗：可绑定、充值、积分兑换、换会员；要求用该会员结账时，关窗后走余额自动结算
        private void ShowMemberInfo(string phone) {
            bool isBound = phone == _memberPhone; // 已绑定会员：显示绑定态
            bool checkout = false;
            using (var dlg = new MemberInfoDialog(_api, phone, isBound, _session.HasPermission("POS_MEMBER_RECHARGE"),
                _session.HasPermission("POS_POINTS_EXCHANGE"), _cart.Count > 0, m => BindMember(phone, m), () => {
                ReloadMemberCard(phone);
                LoadGoods(""); // 充值/兑换后刷新当前商品列表
            })) {
                dlg.ShowDialog(this);
                checkout = dlg.CheckoutRequested;
                if (dlg.SwitchRequested) PickMemberQuery(); // 重新选择 = 关掉当前会员弹窗后立刻回到选会员搜索框
            }
            if (checkout) PayBalanceAuto();
        }

        /// <summary>
        /// Creation needs POS_MEMBER_ADD. After saving, the phone from the dialog, which may differ
        /// from the one typed, is queried so its info dialog opens.
        /// </summary>
        private void AskCreateMember(string phone) {
            if (!_session.HasPermission("POS_MEMBER_ADD")) {
                UiKit.Info(this, "该会员未注册", "提示");
                return;
            }
            if (!UiKit.Confirm(this, "未找到会员：" + phone + "\r\n\r\n是否新增会员？", "确认")) return;
            string newPhone = phone;
            using (var dlg = new MemberEditDialog(_api, null, phone, "前台")) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (!string.IsNullOrEmpty(dlg.SavedPhone)) newPhone = dlg.SavedPhone;
            }
            QueryMemberOrCreate(newPhone);
        }

        // 绑定会员（会员信息弹窗里确认后回调）
        private void BindMember(string phone, JObject m) {
            _memberPhone = phone;
            ApplyMemberBenefit(m); // 分类 → 购物车按会员分类口径改价
            ApplyMemberFields(m);
            string catInfo = MemberBenefitText();
            _memberText = BuildMemberText(phone, m);
            _memberCard.Invalidate();
            RevertMemberPricing();
            ApplyMemberPricing();
            RenderCart();
            _status.Text = "已绑定会员，购物车按「" + catInfo + "」重算";
        }

        /// <summary>
        /// Reads name, balance and points with direct casts; the benefit text comes from fields set
        /// by ApplyMemberBenefit.
        /// </summary>
        private string BuildMemberText(string phone, JObject m) {
            return (string)m["name"] + " " + phone + " 余额 " + Fmt((double)m["balance"]) + " 积分 " + Fmt((double)m["points"]) + " · " + MemberBenefitText();
        }

        // 绑定会员后重读一次该会员实体（充值 / 积分兑换 / 消费后余额与积分都会变）
        private void ReloadMemberCard(string phone) {
            // Only refreshes the bound member's text and balance fields; the category benefit and
            // line prices are not re-applied here.
            if (phone != _memberPhone) return;
            try {
                ApiResult r = _api.Get("/api/member/" + Uri.EscapeDataString(phone));
                if (r.Ok) {
                    var obj = r.Data as JObject;
                    if (obj != null) {
                        _memberText = BuildMemberText(phone, obj);
                        ApplyMemberFields(obj);
                        _memberCard.Invalidate();
                    }
                }
            } catch (ApiClientException) { }
        }

        // 取消会员绑定：恢复原价
        private void UnbindMember() {
            _memberPhone = null;
            _memberText = null;
            _memberName = null;
            _memberBalance = 0;
            _memberPoints = 0;
            _hasMemberInfo = false;
            _memberUseMemberPrice = false;
            _memberCatDiscount = 100;
            _unbindHover = false;
            RevertMemberPricing();
            // 兑换标记绑会员才有意义——取消会员后兑换行恢复原价收费
            bool hadExch = false;
            foreach (CartLine l in _cart) {
                if (l.IsExchange) { l.IsExchange = false; l.ExchangeSplit = false; l.ExchangePoints = 0; hadExch = true; }
            }
            RenderCart();
            _memberCard.Invalidate();
            _status.Text = hadExch ? "已取消会员，积分兑换行恢复原价收费" : "已取消会员，购物车按原价重算";
        }

        /// <summary>
        /// A null member clears the name, balance and points and sets _hasMemberInfo to false.
        /// </summary>
        private void ApplyMemberFields(JObject m) {
            _memberName = m == null ? null : (string)m["name"];
            _memberBalance = m == null ? 0 : Num(m["balance"]);
            _memberPoints = m == null ? 0 : Num(m["points"]);
            _hasMemberInfo = m != null;
        }

        // 会员卡布局：头像 + 余额/积分 + 取消会员按钮；未选会员时显示操作引导
        private Rectangle MemberCardRect() {
            return new Rectangle(UiKit.Dpi(10), UiKit.Dpi(6), Math.Max(UiKit.Dpi(100), _memberCard.Width - UiKit.Dpi(20)),
                _memberCard.Height - UiKit.Dpi(12));
        }

        /// <summary>
        /// The cancel button's hit area: 84 × 28 px, 12 px in from the card's right edge.
        /// </summary>
        private Rectangle UnbindRect() {
            Rectangle r = MemberCardRect();
            return new Rectangle(r.Right - UiKit.Dpi(12) - UiKit.Dpi(84), r.Y + UiKit.Dpi(8), UiKit.Dpi(84), UiKit.Dpi(28));
        }

        /// <summary>
        /// Without a member it draws a prompt and a 选择会员 pill, and the whole card is clickable.
        /// With a member it draws an avatar from the first character of the name, the name and
        /// phone, chips for balance, points and benefit, and the cancel button.
        /// </summary>
        private void PaintMemberCard(Graphics g) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = MemberCardRect();
            bool bound = _memberPhone != null;
            using (var path = UiKit.RoundedRect(r, UiKit.Dpi(12)))
            using (var bg = new SolidBrush(bound ? UiKit.PrimaryLight : UiKit.Elevated)) {
                g.FillPath(bg, path);
                using (var pen = new Pen(bound ? UiKit.Primary : UiKit.BtnBorder, (bound ? 1.5f : 1f) * UiKit.DpiScale))
                    g.DrawPath(pen, path);
            }
            if (!bound) {
                // 未选会员：明确的操作引导
                TextRenderer.DrawText(g, "未选会员", UiKit.FontBold, new Point(r.X + UiKit.Dpi(16), r.Y + UiKit.Dpi(8)), UiKit.TextMain);
                TextRenderer.DrawText(g, "轻点选择 / 输入手机号查询", UiKit.FontSmall, new Point(r.X + UiKit.Dpi(16), r.Y + UiKit.Dpi(30)), UiKit.TextHint);
                var btn = new Rectangle(r.Right - UiKit.Dpi(12) - UiKit.Dpi(96), r.Y + UiKit.Dpi(14), UiKit.Dpi(96), UiKit.Dpi(30));
                using (var p = UiKit.RoundedRect(btn, UiKit.Dpi(15)))
                using (var b = new SolidBrush(UiKit.Primary)) g.FillPath(b, p);
                TextRenderer.DrawText(g, "选择会员 ›", UiKit.FontSmall, btn, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                return;
            }
            // 头像（会员姓名首字）+ 姓名 + 手机号
            var av = new Rectangle(r.X + UiKit.Dpi(12), r.Y + UiKit.Dpi(8), UiKit.Dpi(32), UiKit.Dpi(32));
            using (var b = new SolidBrush(UiKit.Primary)) g.FillEllipse(b, av);
            string avChar = string.IsNullOrEmpty(_memberName) ? "会" : _memberName.Substring(0, 1);
            TextRenderer.DrawText(g, avChar, UiKit.FontBold, av, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            int nx = av.Right + UiKit.Dpi(10);
            TextRenderer.DrawText(g, string.IsNullOrEmpty(_memberName) ? "会员" : _memberName, UiKit.FontBold,
                new Point(nx, r.Y + UiKit.Dpi(6)), UiKit.TextMain);
            TextRenderer.DrawText(g, _memberPhone, UiKit.FontSmall, new Point(nx, r.Y + UiKit.Dpi(24)), UiKit.TextSub);
            // 余额 / 积分 / 折扣 胶囊
            int cx = r.X + UiKit.Dpi(12);
            int cy = r.Y + UiKit.Dpi(40);
            // Balance and points show a dash until the member row has loaded.
            MemberChip(g, ref cx, cy, _hasMemberInfo ? "余额 ¥" + Fmt(_memberBalance) : "余额 —", UiKit.Primary, UiKit.CardBg);
            MemberChip(g, ref cx, cy, _hasMemberInfo ? "积分 " + Fmt(_memberPoints) : "积分 —", UiKit.Violet, UiKit.CardBg);
            MemberChip(g, ref cx, cy, MemberBenefitText(), UiKit.Success, UiKit.CardBg);
            // 取消会员按钮（右侧，悬浮高亮）
            Rectangle ub = UnbindRect();
            using (var p = UiKit.RoundedRect(ub, UiKit.Dpi(15)))
            using (var b = new SolidBrush(_unbindHover ? UiKit.Danger : UiKit.CardBg)) {
                g.FillPath(b, p);
                using (var pen = new Pen(UiKit.Danger)) g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, "取消会员", UiKit.FontSmall, ub, _unbindHover ? Color.White : UiKit.Danger,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Sizes the chip to its text plus 16 px and moves x past it with an 8 px gap, so
        /// successive calls lay out left to right.
        /// </summary>
        private static void MemberChip(Graphics g, ref int x, int y, string text, Color fg, Color bg) {
            Size sz = TextRenderer.MeasureText(text, UiKit.FontSmall);
            var rect = new Rectangle(x, y, sz.Width + UiKit.Dpi(16), UiKit.Dpi(20));
            using (var p = UiKit.RoundedRect(rect, UiKit.Dpi(10)))
            using (var b = new SolidBrush(bg)) {
                g.FillPath(b, p);
                using (var pen = new Pen(UiKit.Divider)) g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, text, UiKit.FontSmall, rect, fg,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            x = rect.Right + UiKit.Dpi(8);
        }

        /// <summary>
        /// With a member bound, the cancel button unbinds and a click anywhere else reopens the
        /// info dialog; with no member, any click starts the search.
        /// </summary>
        private void MemberCardClick(Point pt) {
            if (_memberPhone != null) {
                if (UnbindRect().Contains(pt)) UnbindMember();
                else ShowMemberInfo(_memberPhone); // 已选会员再点卡片上别处 → 打开会员信息弹窗（可查余额）
            }
            else PickMemberQuery();
        }

        private void MemberCardMouseMove(Point pt) {
            // Only repaints when the hover state actually changes.
            bool hit = _memberPhone != null && UnbindRect().Contains(pt);
            if (hit != _unbindHover) { _unbindHover = hit; _memberCard.Invalidate(); }
        }

        // 绑定会员的分类权益：是否用会员价、分类折扣（无效折扣按 100 即不打折）
        private void ApplyMemberBenefit(JObject m) {
            JToken um = m == null ? null : m["categoryUseMemberPrice"];
            _memberUseMemberPrice = um != null && um.Type == JTokenType.Boolean && (bool)um;
            _memberCatDiscount = m == null ? 100 : Num(m["categoryDiscount"]);
            if (_memberCatDiscount <= 0) _memberCatDiscount = 100;
        }

        /// <summary>
        /// Member price wins over a discount. For example, a discount of 88 shows as 88折, and 100
        /// or more shows 无折扣.
        /// </summary>
        private string MemberBenefitText() {
            if (_memberUseMemberPrice) return "会员价";
            if (_memberCatDiscount > 0 && _memberCatDiscount < 100) {
                return Fmt(_memberCatDiscount) + "折";
            }
            return "无折扣";
        }

        private void ApplyMemberPricing() {
            foreach (CartLine l in _cart) ApplyMemberPricingToLine(l);
        }

        // 单条：套餐、赠品不改价；只改仍为原价或会员价的行（手改过价的不动）
        private void ApplyMemberPricingToLine(CartLine l) {
            if (l.IsCombo) return;
            if (l.IsGift) return;
            bool memberPriceMode = Math.Abs(l.Price - l.OrigPrice) <= 1e-9
                || (l.MemberPrice > 0 && Math.Abs(l.Price - l.MemberPrice) <= 1e-9);
            if (!memberPriceMode) return;
            double target = MemberTargetPrice(l);
            if (target < 0) return;                 // 分类不享优惠 → 维持原价
            l.Price = target;
            // OrigPrice is left untouched, which lets RevertMemberPricing restore it.
            l.MemberPrice = target;                 // 原价留在 OrigPrice，取消会员时可恢复
        }

        // 会员分类定价：分类开启会员价 → 会员价；开启折扣 → 原价×折扣%；否则 -1（不改价）
        private double MemberTargetPrice(CartLine l) {
            if (_memberPhone == null) return -1;
            if (_memberUseMemberPrice) {
                JObject g;
                if (!_cache.TryGetValue(l.Barcode, out g)) return -1;
                double sale = Num(g["salePrice"]);
                double mp = Num(g["memberPrice"]);
                if (!string.IsNullOrEmpty(l.UnitName)) {
                    JObject unitRow = FindUnitRow(g, l.UnitName);
                    if (unitRow == null) return -1;
                    sale = UnitSalePrice(g, unitRow);
                    mp = UnitMemberPrice(g, unitRow);
                }
                if (mp <= 0) mp = sale;             // 没设会员价 = 按售价
                double price = Math.Round(l.OrigPrice - (sale - mp), 2);
                return price < 0 ? 0 : price;
            }
            if (_memberCatDiscount > 0 && _memberCatDiscount < 100) {
                return Math.Round(l.OrigPrice * _memberCatDiscount / 100.0, 2);
            }
            return -1;
        }

        /// <summary>
        /// Restores OrigPrice only on lines still charged at their member price and clears
        /// MemberPrice on every non-gift line; gift lines keep theirs.
        /// </summary>
        private void RevertMemberPricing() {
            foreach (CartLine l in _cart) {
                if (l.IsGift) continue; // 赠品不随会员优惠回滚
                if (l.MemberPrice > 0 && Math.Abs(l.Price - l.MemberPrice) <= 1e-9)
                    l.Price = l.OrigPrice;
                l.MemberPrice = 0;
            }
        }

        // ---------- 挂单 ----------
        // 取单按钮角标：当前挂单数
        private void RefreshHangCount() {
            try {
                ApiResult r = _api.Get("/api/sale/hangs");
                int n = r.Ok && r.Data is JArray ? ((JArray)r.Data).Count : 0;
                if (n != _hangCount) {
                    _hangCount = n;
                    _takeBtn.Badge = n > 0 ? (n > 99 ? "99+" : n.ToString()) : null;
                }
            } catch (ApiClientException) { }
        }

        /// <summary>
        /// Serializes each line, optional fields only when set, into a JSON string posted together
        /// with the bound member's phone. The cart, and with it the member, is cleared only after
        /// the server accepts the hold.
        /// </summary>
        private void HangCart() {
            if (_cart.Count == 0) {
                UiKit.Info(this, "购物车为空，无法挂单", "提示");
                return;
            }
            var lines = new JArray();
            foreach (CartLine l in _cart) {
                var ll = new JObject {
                    ["barcode"] = l.Barcode,
                    ["name"] = l.Name,
                    ["price"] = l.Price,
                    ["origPrice"] = l.OrigPrice,
                    ["qty"] = l.Qty,
                    ["isWeight"] = l.IsWeight,
                };
                if (l.SpecName != null) ll["specName"] = l.SpecName;
                if (l.Addons != null && l.Addons.Count > 0) {
                    var ar = new JArray(); foreach (string a in l.Addons) ar.Add(a); ll["addons"] = ar;
                }
                if (l.IsCombo) ll["isCombo"] = true;
                if (l.IsGift) ll["isGift"] = true;
                if (l.MemberPrice > 0) ll["memberPrice"] = l.MemberPrice;
                if (l.IsExchange) {
                    ll["isExchange"] = true;
                    ll["exchangePoints"] = l.ExchangePoints;
                    if (l.ExchangeSplit) ll["exchangeSplit"] = true;
                }
                if (l.UnitName != null) { ll["unitName"] = l.UnitName; ll["unitFactor"] = l.UnitFactor; }
                lines.Add(ll);
            }
            var req = new JObject { ["cartJson"] = lines.ToString(Newtonsoft.Json.Formatting.None) };
            if (_memberPhone != null) req["memberPhone"] = _memberPhone;
            try {
                ApiResult r = _api.Post("/api/sale/hang", req);
                if (!Check(r)) return;
                ClearCart(false, false);
                RefreshHangCount();
                UiKit.Info(this, "已挂单，可在「取单」中恢复", "提示");
            } catch (ApiClientException e) {
                UiKit.Error(this, e.Message, "错误");
            }
        }

        /// <summary>
        /// Loads held carts, rebuilds _cart from the picked entry's cartJson, then re-fetches the
        /// stored member to restore benefit and balance. Lines are re-priced for the current
        /// benefit, and the hold is deleted on the server; a failed delete is ignored.
        /// </summary>
        private void PickHang() {
            var list = new List<JObject>();
            try {
                ApiResult r = _api.Get("/api/sale/hangs");
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                var arr = r.Data as JArray;
                if (arr != null) foreach (JToken t in arr) list.Add((JObject)t);
            } catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); return; }
            if (list.Count == 0) { UiKit.Info(this, "没有挂单", "提示"); return; }

            using (var dlg = new HangPickDialog(list)) {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Picked == null) return;
                JObject h = dlg.Picked;
                _cart.Clear();
                string cj = (string)h["cartJson"];
                try {
                    foreach (JToken t in JArray.Parse(cj)) {
                        // Missing optional fields get defaults: origPrice falls back to price,
                        // unitFactor to 1, and flags to false.
                        var l = new CartLine {
                            Barcode = (string)t["barcode"],
                            Name = (string)t["name"],
                            Price = (double)t["price"],
                            OrigPrice = t["origPrice"] != null ? (double)t["origPrice"] : (double)t["price"],
                            Qty = (double)t["qty"],
                            IsWeight = t["isWeight"] != null && (bool)t["isWeight"],
                            SpecName = (string)t["specName"],
                            IsCombo = t["isCombo"] != null && (bool)t["isCombo"],
                            IsGift = t["isGift"] != null && (bool)t["isGift"],
                            MemberPrice = t["memberPrice"] != null && t["memberPrice"].Type != JTokenType.Null ? (double)t["memberPrice"] : 0,
                            IsExchange = t["isExchange"] != null && (bool)t["isExchange"],
                            ExchangePoints = t["exchangePoints"] != null && t["exchangePoints"].Type != JTokenType.Null ? (double)t["exchangePoints"] : 0,
                            ExchangeSplit = t["exchangeSplit"] != null && (bool)t["exchangeSplit"],
                            UnitName = (string)t["unitName"],
                            UnitFactor = t["unitFactor"] != null && t["unitFactor"].Type != JTokenType.Null ? (double)t["unitFactor"] : 1,
                        };
                        var ja = t["addons"] as JArray;
                        if (ja != null) {
                            l.Addons = new List<string>();
                            foreach (JToken a in ja) l.Addons.Add((string)a);
                        }
                        _cart.Add(l);
                    }
                } catch (Exception) {
                    UiKit.Error(this, "挂单数据损坏，无法恢复", "错误");
                    return;
                }
                // The member fields are reset before the lookup, so if it fails the phone stays
                // bound with no benefit and no loaded info.
                _memberPhone = (string)h["memberPhone"];
                _memberText = null;
                _memberName = null;
                _memberBalance = 0;
                _memberPoints = 0;
                _hasMemberInfo = false;
                _memberUseMemberPrice = false;
                _memberCatDiscount = 100;
                if (_memberPhone != null) {
                    try {
                        ApiResult mr = _api.Get("/api/member/" + Uri.EscapeDataString(_memberPhone));
                        if (mr.Ok) {
                            var m = (JObject)mr.Data;
                            ApplyMemberBenefit(m);
                            ApplyMemberFields(m);
                            _memberText = BuildMemberText(_memberPhone, m);
                        }
                    } catch (ApiClientException) { }
                }
                _memberCard.Invalidate();
                // Revert then apply, so prices saved at an earlier member rate return to original
                // before the current benefit is applied.
                RevertMemberPricing();
                ApplyMemberPricing();
                RenderCart();
                try { _api.Delete("/api/sale/hang/" + h["id"]); } catch (ApiClientException) { }
                RefreshHangCount();
            }
        }

        // ---------- 套餐 ----------
        private void PickCombo() {
            var combos = new List<JObject>();
            try {
                ApiResult r = _api.Get("/api/combo/list");
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "套餐加载失败", "错误"); return; }
                var arr = r.Data as JArray;
                if (arr != null) foreach (JToken t in arr) if ((int)t["enabled"] == 1) combos.Add((JObject)t);
            } catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); return; }
            if (combos.Count == 0) { UiKit.Info(this, "未配置套餐\r\n（商品管理 → 快餐 → 套餐 里添加）", "提示"); return; }

            using (var dlg = new ComboPickDialog(combos)) {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Picked == null) return;
                JObject c = dlg.Picked;
                string barcode = "COMBO:" + (long)c["id"];
                CartLine line = FindLine(barcode, null, null, null);
                if (line == null) {
                    line = new CartLine { Barcode = barcode, Name = (string)c["name"], IsCombo = true, Price = (double)c["price"], OrigPrice = (double)c["price"], Qty = 0 };
                    _cart.Add(line);
                }
                line.Qty = Math.Round(line.Qty + 1, 3);
                RenderCart();
            }
        }

        // 次卡核销弹窗
        private void OpenCards() {
            // Passes the bound phone, which is null when no member is selected.
            using (var dlg = new CardUseDialog(_api, _memberPhone)) dlg.ShowDialog(this);
        }

        // ---------- 合计 / 结算 ----------
        // 抹零/四舍五入方式（读运行时配置，切页或清空后重读）
        private string RoundMode() {
            // Reads round_mode and round_balance once and caches them; a failed read leaves the
            // flag false so the next call tries again, and the mode counts as "none" meanwhile.
            // round_balance only turns off when it is exactly "0".
            if (!_roundModeLoaded) {
                try {
                    ApiResult r = _api.Get("/api/config/runtime");
                    if (r.Ok) {
                        var jo = r.Data as JObject;
                        if (jo != null) {
                            _roundMode = RoundOff.Normalize(Str(jo["round_mode"]));
                            _roundBalanceOn = !"0".Equals(Str(jo["round_balance"]));
                            _roundModeLoaded = true;
                        }
                    }
                } catch (ApiClientException) { }
            }
            return _roundMode ?? "none";
        }

        /// <summary>
        /// The amount due is the cart total minus the discount, floored at 0, then passed through
        /// the rounding mode.
        /// </summary>
        private double Received() {
            double total = Math.Round(CartTotal() - _discount, 2);
            if (total < 0) total = 0;
            return RoundOff.Apply(RoundMode(), total);
        }

        // 改实收：不能大于合计；输入小于合计的差额记为折扣，等于默认实收则不打折
        private void SetReceived() {
            if (_cart.Count == 0) {
                UiKit.Info(this, "购物车为空", "提示");
                return;
            }
            double total = CartTotal();
            double raw = Received();
            double max = Math.Max(total, raw);
            string suggest = raw.ToString("0.##", CultureInfo.InvariantCulture);
            double v;
            while (true) {
                string input = NumPadDialog.Show(this, "实收金额", suggest, true,
                    Math.Abs(raw - total) < 0.005
                        ? "等于合计 " + Fmt(total) + " 即按合计收（不能大于合计）"
                        : "默认实收 " + Fmt(raw) + "（抹零后）；不能大于 " + Fmt(max));
                if (input == null) return;
                if (!double.TryParse(input.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) || v < 0) {
                    UiKit.Error(this, "实收金额格式错误", "错误");
                    suggest = input;
                    continue;
                }
                v = Math.Round(v, 2);
                if (v > max + 1e-9) {
                    UiKit.Error(this, "实收不能大于 " + Fmt(max), "错误");
                    suggest = input;
                    continue;
                }
                break;
            }
            // An entry equal to the current received amount changes nothing.
            if (Math.Abs(v - Received()) < 0.005) return;
            if (Math.Abs(v - raw) < 0.005) _discount = 0;
            else {
                _discount = Math.Round(total - v, 2);
                if (_discount < 1e-9) _discount = 0;
            }
            UpdateReceivedBtn();
            _totalLabel.Text = Fmt(Received());
            _status.Text = "实收已设为 ¥" + Received().ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A manual discount and rounding alone both show the amount in the danger color; otherwise
        /// the button reads 按合计.
        /// </summary>
        private void UpdateReceivedBtn() {
            double r = Received();
            bool differs = Math.Abs(r - Math.Round(CartTotal() - _discount, 2)) > 0.004;
            if (_discount > 0.005) {
                _receivedBtn.Text = "实收：¥" + r.ToString("F2", CultureInfo.InvariantCulture) + "（点击修改）";
                _receivedBtn.ForeColor = UiKit.Danger;
            } else if (differs) {
                _receivedBtn.Text = "实收：¥" + r.ToString("F2", CultureInfo.InvariantCulture) + "（抹零，点击修改）";
                _receivedBtn.ForeColor = UiKit.Danger;
            } else {
                _receivedBtn.Text = "实收：按合计（点击修改）";
                _receivedBtn.ForeColor = UiKit.TextMain;
            }
        }

        // 会员余额支付的应收：关闭会员抹零时按未抹零金额
        private double PayableForBalance() {
            RoundMode(); // 确保已读运行时设置
            double total = Math.Round(CartTotal() - _discount, 2);
            if (total < 0) total = 0;
            if (!_roundBalanceOn) return total;
            return Received(); // 按抹零后实收
        }

        // 余额够付则余额直接支付；不足则弹结账窗并预选「余额」补差价
        private void PayBalanceAuto() {
            if (_cart.Count == 0) { UiKit.Info(this, "购物车为空", "提示"); return; }
            if (_payingBusy) return; // 防快速连点双付
            if (_memberPhone != null) ReloadMemberCard(_memberPhone); // 余额以最新为准
            double payable = PayableForBalance();
            if (_memberBalance + 1e-6 >= payable) {
                if (!PayDirect("余额") && _lastSaleError != null
                    && _lastSaleError.IndexOf("余额不足", StringComparison.Ordinal) >= 0)
                    OpenCheckout("余额"); // 余额被并发消费时降级为弹窗
            } else {
                _status.Text = "余额 ¥" + Fmt(_memberBalance) + " 不足应收 ¥" + Fmt(payable) + "，请补差价";
                OpenCheckout("余额");
            }
        }

        private void OpenCheckout(string preselectMethod = null) {
            if (_cart.Count == 0) { UiKit.Info(this, "购物车为空", "提示"); return; }
            // Exchange lines need a member to deduct points from, so checkout refuses without one.
            if (_memberPhone == null && _cart.Exists(l => l.IsExchange)) {
                UiKit.Error(this, "本单有积分兑换商品，请先选择会员", "错误");
                return;
            }
            // The dialog gets the live cart list and the current discount; the cart is cleared
            // only when it returns OK.
            using (var dlg = new CheckoutDialog(_api, _cart, _memberPhone, _memberText, _foodMode, _discount, preselectMethod)) {
                if (dlg.ShowDialog(this) == DialogResult.OK) {
                    ClearCart(false, false);
                    LoadGoods("");
                }
            }
        }

        // 现金收款：输入实收后落单，提示找零
        private void QuickCash() {
            if (_cart.Count == 0) { UiKit.Info(this, "购物车为空", "提示"); return; }
            double payable = Received();
            if (_payingBusy) return;
            _payingBusy = true;
            try {
                double paid;
                if (!CashPayDialog.Ask(this, payable, out paid)) return;
                JObject sale = PostSale("现金");
                if (sale == null) return;
                double change = Math.Round(paid - payable, 2);
                string pickup = (string)sale["pickupNo"];
                UiKit.Info(this, "收款成功（现金）\r\n实收：¥" + paid.ToString("F2", CultureInfo.InvariantCulture)
                    + "\r\n找零：¥" + (change > 0.005 ? change : 0).ToString("F2", CultureInfo.InvariantCulture)
                    + "\r\n单号：" + (string)sale["orderNo"]
                    + (string.IsNullOrEmpty(pickup) ? "" : "\r\n取餐号：" + pickup), "结算成功");
                ClearCart(false, false);
                LoadGoods("");
            } finally { _payingBusy = false; }
        }

        // 支付行按钮：现金 / 拉卡拉扫码 / 余额（未选会员先选）/ 其余方式直接落单
        private void QuickPay(string method) {
            if (_cart.Count == 0) { UiKit.Info(this, "购物车为空", "提示"); return; }
            if ("现金".Equals(method)) { QuickCash(); return; }
            if ("拉卡拉".Equals(method)) { StartLakalaScanPay(); return; }
            if ("余额".Equals(method)) {
                if (_memberPhone == null) {
                    string before = _memberPhone;
                    PickMemberQuery();
                    if (_memberPhone != null && _memberPhone != before)
                        _status.Text = "已选会员，再点「余额」即按储值收款";
                    return;
                }
                if (_hasMemberInfo && _memberBalance + 1e-6 < Received()) {
                    OpenCheckout("余额");
                    return;
                }
            }
            PayDirect(method);
        }

        /// <summary>
        /// Needs a positive amount due, at least one cent, and a non-empty code typed or scanned,
        /// then hands off to the shared pay-code flow.
        /// </summary>
        private void StartLakalaScanPay() {
            if (_scanPaying) return;
            if (Received() < 0.0099) {
                UiKit.Info(this, "应收金额为 0，无法发起拉卡拉收款", "提示");
                return;
            }
            string code;
            using (var dlg = new TextInputDialog("拉卡拉收款", "请扫描或输入顾客付款码：", "", false, true)) {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                code = (dlg.Value ?? "").Trim();
            }
            if (code.Length == 0) {
                UiKit.Error(this, "付款码不能为空", "错误");
                return;
            }
            StartScanPay(code);
        }

        // 按指定方式直接落单；失败原因留在 _lastSaleError
        private bool PayDirect(string method) {
            if (_payingBusy) return false;
            _payingBusy = true;
            _lastSaleError = null;
            try {
                double payable = Received();
                JObject sale = PostSale(method);
                if (sale == null) return false;
                string pickup = (string)sale["pickupNo"];
                UiKit.Info(this, "收款成功（" + method + "）\r\n应收：¥" + payable.ToString("F2", CultureInfo.InvariantCulture)
                    + "\r\n单号：" + (string)sale["orderNo"]
                    + (string.IsNullOrEmpty(pickup) ? "" : "\r\n取餐号：" + pickup), "结算成功");
                ClearCart(false, false);
                LoadGoods("");
                return true;
            } finally { _payingBusy = false; }
        }

        /// <summary>
        /// Posts the cart with the current discount, member and method, and asks for a pickup
        /// number in food mode. Returns the sale object, or null after showing the error and
        /// storing it in _lastSaleError.
        /// </summary>
        private JObject PostSale(string method) {
            var body = new JObject { ["items"] = BuildCheckoutItems(), ["discount"] = _discount, ["payMethod"] = method };
            if (_memberPhone != null) body["memberPhone"] = _memberPhone;
            if (_foodMode) body["withPickup"] = true;
            Telvoro.Pos.Core.Http.LocalPrint.MarkSelf(body);
            try {
                ApiResult r = _api.Post("/api/sale/checkout", body);
                if (!r.Ok) {
                    _lastSaleError = r.Message.Length > 0 ? r.Message : "结算失败";
                    UiKit.Error(this, _lastSaleError, "错误");
                    return null;
                }
                var sale = (JObject)r.Data;
                Telvoro.Pos.Core.Http.LocalPrint.AfterSale(sale);
                return sale;
            } catch (ApiClientException e) {
                _lastSaleError = e.Message;
                UiKit.Error(this, e.Message, "错误");
                return null;
            }
        }

        // ---------- 结算支付行（最多 4 个支付方式，现金、余额排在前面） ----------
        private void BuildPayRow() {
            List<string> all = CheckoutDialog.CollectPayMethods(_api);
            var ordered = new List<string>();
            foreach (string m in all) if ("现金".Equals(m)) ordered.Add(m);
            foreach (string m in all) if ("余额".Equals(m)) ordered.Add(m);
            foreach (string m in all) if (!"现金".Equals(m) && !"余额".Equals(m)) ordered.Add(m);
            int show = Math.Min(4, ordered.Count);
            for (int i = 0; i < show; i++) {
                string m = ordered[i];
                var btn = new PayCard { Text = m, Width = 96, Height = 44, Font = UiKit.F(11.5f, FontStyle.Bold), Accent = PayAccent(m) };
                btn.Click += (s, e) => QuickPay(m);
                _payRow.Controls.Add(btn);
            }
        }

        /// <summary>
        /// Picks one accent per method group: cash, balance, the four named online methods, and a
        /// shared default for the rest.
        /// </summary>
        private static Color PayAccent(string method) {
            switch (method) {
                case "现金": return Color.FromArgb(22, 163, 74);
                case "余额": return Color.FromArgb(245, 158, 11);
                case "拉卡拉": case "易宝": case "微信": case "支付宝": return Color.FromArgb(37, 99, 235);
                default: return Color.FromArgb(124, 58, 237);
            }
        }

        /// <summary>
        /// Splits the row evenly with 10 px gaps. For example, 376 px and four buttons gives (376 −
        /// 30) / 4 = 86 px each.
        /// </summary>
        private void LayoutPayRow() {
            int count = _payRow.Controls.Count;
            if (count == 0) return;
            int gap = UiKit.Dpi(10);
            int w = (_payRow.Width - gap * (count - 1)) / count;
            for (int i = 0; i < count; i++) _payRow.Controls[i].SetBounds(i * (w + gap), 0, w, _payRow.Height);
        }

        /// <summary>
        /// Invariant culture with up to two decimals, so 3.50 shows as 3.5 and 2.00 as 2.
        /// </summary>
        private static string Fmt(double v) {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The card starts hidden and shows only when the scale is enabled. The 150 ms timer drives
        /// TickScale for as long as the page exists.
        /// </summary>
        private void InitScaleCard(Control side) {
            _scaleCard = new Panel { Dock = DockStyle.Top, Height = 100, BackColor = UiKit.PrimaryLight, Visible = false };
            var cap = new Label {
                Text = "实时称重", Font = UiKit.F(12, FontStyle.Bold), ForeColor = UiKit.Primary,
                BackColor = Color.Transparent, AutoSize = true, Location = new Point(22, 22),
            };
            _scaleState = new Label {
                AutoSize = false, Size = new Size(156, 18), AutoEllipsis = true,
                Font = UiKit.F(9), ForeColor = UiKit.TextSub, BackColor = Color.Transparent,
                Location = new Point(22, 60), Text = "等待读数…",
            };
            _scaleBig = new Label {
                Dock = DockStyle.Right, Width = 244, TextAlign = ContentAlignment.MiddleRight,
                Font = UiKit.F(30f, FontStyle.Bold), ForeColor = UiKit.Primary, BackColor = Color.Transparent,
                Text = "-- kg",
            };
            var topBar = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = UiKit.Primary };
            _scaleCard.Controls.Add(_scaleBig);
            _scaleCard.Controls.Add(cap);
            _scaleCard.Controls.Add(_scaleState);
            _scaleCard.Controls.Add(topBar);
            side.Controls.Add(_scaleCard);
            _scaleTip.SetToolTip(_scaleCard, "通讯秤实时重量：读数稳定后扫码/点选称重商品自动带重入车");
            _scaleTimer = new Timer { Interval = 150 };
            _scaleTimer.Tick += (s, e) => TickScale();
            _scaleTimer.Start();
        }

        // 读通讯秤配置 → 与上次生效的配置比对，变了才重开串口；未启用 → 卡片不显示
        private void ReloadScaleConfig() {
            if (_scaleCfgLoading) return;
            _scaleCfgLoading = true;
            try {
                ApiResult r = _api.Get("/api/settings/scale");
                var d = r.Ok ? r.Data as JObject : null;
                // A failed settings read returns early and keeps the current port and state.
                if (d == null) return; // 读配置失败就保持当前状态（下次切页再试）
                string enStr = Str(d["enabled"]);
                bool enabled = enStr == "1" || "true".Equals(enStr, StringComparison.OrdinalIgnoreCase);
                string port = Str(d["port"]).Trim();
                int baud = (int)Num(d["baud"]);
                if (baud <= 0) baud = 9600;
                _scaleEnabled = enabled;
                string sig = (enabled ? "1" : "0") + "|" + port + "|" + baud;
                if (sig != _scaleCfgSig) {
                    _scaleCfgSig = sig;
                    StopScale();
                    _scaleOpenError = null;
                    if (enabled && port.Length > 0) {
                        try {
                            var s = new SerialScale();
                            s.Start(port, baud);
                            _scale = s;
                        } catch (Exception ex) {
                            _scaleOpenError = ex.Message;
                        }
                    }
                }
                TickScale();
            } catch (Exception) { // 读配置失败不关串口
            } finally { _scaleCfgLoading = false; }
        }

        /// <summary>
        /// Refreshes the weight card from the latest reading. A new reading within 2 g of the
        /// previous one raises the stability count, and any other reading resets it. The card shows
        /// stable at a count of 2, that is three close readings in a row, for example 1.204, 1.205,
        /// 1.205.
        /// </summary>
        private void TickScale() {
            if (_scaleCard == null) return;
            SerialScale s = _scale;
            if (!_scaleEnabled) {
                if (_scaleCard.Visible) _scaleCard.Visible = false;
                return;
            }
            _scaleCard.Visible = true;
            // A closed or missing port shows 未连接 and the open error, flattened to one line, in the
            // state label and its tooltip.
            if (s == null || !s.IsOpen) {
                SetScaleBig("未连接", UiKit.Danger);
                string msg = string.IsNullOrEmpty(_scaleOpenError) ? "串口未打开" : _scaleOpenError;
                msg = msg.Replace("\r", " ").Replace("\n", " ");
                _scaleState.Text = msg;
                _scaleState.ForeColor = UiKit.Danger;
                if (_scaleTipText != msg) { _scaleTipText = msg; _scaleTip.SetToolTip(_scaleState, msg); }
                return;
            }
            // 每拍比较新读数：与上次相差不到 2g 累计稳定度，否则归零；两拍以上算稳定
            long rid = s.ReadingId;
            double rw = s.LastWeight;
            if (rid != _scaleLastId && !double.IsNaN(rw)) {
                if (!double.IsNaN(_scaleLast) && Math.Abs(rw - _scaleLast) < 0.002)
                    _scaleStable = Math.Min(_scaleStable + 1, 5);
                else _scaleStable = 0;
                _scaleLast = rw;
                _scaleLastId = rid;
            }
            if (double.IsNaN(rw)) {
                SetScaleBig("-- kg", UiKit.TextHint);
                if (_scaleState.Text != "等待读数…") {
                    _scaleState.Text = "等待读数…";
                    _scaleState.ForeColor = UiKit.TextSub;
                }
            } else {
                SetScaleBig(rw.ToString("0.000", CultureInfo.InvariantCulture) + " kg", UiKit.Primary);
                bool stable = _scaleStable >= 2;
                string st = stable ? "读数稳定，可扫码加购" : "称重中…";
                if (_scaleState.Text != st) {
                    _scaleState.Text = st;
                    _scaleState.ForeColor = stable ? UiKit.Success : UiKit.TextSub;
                }
            }
            // Clears the error tooltip once the scale reads normally; the cached text avoids
            // resetting it on every tick.
            if (_scaleTipText != "") { _scaleTipText = ""; _scaleTip.SetToolTip(_scaleState, ""); }
        }

        /// <summary>
        /// Only assigns text and color when they differ, so the 150 ms ticks do not cause needless
        /// repaints.
        /// </summary>
        private void SetScaleBig(string text, Color color) {
            if (_scaleBig.Text != text) _scaleBig.Text = text;
            if (_scaleBig.ForeColor != color) _scaleBig.ForeColor = color;
        }

        // 称重商品加入时取当前重量：相邻两次读数相同即返回；约 2.4 秒内没稳定住就返回最后读数
        public double ReadScaleWeight() {
            SerialScale s = _scale;
            if (s == null || !s.IsOpen) return double.NaN;
            double w = double.NaN;
            long seenId = -1;
            int stable = 0;
            var oldCursor = Cursor;
            Cursor = Cursors.WaitCursor;
            try {
                for (int i = 0; i < 20; i++) {
                    long id = s.ReadingId;
                    double now = s.LastWeight;
                    if (id != seenId && !double.IsNaN(now)) {
                        if (!double.IsNaN(w) && Math.Abs(now - w) < 0.002) {
                            if (++stable >= 2) return now;
                        } else stable = 0;
                        w = now;
                        seenId = id;
                    }
                    System.Threading.Thread.Sleep(120);
                }
                return w;
            } finally { Cursor = oldCursor; }
        }

        /// <summary>
        /// The field is nulled before Dispose, so a tick running meanwhile sees no scale; dispose
        /// errors are swallowed.
        /// </summary>
        private void StopScale() {
            SerialScale old = _scale;
            _scale = null;
            if (old != null) {
                try { old.Dispose(); } catch (Exception) { }
            }
        }

        // 让出串口（供其它页面使用）；清空配置快照，下次 OnShowPage→ReloadScaleConfig 会重开
        public void SuspendScale() {
            // Clearing the signature makes the next ReloadScaleConfig reopen the port even if the
            // settings did not change.
            StopScale();
            _scaleCfgSig = null;
        }

        /// <summary>
        /// Stops the timer before closing the port, so no tick reads a disposed scale.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (_scaleTimer != null) { _scaleTimer.Stop(); _scaleTimer.Dispose(); _scaleTimer = null; }
                StopScale();
                _scaleTip.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---------- 付款码收款 ----------
        // 金额 = 当前抹零后应收；下单 → 查单 → 成功后用同一拉卡拉订单号落单。
        // 已收款但落单失败时只提供「重试落单」，避免顾客被重复扣款。
        private void StartScanPay(string payCode) {
            if (_scanPaying) return;
            if (_cart.Count == 0) { UiKit.Info(this, "购物车为空，请先扫码添加商品", "扫码收款"); _search.Focus(); return; }
            double payable = Received();
            if (payable < 0.0099) { UiKit.Info(this, "应收金额为 0，无法发起扫码收款", "扫码收款"); _search.Focus(); return; }
            if (!StockPrecheckPassed()) return; // 已弹窗提示，回到收银台
            JArray items = BuildCheckoutItems();
            string memberPhone = _memberPhone;
            double discount = _discount;
            bool withPickup = _foodMode;
            _scanPaying = true;
            try {
                using (var dlg = new PayStatusDialog(payable)) {
                    dlg.Shown += (s, e) => System.Threading.Tasks.Task.Run(() =>
                        ScanPayFlow(dlg, payCode, payable, items, memberPhone, discount, withPickup));
                    dlg.ShowDialog(this);
                }
            } finally {
                _scanPaying = false;
                _search.Focus();
            }
        }

        // 运行时配置「允许负库存出库」
        private bool NegativeStockAllowed() {
            try {
                ApiResult r = _api.Get("/api/config/runtime");
                if (r.Ok) {
                    var jo = r.Data as JObject;
                    if (jo != null && "1".Equals(Str(jo["allow_negative_stock"]))) return true;
                }
            } catch (ApiClientException) { }
            return false;
        }

        // 付款码收款前的库存预检：按条码汇总购物车数量（套餐展开成员），超出库存则提示并中止；
        // 允许负库存时不拦
        private bool StockPrecheckPassed() {
            if (NegativeStockAllowed()) return true;
            Dictionary<string, double> need = new Dictionary<string, double>();
            bool hasCombo = false;
            foreach (CartLine l in _cart) {
                if (l.IsCombo) { hasCombo = true; continue; }
                double cur;
                need[l.Barcode] = need.TryGetValue(l.Barcode, out cur) ? cur + l.Qty : l.Qty;
            }
            if (hasCombo) AddComboNeeds(need);
            foreach (KeyValuePair<string, double> kv in need) {
                JObject g = FetchGoods(kv.Key);
                if (g == null) continue; // 取不到就不拦，留后端兜
                JToken ms = g["manageStock"];
                if (ms != null && ms.Type != JTokenType.Null && !(bool)ms) continue;
                double stock = Num(g["stockQty"]);
                if (kv.Value > stock + 1e-9) {
                    string name = Str(g["name"]);
                    if (string.IsNullOrEmpty(name)) name = kv.Key;
                    UiKit.Info(this, "库存不足：「" + name + "」剩余 " + stock.ToString("0.##", CultureInfo.InvariantCulture)
                        + "（本单需 " + kv.Value.ToString("0.##", CultureInfo.InvariantCulture) + "）\r\n"
                        + "请先调整数量，或到「系统设置 → 收银设置」开启「允许负库存出库」后再收款。",
                        "扫码收款·库存预检");
                    _search.Focus();
                    return false;
                }
            }
            return true;
        }

        // 购物车中套餐展开后的成员商品需求，合并进 need
        private void AddComboNeeds(Dictionary<string, double> need) {
            try {
                ApiResult r = _api.Get("/api/combo/list");
                if (!r.Ok) return;
                JArray list = r.Data as JArray;
                if (list == null) return;
                foreach (CartLine l in _cart) {
                    long cid;
                    if (!l.IsCombo || l.Barcode == null || !l.Barcode.StartsWith("COMBO:", StringComparison.Ordinal)) continue;
                    // The id is the text after the six-character COMBO: prefix; lines whose id
                    // does not parse are skipped.
                    if (!long.TryParse(l.Barcode.Substring(6), NumberStyles.Integer, CultureInfo.InvariantCulture, out cid)) continue;
                    foreach (JObject c in list) {
                        JToken id = c["id"];
                        if (id == null || id.Type == JTokenType.Null || id.Value<long>() != cid) continue;
                        JArray items = c["items"] as JArray;
                        if (items == null) break;
                        foreach (JToken it in items) {
                            string barcode = Str(it["barcode"]);
                            if (string.IsNullOrEmpty(barcode)) continue;
                            double qty = Num(it["qty"]);
                            double cur;
                            need[barcode] = need.TryGetValue(barcode, out cur) ? cur + qty * l.Qty : qty * l.Qty;
                        }
                        break;
                    }
                }
            } catch (ApiClientException) { }
        }

        // 取商品实时库存（按条码查后端；查不到取本页缓存）
        private JObject FetchGoods(string barcode) {
            try {
                ApiResult r = _api.Get("/api/goods/" + Uri.EscapeDataString(barcode));
                if (r.Ok) {
                    JObject g = r.Data as JObject;
                    if (g != null) return g;
                }
            } catch (ApiClientException) { }
            JObject cached;
            _cache.TryGetValue(barcode, out cached);
            return cached;
        }

        // 付款码收款后台流程：下单 → 每 2 秒查单（最多 30 次）→ 成功后落单
        private void ScanPayFlow(PayStatusDialog dlg, string payCode, double payable, JArray items, string memberPhone, double discount, bool withPickup) {
            string lkOrderId = null;
            string failMsg = null;
            bool paid = false;
            try {
                dlg.SetPaying("支付中，请让顾客在付款码页面确认…");
                var body = new JObject { ["amount"] = payable, ["authCode"] = payCode, ["goodsName"] = "POS收银" };
                ApiResult r = _api.Post("/api/pay/lakala/authcode", body);
                if (!r.Ok) {
                    failMsg = r.Message.Length > 0 ? r.Message : "扫码收款失败";
                } else {
                    var data = r.Data as JObject;
                    lkOrderId = data == null ? null : (string)data["orderId"];
                    string status = data == null || data["status"] == null ? "" : ((string)data["status"]).Trim();
                    if (IsPaidStatus(status)) paid = true;
                    else if (IsClosedStatus(status))
                        failMsg = "扫码收款未成功（" + status + "），请让顾客刷新付款码后重试";
                    else if (string.IsNullOrEmpty(lkOrderId))
                        failMsg = "扫码收款未返回订单号，请稍后在拉卡拉后台核对收款记录";
                    else {
                        for (int i = 0; i < 30 && !paid && failMsg == null; i++) {
                            int sec = (i + 1) * 2;
                            dlg.SetPaying("等待顾客完成付款…（已 " + sec + " 秒）");
                            try {
                                System.Threading.Thread.Sleep(2000);
                                JObject qb = new JObject { ["orderId"] = lkOrderId };
                                ApiResult qr = _api.Post("/api/pay/lakala/query", qb);
                                if (!qr.Ok) continue;
                                var qd = qr.Data as JObject;
                                string qs = qd == null || qd["status"] == null ? "" : ((string)qd["status"]).Trim();
                                if (IsPaidStatus(qs)) paid = true;
                                else if (IsClosedStatus(qs))
                                    failMsg = "扫码收款未成功（" + qs + "），请让顾客刷新付款码后重试";
                            } catch (ApiClientException) { }
                        }
                        // A timeout keeps the pay order id in the message so the payment can be
                        // matched up later.
                        if (!paid && failMsg == null)
                            failMsg = "扫码收款结果超时未确认，如顾客已扣款请按订单号 " + lkOrderId + " 在拉卡拉后台核对";
                    }
                }
            } catch (ApiClientException ex) {
                failMsg = ex.Message;
            } catch (Exception ex) {
                failMsg = "扫码收款异常：" + ex.Message;
            }

            // Settling runs on the same pool thread; the dialog's Set methods are called from
            // here.
            if (paid) {
                dlg.SetSuccess("支付成功 ¥" + payable.ToString("F2", CultureInfo.InvariantCulture));
                SettleAfterScanPay(dlg, payable, items, memberPhone, discount, withPickup, lkOrderId);
            } else {
                dlg.SetFail(failMsg ?? "扫码收款失败");
            }
        }

        // 收款成功后按本单（带同一拉卡拉订单号）落单；成功则清空购物车并刷新商品
        private void SettleAfterScanPay(PayStatusDialog dlg, double payable, JArray items, string memberPhone, double discount, bool withPickup, string lkOrderId) {
            string pays = payable.ToString("F2", CultureInfo.InvariantCulture);
            try {
                var body = new JObject { ["items"] = items, ["discount"] = discount, ["payMethod"] = "拉卡拉" };
                if (memberPhone != null) body["memberPhone"] = memberPhone;
                if (withPickup) body["withPickup"] = true;
                if (!string.IsNullOrEmpty(lkOrderId)) body["lkOrderId"] = lkOrderId;
                Telvoro.Pos.Core.Http.LocalPrint.MarkSelf(body);
                ApiResult r = _api.Post("/api/sale/checkout", body);
                if (r.Ok) {
                    Telvoro.Pos.Core.Http.LocalPrint.AfterSale((JObject)r.Data);
                    string orderNo = (string)((JObject)r.Data)["orderNo"];
                    dlg.SetSuccess("支付成功，单号：" + orderNo);
                    Ui(() => { ClearCart(false); LoadGoods(""); });
                } else {
                    string failMsg = r.Message.Length > 0 ? r.Message : "落单失败";
                    Action retry = () => SettleAfterScanPay(dlg, payable, items, memberPhone, discount, withPickup, lkOrderId);
                    dlg.SetFailWithRetry("已收款 ¥" + pays + "，但落单失败：" + failMsg + "\r\n请勿重复收款；可点「重试落单」重新提交", retry);
                }
            } catch (ApiClientException ex) {
                Action retry = () => SettleAfterScanPay(dlg, payable, items, memberPhone, discount, withPickup, lkOrderId);
                dlg.SetFailWithRetry("已收款 ¥" + pays + "，但落单失败：" + ex.Message + "\r\n请勿重复收款；可点「重试落单」重新提交", retry);
            }
        }

        /// <summary>
        /// Queues the action on the UI thread when the handle exists; it is silently dropped
        /// otherwise, and exceptions from BeginInvoke are swallowed.
        /// </summary>
        private void Ui(Action action) {
            try {
                if (IsHandleCreated) BeginInvoke(action);
            } catch (Exception) { }
        }

        /// <summary>
        /// Sums line subtotals and rounds once to cents.
        /// </summary>
        private double CartTotal() {
            double t = 0;
            foreach (CartLine l in _cart) t += l.Subtotal;
            return Math.Round(t, 2);
        }

        // 落单明细（赠品/兑换行单价按 0）
        private JArray BuildCheckoutItems() {
            var items = new JArray();
            foreach (CartLine l in _cart) {
                var lo = new JObject { ["barcode"] = l.Barcode, ["price"] = (l.IsGift || l.IsExchange) ? 0.0 : l.Price, ["qty"] = l.Qty };
                if (l.IsGift) lo["gift"] = true;
                if (l.IsExchange) lo["exchange"] = true;
                if (!string.IsNullOrEmpty(l.UnitName)) lo["unitName"] = l.UnitName;
                if (!string.IsNullOrEmpty(l.SpecName)) lo["specName"] = l.SpecName;
                if (l.Addons != null && l.Addons.Count > 0) {
                    var arr = new JArray();
                    foreach (string a in l.Addons) arr.Add(a);
                    lo["addons"] = arr;
                }
                items.Add(lo);
            }
            return items;
        }

        /// <summary>
        /// Status strings are compared case-insensitively; only SUCCESS counts as paid, and FAIL,
        /// CLOSE, CLOSED and TIME_OUT end the polling as failed.
        /// </summary>
        private static bool IsPaidStatus(string status) { return "SUCCESS".Equals(status, StringComparison.OrdinalIgnoreCase); }

        private static bool IsClosedStatus(string status) {
            return "FAIL".Equals(status, StringComparison.OrdinalIgnoreCase)
                || "CLOSE".Equals(status, StringComparison.OrdinalIgnoreCase)
                || "CLOSED".Equals(status, StringComparison.OrdinalIgnoreCase)
                || "TIME_OUT".Equals(status, StringComparison.OrdinalIgnoreCase);
        }
    }
}
