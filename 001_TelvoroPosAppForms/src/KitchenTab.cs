/*
 * Implements the settings tab for kitchen printers. It loads the printer list and category names
 * from the settings API, keeps the printers as a local list of JSON objects, and shows one grid
 * row per printer. Add, edit and delete change only that local list through KitchenPrinterDialog
 * and then rebuild the grid; nothing reaches the server until SaveAll posts the whole list. Grid
 * row indexes are used directly as positions in the list, so every path that changes the list
 * rebuilds the grid in list order. Probing posts one printer's address to a device endpoint and
 * writes the result into that row's state cell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>设置 → 厨打设置：厨房打印机列表，绑定分类 / 单品、每台打印格式，结算后按商品明细自动分单打印。</summary>
    internal class KitchenTab : TabPage
    {
        private readonly ApiClient _api;
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
        /// <summary>
        /// Working copy of the printer objects, in the same order as the grid rows; edits stay here
        /// until saved.
        /// </summary>
        private readonly List<JObject> _printers = new List<JObject>();
        /// <summary>
        /// Category names from the last load; they are handed to the printer dialog as choices and
        /// are not sent back on save.
        /// </summary>
        private readonly List<string> _categories = new List<string>();

        public KitchenTab(ApiClient api)
        {
            _api = api;
            Text = "厨打设置";
            BackColor = UiKit.Bg;

            Label tip = UiKit.Label("厨房打印机按 IP 直连出单（网口机 / TCP 9100）；可绑定分类、指定单品或排除个别单品，每台可设打印格式（份数 / 字号 / 内容）；结算后按商品明细自动分单。修改后请点「保存设置」。", UiKit.FontSmall, UiKit.TextSub);
            tip.Location = new Point(12, 12);
            // A maximum height of 0 lets the label wrap at this width with no height limit.
            tip.MaximumSize = new Size(880, 0);

            _grid.Location = new Point(12, 52);
            _grid.Size = new Size(880, 400);
            UiKit.StyleGrid(_grid, "settings.kitchen", true);
            _grid.Columns.Add("name", "名称");
            _grid.Columns.Add("ip", "IP 地址");
            _grid.Columns.Add("port", "端口");
            _grid.Columns.Add("cats", "按分类出单");
            _grid.Columns.Add("items", "按单品出单");
            _grid.Columns.Add("excl", "排除单品");
            _grid.Columns.Add("fmt", "打印格式");
            _grid.Columns.Add("state", "状态");
            // These column weights add up to 100, so each is roughly a percentage; the category
            // column gets the largest share at 19.
            _grid.Columns["name"].FillWeight = 12f;
            _grid.Columns["ip"].FillWeight = 14f;
            _grid.Columns["port"].FillWeight = 7f;
            _grid.Columns["cats"].FillWeight = 19f;
            _grid.Columns["items"].FillWeight = 12f;
            _grid.Columns["excl"].FillWeight = 12f;
            // Sorting is turned off because SelectedIndex uses the row index as a position in
            // _printers, and a sorted grid would break that link.
            foreach (DataGridViewColumn c in _grid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            _grid.Columns["fmt"].FillWeight = 13f;
            _grid.Columns["state"].FillWeight = 11f;
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditSelected(); };

            int row = 470;
            Button btnAdd = UiKit.PrimaryButton("新增打印机", 110, 34); btnAdd.Location = new Point(12, row);
            btnAdd.Click += (s, e) => AddNew();
            Button btnEdit = UiKit.Button("编辑", 80, 34); btnEdit.Location = new Point(132, row);
            btnEdit.Click += (s, e) => EditSelected();
            Button btnDel = UiKit.DangerOutlineButton("删除", 80, 34); btnDel.Location = new Point(222, row);
            btnDel.Click += (s, e) => DeleteSelected();
            Button btnProbe = UiKit.Button("检测通断", 96, 34); btnProbe.Location = new Point(322, row);
            btnProbe.Click += (s, e) => ProbeSelected(false);
            Button btnAll = UiKit.Button("全部检测", 96, 34); btnAll.Location = new Point(428, row);
            btnAll.Click += (s, e) => ProbeAll();
            Button btnTest = UiKit.Button("测试打单", 96, 34); btnTest.Location = new Point(534, row);
            btnTest.Click += (s, e) => ProbeSelected(true);
            Button btnSave = UiKit.PrimaryButton("保存设置", 110, 34); btnSave.Location = new Point(644, row);
            btnSave.Click += (s, e) => SaveAll();
            _status.Location = new Point(12, row + 48);
            _status.AutoSize = true;

            Controls.AddRange(new Control[] { tip, _grid, btnAdd, btnEdit, btnDel, btnProbe, btnAll, btnTest, btnSave, _status });

            Action relayout = () =>
            {
                // The grid and tip follow the tab's width with a scaled 12-pixel margin on each
                // side, but never get narrower than the scaled 360; the grid keeps its height and
                // the buttons keep fixed positions.
                int w = Math.Max(UiKit.Dpi(360), ClientSize.Width - UiKit.Dpi(24));
                tip.MaximumSize = new Size(w, 0);
                _grid.Size = new Size(w, _grid.Height);
            };
            Resize += (s, e) => relayout();
            relayout();

            // The data is reloaded each time the tab is shown, which discards added, edited or
            // deleted printers that were not saved; a dialog closing over it does not reload.
            VisibleChanged += (s, e) => { if (Visible) Load(); };
        }

        private void Load()
        {
            try
            {
                var r = _api.Get("/api/settings/kitchen");
                // A failed response returns before the lists are cleared, so the grid keeps
                // showing the previous data.
                if (!r.Ok) { _status.Text = r.Message; return; }
                JObject root = r.Data as JObject;
                _printers.Clear();
                _categories.Clear();
                if (root != null)
                {
                    var pl = root["printers"] as JArray;
                    // Entries that are not JSON objects are skipped, and categories that give an
                    // empty string are dropped.
                    if (pl != null) foreach (JToken t in pl) { JObject p = t as JObject; if (p != null) _printers.Add(p); }
                    JArray cats = root["categories"] as JArray;
                    if (cats != null) foreach (JToken t in cats) { string c = MemberPageImpl.Str(t); if (c.Length > 0) _categories.Add(c); }
                }
                RebuildGrid();
                _status.Text = _printers.Count == 0 ? "尚未配置厨房打印机（点「新增打印机」添加）" : ("共 " + _printers.Count + " 台厨房打印机；分类 " + _categories.Count + " 个");
            }
            catch (ApiClientException ex) { _status.Text = ex.Message; }
        }

        /// <summary>
        /// Rows are rebuilt in list order and each row's Tag holds its printer object, which keeps
        /// row index and list position the same. Every row starts as "not checked," so probe
        /// results are lost whenever the grid is rebuilt.
        /// </summary>
        private void RebuildGrid()
        {
            _grid.Rows.Clear();
            foreach (JObject p in _printers)
            {
                // Missing or non-array lists count as empty, so those cells stay blank.
                JArray cats = p["categories"] as JArray ?? new JArray();
                JArray items = p["items"] as JArray ?? new JArray();
                JArray excl = p["excludeItems"] as JArray ?? new JArray();
                StringBuilder catText = new StringBuilder();
                foreach (JToken c in cats) { if (catText.Length > 0) catText.Append("、"); catText.Append(MemberPageImpl.Str(c)); }
                StringBuilder itemText = new StringBuilder();
                foreach (JToken c in items) { if (itemText.Length > 0) itemText.Append("、"); itemText.Append(MemberPageImpl.Str(c)); }
                StringBuilder exclText = new StringBuilder();
                foreach (JToken c in excl) { if (exclText.Length > 0) exclText.Append("、"); exclText.Append(MemberPageImpl.Str(c)); }
                // The item and exclude columns show only counts; the full names, joined with the
                // Chinese list comma, go into the cell tooltips.
                string itemStat = items.Count == 0 ? "" : (items.Count + " 个单品");
                string exclStat = excl.Count == 0 ? "" : (excl.Count + " 个");
                JObject fmt = p["format"] as JObject;
                // With no format object the copy count is 1. Other values are cast to int, which
                // truncates them, and anything below 1 is raised to 1. For example, copies 0 shows
                // "1 份", and copies 3 with itemSize 2 shows "3 份·加大".
                int copies = fmt == null ? 1 : (int)MemberPageImpl.Num(fmt["copies"]);
                if (copies < 1) copies = 1;
                string fmtText = copies + " 份" + (fmt != null && (int)MemberPageImpl.Num(fmt["itemSize"]) == 2 ? "·加大" : "");
                int idx = _grid.Rows.Add(MemberPageImpl.Str(p["name"]), MemberPageImpl.Str(p["ip"]), MemberPageImpl.Str(p["port"]), catText.ToString(), itemStat, exclStat, fmtText, "未检测");
                DataGridViewRow row = _grid.Rows[idx];
                row.Tag = p;
                row.Cells["cats"].ToolTipText = catText.ToString();
                row.Cells["items"].ToolTipText = itemText.ToString();
                row.Cells["excl"].ToolTipText = exclText.ToString();
                row.Cells["state"].Style.ForeColor = UiKit.TextSub;
            }
        }

        private int SelectedIndex()
        {
            // Returns -1 when no row is selected; callers also check the index against the list
            // length.
            return _grid.SelectedRows.Count > 0 ? _grid.SelectedRows[0].Index : -1;
        }

        // ---------- 新增 / 编辑 / 删除 ----------
        private void AddNew()
        {
            KitchenPrinterDialog dlg = new KitchenPrinterDialog(_api, _categories, null);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The new printer goes at the end of the list, so after the rebuild it appears as the
            // last row.
            _printers.Add(dlg.Result);
            RebuildGrid();
            _status.Text = "已添加（记得点「保存设置」）";
        }

        private void EditSelected()
        {
            int idx = SelectedIndex();
            if (idx < 0 || idx >= _printers.Count) { UiKit.Info(this, "请先选中一行打印机", "提示"); return; }
            KitchenPrinterDialog dlg = new KitchenPrinterDialog(_api, _categories, _printers[idx]);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // The dialog's result object replaces the old entry at the same position instead of
            // changing it in place.
            _printers[idx] = dlg.Result;
            RebuildGrid();
            // Clearing the rows drops the selection, so the edited row is selected again.
            if (idx < _grid.Rows.Count) _grid.Rows[idx].Selected = true;
            _status.Text = "已修改（记得点「保存设置」）";
        }

        private void DeleteSelected()
        {
            int idx = SelectedIndex();
            if (idx < 0 || idx >= _printers.Count) { UiKit.Info(this, "请先选中一行打印机", "提示"); return; }
            string name = MemberPageImpl.Str(_printers[idx]["name"]);
            string ip = MemberPageImpl.Str(_printers[idx]["ip"]);
            // If the printer has no name, the confirmation names it by its IP address.
            if (!UiKit.Confirm(this, "确认删除厨房打印机「" + (name.Length > 0 ? name : ip) + "」？", "确认")) return;
            _printers.RemoveAt(idx);
            RebuildGrid();
            _status.Text = "已删除（记得点「保存设置」）";
        }

        // ---------- 通断 / 测试 ----------
        private void ProbeSelected(bool testPrint)
        {
            int idx = SelectedIndex();
            if (idx < 0 || idx >= _printers.Count) { UiKit.Info(this, "请先选中一行打印机", "提示"); return; }
            ProbeAt(idx, testPrint);
        }

        private void ProbeAll()
        {
            if (_printers.Count == 0) { UiKit.Info(this, "尚未配置厨房打印机", "提示"); return; }
            _status.Text = "正在检测 " + _printers.Count + " 台…";
            // Printers are checked one after another in list order. Each check overwrites the
            // status line, and the completion time then replaces the last per-printer message.
            for (int i = 0; i < _printers.Count; i++) ProbeAt(i, false);
            _status.Text = "检测完成（" + DateTime.Now.ToString("HH:mm:ss") + "）";
        }

        private void ProbeAt(int index, bool testPrint)
        {
            JObject p = _printers[index];
            string ip = MemberPageImpl.Str(p["ip"]);
            string name = MemberPageImpl.Str(p["name"]);
            // A missing, zero or negative port is sent as 9100, the raw TCP printing port named in
            // the tip text.
            double port = MemberPageImpl.Num(p["port"]);
            try
            {
                JObject body = new JObject { ["ip"] = ip, ["name"] = name, ["port"] = port <= 0 ? 9100 : port, ["test"] = testPrint };
                var r = _api.Post("/api/device/kitchen-test", body);
                // A printer counts as reachable only when the API call succeeds and its data
                // reports ok; "sent" is read the same way and shows whether a test ticket went
                // out.
                bool ok = r.Ok && MemberPageImpl.Bool(r.Data?["ok"]);
                bool sent = r.Ok && MemberPageImpl.Bool(r.Data?["sent"]);
                // When the call succeeded, the error comes from the response data; otherwise it is
                // the API message. An empty error is shown as "cannot connect."
                string err = r.Ok && r.Data != null ? MemberPageImpl.Str(r.Data["error"]) : r.Message;
                DataGridViewRow row = _grid.Rows[index];
                if (ok)
                {
                    row.Cells["state"].Value = sent ? "通·已打单" : "通";
                    row.Cells["state"].Style.ForeColor = UiKit.Success;
                    _status.Text = ip + " 连通" + (sent ? "，测试单已发送" : "");
                }
                else
                {
                    row.Cells["state"].Value = "不通";
                    row.Cells["state"].Style.ForeColor = UiKit.Danger;
                    _status.Text = ip + " 不通：" + (err.Length == 0 ? "无法连接" : err);
                }
            }
            catch (ApiClientException ex)
            {
                // An exception from the client marks the row unreachable, just like a negative
                // result.
                _grid.Rows[index].Cells["state"].Value = "不通";
                _grid.Rows[index].Cells["state"].Style.ForeColor = UiKit.Danger;
                _status.Text = ex.Message;
            }
        }

        // ---------- 保存 ----------
        private void SaveAll()
        {
            try
            {
                JArray arr = new JArray();
                // Each printer is deep-cloned, so the request body gets its own copies and the
                // objects in _printers are not attached to the new array.
                foreach (JObject p in _printers) arr.Add(p.DeepClone());
                // The body holds only the full printer list; category names are not included.
                JObject body = new JObject { ["printers"] = arr };
                var r = _api.Post("/api/settings/kitchen", body);
                if (!r.Ok) { UiKit.Error(this, r.Message, "错误"); return; }
                // The status reports the saved count and time. The unsaved-change flag is only a
                // status message, so nothing else tracks whether a save is needed.
                _status.Text = "已保存 " + _printers.Count + " 台（即时生效，" + DateTime.Now.ToString("HH:mm:ss") + "）";
            }
            catch (ApiClientException ex) { UiKit.Error(this, ex.Message, "错误"); }
        }
    }
}
