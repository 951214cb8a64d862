/*
 * A modal dialog that edits one label print format, either a price tag or a cup sticker, and hands
 * the caller a new LabelFormat in Result once it is confirmed. Every input change calls
 * RefreshPreview. That method builds a throwaway LabelFormat from the controls, renders printer
 * commands through LabelRender, parses them back through LabelPreview and shows the result in the
 * preview panel. Custom positioning from the designer lives in _elems and _bgImage, which change
 * only when the designer returns OK and are copied into both the preview and the result. Confirm
 * validates the name and paper size before setting Result and closing with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Print;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>标签格式编辑（价签/杯贴 + 实时预览 + 套打设计器）。</summary>
    internal class LabelFormatDialog : Form
    {
        /// <summary>
        /// Set only by Confirm, so it stays null when the dialog is cancelled or closed any other
        /// way; callers should read it only after DialogResult.OK.
        /// </summary>
        public LabelFormat Result { get; private set; }

        private readonly TextBox _name, _w, _h, _gap;
        private readonly ComboBox _type, _nameSize, _priceSize, _barType, _barHeight;
        private readonly CheckBox _showName, _showPrice, _showBarcode, _showPickup, _showRemark, _showTime;
        /// <summary>
        /// Carries the edited format's Id into Result so the saved format keeps its identity; null
        /// for a new format, which makes Confirm generate a fresh Id.
        /// </summary>
        private readonly string _keepId;
        private readonly string _protocol;       // "CPCL" 时价签预览按 CPCL 解析，否则按 TSPL
        private readonly LabelPreviewPanel _preview; // 标签实时预览
        private readonly CheckBox _barText;      // 条码印数字

        /// <summary>套打设计器产物（为空=未启用自定义定位）。</summary>
        private List<LabelElem> _elems = new List<LabelElem>();
        /// <summary>
        /// Kept non-null: every assignment coalesces to "", so an empty string means no background
        /// image.
        /// </summary>
        private string _bgImage = "";

        /// <summary>
        /// A null edit opens the dialog for a new format seeded from the first built-in default;
        /// protocol only affects how price-tag previews are rendered.
        /// </summary>
        public LabelFormatDialog(LabelFormat edit, string protocol = null)
        {
            _keepId = edit == null ? null : edit.Id;
            _protocol = protocol;
            Text = edit == null ? "新增标签格式" : "编辑标签格式";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(920, 520);
            BackColor = UiKit.Bg;

            var lblN = UiKit.Label("格式名称", UiKit.FontNormal); lblN.Location = new Point(20, 24);
            _name = UiKit.Input(300); _name.Location = new Point(130, 20);

            var lblT = UiKit.Label("类型", UiKit.FontNormal); lblT.Location = new Point(20, 64);
            _type = new ComboBox { Location = new Point(130, 60), Width = 300, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _type.Items.Add("价签（品名+条码+价格）");
            _type.Items.Add("杯贴（取餐号+品名+条码）");

            var lblS = UiKit.Label("纸张宽 × 高", UiKit.FontNormal); lblS.Location = new Point(20, 104);
            _w = UiKit.Input(70); _w.Location = new Point(130, 100);
            var lblMul = UiKit.Label("×", UiKit.FontNormal); lblMul.Location = new Point(208, 104);
            _h = UiKit.Input(70); _h.Location = new Point(228, 100);
            var lblMm = UiKit.Label("mm（按实际标签纸尺寸填写）", UiKit.FontSmall, UiKit.TextSub);
            lblMm.Location = new Point(310, 106); lblMm.AutoSize = true;

            var lblNS = UiKit.Label("品名字号", UiKit.FontNormal); lblNS.Location = new Point(20, 144);
            _nameSize = new ComboBox { Location = new Point(130, 140), Width = 300, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _nameSize.Items.AddRange(SizeTexts);

            var lblPS = UiKit.Label("价格字号", UiKit.FontNormal); lblPS.Location = new Point(20, 184);
            _priceSize = new ComboBox { Location = new Point(130, 180), Width = 300, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _priceSize.Items.AddRange(SizeTexts);

            var lblBT = UiKit.Label("条码类型", UiKit.FontNormal); lblBT.Location = new Point(20, 224);
            _barType = new ComboBox { Location = new Point(130, 220), Width = 300, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _barType.Items.Add("CODE128（推荐：字母数字均可）");
            _barType.Items.Add("EAN13（仅 13 位数字商品条码）");

            var lblBH = UiKit.Label("条码高度", UiKit.FontNormal); lblBH.Location = new Point(20, 264);
            _barHeight = new ComboBox { Location = new Point(130, 260), Width = 300, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _barHeight.Items.AddRange(BarHeightTexts);

            var lblGap = UiKit.Label("标签间距", UiKit.FontNormal); lblGap.Location = new Point(20, 304);
            _gap = UiKit.Input(70); _gap.Location = new Point(130, 300);
            var lblGm = UiKit.Label("mm（撕纸间隙，GAP 指令；常见 2mm）", UiKit.FontSmall, UiKit.TextSub);
            lblGm.Location = new Point(210, 306); lblGm.AutoSize = true;

            _showName = new CheckBox { Text = "打印品名", Location = new Point(130, 344), AutoSize = true, Font = UiKit.FontNormal, Checked = true };
            _showPrice = new CheckBox { Text = "打印价格", Location = new Point(230, 344), AutoSize = true, Font = UiKit.FontNormal, Checked = true };
            _showBarcode = new CheckBox { Text = "打印条码", Location = new Point(330, 344), AutoSize = true, Font = UiKit.FontNormal, Checked = true };
            _barText = new CheckBox { Text = "条码印数字", Location = new Point(440, 344), AutoSize = true, Font = UiKit.FontNormal, Checked = true };
            _showPickup = new CheckBox { Text = "杯贴：打印取餐号", Location = new Point(130, 376), AutoSize = true, Font = UiKit.FontNormal, Checked = true };
            _showRemark = new CheckBox { Text = "杯贴：打印备注", Location = new Point(280, 376), AutoSize = true, Font = UiKit.FontNormal, Checked = true };
            _showTime = new CheckBox { Text = "杯贴：打印时间", Location = new Point(410, 376), AutoSize = true, Font = UiKit.FontNormal, Checked = true };

            // —— 右侧预览（位置/条码/字号改动会即时刷新）——
            _preview = new LabelPreviewPanel { Location = new Point(556, 16), Size = new Size(340, 414) };
            // The button is passed into OpenDesigner and UpdateDesignerButton so its caption can
            // show how many designer elements are active.
            var designBtn = UiKit.Button("套打设计器（拖拽调位置/字号）", 340, 36);
            designBtn.Location = new Point(556, 438);
            designBtn.Click += (s, e) => OpenDesigner(designBtn);
            var previewHint = UiKit.Label("自定义定位用于预印价签纸套打，未启用则自动排版。", UiKit.FontSmall, UiKit.TextSub);
            previewHint.Location = new Point(556, 480);
            previewHint.Size = new Size(340, 34);

            // These handlers are wired before the fields are filled below, so the fill itself
            // fires RefreshPreview several times while some combo boxes still have SelectedIndex
            // -1; PreviewFormat tolerates that.
            _type.SelectedIndexChanged += (s, e) => RefreshPreview();
            _w.TextChanged += (s, e) => RefreshPreview();
            _h.TextChanged += (s, e) => RefreshPreview();
            _gap.TextChanged += (s, e) => RefreshPreview();
            _nameSize.SelectedIndexChanged += (s, e) => RefreshPreview();
            _priceSize.SelectedIndexChanged += (s, e) => RefreshPreview();
            _barType.SelectedIndexChanged += (s, e) => RefreshPreview();
            _barHeight.SelectedIndexChanged += (s, e) => RefreshPreview();
            _showName.CheckedChanged += (s, e) => RefreshPreview();
            _showPrice.CheckedChanged += (s, e) => RefreshPreview();
            _showBarcode.CheckedChanged += (s, e) => RefreshPreview();
            _showPickup.CheckedChanged += (s, e) => RefreshPreview();
            _showRemark.CheckedChanged += (s, e) => RefreshPreview();
            _showTime.CheckedChanged += (s, e) => RefreshPreview();
            _barText.CheckedChanged += (s, e) => RefreshPreview();

            var tip = UiKit.Label("提示：价签用于商品贴标（可批量打印）；杯贴用于快餐奶茶出取餐贴。尺寸与字号按实际纸张调整，测试打印确认效果后再保存。", UiKit.FontSmall, UiKit.TextSub);
            tip.Location = new Point(20, 404); tip.MaximumSize = new Size(480, 0);

            var okBtn = UiKit.PrimaryButton("确定", 130, 40);
            okBtn.Location = new Point(236, 452);
            okBtn.Click += (s, e) => Confirm();
            var cancelBtn = UiKit.Button("取消", 104, 40);
            cancelBtn.Location = new Point(382, 452);
            cancelBtn.Click += (s, e) => Close();

            Controls.AddRange(new Control[] {
                lblN, _name, lblT, _type, lblS, _w, lblMul, _h, lblMm,
                lblNS, _nameSize, lblPS, _priceSize, lblBT, _barType, lblBH, _barHeight, lblGap, _gap, lblGm,
                _showName, _showPrice, _showBarcode, _barText, _showPickup, _showRemark, _showTime,
                tip, okBtn, cancelBtn, _preview, designBtn, previewHint
            });
            // Enter triggers Confirm and Esc closes without a result.
            AcceptButton = okBtn;
            CancelButton = cancelBtn;

            // 填充
            var f = edit ?? LabelFormat.Defaults()[0];
            // The name is cleared here and, for a new format, replaced two lines later with a
            // default name, so only edited formats keep their stored name.
            _name.Text = edit == null ? "" : f.Name;
            // Only the exact string "cup" selects the cup sticker; any other Type, including null,
            // shows as a price tag and is saved as "price".
            _type.SelectedIndex = "cup".Equals(f.Type) ? 1 : 0;
            if (edit == null) _name.Text = "40×30 标准价签";
            _w.Text = f.WidthMm.ToString(CultureInfo.InvariantCulture);
            _h.Text = f.HeightMm.ToString(CultureInfo.InvariantCulture);
            // Stored sizes not found in the value tables fall back to fixed indexes: name size to
            // 3mm, price size to 6mm, barcode height to 10mm. For example, a stored BarcodeHeight
            // of 9 shows as 10mm and is saved as 10 on confirm.
            _nameSize.SelectedIndex = IndexOf(SizeValues, f.NameSize, 0);
            _priceSize.SelectedIndex = IndexOf(SizeValues, f.PriceSize, 1);
            // The match is case-insensitive; anything other than EAN13 shows as CODE128 and is
            // saved as "128".
            _barType.SelectedIndex = "EAN13".Equals(f.BarcodeType, StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            _barHeight.SelectedIndex = IndexOf(BarHeights, f.BarcodeHeight, 3);
            // A zero or negative stored gap is shown as 2mm.
            _gap.Text = (f.GapMm <= 0 ? 2 : f.GapMm).ToString(CultureInfo.InvariantCulture);
            _showName.Checked = f.ShowName; _showPrice.Checked = f.ShowPrice; _showBarcode.Checked = f.ShowBarcode;
            _showPickup.Checked = f.ShowPickup; _showRemark.Checked = f.ShowRemark; _showTime.Checked = f.ShowTime;
            _barText.Checked = f.BarText;
            // 套打设计器产物（从所编辑的格式带入）
            _elems = CloneElems(f.Elems);
            _bgImage = f.BgImage ?? "";
            UpdateDesignerButton(designBtn);

            RefreshPreview();

            // Focus is set on Load rather than in the constructor because the form must be shown
            // before a control can take focus.
            Load += (s, e) => _name.Focus();
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Linear search returning the index of the first match, or defIdx when v is absent.
        /// </summary>
        private static int IndexOf(int[] values, int v, int defIdx)
        {
            for (int i = 0; i < values.Length; i++) if (values[i] == v) return i;
            return defIdx;
        }

        private void OpenDesigner(Button designBtn)
        {
            // Unparseable or out-of-range sizes fall back to 40×30 mm here, so the designer always
            // gets a usable page even while the text boxes hold invalid input.
            var dlg = new LabelDesignDialog(ParseInt(_w.Text, 40, 10, 200), ParseInt(_h.Text, 30, 10, 200), _elems, _bgImage);
            // On cancel the existing elements and background stay as they were.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // A null result is treated as an empty list, which disables custom positioning.
            _elems = dlg.ResultElems ?? new List<LabelElem>();
            _bgImage = dlg.ResultBgImage ?? "";
            UpdateDesignerButton(designBtn);
            RefreshPreview();
        }

        private void UpdateDesignerButton(Button designBtn)
        {
            designBtn.Text = _elems.Count > 0 ? ("套打设计器（已启用：" + _elems.Count + " 个元素）") : "套打设计器（拖拽调位置/字号）";
        }

        /// <summary>
        /// Copies each element property by property so the dialog never shares element objects with
        /// its caller or with the formats it builds; null entries are dropped and a null source
        /// gives an empty list.
        /// </summary>
        private static List<LabelElem> CloneElems(List<LabelElem> src)
        {
            var list = new List<LabelElem>();
            if (src == null) return list;
            foreach (var e in src)
            {
                if (e == null) continue;
                list.Add(new LabelElem
                {
                    Key = e.Key, Text = e.Text, XMm = e.XMm, YMm = e.YMm,
                    SizeMm = e.SizeMm, WidthMm = e.WidthMm, HeightMm = e.HeightMm,
                    Visible = e.Visible, Bold = e.Bold
                });
            }
            return list;
        }

        /// <summary>
        /// Trims the text and returns def when it is not an integer or lies outside [min, max]. For
        /// example, ParseInt("250", 0, 10, 200) gives 0 and ParseInt(" 35 ", 0, 10, 200) gives 35.
        /// </summary>
        private static int ParseInt(string text, int def, int min, int max)
        {
            int v;
            if (!int.TryParse(text.Trim(), out v) || v < min || v > max) return def;
            return v;
        }

        /// <summary>
        /// Each value array is index-aligned with its caption array and with the combo items built
        /// from it, so order and length must change together.
        /// </summary>
        private static readonly int[] SizeValues = new[] { 3, 6, 9, 12 };
        private static readonly string[] SizeTexts = new[] { "标准（3mm）", "大（6mm）", "特大（9mm）", "超大（12mm）" };
        /// <summary>
        /// A height of 0 pairs with the caption that reserves no barcode area.
        /// </summary>
        private static readonly int[] BarHeights = new[] { 0, 6, 8, 10, 12, 15 };
        private static readonly string[] BarHeightTexts = new[] { "不排条码位", "6mm", "8mm", "10mm", "12mm", "15mm" };

        private void Confirm()
        {
            // Only the name and paper size block saving; every other field is mapped or clamped
            // without an error.
            var name = _name.Text.Trim();
            if (name.Length == 0) { UiKit.Error(this, "格式名称不能为空", "错误"); return; }
            // A default of 0 works as a failure marker because 0 is outside the allowed 10-200
            // range.
            int w = ParseInt(_w.Text, 0, 10, 200);
            int h = ParseInt(_h.Text, 0, 10, 200);
            if (w == 0 || h == 0) { UiKit.Error(this, "纸张尺寸请填 10-200 之间的毫米数", "错误"); return; }
            // A new Id is the first 8 hex characters of a dash-free GUID.
            Result = new LabelFormat
            {
                Id = string.IsNullOrEmpty(_keepId) ? Guid.NewGuid().ToString("N").Substring(0, 8) : _keepId,
                Name = name,
                Type = _type.SelectedIndex == 1 ? "cup" : "price",
                WidthMm = w, HeightMm = h,
                NameSize = SizeValues[_nameSize.SelectedIndex],
                PriceSize = SizeValues[_priceSize.SelectedIndex],
                BarcodeType = _barType.SelectedIndex == 1 ? "EAN13" : "128",
                BarcodeHeight = BarHeights[_barHeight.SelectedIndex],
                GapMm = ParseInt(_gap.Text, 2, 1, 20),
                ShowName = _showName.Checked, ShowPrice = _showPrice.Checked,
                ShowBarcode = _showBarcode.Checked, ShowPickup = _showPickup.Checked,
                ShowRemark = _showRemark.Checked, ShowTime = _showTime.Checked, BarText = _barText.Checked,
                BgImage = _bgImage, Elems = CloneElems(_elems)
            };
            // Setting DialogResult before Close lets ShowDialog return OK to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }

        // ====== 实时预览 ======

        /// <summary>从当前表单构造一份预览用格式（不改变状态）。</summary>
        private LabelFormat PreviewFormat()
        {
            // Mirrors the mapping in Confirm but replaces every invalid input with a default
            // instead of an error, and leaves Id and Name unset because the preview never uses
            // them. The -1 checks cover combo boxes that have not yet been filled during
            // construction.
            return new LabelFormat
            {
                Type = _type.SelectedIndex == 1 ? "cup" : "price",
                WidthMm = ParseInt(_w.Text, 40, 10, 200),
                HeightMm = ParseInt(_h.Text, 30, 10, 200),
                NameSize = SizeValues[_nameSize.SelectedIndex < 0 ? 0 : _nameSize.SelectedIndex],
                PriceSize = SizeValues[_priceSize.SelectedIndex < 0 ? 1 : _priceSize.SelectedIndex],
                BarcodeType = _barType.SelectedIndex == 1 ? "EAN13" : "128",
                BarcodeHeight = BarHeights[_barHeight.SelectedIndex < 0 ? 3 : _barHeight.SelectedIndex],
                GapMm = ParseInt(_gap.Text, 2, 1, 20),
                ShowName = _showName.Checked, ShowPrice = _showPrice.Checked,
                ShowBarcode = _showBarcode.Checked, ShowPickup = _showPickup.Checked,
                ShowRemark = _showRemark.Checked, ShowTime = _showTime.Checked, BarText = _barText.Checked,
                BgImage = _bgImage, Elems = CloneElems(_elems)
            };
        }

        /// <summary>按当前格式参数生成标签指令，经对应解析器解析出几何并渲染；元素/背景即时反映。</summary>
        private void RefreshPreview()
        {
            // The guard skips rendering when the preview panel does not exist.
            if (_preview == null) return;
            var fmt = PreviewFormat();
            LabelPreviewModel m;
            // Cup stickers are always previewed as TSPL, while price tags follow the printer
            // protocol: CPCL in any letter case selects CPCL, and anything else, including null,
            // selects TSPL.
            if ("cup".Equals(fmt.Type))
            {
                // Fixed sample order data used only to fill the cup sticker preview.
                var sample = new JObject
                {
                    ["pickup"] = "0088", ["item"] = "香芋奶茶(大杯)", ["remark"] = "珍珠+椰果",
                    ["price"] = 12.0, ["unit"] = "杯", ["barcode"] = "202610080001", ["time"] = "10-08 12:30"
                };
                m = LabelPreview.ParseTspl(LabelRender.TsplCupSticker(fmt, sample));
            }
            else if ("CPCL".Equals(_protocol, StringComparison.OrdinalIgnoreCase))
            {
                m = LabelPreview.ParseCpcl(LabelRender.CpclLabel(fmt, "精品红富士苹果", "6901234567892", 9.9, 0));
            }
            else
            {
                m = LabelPreview.ParseTspl(LabelRender.TsplLabel(fmt, "精品红富士苹果", "6901234567892", 9.9));
            }
            // The panel draws the parsed geometry, so the preview shows what the generated
            // commands would print rather than a separate layout.
            _preview.ShowLabel(m);
        }
    }
}
