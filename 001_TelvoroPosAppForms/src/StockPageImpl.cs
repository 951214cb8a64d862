using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Print;
using static Telvoro.Pos.App.Forms.MemberPageImpl;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 商品与库存：商品档案（查询 / 新增 / 编辑 / 删除 / 规格 / 快餐配置 / 导入导出 / 价签）、采购入库与入库单、
    /// 库存盘点与盘点记录、库存预警、库存流水、采购退货与退货单、供货商、效期管理。
    /// 也放进销存弹窗共用的进价/应付款小工具。
    /// </summary>
    public class StockPageImpl : PageBase
    {
        /// <summary>一个页签：顶部工具条 + 表格 + 底部状态行，load 为该页签的查询。</summary>
        private sealed class Sheet
        {
            public TabPage Page;
            public FlowLayoutPanel Bar;
            public DataGridView Grid;
            public Label Status;
            public Action Load;
            public bool Loaded;
        }

        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly List<Sheet> _sheets = new List<Sheet>();

        // 商品档案
        private Sheet _goods;
        private TextBox _goodsKw;
        private Button _specBtn, _fastfoodBtn;
        // 采购入库
        private Sheet _stockIn;
        private ComboBox _inSupplier;
        private TextBox _inRemark;
        private Sheet _orders;
        private TextBox _ordersKw;
        private Button _ordersFrom, _ordersTo;
        // 盘点
        private Sheet _check;
        private TextBox _checkKw;
        private Sheet _checks;
        private Button _checksFrom, _checksTo;
        // 预警 / 流水
        private Sheet _warning;
        private Sheet _flow;
        private TextBox _flowBarcode;
        private Button _flowFrom, _flowTo;
        // 采购退货
        private Sheet _refund;
        private ComboBox _refundSupplier;
        private TextBox _refundRemark;
        private Label _refundOrder;
        private string _refundOrderNo;
        private Sheet _refunds;
        private TextBox _refundsKw;
        private Button _refundsFrom, _refundsTo;
        // 供货商
        private Sheet _suppliers;
        private TextBox _supplierKw;
        private JArray _supplierList = new JArray();
        // 效期
        private Sheet _expiry;
        private ComboBox _expiryView;
        private TextBox _expiryKw;
        private Label _expirySummary;

        public StockPageImpl(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            Text = "商品管理";
            UiKit.StyleTabs(_tabs, true);
            bool goods = _session.HasPermission("BACK_GOODS");
            bool stockIn = _session.HasPermission("BACK_STOCK_IN");
            bool stockCheck = _session.HasPermission("BACK_STOCK_CHECK");
            if (goods) BuildGoods();
            if (stockIn) { BuildStockIn(); BuildOrders(); }
            if (stockCheck) { BuildCheck(); BuildChecks(); }
            if (stockIn || stockCheck) { BuildWarning(); BuildFlow(); }
            if (stockIn) { BuildRefund(); BuildRefunds(); BuildSuppliers(); BuildExpiry(); }
            // 切到哪个页签就查哪个（已查过的保留结果，点「查询」刷新）
            _tabs.SelectedIndexChanged += (s, e) => LoadCurrent();
            Controls.Add(_tabs);
        }

        public override void OnShowPage()
        {
            // 规格与快餐配置只在快餐业态下有
            bool food = Food();
            if (_specBtn != null) _specBtn.Visible = food;
            if (_fastfoodBtn != null) _fastfoodBtn.Visible = food;
            LoadCurrent();
        }

        public override void OnPrewarm()
        {
            LoadCurrent();
        }

        /// <summary>业态取主窗口的当前值；与收银台一致，只有 retail 为零售，其余按快餐。</summary>
        private bool Food()
        {
            MainForm main = FindForm() as MainForm;
            return !"retail".Equals(main == null ? null : main.Industry);
        }

        private void LoadCurrent()
        {
            Sheet s = _sheets.Find(x => x.Page == _tabs.SelectedTab);
            if (s == null || s.Loaded) return;
            s.Loaded = true;
            s.Load();
        }

        /// <summary>库存变动后：商品、预警、流水等页签下次切到时重查。</summary>
        private void StockChanged()
        {
            foreach (Sheet s in new[] { _goods, _orders, _checks, _warning, _flow, _refunds, _suppliers, _expiry })
                if (s != null) s.Loaded = false;
        }

        // ---- 页签骨架 ----------------------------------------------------------

        /// <summary>建页签：columns 以 '#' 开头的列右对齐（数字列）。</summary>
        private Sheet AddSheet(string title, string layoutKey, string[] columns, Action load)
        {
            Sheet s = new Sheet { Page = new TabPage(title) { BackColor = UiKit.Bg }, Load = load };
            // 按钮多的页签在窄屏上折行，工具条随之增高
            s.Bar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(14, 12, 14, 9),
                WrapContents = true,
                BackColor = UiKit.CardBg
            };
            Panel status = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = UiKit.CardBg };
            status.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiKit.Divider });
            s.Status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            s.Status.Location = new Point(14, 6);
            status.Controls.Add(s.Status);
            s.Grid = new DataGridView { Dock = DockStyle.Fill };
            UiKit.StyleGrid(s.Grid, layoutKey);
            foreach (string c in columns)
            {
                bool right = c.StartsWith("#");
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn { HeaderText = right ? c.Substring(1) : c };
                if (right) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                s.Grid.Columns.Add(col);
            }
            s.Page.Controls.Add(s.Grid);
            s.Page.Controls.Add(status);
            s.Page.Controls.Add(s.Bar);
            _tabs.TabPages.Add(s.Page);
            _sheets.Add(s);
            return s;
        }

        /// <summary>可录入的明细表：只有 editable 里的列可改。</summary>
        private static void Editable(Sheet s, params int[] editable)
        {
            s.Grid.ReadOnly = false;
            s.Grid.EditMode = DataGridViewEditMode.EditOnEnter;
            s.Grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            foreach (DataGridViewColumn c in s.Grid.Columns) c.ReadOnly = Array.IndexOf(editable, c.Index) < 0;
        }

        private static Label Caption(Sheet s, string text)
        {
            Label l = UiKit.Label(text, UiKit.FontNormal, UiKit.TextSub);
            // The flow panel lines controls up by their top edge; the margin centres the label on
            // the 32-high buttons (whose top margin is 3).
            l.Margin = new Padding(0, 3 + (32 - l.PreferredHeight) / 2, 6, 0);
            s.Bar.Controls.Add(l);
            return l;
        }

        private static TextBox Box(Sheet s, int width, Action enter)
        {
            TextBox t = UiKit.Input(width, "");
            t.Margin = new Padding(0, 3 + (32 - t.Height) / 2, 8, 0);
            if (enter != null) t.KeyDown += (o, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; enter(); } };
            s.Bar.Controls.Add(t);
            return t;
        }

        private static ComboBox Combo(Sheet s, int width, bool list)
        {
            ComboBox c = new ComboBox
            {
                Width = width,
                Font = UiKit.FontNormal,
                DropDownStyle = list ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown
            };
            UiKit.StyleCombo(c);
            c.Margin = new Padding(0, 3 + (32 - c.Height) / 2, 8, 0);
            s.Bar.Controls.Add(c);
            return c;
        }

        private static Button Btn(Sheet s, string text, Action click, bool primary = false)
        {
            int w = Math.Max(84, TextRenderer.MeasureText(text, UiKit.FontNormal).Width + 28);
            Button b = primary ? UiKit.PrimaryButton(text, w, 32, null) : UiKit.Button(text, w, 32, null);
            b.Click += (o, e) => click();
            s.Bar.Controls.Add(b);
            return b;
        }

        /// <summary>日期筛选按钮：点开 DatePickDialog，所选日期记在 Tag（null = 全部），改后重查。</summary>
        private Button DateBtn(Sheet s, string caption)
        {
            Button b = Btn(s, caption + "：全部", () => { });
            b.Width = 130;
            b.Click += (o, e) =>
            {
                using (DatePickDialog dlg = new DatePickDialog(caption + "日期", b.Tag as string))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    b.Tag = dlg.SelectedDate.HasValue ? dlg.SelectedDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
                    b.Text = caption + "：" + ((b.Tag as string) ?? "全部");
                    s.Load();
                }
            };
            return b;
        }

        /// <summary>起止日期的查询串，如 "&amp;from=2026-09-01&amp;to=2026-09-30"；未选的一端不带。</summary>
        private static string Range(Button from, Button to)
        {
            string q = "";
            if (from.Tag is string f) q += "&from=" + f;
            if (to.Tag is string t) q += "&to=" + t;
            return q;
        }

        // ---- 请求 ----------------------------------------------------------------

        /// <summary>列表查询：失败时清空表格并在状态行提示，返回 null。</summary>
        private JArray Fetch(Sheet s, string path)
        {
            s.Status.Text = "正在加载…";
            try
            {
                ApiResult r = _api.Get(path);
                if (r.Ok) return r.Data as JArray ?? new JArray();
                s.Status.Text = "查询失败：" + (r.Message.Length > 0 ? r.Message : "查询失败");
            }
            catch (ApiClientException e)
            {
                s.Status.Text = "查询失败：" + e.Message;
            }
            s.Grid.Rows.Clear();
            return null;
        }

        /// <summary>写操作：失败弹错误提示并返回 null。</summary>
        private ApiResult Run(Func<ApiResult> call)
        {
            try
            {
                ApiResult r = call();
                return Check(r) ? r : null;
            }
            catch (ApiClientException e)
            {
                UiKit.Error(this, e.Message, "错误");
                return null;
            }
        }

        private static void Fill(Sheet s, JArray rows, Func<JObject, object[]> cells)
        {
            s.Grid.SuspendLayout();
            s.Grid.Rows.Clear();
            foreach (JToken t in rows)
            {
                JObject o = t as JObject;
                if (o == null) continue;
                int idx = s.Grid.Rows.Add(cells(o));
                s.Grid.Rows[idx].Tag = o;
            }
            s.Grid.ResumeLayout();
        }

        private JObject Selected(Sheet s)
        {
            if (s.Grid.SelectedRows.Count == 0 || !(s.Grid.SelectedRows[0].Tag is JObject))
            {
                UiKit.Info(this, "请先选择一行。", "提示");
                return null;
            }
            return (JObject)s.Grid.SelectedRows[0].Tag;
        }

        private static string Money(double v)
        {
            return "¥" + F2(v);
        }

        private static bool TryNum(object cell, out double v)
        {
            return SaleFlowPageImpl.TryNum(cell == null ? null : cell.ToString(), out v);
        }

        // ---- 商品档案 ------------------------------------------------------------

        private void BuildGoods()
        {
            _goods = AddSheet("商品档案", "stock.goods",
                new[] { "条码", "品名", "分类", "单位", "#售价", "#会员价", "#进价", "#库存", "#预警值", "状态" }, LoadGoods);
            Caption(_goods, "条码/品名/拼音首字母");
            _goodsKw = Box(_goods, 180, LoadGoods);
            Btn(_goods, "查询", LoadGoods, true);
            Btn(_goods, "新增商品", () => EditGoods(null)).Margin = new Padding(24, 3, 3, 3);
            Btn(_goods, "编辑", () => { JObject g = Selected(_goods); if (g != null) EditGoods(g); });
            Btn(_goods, "删除", DeleteGoods);
            _specBtn = Btn(_goods, "规格", OpenSpecs);
            _fastfoodBtn = Btn(_goods, "快餐配置", () => { using (FastfoodAdminDialog dlg = new FastfoodAdminDialog(_api)) dlg.ShowDialog(this); });
            if (_session.HasPermission("BACK_GOODS_IMPORT"))
            {
                Btn(_goods, "导入", ImportGoods);
                Btn(_goods, "导出", ExportGoods);
            }
            Btn(_goods, "打价签", PrintLabels);
            Btn(_goods, "扫码打价签", () => { using (LabelScanDialog dlg = new LabelScanDialog(_api)) dlg.ShowDialog(this); });
            _goods.Grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) { JObject g = Selected(_goods); if (g != null) EditGoods(g); } };
        }

        private void LoadGoods()
        {
            // 停用的也列出（状态列标明）；纯字母关键字由服务端按拼音首字母匹配
            JArray rows = Fetch(_goods, "/api/goods/list?status=all&keyword=" + Uri.EscapeDataString(_goodsKw.Text.Trim()));
            if (rows == null) return;
            Fill(_goods, rows, o => new object[]
            {
                Str(o["barcode"]), Str(o["name"]), Str(o["category"]), Str(o["unit"]),
                F2(Num(o["salePrice"])), F2(Num(o["memberPrice"])), F2(Num(o["costPrice"])),
                StockText(o), Fmt(Num(o["warnQty"])), Bool(o["disabled"]) ? "停用" : "正常"
            });
            _goods.Status.Text = "共 " + rows.Count + " 种商品";
        }

        private List<string> Names(string path)
        {
            List<string> list = new List<string>();
            try
            {
                ApiResult r = _api.Get(path);
                if (r.Ok && r.Data is JArray arr) foreach (JToken t in arr) list.Add(Str(t));
            }
            catch (ApiClientException) { /* 下拉只是候选，取不到时可手填 */ }
            return list;
        }

        private void EditGoods(JObject row)
        {
            List<string> categories = Names("/api/goods/categories");
            List<string> units = Names("/api/goods/units");
            using (GoodsEditDialog dlg = new GoodsEditDialog(_api, row, categories, units))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            }
            StockChanged();
            LoadGoods();
        }

        private void DeleteGoods()
        {
            JObject g = Selected(_goods);
            if (g == null) return;
            if (!UiKit.Confirm(this, "删除商品「" + Str(g["name"]) + "」（" + Str(g["barcode"]) + "）？", "确认删除")) return;
            if (Run(() => _api.Delete("/api/goods/" + Uri.EscapeDataString(Str(g["barcode"])))) == null) return;
            LoadGoods();
        }

        private void OpenSpecs()
        {
            JObject g = Selected(_goods);
            if (g == null) return;
            using (SpecManageDialog dlg = new SpecManageDialog(_api, Str(g["barcode"]), Str(g["name"])))
            {
                dlg.ShowDialog(this);
            }
        }

        private void ImportGoods()
        {
            string path;
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "导入商品（首行表头须含「条码」「名称」，可先导出一份作模板）",
                Filter = "CSV 文件 (*.csv)|*.csv"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            string csv;
            try
            {
                csv = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (IOException e)
            {
                UiKit.Error(this, "读取文件失败：" + e.Message, "错误");
                return;
            }
            ApiResult r = Run(() => _api.Post("/api/goods/import", new JObject { ["csv"] = csv }));
            if (r == null) return;
            JObject d = r.Data as JObject ?? new JObject();
            StringBuilder sb = new StringBuilder("共 " + Str(d["total"]) + " 条：成功 " + Str(d["success"]) + " 条，失败 " + Str(d["fail"]) + " 条");
            int shown = 0;
            foreach (JToken t in (d["errors"] as JArray) ?? new JArray())
            {
                if (shown++ < 10) sb.Append("\r\n第 ").Append(Str(t["line"])).Append(" 行：").Append(Str(t["message"]));
            }
            if (shown > 10) sb.Append("\r\n……");
            StockChanged();
            LoadGoods();
            UiKit.Info(this, sb.ToString(), "导入结果");
        }

        private void ExportGoods()
        {
            ApiResult r = Run(() => _api.Get("/api/goods/export"));
            if (r == null) return;
            using (SaveFileDialog dlg = new SaveFileDialog
            {
                Title = "导出商品",
                Filter = "CSV 文件 (*.csv)|*.csv",
                FileName = "商品档案_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".csv"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // 带 BOM 的 UTF-8，Excel 直接打开不乱码
                    File.WriteAllText(dlg.FileName, Str(r.Data["csv"]), new UTF8Encoding(true));
                    UiKit.Info(this, "已导出到 " + dlg.FileName, "提示");
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    UiKit.Error(this, "写入文件失败：" + e.Message, "错误");
                }
            }
        }

        /// <summary>打价签：选商品（可引用采购单），多单位的商品问按哪个单位打，再进批量价签。</summary>
        private void PrintLabels()
        {
            List<JObject> picked;
            using (GoodsPickDialog dlg = new GoodsPickDialog(_api, "选择商品打价签", null, true))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Selected.Count == 0) return;
                picked = new List<JObject>(dlg.Selected);
            }
            List<JObject> items = new List<JObject>();
            foreach (JObject g in picked)
            {
                List<PrintUnitOption> options = PrintUnitPickDialog.OptionsOf(g);
                PrintUnitOption unit = options.Count > 0 ? options[0] : null;
                if (options.Count > 1)
                {
                    using (PrintUnitPickDialog dlg = new PrintUnitPickDialog(Str(g["name"]), options))
                    {
                        // 取消 = 这个商品不打
                        if (dlg.ShowDialog(this) != DialogResult.OK) continue;
                        unit = dlg.Picked;
                    }
                }
                if (unit == null) continue;
                items.Add(new JObject { ["name"] = Str(g["name"]), ["barcode"] = unit.Barcode, ["salePrice"] = unit.Price });
            }
            if (items.Count == 0) return;
            // 价签格式与协议取「系统设置 → 硬件设置 → 标签打印」
            ApiResult r = Run(() => _api.Get("/api/settings/label"));
            if (r == null) return;
            List<LabelFormat> formats = LabelFormat.ParseList(Str(r.Data["label_formats"]));
            if (formats.Count == 0) formats.AddRange(LabelFormat.Defaults());
            string protocol = "CPCL".Equals(Str(r.Data["label_protocol"]), StringComparison.OrdinalIgnoreCase) ? "CPCL" : "TSPL";
            using (BatchLabelDialog dlg = new BatchLabelDialog(_api, items, formats, protocol))
            {
                dlg.ShowDialog(this);
            }
        }

        // ---- 供货商下拉（入库、退货共用） ------------------------------------------

        private void LoadSupplierNames()
        {
            try
            {
                ApiResult r = _api.Get("/api/supplier/list");
                if (!r.Ok) return;
                _supplierList = r.Data as JArray ?? new JArray();
            }
            catch (ApiClientException) { return; }
            foreach (ComboBox c in new[] { _inSupplier, _refundSupplier })
            {
                string cur = c.Text;
                c.Items.Clear();
                foreach (JToken t in _supplierList) c.Items.Add(Str(t["name"]));
                c.Text = cur;
            }
        }

        /// <summary>按名称找供货商档案 id；手填的新名称为 0。</summary>
        private long SupplierId(string name)
        {
            foreach (JToken t in _supplierList)
                if (name.Equals(Str(t["name"]))) return (long)Num(t["id"]);
            return 0;
        }

        // ---- 采购入库 ------------------------------------------------------------

        private const int InQty = 2, InPrice = 3, InUnit = 4, InDate = 5;

        private void BuildStockIn()
        {
            _stockIn = AddSheet("采购入库", "stock.in.lines", new[] { "条码", "品名", "#数量", "#进价", "单位", "生产日期" }, LoadSupplierNames);
            Editable(_stockIn, InQty, InPrice, InDate);
            Caption(_stockIn, "供货商");
            _inSupplier = Combo(_stockIn, 160, false);
            Caption(_stockIn, "备注");
            _inRemark = Box(_stockIn, 120, null);
            Btn(_stockIn, "批量选品", PickStockIn);
            Btn(_stockIn, "移除", () => RemoveLine(_stockIn));
            Btn(_stockIn, "清空", () => _stockIn.Grid.Rows.Clear());
            Btn(_stockIn, "提交入库", SubmitStockIn, true);
            _stockIn.Status.Text = "选好供货商后「批量选品」，可改数量、进价与生产日期（yyyy-MM-dd，可空）";
        }

        private HashSet<string> LineBarcodes(Sheet s)
        {
            HashSet<string> set = new HashSet<string>();
            foreach (DataGridViewRow row in s.Grid.Rows) set.Add(Str(((JObject)row.Tag)["barcode"]));
            return set;
        }

        private static void RemoveLine(Sheet s)
        {
            if (s.Grid.CurrentRow != null) s.Grid.Rows.Remove(s.Grid.CurrentRow);
        }

        private void PickStockIn()
        {
            using (BatchPickDialog dlg = new BatchPickDialog(_api, LineBarcodes(_stockIn), _inSupplier.Text.Trim()))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                foreach (JObject line in dlg.Picked)
                {
                    int idx = _stockIn.Grid.Rows.Add(Str(line["barcode"]), Str(line["name"]), Fmt(Num(line["qty"])),
                        F2(Num(line["inPrice"])), Str(line["unitName"]), "");
                    _stockIn.Grid.Rows[idx].Tag = line;
                }
            }
            _stockIn.Status.Text = "明细 " + _stockIn.Grid.Rows.Count + " 项";
        }

        private void SubmitStockIn()
        {
            _stockIn.Grid.EndEdit();
            string supplier = _inSupplier.Text.Trim();
            JArray items = new JArray();
            foreach (DataGridViewRow row in _stockIn.Grid.Rows)
            {
                JObject line = (JObject)row.Tag;
                double qty, price;
                if (!TryNum(row.Cells[InQty].Value, out qty) || !TryNum(row.Cells[InPrice].Value, out price))
                {
                    UiKit.Error(this, "「" + Str(line["name"]) + "」的数量或进价不正确", "错误");
                    return;
                }
                string date = (row.Cells[InDate].Value ?? "").ToString().Trim();
                JObject item = new JObject
                {
                    ["barcode"] = Str(line["barcode"]),
                    ["qty"] = qty,
                    ["inPrice"] = price,
                    ["unitName"] = (row.Cells[InUnit].Value ?? "").ToString()
                };
                if (date.Length > 0) item["productionDate"] = date;
                items.Add(item);
            }
            JObject body = new JObject
            {
                ["supplier"] = supplier,
                ["supplierId"] = SupplierId(supplier),
                ["remark"] = _inRemark.Text.Trim(),
                ["items"] = items
            };
            ApiResult r = Run(() => _api.Post("/api/stock/in/batch", body));
            if (r == null) return;
            _stockIn.Grid.Rows.Clear();
            _inRemark.Text = "";
            StockChanged();
            _stockIn.Status.Text = "已入库：" + Str(r.Data["orderNo"]);
            UiKit.Info(this, "入库成功：单号 " + Str(r.Data["orderNo"]) + "，" + Str(r.Data["itemCount"]) + " 项，合计 "
                + Money(Num(r.Data["totalAmount"])), "提示");
        }

        // ---- 入库单 --------------------------------------------------------------

        private void BuildOrders()
        {
            _orders = AddSheet("入库单", "stock.orders",
                new[] { "单号", "供货商", "来源", "#项数", "#数量", "#金额", "操作员", "时间" }, LoadOrders);
            _ordersFrom = DateBtn(_orders, "起");
            _ordersTo = DateBtn(_orders, "止");
            Caption(_orders, "单号/供货商");
            _ordersKw = Box(_orders, 150, LoadOrders);
            Btn(_orders, "查询", LoadOrders, true);
            Btn(_orders, "查看明细", OpenOrder);
            _orders.Grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenOrder(); };
        }

        private void LoadOrders()
        {
            JArray rows = Fetch(_orders, "/api/stock/in/orders?limit=500" + Range(_ordersFrom, _ordersTo)
                + "&keyword=" + Uri.EscapeDataString(_ordersKw.Text.Trim()));
            if (rows == null) return;
            Fill(_orders, rows, o => new object[]
            {
                Str(o["orderNo"]), Str(o["supplier"]), Str(o["source"]), Fmt(Num(o["itemCount"])), Fmt(Num(o["totalQty"])),
                Money(Num(o["totalAmount"])), Str(o["operator"]), Str(o["createTime"])
            });
            _orders.Status.Text = "共 " + rows.Count + " 单";
        }

        private void OpenOrder()
        {
            JObject o = Selected(_orders);
            if (o == null) return;
            using (PurchaseOrderDetailDialog dlg = new PurchaseOrderDetailDialog(_api, Str(o["orderNo"])))
            {
                dlg.ShowDialog(this);
            }
        }

        // ---- 库存盘点 ------------------------------------------------------------

        private const int CheckActual = 4;

        private void BuildCheck()
        {
            _check = AddSheet("库存盘点", "stock.check.lines", new[] { "条码", "品名", "单位", "#账面库存", "#实盘数量" }, LoadCheck);
            Editable(_check, CheckActual);
            Caption(_check, "条码/品名/分类");
            _checkKw = Box(_check, 180, LoadCheck);
            Btn(_check, "载入商品", LoadCheck, true);
            Btn(_check, "提交盘点", SubmitCheck);
        }

        private void LoadCheck()
        {
            JArray rows = Fetch(_check, "/api/goods/list?keyword=" + Uri.EscapeDataString(_checkKw.Text.Trim()));
            if (rows == null) return;
            Fill(_check, rows, o => new object[] { Str(o["barcode"]), Str(o["name"]), Str(o["unit"]), Fmt(Num(o["stockQty"])), "" });
            _check.Status.Text = "共 " + rows.Count + " 种商品；填了实盘数量的行才提交";
        }

        private void SubmitCheck()
        {
            _check.Grid.EndEdit();
            JArray items = new JArray();
            foreach (DataGridViewRow row in _check.Grid.Rows)
            {
                string text = (row.Cells[CheckActual].Value ?? "").ToString().Trim();
                if (text.Length == 0) continue;
                double actual;
                if (!TryNum(text, out actual))
                {
                    UiKit.Error(this, "「" + Str(((JObject)row.Tag)["name"]) + "」的实盘数量不正确", "错误");
                    return;
                }
                items.Add(new JObject { ["barcode"] = Str(((JObject)row.Tag)["barcode"]), ["actualQty"] = actual });
            }
            ApiResult r = Run(() => _api.Post("/api/stock/check", new JObject { ["items"] = items }));
            if (r == null) return;
            StockChanged();
            LoadCheck();
            UiKit.Info(this, "盘点完成：单号 " + Str(r.Data["checkNo"]) + "，盘点 " + Str(r.Data["checked"]) + " 项，调整 "
                + Str(r.Data["adjusted"]) + " 项", "提示");
        }

        private void BuildChecks()
        {
            _checks = AddSheet("盘点记录", "stock.checks", new[] { "盘点单号", "#盘点项数", "#调整项数", "操作员", "时间" }, LoadChecks);
            _checksFrom = DateBtn(_checks, "起");
            _checksTo = DateBtn(_checks, "止");
            Btn(_checks, "查询", LoadChecks, true);
            Btn(_checks, "查看明细", OpenCheck);
            _checks.Grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenCheck(); };
        }

        private void LoadChecks()
        {
            JArray rows = Fetch(_checks, "/api/stock/checks?limit=500" + Range(_checksFrom, _checksTo));
            if (rows == null) return;
            Fill(_checks, rows, o => new object[]
            {
                Str(o["checkNo"]), Fmt(Num(o["itemCount"])), Fmt(Num(o["adjustedCount"])), Str(o["operator"]), Str(o["createTime"])
            });
            _checks.Status.Text = "共 " + rows.Count + " 次盘点";
        }

        private void OpenCheck()
        {
            JObject o = Selected(_checks);
            if (o == null) return;
            ApiResult r = Run(() => _api.Get("/api/stock/checks/" + Uri.EscapeDataString(Str(o["checkNo"]))));
            if (r == null) return;
            StringBuilder sb = new StringBuilder();
            foreach (JToken t in (r.Data["items"] as JArray) ?? new JArray())
            {
                double diff = Num(t["diff"]);
                sb.Append(Str(t["name"])).Append("：账面 ").Append(Fmt(Num(t["bookQty"]))).Append(" → 实盘 ")
                  .Append(Fmt(Num(t["actualQty"]))).Append(diff == 0 ? "" : "（" + (diff > 0 ? "盘盈 " : "盘亏 ") + Fmt(Math.Abs(diff)) + "）")
                  .Append("\r\n");
            }
            UiKit.Info(this, sb.ToString().TrimEnd(), "盘点单 " + Str(o["checkNo"]));
        }

        // ---- 库存预警 / 库存流水 ---------------------------------------------------

        private void BuildWarning()
        {
            _warning = AddSheet("库存预警", "stock.warning", new[] { "条码", "品名", "分类", "#库存", "#预警值" }, LoadWarning);
            Btn(_warning, "刷新", LoadWarning, true);
        }

        private void LoadWarning()
        {
            JArray rows = Fetch(_warning, "/api/stock/warning");
            if (rows == null) return;
            Fill(_warning, rows, o => new object[]
            {
                Str(o["barcode"]), Str(o["name"]), Str(o["category"]), StockText(o), Fmt(Num(o["warnQty"]))
            });
            _warning.Status.Text = rows.Count == 0 ? "没有低于预警值的商品" : "共 " + rows.Count + " 种商品库存不高于预警值";
        }

        private void BuildFlow()
        {
            _flow = AddSheet("库存流水", "stock.flow",
                new[] { "时间", "条码", "品名", "业务", "单号", "#数量", "#进价", "#成本价", "#金额", "#结存", "操作员" }, LoadFlow);
            _flowFrom = DateBtn(_flow, "起");
            _flowTo = DateBtn(_flow, "止");
            Caption(_flow, "条码");
            _flowBarcode = Box(_flow, 150, LoadFlow);
            Btn(_flow, "查询", LoadFlow, true);
        }

        private void LoadFlow()
        {
            JArray rows = Fetch(_flow, "/api/stock/flow?limit=1000" + Range(_flowFrom, _flowTo)
                + "&barcode=" + Uri.EscapeDataString(_flowBarcode.Text.Trim()));
            if (rows == null) return;
            Fill(_flow, rows, o => new object[]
            {
                Str(o["createTime"]), Str(o["barcode"]), Str(o["name"]), Str(o["bizType"]), Str(o["bizNo"]),
                Fmt(Num(o["qty"])), F2(Num(o["inPrice"])), F2(Num(o["costPrice"])), F2(Num(o["amount"])),
                Fmt(Num(o["balanceQty"])), Str(o["operator"])
            });
            _flow.Status.Text = "共 " + rows.Count + " 条" + (rows.Count >= 1000 ? " · 已达单次上限 1000 条，可缩小日期范围" : "");
        }

        // ---- 采购退货 ------------------------------------------------------------

        private void BuildRefund()
        {
            _refund = AddSheet("采购退货", "stock.refund.lines", new[] { "条码", "品名", "#数量", "#单价", "#金额" }, LoadSupplierNames);
            Caption(_refund, "供货商");
            _refundSupplier = Combo(_refund, 160, false);
            Caption(_refund, "备注");
            _refundRemark = Box(_refund, 120, null);
            Btn(_refund, "选择原入库单", PickRefundOrder);
            Btn(_refund, "添加商品", AddRefundLine);
            Btn(_refund, "移除", () => RemoveLine(_refund));
            Btn(_refund, "清空", ClearRefund);
            Btn(_refund, "提交退货", SubmitRefund, true);
            _refundOrder = Caption(_refund, "");
        }

        private void ClearRefund()
        {
            _refund.Grid.Rows.Clear();
            _refundOrderNo = null;
            _refundOrder.Text = "";
        }

        private void AddRefundRow(JObject line)
        {
            double qty = Num(line["qty"]), price = Num(line["inPrice"]);
            int idx = _refund.Grid.Rows.Add(Str(line["barcode"]), Str(line["name"]), Fmt(qty), F2(price), F2(qty * price));
            _refund.Grid.Rows[idx].Tag = line;
        }

        /// <summary>选原入库单：载入该单明细作退货明细，供货商随单。</summary>
        private void PickRefundOrder()
        {
            string orderNo;
            using (PurchaseOrderPickDialog dlg = new PurchaseOrderPickDialog(_api))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                orderNo = dlg.PickedOrderNo;
            }
            ApiResult r = Run(() => _api.Get("/api/stock/in/orders/" + Uri.EscapeDataString(orderNo)));
            if (r == null) return;
            ClearRefund();
            _refundOrderNo = orderNo;
            _refundOrder.Text = "原入库单 " + orderNo;
            _refundSupplier.Text = Str(r.Data["supplier"]);
            foreach (JToken t in (r.Data["items"] as JArray) ?? new JArray())
                if (t is JObject line) AddRefundRow(line);
            _refund.Status.Text = "已载入 " + _refund.Grid.Rows.Count + " 项，可移除不退的商品";
        }

        private void AddRefundLine()
        {
            using (RefundAddDialog dlg = new RefundAddDialog(_api, _refundSupplier.Text.Trim()))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                AddRefundRow(dlg.Result);
            }
            _refund.Status.Text = "明细 " + _refund.Grid.Rows.Count + " 项";
        }

        private void SubmitRefund()
        {
            string supplier = _refundSupplier.Text.Trim();
            JArray items = new JArray();
            foreach (DataGridViewRow row in _refund.Grid.Rows)
            {
                JObject line = (JObject)row.Tag;
                items.Add(new JObject { ["barcode"] = Str(line["barcode"]), ["qty"] = Num(line["qty"]), ["inPrice"] = Num(line["inPrice"]) });
            }
            JObject body = new JObject
            {
                ["orderNo"] = _refundOrderNo,
                ["supplier"] = supplier,
                ["supplierId"] = SupplierId(supplier),
                ["remark"] = _refundRemark.Text.Trim(),
                ["items"] = items
            };
            ApiResult r = Run(() => _api.Post("/api/purchase/refund/batch", body));
            if (r == null) return;
            ClearRefund();
            _refundRemark.Text = "";
            StockChanged();
            _refund.Status.Text = "已退货：" + Str(r.Data["refundNo"]);
            UiKit.Info(this, "退货成功：单号 " + Str(r.Data["refundNo"]) + "，" + Str(r.Data["itemCount"]) + " 项，合计 "
                + Money(Num(r.Data["totalAmount"])), "提示");
        }

        private void BuildRefunds()
        {
            _refunds = AddSheet("退货单", "stock.refunds",
                new[] { "退货单号", "原入库单", "供货商", "#项数", "#数量", "#金额", "操作员", "时间" }, LoadRefunds);
            _refundsFrom = DateBtn(_refunds, "起");
            _refundsTo = DateBtn(_refunds, "止");
            Caption(_refunds, "单号");
            _refundsKw = Box(_refunds, 150, LoadRefunds);
            Btn(_refunds, "查询", LoadRefunds, true);
            Btn(_refunds, "查看明细", OpenRefund);
            _refunds.Grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenRefund(); };
        }

        private void LoadRefunds()
        {
            JArray rows = Fetch(_refunds, "/api/purchase/refunds?limit=500" + Range(_refundsFrom, _refundsTo)
                + "&keyword=" + Uri.EscapeDataString(_refundsKw.Text.Trim()));
            if (rows == null) return;
            Fill(_refunds, rows, o => new object[]
            {
                Str(o["refundNo"]), Str(o["orderNo"]), Str(o["supplier"]), Fmt(Num(o["itemCount"])), Fmt(Num(o["totalQty"])),
                Money(Num(o["totalAmount"])), Str(o["operator"]), Str(o["createTime"])
            });
            _refunds.Status.Text = "共 " + rows.Count + " 单";
        }

        private void OpenRefund()
        {
            JObject o = Selected(_refunds);
            if (o == null) return;
            ApiResult r = Run(() => _api.Get("/api/purchase/refunds/" + Uri.EscapeDataString(Str(o["refundNo"]))));
            if (r == null) return;
            StringBuilder sb = new StringBuilder();
            foreach (JToken t in (r.Data["items"] as JArray) ?? new JArray())
            {
                sb.Append(Str(t["name"])).Append("（").Append(Str(t["barcode"])).Append("）× ").Append(Fmt(Num(t["qty"])))
                  .Append(" @ ").Append(Money(Num(t["inPrice"]))).Append(" = ").Append(Money(Num(t["amount"]))).Append("\r\n");
            }
            sb.Append("合计 ").Append(Money(Num(r.Data["totalAmount"])));
            UiKit.Info(this, sb.ToString(), "退货单 " + Str(o["refundNo"]));
        }

        // ---- 供货商 --------------------------------------------------------------

        private void BuildSuppliers()
        {
            _suppliers = AddSheet("供货商", "stock.suppliers",
                new[] { "名称", "联系人", "电话", "#进货金额", "#已付", "#退货", "应付款", "备注" }, LoadSuppliers);
            Caption(_suppliers, "名称/联系人/电话");
            _supplierKw = Box(_suppliers, 160, LoadSuppliers);
            Btn(_suppliers, "查询", LoadSuppliers, true);
            Btn(_suppliers, "新增供货商", () => EditSupplier(null)).Margin = new Padding(24, 3, 3, 3);
            Btn(_suppliers, "编辑", () => { JObject s = Selected(_suppliers); if (s != null) EditSupplier(s); });
            Btn(_suppliers, "详情/付款", OpenSupplier);
            Btn(_suppliers, "删除", DeleteSupplier);
            _suppliers.Grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenSupplier(); };
        }

        private void LoadSuppliers()
        {
            JArray rows = Fetch(_suppliers, "/api/supplier/list?keyword=" + Uri.EscapeDataString(_supplierKw.Text.Trim()));
            if (rows == null) return;
            Fill(_suppliers, rows, o => new object[]
            {
                Str(o["name"]), Str(o["contact"]), Str(o["phone"]), Money(Num(o["purchaseTotal"])), Money(Num(o["paidTotal"])),
                Money(Num(o["refundTotal"])), PayableText(Num(o["payable"])), Str(o["remark"])
            });
            _suppliers.Status.Text = "共 " + rows.Count + " 家供货商";
        }

        private void EditSupplier(JObject row)
        {
            using (SupplierEditDialog dlg = new SupplierEditDialog(_api, row))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
            }
            LoadSuppliers();
            LoadSupplierNames();
        }

        private void OpenSupplier()
        {
            JObject s = Selected(_suppliers);
            if (s == null) return;
            using (SupplierDetailDialog dlg = new SupplierDetailDialog(_api, s))
            {
                dlg.ShowDialog(this);
                if (dlg.Changed) LoadSuppliers();
            }
        }

        private void DeleteSupplier()
        {
            JObject s = Selected(_suppliers);
            if (s == null) return;
            if (!UiKit.Confirm(this, "删除供货商「" + Str(s["name"]) + "」？", "确认删除")) return;
            if (Run(() => _api.Delete("/api/supplier/" + (long)Num(s["id"]))) == null) return;
            LoadSuppliers();
            LoadSupplierNames();
        }

        // ---- 效期管理 ------------------------------------------------------------

        private static readonly string[] ExpiryViews = { "open", "pending", "active", "closed", "all" };

        private void BuildExpiry()
        {
            _expiry = AddSheet("效期管理", "stock.expiry",
                new[] { "条码", "品名", "批号", "生产日期", "到期日", "#剩余天数", "#数量", "#未处置", "状态" }, LoadExpiry);
            _expiryView = Combo(_expiry, 120, true);
            _expiryView.Items.AddRange(new object[] { "进行中", "待定日期", "已定日期", "已结束", "全部" });
            _expiryView.SelectedIndex = 0;
            _expiryView.SelectedIndexChanged += (s, e) => LoadExpiry();
            Caption(_expiry, "条码/品名/批号");
            _expiryKw = Box(_expiry, 140, LoadExpiry);
            Btn(_expiry, "查询", LoadExpiry, true);
            Btn(_expiry, "添加", AddExpiry).Margin = new Padding(24, 3, 3, 3);
            Btn(_expiry, "编辑", EditExpiry);
            Btn(_expiry, "已售完", ClearExpiry);
            Btn(_expiry, "报损", ScrapExpiry);
            _expirySummary = Caption(_expiry, "");
            _expirySummary.Margin = new Padding(16, _expirySummary.Margin.Top, 0, 0);
            _expiry.Grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditExpiry(); };
        }

        private void LoadExpiry()
        {
            JArray rows = Fetch(_expiry, "/api/expiry/list?view=" + ExpiryViews[Math.Max(0, _expiryView.SelectedIndex)]
                + "&keyword=" + Uri.EscapeDataString(_expiryKw.Text.Trim()));
            if (rows == null) return;
            Fill(_expiry, rows, o => new object[]
            {
                Str(o["barcode"]), Str(o["name"]), Str(o["batchNo"]), Str(o["productionDate"]), Str(o["expireDate"]),
                Str(o["daysLeft"]), Fmt(Num(o["qty"])), Fmt(Num(o["remainQty"])), Str(o["state"])
            });
            _expiry.Status.Text = "共 " + rows.Count + " 个批次";
            try
            {
                ApiResult r = _api.Get("/api/expiry/summary");
                _expirySummary.Text = r.Ok
                    ? "待定日期 " + Str(r.Data["pending"]) + " · 临期 " + Str(r.Data["expiring"]) + " · 已过期 " + Str(r.Data["expired"])
                    : "";
            }
            catch (ApiClientException) { _expirySummary.Text = ""; }
        }

        /// <summary>效期登记的请求体：空日期以 null 发出（清空），服务端不补推。</summary>
        private static JObject ExpiryBody(ExpiryEditDialog dlg)
        {
            return new JObject
            {
                ["productionDate"] = dlg.ProductionDate,
                ["shelfLifeDays"] = dlg.ShelfLifeDays,
                ["expireDate"] = dlg.ExpireDate,
                ["qty"] = dlg.Qty
            };
        }

        private void AddExpiry()
        {
            List<JObject> picked;
            using (GoodsPickDialog dlg = new GoodsPickDialog(_api, "选择商品（加入效期管理）"))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Selected.Count == 0) return;
                picked = new List<JObject>(dlg.Selected);
            }
            foreach (JObject g in picked)
            {
                using (ExpiryEditDialog dlg = new ExpiryEditDialog(Str(g["name"]), null, (long)Num(g["shelfLifeDays"]), null,
                    Math.Max(0, Num(g["stockQty"])), true))
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) continue;
                    JObject body = ExpiryBody(dlg);
                    body["barcode"] = Str(g["barcode"]);
                    if (Run(() => _api.Post("/api/expiry/add", body)) == null) break;
                }
            }
            LoadExpiry();
        }

        private void EditExpiry()
        {
            JObject b = Selected(_expiry);
            if (b == null) return;
            using (ExpiryEditDialog dlg = new ExpiryEditDialog(Str(b["name"]), Str(b["productionDate"]), (long)Num(b["shelfLifeDays"]),
                Str(b["expireDate"]), Num(b["qty"])))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                JObject body = ExpiryBody(dlg);
                body["id"] = b["id"];
                if (Run(() => _api.Post("/api/expiry/update", body)) == null) return;
            }
            LoadExpiry();
        }

        private void ClearExpiry()
        {
            JObject b = Selected(_expiry);
            if (b == null) return;
            if (!UiKit.Confirm(this, "批次 " + Str(b["batchNo"]) + "（" + Str(b["name"]) + "）已售完，结清该批次？", "确认")) return;
            if (Run(() => _api.Post("/api/expiry/clear", new JObject { ["id"] = b["id"] })) == null) return;
            LoadExpiry();
        }

        private void ScrapExpiry()
        {
            JObject b = Selected(_expiry);
            if (b == null) return;
            string qty = NumPadDialog.Show(this, "报损数量（扣减库存）", Fmt(Num(b["remainQty"])));
            if (qty == null) return;
            double v;
            SaleFlowPageImpl.TryNum(qty, out v);
            if (Run(() => _api.Post("/api/expiry/scrap", new JObject { ["id"] = b["id"], ["qty"] = v })) == null) return;
            StockChanged();
            LoadExpiry();
        }

        // ---- 进销存弹窗共用的小工具 ----------------------------------------------

        /// <summary>列表「上次进价」列：有上次进价用上次进价，否则用成本价。</summary>
        public static double ShownPrice(JObject goods)
        {
            JToken last = goods["lastInPrice"];
            return last != null && last.Type != JTokenType.Null ? MemberPageImpl.Num(last) : MemberPageImpl.Num(goods["costPrice"]);
        }

        /// <summary>
        /// 按供货商查上次进价（该供货商优先，其次任意供货商），查不到或查询失败回落成本价。
        /// </summary>
        public static double LastOrCostPrice(ApiClient api, string barcode, double costPrice, string supplier)
        {
            try
            {
                string q = "/api/goods/lookup?code=" + Uri.EscapeDataString(barcode ?? "");
                if (!string.IsNullOrEmpty(supplier)) q += "&supplier=" + Uri.EscapeDataString(supplier);
                ApiResult r = api.Get(q);
                JObject main = r.Ok && r.Data != null ? r.Data["main"] as JObject : null;
                JToken last = main == null ? null : main["lastInPrice"];
                return last != null && last.Type != JTokenType.Null ? MemberPageImpl.Num(last) : costPrice;
            }
            catch (ApiClientException) { return costPrice; }
        }

        /// <summary>应付款文字：正数欠款、负数预付、±0.005 以内为已结清。</summary>
        public static string PayableText(double payable)
        {
            if (payable > 0.005) return "¥" + payable.ToString("F2", CultureInfo.InvariantCulture) + "（欠款）";
            if (payable < -0.005) return "¥" + (-payable).ToString("F2", CultureInfo.InvariantCulture) + "（预付）";
            return "¥0.00（已结清）";
        }
    }
}
