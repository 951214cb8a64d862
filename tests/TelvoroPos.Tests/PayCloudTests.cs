using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.EReceipt;
using Telvoro.Pos.Core.Http;
using Telvoro.Pos.Core.Pay;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>
    /// Payments (Lakala), the cloud relay and the e-receipt upload, against the python stand-ins under stubs/
    /// started on 127.0.0.1 (port 0, the stand-in prints its port).
    /// </summary>
    public class PayCloudTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "tvpos-paycloud-" + Guid.NewGuid().ToString("N"));
        private AppHost _host;
        private ApiClient _api;
        private CoreHost.StandIn _stub;

        public void Dispose()
        {
            if (_host != null) _host.Dispose();
            if (_stub != null) _stub.Dispose();
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        [Fact]
        public void DetectPayCodeChannel_PayCodesOnly_NeverGoodsBarcodes()
        {
            Assert.Equal("WECHAT", LakalaClient.DetectPayCodeChannel("134567890123456789"));
            Assert.Equal("ALIPAY", LakalaClient.DetectPayCodeChannel("2812345678901234"));
            Assert.Equal("UNIONPAY", LakalaClient.DetectPayCodeChannel("6212345678901234567"));
            foreach (string goods in new[] { "6901234567892", "69012345", "16901234567890", "200012300123400056", "ABC1234567890123456" })
                Assert.Null(LakalaClient.DetectPayCodeChannel(goods));
        }

        [Fact]
        public void RelaySignature_Accepted_TamperedAndStaleRefused()
        {
            string[] sig = RelayInternalAuth.SignNow("POST", "/api/system/store-profile", "{\"storeName\":\"A\"}");
            Assert.True(RelayInternalAuth.Verify("POST", "/api/system/store-profile", sig[0], sig[1], "{\"storeName\":\"A\"}"));
            Assert.False(RelayInternalAuth.Verify("POST", "/api/system/store-profile", sig[0], sig[1], "{\"storeName\":\"B\"}"));
            Assert.False(RelayInternalAuth.Verify("POST", "/api/merchant-info", sig[0], sig[1], "{\"storeName\":\"A\"}"));
            string old = DateTimeOffset.UtcNow.AddMinutes(-10).ToUnixTimeSeconds().ToString();
            Assert.False(RelayInternalAuth.Verify("GET", "/api/merchant-info", old,
                RelayInternalAuth.Sign("GET", "/api/merchant-info", old, ""), ""));
        }

        [Fact]
        public void Relay_RegistersTill_AndForwardsCloudRequestToLocalApi()
        {
            _stub = new CoreHost.StandIn("relay", "relay_server.py");
            StartHost(true);
            _host.SaveLocalConfig("cloud_relay_host", "127.0.0.1");
            _host.SaveLocalConfig("cloud_relay_port", new Uri(_stub.Url).Port.ToString());
            _host.SaveLocalConfig("cloud_enabled", "1");
            string mc = _host.MachineCode;
            Assert.True(Wait(() => Http("GET", _stub.Url + "/relay/tills").Item2.Contains(mc), 15000), "till registered");

            // merchant-info takes the relay signature instead of a token; admin paths are not relayed.
            Tuple<int, string> info = Http("GET", _stub.Url + "/till/" + mc + "/api/merchant-info");
            Assert.Equal(200, info.Item1);
            Assert.Equal(mc, (string)JObject.Parse(info.Item2)["data"]["customerId"]);
            Assert.Equal(403, Http("GET", _stub.Url + "/till/" + mc + "/api/settings/config").Item1);
        }

        [Fact]
        public void EReceipt_DryRunSendsNothing_UploadReachesStandInWithMatchingSha()
        {
            string store = Path.Combine(_dir, "wx-store");
            _stub = new CoreHost.StandIn("ereceipt-upload", "ereceipt_upload.py", "--dir \"" + store + "\"");
            StartHost(false);
            foreach (var kv in new[] { "ereceipt_mchid=1900000001", "ereceipt_serial_no=SERIAL1", "ereceipt_public_key_id=PUB_KEY_ID_1" })
                _host.SaveLocalConfig(kv.Split('=')[0], kv.Split('=')[1]);
            _host.SaveLocalConfig("ereceipt_private_key", TestKeyPem());
            _host.SaveLocalConfig("ereceipt_api_base", _stub.Url);
            string orderNo = Sell("现金", null);
            JObject body = new JObject { ["orderNo"] = orderNo, ["transactionId"] = "4200000001", ["openid"] = "oUser1" };

            JObject dry = (JObject)_api.Post("/api/sale/e-receipt/upload", body).Data;
            Assert.True((bool)dry["ok"], (string)dry["message"]);
            Assert.True((bool)dry["dryRun"]);
            Assert.False(Directory.Exists(store) && Directory.GetFiles(store).Length > 0);

            _host.SaveLocalConfig("ereceipt_upload_enable", "1");
            JObject sent = (JObject)_api.Post("/api/sale/e-receipt/upload", body).Data;
            Assert.True((bool)sent["ok"], (string)sent["message"]);
            Assert.False((bool)sent["dryRun"]);
            JObject meta = (JObject)_api.Get("/api/sale/e-receipt?image=0&orderNo=" + orderNo).Data;
            Assert.Equal("已上传", (string)meta["wxStatus"]);
            string kept = Assert.Single(Directory.GetFiles(store));
            Assert.Equal((string)meta["sha256"], EReceiptService.Sha256Hex(File.ReadAllBytes(kept)));
        }

        [Fact]
        public void LakalaPayment_StaysUnpaid_UntilTestMarksItPaid()
        {
            StartPayHost();
            JObject pay = (JObject)_api.Post("/api/pay/lakala/authcode",
                new JObject { ["amount"] = 19.99, ["authCode"] = "134567890123456789", ["goodsName"] = "POS收银" }).Data;
            string orderId = (string)pay["orderId"];
            Assert.NotEqual("SUCCESS", (string)pay["status"]);
            Assert.Equal("DEAL", Query(orderId));

            Assert.Equal(200, Http("POST", _stub.Url + "/_control/mark-paid", "{\"orderId\":\"" + orderId + "\"}").Item1);
            Assert.Equal("SUCCESS", Query(orderId));
        }

        [Fact]
        public void Refund_GatewayRefuses_RollsBackStock_ThenGoesThroughOncePaid()
        {
            StartPayHost();
            string orderId = (string)_api.Post("/api/pay/lakala/authcode",
                new JObject { ["amount"] = 5.0, ["authCode"] = "134567890123456789" }).Data["orderId"];
            string orderNo = Sell("拉卡拉", orderId);
            JObject refund = new JObject { ["orderNo"] = orderNo, ["items"] = new JArray { new JObject { ["barcode"] = "6900000000017", ["qty"] = 1 } } };

            ApiResult refused = _api.Post("/api/sale/refund", refund);
            Assert.False(refused.Ok);
            Assert.Contains("拉卡拉原路退回失败", refused.Message);
            Assert.Equal(8.0, (double)_api.Get("/api/goods/6900000000017").Data["stockQty"]);

            Http("POST", _stub.Url + "/_control/mark-paid", "{\"orderId\":\"" + orderId + "\"}");
            Assert.True(_api.Post("/api/sale/refund", refund).Ok);
            Assert.Equal(9.0, (double)_api.Get("/api/goods/6900000000017").Data["stockQty"]);
        }

        // ---- helpers ----

        private void StartHost(bool cloud)
        {
            _host = AppHost.Start(new AppHostOptions
            {
                DataDir = _dir, Port = CoreHost.FreePort(), CloudEnabled = cloud, DevicePartsProbe = () => "pay-cloud-test"
            });
            _api = new ApiClient(_host.BaseUrl, _host.MachineCode) { Token = _host.ServiceToken };
            ApiResult r = _api.Post("/api/auth/login", new JObject { ["username"] = "admin", ["password"] = "123456" });
            Assert.True(r.Ok, r.Message);
            _api.Token = (string)r.Data["token"];
        }

        private void StartPayHost()
        {
            _stub = new CoreHost.StandIn("pay-gateway", "pay_gateway.py");
            StartHost(false);
            _host.SaveLocalConfig("lk_url", _stub.Url);
            _host.SaveLocalConfig("lk_mch_no", "822000000000001");
            _host.SaveLocalConfig("lk_term_no", "T0000001");
            _host.SaveLocalConfig("lk_app_id", "OP00000001");
            _host.SaveLocalConfig("lk_serial_no", "SERIAL1");
            _host.SaveLocalConfig("lk_private_key", TestKeyPem());
        }

        private string Query(string orderId)
        {
            ApiResult q = _api.Post("/api/pay/lakala/query", new JObject { ["orderId"] = orderId });
            Assert.True(q.Ok, q.Message);
            return (string)q.Data["status"];
        }

        /// <summary>One goods item (stock 10), two sold for 5.00; returns the order number.</summary>
        private string Sell(string payMethod, string lkOrderId)
        {
            ApiResult g = _api.Post("/api/goods", new JObject
            {
                ["barcode"] = "6900000000017", ["name"] = "矿泉水", ["salePrice"] = 2.5, ["costPrice"] = 1, ["stockQty"] = 10, ["unit"] = "瓶"
            });
            Assert.True(g.Ok, g.Message);
            JObject body = new JObject
            {
                ["items"] = new JArray { new JObject { ["barcode"] = "6900000000017", ["price"] = 2.5, ["qty"] = 2 } },
                ["payMethod"] = payMethod
            };
            if (lkOrderId != null) body["lkOrderId"] = lkOrderId;
            ApiResult r = _api.Post("/api/sale/checkout", body);
            Assert.True(r.Ok, r.Message);
            return (string)r.Data["orderNo"];
        }

        /// <summary>A throwaway RSA key made for this run only, PKCS#8 PEM, to sign requests to the payment stand-ins.</summary>
        private static string TestKeyPem()
        {
            RSAParameters p;
            using (var rsa = new RSACryptoServiceProvider(1024)) p = rsa.ExportParameters(true);
            byte[] key = Seq(Int(new byte[] { 0 }), Int(p.Modulus), Int(p.Exponent), Int(p.D), Int(p.P), Int(p.Q), Int(p.DP), Int(p.DQ), Int(p.InverseQ));
            byte[] alg = Seq(new byte[] { 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01 }, new byte[] { 0x05, 0x00 });
            byte[] info = Seq(Int(new byte[] { 0 }), alg, Tlv(0x04, key));
            return "-----BEGIN PRIVATE KEY-----\n" + Convert.ToBase64String(info, Base64FormattingOptions.InsertLineBreaks) + "\n-----END PRIVATE KEY-----";
        }

        private static byte[] Int(byte[] v) { return Tlv(0x02, v[0] >= 0x80 ? new byte[] { 0 }.Concat(v).ToArray() : v); }

        private static byte[] Seq(params byte[][] parts) { return Tlv(0x30, parts.SelectMany(x => x).ToArray()); }

        private static byte[] Tlv(byte tag, byte[] v)
        {
            byte[] len = v.Length < 0x80 ? new[] { (byte)v.Length }
                : v.Length < 0x100 ? new byte[] { 0x81, (byte)v.Length } : new byte[] { 0x82, (byte)(v.Length >> 8), (byte)v.Length };
            return new[] { tag }.Concat(len).Concat(v).ToArray();
        }

        private static Tuple<int, string> Http(string method, string url, string body = null)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 40000;
            req.Proxy = null;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json";
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException we) when (we.Response != null) { resp = (HttpWebResponse)we.Response; }
            using (resp)
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return Tuple.Create((int)resp.StatusCode, sr.ReadToEnd());
        }

        private static bool Wait(Func<bool> cond, int ms)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms)
            {
                if (cond()) return true;
                Thread.Sleep(200);
            }
            return false;
        }
    }
}
