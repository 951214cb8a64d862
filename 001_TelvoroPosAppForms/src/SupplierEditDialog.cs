/*
 * Four modal WinForms dialogs handle supplier bookkeeping through the HTTP API: creating or
 * editing a supplier, registering a payment with an optional discount, showing a supplier's
 * detail, and listing one purchase order's line items. Each dialog builds its controls in the
 * constructor and does its network work on Load or on a button click through the shared ApiClient.
 * Failures appear either in a message box or in a status label. The detail dialog is the hub: it
 * opens the payment dialog with the same JObject row it was given, and it opens the order dialog
 * with the order number stored in a grid row's Tag. Results go back to callers through
 * DialogResult plus SavedName, SavedPayable or Changed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>供货商 新增/编辑：数据走 POST /api/supplier（传 id 即编辑）。</summary>
    internal class SupplierEditDialog : Form
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Zero means a new supplier, and editing takes the row's id. Only a positive value is sent
        /// as id when saving.
        /// </summary>
        private readonly long _id;
        private readonly TextBox _name;
        private readonly TextBox _contact;
        private readonly TextBox _phone;
        private readonly TextBox _remark;

        /// <summary>
        /// Holds the trimmed name once the server has accepted it. It stays null unless a save
        /// succeeded, so callers should read it only after DialogResult.OK.
        /// </summary>
        public string SavedName { get; private set; }

        /// <summary>
        /// A null editing row opens an empty form in create mode. Otherwise the four text boxes are
        /// prefilled from the row's name, contact, phone and remark.
        /// </summary>
        public SupplierEditDialog(ApiClient api, JObject editing)
        {
            _api = api;
            _id = editing == null ? 0 : (long)MemberPageImpl.Num(editing["id"]);
            Text = editing == null ? "新增供货商" : "编辑供货商";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 316);
            BackColor = UiKit.Bg;

            Label l1 = UiKit.Label("名称 *", UiKit.FontNormal); l1.Location = new Point(28, 26);
            _name = UiKit.Input(300, editing == null ? "" : MemberPageImpl.Str(editing["name"])); _name.Location = new Point(104, 22);
            Label l2 = UiKit.Label("联系人", UiKit.FontNormal); l2.Location = new Point(28, 66);
            _contact = UiKit.Input(300, editing == null ? "" : MemberPageImpl.Str(editing["contact"])); _contact.Location = new Point(104, 62);
            Label l3 = UiKit.Label("电话", UiKit.FontNormal); l3.Location = new Point(28, 106);
            _phone = UiKit.Input(300, editing == null ? "" : MemberPageImpl.Str(editing["phone"])); _phone.Location = new Point(104, 102);
            Label l4 = UiKit.Label("备注", UiKit.FontNormal); l4.Location = new Point(28, 146);
            _remark = UiKit.Input(300, editing == null ? "" : MemberPageImpl.Str(editing["remark"])); _remark.Location = new Point(104, 142);

            Button ok = UiKit.WithGlyph(UiKit.PrimaryButton("保存", 150, 40), ButtonGlyph.Check);
            ok.Location = new Point(28, 250);
            // Clicking save does not close the dialog by itself. SaveSupplier sets DialogResult
            // only after the server accepts, so validation and API errors keep the dialog open
            // with the user's input intact.
            ok.Click += (s, e) => SaveSupplier();
            Button cancel = UiKit.WithGlyph(UiKit.Button("取消", 110, 40), ButtonGlyph.Cross);
            cancel.Location = new Point(196, 250);
            // Assigning DialogResult on a modal form closes it, so cancel needs no separate Close
            // call.
            cancel.Click += (s, e) => DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] { l1, _name, l2, _contact, l3, _phone, l4, _remark, ok, cancel });
            // Focus is set on Load rather than in the constructor because a control can only take
            // focus once the form is being shown.
            Load += (s, e) => _name.Focus();
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Validates the name, posts all four fields and closes with OK only when the API reports
        /// success. Every failure path shows a message and returns without touching DialogResult.
        /// </summary>
        private void SaveSupplier()
        {
            string name = _name.Text.Trim();
            // Only the name is required. A name made only of spaces trims to empty and is rejected
            // before any request is sent.
            if (name.Length == 0)
            {
                UiKit.Error(this, "供货商名称不能为空");
                return;
            }

            JObject body = new JObject
            {
                ["name"] = name,
                ["contact"] = _contact.Text.Trim(),
                ["phone"] = _phone.Text.Trim(),
                ["remark"] = _remark.Text.Trim()
            };
            // The same endpoint creates and updates: leaving out id creates a supplier, while a
            // positive id edits that supplier.
            if (_id > 0) body["id"] = _id;
            try
            {
                ApiResult r = _api.Post("/api/supplier", body);
                // A request that reached the server but was refused is reported through its
                // Message. Transport-level failures arrive instead as the ApiClientException
                // caught below.
                if (!r.Ok)
                {
                    UiKit.Error(this, r.Message);
                    return;
                }
                // SavedName is assigned before DialogResult, so it is already set when ShowDialog
                // returns OK to the caller.
                SavedName = name;
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }
    }

    /// <summary>供货商付款登记（结账）：POST /api/supplier/pay，实付 amount（实际付款）+ discount（优惠抵欠款），
    /// 默认实付 = 当前应付，优惠额默认 0；成功后返回剩余应付。</summary>
    internal class SupplierPayDialog : Form
    {
        private readonly ApiClient _api;
        private readonly long _id;
        /// <summary>
        /// Holds the balance owed when the dialog opened; a positive value means money is owed to
        /// the supplier. The header shows negative values as 0.00 through Math.Max.
        /// </summary>
        private readonly double _payable;
        private readonly TextBox _amount;
        private readonly TextBox _discount;
        private readonly TextBox _remark;
        private readonly Label _hint;
        /// <summary>
        /// True while the amount box should follow the rule amount = payable − discount. It starts
        /// true only when more than half a cent is owed and turns off as soon as the user types
        /// into the amount box.
        /// </summary>
        private bool _amountAuto;
        /// <summary>
        /// Guards the programmatic writes to the amount box, so the TextChanged event they raise is
        /// not mistaken for user typing.
        /// </summary>
        private bool _syncingAmount;

        /// <summary>
        /// Holds the remaining payable returned by the server after a successful payment. It means
        /// something only when the dialog closes with OK.
        /// </summary>
        public double SavedPayable { get; private set; }

        /// <summary>
        /// Reads id, payable and name from the supplier row s. The amount box is prefilled with the
        /// full payable when more than half a cent is owed; otherwise it is left blank and auto
        /// sync stays off.
        /// </summary>
        public SupplierPayDialog(ApiClient api, JObject s)
        {
            _api = api;
            _id = (long)MemberPageImpl.Num(s["id"]);
            _payable = MemberPageImpl.Num(s["payable"]);
            Text = "付款登记（结账）";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 330);
            BackColor = UiKit.Bg;

            Label info = UiKit.Label("供货商：" + MemberPageImpl.Str(s["name"])
                + "\r\n当前应付 ¥" + MemberPageImpl.F2(Math.Max(0, _payable)), UiKit.FontNormal);
            info.Location = new Point(28, 24);

            Label la1 = UiKit.Label("付款金额 *", UiKit.FontNormal); la1.Location = new Point(28, 92);
            _amount = UiKit.Input(180, _payable > 0.005 ? MemberPageImpl.F2(_payable) : "");
            _amount.Location = new Point(120, 88);
            _amountAuto = _payable > 0.005;
            _amount.TextChanged += (s2, e2) =>
            {
                // 用户手动改金额 → 停止自动同步；清空则恢复自动（跟随优惠额）
                if (!_syncingAmount) _amountAuto = _amount.Text.Trim().Length == 0;
                UpdatePreview();
            };

            Label la2 = UiKit.Label("优惠金额", UiKit.FontNormal); la2.Location = new Point(28, 132);
            _discount = UiKit.Input(180, "0");
            _discount.Location = new Point(120, 128);
            _discount.TextChanged += (s2, e2) =>
            {
                double dv;
                // The amount is resynced only while auto mode is on, something is owed and the
                // discount parses. An unparseable discount leaves the amount unchanged, but the
                // preview still refreshes.
                if (_amountAuto && _payable > 0.005 && TryMoney(_discount.Text, out dv))
                {
                    _syncingAmount = true;
                    // For example, payable 100 and discount 20 set the amount to 80.00. A discount
                    // of 130 gives 0.00 instead of a negative amount, and a negative discount
                    // counts as 0.
                    _amount.Text = MemberPageImpl.F2(Math.Max(0, _payable - Math.Max(0, dv)));
                    _syncingAmount = false;
                }
                UpdatePreview();
            };

            _hint = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _hint.AutoSize = false; _hint.AutoEllipsis = true;
            _hint.Size = new Size(384, 20); _hint.Location = new Point(28, 162);

            Label l4 = UiKit.Label("备注", UiKit.FontNormal); l4.Location = new Point(28, 196);
            _remark = UiKit.Input(230, ""); _remark.Location = new Point(120, 192);

            Button ok = UiKit.WithGlyph(UiKit.PrimaryButton("确认付款", 150, 40), ButtonGlyph.Check);
            ok.Location = new Point(28, 256);
            ok.Click += (s2, e2) => ConfirmPay();
            Button cancel = UiKit.WithGlyph(UiKit.Button("取消", 110, 40), ButtonGlyph.Cross);
            cancel.Location = new Point(196, 256);
            cancel.Click += (s2, e2) => DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[] { info, la1, _amount, la2, _discount, _hint, l4, _remark, ok, cancel });
            // The preview is computed on Load so the hint already shows the result of the
            // prefilled amount before any edit.
            Load += (s2, e2) => { _amount.Focus(); UpdatePreview(); };
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Parses a money string with invariant culture, so "12.5" parses but "12,5" fails. Empty
        /// or null text counts as a valid 0, which lets blank boxes mean nothing paid or no
        /// discount. NumberStyles.Float accepts a leading sign, so callers must reject negative
        /// values themselves.
        /// </summary>
        private static bool TryMoney(string text, out double value)
        {
            string t = (text ?? "").Trim();
            if (t.Length == 0)
            {
                value = 0;
                return true;
            }
            return double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Rebuilds the hint line from the current boxes. Parse results are ignored here, and a
        /// failed parse leaves its value at 0; only ConfirmPay rejects bad input.
        /// </summary>
        private void UpdatePreview()
        {
            double amt;
            TryMoney(_amount.Text, out amt);
            double disc;
            TryMoney(_discount.Text, out disc);
            // For example, payable 100, amount 80 and discount 20 give left 0 and the "settled
            // this time" text. Amount 90 with discount 20 gives −10, shown as a 10.00 prepaid
            // balance. Amount 50 with no discount shows 50.00 still owed.
            double left = _payable - amt - disc;
            string tail;
            if (left > 0.005) tail = "结清后还欠 ¥" + MemberPageImpl.F2(left);
            else if (left < -0.005) tail = "结清后预付结余 ¥" + MemberPageImpl.F2(-left);
            else tail = "本次结清";
            _hint.Text = "实付 ¥" + MemberPageImpl.F2(amt)
                + (disc > 0.005 ? " + 优惠 ¥" + MemberPageImpl.F2(disc) : "") + "　" + tail;
        }

        /// <summary>
        /// Validates both amounts, posts the payment and closes with OK only on success. The
        /// server's new balance is stored in SavedPayable before closing.
        /// </summary>
        private void ConfirmPay()
        {
            double amt;
            // A blank amount parses as 0 and passes this check, so a settlement made only of a
            // discount is possible.
            if (!TryMoney(_amount.Text, out amt) || amt < 0)
            {
                UiKit.Error(this, "付款金额格式不正确（不能为负数）");
                return;
            }
            double disc;
            if (!TryMoney(_discount.Text, out disc) || disc < 0)
            {
                UiKit.Error(this, "优惠金额格式不正确（不能为负数）");
                return;
            }
            // Either value may be zero on its own, but at least one must be positive. Paying more
            // than is owed is not blocked; the preview shows the excess as prepaid balance.
            if (amt <= 0 && disc <= 0)
            {
                UiKit.Error(this, "付款金额与优惠金额不能同时为 0");
                return;
            }

            JObject body = new JObject
            {
                ["supplierId"] = _id,
                ["amount"] = Math.Round(amt, 2),
                ["discount"] = Math.Round(disc, 2),
                ["remark"] = _remark.Text.Trim()
            };
            try
            {
                ApiResult r = _api.Post("/api/supplier/pay", body);
                if (!r.Ok)
                {
                    UiKit.Error(this, r.Message);
                    return;
                }
                // The new balance is read from the supplier object nested in the response data
                // rather than worked out locally. It is shown with Math.Max(0, …), so a prepaid
                // balance is displayed as 0.00.
                double payable = MemberPageImpl.Num(r.Data["supplier"]["payable"]);
                SavedPayable = payable;
                string tip = "付款成功";
                if (disc > 0.005) tip += "\r\n本次优惠 ¥" + MemberPageImpl.F2(disc);
                tip += "\r\n剩余应付 ¥" + MemberPageImpl.F2(Math.Max(0, payable));
                UiKit.Info(this, tip);
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }
    }

    /// <summary>供货商详情：基础信息 + 往来汇总 + 最近进货单 + 付款流水（支持付款登记），
    /// 数据走 /api/supplier/detail；单据可双击/选中后查看商品明细（复用 /api/stock/in/orders/{orderNo}）。</summary>
    internal class SupplierDetailDialog : Form
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Holds the caller's supplier row. The payment dialog reads from it and PayNow writes the
        /// new payable back into the same JObject, so the caller's reference sees that update too.
        /// </summary>
        private readonly JObject _row;
        private readonly long _id;
        private readonly Label _name;
        private readonly Label _contact;
        private readonly Label _summary;
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly DataGridView _orderGrid = new DataGridView();
        private readonly DataGridView _payGrid = new DataGridView();
        private readonly TabControl _tabs = new TabControl();
        private readonly Button _orderDetailBtn;

        /// <summary>
        /// Set after a successful payment so the caller knows its supplier data changed, even when
        /// the dialog is later closed with Cancel.
        /// </summary>
        public bool Changed { get; private set; }

        /// <summary>
        /// Builds the header labels, two tabs for recent purchase orders and payment history, and
        /// the action buttons. The data itself is filled by LoadDetail on Load and on Refresh.
        /// </summary>
        public SupplierDetailDialog(ApiClient api, JObject row)
        {
            _api = api;
            _row = row;
            _id = (long)MemberPageImpl.Num(row["id"]);
            Text = "供货商详情";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(660, 560);
            BackColor = UiKit.Bg;

            _name = UiKit.Label("", UiKit.FontTitle);
            _name.Location = new Point(20, 16);
            _contact = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _contact.Location = new Point(20, 54);
            _summary = UiKit.Label("", UiKit.FontNormal);
            _summary.AutoSize = false; _summary.AutoEllipsis = true;
            _summary.Size = new Size(620, 24); _summary.Location = new Point(20, 78);

            UiKit.StyleGrid(_orderGrid, "stock.supplier.orders", true);
            _orderGrid.Columns.Add("orderNo", "单号");
            _orderGrid.Columns.Add("itemCount", "项数");
            _orderGrid.Columns.Add("totalAmount", "金额");
            _orderGrid.Columns.Add("createTime", "时间");
            _orderGrid.Columns["orderNo"].FillWeight = 32;
            _orderGrid.Columns["itemCount"].FillWeight = 12;
            _orderGrid.Columns["totalAmount"].FillWeight = 22;
            _orderGrid.Columns["createTime"].FillWeight = 34;
            _orderGrid.Columns["totalAmount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            UiKit.StyleGrid(_payGrid, "stock.supplier.pays", true);
            _payGrid.Columns.Add("createTime", "时间");
            _payGrid.Columns.Add("amount", "金额");
            _payGrid.Columns.Add("discount", "优惠");
            _payGrid.Columns.Add("operator", "经办");
            _payGrid.Columns.Add("remark", "备注");
            _payGrid.Columns["createTime"].FillWeight = 30;
            _payGrid.Columns["amount"].FillWeight = 16;
            _payGrid.Columns["discount"].FillWeight = 13;
            _payGrid.Columns["operator"].FillWeight = 15;
            _payGrid.Columns["remark"].FillWeight = 26;
            _payGrid.Columns["amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _payGrid.Columns["discount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

            TabPage ordersTab = new TabPage("最近进货单") { BackColor = UiKit.Bg };
            Panel ordBar = new Panel { Dock = DockStyle.Top, Height = UiKit.Dpi(32), BackColor = UiKit.CardBg,
                Padding = new Padding(0, UiKit.Dpi(3), UiKit.Dpi(6), UiKit.Dpi(3)) };
            Label ordHint = UiKit.Label("双击单据查看商品明细", UiKit.FontSmall, UiKit.TextSub);
            ordHint.AutoSize = false; ordHint.Dock = DockStyle.Fill;
            ordHint.TextAlign = ContentAlignment.MiddleLeft;
            ordHint.Padding = new Padding(UiKit.Dpi(8), 0, 0, 0);
            _orderDetailBtn = UiKit.Button("查看明细", 88, 26);
            _orderDetailBtn.Dock = DockStyle.Right;
            // The button stays disabled until LoadDetail has put at least one order into the grid.
            _orderDetailBtn.Enabled = false;
            // Uses the grid's current row, which can be null when nothing is selected.
            // OpenOrderDetail answers that case with a prompt.
            _orderDetailBtn.Click += (s, e) => OpenOrderDetail(_orderGrid.CurrentRow);
            ordBar.Controls.Add(ordHint);
            ordBar.Controls.Add(_orderDetailBtn);
            _orderDetailBtn.BringToFront();

            _orderGrid.Dock = DockStyle.Fill;
            _orderGrid.CellDoubleClick += (s, e) =>
            {
                // Double-clicks on the column header report row index −1, so they are ignored
                // instead of indexing into Rows.
                if (e.RowIndex >= 0) OpenOrderDetail(_orderGrid.Rows[e.RowIndex]);
            };
            ordersTab.Controls.Add(_orderGrid);
            ordersTab.Controls.Add(ordBar);
            ordBar.BringToFront();

            TabPage paysTab = new TabPage("付款流水") { BackColor = UiKit.Bg };
            _payGrid.Dock = DockStyle.Fill;
            paysTab.Controls.Add(_payGrid);

            _tabs.Font = UiKit.FontNormal;
            UiKit.StyleTabs(_tabs, false);
            _tabs.TabPages.Add(ordersTab);
            _tabs.TabPages.Add(paysTab);
            _tabs.Location = new Point(20, 112);
            _tabs.Size = new Size(620, 356);

            Button pay = UiKit.WithGlyph(UiKit.PrimaryButton("付款登记", 120, 36), ButtonGlyph.Check);
            pay.Location = new Point(20, 488);
            pay.Click += (s, e) => PayNow();
            Button close = UiKit.WithGlyph(UiKit.Button("关闭", 100, 36), ButtonGlyph.Cross);
            close.Location = new Point(152, 488);
            close.Click += (s, e) => DialogResult = DialogResult.Cancel;
            _status.AutoSize = false; _status.AutoEllipsis = true;
            _status.Size = new Size(270, 20); _status.Location = new Point(264, 496);
            Button refresh = UiKit.WithGlyph(UiKit.Button("刷新", 100, 36), ButtonGlyph.Refresh);
            refresh.Location = new Point(540, 488);
            refresh.Click += (s, e) => LoadDetail();

            Controls.AddRange(new Control[] { _name, _contact, _summary, _tabs, pay, close, _status, refresh });
            Load += (s, e) => LoadDetail();
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Fetches the supplier detail and repaints every label and both grids from it. On an API
        /// refusal or exception only the status line changes, so data loaded earlier stays on
        /// screen.
        /// </summary>
        private void LoadDetail()
        {
            try
            {
                ApiResult r = _api.Get("/api/supplier/detail?id=" + _id);
                if (!r.Ok)
                {
                    _status.Text = r.Message;
                    return;
                }
                JObject d = (JObject)r.Data;
                _name.Text = MemberPageImpl.Str(d["name"]);
                string contact = MemberPageImpl.Str(d["contact"]);
                string phone = MemberPageImpl.Str(d["phone"]);
                string remark = MemberPageImpl.Str(d["remark"]);
                System.Text.StringBuilder ln = new System.Text.StringBuilder("联系人：");
                // A missing contact or phone shows a dash. The remark is appended only when it is
                // present.
                ln.Append(contact.Length > 0 ? contact : "—").Append("　电话：").Append(phone.Length > 0 ? phone : "—");
                if (remark.Length > 0) ln.Append("　备注：").Append(remark);
                _contact.Text = ln.ToString();

                double payable = MemberPageImpl.Num(d["payable"]);
                _summary.Text = "累计进货 ¥" + MemberPageImpl.F2(MemberPageImpl.Num(d["purchaseTotal"]))
                    + "　已付 ¥" + MemberPageImpl.F2(MemberPageImpl.Num(d["paidTotal"]))
                    + "　优惠 ¥" + MemberPageImpl.F2(MemberPageImpl.Num(d["discountTotal"]))
                    + "　累计退货 ¥" + MemberPageImpl.F2(MemberPageImpl.Num(d["refundTotal"]))
                    + "　应付款 " + StockPageImpl.PayableText(payable);
                // The color marks the sign of the balance with a half-cent tolerance. Money owed
                // uses the danger color, a negative (prepaid) balance uses the success color, and
                // a balance near zero uses the subdued color.
                _summary.ForeColor = payable > 0.005 ? UiKit.Danger : (payable < -0.005 ? UiKit.Success : UiKit.TextSub);

                // Both grids are cleared before refilling, so Refresh and the reload after a
                // payment do not duplicate rows.
                _orderGrid.Rows.Clear();
                int orderCount = 0;
                // A missing or non-array orders field leaves the grid empty and the detail button
                // disabled.
                if (d["orders"] is JArray orders)
                    foreach (JObject o in orders)
                    {
                        _orderGrid.Rows.Add(new object[] {
                            MemberPageImpl.Str(o["orderNo"]),
                            MemberPageImpl.Fmt(MemberPageImpl.Num(o["itemCount"])),
                            "¥" + MemberPageImpl.F2(MemberPageImpl.Num(o["totalAmount"])),
                            MemberPageImpl.Str(o["createTime"])
                        });
                        // The raw order number is kept in the row's Tag, so opening an order does
                        // not depend on the displayed cell text or the column order.
                        _orderGrid.Rows[_orderGrid.Rows.Count - 1].Tag = MemberPageImpl.Str(o["orderNo"]);
                        orderCount++;
                    }
                // The count includes only rows actually added, so the button's state matches what
                // the grid shows.
                _orderDetailBtn.Enabled = orderCount > 0;

                _payGrid.Rows.Clear();
                int payCount = 0;
                if (d["payments"] is JArray pays)
                    foreach (JObject p in pays)
                    {
                        _payGrid.Rows.Add(new object[] {
                            MemberPageImpl.Str(p["createTime"]),
                            "¥" + MemberPageImpl.F2(MemberPageImpl.Num(p["amount"])),
                            "¥" + MemberPageImpl.F2(MemberPageImpl.Num(p["discount"])),
                            MemberPageImpl.Str(p["operator"]),
                            MemberPageImpl.Str(p["remark"])
                        });
                        payCount++;
                    }
                // The status line reports how many rows each grid received, which also confirms
                // that a refresh finished.
                _status.Text = "进货单 " + orderCount + " 条 · 付款流水 " + payCount + " 条";
            }
            catch (ApiClientException ex)
            {
                _status.Text = ex.Message;
            }
        }

        /// <summary>
        /// Opens the purchase order dialog for the order number stored in the row's Tag. A null
        /// row, or a row without a string Tag, shows a hint instead.
        /// </summary>
        private void OpenOrderDetail(DataGridViewRow row)
        {
            // The conditional handles a null row, and ?? handles a Tag that is missing or not a
            // string.
            string orderNo = row == null ? "" : row.Tag as string ?? "";
            if (string.IsNullOrEmpty(orderNo))
            {
                UiKit.Info(this, "请先选择一张进货单");
                return;
            }
            // The using block disposes the modal dialog once it closes. The dialog loads its own
            // data through the same ApiClient.
            using (PurchaseOrderDetailDialog dialog = new PurchaseOrderDetailDialog(_api, orderNo))
            {
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Runs the payment dialog for this supplier. On success it marks Changed, copies the
        /// returned payable into the row and reloads, so the totals and payment history include the
        /// new payment.
        /// </summary>
        private void PayNow()
        {
            using (SupplierPayDialog dialog = new SupplierPayDialog(_api, _row))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    Changed = true;
                    // Updating the row keeps the next payment dialog's prefilled amount in line
                    // with the new balance, because SupplierPayDialog reads payable from this row.
                    _row["payable"] = dialog.SavedPayable;
                    LoadDetail();
                }
            }
        }
    }

    /// <summary>进货单详情：显示单头（供应商/时间/操作员/来源/备注/总数量/总金额）+ 商品明细列表。
    /// 数据走 /api/stock/in/orders/{orderNo}；仅在 UI 线程发请求。</summary>
    internal class PurchaseOrderDetailDialog : Form
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Holds the order number as passed in. It appears in the title at once and is replaced by
        /// the server's value after loading.
        /// </summary>
        private readonly string _orderNo;
        private readonly Label _title;
        private readonly Label _meta;
        private readonly Label _summary;
        private readonly Label _note;
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly DataGridView _grid = new DataGridView();

        /// <summary>
        /// Lays out four header lines over a five-column item grid. Nothing is fetched until the
        /// Load event.
        /// </summary>
        public PurchaseOrderDetailDialog(ApiClient api, string orderNo)
        {
            _api = api;
            _orderNo = orderNo;
            Text = "进货单详情";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(760, 540);
            BackColor = UiKit.Bg;

            _title = UiKit.Label("进货单 " + orderNo, UiKit.FontTitle);
            _title.AutoSize = false; _title.AutoEllipsis = true;
            _title.Size = new Size(720, 32); _title.Location = new Point(20, 14);
            _meta = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _meta.AutoSize = false; _meta.AutoEllipsis = true;
            _meta.Size = new Size(720, 22); _meta.Location = new Point(20, 50);
            _summary = UiKit.Label("", UiKit.FontNormal);
            _summary.AutoSize = false; _summary.AutoEllipsis = true;
            _summary.Size = new Size(720, 24); _summary.Location = new Point(20, 76);
            _note = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _note.AutoSize = false; _note.AutoEllipsis = true;
            _note.Size = new Size(720, 20); _note.Location = new Point(20, 104);

            UiKit.StyleGrid(_grid, "stock.order.detail", true);
            _grid.Columns.Add("barcode", "条码");
            _grid.Columns.Add("name", "商品名称");
            _grid.Columns.Add("qty", "数量");
            _grid.Columns.Add("inPrice", "进价");
            _grid.Columns.Add("amount", "金额");
            _grid.Columns["barcode"].FillWeight = 22;
            _grid.Columns["name"].FillWeight = 38;
            _grid.Columns["qty"].FillWeight = 12;
            _grid.Columns["inPrice"].FillWeight = 13;
            _grid.Columns["amount"].FillWeight = 15;
            _grid.Columns["qty"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns["inPrice"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns["amount"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Location = new Point(20, 130);
            _grid.Size = new Size(720, 330);

            _status.AutoSize = false; _status.AutoEllipsis = true;
            _status.Size = new Size(480, 20);
            _status.Location = new Point(20, 476);
            Button close = UiKit.WithGlyph(UiKit.Button("关闭", 100, 36), ButtonGlyph.Cross);
            close.Location = new Point(640, 468);
            close.Click += (s, e) => DialogResult = DialogResult.Cancel;

            // Setting CancelButton lets the Escape key trigger the close button.
            CancelButton = close;
            Controls.AddRange(new Control[] { _title, _meta, _summary, _note, _grid, _status, close });
            Load += (s, e) => LoadDetail();
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Fetches one purchase order and fills the header lines and the item grid. Failures go to
        /// the status line in danger color and leave earlier content in place.
        /// </summary>
        private void LoadDetail()
        {
            try
            {
                // The order number is escaped because it forms a path segment; characters such as
                // "/" or spaces would otherwise change the requested URL.
                ApiResult r = _api.Get("/api/stock/in/orders/" + Uri.EscapeDataString(_orderNo));
                if (!r.Ok)
                {
                    _status.Text = r.Message;
                    return;
                }
                JObject d = (JObject)r.Data;
                string supplier = MemberPageImpl.Str(d["supplier"]);
                string source = MemberPageImpl.Str(d["source"]);
                string op = MemberPageImpl.Str(d["operator"]);
                _title.Text = "进货单 " + MemberPageImpl.Str(d["orderNo"]);
                // Supplier and operator fall back to a dash when empty, while the source is added
                // only when present.
                _meta.Text = "供应商：" + (supplier.Length > 0 ? supplier : "—")
                    + "　时间：" + MemberPageImpl.Str(d["createTime"])
                    + "　操作员：" + (op.Length > 0 ? op : "—")
                    + (source.Length > 0 ? "　来源：" + source : "");
                double itemCount = MemberPageImpl.Num(d["itemCount"]);
                double totalQty = MemberPageImpl.Num(d["totalQty"]);
                double totalAmount = MemberPageImpl.Num(d["totalAmount"]);
                _summary.Text = "共 " + MemberPageImpl.Fmt(itemCount) + " 项　总数量 " + MemberPageImpl.Fmt(totalQty)
                    + "　总金额 ￥" + MemberPageImpl.F2(totalAmount);
                string remark = MemberPageImpl.Str(d["remark"]);
                _note.Text = "备注：" + (remark.Length > 0 ? remark : "—");
                // The grid is cleared before rows are added, so rows never pile up if the load
                // runs again.
                _grid.Rows.Clear();
                int count = 0;
                if (d["items"] is JArray items)
                    foreach (JObject it in items)
                    {
                        _grid.Rows.Add(new object[] {
                            MemberPageImpl.Str(it["barcode"]),
                            MemberPageImpl.Str(it["name"]),
                            MemberPageImpl.Fmt(MemberPageImpl.Num(it["qty"])),
                            "￥" + MemberPageImpl.F2(MemberPageImpl.Num(it["inPrice"])),
                            "￥" + MemberPageImpl.F2(MemberPageImpl.Num(it["amount"]))
                        });
                        count++;
                    }
                // An order with no items gets a danger-colored status, so the empty grid is not
                // silently shown as normal.
                _status.Text = count == 0 ? "该单没有商品明细" : "共 " + count + " 行商品明细";
                _status.ForeColor = count == 0 ? UiKit.Danger : UiKit.TextSub;
            }
            catch (ApiClientException ex)
            {
                _status.Text = ex.Message;
                // Exceptions use the same danger color as an empty order, so any problem with the
                // load stands out from the normal subdued status.
                _status.ForeColor = UiKit.Danger;
            }
        }
    }
}
