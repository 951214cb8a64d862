/*
 * Shows a dialog for managing the price-difference specs of one goods barcode through the API.
 * Opening the dialog calls LoadSpecs, which fetches the specs and fills _rows and the grid
 * together, so grid row i matches _rows[i]. Clicking a row copies its name and price difference
 * into the two input boxes. Save posts the entered name and rounded difference for the barcode,
 * and Delete removes the selected spec by its id. After a successful Save or Delete, Check lets
 * the list reload; errors show in the status label when loading and in an error box otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>食堂/快餐商品规格管理（POST /api/spec/{barcode}）。</summary>
    internal class SpecManageDialog : Form
    {
        private readonly ApiClient _api;
        private readonly string _barcode;
        private readonly DataGridView _grid = new DataGridView();
        /// <summary>
        /// Holds the spec JSON objects in grid row order, and CellClick and Delete turn a grid row
        /// index into a spec through it. LoadSpecs clears and refills it together with the grid so
        /// the two stay aligned.
        /// </summary>
        private readonly List<JObject> _rows = new List<JObject>();
        private readonly TextBox _name = UiKit.Input(180);
        private readonly TextBox _diff = UiKit.Input(120, "0");
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        public SpecManageDialog(ApiClient api, string barcode, string goodsName)
        {
            _api = api; _barcode = barcode;
            Text = "规格管理 - " + goodsName;
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(540, 460);
            BackColor = UiKit.Bg;

            var title = UiKit.Label("商品：" + goodsName + "（" + barcode + "）", UiKit.FontBold);
            title.Location = new Point(16, 12);
            UiKit.StyleGrid(_grid, "food.specs", multi: true);
            _grid.Location = new Point(16, 40); _grid.Size = new Size(508, 250);
            _grid.Columns.Add("name", "规格名");
            _grid.Columns.Add("diff", "加价（相对售价）");
            _grid.Columns["name"].FillWeight = 60;
            _grid.Columns["diff"].FillWeight = 40;
            foreach (DataGridViewColumn c in _grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            _grid.CellClick += (s, e) =>
            {
                // Header clicks give RowIndex -1, and the upper bound keeps the lookup inside
                // _rows.
                if (e.RowIndex >= 0 && e.RowIndex < _rows.Count)
                {
                    _name.Text = (string)_rows[e.RowIndex]["specName"];
                    _diff.Text = FastfoodOptionDialog.Money((double)_rows[e.RowIndex]["priceDiff"]);
                }
            };

            var lblName = UiKit.Label("规格名（同名=更新）", UiKit.FontSmall);
            lblName.Location = new Point(16, 302);
            _name.Location = new Point(16, 324);
            var lblDiff = UiKit.Label("加价", UiKit.FontSmall);
            lblDiff.Location = new Point(216, 302);
            _diff.Location = new Point(216, 324);

            var btnSave = UiKit.PrimaryButton("保存规格", 120, 38, null);
            btnSave.Location = new Point(16, 372);
            btnSave.Click += (s, e) => Save();
            var btnDel = UiKit.DangerButton("删除选中", 120, 38, null);
            btnDel.Location = new Point(146, 372);
            btnDel.Click += (s, e) => Delete();
            var btnRefresh = UiKit.Button("刷新", 90, 38, null);
            btnRefresh.Location = new Point(276, 372);
            btnRefresh.Click += (s, e) => LoadSpecs();
            var btnClose = UiKit.Button("关闭", 100, 38, null);
            btnClose.Location = new Point(424, 372);
            btnClose.Click += (s, e) => Close();
            
            _status.Location = new Point(16, 420);
            Controls.AddRange(new Control[] { title, _grid, lblName, _name, lblDiff, _diff, btnSave, btnDel, btnRefresh, btnClose, _status });
            // The first fetch runs on Load, so the list fills in when the dialog is shown rather
            // than while it is being built.
            Load += (s, e) => LoadSpecs();
            UiKit.FitDialog(this);
        }

        private void LoadSpecs()
        {
            try
            {
                var r = _api.Get("/api/spec/" + Uri.EscapeDataString(_barcode));
                if (!r.Ok) { _status.Text = r.Message; return; }
                // The list is cleared only after a successful response, so a failed refresh keeps
                // the previous rows on screen.
                _rows.Clear(); _grid.Rows.Clear();
                if (r.Data is JArray arr)
                    foreach (JObject s in arr) { _rows.Add(s); _grid.Rows.Add((string)s["specName"], "+" + FastfoodOptionDialog.Money((double)s["priceDiff"])); }
                _status.Text = "共 " + _rows.Count + " 个规格（收银台点商品时弹选择）";
            }
            catch (ApiClientException ex) { _status.Text = ex.Message; }
        }

        private void Save()
        {
            string name = _name.Text.Trim();
            if (name.Length == 0) { UiKit.Error(this, "规格名不能为空"); return; }
            // Invariant culture means "1.5" always parses as 1.5 whatever the machine locale.
            // NumberStyles.Float also accepts a sign and an exponent.
            if (!double.TryParse(_diff.Text.Trim(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double diff))
            { UiKit.Error(this, "加价格式错误"); return; }
            try
            {
                var r = _api.Post("/api/spec/" + Uri.EscapeDataString(_barcode),
                    new JObject { ["specName"] = name, ["priceDiff"] = Math.Round(diff, 2) });
                if (!Check(r)) return;
                // The inputs are reset only after success, so a rejected entry stays in place to
                // be corrected.
                _name.Clear(); _diff.Text = "0";
                LoadSpecs();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        private void Delete()
        {
            // CurrentRow is null when the grid is empty. The index check keeps the _rows lookup in
            // range.
            if (_grid.CurrentRow == null || _grid.CurrentRow.Index >= _rows.Count) { UiKit.Info(this, "请先选择规格"); return; }
            var s = _rows[_grid.CurrentRow.Index];
            if (!UiKit.Confirm(this, "确定删除规格「" + (string)s["specName"] + "」？")) return;
            try
            {
                // Delete addresses the spec by its id, not by the barcode used for load and save.
                var r = _api.Delete("/api/spec/" + s["id"]);
                if (!Check(r)) return;
                LoadSpecs();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }

        private bool Check(ApiResult r)
        {
            // A blank server message is replaced by a generic failure text, so the error box is
            // never empty.
            if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "操作失败"); return false; }
            return true;
        }
    }
}
