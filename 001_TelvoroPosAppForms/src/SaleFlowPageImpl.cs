/*
 * Shows a store's sales orders for a date range, lets the keyword box narrow them on the client,
 * and offers detail, e-receipt, reprint and refund actions for the selected order. LoadFlow
 * fetches at most 200 orders from /api/sale/flow into _rows, and Render rebuilds the grid from
 * _rows, putting each row's JObject in its Tag. OnCellFormatting and the action handlers read
 * fields from that Tag rather than from the cell values. The toolbar re-lays itself out on every
 * width change into one, two or three rows, and the _laying flag stops the layout from re-entering
 * itself through the resize and paint events it triggers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Http;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 销售流水：查门店某时间段内的销售单，补打小票 / 退货入口。
    /// 时间段走 /api/sale/flow，关键字在本地过滤。
    /// </summary>
    public class SaleFlowPageImpl : PageBase
    {
        /// <summary>
        /// Holds every query and action control; LayoutToolbar sets its height to 56, 96 or 132
        /// design units, one for each row mode.
        /// </summary>
        private readonly Panel _toolbar;

        // 日期用 DateTimePicker（下拉日历），值按业务日期 yyyy-MM-dd 透传。
        private readonly DateTimePicker _from;
        private readonly DateTimePicker _to;
        /// <summary>
        /// Keyword text is applied only inside Render, but pressing Enter here reloads from the
        /// server rather than just re-filtering.
        /// </summary>
        private readonly TextBox _kw;
        private readonly Label _lFrom;
        private readonly Label _lTo;
        private readonly Label _lKw;

        /// <summary>
        /// These three quick-range buttons set both pickers and reload at once, through QuickRange.
        /// </summary>
        private readonly Button _qToday;
        private readonly Button _qYesterday;
        private readonly Button _qWeek;
        private readonly Button _query;
        private readonly Button _detail;
        private readonly Button _ereceipt;
        private readonly Button _reprint;
        private readonly Button _refund;
        private readonly Button _refundNoOrder;
        /// <summary>
        /// A one-unit divider between the reprint button and the refund buttons; PlaceActionGroup
        /// sizes and positions it only when a refund button is visible.
        /// </summary>
        private readonly Panel _sepActions = new Panel
        {
            BackColor = UiKit.Divider,
            Width = 1,
            Height = 26
        };

        /// <summary>
        /// Each grid row's Tag holds the source JObject, so formatting and the actions never parse
        /// cell text.
        /// </summary>
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        /// <summary>
        /// The last successful server response, unfiltered; Render always rebuilds from it, and
        /// Fail clears the grid without clearing it.
        /// </summary>
        private JArray _rows = new JArray();
        /// <summary>
        /// Set for the whole of LoadFlow so that a second trigger during a load returns at once.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True while LayoutToolbar runs; the size changes it makes raise SizeChanged and Paint,
        /// which would otherwise call the layout again from inside itself.
        /// </summary>
        private bool _laying;
        /// <summary>
        /// Starts at -1 so that the first Paint with any real width always runs a layout.
        /// </summary>
        private int _laidWidth = -1;

        // 列序：单号/时间/应收/优惠/实收/支付/会员/积分/收银员/状态
        private const int ColTime = 1;
        /// <summary>
        /// These indices must match the order of the AddCol calls in the constructor; columns 0, 6
        /// and 8 (order number, member, cashier) need no special formatting and so have no
        /// constant.
        /// </summary>
        private const int ColTotal = 2;
        private const int ColDiscount = 3;
        private const int ColPayable = 4;
        private const int ColPayMethod = 5;
        private const int ColPoints = 7;
        private const int ColStatus = 9;

        /// <summary>
        /// Builds the toolbar, status bar and grid and wires their events; the final LayoutToolbar
        /// may find a zero width and do nothing, leaving the real layout to the show hooks and
        /// resize events.
        /// </summary>
        public SaleFlowPageImpl(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            Text = "销售流水";

            // An invariant-culture date string that NewDateBox parses back with the same format,
            // so both pickers start on today.
            string today = DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            _toolbar = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = UiKit.CardBg };
            BottomLine(_toolbar);
            _lFrom = UiKit.Label("日期", UiKit.FontNormal, null);
            _lTo = UiKit.Label("至", UiKit.FontNormal, null);
            _lKw = UiKit.Label("单号/会员/收银员", UiKit.FontNormal, UiKit.TextSub);
            _from = NewDateBox(today);
            _to = NewDateBox(today);
            _qToday = UiKit.QuickButton("今天", 52, 30, UiKit.FontSmall);
            _qToday.Click += (s, e) => QuickRange(0, false);
            _qYesterday = UiKit.QuickButton("昨天", 52, 30, UiKit.FontSmall);
            _qYesterday.Click += (s, e) => QuickRange(-1, false);
            _qWeek = UiKit.QuickButton("近7天", 58, 30, UiKit.FontSmall);
            _qWeek.Click += (s, e) => QuickRange(0, true);
            _kw = UiKit.Input(170, "");
            // SuppressKeyPress keeps the Enter key from reaching the text box as input after it
            // has triggered the reload.
            _kw.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadFlow(); } };
            _query = UiKit.PrimaryButton("查询", 84, 32, null);
            _query.Click += (s, e) => LoadFlow();
            _detail = UiKit.Button("查看明细", 88, 32, null);
            _detail.Click += (s, e) => OpenDetail();
            _ereceipt = UiKit.Button("电子结账单", 100, 32, null);
            _ereceipt.Click += (s, e) => OpenEReceipt();
            _reprint = UiKit.Button("补打小票", 88, 32, null);
            _reprint.Click += (s, e) => Reprint();
            _refund = UiKit.DangerOutlineButton("退 货", 84, 32, null);
            _refund.Click += (s, e) => Refund();
            _refundNoOrder = UiKit.DangerOutlineButton("无单退货", 96, 32, null);
            _refundNoOrder.Click += (s, e) => RefundOrderless();
            // 退货 / 无单退货 / 补打小票 三键按权限收敛：无权限的按钮 + 分隔条一起收（详见 PlaceActionGroup）
            _reprint.Visible = _session.HasPermission("POS_REPRINT");
            _refund.Visible = _session.HasPermission("POS_REFUND");
            _refundNoOrder.Visible = _session.HasPermission("POS_REFUND");
            // The divider follows the refund buttons only, so hiding just the reprint button
            // leaves it in place.
            _sepActions.Visible = _refund.Visible || _refundNoOrder.Visible;
            _toolbar.Controls.AddRange(new Control[]
            {
                _lFrom, _from, _lTo, _to,
                _qToday, _qYesterday, _qWeek, _lKw, _kw, _query,
                _sepActions,
                _detail, _ereceipt, _reprint, _refund, _refundNoOrder
            });
            // 宽度变化重排；Paint 时宽度与上次布局不一致也重排
            _toolbar.SizeChanged += (s, e) => LayoutToolbar();
            // A fallback for width changes: Paint re-runs the layout only when the width differs
            // from the one last laid out and no layout is in progress.
            _toolbar.Paint += (s, e) => { if (!_laying && _toolbar.Width != _laidWidth) LayoutToolbar(); };

            Panel status = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = UiKit.CardBg };
            // A one-unit divider along the top edge of the status bar.
            status.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiKit.Divider });
            _status.Location = new Point(14, 6);
            status.Controls.Add(_status);

            _grid.Dock = DockStyle.Fill;
            UiKit.StyleGrid(_grid, "sale.orders", true);
            AddCol("单号", 150, false);
            // With a fixed width of 168 this column leaves automatic sizing, so its fill weight
            // does not set its width.
            AddCol("时间", 128, false, 168);
            AddCol("应收", 90, true);
            AddCol("优惠", 90, true);
            AddCol("实收", 90, true);
            AddCol("支付方式", 84, false);
            AddCol("会员", 110, false);
            AddCol("积分", 60, true);
            AddCol("收银员", 84, false);
            AddCol("状态", 70, false);
            // The three money columns are shown in bold; their text itself comes from
            // OnCellFormatting.
            _grid.Columns[ColTotal].DefaultCellStyle.Font = UiKit.FontBold;   // 应收、优惠、实收加粗
            _grid.Columns[ColDiscount].DefaultCellStyle.Font = UiKit.FontBold;
            _grid.Columns[ColPayable].DefaultCellStyle.Font = UiKit.FontBold;
            _grid.CellFormatting += OnCellFormatting;
            // A double-click on the header row (index -1) is ignored; any other double-click opens
            // the detail of the current selection.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenDetail(); };

            // The Fill grid is added before the Top and Bottom panels, so WinForms docks those
            // panels to their edges first and the grid takes the space that remains.
            Controls.Add(_grid);
            Controls.Add(status);
            Controls.Add(_toolbar);

            LayoutToolbar();
        }

        /// <summary>
        /// FillWeight sets each column's share of the width when the columns fill the grid; fixedW
        /// &gt; 0 switches one column to a fixed pixel width, and right aligns numeric columns.
        /// </summary>
        private void AddCol(string header, int weight, bool right, int fixedW = 0)
        {
            DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                FillWeight = weight
            };
            if (fixedW > 0)
            {
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                col.Width = fixedW;
            }
            if (right)
            {
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            _grid.Columns.Add(col);
        }

        // ---- Toolbar 自适应布局 -------------------------------------------
        //
        // 三态，由宽度选档：
        //   宽：   56px 一行 [日期][今天][昨天][近7天][单号][查询] ____ [操作组]
        //   窄：   96px 第一行 [日期][今天][昨天][近7天]   [操作组]
        //               第二行 [单号][查询]
        //   最窄：132px 第三行 [操作组]

        private static DateTimePicker NewDateBox(string today)
        {
            // If the passed string fails to parse, the picker falls back to DateTime.Today.
            DateTime d;
            if (!DateTime.TryParseExact(today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out d))
            {
                d = DateTime.Today;
            }
            // The starting width is the measured text plus 40 unscaled units; LayoutToolbar later
            // replaces it with DateBoxWidth, which scales that padding.
            return new DateTimePicker
            {
                Width = TextRenderer.MeasureText("2026-10-22", UiKit.FontNormal).Width + 40,
                Font = UiKit.FontNormal,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd",
                Value = d,
                BackColor = UiKit.CardBg,
                ForeColor = UiKit.TextMain
            };
        }

        private static void BottomLine(Panel p)
        {
            p.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiKit.Divider });
        }

        /// <summary>
        /// Chooses a mode from the client width: 0 if w &gt;= SingleLineNeed, 1 if w &gt;=
        /// TwoLineNeed, otherwise 2. Mode 0 can still fall back to mode 1 when the keyword box
        /// would be too narrow.
        /// </summary>
        private void LayoutToolbar()
        {
            if (_laying) return;
            int w = _toolbar.ClientSize.Width;
            // Before the panel has a width there is nothing to lay out; _laidWidth is left
            // unchanged so that a later Paint tries again.
            if (w <= 0) return;
            _laidWidth = w;
            _laying = true;
            try
            {
                int pad = UiKit.Dpi(14), u = UiKit.Dpi(8), gap = UiKit.Dpi(12);
                int rowH = UiKit.Dpi(32);
                int dateW = DateBoxWidth();
                _from.Width = dateW;
                _to.Width = dateW;
                // Controls are resized before the mode is chosen because SingleLineNeed,
                // TwoLineNeed and RightGroupWidth read their current widths.
                SetSize(_qToday, 52, 30); SetSize(_qYesterday, 52, 30); SetSize(_qWeek, 58, 30);
                SetSize(_query, 84, 32);
                SetSize(_detail, 88, 32); SetSize(_ereceipt, 100, 32); SetSize(_reprint, 88, 32); SetSize(_refund, 84, 32); SetSize(_refundNoOrder, 96, 32);

                int mode = w >= SingleLineNeed() ? 0 : (w >= TwoLineNeed() ? 1 : 2);
                if (mode == 0)
                {
                    // The action group is placed first because its left edge is the right limit
                    // for the keyword box.
                    int groupLeft = PlaceActionGroup(w, gap, rowH);
                    // Using gap (12) as the row top centers the 32-unit row in the 56-unit
                    // toolbar: 12 + 32 + 12 = 56.
                    int afterDates = PlaceDateRange(pad, gap, rowH);
                    afterDates = PlaceRow(new[] { _qToday, _qYesterday, _qWeek }, afterDates + UiKit.Dpi(8), gap, rowH);
                    int kwStart = afterDates + UiKit.Dpi(10);
                    // The room left between the quick buttons and the action group, after the
                    // label, the query button and the spacings. Example in design units: groupLeft
                    // 900, kwStart 500, label 110 and query 84 give 900-12-8-84-8-110-6-500 = 172,
                    // which is capped to 170.
                    int kwRoom = groupLeft - UiKit.Dpi(12) - u - _query.Width - u - _lKw.PreferredWidth
                                 - UiKit.Dpi(6) - kwStart;
                    // Below 120 units the box is too narrow, so the layout falls through to two
                    // rows.
                    if (kwRoom >= UiKit.Dpi(120))
                    {
                        PlaceKeyword(kwStart, gap, rowH, Math.Min(kwRoom, UiKit.Dpi(170)));
                        SetToolbarHeight(56);
                        return;
                    }
                    // 放不下 → 落到两行；不能在这里留着第一行重排，否则操作组会被单号输入框盖住
                    mode = 1;
                }

                // 多行：第一行 日期/快捷；第二行 关键字/查询；操作组两行时在第一行，三行时在第三行
                int right = PlaceDateRange(pad, gap, rowH);
                // In the multi-row modes, row one starts at y = gap and holds the dates and quick
                // buttons.
                PlaceRow(new[] { _qToday, _qYesterday, _qWeek }, right + UiKit.Dpi(8), gap, rowH);
                if (mode == 1) PlaceActionGroup(w, gap, rowH);

                // Row two starts at 12 + 32 + 8 = 52 design units; ending at 84 leaves 12 below it
                // in the 96 toolbar, and mode 2's third row runs from 92 to 124 inside 132.
                int y2 = gap + rowH + u;
                // The keyword box takes the full row width minus the label, the query button and
                // both paddings, but is never narrower than 120.
                int kwW = w - pad - _query.Width - u - _lKw.PreferredWidth - UiKit.Dpi(6) - pad;
                PlaceKeyword(pad, y2, rowH, Math.Max(kwW, UiKit.Dpi(120)));
                if (mode == 2)
                {
                    PlaceActionGroup(w, y2 + rowH + u, rowH);
                }
                SetToolbarHeight(mode == 1 ? 96 : 132);
            }
            finally
            {
                // The guard is cleared even if an exception is thrown, so later layouts are not
                // blocked for good.
                _laying = false;
            }
        }

        /// <summary>
        /// Assigns a size only when it differs, which avoids needless resize events during each
        /// layout pass.
        /// </summary>
        private static void SetSize(Control c, int designW, int designH)
        {
            int w = UiKit.Dpi(designW), h = UiKit.Dpi(designH);
            if (c.Width != w || c.Height != h) c.Size = new Size(w, h);
        }

        private static int DateBoxWidth()
        {
            // The width of a sample string in the date format, plus scaled room for the drop-down
            // button.
            return TextRenderer.MeasureText("2026-10-22", UiKit.FontNormal).Width + UiKit.Dpi(40);
        }

        /// <summary>
        /// Places the label, from-picker, "to" label and to-picker left to right, each centered
        /// vertically in the row, and returns the x just past the to-picker plus a 10-unit gap.
        /// </summary>
        private int PlaceDateRange(int x, int y, int rowH)
        {
            x = PlaceAt(_lFrom, x, y, rowH);
            _from.Location = new Point(x + UiKit.Dpi(6), y + (rowH - _from.Height) / 2);
            x = _from.Right + UiKit.Dpi(8);
            x = PlaceAt(_lTo, x, y, rowH);
            _to.Location = new Point(x + UiKit.Dpi(6), y + (rowH - _to.Height) / 2);
            return _to.Right + UiKit.Dpi(10);
        }

        private static int PlaceAt(Control c, int x, int y, int rowH)
        {
            // Centers the control vertically using (rowH - height) / 2, e.g. a 24-high control in
            // a 32 row sits 4 below y.
            c.Location = new Point(x, y + (rowH - c.Height) / 2);
            return c.Right;
        }

        /// <summary>
        /// Chains the label, 6 units, the box at the given width, 8 units, then the query button;
        /// the label is centered by its PreferredHeight.
        /// </summary>
        private void PlaceKeyword(int x, int y, int rowH, int kwW)
        {
            _lKw.Location = new Point(x, y + (rowH - _lKw.PreferredHeight) / 2);
            _kw.Location = new Point(_lKw.Right + UiKit.Dpi(6), y + (rowH - _kw.Height) / 2);
            _kw.Width = kwW;
            _query.Location = new Point(_kw.Right + UiKit.Dpi(8), y + (rowH - _query.Height) / 2);
        }

        /// <summary>
        /// Lays out the actions right to left starting 14 units from the right edge, skipping
        /// hidden buttons. It returns the left edge of the first visible one among detail, reprint,
        /// refund and no-order refund, or w if none is visible.
        /// </summary>
        private int PlaceActionGroup(int w, int y, int rowH)
        {
            int right = w - UiKit.Dpi(14);
            right = PlaceRight(_refundNoOrder, right, y, rowH);
            right = PlaceRight(_refund, right, y, rowH);
            if (_refund.Visible || _refundNoOrder.Visible)
            {
                // A 12-unit gap separates the refund buttons from the divider that precedes them.
                right -= UiKit.Dpi(12);
                _sepActions.Size = new Size(UiKit.Dpi(1), UiKit.Dpi(26));
                right -= _sepActions.Width;
                _sepActions.Location = new Point(right, y + UiKit.Dpi(6));
            }
            right = PlaceRight(_reprint, right, y, rowH);
            right = PlaceRight(_ereceipt, right, y, rowH);
            PlaceRight(_detail, right, y, rowH);
            if (_detail.Visible) return _detail.Left;
            if (_reprint.Visible) return _reprint.Left;
            if (_refund.Visible) return _refund.Left;
            if (_refundNoOrder.Visible) return _refundNoOrder.Left;
            return w;
        }

        /// <summary>
        /// Places the controls left to right, 6 units apart, centered in the row; the returned x
        /// includes the trailing gap.
        /// </summary>
        private static int PlaceRow(Control[] items, int x, int y, int rowH)
        {
            foreach (Control c in items)
            {
                c.Location = new Point(x, y + (rowH - c.Height) / 2);
                x += c.Width + UiKit.Dpi(6);
            }
            return x;
        }

        /// <summary>
        /// A hidden control leaves right unchanged; otherwise the control is right-aligned to it,
        /// and the new edge returned includes an 8-unit gap.
        /// </summary>
        private static int PlaceRight(Control c, int right, int y, int rowH)
        {
            if (!c.Visible) return right;
            right -= c.Width;
            c.Location = new Point(right, y + (rowH - c.Height) / 2);
            return right - UiKit.Dpi(8);
        }

        /// <summary>
        /// Changing the height re-docks the grid below; the SizeChanged this raises re-enters
        /// LayoutToolbar, which returns at once because _laying is still true.
        /// </summary>
        private void SetToolbarHeight(int design)
        {
            int h = UiKit.Dpi(design);
            if (_toolbar.Height != h) _toolbar.Height = h;
        }

        /// <summary>
        /// The same sums as the one-row placement, with the keyword box counted at 150 (between the
        /// 120 floor and the 170 cap) and 20 extra units so that small font-width differences do
        /// not flip the mode.
        /// </summary>
        private int SingleLineNeed()
        {
            return UiKit.Dpi(14)
                 + _lFrom.PreferredWidth + UiKit.Dpi(6) + _from.Width + UiKit.Dpi(8)
                 + _lTo.PreferredWidth + UiKit.Dpi(6) + _to.Width + UiKit.Dpi(10)
                 + _qToday.Width + UiKit.Dpi(6) + _qYesterday.Width + UiKit.Dpi(6) + _qWeek.Width
                 + UiKit.Dpi(10) + _lKw.PreferredWidth + UiKit.Dpi(6) + UiKit.Dpi(150) + UiKit.Dpi(8) + _query.Width
                 + UiKit.Dpi(12) + RightGroupWidth() + UiKit.Dpi(14)
                 + UiKit.Dpi(20);   // 宽度容差：浮动字体 1px 级差异不跳两行
        }

        /// <summary>
        /// Row one without the keyword section; if even that does not fit, mode 2 moves the action
        /// group to its own row.
        /// </summary>
        private int TwoLineNeed()
        {
            return UiKit.Dpi(14)
                 + _lFrom.PreferredWidth + UiKit.Dpi(6) + _from.Width + UiKit.Dpi(8)
                 + _lTo.PreferredWidth + UiKit.Dpi(6) + _to.Width + UiKit.Dpi(10)
                 + _qToday.Width + UiKit.Dpi(6) + _qYesterday.Width + UiKit.Dpi(6) + _qWeek.Width
                 + UiKit.Dpi(12) + RightGroupWidth() + UiKit.Dpi(14)
                 + UiKit.Dpi(20);   // 同上
        }

        /// <summary>
        /// Adds each visible action width plus 8; the e-receipt button is always counted, and the
        /// divider with its 12-unit gap counts when either refund button is visible.
        /// </summary>
        private int RightGroupWidth()
        {
            int u = UiKit.Dpi(8);
            int w = 0;
            if (_detail.Visible) w += _detail.Width + u;
            w += _ereceipt.Width + u;
            if (_reprint.Visible) w += _reprint.Width + u;
            if (_refund.Visible || _refundNoOrder.Visible) w += _sepActions.Width + UiKit.Dpi(12);
            if (_refund.Visible) w += _refund.Width + u;
            if (_refundNoOrder.Visible) w += _refundNoOrder.Width + u;
            return w;
        }

        /// <summary>
        /// Loads only when the grid is empty, so a result that was filtered to zero rows, or a
        /// failed load, also reloads on the next show.
        /// </summary>
        public override void OnShowPage()
        {
            LayoutToolbar();
            if (_grid.Rows.Count == 0) LoadFlow();
        }

        /// <summary>
        /// A second layout is queued with BeginInvoke so that it runs after the pending messages,
        /// once the date pickers report their real widths.
        /// </summary>
        public override void OnShownPage()
        {
            LayoutToolbar();
            // 再排一次：DateTimePicker 在 Handle 建立前宽度常起不来
            if (IsHandleCreated)
            {
                try { BeginInvoke(new Action(LayoutToolbar)); }
                catch (InvalidOperationException) { /* 窗口正在关闭 */ }
            }
        }

        /// <summary>
        /// Loads data ahead of display unless rows are already present.
        /// </summary>
        public override void OnPrewarm()
        {
            if (_grid.Rows.Count == 0) LoadFlow();
        }

        /// <summary>
        /// Example: "near 7 days" uses offset 0 and week, so the range runs from today-6 to today,
        /// seven days inclusive; "yesterday" uses -1 for both ends.
        /// </summary>
        private void QuickRange(int offsetDays, bool week)
        {
            DateTime day = DateTime.Today.AddDays(offsetDays);
            _to.Value = day;
            _from.Value = week ? day.AddDays(-6) : day;
            LoadFlow();
        }

        /// <summary>
        /// The invariant culture keeps the query dates in yyyy-MM-dd with Gregorian digits whatever
        /// the machine culture is.
        /// </summary>
        private static string FormatDate(DateTime day)
        {
            return day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Calls the API synchronously, with the picker dates and a limit of 200. On success it
        /// replaces _rows and re-renders; on a failed result or an ApiClientException it clears the
        /// grid and shows the error.
        /// </summary>
        private void LoadFlow()
        {
            if (_loading) return;
            _loading = true;
            _status.Text = "正在加载…";
            try
            {
                string path = "/api/sale/flow?from=" + Uri.EscapeDataString(FormatDate(_from.Value))
                          + "&to=" + Uri.EscapeDataString(FormatDate(_to.Value)) + "&limit=200";
                ApiResult ret = _api.Get(path);
                if (!ret.Ok)
                {
                    // An empty server message is replaced with a generic failure text.
                    Fail(ret.Message.Length > 0 ? ret.Message : "查询失败");
                    return;
                }
                // Data that is not a JSON array is treated as an empty result.
                _rows = ret.Data as JArray ?? new JArray();
                Render();
            }
            catch (ApiClientException e)
            {
                // Only ApiClientException is handled here; any other exception propagates, though
                // the finally block still resets _loading.
                Fail(e.Message);
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Clears only the grid; _rows keeps the previous response.
        /// </summary>
        private void Fail(string message)
        {
            _grid.Rows.Clear();
            _status.Text = "查询失败：" + message;
        }

        /// <summary>
        /// Cells receive raw values that OnCellFormatting turns into display text. The status line
        /// counts the matching rows and sums their payable amounts. Example: if 3 of 10 rows match
        /// the keyword, it reports 3 orders and notes that they were filtered from 10.
        /// </summary>
        private void Render()
        {
            string kw = _kw.Text.Trim();
            _grid.SuspendLayout();
            _grid.Rows.Clear();

            int count = 0;
            double sum = 0;
            foreach (JToken t in _rows)
            {
                JObject o = t as JObject;
                // Tokens that are not objects are skipped and never counted.
                if (o == null)
                {
                    continue;
                }
                if (kw.Length > 0 && !Match(o, kw))
                {
                    continue;
                }
                string status = Str(o["status"]);
                double payable = Num(o["payable"]);
                int idx = _grid.Rows.Add(
                    Str(o["orderNo"]),
                    Str(o["createTime"]),
                    Num(o["total"]),
                    Num(o["discount"]),
                    payable,
                    Str(o["payMethod"]),
                    Str(o["memberPhone"]),
                    Num(o["pointsEarned"]),
                    Str(o["operator"]),
                    string.IsNullOrEmpty(status) ? "完成" : status);
                _grid.Rows[idx].Tag = o;
                count++;
                sum += payable;
            }
            _grid.ResumeLayout();

            string text = "共 " + count + " 单 · 实收合计 " + MoneyF(sum);
            if (kw.Length > 0)
            {
                text += "（关键字过滤自 " + _rows.Count + " 单）";
            }
            // This check uses the unfiltered count, so reaching the server's 200 limit is reported
            // even when the keyword hides most rows.
            if (_rows.Count >= 200)
            {
                text += " · 已达单次上限 200 单，可缩小日期范围";
            }
            _status.Text = text;
        }

        /// <summary>
        /// A case-insensitive substring search over the order number, member phone and operator;
        /// for example, a partial phone number matches every order whose member phone contains it.
        /// </summary>
        private static bool Match(JObject o, string kw)
        {
            string[] fields = { Str(o["orderNo"]), Str(o["memberPhone"]), Str(o["operator"]) };
            foreach (string f in fields)
            {
                if (f.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        // ---- 单元格着色 ------------------------------------------------------

        private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // Skips header cells and stale row indices, for which there is no row to read.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.RowIndex >= _grid.Rows.Count)
            {
                return;
            }
            // Rows without a JObject Tag keep their default formatting.
            JObject o = _grid.Rows[e.RowIndex].Tag as JObject;
            if (o == null)
            {
                return;
            }

            if (e.ColumnIndex == ColTime)
            {
                // Display values come from the Tag, not from the cell, so the stored cell value is
                // never changed.
                e.Value = ReportPageImpl.ShortTime(Str(o["createTime"]));
            }
            else if (e.ColumnIndex == ColTotal || e.ColumnIndex == ColDiscount || e.ColumnIndex == ColPayable)
            {
                string key = e.ColumnIndex == ColTotal ? "total"
                           : e.ColumnIndex == ColDiscount ? "discount" : "payable";
                e.Value = MoneyF(Num(o[key]));
            }
            else if (e.ColumnIndex == ColPoints)
            {
                e.Value = ReportPageImpl.QtyFmt(Num(o["pointsEarned"]));
            }
            else if (e.ColumnIndex == ColPayMethod)
            {
                // 支付方式底色：现金 Success / 余额 Primary / 其他 PrimaryLight / 空 SurfaceAlt
                string pay = Str(o["payMethod"]);
                // Cash and balance payments get solid backgrounds with white text; the selection
                // colors are set the same so the tone stays visible on selected rows.
                bool strong = "现金".Equals(pay) || "余额".Equals(pay);
                Color tone = "现金".Equals(pay) ? UiKit.Success
                           : "余额".Equals(pay) ? UiKit.Primary
                           : (pay.Length > 0 ? UiKit.PrimaryLight : UiKit.SurfaceAlt);
                Color fore = strong ? Color.White : UiKit.TextMain;
                e.CellStyle.BackColor = tone;
                e.CellStyle.ForeColor = fore;
                e.CellStyle.SelectionBackColor = tone;
                e.CellStyle.SelectionForeColor = fore;
            }
            else if (e.ColumnIndex == ColStatus)
            {
                // 状态列：● 完成（绿）/ 已退货（橙）
                string status = Str(o["status"]);
                e.Value = "● " + (status.Length == 0 ? "完成" : status);
                // Only the exact returned status turns orange; any other status, including an
                // empty one, is green.
                e.CellStyle.ForeColor = "已退货".Equals(status) ? UiKit.Warning : UiKit.Success;
            }

            // This runs after the branches above, so on returned rows it also overrides the white
            // text set for the payment column, while its background color stays.
            if ("已退货".Equals(Str(o["status"])) && e.ColumnIndex != ColStatus)
            {
                e.CellStyle.ForeColor = UiKit.TextSub;
            }
        }

        // ---- 操作 ------------------------------------------------------------

        private string SelectedOrderNo()
        {
            // Shows a prompt and returns "" when nothing is selected; a Tag that is not a JObject
            // yields "" without a prompt.
            if (_grid.SelectedRows.Count == 0 || _grid.SelectedRows[0].Tag == null)
            {
                UiKit.Info(this, "请先选择一笔销售单。", "提示");
                return "";
            }
            JObject o = _grid.SelectedRows[0].Tag as JObject;
            return o != null ? Str(o["orderNo"]) : "";
        }

        private void OpenDetail()
        {
            string orderNo = SelectedOrderNo();
            if (orderNo.Length == 0)
            {
                return;
            }
            // The dialog is disposed when the using block ends, after ShowDialog returns.
            using (SaleDetailDialog dlg = new SaleDetailDialog(_api, orderNo))
            {
                dlg.ShowDialog(this);
            }
        }

        private void OpenEReceipt()
        {
            string orderNo = SelectedOrderNo();
            if (orderNo.Length == 0)
            {
                return;
            }
            using (EReceiptDialog dlg = new EReceiptDialog(_api, orderNo))
            {
                dlg.ShowDialog(this);
            }
        }

        private void Reprint()
        {
            string orderNo = SelectedOrderNo();
            if (orderNo.Length == 0)
            {
                return;
            }
            // The reprint runs only after the user confirms it.
            if (!UiKit.Confirm(this, "重打订单 " + orderNo + " 的小票？", "确认"))
            {
                return;
            }
            try
            {
                JObject body = new JObject { ["orderNo"] = orderNo };
                // The body goes through LocalPrint.MarkSelf before it is posted, and the response
                // data goes to LocalPrint.AfterSale only when the call succeeds.
                LocalPrint.MarkSelf(body);
                ApiResult ret = _api.Post("/api/sale/reprint", body);
                if (!ret.Ok)
                {
                    UiKit.Error(this, ret.Message.Length > 0 ? ret.Message : "补打失败", "错误");
                    return;
                }
                LocalPrint.AfterSale((JObject)ret.Data);
                UiKit.Info(this, "已发送打印，请留意小票机。", "提示");
            }
            catch (ApiClientException e)
            {
                UiKit.Error(this, e.Message, "错误");
            }
        }

        /// <summary>
        /// Refreshes the list only when the refund dialog closes with OK; a dialog that is already
        /// disposed is never shown.
        /// </summary>
        private void Refund()
        {
            string orderNo = SelectedOrderNo();
            if (orderNo.Length == 0)
            {
                return;
            }
            using (RefundDialog dlg = new RefundDialog(_api, orderNo))
            {
                if (!dlg.IsDisposed && dlg.ShowDialog(this) == DialogResult.OK)
                {
                    LoadFlow();
                }
            }
        }

        private void RefundOrderless()
        {
            // Needs no selection; it too refreshes only on OK.
            using (OrderlessRefundDialog dlg = new OrderlessRefundDialog(_api))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    LoadFlow();
                }
            }
        }

        // ---- 小工具 ----------------------------------------------------------

        internal static string MoneyF(double v)
        {
            // Always two decimals with a period and a ¥ prefix, e.g. 12.5 becomes ¥12.50.
            return "¥" + v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Trims the text and parses it invariantly, so " 3.5 " gives 3.5; null or unparsable text
        /// returns false with v = 0.
        /// </summary>
        internal static bool TryNum(string s, out double v)
        {
            v = 0;
            return s != null && double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float,
                                               System.Globalization.CultureInfo.InvariantCulture, out v);
        }

        internal static string Str(JToken t)
        {
            // Both a missing token and a JSON null become "", so callers can test Length without
            // null checks.
            return t == null || t.Type == JTokenType.Null ? "" : t.Value<string>();
        }

        internal static double Num(JToken t)
        {
            // Only JSON numbers are read; a numeric string such as "12" yields 0.
            if (t == null || (t.Type != JTokenType.Float && t.Type != JTokenType.Integer))
            {
                return 0;
            }
            return t.Value<double>();
        }
    }
}
