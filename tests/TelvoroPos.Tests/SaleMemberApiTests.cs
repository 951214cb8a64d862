using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Telvoro.Pos.App.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>
    /// Checkout, hang, refund, reprint, members, reports, shift close and e-receipts through the core started as Program starts it,
    /// called with the bodies the forms send.
    /// </summary>
    public class SaleMemberApiTests : IClassFixture<CoreHost>
    {
        /// <summary>
        /// One core is shared by all tests in this class. Each test therefore uses its own barcodes
        /// and phones, and reads report totals relative to a baseline.
        /// </summary>
        private readonly CoreHost _core;

        public SaleMemberApiTests(CoreHost core) { _core = core; }

        [Fact]
        public void CashCheckout_LowersStock_PrintsReceipt_ReprintPrintsAgain()
        {
            // Slips must go to "RECEIPT", the name WaitPrinted counts.
            _core.Post("/api/device/print-config", new JObject { ["printer_name"] = "RECEIPT" });
            AddGoods("6900000000101", 2.5, 10);
            // 4 × 2.5 = 10 payable. Stock 10 − 4 = 6.
            JObject receipt = Checkout(new JObject { ["payMethod"] = "现金" }, "6900000000101", 2.5, 4);
            Assert.Equal(10, (double)receipt["payable"]);
            Assert.Equal(6, Stock("6900000000101"));
            WaitPrinted(1, "6900000000101");

            // A reprint is a second slip holding the same goods.
            _core.Post("/api/sale/reprint", new JObject { ["orderNo"] = receipt["orderNo"] });
            WaitPrinted(2, "6900000000101");
        }

        [Fact]
        public void BalanceAndMixedPay_DrawOnMemberBalance_ShortBalanceRefused()
        {
            AddGoods("6900000000202", 10, 20);
            Register("13800000202", 50);
            // 3 × 10 = 30 is drawn from 50, leaving 20.
            Checkout(new JObject { ["payMethod"] = "余额", ["memberPhone"] = "13800000202" }, "6900000000202", 10, 3);
            Assert.Equal(20, Balance("13800000202"));

            JObject mixed = Checkout(new JObject
            {
                ["memberPhone"] = "13800000202",
                ["payments"] = new JArray(new JObject { ["method"] = "余额", ["amount"] = 15 }, new JObject { ["method"] = "现金", ["amount"] = 15 })
            }, "6900000000202", 10, 3);
            // 15 of the 30 comes from the balance: 20 − 15 = 5. Stock 20 − 3 − 3 = 14.
            Assert.Equal(5, Balance("13800000202"));
            Assert.Equal(14, Stock("6900000000202"));

            // Refunding one of three: the balance share (half) of 10 goes back to the member.
            _core.Post("/api/sale/refund", new JObject { ["orderNo"] = mixed["orderNo"], ["items"] = new JArray(new JObject { ["barcode"] = "6900000000202", ["qty"] = 1 }) });
            // 5 + 5 = 10. Stock 14 + 1 = 15.
            Assert.Equal(10, Balance("13800000202"));
            Assert.Equal(15, Stock("6900000000202"));

            // 2 × 10 = 20 exceeds the balance of 10. The refused sale must leave stock untouched.
            Refused(Body(new JObject { ["payMethod"] = "余额", ["memberPhone"] = "13800000202" }, "6900000000202", 10, 2), "余额不足");
            Assert.Equal(15, Stock("6900000000202"));
        }

        [Fact]
        public void HangThenRecall_ListsCartThenDeletes()
        {
            // Compact JSON, because the stored cart is compared as a string.
            string cart = new JArray(new JObject { ["barcode"] = "6900000000303", ["qty"] = 2 }).ToString(Newtonsoft.Json.Formatting.None);
            long id = (long)_core.Post("/api/sale/hang", new JObject { ["cartJson"] = cart })["id"];
            JObject hang = _core.Get("/api/sale/hangs").Children<JObject>().Single(h => (long)h["id"] == id);
            Assert.Equal(cart, (string)hang["cartJson"]);
            CoreHost.Ok(_core.Api.Delete("/api/sale/hang/" + id));
            Assert.DoesNotContain(_core.Get("/api/sale/hangs").Children<JObject>(), h => (long)h["id"] == id);
        }

        [Fact]
        public void Refund_RestocksLine_SecondRefundOverLimitRefused()
        {
            AddGoods("6900000000404", 5, 10);
            string no = (string)Checkout(new JObject { ["payMethod"] = "现金" }, "6900000000404", 5, 3)["orderNo"];
            JObject line = (JObject)_core.Get("/api/sale/detail?orderNo=" + no)["items"][0];
            // The line is named by its row id. Refunding 2 of 3 at 5: stock 10 − 3 + 2 = 9, 1
            // still refundable, 10 refunded.
            JObject body = new JObject { ["orderNo"] = no, ["items"] = new JArray(new JObject { ["barcode"] = "6900000000404", ["qty"] = 2, ["itemId"] = line["itemId"] }) };
            _core.Post("/api/sale/refund", body);
            Assert.Equal(9, Stock("6900000000404"));
            JObject detail = (JObject)_core.Get("/api/sale/detail?orderNo=" + no);
            Assert.Equal(1, (double)detail["items"][0]["refundableQty"]);
            Assert.Equal(10, (double)detail["refundedAmount"]);
            // The same request again asks 2 where only 1 is left.
            Refused(body, "可退", "/api/sale/refund");
            // The last one left, named once by row id and once by barcode, is one refund, not two.
            Refused(new JObject { ["orderNo"] = no, ["items"] = new JArray(new JObject { ["barcode"] = "6900000000404", ["qty"] = 1, ["itemId"] = line["itemId"] },
                new JObject { ["barcode"] = "6900000000404", ["qty"] = 1 }) }, "可退", "/api/sale/refund");
        }

        [Fact]
        public void OrderlessRefund_ToBalance_RestocksAndCreditsMember()
        {
            // The amount refunded is the 12 given in the body, not price × qty (16). The 2 goods
            // are added to stock 0.
            AddGoods("6900000000505", 8, 0);
            Register("13800000505", 0);
            JObject r = (JObject)_core.Post("/api/sale/refund/orderless", new JObject
            {
                ["items"] = new JArray(new JObject { ["barcode"] = "6900000000505", ["qty"] = 2 }),
                ["amount"] = 12, ["payMethod"] = "余额", ["memberPhone"] = "13800000505", ["reason"] = "顾客退货"
            });
            Assert.Equal(12, (double)r["balanceRefunded"]);
            Assert.Equal(2, Stock("6900000000505"));
            Assert.Equal(12, Balance("13800000505"));
        }

        [Fact]
        public void Member_RegisterRechargeWithBonus_EarnPoints_AdjustAndExchange()
        {
            _core.Post("/api/member/points-switch", new JObject { ["enabled"] = true });
            // Recharging 100 gives 20 bonus.
            _core.Post("/api/member/rules", new JObject { ["ruleType"] = "recharge_bonus", ["param1"] = "100", ["param2"] = "20" });
            // 1 point per 1 paid.
            _core.Post("/api/member/rules", new JObject { ["ruleType"] = "points_rate", ["param1"] = "1", ["param2"] = "1" });
            AddGoods("6900000000606", 10, 5);
            // The goods can be exchanged for 25 points.
            _core.Post("/api/member/rules", new JObject { ["ruleType"] = "points_exchange", ["param1"] = "6900000000606", ["param2"] = "25" });
            _core.Post("/api/member", new JObject { ["phone"] = "13800000606", ["name"] = "张三", ["category"] = "", ["createSource"] = "前台", ["syncRecharge"] = false });

            JObject m = (JObject)_core.Post("/api/member/recharge", new JObject { ["phone"] = "13800000606", ["amount"] = 100, ["payMethod"] = "现金" });
            // 100 + 20 bonus = 120.
            Assert.Equal(120, (double)m["balance"]);
            Assert.Equal(20, (double)m["bonus"]);

            Checkout(new JObject { ["payMethod"] = "现金", ["memberPhone"] = "13800000606" }, "6900000000606", 10, 2);
            // 2 × 10 = 20 paid → 20 points.
            Assert.Equal(20, (double)_core.Get("/api/member/13800000606")["points"]);
            _core.Post("/api/member/points/adjust", new JObject { ["phone"] = "13800000606", ["delta"] = 10, ["reason"] = "手工调整" });

            JObject ex = (JObject)_core.Post("/api/member/exchange", new JObject { ["phone"] = "13800000606", ["barcode"] = "6900000000606" });
            // 20 + 10 − 25 = 5 points. Stock 5 − 2 − 1 = 2.
            Assert.Equal(5, (double)ex["memberPoints"]);
            Assert.Equal(2, Stock("6900000000606"));
            // 5 points are short of 25.
            Refused(new JObject { ["phone"] = "13800000606", ["barcode"] = "6900000000606" }, "积分不足", "/api/member/exchange");
        }

        [Fact]
        public void Reports_OverviewExportAndShiftClose_SeeTheSale()
        {
            AddGoods("6900000000707", 7, 10);
            // Baseline, as other tests in this class add sales to the same day.
            double before = (double)_core.Get("/api/report/overview")["payable"];
            Checkout(new JObject { ["payMethod"] = "现金" }, "6900000000707", 7, 2);
            Assert.Equal(before + 14, (double)_core.Get("/api/report/overview")["payable"], 2);
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            string csv = (string)_core.Get("/api/report/export?type=sales&from=" + today + "&to=" + today)["csv"];
            Assert.Contains("6900000000707", csv);

            // sinceLast=1 counts only sales since the last shift close.
            Assert.True((long)_core.Get("/api/report/shift?date=" + today + "&sinceLast=1")["saleCount"] > 0);
            _core.Post("/api/device/print-config", new JObject { ["printer_name"] = "RECEIPT" });
            // The closing slip needs the printer set first. After the close, the count restarts at
            // 0 and sinceTime marks the close.
            _core.Post("/api/pos/shift/close", new JObject { ["date"] = today, ["summary"] = "" });
            WaitPrinted(1, "销售单数");
            JObject shift = (JObject)_core.Get("/api/report/shift?date=" + today + "&sinceLast=1");
            Assert.Equal(0, (long)shift["saleCount"]);
            Assert.NotNull(shift["sinceTime"]);
        }

        [Fact]
        public void EReceipt_RebuiltForOrder_ComesBackAsPng()
        {
            AddGoods("6900000000808", 3, 10);
            string no = (string)Checkout(new JObject { ["payMethod"] = "现金" }, "6900000000808", 3, 1)["orderNo"];
            _core.Post("/api/sale/e-receipt/build", new JObject { ["orderNo"] = no, ["force"] = true });
            JObject meta = (JObject)_core.Get("/api/sale/e-receipt?orderNo=" + no + "&image=1");
            Assert.True((bool)meta["hasImage"]);
            byte[] png = Convert.FromBase64String((string)meta["imageBase64"]);
            // The first four bytes of every PNG file.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4).ToArray());
        }

        [Fact]
        public void RetailProductReport_QueriedAsReportPageAsksIt_KeepsToTheDateRange()
        {
            AddGoods("6900000000909", 4, 10);
            Checkout(new JObject { ["payMethod"] = "现金" }, "6900000000909", 4, 1);
            // The sale is dated today, and the range below is in 2020, so the report must come
            // back empty.
            using (ReportPageImpl page = new ReportPageImpl(_core.Host, _core.Api, _core.Session))
            {
                // ReportDefs, Key, Url, _from, _to and BuildQuery are reached by reflection.
                // Renaming them breaks this test only at run time.
                object def = typeof(ReportPageImpl).Assembly.GetType("Telvoro.Pos.App.Forms.ReportDefs").GetMethod("All").Invoke(null, null);
                object retail = ((System.Collections.IEnumerable)def).Cast<object>().Single(d => (string)d.GetType().GetField("Key").GetValue(d) == "retail-product");
                BindingFlags nonPublic = BindingFlags.Instance | BindingFlags.NonPublic;
                ((DateTimePicker)typeof(ReportPageImpl).GetField("_from", nonPublic).GetValue(page)).Value = new DateTime(2020, 1, 1);
                ((DateTimePicker)typeof(ReportPageImpl).GetField("_to", nonPublic).GetValue(page)).Value = new DateTime(2020, 1, 2);
                string query = (string)typeof(ReportPageImpl).GetMethod("BuildQuery", nonPublic).Invoke(page, new[] { retail });
                Assert.Empty(_core.Get((string)retail.GetType().GetField("Url").GetValue(retail) + query));
            }
        }

        // ---- helpers ----

        private void AddGoods(string barcode, double price, double stock)
        {
            _core.Post("/api/goods", new JObject
            {
                ["barcode"] = barcode, ["name"] = "商品" + barcode.Substring(barcode.Length - 3), ["salePrice"] = price,
                ["costPrice"] = 1, ["stockQty"] = stock, ["unit"] = "个"
            });
        }

        private void Register(string phone, double recharge)
        {
            // The recharge is taken in cash and synced only when there is one.
            JObject body = new JObject { ["phone"] = phone, ["name"] = "会员", ["category"] = "", ["createSource"] = "后台", ["syncRecharge"] = recharge > 0 };
            if (recharge > 0) { body["rechargeAmount"] = recharge; body["payMethod"] = "现金"; }
            _core.Post("/api/member", body);
        }

        private static JObject Body(JObject head, string barcode, double price, double qty)
        {
            head["items"] = new JArray(new JObject { ["barcode"] = barcode, ["price"] = price, ["qty"] = qty });
            // No discount, so payable is price × qty.
            head["discount"] = 0;
            return head;
        }

        private JObject Checkout(JObject head, string barcode, double price, double qty)
        {
            return (JObject)_core.Post("/api/sale/checkout", Body(head, barcode, price, qty));
        }

        private void Refused(JObject body, string message, string path = "/api/sale/checkout")
        {
            var r = _core.Api.Post(path, body);
            Assert.False(r.Ok);
            Assert.Contains(message, r.Message);
        }

        private double Stock(string barcode) { return (double)_core.Get("/api/goods/" + barcode)["stockQty"]; }

        private double Balance(string phone) { return (double)_core.Get("/api/member/" + phone)["balance"]; }

        /// <summary>Waits (10 s at most) until the receipt printer got <paramref name="count"/> slips holding the text (a barcode stands for its goods name).</summary>
        private void WaitPrinted(int count, string text)
        {
            // AddGoods names goods "商品" plus the barcode's last three digits, and the slip shows
            // that name, not the barcode.
            string name = text.StartsWith("69") ? "商品" + text.Substring(text.Length - 3) : text;
            Encoding gbk = Encoding.GetEncoding("GBK");
            Stopwatch sw = Stopwatch.StartNew();
            int n = 0;
            while (sw.ElapsedMilliseconds < 10000)
            {
                // Printed is filled from the print thread, so it is read under its lock.
                lock (_core.Printed) n = _core.Printed.Count(p => p.Key == "RECEIPT" && gbk.GetString(p.Value).Contains(name));
                if (n >= count) break;
                Thread.Sleep(50);
            }
            // Exactly count: a slip beyond count also fails.
            Assert.Equal(count, n);
        }
    }
}
