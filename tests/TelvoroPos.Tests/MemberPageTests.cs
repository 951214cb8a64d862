using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

namespace TelvoroPos.Tests
{
    /// <summary>
    /// The member page as MainForm hosts it, on a core started in a temp folder and an API client
    /// logged in as admin. Needs a display (Xvfb). Modal dialogs are driven by a UI timer.
    /// </summary>
    [Collection("UI")]
    public class MemberPageTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tvpos-member-" + Guid.NewGuid().ToString("N"));
        private readonly AppHost _host;
        private readonly ApiClient _api;
        private readonly Session _session = new Session();

        public MemberPageTests()
        {
            _host = AppHost.Start(new AppHostOptions
            {
                DataDir = _dir, Port = FreePort(), CloudEnabled = false, DevicePartsProbe = () => "member-page-test"
            });
            _api = new ApiClient(_host.BaseUrl, _host.MachineCode) { Token = _host.ServiceToken };
            ApiResult r = _api.Post("/api/auth/login", new JObject { ["username"] = "admin", ["password"] = "123456" });
            Assert.True(r.Ok, r.Message);
            _session.ApplyLogin((JObject)r.Data);
            _api.Token = _session.Token;
        }

        public void Dispose()
        {
            _host.Dispose();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void Search_FindsMemberByPhoneAndByNameInitials()
        {
            Register("13900000001", "张三");
            Register("13900000002", "李四");
            OnPage(page =>
            {
                Search(page, "13900000001");
                Assert.Equal(new[] { "13900000001" }, Phones(page));
                Search(page, "zs");
                Assert.Equal(new[] { "13900000001" }, Phones(page));
            });
        }

        [Fact]
        public void Import_TwoLinesOneBad_ReportsBoth()
        {
            string csv = Path.Combine(_dir, "members.csv");
            File.WriteAllText(csv, "手机号,姓名,类别,积分,余额\r\n13900000011,王五,,10,20\r\n12345,坏行,,0,0\r\n", new UTF8Encoding(true));
            OnPage(page =>
            {
                List<string> shown = WithDialogs(null, () =>
                    typeof(MemberPageImpl).GetMethod("ImportFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { csv }));
                string report = string.Join("\n", shown);
                Assert.Contains("成功 1 条", report);
                Assert.Contains("失败 1 条", report);
                Assert.Contains("第 3 行", report);
                Assert.Contains("13900000011", Phones(page));
            });
        }

        [Fact]
        public void Recharge_FromDetailDialog_ChangesBalanceShown()
        {
            Register("13900000021", "赵六");
            OnPage(page =>
            {
                Search(page, "13900000021");
                DataGridView grid = All<DataGridView>(page).Single();
                grid.Rows[0].Selected = true;
                bool clicked = false;
                List<string> shown = WithDialogs(f =>
                {
                    string type = f.GetType().Name;
                    if (type == "MemberMoneyDialog")
                    {
                        All<TextBox>(f).First().Text = "100";
                        Click(f, "确认充值");
                        return true;
                    }
                    // The detail dialog: recharge once, then close it.
                    if (type != "MemberDetailDialog") return false;
                    if (!clicked) { clicked = true; Click(f, "充值"); }
                    else f.Close();
                    return true;
                }, () => Click(page, "会员详情"));
                Assert.Contains(shown, s => s.Contains("充值成功：¥100.00"));
                Assert.Equal("100.00", grid.Rows[0].Cells[4].Value);
            });
        }

        // ---- helpers ----------------------------------------------------------

        private static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private void Register(string phone, string name)
        {
            ApiResult r = _api.Post("/api/member", new JObject { ["phone"] = phone, ["name"] = name, ["createSource"] = "后台" });
            Assert.True(r.Ok, r.Message);
        }

        /// <summary>Builds the page in a shown form on its own UI thread, as MainForm does; bounded to 60 s.</summary>
        private void OnPage(Action<MemberPageImpl> body)
        {
            Exception error = null;
            Thread t = new Thread(() =>
            {
                try
                {
                    using (Form host = new Form { Width = 1100, Height = 700 })
                    {
                        MemberPageImpl page = new MemberPageImpl(_host, _api, _session);
                        host.Controls.Add(page);
                        host.Show();
                        page.OnShowPage();
                        page.OnShownPage();
                        body(page);
                    }
                }
                catch (Exception e) { error = e; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            Assert.True(t.Join(60000), "UI thread timed out");
            if (error != null) throw new Exception(error.ToString());
        }

        /// <summary>
        /// Runs action while a timer handles the modal forms it opens: handler takes the ones it
        /// knows; any other modal form is a message box, whose texts are collected before it closes.
        /// </summary>
        private static List<string> WithDialogs(Func<Form, bool> handler, Action action)
        {
            List<string> texts = new List<string>();
            HashSet<Form> busy = new HashSet<Form>();
            int ticks = 0;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 150 })
            {
                timer.Tick += (s, e) =>
                {
                    ticks++;
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                    // A form is handled once per tick round; its clicks run after the tick returns.
                    if (top == null || busy.Contains(top)) return;
                    if (ticks > 200) { top.Close(); return; }
                    if (handler != null && handler(top)) { busy.Add(top); top.BeginInvoke(new Action(() => busy.Remove(top))); return; }
                    texts.Add(top.Text + "|" + string.Join("|", All<Control>(top).Select(c => c.Text)));
                    top.Close();
                };
                timer.Start();
                action();
            }
            return texts;
        }

        private static void Search(MemberPageImpl page, string keyword)
        {
            All<TextBox>(page).First().Text = keyword;
            Click(page, "查询");
        }

        private static string[] Phones(MemberPageImpl page)
        {
            return All<DataGridView>(page).Single().Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToArray();
        }

        /// <summary>Clicks the button with this text. Clicks run queued, so a modal form they open does not block the caller's tick.</summary>
        private static void Click(Control root, string text)
        {
            Button b = All<Button>(root).First(x => x.Text == text);
            MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            if (root is Form) root.BeginInvoke(new Action(() => onClick.Invoke(b, new object[] { EventArgs.Empty })));
            else onClick.Invoke(b, new object[] { EventArgs.Empty });
        }

        private static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;
                foreach (T x in All<T>(c)) yield return x;
            }
        }
    }
}
