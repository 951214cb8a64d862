/*
 * Two dialogs that fetch report data through ApiClient and show it in WinForms controls.
 * DrillDialog picks one of two endpoints from its kind argument. It rebuilds the grid columns for
 * that mode, fills one row per returned record and totals quantities and amounts into a header
 * summary. ShiftCloseDialog previews the current shift's figures on load. Its confirm path then
 * posts the close request with the date and cash note, and hands the returned slip to LocalPrint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>报表明细下钻弹窗：商品=零售记录；其他=库存成本变动。</summary>
    internal class DrillDialog : Form
    {
        /// <summary>
        /// Shared client; every request in this dialog runs synchronously on the UI thread during
        /// Load.
        /// </summary>
        private readonly ApiClient _api;
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _summary;
        private readonly Button _close;
        /// <summary>
        /// True only when kind is exactly "goodsflow"; any other kind, including null, selects the
        /// stock cost flow mode for the URL, columns, row mapping and summary.
        /// </summary>
        private readonly bool _goods;
        private readonly string _barcode;
        private readonly string _from;
        private readonly string _to;

        public DrillDialog(ApiClient api, string kind, string barcode, string name, string from, string to)
        {
            _api = api;
            _goods = kind == "goodsflow";
            _barcode = barcode;
            _from = from;
            _to = to;
            // When name is empty the title shows only the barcode; otherwise the name is shown
            // with the barcode in brackets.
            Text = (_goods ? "零售记录 · " : "库存成本变动 · ") + (name.Length > 0 ? name + "（" + barcode + "）" : barcode);
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            Icon = BrandLogo.AppIcon();
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(880, 540);
            MinimumSize = new Size(640, 400);
            BackColor = UiKit.Bg;

            Panel hd = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiKit.CardBg };
            hd.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiKit.Divider });
            _summary = UiKit.Label("加载中…", UiKit.FontSmall, UiKit.TextSub);
            _summary.Location = new Point(16, 14);
            hd.Controls.Add(_summary);

            Panel bottom = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = UiKit.CardBg };
            bottom.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiKit.Divider });
            _close = UiKit.Button("关闭", 96, 34, null);
            // Initial position uses unscaled pixels; the SizeChanged handler below recomputes it
            // with Dpi scaling whenever the bottom panel resizes.
            _close.Location = new Point(ClientSize.Width - 112, 11);
            _close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            _close.Click += (s, e) => Close();
            bottom.Controls.Add(_close);
            bottom.SizeChanged += (s, e) => _close.Location = new Point(bottom.Width - UiKit.Dpi(112), UiKit.Dpi(11));

            UiKit.StyleGrid(_grid, true);
            _grid.Dock = DockStyle.Fill;
            // The fill grid is added before the docked panels so that docking places the header
            // and footer first and the grid takes the space left between them.
            Controls.Add(_grid);
            Controls.Add(bottom);
            Controls.Add(hd);
            CancelButton = _close;
            // Data loads on Load rather than in the constructor, so errors can be written into the
            // already-built summary label.
            Load += (s, e) => Reload();
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Fetches the records for the barcode and date range, rebuilds the grid and writes the
        /// totals line. A failed result or an ApiClientException leaves the error text in red in
        /// the summary.
        /// </summary>
        private void Reload()
        {
            try
            {
                // All three query values are escaped, so barcodes or range strings with '&' or
                // spaces cannot split the query.
                string url = (_goods ? "/api/report/sales-goods-flow?barcode=" : "/api/report/cost-detail/flow?barcode=")
                    + Uri.EscapeDataString(_barcode) + "&from=" + Uri.EscapeDataString(_from) + "&to=" + Uri.EscapeDataString(_to);
                ApiResult res = _api.Get(url);
                if (!res.Ok) { _summary.ForeColor = UiKit.Danger; _summary.Text = res.Message; return; }
                // A missing or non-array payload is treated as zero rows, which yields the "no
                // records" summary instead of an exception.
                JArray rows = res.Data as JArray ?? new JArray();
                _grid.SuspendLayout();
                // Columns are rebuilt on every load, which also clears any previous rows.
                SetColumns();
                double qIn = 0, aIn = 0, qOut = 0, aOut = 0;
                // Keeps the last non-empty unit seen, and the summary uses it for all totals.
                string unit = "";
                foreach (JToken r in rows)
                {
                    double qty = MemberPageImpl.Num(r["qty"]);
                    string u = MemberPageImpl.Str(r["unit"]);
                    if (u.Length > 0) unit = u;
                    string t = ReportPageImpl.ShortTime(MemberPageImpl.Str(r["createTime"]));
                    if (_goods)
                    {
                        // In sales mode every row counts as outgoing; qOut sums qty and aOut sums
                        // the paid amount, while qIn and aIn stay zero.
                        qOut += qty;
                        aOut += MemberPageImpl.Num(r["paid"]);
                        _grid.Rows.Add(t, MemberPageImpl.Str(r["orderNo"]), ReportPageImpl.QtyFmt(qty),
                            "¥" + MemberPageImpl.F2(MemberPageImpl.Num(r["price"])),
                            "¥" + MemberPageImpl.F2(MemberPageImpl.Num(r["subtotal"])),
                            "¥" + MemberPageImpl.F2(MemberPageImpl.Num(r["discount"])),
                            "¥" + MemberPageImpl.F2(MemberPageImpl.Num(r["paid"])));
                    }
                    else
                    {
                        double amt = MemberPageImpl.Num(r["amount"]);
                        // The sign of qty decides the direction. For example, rows (qty 5, amount
                        // 50) and (qty -2, amount -20) give in 5 / 50 and out 2 / 20. A row with
                        // qty 0 is shown and counted in rows.Count but adds to no total.
                        if (qty > 0) { qIn += qty; aIn += amt; }
                        else if (qty < 0) { qOut += -qty; aOut += -amt; }
                        string us = u.Length > 0 ? " " + u : "";
                        _grid.Rows.Add(t, MemberPageImpl.Str(r["bizType"]), ReportPageImpl.QtyFmt(qty) + us,
                            "¥" + MemberPageImpl.F2(MemberPageImpl.Num(r["price"])),
                            amt < 0 ? "-¥" + MemberPageImpl.F2(-amt) : "¥" + MemberPageImpl.F2(amt),
                            ReportPageImpl.QtyFmt(MemberPageImpl.Num(r["afterQty"])) + us,
                            MemberPageImpl.Str(r["bizNo"]), MemberPageImpl.Str(r["operator"]));
                    }
                }
                _grid.ResumeLayout();
                _summary.ForeColor = UiKit.TextSub;
                // us2 is only applied in the cost mode summary; the sales summary quantity is
                // shown without a unit.
                string us2 = unit.Length > 0 ? " " + unit : "";
                if (_goods)
                    _summary.Text = rows.Count == 0 ? "该范围没有销售记录"
                        : "共 " + rows.Count + " 笔　　数量 " + ReportPageImpl.QtyFmt(qOut) + "　　实收 ¥" + MemberPageImpl.F2(aOut);
                else
                    _summary.Text = rows.Count == 0 ? "该范围没有库存变动"
                        : "共 " + rows.Count + " 笔　　入库 " + ReportPageImpl.QtyFmt(qIn) + us2 + " / ¥" + MemberPageImpl.F2(aIn)
                        + "　　出库 " + ReportPageImpl.QtyFmt(qOut) + us2 + " / ¥" + MemberPageImpl.F2(aOut);
            }
            catch (ApiClientException ex)
            {
                _summary.ForeColor = UiKit.Danger;
                _summary.Text = ex.Message;
            }
        }

        /// <summary>
        /// Clears rows and columns, then adds the column set for the current mode in the same order
        /// as the values passed to Rows.Add in Reload, which fills cells by position.
        /// </summary>
        private void SetColumns()
        {
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            if (_goods)
            {
                AddCol("createTime", "时间", 150); AddCol("orderNo", "单号", 150); AddCol("qty", "数量", 80, true);
                AddCol("price", "单价", 80, true); AddCol("subtotal", "金额", 90, true);
                AddCol("discount", "优惠", 90, true); AddCol("paid", "实收", 90, true);
            }
            else
            {
                AddCol("createTime", "时间", 150); AddCol("bizType", "业务", 80); AddCol("qty", "数量", 90, true);
                AddCol("price", "单价", 80, true); AddCol("amount", "金额", 90, true); AddCol("afterQty", "结存", 90, true);
                AddCol("bizNo", "单号", 140); AddCol("operator", "操作员", 80);
            }
            // Layout is bound under a separate key per mode, so each column set keeps its own
            // stored layout.
            GridLayout.Bind(_grid, _goods ? "report.drill.goods" : "report.drill.cost");
        }

        /// <summary>
        /// FillWeight sets the relative share of width. MinimumWidth is 80% of the weight, rounded
        /// and floored at 64 before Dpi scaling. For example, weight 150 gives 120, 90 gives 72 and
        /// 80 gives 64.
        /// </summary>
        private void AddCol(string name, string title, int weight, bool right = false)
        {
            DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn
            {
                Name = name, HeaderText = title, FillWeight = weight, MinimumWidth = UiKit.Dpi(Math.Max(64, (int)Math.Round(weight * 0.8))),
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            if (right) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Headers are always centred, while the right flag only aligns numeric cell values to
            // the right.
            col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.Columns.Add(col);
        }
    }

    /// <summary>交班：预览今日统计 → 实盘现金/备注 → 确认交班（POST /api/pos/shift/close）。</summary>
    internal class ShiftCloseDialog : Form
    {
        private readonly ApiClient _api;
        private readonly TextBox _date;
        private readonly TextBox _summary;
        private readonly Label _info;

        public ShiftCloseDialog(ApiClient api)
        {
            _api = api;
            Text = "交班";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 320);
            BackColor = UiKit.Bg;

            Label l1 = UiKit.Label("交班日期", UiKit.FontNormal, null);
            l1.Location = new Point(28, 28);
            // Defaults to today in yyyy-MM-dd; the user may edit it, and the trimmed text is sent
            // both in the preview query and the close body.
            _date = UiKit.Input(140, DateTime.Now.ToString("yyyy-MM-dd"));
            _date.Location = new Point(120, 24);
            _info = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _info.Location = new Point(28, 70);
            _info.MaximumSize = new Size(380, 0);
            Label l2 = UiKit.Label("现金实盘 / 备注", UiKit.FontNormal, null);
            l2.Location = new Point(28, 150);
            _summary = new TextBox { Location = new Point(28, 174), Width = 380, Height = 60, Multiline = true, Font = UiKit.FontNormal };

            Button bOk = UiKit.PrimaryButton("打印交班单并交班", 190, 42, null);
            bOk.Location = new Point(28, 254);
            // The confirm button calls the local Close(bool) overload with noPrint false, so the
            // printing path is used.
            bOk.Click += (s, e) => Close(false);
            Button bCancel = UiKit.Button("取消", 110, 42, null);
            bCancel.Location = new Point(240, 254);
            // Setting DialogResult closes the form when it is shown modally; no request is sent.
            bCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { l1, _date, _info, l2, _summary, bOk, bCancel });
            Load += (s, e) => Preview();
            UiKit.FitDialog(this);
        }

        private void Preview()
        {
            try
            {
                ApiResult res = _api.Get("/api/report/shift?date=" + Uri.EscapeDataString(_date.Text.Trim()) + "&sinceLast=1");
                if (!res.Ok) { _info.Text = res.Message; return; }
                // Assumes Data is a JSON object when Ok is true; a different payload type would
                // throw InvalidCastException, which the catch below does not handle.
                JObject d = (JObject)res.Data;
                // The 'T' separator is replaced so the value splits as "yyyy-MM-dd HH:mm…" for the
                // substring checks below.
                string sinceRaw = MemberPageImpl.Str(d["sinceTime"]).Replace('T', ' ');
                string ss;
                if (sinceRaw.Length == 0)
                    ss = "统计起点：今日 00:00（尚未交班）";
                else
                {
                    bool today = sinceRaw.Length >= 10 && sinceRaw.Substring(0, 10) == DateTime.Now.ToString("yyyy-MM-dd");
                    // With at least 16 characters, a same-day time shows only "HH:mm" (offset 11,
                    // length 5), and an earlier day shows "MM-dd HH:mm" (offset 5, length 11).
                    // Shorter strings are shown unchanged.
                    string since = sinceRaw.Length >= 16 ? (today ? sinceRaw.Substring(11, 5) : sinceRaw.Substring(5, 11)) : sinceRaw;
                    ss = "统计起点：" + since + "（上次交班后）";
                }
                _info.Text = "收银员 " + MemberPageImpl.Str(d["operator"])
                    + "\r\n销售 " + MemberPageImpl.Str(d["saleCount"]) + " 笔，实收 " + MemberPageImpl.F2(MemberPageImpl.Num(d["salePayable"]))
                    + "\r\n退货 " + MemberPageImpl.Str(d["refundCount"]) + " 笔，金额 " + MemberPageImpl.F2(MemberPageImpl.Num(d["refundAmount"]))
                    + "\r\n" + ss;
            }
            catch (ApiClientException ex) { _info.Text = ex.Message; }
        }

        /// <summary>
        /// Builds the close request from the date and trimmed note and posts it. Failures show an
        /// error and leave the dialog open. Success sets DialogResult to OK.
        /// </summary>
        private void Close(bool noPrint)
        {
            JObject body = new JObject
            {
                ["date"] = _date.Text.Trim(),
                ["summary"] = _summary.Text.Trim()
            };
            // With noPrint the body is flagged selfPrint directly; otherwise LocalPrint.MarkSelf
            // adjusts the body before it is sent.
            if (noPrint) body["selfPrint"] = true;
            else Telvoro.Pos.Core.Http.LocalPrint.MarkSelf(body);  // 交班单走本机打印机
            try
            {
                ApiResult res = _api.Post("/api/pos/shift/close", body);
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); return; }
                if (noPrint)
                    UiKit.Info(this, "交班完成（未打印）", "提示");
                else
                {
                    // 交班单 → 打印机（打印失败不阻断交班）
                    Telvoro.Pos.Core.Http.LocalPrint.AfterSlip(res.Data as JObject);
                    UiKit.Info(this, "交班完成\r\n交班单已发送到打印机（打印失败不阻断交班）", "提示");
                }
                // Only reached after a successful post, so callers can treat OK as a completed
                // shift close.
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }
    }
}
