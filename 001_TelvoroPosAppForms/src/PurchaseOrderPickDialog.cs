/*
 * Lists stock-in orders, optionally filtered by a keyword, and lets the user pick one whose order
 * number is returned in PickedOrderNo. LoadOrders runs on Load, on Enter in the keyword box and on
 * the query button; each run replaces the grid rows and _list with the server's answer. A
 * double-click or the select button passes a row index to Pick. Pick closes the dialog with OK
 * only when that row holds a non-empty order number.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telvoro.Pos.Core.App;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>选择原入库单：载入其明细供「已入库退货出库」。复用 stock.orders 接口的 keyword 查询。</summary>
    internal class PurchaseOrderPickDialog : Form
    {
        private readonly ApiClient _api;
        private readonly TextBox _keyword;
        private readonly DataGridView _grid;
        private readonly Label _note;
        /// <summary>
        /// Mirrors the loaded orders. It feeds only the count in the note, while Pick reads the
        /// grid itself.
        /// </summary>
        private readonly List<JObject> _list = new List<JObject>();

        /// <summary>
        /// Null until Pick runs. Pick can leave an empty string here without closing the dialog, so
        /// the value only counts after an OK result.
        /// </summary>
        public string PickedOrderNo { get; private set; }

        /// <summary>默认题头「选择原入库单（载入可退明细）」；title 非空时覆盖。</summary>
        public PurchaseOrderPickDialog(ApiClient api) : this(api, null) { }

        public PurchaseOrderPickDialog(ApiClient api, string title)
        {
            _api = api;
            Text = string.IsNullOrEmpty(title) ? "选择原入库单（载入可退明细）" : title;
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(780, 540);
            BackColor = UiKit.Bg;

            _keyword = UiKit.Input(260, "");
            _keyword.Location = new Point(12, 16);
            // Enter runs the query, and SuppressKeyPress keeps the key from reaching the text box.
            _keyword.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadOrders(); } };
            var btnQuery = UiKit.WithGlyph(UiKit.PrimaryButton("查询", 76, 28), ButtonGlyph.Search);
            btnQuery.Location = new Point(282, 15);
            btnQuery.Click += delegate { LoadOrders(); };
            _note = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _note.Location = new Point(372, 21);

            UiKit.StyleGrid(_grid = new DataGridView(), "stock.orders.pick", true);
            _grid.Columns.Add("orderNo", "单号");
            _grid.Columns.Add("supplier", "供应商");
            _grid.Columns.Add("itemCount", "项数");
            _grid.Columns.Add("totalAmount", "金额");
            _grid.Columns.Add("createTime", "时间");
            _grid.Columns["orderNo"].FillWeight = 22;
            _grid.Columns["supplier"].FillWeight = 22;
            _grid.Columns["itemCount"].FillWeight = 10;
            _grid.Columns["totalAmount"].FillWeight = 16;
            _grid.Columns["createTime"].FillWeight = 30;
            _grid.Location = new Point(12, 54);
            _grid.Size = new Size(756, 420);
            _grid.CellDoubleClick += delegate (object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0) Pick(e.RowIndex);
            };

            var btnOk = UiKit.WithGlyph(UiKit.PrimaryButton("选择", 120, 36), ButtonGlyph.Check);
            btnOk.Location = new Point(12, 488);
            btnOk.Click += delegate
            {
                // With no current row, the button does nothing.
                if (_grid.CurrentRow != null && _grid.CurrentRow.Index >= 0) Pick(_grid.CurrentRow.Index);
            };
            var btnCancel = UiKit.WithGlyph(UiKit.Button("取消", 100, 36), ButtonGlyph.Cross);
            btnCancel.Location = new Point(144, 488);
            btnCancel.Click += delegate { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { _keyword, btnQuery, _note, _grid, btnOk, btnCancel });
            Load += delegate { LoadOrders(); };
            UiKit.FitDialog(this);
        }

        private void LoadOrders()
        {
            try
            {
                string kw = _keyword.Text.Trim();
                // At most 100 orders are requested. An empty keyword sends no keyword parameter,
                // and a non-empty one is URL-escaped.
                var r = _api.Get("/api/stock/in/orders?limit=100" + (kw.Length == 0 ? "" : "&keyword=" + Uri.EscapeDataString(kw)));
                // A failed response keeps the previously shown rows and only displays the server
                // message.
                if (!r.Ok)
                {
                    _note.Text = r.Message;
                    return;
                }
                // The grid and the list are cleared together, so each load starts from nothing
                // rather than appending.
                _grid.Rows.Clear();
                _list.Clear();
                var arr = r.Data as JArray;
                if (arr != null)
                {
                    foreach (JObject o in arr)
                    {
                        _list.Add(o);
                        // Item counts are formatted with Fmt, and amounts get a yuan sign and two
                        // decimals through F2.
                        _grid.Rows.Add(MemberPageImpl.Str(o["orderNo"]), MemberPageImpl.Str(o["supplier"]),
                            MemberPageImpl.Fmt(MemberPageImpl.Num(o["itemCount"])),
                            "¥" + MemberPageImpl.F2(MemberPageImpl.Num(o["totalAmount"])), MemberPageImpl.Str(o["createTime"]));
                    }
                }
                _note.Text = _list.Count == 0 ? "没有匹配单据" : "共 " + _list.Count + " 单（双击选择）";
            }
            catch (ApiClientException ex) { _note.Text = ex.Message; }
        }

        /// <summary>
        /// The order number is read from the row's own cell, so it matches the row shown even
        /// after the grid has been sorted.
        /// </summary>
        private void Pick(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return;
            PickedOrderNo = Convert.ToString(_grid.Rows[rowIndex].Cells["orderNo"].Value);
            // Convert.ToString turns a null cell into an empty string, so a row without an order
            // number leaves the dialog open.
            if (PickedOrderNo.Length == 0) return;
            DialogResult = DialogResult.OK;
        }
    }
}
