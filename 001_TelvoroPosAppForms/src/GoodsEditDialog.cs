/*
 * A modal dialog that creates or edits one goods record and posts it to /api/goods through
 * ApiClient; a null row means create. The constructor lays out fixed-coordinate fields filled from
 * the row, an extra-barcode grid mirrored from the _aliases list, and an editable multi-unit grid
 * that UnitsJson turns into JSON. Save validates the inputs, builds the body with BuildBody and
 * posts it. When the server's message text reports a barcode conflict the user agrees to share,
 * Save repeats the post, either with a server-assigned barcode or with the conflicting extra
 * barcode flagged as shared. For existing goods, extra barcodes are fetched on Load, and an edit
 * sends them back only if that fetch succeeded.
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
    /// <summary>新增/编辑商品（对齐 Android ItemEditActivity：能力同源——shelfLifeDays/aliases/名称候选）。</summary>
    internal class GoodsEditDialog : Form
    {
        /// <summary>
        /// Used for the alias fetch on Load, the per-barcode lookup in AddAlias and every save
        /// attempt.
        /// </summary>
        private readonly ApiClient _api;
        /// <summary>
        /// Fixed at construction. It decides whether barcode and stock are read-only, the checkbox
        /// defaults, and which keys BuildBody adds.
        /// </summary>
        private readonly bool _isNew;
        private readonly TextBox _barcode, _name, _sale, _member, _cost, _stock, _warn, _shelfLife;
        private readonly OptionPicker _category, _unit;
        private readonly CheckBox _weight, _manage, _disabled;
        private readonly FlowLayoutPanel _flagFlow;
        private readonly DataGridView _aliasGrid = new DataGridView();
        private readonly DataGridView _unitGrid = new DataGridView();
        /// <summary>
        /// Combo column for unit names. Its Items list only grows: it is seeded from the candidates
        /// and extended by typed, loaded and newly added names before such names become cell
        /// values.
        /// </summary>
        private readonly DataGridViewComboBoxColumn _unitCol;
        private readonly TextBox _aliasInput;
        /// <summary>
        /// Kept in the same order as the rows of _aliasGrid, because RefreshAliases rebuilds the
        /// grid from it. RemoveAlias depends on that row index matching the list index.
        /// </summary>
        private readonly List<AliasItem> _aliases = new List<AliasItem>();
        /// <summary>
        /// Set only after a successful alias fetch. While it is false, an edit's body carries no
        /// extraBarcodes key, which matches the hint shown when loading fails.
        /// </summary>
        private bool _aliasLoaded;
        private readonly Label _aliasHint = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        public GoodsEditDialog(ApiClient api, JObject row, List<string> categories, List<string> units)
        {
            _api = api;
            _isNew = row == null;
            Text = _isNew ? "新增商品" : "编辑商品";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(580, 712);
            BackColor = UiKit.Bg;

            // Field puts the label at y and the input at y+22, so each 72-pixel row step holds one
            // label and one input.
            _barcode = Field("条码/PLU(称码)", 20, 20, 260, row, "barcode");
            _barcode.ReadOnly = !_isNew;     // 编辑不可改条码（称码 PLU，对齐网页/Android）
            _name = Field("品名 *", 300, 20, 260, row, "name");
            _category = FieldPicker("分类（选择或新增）", 20, 92, 260, categories, Str(row, "category"));
            _unit = FieldPicker("单位（选择或新增）", 300, 92, 260, units, Str(row, "unit"));
            _sale = Field("售价 *", 20, 164, 260, row, "salePrice");
            _member = Field("会员价", 300, 164, 260, row, "memberPrice");
            _cost = Field("进货价", 20, 236, 260, row, "costPrice");
            _stock = Field("库存", 300, 236, 260, row, "stockQty");
            _stock.ReadOnly = !_isNew;       // 新建即期初库存；编辑已有商品不可改（同称码，对齐 Android）
            _warn = Field("预警值", 20, 308, 100, row, "warnQty");
            _shelfLife = Field("保质期(天) 0=不管理", 130, 308, 150, row, "shelfLifeDays");
            // The && and || short-circuits keep Bool from being called on a null row when
            // creating. New goods start unweighed, stock-managed and enabled; edits fall back to
            // the same values when a key is missing or is not a JSON boolean.
            _weight = new CheckBox { Text = "称重商品", AutoSize = true, Checked = !_isNew && Bool(row, "isWeightGoods", false) };
            _manage = new CheckBox { Text = "管理库存", AutoSize = true, Checked = _isNew || Bool(row, "manageStock", true) };
            _disabled = new CheckBox { Text = "停用", AutoSize = true, Checked = !_isNew && Bool(row, "disabled", false) };
            // Only the weight and manage checkboxes flow side by side here. The disabled box sits
            // on its own at (300,330), so FitFlagRow only has to fit two items.
            _flagFlow = new FlowLayoutPanel
            {
                Location = new Point(300, 306), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false, FlowDirection = FlowDirection.LeftToRight, BackColor = UiKit.Bg
            };
            _weight.Margin = new Padding(0, 0, 12, 0);
            _manage.Margin = Padding.Empty;
            _disabled.Location = new Point(300, 330);
            _disabled.Margin = Padding.Empty;
            _flagFlow.Controls.AddRange(new Control[] { _weight, _manage });

            var aliasTitle = UiKit.Label("附加条码（一品多码；条码被占用时确认共享＝一码多品）", UiKit.FontSmall);
            aliasTitle.Location = new Point(20, 372);
            UiKit.StyleGrid(_aliasGrid, "goods.alias", true);
            _aliasGrid.Location = new Point(20, 394);
            _aliasGrid.Size = new Size(392, 112);
            _aliasGrid.Columns.Add("code", "附加条码");
            _aliasGrid.Columns.Add("state", "状态");
            _aliasGrid.Columns["code"].FillWeight = 62;
            _aliasGrid.Columns["state"].FillWeight = 38;
            foreach (DataGridViewColumn c in _aliasGrid.Columns)
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
            _aliasInput = UiKit.Input(136);
            _aliasInput.Location = new Point(424, 394);
            var aliasAdd = UiKit.Button("添加", 64, 30);
            aliasAdd.Location = new Point(424, 432);
            aliasAdd.Click += (s, e) => AddAlias();
            var aliasRemove = UiKit.DangerOutlineButton("移除", 64, 30);
            aliasRemove.Location = new Point(496, 432);
            aliasRemove.Click += (s, e) => RemoveAlias();
            _aliasInput.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AddAlias(); }
            };
            _aliasHint.Location = new Point(424, 470);
            _aliasHint.Text = "条码被占用时\r\n需确认共享（一码多品）";

            var unitTitle = UiKit.Label("多单位（选填）：如 1 提 = 6 听；扫单位条码按该单位卖，库存按最小单位联动", UiKit.FontSmall);
            unitTitle.Location = new Point(20, 510);
            UiKit.StyleGrid(_unitGrid, "goods.units", true);
            _unitGrid.ReadOnly = false;
            _unitGrid.EditMode = DataGridViewEditMode.EditOnEnter;
            _unitGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _unitGrid.Location = new Point(20, 532);
            _unitGrid.Size = new Size(392, 112);
            _unitCol = new DataGridViewComboBoxColumn
            {
                Name = "uName", HeaderText = "单位", FillWeight = 18,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox
            };
            // Seeds the combo items from the unit candidates. Names are trimmed, and blank or
            // duplicate names are skipped.
            foreach (var u in units ?? new List<string>())
            {
                var name = (u ?? "").Trim();
                if (name.Length > 0 && !_unitCol.Items.Contains(name))
                    _unitCol.Items.Add(name);
            }
            _unitGrid.Columns.Add("uCode", "单位条码");
            _unitGrid.Columns.Add(_unitCol);
            _unitGrid.Columns.Add("uFactor", "换算率");
            _unitGrid.Columns.Add("uPrice", "售价");
            _unitGrid.Columns.Add("uMember", "会员价");
            _unitGrid.Columns["uCode"].FillWeight = 30;
            _unitGrid.Columns["uFactor"].FillWeight = 18;
            _unitGrid.Columns["uPrice"].FillWeight = 17;
            _unitGrid.Columns["uMember"].FillWeight = 17;
            foreach (DataGridViewColumn c in _unitGrid.Columns)
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
            // The grid's combo editor is switched to DropDown with autocomplete, so the user can
            // type a unit name that is not yet in the list.
            _unitGrid.EditingControlShowing += (s, e) =>
            {
                if (_unitGrid.CurrentCell != null && _unitGrid.CurrentCell.ColumnIndex == _unitCol.Index
                    && e.Control is ComboBox cb)
                {
                    cb.DropDownStyle = ComboBoxStyle.DropDown;
                    cb.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
                    cb.AutoCompleteSource = AutoCompleteSource.ListItems;
                }
            };
            // Adds a typed unit name to Items before the cell commits, so the value is one of the
            // column's items when it is stored. Example: typing 箱 when only 个 and 瓶 exist adds 箱.
            _unitGrid.CellValidating += (s, e) =>
            {
                if (e.ColumnIndex != _unitCol.Index) return;
                var typed = Convert.ToString(e.FormattedValue ?? "").Trim();
                if (typed.Length > 0 && !_unitCol.Items.Contains(typed))
                    _unitCol.Items.Add(typed);
            };
            // Grid data errors are swallowed instead of being thrown.
            _unitGrid.DataError += (s, e) => { e.ThrowException = false; };
            // After any edit the cell text is trimmed. Finishing a price edit copies the price
            // into an empty member cell: price 30 with a blank member gives member 30, while a
            // member price of 28 is kept.
            _unitGrid.CellEndEdit += (s, e) =>
            {
                var cell = _unitGrid.Rows[e.RowIndex].Cells[e.ColumnIndex];
                if (cell.Value != null)
                    cell.Value = cell.Value.ToString().Trim();
                if (e.ColumnIndex == _unitGrid.Columns["uPrice"].Index)
                {
                    var memberCell = _unitGrid.Rows[e.RowIndex].Cells["uMember"];
                    if (memberCell.Value == null || memberCell.Value.ToString().Trim().Length == 0)
                    {
                        var sale = cell.Value == null ? "" : cell.Value.ToString().Trim();
                        if (sale.Length > 0) memberCell.Value = sale;
                    }
                }
            };
            var unitHint = UiKit.Label("换算率=1 个该单位\r\n=多少个基本单位\r\n售价/会员价可留空\r\n（按换算率自动折算）", UiKit.FontSmall, UiKit.TextSub);
            unitHint.Location = new Point(424, 532);
            var unitAdd = UiKit.Button("加一行", 64, 30);
            unitAdd.Location = new Point(424, 612);
            unitAdd.Click += (s, e) => AddUnitRow();
            var unitRemove = UiKit.DangerOutlineButton("删一行", 64, 30);
            unitRemove.Location = new Point(496, 612);
            unitRemove.Click += (s, e) => RemoveUnitRow();
            var unitNewName = UiKit.Button("＋新单位", 100, 40);
            unitNewName.Location = new Point(460, 656);
            unitNewName.Click += (s, e) => AddUnitName();

            var save = UiKit.PrimaryButton("保存", 120, 40);
            save.Location = new Point(180, 656);
            save.Click += (s, e) => Save();
            var cancel = UiKit.Button("取消", 120, 40);
            cancel.Location = new Point(320, 656);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            // Field and FieldPicker add their own labels and inputs, so only the remaining
            // controls are listed here.
            Controls.AddRange(new Control[] { aliasTitle, _aliasGrid, _aliasInput, aliasAdd, aliasRemove, _aliasHint,
                unitTitle, _unitGrid, unitHint, unitAdd, unitRemove, unitNewName,
                _flagFlow, _disabled, save, cancel });
            Load += (s, e) => FitFlagRow();   // 窗口完成 DPI 缩放后再按真实宽度排版复选项
            // The alias fetch uses the barcode from the passed row, which cannot change because
            // the barcode box is read-only when editing.
            if (!_isNew) Load += (s, e) => LoadAliases(Str(row, "barcode"));
            // Runs after _unitCol is built, because LoadUnits adds the goods' own unit names to
            // its items.
            LoadUnits(row);
            UiKit.FitDialog(this);
            UiKit.FitInputWidths(this);
        }

        // 复选行防遮挡（同 LoginForm）：可用宽度窄（缩放后对话框仍戳「停用」）时先调小项距，仍超则降一档字体。
        // _flagFlow 右边距停在 20，留够余量，FitInputWidths 不会再动它们。
        private void FitFlagRow()
        {
            // avail is the room between the flow panel's left edge and a right margin of 20 scaled
            // units. Example: avail 260 with checkbox widths 130+120 makes 250+12 too wide, so the
            // spacing drops to 10.
            if (_flagFlow == null || _weight == null || _manage == null) return;
            var contentRight = ClientSize.Width - UiKit.Dpi(20);
            var avail = contentRight - _flagFlow.Left;
            var spacing = UiKit.Dpi(12);     // 复选项默认间距
            var width = _weight.Width + _manage.Width;
            if (width + spacing > avail) spacing = Math.Max(0, avail - width);
            // If the widths alone still exceed avail with zero spacing, both checkboxes switch to
            // the small font and the spacing is recomputed from their new widths. It is still
            // clamped at 0.
            if (width + spacing > avail)
            {
                _weight.Font = UiKit.FontSmall;
                _manage.Font = UiKit.FontSmall;
                spacing = Math.Max(0, avail - (_weight.Width + _manage.Width));
            }
            _weight.Margin = new Padding(0, 0, spacing, 0);
            _manage.Margin = Padding.Empty;
        }

        /// <summary>
        /// Places a caption with an OptionPicker 22 pixels below it, preselected with current, and
        /// returns the picker for reading .Value in BuildBody.
        /// </summary>
        private OptionPicker FieldPicker(string label, int x, int y, int w, List<string> candidates, string current)
        {
            var l = UiKit.Label(label, UiKit.FontSmall);
            l.Location = new Point(x, y);
            var p = new OptionPicker(w, candidates, current) { Location = new Point(x, y + 22) };
            Controls.Add(l);
            Controls.Add(p);
            return p;
        }

        /// <summary>
        /// Numeric JSON values are shown with at most two decimals in invariant culture: 12.5 gives
        /// "12.5", 3.0 gives "3" and 2.456 gives "2.46". Other token types use their string form.
        /// With a null row, a missing key or a JSON null, the box stays empty.
        /// </summary>
        private TextBox Field(string label, int x, int y, int w, JObject row, string key)
        {
            var l = UiKit.Label(label, UiKit.FontSmall);
            l.Location = new Point(x, y);
            var t = UiKit.Input(w);
            t.Location = new Point(x, y + 22);
            if (row != null)
            {
                var token = row[key];
                if (token != null && token.Type != JTokenType.Null)
                    t.Text = token.Type == JTokenType.Float || token.Type == JTokenType.Integer
                        ? Convert.ToDouble(token).ToString("0.##", CultureInfo.InvariantCulture)
                        : token.ToString();
            }
            Controls.Add(l);
            Controls.Add(t);
            return t;
        }

        /// <summary>
        /// One extra barcode. Share marks it as a barcode shared with other goods, and OtherNames
        /// is the display text for those goods, such as one name or a first name followed by 等.
        /// </summary>
        private sealed class AliasItem
        {
            public string Code;
            public bool Share;
            public string OtherNames = "";
        }

        private void Save()
        {
            // The checks run in this order: required barcode and name, sale price, optional
            // numbers, shelf life, then the units. The first failure shows an error and leaves the
            // dialog open.
            var barcode = _barcode.Text.Trim();
            var name = _name.Text.Trim();
            if (barcode.Length == 0 || name.Length == 0)
            {
                UiKit.Error(this, "条码和品名必填", "错误");
                return;
            }
            double sale;
            if (!TryNum(_sale.Text, out sale) || sale < 0)
            {
                UiKit.Error(this, "售价格式错误", "错误");
                return;
            }
            double member, cost, stock, warn;
            // A failed parse leaves the out value at 0, so a blank or malformed member price,
            // cost, stock or warning value is sent as 0.
            TryNum(_member.Text, out member);
            TryNum(_cost.Text, out cost);
            TryNum(_stock.Text, out stock);
            TryNum(_warn.Text, out warn);
            // 保质期天数（对齐 Android：0~3650 天，过期效期商品收银拦截）
            var shelfLife = 0d;
            var shelfLifeText = _shelfLife.Text.Trim();
            if (shelfLifeText.Length > 0)
            {
                // Blank means 0. "7" passes, "7.5" fails the floor check, and "4000" or "-1" fail
                // the range check.
                if (!TryNum(shelfLifeText, out shelfLife) || shelfLife < 0 || shelfLife > 3650 || shelfLife != Math.Floor(shelfLife))
                {
                    UiKit.Error(this, "保质期天数应为 0~3650 的整数（0=不管理效期）", "错误");
                    return;
                }
            }
            try
            {
                // UnitsJson is called here only to validate early and to check weighed goods. It
                // throws FormatException on a bad row, and BuildBody builds the units again for
                // each attempt.
                var unitsCheck = UnitsJson();
                // 称重商品按重量直接售卖，无包装概念（对齐 ItemEditActivity：多单位对 Android 收银机生效）
                if (_weight.Checked && unitsCheck.Count > 0)
                {
                    UiKit.Error(this, "称重商品不支持多单位（按重量售卖，无包装换算）", "错误");
                    return;
                }
            }
            catch (FormatException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
                return;
            }
            var sharedNew = false;   // 已确认「共享」后的外层重保存：用内部条码新建 + 附加管理原条码
            try
            {
                // The body is rebuilt on every attempt, so a change to sharedNew or to an alias's
                // Share flag takes effect on the next post. Each conflict round either continues
                // after the user confirms or returns, and 32 caps the rounds.
                for (var attempt = 0; attempt < 32; attempt++)
                {
                    var r = _api.Post("/api/goods", BuildBody(barcode, name, sale, member, cost, stock, warn, shelfLife, sharedNew));
                    if (r.Ok)
                    {
                        DialogResult = DialogResult.OK;
                        return;
                    }
                    var m = r.Message ?? "";
                    // The main barcode is taken by another item. This branch is only reachable for
                    // new goods and at most once, because sharedNew stays true after the user
                    // agrees.
                    if (_isNew && !sharedNew && m.Contains("条码已存在"))
                    {
                        // Pulls the other item's name from between 商品「 and 」 in the server
                        // message, or returns "" if those markers are absent.
                        var otherName = Between(m, "商品「", "」");
                        if (UiKit.Confirm(this, "条码 " + barcode + " 已被商品「" + otherName + "」使用。\r\n是否共享此条码新建（一码多品：新商品使用内部条码，与本条码共用）？", "共享新建"))
                        {
                            sharedNew = true;
                            continue;
                        }
                        return;
                    }
                    // An extra barcode conflicts. The code is parsed from the message and must
                    // match an entry in _aliases. Otherwise, or if the user declines, Save returns
                    // and the dialog stays open.
                    if (m.Contains("确认一码多品共享"))
                    {
                        var conflictCode = Between(m, "条码 ", " 已被商品");
                        var otherName = Between(m, "商品「", "」");
                        var item = FindAlias(conflictCode);
                        if (item != null && UiKit.Confirm(this, "条码 " + conflictCode + " 已被商品「" + otherName + "」使用。\r\n确认共享（一码多品）？共享后扫码将弹出商品选择。", "条码已被占用"))
                        {
                            item.Share = true;
                            // A name already recorded from AddAlias's lookup is kept. Only an
                            // empty one is filled from the message.
                            if (item.OtherNames.Length == 0) item.OtherNames = otherName;
                            RefreshAliases();
                            continue;
                        }
                        return;
                    }
                    UiKit.Error(this, m.Length > 0 ? m : "保存失败", "错误");
                    return;
                }
                // Reached only when all 32 attempts ended in a confirmed conflict.
                UiKit.Error(this, "条码冲突过多，请检查后重试", "错误");
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
            catch (FormatException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        private JObject BuildBody(string barcode, string name, double sale, double member,
            double cost, double stock, double warn, double shelfLife, bool sharedNew)
        {
            // The cast to long does not lose anything, because Save has already required a whole
            // number from 0 to 3650.
            var b = new JObject
            {
                ["barcode"] = barcode,
                ["name"] = name,
                ["category"] = _category.Value,
                ["unit"] = _unit.Value,
                ["salePrice"] = sale,
                ["memberPrice"] = member,
                ["costPrice"] = cost,
                ["warnQty"] = warn,
                ["shelfLifeDays"] = (long)shelfLife,          // 0=不管理；过期商品收银拦截（对齐 Android）
                ["isWeightGoods"] = _weight.Checked,
                ["manageStock"] = _manage.Checked,
                ["disabled"] = _disabled.Checked
            };
            if (_isNew)
            {
                // Stock is sent only when creating, so an edit never changes the stock level
                // through this dialog.
                b["stockQty"] = stock;
                if (sharedNew)
                {
                    // In shared mode the typed barcode goes first in extraBarcodes as shared,
                    // followed by the aliases. Example: barcode 6901 with one unshared alias A
                    // gives [{6901,true},{A,false}].
                    b["autoNewBarcode"] = true;
                    var arr = new JArray();
                    arr.Add(ExtraJson(barcode, true));
                    foreach (var item in _aliases)
                        arr.Add(ExtraJson(item.Code, item.Share));
                    b["extraBarcodes"] = arr;
                }
                else
                {
                    // A normal create sends expectNew and includes extraBarcodes only when at
                    // least one alias was added.
                    b["expectNew"] = true;
                    if (_aliases.Count > 0) b["extraBarcodes"] = ExtrasJson();
                }
            }
            else
            {
                // A loaded list is always sent in full, so removing every alias sends an empty
                // array.
                if (_aliasLoaded) b["extraBarcodes"] = ExtrasJson();
            }
            // Units are sent on every save; with no filled rows this is an empty array.
            b["units"] = UnitsJson();
            return b;
        }

        private static JObject ExtraJson(string code, bool share)
        {
            return new JObject { ["code"] = code, ["share"] = share };
        }

        private JArray ExtrasJson()
        {
            var arr = new JArray();
            foreach (var item in _aliases)
                arr.Add(ExtraJson(item.Code, item.Share));
            return arr;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Return is consumed while the alias input has focus, so it adds the alias instead of
            // being handled by the rest of the dialog. Returning true marks the key as processed.
            if (keyData == Keys.Return && ActiveControl == _aliasInput)
            {
                AddAlias();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void LoadAliases(string barcode)
        {
            try
            {
                // The barcode is escaped because it forms part of the URL path.
                var r = _api.Get("/api/goods/" + Uri.EscapeDataString(barcode) + "/aliases");
                if (!r.Ok)
                {
                    _aliasHint.Text = "附加条码加载失败\r\n本次保存不改动附加条码";
                    return;
                }
                if (r.Data is JArray items)
                {
                    // Each item's names from "others" are deduplicated. One name is shown as is,
                    // and several become the first name plus 等: others [甲,乙,甲] gives "甲 等".
                    foreach (JObject item in items)
                    {
                        var alias = new AliasItem { Code = Str(item, "barcode"), Share = Bool(item, "shared", false) };
                        var names = new List<string>();
                        if (item["others"] is JArray others)
                        {
                            foreach (JToken o in others)
                            {
                                var name = Str((JObject)o, "name");
                                if (name.Length > 0 && !names.Contains(name)) names.Add(name);
                            }
                        }
                        if (names.Count == 1) alias.OtherNames = names[0];
                        else if (names.Count > 1) alias.OtherNames = names[0] + " 等";
                        _aliases.Add(alias);
                    }
                }
                // Also reached when the data is not an array. The list is then empty but counts as
                // loaded, so saving sends an empty extraBarcodes array.
                _aliasLoaded = true;
                RefreshAliases();
            }
            catch (ApiClientException)
            {
                _aliasHint.Text = "附加条码加载失败\r\n本次保存不改动附加条码";
            }
        }

        private void RefreshAliases()
        {
            _aliasGrid.Rows.Clear();
            foreach (var item in _aliases)
            {
                // Unshared entries show 一品多码. Shared entries show 共享, followed by the other names
                // when known.
                var state = item.Share
                    ? (item.OtherNames.Length > 0 ? "共享：" + item.OtherNames : "共享")
                    : "一品多码";
                _aliasGrid.Rows.Add(item.Code, state);
            }
        }

        private void AddAlias()
        {
            var code = _aliasInput.Text.Trim();
            var main = _barcode.Text.Trim();
            // The checks run in order: main barcode present, input present, different from the
            // main barcode, not already listed, and fewer than 20 entries.
            if (main.Length == 0) { UiKit.Info(this, "请先填写主条码", "提示"); return; }
            if (code.Length == 0) { UiKit.Info(this, "请扫码或输入附加条码", "提示"); return; }
            if (code.Equals(main)) { UiKit.Info(this, "附加条码不能与主条码相同", "提示"); return; }
            if (FindAlias(code) != null) { UiKit.Info(this, "该条码已在列表中", "提示"); return; }
            if (_aliases.Count >= 20) { UiKit.Info(this, "附加条码最多 20 个", "提示"); return; }
            var share = false;
            var names = "";
            try
            {
                // Looks the code up. If it already exists the user must confirm sharing, and
                // declining adds nothing. A failed or non-existent lookup leaves share false.
                var r = _api.Get("/api/goods/lookup?code=" + Uri.EscapeDataString(code));
                if (r.Ok && r.Data is JObject lookup && Bool(lookup, "exists", false))
                {
                    var namesList = new List<string>();
                    if (lookup["goods"] is JArray goods)
                    {
                        foreach (JToken g in goods)
                        {
                            var name = Str((JObject)g, "name");
                            if (name.Length > 0 && !namesList.Contains(name)) namesList.Add(name);
                        }
                    }
                    // Example: goods named 甲 and 乙 give names "甲 等", one name gives that name, and
                    // none gives "".
                    names = namesList.Count > 1 ? namesList[0] + " 等" : namesList.Count == 1 ? namesList[0] : "";
                    if (!UiKit.Confirm(this, "条码 " + code + " 已被商品「" + (namesList.Count > 0 ? namesList[0] : "其他商品") + "」使用。\r\n确认共享（一码多品）？共享后扫码将弹出商品选择。", "条码已被占用"))
                        return;
                    share = true;
                }
            }
            catch (ApiClientException) { /* 校验失败交给保存时的冲突确认 */ }
            _aliases.Add(new AliasItem { Code = code, Share = share, OtherNames = names });
            _aliasInput.Text = "";
            RefreshAliases();
            // Focus returns to the input so several codes can be scanned one after another.
            _aliasInput.Focus();
            ActiveControl = _aliasInput;
        }

        private void RemoveAlias()
        {
            if (_aliasGrid.CurrentRow == null)
            {
                UiKit.Info(this, "请先选择要移除的附加条码", "提示");
                return;
            }
            var idx = _aliasGrid.CurrentRow.Index;
            // The index check guards against a selected grid row that has no matching list entry.
            if (idx >= 0 && idx < _aliases.Count)
            {
                _aliases.RemoveAt(idx);
                RefreshAliases();
            }
        }

        private void LoadUnits(JObject row)
        {
            _unitGrid.Rows.Clear();
            if (row == null) return;
            if (!(row["units"] is JArray units)) return;
            foreach (JObject u in units)
            {
                // The base unit row is skipped, because the main unit, price and member fields
                // already describe it.
                if (Bool(u, "base", false)) continue;
                var unitName = Str(u, "unitName").Trim();
                if (unitName.Length > 0 && !_unitCol.Items.Contains(unitName))
                    _unitCol.Items.Add(unitName);   // 保留商品已有但候选缺失的单位名
                var price = u["salePrice"] == null || u["salePrice"].Type == JTokenType.Null ? ""
                    : Convert.ToDouble(u["salePrice"]).ToString("0.##", CultureInfo.InvariantCulture);
                var member = u["memberPrice"] == null || u["memberPrice"].Type == JTokenType.Null ? ""
                    : Convert.ToDouble(u["memberPrice"]).ToString("0.##", CultureInfo.InvariantCulture);
                // A missing or null factor defaults to 1. Factors keep up to four decimals (6
                // gives "6", 0.5 gives "0.5") and prices up to two. Arguments go in the order
                // name, factor, code, price, member.
                AddUnitRowValues(unitName, (u["factor"] == null || u["factor"].Type == JTokenType.Null ? 1d : Convert.ToDouble(u["factor"])).ToString("0.####", CultureInfo.InvariantCulture),
                    Str(u, "unitBarcode"), price, member);
            }
        }

        private void AddUnitRow()
        {
            // Five extra units plus the base unit make six levels.
            if (_unitGrid.Rows.Count >= 5)
            {
                UiKit.Info(this, "多单位最多 5 个（含基本单位共 6 档）", "提示");
                return;
            }
            AddUnitRowValues("", "", "", "", "");
        }

        private void AddUnitName()
        {
            using (var dialog = new TextInputDialog("新增单位", "输入新单位名称（如 提 / 罐 / 板 / 扎）：", ""))
            {
                // A cancelled dialog changes nothing. A name must be 1 to 8 characters after
                // trimming.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                var name = (dialog.Value ?? "").Trim();
                if (name.Length == 0)
                {
                    UiKit.Info(this, "单位名称不能为空", "提示");
                    return;
                }
                if (name.Length > 8)
                {
                    UiKit.Info(this, "单位名称最多 8 个字", "提示");
                    return;
                }
                if (!_unitCol.Items.Contains(name))
                    _unitCol.Items.Add(name);
                // The new name is also offered in the main unit picker, not only in the grid
                // column.
                _unit.AddCandidate(name);
                // Commits any pending cell edit first, so the current row's name cell holds its
                // committed value before it is checked.
                _unitGrid.EndEdit();
                var idx = _unitGrid.CurrentCell == null ? -1 : _unitGrid.CurrentCell.RowIndex;
                var placed = false;
                if (idx >= 0 && idx < _unitGrid.Rows.Count)
                {
                    var nameCell = _unitGrid.Rows[idx].Cells["uName"];
                    var cur = nameCell.Value == null ? "" : nameCell.Value.ToString().Trim();
                    // The new name only fills the current row if that row's unit cell is empty.
                    // Otherwise a new row is appended, subject to the five-row cap.
                    if (cur.Length == 0)
                    {
                        nameCell.Value = name;
                        placed = true;
                    }
                }
                if (!placed)
                {
                    if (_unitGrid.Rows.Count >= 5)
                    {
                        UiKit.Info(this, "「" + name + "」已加入候选；本商品多单位已满 5 个", "提示");
                        return;
                    }
                    AddUnitRowValues(name, "", "", "", "");
                }
                _unitGrid.Focus();
            }
        }

        private void AddUnitRowValues(string unitName, string factor, string code, string price, string member)
        {
            // Cells are set by column name, so the parameter order does not depend on the order
            // the columns were added in.
            var i = _unitGrid.Rows.Add();
            var row = _unitGrid.Rows[i];
            row.Cells["uCode"].Value = code;
            row.Cells["uName"].Value = unitName;
            row.Cells["uFactor"].Value = factor;
            row.Cells["uPrice"].Value = price;
            row.Cells["uMember"].Value = member;
        }

        private void RemoveUnitRow()
        {
            // The grid's placeholder new row cannot be removed.
            if (_unitGrid.CurrentRow == null || _unitGrid.CurrentRow.IsNewRow)
            {
                UiKit.Info(this, "请先选择要删除的单位行", "提示");
                return;
            }
            _unitGrid.Rows.Remove(_unitGrid.CurrentRow);
        }

        /// <summary>多单位（对齐 ItemEditActivity 能力同源 + Web 的 units 管理；单位/换算率可空）。</summary>
        private JArray UnitsJson()
        {
            // Rows with all five cells blank are skipped. Any other row needs a factor above 0,
            // while the unit name may be empty. Example: 提 with factor 6, no code, price 30 and
            // blank member gives {unitName:提, factor:6, unitBarcode:null, salePrice:30,
            // memberPrice:null}.
            var arr = new JArray();
            foreach (DataGridViewRow r in _unitGrid.Rows)
            {
                var unitName = CellText(r, "uName");
                var factor = CellText(r, "uFactor");
                var code = CellText(r, "uCode");
                var price = CellText(r, "uPrice");
                var member = CellText(r, "uMember");
                if (unitName.Length == 0 && factor.Length == 0 && code.Length == 0 && price.Length == 0 && member.Length == 0) continue;  // 空行跳过
                var o = new JObject { ["unitName"] = unitName };
                double f;
                if (!double.TryParse(factor, NumberStyles.Float, CultureInfo.InvariantCulture, out f) || f <= 0)
                    throw new FormatException("多单位「" + (unitName.Length > 0 ? unitName : "?") + "」换算率必须大于 0");
                o["factor"] = f;
                o["unitBarcode"] = code.Length == 0 ? (JToken)JValue.CreateNull() : code;
                o["salePrice"] = OptionalNum(price, "售价", unitName);
                o["memberPrice"] = OptionalNum(member, "会员价", unitName);
                arr.Add(o);
            }
            return arr;
        }

        /// <summary>
        /// A null cell reads as "", so empty and untouched cells are treated the same.
        /// </summary>
        private string CellText(DataGridViewRow r, string col)
        {
            var v = r.Cells[col].Value;
            return v == null ? "" : v.ToString().Trim();
        }

        /// <summary>
        /// Blank gives JSON null, which the units hint calls converted by factor. Unparseable or
        /// negative text throws FormatException with the unit name and field label.
        /// </summary>
        private static JToken OptionalNum(string s, string label, string unitName)
        {
            if (s.Length == 0) return JValue.CreateNull();
            double d;
            if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || d < 0)
                throw new FormatException("多单位「" + unitName + "」" + label + "格式错误");
            return d;
        }

        /// <summary>
        /// Exact, case-sensitive match on the code. It returns the first match or null.
        /// </summary>
        private AliasItem FindAlias(string code)
        {
            foreach (var item in _aliases)
                if (item.Code.Equals(code)) return item;
            return null;
        }

        /// <summary>
        /// Returns the text after the first a up to the next b, or "" if either marker is missing.
        /// Example: Between("…商品「可乐」…", "商品「", "」") gives "可乐".
        /// </summary>
        private static string Between(string s, string a, string b)
        {
            var i = s.IndexOf(a, StringComparison.Ordinal);
            if (i < 0) return "";
            i += a.Length;
            var j = s.IndexOf(b, i, StringComparison.Ordinal);
            return j >= 0 ? s.Substring(i, j - i) : "";
        }

        private static bool TryNum(string text, out double v)
        {
            // Uses invariant culture without thousands separators, so "12.5" parses while "1,5"
            // and "12,000" fail.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private static string Str(JObject row, string key)
        {
            // A null row yields "", like a missing key or a JSON null.
            if (row == null) return "";
            var t = row[key];
            return t != null && t.Type != JTokenType.Null ? t.ToString() : "";
        }

        private static bool Bool(JObject o, string key, bool fallback)
        {
            var t = o[key];
            // Only a JSON boolean counts. A string "true" or the number 1 returns the fallback.
            return t != null && t.Type == JTokenType.Boolean ? (bool)t : fallback;
        }
    }
}
