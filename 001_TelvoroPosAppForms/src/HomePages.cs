/*
 * Builds a dashboard page with today's sales figures, a daily revenue bar chart, a payment-method
 * donut and a sales ranking grid, all filled from one GET of /api/report/overview. RefreshData
 * sends the request on a thread-pool task and passes the result back through Ui (BeginInvoke) to
 * Apply, which runs on the UI thread. Apply sets the labels and grid directly and copies the trend
 * and payment rows into two lists. The two ChartCanvas panels read those lists only in their Paint
 * handlers, so Apply must invalidate them after each update. The _loading flag stops requests from
 * overlapping, and _hasData decides whether a loading message replaces an earlier timestamp.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    internal class HomePageImpl : PageBase
    {
        private static readonly Font FontMoneyMid = UiKit.F(13f, FontStyle.Bold);
        private static readonly Font FontChartLabel = UiKit.F(8.5f);

        /// <summary>
        /// The pie slices and their legend swatches both index this palette by row position, so
        /// each slice and its swatch get the same color.
        /// </summary>
        private static Color[] PieColors
        {
            get
            {
                return new Color[]
                {
                    UiKit.Primary, UiKit.Cyan, UiKit.Gold, UiKit.Violet,
                    UiKit.Success, UiKit.Danger, UiKit.Pink, UiKit.SlateGray,
                };
            }
        }

        /// <summary>
        /// Set in RefreshData and cleared in Apply. Both run on the UI thread, so a plain bool is
        /// enough to block a second request while one is in flight.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Becomes true after the first successful load. After that, refreshes keep the previous
        /// "updated at" text instead of showing the loading message.
        /// </summary>
        private bool _hasData;
        private readonly Panel _head = new Panel { BackColor = UiKit.Bg };
        private readonly Label _title = UiKit.Label("今日经营", UiKit.FontBold);
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly Button _refresh = UiKit.Button("刷新", 80, 30);
        private readonly Label _t1 = UiKit.Label("今日营业额（实收）", UiKit.FontBold);
        private readonly Label _v1 = UiKit.Label("¥0.00", UiKit.FontMoney);
        private readonly Label _s1 = UiKit.Label("优惠 ¥0.00", UiKit.FontSmall, UiKit.TextSub);
        private readonly Label _t2 = UiKit.Label("今日利润", UiKit.FontBold);
        private readonly Label _v2 = UiKit.Label("¥0.00", UiKit.FontMoney);
        private readonly Label _s2 = UiKit.Label("成本 ¥0.00", UiKit.FontSmall, UiKit.TextSub);
        private readonly Label _t3 = UiKit.Label("今日单数", UiKit.FontBold);
        private readonly Label _v3 = UiKit.Label("0", UiKit.FontMoney);
        private readonly Label _s3 = UiKit.Label("客单价 ¥0.00", UiKit.FontSmall, UiKit.TextSub);
        private readonly ChartCanvas _barCanvas = new ChartCanvas();
        private readonly ChartCanvas _pieCanvas = new ChartCanvas();
        private readonly DataGridView _rankGrid = new DataGridView();
        /// <summary>
        /// Key is the date label shown under each bar and value is that day's payable amount. Apply
        /// replaces the whole list and DrawBars reads it in order, treating the last entry as
        /// today.
        /// </summary>
        private readonly List<KeyValuePair<string, double>> _trend = new List<KeyValuePair<string, double>>();
        /// <summary>
        /// Holds only payment methods with a positive amount. DrawPie sorts and merges a copy of
        /// it, so the order stored here does not matter.
        /// </summary>
        private readonly List<KeyValuePair<string, double>> _payRows = new List<KeyValuePair<string, double>>();

        public HomePageImpl(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            Text = "数据概况";
            _head.Dock = DockStyle.Top;
            _head.Height = 42;
            _title.Location = new Point(4, 10);
            _refresh.Click += (s, e) => RefreshData();
            _head.Controls.AddRange(new Control[] { _title, _status, _refresh });
            // Recomputes the header layout on resize so the refresh button stays pinned to the
            // right edge.
            _head.SizeChanged += (s, e) => LayoutHead();

            // Three equal percentage columns. The cards go in the order revenue, order count,
            // profit, so _t3 sits in the middle column and _t2 on the right.
            TableLayoutPanel kpi = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 118,
                BackColor = UiKit.Bg,
                ColumnCount = 3,
                RowCount = 1,
            };
            kpi.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333332f));
            kpi.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333332f));
            kpi.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333332f));
            kpi.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            kpi.Controls.Add(StatCard(_t1, _v1, _s1, UiKit.Cyan), 0, 0);
            kpi.Controls.Add(StatCard(_t3, _v3, _s3, UiKit.Primary), 1, 0);
            kpi.Controls.Add(StatCard(_t2, _v2, _s2, UiKit.Warning), 2, 0);

            TableLayoutPanel charts = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 296,
                BackColor = UiKit.Bg,
                ColumnCount = 2,
                RowCount = 1,
            };
            charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            charts.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            charts.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            charts.Controls.Add(ChartCard("近7日营业额", _barCanvas), 0, 0);
            charts.Controls.Add(ChartCard("今日收款方式", _pieCanvas), 1, 0);
            // Both charts draw only from _trend and _payRows, so calling Invalidate is all it
            // takes to redraw them with new data.
            _barCanvas.Paint += (s, e) => DrawBars(e.Graphics, _barCanvas.ClientRectangle);
            _pieCanvas.Paint += (s, e) => DrawPie(e.Graphics, _pieCanvas.ClientRectangle);

            Panel rankCard = UiKit.Card();
            rankCard.Dock = DockStyle.Fill;
            rankCard.Padding = new Padding(14, 10, 14, 12);
            Label rankTitle = UiKit.Label("今日销售排行（按金额）", UiKit.FontBold);
            rankTitle.Dock = DockStyle.Top;
            UiKit.StyleGrid(_rankGrid, "home.rank", true);
            _rankGrid.Dock = DockStyle.Fill;
            _rankGrid.Columns.Add("rank", "名次");
            _rankGrid.Columns.Add("name", "品名");
            _rankGrid.Columns.Add("qty", "数量");
            _rankGrid.Columns.Add("amount", "金额");
            // The fill weights 10/60/14/16 add up to 100, so they act as percentage shares of the
            // grid width.
            _rankGrid.Columns["rank"].FillWeight = 10;
            _rankGrid.Columns["name"].FillWeight = 60;
            _rankGrid.Columns["qty"].FillWeight = 14;
            _rankGrid.Columns["amount"].FillWeight = 16;
            _rankGrid.Columns["qty"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _rankGrid.Columns["amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Docking is resolved from the last-added control first, so the title added after the
            // grid takes the top strip and the grid fills what remains.
            rankCard.Controls.Add(_rankGrid);
            rankCard.Controls.Add(rankTitle);

            // Added in reverse visual order for the same docking reason. The header docks first at
            // the top, then the KPI row and the charts below it, and the rank card fills the rest.
            Controls.Add(rankCard);
            Controls.Add(charts);
            Controls.Add(kpi);
            Controls.Add(_head);
        }

        private void LayoutHead()
        {
            // Places the refresh button 8 scaled units from the right edge. The status label is
            // right-aligned just left of the button but never starts before 220 scaled units, so
            // it cannot cover the title. For example, at scale 1 with a width of 800, a button of
            // 80 and a status of 100: the button x is 712 and the status x is max(220, 592) = 592.
            // The method is called again after each status change so the label's current width is
            // used.
            _refresh.Location = new Point(_head.ClientSize.Width - _refresh.Width - UiKit.Dpi(8), UiKit.Dpi(6));
            _status.Location = new Point(
                Math.Max(UiKit.Dpi(220), _head.ClientSize.Width - _refresh.Width - UiKit.Dpi(28) - _status.Width),
                UiKit.Dpi(15)
            );
        }

        private static Panel StatCard(Label title, Label value, Label sub, Color accent)
        {
            Panel card = UiKit.Card();
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(6, 4, 6, 6);
            card.Padding = new Padding(16, 10, 16, 10);
            value.ForeColor = UiKit.TextMain;
            // Paints a thin accent strip across the top edge of the card. It is skipped when the
            // card is too narrow for the strip to be visible.
            card.Paint += (s, e) =>
            {
                Rectangle bar = new Rectangle(0, 0, card.Width - 1, UiKit.Dpi(4));
                if (bar.Width > 2)
                {
                    using (SolidBrush brush = new SolidBrush(accent))
                    {
                        e.Graphics.FillRectangle(brush, bar);
                    }
                }
            };
            // Fixed offsets stack the title, the large value and the subtitle vertically inside
            // the card.
            title.Location = new Point(0, 4);
            value.Location = new Point(0, 28);
            sub.Location = new Point(2, 72);
            card.Controls.AddRange(new Control[] { title, value, sub });
            return card;
        }

        private static Panel ChartCard(string title, Control canvas)
        {
            Panel card = UiKit.Card();
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(6, 4, 6, 6);
            card.Padding = new Padding(14, 8, 14, 10);
            Label caption = UiKit.Label(title, UiKit.FontBold);
            caption.Dock = DockStyle.Top;
            canvas.Dock = DockStyle.Fill;
            // The canvas is added before the caption so the caption docks to the top first and the
            // canvas fills below it.
            card.Controls.Add(canvas);
            card.Controls.Add(caption);
            return card;
        }

        public override void OnShowPage()
        {
            // The data is reloaded every time the page is shown.
            RefreshData();
        }

        private void RefreshData()
        {
            // A click or page show that arrives while a request is running is dropped, not queued.
            if (_loading)
            {
                return;
            }
            _loading = true;
            _title.Text = "今日经营 · " + DateTime.Now.ToString("yyyy-MM-dd");
            // Only the first load shows a loading message. Later refreshes leave the previous
            // update time visible until the result arrives.
            if (!_hasData)
            {
                _status.Text = "加载中…";
            }
            LayoutHead();
            // Stays disabled until Apply runs, on both the success and the failure path.
            _refresh.Enabled = false;
            // The network call runs off the UI thread and touches only local variables. All
            // control updates go through Ui.
            System.Threading.Tasks.Task.Run(() =>
            {
                JObject data = null;
                string err = null;
                try
                {
                    ApiResult r = _api.Get("/api/report/overview");
                    if (r.Ok)
                    {
                        // If Data is not a JSON object, data stays null and err stays null, so
                        // Apply shows the empty-data message.
                        data = r.Data as JObject;
                    }
                    else
                    {
                        // Falls back to a generic failure text when the server message is empty.
                        err = r.Message.Length > 0 ? r.Message : "加载失败";
                    }
                }
                catch (ApiClientException ex)
                {
                    err = ex.Message;
                }
                // Apply is always queued with either data or an error, so the loading state is
                // reset after each request that completes through these paths.
                Ui(() => Apply(data, err));
            });
        }

        private void Apply(JObject data, string err)
        {
            // Cleared before the null check so that a failed load also re-enables refreshing.
            _loading = false;
            _refresh.Enabled = true;
            // On failure only the status text changes. The figures, grid and charts from the last
            // successful load stay on screen.
            if (data == null)
            {
                _status.Text = "加载失败：" + (err ?? "数据为空");
                LayoutHead();
                return;
            }
            _status.Text = "更新于 " + DateTime.Now.ToString("HH:mm:ss");
            _hasData = true;
            LayoutHead();

            double orders = Num(data["orders"]);
            double payable = Num(data["payable"]);
            double profit = Num(data["profit"]);
            double cost = Num(data["cost"]);
            double discount = Num(data["discount"]);
            double refundAmount = Num(data["refundAmount"]);
            double refundOrders = Num(data["refundOrders"]);
            double refundCost = Num(data["refundCost"]);
            // Refunds are taken out of revenue and profit, with the refunded cost added back.
            // Example: payable 1000, refundAmount 50, profit 300, refundCost 30, orders 20,
            // refundOrders 2 gives revenue 950, profit 300 − 50 + 30 = 280, a count of 22 and an
            // average of 950 / 22 = 43.18.
            double realAmount = payable - refundAmount;
            double txnCount = orders + refundOrders;
            double realProfit = profit - refundAmount + refundCost;
            _v1.Text = "¥" + realAmount.ToString("0.00");
            _v2.Text = "¥" + realProfit.ToString("0.00");
            // The cast to long drops any fractional part before display.
            _v3.Text = ((long)txnCount).ToString();
            _s1.Text = refundAmount > 0
                ? "优惠 ¥" + discount.ToString("0.00") + " · 退货 ¥" + refundAmount.ToString("0.00")
                : "优惠 ¥" + discount.ToString("0.00");
            _s2.Text = "成本 ¥" + cost.ToString("0.00");
            // Guards the average against division by zero when there are no transactions.
            _s3.Text = txnCount > 0
                ? "客单价 ¥" + (realAmount / txnCount).ToString("0.00")
                    + (refundOrders > 0 ? " · 退货 " + ((long)refundOrders).ToString() + " 单" : "")
                : "客单价 ¥0.00";

            _trend.Clear();
            JArray trend = data["trend"] as JArray;
            if (trend != null)
            {
                foreach (JToken t in trend)
                {
                    // A value of ten or more characters loses its first five, so a yyyy-MM-dd date
                    // becomes MM-dd. Shorter values are kept as they are, and a missing date
                    // becomes empty.
                    string d = (string)t["date"] ?? "";
                    _trend.Add(new KeyValuePair<string, double>(d.Length >= 10 ? d.Substring(5) : d, Num(t["payable"])));
                }
            }

            _payRows.Clear();
            JArray pay = data["payRows"] as JArray;
            if (pay != null)
            {
                foreach (JToken p in pay)
                {
                    double amt = Num(p["amount"]);
                    // Written as a negated comparison so that zero, negative and NaN amounts are
                    // all skipped.
                    if (!(amt > 0))
                    {
                        continue;
                    }
                    // A row with no method name is labelled "其他".
                    _payRows.Add(new KeyValuePair<string, double>((string)p["method"] ?? "其他", amt));
                }
            }

            _rankGrid.Rows.Clear();
            JArray ranks = data["topGoods"] as JArray;
            if (ranks != null)
            {
                int index = 0;
                // Rows are numbered from 1 in the order the server sends them. No sorting happens
                // here.
                foreach (JToken row in ranks)
                {
                    index++;
                    // The format 0.#### shows up to four decimals and drops trailing zeros, so a
                    // quantity of 2 shows as "2" and 1.5 as "1.5".
                    _rankGrid.Rows.Add(index, (string)row["name"] ?? "", Num(row["qty"]).ToString("0.####"),
                        "¥" + Num(row["amount"]).ToString("0.00"));
                }
            }
            _rankGrid.ClearSelection();
            // Clearing the current cell removes the focus highlight that the grid would otherwise
            // put on the first row.
            if (_rankGrid.Rows.Count > 0)
            {
                _rankGrid.CurrentCell = null;
            }

            _barCanvas.Invalidate();
            _pieCanvas.Invalidate();
        }

        private static double Num(JToken t)
        {
            return MemberPageImpl.Num(t);
        }

        private void Ui(Action action)
        {
            // BeginInvoke throws if the page has no window handle or has been disposed. The
            // exception is swallowed, so the result is simply discarded.
            try
            {
                BeginInvoke(action);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Plot margins leave room for the money labels on the left and the date labels below.
        /// Drawing stops silently when the canvas or the plot area is too small.
        /// </summary>
        private void DrawBars(Graphics g, Rectangle rect)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(UiKit.CardBg);
            if (rect.Width < UiKit.Dpi(140) || rect.Height < UiKit.Dpi(80))
            {
                return;
            }
            int left = UiKit.Dpi(56);
            int right = UiKit.Dpi(12);
            int top = UiKit.Dpi(18);
            int bottom = UiKit.Dpi(26);
            Rectangle plot = new Rectangle(left, top, rect.Width - left - right, rect.Height - top - bottom);
            if (plot.Width < UiKit.Dpi(80) || plot.Height < UiKit.Dpi(40))
            {
                return;
            }
            if (_trend.Count == 0)
            {
                DrawCenterText(g, rect, "暂无数据");
                return;
            }
            // Max starts at 0, so negative values never shrink the axis.
            double max = 0;
            foreach (KeyValuePair<string, double> kv in _trend)
            {
                max = Math.Max(max, kv.Value);
            }
            int ticks;
            // Example: max 1234 gives a step of 500 with 3 ticks, so the axis tops out at 1500
            // with gridlines at 0, 500, 1000 and 1500.
            double step = NiceStep(max, out ticks);
            double top2 = step * ticks;
            using (Pen grid = new Pen(UiKit.GridLine))
            using (Pen axis = new Pen(UiKit.Divider))
            using (SolidBrush subBrush = new SolidBrush(UiKit.TextSub))
            {
                // When every value is zero or below, only the baseline is drawn, with a message.
                if (top2 <= 0)
                {
                    g.DrawLine(axis, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
                    DrawCenterText(g, rect, "近7日暂无营业额");
                    return;
                }
                for (int i = 0; i <= ticks; i++)
                {
                    int y = plot.Bottom - (int)Math.Round(plot.Height * (double)i / ticks);
                    g.DrawLine(i == 0 ? axis : grid, plot.Left, y, plot.Right, y);
                    string label = MoneyShort(step * i);
                    SizeF size = g.MeasureString(label, FontChartLabel);
                    g.DrawString(label, FontChartLabel, subBrush,
                        plot.Left - UiKit.Dpi(6) - size.Width, y - size.Height / 2);
                }
                int n = _trend.Count;
                // Each day gets an equal slot, and the bar takes 52% of it, capped at 46 scaled
                // units. Example: plot width 420 and 7 days give a slot of 60, a bar of 31.2 and a
                // left offset of 14.4 inside the slot.
                float slot = (float)plot.Width / n;
                float barW = Math.Min(UiKit.Dpi(46), slot * 0.52f);
                using (SolidBrush pastBrush = new SolidBrush(UiKit.BarPast))
                using (SolidBrush todayBrush = new SolidBrush(UiKit.BrandLight))
                {
                    for (int i = 0; i < n; i++)
                    {
                        double v = _trend[i].Value;
                        bool today = i == n - 1;
                        // Heights are scaled to the rounded-up axis top, not to the raw maximum,
                        // so the tallest bar usually ends below the top gridline.
                        float h = (float)(v / top2 * plot.Height);
                        float x = plot.Left + slot * i + (slot - barW) / 2;
                        float y = plot.Bottom - h;
                        // Bars under one pixel are skipped. A negative value gives a negative
                        // height and is skipped too.
                        if (h >= 1)
                        {
                            // A brush is created only for today's bar. For past bars br is null,
                            // which using accepts, and the shared pastBrush is used.
                            using (SolidBrush br = today ? new SolidBrush(UiKit.Primary) : null)
                            {
                                if (today)
                                {
                                    g.FillRectangle(br, x, y, barW, h);
                                }
                                else
                                {
                                    g.FillRectangle(pastBrush, x, y, barW, h);
                                }
                            }
                        }
                        // Value labels appear only above positive bars and are centred on the bar.
                        string value = v > 0 ? MoneyShort(v) : "";
                        if (value.Length > 0)
                        {
                            SizeF size = g.MeasureString(value, FontChartLabel);
                            g.DrawString(value, FontChartLabel, today ? todayBrush : subBrush,
                                x + (barW - size.Width) / 2, y - size.Height - UiKit.Dpi(1));
                        }
                        string d = _trend[i].Key;
                        SizeF ds = g.MeasureString(d, FontChartLabel);
                        g.DrawString(d, FontChartLabel, today ? todayBrush : subBrush,
                            plot.Left + slot * i + (slot - ds.Width) / 2, plot.Bottom + UiKit.Dpi(6));
                    }
                }
            }
        }

        /// <summary>
        /// Splits max into about four steps, rounding each step up to 1, 2, 5 or 10 times a power
        /// of ten, then counts the ticks needed to reach max. The 1e-9 stops floating-point error
        /// from adding an extra tick: max 2000 gives a step of 500 and exactly 4 ticks. A max of
        /// zero or below returns 0 with one tick.
        /// </summary>
        private static double NiceStep(double max, out int ticks)
        {
            ticks = 1;
            if (max <= 0)
            {
                return 0;
            }
            double raw = max / 4;
            double p = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double m = raw / p;
            double nice = (m <= 1 ? 1 : m <= 2 ? 2 : m <= 5 ? 5 : 10) * p;
            ticks = Math.Max(1, (int)Math.Ceiling(max / nice - 1e-9));
            return nice;
        }

        /// <summary>
        /// Values of ten thousand or more are shown in units of 万 with one decimal, so 12345
        /// becomes "1.2万". Smaller values round to one decimal, so 850.25 becomes "850.3".
        /// </summary>
        private static string MoneyShort(double v)
        {
            return v >= 10000 ? (v / 10000).ToString("0.#") + "万" : v.ToString("0.#");
        }

        private void DrawPie(Graphics g, Rectangle rect)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(UiKit.CardBg);
            if (rect.Width < UiKit.Dpi(160) || rect.Height < UiKit.Dpi(100))
            {
                return;
            }
            double total = 0;
            foreach (KeyValuePair<string, double> kv in _payRows)
            {
                total += kv.Value;
            }
            if (total <= 0)
            {
                DrawCenterText(g, rect, "今日暂无收款数据");
                return;
            }
            // Sorting a copy keeps _payRows unchanged between repaints.
            List<KeyValuePair<string, double>> rows = new List<KeyValuePair<string, double>>(_payRows);
            rows.Sort((a, b) => b.Value.CompareTo(a.Value));
            // With more than five methods, the four largest are kept and the rest are summed into
            // one "其他" slice, so at most five slices are drawn. Example: 7 rows keep indices 0–3
            // and merge 4–6.
            if (rows.Count > 5)
            {
                double other = 0;
                for (int i = 4; i < rows.Count; i++)
                {
                    other += rows[i].Value;
                }
                rows.RemoveRange(4, rows.Count - 4);
                rows.Add(new KeyValuePair<string, double>("其他", other));
            }

            // Each legend item's width is its name plus its amount and percentage text, plus 36
            // scaled units for the swatch and the gaps.
            int rowH = UiKit.Dpi(24);
            List<int> widths = new List<int>();
            for (int i = 0; i < rows.Count; i++)
            {
                string name = rows[i].Key;
                string text = "¥" + rows[i].Value.ToString("0.00") + " · " + (rows[i].Value / total * 100).ToString("0.#") + "%";
                SizeF ns = g.MeasureString(name, FontChartLabel);
                SizeF vs = g.MeasureString(text, FontChartLabel);
                widths.Add((int)(ns.Width + vs.Width) + UiKit.Dpi(36));
            }
            // Wraps legend items greedily into lines that fit the canvas width minus a margin. An
            // item wider than the whole line still gets a line of its own, because the break
            // happens only when the current line is non-empty.
            List<List<int>> lines = new List<List<int>>();
            List<int> current = new List<int>();
            int currentW = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                int w = widths[i] + UiKit.Dpi(12);
                if (current.Count > 0 && currentW + w > rect.Width - UiKit.Dpi(12))
                {
                    lines.Add(current);
                    current = new List<int>();
                    currentW = 0;
                }
                current.Add(i);
                currentW += w;
            }
            if (current.Count > 0)
            {
                lines.Add(current);
            }

            // The pie takes the height left after the legend, capped at 72% of the width. Below 80
            // scaled units, only a "window too small" message is drawn.
            int legendH = lines.Count * rowH + UiKit.Dpi(4);
            int size = Math.Min(rect.Height - legendH - UiKit.Dpi(10), (int)(rect.Width * 0.72));
            if (size < UiKit.Dpi(80))
            {
                DrawCenterText(g, rect, "窗口过小");
                return;
            }
            Rectangle pie = new Rectangle((rect.Width - size) / 2, UiKit.Dpi(2), size, size);
            // In GDI+, angles run clockwise from the positive x axis, so −90 starts the first
            // slice at twelve o'clock. The border pen uses the card background color to draw gaps
            // between slices.
            float angle = -90;
            using (Pen border = new Pen(UiKit.CardBg, 1.6f * UiKit.DpiScale))
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    float sweep = (float)(rows[i].Value / total * 360);
                    using (SolidBrush brush = new SolidBrush(PieColors[i % PieColors.Length]))
                    {
                        g.FillPie(brush, pie, angle, sweep);
                    }
                    g.DrawPie(border, pie, angle, sweep);
                    angle += sweep;
                }
            }
            // Painting a centred circle of 56% of the diameter in the background color turns the
            // pie into a donut.
            int holeSize = (int)(size * 0.56);
            Rectangle hole = new Rectangle(pie.X + (size - holeSize) / 2, pie.Y + (size - holeSize) / 2, holeSize, holeSize);
            using (SolidBrush fill = new SolidBrush(UiKit.CardBg))
            {
                g.FillEllipse(fill, hole);
            }
            string hint = "今日实收";
            string sum = "¥" + total.ToString("0.00");
            SizeF hs = g.MeasureString(hint, FontChartLabel);
            SizeF ss = g.MeasureString(sum, FontMoneyMid);
            using (SolidBrush subBrush = new SolidBrush(UiKit.TextSub))
            using (SolidBrush mainBrush = new SolidBrush(UiKit.TextMain))
            {
                // The hint is drawn just above the hole's centre and the total just below it.
                g.DrawString(hint, FontChartLabel, subBrush, hole.X + (holeSize - hs.Width) / 2, hole.Y + holeSize / 2f - hs.Height - UiKit.Dpi(2));
                g.DrawString(sum, FontMoneyMid, mainBrush, hole.X + (holeSize - ss.Width) / 2, hole.Y + holeSize / 2f + UiKit.Dpi(1));
            }
            int legendY = pie.Bottom + UiKit.Dpi(6);
            foreach (List<int> line in lines)
            {
                int lineWidth = 0;
                foreach (int i in line)
                {
                    lineWidth += widths[i] + UiKit.Dpi(12);
                }
                // Each legend line is centred using the same item widths and spacing that the
                // wrapping step used.
                int x = (rect.Width - lineWidth) / 2;
                foreach (int i in line)
                {
                    using (SolidBrush colorBrush = new SolidBrush(PieColors[i % PieColors.Length]))
                    using (GraphicsPath swatch = UiKit.RoundedRect(new Rectangle(x, legendY + UiKit.Dpi(6), UiKit.Dpi(10), UiKit.Dpi(10)), UiKit.Dpi(3)))
                    {
                        g.FillPath(colorBrush, swatch);
                    }
                    string name = rows[i].Key;
                    string text = "¥" + rows[i].Value.ToString("0.00") + " · " + (rows[i].Value / total * 100).ToString("0.#") + "%";
                    using (SolidBrush mainBrush = new SolidBrush(UiKit.TextMain))
                    using (SolidBrush subBrush = new SolidBrush(UiKit.TextSub))
                    {
                        g.DrawString(name, FontChartLabel, mainBrush, x + UiKit.Dpi(16), legendY + UiKit.Dpi(4));
                        SizeF vs = g.MeasureString(text, FontChartLabel);
                        // The amount text is right-aligned to the item's right edge, 6 scaled
                        // units in.
                        g.DrawString(text, FontChartLabel, subBrush, x + widths[i] - UiKit.Dpi(6) - vs.Width, legendY + UiKit.Dpi(4));
                    }
                    x += widths[i] + UiKit.Dpi(12);
                }
                legendY += rowH;
            }
        }

        /// <summary>
        /// Centres text within rect using the normal font.
        /// </summary>
        private static void DrawCenterText(Graphics g, Rectangle rect, string text)
        {
            using (SolidBrush brush = new SolidBrush(UiKit.TextSub))
            {
                SizeF size = g.MeasureString(text, UiKit.FontNormal);
                g.DrawString(text, UiKit.FontNormal, brush,
                    rect.X + (rect.Width - size.Width) / 2, rect.Y + (rect.Height - size.Height) / 2);
            }
        }
    }

    /// <summary>
    /// Double buffering prevents flicker while the charts are redrawn. ResizeRedraw repaints the
    /// whole canvas on resize, so chart layouts computed from the client size stay correct.
    /// </summary>
    internal class ChartCanvas : Panel
    {
        public ChartCanvas()
        {
            BackColor = UiKit.CardBg;
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }
}
