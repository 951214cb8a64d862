/*
 * Runs the goods and stock page end to end against its own core. xUnit makes a new instance per
 * test, so each test gets fresh data. Most tests first seed one goods item through the API with
 * stock 10. They then drive a tab on the page's UI thread: the handler fills dialogs from the
 * timer tick, and results are read back from grid cells or collected message-box texts. AddGoods
 * must run before OnPage so the item exists when the page loads. GoodsColumn queries the goods tab
 * again, so stock changed in another tab is read fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.App.Forms;
using Xunit;
using static TelvoroPos.Tests.UiDriver;

namespace TelvoroPos.Tests
{
    /// <summary>
    /// The goods and stock page as MainForm hosts it, on a core started in a temp folder and an API
    /// client logged in as admin (<see cref="CoreHost"/>). Needs a display (Xvfb). Modal dialogs are driven by a UI timer.
    /// </summary>
    [Collection("UI")]
    public class StockPageTests : IDisposable
    {
        /// <summary>
        /// Seeding, dialog input and assertions all use this barcode, so every lookup and column
        /// check matches on it.
        /// </summary>
        private const string Barcode = "6900000000017";
        /// <summary>
        /// Each test gets its own core, and Dispose releases it when that test ends.
        /// </summary>
        private readonly CoreHost _core = new CoreHost();

        public void Dispose()
        {
            _core.Dispose();
        }

        [Fact]
        public void AddGoods_FoundByPinyinInitials()
        {
            OnPage(page =>
            {
                TabPage tab = Tab(page, "商品档案");
                // The handler fills and saves only the edit dialog. Any other modal returns false
                // and falls through to the message-box path, which collects its text and confirms
                // it.
                WithDialogs(f =>
                {
                    if (f.GetType().Name != "GoodsEditDialog") return false;
                    Field<TextBox>(f, "_barcode").Text = Barcode;
                    Field<TextBox>(f, "_name").Text = "矿泉水";
                    Field<TextBox>(f, "_sale").Text = "2";
                    Click(f, "保存");
                    return true;
                }, () => Click(tab, "新增商品"));
                // "kqs" is typed into the first text box of the tab. The query must then return
                // exactly the one saved barcode.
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
                // Detail column 2 takes the quantity 5. With the seeded stock of 10, the goods tab
                // should show 15 瓶 in column 7.
                All<DataGridView>(tab).Single().Rows[0].Cells[2].Value = "5";
                // A null handler sends every modal, including the success box, to collection and
                // confirmation.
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
                // Column 4 gets a counted quantity of 7 against the seeded stock of 10. That
                // shortfall of 3 should appear in the flow as a 盘亏 entry.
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
                    // Lookup is private and is invoked by reflection. This lets the dialog resolve
                    // the typed barcode before the quantity is set and the line is added.
                    f.GetType().GetMethod("Lookup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, null);
                    Field<TextBox>(f, "_qty").Text = "3";
                    Click(f, "加入退货明细");
                    return true;
                }, () => Click(tab, "添加商品"));
                List<string> shown = WithDialogs(null, () => Click(tab, "提交退货"));
                Assert.Contains(shown, s => s.Contains("退货成功"));
                // Returning 3 from the seeded 10 leaves 7 瓶.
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
                    // The pick dialog opens first and the expiry editor after it. The handler
                    // tells them apart by type name and saves the editor without changing any
                    // field.
                    if (type == "GoodsPickDialog") { Click(f, "全选"); Click(f, "确定"); return true; }
                    if (type == "ExpiryEditDialog") { Click(f, "保存"); return true; }
                    return false;
                }, () => Click(tab, "添加"));
                Assert.Contains(Barcode, Column(tab, 0));
                Assert.Contains(All<Label>(tab), l => l.Text.Contains("待定日期 1"));
            });
        }

        // ---- helpers ----------------------------------------------------------

        private void AddGoods()
        {
            // Seeds stock 10 with unit 瓶. The expected counts 15 and 7 in the tests are figured
            // from this.
            _core.Post("/api/goods", new JObject
            {
                ["barcode"] = Barcode, ["name"] = "矿泉水", ["salePrice"] = 2, ["costPrice"] = 1, ["stockQty"] = 10, ["unit"] = "瓶"
            });
        }

        private void OnPage(Action<StockPageImpl> body)
        {
            UiDriver.OnPage(() => new StockPageImpl(_core.Host, _core.Api, _core.Session), 1200, body);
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
            // Each cell value is cast to string, so a cell holding another type throws instead of
            // being converted. Single also requires exactly one grid on the tab.
            return All<DataGridView>(tab).Single().Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[col].Value).ToArray();
        }

        private static string[] GoodsColumn(StockPageImpl page, int col)
        {
            // Selecting the goods tab and querying reloads its grid, so stock changed on another
            // tab is shown.
            TabPage goods = Tab(page, "商品档案");
            Click(goods, "查询");
            return Column(goods, col);
        }
    }
}
