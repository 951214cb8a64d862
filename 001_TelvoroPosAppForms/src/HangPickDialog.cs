/*
 * Shows the held orders passed in as JObjects, lets the cashier check each one's cart lines, and
 * hands the chosen object back through Picked with DialogResult.OK. Build parses each held order
 * once into a HangInfo, which is stored in its list row's Tag. ShowDetail and PickCurrent read
 * that Tag from the current row and never parse again. Changing the selection redraws the summary
 * and the detail grid. Double-click, the pick button or Enter commits; the cancel button or Escape
 * closes with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 挂单选择弹窗：两栏列表 + 明细，便于取单前核对商品。
    /// </summary>
    internal class HangPickDialog : Form
    {
        private readonly DataGridView _list;
        private readonly DataGridView _detail;
        private readonly Label _summary;

        /// <summary>
        /// Set only by PickCurrent, to the same JObject reference that was passed in; it stays null
        /// when the dialog closes without a committed row.
        /// </summary>
        public JObject Picked { get; private set; }

        public HangPickDialog(List<JObject> hangs)
        {
            Text = "选择挂单";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(1000, 616);
            BackColor = UiKit.Bg;

            var tip = UiKit.Label("左侧点选挂单 → 右侧核对商品明细 → 点「取单」；双击列表可直接取单", UiKit.FontBold);
            tip.AutoSize = false;
            tip.Location = new Point(16, 12);
            tip.Size = new Size(968, 24);

            // 左侧：挂单列表
            _list = new DataGridView { Location = new Point(16, 42), Size = new Size(480, 500) };
            UiKit.StyleGrid(_list, "pos.hang", true);
            _list.Columns.Add("id", "单号");
            _list.Columns.Add("time", "挂单时间");
            _list.Columns.Add("qty", "件数");
            _list.Columns.Add("amount", "合计");
            _list.Columns.Add("operator", "操作员");
            _list.Columns.Add("member", "会员");
            // These weights add up to 100, so each one reads as a percentage share of the width.
            // The MinimumWidth floors below keep columns such as the time column readable on a
            // narrow grid.
            _list.Columns["id"].FillWeight = 8;
            _list.Columns["time"].FillWeight = 34;
            _list.Columns["qty"].FillWeight = 10;
            _list.Columns["amount"].FillWeight = 13;
            _list.Columns["operator"].FillWeight = 12;
            _list.Columns["member"].FillWeight = 23;
            _list.Columns["id"].MinimumWidth = UiKit.Dpi(40);
            _list.Columns["time"].MinimumWidth = UiKit.Dpi(150);
            _list.Columns["qty"].MinimumWidth = UiKit.Dpi(46);
            _list.Columns["amount"].MinimumWidth = UiKit.Dpi(62);
            _list.Columns["operator"].MinimumWidth = UiKit.Dpi(66);
            _list.Columns["member"].MinimumWidth = UiKit.Dpi(84);
            _list.Columns["amount"].DefaultCellStyle.Font = UiKit.FontBold;
            _list.Columns["time"].DefaultCellStyle.Font = UiKit.FontSmall;
            _list.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            _list.RowTemplate.Height = UiKit.Dpi(36);
            // With sorting turned off, the rows stay in the order of the hangs list.
            foreach (DataGridViewColumn c in _list.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;

            // 右侧：选中挂单的摘要 + 商品明细
            _summary = new Label
            {
                AutoSize = false, Location = new Point(508, 42), Size = new Size(476, 56),
                BackColor = UiKit.SurfaceAlt, ForeColor = UiKit.TextMain, Font = UiKit.FontSmall,
                Padding = new Padding(10, 5, 10, 5), Text = "请选择左侧挂单查看商品明细"
            };

            _detail = new DataGridView { Location = new Point(508, 102), Size = new Size(476, 440) };
            UiKit.StyleGrid(_detail, true);
            _detail.Columns.Add("name", "商品（名称/规格）");
            _detail.Columns.Add("price", "单价");
            _detail.Columns.Add("qty", "数量");
            _detail.Columns.Add("sub", "小计");
            // These weights also add up to 100. Only the name column gets a width floor and left
            // alignment, because it holds the longest text.
            _detail.Columns["name"].FillWeight = 52;
            _detail.Columns["price"].FillWeight = 15;
            _detail.Columns["qty"].FillWeight = 13;
            _detail.Columns["sub"].FillWeight = 20;
            _detail.Columns["name"].MinimumWidth = UiKit.Dpi(140);
            _detail.Columns["name"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            _detail.Columns["sub"].DefaultCellStyle.Font = UiKit.FontBold;
            _detail.RowTemplate.Height = UiKit.Dpi(36);
            foreach (DataGridViewColumn c in _detail.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;

            // Each held order becomes one row: quantity goes through Num, the total is shown with
            // two decimals, and an empty member shows "-". The parsed HangInfo goes into Tag for
            // ShowDetail and PickCurrent.
            foreach (var h in hangs)
            {
                var info = Build(h);
                int row = _list.Rows.Add(info.Id, info.Time, Num(info.Qty), info.Total.ToString("F2"), info.Operator,
                    info.Member.Length == 0 ? "-" : info.Member);
                _list.Rows[row].Tag = info;
            }
            // This handler is attached before row 0 is selected, so that selection already fills
            // the detail panel. The explicit ShowDetail call afterwards covers an empty list,
            // where no selection event fires and the placeholder text stays.
            _list.SelectionChanged += (s, e) => ShowDetail();
            // A header double-click reports RowIndex -1, so it is ignored.
            _list.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) PickCurrent(); };
            if (_list.Rows.Count > 0) { _list.CurrentCell = _list.Rows[0].Cells[0]; _list.Rows[0].Selected = true; }
            ShowDetail();

            var hint = UiKit.Label("提示：单号越大越新；取单后该挂单从列表消失", UiKit.FontSmall, UiKit.TextHint);
            hint.AutoSize = false;
            hint.Location = new Point(16, 562);
            hint.Size = new Size(640, 24);

            var cancel = UiKit.Button("取 消", 120, 44);
            cancel.Location = new Point(692, 556);
            // Setting DialogResult on a modal form closes it.
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            var pick = UiKit.PrimaryButton("取 单", 160, 44);
            pick.Location = new Point(824, 556);
            pick.Click += (s, e) => PickCurrent();

            Controls.AddRange(new Control[] { tip, _list, _summary, _detail, hint, cancel, pick });
            // Enter runs PickCurrent through the pick button. With no usable row, that method
            // returns and the dialog stays open.
            AcceptButton = pick;
            CancelButton = cancel;
            // Focusing the list on show lets the arrow keys move through the orders at once.
            Shown += (s, e) => _list.Focus();
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Returns without closing when there is no current row or its Tag is not a HangInfo.
        /// Otherwise it sets Picked and DialogResult.OK, which closes the modal dialog.
        /// </summary>
        private void PickCurrent()
        {
            if (_list.CurrentRow == null) return;
            var info = _list.CurrentRow.Tag as HangInfo;
            if (info == null) return;
            Picked = info.Source;
            DialogResult = DialogResult.OK;
        }

        private void ShowDetail()
        {
            // The grid is cleared first, so switching orders, or losing the selection, never
            // leaves lines from the previous order.
            _detail.Rows.Clear();
            var info = _list.CurrentRow == null ? null : _list.CurrentRow.Tag as HangInfo;
            if (info == null)
            {
                _summary.Text = "请选择左侧挂单查看商品明细";
                return;
            }
            string memberLine = info.Member.Length == 0 ? "非会员" : "会员 " + info.Member;
            // The summary has two lines: id, operator and time, then member, item count and
            // estimated total. A broken order still shows these values but adds a warning and gets
            // no detail rows.
            _summary.Text = "单号 " + info.Id + " · " + info.Operator + " · " + info.Time + "\r\n" +
                            memberLine + " · " + Num(info.Qty) + " 件 · 预估合计 " + info.Total.ToString("F2") + " 元" +
                            (info.Broken ? "  |  挂单数据损坏，无法显示明细" : "");
            if (info.Broken) return;
            foreach (string[] l in info.Lines)
            {
                // Index 4 holds the "1"/"0" gift flag written by Build. A gift line gets a suffix
                // and the dimmer text colour, and its subtotal is already 0.00.
                bool gift = "1".Equals(l[4]);
                int row = _detail.Rows.Add(gift ? l[0] + "（赠）" : l[0], l[1], l[2], l[3]);
                if (gift) _detail.Rows[row].DefaultCellStyle.ForeColor = UiKit.TextSub;
            }
        }

        /// <summary>
        /// Each entry in Lines has five preformatted strings: name, price, quantity, subtotal and
        /// gift flag.
        /// </summary>
        private sealed class HangInfo
        {
            public string Id, Operator, Member, Time;
            public double Qty, Total;
            public bool Broken;
            public JObject Source;
            public readonly List<string[]> Lines = new List<string[]>();
        }

        /// <summary>
        /// Turns the cartJson string inside a held order into display lines and running totals. For
        /// example, [{"name":"A","price":2.5,"qty":2},{"barcode":"69","qty":1,"isGift":true}] gives
        /// "A" 2.50×2=5.00 and "69" as a gift at 0.00, with Qty 3 and Total 5.00.
        /// </summary>
        private static HangInfo Build(JObject h)
        {
            var info = new HangInfo
            {
                Source = h,
                Id = Str(h["id"]),
                Operator = Str(h["operator"]),
                Member = Str(h["memberPhone"]),
                Time = FormatTime(Str(h["createTime"])),
            };
            try
            {
                // cartJson is JSON text nested inside the order; a missing or empty value becomes
                // an empty array. Text that is not a JSON array makes Parse throw, and the catch
                // marks the order Broken.
                JArray cart = JArray.Parse(Str(h["cartJson"]).Length == 0 ? "[]" : Str(h["cartJson"]));
                foreach (JToken c in cart)
                {
                    string name = Str(c["name"]);
                    // With no name, the barcode is used; with neither, "?" is shown.
                    if (name.Length == 0) name = Str(c["barcode"]).Length == 0 ? "?" : Str(c["barcode"]);
                    string spec = Str(c["specName"]);
                    if (spec.Length > 0) name = name + "（" + spec + "）";
                    // A missing or null qty counts as 1 and a missing price as 0. A value that
                    // cannot convert to double throws, which marks the order Broken; lines and
                    // totals added before the failure stay in the HangInfo, but ShowDetail does
                    // not list them.
                    double qty = c["qty"] == null || c["qty"].Type == JTokenType.Null ? 1 : (double)c["qty"];
                    double price = c["price"] == null || c["price"].Type == JTokenType.Null ? 0 : (double)c["price"];
                    // Only a JSON boolean true marks a gift; the string "true" or the number 1 do
                    // not.
                    bool gift = c["isGift"] != null && c["isGift"].Type == JTokenType.Boolean && (bool)c["isGift"];
                    double sub = gift ? 0 : price * qty;
                    info.Qty += qty;
                    info.Total += sub;
                    info.Lines.Add(new[] { name, price.ToString("F2"), Num(qty), sub.ToString("F2"), gift ? "1" : "0" });
                }
            }
            catch (Exception)
            {
                info.Broken = true;
            }
            // An empty cart is also treated as Broken, so the summary shows the warning with zero
            // totals.
            if (info.Lines.Count == 0) info.Broken = true;
            return info;
        }

        private static string Str(JToken t)
        {
            // Missing tokens and JSON nulls both become "", so callers can test Length instead of
            // null.
            return t == null || t.Type == JTokenType.Null ? "" : t.ToString();
        }

        private static string Num(double v)
        {
            // Shows up to three decimals with trailing zeros dropped, in invariant culture: 2.0
            // gives "2" and 1.25 gives "1.25".
            return v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string FormatTime(string s)
        {
            // Tries invariant culture first and then the current culture, and normalises the
            // result to one fixed layout. Text that neither parse accepts is returned unchanged.
            if (string.IsNullOrEmpty(s)) return "-";
            DateTime d;
            if (DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d)
                || DateTime.TryParse(s, out d))
                return d.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            return s;
        }
    }
}
