/*
 * Three pricing and selection dialogs built from goods JSON returned by the API.
 * PrintUnitPickDialog turns one goods row into a list of printable units with barcode and price,
 * and returns the chosen unit through Picked. GoodsPickDialog searches goods by keyword and keeps
 * checked items keyed by barcode across searches. It can also pull in the goods of a chosen
 * purchase order, and copies the collected items into Selected on confirm. ScopeEditDialog
 * combines checked categories with a list of item barcodes gathered through GoodsPickDialog, and
 * returns them as a JObject with "categories" and "items" arrays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// One printable unit of a goods item: the label name, the barcode to print, the unit price and
    /// whether the unit is marked as base.
    /// </summary>
    internal class PrintUnitOption
    {
        public string UnitName = "";
        public string Barcode = "";
        public double Price;
        public bool Base;
    }

    /// <summary>商品有多个单位时弹出：按哪个单位打价签。</summary>
    internal class PrintUnitPickDialog : Form
    {
        /// <summary>
        /// Kept in the same order as the list box items, so a list index maps straight to an option
        /// in Accept.
        /// </summary>
        private readonly List<PrintUnitOption> _options;
        private readonly ListBox _list = new ListBox();
        /// <summary>
        /// Stays null unless Accept succeeds with a valid selection.
        /// </summary>
        public PrintUnitOption Picked { get; private set; }

        public PrintUnitPickDialog(string goodsName, List<PrintUnitOption> options)
        {
            // A null option list becomes empty; the dialog then shows no rows and Accept only
            // shows the prompt.
            _options = options ?? new List<PrintUnitOption>();
            Text = "选择打印单位";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(340, 330);
            BackColor = UiKit.Bg;

            // An empty goods name switches the prompt to generic wording instead of quoting the
            // name.
            var hint = UiKit.Label((goodsName.Length > 0 ? "「" + goodsName + "」" : "该商品") + "有多个单位，\r\n按哪个单位打印价签？", UiKit.FontNormal);
            hint.Location = new Point(16, 14);
            hint.AutoSize = true;

            _list.Location = new Point(16, 66);
            _list.Size = new Size(308, 190);
            _list.Font = UiKit.FontNormal;
            _list.BorderStyle = BorderStyle.FixedSingle;
            _list.IntegralHeight = false;
            foreach (var o in _options) _list.Items.Add(UnitText(o));
            // Preselecting the first unit lets the user print at once with Enter or the print
            // button.
            if (_options.Count > 0) _list.SelectedIndex = 0;
            _list.DoubleClick += delegate { Accept(); };

            var ok = UiKit.PrimaryButton("打印", 100, 30);
            ok.Location = new Point(114, 274);
            ok.Click += delegate { Accept(); };
            var cancel = UiKit.Button("取消", 100, 30);
            cancel.Location = new Point(224, 274);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Controls.AddRange(new Control[] { hint, _list, ok, cancel });
            // Enter runs Accept through the print button; Escape maps to cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            UiKit.FitDialog(this);
        }

        /// <summary>从商品行解析可打印的单位列表（有单位档案=多单位；没有=基本单位一个）。</summary>
        internal static List<PrintUnitOption> OptionsOf(JObject row)
        {
            // Builds options from the goods barcode and salePrice plus the optional "units" array,
            // returning an empty list for a null row.
            var list = new List<PrintUnitOption>();
            if (row == null) return list;
            var barcode = Tok(row, "barcode");
            var price = TokNum(row, "salePrice");
            var units = row["units"] as JArray;
            // A missing, non-array or empty "units" value yields one base option from the row's
            // own unit, barcode and price.
            if (units == null || units.Count == 0)
            {
                list.Add(new PrintUnitOption { UnitName = Tok(row, "unit").Trim(), Barcode = barcode, Price = price, Base = true });
                return list;
            }
            foreach (var k in units)
            {
                var o = k as JObject;
                // Entries that are not JSON objects are skipped, so the result can be shorter than
                // the array. No base option is added here unless an entry is flagged.
                if (o == null) continue;
                // Only a real JSON boolean true marks the base unit; a string "true" or a missing
                // key counts as false.
                bool isBase = o["base"] != null && o["base"].Type == JTokenType.Boolean && (bool)o["base"];
                double factor = TokNum(o, "factor");
                // A missing, zero or negative factor is treated as 1, so the unit falls back to
                // the base price.
                if (factor <= 0) factor = 1;
                // Without an explicit unit salePrice, the base price is scaled by the factor and
                // rounded half-up to cents. For example, 1.333 × 3 gives 3.999; ×100 +0.5 gives
                // 400.4, floored to 400, which is 4.00. An explicit 0 is kept as 0.
                double unitPrice = (o["salePrice"] == null || o["salePrice"].Type == JTokenType.Null)
                    ? Math.Floor(price * factor * 100 + 0.5) / 100
                    : TokNum(o, "salePrice");
                var ub = Tok(o, "unitBarcode");
                // A unit without its own barcode prints the goods barcode.
                list.Add(new PrintUnitOption { UnitName = Tok(o, "unitName").Trim(), Barcode = ub.Length > 0 ? ub : barcode, Price = unitPrice, Base = isBase });
            }
            return list;
        }

        /// <summary>
        /// Display text for one option: an empty name shows as "基本单位", base units get a "（基本）"
        /// suffix, and the price is formatted through MemberPageImpl.F2.
        /// </summary>
        private static string UnitText(PrintUnitOption o)
        {
            return (o.UnitName.Length > 0 ? o.UnitName : "基本单位") + (o.Base ? "（基本）" : "")
                + "　　¥" + MemberPageImpl.F2(o.Price);
        }

        private void Accept()
        {
            // Also covers an empty option list, where SelectedIndex stays -1.
            if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _options.Count)
            {
                UiKit.Info(this, "请先选择要打印的单位", "提示");
                return;
            }
            Picked = _options[_list.SelectedIndex];
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Returns "" for a missing key, a JSON null or a null object, and otherwise the token's
        /// ToString text.
        /// </summary>
        private static string Tok(JObject o, string key)
        {
            var t = o == null ? null : o[key];
            return t == null || t.Type == JTokenType.Null ? "" : t.ToString();
        }

        /// <summary>
        /// Hands the token, or null when the object is null, to MemberPageImpl.Num for conversion.
        /// </summary>
        private static double TokNum(JObject o, string key)
        {
            return MemberPageImpl.Num(o == null ? null : o[key]);
        }
    }

    /// <summary>选商品：打开后直接列出商品，勾选可跨多次搜索累加后确定。</summary>
    internal class GoodsPickDialog : Form
    {
        private readonly ApiClient _api;
        private readonly DataGridView _grid = new DataGridView();
        private readonly TextBox _kw;
        private readonly Label _count = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        /// <summary>
        /// Selection store keyed by barcode, holding the goods JObject. It outlives grid reloads,
        /// so Search re-checks rows from it. Repeated barcodes collapse into one entry.
        /// </summary>
        private readonly Dictionary<string, JObject> _checked = new Dictionary<string, JObject>();
        /// <summary>
        /// Set while rows or checkbox values are filled in code, so CellValueChanged does not write
        /// those values back into _checked.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Filled only by Confirm; stays empty if the dialog is cancelled.
        /// </summary>
        public List<JObject> Selected { get; }

        public GoodsPickDialog(ApiClient api, string title = "选择商品", string hint = null, bool purchaseImport = false)
        {
            _api = api;
            Selected = new List<JObject>();
            Text = title;
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(780, 620);
            BackColor = UiKit.Bg;

            var kwLabel = UiKit.Label("关键字", UiKit.FontNormal);
            kwLabel.Location = new Point(16, 22);
            _kw = UiKit.Input(280);
            _kw.Location = new Point(90, 18);
            var search = UiKit.Button("搜索", 80, 30);
            search.Location = new Point(382, 17);
            search.Click += delegate { Search(); };
            // Enter in the keyword box searches. SuppressKeyPress stops the key going further, and
            // AcceptButton is null so Enter never confirms.
            _kw.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    Search();
                }
            };
            var note = UiKit.Label(hint ?? "条码/品名/简称/简码可搜；勾选可跨多次搜索累加", UiKit.FontSmall, UiKit.TextSub);
            note.Location = new Point(474, 23);
            note.AutoSize = true;

            _grid.Location = new Point(16, 58);
            _grid.Size = new Size(748, 480);
            UiKit.StyleGrid(_grid, "pick.goods");
            // The grid is editable only so the pick column can be toggled; every other column is
            // set read-only below.
            _grid.ReadOnly = false;
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "pick", HeaderText = "选", FillWeight = 8 });
            _grid.Columns.Add("barcode", "条码");
            _grid.Columns.Add("name", "品名");
            _grid.Columns.Add("category", "分类");
            _grid.Columns.Add("price", "售价");
            _grid.Columns["barcode"].FillWeight = 22;
            _grid.Columns["name"].FillWeight = 36;
            _grid.Columns["category"].FillWeight = 18;
            _grid.Columns["price"].FillWeight = 16;
            foreach (DataGridViewColumn c in _grid.Columns)
            {
                if ("pick".Equals(c.Name)) continue;
                c.ReadOnly = true;
            }
            // Commits a checkbox click at once, so CellValueChanged fires on the click rather than
            // when focus leaves the cell.
            _grid.CurrentCellDirtyStateChanged += delegate
            {
                if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.CellValueChanged += delegate (object s, DataGridViewCellEventArgs e)
            {
                // Ignores programmatic fills and the header row; only changes in the pick column
                // update the selection.
                if (_loading || e.RowIndex < 0) return;
                if (!"pick".Equals(_grid.Columns[e.ColumnIndex].Name)) return;
                SyncChecked(e.RowIndex);
            };

            var allBtn = UiKit.Button("全选", 70, 30);
            allBtn.Location = new Point(16, 552);
            allBtn.Click += delegate { SetAll(true); };
            var clearBtn = UiKit.Button("清空", 70, 30);
            clearBtn.Location = new Point(92, 552);
            clearBtn.Click += delegate { SetAll(false); };
            _count.Location = new Point(182, 560);
            _count.AutoSize = true;
            var ok = UiKit.PrimaryButton("确定", 110, 38);
            ok.Location = new Point(528, 546);
            ok.Click += delegate { Confirm(); };
            var cancel = UiKit.Button("取消", 100, 38);
            cancel.Location = new Point(646, 546);
            cancel.Click += delegate { Close(); };

            var controls = new List<Control> { kwLabel, _kw, search, note, _grid, allBtn, clearBtn, _count, ok, cancel };
            // The purchase-order button is only shown when the dialog is opened for purchase
            // import.
            if (purchaseImport)
            {
                var pickPo = UiKit.Button("引用采购单", 110, 30);
                pickPo.Location = new Point(270, 552);
                pickPo.Click += delegate { PickPurchaseOrder(); };
                controls.Add(pickPo);
            }
            Controls.AddRange(controls.ToArray());
            AcceptButton = null;
            CancelButton = cancel;
            // Searching with the empty keyword on load lists goods straight away.
            Load += delegate { Search(); _kw.Focus(); };
            UiKit.FitDialog(this);
        }

        private void Search()
        {
            try
            {
                var key = _kw.Text.Trim();
                // status=all asks for goods regardless of status; the keyword is URL-escaped and
                // may be empty.
                var r = _api.Get("/api/goods/list?status=all&keyword=" + Uri.EscapeDataString(key));
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                // Raised before clearing and adding rows, so the prefilled check values do not
                // trigger SyncChecked.
                _loading = true;
                _grid.Rows.Clear();
                var arr = r.Data as JArray;
                if (arr != null)
                {
                    foreach (var t in arr)
                    {
                        var o = t as JObject;
                        if (o == null) continue;
                        var barcode = MemberPageImpl.Str(o["barcode"]);
                        // Each row is checked when its barcode is already selected, and its
                        // JObject goes in Tag for SyncChecked and SetAll.
                        var ri = _grid.Rows.Add(_checked.ContainsKey(barcode), barcode,
                            MemberPageImpl.Str(o["name"]), MemberPageImpl.Str(o["category"]),
                            MemberPageImpl.Num(o["salePrice"]).ToString("F2", CultureInfo.InvariantCulture));
                        _grid.Rows[ri].Tag = o;
                    }
                }
                _loading = false;
                UpdateCount();
            }
            catch (ApiClientException ex) { _loading = false; UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Adds or removes the row's goods in _checked to match its checkbox. Rows whose goods have
        /// no barcode cannot be selected.
        /// </summary>
        private void SyncChecked(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count) return;
            var row = _grid.Rows[rowIndex];
            var o = row.Tag as JObject;
            if (o == null) return;
            string barcode = MemberPageImpl.Str(o["barcode"]);
            if (barcode.Length == 0) return;
            if (true.Equals(row.Cells["pick"].Value)) _checked[barcode] = o;
            else _checked.Remove(barcode);
            UpdateCount();
        }

        /// <summary>
        /// Select-all adds only the rows now shown. Clear empties the whole selection, including
        /// items checked under earlier searches that are no longer visible.
        /// </summary>
        private void SetAll(bool value)
        {
            _loading = true;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                row.Cells["pick"].Value = value;
                if (value)
                {
                    var o = row.Tag as JObject;
                    if (o != null) { var b = MemberPageImpl.Str(o["barcode"]); if (b.Length > 0) _checked[b] = o; }
                }
            }
            _loading = false;
            if (!value) _checked.Clear();
            UpdateCount();
        }

        private void UpdateCount()
        {
            _count.Text = "已选 " + _checked.Count + " 项";
        }

        /// <summary>
        /// Only acts when an order is picked; its number is then loaded into the selection.
        /// </summary>
        private void PickPurchaseOrder()
        {
            using (var dlg = new PurchaseOrderPickDialog(_api, "选择采购单（载入该单商品打价签）"))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                LoadPurchaseOrder(dlg.PickedOrderNo);
            }
        }

        /// <summary>
        /// Fetches the order, then fetches the current goods record for each item barcode not yet
        /// selected. Goods not found or failing count as missing; empty or already-selected
        /// barcodes are skipped uncounted. For example, with 5 lines, 1 already checked and 1 no
        /// longer found, 3 are added and 1 is missing. Afterwards the keyword is cleared and Search
        /// runs, so the grid shows the new checks.
        /// </summary>
        private void LoadPurchaseOrder(string orderNo)
        {
            try
            {
                var r = _api.Get("/api/stock/in/orders/" + Uri.EscapeDataString(orderNo));
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                var order = r.Data as JObject;
                var items = order == null ? null : order["items"] as JArray;
                if (items == null || items.Count == 0) { UiKit.Info(this, "该单据没有商品明细", "提示"); return; }
                int added = 0, missing = 0;
                foreach (var t in items)
                {
                    var barcode = MemberPageImpl.Str(t["barcode"]);
                    if (barcode.Length == 0 || _checked.ContainsKey(barcode)) continue;
                    try
                    {
                        var g = _api.Get("/api/goods/" + Uri.EscapeDataString(barcode));
                        var goods = g.Ok ? g.Data as JObject : null;
                        if (goods != null) { _checked[barcode] = goods; added++; }
                        else missing++;
                    }
                    catch (ApiClientException) { missing++; }
                }
                UpdateCount();
                _kw.Text = "";
                Search();
                UiKit.Info(this, "已从采购单载入 " + added + " 个商品"
                    + (missing > 0 ? "（" + missing + " 个已不在商品档案）" : "")
                    + "；已勾选，可继续搜索追加后确定", "提示");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Copies every selected goods object, including ones not on screen, in the dictionary's
        /// enumeration order.
        /// </summary>
        private void Confirm()
        {
            Selected.Clear();
            Selected.AddRange(_checked.Values);
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>适用范围编辑（勾选分类 + 选择单品，两者取并集）。</summary>
    internal class ScopeEditDialog : Form
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Category names come from the kept list plus the server list; checked state marks the
        /// chosen categories.
        /// </summary>
        private readonly CheckedListBox _cats;
        private readonly TextBox _itemsBox;
        private readonly Label _itemsStatus;
        /// <summary>
        /// Categories selected when the dialog opened; they are listed and checked even if the
        /// server no longer returns them.
        /// </summary>
        private readonly List<string> _catKeep;
        /// <summary>
        /// Ordered, duplicate-free item barcodes that form the "items" result.
        /// </summary>
        private readonly List<string> _itemCodes = new List<string>();
        /// <summary>
        /// Barcode-to-name map used only to label the item list; codes with no name show alone.
        /// </summary>
        private readonly Dictionary<string, string> _nameOf = new Dictionary<string, string>();
        public JObject Result { get; private set; }

        /// <summary>
        /// Private; callers go through Show, which converts the starting arrays to lists.
        /// </summary>
        private ScopeEditDialog(ApiClient api, string title, string hint, List<string> catKeep, List<string> itemKeep)
        {
            _api = api;
            _catKeep = catKeep;
            _itemCodes.AddRange(itemKeep);
            Text = title;
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(760, 560);
            BackColor = UiKit.Bg;

            var tip = UiKit.Label(hint ?? "勾选适用分类 或 选择适用单品；两者取并集。", UiKit.FontSmall, UiKit.TextSub);
            tip.Location = new Point(16, 14);
            tip.MaximumSize = new Size(720, 0);
            tip.AutoSize = true;

            var catGroup = new GroupBox { Text = "适用分类（勾选分类下的商品都适用）", Location = new Point(16, 52), Size = new Size(356, 420), Font = UiKit.FontNormal, ForeColor = UiKit.TextSub };
            _cats = new CheckedListBox { Location = new Point(12, 26), Size = new Size(332, 382), Font = UiKit.FontNormal, CheckOnClick = true, BackColor = UiKit.SurfaceAlt, ForeColor = UiKit.TextMain, BorderStyle = BorderStyle.FixedSingle };
            catGroup.Controls.Add(_cats);

            var itemGroup = new GroupBox { Text = "适用单品（这些商品也适用）", Location = new Point(388, 52), Size = new Size(356, 420), Font = UiKit.FontNormal, ForeColor = UiKit.TextSub };
            _itemsBox = new TextBox { Location = new Point(12, 26), Size = new Size(332, 316), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = UiKit.FontNormal, BackColor = UiKit.SurfaceAlt, ForeColor = UiKit.TextMain, BorderStyle = BorderStyle.FixedSingle };
            var pickItems = UiKit.Button("选择单品", 110, 32);
            pickItems.Location = new Point(12, 350);
            pickItems.Click += delegate { PickItems(); };
            var clearItems = UiKit.Button("清空", 70, 32);
            clearItems.Location = new Point(132, 350);
            clearItems.Click += delegate { _itemCodes.Clear(); RefreshItems(); };
            _itemsStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _itemsStatus.Location = new Point(212, 358);
            _itemsStatus.AutoSize = true;
            itemGroup.Controls.AddRange(new Control[] { _itemsBox, pickItems, clearItems, _itemsStatus });

            var ok = UiKit.PrimaryButton("确定", 120, 40);
            ok.Location = new Point(492, 500);
            ok.Click += delegate { Confirm(); };
            var cancel = UiKit.Button("取消", 104, 40);
            cancel.Location = new Point(624, 500);
            cancel.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { tip, catGroup, itemGroup, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;
            // Names are loaded before RefreshItems, so the first display already pairs barcodes
            // with names.
            Load += delegate { LoadCategories(); LoadItemNames(); RefreshItems(); };
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Returns null on cancel; otherwise a JObject of "categories" and "items" string arrays.
        /// </summary>
        public static JObject Show(ApiClient api, IWin32Window owner, string title, string hint, JArray cats, JArray items)
        {
            using (var dlg = new ScopeEditDialog(api, title, hint, ToList(cats), ToList(items)))
            {
                return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.Result : null;
            }
        }

        /// <summary>
        /// Converts a JSON array to distinct non-empty strings in first-seen order; null gives an
        /// empty list.
        /// </summary>
        private static List<string> ToList(JArray arr)
        {
            var list = new List<string>();
            if (arr != null)
                foreach (var t in arr)
                {
                    var v = MemberPageImpl.Str(t);
                    if (v.Length > 0 && !list.Contains(v)) list.Add(v);
                }
            return list;
        }

        /// <summary>
        /// Lists kept categories first, then server categories not already present. A failed
        /// request leaves only the kept ones, and kept names are checked.
        /// </summary>
        private void LoadCategories()
        {
            var all = new List<string>(_catKeep);
            try
            {
                var r = _api.Get("/api/goods/categories");
                if (r.Ok && r.Data is JArray arr)
                    foreach (var t in arr)
                    {
                        var v = MemberPageImpl.Str(t);
                        if (v.Length > 0 && !all.Contains(v)) all.Add(v);
                    }
            }
            catch (ApiClientException) { }
            _cats.Items.Clear();
            foreach (var v in all)
            {
                int i = _cats.Items.Add(v);
                if (_catKeep.Contains(v)) _cats.SetItemChecked(i, true);
            }
        }

        /// <summary>
        /// Skipped when there are no items. Otherwise one full goods list fills the name map, and a
        /// failed request leaves codes unnamed.
        /// </summary>
        private void LoadItemNames()
        {
            if (_itemCodes.Count == 0) return;
            try
            {
                var r = _api.Get("/api/goods/list?status=all");
                var arr = r.Ok ? r.Data as JArray : null;
                if (arr != null)
                    foreach (var t in arr)
                    {
                        var o = t as JObject;
                        if (o == null) continue;
                        _nameOf[MemberPageImpl.Str(o["barcode"])] = MemberPageImpl.Str(o["name"]);
                    }
            }
            catch (ApiClientException) { }
        }

        /// <summary>
        /// One line per barcode, with the name appended after spaces when known; the count label is
        /// blank for an empty list.
        /// </summary>
        private void RefreshItems()
        {
            var sb = new StringBuilder();
            foreach (var code in _itemCodes)
            {
                if (sb.Length > 0) sb.Append("\r\n");
                sb.Append(code);
                string nm;
                if (_nameOf.TryGetValue(code, out nm) && nm.Length > 0) sb.Append("    ").Append(nm);
            }
            _itemsBox.Text = sb.ToString();
            _itemsStatus.Text = _itemCodes.Count == 0 ? "" : "共 " + _itemCodes.Count + " 个";
        }

        /// <summary>
        /// The picker opens with an empty selection. Only barcodes not already listed are appended,
        /// while names are updated for all picked goods.
        /// </summary>
        private void PickItems()
        {
            var dlg = new GoodsPickDialog(_api, "选择单品（适用范围）", "勾选商品后确定；已选项保留，可多次搜索追加");
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            foreach (var o in dlg.Selected)
            {
                var barcode = MemberPageImpl.Str(o["barcode"]);
                if (barcode.Length == 0) continue;
                var name = MemberPageImpl.Str(o["name"]);
                if (name.Length > 0) _nameOf[barcode] = name;
                if (!_itemCodes.Contains(barcode)) _itemCodes.Add(barcode);
            }
            RefreshItems();
        }

        /// <summary>
        /// Categories follow list order among checked entries; items keep the order they were added
        /// in.
        /// </summary>
        private void Confirm()
        {
            var catArr = new JArray();
            foreach (var c in _cats.CheckedItems) catArr.Add(c == null ? "" : c.ToString());
            var itemArr = new JArray();
            foreach (var code in _itemCodes) itemArr.Add(code);
            Result = new JObject { ["categories"] = catArr, ["items"] = itemArr };
            DialogResult = DialogResult.OK;
            Close();
        }
    }

}
