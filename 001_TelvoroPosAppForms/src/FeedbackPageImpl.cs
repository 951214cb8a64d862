/*
 * Shows a feedback page with a form for sending a problem report and a list of the shop's earlier
 * reports with the service provider's replies. Loading and submitting run on background tasks that
 * call HttpLicenseRepository, and their results come back to the UI thread through Ui. RefreshAll
 * also stores the license status that Submit reads, so submitting is refused until a refresh has
 * succeeded. Pasted screenshots are turned into JPEG data URIs and kept in _shots until a
 * successful submit or the clear link empties them. The list is rebuilt from _items after each
 * load and, after a short debounce, when the list panel is resized.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.License;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>问题反馈：默认发往注册机服务端，服务商后台可见、可回复；可粘贴截图附图（Ctrl+V，压缩成 JPEG data URI）。</summary>
    public class FeedbackPageImpl : PageBase
    {
        private readonly HttpLicenseRepository _repo;
        private readonly TextBox _text;
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        private readonly Label _shotInfo;
        private readonly LinkLabel _clearShots;
        private readonly Button _submit;
        private readonly Button _refresh;
        private readonly FlowLayoutPanel _list;
        /// <summary>
        /// Holds the pasted screenshots as data URI strings; AttachClipboardImage keeps the count
        /// at 3 or fewer.
        /// </summary>
        private readonly List<string> _shots = new List<string>();
        /// <summary>
        /// Debounce timer: every resize restarts it, so RenderList runs once, 250 ms after the last
        /// resize.
        /// </summary>
        private readonly Timer _resize = new Timer { Interval = 250 };
        private List<RemoteFeedbackItem> _items = new List<RemoteFeedbackItem>();
        /// <summary>
        /// Set on every refresh completion, including null when Status threw, so a failed refresh
        /// blocks Submit until the next good one.
        /// </summary>
        private LicenseInfo _license;
        /// <summary>
        /// Guards against overlapping loads; a refresh requested while one is running is dropped,
        /// not queued.
        /// </summary>
        private bool _busy;

        public FeedbackPageImpl(AppHost host, ApiClient api, Session session) : base(host, api, session)
        {
            Text = "问题反馈";
            _repo = new HttpLicenseRepository(_api);

            // ---- 提交区 ----
            var submitPanel = new Panel { Dock = DockStyle.Top, Height = 270, BackColor = UiKit.CardBg };
            submitPanel.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiKit.Divider });
            var head = UiKit.Label("提交问题反馈", UiKit.FontBold);
            head.Location = new Point(16, 14);
            var tip = UiKit.Label("请描述遇到的问题或建议（现象、操作步骤），可按 Ctrl+V 粘贴截图（最多 3 张），提交后服务商会在注册机后台收到并回复。", UiKit.FontSmall, UiKit.TextSub);
            tip.Location = new Point(16, 42);
            _text = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Font = UiKit.FontNormal, Location = new Point(16, 68), Height = 120, Width = 600, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            _shotInfo = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub); _shotInfo.Location = new Point(16, 194);
            _clearShots = new LinkLabel { Text = "清除截图", AutoSize = true, Font = UiKit.FontSmall, LinkColor = UiKit.Primary, Visible = false };
            _clearShots.Location = new Point(300, 194);
            _clearShots.LinkClicked += (s, e) => { _shots.Clear(); UpdateShotInfo(); };
            _submit = UiKit.PrimaryButton("提 交", 110, 38); _submit.Anchor = AnchorStyles.Top | AnchorStyles.Right; _submit.Location = new Point(600, 218); _submit.Click += (s, e) => Submit();
            submitPanel.Controls.AddRange(new Control[] { head, tip, _text, _shotInfo, _clearShots, _submit });
            // Keeps the text box spanning the panel less 16 px margins on each side (never under
            // 200), and pins the 110-wide submit button 16 px from the right edge.
            submitPanel.SizeChanged += (s, e) => { _text.Width = Math.Max(UiKit.Dpi(200), submitPanel.ClientSize.Width - UiKit.Dpi(32)); _submit.Location = new Point(submitPanel.ClientSize.Width - UiKit.Dpi(126), UiKit.Dpi(218)); };
            UpdateShotInfo();

            // ---- 我的反馈 ----
            var listHead = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = UiKit.CardBg };
            listHead.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiKit.Divider });
            var lh = UiKit.Label("我的反馈（含服务商回复）", UiKit.FontBold);
            lh.Location = new Point(16, 14);
            _refresh = UiKit.Button("刷 新", 84, 30, UiKit.FontSmall); _refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right; _refresh.Location = new Point(600, 8); _refresh.Click += (s, e) => RefreshAll();
            _status.Location = new Point(240, 16);
            listHead.Controls.AddRange(new Control[] { lh, _refresh, _status });
            // Keeps the refresh button 100 px in from the right edge as the header widens or
            // narrows.
            listHead.SizeChanged += (s, e) => _refresh.Location = new Point(listHead.ClientSize.Width - UiKit.Dpi(100), UiKit.Dpi(8));

            _list = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = UiKit.Bg, Padding = new Padding(16, 12, 16, 12) };
            // Only item blocks have widths fixed at build time, so the debounce is skipped while
            // the list is empty.
            _list.Resize += (s, e) => { if (_items.Count > 0) { _resize.Stop(); _resize.Start(); } };
            // Stopping first makes the timer fire once per burst of resizes.
            _resize.Tick += (s, e) => { _resize.Stop(); RenderList(); };

            // Docking is applied from the last-added control back, so submitPanel takes the top,
            // listHead sits under it, and _list fills the rest; changing the order of these adds
            // changes the stacking.
            Controls.Add(_list);
            Controls.Add(listHead);
            Controls.Add(submitPanel);
        }

        public override void OnShowPage() => RefreshAll();

        private void RefreshAll()
        {
            if (_busy) return;
            _busy = true;
            // The loading text appears only on the first load, so later refreshes keep the
            // previous count visible until new data arrives.
            if (_items.Count == 0) _status.Text = "正在加载…";
            System.Threading.Tasks.Task.Run(() =>
            {
                string error = null;
                LicenseInfo info = null;
                var items = new List<RemoteFeedbackItem>();
                try
                {
                    info = _repo.Status();
                    // An empty server address ends the load with a message, without asking for
                    // feedback items.
                    if (info.ServerUrl.Length == 0) error = "未配置注册机地址，无法查看/提交反馈（请联系服务商）。";
                    else
                    {
                        items = _repo.MyFeedback(info.ServerUrl, info.MachineCode);
                        // 进页面即把已见时间刷成最新
                        try { _repo.FeedbackSeen(info.ServerUrl, info.MachineCode); } catch { }
                    }
                }
                catch (Exception ex) { error = Friendly(ex); }
                // On error, _items and the rendered list are left as they were; only _license and
                // the status text change.
                Ui(() =>
                {
                    _busy = false; _license = info;
                    if (error != null) { _status.Text = error; return; }
                    _items = items; RenderList();
                    _status.Text = "共 " + items.Count + " 条反馈";
                });
            });
        }

        private void Submit()
        {
            var text = _text.Text.Trim();
            // The trimmed text must have at least 5 characters; shorter text gets a hint and
            // nothing is sent.
            if (text.Length < 5) { UiKit.Info(this, "请把问题描述清楚一些（至少 5 个字），便于服务商定位处理。", "提示"); return; }
            if (_license == null || _license.ServerUrl.Length == 0)
            {
                UiKit.Info(this, "未配置注册机地址，暂时无法提交（请联系服务商）。", "提示");
                return;
            }
            _submit.Enabled = false;
            // License fields are copied before the task starts, so a refresh that replaces
            // _license mid-upload cannot change what is sent.
            var url = _license.ServerUrl; var shop = _license.ShopName; var phone = _license.Phone; var mc = _license.MachineCode;
            // Snapshot of the screenshots; pasting or clearing during the upload does not alter
            // this request.
            var shots = new List<string>(_shots);
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    _repo.SubmitFeedback(url, shop, phone, mc, text, shots);
                    Ui(() =>
                    {
                        // After success the form is reset and the list reloaded so the new report
                        // appears; if a load is already running, this reload is dropped.
                        _submit.Enabled = true; _text.Text = ""; _shots.Clear(); UpdateShotInfo();
                        UiKit.Info(this, "已提交，服务商处理后可在下方查看回复。", "提示");
                        RefreshAll();
                    });
                }
                catch (Exception ex) { var msg = Friendly(ex); Ui(() => { _submit.Enabled = true; UiKit.Error(this, "提交失败：" + msg, "错误"); }); }
            });
        }

        /// <summary>粘贴截图（Ctrl+V）压缩后加入附图。</summary>
        private void AttachClipboardImage()
        {
            if (_shots.Count >= 3) { UiKit.Info(this, "截图最多 3 张（可先点「清除截图」再粘贴）", "提示"); return; }
            // The clipboard image is disposed after conversion; the data URI keeps its own encoded
            // bytes.
            using (var img = System.Windows.Forms.Clipboard.GetImage())
            {
                if (img == null) return;
                // A null result means the image stayed above the size limit at every scale tried.
                var uri = ToDataUri(img); if (uri == null) { UiKit.Error(this, "截图过大，无法附上（请缩小截图后重试）", "错误"); return; }
                _shots.Add(uri); UpdateShotInfo();
            }
        }

        /// <summary>压成 JPEG data URI（data:image/jpeg;base64,...），> 2MB 则逐级降采样；超限返回 null。</summary>
        private static string ToDataUri(Image img)
        {
            // Redraws onto a white 24-bit canvas because JPEG has no alpha; transparent areas come
            // out white.
            var bmp = new Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.DrawImage(img, 0, 0, img.Width, img.Height); }
            // Each failed attempt halves both sides, so encodes are tried at full, 1/2, 1/4, 1/8,
            // 1/16 and 1/32 scale; e.g. 3840×2160 would last be tried at 120×67.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                    // The limit applies to the raw JPEG bytes (2,097,152); Base64 adds about a
                    // third, so the returned string can approach 2.8 MB.
                    if (ms.Length <= 2 * 1024 * 1024L) { var b64 = Convert.ToBase64String(ms.ToArray()); bmp.Dispose(); return "data:image/jpeg;base64," + b64; }
                }
                // Math.Max keeps each side at least 1 pixel, since a Bitmap cannot have a zero
                // dimension.
                var half = new Bitmap(Math.Max(1, bmp.Width / 2), Math.Max(1, bmp.Height / 2));
                using (var g = Graphics.FromImage(half)) g.DrawImage(bmp, 0, 0, half.Width, half.Height);
                bmp.Dispose(); bmp = half;
            }
            bmp.Dispose(); return null;
        }

        private void UpdateShotInfo()
        {
            _shotInfo.Text = _shots.Count == 0 ? "提示：按 Ctrl+V 可把截图粘贴为附图（最多 3 张）" : "已附截图 " + _shots.Count + " 张（提交时一并上传）";
            _clearShots.Visible = _shots.Count > 0;
            // The clear link is placed 12 px after the measured end of the info text, since that
            // text changes length with the count.
            _clearShots.Left = _shotInfo.Left + TextRenderer.MeasureText(_shotInfo.Text, _shotInfo.Font).Width + UiKit.Dpi(12);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Only Ctrl+V in the text box with an image on the clipboard is taken over; returning
            // true stops the text box from also pasting, and any other paste goes through
            // normally.
            if (keyData == (Keys.V | Keys.Control) && _text.Focused && Clipboard.ContainsImage()) { AttachClipboardImage(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void RenderList()
        {
            // Disposing a child also removes it from Controls, which is what lets the loop below
            // empty the panel.
            _list.SuspendLayout();
            while (_list.Controls.Count > 0) _list.Controls[0].Dispose();
            // Block width is the client width less the 32 px horizontal padding and 6 more,
            // floored at 240; e.g. a client width of 800 gives 762 at 100% scaling.
            int w = _list.ClientSize.Width - _list.Padding.Horizontal - UiKit.Dpi(6);
            if (w < UiKit.Dpi(240)) w = UiKit.Dpi(240);
            if (_items.Count == 0)
            {
                var empty = UiKit.Label("暂无反馈记录。提交后这里会显示处理进度与服务商回复。", UiKit.FontNormal, UiKit.TextSub);
                empty.Margin = new Padding(UiKit.Dpi(2), UiKit.Dpi(6), 0, 0);
                _list.Controls.Add(empty);
            }
            else foreach (var it in _items) _list.Controls.Add(BuildItem(it, w));
            _list.ResumeLayout();
        }

        /// <summary>
        /// Builds one feedback block: a status chip at top-right, an optional unread chip to its
        /// left, then the user's bubble and each reply stacked downwards.
        /// </summary>
        private static Control BuildItem(RemoteFeedbackItem f, int width)
        {
            var block = new Panel { Width = width, BackColor = UiKit.Bg, Margin = new Padding(0, 0, 0, UiKit.Dpi(12)) };
            var chip = StatusChip(f.Resolved ? "已处理" : "待处理", f.Resolved ? UiKit.Success : UiKit.Warning);
            chip.Location = new Point(width - chip.Width, 0);
            block.Controls.Add(chip);
            if (f.Unread)
            {
                var red = StatusChip("有新回复", UiKit.Danger);
                red.Location = new Point(chip.Left - UiKit.Dpi(8) - red.Width, 0);
                block.Controls.Add(red);
            }
            int y = chip.Height + UiKit.Dpi(4);
            // Attached images are only counted here, not shown.
            var mine = f.Text + (f.Images.Count > 0 ? "\r\n[附图 " + f.Images.Count + " 张]" : "");
            y = AddBubble(block, mine, "我 · " + Pretty(f.Time), true, width, y);
            foreach (var r in f.Replies) y = AddBubble(block, r.Text, "服务商 · " + Pretty(r.Time), false, width, y);
            block.Height = y + UiKit.Dpi(2);
            return block;
        }

        private static int AddBubble(Panel block, string text, string stamp, bool mine, int width, int y)
        {
            // A MaximumSize height of 0 leaves height unlimited while capping width at 72% of the
            // block less 26, so long text wraps; for width 762 that is 548 − 26 = 522.
            var lbl = new Label { Text = text, Font = UiKit.FontNormal, ForeColor = UiKit.TextMain, BackColor = Color.Transparent, AutoSize = true, MaximumSize = new Size((int)(width * 0.72) - UiKit.Dpi(26), 0) };
            var bubble = new Panel { BackColor = mine ? UiKit.PrimaryLight : UiKit.CardBg };
            bubble.Controls.Add(lbl);
            var p = lbl.PreferredSize;
            // The bubble adds 12 px of padding left and right and 8 px top and bottom around the
            // label.
            bubble.Size = new Size(p.Width + UiKit.Dpi(24), p.Height + UiKit.Dpi(16));
            lbl.Location = new Point(UiKit.Dpi(12), UiKit.Dpi(8));
            bubble.Paint += (s, e) => PaintBubble(e.Graphics, (Panel)s, mine);
            // The user's own bubbles are right-aligned and replies left-aligned, like a chat view.
            bubble.Location = new Point(mine ? width - bubble.Width : 0, y);
            block.Controls.Add(bubble);
            var stampLbl = UiKit.Label(stamp, UiKit.FontSmall, UiKit.TextHint);
            stampLbl.Location = new Point(mine ? width - stampLbl.PreferredSize.Width - UiKit.Dpi(2) : UiKit.Dpi(2), bubble.Bottom + UiKit.Dpi(2));
            block.Controls.Add(stampLbl);
            // Returns the next free y: the timestamp's bottom plus a 10 px gap.
            return stampLbl.Bottom + UiKit.Dpi(10);
        }

        private static Control StatusChip(string text, Color bg)
        {
            var lbl = UiKit.Label(text, UiKit.FontSmall, Color.White);
            lbl.BackColor = bg; lbl.AutoSize = true;
            var chip = new Panel { BackColor = bg };
            chip.Controls.Add(lbl);
            chip.Size = new Size(lbl.PreferredSize.Width + UiKit.Dpi(16), UiKit.Dpi(22));
            // Centers the label vertically in the 22 px chip, clamped at 0 if the text is taller.
            lbl.Location = new Point(UiKit.Dpi(8), Math.Max(0, (chip.Height - lbl.PreferredSize.Height) / 2));
            chip.Paint += (s, e) =>
            {
                var cp = (Panel)s; e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var path = BubblePath(cp.ClientRectangle)) using (var fill = new SolidBrush(bg)) e.Graphics.FillPath(fill, path);
            };
            return chip;
        }

        private static void PaintBubble(Graphics g, Panel p, bool mine)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var path = BubblePath(p.ClientRectangle))
            {
                using (var fill = new SolidBrush(mine ? UiKit.PrimaryLight : UiKit.CardBg)) g.FillPath(fill, path);
                // Own bubbles use their fill color as the outline, so only replies show a
                // divider-colored border.
                using (var pen = new Pen(mine ? UiKit.PrimaryLight : UiKit.Divider)) g.DrawPath(pen, path);
            }
        }

        private static System.Drawing.Drawing2D.GraphicsPath BubblePath(Rectangle r)
        {
            // Shrinking by 1 keeps the right and bottom edges of the drawn outline inside the
            // client area.
            var bounds = new Rectangle(r.X, r.Y, r.Width - 1, r.Height - 1);
            // The radius is capped at half the shorter side so opposite arcs never overlap; a
            // 22-high chip gives bounds height 21, so at most 10.
            int rad = Math.Min(UiKit.Dpi(10), Math.Min(bounds.Width, bounds.Height) / 2);
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            // Arcs run clockwise from the top-left corner; CloseFigure draws the straight edges
            // between them.
            path.AddArc(bounds.X, bounds.Y, rad * 2, rad * 2, 180, 90);
            path.AddArc(bounds.Right - rad * 2, bounds.Y, rad * 2, rad * 2, 270, 90);
            path.AddArc(bounds.Right - rad * 2, bounds.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
            path.AddArc(bounds.X, bounds.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
            path.CloseFigure();
            return path;
        }

        private static string Pretty(string t)
        {
            // Null or empty times display as a dash.
            if (string.IsNullOrEmpty(t)) return "—";
            // For a value shaped like "YYYY-MM-DDThh:mm:ss.fff", every 'T' becomes a space,
            // everything from the first '.' is cut, and 16 characters remain: "YYYY-MM-DD hh:mm".
            var s = t.Replace('T', ' '); int d = s.IndexOf('.'); if (d > 0) s = s.Substring(0, d);
            return s.Length > 16 ? s.Substring(0, 16) : s;
        }

        /// <summary>
        /// Queues the action on the UI thread; if BeginInvoke throws, for instance when the window
        /// handle no longer exists, the action simply never runs.
        /// </summary>
        private void Ui(Action action) { try { BeginInvoke(action); } catch { } }
        /// <summary>
        /// Falls back to a generic failure text when the exception carries no message.
        /// </summary>
        private static string Friendly(Exception e) { return string.IsNullOrEmpty(e.Message) ? "操作失败" : e.Message; }
    }
}
