/*
 * Edits one kitchen printer entry held as a JObject and hands the edited copy back through Result.
 * The constructor builds the form and fills it from the given printer object; when that object is
 * null it is an add, and the port defaults to 9100. Single items and excluded items are kept as
 * barcode lists. Their display names come from one shared barcode-to-name map, which is filled
 * from the goods catalogue on Load and from the pick dialog. Every format control re-renders a
 * sample kitchen ticket in the preview. Confirm checks the IP, builds Result and closes with OK,
 * while Cancel closes with Result still null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using static Telvoro.Pos.App.Forms.MemberPageImpl;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>厨房打印机（门店 Config.printers 中 role=kitchen 的一台）：名称/IP/端口/作用分类/单品（后退后按保存生效）。</summary>
    internal class KitchenPrinterDialog : Form
    {
        private readonly ApiClient _api;
        private readonly TextBox _name, _ip, _port;
        private readonly Label _connStatus;
        private readonly CheckedListBox _catList;
        private readonly TextBox _itemsBox;
        private readonly Label _itemsStatus;
        private readonly TextBox _exclBox;
        private readonly Label _exclStatus;
        /// <summary>打印格式：份数、明细字号 + 三个开关（后退后按保存生效；这台厨房打印机就按这格式出）。</summary>
        private readonly ComboBox _fmtCopies, _fmtSize;
        private readonly CheckBox _fmtOrderNo, _fmtTime, _fmtPickup;
        /// <summary>实时小票预览（对照对象：厨房打印机所连小票机的宽度）。</summary>
        private readonly TicketPreviewPanel _preview;
        /// <summary>
        /// Ordered barcodes of the single items routed to this printer; both the loading loop and
        /// PickInto keep out empty and duplicate codes.
        /// </summary>
        private readonly List<string> _itemCodes = new List<string>();
        /// <summary>
        /// Barcodes that must never print on this printer, held under the same no-empty,
        /// no-duplicate rule as _itemCodes.
        /// </summary>
        private readonly List<string> _exclCodes = new List<string>();
        /// <summary>
        /// Barcode to goods name, shared by both lists so a name learned for one list also labels
        /// the other.
        /// </summary>
        private readonly Dictionary<string, string> _nameOf = new Dictionary<string, string>();

        /// <summary>
        /// Stays null unless Confirm succeeds, so callers should read it only after an OK result.
        /// </summary>
        public JObject Result { get; private set; }

        /// <summary>
        /// categories becomes the checkbox list, and printer is the saved entry to edit or null to
        /// add one.
        /// </summary>
        public KitchenPrinterDialog(ApiClient api, List<string> categories, JObject printer)
        {
            _api = api;
            Text = printer == null ? "新增厨房打印机" : "编辑厨房打印机";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = BrandLogo.AppIcon();
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(1064, 720);
            BackColor = UiKit.Bg;

            var lName = UiKit.Label("名称", UiKit.FontNormal); lName.Location = new Point(16, 28);
            _name = UiKit.Input(260); _name.Location = new Point(100, 24);
            var lIp = UiKit.Label("IP 地址", UiKit.FontNormal); lIp.Location = new Point(16, 72);
            _ip = UiKit.Input(180); _ip.Location = new Point(100, 68);
            var lPort = UiKit.Label("端口", UiKit.FontNormal); lPort.Location = new Point(296, 72);
            _port = UiKit.Input(80); _port.Location = new Point(348, 68);
            var btnTest = UiKit.Button("测试连接", 100, 30);
            btnTest.Location = new Point(444, 66);
            btnTest.Click += (s, e) => TestConn();
            _connStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _connStatus.Location = new Point(556, 73); _connStatus.AutoSize = true;
            var lTip = UiKit.Label("网口打印机出厂 IP 见机身标签（常见 192.168.1.x，端口 9100）；请确保与收银机同一局域网。", UiKit.FontSmall, UiKit.TextSub);
            lTip.Location = new Point(100, 100); lTip.AutoSize = true;

            var gbCat = new GroupBox { Text = "按商品分类出单（勾选分类都出此机）", Location = new Point(16, 132), Size = new Size(336, 240), Font = UiKit.FontNormal, ForeColor = UiKit.TextSub };
            _catList = new CheckedListBox { Location = new Point(12, 26), Size = new Size(312, 200), Font = UiKit.FontNormal, CheckOnClick = true, BackColor = UiKit.SurfaceAlt, ForeColor = UiKit.TextMain, BorderStyle = BorderStyle.FixedSingle };
            // A null categories list leaves the checklist empty.
            if (categories != null) { foreach (var c in categories) _catList.Items.Add(c); }
            gbCat.Controls.Add(_catList);

            var gbItems = new GroupBox { Text = "按单品出单（这些单品也出此机）", Location = new Point(364, 132), Size = new Size(336, 240), Font = UiKit.FontNormal, ForeColor = UiKit.TextSub };
            _itemsBox = ItemBox(new Point(12, 26));
            var btnPickItems = UiKit.Button("选择单品", 110, 32);
            btnPickItems.Location = new Point(12, 172);
            btnPickItems.Click += (s, e) => PickInto(_itemCodes, _itemsBox, _itemsStatus);
            var btnClearItems = UiKit.Button("清空", 70, 32);
            btnClearItems.Location = new Point(132, 172);
            btnClearItems.Click += (s, e) => { _itemCodes.Clear(); RefreshList(_itemsBox, _itemsStatus, _itemCodes); };
            _itemsStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _itemsStatus.Location = new Point(212, 180); _itemsStatus.AutoSize = true;
            gbItems.Controls.AddRange(new Control[] { _itemsBox, btnPickItems, btnClearItems, _itemsStatus });

            // 排除单品（"除了X都自动打印"对偶操作）：列出的项目打印任务完全跳过此机，优先级最高
            var gbExcl = new GroupBox { Text = "排除单品（不出此机，优先于分类）", Location = new Point(712, 132), Size = new Size(336, 240), Font = UiKit.FontNormal, ForeColor = UiKit.TextSub };
            _exclBox = ItemBox(new Point(12, 26));
            var btnPickExcl = UiKit.Button("选择单品", 110, 32);
            btnPickExcl.Location = new Point(12, 172);
            btnPickExcl.Click += (s, e) => PickInto(_exclCodes, _exclBox, _exclStatus);
            var btnClearExcl = UiKit.Button("清空", 70, 32);
            btnClearExcl.Location = new Point(132, 172);
            btnClearExcl.Click += (s, e) => { _exclCodes.Clear(); RefreshList(_exclBox, _exclStatus, _exclCodes); };
            _exclStatus = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _exclStatus.Location = new Point(212, 180); _exclStatus.AutoSize = true;
            gbExcl.Controls.AddRange(new Control[] { _exclBox, btnPickExcl, btnClearExcl, _exclStatus });

            // 打印格式（后退后按保存生效；这台厨房打印机的格式按此配置，可逐台不同）
            var gbFmt = new GroupBox { Text = "打印格式（本机生效，可逐台不同）", Location = new Point(16, 384), Size = new Size(1032, 270), Font = UiKit.FontNormal, ForeColor = UiKit.TextSub };
            var lFmt = UiKit.Label("份数", UiKit.FontNormal); lFmt.Location = new Point(16, 30);
            _fmtCopies = new ComboBox { Location = new Point(70, 26), Width = 90, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _fmtCopies.Items.AddRange(new object[] { "1 份", "2 份", "3 份" }); _fmtCopies.SelectedIndex = 0;
            UiKit.StyleCombo(_fmtCopies);
            var lGap = UiKit.Label("明细字号", UiKit.FontNormal); lGap.Location = new Point(190, 30);
            _fmtSize = new ComboBox { Location = new Point(280, 26), Width = 150, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _fmtSize.Items.AddRange(new object[] { "标准", "加大（双高）" }); _fmtSize.SelectedIndex = 0;
            UiKit.StyleCombo(_fmtSize);
            _fmtOrderNo = new CheckBox { Text = "单号", AutoSize = true, Checked = true, Location = new Point(440, 31) };
            UiKit.StyleCheck(_fmtOrderNo);
            _fmtTime = new CheckBox { Text = "时间", AutoSize = true, Checked = true, Location = new Point(540, 31) };
            UiKit.StyleCheck(_fmtTime);
            _fmtPickup = new CheckBox { Text = "取餐号", AutoSize = true, Checked = true, Location = new Point(640, 31) };
            UiKit.StyleCheck(_fmtPickup);
            var lFmtTip = UiKit.Label("份数=每单连打几张；「加大」让明细双高字与厨房名同级（远距离可读）；开关控制对应项目是否上单。", UiKit.FontSmall, UiKit.TextSub);
            lFmtTip.Location = new Point(16, 66); lFmtTip.AutoSize = true;
            // 预览对照门店小票宽（厨打跟收银机）
            _preview = new TicketPreviewPanel { Location = new Point(740, 14), Size = new Size(276, 250) };

            // 所有格式控件变化时刷新预览
            _name.TextChanged += (s, e) => RefreshPreview();
            _fmtCopies.SelectedIndexChanged += (s, e) => RefreshPreview();
            _fmtSize.SelectedIndexChanged += (s, e) => RefreshPreview();
            _fmtOrderNo.CheckedChanged += (s, e) => RefreshPreview();
            _fmtTime.CheckedChanged += (s, e) => RefreshPreview();
            _fmtPickup.CheckedChanged += (s, e) => RefreshPreview();
            gbFmt.Controls.AddRange(new Control[] { lFmt, _fmtCopies, lGap, _fmtSize, _fmtOrderNo, _fmtTime, _fmtPickup, lFmtTip, _preview });

            var btnOk = UiKit.PrimaryButton("确定", 120, 40);
            btnOk.Location = new Point(812, 664);
            btnOk.Click += (s, e) => Confirm();
            var btnCancel = UiKit.Button("取消", 104, 40);
            btnCancel.Location = new Point(944, 664);
            btnCancel.Click += (s, e) => Close();

            Controls.AddRange(new Control[] {
                lName, _name, lIp, _ip, lPort, _port, btnTest, _connStatus, lTip,
                gbCat, gbItems, gbExcl, gbFmt, btnOk, btnCancel
            });
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            if (printer != null)
            {
                // Setting the name here already fires the preview refresh wired above, because
                // _preview exists by now.
                _name.Text = Str(printer["name"]);
                _ip.Text = Str(printer["ip"]);
                // A missing, zero or negative saved port shows as "9100"; otherwise the saved
                // value is shown as text.
                _port.Text = Num(printer["port"]) > 0 ? Str(printer["port"]) : "9100";
                if (printer["categories"] is JArray catArr)
                {
                    foreach (var t in catArr)
                    {
                        var c = Str(t);
                        // A saved category that is not in the current category list finds no index
                        // and stays unchecked, so Confirm will not write it back.
                        var idx = _catList.Items.IndexOf(c);
                        if (idx >= 0) _catList.SetItemChecked(idx, true);
                    }
                }
                if (printer["items"] is JArray itArr)
                {
                    foreach (var t in itArr)
                    {
                        var c = Str(t);
                        // Duplicates and empty codes from the saved config are dropped while
                        // keeping first-seen order.
                        if (c.Length > 0 && !_itemCodes.Contains(c)) _itemCodes.Add(c);
                    }
                }
                if (printer["excludeItems"] is JArray exArr)
                {
                    foreach (var t in exArr)
                    {
                        var c = Str(t);
                        if (c.Length > 0 && !_exclCodes.Contains(c)) _exclCodes.Add(c);
                    }
                }
                if (printer["format"] is JObject f)
                {
                    // Copies map to combo indexes 0 to 2; for example copies 2 selects index 1,
                    // while 0, 5 or a missing value falls back to index 0 (one copy).
                    var cp = (int)Num(f["copies"]);
                    _fmtCopies.SelectedIndex = cp >= 1 && cp <= 3 ? cp - 1 : 0;
                    // Only itemSize 2 selects the enlarged option; any other value means standard.
                    _fmtSize.SelectedIndex = (int)Num(f["itemSize"]) == 2 ? 1 : 0;
                    // FmtOn treats a missing or null flag as on, so a format object without these
                    // keys keeps all three items printing.
                    _fmtOrderNo.Checked = FmtOn(f, "showOrderNo");
                    _fmtTime.Checked = FmtOn(f, "showTime");
                    _fmtPickup.Checked = FmtOn(f, "showPickup");
                }
            }
            else
            {
                _port.Text = "9100";
            }
            // Explicit refresh covers the cases where no handler fired, such as a new printer or
            // loaded values equal to the defaults.
            RefreshPreview();

            // Codes are filled in the constructor, but the text boxes stay empty until Load. Here
            // names are resolved first and then both lists are drawn, so known names appear next
            // to their codes.
            Load += (s, e) => { LoadItemNames(); RefreshList(_itemsBox, _itemsStatus, _itemCodes); RefreshList(_exclBox, _exclStatus, _exclCodes); _ip.Focus(); };
            UiKit.FitDialog(this);
        }

        /// <summary>按当前格式控件刷新厨小票预览（对照对象：门店小票宽，厨打跟收银机比对）。</summary>
        private void RefreshPreview()
        {
            // Returns early if the preview panel is not yet created.
            if (_preview == null) return;
            var f = new Telvoro.Pos.Core.Print.KitchenFormat
            {
                Copies = 1,
                ItemSize = _fmtSize.SelectedIndex == 1 ? 2 : 1,
                ShowOrderNo = _fmtOrderNo.Checked,
                ShowTime = _fmtTime.Checked,
                ShowPickup = _fmtPickup.Checked,
            };
            var subName = _name.Text.Trim();
            // An empty printer name falls back to a sample station name, so the preview header is
            // never blank.
            if (subName.Length == 0) subName = "1号厨房";
            var lines = new List<Telvoro.Pos.Core.Print.KitchenLine>
            {
                new Telvoro.Pos.Core.Print.KitchenLine { Name = "香辣鸡腿堡", Qty = 2 },
                new Telvoro.Pos.Core.Print.KitchenLine { Name = "劲脆鸡排", Qty = 1.5, IsWeight = true },
            };
            // Fixed sample order fields; only the time is taken from the current clock on each
            // refresh.
            var sample = new Newtonsoft.Json.Linq.JObject
            {
                ["orderNo"] = "20261008-0001",
                ["createTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                ["pickupNo"] = "0088"
            };
            // The ticket text comes from the shared kitchen ticket renderer, the same one that
            // formats real tickets with this format object.
            var text = Telvoro.Pos.Core.Print.KitchenTicket.Render(sample, subName, lines, f);
            _preview.ShowTicket(text, 58);
        }

        /// <summary>
        /// Builds the read-only multiline box used by both item lists; users change its content
        /// only through the pick and clear buttons.
        /// </summary>
        private static TextBox ItemBox(Point at)
        {
            return new TextBox
            {
                Location = at,
                Size = new Size(312, 140),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Font = UiKit.FontNormal,
                BackColor = UiKit.SurfaceAlt,
                ForeColor = UiKit.TextMain,
                BorderStyle = BorderStyle.FixedSingle
            };
        }

        /// <summary>配置里的单品只有条码，加载商品目录把条码解成商品名（找不到就只显示条码）。</summary>
        private void LoadItemNames()
        {
            // Skips the catalogue request when neither list has codes, since no names are needed.
            if (_itemCodes.Count == 0 && _exclCodes.Count == 0) return;
            try
            {
                var res = _api.Get("/api/goods/list?status=all");
                if (res.Ok && res.Data is JArray arr)
                {
                    foreach (var g in arr)
                        if (g is JObject go) _nameOf[Str(go["barcode"])] = Str(go["name"]);
                }
            }
            catch (ApiClientException) { }
        }

        /// <summary>
        /// Rewrites the whole box from codes on each call, so it must run after any change to the
        /// list or to _nameOf.
        /// </summary>
        private void RefreshList(TextBox box, Label status, List<string> codes)
        {
            var sb = new StringBuilder();
            foreach (var c in codes)
            {
                // A line break goes before every entry except the first, so there is no trailing
                // blank line.
                if (sb.Length > 0) sb.Append("\r\n");
                sb.Append(c);
                // A known non-empty name is appended after four spaces; unknown codes show alone.
                if (_nameOf.TryGetValue(c, out var n) && n.Length > 0) sb.Append("    ").Append(n);
            }
            box.Text = sb.ToString();
            // The count label is blank for an empty list and otherwise reads, for example, "共 3
            // 个".
            status.Text = codes.Count == 0 ? "" : "共 " + codes.Count + " 个";
        }

        private void PickInto(List<string> codes, TextBox box, Label status)
        {
            var f = new GoodsPickDialog(_api, "选择单品（厨打）", "勾选商品后确定；已选项保留，可多次搜索追加", false);
            // Cancelling the picker leaves the list and the names untouched.
            if (f.ShowDialog(this) != DialogResult.OK) return;
            foreach (var g in f.Selected)
            {
                var bc = Str(g["barcode"]);
                // Goods without a barcode are skipped because both lists are keyed by barcode.
                if (bc.Length == 0) continue;
                var nm = Str(g["name"]);
                if (nm.Length > 0) _nameOf[bc] = nm;
                // Picks only append, keeping existing order and skipping codes already present;
                // removal is only through the Clear button.
                if (!codes.Contains(bc)) codes.Add(bc);
            }
            RefreshList(box, status, codes);
        }

        private void TestConn()
        {
            var ip = _ip.Text.Trim();
            // An empty IP shows an error and sends no request.
            if (ip.Length == 0) { _connStatus.Text = "请先填写 IP 地址"; _connStatus.ForeColor = UiKit.Danger; return; }
            _connStatus.ForeColor = UiKit.TextSub;
            _connStatus.Text = "检测中…";
            // Forces the label to repaint before the blocking Post runs on the UI thread;
            // otherwise "检测中…" would not show.
            _connStatus.Refresh();
            try
            {
                // The port goes through ParsePort, so an invalid entry is tested as 9100.
                var body = new JObject { ["ip"] = ip, ["name"] = _name.Text.Trim(), ["port"] = ParsePort(), ["test"] = false };
                var res = _api.Post("/api/device/kitchen-test", body);
                // Success needs both a successful API call and a true "ok" field in its data.
                var okFlag = res.Ok && Bool(res.Data?["ok"]);
                // When the call succeeded, the error text comes from the data's "error" field;
                // otherwise it is the response message.
                var err = res.Ok && res.Data != null ? Str(res.Data["error"]) : res.Message;
                if (okFlag)
                {
                    _connStatus.Text = "连通";
                    _connStatus.ForeColor = UiKit.Success;
                }
                else
                {
                    // An empty error string is replaced with a generic "cannot connect" text.
                    _connStatus.Text = "不通：" + (err.Length == 0 ? "无法连接" : err);
                    _connStatus.ForeColor = UiKit.Danger;
                }
            }
            catch (ApiClientException ex)
            {
                _connStatus.Text = "不通：" + ex.Message;
                _connStatus.ForeColor = UiKit.Danger;
            }
        }

        private double ParsePort()
        {
            // Blank, non-numeric, zero or out-of-range text falls back to 9100; for example
            // "70000" and "abc" both give 9100.
            return double.TryParse(_port.Text.Trim(), out var v) && v > 0 && v <= 65535 ? v : 9100;
        }

        private static bool FmtOn(JObject f, string key)
        {
            var t = f[key];
            // A missing key or JSON null counts as on; any other value is read as a bool.
            return t == null || t.Type == JTokenType.Null || t.Value<bool>();
        }

        /// <summary>
        /// IP is the only field required; the name may be empty, and the lists may all be empty.
        /// </summary>
        private void Confirm()
        {
            var ip = _ip.Text.Trim();
            if (ip.Length == 0)
            {
                UiKit.Error(this, "IP 地址不能为空（厨房打印机需按 IP 出单）", "错误");
                return;
            }
            var cats = new JArray();
            // Checked categories are written in list order, and a null item becomes an empty
            // string.
            foreach (var c in _catList.CheckedItems) cats.Add(c == null ? "" : c.ToString());
            var items = new JArray();
            foreach (var c in _itemCodes) items.Add(c);
            var excl = new JArray();
            foreach (var c in _exclCodes) excl.Add(c);
            var format = new JObject
            {
                ["copies"] = _fmtCopies.SelectedIndex + 1,
                ["itemSize"] = _fmtSize.SelectedIndex == 1 ? 2 : 1,
                ["showOrderNo"] = _fmtOrderNo.Checked,
                ["showTime"] = _fmtTime.Checked,
                ["showPickup"] = _fmtPickup.Checked
            };
            Result = new JObject
            {
                ["name"] = _name.Text.Trim(),
                ["ip"] = ip,
                ["port"] = ParsePort(),
                ["categories"] = cats,
                ["items"] = items,
                ["excludeItems"] = excl,
                ["format"] = format
            };
            // Result is set before DialogResult, so it is already filled when the caller sees OK.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
