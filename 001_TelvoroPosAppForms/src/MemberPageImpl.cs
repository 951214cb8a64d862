/*
 * Shows the member list for one keyword and hosts the member tools: add, detail, CSV import,
 * categories and rules. The list loads synchronously from the server. Each grid row keeps its
 * source JSON object in Tag, and SelectedPhone and Reselect read the phone back from there. Most
 * dialogs are followed by a reload and, where a phone is known, by selecting that member again.
 * The static helpers at the end turn loosely typed JSON into text, numbers and flags, and other
 * forms in the namespace call them too.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 会员管理：会员列表（手机号 / 姓名 / 拼音首字母查询）、新增会员、会员详情（充值 / 积分 / 流水）、
    /// 会员类别、会员设置（规则 / 积分开关）、CSV 导入。
    /// 另放各页共用的 JSON 取值与数字格式小工具。
    /// </summary>
    public class MemberPageImpl : PageBase
    {
        private readonly TextBox _kw;
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        /// <summary>
        /// Set for the whole of LoadList; a call made while it is set returns at once.
        /// </summary>
        private bool _loading;

        public MemberPageImpl(AppHost host, ApiClient api, Session session)
            : base(host, api, session)
        {
            Text = "会员管理";

            FlowLayoutPanel toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 56,
                Padding = new Padding(14, 12, 14, 0),
                WrapContents = false,
                BackColor = UiKit.CardBg
            };
            Label lKw = UiKit.Label("手机号/姓名/拼音首字母", UiKit.FontNormal, UiKit.TextSub);
            _kw = UiKit.Input(200, "");
            // The flow panel lines controls up by their top edge, so the label and the input get
            // top margins that centre them on the 32-high buttons (whose top margin is 3).
            lKw.Margin = new Padding(0, 3 + (32 - lKw.PreferredHeight) / 2, 6, 0);
            // Both margins use the same formula; for example, a control 20 high gets a top margin
            // of 3 + (32 - 20) / 2 = 9.
            _kw.Margin = new Padding(0, 3 + (32 - _kw.Height) / 2, 8, 0);
            _kw.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadList(); } };
            Button query = UiKit.PrimaryButton("查询", 84, 32, null);
            query.Click += (s, e) => LoadList();
            Button add = UiKit.Button("新增会员", 96, 32, null);
            // The wider left margin sets the action buttons apart from the search group.
            add.Margin = new Padding(24, 3, 3, 3);
            add.Click += (s, e) => AddMember();
            Button detail = UiKit.Button("会员详情", 96, 32, null);
            detail.Click += (s, e) => OpenDetail();
            Button import = UiKit.Button("导入会员", 96, 32, null);
            import.Click += (s, e) => ImportCsv();
            Button category = UiKit.Button("会员类别", 96, 32, null);
            category.Click += (s, e) => OpenCategories();
            Button settings = UiKit.Button("会员设置", 96, 32, null);
            settings.Click += (s, e) => OpenSettings();
            // 规则与积分开关只对有「会员规则配置」权限的账号开放
            settings.Visible = _session.HasPermission("BACK_MEMBER_RULES");
            toolbar.Controls.AddRange(new Control[] { lKw, _kw, query, add, detail, import, category, settings });

            Panel status = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = UiKit.CardBg };
            status.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 1, BackColor = UiKit.Divider });
            _status.Location = new Point(14, 6);
            status.Controls.Add(_status);

            _grid.Dock = DockStyle.Fill;
            UiKit.StyleGrid(_grid, "member.list");
            AddCol("手机号", 120, false);
            AddCol("姓名", 100, false);
            AddCol("会员类别", 100, false);
            AddCol("积分", 80, true);
            AddCol("余额", 90, true);
            AddCol("注册来源", 80, false);
            AddCol("注册时间", 140, false);
            // Header clicks report RowIndex -1 and are ignored.
            _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenDetail(); };

            Controls.Add(_grid);
            Controls.Add(status);
            Controls.Add(toolbar);
        }

        /// <summary>
        /// FillWeight sets each column's share of the width relative to the others, and numeric
        /// columns are right-aligned.
        /// </summary>
        private void AddCol(string header, int weight, bool right)
        {
            DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                FillWeight = weight
            };
            if (right)
            {
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            }
            _grid.Columns.Add(col);
        }

        public override void OnShowPage()
        {
            // Loads only while the grid is empty, so a query that returned no members is repeated
            // on every visit.
            if (_grid.Rows.Count == 0) LoadList();
        }

        public override void OnPrewarm()
        {
            // Uses the same empty-grid check as OnShowPage, so prewarming and a later visit fetch
            // the list only once.
            if (_grid.Rows.Count == 0) LoadList();
        }

        // ---- 列表 ------------------------------------------------------------

        private void LoadList()
        {
            if (_loading) return;
            _loading = true;
            _status.Text = "正在加载…";
            try
            {
                // 关键字交给服务端：含字母按姓名拼音 / 首字母，否则按手机号 / 姓名模糊，最多 500 条
                ApiResult ret = _api.Get("/api/member/list?keyword=" + Uri.EscapeDataString(_kw.Text.Trim()));
                // An error in the result empties the grid, and the server's message is shown when
                // it has one.
                if (!ret.Ok)
                {
                    Fail(ret.Message.Length > 0 ? ret.Message : "查询失败");
                    return;
                }
                // Data that is not an array renders as an empty list.
                Render(ret.Data as JArray ?? new JArray());
            }
            catch (ApiClientException e)
            {
                Fail(e.Message);
            }
            finally
            {
                // Cleared in finally, so a thrown error does not block later queries.
                _loading = false;
            }
        }

        private void Fail(string message)
        {
            // Clears the rows so stale results cannot be opened after a failed query.
            _grid.Rows.Clear();
            _status.Text = "查询失败：" + message;
        }

        private void Render(JArray rows)
        {
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (JToken t in rows)
            {
                JObject o = t as JObject;
                // Non-object entries are skipped but still counted in the total below.
                if (o == null) continue;
                // Points use Fmt and balance uses F2: 12.5 is shown as "12.5" in the points column
                // and as "12.50" in the balance column.
                int idx = _grid.Rows.Add(
                    Str(o["phone"]),
                    Str(o["name"]),
                    Str(o["category"]),
                    Fmt(Num(o["points"])),
                    F2(Num(o["balance"])),
                    Str(o["regSource"]),
                    Str(o["createTime"]));
                // The row keeps the whole JSON object, which later lookups read by phone.
                _grid.Rows[idx].Tag = o;
            }
            _grid.ResumeLayout();
            string text = "共 " + rows.Count + " 位会员";
            // The server stops at 500 rows, so the user is told to narrow the keyword.
            if (rows.Count >= 500) text += " · 已达单次上限 500 位，可输入关键字缩小范围";
            // The count includes every array entry, so the 500 notice appears whenever the server
            // returns 500 or more.
            _status.Text = text;
        }

        private string SelectedPhone()
        {
            // Without a selection this warns the user and returns an empty string, which callers
            // treat as "do nothing".
            if (_grid.SelectedRows.Count == 0 || _grid.SelectedRows[0].Tag == null)
            {
                UiKit.Info(this, "请先选择一位会员。", "提示");
                return "";
            }
            JObject o = _grid.SelectedRows[0].Tag as JObject;
            return o != null ? Str(o["phone"]) : "";
        }

        private void Reselect(string phone)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                JObject o = row.Tag as JObject;
                if (o == null || !phone.Equals(Str(o["phone"]))) continue;
                // Making it the current cell selects the row and scrolls it into view.
                _grid.CurrentCell = row.Cells[0];
                // Only the first exact phone match is selected. When there is no match the
                // selection is left as it is.
                return;
            }
        }

        // ---- 操作 ------------------------------------------------------------

        private void AddMember()
        {
            using (MemberEditDialog dlg = new MemberEditDialog(_api, null, "", "后台"))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                LoadList();
                // A save that reported no phone skips the reselect.
                if (!string.IsNullOrEmpty(dlg.SavedPhone)) Reselect(dlg.SavedPhone);
            }
        }

        private void OpenDetail()
        {
            string phone = SelectedPhone();
            if (phone.Length == 0) return;
            // The dialog gets only the phone and loads the rest itself.
            using (MemberDetailDialog dlg = new MemberDetailDialog(_api, phone))
            {
                dlg.ShowDialog(this);
            }
            // 详情里可能改了资料、积分或余额：关窗后重读列表
            LoadList();
            // If the member no longer appears after the reload, nothing is selected.
            Reselect(phone);
        }

        private void OpenCategories()
        {
            using (MemberCategoryForm f = new MemberCategoryForm(_api))
            {
                f.ShowDialog(this);
            }
            // Reloaded because category names are shown in the list; the settings dialog has no
            // such column, so no reload follows it.
            LoadList();
        }

        private void OpenSettings()
        {
            using (MemberSettingsForm f = new MemberSettingsForm(_api))
            {
                f.ShowDialog(this);
            }
        }

        private void ImportCsv()
        {
            using (OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "导入会员（首行表头：手机号,姓名,类别,积分,余额）",
                Filter = "CSV 文件 (*.csv)|*.csv"
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                ImportFile(dlg.FileName);
            }
        }

        private void ImportFile(string path)
        {
            string csv;
            try
            {
                // The whole file is read into memory and sent as one string.
                csv = File.ReadAllText(path, Encoding.UTF8);
            }
            catch (IOException e)
            {
                UiKit.Error(this, "读取文件失败：" + e.Message, "错误");
                return;
            }
            try
            {
                ApiResult ret = _api.Post("/api/member/import", new JObject { ["csv"] = csv });
                // If Check returns false, no summary is built and the list is not reloaded.
                if (!Check(ret)) return;
                JObject d = ret.Data as JObject ?? new JObject();
                string summary = "共 " + Str(d["total"]) + " 条：成功 " + Str(d["success"]) + " 条，跳过 "
                               + Str(d["skipped"]) + " 条，失败 " + Str(d["fail"]) + " 条";
                StringBuilder sb = new StringBuilder(summary);
                // At most 10 problem lines are listed; the rest are cut off with an ellipsis.
                int shown = 0;
                // shown is shared by both loops, so errors come first; for example, 7 errors and 5
                // skipped rows list all 7 errors and 3 skipped rows, and shown ends at 12.
                foreach (JToken t in (d["errors"] as JArray) ?? new JArray())
                {
                    // Keeps counting past 10 without appending, so the ellipsis test below knows
                    // that lines were left out.
                    if (shown++ < 10) sb.Append("\r\n第 ").Append(Str(t["line"])).Append(" 行：").Append(Str(t["message"]));
                }
                foreach (JToken t in (d["skippedRows"] as JArray) ?? new JArray())
                {
                    if (shown++ < 10) sb.Append("\r\n第 ").Append(Str(t["line"])).Append(" 行：").Append(Str(t["phone"])).Append(" 已是会员，跳过");
                }
                if (shown > 10) sb.Append("\r\n……");
                // The list is reloaded first, so the status line set after it keeps the summary.
                LoadList();
                // Overwrites the row count that LoadList just wrote with the import summary.
                _status.Text = "导入完成：" + summary;
                UiKit.Info(this, sb.ToString(), "导入结果");
            }
            catch (ApiClientException e)
            {
                UiKit.Error(this, e.Message, "错误");
            }
        }

        // ---- 充值结果 --------------------------------------------------------

        /// <summary>充值 / 冲回 / 退款成功后的提示（播报由服务端负责）。</summary>
        internal static void ShowMoneyResult(IWin32Window owner, MemberMoneyDialog dlg)
        {
            // A refund is recognised by the dialog's title text, whatever the sign of the amount.
            string text;
            if ("会员退款".Equals(dlg.Text))
            {
                text = "退款成功：¥" + F2(dlg.Amount) + "（已从会员余额扣除）";
            }
            else if (dlg.Amount < 0)
            {
                // A negative amount means a reversal, and it is shown as a positive figure.
                text = "冲回成功：¥" + F2(-dlg.Amount) + "（已从会员余额扣回）";
            }
            else
            {
                // The bonus is shown only when it is above 0.
                text = "充值成功：¥" + F2(dlg.Amount) + (dlg.Bonus > 0 ? "（赠送 ¥" + F2(dlg.Bonus) + "）" : "");
            }
            UiKit.Info(owner, text, "提示");
        }

        // ---- 小工具 ----------------------------------------------------------

        /// <summary>缺失或 JSON null 为 ""，其余取文本。</summary>
        internal static string Str(JToken t)
        {
            // Other token types are returned as their text; for example, the number 5 becomes "5".
            return t == null || t.Type == JTokenType.Null ? "" : t.Value<string>();
        }

        /// <summary>数字或数字文本（按 InvariantCulture）；缺失、null、解析不了为 0。</summary>
        internal static double Num(JToken t)
        {
            if (t == null) return 0;
            // Numeric tokens are converted directly, with no culture involved.
            if (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) return t.Value<double>();
            double v;
            return t.Type == JTokenType.String
                && double.TryParse(t.Value<string>().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        /// <summary>两位小数，如 12.5 → "12.50"。</summary>
        internal static string F2(double v)
        {
            // Rounds as well: 3.456 becomes "3.46".
            return v.ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>去掉多余的 0，最多两位小数，如 12.50 → "12.5"、3 → "3"。</summary>
        internal static string Fmt(double v)
        {
            // Rounds to two places as well: 3.456 becomes "3.46".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>JSON true（也认 1 / "true" / "1"）为 true；缺失、null 为 false。</summary>
        internal static bool Bool(JToken t)
        {
            if (t == null) return false;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            // Any non-zero integer counts as true, so 2 is true.
            if (t.Type == JTokenType.Integer) return (long)t != 0;
            if (t.Type == JTokenType.String)
            {
                string s = ((string)t).Trim();
                // Text is trimmed and "true" is matched without case, so " TRUE " is true while
                // "yes" and "0" are false.
                return "1".Equals(s) || "true".Equals(s, StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }

        /// <summary>库存列文字：「12.5 件」；不管理库存的商品为「不管库存」。</summary>
        internal static string StockText(JObject goods)
        {
            JToken ms = goods["manageStock"];
            // Only an explicit non-null value that is false marks stock as unmanaged; a missing or
            // null field falls through to the quantity text.
            if (ms != null && ms.Type != JTokenType.Null && !(bool)ms) return "不管库存";
            string unit = Str(goods["unit"]);
            // stockQty 12.5 with unit 件 gives "12.5 件"; with no unit it gives "12.5".
            return Fmt(Num(goods["stockQty"])) + (unit.Length > 0 ? " " + unit : "");
        }
    }
}
