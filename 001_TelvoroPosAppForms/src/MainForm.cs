/*
 * Builds the main shell: a top bar with account actions, a left navigation column and a content
 * area that holds one page at a time. The constructor orders its steps: load UI prefs, ask for the
 * business type once, build only the pages the session's permissions allow, then scale everything
 * once for DPI. On Shown it opens the till page, or the first page if there is none, and then
 * queues a prewarm of the rest. ShowPage handles every switch, and it makes the till release the
 * scale's serial port when the user leaves it. Closing the window for any reason revokes the
 * session, and LoggedOut tells the caller whether the user asked to log out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>主窗口：顶栏 + 左侧导航 + 页面区；各页面按权限建好，同一时刻只显示一页。</summary>
    public class MainForm : Form
    {
        private readonly AppHost _host;
        private readonly ApiClient _api;
        private readonly Session _session;
        private readonly UiPrefs _prefs;
        private readonly Panel _top;
        private readonly Panel _nav;
        private readonly Panel _content;
        private readonly Button _miniBtn, _pwdBtn, _logoutBtn;
        /// <summary>
        /// Kept in step with _navButtons: AddPage appends to both together, so button i always
        /// belongs to page i, and ShowPage colours the buttons by that index.
        /// </summary>
        private readonly List<PageBase> _pages = new List<PageBase>();
        private readonly List<Button> _navButtons = new List<Button>();
        /// <summary>
        /// Stays null when the login lacks POS_OPEN. Shown and ShowPage both check for that.
        /// </summary>
        private readonly PosPage _pos;
        /// <summary>
        /// Null until the first ShowPage, so that call has no page to hide.
        /// </summary>
        private PageBase _current;

        /// <summary>业态：food 快餐 / retail 零售；未选时为 null（收银台按快餐处理）。</summary>
        public string Industry { get; private set; }

        /// <summary>窗口经「退出登录」关闭（Program 随后重新显示登录窗口）。</summary>
        public bool LoggedOut { get; private set; }

        public MainForm(AppHost host, ApiClient api, Session session)
        {
            _host = host;
            _api = api;
            _session = session;
            // Prefs are loaded before AskIndustryOnce, which only prompts when no business type
            // has been saved yet.
            _prefs = new UiPrefs(host.DataDir);
            _prefs.Load();
            Industry = _prefs.Industry;
            // Asked before the pages are built, since they read the business type once when built.
            AskIndustryOnce();

            Text = "轻蝶POS - " + session.Username;
            Font = UiKit.FontNormal;
            // Pages are laid out in 96-DPI units and scaled once by UiKit.FitDpi below, as LoginForm does.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1180, 720);
            WindowState = FormWindowState.Maximized;
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            // ---- 顶栏：品牌 + 运行模式 + 账号 + 小程序 / 修改密码 / 退出登录 ----
            _top = new Panel { Dock = DockStyle.Top, Height = 50, BackColor = UiKit.CardBg };
            // A one-pixel strip docked to the bottom of the top bar, drawn as its dividing line.
            _top.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = UiKit.Divider });
            var brand = UiKit.Label("轻蝶POS", UiKit.FontTitle);
            brand.Location = new Point(16, 12);
            var mode = UiKit.Label(host.ModeBadge, UiKit.FontSmall, UiKit.TextSub);
            mode.Location = new Point(120, 18);
            var user = UiKit.Label("当前账号：" + session.Username + (string.IsNullOrEmpty(session.Role) ? "" : "（" + session.Role + "）"),
                UiKit.FontSmall, UiKit.TextSub);
            user.Location = new Point(260, 18);
            _miniBtn = UiKit.Button("小程序", 86, 32, UiKit.FontSmall);
            _miniBtn.Click += (s, e) => { using (var dlg = new MiniProgramDialog()) dlg.ShowDialog(this); };
            _pwdBtn = UiKit.Button("修改密码", 86, 32, UiKit.FontSmall);
            _pwdBtn.Click += (s, e) => { using (var dlg = new ChangePasswordDialog(_api, _session.Username)) dlg.ShowDialog(this); };
            _logoutBtn = UiKit.DangerOutlineButton("退出登录", 86, 32, UiKit.FontSmall);
            // LoggedOut is set before Close so it is already true when the FormClosed handlers run
            // and when Close returns to the caller.
            _logoutBtn.Click += (s, e) => { if (UiKit.Confirm(this, "确定退出登录？", "退出登录")) { LoggedOut = true; Close(); } };
            _top.Controls.AddRange(new Control[] { brand, mode, user, _miniBtn, _pwdBtn, _logoutBtn });
            // Re-anchors the three buttons to the right edge on every resize, including the one
            // caused by maximising.
            _top.SizeChanged += (s, e) => LayoutTop();

            // ---- 左侧导航 + 页面区 ----
            _nav = new Panel { Dock = DockStyle.Left, Width = 132, BackColor = UiKit.CardBg };
            _nav.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 1, BackColor = UiKit.Divider });
            _content = new Panel { Dock = DockStyle.Fill, BackColor = UiKit.Bg };

            // Every page is built once here; which ones depends on the login's permissions.
            AddPage(new HomePageImpl(host, api, session));
            // The home page is added unconditionally first, so _pages[0] is always a valid
            // fallback when there is no till page.
            if (session.HasPermission("POS_OPEN"))
            {
                _pos = new PosPage(host, api, session, this);
                AddPage(_pos);
            }
            if (session.HasPermission("POS_FLOW_QUERY")) AddPage(new SaleFlowPageImpl(host, api, session));
            if (session.HasPermission("BACK_GOODS") || session.HasPermission("BACK_STOCK_IN") || session.HasPermission("BACK_STOCK_CHECK"))
                AddPage(new StockPageImpl(host, api, session));
            if (session.HasPermission("BACK_MEMBER") || session.HasPermission("BACK_MEMBER_RULES"))
                AddPage(new MemberPageImpl(host, api, session));
            if (session.HasPermission("BACK_REPORT")) AddPage(new ReportPageImpl(host, api, session));
            // 系统设置切换业态后收银台立即按新业态显示
            AddPage(new SettingsPageImpl(host, api, session, _prefs, v => Industry = v));
            AddPage(new FeedbackPageImpl(host, api, session));

            // WinForms docks the most recently added control first, so _top takes the full width,
            // _nav fills the left side below it and _content takes what is left.
            Controls.Add(_content);
            Controls.Add(_nav);
            Controls.Add(_top);
            // Scales the shell and every page once; later layout code uses UiKit.Dpi.
            UiKit.FitDpi(this);

            Shown += (s, e) =>
            {
                ShowPage(_pos != null ? _pos : _pages[0]);
                // Queued rather than called, so prewarming starts only after the Shown handler has
                // returned and the first page is on screen.
                BeginInvoke(new Action(Prewarm));
            };
            // Closing the window, including through 退出登录, ends the session on the server.
            FormClosed += (s, e) => Revoke();
        }

        private void AddPage(PageBase page)
        {
            page.Visible = false;
            _pages.Add(page);
            _content.Controls.Add(page);
            var b = UiKit.Button(page.Text, 112, 40);
            // Buttons are 40 high with an 8 gap, so button n sits at 12 + 48n; for example, the
            // third button is at y = 108.
            b.Location = new Point(10, 12 + _navButtons.Count * 48);
            b.Click += (s, e) => ShowPage(page);
            _navButtons.Add(b);
            _nav.Controls.Add(b);
        }

        private void LayoutTop()
        {
            // Centres the buttons vertically and lays them out right to left: logout against a
            // Dpi(16) right margin, then the password and mini-program buttons, each Dpi(8)
            // further left.
            int y = (_top.ClientSize.Height - _logoutBtn.Height) / 2;
            int x = _top.ClientSize.Width - UiKit.Dpi(16) - _logoutBtn.Width;
            _logoutBtn.Location = new Point(x, y);
            x -= UiKit.Dpi(8) + _pwdBtn.Width;
            _pwdBtn.Location = new Point(x, y);
            x -= UiKit.Dpi(8) + _miniBtn.Width;
            _miniBtn.Location = new Point(x, y);
        }

        /// <summary>首次启动（ui.json 还没有业态）时必选一次业态并保存。</summary>
        private void AskIndustryOnce()
        {
            // Once a business type is saved this returns straight away, so the dialog appears only
            // on first start.
            if (_prefs.Industry != null) return;
            string picked;
            using (var dlg = new IndustryDialog(null))
            {
                // Asked before this window is shown, so it is centred on the screen.
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.ShowDialog();
                picked = dlg.Selected;
            }
            // Selected stays null only when the application is exiting.
            if (picked == null) return;
            // Saved at once, so the next start skips the prompt, and Industry is set before any
            // page is built.
            _prefs.Industry = picked;
            _prefs.Save();
            Industry = _prefs.Industry;
        }

        /// <summary>切页：先 OnShowPage，显示后 OnShownPage；离开收银台时让出电子秤串口。</summary>
        private void ShowPage(PageBase page)
        {
            // Clicking the current page's button does nothing, so OnShowPage and OnShownPage run
            // only on a real change.
            if (page == _current) return;
            // Called before the new page's OnShowPage, so the port is already released when that
            // page starts.
            if (_current != null && _current == _pos) _pos.SuspendScale();
            page.OnShowPage();
            page.Visible = true;
            page.BringToFront();
            // The new page is visible and on top before the old one is hidden.
            if (_current != null) _current.Visible = false;
            _current = page;
            // Recolours every button, highlighting only the one whose index matches the new page.
            for (int i = 0; i < _pages.Count; i++)
            {
                bool sel = _pages[i] == page;
                _navButtons[i].BackColor = sel ? UiKit.Primary : UiKit.CardBg;
                _navButtons[i].ForeColor = sel ? Color.White : UiKit.TextMain;
            }
            page.OnShownPage();
        }

        /// <summary>登录后预热其它页面，点进去时数据已就位。</summary>
        private void Prewarm()
        {
            foreach (PageBase p in _pages)
            {
                // Stops early if the window was closed while an earlier page was prewarming.
                if (IsDisposed) return;
                // The page already on screen is skipped, because it has loaded through OnShowPage.
                if (p != _current) p.OnPrewarm();
            }
        }

        /// <summary>结算后是否自动打印小票（只读当前值，不保存）；缺省为开，仅 "0" 为关。</summary>
        public bool PrintReceiptOn()
        {
            // A master or single till reads the same config table its server writes; a slave reads its own.
            return !"0".Equals(_host.LocalConfig("print_auto", "1").Trim());
        }

        /// <summary>保存小票自动打印开关；保存失败时提示并返回 false。</summary>
        public bool SetPrintReceipt(bool on)
        {
            string v = on ? "1" : "0";
            // On a slave till the setting is written locally and counted as saved with no result
            // to check, and the printer path is resynced at once.
            if (_host.IsSlave)
            {
                // 副机：打印设置存本机，写完让本机打印链路立刻读到
                _host.SaveLocalConfig("print_auto", v);
                _host.ResyncLocalPrinter();
                return true;
            }
            try
            {
                ApiResult r = _api.Post("/api/device/print-config", new JObject { ["print_auto"] = v });
                // A rejected save shows the server's message, or a generic one when the message is
                // empty.
                if (!r.Ok) { UiKit.Error(this, r.Message.Length > 0 ? r.Message : "保存失败", "错误"); return false; }
                return true;
            }
            catch (ApiClientException e) { UiKit.Error(this, e.Message, "错误"); return false; }
        }

        /// <summary>注销本次登录（服务端同时释放设备名额）；失败不影响退出。</summary>
        private void Revoke()
        {
            // After Logout this guard is false, so a second close event posts no second revoke.
            if (!_session.IsLoggedIn) return;
            try { _api.Post("/api/auth/revoke", new JObject()); }
            catch (ApiClientException) { }
            // Runs even when the revoke post failed, so the local session always ends.
            _session.Logout();
        }
    }
}
