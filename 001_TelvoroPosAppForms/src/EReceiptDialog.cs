/*
 * Shows an order's electronic receipt image from the sale API and lets the user save its raw bytes
 * to disk or ask the server to rebuild it. A second dialog submits payment identifiers for the
 * WeChat e-receipt upload. The receipt dialog starts with no image. Its Load event calls LoadMeta,
 * which can first post a forced rebuild and then fetches metadata with the image as base64 into
 * _meta. ShowImage decodes that into _image and the PictureBox, LayoutImage sizes it to the scroll
 * panel, and RefreshStatus sums up size, hash and upload status in the header label. The upload
 * dialog reads only the current status from the metadata it is given and returns OK after a
 * successful post.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>订单电子结账单：预览、保存图片、重新生成。</summary>
    internal class EReceiptDialog : Form
    {
        private readonly ApiClient _api;
        private readonly string _orderNo;
        private readonly Panel _scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiKit.Bg };
        private readonly PictureBox _pic = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly Button _save;
        private readonly Button _rebuild;
        /// <summary>
        /// Metadata object from the last successful fetch. ShowImage reads the extension from it
        /// and RefreshStatus reads the rest, so it must be assigned before either runs.
        /// </summary>
        private JObject _meta;
        /// <summary>
        /// Raw decoded receipt bytes, which SaveImage writes to disk unchanged. Null until the
        /// first image arrives.
        /// </summary>
        private byte[] _image;
        /// <summary>
        /// Extension reported by the server, defaulting to .png. It sets both the suggested file
        /// name and the save filter.
        /// </summary>
        private string _ext = ".png";

        public EReceiptDialog(ApiClient api, string orderNo)
        {
            _api = api;
            _orderNo = orderNo;
            Text = "电子结账单 - " + orderNo;
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            ClientSize = new Size(760, 900);
            MinimumSize = new Size(640, 620);
            BackColor = UiKit.Bg;

            var topBar = new Panel { Dock = DockStyle.Top, Height = 62, BackColor = UiKit.CardBg };
            topBar.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiKit.Divider });
            var bTitle = UiKit.Label("单号", UiKit.FontBold);
            bTitle.Location = new Point(20, 18);
            var bOrder = UiKit.Label(orderNo, UiKit.F(11f, FontStyle.Bold));
            bOrder.Location = new Point(64, 17);
            _status.Location = new Point(20, 40);
            topBar.Controls.AddRange(new Control[] { bTitle, bOrder, _status });

            _pic.BackColor = Color.White;
            _scroll.Controls.Add(_pic);
            // Re-fit the image whenever the visible area changes, so the scaling in LayoutImage
            // follows window resizes.
            _scroll.Resize += delegate { LayoutImage(); };

            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = UiKit.CardBg };
            bottom.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiKit.Divider });
            _save = UiKit.Button("保存图片", 100, 36);
            _save.Location = new Point(20, 14);
            _save.Click += delegate { SaveImage(); };
            _rebuild = UiKit.Button("重新生成", 100, 36);
            _rebuild.Location = new Point(126, 14);
            _rebuild.Click += delegate { LoadMeta(true); };
            var close = UiKit.Button("关 闭", 92, 36);
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The close button sits 112 DPI-scaled pixels in from the right edge of the bar. The
            // SizeChanged handler below repeats the same calculation so the button stays there
            // after the bar is resized.
            close.Location = new Point(bottom.Width - UiKit.Dpi(112), UiKit.Dpi(14));
            close.Click += delegate { Close(); };
            bottom.Controls.AddRange(new Control[] { _save, _rebuild, close });
            bottom.SizeChanged += delegate { close.Location = new Point(bottom.Width - UiKit.Dpi(112), UiKit.Dpi(14)); };

            // The Fill panel is added before the docked bars because WinForms docks the most
            // recently added controls first. This order leaves the scroll panel only the space
            // between the top and bottom bars.
            Controls.Add(_scroll);
            Controls.Add(bottom);
            Controls.Add(topBar);
            // Both Enter and Esc close the dialog.
            AcceptButton = close;
            CancelButton = close;
            UiKit.FitDialog(this);
            // The first fetch happens when the form loads and does not force a rebuild.
            Load += delegate { LoadMeta(false); };
        }

        /// <summary>
        /// Loads the receipt for _orderNo. With rebuild true it first posts a forced build and
        /// stops there if that fails. Otherwise it goes straight to the GET with image=1. Each
        /// failure path writes its reason to the status label and shows an error box.
        /// </summary>
        private void LoadMeta(bool rebuild)
        {
            _status.Text = rebuild ? "正在重新生成电子结账单…" : "正在加载电子结账单…";
            Cursor = Cursors.WaitCursor;
            try
            {
                if (rebuild)
                {
                    var r = _api.Post("/api/sale/e-receipt/build",
                        new JObject { ["orderNo"] = _orderNo, ["force"] = true });
                    if (!r.Ok)
                    {
                        _status.Text = "重新生成失败：" + (r.Message.Length > 0 ? r.Message : "未知错误");
                        UiKit.Error(this, _status.Text);
                        return;
                    }
                }
                // The order number is escaped so characters such as & or spaces cannot break the
                // query string.
                var res = _api.Get("/api/sale/e-receipt?orderNo=" + Uri.EscapeDataString(_orderNo) + "&image=1");
                if (!res.Ok)
                {
                    _status.Text = "加载失败：" + (res.Message.Length > 0 ? res.Message : "未知错误");
                    UiKit.Error(this, _status.Text);
                    return;
                }
                _meta = res.Data as JObject;
                // A missing object, or a hasImage flag that is false or absent, is treated as "not
                // generated yet". That gives a status message rather than an error box.
                if (_meta == null || (bool?)_meta["hasImage"] != true)
                {
                    _status.Text = "电子结账单图片尚未生成";
                    return;
                }
                // A null or empty imageBase64 decodes to zero bytes, and Image.FromStream then
                // throws. The general catch below reports that as a decode failure.
                ShowImage((string)_meta["imageBase64"]);
                RefreshStatus();
            }
            catch (ApiClientException ex)
            {
                // API client errors are shown with their own message. This handler must stay
                // before the general one, which labels everything else as an image decode failure.
                _status.Text = ex.Message;
                UiKit.Error(this, ex.Message);
            }
            catch (Exception ex)
            {
                _status.Text = "图片解码失败：" + ex.Message;
                UiKit.Error(this, "图片解码失败：" + ex.Message);
            }
            finally { Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Decodes the base64 text into _image, shows a copy in the PictureBox, takes the extension
        /// from _meta and re-runs the layout.
        /// </summary>
        private void ShowImage(string base64)
        {
            _image = Convert.FromBase64String(base64 ?? "");
            using (var ms = new MemoryStream(_image))
            using (var img = Image.FromStream(ms))
            {
                // The image is copied into a new Bitmap because an image from Image.FromStream
                // needs its stream kept open, and the copy lets both be disposed here. The old
                // bitmap is disposed only after the new one is assigned, so the PictureBox never
                // holds a disposed image.
                var old = _pic.Image;
                _pic.Image = new Bitmap(img);
                old?.Dispose();
            }
            _ext = (string)_meta["ext"] ?? ".png";
            LayoutImage();
        }

        /// <summary>
        /// Scales the image to the scroll panel width minus a 24 px margin, clamped between 1x and
        /// 2x, then centres it horizontally 12 px from the top. With 700 px available, a 350 px
        /// image doubles to 700 and a 580 px image grows about 1.21x to 700. A 1000 px image stays
        /// at 1000, so the panel scrolls.
        /// </summary>
        private void LayoutImage()
        {
            if (_pic.Image == null) return;
            int availW = _scroll.ClientSize.Width - 24;
            // Skip while the panel is too narrow to hold anything, such as before its first
            // layout.
            if (availW <= 0) return;
            float scale = Math.Max(1f, Math.Min(2f, (float)availW / _pic.Image.Width));
            int w = (int)(_pic.Image.Width * scale);
            int h = (int)(_pic.Image.Height * scale);
            _pic.Size = new Size(w, h);
            // Max(0, …) pins an image wider than the panel to the left edge, so the scroll range
            // covers all of it.
            _pic.Location = new Point(Math.Max(0, (_scroll.ClientSize.Width - w) / 2), 12);
        }

        /// <summary>
        /// Builds the header summary from _meta. Size is shown in KB with one decimal, so 51200
        /// bytes shows as 50.0 KB. The hash is cut to its first 12 characters plus an ellipsis, and
        /// the upload status defaults to "not uploaded". When the status is the failure text and a
        /// message exists, up to 60 characters of that message are appended in brackets.
        /// </summary>
        private void RefreshStatus()
        {
            long size = _meta["size"] == null ? 0 : (long)_meta["size"];
            string hash = (string)_meta["sha256"] ?? "";
            string shortHash = hash.Length > 12 ? hash.Substring(0, 12) + "…" : hash;
            string wx = (string)_meta["wxStatus"] ?? "未上传";
            _status.Text = $"{size / 1024.0:F1} KB · sha256 {shortHash} · 微信电子小票：{wx}";
            string wxMsg = (string)_meta["wxMessage"] ?? "";
            if (wx == "失败" && wxMsg.Length > 0)
                _status.Text += "（" + (wxMsg.Length > 60 ? wxMsg.Substring(0, 60) + "…" : wxMsg) + "）";
        }

        /// <summary>保存图片：把 PNG/JPG 原始字节写入文件。</summary>
        private void SaveImage()
        {
            // An empty array counts as nothing to save, the same as null.
            if (_image == null || _image.Length == 0)
            {
                UiKit.Info(this, "还没有可保存的图片，请先重新生成。");
                return;
            }
            // The suggested name joins the order number with the server's extension. The filter
            // follows the extension: .jpg gets a JPEG filter and anything else gets PNG.
            using (var dlg = new SaveFileDialog
            {
                Title = "保存电子结账单",
                FileName = "电子结账单_" + _orderNo + _ext,
                Filter = _ext == ".jpg" ? "JPEG 图片|*.jpg" : "PNG 图片|*.png",
                OverwritePrompt = true,
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // The bytes are written exactly as received, with no re-encoding, so the file
                    // holds the server's image unchanged.
                    File.WriteAllBytes(dlg.FileName, _image);
                    UiKit.Info(this, "已保存到：\r\n" + dlg.FileName);
                }
                catch (Exception ex)
                {
                    // Write errors are reported in a message box instead of escaping the click
                    // handler.
                    UiKit.Error(this, "保存失败：" + ex.Message);
                }
            }
        }

        private void Upload()
        {
            if (_image == null) { UiKit.Info(this, "请先加载电子结账单图片。"); return; }
            using (var dlg = new EReceiptUploadDialog(_api, _orderNo, _meta))
                if (dlg.ShowDialog(this) == DialogResult.OK) LoadMeta(false);
        }
    }

    /// <summary>上传微信电子小票：填入微信侧订单号与付款人 openid。</summary>
    internal class EReceiptUploadDialog : Form
    {
        private readonly ApiClient _api;
        private readonly string _orderNo;
        private readonly TextBox _transactionId;
        private readonly TextBox _openid;
        private readonly TextBox _outTradeNo;
        private readonly Button _ok;

        /// <summary>
        /// Builds a fixed-size form with an explanatory note, three input rows stacked by AddField,
        /// the current upload status taken from meta, an error label and Upload and Cancel buttons.
        /// meta must be non-null because its wxStatus is read here.
        /// </summary>
        public EReceiptUploadDialog(ApiClient api, string orderNo, JObject meta)
        {
            _api = api;
            _orderNo = orderNo;
            Text = "上传微信电子小票 - " + orderNo;
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(620, 360);
            BackColor = UiKit.Bg;

            var note = UiKit.Label("微信「电子小票」为支付后账单展示能力，需同时满足：\r\n" +
                                   "① 商户号已由微信支付运营开通电子小票白名单；\r\n" +
                                   "② 已配置 APIv3 商户号/证书序列号/私钥/微信支付公钥ID；\r\n" +
                                   "③ 拿到本笔微信支付的订单号（transaction_id）与付款人 openid。\r\n" +
                                   "拉卡拉聚合收款不返回 ①②③，需拉卡拉（服务商）提供或代传。", UiKit.FontSmall, UiKit.TextSub);
            note.Location = new Point(20, 14);
            note.AutoSize = true;
            note.MaximumSize = new Size(580, 0);
            // The note wraps at 580 px, so its preferred height at that width decides where the
            // first field row starts, 14 px below the text.
            int y = note.Top + note.GetPreferredSize(new Size(580, 0)).Height + 14;

            y = AddField("微信订单号", out _transactionId, "transaction_id，如 4200001…", y);
            y = AddField("付款人 openid", out _openid, "微信支付用户标识，如 oUpF8u…", y);
            y = AddField("商户订单号", out _outTradeNo, "可选：微信支付侧 out_trade_no（默认用本单号）", y);

            string wx = (string)meta["wxStatus"] ?? "未上传";
            // The label uses the success colour only when the status equals the uploaded text. Any
            // other value, including the default, uses the secondary text colour.
            var cur = UiKit.Label("当前状态：" + wx, UiKit.FontSmall, wx == "已上传" ? UiKit.Success : UiKit.TextSub);
            cur.Location = new Point(20, y + 2);
            var err = UiKit.Label("", UiKit.FontSmall, UiKit.Danger);
            err.Location = new Point(20, y + 26);

            _ok = UiKit.PrimaryButton("上传", 96);
            // Both buttons are placed from the right edge of the client area, 224 and 120 px in,
            // on the row that starts below the last field.
            _ok.Location = new Point(ClientSize.Width - 224, y + 20);
            _ok.Click += delegate { DoUpload(err); };
            var cancel = UiKit.Button("取消", 88);
            cancel.Location = new Point(ClientSize.Width - 120, y + 20);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { note, cur, err, _ok, cancel });
            AcceptButton = _ok;
            CancelButton = cancel;
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Adds a label and a 400 px input at vertical position y, then returns y plus 44, the row
        /// pitch for the next field. The hint text is stored as the box's accessible description
        /// rather than shown in it. A readonly field can be passed as out here only because the
        /// caller is the constructor.
        /// </summary>
        private int AddField(string label, out TextBox box, string placeholder, int y)
        {
            var l = UiKit.Label(label);
            l.Location = new Point(20, y + 6);
            var t = UiKit.Input(400);
            t.Location = new Point(140, y);
            t.AccessibleDescription = placeholder;
            Controls.Add(l);
            Controls.Add(t);
            box = t;
            return y + 44;
        }

        /// <summary>
        /// Sends the order number with the entered identifiers to the upload endpoint. Problems are
        /// shown in err and the dialog stays open. Only a reply whose data has ok set to true
        /// closes it with OK.
        /// </summary>
        private void DoUpload(Label err)
        {
            // Transaction ID and openid are required. The merchant order number may be left empty,
            // and is then sent as an empty string.
            if (_transactionId.Text.Trim().Length == 0) { err.Text = "请填写微信支付订单号（transaction_id）"; return; }
            if (_openid.Text.Trim().Length == 0) { err.Text = "请填写付款人 openid"; return; }
            // The button is disabled during the call so a second click cannot post again. The
            // finally block restores it and the cursor on every path.
            _ok.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                var req = new JObject
                {
                    ["orderNo"] = _orderNo,
                    ["transactionId"] = _transactionId.Text.Trim(),
                    ["openid"] = _openid.Text.Trim(),
                    ["outTradeNo"] = _outTradeNo.Text.Trim(),
                };
                var res = _api.Post("/api/sale/e-receipt/upload", req);
                // A failed API result shows the client message. A reply whose ok flag is not true
                // shows the server-supplied message below. Each falls back to a generic failure
                // text.
                if (!res.Ok) { err.Text = res.Message.Length > 0 ? res.Message : "上传失败"; return; }
                var data = res.Data as JObject;
                bool ok = data != null && (bool?)data["ok"] == true;
                string msg = data == null ? "" : ((string)data["message"] ?? "");
                if (ok)
                {
                    // dryRun marks a rehearsal in which nothing was sent. It changes only the
                    // wording and caption of the confirmation.
                    bool dryRun = (bool?)data["dryRun"] == true;
                    UiKit.Info(this, (dryRun ? "演练完成（未发送）：\r\n" : "上传成功：\r\n") + msg,
                               dryRun ? "演练模式" : "上传成功");
                    // Setting DialogResult on a modal form closes it and returns OK to the caller.
                    DialogResult = DialogResult.OK;
                }
                else
                {
                    err.Text = msg.Length > 0 ? msg : "上传失败";
                }
            }
            catch (ApiClientException ex) { err.Text = ex.Message; }
            finally { _ok.Enabled = true; Cursor = Cursors.Default; }
        }
    }
}
