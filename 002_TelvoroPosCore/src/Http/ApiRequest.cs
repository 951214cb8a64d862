/*
 * Holds one parsed API call and gives handlers typed readers over it. The constructor replaces a
 * missing query, body or header map with an empty one, so every reader can look up keys without
 * null checks. It copies headers into a case-insensitive map. Path parameters start empty and are
 * filled afterwards through the mutable PathParams map; PathParam unescapes them on read. The body
 * readers coerce between JSON types (numbers to text, numeric strings to numbers, 1/0 to booleans)
 * and fall back to the caller's default where no coercion fits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 已解析的接口请求：方法、路径、查询参数、JSON 请求体、token、来源 IP、请求头与路径参数。
    /// 请求体读取器按前端的送法互转类型（数字当字符串、数字字符串当数字、1/0 当布尔）。
    /// </summary>
    public sealed class ApiRequest
    {
        private readonly IDictionary<string, string> _query;

        public ApiRequest(string method, string path, IDictionary<string, string> query, JObject body,
            string token, string remoteIp, IDictionary<string, string> headers)
        {
            Method = method;
            Path = path;
            // The caller's query map is kept as given, not copied, so whether QueryParam is
            // case-sensitive follows that map's comparer.
            _query = query ?? new Dictionary<string, string>();
            Body = body ?? new JObject();
            Token = token;
            RemoteIp = remoteIp;
            // 请求头名不区分大小写
            Headers = headers == null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(headers, StringComparer.OrdinalIgnoreCase);
            PathParams = new Dictionary<string, string>();
        }

        /// <summary>HTTP 方法（大写）。</summary>
        public string Method { get; private set; }

        /// <summary>请求路径。</summary>
        public string Path { get; private set; }

        /// <summary>JSON 请求体（不为 null）。</summary>
        public JObject Body { get; private set; }

        /// <summary>x-auth-token 请求头。</summary>
        public string Token { get; private set; }

        /// <summary>来源 IP。</summary>
        public string RemoteIp { get; private set; }

        /// <summary>请求头（名不区分大小写）。</summary>
        public IDictionary<string, string> Headers { get; private set; }

        /// <summary>路由匹配出的路径参数（原样，读取时解码）。</summary>
        public IDictionary<string, string> PathParams { get; private set; }

        /// <summary>查询参数；缺省为 null。</summary>
        public string QueryParam(string name)
        {
            string v;
            return _query.TryGetValue(name, out v) ? v : null;
        }

        /// <summary>路径参数（URL 解码）；缺省为 null。</summary>
        public string PathParam(string name)
        {
            string v;
            // A stored null counts as missing. Otherwise the still-escaped segment is decoded, so
            // a captured "a%20b" is returned as "a b".
            return PathParams.TryGetValue(name, out v) && v != null ? Uri.UnescapeDataString(v) : null;
        }

        /// <summary>请求头（不区分大小写）；缺省为 null。</summary>
        public string Header(string name)
        {
            string v;
            return Headers.TryGetValue(name, out v) ? v : null;
        }

        /// <summary>请求体字符串；缺或为 JSON null 返回 null，数字 / 布尔转成文本。</summary>
        public string BodyString(string key)
        {
            JToken t = Body[key];
            // A missing key, JSON null and undefined all map to null, so the two-argument
            // BodyString substitutes its default in each of these cases.
            if (t == null || t.Type == JTokenType.Null || t.Type == JTokenType.Undefined)
            {
                return null;
            }
            switch (t.Type)
            {
                case JTokenType.String:
                    return (string)t;
                case JTokenType.Boolean:
                    return (bool)t ? "true" : "false";
                case JTokenType.Integer:
                case JTokenType.Float:
                    // Numbers are formatted with the invariant culture so the decimal separator is
                    // always a point; a JSON 12.5 yields "12.5".
                    return Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture);
                case JTokenType.Object:
                case JTokenType.Array:
                    // Nested objects and arrays come back as compact JSON text rather than
                    // failing.
                    return t.ToString(Formatting.None);
                default:
                    return t.ToString();
            }
        }

        /// <summary>请求体字符串；缺省返回 def。</summary>
        public string BodyString(string key, string def)
        {
            string v = BodyString(key);
            return v ?? def;
        }

        /// <summary>请求体数值：接受数字、数字字符串与布尔；缺、空或非数字返回 def。</summary>
        public double BodyDouble(string key, double def)
        {
            JToken t = Body[key];
            // Only a missing key returns early here; a JSON null falls to the default branch below
            // and also yields def.
            if (t == null)
            {
                return def;
            }
            switch (t.Type)
            {
                case JTokenType.Integer:
                case JTokenType.Float:
                    return (double)t;
                case JTokenType.Boolean:
                    return (bool)t ? 1 : 0;
                case JTokenType.String:
                    double d;
                    // The text is trimmed and parsed with exponents allowed, so " 3.5 " gives 3.5
                    // and "1e3" gives 1000. An empty or non-numeric string gives def.
                    return double.TryParse(((string)t).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
                default:
                    return def;
            }
        }

        /// <summary>请求体布尔：接受 true/false、1/0 与 "1"/"0"/"true"/"false"；其它返回 def。</summary>
        public bool BodyBool(string key, bool def)
        {
            JToken t = Body[key];
            if (t == null)
            {
                return def;
            }
            switch (t.Type)
            {
                case JTokenType.Boolean:
                    return (bool)t;
                case JTokenType.Integer:
                case JTokenType.Float:
                    // Any non-zero number is true, so 2 and 0.5 are true, while 0 and 0.0 are
                    // false.
                    return (double)t != 0;
                case JTokenType.String:
                    // The string is trimmed, and the words are matched case-insensitively: " TRUE
                    // " is true, while "yes" or "2" matches neither branch and returns def.
                    string s = ((string)t).Trim();
                    if (s == "1" || "true".Equals(s, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (s == "0" || "false".Equals(s, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    return def;
                default:
                    return def;
            }
        }
    }
}
