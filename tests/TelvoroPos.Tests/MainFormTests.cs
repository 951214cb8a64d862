/*
 * Drives the Windows Forms client end to end on a dedicated STA thread. Each test starts a core
 * host in a temp folder, builds the login form, main form or internal dialogs, and feeds them
 * input by reaching private fields through reflection. ShowDialog blocks the test's own thread, so
 * DialogBot polls open forms on a WinForms timer that ticks inside the modal loop. It answers each
 * modal form once and records the text of the ones it just acknowledges. Pump spins the message
 * loop until a condition holds or time runs out. A loopback TCP listener stands in for the receipt
 * printer, and an HttpListener serves the upgrade download.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.App.Forms;
using Telvoro.Pos.Core.App;
using Xunit;
using static TelvoroPos.Tests.UiDriver;

namespace TelvoroPos.Tests
{
    /// <summary>
    /// The window program as Program.Main joins it: AppHost on a temp data dir, LoginForm, MainForm.
    /// Needs an X display (Xvfb, DISPLAY=:99). Modal dialogs are answered by <see cref="DialogBot"/>.
    /// </summary>
    [Collection("UI")]
    public class MainFormTests
    {
        /// <summary>
        /// One barcode is used both to create the goods item and to find it by search on the till
        /// page.
        /// </summary>
        private const string Barcode = "6901234567892";
        private const string GoodsName = "测试矿泉水";

        [Fact]
        public void LoginOpenEveryPageAndSellForCash_ReceiptReachesPrinter()
        {
            using (var printer = new PrinterStandIn())
            {
                // RunUi runs this body on its own STA thread and rethrows any failure here, on the
                // test thread.
                RunUi(dir =>
                {
                    AppHost host = StartHost(dir);
                    try
                    {
                        var bot = new DialogBot();
                        LoginForm login = new LoginForm(host);
                        // Only the password is typed in; the user box keeps whatever the form puts
                        // there.
                        bot.OnLogin = f => { Field<TextBox>(f, "_pwd").Text = "123456"; Field<Button>(f, "_loginBtn").PerformClick(); };
                        // ShowDialog blocks until the form closes. The bot's timer fills in the
                        // form and clicks login from inside the modal loop.
                        Assert.Equal(DialogResult.OK, login.ShowDialog());
                        ApiClient api = login.Api;
                        Assert.True(api.Post("/api/device/print-config", new JObject { ["printer_name"] = "127.0.0.1:" + printer.Port }).Ok);
                        Assert.True(api.Post("/api/goods", new JObject
                        {
                            ["barcode"] = Barcode, ["name"] = GoodsName, ["salePrice"] = 2.5, ["costPrice"] = 1, ["stockQty"] = 10, ["unit"] = "瓶"
                        }).Ok);

                        // First start: no industry in ui.json yet, so MainForm asks; the bot picks retail.
                        var main = new MainForm(host, api, login.SessionRef);
                        main.Show();
                        // The bot answers the industry question by clicking the retail button; the
                        // wait ends once Industry is set, or after 20 s.
                        Pump(() => main.Industry != null, 20000);
                        Assert.Equal("retail", main.Industry);

                        // Pages and nav buttons are matched by index, so the button at i must be
                        // the one that shows page i.
                        var pages = Field<List<PageBase>>(main, "_pages");
                        var buttons = Field<List<Button>>(main, "_navButtons");
                        Assert.True(pages.Count >= 8, "admin sees every page");
                        for (int i = 0; i < pages.Count; i++)
                        {
                            buttons[i].PerformClick();
                            // With a condition that is always false, Pump simply runs the message
                            // loop for the full 300 ms so the page can show.
                            Pump(() => false, 300);
                            Assert.True(pages[i].Visible, pages[i].Text);
                        }
                        // Only forms the bot just acknowledges add to Texts, so an empty list
                        // means no page showed a message while opening.
                        Assert.Empty(bot.Texts); // no page popped an error while opening

                        PosPage pos = Field<PosPage>(main, "_pos");
                        buttons[pages.IndexOf(pos)].PerformClick();
                        Pump(() => false, 500);
                        Field<TextBox>(pos, "_search").Text = Barcode;
                        Field<Button>(pos, "_addBtn").PerformClick();
                        Assert.Single(Field<IList>(pos, "_cart"));
                        Control cash = null;
                        // Picks the cash pay card out of the pay row by its text.
                        foreach (Control c in Field<Panel>(pos, "_payRow").Controls) if (c.Text == "现金") cash = c;
                        Assert.NotNull(cash);
                        // PayCard is a plain Control, so the click is raised as the user's click would be.
                        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cash, new object[] { EventArgs.Empty });
                        // The bot answered the cash dialog with the amount due and a confirmation.
                        // The success message that followed was recorded and closed with OK.
                        Assert.Contains(bot.Texts, t => t.Contains("结算成功"));
                        Assert.Empty(Field<IList>(pos, "_cart"));

                        // The bytes are polled until the goods name shows up in them, for up to 15
                        // s.
                        Pump(() => printer.Received.Length > 0 && Gbk(printer.Received).Contains(GoodsName), 15000);
                        Assert.Contains(GoodsName, Gbk(printer.Received));
                        main.Close();
                        // Errors holds the UI-thread exceptions caught by
                        // Application.ThreadException during the run.
                        Assert.Empty(bot.Errors);
                    }
                    finally { host.Dispose(); }
                });
            }
        }

        [Fact]
        public void WrongPassword_ShowsServerMessage()
        {
            RunUi(dir =>
            {
                AppHost host = StartHost(dir);
                try
                {
                    var bot = new DialogBot();
                    string shown = null;
                    bot.OnLogin = f =>
                    {
                        Field<TextBox>(f, "_pwd").Text = "wrong-password";
                        Field<Button>(f, "_loginBtn").PerformClick();
                        // The error label is read right after the click, while the login form is
                        // still open.
                        shown = Field<Label>(f, "_err").Text;
                        // Setting DialogResult on a modal form ends ShowDialog; without it, a
                        // failed login would keep the dialog open.
                        f.DialogResult = DialogResult.Cancel;
                    };
                    Assert.Equal(DialogResult.Cancel, new LoginForm(host).ShowDialog());
                    Assert.Equal("用户名或密码错误", shown);
                }
                finally { host.Dispose(); }
            });
        }

        [Fact]
        public void LogOut_ShowsLoginAgain_NextLoginOpensMainForThatUser()
        {
            RunUi(dir =>
            {
                AppHost host = StartHost(dir);
                try
                {
                    var bot = new DialogBot();
                    int logins = 0;
                    bot.OnLogin = f =>
                    {
                        // logins++ reads the old value: the first call sees 0 and keeps the
                        // default user, the second sees 1 and switches to cashier.
                        if (logins++ == 1) Field<TextBox>(f, "_user").Text = "cashier";
                        Field<TextBox>(f, "_pwd").Text = "123456";
                        Field<Button>(f, "_loginBtn").PerformClick();
                    };
                    var mains = new List<MainForm>();
                    // This timer ticks inside whatever message loop LoginAndRun is running, so it
                    // can act on each main window as it appears.
                    var watch = new System.Windows.Forms.Timer { Interval = 200 };
                    watch.Tick += (s, e) =>
                    {
                        foreach (Form f in Application.OpenForms)
                        {
                            // Skips forms that are not main windows, not visible yet, or already
                            // handled, so each main window is acted on once.
                            if (!(f is MainForm m) || !m.Visible || mains.Contains(m)) continue;
                            mains.Add(m);
                            // The first window logs out (its confirmation is answered OK); the second is closed.
                            if (mains.Count == 1) m.BeginInvoke(new Action(() => Field<Button>(m, "_logoutBtn").PerformClick()));
                            else m.BeginInvoke(new Action(m.Close));
                            // One new window per tick. The queued BeginInvoke action runs after
                            // this handler returns, not inside it.
                            return;
                        }
                    };
                    watch.Start();
                    // Calls the private static LoginAndRun on this thread. It blocks while login
                    // and main windows come and go, and the timer ends it by closing the second
                    // main window.
                    typeof(MainForm).Assembly.GetType("Telvoro.Pos.App.Program", true)
                        .GetMethod("LoginAndRun", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { host });
                    watch.Dispose();

                    Assert.Equal(2, mains.Count);
                    // LoggedOut tells a logout apart from a plain close of the window.
                    Assert.True(mains[0].LoggedOut);
                    Assert.False(mains[1].LoggedOut);
                    Assert.Equal("轻蝶POS - cashier", mains[1].Text);
                    Assert.Empty(bot.Errors);
                }
                finally { host.Dispose(); }
            });
        }

        [Fact]
        public void RefundByOrder_TickedLineFillsQuantityAndEstimate_UnknownOrderLeavesTillOpen()
        {
            RunUi(dir =>
            {
                AppHost host = StartHost(dir);
                try
                {
                    var bot = new DialogBot();
                    // The service token only lets this client log in. The session token returned
                    // by the login replaces it below.
                    var api = new ApiClient(host.BaseUrl, host.MachineCode) { Token = host.ServiceToken };
                    var session = new Session();
                    session.ApplyLogin((JObject)api.Post("/api/auth/login", new JObject { ["username"] = "admin", ["password"] = "123456" }).Data);
                    api.Token = session.Token;
                    var items = new JArray();
                    // Two goods, at 2.5 and 12.0, are each sold at quantity 2 in one cash sale.
                    foreach (var g in new[] { new { Barcode = "6900000000201", Price = 2.5 }, new { Barcode = "6900000000202", Price = 12.0 } })
                    {
                        Assert.True(api.Post("/api/goods", new JObject { ["barcode"] = g.Barcode, ["name"] = "商品" + g.Barcode, ["salePrice"] = g.Price, ["stockQty"] = 10 }).Ok);
                        items.Add(new JObject { ["barcode"] = g.Barcode, ["price"] = g.Price, ["qty"] = 2 });
                    }
                    ApiResult sale = api.Post("/api/sale/checkout", new JObject { ["payMethod"] = "现金", ["items"] = items, ["discount"] = 0 });
                    Assert.True(sale.Ok, sale.Message);

                    // The refund dialog is opened for the order number that checkout returned.
                    Form refund = NewForm("RefundDialog", api, (string)sale.Data["orderNo"]);
                    refund.Show();
                    DataGridView grid = Field<DataGridView>(refund, "_grid");
                    // Ticks the second line, the 12.0 item.
                    grid.Rows[1].Cells[0].Value = true;
                    // Lets the grid's change events run before the filled cells are read.
                    Pump(() => false, 300);
                    // The quantity column fills with the full sold quantity of 2. The estimate is
                    // 2 × 12.00 = ¥24.00 for one line.
                    Assert.Equal("2", Convert.ToString(grid.Rows[1].Cells[6].Value));
                    Assert.Equal("预计退款 ¥24.00（1 行，以服务端结算为准）", Field<Label>(refund, "_est").Text);
                    refund.Close();

                    var main = new MainForm(host, api, session);
                    main.Show();
                    // Handle runs before the bot's fixed rules, so the pick dialog gets an order
                    // number no sale produced instead of being closed with OK.
                    bot.Handle = f =>
                    {
                        if (f.GetType().Name != "RefundPickDialog") return false;
                        Field<TextBox>(f, "_order").Text = "XS999999";
                        Click(f, "退此单");
                        return true;
                    };
                    // Invokes the private OpenRefund on the till page, as its button would.
                    typeof(PosPage).GetMethod("OpenRefund", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Field<PosPage>(main, "_pos"), null);
                    // The not-found message is recorded and closed, and the main window must still
                    // be alive afterwards.
                    Assert.Contains(bot.Texts, t => t.Contains("未找到该单据"));
                    Assert.False(main.IsDisposed);
                    main.Close();
                }
                finally { host.Dispose(); }
            });
        }

        [Fact]
        public void NewMemberDialog_RegistersMemberFromTill()
        {
            RunUi(dir =>
            {
                AppHost host = StartHost(dir);
                try
                {
                    var bot = new DialogBot();
                    // Logs in as cashier, so the member is registered with till-level rights.
                    ApiClient api = LoginApi(host, "cashier");
                    Form dlg = NewForm("MemberEditDialog", api, null, "13800138000", "前台");
                    // Once this dialog shows modally, the bot clicks its save button.
                    bot.Target = dlg;
                    bot.OnTarget = f => Click(f, "保存");
                    // The condition is never true, so only the save or the 20 s limit closes the
                    // dialog. An OK result shows that the save closed it.
                    Assert.Equal(DialogResult.OK, ShowDialogBounded(dlg, () => false));
                    Assert.Equal("13800138000", (string)dlg.GetType().GetProperty("SavedPhone").GetValue(dlg));
                    // Fetching the member back from the server confirms the save was stored, not
                    // just accepted by the form.
                    ApiResult m = api.Get("/api/member/13800138000");
                    Assert.True(m.Ok, m.Message);
                }
                finally { host.Dispose(); }
            });
        }

        [Fact]
        public void ForgotPassword_WrongResetCodeShowsRefusal()
        {
            RunUi(dir =>
            {
                AppHost host = StartHost(dir);
                try
                {
                    var bot = new DialogBot();
                    // No login happens: the client carries only the service token.
                    var api = new ApiClient(host.BaseUrl, host.MachineCode) { Token = host.ServiceToken };
                    Form dlg = NewForm("ForgotPasswordDialog", new Telvoro.Pos.Core.License.HttpLicenseRepository(api));
                    bot.Target = dlg;
                    bot.OnTarget = f =>
                    {
                        Field<TextBox>(f, "_code").Text = "NOT-A-CODE";
                        Field<TextBox>(f, "_pwd1").Text = "654321";
                        Field<TextBox>(f, "_pwd2").Text = "654321";
                        Click(f, "重置密码");
                    };
                    // The dialog is closed as soon as the refusal message has been recorded.
                    ShowDialogBounded(dlg, () => bot.Texts.Exists(t => t.Contains("重置失败")));
                    Assert.Contains(bot.Texts, t => t.Contains("重置失败"));
                    // Logging in with the old password still works, so the refused reset changed
                    // nothing.
                    Assert.True(LoginApi(host, "admin") != null, "old password still works");
                }
                finally { host.Dispose(); }
            });
        }

        [Fact]
        public void UpgradeDialog_DownloadsInstallerFromServer()
        {
            // On Windows, the dialog would start the downloaded file, so the test returns at once
            // there.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) return; // would start the downloaded file
            byte[] payload = Encoding.ASCII.GetBytes("stand-in setup bytes");
            int port = CoreHost.FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            // Serves exactly one request with the payload bytes. An exception is swallowed if the
            // listener is closed before any request arrives.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    HttpListenerContext ctx = http.GetContext();
                    ctx.Response.ContentLength64 = payload.Length;
                    ctx.Response.OutputStream.Write(payload, 0, payload.Length);
                    ctx.Response.Close();
                }
                catch (Exception) { }
            });
            // The saved path the dialog is expected to report: the temp folder plus a name
            // carrying the version passed below.
            string setup = Path.Combine(Path.GetTempPath(), "TelvoroPOS-Setup-9.9.9.exe");
            try
            {
                RunUi(dir =>
                {
                    Form dlg = NewForm("UpgradeProgressDialog", "http://127.0.0.1:" + port + "/setup.exe", "9.9.9");
                    dlg.Show();
                    Label state = Field<Label>(dlg, "_state");
                    // Waits up to 15 s for the state label to show the saved path.
                    Pump(() => state.Text.Contains(setup), 15000);
                    // Off Windows the installer cannot be started, so the dialog reports where the file was saved.
                    Assert.Contains(setup, state.Text);
                    // The saved file must hold exactly the bytes the listener served.
                    Assert.Equal(payload, File.ReadAllBytes(setup));
                    dlg.Close();
                });
            }
            finally { http.Close(); File.Delete(setup); }
        }

        // ---------- plumbing ----------

        private static ApiClient LoginApi(AppHost host, string user)
        {
            // The service token is needed for the login call itself. The user's token replaces it
            // once login succeeds.
            var api = new ApiClient(host.BaseUrl, host.MachineCode) { Token = host.ServiceToken };
            ApiResult r = api.Post("/api/auth/login", new JObject { ["username"] = user, ["password"] = "123456" });
            Assert.True(r.Ok, r.Message);
            api.Token = (string)r.Data["token"];
            return api;
        }

        /// <summary>Shows a dialog modally and closes it once done() holds, or after 20 s.</summary>
        private static DialogResult ShowDialogBounded(Form dlg, Func<bool> done)
        {
            // Limit of 20 s, after which the dialog is closed whatever state it is in.
            DateTime end = DateTime.Now.AddSeconds(20);
            var closer = new System.Windows.Forms.Timer { Interval = 200 };
            // The timer ticks inside the dialog's own modal loop. Close on a modal form whose
            // DialogResult is still None makes ShowDialog return Cancel, so a result of OK shows
            // the dialog finished by itself.
            closer.Tick += (s, e) => { if (done() || DateTime.Now > end) { closer.Stop(); dlg.Close(); } };
            closer.Start();
            // The timer is disposed on every path, so it cannot close a later dialog.
            try { return dlg.ShowDialog(); }
            finally { closer.Dispose(); }
        }

        /// <summary>Builds one of the app's internal dialogs by name.</summary>
        private static Form NewForm(string name, params object[] args)
        {
            // throwOnError is true, so a dialog name that no longer exists fails here instead of
            // as a null reference later.
            Type t = typeof(MainForm).Assembly.GetType("Telvoro.Pos.App.Forms." + name, true);
            // NonPublic is included so constructors that are not public can be reached. The
            // runtime types of args select the constructor.
            return (Form)Activator.CreateInstance(t, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }

        /// <summary>As Program.Main starts the core; the licence/upgrade server is pointed at a closed loopback port.</summary>
        private static AppHost StartHost(string dir)
        {
            // The cloud connection is turned off for these tests.
            AppHost host = AppHost.Start(new AppHostOptions { DataDir = dir, AutoBackupEnabled = true, CloudEnabled = false });
            // Points the licence/upgrade server at a port FreePort reports. Nothing is started on
            // that port.
            host.SaveLocalConfig("license_server", "http://127.0.0.1:" + CoreHost.FreePort());
            return host;
        }

        /// <summary>Runs the body on its own STA thread with a temp data dir, bounded in time.</summary>
        private static void RunUi(Action<string> body)
        {
            // The folder is created by the host inside the body and removed here afterwards,
            // whether the body passed or failed.
            string dir = Path.Combine(Path.GetTempPath(), "tp-main-" + Guid.NewGuid().ToString("N"));
            Exception error = null;
            var t = new Thread(() =>
            {
                try { body(dir); }
                catch (Exception e) { error = e; }
            });
            // Windows Forms expects an STA thread for its forms and dialogs.
            t.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if the UI flow hangs.
            t.IsBackground = true;
            t.Start();
            // Up to 180 s. On timeout the thread is left running and the test fails below.
            bool done = t.Join(180000);
            // Cleanup runs before the asserts, so the folder is also removed on failure; errors
            // from files still in use are ignored.
            try { Directory.Delete(dir, true); } catch (Exception) { }
            Assert.True(done, "UI flow timed out");
            // Rethrows on the test thread with the type name in the message and the original
            // exception as the inner exception.
            if (error != null) throw new Exception(error.GetType().Name + ": " + error.Message, error);
        }

        private static void Pump(Func<bool> until, int ms)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            // The condition is checked before each round of events, so a condition already true
            // returns at once.
            while (DateTime.Now < end && !until())
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        private static string Gbk(byte[] b)
        {
            // Decodes with code page 936 so the goods name, written in Chinese, can be found in
            // the receipt bytes.
            return Encoding.GetEncoding(936).GetString(b);
        }

        /// <summary>
        /// Answers modal dialogs on the UI thread: logs in, picks retail, takes cash at the amount due,
        /// and closes message boxes with OK after recording their text. Unhandled UI exceptions are kept.
        /// </summary>
        private sealed class DialogBot
        {
            /// <summary>
            /// One entry per acknowledged form: its title, followed by the text of every nested
            /// control, each prefixed with '|'.
            /// </summary>
            public readonly List<string> Texts = new List<string>();
            public readonly List<string> Errors = new List<string>();
            public Action<Form> OnLogin;
            public Form Target;
            public Action<Form> OnTarget;
            /// <summary>Takes a modal form before the rules below; true when it handled it.</summary>
            public Func<Form, bool> Handle;
            /// <summary>
            /// Forms already handled. Without it, a form still open on the next tick would be
            /// answered twice.
            /// </summary>
            private readonly HashSet<Form> _seen = new HashSet<Form>();
            private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 150 };

            public DialogBot()
            {
                // Records exceptions thrown on the UI thread, which would otherwise go to the
                // default handler and not reach the test.
                Application.ThreadException += (s, e) => Errors.Add(e.Exception.ToString());
                // A WinForms timer ticks on the thread that runs the message loop, so Tick may
                // touch forms directly, even while a modal dialog is up.
                _timer.Tick += (s, e) => Tick();
                _timer.Start();
            }

            private void Tick()
            {
                // OpenForms is copied first because the clicks below can open or close forms and
                // change the collection mid-loop.
                var forms = new List<Form>();
                foreach (Form f in Application.OpenForms) forms.Add(f);
                foreach (Form f in forms)
                {
                    // Only visible modal forms are answered; the main window and other modeless
                    // forms are left alone.
                    if (!f.Visible || !f.Modal || _seen.Contains(f)) continue;
                    _seen.Add(f);
                    // Order matters: Handle first, then login, industry and Target. Only forms
                    // that reach the recording step add to Texts, including CashPayDialog before
                    // its buttons are clicked.
                    if (Handle != null && Handle(f)) continue;
                    if (f is LoginForm) { OnLogin(f); continue; }
                    if (f is IndustryDialog) { Click(f, "零售"); continue; }
                    if (f == Target) { OnTarget(f); continue; }
                    var sb = new StringBuilder(f.Text);
                    Collect(f, sb);
                    Texts.Add(sb.ToString());
                    if (f.GetType().Name == "CashPayDialog") { Click(f, "按应收"); Click(f, "确认收款"); continue; }
                    // Any other modal form is closed with OK after its text has been recorded.
                    f.DialogResult = DialogResult.OK;
                }
            }

            private static void Collect(Control c, StringBuilder sb)
            {
                // Walks the control tree depth first, so text inside nested panels is collected
                // too.
                foreach (Control k in c.Controls) { sb.Append('|').Append(k.Text); Collect(k, sb); }
            }

        }

        /// <summary>
        /// Searches only the direct children of root and clicks the first button whose text starts
        /// with textStart. If none matches, nothing happens.
        /// </summary>
        private static void Click(Control root, string textStart)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button b && b.Text.StartsWith(textStart)) { b.PerformClick(); return; }
            }
        }

        /// <summary>A loopback TCP listener standing in for a network receipt printer; keeps every byte it gets.</summary>
        private sealed class PrinterStandIn : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS pick a free loopback port, which is read back into Port after
            /// Start.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly MemoryStream _bytes = new MemoryStream();
            private readonly Thread _thread;

            public PrinterStandIn()
            {
                _listener.Start();
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
                _thread = new Thread(Serve) { IsBackground = true };
                _thread.Start();
            }

            public int Port { get; }

            /// <summary>
            /// Returns a copy taken under the same lock the reader thread writes under, so a
            /// receipt in mid-write is never read torn.
            /// </summary>
            public byte[] Received { get { lock (_bytes) return _bytes.ToArray(); } }

            /// <summary>
            /// Takes connections one at a time and appends every byte until the peer closes.
            /// Stopping the listener makes the accept throw, which ends the thread.
            /// </summary>
            private void Serve()
            {
                try
                {
                    while (true)
                    {
                        using (TcpClient c = _listener.AcceptTcpClient())
                        using (NetworkStream s = c.GetStream())
                        {
                            // Chunks of 4096 bytes; a read returning 0 means the sender closed and
                            // the next connection is accepted.
                            var buf = new byte[4096];
                            int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0) lock (_bytes) _bytes.Write(buf, 0, n);
                        }
                    }
                }
                catch (Exception) { /* listener stopped */ }
            }

            /// <summary>
            /// Stops accepting connections only; the bytes already received stay readable.
            /// </summary>
            public void Dispose() { _listener.Stop(); }
        }
    }
}
