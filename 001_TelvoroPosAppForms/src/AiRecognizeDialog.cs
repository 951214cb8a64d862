/*
 * Lets the cashier pick a local product photo, send it as Base64 for server-side recognition, and
 * push a chosen candidate into the cart through a callback supplied by the caller. PickImage
 * checks the file's size and that it decodes as an image, then stores the encoded bytes in
 * _imageB64. Recognize requires that field, posts it, and fills the grid with one row per returned
 * object, tagging each row with its raw JSON. AddSelected reads the tagged JSON of the selected
 * row and hands barcode and name to the callback, so the order is pick, recognize, then add.
 * Server-side refusals are shown as messages and leave the cart untouched.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.App;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// AI 识图录入对话框（POS 前台）。
    /// 选本地图片（Base64）→ POST /api/ai/recognize → 候选列表 →
    /// 选候选「加入购物车」走 addToCart(barcode,name)。
    /// 服务端返回 ok:false+error 时友好提示，不阻断购物车。
    /// </summary>
    internal class AiRecognizeDialog : Form
    {
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 bytes. It is compared against the file length before
        /// anything is read, so a 5 MB photo is rejected without loading it.
        /// </summary>
        private const int MaxImageBytes = 4 * 1024 * 1024;   // 前台直传上限 4MB，超限提示压缩

        private readonly ApiClient _api;
        /// <summary>
        /// Returns true when the item was added, and only then does AddSelected update the status
        /// line.
        /// </summary>
        private readonly Func<string, string, bool> _addToCart;   // (barcode, name) -> 已加入
        /// <summary>
        /// Null until a picture decodes successfully, and Recognize refuses to run while it is null
        /// or empty. A later pick replaces it only if that picture also decodes.
        /// </summary>
        private string _imageB64;   // 已选图 Base64（无 data: 头）

        private readonly PictureBox _preview = new PictureBox();
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _fileName = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        public AiRecognizeDialog(ApiClient api, Func<string, string, bool> addToCart)
        {
            _api = api;
            _addToCart = addToCart;
            Text = "AI 识别";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(920, 620);
            BackColor = UiKit.Bg;

            Label lblImg = UiKit.Label("商品图片", UiKit.FontBold);
            lblImg.Location = new Point(16, 16);

            _preview.Location = new Point(16, 44);
            _preview.Size = new Size(400, 470);
            _preview.BorderStyle = BorderStyle.FixedSingle;
            _preview.BackColor = Color.White;
            _preview.SizeMode = PictureBoxSizeMode.Zoom;

            Button btnPick = UiKit.PrimaryButton("选择图片", 130, 36);
            btnPick.Location = new Point(16, 526);
            btnPick.Click += delegate { PickImage(); };

            _fileName.Location = new Point(156, 536);
            _fileName.AutoSize = true;
            _fileName.MaximumSize = new Size(260, 0);

            _status.Location = new Point(16, 578);
            _status.AutoSize = true;
            _status.MaximumSize = new Size(400, 0);

            Label lblCand = UiKit.Label("识别候选（双击加入购物车）", UiKit.FontBold);
            lblCand.Location = new Point(440, 16);

            _grid.Location = new Point(440, 44);
            _grid.Size = new Size(464, 470);
            UiKit.StyleGrid(_grid, "dialog.ai.recognize", sameRowHeight: true);
            _grid.ReadOnly = true;
            _grid.MultiSelect = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.Columns.Add("score", "相似度");
            _grid.Columns.Add("name", "品名");
            _grid.Columns.Add("barcode", "条码");
            _grid.Columns.Add("price", "价格");
            _grid.Columns["score"].FillWeight = 13;
            _grid.Columns["name"].FillWeight = 37;
            _grid.Columns["barcode"].FillWeight = 30;
            _grid.Columns["price"].FillWeight = 20;
            // RowIndex is -1 for the header row, so double-clicking a column header adds nothing.
            _grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e) { if (e.RowIndex >= 0) AddSelected(); };

            Button btnRun = UiKit.PrimaryButton("开始识别", 140, 38);
            btnRun.Location = new Point(440, 526);
            btnRun.Click += delegate { Recognize(); };

            Button btnAdd = UiKit.Button("加入购物车", 160, 38);
            btnAdd.Location = new Point(590, 526);
            btnAdd.Click += delegate { AddSelected(); };

            Button btnClose = UiKit.Button("关闭", 100, 38);
            btnClose.Location = new Point(760, 526);
            btnClose.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { lblImg, _preview, btnPick, _fileName, _status, lblCand, _grid, btnRun, btnAdd, btnClose });
            // With no AcceptButton, Enter neither starts recognition nor adds an item, while Esc
            // is mapped to the close button.
            AcceptButton = null;
            CancelButton = btnClose;
            UiKit.FitDialog(this);
        }

        private void PickImage()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "选择商品图片";
                dlg.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.bmp";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    FileInfo fi = new FileInfo(dlg.FileName);
                    if (fi.Length > MaxImageBytes)
                    {
                        UiKit.Error(this, "图片过大（超过 4MB），请压缩后再试");
                        return;
                    }
                    byte[] bytes = File.ReadAllBytes(dlg.FileName);
                    // Decoding through Image.FromStream checks that the bytes really are an image.
                    // A corrupt or mislabelled file throws here and lands in the catch, leaving
                    // the previous preview and _imageB64 as they were.
                    using (MemoryStream ms = new MemoryStream(bytes))
                    using (Image img = Image.FromStream(ms))
                    {
                        // The old preview image is disposed only after the new one is assigned, so
                        // the PictureBox never holds a disposed image.
                        Image old = _preview.Image;
                        _preview.Image = new Bitmap(img);   // Bitmap 拷贝，原流/图可安全释放
                        if (old != null) old.Dispose();
                    }
                    // The Base64 is built from the original file bytes, not from the re-encoded
                    // bitmap, so the request carries the file exactly as stored.
                    _imageB64 = Convert.ToBase64String(bytes);
                    _fileName.Text = fi.Name;
                    _status.Text = "已选图，点「开始识别」";
                }
                catch (Exception ex)
                {
                    UiKit.Error(this, "图片读取失败：" + ex.Message);
                }
            }
        }

        private void Recognize()
        {
            if (string.IsNullOrEmpty(_imageB64)) { UiKit.Info(this, "请先选择商品图片"); return; }
            try
            {
                JObject body = new JObject();
                body["image"] = _imageB64;
                ApiResult r = _api.Post("/api/ai/recognize", body);
                // There are two failure layers: r.Ok covers the call itself, while the ok flag
                // inside Data is the recognizer's own verdict, with an optional error text.
                if (!r.Ok) { UiKit.Error(this, r.Message); return; }
                if (!MemberPageImpl.Bool(r.Data == null ? null : r.Data["ok"]))
                {
                    string reason = MemberPageImpl.Str(r.Data == null ? null : r.Data["error"]);
                    UiKit.Error(this, "识别失败：" + (reason.Length == 0 ? "未知原因" : reason));
                    return;
                }
                // Rows are cleared only after both checks pass, so a failed attempt keeps the
                // previous candidate list on screen.
                _grid.Rows.Clear();
                JArray items = r.Data == null ? null : r.Data["items"] as JArray;
                if (items != null)
                {
                    foreach (JToken tk in items)
                    {
                        JObject o = tk as JObject;
                        if (o == null) continue;
                        double score = MemberPageImpl.Num(o["score"]);
                        string bc = MemberPageImpl.Str(o["barcode"]);
                        double price = MemberPageImpl.Num(o["price"]);
                        // Display formatting works like this: a score of 0.873 becomes "87%" and a
                        // price of 12.5 becomes "¥12.50". A score or price of zero or less, and an
                        // empty barcode, show "—". InvariantCulture keeps the decimal point fixed
                        // whatever the system locale.
                        string[] vals = new string[]{
                            score > 0 ? (score * 100).ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + "%" : "—",
                            MemberPageImpl.Str(o["name"]),
                            string.IsNullOrEmpty(bc) ? "—" : bc,
                            price > 0 ? "¥" + price.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) : "—"
                        };
                        int ri = _grid.Rows.Add(vals);
                        // The raw JSON object is kept on the row so AddSelected reads the real
                        // barcode rather than the "—" placeholder shown in the grid.
                        _grid.Rows[ri].Tag = o;
                    }
                }
                if (_grid.Rows.Count > 0)
                {
                    // Preselecting the first row lets the add button work without a click in the
                    // grid first.
                    _grid.Rows[0].Selected = true;
                    _status.Text = "识别到 " + _grid.Rows.Count + " 个候选";
                }
                else
                {
                    _status.Text = "未识别到候选商品（可换角度/清晰度重拍）";
                }
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message);
            }
        }

        private void AddSelected()
        {
            if (_grid.SelectedRows.Count == 0) { UiKit.Info(this, "请先在候选列表选择一项"); return; }
            JObject o = _grid.SelectedRows[0].Tag as JObject;
            // A row without a JObject tag is ignored without any message.
            if (o == null) return;
            string bc = MemberPageImpl.Str(o["barcode"]);
            string name = MemberPageImpl.Str(o["name"]);
            // The status line changes only when the callback reports success; on false the dialog
            // stays as it was.
            if (_addToCart(bc, name)) _status.Text = "已加入购物车：" + name;
        }
    }
}
