/*
 * Sends a product image to an HTTP recognition service and turns the JSON reply into candidates
 * sorted by score. Recognize builds the URL with Join and posts {"image":...} through Request. It
 * then hands the raw reply text to ParseCandidates. Probe reuses Join and Request with a GET and
 * turns any exception into a message string. Request blocks, and it returns the body even for HTTP
 * error statuses, so an error page reaches ParseCandidates. ParseCandidates yields an empty list
 * rather than throwing when the text is not JSON or holds no array. Each candidate field is taken
 * from the first of several alternative JSON keys that has a usable value.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Ai
{
    /// <summary>
    /// AI 商品识别服务的 HTTP 客户端：POST 图片到识别端点，解析推荐候选；
    /// 服务不可用时由调用方回退到手选。
    /// </summary>
    public static class AiClient
    {
        /// <summary>默认超时（毫秒）。</summary>
        public const int DefaultTimeoutMs = 5000;

        /// <summary>
        /// 发图 + 解析：请求体 <c>{"image":"..."}</c>，path 为空时用 /recognize；
        /// 返回按分值降序的候选。失败抛异常。
        /// </summary>
        public static System.Collections.Generic.List<Candidate> Recognize(
            string baseUrl, string path, string key, string image, int timeoutMs)
        {
            string url = Join(baseUrl, path, "/recognize");
            JObject body = new JObject();
            // A null image is sent as an empty string, so the body always carries an "image" key.
            body["image"] = image ?? "";
            // Formatting.None keeps the JSON compact. Request throws on an empty or non-http(s)
            // URL or on a connection failure, and Recognize lets that exception reach the caller.
            string resp = Request("POST", url, key, body.ToString(Newtonsoft.Json.Formatting.None), timeoutMs);
            return ParseCandidates(resp);
        }

        /// <summary>探活：GET baseUrl + path，有任意响应即返回 null；不可达返回原因串。</summary>
        public static string Probe(string baseUrl, string path, string key, int timeoutMs)
        {
            // A blank address is reported here, before Join and Request run, so the caller gets a
            // readable reason instead of an exception.
            if (string.IsNullOrEmpty(baseUrl) || baseUrl.Trim().Length == 0)
            {
                return "服务地址为空";
            }
            try
            {
                // The empty fallback means that, with no path, the probe GETs the trimmed base
                // address itself.
                string url = Join(baseUrl, path, "");
                // The body is discarded. Request reads error responses too, so a 404 or 500 still
                // counts as reachable, and only a failure to get any response is reported.
                Request("GET", url, key, null, timeoutMs);
                return null;
            }
            catch (Exception ex)
            {
                // This includes the messages Request builds for a bad address or a failed
                // connection.
                return ex.Message;
            }
        }

        /// <summary>
        /// 解析识别响应，兼容多种形状：
        ///   1) 顶层直接是数组；
        ///   2) 对象里 items/data/results/result/list/candidates 下的数组（可嵌套）。
        /// 每条映射为 {name,barcode,price,score}，缺字段回落空串/0；按分值降序。
        /// </summary>
        public static System.Collections.Generic.List<Candidate> ParseCandidates(string json)
        {
            System.Collections.Generic.List<Candidate> list = new System.Collections.Generic.List<Candidate>();
            // Both the empty-text case and the parse failure below return an empty list. An error
            // page that is not JSON therefore reads as "no candidates", not as an exception.
            if (string.IsNullOrEmpty(json))
            {
                return list;
            }
            JToken root;
            try
            {
                root = JToken.Parse(json);
            }
            catch (Exception)
            {
                return list;
            }
            JArray arr = FindArray(root);
            if (arr == null)
            {
                return list;
            }
            foreach (JToken t in arr)
            {
                JObject o = t as JObject;
                // Array elements that are not objects, such as bare strings or numbers, are
                // ignored.
                if (o == null) continue;
                // The keys are tried left to right, and the first non-blank value wins, trimmed.
                // If none has one, the result is "".
                string name = PickStr(o, "name", "nameCn", "label", "title", "productName", "goodsName");
                string code = PickStr(o, "code", "barcode", "plu", "sku", "goodsCode", "barcodeNo");
                double price = PickNum(o, "price", "salePrice", "unitPrice", "sellPrice");
                double score = PickNum(o, "score", "confidence", "prob", "probability", "similarity");
                // For example, a confidence of 87 becomes 0.87. A value of exactly 1.0 is left as
                // is.
                if (score > 1.0) score = score / 100.0;   // 大于 1 视为百分制，折算到 0..1
                // An entry that has only a price or score but no name and no code is dropped.
                if (name.Length == 0 && code.Length == 0) continue;   // 名称与条码都空的跳过
                Candidate c = new Candidate();
                c.Name = name;
                c.Barcode = code;
                c.Price = price;
                c.Score = score;
                list.Add(c);
            }
            // The comparison runs b against a, so the highest score comes first. List.Sort is not
            // stable, so entries with equal scores have no guaranteed order.
            list.Sort(delegate(Candidate a, Candidate b) { return b.Score.CompareTo(a.Score); });
            return list;
        }

        private static string Join(string baseUrl, string path, string fallback)
        {
            string b = (baseUrl == null ? "" : baseUrl.Trim()).TrimEnd('/');
            string p = (path == null ? "" : path.Trim());
            if (p.Length == 0) p = fallback;
            if (p.Length > 0 && !p.StartsWith("/", StringComparison.Ordinal)) p = "/" + p;
            return b + p;
        }

        /// <summary>
        /// 阻塞调用：失败照抛异常，由调用方处理。有 HTTP 错误响应时照样读出响应体。
        /// </summary>
        private static string Request(string method, string url, string key, string body, int timeoutMs)
        {
            if (string.IsNullOrEmpty(url))
            {
                throw new InvalidOperationException("AI 服务地址为空（请在「系统设置→AI 识别」配置）");
            }
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("AI 服务地址须以 http:// 或 https:// 开头");
            }
            // A zero or negative timeout becomes 5000 ms. That one value bounds both getting the
            // response and reading or writing the streams.
            int timeout = timeoutMs > 0 ? timeoutMs : DefaultTimeoutMs;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = timeout;
            req.ReadWriteTimeout = timeout;
            // Without the Expect: 100-continue handshake, the POST body is sent at once instead of
            // waiting for the server's interim reply.
            req.ServicePoint.Expect100Continue = false;
            if (!string.IsNullOrEmpty(key))
            {
                req.Headers["X-Api-Key"] = key;
            }
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json; charset=utf-8";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream())
                {
                    s.Write(data, 0, data.Length);
                }
            }
            WebResponse resp;
            try
            {
                resp = req.GetResponse();
            }
            catch (WebException we)
            {
                // A WebException without a response means DNS, refusal or timeout. Those are
                // wrapped. With a response, such as a 4xx or 5xx, the error body is read like a
                // normal reply.
                if (we.Response == null)
                {
                    throw new InvalidOperationException("AI 服务连接失败：" + we.Message);
                }
                resp = we.Response;
            }
            // Both the response and the reader are disposed once the body has been read as UTF-8
            // text.
            using (resp)
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>在顶层 / {items,data,results,result,list,candidates} 里找候选数组。</summary>
        private static JArray FindArray(JToken t)
        {
            // Searches depth first. A top-level array is returned directly. For an object, each
            // listed key is checked in order, and a nested object is searched again with the same
            // keys, so {"data":{"items":[...]}} finds the items array. The first array found wins,
            // and null means none.
            JArray arr = t as JArray;
            if (arr != null) return arr;
            JObject o = t as JObject;
            if (o != null)
            {
                string[] keys = { "items", "data", "results", "result", "list", "candidates" };
                for (int i = 0; i < keys.Length; i++)
                {
                    JToken v = o[keys[i]];
                    if (v is JArray) return (JArray)v;
                    JObject so = v as JObject;
                    if (so != null)
                    {
                        JArray sub = FindArray(so);
                        if (sub != null) return sub;
                    }
                }
            }
            return null;
        }

        private static string PickStr(JObject o, params string[] keys)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                JToken v = o[keys[i]];
                if (v != null && v.Type != JTokenType.Null)
                {
                    try
                    {
                        // A token that cannot be read as a string throws. The exception is
                        // swallowed and the next key is tried.
                        string s = v.Value<string>();
                        if (!string.IsNullOrEmpty(s) && s.Trim().Length > 0)
                        {
                            return s.Trim();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return "";
        }

        private static double PickNum(JObject o, params string[] keys)
        {
            for (int i = 0; i < keys.Length; i++)
            {
                JToken v = o[keys[i]];
                if (v != null && v.Type != JTokenType.Null)
                {
                    try
                    {
                        // The first present, non-null key that converts to double is returned. A
                        // failed conversion falls through to the next key, and if no key works the
                        // value is 0.
                        return v.Value<double>();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return 0;
        }

        /// <summary>识别候选。</summary>
        public sealed class Candidate
        {
            public string Name { get; set; }

            public string Barcode { get; set; }

            public double Price { get; set; }

            /// <summary>
            /// After the scaling in ParseCandidates, source values up to 100 land in 0..1. This
            /// value is the sort key for the candidate list.
            /// </summary>
            public double Score { get; set; }
        }
    }
}
