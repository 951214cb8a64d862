/*
 * Checks for a client upgrade in two steps. Fetch downloads one channel's version.json, with one
 * retry, and returns null on any failure. Choose then compares the prod and test results with the
 * local version code and builds a ManifestInfo. Fetch stamps each JSON object with its baseUrl,
 * which AbsoluteUrl later reads to turn a relative exeUrl into a full download address.
 */
using System;
using System.IO;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Upgrade
{
    /// <summary>一次检查的结果。Checked=false 表示「没法确认」（服务器不可达等），与「已是最新」严格区分。</summary>
    public sealed class ManifestInfo
    {
        /// <summary>
        /// Checked true with NeedUpdate false means up to date. Checked false means neither channel
        /// could be fetched.
        /// </summary>
        public bool Checked;                 // 本次是否成功取到 manifest
        public bool NeedUpdate;              // 远端版本高于本机
        public bool Force;                   // 本机 vc 不高于 force → 必须升
        public string Channel = "";          // 实际采纳的 channel（prod | test），用于下载路径
        public string LatestName = "";       // 版本名称
        public string Changelog = "";
        public string DownloadUrl = "";      // 已含主机
    }

    /// <summary>
    /// manifest 拉取 + JSON 解析，channel 分 win-prod / win-test 两棵子树。
    /// 服务器不可达取 null（静默），绝不抛异常给调用方。
    /// </summary>
    public static class UpgradeManifest
    {
        /// <summary>serverUrl = 服务器地址；拉取 {serverUrl}/upgrade/win-{channel}/version.json。</summary>
        public static JObject Fetch(string serverUrl, string channel)
        {
            string baseUrl = (serverUrl ?? "").Trim();
            while (baseUrl.EndsWith("/")) baseUrl = baseUrl.Substring(0, baseUrl.Length - 1);
            if (baseUrl.Length == 0) return null;                       // 没有可拉的主机

            string url = baseUrl + "/upgrade/win-" + channel + "/version.json";
            // The two attempts run back to back with no pause, each limited by the 8000 ms
            // timeouts below.
            for (int attempt = 1; attempt <= 2; attempt++)              // 失败重试 1 次
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Timeout = 8000;
                    req.ReadWriteTimeout = 8000;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                    {
                        // A non-success status (GetResponse throws) or invalid JSON ends up in the
                        // catch, the same as no network.
                        var j = JObject.Parse(sr.ReadToEnd());
                        j["baseUrl"] = baseUrl;   // 供拼接相对 exeUrl
                        return j;
                    }
                }
                catch (Exception) { if (attempt == 2) return null; }    // 静默：没网不拖死启动
            }
            return null;
        }

        /// <summary>
        /// 在 prod 与 test 两条候选中选取：prod 的 versionCode 高于本机则采纳 prod，否则 test 高于本机则采纳 test。
        /// 任一 channel 缺失/解析失败按 0 计（候选不高于本机即不升）。
        /// </summary>
        public static ManifestInfo Choose(JObject prod, JObject test, int localCode)
        {
            var info = new ManifestInfo();
            // Checked shows only whether a fetch succeeded, not whether an update exists.
            info.Checked = prod != null || test != null;

            JObject pick = null;
            // Prod wins whenever it is newer than the local code, even if test is newer still. For
            // example, with local 10, prod 11 and test 15, prod is picked.
            if (prod != null && IntOf(prod, "versionCode") > localCode) { pick = prod; info.Channel = "prod"; }
            else if (test != null && IntOf(test, "versionCode") > localCode) { pick = test; info.Channel = "test"; }
            if (pick == null) return info;

            info.NeedUpdate = true;
            info.LatestName = StrOf(pick, "versionName");
            info.Changelog = StrOf(pick, "changelog");
            int force = IntOf(pick, "force");
            // With local 10 and force 10 the update is forced; with local 11 and force 10 it is
            // not. A missing force field reads as 0, so the update is never forced.
            info.Force = force > 0 && !(localCode > force);
            info.DownloadUrl = AbsoluteUrl(pick, info.Channel);
            return info;
        }

        static int IntOf(JObject o, string field)
        {
            JToken t = o[field];
            if (t == null || t.Type == JTokenType.Null) return 0;
            // A missing, null or non-convertible value reads as 0. A bad versionCode therefore
            // never triggers an update.
            try { return t.Value<int>(); } catch (Exception) { return 0; }
        }

        static string StrOf(JObject o, string field)
        {
            JToken t = o[field];
            if (t == null || t.Type == JTokenType.Null) return "";
            try { return (t.Value<string>() ?? "").Trim(); } catch (Exception) { return ""; }
        }

        static string AbsoluteUrl(JObject pick, string channel)
        {
            string baseUrl = StrOf(pick, "baseUrl");
            string exeUrl = StrOf(pick, "exeUrl");
            // Without an exeUrl, the download falls back to setup.exe under the chosen channel's
            // folder.
            if (exeUrl.Length == 0) exeUrl = "/upgrade/win-" + channel + "/setup.exe";
            if (exeUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || exeUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return exeUrl;
            // A relative exeUrl is appended to baseUrl as-is, so it must begin with "/".
            return baseUrl + exeUrl;
        }
    }
}
