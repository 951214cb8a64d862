/*
 * Builds the label printing settings tab: it loads the label printer, the command protocol, the
 * list of label formats, the default scan price format and the cup sticker options from the
 * settings endpoint, then sends them all back in one request. Adding, editing, deleting and
 * resetting formats, and choosing the default, change only the in-memory _formats list and
 * _defaultPriceId. Nothing is stored until Save runs, either from the save button or before a test
 * print. The cup sticker section is hidden in retail mode. Relayout places every control by hand
 * at DPI-scaled offsets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Print;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 标签打印设置：标签机 / 打印指令 / 多标签格式 / 杯贴（取餐号贴纸）。
    /// 标准做法：杯贴是独立的「取餐号」标签，结账后自动/手动打印，贴在杯子上。
    /// </summary>
    internal class LabelTab : TabPage
    {
        /// <summary>
        /// Client for every settings read and write and for the test print requests.
        /// </summary>
        private readonly ApiClient _api;
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly ComboBox _printerLabel;
        private readonly ComboBox _protocol;
        private readonly DataGridView _grid = new DataGridView();

        private readonly CheckBox _cupEnabled;
        private readonly ComboBox _cupMode;
        private readonly ComboBox _cupOut;
        private readonly ComboBox _cupFormat;
        private readonly Label _cupScope = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        /// <summary>
        /// Category ids in the cup sticker scope; blank ids are dropped on load and after picking.
        /// When both this and _cupItems are empty, every product gets a sticker.
        /// </summary>
        private readonly List<string> _cupCats = new List<string>();
        private readonly List<string> _cupItems = new List<string>();
        /// <summary>
        /// Working copy of the format templates. Grid row i always shows _formats[i], so selected
        /// row indexes are used directly as list indexes.
        /// </summary>
        private readonly List<LabelFormat> _formats = new List<LabelFormat>();
        /// <summary>
        /// Id of the price format used by default when scanning; an empty string means none is
        /// marked.
        /// </summary>
        private string _defaultPriceId = "";

        /// <summary>
        /// Returns the current industry mode. A null callback is treated as non-retail, so the cup
        /// section stays visible.
        /// </summary>
        private readonly Func<string> _industry;
        /// <summary>
        /// Controls hidden together in retail mode; _cupTip is kept out because it shows in exactly
        /// the opposite case.
        /// </summary>
        private readonly List<Control> _cupControls = new List<Control>();
        private readonly Label _cupTip = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        private Button _addFmt;
        private Button _editFmt;
        private Button _delFmt;
        private Button _resetFmt;
        private Button _testFmt;
        private Button _defFmt;
        private Button _save;
        private Button _testCup;
        private Button _cupScopeBtn;
        private Label _l1;
        private Label _l2;
        private Label _l3;
        private Label _l4;
        private Label _l5;
        private Label _l6;
        private Label _l7;
        private Label _l8;
        private Label _t1;
        private Label _t2;
        /// <summary>
        /// Reentrancy guard, because moving and resizing controls inside Relayout can raise Resize
        /// again.
        /// </summary>
        private bool _relayouting;

        /// <summary>
        /// Creates and wires all controls. Sizes and positions set here are only starting values;
        /// Relayout replaces them once the tab has a real size.
        /// </summary>
        public LabelTab(ApiClient api, Func<string> industry = null)
        {
            _api = api;
            _industry = industry;
            Text = "标签打印";
            BackColor = UiKit.Bg;
            AutoScroll = true;

            _l1 = UiKit.Label("标签打印机", UiKit.FontNormal);
            _printerLabel = new ComboBox { Font = UiKit.FontNormal };
            _t1 = UiKit.Label("价签/条码/杯贴输出机（佳博/汉印等 USB 打印队列）", UiKit.FontSmall, UiKit.TextSub);
            _l2 = UiKit.Label("打印指令", UiKit.FontNormal);
            _protocol = new ComboBox { Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _protocol.Items.Add("TSPL（推荐：佳博/汉印/立象）");
            _protocol.Items.Add("CPCL（老款标签机）");
            _t2 = UiKit.Label("按标签机型号选择；出乱码/不出纸时换另一种试打", UiKit.FontSmall, UiKit.TextSub);
            _l3 = UiKit.Label("标签格式模板（不同大小的价签纸/条码纸，可分别设置排版与字号）", UiKit.FontBold);

            // ---- 格式模板列表 ----
            _grid.Size = new Size(880, 200);
            UiKit.StyleGrid(_grid, "settings.labels", false);
            _grid.Columns.Add("name", "格式名称");
            _grid.Columns.Add("type", "类型");
            _grid.Columns.Add("size", "纸张(mm)");
            _grid.Columns.Add("nameSize", "品名字号");
            _grid.Columns.Add("priceSize", "价格字号");
            _grid.Columns.Add("barcode", "条码");
            _grid.Columns.Add("fields", "打印内容");
            _grid.Columns["name"].FillWeight = 22;
            _grid.Columns["type"].FillWeight = 9;
            _grid.Columns["size"].FillWeight = 12;
            _grid.Columns["nameSize"].FillWeight = 10;
            _grid.Columns["priceSize"].FillWeight = 10;
            _grid.Columns["barcode"].FillWeight = 17;
            _grid.Columns["fields"].FillWeight = 20;
            // Sorting is disabled so row order always matches _formats order, which
            // SelectedFormatIndex and the edit, delete and default actions rely on.
            foreach (DataGridViewColumn c in _grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            // RowIndex is -1 for the column header, so double-clicking a header does not open the
            // editor.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditFormat(); };

            _addFmt = UiKit.PrimaryButton("新增格式", 100, 32);
            _addFmt.Click += (s, e) => AddFormat();
            _editFmt = UiKit.Button("编辑", 80, 32);
            _editFmt.Click += (s, e) => EditFormat();
            _delFmt = UiKit.DangerOutlineButton("删除", 80, 32);
            _delFmt.Click += (s, e) => DeleteFormat();
            _resetFmt = UiKit.Button("恢复预置", 100, 32);
            _resetFmt.Click += (s, e) => ResetFormats();
            _testFmt = UiKit.Button("测试打印", 100, 32);
            _testFmt.Click += (s, e) => TestPrintFormat();
            _defFmt = UiKit.Button("设为扫码默认价签", 140, 32);
            _defFmt.Click += (s, e) => SetDefaultPriceFormat();

            // ---- 杯贴（快餐）设置 ----
            _l4 = UiKit.Label("杯贴设置（快餐奶茶：结账后出取餐号码贴纸，贴杯便利取餐）", UiKit.FontBold);
            _cupTip.Text = "杯贴为快餐功能：零售模式不启用（结账不会出杯贴）";
            _cupTip.AutoSize = true;
            _cupTip.Visible = false;
            _cupEnabled = new CheckBox { Text = "结算后自动出杯贴", AutoSize = true, Font = UiKit.FontNormal };
            _l5 = UiKit.Label("拆单方式", UiKit.FontNormal);
            _cupMode = new ComboBox { Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _cupMode.Items.Add("整单一张（全部商品汇总）");
            _cupMode.Items.Add("每杯一张（按商品数量拆）");
            _l6 = UiKit.Label("输出设备", UiKit.FontNormal);
            _cupOut = new ComboBox { Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _cupOut.Items.Add("标签机（条码贴纸，推荐）");
            _cupOut.Items.Add("小票机（ESC/POS 小条）");
            _l7 = UiKit.Label("杯贴格式", UiKit.FontNormal);
            _cupFormat = new ComboBox { Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _testCup = UiKit.Button("测试杯贴（先保存）", 150, 32);
            _testCup.Click += (s, e) => TestCup();
            _l8 = UiKit.Label("适用商品", UiKit.FontNormal);
            _cupScopeBtn = UiKit.Button("设置适用商品", 130, 32);
            _cupScopeBtn.Click += (s, e) => PickCupScope();
            _cupScope.AutoSize = true;

            _save = UiKit.PrimaryButton("保存标签设置", 130, 36);
            // Passing true makes save failures show an error dialog; the test buttons call
            // Save(false), which fails quietly.
            _save.Click += (s, e) => Save(true);

            _status.AutoSize = true;
            Controls.AddRange(new Control[]
            {
                _l1, _printerLabel, _t1, _l2, _protocol, _t2, _l3,
                _grid, _addFmt, _editFmt, _delFmt, _resetFmt, _testFmt, _defFmt,
                _l4, _cupEnabled, _l5, _cupMode, _l6, _cupOut, _l7, _cupFormat, _testCup,
                _l8, _cupScopeBtn, _cupScope,
                _save, _status, _cupTip
            });
            UiKit.BindEnable(_cupEnabled, _l5, _l6, _l7, _cupMode, _cupOut, _cupFormat, _testCup, _l8, _cupScopeBtn, _cupScope);

            // 零售模式下隐藏杯贴（零售没有杯贴功能）
            _cupControls.AddRange(new Control[] { _l4, _cupEnabled, _l5, _cupMode, _l6, _cupOut, _l7, _cupFormat, _testCup, _l8, _cupScopeBtn, _cupScope });
            ApplyIndustry();
            // Every time the tab is shown, all fields and formats are reloaded from the service.
            // Edits not yet saved with the save button are discarded when the user leaves the tab
            // and comes back; a dialog closing over it does not reload.
            VisibleChanged += (s, e) => { if (Visible) { Load(); Relayout(); } };
            // Recomputes positions on every size change, so the grid height follows the window
            // height.
            Resize += (s, e) => Relayout();
        }

        /// <summary>根据当前业态隐藏/显示杯贴区；在 Load 时刷新</summary>
        public void ApplyIndustry()
        {
            var retail = IsRetail();
            foreach (var c in _cupControls) c.Visible = !retail;
            _cupTip.Visible = retail;
            // When this is called from the constructor, the tab usually has no size yet, so
            // Relayout returns early and the VisibleChanged/Resize handlers do the real layout.
            Relayout();
        }

        private void Relayout()
        {
            // Skips layout while disposed, while already running, or while the tab is narrower
            // than Dpi(300), which covers the unsized state during construction.
            if (_relayouting || IsDisposed || ClientSize.Width < UiKit.Dpi(300)) return;
            _relayouting = true;
            SuspendLayout();
            try
            {
                var x = UiKit.Dpi(12);
                // Content width never drops below Dpi(520), so on a very narrow tab the grid can
                // extend past the right edge.
                var cw = Math.Max(UiKit.Dpi(520), ClientSize.Width - x * 2 - UiKit.Dpi(24));
                var retail = IsRetail();
                _l1.Location = new Point(x, UiKit.Dpi(14));
                _printerLabel.Location = new Point(x + UiKit.Dpi(98), UiKit.Dpi(10));
                // Printer combo width is clamped between Dpi(160) and Dpi(280).
                _printerLabel.Width = Math.Min(UiKit.Dpi(280), Math.Max(UiKit.Dpi(160), cw - UiKit.Dpi(110)));
                _t1.Location = new Point(x + UiKit.Dpi(392), UiKit.Dpi(16));
                _t1.MaximumSize = new Size(Math.Max(UiKit.Dpi(120), cw - UiKit.Dpi(392)), 0);
                _l2.Location = new Point(x, UiKit.Dpi(46));
                _protocol.Location = new Point(x + UiKit.Dpi(98), UiKit.Dpi(42));
                _protocol.Width = Math.Min(UiKit.Dpi(240), Math.Max(UiKit.Dpi(160), cw - UiKit.Dpi(110)));
                _t2.Location = new Point(x + UiKit.Dpi(352), UiKit.Dpi(48));
                _t2.MaximumSize = new Size(Math.Max(UiKit.Dpi(120), cw - UiKit.Dpi(352)), 0);
                _l3.Location = new Point(x, UiKit.Dpi(82));
                // Height reserved below the grid for the button row and, when not retail, the cup
                // section; retail needs less room and so allows a taller grid.
                var firstGridHeight = retail ? UiKit.Dpi(124) : UiKit.Dpi(246);
                var maxGridHeight = retail ? UiKit.Dpi(560) : UiKit.Dpi(360);
                // Example assuming Dpi returns its input, non-retail, height 800: 800-108-246-8 =
                // 438, capped at 360. With height 400 the result is 38, raised to the 100 minimum.
                var gridBottomNeed = ClientSize.Height - UiKit.Dpi(108) - firstGridHeight - UiKit.Dpi(8);
                var gridH = Math.Max(UiKit.Dpi(100), Math.Min(maxGridHeight, gridBottomNeed));
                _grid.SetBounds(x, UiKit.Dpi(108), cw, gridH);
                // Every row below the grid is placed relative to the grid's bottom, so a taller
                // grid pushes the whole lower section down.
                var rowY = _grid.Bottom + UiKit.Dpi(10);
                _addFmt.SetBounds(x, rowY, UiKit.Dpi(100), UiKit.Dpi(32));
                _editFmt.SetBounds(x + UiKit.Dpi(110), rowY, UiKit.Dpi(80), UiKit.Dpi(32));
                _delFmt.SetBounds(x + UiKit.Dpi(200), rowY, UiKit.Dpi(80), UiKit.Dpi(32));
                _resetFmt.SetBounds(x + UiKit.Dpi(290), rowY, UiKit.Dpi(100), UiKit.Dpi(32));
                _testFmt.SetBounds(x + UiKit.Dpi(400), rowY, UiKit.Dpi(100), UiKit.Dpi(32));
                _defFmt.SetBounds(x + UiKit.Dpi(510), rowY, UiKit.Dpi(140), UiKit.Dpi(32));

                int saveY;
                if (retail)
                {
                    _cupTip.Location = new Point(x, rowY + UiKit.Dpi(40));
                    _save.SetBounds(x, rowY + UiKit.Dpi(76), UiKit.Dpi(130), UiKit.Dpi(36));
                    _status.Location = new Point(x + UiKit.Dpi(148), rowY + UiKit.Dpi(85));
                }
                else
                {
                    // Cup rows follow 40, 68, 100, 132 and 164 pixels below the button row, before
                    // DPI scaling.
                    _l4.Location = new Point(x, rowY + UiKit.Dpi(40));
                    _cupEnabled.Location = new Point(x, rowY + UiKit.Dpi(68));
                    var rowCup = rowY + UiKit.Dpi(100);
                    _l5.Location = new Point(x, rowCup);
                    _cupMode.Location = new Point(x + UiKit.Dpi(98), rowCup - UiKit.Dpi(4));
                    _cupMode.Width = UiKit.Dpi(230);
                    _l6.Location = new Point(x + UiKit.Dpi(352), rowCup);
                    _cupOut.Location = new Point(x + UiKit.Dpi(440), rowCup - UiKit.Dpi(4));
                    _cupOut.Width = UiKit.Dpi(250);
                    var rowFormat = rowCup + UiKit.Dpi(32);
                    _l7.Location = new Point(x, rowFormat);
                    _cupFormat.Location = new Point(x + UiKit.Dpi(98), rowFormat - UiKit.Dpi(4));
                    _cupFormat.Width = UiKit.Dpi(230);
                    _testCup.SetBounds(x + UiKit.Dpi(352), rowFormat - UiKit.Dpi(2), UiKit.Dpi(150), UiKit.Dpi(32));
                    var rowScope = rowFormat + UiKit.Dpi(32);
                    _l8.Location = new Point(x, rowScope);
                    _cupScopeBtn.SetBounds(x + UiKit.Dpi(98), rowScope - UiKit.Dpi(4), UiKit.Dpi(130), UiKit.Dpi(32));
                    _cupScope.Location = new Point(x + UiKit.Dpi(240), rowScope + UiKit.Dpi(4));
                    _save.SetBounds(x, rowY + UiKit.Dpi(200), UiKit.Dpi(130), UiKit.Dpi(36));
                    _status.Location = new Point(x + UiKit.Dpi(148), rowY + UiKit.Dpi(209));
                }
                // saveY is the bottom of the save button plus a small margin: 76+36 in retail,
                // 200+36 otherwise, before scaling.
                saveY = rowY + (retail ? UiKit.Dpi(118) : UiKit.Dpi(240));
                // Vertical scroll space is requested only when the content is taller than the
                // client area; otherwise it is cleared.
                AutoScrollMinSize = saveY > ClientSize.Height ? new Size(0, saveY) : Size.Empty;
            }
            finally
            {
                // Layout is resumed and the guard reset even if positioning throws, so later
                // Relayout calls are not blocked.
                ResumeLayout(true);
                _relayouting = false;
            }
        }

        private bool IsRetail()
        {
            // An unset callback gives null, which never equals "retail".
            var mode = _industry == null ? null : _industry();
            return "retail".Equals(mode, StringComparison.OrdinalIgnoreCase);
        }

        private string Protocol()
        {
            // Index 1 means CPCL; index 0 and no selection (-1) both mean TSPL.
            return _protocol.SelectedIndex == 1 ? "CPCL" : "TSPL";
        }

        /// <summary>
        /// Replaces every field, the format list and the cup scope with the stored settings. On a
        /// failed response the status shows the message and the controls keep their previous
        /// values.
        /// </summary>
        private void Load()
        {
            try
            {
                var r = _api.Get("/api/settings/label");
                if (!r.Ok) { _status.Text = r.Message; return; }
                var d = (JObject)r.Data;
                _printerLabel.Items.Clear();
                var arr = d["installed_printers"] as JArray;
                // The printer combo stays editable, so the stored printer name is shown even when
                // it is not in the installed list.
                if (arr != null) foreach (var p in arr) _printerLabel.Items.Add(MemberPageImpl.Str(p));
                _printerLabel.Text = MemberPageImpl.Str(d["printer_label"]);
                // Any stored protocol other than CPCL, in any letter case, selects TSPL.
                _protocol.SelectedIndex = "CPCL".Equals(MemberPageImpl.Str(d["label_protocol"]), StringComparison.OrdinalIgnoreCase) ? 1 : 0;

                _formats.Clear();
                _formats.AddRange(LabelFormat.ParseList(MemberPageImpl.Str(d["label_formats"])));
                // An empty or unparsable stored list falls back to the preset formats, and those
                // are written back on the next save.
                if (_formats.Count == 0) _formats.AddRange(LabelFormat.Defaults());
                _defaultPriceId = MemberPageImpl.Str(d["label_default_price_id"]);
                RebuildGrid();

                JObject cup;
                // cup_sticker is stored as a JSON string inside the settings object. A missing or
                // malformed value becomes an empty object, which gives the defaults: disabled, one
                // sticker per order, label printer, all products.
                try { cup = JObject.Parse(MemberPageImpl.Str(d["cup_sticker"])); }
                catch (Exception) { cup = null; }
                if (cup == null) cup = new JObject();
                // Only the exact string "1" enables cup stickers.
                _cupEnabled.Checked = "1".Equals(MemberPageImpl.Str(cup["enabled"]));
                _cupMode.SelectedIndex = "item".Equals(MemberPageImpl.Str(cup["mode"]), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                _cupOut.SelectedIndex = "receipt".Equals(MemberPageImpl.Str(cup["out"]), StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                RefreshCupFormats(MemberPageImpl.Str(cup["formatId"]));
                _cupCats.Clear();
                _cupItems.Clear();
                var c1 = cup["categories"] as JArray;
                if (c1 != null) foreach (var t in c1) { var id = MemberPageImpl.Str(t); if (id.Length > 0) _cupCats.Add(id); }
                var c2 = cup["items"] as JArray;
                if (c2 != null) foreach (var t in c2) { var id = MemberPageImpl.Str(t); if (id.Length > 0) _cupItems.Add(id); }
                RefreshCupScope();
                _status.Text = "格式 " + _formats.Count + " 个";
                // Industry mode is applied again on every load, since it can change between visits
                // to the tab.
                ApplyIndustry();
            }
            catch (ApiClientException ex) { _status.Text = ex.Message; }
        }

        /// <summary>
        /// Refills the cup format combo with formats whose Type is exactly "cup". It selects the
        /// one whose id matches keepId (ignoring case), otherwise the first cup format, and leaves
        /// nothing selected when there are none. A null keepId matches nothing, so the first is
        /// chosen.
        /// </summary>
        private void RefreshCupFormats(string keepId)
        {
            _cupFormat.Items.Clear();
            foreach (var f in _formats) if ("cup".Equals(f.Type)) _cupFormat.Items.Add(f);
            for (int i = 0; i < _cupFormat.Items.Count; i++)
            {
                if (((LabelFormat)_cupFormat.Items[i]).Id.Equals(keepId, StringComparison.OrdinalIgnoreCase))
                { _cupFormat.SelectedIndex = i; return; }
            }
            if (_cupFormat.Items.Count > 0) _cupFormat.SelectedIndex = 0;
        }

        /// <summary>
        /// Clears and refills the grid with one row per format in list order; selection is lost, so
        /// callers reselect the row themselves.
        /// </summary>
        private void RebuildGrid()
        {
            _grid.Rows.Clear();
            foreach (var f in _formats)
            {
                var flds = new List<string>();
                if (f.ShowName) flds.Add("品名");
                if (f.ShowPrice) flds.Add("价格");
                if (f.ShowBarcode) flds.Add("条码");
                // Pickup number, remark and time are listed only for cup formats, even if those
                // flags are set on a price format.
                if ("cup".Equals(f.Type)) { if (f.ShowPickup) flds.Add("取餐号"); if (f.ShowRemark) flds.Add("备注"); if (f.ShowTime) flds.Add("时间"); }
                // Example: barcode shown, type "ean13", height 10 gives "EAN13 10mm". Any other
                // type shows as CODE128, and a hidden barcode shows as not printed.
                string bc = f.ShowBarcode ? (("EAN13".Equals(f.BarcodeType, StringComparison.OrdinalIgnoreCase) ? "EAN13" : "CODE128") + " " + f.BarcodeHeight + "mm") : "不打印";
                var name = f.Name;
                // Marks the scan default in the name column; only formats whose Type is exactly
                // "price" get the suffix.
                if ("price".Equals(f.Type) && f.Id.Equals(_defaultPriceId, StringComparison.OrdinalIgnoreCase))
                    name += "（扫码默认）";
                // Any Type other than "cup" is shown as a price label.
                _grid.Rows.Add(name, "cup".Equals(f.Type) ? "杯贴" : "价签",
                    f.WidthMm + "×" + f.HeightMm, f.NameSize + "mm", f.PriceSize + "mm", bc, string.Join("+", flds));
            }
        }

        private int SelectedFormatIndex()
        {
            // Uses the first selected row and returns -1 when none is selected. The index is valid
            // for _formats only because rows are built in list order.
            return _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : -1;
        }

        private void AddFormat()
        {
            // A null format opens the dialog for a new template; the current protocol is passed
            // along.
            var d = new LabelFormatDialog(null, Protocol());
            // The new format is appended only when the dialog returns OK, so it lands in the last
            // grid row.
            if (d.ShowDialog(this) == DialogResult.OK) { _formats.Add(d.Result); RebuildGrid(); _status.Text = "已添加格式（记得点「保存标签设置」）"; }
        }

        private void EditFormat()
        {
            var i = SelectedFormatIndex();
            if (i < 0 || i >= _formats.Count) { UiKit.Info(this, "请先选中一个格式", "提示"); return; }
            // The current cup format id is taken before the dialog opens so the cup format combo
            // can select the same format again after rebuilding.
            var curCup = _cupFormat.SelectedItem as LabelFormat;
            var id = curCup != null ? curCup.Id : null;
            var d = new LabelFormatDialog(_formats[i], Protocol());
            // The edited format replaces the same index; the row is reselected because RebuildGrid
            // cleared the selection.
            if (d.ShowDialog(this) == DialogResult.OK) { _formats[i] = d.Result; RebuildGrid(); if (i < _grid.Rows.Count) _grid.Rows[i].Selected = true; RefreshCupFormats(id); _status.Text = "已修改格式（记得点「保存标签设置」）"; }
        }

        private void DeleteFormat()
        {
            var i = SelectedFormatIndex();
            if (i < 0 || i >= _formats.Count) { UiKit.Info(this, "请先选中一个格式", "提示"); return; }
            if (!UiKit.Confirm(this, "确认删除格式「" + _formats[i].Name + "」？", "确认")) return;
            var removed = _formats[i];
            _formats.RemoveAt(i);
            // Removing the default price format also clears the default, so no id points at a
            // missing format.
            if (removed.Id.Equals(_defaultPriceId, StringComparison.OrdinalIgnoreCase)) _defaultPriceId = "";
            // The current cup format is kept; if it was the one deleted, the selection falls back
            // to the first remaining cup format, or to none.
            var curCup = _cupFormat.SelectedItem as LabelFormat;
            RebuildGrid(); RefreshCupFormats(curCup != null ? curCup.Id : null); _status.Text = "已删除（记得点「保存标签设置」）";
        }

        private void ResetFormats()
        {
            // Replaces every template with the presets after confirmation and clears the default
            // price id.
            if (!UiKit.Confirm(this, "恢复预置格式将覆盖当前全部格式模板，确认继续？", "确认")) return;
            _formats.Clear();
            _formats.AddRange(LabelFormat.Defaults());
            _defaultPriceId = "";
            // With a null id the cup combo falls back to the first preset cup format, if any.
            RebuildGrid(); RefreshCupFormats(null);
            _status.Text = "已恢复预置格式（记得点「保存标签设置」）";
        }

        private void SetDefaultPriceFormat()
        {
            var i = SelectedFormatIndex();
            if (i < 0 || i >= _formats.Count) { UiKit.Info(this, "请先选中一个格式", "提示"); return; }
            var f = _formats[i];
            // Only price formats can be the scan default; cup formats are picked in the cup
            // section instead.
            if (!"price".Equals(f.Type, StringComparison.OrdinalIgnoreCase))
            { UiKit.Info(this, "该格式是杯贴（杯贴格式在下方「杯贴设置」里选）", "提示"); return; }
            _defaultPriceId = f.Id;
            RebuildGrid();
            if (i < _grid.Rows.Count) _grid.Rows[i].Selected = true;
            _status.Text = "已设为扫码默认价签（记得点「保存标签设置」）";
        }

        private void TestPrintFormat()
        {
            var i = SelectedFormatIndex();
            if (i < 0 || i >= _formats.Count) { UiKit.Info(this, "请先选中一个格式", "提示"); return; }
            // Saves first so the service prints with the settings on screen; a failed save ends
            // the test without a dialog.
            if (!Save(false)) return;
            var f = _formats[i];
            // The retail check runs after saving, so the save still happens even when a cup test
            // is refused.
            if ("cup".Equals(f.Type) && IsRetail())
            { UiKit.Info(this, "零售模式没有杯贴功能（杯贴仅快餐模式）", "提示"); return; }
            try
            {
                ApiResult r;
                if ("cup".Equals(f.Type))
                {
                    // The cup test sends an empty body, while the price branch below sends the
                    // selected format and protocol with sample product data.
                    r = _api.Post("/api/device/test-cup", new JObject());
                }
                else
                {
                    r = _api.Post("/api/device/print-label", new JObject
                    {
                        ["name"] = "测试商品（大杯 500ml）",
                        ["barcode"] = "6901234567892",
                        ["price"] = 9.9,
                        ["protocol"] = Protocol(),
                        ["format"] = f.ToJson()
                    });
                }
                // A transport-level failure shows its message; otherwise the data's ok, error and
                // size fields report the printer result.
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                bool ok = MemberPageImpl.Bool(r.Data["ok"]);
                string err = MemberPageImpl.Str(r.Data["error"]);
                if (ok) UiKit.Info(this, "测试" + ("cup".Equals(f.Type) ? "杯贴" : "价签") + "已发送（" + MemberPageImpl.Str(r.Data["size"]) + " 字节）", "提示");
                else UiKit.Error(this, "打印失败：" + (err.Length == 0 ? "打印机未连接" : err), "错误");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Saves the settings, then asks the service for a test cup sticker. Success is shown only
        /// in the status line; failures open an error dialog.
        /// </summary>
        private void TestCup()
        {
            if (!Save(false)) return;
            try
            {
                var r = _api.Post("/api/device/test-cup", new JObject());
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                bool ok = MemberPageImpl.Bool(r.Data["ok"]);
                string err = MemberPageImpl.Str(r.Data["error"]);
                if (ok) _status.Text = "测试杯贴已发送（取餐号 A001）";
                else UiKit.Error(this, "测试杯贴失败：" + (err.Length == 0 ? "打印机未连接" : err), "错误");
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }

        /// <summary>
        /// Posts every label setting in one request and returns whether it succeeded. showTip
        /// controls only the error dialogs; a successful save always stamps the status with the
        /// current time.
        /// </summary>
        private bool Save(bool showTip)
        {
            // Values mirror what Load parses: "1"/"0", "item"/"whole", "receipt"/"label".
            var config = new JObject
            {
                ["enabled"] = _cupEnabled.Checked ? "1" : "0",
                ["mode"] = _cupMode.SelectedIndex == 1 ? "item" : "whole",
                ["out"] = _cupOut.SelectedIndex == 1 ? "receipt" : "label",
            };
            var cur = _cupFormat.SelectedItem as LabelFormat;
            // With no cup format selected, formatId is left out and the next Load picks the first
            // cup format.
            if (cur != null) config["formatId"] = cur.Id;
            // Empty scope lists are left out, which Load reads back as all products.
            if (_cupCats.Count > 0) config["categories"] = new JArray(_cupCats.ToArray());
            if (_cupItems.Count > 0) config["items"] = new JArray(_cupItems.ToArray());

            var body = new JObject
            {
                ["printer_label"] = (_printerLabel.Text ?? "").Trim(),
                ["label_protocol"] = Protocol(),
                ["label_formats"] = LabelFormat.ToJsonList(_formats),
                ["label_default_price_id"] = _defaultPriceId ?? "",
                ["cup_sticker"] = config.ToString(Formatting.None),
            };
            try
            {
                var r = _api.Post("/api/settings/label", body);
                if (!r.Ok) { if (showTip) UiKit.Error(this, r.Message, "错误"); return false; }
                _status.Text = "已保存（" + DateTime.Now.ToString("HH:mm:ss") + "）";
                return true;
            }
            catch (ApiClientException ex) { if (showTip) UiKit.Error(this, ex.Message, "错误"); return false; }
        }

        /// <summary>杯贴适用商品：多选（按分类/单品）→ 任一匹配即出杯贴；都不选 = 全部商品</summary>
        private void PickCupScope()
        {
            // The dialog gets copies of the current ids; a null result means it was cancelled and
            // the scope is left unchanged.
            var r = ScopeEditDialog.Show(_api, FindForm(),
                "杯贴适用商品",
                "勾选需要出杯贴的商品分类或单品（取并集）；都不选 = 所有商品都出杯贴（奶茶/咖啡店常见：全品出贴）。",
                new JArray(_cupCats.ToArray()), new JArray(_cupItems.ToArray()));
            if (r == null) return;
            // The old scope is replaced, not merged, with the picked categories and items,
            // dropping blank ids.
            _cupCats.Clear(); _cupItems.Clear();
            var c1 = r["categories"] as JArray;
            if (c1 != null) foreach (var t in c1) { var id = MemberPageImpl.Str(t); if (id.Length > 0) _cupCats.Add(id); }
            var c2 = r["items"] as JArray;
            if (c2 != null) foreach (var t in c2) { var id = MemberPageImpl.Str(t); if (id.Length > 0) _cupItems.Add(id); }
            RefreshCupScope();
        }

        /// <summary>
        /// Summarises the scope in the label next to the button. Example: 2 categories and 5 items
        /// gives "仅 2 个分类 / 5 个单品"; with both empty it reads as all products.
        /// </summary>
        private void RefreshCupScope()
        {
            var parts = new List<string>();
            if (_cupCats.Count > 0) parts.Add(_cupCats.Count + " 个分类");
            if (_cupItems.Count > 0) parts.Add(_cupItems.Count + " 个单品");
            _cupScope.Text = parts.Count == 0 ? "全部商品（不过滤）" : "仅 " + string.Join(" / ", parts);
        }
    }
}
