/*
 * Lets the user lay out price-label elements on a scaled paper preview and returns the edited
 * layout only on OK. It edits a cloned element list that is shared with the canvas and mirrored in
 * the list box. Choosing an element on either side selects it on the other, and FillProps loads
 * its values into the property controls. Each property control writes back into the selected
 * element and redraws, while _suspend stops handlers from writing back when the code itself fills
 * the controls. Confirm clones the working list into ResultElems; cancelling leaves both results
 * null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Telvoro.Pos.Core.Print;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>价签套打设计器：纸面按比例还原，元素拖动/选中后改样式（WYSIWYG，所见即打印）。
    /// ResultElems/ResultBgImage：确定后取值。</summary>
    internal class LabelDesignDialog : Form
    {
        /// <summary>
        /// Parallel arrays indexed by the add combo's selection: AddLabels gives the shown text and
        /// AddKeys the element key, so both must keep the same length and order.
        /// </summary>
        private static readonly string[] AddLabels = { "品名", "价格", "条码", "单位", "自定义文本" };
        private static readonly string[] AddKeys = { "name", "price", "barcode", "unit", "text" };

        public List<LabelElem> ResultElems { get; private set; }
        public string ResultBgImage { get; private set; }

        private readonly LabelDesignCanvas _canvas;
        private readonly ListBox _list = new ListBox();
        private readonly CheckBox _show;
        private readonly CheckBox _bold;
        private readonly ComboBox _sizeCombo;
        private readonly NumericUpDown _sizeBar;   // 条码高（条码专用，1mm 步进）
        private readonly NumericUpDown _wide, _high, _posX, _posY;
        private readonly TextBox _text;
        private readonly ComboBox _addKey = new ComboBox();
        private readonly Label _sizeMmLabel;
        private readonly Label _sizeMmUnit;
        /// <summary>
        /// Path of the reference photo behind the paper; the empty string means none. It is passed
        /// to the canvas on every Setup call.
        /// </summary>
        private string _bgImage = "";
        private readonly int _widthMm, _heightMm;
        /// <summary>
        /// Working copy edited in place by the property controls. The same list instance is handed
        /// to the canvas, and the list box rows are these element objects.
        /// </summary>
        private readonly List<LabelElem> _elems;
        /// <summary>
        /// True while the code itself pushes values into controls or the list selection. Change
        /// handlers then skip writing into the element, and OnListSelection skips reselecting on
        /// the canvas.
        /// </summary>
        private bool _suspend;

        public LabelDesignDialog(int widthMm, int heightMm, List<LabelElem> elems, string bgImage)
        {
            // A non-positive size falls back to 40×30 mm, which also bounds the X and Y boxes.
            this._widthMm = widthMm <= 0 ? 40 : widthMm;
            this._heightMm = heightMm <= 0 ? 30 : heightMm;
            // Editing a clone leaves the caller's list untouched until Confirm; cancelling simply
            // drops it.
            this._elems = Clone(elems);
            this._bgImage = bgImage ?? "";
            Text = "套打设计器（" + _widthMm + "×" + _heightMm + "mm）";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(1000, 720);
            BackColor = UiKit.Bg;

            _canvas = new LabelDesignCanvas { Location = new Point(16, 16), Size = new Size(620, 680) };

            var lbElem = UiKit.Label("元素（点选后在画布拖拽定位）", UiKit.FontBold);
            lbElem.Location = new Point(652, 18);
            _list.Location = new Point(652, 44);
            _list.Size = new Size(330, 148);
            _list.Font = UiKit.FontNormal;
            _list.IntegralHeight = false;   // 区域高固定，避免条目数被撑开后挤脱按钮
            _addKey.Location = new Point(652, 200);
            _addKey.Width = 200;
            _addKey.Font = UiKit.FontNormal;
            _addKey.DropDownStyle = ComboBoxStyle.DropDownList;
            _addKey.Items.AddRange(AddLabels);
            _addKey.SelectedIndex = 0;
            var btnAdd = UiKit.Button("添加元素", 120, 32);
            btnAdd.Location = new Point(862, 196);
            var btnDel = UiKit.Button("删除所选", 120, 32);
            btnDel.Location = new Point(652, 238);

            var lbProp = UiKit.Label("所选元素属性", UiKit.FontBold);
            lbProp.Location = new Point(652, 286);
            _show = new CheckBox { Text = "打印该元素", Location = new Point(652, 314), AutoSize = true, Font = UiKit.FontNormal, Checked = true };
            _bold = new CheckBox { Text = "加粗", Location = new Point(770, 314), AutoSize = true, Font = UiKit.FontNormal };
            _sizeMmLabel = UiKit.Label("字号", UiKit.FontNormal);
            _sizeMmLabel.Location = new Point(652, 350);
            _sizeCombo = new ComboBox
            {
                Location = new Point(712, 346), Width = 150, Font = UiKit.FontNormal,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // The selected index is used directly as an index into LabelFormat.TextSizeSteps, so
            // the item order has to follow that array.
            _sizeCombo.Items.AddRange(new object[] { "小（3mm）", "中（6mm）", "大（9mm）", "特大（12mm）" });
            _sizeCombo.SelectedIndex = 0;
            // Shares its location with _sizeCombo. FillProps shows exactly one of them, depending
            // on whether the selected element is a barcode.
            _sizeBar = new NumericUpDown
            {
                Location = new Point(712, 346), Width = 70, Font = UiKit.FontNormal,
                Minimum = 1, Maximum = 40, DecimalPlaces = 0, Value = 10, Visible = false
            };
            _sizeMmUnit = UiKit.Label("mm", UiKit.FontSmall, UiKit.TextSub);
            _sizeMmUnit.Location = new Point(788, 350);
            _sizeMmUnit.Visible = false;
            var lbBox = UiKit.Label("宽×高", UiKit.FontNormal);
            lbBox.Location = new Point(652, 420);
            _wide = new NumericUpDown
            {
                Location = new Point(712, 416), Width = 70, Font = UiKit.FontNormal,
                Minimum = 0, Maximum = 200, DecimalPlaces = 1,
                Increment = (decimal)0.5, Value = 0
            };
            var lbX = UiKit.Label("×", UiKit.FontNormal); lbX.Location = new Point(786, 420);
            _high = new NumericUpDown
            {
                Location = new Point(802, 416), Width = 70, Font = UiKit.FontNormal,
                Minimum = 0, Maximum = 200, DecimalPlaces = 1,
                Increment = (decimal)0.5, Value = 0
            };
            var lbHint2 = UiKit.Label("mm（0=自动）", UiKit.FontSmall, UiKit.TextSub);
            lbHint2.Location = new Point(878, 420);
            var lbPos = UiKit.Label("X", UiKit.FontNormal);
            lbPos.Location = new Point(652, 386);
            // X and Y are limited to the paper width and height in mm.
            _posX = PosBox(new Point(676, 382), _widthMm);
            var lbPy = UiKit.Label("Y", UiKit.FontNormal);
            lbPy.Location = new Point(768, 386);
            _posY = PosBox(new Point(792, 382), _heightMm);
            var lbHint3 = UiKit.Label("mm（位置）", UiKit.FontSmall, UiKit.TextSub);
            lbHint3.Location = new Point(870, 386);
            var lbText = UiKit.Label("固定文本（仅「自定义文本」元素）", UiKit.FontSmall, UiKit.TextSub);
            lbText.Location = new Point(652, 456);
            _text = UiKit.Input(330, "");
            _text.Location = new Point(652, 478);
            _text.Enabled = false;

            var lbBg = UiKit.Label("套打对位底图（价签纸照片，仅参考不打印）", UiKit.FontSmall, UiKit.TextSub);
            lbBg.Location = new Point(652, 520);
            var btnBg = UiKit.Button("选择底图", 150, 34);
            btnBg.Location = new Point(652, 544);
            var btnClrBg = UiKit.Button("清除底图", 150, 34);
            btnClrBg.Location = new Point(832, 544);

            var lbHint = UiKit.Label("用法：拖元素到纸面栏位（靠近纸边/中心/其它元素自动吸附对齐）；文本字号四档，条码填高度；宽×高 0=自动；方向键微调 0.5mm。打印与画布一致。", UiKit.FontSmall, UiKit.TextSub);
            lbHint.Location = new Point(652, 590);
            lbHint.AutoSize = false;
            lbHint.Size = new Size(330, 52);

            var ok = UiKit.PrimaryButton("确定", 150, 40);
            ok.Location = new Point(652, 652);
            ok.Click += (s, e) => Confirm();
            var cancel = UiKit.Button("取消", 150, 40);
            cancel.Location = new Point(832, 652);
            // Closing a modal form this way yields Cancel, and CancelButton lets Escape take the
            // same path.
            cancel.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { _canvas, lbElem, _list, _addKey, btnAdd, btnDel,
                lbProp, _show, _bold, _sizeMmLabel, _sizeCombo, _sizeBar, _sizeMmUnit, lbPos, _posX, lbPy, _posY, lbHint3,
                lbBox, _wide, lbX, _high, lbHint2, lbText, _text, lbBg, btnBg, btnClrBg, lbHint, ok, cancel });
            AcceptButton = ok;
            CancelButton = cancel;

            // The canvas is given the working list itself rather than a copy, and the handlers
            // below call Invalidate after changing an element.
            _canvas.Setup(this._widthMm, this._heightMm, _elems, _bgImage);
            _canvas.SelectionChanged += OnCanvasSelection;
            _canvas.LayoutChanged += OnLayoutChanged;
            _list.SelectedIndexChanged += OnListSelection;
            btnAdd.Click += (s, e) => AddElem();
            btnDel.Click += (s, e) => DelElem();
            // Every property handler follows one pattern. It does nothing without a selection or
            // while _suspend is set; otherwise it writes the control value into the element and
            // redraws. Visibility, bold and text only change the row text, so they refresh the
            // list, while geometry changes go through OnLayoutChanged.
            _show.CheckedChanged += (s, e) => { var el = Selected; if (el != null && !_suspend) { el.Visible = _show.Checked; _canvas.Invalidate(); _list.Refresh(); } };
            _bold.CheckedChanged += (s, e) => { var el = Selected; if (el != null && !_suspend) { el.Bold = _bold.Checked; _canvas.Invalidate(); _list.Refresh(); } };
            _sizeCombo.SelectedIndexChanged += (s, e) => SizeComboChanged();
            // Barcode height applies only to barcode elements. The box has no decimals, so the
            // cast to int loses nothing.
            _sizeBar.ValueChanged += (s, e) => { var el = Selected; if (el != null && !_suspend && "barcode".Equals(el.Key)) { el.SizeMm = (int)_sizeBar.Value; _canvas.Invalidate(); OnLayoutChanged(); } };
            _posX.ValueChanged += (s, e) => { var el = Selected; if (el != null && !_suspend) { el.XMm = (double)_posX.Value; _canvas.Invalidate(); OnLayoutChanged(); } };
            _posY.ValueChanged += (s, e) => { var el = Selected; if (el != null && !_suspend) { el.YMm = (double)_posY.Value; _canvas.Invalidate(); OnLayoutChanged(); } };
            _wide.ValueChanged += (s, e) => { var el = Selected; if (el != null && !_suspend) { el.WidthMm = (double)_wide.Value; _canvas.Invalidate(); OnLayoutChanged(); } };
            _high.ValueChanged += (s, e) => { var el = Selected; if (el != null && !_suspend) { el.HeightMm = (double)_high.Value; _canvas.Invalidate(); OnLayoutChanged(); } };
            _text.TextChanged += (s, e) => { var el = Selected; if (el != null && !_suspend && "text".Equals(el.Key)) { el.Text = _text.Text; _canvas.Invalidate(); _list.Refresh(); } };
            btnBg.Click += (s, e) => PickBg();
            // Clearing re-runs canvas Setup with the empty path, the same call PickBg makes with a
            // new file.
            btnClrBg.Click += (s, e) => { _bgImage = ""; _canvas.Setup(this._widthMm, this._heightMm, _elems, _bgImage); };

            RefreshList();
            // Selecting the first row raises OnListSelection, which selects it on the canvas and
            // fills the panel.
            if (_elems.Count > 0) _list.SelectedIndex = 0;
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Derived from the list box index rather than the canvas. It is null for no selection (-1)
        /// or for an index beyond the working list.
        /// </summary>
        private LabelElem Selected
        {
            get
            {
                int i = _list.SelectedIndex;
                return i < 0 || i >= _elems.Count ? null : _elems[i];
            }
        }

        /// <summary>
        /// Rows are the element objects, so the list box shows each element's ToString text.
        /// Clearing the items also drops the selection, which callers restore.
        /// </summary>
        private void RefreshList()
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var el in _elems) _list.Items.Add(el);
            _list.EndUpdate();
        }

        private void OnCanvasSelection()
        {
            // IndexOf finds the element in the working list. It gives -1 when the canvas has
            // nothing selected, which clears the list selection.
            var el = _canvas.Selected;
            int idx = el == null ? -1 : _elems.IndexOf(el);
            // Keeps OnListSelection from calling back into the canvas while the list is synced.
            _suspend = true;
            _list.SelectedIndex = idx;
            _suspend = false;
            FillProps();
        }

        private void OnListSelection(object s, EventArgs e)
        {
            // Skipped while the selection is synced from the canvas, so the two never call each
            // other in a loop.
            if (_suspend) return;
            _canvas.Select(Selected);
            FillProps();
        }

        // 拖拽/吸附后同步属性面板与条目列表
        private void OnLayoutChanged()
        {
            // The geometry boxes are refilled under _suspend so their ValueChanged handlers do not
            // write clamped display values back into the element.
            var el = Selected;
            _suspend = true;
            if (el != null) FillValues(el);
            // The selected index is saved before the rows are reassigned and restored after, so
            // the current element stays selected.
            int idx = _list.SelectedIndex;
            for (int i = 0; i < _elems.Count && i < _list.Items.Count; i++) _list.Items[i] = _elems[i]; // 刷新条目列表文字
            if (idx >= 0 && idx < _list.Items.Count) _list.SelectedIndex = idx;
            _suspend = false;
        }

        /// <summary>字号选挡位预设（3/6/9/12mm）。</summary>
        private void SizeComboChanged()
        {
            var el = Selected;
            int idx = _sizeCombo.SelectedIndex;
            // Barcodes use _sizeBar instead. An index outside TextSizeSteps is ignored rather than
            // used.
            if (el == null || _suspend || "barcode".Equals(el.Key) || idx < 0 || idx >= LabelFormat.TextSizeSteps.Length) return;
            int step = LabelFormat.TextSizeSteps[idx];
            // An unset size counts as 3 mm. Example: SizeMm 3 with HeightMm 5, then picking a 9 mm
            // step, gives HeightMm round(9 × 5 / 3, 1) = 15. A HeightMm of 0 (automatic) stays 0.
            int oldSize = el.SizeMm <= 0 ? 3 : el.SizeMm;
            if (step != oldSize)
            {
                // 设过高度的随字号等比缩放
                if (el.HeightMm > 0) el.HeightMm = Math.Round(step * el.HeightMm / oldSize, 1);
                el.SizeMm = step;
            }
            _canvas.Invalidate();
            OnLayoutChanged();
        }

        private void FillProps()
        {
            var el = Selected;
            _suspend = true;
            if (el == null)
            {
                _show.Checked = false; _bold.Checked = false; _bold.Enabled = false;
                _sizeCombo.SelectedIndex = 0; _sizeBar.Value = _sizeBar.Minimum;
                _wide.Value = 0; _high.Value = 0; _posX.Value = 0; _posY.Value = 0; _text.Text = ""; _text.Enabled = false;
            }
            else
            {
                bool barcode = "barcode".Equals(el.Key);
                _show.Checked = el.Visible;
                _bold.Checked = el.Bold;
                _bold.Enabled = !barcode;
                _sizeMmLabel.Text = barcode ? "条码高" : "字号";
                _sizeCombo.Visible = !barcode;
                _sizeBar.Visible = barcode;
                _sizeMmUnit.Visible = barcode;
                if (barcode)
                {
                    // Barcode height defaults to 10 mm when unset and is clamped to the box's 1–40
                    // range, since assigning a Value outside Minimum..Maximum throws.
                    int v = el.SizeMm <= 0 ? 10 : el.SizeMm;
                    _sizeBar.Value = v < _sizeBar.Minimum ? _sizeBar.Minimum : (v > _sizeBar.Maximum ? _sizeBar.Maximum : v);
                }
                else
                {
                    // Text sizes are snapped to the nearest preset first, then mapped to a combo
                    // index.
                    _sizeCombo.SelectedIndex = StepIndex(LabelFormat.NearestTextSize(el.SizeMm));
                }
                _text.Text = el.Text ?? "";
                // Only custom text elements can edit their text; for other keys the box shows the
                // stored text but stays disabled.
                _text.Enabled = "text".Equals(el.Key);
                FillValues(el);
            }
            _suspend = false;
        }

        private void FillValues(LabelElem el)
        {
            // Negative values show as 0 and large ones are capped at the box maximum; for example,
            // XMm 55 on 40 mm paper shows 40. Only the display is clamped: both callers hold
            // _suspend, so the element keeps its value.
            _wide.Value = Clamp((decimal)Math.Max(0, el.WidthMm), _wide);
            _high.Value = Clamp((decimal)Math.Max(0, el.HeightMm), _high);
            _posX.Value = Clamp((decimal)Math.Max(0, el.XMm), _posX);
            _posY.Value = Clamp((decimal)Math.Max(0, el.YMm), _posY);
        }

        /// <summary>
        /// NumericUpDown.Value throws when set outside Minimum..Maximum, so every value is clamped
        /// before assignment.
        /// </summary>
        private static decimal Clamp(decimal v, NumericUpDown box)
        {
            if (v < box.Minimum) return box.Minimum;
            if (v > box.Maximum) return box.Maximum;
            return v;
        }

        /// <summary>字号（mm）→ 挡位下标（3/6/9/12 对应 0-3）。</summary>
        private static int StepIndex(int sizeMm)
        {
            // Integer division maps 3→0, 6→1, 9→2 and 12→3. Sizes in between round down (7→1),
            // anything below 6 gives 0, and anything from 12 up gives 3.
            int i = sizeMm / 3 - 1;
            if (i < 0) return 0;
            return i > 3 ? 3 : i;
        }

        private static NumericUpDown PosBox(Point loc, int maxMm)
        {
            return new NumericUpDown
            {
                Location = loc, Width = 70, Font = UiKit.FontNormal,
                Minimum = 0, Maximum = Math.Max(1, maxMm), DecimalPlaces = 1,
                Increment = (decimal)0.5, Value = 0
            };
        }

        private void AddElem()
        {
            int idx = _addKey.SelectedIndex;
            if (idx < 0 || idx >= AddKeys.Length) return;
            string key = AddKeys[idx];
            // Every key except custom text may appear only once; a second name, price, barcode or
            // unit is refused with a hint.
            if (!"text".Equals(key))
                foreach (var x in _elems)
                    if (key.Equals(x.Key)) { UiKit.Info(this, "「" + AddLabels[idx] + "」元素已存在，点选后直接拖动调整位置即可", "提示"); return; }
            // A custom text element starts with its menu label as the text to print, while other
            // keys start empty. Width and height 0 mean automatic sizing.
            var el = new LabelElem
            {
                Key = key,
                Text = "text".Equals(key) ? AddLabels[idx] : "",
                XMm = 2, YMm = 2,
                SizeMm = LabelFormat.DefaultElemSize(key, null),
                WidthMm = 0, HeightMm = 0,  // 默认内容自动定宽高
                Visible = true
            };
            _elems.Add(el);
            RefreshList();
            // Selecting the new row raises OnListSelection, which selects it on the canvas and
            // fills the panel; the explicit canvas call follows as well.
            _list.SelectedItem = el;
            _canvas.Select(el);
            _canvas.Invalidate();
        }

        private void DelElem()
        {
            var el = Selected;
            if (el == null) { UiKit.Info(this, "请先点选要删除的元素", "提示"); return; }
            int idx = _elems.IndexOf(el);
            _elems.Remove(el);
            RefreshList();
            _canvas.Select(null);
            // The same index now holds the element that followed the deleted one, so deleting the
            // last of three (index 2) selects index 1. With none left, FillProps clears the panel
            // instead.
            if (_elems.Count > 0) _list.SelectedIndex = idx < _elems.Count ? idx : _elems.Count - 1;
            else FillProps();
            _canvas.Invalidate();
        }

        private void PickBg()
        {
            using (var ofd = new OpenFileDialog
            {
                Title = "选择价签纸照片做对位底图",
                Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp|所有文件|*.*"
            })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                // Only the file path is kept, and the canvas is set up again with it.
                _bgImage = ofd.FileName;
                _canvas.Setup(_widthMm, _heightMm, _elems, _bgImage);
            }
        }

        private void Confirm()
        {
            // Cloning again keeps ResultElems separate from the working list that the canvas still
            // holds.
            ResultElems = Clone(_elems);
            ResultBgImage = _bgImage ?? "";
            DialogResult = DialogResult.OK;
            // DialogResult is set before Close so the modal caller sees OK.
            Close();
        }

        private static List<LabelElem> Clone(List<LabelElem> src)
        {
            var list = new List<LabelElem>();
            // A null source yields an empty list and null entries are skipped, so the result holds
            // no nulls.
            if (src == null) return list;
            // Copies these nine properties into a new element, so later edits to one list's
            // elements do not reach the other's.
            foreach (var el in src)
                if (el != null)
                    list.Add(new LabelElem
                    {
                        Key = el.Key, Text = el.Text, XMm = el.XMm, YMm = el.YMm,
                        SizeMm = el.SizeMm, WidthMm = el.WidthMm, HeightMm = el.HeightMm,
                        Visible = el.Visible, Bold = el.Bold
                    });
            return list;
        }
    }
}
