/*
 * Builds the settings tab for AI product recognition and keeps it in step with the server's
 * "/api/settings/ai" endpoint. Each time the tab becomes visible, Load fetches the stored settings
 * into the controls. Save posts them back, with an invalid timeout replaced by the default. Test
 * always saves first and only then asks the server to probe the recognition service, so the probe
 * uses exactly what is on screen. Results go to the status label, or to an error dialog for
 * failures the user triggered.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 「AI 识别」设置：启用开关、识别厂商、服务地址、识别路径、服务密钥与超时；
    /// 从服务端加载、保存，并可测试连接。
    /// </summary>
    internal class AiTab : TabPage
    {
        /// <summary>
        /// Vendor ids are stored on the server and matched by index to the display names below, so
        /// both arrays must stay the same length and order; index 0 is the fallback for unknown or
        /// missing values.
        /// </summary>
        private static readonly string[] VendorIds = { "shifang", "youtu", "custom" };
        private static readonly string[] VendorNames = { "食方科技（生鲜/标品识别）", "由图科技（视觉识别）", "自定义（兼容主流识别服务）" };
        private readonly ApiClient _api;
        private readonly CheckBox _enabled;
        private readonly ComboBox _vendor;
        private readonly TextBox _url, _path, _key, _timeout;
        /// <summary>
        /// Hint text beside the vendor box, rewritten by UpdateVendorTip whenever the selection
        /// changes.
        /// </summary>
        private readonly Label _vendorTip = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        /// <summary>
        /// Shared status line: shows load/save outcomes, the load error message, and a successful
        /// connection test.
        /// </summary>
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        public AiTab(ApiClient api)
        {
            _api = api;
            Text = "AI 识别";
            BackColor = UiKit.Bg;

            _enabled = new CheckBox { Text = "启用 AI 识别（收银台显示「AI 识别」按钮；拍照/选图识别商品）", Location = new Point(12, 18), AutoSize = true, Font = UiKit.FontNormal };

            var l1 = UiKit.Label("识别厂商", UiKit.FontNormal); l1.Location = new Point(12, 60);
            _vendor = new ComboBox { Location = new Point(110, 56), Width = 300, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _vendor.Items.AddRange(VendorNames);
            _vendor.SelectedIndexChanged += (s, e) => UpdateVendorTip();
            _vendorTip.Location = new Point(424, 62); _vendorTip.AutoSize = true;

            var l2 = UiKit.Label("服务地址", UiKit.FontNormal); l2.Location = new Point(12, 100);
            _url = UiKit.Input(300); _url.Location = new Point(110, 96);
            var u2 = UiKit.Label("由服务商提供；本地部署填内网地址", UiKit.FontSmall, UiKit.TextSub); u2.Location = new Point(424, 102); u2.AutoSize = true;

            var l3 = UiKit.Label("识别路径", UiKit.FontNormal); l3.Location = new Point(12, 140);
            _path = UiKit.Input(300); _path.Location = new Point(110, 136);
            var u3 = UiKit.Label("一般留空；服务商有特别要求时再填", UiKit.FontSmall, UiKit.TextSub); u3.Location = new Point(424, 142); u3.AutoSize = true;

            var l4 = UiKit.Label("服务密钥", UiKit.FontNormal); l4.Location = new Point(12, 180);
            _key = UiKit.Input(300); _key.Location = new Point(110, 176);
            var u4 = UiKit.Label("可空；由服务商提供", UiKit.FontSmall, UiKit.TextSub); u4.Location = new Point(424, 182); u4.AutoSize = true;

            var l5 = UiKit.Label("超时", UiKit.FontNormal); l5.Location = new Point(12, 220);
            _timeout = UiKit.Input(120); _timeout.Location = new Point(110, 216);
            var u5 = UiKit.Label("毫秒（1000-30000，默认 5000）", UiKit.FontSmall, UiKit.TextSub); u5.Location = new Point(244, 222); u5.AutoSize = true;

            var test = UiKit.Button("测试连接（先保存）"); test.Location = new Point(110, 264); test.Click += (s, e) => Test();
            var save = UiKit.PrimaryButton("保存 AI 设置"); save.Location = new Point(274, 262); save.Click += (s, e) => Save(true);
            _status.Location = new Point(420, 271); _status.AutoSize = true;

            var tip = UiKit.Label(
                "对接说明：食方 / 由图识别服务在门店部署（或开通云账号）后，将其服务地址与密钥填入此处（均由服务商提供）；\r\n" +
                "系统自动兼容服务商常见识别结果格式，无需额外配置。\r\n" +
                "收银台使用时：点「AI 识别」选图/拍照 → 显示候选与相似度 → 一键加入购物车（无条码候选按品名自动匹配档案）。",
                UiKit.FontSmall, UiKit.TextSub);
            tip.Location = new Point(12, 320);
            tip.MaximumSize = new Size(860, 0);

            Controls.AddRange(new Control[] {
                _enabled,
                l1, _vendor, _vendorTip,
                l2, _url, u2,
                l3, _path, u3,
                l4, _key, u4,
                l5, _timeout, u5,
                test, save, _status, tip });

            // The enable checkbox is passed to UiKit.BindEnable together with the labels, inputs
            // and test button; the save button and tip are not in that list.
            UiKit.BindEnable(_enabled, l1, l2, l3, l4, l5, _vendor, _url, _path, _key, _timeout, test);
            // Settings are reloaded from the server every time the tab is shown, replacing
            // unsaved edits; a dialog closing over it does not reload.
            VisibleChanged += (s, e) => { if (Visible) Load(); };
        }

        private void UpdateVendorTip()
        {
            // SelectedIndex is -1 when nothing is selected; clamping to 0 makes that case show the
            // first vendor's hint.
            switch (Math.Max(0, _vendor.SelectedIndex))
            {
                case 0: _vendorTip.Text = "食方：开通后向食方索取服务地址"; break;
                case 1: _vendorTip.Text = "由图：以由图提供的服务地址为准"; break;
                default: _vendorTip.Text = "自定义：兼容主流识别服务"; break;
            }
        }

        /// <summary>
        /// Fills every control from the server's settings. A non-Ok reply or an ApiClientException
        /// leaves the controls as they were and puts the message in the status line.
        /// </summary>
        private void Load()
        {
            try
            {
                var r = _api.Get("/api/settings/ai");
                if (!r.Ok) { _status.Text = r.Message; return; }
                var d = r.Data;
                var en = MemberPageImpl.Str(d["enabled"]);
                // "1" or any casing of "true" checks the box; every other value, including empty,
                // unchecks it.
                _enabled.Checked = en == "1" || "true".Equals(en, StringComparison.OrdinalIgnoreCase);
                var vendor = MemberPageImpl.Str(d["vendor"]).Trim().ToLowerInvariant();
                int vi = Array.IndexOf(VendorIds, vendor);
                // An unrecognised vendor id, e.g. "abc", gives IndexOf -1 and selects the first
                // vendor rather than leaving the box empty.
                _vendor.SelectedIndex = vi >= 0 ? vi : 0;
                UpdateVendorTip();
                _url.Text = MemberPageImpl.Str(d["url"]);
                _path.Text = MemberPageImpl.Str(d["path"]);
                _key.Text = MemberPageImpl.Str(d["key"]);
                var to = MemberPageImpl.Str(d["timeout"]).Trim();
                // A blank stored timeout is shown as the 5000 ms default so the field never loads
                // empty.
                _timeout.Text = to.Length == 0 ? (5000).ToString(CultureInfo.InvariantCulture) : to;
                _status.Text = "已加载";
            }
            catch (ApiClientException ex) { _status.Text = ex.Message; }
        }

        /// <summary>
        /// Returns the timeout in milliseconds, falling back to 5000 for text that is not an
        /// integer or lies outside 1000–30000. For example, "12000" gives 12000, while "800" or
        /// "5s" give 5000. The text box itself is not corrected.
        /// </summary>
        private int ParseTimeout()
        {
            int t;
            if (!int.TryParse((_timeout.Text ?? "").Trim(), out t) || t < 1000 || t > 30000) return 5000;
            return t;
        }

        /// <summary>
        /// Posts the current controls as the ai_-prefixed request body and returns whether the
        /// server accepted it. showTip decides whether failures open an error dialog; Test passes
        /// false, so a failed save there just aborts silently.
        /// </summary>
        private bool Save(bool showTip)
        {
            var body = new Newtonsoft.Json.Linq.JObject
            {
                ["ai_enabled"] = _enabled.Checked ? "1" : "0",
                ["ai_vendor"] = VendorIds[Math.Max(0, _vendor.SelectedIndex)],
                ["ai_url"] = (_url.Text ?? "").Trim(),
                ["ai_path"] = (_path.Text ?? "").Trim(),
                ["ai_key"] = (_key.Text ?? "").Trim(),
                ["ai_timeout"] = ParseTimeout(),
            };
            try
            {
                var r = _api.Post("/api/settings/ai", body);
                if (!r.Ok) { if (showTip) UiKit.Error(this, r.Message); return false; }
                // A local time stamp lets the user tell repeated saves apart.
                _status.Text = "已保存（" + DateTime.Now.ToString("HH:mm:ss") + "）";
                return true;
            }
            catch (ApiClientException ex) { if (showTip) UiKit.Error(this, ex.Message); return false; }
        }

        private void Test()
        {
            // The test endpoint takes no parameters and works from the stored settings, so unsaved
            // edits must be persisted first or the wrong configuration would be probed.
            if (!Save(false)) return;
            try
            {
                var r = _api.Post("/api/ai/test", new Newtonsoft.Json.Linq.JObject());
                if (!r.Ok) { UiKit.Error(this, r.Message); return; }
                // A reply without Data, or without an "ok" field, is passed as null and handled by
                // MemberPageImpl.Bool; a blank "error" field is replaced with a generic "no
                // response" text.
                bool ok = MemberPageImpl.Bool(r.Data?["ok"]);
                var err = MemberPageImpl.Str(r.Data?["error"]);
                if (ok)
                    _status.Text = "连接成功（服务可达）";
                else
                    UiKit.Error(this, "连接失败：" + (err.Length == 0 ? "服务未响应" : err));
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message); }
        }
    }
}
