/*
 * Builds one return line for a single product. The user enters a barcode; Lookup fetches the goods
 * record, fills the unit list and suggests a price. Confirm validates the quantity and price,
 * stores the line in Result and closes with OK. The chosen unit's factor, taken from the goods
 * record's units array, converts the entered quantity and price to the base unit. _goods holds the
 * last successful lookup and is what Confirm and the unit helpers read.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telvoro.Pos.Core.App;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>添加退货商品（扫条码/按名称补商品）。</summary>
    internal class RefundAddDialog : Form
    {
        private readonly ApiClient _api;
        private readonly string _supplier;   // 渠道价供货商口径（进价取该供货商上次采购价）
        private readonly TextBox _barcode;
        private readonly TextBox _qty;
        private readonly TextBox _price;
        private readonly ComboBox _unit;
        private readonly Label _unitHint;
        private readonly Label _info;
        /// <summary>
        /// Goods record from the last successful lookup. It is null until then and is reset to null
        /// when a lookup response fails, which makes Confirm refuse.
        /// </summary>
        private JObject _goods;

        public JObject Result { get; private set; }

        public RefundAddDialog(ApiClient api, string supplier = null)
        {
            _api = api;
            _supplier = supplier ?? "";
            Text = "添加退货商品";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(480, 300);
            BackColor = UiKit.Bg;

            var lb1 = UiKit.Label("条码", UiKit.FontNormal);
            lb1.Location = new Point(24, 26);
            _barcode = UiKit.Input(200, "");
            _barcode.Location = new Point(72, 22);
            _barcode.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Lookup(); }
            };
            var btnQuery = UiKit.PrimaryButton("查询", 76, 28);
            ((RoundButton)btnQuery).Glyph = ButtonGlyph.Search;
            btnQuery.Location = new Point(282, 21);
            btnQuery.Click += delegate { Lookup(); };
            _info = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _info.Location = new Point(24, 62);
            _info.MaximumSize = new Size(430, 0);

            var lb2 = UiKit.Label("数量", UiKit.FontNormal);
            lb2.Location = new Point(24, 108);
            _qty = UiKit.Input(90, "1");
            _qty.Location = new Point(72, 104);
            _unit = new ComboBox { Location = new Point(166, 104), Width = 80, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _unit.SelectedIndexChanged += delegate { UpdateUnitHint(); };
            var lb3 = UiKit.Label("单价", UiKit.FontNormal);
            lb3.Location = new Point(254, 108);
            _price = UiKit.Input(90, "");
            _price.Location = new Point(298, 104);
            _unitHint = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _unitHint.Location = new Point(24, 148);
            _unitHint.MaximumSize = new Size(430, 0);

            var ok = UiKit.PrimaryButton("加入退货明细", 150, 40);
            ((RoundButton)ok).Glyph = ButtonGlyph.Plus;
            ok.Location = new Point(24, 200);
            ok.Click += delegate { Confirm(); };
            var cancel = UiKit.Button("取消", 110, 40);
            ((RoundButton)cancel).Glyph = ButtonGlyph.Cross;
            cancel.Location = new Point(190, 200);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { lb1, _barcode, btnQuery, _info, lb2, _qty, _unit, lb3, _price, _unitHint, ok, cancel });
            // Focus starts on the barcode box, so scanned input followed by Enter goes straight to
            // Lookup.
            Load += delegate { _barcode.Focus(); };
            UiKit.FitDialog(this);
        }

        private void Lookup()
        {
            string bc = _barcode.Text.Trim();
            // An empty barcode sends no request and leaves the previous lookup in place.
            if (bc.Length == 0) return;
            try
            {
                var r = _api.Get("/api/goods/" + Uri.EscapeDataString(bc));
                if (!r.Ok)
                {
                    _goods = null;
                    _info.Text = "未找到商品：" + bc;
                    _info.ForeColor = UiKit.Danger;
                    return;
                }
                _goods = (JObject)r.Data;
                // Units are filled before the price is set, so the factor and hint already belong
                // to the new goods.
                FillUnit(_goods);
                _info.ForeColor = UiKit.TextSub;
                _info.Text = MemberPageImpl.Str(_goods["name"]) + "　库存 " + MemberPageImpl.Fmt(MemberPageImpl.Num(_goods["stockQty"]));
                // 自动回填上次采购价，店员可改
                _price.Text = MemberPageImpl.Fmt(Math.Round(StockPageImpl.LastOrCostPrice(_api, bc, MemberPageImpl.Num(_goods["costPrice"]), _supplier), 2));
                // Focus moves to the quantity box for the next entry.
                _qty.Focus();
            }
            catch (ApiClientException ex)
            {
                _info.Text = ex.Message;
                _info.ForeColor = UiKit.Danger;
            }
        }

        private void Confirm()
        {
            if (_goods == null) { UiKit.Info(this, "请先查询商品条码", "提示"); return; }
            double qty;
            // Quantity is parsed with the invariant culture, so the decimal separator must be a
            // dot. Zero, negative or unparsable values are rejected.
            if (!double.TryParse(_qty.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out qty) || qty <= 0)
            {
                UiKit.Error(this, "退货数量必须大于 0", "错误");
                return;
            }
            // An empty price means 0; a non-empty price must parse and must not be negative.
            double inPrice = 0;
            string pt = _price.Text.Trim();
            if (pt.Length > 0)
            {
                if (!double.TryParse(pt, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out inPrice) || inPrice < 0)
                {
                    UiKit.Error(this, "退货单价不能为负", "错误");
                    return;
                }
            }
            // Worked example: 2 boxes at 36 with a box factor of 12 gives qty 24 and inPrice 3 per
            // base unit. With factor 1, the price is only rounded to two places; otherwise it is
            // divided by the factor and kept to four places.
            double factor = SelectedUnitFactor();
            // manageStock is true only when the record has a non-null true value. stockQty is
            // copied from the record for the caller.
            Result = new JObject
            {
                ["barcode"] = MemberPageImpl.Str(_goods["barcode"]),
                ["name"] = MemberPageImpl.Str(_goods["name"]),
                ["qty"] = Math.Round(qty * factor, 4),   // 服务端按基本单位扣库存
                ["inPrice"] = factor == 1 ? Math.Round(inPrice, 2) : Math.Round(inPrice / factor, 4),   // 所选单位价折算为基本单位价
                ["stockQty"] = MemberPageImpl.Num(_goods["stockQty"]),
                ["manageStock"] = _goods["manageStock"] != null && _goods["manageStock"].Type != JTokenType.Null && _goods["manageStock"].Value<bool>()
            };
            DialogResult = DialogResult.OK;
        }

        private void FillUnit(JObject goods)
        {
            // The first item is the base unit's name, or the generic label when that name is
            // empty. Every named non-base unit follows in array order, and index 0 is then
            // selected.
            _unit.Items.Clear();
            string baseUnit = MemberPageImpl.Str(goods["unit"]);
            _unit.Items.Add(baseUnit.Length == 0 ? "基本单位" : baseUnit);
            var arr = goods["units"] as JArray;
            if (arr != null)
            {
                foreach (JToken t in arr)
                {
                    var o = t as JObject;
                    // Non-object entries, entries flagged as base and unnamed units are left out.
                    if (o == null || MemberPageImpl.Bool(o["base"])) continue;
                    string name = MemberPageImpl.Str(o["unitName"]);
                    if (name.Length > 0) _unit.Items.Add(name);
                }
            }
            _unit.SelectedIndex = 0;
            UpdateUnitHint();
        }

        private double SelectedUnitFactor()
        {
            string name = _unit.Text.Trim();
            // Without goods or a unit name, the factor is 1.
            if (_goods == null || name.Length == 0) return 1;
            var arr = _goods["units"] as JArray;
            if (arr != null)
            {
                foreach (JToken t in arr)
                {
                    var o = t as JObject;
                    if (o == null) continue;
                    // Matching is by exact ordinal name, and the first match wins. A zero,
                    // negative or missing factor falls back to 1, as does a name with no entry,
                    // such as the generic base-unit label.
                    if (name.Equals(MemberPageImpl.Str(o["unitName"]), StringComparison.Ordinal))
                    {
                        double f = MemberPageImpl.Num(o["factor"]);
                        return f > 0 ? f : 1;
                    }
                }
            }
            return 1;
        }

        private void UpdateUnitHint()
        {
            double factor = SelectedUnitFactor();
            string baseUnit = _goods == null ? "" : MemberPageImpl.Str(_goods["unit"]);
            // The hint appears only for factors above 1, for example one box equalling 12 base
            // units. Base or unmatched units clear it.
            _unitHint.Text = factor > 1
                ? "1 " + _unit.Text.Trim() + " = " + MemberPageImpl.Fmt(factor) + " " + baseUnit + "，确定后按 " + baseUnit + " 入明细"
                : "";
        }
    }
}
