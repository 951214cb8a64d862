/*
 * Shows a dialog that prints shelf price labels for a list of products, with a copy count for each
 * product. The constructor builds a format list, a grid and a preview panel. Each grid row keeps
 * its source product object in `Tag`. `ApplyCopies` writes one shared count into every row.
 * `StartPrint` reads every tagged row, clamps its count, and sends all labels in one batch
 * request. `RefreshPreview` renders the first product with the selected format and is called again
 * whenever the format changes.
 */
using Telvoro.Pos.Core.App;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Print;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>价签打印弹窗：每个商品独立设置张数。</summary>
    internal class BatchLabelDialog : Form
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Source product objects. Printing and the preview read name, barcode and salePrice from
        /// these objects, not from the formatted grid cells.
        /// </summary>
        private readonly List<JObject> _items;
        private readonly List<LabelFormat> _formats;
        /// <summary>
        /// Printer command language name. It is compared case-insensitively with CPCL to choose the
        /// preview renderer (anything else gets TSPL), and it is sent unchanged in the print
        /// request.
        /// </summary>
        private readonly string _protocol;
        private readonly ComboBox _format;
        private readonly TextBox _copiesAll;   // 统一张数输入
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly Button _printBtn;
        private readonly LabelPreviewPanel _preview;

        public BatchLabelDialog(ApiClient api, List<JObject> items, List<LabelFormat> formats, string protocol)
        {
            _api = api; _items = items; _formats = formats; _protocol = protocol;
            Text = "批量打价签"; Font = UiKit.FontNormal; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle; Icon = BrandLogo.AppIcon(); MaximizeBox = false; MinimizeBox = false;
            ClientSize = new Size(1080, 560); BackColor = UiKit.Bg;

            Label formatLabel = UiKit.Label("打印格式", UiKit.FontNormal);
            formatLabel.Location = new Point(16, 22);
            _format = new ComboBox { Location = new Point(100, 18), Width = 280, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            foreach (LabelFormat fmt in _formats)
            {
                // Only formats whose Type is exactly "price" are offered. Label formats of other
                // types are left out of this dialog.
                if ("price".Equals(fmt.Type)) _format.Items.Add(fmt);   // 批量打印走商品标签格式
            }
            // With no price format configured, the first built-in default is offered so that a
            // format is always selected.
            if (_format.Items.Count == 0) _format.Items.Add(LabelFormat.Defaults()[0]);
            // The change handler is not attached until later in the constructor, so this selection
            // draws nothing; the explicit RefreshPreview call near the end draws the first
            // preview.
            _format.SelectedIndex = 0;
            Label formatHint = UiKit.Label("格式模板在「系统设置→硬件设置→标签打印」管理", UiKit.FontSmall, UiKit.TextSub);
            formatHint.Location = new Point(392, 24); formatHint.AutoSize = true;

            // 统一张数：输入数字后点「应用到全部」
            Label copiesLabel = UiKit.Label("统一份数", UiKit.FontNormal);
            copiesLabel.Location = new Point(16, 60);
            _copiesAll = UiKit.Input(70, "1");
            _copiesAll.Location = new Point(100, 56);
            Button applyAll = UiKit.Button("应用到全部", 100, 28);
            applyAll.Location = new Point(180, 55);
            applyAll.Click += (s, e) => ApplyCopies();
            Label perHint = UiKit.Label("每个商品打印张数（1-99）；也可直接双击表格「份数」列逐行修改", UiKit.FontSmall, UiKit.TextSub);
            perHint.Location = new Point(292, 62); perHint.AutoSize = true;

            // 商品表：条码 / 品名 / 售价 / 份数（份数列可逐行改）
            _grid.Location = new Point(16, 96);
            _grid.Size = new Size(688, 360);
            UiKit.StyleGrid(_grid, "print.batchlabel", true);
            // The grid is made editable as a whole, and then every column except copies is locked,
            // so users can edit only the count.
            _grid.ReadOnly = false;                      // 只份数列可编辑，其余在下面逐个只读
            _grid.Columns.Add("barcode", "条码");
            _grid.Columns.Add("name", "品名");
            _grid.Columns.Add("price", "售价");
            _grid.Columns.Add("copies", "份数");
            _grid.Columns["barcode"].FillWeight = 24f; _grid.Columns["name"].FillWeight = 40f;
            _grid.Columns["price"].FillWeight = 16f; _grid.Columns["copies"].FillWeight = 20f;
            foreach (DataGridViewColumn col in _grid.Columns) if (!"copies".Equals(col.Name)) col.ReadOnly = true;
            foreach (JObject row in _items)
            {
                // Price is shown with two decimals in invariant culture, and every row starts at
                // one copy.
                int idx = _grid.Rows.Add(MemberPageImpl.Str(row["barcode"]), MemberPageImpl.Str(row["name"]),
                    MemberPageImpl.Num(row["salePrice"]).ToString("F2", CultureInfo.InvariantCulture), "1");
                _grid.Rows[idx].Tag = row;
            }

            _preview = new LabelPreviewPanel { Location = new Point(720, 16), Size = new Size(340, 470) };
            _format.SelectedIndexChanged += (s, e) => RefreshPreview();

            _printBtn = UiKit.PrimaryButton("开始打印", 130, 36);
            _printBtn.Location = new Point(16, 480);
            _printBtn.Click += (s, e) => StartPrint();
            Button cancel = UiKit.Button("取消", 100, 36);
            cancel.Location = new Point(156, 480);
            cancel.Click += (s, e) => Close();
            _status.Location = new Point(280, 489); _status.AutoSize = true;

            Controls.AddRange(new Control[] { formatLabel, _format, formatHint, copiesLabel, _copiesAll, applyAll, perHint, _grid, _printBtn, cancel, _status, _preview });
            AcceptButton = _printBtn; CancelButton = cancel;
            _status.Text = "共 " + _items.Count + " 个商品";
            RefreshPreview();
            UiKit.FitDialog(this);
        }

        /// <summary>把「统一张数」一次性写到所有行的份数列。</summary>
        private void ApplyCopies()
        {
            int n;
            // Unlike printing, which silently clamps, this path rejects "0", "100" or "abc" with
            // an error and leaves every row unchanged.
            if (!int.TryParse((_copiesAll.Text ?? "").Trim(), out n) || n < 1 || n > 99) { UiKit.Error(this, "份数请填 1-99 之间的整数", "错误"); return; }
            // Overwrites every row, including counts that were edited by hand.
            foreach (DataGridViewRow row in _grid.Rows) row.Cells["copies"].Value = n.ToString(CultureInfo.InvariantCulture);
            _status.Text = "已统一为 " + n + " 份/商品";
        }

        /// <summary>
        /// Builds one label object per tagged row and totals the copies, then posts the batch with
        /// the selected format and protocol and reports the result in the status line and a message
        /// box.
        /// </summary>
        private void StartPrint()
        {
            JArray labels = new JArray();
            int total = 0;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                JObject it = row.Tag as JObject;
                // Rows with no product object in Tag are skipped and not counted toward the total.
                if (it == null) continue;
                int c;
                // Bad counts are clamped instead of rejected. For example, "abc" or "0" becomes 1,
                // and "150" becomes 99.
                if (!int.TryParse((row.Cells["copies"].Value ?? "").ToString().Trim(), out c) || c < 1) c = 1;
                if (c > 99) c = 99;
                // Writes the clamped value back so the grid shows the count that was actually
                // sent.
                row.Cells["copies"].Value = c.ToString(CultureInfo.InvariantCulture);
                JObject label = new JObject();
                label["name"] = MemberPageImpl.Str(it["name"]);
                label["barcode"] = MemberPageImpl.Str(it["barcode"]);
                label["price"] = MemberPageImpl.Num(it["salePrice"]);
                label["copies"] = c;
                labels.Add(label);
                total += c;
            }
            if (labels.Count == 0) { UiKit.Error(this, "没有可打印的商品", "错误"); return; }

            LabelFormat fmt = _format.SelectedItem as LabelFormat;
            // The button stays disabled while the request runs to block a second submission; the
            // finally block turns it back on on every path.
            _printBtn.Enabled = false;
            // Forces an immediate repaint, because the blocking Post call below runs in this click
            // handler before the form can repaint itself.
            _status.Text = "正在打印 " + total + " 张…"; _status.Refresh();
            try
            {
                JObject body = new JObject();
                body["labels"] = labels;
                // With no format selected, the request carries an explicit JSON null.
                body["format"] = fmt == null ? null : fmt.ToJson();
                body["protocol"] = _protocol;
                ApiResult res = _api.Post("/api/device/print-label-batch", body);
                if (!res.Ok) { UiKit.Error(this, res.Message, "错误"); _status.Text = res.Message; return; }
                bool ok = MemberPageImpl.Bool(res.Data?["ok"]);
                int failed = (int)MemberPageImpl.Num(res.Data?["failed"]);
                if (ok)
                {
                    // A non-zero failed count only adds a note. The reported total is still every
                    // copy that was requested.
                    _status.Text = "已发送 " + total + " 张" + (failed > 0 ? "（失败 " + failed + " 张，请检查打印机）" : "");
                    UiKit.Info(this, "批量价签已发送：" + total + " 张" + (failed > 0 ? "，其中 " + failed + " 张失败" : ""), "提示");
                }
                else
                {
                    string err = MemberPageImpl.Str(res.Data?["error"]);
                    _status.Text = "打印失败";
                    // An empty error from the server is shown as a printer-not-connected message.
                    UiKit.Error(this, "打印失败：" + (err.Length == 0 ? "打印机未连接" : err), "错误");
                }
            }
            catch (ApiClientException ex) { _status.Text = ex.Message; UiKit.Error(this, ex.Message, "错误"); }
            finally { _printBtn.Enabled = true; }
        }

        /// <summary>
        /// Picks a renderer by protocol, builds the label commands, parses them back into a preview
        /// model and shows that model. It returns without drawing when the panel or the selected
        /// format is missing.
        /// </summary>
        private void RefreshPreview()
        {
            if (_preview == null) return;
            LabelFormat fmt = _format.SelectedItem as LabelFormat;
            if (fmt == null) return;
            // Built-in sample values are used when there are no products or the first product
            // lacks a field.
            string name = "精品红富士苹果", code = "6901234567892";
            double price = 9.90;
            if (_items.Count > 0)
            {
                JObject row = _items[0];
                string itemName = MemberPageImpl.Str(row["name"]);
                string itemCode = MemberPageImpl.Str(row["barcode"]);
                if (itemName.Length > 0) name = itemName;
                if (itemCode.Length > 0) code = itemCode;
                double itemPrice = MemberPageImpl.Num(row["salePrice"]);
                // Each field is replaced on its own. For example, a product with a name but price
                // 0 still shows the sample price.
                if (itemPrice > 0) price = itemPrice;     // 取第一行真实品名/条码/售价
            }
            LabelPreviewModel model = "CPCL".Equals(_protocol, StringComparison.OrdinalIgnoreCase)
                ? LabelPreview.ParseCpcl(LabelRender.CpclLabel(fmt, name, code, price, 0))
                : LabelPreview.ParseTspl(LabelRender.TsplLabel(fmt, name, code, price));
            _preview.ShowLabel(model);
        }
    }
}
