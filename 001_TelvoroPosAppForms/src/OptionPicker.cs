/*
 * A composite control: a dropdown that cannot be typed into, a text box and an add button, so a
 * value can be picked or entered on the spot. Index 0 always holds the "none" placeholder, and
 * Value returns "" while it is selected. Pressing Enter in the box, clicking add, or reading Value
 * moves the typed text into the list, or selects its case-insensitive match. The _suppress flag
 * marks selection changes made in code, so only picks made by the user clear the text box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 下拉选择 + 新增复合控件（弹窗「新增商品 / 快速建档」共用）。
    /// DropDownList 只能选、不能输入；分类/单位/子类目需要"现选或现增"，
    /// 这里用下拉 + 输入框 + 「新增」按钮实现。
    /// 空项固定在最上，前台快速建档 / 新单弹窗不能默认选第一个脏品类。
    /// </summary>
    internal class OptionPicker : Panel
    {
        /// <summary>
        /// This placeholder is always at index 0; IndexOf starts at 1, so it never matches a real
        /// value.
        /// </summary>
        private const string NoneText = "（无）";
        private readonly ComboBox _combo;
        private readonly TextBox _input;
        private readonly Button _addBtn;
        private readonly int _designWidth;
        /// <summary>
        /// True while code changes the items or the selection, so the SelectedIndexChanged handler
        /// leaves the text box alone.
        /// </summary>
        private bool _suppress;

        public OptionPicker(int width, List<string> candidates, string current)
        {
            _designWidth = width;
            Width = width;
            Height = 30;
            BackColor = Color.Transparent;
            // This is the starting layout for the design width. For width 250: a 126-wide
            // dropdown, the text box at x=130 and the button at x=206. LayoutChildren recomputes
            // it when the panel is resized.
            _combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = UiKit.FontNormal,
                Location = new Point(0, 1),
                Width = width - 124,
                MaxDropDownItems = 12
            };
            _input = UiKit.Input(72, "");
            _input.Location = new Point(width - 120, 2);
            _addBtn = UiKit.Button("新增", 44, 28, UiKit.FontSmall);
            _addBtn.Location = new Point(width - 44, 1);
            SetItems(candidates, current);

            // Clearing leftover typed text after a user pick stops Value from adding that text and
            // overriding the pick.
            _combo.SelectedIndexChanged += (s, e) => { if (!_suppress) _input.Clear(); };
            _addBtn.Click += (s, e) => AddOrSelect();
            _input.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; AddOrSelect(); }
            };
            Controls.AddRange(new Control[] { _combo, _input, _addBtn });
        }

        /// <summary>保存成功后把新增项写回选项缓存，供同窗口下一个字段复用。</summary>
        public void AddCandidate(string value)
        {
            string v = (value ?? "").Trim();
            // Blank values and case-insensitive duplicates are ignored. The new item is added
            // without being selected.
            if (v.Length == 0 || IndexOf(v) >= 0) return;
            _suppress = true;
            try { _combo.Items.Add(v); } finally { _suppress = false; }
        }

        private void LayoutChildren()
        {
            // Width is assigned in the constructor before the children exist, so OnSizeChanged
            // reaches this method while they are still null; this guard returns in that case.
            if (_combo == null || _input == null || _addBtn == null || _designWidth <= 0) return;
            // Rescales the gap and the text box from the design width. For design 250 and actual
            // 375: scale 1.5, gap 6, text box 108, button 44, dropdown 375-12-108-44=211, which is
            // above the 144 floor.
            float scale = (float)Width / _designWidth;
            int gap = Math.Max(2, (int)Math.Round(4f * scale));
            int inputW = Math.Max(20, (int)Math.Round(72f * scale));
            int addW = _addBtn.Width;
            int comboW = Width - gap * 2 - inputW - addW;
            int minComboW = (int)Math.Round(96f * scale);
            // When the dropdown would fall under 96×scale, the text box shrinks instead, to no
            // less than 20.
            if (comboW < minComboW)
            {
                inputW = Math.Max(20, Width - gap * 2 - minComboW - addW);
                comboW = Width - gap * 2 - inputW - addW;
            }
            comboW = Math.Max(20, comboW);
            _combo.Width = comboW;
            _combo.Left = 0;
            _input.Width = inputW;
            _input.Left = comboW + gap;
            // Keeps the button on the right edge unless that would overlap the text box.
            _addBtn.Left = Math.Max(_input.Left + inputW + gap, Width - addW);
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            LayoutChildren();
        }

        /// <summary>选中"（无）"时返回空串；输入框有内容时先将其新增或选中。</summary>
        public string Value
        {
            get
            {
                if ((_input.Text ?? "").Trim().Length > 0) AddOrSelect();
                // Reading Value first commits any typed text, so a value typed but never added is
                // still saved. Index 0 (none) gives "".
                return _combo.SelectedIndex > 0 ? (_combo.Text ?? "").Trim() : "";
            }
        }

        private void SetItems(List<string> candidates, string current)
        {
            _suppress = true;
            try
            {
                // Candidates are trimmed, and blanks and case-insensitive duplicates are skipped.
                // A current value missing from the list is appended and selected; an empty current
                // value selects the placeholder.
                _combo.Items.Clear();
                _combo.Items.Add(NoneText);
                if (candidates != null)
                {
                    foreach (string candidate in candidates)
                    {
                        string v = (candidate ?? "").Trim();
                        if (v.Length > 0 && IndexOf(v) < 0) _combo.Items.Add(v);
                    }
                }
                string cur = (current ?? "").Trim();
                if (cur.Length > 0)
                {
                    int idx = IndexOf(cur);
                    if (idx < 0) { _combo.Items.Add(cur); idx = _combo.Items.Count - 1; }
                    _combo.SelectedIndex = idx;
                }
                else _combo.SelectedIndex = 0;
            }
            finally { _suppress = false; }
        }

        private void AddOrSelect()
        {
            string v = (_input.Text ?? "").Trim();
            if (v.Length == 0) return;
            // The box is cleared before selecting. _suppress only stops the selection handler from
            // running.
            _input.Clear();
            _suppress = true;
            try
            {
                int idx = IndexOf(v);
                if (idx < 0) { _combo.Items.Add(v); idx = _combo.Items.Count - 1; }
                _combo.SelectedIndex = idx;
            }
            finally { _suppress = false; }
        }

        /// <summary>
        /// A case-insensitive comparison against trimmed items from index 1 onward; -1 means not
        /// found.
        /// </summary>
        private int IndexOf(string value)
        {
            for (int i = 1; i < _combo.Items.Count; i++)
            {
                if (string.Equals(Convert.ToString(_combo.Items[i]).Trim(), value, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
