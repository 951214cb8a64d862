/*
 * Holds two pick dialogs for fast-food ordering. FastfoodOptionDialog turns a goods item's spec
 * and add-on arrays into one radio group, led by a plain 标准 choice, and a set of check boxes. It
 * recomputes the unit price on every change, and on OK it exposes the chosen spec, add-on names,
 * unit price and quantity through its properties. Its static ComposeName builds a display name,
 * and Money formats amounts; CardUseDialog and ComboPickDialog also use Money. ComboPickDialog
 * lists combo JSON objects in a grid and returns the chosen one in Picked on a double-click or a
 * button press.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>快餐选项：规格单选 + 加料多选 + 数量，确定后得到最终购物车行。</summary>
    internal class FastfoodOptionDialog : Form
    {
        /// <summary>
        /// The chosen spec name after OK, or null when the 标准 option stays selected.
        /// </summary>
        public string SpecName { get; private set; }
        /// <summary>
        /// Names of the checked add-ons after OK. It starts as an empty list, so it is not null
        /// even after Cancel.
        /// </summary>
        public List<string> Addons { get; private set; }
        /// <summary>
        /// Unit price after the spec and add-ons, rounded to 2 decimals. It is not multiplied by
        /// Qty.
        /// </summary>
        public double Price { get; private set; }
        /// <summary>
        /// Quantity set by the OK handler, rounded to 3 decimals so kg weights fit. It stays 0 if
        /// the dialog is cancelled.
        /// </summary>
        public double Qty { get; private set; }

        private readonly double _basePrice;
        /// <summary>
        /// Value holds a spec's price difference or an add-on's price, and Recalc adds it to the
        /// base price.
        /// </summary>
        private readonly List<OptItem> _specs = new List<OptItem>();
        private readonly List<OptItem> _addonList = new List<OptItem>();
        /// <summary>
        /// Radios in display order. The first is the untagged 标准 choice, which SelectedSpec treats
        /// as no spec.
        /// </summary>
        private readonly List<RadioButton> _specRadios = new List<RadioButton>();
        private readonly List<CheckBox> _addonBoxes = new List<CheckBox>();
        private readonly TextBox _qtyBox;
        private readonly Label _priceLabel = UiKit.Label("", UiKit.FontMoney, UiKit.Danger);

        /// <summary>
        /// Reads specs (specName, priceDiff) and addons (name, price) from the JSON; either array
        /// may be null. It then lays out sections from top to bottom, moving y past each section
        /// that has items, so an item with no options shows only its name, the quantity and the
        /// price.
        /// </summary>
        public FastfoodOptionDialog(string goodsName, double basePrice, JArray specs, JArray addons)
        {
            _basePrice = basePrice;
            Addons = new List<string>();
            if (specs != null)
            {
                foreach (JToken sp in specs)
                {
                    _specs.Add(new OptItem { Name = (string)sp["specName"], Value = (double)sp["priceDiff"] });
                }
            }
            if (addons != null)
            {
                foreach (JToken ad in addons)
                {
                    _addonList.Add(new OptItem { Name = (string)ad["name"], Value = (double)ad["price"] });
                }
            }

            Text = "选择：" + goodsName;
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = UiKit.Bg;
            // Each row holds three 132-wide options in the 432-wide panel. The spec count gets +1
            // for the 标准 radio: 4 specs make 5 radios, and ceil(5/3) = 2 rows. An empty list gives
            // 0 rows and its section is skipped.
            int specRows = _specs.Count == 0 ? 0 : (int)Math.Ceiling((_specs.Count + 1) / 3.0);
            int addonRows = _addonList.Count == 0 ? 0 : (int)Math.Ceiling(_addonList.Count / 3.0);

            Label nameLabel = UiKit.Label(goodsName + "  ¥" + Money(basePrice), UiKit.FontTitle);
            nameLabel.Location = new System.Drawing.Point(16, 12);
            Controls.Add(nameLabel);

            int y = 56;
            if (_specs.Count > 0)
            {
                Label specTitle = UiKit.Label("规格", UiKit.FontBold);
                specTitle.Location = new System.Drawing.Point(16, y);
                Controls.Add(specTitle);
                y += 24;
                FlowLayoutPanel specFlow = FlowPanel(16, y, specRows);
                // 标准 starts checked and has no Tag, so the opening price is the base price.
                RadioButton baseRadio = new RadioButton { Text = "标准", Width = 132, Height = 28, Checked = true, Font = UiKit.FontNormal };
                baseRadio.CheckedChanged += (s, e) => Recalc();
                specFlow.Controls.Add(baseRadio);
                _specRadios.Add(baseRadio);
                foreach (OptItem sp in _specs)
                {
                    // The +amount suffix is shown only for a non-zero value. The 1e-9 tolerance
                    // treats tiny floating-point leftovers as zero; the same test labels the
                    // add-on boxes.
                    RadioButton radio = new RadioButton
                    {
                        Text = sp.Name + (Math.Abs(sp.Value) > 1e-9 ? " +" + Money(sp.Value) : ""),
                        Width = 132, Height = 28, Font = UiKit.FontNormal, Tag = sp
                    };
                    radio.CheckedChanged += (s, e) => Recalc();
                    specFlow.Controls.Add(radio);
                    _specRadios.Add(radio);
                }
                Controls.Add(specFlow);
                // Each row takes 34 pixels, plus a 4-pixel gap; the panel itself is rows*34+2
                // tall.
                y += specRows * 34 + 4;
            }
            if (_addonList.Count > 0)
            {
                Label addTitle = UiKit.Label("加料（可多选）", UiKit.FontBold);
                addTitle.Location = new System.Drawing.Point(16, y);
                Controls.Add(addTitle);
                y += 24;
                FlowLayoutPanel addFlow = FlowPanel(16, y, addonRows);
                foreach (OptItem ad in _addonList)
                {
                    CheckBox box = new CheckBox
                    {
                        Text = ad.Name + (Math.Abs(ad.Value) > 1e-9 ? " +" + Money(ad.Value) : ""),
                        Width = 132, Height = 28, Font = UiKit.FontNormal, Tag = ad
                    };
                    box.CheckedChanged += (s, e) => Recalc();
                    addFlow.Controls.Add(box);
                    _addonBoxes.Add(box);
                }
                Controls.Add(addFlow);
                y += addonRows * 34 + 4;
            }

            // The form leaves 136 pixels below the option sections for the quantity and the
            // buttons, with a floor of 250. With no options y is 56, and 56+136 = 192, so 250 is
            // used.
            ClientSize = new System.Drawing.Size(464, Math.Max(250, y + 136));
            Label qtyLabel = UiKit.Label("数量", UiKit.FontBold);
            qtyLabel.Location = new System.Drawing.Point(16, y + 4);
            _qtyBox = UiKit.Input(100, "1");
            _qtyBox.Location = new System.Drawing.Point(16, y + 26);
            _qtyBox.KeyPress += OnlyNumber;
            NumPadDialog.Hook(_qtyBox, "数量", true, "1 起，支持小数（kg）", null, false, false);
            _priceLabel.Location = new System.Drawing.Point(150, y + 26);

            Button okButton = UiKit.PrimaryButton("确定加到购物车", 160, 42, UiKit.FontBold);
            // The buttons are placed 58 above the bottom edge set just above, and the bottom
            // anchor keeps them there if the form is resized.
            okButton.Location = new System.Drawing.Point(140, ClientSize.Height - 58);
            okButton.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            // Parses with the invariant culture, so '.' is the decimal point under any system
            // locale. Zero, negative or unparsable input keeps the dialog open. For example,
            // 2.34567 kg is stored as 2.346.
            okButton.Click += (s, e) =>
            {
                double qty;
                if (!double.TryParse(_qtyBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out qty) || qty <= 0)
                {
                    UiKit.Error(this, "数量必须大于0", "错误");
                    return;
                }
                Qty = Math.Round(qty, 3);
                // The selection is read only here, after the quantity passes, so SpecName and
                // Addons are filled only on OK.
                FillSelection();
                DialogResult = DialogResult.OK;
            };
            Button cancelButton = UiKit.Button("取消", 100, 42);
            cancelButton.Location = new System.Drawing.Point(310, ClientSize.Height - 58);
            cancelButton.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            cancelButton.Click += (s, e) => DialogResult = DialogResult.Cancel;

            Controls.Add(qtyLabel);
            Controls.Add(_qtyBox);
            Controls.Add(_priceLabel);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            // AcceptButton makes Enter run the same validation as clicking OK.
            AcceptButton = okButton;
            UiKit.FitDialog(this);
            // This first call sets the price label to the base price before any choice is changed.
            Recalc();
        }

        private static FlowLayoutPanel FlowPanel(int x, int y, int rows)
        {
            return new FlowLayoutPanel
            {
                Location = new System.Drawing.Point(x, y),
                Size = new System.Drawing.Size(432, rows * 34 + 2),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                BackColor = System.Drawing.Color.Transparent
            };
        }

        private sealed class OptItem
        {
            public string Name;
            public double Value;
        }

        /// <summary>
        /// Returns the checked radio only when it carries an OptItem. The 标准 radio therefore yields
        /// null, as does a form with no specs.
        /// </summary>
        private RadioButton SelectedSpec()
        {
            foreach (RadioButton r in _specRadios)
            {
                if (r.Checked && r.Tag is OptItem) return r;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the unit price from scratch on each change, so the two CheckedChanged events of
        /// a radio switch give the same result. Example: base 12, spec +3 and checked add-ons 2 and
        /// 1.5 give 18.50.
        /// </summary>
        private void Recalc()
        {
            double p = _basePrice;
            RadioButton spec = SelectedSpec();
            if (spec != null) p += ((OptItem)spec.Tag).Value;
            foreach (CheckBox box in _addonBoxes)
            {
                if (box.Checked) p += ((OptItem)box.Tag).Value;
            }
            Price = Math.Round(p, 2);
            _priceLabel.Text = "金额 ¥" + Money(Price);
        }

        private void FillSelection()
        {
            RadioButton spec = SelectedSpec();
            SpecName = spec == null ? null : ((OptItem)spec.Tag).Name;
            // A new list is made on each call, so a list that a caller kept from an earlier read
            // is not changed.
            Addons = new List<string>();
            foreach (CheckBox box in _addonBoxes)
            {
                if (box.Checked) Addons.Add(((OptItem)box.Tag).Name);
            }
        }

        /// <summary>
        /// Filters typing in the quantity box to control keys such as Backspace, digits, and at
        /// most one '.'. The OK handler still parses and checks the final text.
        /// </summary>
        private void OnlyNumber(object sender, KeyPressEventArgs e)
        {
            TextBox box = (TextBox)sender;
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.')
            {
                e.Handled = true;
                return;
            }
            if (e.KeyChar == '.' && box.Text.IndexOf('.') >= 0)
            {
                e.Handled = true;
            }
        }

        // 把 商品(规格)+加料 拼成一个展示名
        internal static string ComposeName(string baseName, string specName, List<string> addons)
        {
            // Example: "Noodles", "Large" and ["Egg", "Beef"] give "Noodles(Large)+Egg+Beef". A
            // null or empty spec adds no brackets, and a null add-on list adds nothing.
            string name = baseName;
            if (!string.IsNullOrEmpty(specName)) name += "(" + specName + ")";
            if (addons != null)
            {
                foreach (string a in addons)
                {
                    name += "+" + a;
                }
            }
            return name;
        }

        /// <summary>
        /// Gives two decimals with '.' under any culture: 3.5 gives "3.50" and 12 gives "12.00".
        /// </summary>
        internal static string Money(double v)
        {
            return v.ToString("F2", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>套餐选择：双击一行或点按钮加入购物车。</summary>
    internal class ComboPickDialog : Form
    {
        /// <summary>
        /// The combo JSON of the chosen row. It stays null unless the dialog closes with OK.
        /// </summary>
        public JObject Picked { get; private set; }

        public ComboPickDialog(List<JObject> combos)
        {
            Text = "选择套餐";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(620, 420);
            BackColor = UiKit.Bg;

            DataGridView grid = new DataGridView { Dock = DockStyle.Fill };
            UiKit.StyleGrid(grid, "pos.combo.pick", true);
            grid.Columns.Add("name", "套餐");
            grid.Columns.Add("price", "一口价");
            grid.Columns.Add("items", "组成");
            grid.Columns["name"].FillWeight = 28;
            grid.Columns["price"].FillWeight = 16;
            grid.Columns["items"].FillWeight = 56;
            // Each combo needs name and price. The items array is optional; each item adds
            // "name×qty" to the composition column, joined with " + ".
            foreach (JObject combo in combos)
            {
                List<string> parts = new List<string>();
                JArray items = combo["items"] as JArray;
                if (items != null)
                {
                    foreach (JToken it in items)
                    {
                        parts.Add((string)it["name"] + "×" + Fmt((double)it["qty"]));
                    }
                }
                int rowIndex = grid.Rows.Add((string)combo["name"], "¥" + FastfoodOptionDialog.Money((double)combo["price"]), string.Join(" + ", parts.ToArray()));
                grid.Rows[rowIndex].Tag = combo;
            }
            grid.CellDoubleClick += (s, e) =>
            {
                // RowIndex is -1 for a double-click on the header, which is ignored.
                if (e.RowIndex >= 0)
                {
                    // Each row carries its combo in Tag, so the pick stays right after the grid
                    // is sorted.
                    Picked = (JObject)grid.Rows[e.RowIndex].Tag;
                    DialogResult = DialogResult.OK;
                }
            };
            Label hint = UiKit.Label("双击一行加入购物车", UiKit.FontSmall, UiKit.TextSub);
            hint.Dock = DockStyle.Bottom;
            hint.Padding = new Padding(8, 4, 0, 4);
            Button okButton = UiKit.PrimaryButton("加入购物车", 180, 44, UiKit.FontBold);
            okButton.Dock = DockStyle.Bottom;
            okButton.Click += (s, e) =>
            {
                // CurrentRow is null when the combo list is empty.
                if (grid.CurrentRow == null)
                {
                    UiKit.Info(this, "请先选择套餐", "提示");
                    return;
                }
                Picked = (JObject)grid.CurrentRow.Tag;
                DialogResult = DialogResult.OK;
            };
            // Docked controls are laid out starting from the last one added: the button takes the
            // bottom edge, the hint sits above it, and the Fill grid gets the rest.
            Controls.Add(grid);
            Controls.Add(hint);
            Controls.Add(okButton);
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Drops trailing zeros: 2 gives "2" and 0.5 gives "0.5".
        /// </summary>
        private static string Fmt(double v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
