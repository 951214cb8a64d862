/*
 * Shows a single sale read-only in SaleDetailDialog and lets the user return some or all of its
 * items in RefundDialog; both fetch the same /api/sale/detail document by order number. Each grid
 * row keeps its item JObject in Tag, and later formatting, estimating and submitting read it back
 * from there. In RefundDialog, LoadDetail fills the grid and sets the payable-to-total ratio, and
 * each checkbox or quantity edit reruns UpdateEstimate. Submit validates the checked rows, posts
 * them to /api/sale/refund and shows the server's figures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using Newtonsoft.Json.Linq;

using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
  /// <summary>销售单明细（只读）。</summary>
  internal class SaleDetailDialog : Form
  {
    /// <summary>
    /// Holds one row per sale item. Cells keep raw numbers and the row Tag keeps the item object
    /// that the CellFormatting handler formats from.
    /// </summary>
    private readonly DataGridView _grid = new DataGridView();

    /// <summary>
    /// Builds the layout, then loads the order synchronously in the constructor. On an API failure
    /// it shows an error and leaves the labels and grid empty.
    /// </summary>
    public SaleDetailDialog(ApiClient api, string orderNo)
    {
      Text = "销售单明细"; Font = UiKit.FontNormal; StartPosition = FormStartPosition.CenterParent;
      FormBorderStyle = FormBorderStyle.Sizable; Icon = BrandLogo.AppIcon(); MaximizeBox = false;
      ClientSize = new Size(800, 560); MinimumSize = new Size(700, 480); BackColor = UiKit.Bg;

      var header = new Panel { Dock = DockStyle.Top, Height = 84, BackColor = UiKit.CardBg };
      header.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiKit.Divider });
      var lblOrder = UiKit.Label("单号", UiKit.FontBold); lblOrder.Location = new Point(20, 16);
      var lblOrderV = UiKit.Label("—", UiKit.F(11f, FontStyle.Bold)); lblOrderV.Location = new Point(64, 15);
      var lblStatus = UiKit.Label("", UiKit.FontNormal, UiKit.TextSub); lblStatus.Location = new Point(20, 50);
      var lblInfo = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); lblInfo.Location = new Point(140, 52);
      header.Controls.AddRange(new Control[] { lblOrder, lblOrderV, lblStatus, lblInfo });

      _grid.Dock = DockStyle.Fill;
      // Column indexes follow the AddCol order: 0 barcode, 1 name, 2 price, 3 qty, 4 subtotal, 5
      // refunded, 6 refundable. The CellFormatting handler depends on these positions.
      UiKit.StyleGrid(_grid, "sale.detail", true);
      AddCol("条码", 120, false); AddCol("商品名称", 190, false);
      AddCol("单价", 76, true); AddCol("数量", 66, true);
      AddCol("金额", 88, true); AddCol("已退", 66, true); AddCol("可退", 66, true);
      _grid.CellFormatting += (s, e) =>
      {
        // Guards against header cells and rows without an item Tag, which fall back to default
        // formatting.
        if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count) return;
        if (!(_grid.Rows[e.RowIndex].Tag is Newtonsoft.Json.Linq.JObject it)) return;
        // Price and subtotal are rendered from the Tag's JSON values as money strings, while the
        // raw numbers stay in the cells.
        if (e.ColumnIndex == 2 || e.ColumnIndex == 4)
          e.Value = SaleFlowPageImpl.MoneyF(SaleFlowPageImpl.Num(it[e.ColumnIndex == 2 ? "price" : "subtotal"]));
        else if (e.ColumnIndex == 3) e.Value = ReportPageImpl.QtyFmt(SaleFlowPageImpl.Num(it["qty"]));
        else if (e.ColumnIndex == 5)
        {
          // A line with nothing returned yet shows a dash instead of a zero quantity. For example,
          // refundedQty 0 gives "—", and 1.5 gives the formatted quantity.
          var rq = SaleFlowPageImpl.Num(it["refundedQty"]);
          e.Value = rq > 0 ? ReportPageImpl.QtyFmt(rq) : "—";
        }
        else if (e.ColumnIndex == 6) e.Value = ReportPageImpl.QtyFmt(SaleFlowPageImpl.Num(it["refundableQty"]));
      };

      var bottom = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = UiKit.CardBg };
      bottom.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiKit.Divider });
      var lblSum = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); lblSum.Location = new Point(20, 22);
      var lblPayable = UiKit.Label("", UiKit.FontBigBtn, UiKit.Primary); lblPayable.Location = new Point(360, 14);
      // The initial position only holds until the first SizeChanged, which re-anchors the button
      // to the right edge.
      var close = UiKit.Button("关 闭", 96, 36); close.Anchor = AnchorStyles.Top | AnchorStyles.Right; close.Location = new Point(bottom.Width - 112, 13);
      close.Click += (s, e) => Close();
      bottom.Controls.AddRange(new Control[] { lblSum, lblPayable, close });
      // Keeps Close a DPI-scaled 112 from the panel's right edge whenever the bottom panel
      // resizes.
      bottom.SizeChanged += (s, e) => close.Location = new Point(bottom.Width - UiKit.Dpi(112), UiKit.Dpi(13));

      // The Fill grid is added before the docked panels, so header and bottom take their edges
      // first and the grid fills the remainder.
      Controls.Add(_grid); Controls.Add(bottom); Controls.Add(header);
      // Enter and Esc both close this read-only dialog.
      AcceptButton = close; CancelButton = close;
      UiKit.FitDialog(this);

      try
      {
        // The order number is escaped so characters such as & or spaces cannot break the query
        // string.
        var r = api.Get("/api/sale/detail?orderNo=" + Uri.EscapeDataString(orderNo));
        // A failed response with an empty message falls back to a generic load-failure text.
        if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "加载失败", "错误"); return; }
        var po = r.Data as Newtonsoft.Json.Linq.JObject;
        if (po == null) { UiKit.Error(this, "单据数据无效", "错误"); return; }
        lblOrderV.Text = SaleFlowPageImpl.Str(po["orderNo"]);
        string status = SaleFlowPageImpl.Str(po["status"]);
        // A blank status is shown as completed.
        lblStatus.Text = "状态：" + (status.Length == 0 ? "完成" : status);
        string phone = SaleFlowPageImpl.Str(po["memberPhone"]);
        string pay = SaleFlowPageImpl.Str(po["payMethod"]);
        var refunded = SaleFlowPageImpl.Num(po["refundedAmount"]);
        // Fields are joined with ideographic spaces. A blank phone is shown as a walk-in customer,
        // and a blank pay method as a dash.
        string info = "时间：" + ReportPageImpl.ShortTime(SaleFlowPageImpl.Str(po["createTime"])) + "\u3000收银员：" + SaleFlowPageImpl.Str(po["operator"])
          + "\u3000会员：" + (phone.Length == 0 ? "散客" : phone) + "\u3000支付：" + (pay.Length == 0 ? "—" : pay);
        // The refunded amount is appended only when it is positive.
        if (refunded > 0) info += "\u3000已退：" + SaleFlowPageImpl.MoneyF(refunded);
        lblInfo.Text = info;
        _grid.Rows.Clear();
        if (po["items"] is Newtonsoft.Json.Linq.JArray arr)
        {
          foreach (var tok in arr)
          {
            // Items that are not JSON objects are skipped without a row.
            if (!(tok is Newtonsoft.Json.Linq.JObject it)) continue;
            int i = _grid.Rows.Add(
              SaleFlowPageImpl.Str(it["barcode"]), SaleFlowPageImpl.Str(it["name"]),
              SaleFlowPageImpl.Num(it["price"]), ReportPageImpl.QtyFmt(SaleFlowPageImpl.Num(it["qty"])),
              SaleFlowPageImpl.Num(it["subtotal"]),
              SaleFlowPageImpl.Num(it["refundedQty"]), SaleFlowPageImpl.Num(it["refundableQty"]));
            // Storing the item lets CellFormatting re-read price, qty and refund counts for
            // display.
            _grid.Rows[i].Tag = it;
          }
        }
        lblSum.Text = "合计 " + SaleFlowPageImpl.MoneyF(SaleFlowPageImpl.Num(po["total"])) + "\u3000优惠 " + SaleFlowPageImpl.MoneyF(SaleFlowPageImpl.Num(po["discount"]));
        lblPayable.Text = "实付 " + SaleFlowPageImpl.MoneyF(SaleFlowPageImpl.Num(po["payable"]));
      }
      catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
    }

    /// <summary>
    /// Adds an auto-fill text column whose width share is the weight; numeric columns are
    /// right-aligned.
    /// </summary>
    private void AddCol(string header, int weight, bool right)
    {
      var c = new DataGridViewTextBoxColumn { HeaderText = header, FillWeight = weight };
      if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
      _grid.Columns.Add(c);
    }
  }

  /// <summary>退货弹窗：整单退 / 部分退（POST /api/sale/refund）。</summary>
  internal class RefundDialog : Form
  {
    /// <summary>
    /// Column positions for the checkbox and editable quantity. The estimate column is index 7,
    /// used as a literal below.
    /// </summary>
    private const int ColCheck = 0, ColQty = 6;
    private readonly ApiClient _api;
    private readonly string _orderNo;
    private readonly DataGridView _grid = new DataGridView();
    private readonly CheckBox _all;
    private readonly TextBox _reason;
    private readonly Label _est;
    private readonly Button _ok;
    private readonly Label _err;
    /// <summary>
    /// Ratio of payable to total, set in LoadDetail and applied to every line estimate so that
    /// order discounts are spread proportionally.
    /// </summary>
    private double _factor;

    /// <summary>
    /// Loads the order at construction time. On failure LoadDetail closes the form.
    /// </summary>
    public RefundDialog(ApiClient api, string orderNo)
    {
      _api = api; _orderNo = orderNo;
      Text = "退货 - " + orderNo; Font = UiKit.FontNormal; StartPosition = FormStartPosition.CenterParent;
      FormBorderStyle = FormBorderStyle.FixedSingle; Icon = BrandLogo.AppIcon(); MaximizeBox = false; MinimizeBox = false;
      ClientSize = new Size(780, 580); BackColor = UiKit.Bg;

      var tip = UiKit.Label("勾选要退货的商品行（可修改退货数量），未勾选的行不退。", UiKit.FontSmall, UiKit.TextSub); tip.Location = new Point(20, 16);
      _all = new CheckBox { Text = "全选（整单退货）", Font = UiKit.FontNormal, AutoSize = true, Location = new Point(20, 46) };
      _all.CheckedChanged += (s, e) => SetAll(_all.Checked);

      _grid.Location = new Point(20, 76); _grid.Size = new Size(740, 312);
      UiKit.StyleGrid(_grid, "sale.refund", true);
      _grid.ReadOnly = false;                                   // 数量需直接编辑
      _grid.EditMode = DataGridViewEditMode.EditOnEnter;

      var chk = new DataGridViewCheckBoxColumn { HeaderText = "退货", FillWeight = 44, ReadOnly = false };
      _grid.Columns.Add(chk);
      AddCol("商品名称", 150, false, true);
      AddCol("单价", 66, true, true);
      AddCol("已购", 60, true, true);
      AddCol("已退", 60, true, true);
      AddCol("可退", 60, true, true);
      // Only the return-quantity column is editable; every other text column is read-only.
      AddCol("退货数量", 76, true, false);
      AddCol("预计退款", 84, true, true);

      _grid.CellValueChanged += OnCellChanged;
      // Commits a checkbox edit as soon as it becomes dirty, so CellValueChanged fires on the
      // click rather than when the cell loses focus.
      _grid.CurrentCellDirtyStateChanged += (s, e) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };

      var lblReason = UiKit.Label("退货原因（可选）", UiKit.FontNormal); lblReason.Location = new Point(20, 406);
      _reason = UiKit.Input(300, ""); _reason.Location = new Point(160, 402);
      _est = UiKit.Label("未选择商品", UiKit.FontBold, UiKit.Danger); _est.Location = new Point(20, 446);
      _err = UiKit.Label("", UiKit.FontSmall, UiKit.Danger); _err.Location = new Point(20, 474);
      _ok = UiKit.DangerButton("确认退货", 130, 40); _ok.Location = new Point(518, 508);
      _ok.Click += (s, e) => Submit();
      var cancel = UiKit.Button("取 消", 104, 40); cancel.Location = new Point(656, 508);
      cancel.Click += (s, e) => Close();

      Controls.AddRange(new Control[] { tip, _all, _grid, lblReason, _reason, _est, _err, _ok, cancel });
      AcceptButton = _ok; CancelButton = cancel;
      UiKit.FitDialog(this);
      LoadDetail();
    }

    private void AddCol(string header, int weight, bool right, bool readOnly)
    {
      var c = new DataGridViewTextBoxColumn { HeaderText = header, FillWeight = weight, ReadOnly = readOnly };
      if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
      _grid.Columns.Add(c);
    }

    /// <summary>
    /// Rebuilds the grid from the server copy of the order, listing only lines that can still be
    /// returned.
    /// </summary>
    private void LoadDetail()
    {
      try
      {
        var r = _api.Get("/api/sale/detail?orderNo=" + Uri.EscapeDataString(_orderNo));
        // Closing from inside the constructor disposes the dialog when loading fails; callers
        // check IsDisposed before showing it.
        if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "加载单据失败", "错误"); Close(); return; }
        if (!(r.Data is Newtonsoft.Json.Linq.JObject po)) { UiKit.Error(this, "单据数据无效", "错误"); Close(); return; }
        double total = SaleFlowPageImpl.Num(po["total"]), payable = SaleFlowPageImpl.Num(po["payable"]);
        // For example, total 100 and payable 90 give a factor of 0.9. A total of zero or less
        // gives 0, so every estimate reads 0.00.
        _factor = total > 0 ? payable / total : 0;
        _grid.Rows.Clear();
        if (po["items"] is Newtonsoft.Json.Linq.JArray arr)
        {
          foreach (var tok in arr)
          {
            if (!(tok is Newtonsoft.Json.Linq.JObject it)) continue;
            var canRet = SaleFlowPageImpl.Num(it["refundableQty"]);
            // A line with refundableQty 0 or less is skipped, so the grid may end up empty.
            if (canRet <= 0) continue;                          // 已退完的行不出现在可退列表里
            // Row cells in order: unchecked box, name with an exchange mark, formatted price,
            // bought, refunded, refundable, an empty return quantity and an empty estimate. Values
            // are stored already formatted, so no CellFormatting is needed.
            int i = _grid.Rows.Add(false, SaleFlowPageImpl.Str(it["name"]) + (IsExchangeItem(it) ? "（兑）" : ""), SaleFlowPageImpl.MoneyF(SaleFlowPageImpl.Num(it["price"])),
              ReportPageImpl.QtyFmt(SaleFlowPageImpl.Num(it["qty"])), ReportPageImpl.QtyFmt(SaleFlowPageImpl.Num(it["refundedQty"])),
              ReportPageImpl.QtyFmt(canRet), "", "");
            _grid.Rows[i].Tag = it;
          }
        }
        if (_grid.Rows.Count == 0) { _ok.Enabled = false; _est.Text = "该单据商品已全部退货"; }
        UpdateEstimate();
      }
      catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); Close(); }
    }

    /// <summary>
    /// A null or non-boolean cell value counts as unchecked.
    /// </summary>
    private static bool IsChecked(DataGridViewRow row) => row.Cells[ColCheck].Value is bool b && b;
    /// <summary>
    /// True only when isExchange is an actual JSON boolean true. Strings or numbers do not count.
    /// </summary>
    private static bool IsExchangeItem(Newtonsoft.Json.Linq.JObject it)
    {
      var tok = it?["isExchange"];
      return tok != null && tok.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && tok.Value<bool>();
    }

    /// <summary>
    /// Backs the select-all box by setting every row's check. The estimate is then recomputed once.
    /// </summary>
    private void SetAll(bool on)
    {
      foreach (DataGridViewRow row in _grid.Rows) row.Cells[ColCheck].Value = on;
      UpdateEstimate();
    }

    /// <summary>勾复选框会自动把退货数量拉满到可退数。</summary>
    private void OnCellChanged(object sender, DataGridViewCellEventArgs e)
    {
      // The estimate column is written by UpdateEstimate itself; some runtimes raise this event on
      // every write, so reacting to it would recurse without end.
      if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.ColumnIndex == 7) return;
      var row = _grid.Rows[e.RowIndex];
      if (!(row.Tag is Newtonsoft.Json.Linq.JObject it)) return;
      // Checking a row fills its quantity with the full refundable amount. Unchecking leaves the
      // quantity as it was, but unchecked rows are ignored by the estimate and by Submit.
      if (e.ColumnIndex == ColCheck && IsChecked(row))
        row.Cells[ColQty].Value = ReportPageImpl.QtyFmt(SaleFlowPageImpl.Num(it["refundableQty"]));
      UpdateEstimate();
    }

    /// <summary>
    /// Recomputes each checked row's estimated refund and the summary label. Unchecked rows have
    /// their estimate cell cleared.
    /// </summary>
    private void UpdateEstimate()
    {
      int n = 0; double amt = 0, restoreEst = 0;
      foreach (DataGridViewRow row in _grid.Rows)
      {
        if (!(row.Tag is Newtonsoft.Json.Linq.JObject it)) continue;
        if (!IsChecked(row)) { row.Cells[7].Value = ""; continue; }
        // The quantity cell may hold user-typed text or a QtyFmt string, so it is turned into an
        // invariant-culture string before parsing.
        SaleFlowPageImpl.TryNum(Convert.ToString(row.Cells[ColQty].Value, System.Globalization.CultureInfo.InvariantCulture), out var q);
        // Each line is price × quantity × _factor, rounded to cents. With price 10, qty 2 and
        // factor 0.9, that gives 18.00.
        double a = Math.Round(SaleFlowPageImpl.Num(it["price"]) * q * _factor, 2);
        row.Cells[7].Value = SaleFlowPageImpl.MoneyF(a);
        amt += a; n++;
        // Points-exchange lines also estimate the points given back. With exchangePoints 50, qty 2
        // and unitFactor missing or not positive (so 1), that is 100 points.
        if (q > 0 && IsExchangeItem(it))
        {
          var uf = SaleFlowPageImpl.Num(it["unitFactor"]); if (uf <= 0) uf = 1;
          restoreEst += Math.Round(SaleFlowPageImpl.Num(it["exchangePoints"]) * q * uf, 2);
        }
      }
      var restNote = restoreEst > 0 ? "；回补积分 " + ReportPageImpl.QtyFmt(Math.Round(restoreEst, 2)) : "";
      // The summary notes that the server's settlement decides the final amount. The points part
      // appears only when restoreEst is above 0.
      _est.Text = n == 0 ? "未选择商品" : "预计退款 " + SaleFlowPageImpl.MoneyF(amt) + "（" + n + " 行" + restNote + "，以服务端结算为准）";
    }

    /// <summary>有 itemId 时一并提交，否则仅按条码退。</summary>
    private void Submit()
    {
      _err.Text = "";
      // Ends any in-progress quantity edit so that the typed value is what gets validated.
      _grid.EndEdit();
      var rows = new Newtonsoft.Json.Linq.JArray();
      int n = 0;
      foreach (DataGridViewRow row in _grid.Rows)
      {
        if (!IsChecked(row)) continue;
        if (!(row.Tag is Newtonsoft.Json.Linq.JObject it)) continue;
        var name = SaleFlowPageImpl.Str(it["name"]);
        // Stops at the first checked row whose quantity is unparsable or 0 or less, and names the
        // item in the error.
        if (!SaleFlowPageImpl.TryNum(Convert.ToString(row.Cells[ColQty].Value, System.Globalization.CultureInfo.InvariantCulture), out var q) || q <= 0) { _err.Text = "退货数量必须大于 0：" + name; return; }
        var max = SaleFlowPageImpl.Num(it["refundableQty"]);
        // The 1e-9 slack keeps floating-point noise from rejecting a quantity equal to the
        // refundable amount.
        if (q > max + 1e-9) { _err.Text = "退货数量超过可退数量：" + name + "（可退 " + ReportPageImpl.QtyFmt(max) + "）"; return; }
        var it2 = new Newtonsoft.Json.Linq.JObject
        {
          ["barcode"] = SaleFlowPageImpl.Str(it["barcode"]),
          ["qty"] = q
        };
        // The item id is truncated to a long and sent only when positive.
        long itemId = (long)SaleFlowPageImpl.Num(it["itemId"]);
        if (itemId > 0) it2["itemId"] = itemId;
        rows.Add(it2);
        n++;
      }
      if (n == 0) { _err.Text = "请勾选要退货的商品"; return; }
      // The confirmation includes the current estimate text so the user sees the expected amount
      // before posting.
      if (!UiKit.Confirm(this, "确定退货 " + n + " 行商品？" + _est.Text, "确认")) return;
      // Disabling the button while the request runs prevents a second submission from a double
      // click.
      _ok.Enabled = false;
      try
      {
        var body = new Newtonsoft.Json.Linq.JObject { ["orderNo"] = _orderNo, ["items"] = rows };
        var reason = _reason.Text.Trim();
        if (reason.Length > 0) body["reason"] = reason;
        var r = _api.Post("/api/sale/refund", body);
        // A rejected refund keeps the dialog open and shows the server message, or a generic
        // failure text.
        if (!r.Ok) { _err.Text = r.Message.Length > 0 ? r.Message : "退货失败"; return; }
        // A missing or non-object payload is replaced with an empty object, so the summary still
        // builds from blank fields.
        var rd = r.Data as Newtonsoft.Json.Linq.JObject ?? new Newtonsoft.Json.Linq.JObject();
        var msg = "退货成功！\n\n退款单号：" + SaleFlowPageImpl.Str(rd["refundNo"]) + "\n退款金额：" + SaleFlowPageImpl.MoneyF(SaleFlowPageImpl.Num(rd["amount"])) + "\n退款方式：" + SaleFlowPageImpl.Str(rd["payMethod"]);
        var deducted = SaleFlowPageImpl.Num(rd["pointsDeducted"]);
        // Each optional line (points deducted, points restored, restore-skipped note, stored
        // balance returned, original-route refund) is added only when its value is positive or
        // non-empty.
        if (deducted > 0) msg += "\n扣除积分：" + ReportPageImpl.QtyFmt(deducted);
        var restored = SaleFlowPageImpl.Num(rd["pointsRestored"]);
        if (restored > 0) msg += "\n回补积分：" + ReportPageImpl.QtyFmt(restored);
        var skipped = SaleFlowPageImpl.Str(rd["pointsRestoreSkipped"]);
        if (skipped.Length > 0) msg += "\n提示：" + skipped;
        var balRef = SaleFlowPageImpl.Num(rd["balanceRefunded"]);
        if (balRef > 0) msg += "\n退回储值：" + SaleFlowPageImpl.MoneyF(balRef);
        var lkRef = SaleFlowPageImpl.Num(rd["lkRefunded"]);
        if (lkRef > 0) msg += "\n拉卡拉原路退回：" + SaleFlowPageImpl.MoneyF(lkRef);
        UiKit.Info(this, msg, "提示");
        // Setting OK ends the modal dialog and tells the caller the refund went through.
        DialogResult = DialogResult.OK;
      }
      catch (ApiClientException ex) { _err.Text = ex.Message; }
      finally { _ok.Enabled = true; }
    }
  }
}
