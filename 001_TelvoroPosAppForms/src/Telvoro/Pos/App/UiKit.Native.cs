/*
 * Supplies the dark-theme drawing pieces and the upgrade workflow used by the POS forms.
 * QdMenuColorTable feeds UiKit colours to the ToolStrip professional renderer. ComboDarkPainter
 * and DarkBorderPainter subclass an existing control's window handle and repaint its frame after
 * the system has painted. UpgradeHelper.Check asks the local service for upgrade information,
 * falls back to reading the manifest directly when that call throws ApiClientException, and
 * returns a CheckResult whose Describe builds the text shown to the user. RunUpgrade then takes
 * the download URL from that result and runs the progress dialog modally.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.App.Forms;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Upgrade;

namespace Telvoro.Pos.App
{
    // 深色菜单配色：下拉背景/图标区用卡片色，选中项用主色浅调。
    internal sealed class QdMenuColorTable : ProfessionalColorTable
    {
        /// <summary>
        /// Each override swaps the default for a UiKit colour. Because Begin, Middle and End return
        /// the same colour, the gradients become flat fills.
        /// </summary>
        public override Color ToolStripDropDownBackground { get { return UiKit.CardBg; } }
        public override Color ImageMarginGradientBegin { get { return UiKit.CardBg; } }
        public override Color ImageMarginGradientMiddle { get { return UiKit.CardBg; } }
        public override Color ImageMarginGradientEnd { get { return UiKit.CardBg; } }
        public override Color MenuBorder { get { return UiKit.BtnBorder; } }
        /// <summary>
        /// A transparent item border means a hovered item is marked only by its PrimaryLight fill.
        /// </summary>
        public override Color MenuItemBorder { get { return Color.Transparent; } }
        public override Color MenuItemSelected { get { return UiKit.PrimaryLight; } }
        public override Color MenuItemSelectedGradientBegin { get { return UiKit.PrimaryLight; } }
        public override Color MenuItemSelectedGradientEnd { get { return UiKit.PrimaryLight; } }
        public override Color MenuItemPressedGradientBegin { get { return UiKit.Elevated; } }
        public override Color MenuItemPressedGradientEnd { get { return UiKit.Elevated; } }
        public override Color SeparatorDark { get { return UiKit.Divider; } }
        public override Color SeparatorLight { get { return UiKit.Divider; } }
    }

    // 组合框的控件区由系统绘制（白色外框、系统下拉按钮），因此在这里重画边框和下拉按钮。
    internal sealed class ComboDarkPainter : NativeWindow
    {
        /// <summary>
        /// GetWindowDC returns a device context for the whole window, including the non-client area
        /// where the system draws the combo's frame. Every DC obtained is handed back with
        /// ReleaseDC in a finally block.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetWindowDC(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        private readonly ComboBox _combo;

        public ComboDarkPainter(ComboBox combo)
        {
            _combo = combo;
            // Reading combo.Handle creates the handle if it does not exist yet. AssignHandle then
            // subclasses it, so the window's messages pass through WndProc below.
            AssignHandle(combo.Handle);
        }

        protected override void WndProc(ref Message m)
        {
            // Default handling runs first so the system draws the text and its own frame, and the
            // custom drawing is laid over the result.
            base.WndProc(ref m);
            // 禁用/只读态保留系统默认渲染（否则灰掉的文字看不见）
            if (!_combo.Enabled) return;
            if (m.Msg == 0x000F) { PaintButton(); PaintBorder(); }   // WM_PAINT
            else if (m.Msg == 0x0085) PaintBorder();                 // WM_NCPAINT
        }

        private void PaintBorder()
        {
            // Width <= 4 skips controls that are not laid out yet or are too narrow for a useful
            // frame.
            if (!_combo.IsHandleCreated || _combo.Width <= 4) return;
            IntPtr hdc = GetWindowDC(_combo.Handle);
            if (hdc == IntPtr.Zero) return;
            try
            {
                using (Graphics g = Graphics.FromHdc(hdc))
                using (Pen pen = new Pen(UiKit.BtnBorder, 1f))
                {
                    // The rectangle is Width - 1 by Height - 1 because a one-pixel pen in
                    // DrawRectangle covers width + 1 pixels. This keeps the line on the outermost
                    // pixels of the window.
                    g.DrawRectangle(pen, 0, 0, _combo.Width - 1, _combo.Height - 1);
                }
            }
            finally { ReleaseDC(_combo.Handle, hdc); }
        }

        // 下拉按钮：近黑底 + 深色 Chevron，只占右侧一条，中间只露文字
        private void PaintButton()
        {
            if (!_combo.IsHandleCreated || _combo.Width <= 0) return;
            // With a 17-pixel scroll bar width, btnW is 21 and the strip covers the rightmost 20
            // pixels of the client area, one pixel in from top and bottom.
            int btnW = SystemInformation.VerticalScrollBarWidth + 4;
            using (Graphics g = Graphics.FromHwnd(_combo.Handle))
            {
                Rectangle r = new Rectangle(_combo.ClientSize.Width - btnW, 1, btnW - 1, _combo.ClientSize.Height - 2);
                // Guards against very small clients where the strip would collapse.
                if (r.Width <= 2 || r.Height <= 2) return;
                using (SolidBrush b = new SolidBrush(UiKit.SurfaceAlt)) g.FillRectangle(b, r);
                using (Pen pen = new Pen(UiKit.BtnBorder, 1f))
                    g.DrawLine(pen, r.Left, r.Top, r.Left, r.Bottom - 1);
                // The two lines form a V 8 pixels wide and 4 tall, centred in the strip: from
                // (cx-4, cy-2) down to (cx, cy+2) and back up to (cx+4, cy-2).
                int cx = r.Left + r.Width / 2, cy = r.Top + r.Height / 2;
                using (Pen pen = new Pen(UiKit.TextSub, 1.6f))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    g.DrawLine(pen, cx - 4, cy - 2, cx, cy + 2);
                    g.DrawLine(pen, cx, cy + 2, cx + 4, cy - 2);
                }
            }
        }
    }

    // 输入框无论有无焦点都描一圈：聚焦时绿色加粗 + 外发光，未聚焦保持灰框可见。
    internal sealed class DarkBorderPainter : NativeWindow
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr GetWindowDC(IntPtr hWnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        private readonly Control _target;

        public DarkBorderPainter(Control target)
        {
            _target = target;
            AssignHandle(target.Handle);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Unlike the combo painter, the enabled check sits inside PaintBorder, and both
            // messages get base handling first either way.
            if (m.Msg == 0x000F || m.Msg == 0x0085) PaintBorder();   // WM_PAINT / WM_NCPAINT
        }

        private void PaintBorder()
        {
            if (!_target.Enabled) return;             // 禁用/只读：保留系统默认内缩，否则文字会压到下沿
            if (!_target.IsHandleCreated || _target.Width <= 4) return;
            IntPtr hdc = GetWindowDC(_target.Handle);
            if (hdc == IntPtr.Zero) return;
            try
            {
                using (Graphics g = Graphics.FromHdc(hdc))
                {
                    // Focused is read at paint time, so the ring reflects the focus state as of
                    // the latest repaint.
                    bool focused = _target.Focused;
                    if (focused)
                    {
                        // 外发光：聚焦时做最亮，失焦后退回 BtnBorder 灰框
                        using (Pen glow1 = new Pen(Color.FromArgb(70, UiKit.Primary), UiKit.DpiScale))
                            g.DrawRectangle(glow1, 1, 1, _target.Width - 3, _target.Height - 3);
                        // The two glow rectangles sit 1 and 2 pixels inside the outer frame, drawn
                        // in the primary colour at alpha 70 and then 36, so the glow fades toward
                        // the text. Both widths scale with DpiScale.
                        using (Pen glow2 = new Pen(Color.FromArgb(36, UiKit.Primary), UiKit.DpiScale))
                            g.DrawRectangle(glow2, 2, 2, _target.Width - 5, _target.Height - 5);
                    }
                    Color line = focused ? UiKit.Primary : UiKit.BtnBorder;
                    // The focused frame is 1.8 × DpiScale wide, for example 2.7 at a scale of 1.5.
                    // The unfocused frame stays one pixel wide at any scale.
                    using (Pen pen = new Pen(line, focused ? 1.8f * UiKit.DpiScale : 1f))
                    {
                        g.DrawRectangle(pen, 0, 0, _target.Width - 1, _target.Height - 1);
                    }
                }
            }
            finally { ReleaseDC(_target.Handle, hdc); }
        }
    }

    // 升级检测与执行：统一收口，避免登录页 / 收银台 / 服务商各自一套弹窗。
    internal static class UpgradeHelper
    {
        /// <summary>
        /// The field defaults (false and empty strings) describe a failed check, so early returns
        /// only need to set Message.
        /// </summary>
        public sealed class CheckResult
        {
            public bool Ok;
            public bool Checked;       // 有服务商信息可用
            public bool NeedUpdate;
            public bool Force;
            public bool Fallback;      // 本机服务失效，已由云端直连替补
            public string LatestName = "";
            public string Changelog = "";
            public string DownloadUrl = "";
            public string Message = "";

            /// <summary>
            /// Order matters here. A failed request returns Message alone. Otherwise the method
            /// picks the unavailable text, the update notice or the up-to-date text, and appends
            /// the fallback note when Fallback is set.
            /// </summary>
            public string Describe()
            {
                string tip = Fallback ? "\r\n（本机服务未响应，已改由云端直连检测）" : "";
                if (!Ok) return Message;
                if (!Checked) return "暂时查不到升级信息（网络不通或服务商尚未发布），请稍后再试。" + tip;
                if (NeedUpdate)
                {
                    return "发现新版本：v" + LatestName + "（当前 v1.0.379）"
                        + (Force ? "　【强制升级】" : "")
                        + (Changelog.Length > 0 ? "\r\n更新内容：" + Changelog : "")
                        + tip;
                }
                return "当前已是最新版本（v1.0.379）。" + tip;
            }
        }

        public static CheckResult Check(ApiClient api, bool loginPage)
        {
            CheckResult r = new CheckResult();
            try
            {
                // loginPage picks the login-screen endpoint over the front-desk one, and both pass
                // the local WinVersion.Code as versionCode.
                ApiResult res = api.Get((loginPage ? "/api/upgrade/login-check" : "/api/upgrade/front-check")
                    + "?versionCode=" + WinVersion.Code);
                if (!res.Ok)
                {
                    // A non-OK result keeps Ok false and uses a generic text when the service gave
                    // none. The manifest fallback is tried only on an exception, not on this path.
                    r.Message = res.Message.Length > 0 ? res.Message : "检测失败";
                    return r;
                }
                JObject d = (JObject)res.Data;
                r.Ok = true;
                // A missing flag counts as false, and a present flag is cast directly to bool.
                r.Checked = d["checked"] != null && (bool)d["checked"];
                r.NeedUpdate = d["needUpdate"] != null && (bool)d["needUpdate"];
                r.Force = d["force"] != null && (bool)d["force"];
                r.LatestName = Str(d["latestName"]);
                r.Changelog = Str(d["changelog"]);
                r.DownloadUrl = Str(d["downloadUrl"]);
                return r;
            }
            catch (ApiClientException ex)
            {
                // 本机服务失效时直连清单站兜底
                CheckResult alt = FallbackCheck(WinVersion.Code);
                // The fallback result is used only if it actually found upgrade information.
                // Otherwise the exception text is returned, with a note that the direct attempt
                // failed too.
                if (alt.Checked) { alt.Fallback = true; return alt; }
                r.Message = ex.Message + "\r\n云端直连也未取到升级信息，请检查网络后重试。";
                return r;
            }
        }

        private static CheckResult FallbackCheck(int localCode)
        {
            // Both the prod and the test channel are fetched, and UpgradeManifest.Choose decides
            // from the local version code which result applies.
            JObject prod = UpgradeManifest.Fetch("http://upgrade-manifest.example", "prod");
            JObject test = UpgradeManifest.Fetch("http://upgrade-manifest.example", "test");
            ManifestInfo o = UpgradeManifest.Choose(prod, test, localCode);
            CheckResult r = new CheckResult();
            // Ok is set whatever the manifest gave, and Check looks at Checked to decide whether
            // to use this result.
            r.Ok = true;
            r.Checked = o.Checked;
            r.NeedUpdate = o.NeedUpdate;
            r.Force = o.Force;
            r.LatestName = o.LatestName;
            r.Changelog = o.Changelog;
            r.DownloadUrl = o.DownloadUrl;
            return r;
        }

        public static void RunUpgrade(Control owner, string downloadUrl, string latestName)
        {
            // An empty URL means no successful check has supplied one yet.
            if (string.IsNullOrEmpty(downloadUrl)) { UiKit.Error(owner, "没有可用的下载地址，请先点「检测升级」。"); return; }

            using (UpgradeProgressDialog dlg = new UpgradeProgressDialog(downloadUrl, latestName))
            {
                // FindForm finds the containing form so the dialog is modal to it; without one,
                // the dialog is shown with no owner. The using block disposes the dialog after it
                // closes.
                Form ownerForm = owner != null ? owner.FindForm() : null;
                if (ownerForm != null) dlg.ShowDialog(ownerForm);
                else dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Missing tokens and JSON null both become "", so callers can test Length without a null
        /// check. Any other value goes through JToken.ToString.
        /// </summary>
        private static string Str(JToken t) { return (t == null || t.Type == JTokenType.Null) ? "" : t.ToString(); }
    }
}
