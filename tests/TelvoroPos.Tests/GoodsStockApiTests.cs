/*
 * Drives the goods, stock, supplier, expiry, card, combo, add-on/spec and device routes over HTTP
 * on one CoreHost that xUnit shares across the class. State builds up between tests, so each test
 * uses its own barcodes and names. Calls expected to succeed go through CoreHost.Get/Post, which
 * fail the test on any non-OK result; calls expected to fail use _h.Api directly and check Code or
 * Message. Tests that change shared state either restore the admin login in a finally block or
 * clear Printed before checking it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Print;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>
    /// Goods, stock, suppliers, expiry, food set-up and label/device routes, called through AppHost and
    /// ApiClient with the bodies the forms send. Each test uses its own barcodes on the shared host.
    /// </summary>
    public class GoodsStockApiTests : IClassFixture<CoreHost>
    {
        private readonly CoreHost _h;

        public GoodsStockApiTests(CoreHost h) { _h = h; }

        /// <summary>Creates goods as GoodsEditDialog does on a plain create.</summary>
        private JObject AddGoods(string barcode, string name, double sale, double stock, JObject extra = null)
        {
            // expectNew true marks a create and stockQty sets the opening stock. extra is merged
            // over these defaults, so a test can override any field, such as isWeightGoods, units
            // or shelfLifeDays.
            JObject b = new JObject
            {
                ["barcode"] = barcode, ["name"] = name, ["category"] = "饮料", ["unit"] = "瓶",
                ["salePrice"] = sale, ["memberPrice"] = sale, ["costPrice"] = 1.0, ["warnQty"] = 0.0,
                ["shelfLifeDays"] = 0L, ["isWeightGoods"] = false, ["manageStock"] = true, ["disabled"] = false,
                ["stockQty"] = stock, ["expectNew"] = true, ["units"] = new JArray()
            };
            if (extra != null) b.Merge(extra);
            return (JObject)_h.Post("/api/goods", b);
        }

        /// <summary>
        /// Returned numbers can be integer or float tokens; Value&lt;double&gt; reads either kind.
        /// </summary>
        private static double Num(JToken t) { return t.Value<double>(); }

        /// <summary>
        /// Reads current stock through the single-goods route, after any server-side unit
        /// conversion.
        /// </summary>
        private double Stock(string barcode) { return Num(_h.Get("/api/goods/" + barcode)["stockQty"]); }

        [Fact]
        public void Goods_AddEditDelete_DuplicateRefused()
        {
            // The first create reports created=true. Posting the same barcode again with expectNew
            // is refused with the duplicate-barcode message.
            Assert.True((bool)AddGoods("6900000100001", "可乐", 3, 0)["created"]);
            Assert.Contains("条码已存在", _h.Api.Post("/api/goods", new JObject
            {
                ["barcode"] = "6900000100001", ["name"] = "另一个", ["expectNew"] = true
            }).Message);

            // An edit sends the dialog's fields without stockQty or expectNew.
            Assert.False((bool)_h.Post("/api/goods", new JObject
            {
                ["barcode"] = "6900000100001", ["name"] = "可口可乐", ["category"] = "饮料", ["unit"] = "瓶",
                ["salePrice"] = 3.5, ["memberPrice"] = 3.5, ["costPrice"] = 1.0, ["warnQty"] = 0.0, ["shelfLifeDays"] = 0L,
                ["isWeightGoods"] = false, ["manageStock"] = true, ["disabled"] = false, ["units"] = new JArray()
            })["created"]);
            // The edit reported created=false and replaced the name and the sale price (3 to 3.5).
            JToken g = _h.Get("/api/goods/6900000100001");
            Assert.Equal("可口可乐", (string)g["name"]);
            Assert.Equal(3.5, Num(g["salePrice"]));

            // After the delete, the single-goods route answers NOT_FOUND.
            _h.Api.Delete("/api/goods/6900000100001");
            Assert.Equal("NOT_FOUND", _h.Api.Get("/api/goods/6900000100001").Code);
        }

        [Fact]
        public void Cashier_CreatesGoodsAtTill_ButCannotEditOrStockIn()
        {
            // Switches the shared client to the cashier; the finally block logs back in as admin
            // so later tests keep admin rights.
            _h.Login("cashier", "123456");
            try
            {
                // The body QuickCreateDialog sends.
                JObject quick = new JObject
                {
                    ["barcode"] = "6900000100002", ["name"] = "口罩", ["category"] = null, ["unit"] = null,
                    ["salePrice"] = 3.0, ["costPrice"] = 3.0, ["createSource"] = "前台", ["expectNew"] = true
                };
                // A cashier may create with expectNew set, and createSource is kept. The same body
                // without expectNew is refused, as is a batch stock-in.
                Assert.Equal("前台", (string)_h.Post("/api/goods", quick)["createSource"]);
                quick.Remove("expectNew");
                Assert.Equal("NO_PERMISSION", _h.Api.Post("/api/goods", quick).Code);
                Assert.Equal("NO_PERMISSION", _h.Api.Post("/api/stock/in/batch", new JObject
                {
                    ["supplier"] = "x", ["items"] = new JArray(new JObject { ["barcode"] = "6900000100002", ["qty"] = 1, ["inPrice"] = 1 })
                }).Code);
            }
            finally { _h.Login("admin", "123456"); }
        }

        [Fact]
        public void Goods_SearchAndListByPinyinInitials()
        {
            // The keyword kqs is matched against the name's initials in both the list and search
            // routes; search must return this item first.
            AddGoods("6900000100011", "矿泉水", 2, 0);
            Assert.Contains("6900000100011", _h.Get("/api/goods/list?status=all&keyword=kqs").Select(g => (string)g["barcode"]));
            Assert.Equal("6900000100011", (string)_h.Get("/api/goods/search?q=kqs")[0]["barcode"]);
        }

        [Fact]
        public void Goods_ExportThenImport_UpdatesAndReportsBadLines()
        {
            // The extra barcode A100021 and the 30-day shelf life are set so the export line can
            // be checked, and so the import can be shown to leave the shelf life alone.
            AddGoods("6900000100021", "饼干", 5, 0, new JObject { ["extraBarcodes"] = new JArray(new JObject { ["code"] = "A100021" }), ["shelfLifeDays"] = 30L });
            string csv = (string)_h.Get("/api/goods/export")["csv"];
            string line = csv.Split('\n').First(l => l.StartsWith("6900000100021"));
            Assert.Contains("A100021", line);

            string header = csv.Split('\n')[0];
            JToken r = _h.Post("/api/goods/import", new JObject
            {
                ["csv"] = header + "\n" + line.Replace("饼干", "苏打饼干") + "\n6900000100022,,,,,,,\n" + line
                          + "\n6900000100023,薯片,,,,1,x\n"
            });
            Assert.Equal(4, (int)r["total"]);
            Assert.Equal(1, (int)r["success"]);
            // An unreadable number fails only its own row.
            Assert.Equal(new[] { 3, 4, 5 }, r["errors"].Select(e => (int)e["line"]));
            Assert.Equal("苏打饼干", (string)_h.Get("/api/goods/6900000100021")["name"]);
            // The file has no shelf-life column, so the item keeps its own.
            Assert.Equal(30L, (long)_h.Get("/api/goods/6900000100021")["shelfLifeDays"]);
        }

        [Fact]
        public void Goods_AliasesAndUnits_FoundByLookup()
        {
            // Sets up one extra barcode and a pack unit with a factor of 12 and its own barcode. A
            // lookup by either code finds the base item; the unit barcode also reports the scanned
            // unit name.
            AddGoods("6900000100031", "啤酒", 4, 0, new JObject
            {
                ["extraBarcodes"] = new JArray(new JObject { ["code"] = "B100031" }),
                ["units"] = new JArray(new JObject { ["unitName"] = "打", ["factor"] = 12, ["unitBarcode"] = "C100031", ["salePrice"] = 40 })
            });
            Assert.Equal("B100031", (string)_h.Get("/api/goods/6900000100031/aliases")[0]["barcode"]);
            Assert.Equal("6900000100031", (string)_h.Get("/api/goods/lookup?code=B100031")["goods"][0]["barcode"]);
            JToken byUnit = _h.Get("/api/goods/lookup?code=C100031")["goods"][0];
            Assert.Equal("打", (string)byUnit["scannedUnitName"]);
            // The units route lists the unit names in use, including the pack unit just added.
            Assert.Contains("打", _h.Get("/api/goods/units").Select(u => (string)u));
            // A code already used by another item is refused unless the sharing is confirmed.
            Assert.Contains("已被商品", _h.Api.Post("/api/goods", new JObject
            {
                ["barcode"] = "6900000100032", ["name"] = "啤酒2", ["expectNew"] = true,
                ["extraBarcodes"] = new JArray(new JObject { ["code"] = "C100031" })
            }).Message);
        }

        [Fact]
        public void Goods_WeighedByPlu()
        {
            // A weighed item with scale PLU 101 is found by /plu/101, and an unused PLU gives
            // NOT_FOUND.
            AddGoods("2000101", "苹果", 8, 0, new JObject { ["isWeightGoods"] = true, ["unit"] = "kg", ["scalePlu"] = "101" });
            Assert.Equal("2000101", (string)_h.Get("/api/goods/plu/101")["barcode"]);
            Assert.Equal("NOT_FOUND", _h.Api.Get("/api/goods/plu/102").Code);
        }

        [Fact]
        public void StockIn_Single_ConvertsUnitAndAveragesCost()
        {
            // Starts with 10 on hand at cost 2.0 and a 箱 unit with a factor of 10.
            AddGoods("6900000100041", "牛奶", 5, 10, new JObject
            {
                ["costPrice"] = 2.0,
                ["units"] = new JArray(new JObject { ["unitName"] = "箱", ["factor"] = 10 })
            });
            // One 箱 at 30 adds 1 × 10 = 10 units, so stock becomes 20 and the cost averages to (10
            // × 2 + 30) / 20 = 2.5.
            JToken g = _h.Post("/api/stock/in", new JObject { ["barcode"] = "6900000100041", ["qty"] = 1, ["price"] = 30, ["unitName"] = "箱" });
            Assert.Equal(20, Num(g["stockQty"]));
            Assert.Equal(2.5, Num(g["costPrice"]));
            // A unit name the item does not have is refused.
            Assert.Contains("未设置单位", _h.Api.Post("/api/stock/in", new JObject { ["barcode"] = "6900000100041", ["qty"] = 1, ["price"] = 1, ["unitName"] = "托" }).Message);
        }

        [Fact]
        public void StockInBatch_OrderFlowAndExpiryBatch()
        {
            // A 7-day shelf life with today's production date gives an expiry of today + 6. The
            // expiry test below fits the same rule: production date + shelf-life days − 1.
            AddGoods("6900000100051", "面包", 6, 0, new JObject { ["shelfLifeDays"] = 7L });
            string day = DateTime.Now.ToString("yyyy-MM-dd");
            // 5 at 3 gives an order total of 15 and 5 on hand.
            JToken r = _h.Post("/api/stock/in/batch", new JObject
            {
                ["supplier"] = "面包坊", ["supplierId"] = 0, ["remark"] = "",
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000100051", ["qty"] = 5, ["inPrice"] = 3, ["unitName"] = "瓶", ["productionDate"] = day })
            });
            string no = (string)r["orderNo"];
            Assert.Equal(15, Num(r["totalAmount"]));
            Assert.Equal(5, Stock("6900000100051"));
            // The order is found by supplier keyword, its detail carries the line, and the newest
            // flow row links back to it by bizNo.
            Assert.Contains(no, _h.Get("/api/stock/in/orders?limit=100&keyword=" + Uri.EscapeDataString("面包坊")).Select(o => (string)o["orderNo"]));
            Assert.Equal(5, Num(_h.Get("/api/stock/in/orders/" + no)["items"][0]["qty"]));
            JToken flow = _h.Get("/api/stock/flow?limit=1000&barcode=6900000100051")[0];
            Assert.Equal("采购入库", (string)flow["bizType"]);
            Assert.Equal(no, (string)flow["bizNo"]);
            JToken batch = _h.Get("/api/expiry/list?view=all&keyword=6900000100051").Single();
            Assert.Equal(DateTime.Now.AddDays(6).ToString("yyyy-MM-dd"), (string)batch["expireDate"]);
            // After the stock-in, deleting the item is refused.
            Assert.Contains("不能删除", _h.Api.Delete("/api/goods/6900000100051").Message);
            // A batch with no supplier is refused with the supplier-required message.
            Assert.Contains("供应商不能为空", _h.Api.Post("/api/stock/in/batch", new JObject
            {
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000100051", ["qty"] = 1, ["inPrice"] = 1 })
            }).Message);
        }

        [Fact]
        public void StockCheck_AdjustsToCountAndKeepsRecord()
        {
            AddGoods("6900000100061", "酸奶", 4, 10);
            AddGoods("6900000100062", "豆奶", 4, 3);
            // Counting 7 against 10 changes one item (diff −3, flow type 盘亏); the item already at
            // 3 is not counted as adjusted.
            JToken r = _h.Post("/api/stock/check", new JObject
            {
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000100061", ["actualQty"] = 7.0 },
                                       new JObject { ["barcode"] = "6900000100062", ["actualQty"] = 3.0 })
            });
            Assert.Equal(1, (int)r["adjusted"]);
            Assert.Equal(7, Stock("6900000100061"));
            Assert.Equal("盘亏", (string)_h.Get("/api/stock/flow?barcode=6900000100061")[0]["bizType"]);
            string no = (string)r["checkNo"];
            Assert.Contains(no, _h.Get("/api/stock/checks?limit=500").Select(c => (string)c["checkNo"]));
            Assert.Equal(-3, Num(_h.Get("/api/stock/checks/" + no)["items"][0]["diff"]));
            // A bad line rolls the whole count back.
            Assert.Equal("NOT_FOUND", _h.Api.Post("/api/stock/check", new JObject
            {
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000100061", ["actualQty"] = 1.0 },
                                       new JObject { ["barcode"] = "nosuch", ["actualQty"] = 1.0 })
            }).Code);
            // Stock is still 7, so the first line of the failed count was not applied.
            Assert.Equal(7, Stock("6900000100061"));
        }

        [Fact]
        public void StockWarning_ListsGoodsAtOrBelowWarnQty()
        {
            // Stock 2 with warnQty 5 is listed; stock 9 with the same warnQty is not.
            AddGoods("6900000100071", "口香糖", 2, 2, new JObject { ["warnQty"] = 5.0 });
            AddGoods("6900000100072", "棒棒糖", 2, 9, new JObject { ["warnQty"] = 5.0 });
            string[] listed = _h.Get("/api/stock/warning").Select(g => (string)g["barcode"]).ToArray();
            Assert.Contains("6900000100071", listed);
            Assert.DoesNotContain("6900000100072", listed);
        }

        [Fact]
        public void PurchaseRefund_LowersStock_RefusesMoreThanOnHand()
        {
            // Returning 4 of 10 at 2.0 leaves 6 on hand and a refund total of 8.
            AddGoods("6900000100081", "果汁", 6, 10);
            JToken r = _h.Post("/api/purchase/refund/batch", new JObject
            {
                ["orderNo"] = null, ["supplier"] = "果汁厂", ["supplierId"] = 0, ["remark"] = "",
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000100081", ["qty"] = 4.0, ["inPrice"] = 2.0 })
            });
            Assert.Equal(6, Stock("6900000100081"));
            string no = (string)r["refundNo"];
            Assert.Contains(no, _h.Get("/api/purchase/refunds?limit=500").Select(x => (string)x["refundNo"]));
            Assert.Equal(8, Num(_h.Get("/api/purchase/refunds/" + no)["totalAmount"]));
            Assert.Equal("采购退货", (string)_h.Get("/api/stock/flow?barcode=6900000100081")[0]["bizType"]);
            // Returning 7 when only 6 remain gives CONFLICT.
            Assert.Equal("CONFLICT", _h.Api.Post("/api/purchase/refund/batch", new JObject
            {
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000100081", ["qty"] = 7.0, ["inPrice"] = 2.0 })
            }).Code);
        }

        [Fact]
        public void Supplier_PayablesFromOrdersPaymentsRefunds_DeleteOnlyWhenSettled()
        {
            // Payable trace: stock-in 10 × 20 = 200, refund 1 × 20 = 20, then payment 100 plus
            // discount 10, so 200 − 20 − 100 − 10 = 70.
            AddGoods("6900000100091", "大米", 30, 0);
            long id = (long)_h.Post("/api/supplier", new JObject { ["name"] = "粮油行", ["contact"] = "王", ["phone"] = "", ["remark"] = "" })["id"];
            _h.Post("/api/stock/in/batch", new JObject
            {
                ["supplier"] = "粮油行", ["supplierId"] = id,
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000100091", ["qty"] = 10, ["inPrice"] = 20 })
            });
            _h.Post("/api/purchase/refund/batch", new JObject
            {
                ["supplier"] = "粮油行", ["supplierId"] = id,
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000100091", ["qty"] = 1, ["inPrice"] = 20 })
            });
            JToken paid = _h.Post("/api/supplier/pay", new JObject { ["supplierId"] = id, ["amount"] = 100.0, ["discount"] = 10.0, ["remark"] = "" });
            Assert.Equal(70, Num(paid["supplier"]["payable"]));
            JToken d = _h.Get("/api/supplier/detail?id=" + id);
            // The detail's orders hold just the one stock-in, and payments hold the one payment.
            Assert.Single(d["orders"]);
            Assert.Single(d["payments"]);
            // Delete is refused while 70 is still owed; paying 70 settles it, after which delete
            // succeeds and the name leaves the list.
            Assert.Contains("应付未结清", _h.Api.Delete("/api/supplier/" + id).Message);
            _h.Post("/api/supplier/pay", new JObject { ["supplierId"] = id, ["amount"] = 70.0, ["discount"] = 0.0 });
            Assert.True(_h.Api.Delete("/api/supplier/" + id).Ok);
            Assert.DoesNotContain("粮油行", _h.Get("/api/supplier/list?keyword=").Select(s => (string)s["name"]));
        }

        [Fact]
        public void Expiry_AddEditScrapClear()
        {
            // Production 40 days ago with a 30-day shelf life.
            AddGoods("6900000100101", "鸡蛋", 1, 10, new JObject { ["shelfLifeDays"] = 30L });
            string pd = DateTime.Now.AddDays(-40).ToString("yyyy-MM-dd");
            // Adding with expireDate null returns a null expiry; the update with the same dates
            // computes it as −40 + 30 − 1 = −11 days, so the batch is already past expiry and
            // shows up in the hints.
            JToken b = _h.Post("/api/expiry/add", new JObject { ["barcode"] = "6900000100101", ["productionDate"] = pd, ["shelfLifeDays"] = 30L, ["expireDate"] = null, ["qty"] = 6.0 });
            Assert.Null((string)b["expireDate"]);
            b = _h.Post("/api/expiry/update", new JObject { ["id"] = b["id"], ["productionDate"] = pd, ["shelfLifeDays"] = 30L, ["qty"] = 6.0 });
            Assert.Equal(DateTime.Now.AddDays(-11).ToString("yyyy-MM-dd"), (string)b["expireDate"]);
            Assert.Contains("6900000100101", _h.Get("/api/expiry/hints").ToString());
            // A batch with only a typed expiry keeps it when just the remark is edited.
            JToken m = _h.Post("/api/expiry/add", new JObject { ["barcode"] = "6900000100101", ["productionDate"] = null, ["shelfLifeDays"] = 0L, ["expireDate"] = "2099-01-31", ["qty"] = 1.0 });
            Assert.Equal("2099-01-31", (string)_h.Post("/api/expiry/update", new JObject { ["id"] = m["id"], ["remark"] = "冷藏" })["expireDate"]);

            // Scrapping 2 from the batch of 6 lowers stock from 10 to 8 and writes a 报损出库 flow; 5
            // more is refused because only 4 remain undisposed.
            JToken s = _h.Post("/api/expiry/scrap", new JObject { ["id"] = b["id"], ["qty"] = 2.0 });
            Assert.Equal(8, Num(s["stockQty"]));
            Assert.Equal("报损出库", (string)_h.Get("/api/stock/flow?barcode=6900000100101")[0]["bizType"]);
            Assert.Contains("不能超过未处置数量", _h.Api.Post("/api/expiry/scrap", new JObject { ["id"] = b["id"], ["qty"] = 5.0 }).Message);
            // Clearing moves the batch to the closed view without changing stock, which stays 8.
            _h.Post("/api/expiry/clear", new JObject { ["id"] = b["id"] });
            Assert.Equal("cleared", (string)_h.Get("/api/expiry/list?view=closed&keyword=6900000100101").Single()["status"]);
            Assert.Equal(8, Stock("6900000100101"));
        }

        [Fact]
        public void CountCard_SellThenRedeemUntilUsedUp()
        {
            // The card type is tied to the weighed, stock-free item 2000111, and redeeming it for
            // another barcode is refused.
            AddGoods("6900000100111", "洗车", 30, 0);
            AddGoods("2000111", "称重牛肉", 30, 0, new JObject { ["manageStock"] = false, ["isWeightGoods"] = true, ["scalePlu"] = "111" });
            _h.Post("/api/card/type", new JObject { ["name"] = "牛肉2次卡", ["price"] = 50.0, ["times"] = 2L, ["barcode"] = "2000111" });
            long typeId = (long)_h.Get("/api/card/types").First(t => (string)t["name"] == "牛肉2次卡")["id"];
            string cardNo = (string)_h.Post("/api/card/sell", new JObject { ["typeId"] = typeId })["cardNo"];
            Assert.Contains("仅限兑换", _h.Api.Post("/api/card/redeem", new JObject { ["cardNo"] = cardNo, ["barcode"] = "6900000100111" }).Message);
            // Each of the card's 2 times is redeemed; a receipt is returned in the response each
            // time.
            for (int i = 0; i < 2; i++)
            {
                JToken r = _h.Post("/api/card/redeem", new JObject { ["cardNo"] = cardNo, ["barcode"] = "2000111", ["selfPrint"] = true });
                // The sale line keeps the goods' weighed flag.
                Assert.True((bool)r["receipt"]["items"][0]["isWeight"]);
            }
            // With remaining times at 0, a third redemption gives CONFLICT.
            Assert.Equal(0, Num(_h.Get("/api/card/" + cardNo)["remainTimes"]));
            Assert.Equal("CONFLICT", _h.Api.Post("/api/card/redeem", new JObject { ["cardNo"] = cardNo, ["barcode"] = "2000111" }).Code);
        }

        [Fact]
        public void Combo_SaveListDelete()
        {
            AddGoods("6900000100121", "汉堡", 15, 0);
            AddGoods("6900000100122", "薯条", 8, 0);
            // The combo keeps both lines, and a combo naming an unknown barcode is not saved.
            _h.Post("/api/combo", new JObject
            {
                ["name"] = "汉堡套餐", ["price"] = 20.0,
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000100121", ["qty"] = 1.0 }, new JObject { ["barcode"] = "6900000100122", ["qty"] = 1.0 })
            });
            JToken c = _h.Get("/api/combo/list").First(x => (string)x["name"] == "汉堡套餐");
            Assert.Equal(2, c["items"].Count());
            Assert.False(_h.Api.Post("/api/combo", new JObject
            {
                ["name"] = "坏套餐", ["price"] = 1.0, ["items"] = new JArray(new JObject { ["barcode"] = "nosuch", ["qty"] = 1.0 })
            }).Ok);
            // Deleting by the listed id removes the combo from the list.
            Assert.True(_h.Api.Delete("/api/combo/" + c["id"]).Ok);
            Assert.DoesNotContain("汉堡套餐", _h.Get("/api/combo/list").Select(x => (string)x["name"]));
        }

        [Fact]
        public void AddonAndSpec_SaveByNameListDelete()
        {
            AddGoods("6900000100131", "奶茶", 12, 0, new JObject { ["manageStock"] = false });
            JObject addon = new JObject { ["name"] = "珍珠", ["price"] = 1.0, ["enabled"] = true, ["categories"] = new JArray("饮料"), ["items"] = new JArray() };
            // Posting the same add-on name twice updates it (price 1 to 2) rather than adding a
            // second one, as Single confirms.
            _h.Post("/api/addon", addon);
            addon["price"] = 2.0;
            _h.Post("/api/addon", addon);
            JToken a = _h.Get("/api/addon/list").Single(x => (string)x["name"] == "珍珠");
            Assert.Equal(2, Num(a["price"]));
            Assert.True(_h.Api.Delete("/api/addon/" + a["id"]).Ok);

            // Specs behave the same way per goods and spec name: the second post changes priceDiff
            // from 3 to 4.
            _h.Post("/api/spec/6900000100131", new JObject { ["specName"] = "大杯", ["priceDiff"] = 3.0 });
            _h.Post("/api/spec/6900000100131", new JObject { ["specName"] = "大杯", ["priceDiff"] = 4.0 });
            JToken s = _h.Get("/api/spec/6900000100131").Single();
            Assert.Equal(4, Num(s["priceDiff"]));
            Assert.True(_h.Api.Delete("/api/spec/" + s["id"]).Ok);
            Assert.Empty(_h.Get("/api/spec/6900000100131"));
            // A spec for an unknown barcode gives NOT_FOUND.
            Assert.Equal("NOT_FOUND", _h.Api.Post("/api/spec/nosuch", new JObject { ["specName"] = "小杯", ["priceDiff"] = 0.0 }).Code);
        }

        [Fact]
        public void Labels_ReachTheLabelPrinter()
        {
            AddGoods("6900000100141", "橙汁", 5, 0, new JObject
            {
                ["units"] = new JArray(new JObject { ["unitName"] = "箱", ["factor"] = 6, ["unitBarcode"] = "D100141" })
            });
            // Points label printing at the LABEL channel, then clears Printed under the lock so
            // only this test's jobs are checked.
            _h.Post("/api/settings/label", new JObject { ["printer_label"] = "LABEL", ["label_protocol"] = "TSPL" });
            lock (_h.Printed) _h.Printed.Clear();

            // One label using the first default format.
            JToken one = _h.Post("/api/device/print-label", new JObject
            {
                ["name"] = "测试商品", ["barcode"] = "6901234567892", ["price"] = 9.9, ["protocol"] = "TSPL",
                ["format"] = LabelFormat.Defaults()[0].ToJson()
            });
            Assert.True((bool)one["ok"], (string)one["error"]);
            // A batch line with 2 copies and a null format.
            JToken batch = _h.Post("/api/device/print-label-batch", new JObject
            {
                ["labels"] = new JArray(new JObject { ["name"] = "橙汁", ["barcode"] = "6900000100141", ["price"] = 5.0, ["copies"] = 2 }),
                ["format"] = null, ["protocol"] = "TSPL"
            });
            Assert.True((bool)batch["ok"], (string)batch["error"]);
            // A pack barcode prints the pack: its unit and the base price times the factor.
            JToken byCode = _h.Post("/api/device/print-label-by-barcode", new JObject { ["barcode"] = "D100141", ["copies"] = 1 });
            Assert.Equal("箱", (string)byCode["unit"]);
            // Base price 5 × factor 6 = 30, which must also appear as 30.00 in the printed bytes.
            Assert.Equal(30, Num(byCode["price"]));
            JToken cup = _h.Post("/api/device/test-cup", new JObject());
            Assert.True((bool)cup["ok"], (string)cup["error"]);
            // Every job went to LABEL; the bytes are decoded as GBK to search for text.
            lock (_h.Printed)
            {
                Assert.All(_h.Printed, p => Assert.Equal("LABEL", p.Key));
                Assert.Contains(_h.Printed, p => Encoding.GetEncoding("GBK").GetString(p.Value).Contains("30.00"));
                Assert.Contains(_h.Printed, p => Encoding.GetEncoding("GBK").GetString(p.Value).Contains("测试饮品"));
            }
        }

        [Fact]
        public void Device_TestPrintDrawerAndKitchenTestOnLoopback()
        {
            // The receipt printer is named RECEIPT. Both test-print and the drawer kick should
            // produce a RECEIPT job, which is checked at the end.
            _h.Post("/api/device/print-config", new JObject { ["printer_name"] = "RECEIPT" });
            lock (_h.Printed) _h.Printed.Clear();
            Assert.True((bool)_h.Post("/api/device/test-print", new JObject())["ok"]);
            _h.Post("/api/device/open-drawer", new JObject());

            // A loopback listener plays the kitchen printer, so the network send can be read back.
            TcpListener kitchen = new TcpListener(IPAddress.Loopback, 0);
            kitchen.Start();
            try
            {
                int port = ((IPEndPoint)kitchen.LocalEndpoint).Port;
                // Accepts up to 3 connections and returns the first one that carries data; it
                // returns an empty array if none does.
                Task<byte[]> got = Task.Run(() =>
                {
                    // The probe connects and closes first; the ticket comes on a later connection.
                    for (int i = 0; i < 3; i++)
                    {
                        using (TcpClient c = kitchen.AcceptTcpClient())
                        using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                        {
                            c.GetStream().CopyTo(ms);
                            if (ms.Length > 0) return ms.ToArray();
                        }
                    }
                    return new byte[0];
                });
                JToken r = _h.Post("/api/device/kitchen-test", new JObject { ["ip"] = "127.0.0.1", ["name"] = "热菜", ["port"] = port, ["test"] = true });
                Assert.True((bool)r["sent"], (string)r["error"]);
                // Waits up to 5 seconds for the ticket bytes.
                Assert.True(got.Wait(5000));
                Assert.Contains("测试厨打单", Encoding.GetEncoding("GBK").GetString(got.Result));
            }
            finally { kitchen.Stop(); }
            // Nothing listens on a port FreePort has just released, so the send reports ok=false.
            Assert.False((bool)_h.Post("/api/device/kitchen-test", new JObject { ["ip"] = "127.0.0.1", ["port"] = CoreHost.FreePort() })["ok"]);

            // The drawer kick goes through the print queue.
            for (int i = 0; i < 50 && Receipts() < 2; i++) System.Threading.Thread.Sleep(100);
            Assert.Equal(2, Receipts());
        }

        private int Receipts()
        {
            // Counts RECEIPT jobs under the same lock Capture uses.
            lock (_h.Printed) return _h.Printed.Count(p => p.Key == "RECEIPT");
        }
    }
}
