/*
 * Edits three kinds of fast-food configuration on the POS server (add-ons, combos and punch-card
 * types), one tab each, through ApiClient GET, POST and DELETE calls. Each tab keeps a grid and a
 * parallel List<JObject>, so grid row i always describes list entry i. A Refresh method fills both
 * from a list endpoint, a cell click copies that row's JSON into the editor fields below, and Save
 * or Delete sends one request and, only on success, calls the same Refresh again. All three lists
 * are first loaded when the form's Load event fires, and failures are shown in the shared status
 * label or in an error dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 快餐配置 - 加料 / 套餐 / 次卡类型。走 /api/addon/* /api/combo/* /api/card/*。
    /// 收银台点一杯加料商品 / 点套餐 / 卖出次卡会用到这些配置。
    /// </summary>
    internal class FastfoodAdminDialog : Form
    {
        /// <summary>
        /// Server client shared by every request in the dialog and handed on to the scope and goods
        /// picker dialogs.
        /// </summary>
        private readonly ApiClient _api;

        // ===== 加料 =====
        private readonly DataGridView _addonGrid = new DataGridView();
        /// <summary>
        /// Server JSON for each add-on, in the same order as the rows of _addonGrid; click and
        /// delete handlers look up rows here by grid index.
        /// </summary>
        private readonly List<JObject> _addonRows = new List<JObject>();
        private readonly TextBox _addonName = UiKit.Input(160, "");
        private readonly TextBox _addonPrice = UiKit.Input(100, "0");
        private readonly CheckBox _addonEnabled = new CheckBox { Text = "启用", Checked = true, AutoSize = true };
        // 加料适用范围：分类键 + 单品条码。都为空 = 不适用任何商品（收银台不弹出）。
        private readonly List<string> _addonCats = new List<string>();
        private readonly List<string> _addonItems = new List<string>();
        /// <summary>
        /// Shows a summary of the scope being edited (_addonCats and _addonItems), not the scope
        /// saved on the server.
        /// </summary>
        private readonly Label _addonScope = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        // ===== 套餐 =====
        private readonly DataGridView _comboGrid = new DataGridView();
        /// <summary>
        /// Server JSON for each combo, index-aligned with _comboGrid rows.
        /// </summary>
        private readonly List<JObject> _comboRows = new List<JObject>();
        private readonly TextBox _comboName = UiKit.Input(160, "");
        private readonly TextBox _comboPrice = UiKit.Input(100, "0");
        private readonly DataGridView _comboItemGrid = new DataGridView();
        /// <summary>
        /// Working copy of the combo being edited. Each entry has barcode, name, salePrice and qty,
        /// and _comboItemGrid is rebuilt from it in the same order.
        /// </summary>
        private readonly List<JObject> _comboItemRows = new List<JObject>();
        /// <summary>
        /// Recomputed from _comboItemRows whenever the composition or a quantity changes, so the
        /// user can compare it with the fixed combo price.
        /// </summary>
        private readonly Label _comboOrigTotal = UiKit.Label("原价合计 ¥0.00", UiKit.FontBold);

        // ===== 次卡类型 =====
        private readonly DataGridView _cardGrid = new DataGridView();
        /// <summary>
        /// Server JSON for each card type, index-aligned with _cardGrid rows.
        /// </summary>
        private readonly List<JObject> _cardRows = new List<JObject>();
        private readonly TextBox _ctName = UiKit.Input(160, "");
        private readonly TextBox _ctPrice = UiKit.Input(100, "0");
        private readonly TextBox _ctTimes = UiKit.Input(80, "1");
        private readonly TextBox _ctBarcode = UiKit.Input(180, "");

        /// <summary>
        /// Shared by all three tabs: refreshes write either the item count or the error text here.
        /// </summary>
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        /// <summary>
        /// Only builds the layout; no request is sent until the form loads.
        /// </summary>
        public FastfoodAdminDialog(ApiClient api)
        {
            _api = api;
            Text = "快餐配置（加料 / 套餐 / 次卡类型）";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(720, 580);
            BackColor = UiKit.Bg;

            TabControl tabs = new TabControl { Location = new Point(12, 8), Size = new Size(696, 530) };
            UiKit.StyleTabs(tabs, false);
            tabs.TabPages.Add(BuildAddonTab());
            tabs.TabPages.Add(BuildComboTab());
            tabs.TabPages.Add(BuildCardTab());

            _status.Location = new Point(16, 546);

            Controls.Add(tabs);
            Controls.Add(_status);

            // Data is fetched on Load rather than in the constructor, so the three GETs run only
            // when the dialog is actually shown; each Refresh handles its own failure, so one
            // failing endpoint does not stop the other two.
            Load += delegate { RefreshAddons(); RefreshCombos(); RefreshCardTypes(); };
            UiKit.FitDialog(this);
        }

        // ================= 加料 =================

        private TabPage BuildAddonTab()
        {
            TabPage page = new TabPage("加料") { BackColor = UiKit.Bg };
            UiKit.StyleGrid(_addonGrid, "food.addons", true);
            _addonGrid.Location = new Point(8, 8);
            _addonGrid.Size = new Size(672, 330);
            _addonGrid.Columns.Add("name", "加料名");
            _addonGrid.Columns.Add("price", "加价");
            _addonGrid.Columns.Add("scope", "适用范围");
            _addonGrid.Columns.Add("state", "状态");
            _addonGrid.Columns["name"].FillWeight = 110;
            _addonGrid.Columns["price"].FillWeight = 60;
            _addonGrid.Columns["scope"].FillWeight = 160;
            _addonGrid.Columns["state"].FillWeight = 60;
            // Sorting stays off because sorting would reorder grid rows without reordering
            // _addonRows, breaking the index lookup used by CellClick and CurrentRow.
            foreach (DataGridViewColumn c in _addonGrid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            _addonGrid.CellClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Header clicks give RowIndex -1, and any index past the list has no backing JSON,
                // so both are ignored.
                if (e.RowIndex < 0 || e.RowIndex >= _addonRows.Count) { return; }
                JObject o = _addonRows[e.RowIndex];
                _addonName.Text = (string)o["name"];
                _addonPrice.Text = FastfoodOptionDialog.Money((double)o["price"]);
                // The server reports enabled as an integer; only 1 ticks the box.
                _addonEnabled.Checked = (int)o["enabled"] == 1;
                // Loads the clicked add-on's scope into the working lists, replacing whatever
                // scope was being edited.
                FillAddonScope(o);
            };

            Label lblName = UiKit.Label("加料名（同名=更新）", UiKit.FontSmall);
            lblName.Location = new Point(8, 348);
            _addonName.Location = new Point(8, 370);
            Label lblPrice = UiKit.Label("加价", UiKit.FontSmall);
            lblPrice.Location = new Point(184, 348);
            _addonPrice.Location = new Point(184, 370);
            _addonEnabled.Location = new Point(306, 372);
            Button btnScope = UiKit.Button("设置适用范围", 130, 32);
            btnScope.Location = new Point(8, 408);
            btnScope.Click += delegate { PickAddonScope(); };
            _addonScope.Location = new Point(148, 415);
            _addonScope.AutoSize = true;

            Button btnSave = UiKit.PrimaryButton("保存", 100, 38);
            btnSave.Location = new Point(8, 448);
            btnSave.Click += delegate { SaveAddon(); };
            Button btnDel = UiKit.DangerButton("删除选中", 110, 38);
            btnDel.Location = new Point(118, 448);
            btnDel.Click += delegate { DeleteAddon(); };
            Button btnRef = UiKit.Button("刷新", 90, 38);
            btnRef.Location = new Point(238, 448);
            btnRef.Click += delegate { RefreshAddons(); };

            page.Controls.AddRange(new Control[] { _addonGrid, lblName, _addonName, lblPrice, _addonPrice, _addonEnabled, btnScope, _addonScope, btnSave, btnDel, btnRef });
            return page;
        }

        /// <summary>
        /// Replaces both the row list and the grid with the server's current add-on list.
        /// </summary>
        private void RefreshAddons()
        {
            try
            {
                ApiResult r = _api.Get("/api/addon/list");
                // On a failed result the method returns before clearing anything, so the previous
                // rows stay visible and still match their grid rows.
                if (!r.Ok) { _status.Text = r.Message; return; }
                _addonRows.Clear();
                _addonGrid.Rows.Clear();
                // A non-array payload leaves the grid empty and the status shows 0 items.
                JArray arr = r.Data as JArray;
                if (arr != null)
                {
                    foreach (JToken t in arr)
                    {
                        JObject o = (JObject)t;
                        _addonRows.Add(o);
                        // Price shown with a leading "+" because it is a surcharge; the scope
                        // column summarises counts only, via ScopeText.
                        _addonGrid.Rows.Add((string)o["name"], "+" + FastfoodOptionDialog.Money((double)o["price"]), ScopeText(o), (int)o["enabled"] == 1 ? "启用" : "停用");
                    }
                }
                _status.Text = "加料 " + _addonRows.Count + " 项";
            }
            catch (ApiClientException ex) { _status.Text = ex.Message; }
        }

        /// <summary>
        /// Rebuilds the working scope lists from an add-on's categories and items arrays; a missing
        /// array leaves that list empty.
        /// </summary>
        private void FillAddonScope(JObject o)
        {
            _addonCats.Clear();
            _addonItems.Clear();
            JArray cats = o["categories"] as JArray;
            if (cats != null)
            {
                // Blank entries are dropped, so a scope holding only empty strings counts as no
                // scope at all.
                foreach (JToken t in cats) { string c = MemberPageImpl.Str(t); if (c.Length > 0) { _addonCats.Add(c); } }
            }
            JArray items = o["items"] as JArray;
            if (items != null)
            {
                foreach (JToken t in items) { string c = MemberPageImpl.Str(t); if (c.Length > 0) { _addonItems.Add(c); } }
            }
            RefreshAddonScope();
        }

        /// <summary>
        /// Shows how many categories and items are picked; for example 2 categories and 3 items
        /// show "2 个分类 / 3 个单品".
        /// </summary>
        private void RefreshAddonScope()
        {
            List<string> parts = new List<string>();
            if (_addonCats.Count > 0) { parts.Add(_addonCats.Count + " 个分类"); }
            if (_addonItems.Count > 0) { parts.Add(_addonItems.Count + " 个单品"); }
            // With nothing picked the label turns red, because an empty scope means the add-on
            // applies to no goods and the till will not offer it.
            if (parts.Count == 0)
            {
                _addonScope.Text = "未设置（收银台不弹出）";
                _addonScope.ForeColor = UiKit.Danger;
            }
            else
            {
                _addonScope.Text = string.Join(" / ", parts);
                _addonScope.ForeColor = UiKit.TextSub;
            }
        }

        /// <summary>
        /// Grid-side version of the scope summary, built from the server JSON instead of the
        /// working lists; empty or missing arrays count as none.
        /// </summary>
        private static string ScopeText(JObject o)
        {
            List<string> parts = new List<string>();
            JArray cats = o["categories"] as JArray;
            if (cats != null && cats.Count > 0) { parts.Add(cats.Count + " 个分类"); }
            JArray items = o["items"] as JArray;
            if (items != null && items.Count > 0) { parts.Add(items.Count + " 个单品"); }
            return parts.Count == 0 ? "未设置(不适用)" : string.Join(" / ", parts);
        }

        /// <summary>
        /// Opens the scope editor seeded with the current working lists; the result only changes
        /// the editor state and reaches the server when SaveAddon runs.
        /// </summary>
        private void PickAddonScope()
        {
            JObject r = ScopeEditDialog.Show(_api, this, "加料适用范围",
                "勾选该加料适用的商品分类或单品（取并集）；都不选 = 不适用任何商品（收银台不弹出该加料）。",
                JArrayOf(_addonCats), JArrayOf(_addonItems));
            // A null result means the picker was cancelled, so the current scope is kept
            // unchanged.
            if (r == null) { return; }
            _addonCats.Clear();
            _addonItems.Clear();
            JArray cats = r["categories"] as JArray;
            if (cats != null)
            {
                foreach (JToken t in cats) { string c = MemberPageImpl.Str(t); if (c.Length > 0) { _addonCats.Add(c); } }
            }
            JArray items = r["items"] as JArray;
            if (items != null)
            {
                foreach (JToken t in items) { string c = MemberPageImpl.Str(t); if (c.Length > 0) { _addonItems.Add(c); } }
            }
            RefreshAddonScope();
        }

        /// <summary>
        /// Copies a string list into a new JArray, so the request body or dialog never holds the
        /// live list.
        /// </summary>
        private static JArray JArrayOf(List<string> list)
        {
            JArray arr = new JArray();
            foreach (string c in list) { arr.Add(c); }
            return arr;
        }

        /// <summary>
        /// Validates the editor fields and posts the whole add-on, scope included, then reloads the
        /// grid.
        /// </summary>
        private void SaveAddon()
        {
            string name = _addonName.Text.Trim();
            if (name.Length == 0) { UiKit.Error(this, "加料名不能为空", "错误"); return; }
            double price;
            // Parsing uses the invariant culture with NumberStyles.Float, so "3.5" is accepted but
            // "3,5" is rejected because thousands separators are not allowed.
            if (!double.TryParse(_addonPrice.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out price))
            {
                UiKit.Error(this, "加价格式错误", "错误");
                return;
            }
            // Price is rounded to two decimals, e.g. 3.456 is sent as 3.46; enabled is sent as a
            // JSON boolean from the checkbox.
            JObject body = new JObject { { "name", name }, { "price", Math.Round(price, 2) }, { "enabled", _addonEnabled.Checked }, { "categories", JArrayOf(_addonCats) }, { "items", JArrayOf(_addonItems) } };
            Post("/api/addon", body, RefreshAddons);
        }

        /// <summary>
        /// Deletes the add-on under the grid's current row, after confirmation.
        /// </summary>
        private void DeleteAddon()
        {
            JObject o = CurrentRow(_addonGrid, _addonRows);
            if (o == null) { UiKit.Info(this, "请先选择加料", "提示"); return; }
            if (!UiKit.Confirm(this, "确定删除加料「" + (string)o["name"] + "」？", "确认")) { return; }
            // The id token from the server JSON is appended to the path as text.
            Delete("/api/addon/" + o["id"], RefreshAddons);
        }

        // ================= 套餐 =================

        private TabPage BuildComboTab()
        {
            TabPage page = new TabPage("套餐") { BackColor = UiKit.Bg };
            UiKit.StyleGrid(_comboGrid, "food.combos", true);
            _comboGrid.Location = new Point(8, 8);
            _comboGrid.Size = new Size(672, 196);
            _comboGrid.Columns.Add("name", "套餐名");
            _comboGrid.Columns.Add("price", "一口价");
            _comboGrid.Columns.Add("items", "组成（商品×数量）");
            _comboGrid.Columns.Add("state", "状态");
            _comboGrid.Columns["name"].FillWeight = 130;
            _comboGrid.Columns["price"].FillWeight = 80;
            _comboGrid.Columns["items"].FillWeight = 200;
            _comboGrid.Columns["state"].FillWeight = 70;
            // Same reason as the add-on grid: sorting would break the row-to-_comboRows index
            // mapping.
            foreach (DataGridViewColumn c in _comboGrid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            _comboGrid.CellClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.RowIndex >= _comboRows.Count) { return; }
                FillComboEditor(_comboRows[e.RowIndex]);
            };

            Label lblItems = UiKit.Label("组成商品（点右侧「添加商品」勾选加入；表格「数量」列双击可改）", UiKit.FontSmall);
            lblItems.Location = new Point(8, 212);
            UiKit.StyleGrid(_comboItemGrid, "food.combo.items", true);
            _comboItemGrid.Location = new Point(8, 232);
            _comboItemGrid.Size = new Size(456, 134);
            // The grid is made editable so the qty column can change; name and price columns are
            // locked just below.
            _comboItemGrid.ReadOnly = false;
            _comboItemGrid.Columns.Add("name", "商品名");
            _comboItemGrid.Columns.Add("salePrice", "原价");
            _comboItemGrid.Columns.Add("qty", "数量");
            _comboItemGrid.Columns["name"].FillWeight = 50;
            _comboItemGrid.Columns["salePrice"].FillWeight = 26;
            _comboItemGrid.Columns["qty"].FillWeight = 24;
            _comboItemGrid.Columns["name"].ReadOnly = true;
            _comboItemGrid.Columns["salePrice"].ReadOnly = true;
            foreach (DataGridViewColumn c in _comboItemGrid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Editing starts only on a double-click in the qty column; BeginEdit(true) selects the
            // cell text so typing replaces it.
            _comboItemGrid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && "qty".Equals(_comboItemGrid.Columns[e.ColumnIndex].Name))
                {
                    _comboItemGrid.BeginEdit(true);
                }
            };
            // Every finished cell edit goes through OnComboQtyEdited, which validates the value
            // and writes it back to _comboItemRows.
            _comboItemGrid.CellEndEdit += delegate(object s, DataGridViewCellEventArgs e) { OnComboQtyEdited(e); };

            Button btnAddItem = UiKit.Button("添加商品", 100, 36);
            btnAddItem.Location = new Point(476, 232);
            btnAddItem.Click += delegate { AddComboItems(); };
            Button btnRemItem = UiKit.Button("移除选中", 100, 36);
            btnRemItem.Location = new Point(476, 276);
            btnRemItem.Click += delegate { RemoveComboItem(); };

            Label lblName = UiKit.Label("套餐名（同名=更新）", UiKit.FontSmall);
            lblName.Location = new Point(8, 380);
            _comboName.Location = new Point(8, 402);
            Label lblPrice = UiKit.Label("一口价", UiKit.FontSmall);
            lblPrice.Location = new Point(184, 380);
            _comboPrice.Location = new Point(184, 402);
            _comboOrigTotal.Location = new Point(300, 380);

            Button btnSave = UiKit.PrimaryButton("保存", 100, 38);
            btnSave.Location = new Point(8, 440);
            btnSave.Click += delegate { SaveCombo(); };
            Button btnDel = UiKit.DangerButton("删除选中", 110, 38);
            btnDel.Location = new Point(118, 440);
            btnDel.Click += delegate { DeleteCombo(); };
            Button btnRef = UiKit.Button("刷新", 90, 38);
            btnRef.Location = new Point(238, 440);
            btnRef.Click += delegate { RefreshCombos(); };

            page.Controls.AddRange(new Control[] { _comboGrid, lblItems, _comboItemGrid, btnAddItem, btnRemItem, lblName, _comboName, lblPrice, _comboPrice, _comboOrigTotal, btnSave, btnDel, btnRef });
            return page;
        }

        /// <summary>
        /// Copies a server combo into the editor, building fresh item rows so edits never change
        /// the JSON held in _comboRows.
        /// </summary>
        private void FillComboEditor(JObject o)
        {
            _comboName.Text = (string)o["name"];
            _comboPrice.Text = FastfoodOptionDialog.Money((double)o["price"]);
            _comboItemRows.Clear();
            JArray items = o["items"] as JArray;
            if (items != null)
            {
                foreach (JObject it in items)
                {
                    string bc = (string)it["barcode"];
                    string nm = (string)it["name"];
                    // An item with an empty or missing name shows its barcode instead, so every
                    // grid row has visible text.
                    _comboItemRows.Add(new JObject
                    {
                        { "barcode", bc },
                        { "name", nm != null && nm.Length > 0 ? nm : bc },
                        { "salePrice", MemberPageImpl.Num(it["salePrice"]) },
                        { "qty", (double)it["qty"] }
                    });
                }
            }
            RebuildComboItemGrid();
        }

        /// <summary>
        /// Adds the goods picked in GoodsPickDialog to the composition being edited, merging with
        /// items already present.
        /// </summary>
        private void AddComboItems()
        {
            using (GoodsPickDialog dlg = new GoodsPickDialog(_api, "选择套餐商品", "勾选要加入套餐组成的商品（可跨多次搜索累加）", false))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) { return; }
                foreach (JObject g in dlg.Selected)
                {
                    string bc = MemberPageImpl.Str(g["barcode"]);
                    // Goods without a barcode are skipped, since the saved combo refers to items
                    // only by barcode.
                    if (bc.Length == 0) { continue; }
                    JObject existing = null;
                    foreach (JObject row in _comboItemRows)
                    {
                        if (bc.Equals((string)row["barcode"])) { existing = row; break; }
                    }
                    // Picking an item that is already in the combo raises its quantity by one
                    // instead of adding a second row; for example qty 2 becomes 3.
                    if (existing != null)
                    {
                        existing["qty"] = (double)existing["qty"] + 1;
                    }
                    else
                    {
                        _comboItemRows.Add(new JObject { { "barcode", bc }, { "name", MemberPageImpl.Str(g["name"]) }, { "salePrice", MemberPageImpl.Num(g["salePrice"]) }, { "qty", 1d } });
                    }
                }
                RebuildComboItemGrid();
            }
        }

        /// <summary>
        /// Removes the item under the current row; this works because RebuildComboItemGrid adds
        /// rows in the same order as _comboItemRows.
        /// </summary>
        private void RemoveComboItem()
        {
            int idx = _comboItemGrid.CurrentRow == null ? -1 : _comboItemGrid.CurrentRow.Index;
            if (idx < 0 || idx >= _comboItemRows.Count) { UiKit.Info(this, "请先选择要移除的商品", "提示"); return; }
            _comboItemRows.RemoveAt(idx);
            RebuildComboItemGrid();
        }

        /// <summary>
        /// Runs after any cell edit in the item grid; only edits to the qty column of a row that
        /// has backing data are handled.
        /// </summary>
        private void OnComboQtyEdited(DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _comboItemRows.Count || e.ColumnIndex < 0) { return; }
            if (!"qty".Equals(_comboItemGrid.Columns[e.ColumnIndex].Name)) { return; }
            JObject row = _comboItemRows[e.RowIndex];
            string txt = (Convert.ToString(_comboItemGrid.Rows[e.RowIndex].Cells["qty"].Value, CultureInfo.InvariantCulture) ?? "").Trim();
            double v;
            // Text that will not parse, zero or a negative number brings back the previous
            // quantity; for example typing "0" restores the old value.
            if (!double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || v <= 0)
            {
                UiKit.Info(this, "数量必须是正数，已还原", "提示");
                v = (double)row["qty"];
            }
            // The full parsed value is stored, but the cell shows at most three decimals, so
            // 1.23456 is stored as-is and shown as "1.235".
            row["qty"] = v;
            _comboItemGrid.Rows[e.RowIndex].Cells["qty"].Value = v.ToString("0.###", CultureInfo.InvariantCulture);
            UpdateComboOrigTotal();
        }

        /// <summary>
        /// Redraws the whole item grid from _comboItemRows and then updates the original-price
        /// total.
        /// </summary>
        private void RebuildComboItemGrid()
        {
            _comboItemGrid.Rows.Clear();
            foreach (JObject row in _comboItemRows)
            {
                _comboItemGrid.Rows.Add((string)row["name"], "¥" + FastfoodOptionDialog.Money((double)row["salePrice"]), ((double)row["qty"]).ToString("0.###", CultureInfo.InvariantCulture));
            }
            UpdateComboOrigTotal();
        }

        private void UpdateComboOrigTotal()
        {
            double sum = 0;
            // Sum of sale price times quantity; e.g. 12.5 × 2 plus 8 × 1 gives 33, rounded to two
            // decimals before display.
            foreach (JObject row in _comboItemRows) { sum += (double)row["salePrice"] * (double)row["qty"]; }
            _comboOrigTotal.Text = "原价合计 ¥" + FastfoodOptionDialog.Money(Math.Round(sum, 2));
        }

        /// <summary>
        /// Reloads combos; on failure the old rows stay, as in RefreshAddons.
        /// </summary>
        private void RefreshCombos()
        {
            try
            {
                ApiResult r = _api.Get("/api/combo/list");
                if (!r.Ok) { _status.Text = r.Message; return; }
                _comboRows.Clear();
                _comboGrid.Rows.Clear();
                JArray arr = r.Data as JArray;
                if (arr != null)
                {
                    foreach (JToken t in arr)
                    {
                        JObject o = (JObject)t;
                        _comboRows.Add(o);
                        List<string> sb = new List<string>();
                        JArray items = o["items"] as JArray;
                        if (items != null)
                        {
                            // Builds the composition text as name×qty joined by " + ", e.g.
                            // "Burger×1 + Cola×2".
                            foreach (JToken it in items) { sb.Add((string)it["name"] + "×" + ((double)it["qty"]).ToString("0.###", CultureInfo.InvariantCulture)); }
                        }
                        _comboGrid.Rows.Add((string)o["name"], "¥" + FastfoodOptionDialog.Money((double)o["price"]), string.Join(" + ", sb.ToArray()), (int)o["enabled"] == 1 ? "启用" : "停用");
                    }
                }
                _status.Text = "套餐 " + _comboRows.Count + " 项";
            }
            catch (ApiClientException ex) { _status.Text = ex.Message; }
        }

        /// <summary>
        /// Validates name, price and composition, then posts the combo and reloads the grid.
        /// </summary>
        private void SaveCombo()
        {
            string name = _comboName.Text.Trim();
            if (name.Length == 0) { UiKit.Error(this, "套餐名不能为空", "错误"); return; }
            double price;
            if (!double.TryParse(_comboPrice.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out price))
            {
                UiKit.Error(this, "一口价格式错误", "错误");
                return;
            }
            JArray itemsArr = new JArray();
            // Only barcode and qty go to the server; name and salePrice in the working rows are
            // used only for display and the total.
            foreach (JObject row in _comboItemRows) { itemsArr.Add(new JObject { { "barcode", (string)row["barcode"] }, { "qty", (double)row["qty"] } }); }
            // An empty composition is rejected after the array is built, so nothing is posted.
            if (itemsArr.Count == 0) { UiKit.Error(this, "套餐组成不能为空：请先点「添加商品」选择组成商品", "错误"); return; }
            // The body holds no enabled field; price is rounded to two decimals as for add-ons.
            JObject body = new JObject { { "name", name }, { "price", Math.Round(price, 2) }, { "items", itemsArr } };
            Post("/api/combo", body, RefreshCombos);
        }

        /// <summary>
        /// Deletes the selected combo, after confirmation, using the grid's current row.
        /// </summary>
        private void DeleteCombo()
        {
            JObject o = CurrentRow(_comboGrid, _comboRows);
            if (o == null) { UiKit.Info(this, "请先选择套餐", "提示"); return; }
            if (!UiKit.Confirm(this, "确定删除套餐「" + (string)o["name"] + "」？", "确认")) { return; }
            Delete("/api/combo/" + o["id"], RefreshCombos);
        }

        // ================= 次卡类型 =================

        private TabPage BuildCardTab()
        {
            TabPage page = new TabPage("次卡类型") { BackColor = UiKit.Bg };
            UiKit.StyleGrid(_cardGrid, "food.cards", true);
            _cardGrid.Location = new Point(8, 8);
            _cardGrid.Size = new Size(672, 330);
            _cardGrid.Columns.Add("name", "卡名");
            _cardGrid.Columns.Add("price", "售价");
            _cardGrid.Columns.Add("times", "次数");
            _cardGrid.Columns.Add("bind", "权益商品");
            _cardGrid.Columns.Add("state", "状态");
            _cardGrid.Columns["name"].FillWeight = 100;
            _cardGrid.Columns["price"].FillWeight = 90;
            _cardGrid.Columns["times"].FillWeight = 80;
            _cardGrid.Columns["bind"].FillWeight = 130;
            _cardGrid.Columns["state"].FillWeight = 70;
            foreach (DataGridViewColumn c in _cardGrid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            _cardGrid.CellClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex < 0 || e.RowIndex >= _cardRows.Count) { return; }
                JObject o = _cardRows[e.RowIndex];
                _ctName.Text = (string)o["name"];
                _ctPrice.Text = FastfoodOptionDialog.Money((double)o["price"]);
                // The server's times value is read as a whole number and written with the
                // invariant culture.
                _ctTimes.Text = ((long)o["times"]).ToString(CultureInfo.InvariantCulture);
                // A missing barcode clears the field, which in this editor means the card applies
                // to any single item.
                _ctBarcode.Text = (string)o["barcode"] ?? "";
            };

            Label lblName = UiKit.Label("卡名（同名=更新）", UiKit.FontSmall);
            lblName.Location = new Point(8, 348);
            _ctName.Location = new Point(8, 370);
            Label lblPrice = UiKit.Label("售价", UiKit.FontSmall);
            lblPrice.Location = new Point(184, 348);
            _ctPrice.Location = new Point(184, 370);
            Label lblTimes = UiKit.Label("次数", UiKit.FontSmall);
            lblTimes.Location = new Point(300, 348);
            _ctTimes.Location = new Point(300, 370);
            Label lblBar = UiKit.Label("权益商品条码（空=任意单品）", UiKit.FontSmall);
            lblBar.Location = new Point(396, 348);
            _ctBarcode.Location = new Point(396, 370);
            Button btnBarcode = UiKit.Button("选择", 60, 26);
            btnBarcode.Location = new Point(584, 370);
            btnBarcode.Click += delegate { PickCardBarcode(); };

            Button btnSave = UiKit.PrimaryButton("保存", 100, 38);
            btnSave.Location = new Point(8, 420);
            btnSave.Click += delegate { SaveCardType(); };
            Button btnDel = UiKit.DangerButton("删除选中", 110, 38);
            btnDel.Location = new Point(118, 420);
            btnDel.Click += delegate { DeleteCardType(); };
            Button btnRef = UiKit.Button("刷新", 90, 38);
            btnRef.Location = new Point(238, 420);
            btnRef.Click += delegate { RefreshCardTypes(); };

            page.Controls.AddRange(new Control[] { _cardGrid, lblName, _ctName, lblPrice, _ctPrice, lblTimes, _ctTimes, lblBar, _ctBarcode, btnBarcode, btnSave, btnDel, btnRef });
            return page;
        }

        /// <summary>
        /// Reloads card types; on failure the old rows stay.
        /// </summary>
        private void RefreshCardTypes()
        {
            try
            {
                ApiResult r = _api.Get("/api/card/types");
                if (!r.Ok) { _status.Text = r.Message; return; }
                _cardRows.Clear();
                _cardGrid.Rows.Clear();
                JArray arr = r.Data as JArray;
                if (arr != null)
                {
                    foreach (JToken t in arr)
                    {
                        JObject o = (JObject)t;
                        _cardRows.Add(o);
                        // Benefit column: a null barcode shows "任意单品" (any item), otherwise
                        // barcodeName when it is non-empty, otherwise the raw barcode.
                        _cardGrid.Rows.Add((string)o["name"], "¥" + FastfoodOptionDialog.Money((double)o["price"]), ((long)o["times"]).ToString() + " 次", (string)o["barcode"] == null ? "任意单品" : (o["barcodeName"] != null && ((string)o["barcodeName"]).Length > 0 ? (string)o["barcodeName"] : (string)o["barcode"]), (int)o["enabled"] == 1 ? "启用" : "停用");
                    }
                }
                _status.Text = "次卡类型 " + _cardRows.Count + " 项";
            }
            catch (ApiClientException ex) { _status.Text = ex.Message; }
        }

        /// <summary>
        /// Validates the card type fields and posts it, then reloads the grid.
        /// </summary>
        private void SaveCardType()
        {
            string name = _ctName.Text.Trim();
            if (name.Length == 0) { UiKit.Error(this, "卡名不能为空", "错误"); return; }
            double price;
            if (!double.TryParse(_ctPrice.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out price))
            {
                UiKit.Error(this, "售价格式错误", "错误");
                return;
            }
            long times;
            // Times must parse as a whole number above zero; "2.5", "0" and "-1" are all rejected.
            if (!long.TryParse(_ctTimes.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out times) || times <= 0)
            {
                UiKit.Error(this, "次数必须为正整数", "错误");
                return;
            }
            JObject body = new JObject { { "name", name }, { "price", Math.Round(price, 2) }, { "times", times } };
            string bc = _ctBarcode.Text.Trim();
            // An empty barcode field is left out of the body entirely, which is how "any item" is
            // sent.
            if (bc.Length > 0) { body["barcode"] = bc; }
            Post("/api/card/type", body, RefreshCardTypes);
        }

        /// <summary>
        /// Deletes the selected card type, after confirmation.
        /// </summary>
        private void DeleteCardType()
        {
            JObject o = CurrentRow(_cardGrid, _cardRows);
            if (o == null) { UiKit.Info(this, "请先选择卡类型", "提示"); return; }
            if (!UiKit.Confirm(this, "确定删除卡类型「" + (string)o["name"] + "」？\r\n已售出的卡不受影响。", "确认")) { return; }
            Delete("/api/card/type/" + o["id"], RefreshCardTypes);
        }

        /// <summary>
        /// Fills the barcode field from the goods picker; cancelling or picking nothing leaves the
        /// field as it was.
        /// </summary>
        private void PickCardBarcode()
        {
            using (GoodsPickDialog dlg = new GoodsPickDialog(_api, "选择权益商品", "勾选 1 个商品作为次卡权益商品（可跨多次搜索查找）", false))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Selected.Count == 0) { return; }
                // With several goods picked, only the first one's barcode is used, and the user is
                // told so.
                if (dlg.Selected.Count > 1) { UiKit.Info(this, "权益商品仅支持 1 个，已取所选第一个", "提示"); }
                _ctBarcode.Text = MemberPageImpl.Str(dlg.Selected[0]["barcode"]);
            }
        }

        // ---------------- 工具 ----------------

        private static JObject CurrentRow(DataGridView grid, List<JObject> rows)
        {
            // Maps the grid's current row to its backing JSON, returning null when there is no
            // current row or the index is past the list.
            return (grid.CurrentRow != null && grid.CurrentRow.Index < rows.Count) ? rows[grid.CurrentRow.Index] : null;
        }

        /// <summary>
        /// Shared save helper: a failed result shows the server message, or a fallback when it is
        /// empty, and the refresh callback runs only after a successful post.
        /// </summary>
        private void Post(string path, JObject body, Action after)
        {
            try
            {
                ApiResult r = _api.Post(path, body);
                // On failure the editor fields are left filled in, so the user can correct them
                // and save again.
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "保存失败", "错误"); return; }
                after();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Same flow as Post but for DELETE; the grid is reloaded only when the server reports
        /// success.
        /// </summary>
        private void Delete(string path, Action after)
        {
            try
            {
                ApiResult r = _api.Delete(path);
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "删除失败", "错误"); return; }
                after();
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }
    }
}
