/*
 * Collects name, category, unit and prices for a barcode that is not yet registered, posts them to
 * /api/goods, and on success gives the caller a goods JObject through Saved with DialogResult.OK.
 * FieldText and FieldPicker add their own label and input to Controls; the constructor adds only
 * the barcode row and the buttons. Save checks the input, sends the request, and shows any failure
 * in an error box while the dialog stays open.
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
    /// <summary>
    /// 前台快速建档（POST /api/goods，createSource=前台）。
    /// 扫码枪连续扫到未建档条码时用；只做小弹窗，详细维护在商品档案或后台。
    /// </summary>
    internal class QuickCreateDialog : Form
    {
        private readonly ApiClient _api;
        private readonly string _barcode;
        private readonly TextBox _name;
        private readonly TextBox _cost;
        private readonly TextBox _sale;
        private readonly OptionPicker _category;
        private readonly OptionPicker _unit;

        public JObject Saved { get; private set; }

        public QuickCreateDialog(ApiClient api, string barcode, List<string> categories, List<string> units)
        {
            _api = api;
            _barcode = barcode;
            Text = "前台快速建档";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 356);
            BackColor = UiKit.Bg;

            var sLabel = UiKit.Label("条码（未建档）", UiKit.FontSmall);
            sLabel.Location = new Point(24, 18);
            var sVal = UiKit.Input(512, barcode);
            sVal.Location = new Point(24, 40);
            sVal.ReadOnly = true;
            // The field helpers already add their controls, which is why these fields are not in
            // the AddRange call below.
            _name = FieldText("品名 *", 24, 80, 512);
            _category = FieldPicker("分类（选择或新增）", 24, 140, 250, categories);
            _unit = FieldPicker("单位（选择或新增）", 290, 140, 250, units);
            _cost = FieldText("进价（选填，默认同售价）", 24, 200, 208);
            _sale = FieldText("售价 *", 248, 200, 208);

            var save = UiKit.PrimaryButton("保存并加入购物车", 180, 40);
            save.Location = new Point(70, 292);
            save.Click += (s, e) => Save();
            var cancel = UiKit.Button("取消", 120, 40);
            cancel.Location = new Point(290, 292);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { sLabel, sVal, save, cancel });
            AcceptButton = save;
            Shown += (s, e) => _name.Focus();
            UiKit.FitDialog(this);
            UiKit.FitInputWidths(this);
        }

        private TextBox FieldText(string label, int x, int y, int w)
        {
            var l = UiKit.Label(label, UiKit.FontSmall);
            l.Location = new Point(x, y);
            var t = UiKit.Input(w, "");
            t.Location = new Point(x, y + 22);
            Controls.Add(l);
            Controls.Add(t);
            return t;
        }

        private OptionPicker FieldPicker(string label, int x, int y, int w, List<string> candidates)
        {
            var l = UiKit.Label(label, UiKit.FontSmall);
            l.Location = new Point(x, y);
            var p = new OptionPicker(w, candidates, "");
            p.Location = new Point(x, y + 22);
            Controls.Add(l);
            Controls.Add(p);
            return p;
        }

        /// <summary>
        /// Order of checks: a name is required, then the sale price must parse in invariant culture
        /// and be above 0. The cost falls back to the sale price when it is blank or does not
        /// parse, so "abc" or "12,5" gives cost = sale.
        /// </summary>
        private void Save()
        {
            string name = _name.Text.Trim();
            if (name.Length == 0) { UiKit.Error(this, "品名必填", "错误"); return; }
            double sale;
            if (!TryNum(_sale.Text, out sale) || sale <= 0) { UiKit.Error(this, "售价必填且必须大于 0", "错误"); return; }
            double cost;
            if (!TryNum(_cost.Text, out cost)) cost = sale;   // 进价留空则同售价

            var req = new JObject
            {
                ["barcode"] = _barcode, ["name"] = name,
                ["category"] = _category.Value, ["unit"] = _unit.Value,
                ["salePrice"] = sale, ["costPrice"] = cost,
                ["createSource"] = "前台", ["expectNew"] = true
            };
            try
            {
                ApiResult r = _api.Post("/api/goods", req);
                // A failed result keeps the dialog open and shows the server message, or a fixed
                // text when that message is empty.
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "建档失败", "错误"); return; }
                // Saved is built on the client from the request values, not read from the
                // response. It adds defaults: member price equal to the sale price, zero stock and
                // warning quantity, and not weighed, managed, enabled.
                Saved = new JObject
                {
                    ["barcode"] = _barcode, ["name"] = name, ["category"] = req["category"], ["unit"] = req["unit"],
                    ["salePrice"] = sale, ["costPrice"] = cost, ["memberPrice"] = sale,
                    ["stockQty"] = 0, ["warnQty"] = 0, ["isWeightGoods"] = false, ["manageStock"] = true, ["disabled"] = false
                };
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); }
        }

        private static bool TryNum(string text, out double v)
        {
            // Invariant culture with NumberStyles.Float: "12.5" and "1e2" parse, while a comma
            // separator such as "12,5" fails.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }
    }
}
