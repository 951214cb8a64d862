/*
 * Shows the point-of-sale login window: it reads the license, shows the machine code and shop
 * name, offers update checks, and signs the user in through the shared ApiClient. The constructor
 * sets the client's recovery hook, creates controls at fixed 440×520 design coordinates and hooks
 * events. On Load the window is fitted to the screen, laid out by ApplyAdaptiveLayout and
 * centered, and then three background reads start. Background work runs on pool threads and
 * returns through Ui, which queues it on the UI thread, so controls are only touched there. The
 * flags _locked and _loginBusy decide whether the login button is enabled, and a successful login
 * fills SessionRef, switches the client's token and returns DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.License;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.Http;

namespace Telvoro.Pos.App.Forms
{
    public class LoginForm : Form
    {
        /// <summary>
        /// Shown in the footer label and quoted as the current version in the update prompt.
        /// </summary>
        public const string AppVersion = "1.0.379";

        private readonly AppHost _host;
        public ApiClient Api { get; }
        /// <summary>
        /// Filled by DoLogin from the login response; its token then replaces the service token on
        /// Api.
        /// </summary>
        public Session SessionRef { get; } = new Session();

        private readonly Panel _banner;
        private readonly Panel _licCard;
        private readonly Label _lUser, _lPwd, _ver;
        private readonly Panel _divider;
        private readonly TextBox _user, _pwd;
        private readonly Label _err, _mc;
        private readonly Button _loginBtn, _registerBtn, _forgotBtn, _upgradeBtn, _netBtn, _copyBtn;
        /// <summary>
        /// Pill-shaped marker laid over the upgrade button's corner; it stays hidden until a check
        /// reports a newer version.
        /// </summary>
        private readonly Panel _upgradeBadge = new Panel { Size = new Size(38, 18), BackColor = Color.Transparent, Visible = false, Cursor = Cursors.Hand };
        private readonly Label _licDot, _licTitle, _licSub;
        private readonly Telvoro.Pos.Core.License.HttpLicenseRepository _licenseRepo;
        /// <summary>
        /// Interval is in milliseconds, so the badge is rechecked once a minute while the form is
        /// open; the timer is stopped on FormClosed.
        /// </summary>
        private readonly Timer _upgradeRecheckTimer = new Timer { Interval = 60000 };

        /// <summary>
        /// Last license result, passed to the register dialog; it is an empty instance until the
        /// first read finishes.
        /// </summary>
        private LicenseInfo _license = new LicenseInfo();
        /// <summary>
        /// Stays empty until a code is read, and CopyMachineCode refuses to copy while it is empty.
        /// </summary>
        private string _machineCode = "";
        private string _shopName = "";
        /// <summary>
        /// Set from the license's Usable flag; while it is true the login button stays disabled,
        /// even after a login attempt ends.
        /// </summary>
        private bool _locked;
        /// <summary>
        /// Stops license reads from overlapping; it is cleared on the UI thread when a read
        /// succeeds or fails.
        /// </summary>
        private bool _licenseBusy;
        private bool _loginBusy;
        /// <summary>
        /// Mirrors _upgradeBadge.Visible, so repeated checks that give the same answer do nothing.
        /// </summary>
        private bool _upgradeNew;

        public LoginForm(AppHost host)
        {
            _host = host;
            // A null BaseUrl falls back to a fixed loopback address, so the client always has one;
            // the service token is used until a login replaces it.
            Api = new ApiClient(host.BaseUrl ?? "http://127.0.0.1:9", host.MachineCode) { Token = host.ServiceToken };
            if (host.IsSlave)
            {
                // In slave mode, recovery looks for the master by its expected machine code,
                // stores the host it finds, rebinds the host object and returns the new base URL;
                // a null return means no master was found.
                Api.Recovery = new ApiClient.HostResolver(delegate
                {
                    RunConfig local = host.LocalRun;
                    string want = local.MasterMc();
                    MasterClient.HostInfo found = MasterClient.FindBlocking(1200, want);
                    if (found == null) return null;
                    // The save is best effort: a failed write is ignored so the session can still
                    // switch to the master it found.
                    try { local.SaveMasterHost(found.Ip, found.Port, found.MachineCode); } catch (Exception) { }
                    string url = "http://" + found.Ip + ":" + found.Port;
                    host.RebindSlave(url);
                    return url;
                });
            }
            else
            {
                Api.Recovery = new ApiClient.HostResolver(delegate
                {
                    // 主机服务器挂掉/换了端口时拉起重试
                    return host.RestartLocalServer();
                });
            }
            // License, register and forgot-password calls all go through this same Api client, so
            // they share its token and recovery hook.
            _licenseRepo = new HttpLicenseRepository(Api);

            Text = "轻蝶POS";
            Font = UiKit.FontNormal;
            AutoScaleMode = AutoScaleMode.None;     // 字号已经按 96 DPI 写死：禁止 WinForms 再按系统 DPI 缩放字号
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(440, 520); // 兼容 1080p 百分比缩放；启动时会再按当前屏幕收缩
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            // These coordinates are the 96-DPI design layout; LayoutCore moves every control again
            // once the handle exists.
            _banner = new Panel { Location = new Point(0, 0), Size = new Size(440, 112), BackColor = UiKit.SurfaceAlt };
            _banner.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The gradient fills the whole banner at 18 degrees before the logo and text are
                // drawn over it.
                using (LinearGradientBrush b = new LinearGradientBrush(new Rectangle(0, 0, _banner.Width, _banner.Height), UiKit.BrandPanelTop, UiKit.BrandPanelEnd, 18f))
                    e.Graphics.FillRectangle(b, _banner.ClientRectangle);
                // The logo is a Dpi(59) square, centered vertically with a Dpi(28) left inset; the
                // brand text starts to its right at Dpi(106).
                BrandLogo.Draw(e.Graphics, new Rectangle(UiKit.Dpi(28), (_banner.Height - UiKit.Dpi(59)) / 2, UiKit.Dpi(59), UiKit.Dpi(59)), UiKit.Dpi(15));
                TextRenderer.DrawText(e.Graphics, "轻蝶POS", FontBrandName, new Point(UiKit.Dpi(106), _banner.Height / 2 - UiKit.Dpi(24)), Color.White);
                // A shop name, once the license or the master supplies one, replaces the default
                // tagline; long names end in an ellipsis on a single line.
                string tagline = _shopName.Length > 0 ? _shopName : "Windows 收银系统";
                TextRenderer.DrawText(e.Graphics, tagline, UiKit.FontSmall,
                    new Rectangle(UiKit.Dpi(108), _banner.Height / 2 + UiKit.Dpi(8), _banner.Width - UiKit.Dpi(128), UiKit.Dpi(24)),
                    UiKit.BrandPanelDim, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
                string badge = _host.ModeBadge;
                // The mode badge is measured so it can be right-aligned Dpi(28) from the edge; an
                // empty badge draws nothing.
                if (badge.Length > 0)
                {
                    Size sz = TextRenderer.MeasureText(badge, UiKit.FontSmall);
                    TextRenderer.DrawText(e.Graphics, badge, UiKit.FontSmall,
                        new Point(_banner.Width - UiKit.Dpi(28) - sz.Width, UiKit.Dpi(12)),
                        Color.FromArgb(210, 255, 255, 255));
                }
            };

            _licCard = new Panel { Location = new Point(28, 132), Size = new Size(384, 84), BackColor = UiKit.Bg };
            _licCard.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The rectangle is one pixel smaller than the panel so the right and bottom edges
                // of the outline stay visible.
                using (GraphicsPath p = UiKit.RoundedRect(new Rectangle(0, 0, _licCard.Width - 1, _licCard.Height - 1), UiKit.Dpi(10)))
                {
                    using (SolidBrush b = new SolidBrush(UiKit.CardBg))
                        e.Graphics.FillPath(b, p);
                    using (Pen pen = new Pen(UiKit.Divider))
                        e.Graphics.DrawPath(pen, p);
                }
            };
            _licDot = UiKit.Label("●", UiKit.F(12f), UiKit.TextSub);
            _licDot.Location = new Point(20, 26);
            _licTitle = UiKit.Label("授权状态读取中…", UiKit.FontBold);
            _licTitle.Location = new Point(44, 18);
            _licSub = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _licSub.Location = new Point(44, 46);
            // A maximum width with height 0 makes the label wrap onto more lines instead of
            // growing sideways.
            _licSub.MaximumSize = new Size(320, 0);
            _licCard.Controls.AddRange(new Control[] { _licDot, _licTitle, _licSub });

            _lUser = UiKit.Label("账号");
            _lUser.Location = new Point(28, 244);
            _user = UiKit.Input(316);
            _user.Location = new Point(96, 240);
            // The account defaults to admin, and Load puts the focus in the password box.
            _user.Text = "admin";

            _lPwd = UiKit.Label("密码");
            _lPwd.Location = new Point(28, 288);
            _pwd = UiKit.Input(316);
            _pwd.Location = new Point(96, 284);
            _pwd.PasswordChar = '●';

            _err = UiKit.Label("", UiKit.FontSmall, UiKit.Danger);
            _err.Location = new Point(96, 316);
            _err.MaximumSize = new Size(316, 0);

            _loginBtn = UiKit.PrimaryButton("登 录", 384, 46, UiKit.FontBigBtn);
            _loginBtn.Location = new Point(28, 344);
            _loginBtn.Click += delegate { DoLogin(); };

            _registerBtn = UiKit.Button("注册申请", 124, 38);
            _registerBtn.Location = new Point(28, 406);
            _registerBtn.Click += delegate { OpenRegister(); };
            _forgotBtn = UiKit.Button("忘记密码", 124, 38);
            _forgotBtn.Location = new Point(158, 406);
            _forgotBtn.Click += delegate { OpenForgotPassword(); };
            _upgradeBtn = UiKit.Button("检测升级", 124, 38);
            _upgradeBtn.Location = new Point(288, 406);
            _upgradeBtn.Click += delegate { CheckUpdate(); };
            _netBtn = UiKit.Button("网络模式", 124, 38);
            _netBtn.Location = new Point(418, 406);
            _netBtn.Click += delegate { OpenNetworkMode(); };
            // The Region clips painting and hit-testing to a pill whose corner radius is half the
            // badge height.
            using (GraphicsPath badgePath = UiKit.RoundedRect(new Rectangle(0, 0, _upgradeBadge.Width, _upgradeBadge.Height), _upgradeBadge.Height / 2))
                _upgradeBadge.Region = new Region(badgePath);
            _upgradeBadge.Paint += delegate(object s, PaintEventArgs e)
            {
                UiKit.DrawNewBadge(e.Graphics, new Rectangle(0, 0, _upgradeBadge.Width, _upgradeBadge.Height));
            };
            // Clicking the badge runs the same check as the button under it.
            _upgradeBadge.Click += delegate { CheckUpdate(); };
            _upgradeBadge.Location = new Point(_upgradeBtn.Right - 20, _upgradeBtn.Top - 8);

            _divider = new Panel { Location = new Point(28, 458), Size = new Size(384, 1), BackColor = UiKit.Divider };
            _mc = UiKit.Label("机器码：获取中…", UiKit.FontSmall, UiKit.TextSub);
            _mc.Location = new Point(28, 472);
            _mc.MaximumSize = new Size(320, 0);
            _copyBtn = UiKit.Button("复制", 58, 26, UiKit.FontSmall);
            _copyBtn.Location = new Point(354, 468);
            _copyBtn.Click += delegate { CopyMachineCode(); };

            _ver = UiKit.Label("轻蝶POS Windows v" + AppVersion, UiKit.FontSmall, UiKit.TextSub);
            _ver.Location = new Point(28, 498);

            Controls.AddRange(new Control[] { _banner, _licCard, _lUser, _user, _lPwd, _pwd, _err, _loginBtn,
                _registerBtn, _forgotBtn, _upgradeBtn, _netBtn, _upgradeBadge, _divider, _mc, _copyBtn, _ver });
            // The badge is added after the buttons, so BringToFront is needed to keep it above the
            // upgrade button it overlaps.
            _upgradeBadge.BringToFront();
            // Pressing Enter in either text box runs DoLogin.
            AcceptButton = _loginBtn;
            UiKit.FitDpi(this);

            _upgradeRecheckTimer.Tick += delegate { RefreshUpgradeBadge(); };
            _upgradeRecheckTimer.Start();
            FormClosed += delegate { _upgradeRecheckTimer.Stop(); };

            // Before the form is visible, every size change recenters it; after that only the
            // layout is redone, so a window the user has moved stays where it is.
            Resize += delegate
            {
                ApplyAdaptiveLayout();
                if (!Visible) CenterOnScreen();
            };
            // The order matters: the window is first limited to the screen, then laid out at that
            // size, then centered using its final size. The slow reads start last, and each one
            // relayouts when its text arrives.
            Load += delegate
            {
                UiKit.DarkTitleBar(this);
                ConstrainWindowToScreen();
                ApplyAdaptiveLayout();
                CenterOnScreen();
                _pwd.Focus();
                LoadMachineCodeAsync();
                LoadLicenseAsync();
                RefreshUpgradeBadge();
            };
            // Corrects any shift in position between Load and first display.
            Shown += delegate { EnsureCentered(); };
        }

        private static readonly Font FontBrandName = UiKit.F(20f, FontStyle.Bold);

        private void CenterOnScreen()
        {
            Rectangle screen = Screen.FromControl(this).WorkingArea;
            // Uses integer halves of the working area; for example, a working area 1024 wide and a
            // window 440 wide give X = screen.X + 292.
            Location = new Point(screen.X + (screen.Width - Width) / 2, screen.Y + (screen.Height - Height) / 2);
        }

        /// <summary>收银机1024x768 / 2K / 4K 下保持登录窗口在当前屏幕完整可见且水平居中。</summary>
        private void EnsureCentered()
        {
            Rectangle screen = Screen.FromControl(this).WorkingArea;
            Point wanted = new Point(screen.X + (screen.Width - Width) / 2, screen.Y + (screen.Height - Height) / 2);
            // The 2-pixel tolerance leaves alone a window that is already centered up to rounding.
            if (Math.Abs(Location.X - wanted.X) > 2 || Math.Abs(Location.Y - wanted.Y) > 2) Location = wanted;
        }

        /// <summary>
        /// 按当前显示器工作区约束登录框。1024x768 下窗口不会被底部固定高度顶出屏幕。
        /// </summary>
        private void ConstrainWindowToScreen()
        {
            Rectangle screen = Screen.FromControl(this).WorkingArea;
            // chrome is the title bar plus borders; subtracting it keeps the whole window, not
            // only its client area, inside the working area with 8 pixels to spare.
            int chrome = Height - ClientSize.Height;
            int maxW = Math.Min(UiKit.Dpi(440), screen.Width - 8);
            int maxH = Math.Min(UiKit.Dpi(520), screen.Height - chrome - 8);
            // The lower bounds win over the screen limit. With Dpi(n)=n and 31 pixels of chrome, a
            // working area 440 high gives maxH = 401, which is raised to 420, and AutoScroll then
            // covers the overflow.
            ClientSize = new Size(Math.Max(UiKit.Dpi(340), maxW), Math.Max(UiKit.Dpi(420), maxH));
        }

        /// <summary>
        /// 单一布局引擎（只用 SetBounds 一次定位，不存在“两套坐标”）：
        ///   ① 在当前客户区尺寸 W×H 下试排；
        ///   ② 授权卡与账号行放不下 → 把滚动虚拟高度撑到 H 与最小高度的最大值，按这个虚拟高度重排；
        ///   ③ WinForms 的 AutoScroll 保证窗口永远装得下虚拟高度。
        /// 这样收银机 1024×768 / 2K / 4K 也不会出现空白闪动、按钮错位或底部按钮被裁掉。
        /// </summary>
        private void ApplyAdaptiveLayout()
        {
            int W = ClientSize.Width, H = ClientSize.Height;
            // Resize can fire before the handle exists or with a zero client size while minimized;
            // layout is skipped in both cases.
            if (W <= 0 || H <= 0 || !IsHandleCreated) return;

            int deficit = LayoutCore(W, H);                       // ① 当前尺寸下试排
            // A gap below -Dpi(4) means the card would overlap the account row by more than a few
            // pixels; smaller overlaps are tolerated without scrolling.
            if (deficit < -UiKit.Dpi(4))
            {
                // The virtual height is at least Dpi(560); for example, H = 450 is laid out as if
                // it were 560 tall, and the form scrolls the extra 110.
                int virtualH = Math.Max(H, UiKit.Dpi(560));
                // The width shrinks by the vertical scrollbar that AutoScroll will show, but never
                // goes below Dpi(200).
                int virtualW = Math.Max(UiKit.Dpi(200), W - SystemInformation.VerticalScrollBarWidth);
                LayoutCore(virtualW, virtualH);                   // ② 虚拟高度排版（写一次即落地）
                AutoScroll = true;
                AutoScrollMinSize = new Size(0, virtualH);
                // Scrolls back to the top so the banner and license card are in view after every
                // relayout.
                AutoScrollPosition = new Point(0, 0);             // ③ AutoScroll 保证装得下
            }
            else AutoScroll = false;
        }

        /// <summary>按客户区 W×H 计算全部控件位置。返回「授权卡底部与账号行之间的剩余量」——
        /// 负数且越负，说明 H 装不下。</summary>
        private int LayoutCore(int W, int H)
        {
            // The margin shrinks to keep a Dpi(352) content area. With Dpi(n)=n, W = 440 gives
            // (440-352)/2 = 44, capped to 28; W = 360 gives 4, raised to the floor of 14.
            int margin = Math.Max(UiKit.Dpi(14), Math.Min(UiKit.Dpi(28), (W - UiKit.Dpi(352)) / 2));
            int d = W - margin;                                        // 内容区右边界
            // Short windows get a shorter banner: 88 instead of 112 at 96 DPI.
            int bannerH = H < UiKit.Dpi(520) ? UiKit.Dpi(88) : UiKit.Dpi(112);
            _banner.SetBounds(0, 0, W, bannerH);

            Font small = UiKit.FontSmall;
            int verH = Math.Max(UiKit.Dpi(17), TextRenderer.MeasureText(_ver.Text, small).Height);
            // The lower block is stacked upward from this version label; each Y is derived from
            // the one below it, so changing one spacing moves everything above it.
            int verY = H - verH - UiKit.Dpi(5);                        // 版本号：客户区最底部
            int mcMaxW = Math.Max(UiKit.Dpi(80), d - margin - UiKit.Dpi(66)); // 扣掉右侧「复制」按钮
            // The code is measured with word wrap at the width the label will get, so a code that
            // wraps pushes the divider and the buttons upward.
            int mcH = TextRenderer.MeasureText(_mc.Text, small, new Size(mcMaxW, 0),
                TextFormatFlags.WordBreak).Height;                     // 机器码折行算高（代码长较长）
            int mcY = verY - UiKit.Dpi(10) - mcH;                      // 机器码：紧贴版本号、往上长
            int divY = mcY - UiKit.Dpi(14);                            // 分隔线：机器码上方
            int regY = divY - UiKit.Dpi(52);                           // 四个小按钮行
            int loginY = regY - UiKit.Dpi(62);                        // 主按钮
            int errY = loginY - UiKit.Dpi(30);                        // 登录错误提示
            int pwdY = loginY - UiKit.Dpi(60);                        // 密码框
            int userY = pwdY - UiKit.Dpi(44);
            const int lblW = 68;
            int ctrlX = margin + UiKit.Dpi(lblW);
            int ctrlW = Math.Max(UiKit.Dpi(120), d - ctrlX);

            _licSub.MaximumSize = new Size(Math.Max(UiKit.Dpi(120), W - 2 * margin - UiKit.Dpi(60)), 0);
            // An empty subtitle is measured as a short sample string, so the card always keeps
            // room for one line of it.
            int licSubH = TextRenderer.MeasureText(_licSub.Text.Length > 0 ? _licSub.Text : "占位", small,
                new Size(Math.Max(UiKit.Dpi(120), W - 2 * margin - UiKit.Dpi(60)), 0),
                TextFormatFlags.WordBreak).Height;
            // The card grows with the wrapped subtitle (Dpi(46) for the title area, plus the text,
            // plus Dpi(20) padding) and is never shorter than Dpi(84).
            int licH = Math.Max(UiKit.Dpi(84), UiKit.Dpi(46) + licSubH + UiKit.Dpi(20));
            int licY = bannerH + UiKit.Dpi(20);
            // When the card would come within Dpi(8) of the account row, it moves up to sit Dpi(8)
            // under the banner; the returned gap uses this adjusted position.
            if (userY - (licY + licH) < UiKit.Dpi(8)) licY = bannerH + UiKit.Dpi(8);
            _licCard.SetBounds(margin, licY, W - 2 * margin, licH);
            // Child positions are reset in scaled units because the constructor placed them in raw
            // 96-DPI pixels.
            _licDot.Location = new Point(UiKit.Dpi(20), UiKit.Dpi(26));
            _licTitle.Location = new Point(UiKit.Dpi(44), UiKit.Dpi(18));
            _licSub.Location = new Point(UiKit.Dpi(44), UiKit.Dpi(46));

            _lUser.Location = new Point(margin, userY);
            // Each box starts Dpi(4) above its label's Y so the two texts line up; the box keeps
            // its own height.
            _user.SetBounds(ctrlX, userY - UiKit.Dpi(4), ctrlW, _user.Height);
            _lPwd.Location = new Point(margin, pwdY);
            _pwd.SetBounds(ctrlX, pwdY - UiKit.Dpi(4), ctrlW, _pwd.Height);
            _err.MaximumSize = new Size(ctrlW, 0);
            _err.Location = new Point(ctrlX, errY);
            _loginBtn.SetBounds(margin, loginY, W - 2 * margin, UiKit.Dpi(46));

            int gap = UiKit.Dpi(6);
            // Four equal buttons share three gaps: W = 440 and margin 28 give (384 - 18) / 4 = 91,
            // which places the first three at 28, 125 and 222.
            int x2 = Math.Max(UiKit.Dpi(50), (W - 2 * margin - 3 * gap) / 4);
            _registerBtn.SetBounds(margin, regY, x2, UiKit.Dpi(38));
            _forgotBtn.SetBounds(margin + x2 + gap, regY, x2, UiKit.Dpi(38));
            _upgradeBtn.SetBounds(margin + 2 * (x2 + gap), regY, x2, UiKit.Dpi(38));
            // The last button is aligned to the right edge d instead of being stepped along, so
            // the remainder of the division goes into the gap before it: 412 - 91 = 321.
            _netBtn.SetBounds(d - x2, regY, x2, UiKit.Dpi(38));
            int badgeX = _upgradeBtn.Right - UiKit.Dpi(20);
            int badgeW = UiKit.Dpi(38), badgeH = UiKit.Dpi(18);
            // Pulls the badge back inside the client area when the buttons are narrow enough that
            // it would stick out.
            if (badgeX + badgeW > W - UiKit.Dpi(2)) badgeX = W - UiKit.Dpi(2) - badgeW;
            _upgradeBadge.SetBounds(badgeX, _upgradeBtn.Top - UiKit.Dpi(8), badgeW, badgeH);
            // The old Region matches the previous size, so it is rebuilt after SetBounds to keep
            // the pill shape right.
            RebuildBadgeRegion();

            _divider.SetBounds(margin, divY, W - 2 * margin, 1);
            _mc.MaximumSize = new Size(mcMaxW, 0);
            _mc.Location = new Point(margin, mcY);                   // 机器码尾巴
            // The copy button is right-aligned to d and starts Dpi(4) above the machine code text.
            _copyBtn.SetBounds(d - UiKit.Dpi(58), mcY - UiKit.Dpi(4), UiKit.Dpi(58), UiKit.Dpi(26));
            _ver.Location = new Point(margin, verY);                 // 版本号：客户区最底部
            // 「放得下」判据：授权卡底 与 账号行顶 的间距
            return userY - (licY + licH);
        }

        private void RebuildBadgeRegion()
        {
            // The Region is only rebuilt for a badge with a non-empty size.
            if (_upgradeBadge.Width <= 0 || _upgradeBadge.Height <= 0) return;
            using (GraphicsPath p = UiKit.RoundedRect(new Rectangle(0, 0, _upgradeBadge.Width, _upgradeBadge.Height), _upgradeBadge.Height / 2))
                _upgradeBadge.Region = new Region(p);
        }

        private void LoadMachineCodeAsync()
        {
            System.Threading.Tasks.Task.Run(delegate
            {
                string mc = "";
                // Any error while collecting the fingerprint or deriving the code leaves mc empty;
                // this is handled below rather than thrown.
                try { mc = MachineCode.Of(new[] { WindowsFingerprint.Collect() }); }
                catch (Exception) { }
                Ui(delegate
                {
                    // A failed read keeps a code already set by ApplyLicense, and shows the
                    // failure text only when no code is known.
                    if (mc.Length > 0) { _machineCode = mc; _mc.Text = "机器码：" + mc; }
                    else if (_machineCode.Length == 0) _mc.Text = "机器码：获取失败（可稍后重试）";
                    // Relayout is needed because the new text can wrap to a different number of
                    // lines.
                    ApplyAdaptiveLayout();
                });
            });
        }

        private void LoadLicenseAsync()
        {
            // A call made while a read is running is dropped, and the running read applies its own
            // result.
            if (_licenseBusy) return;
            // The slave branch never sets _licenseBusy and unlocks login at once; only the shop
            // name is fetched from the master in the background, and failures there are ignored.
            if (_host.IsSlave)
            {
                // 副机由主机统一授权：授权状态走主机，副机自身机器码不参与授权
                _licDot.ForeColor = UiKit.Success;
                _licTitle.Text = "副机模式";
                _licTitle.ForeColor = UiKit.TextMain;
                _licSub.Text = _host.BaseUrl == null
                    ? "未连接到主机：请点「网络模式」自动发现主机，或切回单机模式后重启。"
                    : "已连接主机 " + _host.BaseUrl.Replace("http://", "") + "；授权与数据由主机统一管理。";
                _locked = false;
                // Keeps the button disabled while a login request is still running.
                _loginBtn.Enabled = !_loginBusy;
                ApplyAdaptiveLayout();
                if (_host.BaseUrl != null)
                {
                    System.Threading.Tasks.Task.Run(delegate
                    {
                        try { string n = _licenseRepo.Status().DisplayName; Ui(delegate { SetShopName(n); }); }
                        catch (Exception) { }
                    });
                }
                return;
            }
            // From here on, the master or standalone path reads the license on a pool thread and
            // shows a loading state meanwhile.
            _licenseBusy = true;
            _licDot.ForeColor = UiKit.TextSub;
            _licTitle.Text = "授权状态读取中…";
            _licTitle.ForeColor = UiKit.TextMain;
            _licSub.Text = "";
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    LicenseInfo info = _licenseRepo.Status();
                    // 先同步一次再展示最终结果：本机改过授权时这里立刻反映为最终状态
                    LicenseInfo after = info;
                    // When SyncOnce returns true, the status is read a second time so the newer
                    // result is what gets shown.
                    if (LicenseSync.SyncOnce(_licenseRepo, info)) after = _licenseRepo.Status();
                    Ui(delegate { _licenseBusy = false; ApplyLicense(after); });
                }
                catch (Exception)
                {
                    // On failure _locked keeps its earlier value, so login stays exactly as
                    // available as before; only the card text changes.
                    Ui(delegate
                    {
                        _licenseBusy = false;
                        _licDot.ForeColor = UiKit.TextSub;
                        _licTitle.Text = "无法读取授权状态";
                        _licTitle.ForeColor = UiKit.TextMain;
                        _licSub.Text = "请确认本机服务正常；不影响直接登录。";
                    });
                }
            });
        }

        private void ApplyLicense(LicenseInfo info)
        {
            _license = info;
            SetShopName(info.DisplayName);
            // A machine code carried by the license replaces the one computed locally.
            if (info.MachineCode.Length > 0) { _machineCode = info.MachineCode; _mc.Text = "机器码：" + info.MachineCode; }
            string title, sub;
            Color accent;
            // Any unrecognized status falls to default, which uses the server's message as the
            // title when one is present.
            switch (info.Status)
            {
                case "LICENSED":
                    title = info.Perpetual ? "已授权（永久）" : "已授权";
                    sub = info.Perpetual ? "感谢使用。" : "有效期至 " + info.ExpireAt + "。";
                    accent = UiKit.Success;
                    break;
                case "TRIAL":
                    title = "试用中";
                    sub = "试用剩余 " + info.TrialDaysLeft + " 天；到期前可点「注册申请」提交注册。";
                    accent = UiKit.Warning;
                    break;
                case "TRIAL_EXPIRED":
                    title = "试用已到期";
                    sub = info.Message + "点「注册申请」提交注册，服务商设定后自动开通。";
                    accent = UiKit.Danger;
                    break;
                case "LICENSED_EXPIRED":
                    title = "授权已到期";
                    sub = "有效期至 " + info.ExpireAt + "。点「注册申请」提交续期，服务商处理后自动开通。";
                    accent = UiKit.Danger;
                    break;
                case "REVOKED":
                    title = "授权已被终止";
                    sub = info.Message.Length > 0 ? info.Message : "请联系软件服务商。";
                    accent = UiKit.Danger;
                    break;
                default:
                    title = info.Message.Length > 0 ? info.Message : "授权状态未知";
                    sub = "点「注册申请」可提交注册。";
                    accent = UiKit.TextSub;
                    break;
            }
            _licDot.ForeColor = accent;
            _licTitle.Text = title;
            // The neutral accent leaves the title in the normal text color; any other accent tints
            // both the dot and the title.
            _licTitle.ForeColor = accent == UiKit.TextSub ? UiKit.TextMain : accent;
            _licSub.Text = sub;
            ApplyAdaptiveLayout();
            // Locking follows Usable rather than Status, so each status case can lock or unlock
            // depending on that flag.
            _locked = !info.Usable;
            _loginBtn.Enabled = !_locked && !_loginBusy;
        }

        private void SetShopName(string name)
        {
            // Null and blank names both clear the shop name; the comparison skips the title change
            // and banner repaint when nothing changed.
            string clean = (name ?? "").Trim();
            if (clean == _shopName) return;
            _shopName = clean;
            Text = clean.Length > 0 ? "轻蝶POS - " + clean : "轻蝶POS";
            _banner.Invalidate();
        }

        private void DoLogin()
        {
            _err.Text = "";
            // A slave with no master URL stops here, before the input is even checked.
            if (_host.IsSlave && _host.BaseUrl == null)
            {
                _err.Text = "副机模式未连接到主机：请点「网络模式」自动发现主机，或切回单机模式";
                return;
            }
            string username = _user.Text.Trim();
            // The account is trimmed, but the password is sent exactly as typed.
            string password = _pwd.Text;
            if (username.Length == 0 || password.Length == 0)
            {
                _err.Text = "请输入账号和密码";
                return;
            }
            // The button stays disabled during the request; finally re-enables it unless the
            // license lock is on.
            _loginBusy = true;
            _loginBtn.Enabled = false;
            try
            {
                var res = Api.Post("/api/auth/login", new Newtonsoft.Json.Linq.JObject
                {
                    ["username"] = username,
                    ["password"] = password
                });
                // A rejection from the server shows the server's message, or a generic one when it
                // sends none.
                if (!res.Ok)
                {
                    _err.Text = res.Message.Length > 0 ? res.Message : "登录失败";
                    return;
                }
                // If Data is not a JSON object, the cast throws InvalidCastException, which the
                // general catch below reports.
                SessionRef.ApplyLogin((Newtonsoft.Json.Linq.JObject)res.Data);
                Api.Token = SessionRef.Token;
                // Setting DialogResult on a form shown with ShowDialog closes it with OK.
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex)
            {
                // Client-level errors in slave mode get a hint about the master being unreachable.
                _err.Text = ex.Message + (_host.IsSlave ? "（主机可能没开：点「网络模式」可自动发现主机或切回单机模式）" : "");
            }
            catch (Exception ex)
            {
                _err.Text = "登录失败：" + ex.Message;
            }
            finally
            {
                _loginBusy = false;
                // The early returns inside try still pass through here, so the busy flag is always
                // cleared.
                _loginBtn.Enabled = !_locked;
            }
        }

        private void OpenRegister()
        {
            // After the dialog closes, the license is read again, since registering can change it.
            using (RegisterDialog dlg = new RegisterDialog(_licenseRepo, _license))
            {
                dlg.ShowDialog(this);
            }
            LoadLicenseAsync();
        }

        private void OpenForgotPassword()
        {
            using (ForgotPasswordDialog dlg = new ForgotPasswordDialog(_licenseRepo))
            {
                dlg.ShowDialog(this);
            }
        }

        private void OpenNetworkMode()
        {
            // The host is handed to the dialog; nothing on this form is reloaded afterwards.
            using (NetworkModeDialog dlg = new NetworkModeDialog(_host))
            {
                dlg.ShowDialog(this);
            }
        }

        private void CheckUpdate()
        {
            // The label is saved so it can be restored on the UI thread once the check finishes.
            string original = _upgradeBtn.Text;
            _upgradeBtn.Enabled = false;
            _upgradeBtn.Text = "检测中…";
            System.Threading.Tasks.Task.Run(delegate
            {
                UpgradeHelper.CheckResult r = UpgradeHelper.Check(Api, true);
                Ui(delegate
                {
                    _upgradeBtn.Enabled = true;
                    _upgradeBtn.Text = original;
                    // Errors end the check after the button has been restored.
                    if (!r.Ok) { UiKit.Error(this, r.Message); return; }
                    // The badge changes only when a check actually took place.
                    if (r.Checked) SetUpgradeNew(r.NeedUpdate);
                    if (r.NeedUpdate)
                    {
                        // The prompt shows both versions, a marker for forced updates and any
                        // changelog; only a confirmed answer starts the download.
                        bool go = UiKit.Confirm(this, "发现新版本：v" + r.LatestName + "（当前 v" + AppVersion + "）"
                            + (r.Force ? "\r\n\r\n【强制升级】" : "")
                            + (r.Changelog.Length > 0 ? "\r\n\r\n更新内容：\r\n" + r.Changelog : "")
                            + "\r\n\r\n是否现在下载并安装？", "检测升级");
                        if (go) UpgradeHelper.RunUpgrade(this, r.DownloadUrl, r.LatestName);
                    }
                    else UiKit.Info(this, r.Describe());
                });
            });
        }

        private void RefreshUpgradeBadge()
        {
            System.Threading.Tasks.Task.Run(delegate
            {
                UpgradeHelper.CheckResult r = UpgradeHelper.Check(Api, true);
                // This silent check shows no dialog, so failed or skipped checks leave the badge
                // as it is.
                if (!r.Ok || !r.Checked) return;
                Ui(delegate { SetUpgradeNew(r.NeedUpdate); });
            });
        }

        private void SetUpgradeNew(bool on)
        {
            // Repeated results with the same value return early without touching the badge.
            if (_upgradeNew == on) return;
            _upgradeNew = on;
            _upgradeBadge.Visible = on;
        }

        private void CopyMachineCode()
        {
            // Before a code has been read, an error is shown instead of copying an empty string.
            if (_machineCode.Length == 0) { UiKit.Error(this, "机器码尚未读取到，请稍候重试"); return; }
            try { Clipboard.SetText(_machineCode); UiKit.Info(this, "机器码已复制"); }
            catch (Exception) { /* 剪贴板占用时忽略 */ }
        }

        private void Ui(Action action)
        {
            // BeginInvoke queues the action without waiting; if the form's handle is gone it
            // throws, and ignoring that means late background results are dropped.
            try { BeginInvoke(action); } catch (Exception) { }
        }
    }
}
