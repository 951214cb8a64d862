/*
 * Three modal dialogs for the POS client. OrderlessRefundDialog builds a refund from scanned goods
 * and posts it without an original order. RefundPickDialog only lets the operator choose between
 * that path and refunding a known order; it returns the choice through OrderMode and OrderNo when
 * DialogResult is OK. ScaleTestDialog opens a serial scale and polls it on a UI timer to show the
 * weight and whether the reading has settled. The refund dialogs talk to the server only through
 * ApiClient. Failures arrive either as a result with Ok false or as an ApiClientException, and
 * both are shown in a label rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>无单退货：脱离原单，按商品直接退。POST /api/sale/refund/orderless。</summary>
    internal class OrderlessRefundDialog : Form
    {
        /// <summary>
        /// Used for the pay-method lookup, goods lookups and the final refund post.
        /// </summary>
        private readonly ApiClient _api;
        private readonly DataGridView _grid = new DataGridView();
        /// <summary>
        /// The refund lines, one JObject per distinct barcode holding barcode, name, price and qty.
        /// The grid is always redrawn from this list, so this list, not the grid, is the source of
        /// truth.
        /// </summary>
        private readonly List<JObject> _lines = new List<JObject>();
        /// <summary>
        /// _amount starts as the line total after each rebuild and can be lowered by hand before
        /// submitting.
        /// </summary>
        private readonly TextBox _bc, _qty, _amount, _member, _reason;
        private readonly ComboBox _pay;
        private readonly Label _sum, _err;
        private readonly Button _ok;
        public OrderlessRefundDialog(ApiClient api)
        {
            _api = api;
            Text = "无单退货";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(760, 600);
            BackColor = UiKit.Bg;

            var l1 = UiKit.Label("条码", UiKit.FontNormal);
            l1.Location = new Point(20, 20);
            _bc = UiKit.Input(180);
            _bc.Location = new Point(66, 15);
            // Enter in the barcode box adds the item, and suppressing the key stops the box from
            // beeping.
            _bc.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    AddItem();
                }
            };
            var l2 = UiKit.Label("数量", UiKit.FontNormal);
            l2.Location = new Point(262, 20);
            _qty = UiKit.Input(70, "1");
            _qty.Location = new Point(306, 15);
            var add = UiKit.PrimaryButton("添 加", 92, 32);
            add.Location = new Point(392, 14);
            add.Click += (s, e) => AddItem();

            _grid.Location = new Point(20, 58);
            _grid.Size = new Size(720, 240);
            UiKit.StyleGrid(_grid, "sale.refundNoOrder.items", true);
            AddGridCol("条码", 130, false);
            AddGridCol("商品名称", 180, false);
            AddGridCol("单价", 76, true);
            AddGridCol("数量", 76, true);
            AddGridCol("金额", 90, true);
            // The remove button is the sixth column added, which is why the click handler checks
            // column index 5.
            _grid.Columns.Add(new DataGridViewButtonColumn { HeaderText = "操作", Text = "移除", UseColumnTextForButtonValue = true, FillWeight = 62 });
            _grid.CellContentClick += (s, e) =>
            {
                // Each row's Tag is the JObject from _lines, so removing by reference deletes the
                // exact line and then redraws the grid and totals.
                if (e.RowIndex >= 0 && e.ColumnIndex == 5 && _grid.Rows[e.RowIndex].Tag is JObject o && _lines.Remove(o)) Rebuild();
            };
            _sum = UiKit.Label("行合计：¥0.00", UiKit.FontBold);
            _sum.Location = new Point(20, 306);

            var l4 = UiKit.Label("实退金额", UiKit.FontNormal);
            l4.Location = new Point(20, 346);
            _amount = UiKit.Input(120, "");
            _amount.Location = new Point(110, 341);
            var l4b = UiKit.Label("（默认行合计，可少退）", UiKit.FontSmall, UiKit.TextSub);
            l4b.Location = new Point(240, 346);
            var l5 = UiKit.Label("退款方式", UiKit.FontNormal);
            l5.Location = new Point(20, 386);
            _pay = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = UiKit.FontNormal, Width = 160, Location = new Point(110, 381) };
            // Index 0 is a placeholder, and Submit rejects any SelectedIndex of 0 or less, so a
            // refund method must be picked explicitly.
            _pay.Items.Add("（请选择）");
            // If the lookup fails, only the placeholder remains and Submit cannot pass the method
            // check.
            LoadPayMethods();
            _pay.SelectedIndex = 0;
            var l6 = UiKit.Label("会员手机号", UiKit.FontNormal);
            l6.Location = new Point(300, 386);
            _member = UiKit.Input(150, "");
            _member.Location = new Point(400, 381);
            var l6b = UiKit.Label("（退到余额必填）", UiKit.FontSmall, UiKit.TextSub);
            l6b.Location = new Point(558, 386);
            var l7 = UiKit.Label("原因（可选）", UiKit.FontNormal);
            l7.Location = new Point(20, 426);
            _reason = UiKit.Input(420, "");
            _reason.Location = new Point(120, 421);
            _err = UiKit.Label("", UiKit.FontSmall, UiKit.Danger);
            _err.Location = new Point(20, 464);

            _ok = UiKit.DangerButton("确认退货", 130, 40);
            _ok.Location = new Point(518, 508);
            _ok.Click += (s, e) => Submit();
            var c = UiKit.Button("取 消", 104, 40);
            c.Location = new Point(656, 508);
            c.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { l1, _bc, l2, _qty, add, _grid, _sum, l4, _amount, l4b, l5, _pay, l6, _member, l6b, l7, _reason, _err, _ok, c });
            // Enter would normally press AcceptButton and submit; ProcessCmdKey below intercepts
            // Enter while the barcode box has focus.
            AcceptButton = _ok;
            CancelButton = c;
            Load += (s, e) => _bc.Focus();
            UiKit.FitDialog(this);
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // ProcessCmdKey runs before the form's AcceptButton handling, so returning true here
            // keeps Enter in the barcode box from also triggering Submit.
            if ((keyData & Keys.KeyCode) == Keys.Return && _bc.Focused) { AddItem(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// weight is a FillWeight, a relative share of the grid width rather than pixels. right
        /// aligns numeric columns to the right.
        /// </summary>
        private void AddGridCol(string header, int weight, bool right)
        {
            var col = new DataGridViewTextBoxColumn { HeaderText = header, FillWeight = weight };
            if (right) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns.Add(col);
        }

        /// <summary>无单退款只列出已启用的现金/余额。</summary>
        private void LoadPayMethods()
        {
            try
            {
                // The list is filtered client-side. An entry is kept only when its enabled value
                // is above 0 and its name is exactly cash or balance; anything else is skipped.
                var r = _api.Get("/api/paymethod/list");
                if (!r.Ok || !(r.Data is JArray items)) return;
                foreach (var t in items)
                {
                    if (!(t is JObject p) || SaleFlowPageImpl.Num(p["enabled"]) <= 0) continue;
                    var nm = SaleFlowPageImpl.Str(p["name"]);
                    if ("现金".Equals(nm) || "余额".Equals(nm)) _pay.Items.Add(nm);
                }
            }
            catch (ApiClientException)
            {
            }
        }

        private void AddItem()
        {
            _err.Text = "";
            var bc = _bc.Text.Trim();
            if (bc.Length == 0) { _err.Text = "请输入商品条码"; return; }
            double qty;
            // Quantities can be fractional, for example 0.5 for weighed goods, but must be
            // positive.
            if (!SaleFlowPageImpl.TryNum(_qty.Text, out qty) || qty <= 0) { _err.Text = "数量必须大于 0"; return; }
            try
            {
                var lr = _api.Get("/api/goods/lookup?code=" + Uri.EscapeDataString(bc));
                if (!lr.Ok) { _err.Text = lr.Message.Length > 0 ? lr.Message : "商品查询失败"; return; }
                var lookup = lr.Data as JObject;
                // The product is taken from the lookup's main object first, and otherwise from the
                // first element of its goods array.
                var g = lookup == null ? null : lookup["main"] as JObject;
                if (g == null && lookup != null && lookup["goods"] is JArray la && la.Count > 0) g = la[0] as JObject;
                if (g == null) { _err.Text = "商品档案不存在：" + bc; return; }
                // Lines are merged on the barcode returned by the server, not the text typed. Two
                // codes that resolve to the same product therefore add to one line.
                var barcode = SaleFlowPageImpl.Str(g["barcode"]);
                JObject ex = null;
                foreach (var o in _lines)
                    if (SaleFlowPageImpl.Str(o["barcode"]) == barcode) { ex = o; break; }
                // Scanning an existing product again adds to its quantity. For example, qty 2 plus
                // another 1 becomes 3, not a second row.
                if (ex != null) ex["qty"] = SaleFlowPageImpl.Num(ex["qty"]) + qty;
                else _lines.Add(new JObject { ["barcode"] = barcode, ["name"] = SaleFlowPageImpl.Str(g["name"]), ["price"] = SaleFlowPageImpl.Num(g["salePrice"]), ["qty"] = qty });
                // The inputs are reset for the next scan, with quantity defaulting back to 1.
                _bc.Text = "";
                _qty.Text = "1";
                _bc.Focus();
                Rebuild();
            }
            catch (ApiClientException exp)
            {
                _err.Text = exp.Message;
            }
        }

        private void Rebuild()
        {
            _grid.Rows.Clear();
            double total = 0;
            foreach (var o in _lines)
            {
                var price = SaleFlowPageImpl.Num(o["price"]);
                var qty = SaleFlowPageImpl.Num(o["qty"]);
                // Each line is rounded to cents before summing, and Submit repeats the same
                // calculation. For example, 1.99 × 3 = 5.97 plus 3.50 × 2 = 7.00 gives 12.97.
                var line = Math.Round(price * qty, 2);
                total += line;
                var r = _grid.Rows.Add(SaleFlowPageImpl.Str(o["barcode"]), SaleFlowPageImpl.Str(o["name"]), SaleFlowPageImpl.MoneyF(price), ReportPageImpl.QtyFmt(qty), SaleFlowPageImpl.MoneyF(line), "移除");
                _grid.Rows[r].Tag = o;
            }
            total = Math.Round(total, 2);
            _sum.Text = "行合计：" + SaleFlowPageImpl.MoneyF(total);
            // Every rebuild overwrites the refund amount with the new total, so any lower amount
            // typed earlier is lost when items change.
            _amount.Text = total.ToString("F2", CultureInfo.InvariantCulture);
        }

        private void Submit()
        {
            _err.Text = "";
            if (_lines.Count == 0) { _err.Text = "请先添加退货商品"; return; }
            double amount;
            if (!SaleFlowPageImpl.TryNum(_amount.Text, out amount) || amount <= 0) { _err.Text = "实退金额必须大于 0"; return; }
            double total = 0;
            // The total is recomputed from _lines rather than parsed from the label, using the
            // same per-line rounding as Rebuild.
            foreach (var o in _lines) total += Math.Round(SaleFlowPageImpl.Num(o["price"]) * SaleFlowPageImpl.Num(o["qty"]), 2);
            total = Math.Round(total, 2);
            // The tiny tolerance absorbs floating-point error when amount equals the total. With a
            // total of 12.97, an amount of 12.97 passes and 13.00 is rejected.
            if (amount > total + 0.000001) { _err.Text = "实退金额不能超过行合计 " + SaleFlowPageImpl.MoneyF(total); return; }
            if (_pay.SelectedIndex <= 0) { _err.Text = "请选择退款方式"; return; }
            var payMethod = Convert.ToString(_pay.SelectedItem);
            var member = _member.Text.Trim();
            // A refund to stored balance needs a member to credit, so the phone is required for
            // that method only.
            if ("余额".Equals(payMethod) && member.Length == 0) { _err.Text = "退到余额需先填写会员手机号"; return; }
            if (!UiKit.Confirm(this, "确定退货 " + _lines.Count + " 种商品，实退 " + SaleFlowPageImpl.MoneyF(amount) + "？", "确认")) return;
            // The button is disabled during the post to block a second submit, and finally
            // re-enables it on every outcome.
            _ok.Enabled = false;
            try
            {
                var items = new JArray();
                foreach (var o in _lines)
                    items.Add(new JObject { ["barcode"] = SaleFlowPageImpl.Str(o["barcode"]), ["qty"] = SaleFlowPageImpl.Num(o["qty"]) });
                // Only barcode and qty are sent per item. Prices stay client-side and serve only
                // the local total check.
                var body = new JObject { ["items"] = items, ["amount"] = Math.Round(amount, 2), ["payMethod"] = payMethod };
                if (member.Length > 0) body["memberPhone"] = member;
                var reason = _reason.Text.Trim();
                if (reason.Length > 0) body["reason"] = reason;
                var r = _api.Post("/api/sale/refund/orderless", body);
                if (!r.Ok) { _err.Text = r.Message.Length > 0 ? r.Message : "退货失败"; return; }
                // A missing or non-object data payload becomes an empty object, so the summary
                // below shows empty fields instead of failing.
                var d = r.Data as JObject ?? new JObject();
                var msg = "退货成功！\n\n退款单号：" + SaleFlowPageImpl.Str(d["refundNo"])
                    + "\n退款金额：" + SaleFlowPageImpl.MoneyF(SaleFlowPageImpl.Num(d["amount"]))
                    + "\n退款方式：" + SaleFlowPageImpl.Str(d["payMethod"]);
                var bal = SaleFlowPageImpl.Num(d["balanceRefunded"]);
                // The stored-balance and points lines appear only when the server reports positive
                // values.
                if (bal > 0) msg += "\n退回储值：" + SaleFlowPageImpl.MoneyF(bal);
                var pts = SaleFlowPageImpl.Num(d["pointsDeducted"]);
                if (pts > 0) msg += "\n扣除积分：" + ReportPageImpl.QtyFmt(pts);
                UiKit.Info(this, msg, "提示");
                // Setting DialogResult closes the modal dialog and signals success to the caller.
                // On a failure the dialog stays open with the error shown.
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException e)
            {
                _err.Text = e.Message;
            }
            finally
            {
                _ok.Enabled = true;
            }
        }
    }

    /// <summary>退货入口二选一：按单（原单退）/ 按商品（无单退）。</summary>
    internal class RefundPickDialog : Form
    {
        private readonly ApiClient _api;
        private readonly DataGridView _grid = new DataGridView();
        private readonly TextBox _order;
        private readonly Label _status;
        /// <summary>true=退此原单（读 OrderNo）；false=按商品退（无单退）。</summary>
        public bool OrderMode { get; private set; }
        /// <summary>
        /// Holds the order number only when OrderMode is true. It is set by GoOrder or by
        /// double-clicking a row.
        /// </summary>
        public string OrderNo { get; private set; } = "";

        public RefundPickDialog(ApiClient api)
        {
            _api = api;
            Text = "退货";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(760, 640);
            BackColor = UiKit.Bg;

            var byGoods = UiKit.DangerButton("按商品退货（扫码）", 240, 44);
            byGoods.Location = new Point(20, 18);
            // Choosing by goods only returns OK with OrderMode false. The caller is expected to
            // open the orderless dialog itself.
            byGoods.Click += (s, e) => { OrderMode = false; DialogResult = DialogResult.OK; };
            var tip = UiKit.Label("直接扫商品条码或输入名称，脱离原单退款", UiKit.FontSmall, UiKit.TextSub);
            tip.Location = new Point(276, 30);

            // A 1-pixel-high panel used as a horizontal divider between the two modes.
            var line = new Panel { Location = new Point(20, 78), Size = new Size(720, 1), BackColor = UiKit.Divider };
            var lab = UiKit.Label("按原单退货", UiKit.FontBold);
            lab.Location = new Point(20, 94);
            var org = UiKit.Label("原单号", UiKit.FontNormal);
            org.Location = new Point(20, 130);
            _order = UiKit.Input(300);
            _order.Location = new Point(86, 125);
            PosTiny.SetCue(_order, "扫小票条码 / 输入原单号");
            _order.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    GoOrder();
                }
            };
            var orderBtn = UiKit.Button("退此单", 110, 34);
            orderBtn.Location = new Point(402, 124);
            orderBtn.Click += (s, e) => GoOrder();
            _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _status.Location = new Point(20, 162);

            _grid.Location = new Point(20, 188);
            _grid.Size = new Size(720, 376);
            UiKit.StyleGrid(_grid, "sale.refundNoOrder.recent", true);
            // The grid is read-only and single-select because rows serve only as a picker for an
            // order number.
            _grid.ReadOnly = true;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            AddCol("no", "单号", 130);
            AddCol("time", "时间", 160);
            AddCol("pay", "实付", 90);
            AddCol("method", "支付方式", 110);
            AddCol("status", "状态", 90);
            _grid.CellDoubleClick += (s, e) =>
            {
                // The row Tag holds the order number, and rows with an empty number are ignored.
                if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].Tag is string no && no.Length > 0)
                {
                    OrderNo = no;
                    OrderMode = true;
                    DialogResult = DialogResult.OK;
                }
            };

            var cancel = UiKit.Button("取 消", 104, 40);
            cancel.Location = new Point(636, 580);
            cancel.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { byGoods, tip, line, lab, org, _order, orderBtn, _status, _grid, cancel });
            CancelButton = cancel;
            UiKit.FitDialog(this);
            // Recent orders load synchronously during construction, so the dialog appears only
            // after the request finishes or fails.
            LoadRecent();
        }

        private void AddCol(string name, string header, int weight)
        {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, FillWeight = weight, SortMode = DataGridViewColumnSortMode.NotSortable };
            _grid.Columns.Add(col);
        }

        private void GoOrder()
        {
            var no = _order.Text.Trim();
            // An empty entry keeps the dialog open with a hint instead of returning.
            if (no.Length == 0) { _status.Text = "请输入原单号，或双击下方单据"; return; }
            OrderNo = no;
            OrderMode = true;
            DialogResult = DialogResult.OK;
        }

        /// <summary>加载最近单据，方便按行选单退；加载失败不影响手工输单号。</summary>
        private void LoadRecent()
        {
            try
            {
                // The range runs from today minus 6 days through today, giving seven calendar days
                // including today. At most 200 rows are requested.
                var from = DateTime.Today.AddDays(-6).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var to = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var r = _api.Get("/api/sale/flow?from=" + from + "&to=" + to + "&limit=200");
                if (!r.Ok)
                {
                    _status.Text = (r.Message.Length > 0 ? r.Message : "加载失败") + "，可手工输入单号";
                    return;
                }
                // Data that is not an array is treated as an empty list, which leads to the "no
                // orders" hint below.
                var rows = r.Data as JArray ?? new JArray();
                foreach (var t in rows)
                {
                    if (!(t is JObject o)) continue;
                    var no = SaleFlowPageImpl.Str(o["orderNo"]);
                    var idx = _grid.Rows.Add(no, SaleFlowPageImpl.Str(o["createTime"]), SaleFlowPageImpl.MoneyF(SaleFlowPageImpl.Num(o["payable"])), SaleFlowPageImpl.Str(o["payMethod"]), SaleFlowPageImpl.Str(o["status"]));
                    _grid.Rows[idx].Tag = no;
                }
                if (_grid.Rows.Count == 0) _status.Text = "近 7 天没有单据，可手工输入单号";
            }
            catch (ApiClientException e)
            {
                // Every failure path only updates the status label, so manual entry of an order
                // number still works.
                _status.Text = "加载失败：" + e.Message + "，可手工输入单号";
            }
        }
    }

    /// <summary>测试秤：打开串口读取连续输出的重量，显示当前读数与是否稳定；每 100ms 刷新一次。</summary>
    internal class ScaleTestDialog : Form
    {
        private readonly Timer _timer;
        private readonly Label _weight;
        private readonly Label _state;

        public ScaleTestDialog(string port, int baud)
        {
            Text = "测试秤";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(460, 300);
            BackColor = UiKit.Bg;

            // 8N1 is shown as fixed text. Only the port and baud come from the caller.
            var l1 = UiKit.Label(port + " @ " + baud + " 8N1（连续输出模式）", UiKit.FontNormal, UiKit.TextSub);
            l1.Location = new Point(20, 18);
            l1.AutoSize = true;
            _weight = new Label
            {
                Location = new Point(20, 54),
                Size = new Size(420, 96),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = UiKit.F(30, FontStyle.Bold),
                ForeColor = UiKit.TextSub,
                BackColor = UiKit.CardBg,
                Text = "--.--- kg"
            };
            _state = UiKit.Label("", UiKit.FontNormal, UiKit.TextSub);
            _state.Location = new Point(20, 162);
            _state.AutoSize = true;
            var l2 = UiKit.Label("尚无读数时请检查：\r\n1) 秤设为连续输出模式（OS2/PS1X：清除 → 设定 → 调至 C2/连续 → 确认，常见 9600）；\r\n2) 串口线与波特率正确（USB 转串口需装驱动，可在「刷新串口」后重选）；\r\n3) 端口被其他程序占用时会打开失败（离开收银台页会自动释放端口）。", UiKit.FontSmall, UiKit.TextSub);
            l2.Location = new Point(20, 196);
            l2.MaximumSize = new Size(420, 0);
            var close = UiKit.PrimaryButton("关闭", 120, 38);
            close.Location = new Point(320, 248);
            close.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { l1, _weight, _state, l2, close });
            AcceptButton = close;
            CancelButton = close;
            // _scale already exists here because field initializers run before the constructor
            // body, even though the fields are declared below. An open failure is stored and shown
            // by the first timer tick, not thrown.
            try { _scale.Start(port, baud); }
            catch (Exception e) { _openError = e.Message; }
            // This is the WinForms timer, so Tick runs on the UI thread and can update labels
            // directly.
            _timer = new Timer { Interval = 100 };
            _timer.Tick += (s, e) => Tick();
            _timer.Start();
            UiKit.FitDialog(this);
        }

        private readonly string _openError;
        /// <summary>
        /// Counts consecutive new readings that stayed within 0.002 kg of the previous one, capped
        /// at 5.
        /// </summary>
        private int _stable;
        private readonly SerialScale _scale = new SerialScale();
        private double _last = double.NaN;
        /// <summary>
        /// Starts at -1 so the first reading id reported by the scale counts as new.
        /// </summary>
        private long _lastId = -1;

        private void Tick()
        {
            // Once opening has failed, every tick only repaints the error, and the scale is never
            // read.
            if (_openError != null)
            {
                _weight.Text = "打开失败";
                _weight.ForeColor = UiKit.Danger;
                _state.Text = _openError + "（端口被占用：多为其他程序正在使用）";
                _state.ForeColor = UiKit.Danger;
                return;
            }
            long id = _scale.ReadingId;
            double w = _scale.LastWeight;
            // The stability counter moves only when the scale reports a new reading id. Repeated
            // polls of the same reading neither raise nor reset it.
            if (id != _lastId && !double.IsNaN(w))
            {
                // Example: readings 1.000, 1.001 and 1.0015 give counter values 0, 1 and 2. The
                // first has no previous value, so it resets the counter.
                if (!double.IsNaN(_last) && Math.Abs(w - _last) < 0.002) _stable = Math.Min(_stable + 1, 5);
                else _stable = 0;
                _last = w;
                _lastId = id;
            }
            if (!double.IsNaN(w))
            {
                _weight.Text = w.ToString("0.000", CultureInfo.InvariantCulture) + " kg";
                _weight.ForeColor = UiKit.Primary;
                // Steady needs a counter of at least 2, meaning three consecutive readings each
                // within 0.002 of the one before.
                bool steady = _stable >= 2;
                _state.Text = steady ? "读数稳定（可开始称重）" : "读数变化中…";
                _state.ForeColor = steady ? UiKit.Success : UiKit.TextSub;
            }
            else if (id == 0)
            {
                _state.Text = "等待读数…（确认秤处于连续输出模式）";
                _state.ForeColor = UiKit.TextSub;
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer is stopped before the scale is disposed, so no tick reads a scale that has
            // been released.
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
            }
            // Disposing the scale on close frees the serial port for other uses.
            _scale.Dispose();
            base.OnFormClosed(e);
        }
    }
}
