/*
 * Keeps UI preferences in {dataDir}/ui.json so they are available before login. The Industry and
 * Theme setters reduce any input to a known constant or null, so values from the file and from
 * callers pass the same filter. The voice and nav flags are nullable booleans where null means
 * "not set". Load overwrites the fields from the file and falls back to null on a missing or bad
 * file. Save writes only the non-null fields. A new instance holds all nulls until Load is called,
 * as AppHost does before reading Industry.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.App
{
    /// <summary>
    /// 桌面端 UI 偏好持久化——存 {dataDir}/ui.json，登录前首屏就能读到：
    /// {"industry":"food","theme":"dark","voice_announce":true,"nav_hidden":false}。
    /// 行业取值 "food" 餐饮 / "retail" 商超；缺/坏文件 => 各字段 null（"未设置"）。
    /// null 字段 Save 时省略 key，再次 Load 仍读出 null。
    /// </summary>
    public sealed class UiPrefs
    {
        public const string IndustryFood = "food";

        /// <summary>行业值常量："food" 餐饮 / "retail" 商超。</summary>
        public const string IndustryRetail = "retail";

        public const string ThemeDark = "dark";
        public const string ThemeLight = "light";

        private readonly string _file;
        private string _industry;
        private string _theme;
        private bool? _voiceAnnounce;
        private bool? _navHidden;

        public UiPrefs(string dataDir)
        {
            if (string.IsNullOrWhiteSpace(dataDir))
                throw new ArgumentException("dataDir 不能为空", "dataDir");
            // The full path is fixed at construction. A relative dataDir is resolved against the
            // current directory at that moment.
            _file = Path.Combine(Path.GetFullPath(dataDir), "ui.json");
        }

        /// <summary>赋值时不区分大小写归一为 food / retail，其它值一律为 null。</summary>
        public string Industry
        {
            get { return _industry; }
            set
            {
                // The match ignores case but does not trim. "FOOD" becomes "food", while "food "
                // with a trailing space and unknown values such as "cafe" become null.
                _industry = "food".Equals(value, StringComparison.OrdinalIgnoreCase)
                    ? IndustryFood
                    : (IndustryRetail.Equals(value, StringComparison.OrdinalIgnoreCase)
                        ? IndustryRetail
                        : null);
            }
        }

        public string Theme
        {
            get { return _theme; }
            set
            {
                _theme = ThemeDark.Equals(value, StringComparison.OrdinalIgnoreCase)
                    ? ThemeDark
                    : (ThemeLight.Equals(value, StringComparison.OrdinalIgnoreCase)
                        ? ThemeLight
                        : null);
            }
        }

        public bool? VoiceAnnounce
        {
            get { return _voiceAnnounce; }
            set { _voiceAnnounce = value; }
        }

        public bool? NavHidden
        {
            get { return _navHidden; }
            set { _navHidden = value; }   // tri-state:true=隐藏左栏,false=显示,null=未设
        }

        /// <summary>读本地持久值。缺文件/坏文件统一归 null（"未设置"），任意异常吞掉。</summary>
        public void Load()
        {
            try
            {
                string f = _file;
                if (!File.Exists(f))
                {
                    // This branch does not touch Theme, so a theme set earlier on this instance
                    // survives a Load with no file.
                    Industry = null;
                    VoiceAnnounce = null;
                    NavHidden = null;
                    return;
                }
                string body = File.ReadAllText(f, System.Text.Encoding.UTF8);
                JObject o = JObject.Parse(body);
                // A missing key casts to null, and the setter then maps it to null.
                Industry = (string)o["industry"];
                Theme = (string)o["theme"];
                // A value that cannot convert to bool throws. The catch below then resets every
                // field, not only this one.
                VoiceAnnounce = (bool?)o["voice_announce"]; // 字段缺省 = null（"未设"）
                NavHidden = (bool?)o["nav_hidden"];       // 字段缺省 = null（"未设"）
            }
            catch (Exception)
            {
                Industry = null;
                Theme = null;
                VoiceAnnounce = null;
                NavHidden = null;
            }
        }

        /// <summary>落盘：只写已设的 industry / theme / voice_announce / nav_hidden，null 的 key 省略。
        /// 父目录不存在时先建。</summary>
        public void Save()
        {
            JObject o = new JObject();
            if (_industry != null) o["industry"] = _industry;
            if (_theme != null) o["theme"] = _theme;
            // The flags are written as JSON true or false, which the bool? casts in Load read
            // back.
            if (_voiceAnnounce != null) o["voice_announce"] = _voiceAnnounce.Value;
            if (_navHidden != null) o["nav_hidden"] = _navHidden.Value;
            string f = _file;
            string parent = Path.GetDirectoryName(f);
            // The parent directory is created first so a first save into a new data directory does
            // not fail.
            if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
            // The whole file is replaced and written as UTF-8 without a byte order mark.
            File.WriteAllText(f, o.ToString(), Utf8NoBom);
        }

        /// <summary>UTF-8 无 BOM。</summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    }
}
