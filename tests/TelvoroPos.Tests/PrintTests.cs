using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Http;
using Telvoro.Pos.Core.Ops;
using Telvoro.Pos.Core.Print;
using Xunit;

namespace TelvoroPos.Tests
{
    // The print hooks are static: these tests share the collection of the other tests that start
    // an AppHost (and so rewire the hooks), so that they never run at the same time.
    [Collection("UI")]
    public class PrintTests
    {
        /// <summary>
        /// Printer bytes are read back as GBK, the codec named to PrinterCodec.Encode below.
        /// </summary>
        private static readonly Encoding Gbk = Encoding.GetEncoding("GBK");

        /// <summary>
        /// Records each Send as a (printer name, bytes) pair in send order. The blocking collection
        /// lets a test wait, with a timeout, for jobs sent from the print queue's thread.
        /// </summary>
        private sealed class Capture : IPrinterChannel
        {
            private readonly string _name;
            private readonly BlockingCollection<KeyValuePair<string, byte[]>> _out;
            public Capture(string name, BlockingCollection<KeyValuePair<string, byte[]>> output) { _name = name; _out = output; }
            public void Send(byte[] data) { _out.Add(new KeyValuePair<string, byte[]>(_name, data)); }
        }

        private static JObject Sale()
        {
            return new JObject
            {
                ["orderNo"] = "T001", ["shopName"] = "星禾小店", ["payable"] = 18.0, ["total"] = 18.0, ["payMethod"] = "现金",
                ["items"] = new JArray(
                    new JObject { ["barcode"] = "D1", ["name"] = "奶茶", ["qty"] = 1, ["price"] = 12.0, ["subtotal"] = 12.0 },
                    new JObject { ["barcode"] = "F1", ["name"] = "米饭", ["qty"] = 2, ["price"] = 3.0, ["subtotal"] = 6.0 }),
            };
        }

        [Fact]
        public void CodecKeepsCommandBytesAndEncodesText()
        {
            // Text("单号") must come out as its GBK bytes plus "\n", while the drawer, barcode and
            // cut command bytes pass through unchanged.
            byte[] input = EscPos.Concat(EscPos.Drawer(), EscPos.Text("单号"), EscPos.Barcode128("A1"), EscPos.Cut());
            byte[] expected = EscPos.Concat(EscPos.Drawer(), Gbk.GetBytes("单号\n"), EscPos.Barcode128("A1"), EscPos.Cut());
            Assert.Equal(expected, PrinterCodec.Encode(input, "GBK"));
            // Code128 data opens with its code set, {B, counted in the length byte.
            Assert.Equal(new byte[] { 0x1D, 0x6B, 0x49, 4, 0x7B, 0x42, 0x41, 0x31 }, EscPos.Barcode128("A1"));
        }

        [Fact]
        public void TicketPreviewReadsReceiptBack()
        {
            // Round trip: the receipt bytes are parsed back into lines, so layout is checked
            // without a printer.
            List<TicketPreviewLine> lines = TicketPreview.Parse(EscPos.Receipt(Sale()));
            TicketPreviewLine shop = lines.First(l => l.Text == "星禾小店");
            Assert.True(shop.Size >= 1);
            // Only the shop name is enlarged and aligned 1. Detail lines such as the order number
            // stay at size 0 and align 0.
            Assert.Equal(1, shop.Align);
            Assert.Contains(lines, l => l.Text == "单号: T001" && l.Size == 0 && l.Align == 0);
            Assert.Contains(lines, l => l.IsFeed);
            // A receipt always ends with a cut, after at least one feed.
            Assert.True(lines.Last().IsCut);
        }

        [Fact]
        public void TsplLabelRoundTrip()
        {
            LabelFormat fmt = LabelFormat.Defaults()[0];
            // The quotes in the name must survive TSPL quoting and come back intact. A price of
            // 9.9 with unit "个" renders as "￥9.90/个".
            LabelPreviewModel m = LabelPreview.ParseTspl(LabelRender.TsplLabel(fmt, "苹果\"特\"", "6901234567892", 9.9, "个"));
            Assert.Equal(new[] { 40f, 30f, 2f }, new[] { m.WidthMm, m.HeightMm, m.GapMm });
            Assert.Equal(new[] { "苹果\"特\"", "￥9.90/个" }, m.Texts.Select(t => t.Text).ToArray());
            Assert.Equal(2, m.Texts.Last().Scale);
            Assert.Equal("6901234567892", m.Barcodes.Single().Data);
            // Barcode height is BarcodeHeight × 8 dots, e.g. 10 → 80.
            Assert.Equal(fmt.BarcodeHeight * 8, m.Barcodes.Single().HeightDots);
        }

        [Fact]
        public void CpclLabelRoundTrip()
        {
            LabelFormat fmt = LabelFormat.Defaults()[0];
            // A name with a space stays one text. Passing 0 here yields no "/unit" after the
            // price.
            LabelPreviewModel m = LabelPreview.ParseCpcl(LabelRender.CpclLabel(fmt, "红富士 苹果", "6901234567892", 9.9, 0));
            Assert.Equal(new[] { 40f, 30f }, new[] { m.WidthMm, m.HeightMm });
            Assert.Equal(new[] { "红富士 苹果", "￥9.90" }, m.Texts.Select(t => t.Text).ToArray());
            Assert.Equal(new[] { 1, 2 }, m.Texts.Select(t => t.ScaleY).ToArray());
            Assert.Equal("6901234567892", m.Barcodes.Single().Data);
        }

        [Fact]
        public void QueueRunsInOrderPastAFailingJob()
        {
            var done = new List<int>();
            var end = new ManualResetEventSlim();
            // Jobs run one at a time in enqueue order, and a job that throws must not stop later
            // ones. The event is the only sync point with the worker thread, so done is read only
            // after it is set.
            PrintQueue.Enqueue(() => done.Add(1));
            PrintQueue.Enqueue(() => { throw new IOException("打印机离线"); });
            PrintQueue.Enqueue(() => { done.Add(3); end.Set(); });
            Assert.True(end.Wait(5000));
            Assert.Equal(new[] { 1, 3 }, done);
        }

        [Fact]
        public void SaleReceiptDrawerAndLabelReachTheirPrinters()
        {
            var config = new Dictionary<string, string> { ["printer_name"] = "RECEIPT", ["printer_label"] = "LABEL" };
            var sent = new BlockingCollection<KeyValuePair<string, byte[]>>();
            // Missing config keys read as null. Every printer name maps to a Capture.
            PrintBootstrap.Assemble(new List<string>(), k => config.TryGetValue(k, out var v) ? v : null, b => null,
                name => new Capture(name, sent), null, () => "food");

            JObject receipt = Sale();
            receipt["clientPrint"] = true;
            receipt["clientOpenDrawer"] = true;
            // With both flags set, the slip and then the drawer pulse go out as two separate sends
            // to the receipt printer. They arrive through the queue, hence the 5 s waits.
            LocalPrint.AfterSale(receipt);
            Assert.True(sent.TryTake(out var slip, 5000));
            Assert.True(sent.TryTake(out var drawer, 5000));
            Assert.Equal("RECEIPT", slip.Key);
            Assert.Contains("单号: T001", Gbk.GetString(slip.Value));
            Assert.Equal("RECEIPT", drawer.Key);
            Assert.Equal(EscPos.Drawer(), drawer.Value);

            // Label printing sends before returning, so a zero-timeout take must succeed. The
            // returned size equals the bytes sent.
            int size = DeviceBridge.PrintLabelSink(new JObject { ["name"] = "苹果", ["barcode"] = "6901234567892", ["price"] = 9.9 }, "TSPL");
            Assert.True(sent.TryTake(out var label, 0));
            Assert.Equal("LABEL", label.Key);
            Assert.Equal(size, label.Value.Length);
            Assert.Equal("苹果", LabelPreview.ParseTspl(Gbk.GetString(label.Value)).Texts[0].Text);
        }

        [Fact]
        public void BlankReceiptPrinterFollowsSystemDefault_BlankLabelPrinterPrintsNothing()
        {
            var sent = new BlockingCollection<KeyValuePair<string, byte[]>>();
            PrintBootstrap.Assemble(new List<string>(), k => null, b => null, name => new Capture(name, sent), null, () => "food");
            // A blank receipt printer name goes to the channel for "" (the system's default queue).
            int size = DeviceBridge.TestPrintSink(Sale());
            // The test print is sent synchronously as well.
            Assert.True(sent.TryTake(out var slip, 0));
            Assert.Equal("", slip.Key);
            Assert.Equal(size, slip.Value.Length);
            // With no label printer configured, each copy counts as failed: 2 copies → failed 2,
            // size 0, nothing sent.
            JObject batch = DeviceBridge.PrintLabelBatchSink(new JArray(new JObject { ["name"] = "苹果", ["barcode"] = "1", ["copies"] = 2 }), null, "TSPL");
            Assert.Equal(0, (int)batch["size"]);
            Assert.Equal(2, (int)batch["failed"]);
            Assert.Empty(sent);
        }

        [Fact]
        public void CupStickersOnePerCupForItemsInScope()
        {
            // Stickers only for goods whose category is in the list, printed on the label printer,
            // one per item.
            var config = new Dictionary<string, string>
            {
                ["printer_label"] = "LABEL",
                ["cup_sticker"] = "{\"enabled\":\"1\",\"mode\":\"item\",\"out\":\"label\",\"categories\":[\"饮品\"]}",
            };
            var sent = new BlockingCollection<KeyValuePair<string, byte[]>>();
            PrintBootstrap.Assemble(new List<string>(), k => config.TryGetValue(k, out var v) ? v : null,
                b => b == "D1" ? "饮品" : "主食", name => new Capture(name, sent), null, () => "food");

            JObject receipt = Sale();
            // The drink (D1, 饮品) becomes 2 cups → 2 stickers. The rice (主食) is out of scope and
            // gives none, even with qty 2.
            receipt["items"][0]["qty"] = 2;
            CupStickerPrint.Dispatch(receipt);
            // Dispatch sends before returning, so the count can be read at once.
            Assert.Equal(2, sent.Count);
            foreach (var s in sent)
                Assert.Contains("奶茶", LabelPreview.ParseTspl(Gbk.GetString(s.Value)).Texts.Select(t => t.Text));
        }

        [Fact]
        public void KitchenSlipRoutedByCategoryOverTcp()
        {
            // Port 0 lets the OS pick a free port, so runs do not clash.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                string printers = new JArray(new JObject { ["name"] = "水吧", ["ip"] = "127.0.0.1", ["port"] = port, ["categories"] = new JArray("饮品") }).ToString();
                // No channel factory is given: kitchen slips go over TCP to the ip/port in the
                // kitchen_printers config.
                PrintBootstrap.Assemble(new List<string>(), k => k == "kitchen_printers" ? printers : null,
                    b => b == "D1" ? "饮品" : "主食", null, null, () => "food");

                KitchenPrint.Dispatch(Sale());
                using (TcpClient client = listener.AcceptTcpClient())
                using (var ms = new MemoryStream())
                {
                    // CopyTo reads until the sender closes the connection. The timeout keeps a
                    // sender that never closes from hanging the test.
                    client.ReceiveTimeout = 5000;
                    client.GetStream().CopyTo(ms);
                    string slip = Gbk.GetString(ms.ToArray());
                    // The slip names its printer and lists only the lines routed there: the drink,
                    // not the rice.
                    Assert.Contains("水吧", slip);
                    Assert.Contains("奶茶 x1", slip);
                    Assert.DoesNotContain("米饭", slip);
                }
            }
            finally { listener.Stop(); }
        }
    }
}
