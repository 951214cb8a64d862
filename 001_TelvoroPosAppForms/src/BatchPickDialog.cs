/*
 * Lets the user tick products from the goods list, filtered by category buttons, and returns them
 * as JSON rows for a stock-in batch, one row per product. On Load, LoadGoods fetches the list once
 * into _source. RenderCats builds the category buttons from that list, and ApplyFilter rebuilds
 * the grid and _shown from _source and the current _category. Ticks live in _checked, keyed by
 * barcode, so they survive category switches. ConfirmPick turns the ticks into Picked and closes
 * with OK. Barcodes already in _inBatch are greyed, cannot be ticked and are skipped on confirm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Telvoro.Pos.Core.App;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>批量选品：从商品档案分类列表中勾选，确定后追加到入库明细。</summary>
    internal class BatchPickDialog : Form
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Barcodes already in the caller's batch. When the caller passes a set, ConfirmPick adds
        /// the new barcodes to that same set, so the caller sees them.
        /// </summary>
        private readonly HashSet<string> _inBatch;
        private readonly string _supplier;   // 渠道价供货商口径（进价取该供货商上次采购价）
        private readonly FlowLayoutPanel _cats;
        private readonly DataGridView _grid;
        private readonly Label _note;
        private readonly Button _btnAdd;

        /// <summary>
        /// Every goods row from the single load. Filtering never shrinks this list, and ConfirmPick
        /// walks it.
        /// </summary>
        private readonly List<JObject> _source = new List<JObject>();
        /// <summary>
        /// The rows currently in the grid, in the same order as they were added, so a grid row
        /// index maps to a goods object here.
        /// </summary>
        private readonly List<JObject> _shown = new List<JObject>();
        /// <summary>
        /// Ticked barcodes. The set is kept across category changes, and ApplyFilter reads it to
        /// redraw the checkboxes.
        /// </summary>
        private readonly HashSet<string> _checked = new HashSet<string>();
        private readonly List<JObject> _picked = new List<JObject>();
        private string _category;   // null = 全部

        /// <summary>本次勾选的商品，JSON 形状同入库明细：{barcode, name, qty, inPrice, unitName}。</summary>
        public List<JObject> Picked { get { return _picked; } }

        public BatchPickDialog(ApiClient api, HashSet<string> inBatch, string supplier = null)
        {
            _api = api;
            _inBatch = inBatch ?? new HashSet<string>();
            _supplier = supplier ?? "";
            Text = string.IsNullOrWhiteSpace(_supplier) ? "批量选品（勾选后加入明细）· 未填供货商：进价按成本价" : "批量选品（勾选后加入明细）· 进价按「" + _supplier.Trim() + "」上次采购价";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(860, 580);
            BackColor = UiKit.Bg;

            _cats = new FlowLayoutPanel
            {
                Location = new Point(12, 12), Size = new Size(836, 72),
                AutoScroll = true, BackColor = UiKit.SurfaceAlt
            };

            UiKit.StyleGrid(_grid = new DataGridView(), "stock.batch.pick", true);
            // The checkbox column is read-only, so the grid never edits it itself. A CellClick on
            // any cell of a row toggles it through ToggleCheck, which keeps _checked and the cell
            // in step.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "sel", HeaderText = "选择", FillWeight = 8, ReadOnly = true });
            _grid.Columns.Add("name", "品名");
            _grid.Columns.Add("barcode", "条码");
            _grid.Columns.Add("stock", "库存");
            _grid.Columns.Add("cost", "上次进价");
            _grid.Columns["name"].FillWeight = 36;
            _grid.Columns["barcode"].FillWeight = 20;
            _grid.Columns["stock"].FillWeight = 16;
            _grid.Columns["cost"].FillWeight = 20;
            _grid.CellClick += delegate (object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0) ToggleCheck(e.RowIndex);
            };
            _grid.Location = new Point(12, 92);
            _grid.Size = new Size(836, 420);

            _note = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _note.Location = new Point(348, 544);

            var btnAll = UiKit.Button("全选", 100, 32);
            ((RoundButton)btnAll).Glyph = ButtonGlyph.Check;
            btnAll.Location = new Point(12, 537);
            btnAll.Click += delegate { SelectAllShown(); };
            var btnClear = UiKit.Button("清空勾选", 120, 32);
            ((RoundButton)btnClear).Glyph = ButtonGlyph.Cross;
            btnClear.Location = new Point(118, 537);
            // Clearing only empties the tick set; ApplyFilter then redraws the rows unticked and
            // resets the counts.
            btnClear.Click += delegate { _checked.Clear(); ApplyFilter(); };
            var btnClose = UiKit.Button("关闭", 96, 32);
            ((RoundButton)btnClose).Glyph = ButtonGlyph.Cross;
            btnClose.Location = new Point(580, 537);
            btnClose.Click += delegate { DialogResult = DialogResult.Cancel; };
            _btnAdd = UiKit.PrimaryButton("加入明细（0）", 160, 32);
            ((RoundButton)_btnAdd).Glyph = ButtonGlyph.Plus;
            _btnAdd.Location = new Point(688, 537);
            _btnAdd.Click += delegate { ConfirmPick(); };

            Controls.AddRange(new Control[] { _cats, _grid, btnAll, btnClear, btnClose, _btnAdd, _note });
            // Goods load once, when the form is first shown; nothing reloads them afterwards.
            Load += delegate { LoadGoods(); };
            UiKit.FitDialog(this);
        }

        private void LoadGoods()
        {
            try
            {
                // 渠道价供货商口径：按本单供货商查该供货商上次采购价（同商品不同供货商可不同价）
                string url = "/api/goods/list?status=normal";
                // With a supplier, the query carries the trimmed, URL-escaped supplier name.
                // Without one, no supplier parameter is sent.
                if (!string.IsNullOrWhiteSpace(_supplier)) url += "&supplier=" + Uri.EscapeDataString(_supplier.Trim());
                var r = _api.Get(url);
                if (!r.Ok)
                {
                    // On a failed response the grid stays empty, and the Add button keeps the zero
                    // count set in the constructor.
                    _note.Text = r.Message;
                    return;
                }
                var arr = r.Data as JArray;
                // A payload that is not an array leaves _source empty, which RefreshNote then
                // reports as having no goods.
                if (arr != null) foreach (JToken t in arr) _source.Add((JObject)t);
                RenderCats();
                ApplyFilter();
            }
            catch (ApiClientException ex) { _note.Text = "商品档案加载失败：" + ex.Message; }
        }

        private void RenderCats()
        {
            while (_cats.Controls.Count > 0) _cats.Controls[0].Dispose();
            // Disposing a child removes it from _cats.Controls, so the loop above ends once all
            // old buttons are gone. The list then starts with the all entry and adds each
            // non-empty category once, in first-seen order.
            var names = new List<string>();
            names.Add("全部");
            foreach (JObject g in _source)
            {
                string c = MemberPageImpl.Str(g["category"]);
                if (c.Length > 0 && !names.Contains(c)) names.Add(c);
            }
            foreach (string c in names)
            {
                string filter = c == "全部" ? null : c;
                // The all entry maps to a null filter. The current selection is drawn as a primary
                // button; for example, with _category null only the all button is highlighted.
                bool current = _category == null ? filter == null : _category == filter;
                int w = TextRenderer.MeasureText(c, UiKit.FontSmall).Width + UiKit.Dpi(26);
                var b = current ? UiKit.PrimaryButton(c, w, UiKit.Dpi(30), UiKit.FontSmall)
                                : UiKit.Button(c, w, UiKit.Dpi(30), UiKit.FontSmall);
                b.Margin = new Padding(0, 0, UiKit.Dpi(6), 0);
                // The click handler captures this copy. A click stores it, redraws the buttons to
                // move the highlight, and refilters.
                string captured = filter;
                b.Click += delegate
                {
                    _category = captured;
                    RenderCats();
                    ApplyFilter();
                };
                _cats.Controls.Add(b);
            }
        }

        private void ApplyFilter()
        {
            _grid.Rows.Clear();
            _shown.Clear();
            foreach (JObject g in _source)
            {
                string c = MemberPageImpl.Str(g["category"]);
                // A null _category shows every row; otherwise only exact, case-sensitive category
                // matches are shown.
                if (_category != null && !_category.Equals(c)) continue;
                _shown.Add(g);
                string bc = MemberPageImpl.Str(g["barcode"]);
                // The tick column is restored from _checked, so a row ticked under one category is
                // still ticked after switching away and back.
                int row = _grid.Rows.Add(
                    _checked.Contains(bc),
                    MemberPageImpl.Str(g["name"]),
                    bc,
                    MemberPageImpl.StockText(g),
                    MemberPageImpl.F2(StockPageImpl.ShownPrice(g)));
                // Rows already in the batch stay listed but are drawn in the hint colour.
                if (_inBatch.Contains(bc))
                    _grid.Rows[row].DefaultCellStyle.ForeColor = UiKit.TextHint;
            }
            RefreshNote();
        }

        private void RefreshNote()
        {
            _btnAdd.Text = "加入明细（" + _checked.Count + "）";
            // An empty source and an empty category each get their own message. Otherwise the note
            // shows the shown count and the ticked count, which can include rows from other
            // categories.
            if (_source.Count == 0) _note.Text = "没有可选商品";
            else if (_shown.Count == 0) _note.Text = "该分类下暂无商品";
            else _note.Text = "共 " + _shown.Count + " 项 · 已选 " + _checked.Count + " 项";
        }

        private void ToggleCheck(int rowIndex)
        {
            // Ignores a row index that has no matching entry in _shown.
            if (rowIndex >= _shown.Count) return;
            string bc = MemberPageImpl.Str(_shown[rowIndex]["barcode"]);
            if (_inBatch.Contains(bc))
            {
                // 已在入库明细中的条码不可再选，避免重复入账
                _note.Text = "「" + MemberPageImpl.Str(_shown[rowIndex]["name"]) + "」已在入库明细中";
                return;
            }
            var cell = _grid.Rows[rowIndex].Cells["sel"];
            // A null or non-bool cell value counts as unticked.
            bool cur = cell.Value is bool && (bool)cell.Value;
            if (cur) _checked.Remove(bc); else _checked.Add(bc);
            cell.Value = !cur;
            RefreshNote();
        }

        private void SelectAllShown()
        {
            foreach (JObject g in _shown)
            {
                string bc = MemberPageImpl.Str(g["barcode"]);
                // Only rows of the current category that are not already in the batch are added;
                // ticks in other categories are kept.
                if (!_inBatch.Contains(bc)) _checked.Add(bc);
            }
            ApplyFilter();
        }

        private void ConfirmPick()
        {
            if (_checked.Count == 0) { _note.Text = "请先勾选商品"; return; }
            int added = 0, skipped = 0;
            // Walks _source rather than _shown, so ticks from every category are included, in list
            // order.
            foreach (JObject g in _source)
            {
                string bc = MemberPageImpl.Str(g["barcode"]);
                if (!_checked.Contains(bc)) continue;
                // Each added barcode goes into _inBatch. A barcode listed twice in the source is
                // therefore added once and counted as skipped the second time.
                if (_inBatch.Contains(bc)) { skipped++; continue; }
                // 进价按渠道供货商口径：列表带回上次进价则直接用，否则按本单供货商查上次进价或回落成本价
                double lastPrice = g["lastInPrice"] != null && g["lastInPrice"].Type != JTokenType.Null
                    ? g["lastInPrice"].Value<double>()
                    : StockPageImpl.LastOrCostPrice(_api, bc, MemberPageImpl.Num(g["costPrice"]), _supplier);
                // Each picked item starts at quantity 1, with the price rounded to two places (for
                // example, 3.456 becomes 3.46). An empty unit is replaced by the base-unit label.
                _picked.Add(new JObject
                {
                    ["barcode"] = bc,
                    ["name"] = MemberPageImpl.Str(g["name"]),
                    ["qty"] = 1,
                    ["inPrice"] = Math.Round(lastPrice, 2),
                    ["unitName"] = MemberPageImpl.Str(g["unit"]).Length > 0 ? MemberPageImpl.Str(g["unit"]) : "基本单位"
                });
                _inBatch.Add(bc);
                added++;
            }
            // Nothing added means either every ticked barcode was already in the batch or none was
            // ticked; the dialog stays open and shows the matching message.
            if (added == 0)
            {
                _note.Text = skipped > 0 ? "所勾选商品均已在入库明细中" : "请先勾选商品";
                return;
            }
            if (skipped > 0) _note.Text = "已加入 " + added + " 项，跳过已在明细 " + skipped + " 项";
            // Setting DialogResult closes the modal dialog, after which the caller reads Picked.
            DialogResult = DialogResult.OK;
        }
    }
}
