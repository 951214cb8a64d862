/*
 * Shows a fixed-size dialog that introduces a WeChat mini program. On the left is a rounded card
 * with the program code, and on the right are feature and setup text, a copy-name button and a
 * close button. The code image is loaded once for the type from an embedded resource. When that
 * resource is missing, the card paints a green placeholder and the hint under it switches from
 * "scan" to "search" instructions. Both the paint routine and the hint test whether CodeImage is
 * null, so they always agree.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.IO;
using System.Windows.Forms;

namespace Telvoro.Pos.App.Forms {
    /// <summary>小程序提示弹窗：大图卡片 + 说明 + 操作按钮。</summary>
    internal sealed class MiniProgramDialog : System.Windows.Forms.Form {
        /// <summary>
        /// Name that CopyName puts on the clipboard and repeats in both of its messages.
        /// </summary>
        private const string MiniAppName = "蓝鹊经营助手";
        private const string MiniAppId = "YOUR_MINIAPP_ID";

        /// <summary>小程序码图片（嵌入资源 wxacode.png）。</summary>
        private static readonly Image CodeImage = LoadCodeImage();

        /// <summary>
        /// Card bounds in form coordinates. PaintCodeCard uses only the width and height, because
        /// it draws in the panel's own coordinates, where the origin is the card's top-left corner.
        /// </summary>
        private readonly Rectangle _codeRect;
        private readonly string _codeHint;

        public MiniProgramDialog() {
            Text = "微信小程序";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = UiKit.Bg;
            ClientSize = new Size(560, 452);

            var title = UiKit.Label("微信小程序 · 蓝鹊经营助手", UiKit.FontTitle, UiKit.TextMain);
            title.Location = new Point(24, 20);
            var sub = UiKit.Label("手机收银 / 查库存 / 看报表，与电脑共用同一套数据，随时随地看着店", UiKit.FontSmall, UiKit.TextSub);
            sub.Location = new Point(24, 54);
            sub.MaximumSize = new Size(512, 0);

            // 主图卡片：小程序码
            _codeRect = new Rectangle(24, 92, 180, 180);
            // The panel has no image control. Every repaint goes through PaintCodeCard, which
            // picks between the image and the placeholder.
            var codePanel = new Panel {
                Location = new Point(_codeRect.X, _codeRect.Y),
                Size = new Size(_codeRect.Width, _codeRect.Height),
                BackColor = UiKit.CardBg
            };
            codePanel.Paint += (s, e) => PaintCodeCard(e.Graphics);
            // Uses the same null test as PaintCodeCard, so the hint matches what the card shows.
            _codeHint = CodeImage != null ? "微信扫码直接进入" : "微信 → 发现 → 小程序\r\n搜索「蓝鹊经营助手」";
            var codeHint = UiKit.Label(_codeHint, UiKit.FontSmall, UiKit.TextSub);
            // Sits 8 px below the card, which ends at 92 + 180 = 272. MaximumSize with height 0
            // lets the label wrap within the card width while growing downward.
            codeHint.Location = new Point(24, 280);
            codeHint.MaximumSize = new Size(180, 0);

            // The right column starts 20 px after the card's right edge (24 + 180 = 204). Its
            // width 312 ends it at 536, which leaves the same 24 px margin as the left side of the
            // 560-wide client area.
            int sx = 224;
            int sw = 312;
            var featTitle = UiKit.Label("手机上能做这些", UiKit.FontBold, UiKit.TextMain);
            featTitle.Location = new Point(sx, 92);
            var feat = UiKit.Label(
                    "· 无电脑也能收银、开卡充值、查会员余额\r\n· 商品/库存/采购盘点随手查随手改\r\n· 营业额、毛利、销售明细随时看\r\n· 多店数据分开管，老板一部手机全掌握",
                    UiKit.FontSmall, UiKit.TextSub);
            feat.Location = new Point(sx, 118);
            feat.MaximumSize = new Size(sw, 0);
            var stepTitle = UiKit.Label("怎么开始用", UiKit.FontBold, UiKit.TextMain);
            stepTitle.Location = new Point(sx, 214);
            var step = UiKit.Label(
                    "1. 微信扫码（或搜索「蓝鹊经营助手」）\r\n2. 用电脑端同一账号密码登录\r\n3. 首次登录按提示授权，即可看到本店数据",
                    UiKit.FontSmall, UiKit.TextSub);
            step.Location = new Point(sx, 240);
            step.MaximumSize = new Size(sw, 0);

            var appIdLabel = UiKit.Label("小程序 APPID：" + MiniAppId, UiKit.FontSmall, UiKit.TextHint);
            appIdLabel.Location = new Point(sx, 318);

            var copyName = UiKit.Button("复制小程序名称", 132, 34);
            copyName.Location = new Point(sx, 346);
            copyName.Click += (s, e) => CopyName();

            var ok = UiKit.PrimaryButton("知道了", 120, 38);
            // Anchored from the bottom-right of the client size: x = 560 - 24 - 120 = 416, y = 452
            // - 20 - 38 = 394.
            ok.Location = new Point(ClientSize.Width - 24 - 120, ClientSize.Height - 20 - 38);
            ok.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { title, sub, codePanel, codeHint,
                featTitle, feat, stepTitle, step, appIdLabel, copyName, ok });
            // Both Enter and Esc go through the same button, so either key simply closes the
            // dialog.
            AcceptButton = ok;
            CancelButton = ok;
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Clipboard.SetText can throw, for example when another process holds the clipboard. Any
        /// exception replaces the "copied" message with a plain instruction to search by name, so
        /// the user always gets a way in.
        /// </summary>
        private void CopyName() {
            try {
                System.Windows.Forms.Clipboard.SetText(MiniAppName);
                UiKit.Info(this,
                        "已复制「" + MiniAppName + "」，在微信首页下拉 → 搜索即可进入。",
                        "小程序");
            } catch (Exception) {
                UiKit.Info(this, "请在微信中搜索「" + MiniAppName + "」。", "小程序");
            }
        }

        private void PaintCodeCard(Graphics g) {
            // The card outline is inset by 1 px in width and height so the 1-px border stays
            // inside the panel and is not clipped. The corner radius goes through Dpi so it scales
            // with the UI.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (System.Drawing.Drawing2D.GraphicsPath path = UiKit.RoundedRect(
                    new Rectangle(0, 0, _codeRect.Width - 1, _codeRect.Height - 1), UiKit.Dpi(12)))
            using (SolidBrush bg = new SolidBrush(UiKit.CardBg))
            using (Pen border = new Pen(UiKit.Divider, 1f)) {
                g.FillPath(bg, path);
                g.DrawPath(border, path);
            }
            // The inner area is the card minus the padding on every side. If Dpi(10) returns 10,
            // that is a 160x160 square at (10,10).
            int pad = UiKit.Dpi(10);
            var code = new Rectangle(pad, pad, _codeRect.Width - pad * 2, _codeRect.Height - pad * 2);
            // With an image present, it is stretched into the inner area with bicubic smoothing,
            // and the return skips the placeholder drawing below.
            if (CodeImage != null) {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(CodeImage, code);
                return;
            }
            using (System.Drawing.Drawing2D.GraphicsPath fill = UiKit.RoundedRect(code, UiKit.Dpi(8)))
            using (SolidBrush b = new SolidBrush(Color.FromArgb(7, 193, 96))) {
                g.FillPath(b, fill);
            }
            // The two placeholder lines stack around the vertical center. The first sits in a
            // Dpi(24)-tall band ending at the midpoint, and the second in a Dpi(22)-tall band
            // starting there.
            using (Font f = UiKit.F(10.5f, FontStyle.Bold)) {
                System.Windows.Forms.TextRenderer.DrawText(g, "微信搜索", f,
                        new Rectangle(code.X, code.Y + code.Height / 2 - UiKit.Dpi(24), code.Width, UiKit.Dpi(24)),
                        Color.White, System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            }
            using (Font f = UiKit.F(9f)) {
                System.Windows.Forms.TextRenderer.DrawText(g, "小程序",
                        f, new Rectangle(code.X, code.Y + code.Height / 2, code.Width, UiKit.Dpi(22)),
                        Color.White, System.Windows.Forms.TextFormatFlags.HorizontalCenter | System.Windows.Forms.TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Resource names carry a namespace prefix, so a case-insensitive suffix match finds the
        /// file. The first match with a non-null stream wins.
        /// </summary>
        private static Image LoadCodeImage() {
            try {
                Assembly asm = typeof(MiniProgramDialog).Assembly;
                foreach (string name in asm.GetManifestResourceNames()) {
                    if (name.EndsWith("wxacode.png", StringComparison.OrdinalIgnoreCase)) {
                        using (Stream s = asm.GetManifestResourceStream(name)) {
                            if (s != null) {
                                // GDI+ needs the source stream open for the whole life of a Bitmap
                                // built from it. Copying into a second Bitmap frees the result
                                // from the stream that the using block closes.
                                using (Bitmap src = new Bitmap(s)) {
                                    return new Bitmap(src);
                                }
                            }
                        }
                    }
                }
            } catch (Exception) {
            }
            // Reached when no name matches, every match yields a null stream, or any step throws
            // (that exception is swallowed). In each case the dialog falls back to the placeholder
            // card and search hint.
            return null;
        }
    }
}
