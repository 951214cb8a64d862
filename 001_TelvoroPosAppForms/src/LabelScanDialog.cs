/*
 * Prints price labels one scanned barcode at a time. Pressing Enter in the barcode box or clicking
 * the print button calls Print, which checks the barcode and copy count, posts them through the
 * shared ApiClient, and logs each attempt as a new top row in the grid. The _printing flag makes
 * any overlapping call to Print return at once. _total builds up the successfully printed copies
 * for as long as the dialog is open. Focus returns to the barcode box after every attempt so the
 * next scan lands there.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    // 扫码打价签：扫一个打一个（扫码枪连续扫描）。
    internal class LabelScanDialog : Form
    {
        private readonly ApiClient _api;
        private readonly TextBox _barcode;
        private readonly TextBox _copies;
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _status;
        /// <summary>
        /// Set only for the span of one Print call; it is cleared in the finally block, so an early
        /// return or exception cannot leave it stuck.
        /// </summary>
        private bool _printing;
        /// <summary>
        /// Adds only the copies that actually printed (copies minus failed) and is never reset, so
        /// the status line shows a running total for the session.
        /// </summary>
        private int _total; // 本窗口已打印张数

        public LabelScanDialog(ApiClient api)
        {
            _api = api;
            Text = "扫码打价签";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(780, 520);
            BackColor = UiKit.Bg;

            var lblBarcode = UiKit.Label("商品条码", UiKit.FontNormal, null);
            lblBarcode.Location = new Point(16, 22);
            _barcode = UiKit.Input(320);
            _barcode.Location = new Point(100, 18);
            _barcode.KeyDown += (s, e) =>
            {
                // SuppressKeyPress keeps the Enter keystroke from reaching the text box, so it
                // only submits the barcode.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Print(); }
            };

            var lblCopies = UiKit.Label("份数", UiKit.FontNormal, null);
            lblCopies.Location = new Point(440, 22);
            _copies = UiKit.Input(70, "1");
            _copies.Location = new Point(480, 18);

            var btnPrint = UiKit.PrimaryButton("打印价签", 120, 28);
            btnPrint.Location = new Point(570, 17);
            btnPrint.Click += (s, e) => Print();

            var hint = UiKit.Label("扫码枪连续扫描：扫一个打一个（也可手动输入条码后回车）。" +
                "价签排版取「系统设置 → 硬件设置 → 标签打印」的第一个价签格式。",
                UiKit.FontSmall, UiKit.TextSub);
            hint.Location = new Point(16, 54);
            hint.AutoSize = true;

            _grid.Location = new Point(16, 84);
            _grid.Size = new Size(748, 366);
            UiKit.StyleGrid(_grid, "print.scanlabel");
            _grid.Columns.Add("time", "时间");
            _grid.Columns.Add("barcode", "条码");
            _grid.Columns.Add("name", "品名");
            _grid.Columns.Add("price", "售价");
            _grid.Columns.Add("copies", "份数");
            _grid.Columns.Add("result", "结果");
            _grid.Columns["time"].FillWeight = 13f;
            _grid.Columns["barcode"].FillWeight = 22f;
            _grid.Columns["name"].FillWeight = 28f;
            _grid.Columns["price"].FillWeight = 12f;
            _grid.Columns["copies"].FillWeight = 8f;
            _grid.Columns["result"].FillWeight = 25f;

            _status = UiKit.Label("尚未打印", UiKit.FontSmall, UiKit.TextSub);
            _status.Location = new Point(16, 462);
            _status.AutoSize = true;

            var btnClose = UiKit.Button("关闭", 110, 32);
            btnClose.Location = new Point(654, 456);
            btnClose.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { lblBarcode, _barcode, lblCopies, _copies, btnPrint, hint, _grid, _status, btnClose });
            AcceptButton = null; // 回车用于提交条码（在上面的处理里拦截）
            CancelButton = btnClose;
            // Focusing on load lets the first scan go straight into the barcode box.
            Load += (s, e) => _barcode.Focus();
            UiKit.FitDialog(this);
        }

        private void Print()
        {
            if (_printing) return;
            var barcode = (_barcode.Text ?? "").Trim();
            if (barcode.Length == 0)
            {
                _status.Text = "请先扫描或输入商品条码";
                _barcode.Focus();
                return;
            }
            int copies;
            // Unparsable or non-positive input falls back to 1 and values above 99 are capped, so
            // "abc" or "0" becomes 1 and "150" becomes 99. The next line writes the value back so
            // the box shows what is actually sent.
            if (!int.TryParse((_copies.Text ?? "").Trim(), out copies) || copies < 1) copies = 1;
            if (copies > 99) copies = 99;
            _copies.Text = copies.ToString(CultureInfo.InvariantCulture);
            _printing = true;
            _status.Text = "正在打印…";
            // The post call below runs synchronously on the UI thread, so the status is repainted
            // now or the "printing" text would never appear.
            _status.Refresh();
            try
            {
                var result = PostPrint(barcode, copies);
                // A request-level failure has no product data, so the row gets an empty name and
                // zero price.
                if (!result.Ok)
                {
                    AddRow(barcode, "", 0, copies, false, result.Message);
                    _status.Text = result.Message;
                    return;
                }
                // A successful request can still report a printer failure, which is why the
                // separate ok field from the response data decides the outcome.
                var ok = MemberPageImpl.Bool(result.Data?["ok"]);
                var name = MemberPageImpl.Str(result.Data?["name"]);
                var price = MemberPageImpl.Num(result.Data?["price"]);
                var unit = MemberPageImpl.Str(result.Data?["unit"]);
                var failed = (int)MemberPageImpl.Num(result.Data?["failed"]);
                if (ok)
                {
                    // With 3 copies and 2 failed, 1 is added to _total and the row reads as a
                    // partial success. The barcode is cleared only on this path, so a failed scan
                    // stays in the box for a retry.
                    var okCount = copies - failed;
                    _total += okCount;
                    AddRow(barcode, unit.Length > 0 ? name + "（" + unit + "）" : name,
                        price, copies, true, failed > 0 ? "成功 " + okCount + " 张（失败 " + failed + " 张）" : "已打印");
                    _status.Text = "已打印「" + name + "」" + okCount + " 张 · 本次累计 " + _total + " 张";
                    _barcode.Clear();
                }
                else
                {
                    var err = MemberPageImpl.Str(result.Data?["error"]);
                    AddRow(barcode, name, price, copies, false, err);
                    // An empty error message is shown as the printer not being connected.
                    _status.Text = "打印失败：" + (err.Length == 0 ? "打印机未连接" : err);
                }
            }
            catch (ApiClientException ex)
            {
                AddRow(barcode, "", 0, copies, false, ex.Message);
                _status.Text = ex.Message;
            }
            finally
            {
                _printing = false;
                _barcode.Focus();
            }
        }

        private ApiResult PostPrint(string barcode, int copies)
        {
            // The request body carries just the trimmed barcode and the clamped copy count.
            var body = new JObject { ["barcode"] = barcode, ["copies"] = copies };
            return _api.Post("/api/device/print-label-by-barcode", body);
        }

        private void AddRow(string barcode, string name, double price, int copies, bool ok, string result)
        {
            // Rows are inserted at index 0 so the newest attempt is on top. A price of zero or
            // less leaves the price cell blank, as on rows that had no product data.
            _grid.Rows.Insert(0, new object[] { DateTime.Now.ToString("HH:mm:ss"), barcode, name,
                price > 0 ? "¥" + MemberPageImpl.F2(price) : "",
                copies.ToString(CultureInfo.InvariantCulture), result });
            // Only failed attempts are recolored, using the danger color from UiKit.
            if (!ok) _grid.Rows[0].DefaultCellStyle.ForeColor = UiKit.Danger;
        }
    }
}
