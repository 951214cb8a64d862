using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.App.Forms;
using Telvoro.Pos.Core.App;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>
    /// The goods and stock page as MainForm hosts it, on a core started in a temp folder and an API
    /// client logged in as admin. Needs a display (Xvfb). Modal dialogs are driven by a UI timer.
    /// </summary>
    [Collection("UI")]
    public class StockPageTests : IDisposable
    {
        private const string Barcode = "6900000000017";
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tvpos-stock-" + Guid.NewGuid().ToString("N"));
        private readonly AppHost _host;
        private readonly ApiClient _api;
        private readonly Session _session = new Session();

        public StockPageTests()
        {
            _host = AppHost.Start(new AppHostOptions
            {
                DataDir = _dir, Port = FreePort(), CloudEnabled = false, DevicePartsProbe = () => "stock-page-test"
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
        public void AddGoods_FoundByPinyinInitials()
        {
            OnPage(page =>
            {
                TabPage tab = Tab(page, "商品档案");
                WithDialogs(f =>
                {
                    if (f.GetType().Name != "GoodsEditDialog") return false;
                    Field<TextBox>(f, "_barcode").Text = Barcode;
                    Field<TextBox>(f, "_name").Text = "矿泉水";
                    Field<TextBox>(f, "_sale").Text = "2";
                    Click(f, "保存");
                    return true;
                }, () => Click(tab, "新增商品"));
                All<TextBox>(tab).First().Text = "kqs";
                Click(tab, "查询");
                Assert.Equal(new[] { Barcode }, Column(tab, 0));
            });
        }

        [Fact]
        public void BatchStockIn_RaisesStockShown()
        {
            AddGoods();
            OnPage(page =>
            {
                TabPage tab = Tab(page, "采购入库");
                All<ComboBox>(tab).First().Text = "测试供货商";
                WithDialogs(f =>
                {
                    if (f.GetType().Name != "BatchPickDialog") return false;
                    Click(f, "全选");
                    Click(f, "加入明细");
                    return true;
                }, () => Click(tab, "批量选品"));
                All<DataGridView>(tab).Single().Rows[0].Cells[2].Value = "5";
                List<string> shown = WithDialogs(null, () => Click(tab, "提交入库"));
                Assert.Contains(shown, s => s.Contains("入库成功"));
                Assert.Equal(new[] { "15 瓶" }, GoodsColumn(page, 7));
            });
        }

        [Fact]
        public void StockCheckWithDifference_ShowsInFlow()
        {
            AddGoods();
            OnPage(page =>
            {
                TabPage tab = Tab(page, "库存盘点");
                Click(tab, "载入商品");
                All<DataGridView>(tab).Single().Rows[0].Cells[4].Value = "7";
                WithDialogs(null, () => Click(tab, "提交盘点"));
                TabPage flow = Tab(page, "库存流水");
                Click(flow, "查询");
                Assert.Contains("盘亏", Column(flow, 3));
                Assert.Contains("7", Column(flow, 9));
            });
        }

        [Fact]
        public void PurchaseReturn_LowersStock()
        {
            AddGoods();
            OnPage(page =>
            {
                TabPage tab = Tab(page, "采购退货");
                WithDialogs(f =>
                {
                    if (f.GetType().Name != "RefundAddDialog") return false;
                    Field<TextBox>(f, "_barcode").Text = Barcode;
                    f.GetType().GetMethod("Lookup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
                    Field<TextBox>(f, "_qty").Text = "3";
                    Click(f, "加入退货明细");
                    return true;
                }, () => Click(tab, "添加商品"));
                List<string> shown = WithDialogs(null, () => Click(tab, "提交退货"));
                Assert.Contains(shown, s => s.Contains("退货成功"));
                Assert.Equal(new[] { "7 瓶" }, GoodsColumn(page, 7));
            });
        }

        [Fact]
        public void ExpiryBatchAdded_ShowsInSummary()
        {
            AddGoods();
            OnPage(page =>
            {
                TabPage tab = Tab(page, "效期管理");
                WithDialogs(f =>
                {
                    string type = f.GetType().Name;
                    if (type == "GoodsPickDialog") { Click(f, "全选"); Click(f, "确定"); return true; }
                    if (type == "ExpiryEditDialog") { Click(f, "保存"); return true; }
                    return false;
                }, () => Click(tab, "添加"));
                Assert.Contains(Barcode, Column(tab, 0));
                Assert.Contains(All<Label>(tab), l => l.Text.Contains("待定日期 1"));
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

        private void AddGoods()
        {
            ApiResult r = _api.Post("/api/goods", new JObject
            {
                ["barcode"] = Barcode, ["name"] = "矿泉水", ["salePrice"] = 2, ["costPrice"] = 1, ["stockQty"] = 10, ["unit"] = "瓶"
            });
            Assert.True(r.Ok, r.Message);
        }

        /// <summary>Builds the page in a shown form on its own UI thread, as MainForm does; bounded to 60 s.</summary>
        private void OnPage(Action<StockPageImpl> body)
        {
            Exception error = null;
            Thread t = new Thread(() =>
            {
                try
                {
                    using (Form host = new Form { Width = 1200, Height = 700 })
                    {
                        StockPageImpl page = new StockPageImpl(_host, _api, _session);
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

        /// <summary>Selects the tab with this title, as the user's click on it would.</summary>
        private static TabPage Tab(StockPageImpl page, string title)
        {
            TabControl tabs = All<TabControl>(page).Single();
            TabPage tab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == title);
            tabs.SelectedTab = tab;
            return tab;
        }

        private static string[] Column(TabPage tab, int col)
        {
            return All<DataGridView>(tab).Single().Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[col].Value).ToArray();
        }

        private static string[] GoodsColumn(StockPageImpl page, int col)
        {
            TabPage goods = Tab(page, "商品档案");
            Click(goods, "查询");
            return Column(goods, col);
        }

        /// <summary>
        /// Runs action while a timer handles the modal forms it opens: handler takes the ones it
        /// knows; any other is a message box, whose texts are collected before 确定 is clicked.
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
                    if (top == null || busy.Contains(top)) return;
                    if (ticks > 200) { top.Close(); return; }
                    busy.Add(top);
                    top.BeginInvoke(new Action(() => busy.Remove(top)));
                    if (handler != null && handler(top)) return;
                    texts.Add(top.Text + "|" + string.Join("|", All<Control>(top).Select(c => c.Text)));
                    Click(top, "确定");
                };
                timer.Start();
                action();
            }
            return texts;
        }

        /// <summary>Clicks the button whose text starts with this. In a dialog the click runs queued, so what it opens does not block the tick.</summary>
        private static void Click(Control root, string text)
        {
            Button b = All<Button>(root).First(x => x.Text.StartsWith(text));
            MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            if (root is Form) root.BeginInvoke(new Action(() => onClick.Invoke(b, new object[] { EventArgs.Empty })));
            else onClick.Invoke(b, new object[] { EventArgs.Empty });
        }

        private static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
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
