/*
 * Edits a member rule set in a modal dialog: a points on/off switch, a single points_rate rule, a
 * single open_gift rule, and lists of recharge_bonus and points_exchange rules. LoadAll fetches
 * every rule once into _orig, fills the inputs from the first rule of each single type, and copies
 * the list types into working JObjects that the grids mirror row for row. Add, edit and delete
 * change only those working lists, and nothing reaches the server until SaveAll. SaveAll validates
 * the inputs, compares them with _orig to queue create, update and delete calls, runs them in
 * order, and reloads from the server if any call fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>会员设置：四类策略配置。
    /// 积分开关；消费积分 / 开卡赠送（各一条）；充值赠送 / 积分兑换（多条列表，可改参数或删除）。</summary>
    internal class MemberSettingsForm : Form
    {
        /// <summary>
        /// Client for every GET, POST and DELETE this dialog issues; each call returns its
        /// ApiResult directly, so the dialog waits for each request to finish.
        /// </summary>
        private readonly ApiClient _api;

        // 原始数据缓存：保存时逐条对比算「要执行的操作」
        private readonly List<JObject> _orig = new List<JObject>();
        /// <summary>
        /// Switch state as last read from the server. SaveAll posts the switch only when the toggle
        /// differs from this value, and it defaults to true so a failed switch query reads as on.
        /// </summary>
        private bool _origPointsOn = true;

        private readonly ToggleSwitch _switch = new ToggleSwitch();
        private readonly Label _switchHint;
        private readonly TextBox _rateX;
        private readonly TextBox _rateY;
        private readonly ComboBox _giftType;
        private readonly TextBox _giftValue;
        private readonly DataGridView _rechargeGrid = new DataGridView();
        private readonly DataGridView _exchangeGrid = new DataGridView();
        /// <summary>
        /// Working copies of the list rules, each holding id, param1 and param2, plus goodsName for
        /// exchange rows. An id of 0 marks a row added in this session that is not yet on the
        /// server. Item i of each list is shown as row i of its grid, and CurrRecharge and
        /// CurrExchange rely on that.
        /// </summary>
        private readonly List<JObject> _rechargeRows = new List<JObject>();
        private readonly List<JObject> _exchangeRows = new List<JObject>();
        private readonly Label _status;

        public MemberSettingsForm(ApiClient api)
        {
            _api = api;
            Text = "会员设置";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Icon = BrandLogo.AppIcon();
            ClientSize = new Size(660, 686);
            BackColor = UiKit.Bg;

            // ===== 卡片1：积分开关 =====
            Panel swCard = UiKit.Card();
            swCard.Location = new Point(16, 10);
            swCard.Size = new Size(628, 58);
            _switch.Location = new Point(16, 17);
            // Keeps the hint text in step with the toggle as the user flips it. LoadAll also calls
            // UpdateSwitchHint directly after it sets On.
            _switch.OnChanged += UpdateSwitchHint;
            Label swName = UiKit.Label("开启积分", UiKit.FontBold);
            swName.Location = new Point(74, 19);
            _switchHint = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _switchHint.Location = new Point(150, 13);
            _switchHint.MaximumSize = new Size(462, 0);
            swCard.Controls.AddRange(new Control[] { _switch, swName, _switchHint });

            // ===== 卡片2：消费积分（points_rate）=====
            Panel rateCard = UiKit.Card();
            rateCard.Location = new Point(16, 76);
            rateCard.Size = new Size(628, 74);
            Label rateTitle = UiKit.Label("消费积分", UiKit.FontBold);
            rateTitle.Location = new Point(16, 8);
            Label rateL1 = UiKit.Label("每消费", UiKit.FontNormal);
            rateL1.Location = new Point(16, 41);
            _rateX = UiKit.Input(80);
            _rateX.Location = new Point(74, 37);
            Label rateL2 = UiKit.Label("元送", UiKit.FontNormal);
            rateL2.Location = new Point(162, 41);
            _rateY = UiKit.Input(80);
            _rateY.Location = new Point(204, 37);
            Label rateL3 = UiKit.Label("分", UiKit.FontNormal);
            rateL3.Location = new Point(292, 41);
            Label rateHint = UiKit.Label("未填写 = 不送积分", UiKit.FontSmall, UiKit.TextSub);
            rateHint.Location = new Point(340, 43);
            rateCard.Controls.AddRange(new Control[] { rateTitle, rateL1, _rateX, rateL2, _rateY, rateL3, rateHint });

            // ===== 卡片3：开卡赠送（open_gift）=====
            Panel giftCard = UiKit.Card();
            giftCard.Location = new Point(16, 158);
            giftCard.Size = new Size(628, 74);
            Label giftTitle = UiKit.Label("开卡赠送", UiKit.FontBold);
            giftTitle.Location = new Point(16, 8);
            Label giftL1 = UiKit.Label("开卡送", UiKit.FontNormal);
            giftL1.Location = new Point(16, 41);
            _giftType = new ComboBox
            {
                Location = new Point(74, 37), Width = 104, Font = UiKit.FontNormal,
                DropDownStyle = ComboBoxStyle.DropDownList,
            };
            _giftType.Items.AddRange(new object[] { "送积分", "送金额" });
            // Index 0 maps to points and index 1 to money in both LoadAll and SaveAll, so this
            // item order carries meaning.
            _giftType.SelectedIndex = 0;
            _giftValue = UiKit.Input(80);
            _giftValue.Location = new Point(190, 37);
            Label giftHint = UiKit.Label("未填写 = 不赠送", UiKit.FontSmall, UiKit.TextSub);
            giftHint.Location = new Point(288, 43);
            giftCard.Controls.AddRange(new Control[] { giftTitle, giftL1, _giftType, _giftValue, giftHint });

            // ===== 卡片4：充值赠送（recharge_bonus，多条）=====
            Panel rechargeCard = UiKit.Card();
            rechargeCard.Location = new Point(16, 240);
            rechargeCard.Size = new Size(628, 188);
            Label rechargeTitle = UiKit.Label("充值赠送", UiKit.FontBold);
            rechargeTitle.Location = new Point(16, 8);
            Label rechargeHint = UiKit.Label("会员单笔充值满额，余额多送", UiKit.FontSmall, UiKit.TextSub);
            rechargeHint.Location = new Point(100, 11);

            UiKit.StyleGrid(_rechargeGrid, "memberSettings.recharge", true);
            _rechargeGrid.Location = new Point(16, 38);
            _rechargeGrid.Size = new Size(596, 104);
            _rechargeGrid.Columns.Add("p1", "充值金额（元）");
            _rechargeGrid.Columns.Add("p2", "赠送金额（元）");
            // Sorting is turned off because a sorted grid would no longer line up with
            // _rechargeRows by index.
            foreach (DataGridViewColumn c in _rechargeGrid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            // Double-clicks on the header give RowIndex -1 and are ignored.
            _rechargeGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditRecharge(); };
            Button rAdd = UiKit.Button("添加档位", 96, 30);
            rAdd.Location = new Point(16, 148);
            rAdd.Click += (s, e) => AddRecharge();
            Button rEdit = UiKit.Button("编辑", 80, 30);
            rEdit.Location = new Point(118, 148);
            rEdit.Click += (s, e) => EditRecharge();
            Button rDel = UiKit.DangerOutlineButton("删除", 80, 30);
            rDel.Location = new Point(204, 148);
            rDel.Click += (s, e) => DeleteRecharge();
            rechargeCard.Controls.AddRange(new Control[] { rechargeTitle, rechargeHint, _rechargeGrid, rAdd, rEdit, rDel });

            // ===== 卡片5：积分兑换（points_exchange，多条）=====
            Panel exchangeCard = UiKit.Card();
            exchangeCard.Location = new Point(16, 436);
            exchangeCard.Size = new Size(628, 188);
            Label exchangeTitle = UiKit.Label("积分兑换", UiKit.FontBold);
            exchangeTitle.Location = new Point(16, 8);
            Label exchangeHint = UiKit.Label("会员用积分换购商品（每件所需积分）", UiKit.FontSmall, UiKit.TextSub);
            exchangeHint.Location = new Point(100, 11);

            UiKit.StyleGrid(_exchangeGrid, "memberSettings.exchange", true);
            _exchangeGrid.Location = new Point(16, 38);
            _exchangeGrid.Size = new Size(596, 104);
            _exchangeGrid.Columns.Add("goods", "兑换商品");
            _exchangeGrid.Columns.Add("pts", "所需积分");
            _exchangeGrid.Columns["goods"].FillWeight = 62;
            _exchangeGrid.Columns["pts"].FillWeight = 38;
            // Same reason as the recharge grid: rows must stay in _exchangeRows order.
            foreach (DataGridViewColumn c in _exchangeGrid.Columns) c.SortMode = DataGridViewColumnSortMode.NotSortable;
            _exchangeGrid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) EditExchange(); };
            Button xAdd = UiKit.Button("添加商品", 96, 30);
            xAdd.Location = new Point(16, 148);
            xAdd.Click += (s, e) => AddExchange();
            Button xEdit = UiKit.Button("编辑", 80, 30);
            xEdit.Location = new Point(118, 148);
            xEdit.Click += (s, e) => EditExchange();
            Button xDel = UiKit.DangerOutlineButton("删除", 80, 30);
            xDel.Location = new Point(204, 148);
            xDel.Click += (s, e) => DeleteExchange();
            exchangeCard.Controls.AddRange(new Control[] { exchangeTitle, exchangeHint, _exchangeGrid, xAdd, xEdit, xDel });

            // ===== 底栏：状态 + 保存/关闭 =====
            _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _status.Location = new Point(16, 645);
            _status.MaximumSize = new Size(400, 0);
            Button save = UiKit.PrimaryButton("保存", 100, 40);
            save.Location = new Point(440, 634);
            // Saving and closing are separate actions, so closing without saving discards every
            // pending list change.
            save.Click += (s, e) => SaveAll();
            Button close = UiKit.Button("关闭", 96, 40);
            close.Location = new Point(548, 634);
            close.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { swCard, rateCard, giftCard, rechargeCard, exchangeCard, _status, save, close });
            // Data is fetched when the dialog loads, not in the constructor, so the requests run
            // as the dialog is shown.
            Load += (s, e) => LoadAll();
            UiKit.FitDialog(this);
        }

        // ------------------- 数据加载 -------------------
        private void LoadAll()
        {
            // The status is cleared first so an earlier message does not linger when LoadAll runs
            // again after a failed save.
            _status.Text = "";
            try
            {
                ApiResult rules = _api.Get("/api/member/rules");
                // On a failed rules query the method returns before touching _orig or the inputs,
                // so they keep whatever was loaded earlier.
                if (!rules.Ok)
                {
                    _status.Text = rules.Message;
                    return;
                }
                _orig.Clear();
                // If Data is anything other than an array, _orig stays empty, so every input is
                // blank and every list is empty.
                if (rules.Data is JArray arr)
                    foreach (JToken t in arr) _orig.Add((JObject)t);

                // 积分开关（独立查询，读取失败时默认开）
                _origPointsOn = true;
                // A client exception here is swallowed so that a failing switch query cannot block
                // loading the rules. The value changes only when enabled is a real boolean.
                try
                {
                    ApiResult sw = _api.Get("/api/member/points-switch");
                    if (sw.Ok && sw.Data != null && sw.Data["enabled"] != null && sw.Data["enabled"].Type == JTokenType.Boolean)
                        _origPointsOn = (bool)sw.Data["enabled"];
                }
                catch (ApiClientException)
                {
                }
                _switch.On = _origPointsOn;
                UpdateSwitchHint();

                // Only the first points_rate rule is shown. SaveAll uses FirstOf too, so that same
                // rule is the one it updates or deletes.
                JObject rate = FirstOf("points_rate");
                _rateX.Text = rate == null ? "" : MemberPageImpl.Str(rate["param1"]);
                _rateY.Text = rate == null ? "" : MemberPageImpl.Str(rate["param2"]);

                JObject gift = FirstOf("open_gift");
                // Any param1 other than the exact string money selects the points option.
                _giftType.SelectedIndex = gift != null && "money".Equals(MemberPageImpl.Str(gift["param1"])) ? 1 : 0;
                _giftValue.Text = gift == null ? "" : MemberPageImpl.Str(gift["param2"]);

                _rechargeRows.Clear();
                _exchangeRows.Clear();
                // Both lists are rebuilt from _orig as fresh JObjects, so edits in the dialog
                // never change the cached originals that SaveAll compares against.
                foreach (JObject r in _orig)
                {
                    string type = MemberPageImpl.Str(r["ruleType"]);
                    if ("recharge_bonus".Equals(type))
                    {
                        _rechargeRows.Add(new JObject
                        {
                            ["id"] = (long)MemberPageImpl.Num(r["id"]),
                            ["param1"] = MemberPageImpl.Str(r["param1"]),
                            ["param2"] = MemberPageImpl.Str(r["param2"]),
                        });
                    }
                    else if ("points_exchange".Equals(type))
                    {
                        string code = MemberPageImpl.Str(r["param1"]);
                        _exchangeRows.Add(new JObject
                        {
                            ["id"] = (long)MemberPageImpl.Num(r["id"]),
                            ["param1"] = code,
                            ["param2"] = MemberPageImpl.Str(r["param2"]),
                            ["goodsName"] = LookupGoodsName(code),
                        });
                    }
                }
                RebuildRechargeGrid();
                RebuildExchangeGrid();
                // The count covers all loaded rules, including the switchless single-type ones.
                _status.Text = "共 " + _orig.Count + " 条规则（修改后点「保存」生效）";
            }
            catch (ApiClientException ex)
            {
                _status.Text = ex.Message;
            }
        }

        private void UpdateSwitchHint()
        {
            _switchHint.Text = _switch.On
                ? "已开启：消费按规则送积分，会员可用积分兑换商品"
                : "已关闭：不送积分、不可兑换（已配置的规则保留，重开后即恢复）";
        }

        /// <summary>
        /// Scans _orig in order by ruleType and returns null when no rule of that type was loaded;
        /// SaveAll treats null as a case for creating a rule.
        /// </summary>
        private JObject FirstOf(string type)
        {
            foreach (JObject r in _orig)
                if (type.Equals(MemberPageImpl.Str(r["ruleType"]))) return r;
            return null;
        }

        /// <summary>按条码查商品名（商品已删：返回空，列表回退显示条码）</summary>
        private string LookupGoodsName(string barcode)
        {
            // An empty barcode skips the request and yields an empty name, so GoodsDisplay falls
            // back to the code.
            if (barcode.Length == 0) return "";
            try
            {
                // The barcode is escaped because it becomes a path segment of the URL.
                ApiResult r = _api.Get("/api/goods/" + Uri.EscapeDataString(barcode));
                return r.Ok && r.Data != null ? MemberPageImpl.Str(r.Data["name"]) : "";
            }
            catch (ApiClientException)
            {
                // Lookup errors give an empty name instead of aborting the whole load.
                return "";
            }
        }

        // ------------------- 充值赠送列表 -------------------
        private void RebuildRechargeGrid()
        {
            // The grid is cleared and refilled from _rechargeRows after every change, which keeps
            // grid row i equal to list item i.
            _rechargeGrid.Rows.Clear();
            foreach (JObject r in _rechargeRows)
                _rechargeGrid.Rows.Add(MemberPageImpl.Str(r["param1"]), MemberPageImpl.Str(r["param2"]));
        }

        private JObject CurrRecharge()
        {
            // CurrentRow is null when the grid has no rows; otherwise its index points straight
            // into _rechargeRows.
            return _rechargeGrid.CurrentRow == null ? null : _rechargeRows[_rechargeGrid.CurrentRow.Index];
        }

        private void AddRecharge()
        {
            using (RuleLineEditForm f = new RuleLineEditForm(_api, "recharge_bonus", null))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // New rows get id 0, so DiffList posts them without an id and a new rule is
                // created on save.
                _rechargeRows.Add(new JObject { ["id"] = 0L, ["param1"] = f.ResultP1, ["param2"] = f.ResultP2 });
                RebuildRechargeGrid();
            }
        }

        private void EditRecharge()
        {
            JObject row = CurrRecharge();
            if (row == null) { UiKit.Info(this, "请先选择一条充值赠送规则"); return; }
            using (RuleLineEditForm f = new RuleLineEditForm(_api, "recharge_bonus", row))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // The edit writes into the working row and keeps its id, so DiffList sends an
                // update only if the text now differs from the original.
                row["param1"] = f.ResultP1;
                row["param2"] = f.ResultP2;
                RebuildRechargeGrid();
            }
        }

        private void DeleteRecharge()
        {
            JObject row = CurrRecharge();
            if (row == null) { UiKit.Info(this, "请先选择一条充值赠送规则"); return; }
            if (!UiKit.Confirm(this, "确定删除「充 " + MemberPageImpl.Str(row["param1"])
                    + " 元送 " + MemberPageImpl.Str(row["param2"]) + " 元」？（保存后生效）", "删除规则"))
                return;
            // A removed row's id is missing from DiffList's keep set, which queues a DELETE for it
            // on save. A removed row with id 0 simply disappears.
            _rechargeRows.Remove(row);
            RebuildRechargeGrid();
        }

        // ------------------- 积分兑换列表 -------------------
        private void RebuildExchangeGrid()
        {
            _exchangeGrid.Rows.Clear();
            foreach (JObject r in _exchangeRows)
                _exchangeGrid.Rows.Add(GoodsDisplay(r), MemberPageImpl.Str(r["param2"]));
        }

        /// <summary>名字（条码）；商品已删则只显示条码</summary>
        private static string GoodsDisplay(JObject row)
        {
            string code = MemberPageImpl.Str(row["param1"]);
            string name = MemberPageImpl.Str(row["goodsName"]);
            // Example: name Cola with code 6901 gives Cola（6901）, and an empty name gives just
            // 6901.
            return name.Length == 0 ? code : name + "（" + code + "）";
        }

        private JObject CurrExchange()
        {
            // Same index mapping as CurrRecharge, into _exchangeRows.
            return _exchangeGrid.CurrentRow == null ? null : _exchangeRows[_exchangeGrid.CurrentRow.Index];
        }

        private void AddExchange()
        {
            using (RuleLineEditForm f = new RuleLineEditForm(_api, "points_exchange", null))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                _exchangeRows.Add(new JObject
                {
                    ["id"] = 0L, ["param1"] = f.ResultP1, ["param2"] = f.ResultP2, ["goodsName"] = f.ResultGoodsName,
                });
                RebuildExchangeGrid();
            }
        }

        private void EditExchange()
        {
            JObject row = CurrExchange();
            if (row == null) { UiKit.Info(this, "请先选择一条积分兑换规则"); return; }
            using (RuleLineEditForm f = new RuleLineEditForm(_api, "points_exchange", row))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;
                row["param1"] = f.ResultP1;
                row["param2"] = f.ResultP2;
                // The name is refreshed together with the barcode so the grid shows the newly
                // chosen item.
                row["goodsName"] = f.ResultGoodsName;
                RebuildExchangeGrid();
            }
        }

        private void DeleteExchange()
        {
            JObject row = CurrExchange();
            if (row == null) { UiKit.Info(this, "请先选择一条积分兑换规则"); return; }
            if (!UiKit.Confirm(this, "确定删除「" + GoodsDisplay(row)
                    + " · 每件 " + MemberPageImpl.Str(row["param2"]) + " 积分」？（保存后生效）", "删除规则"))
                return;
            // As with recharge rows, the missing id later turns into a DELETE.
            _exchangeRows.Remove(row);
            RebuildExchangeGrid();
        }

        // ------------------- 保存：收集 → 校验 → 逐条对比执行 -------------------
        private void SaveAll()
        {
            // 消费积分校验
            double rx = 0, ry = 0;
            string txRate = _rateX.Text.Trim();
            string tyRate = _rateY.Text.Trim();
            // Filling either rate box means the rule is wanted, so both boxes must then parse.
            // Example: 10 and a blank box fails on the second box with the negative-points
            // message; two blank boxes mean any existing rate rule is deleted.
            bool hasRate = txRate.Length > 0 || tyRate.Length > 0;
            if (hasRate)
            {
                // InvariantCulture makes a dot the decimal separator whatever the Windows locale
                // is.
                if (!double.TryParse(txRate, NumberStyles.Float, CultureInfo.InvariantCulture, out rx) || rx <= 0)
                { UiKit.Info(this, "消费积分：每消费金额必须大于 0"); return; }
                // Zero points is accepted here, unlike the spend amount, which must be positive.
                if (!double.TryParse(tyRate, NumberStyles.Float, CultureInfo.InvariantCulture, out ry) || ry < 0)
                { UiKit.Info(this, "消费积分：赠送积分不能为负"); return; }
            }
            double gv = 0;
            string txGift = _giftValue.Text.Trim();
            // A blank gift value means no gift rule; a filled one must parse to a positive number.
            bool hasGift = txGift.Length > 0;
            if (hasGift)
            {
                if (!double.TryParse(txGift, NumberStyles.Float, CultureInfo.InvariantCulture, out gv) || gv <= 0)
                { UiKit.Info(this, "开卡赠送：赠送数值必须大于 0"); return; }
            }

            // Each queued operation returns null on success or an error message. They run only
            // after every check passes, in the order queued: points_rate, open_gift, recharge
            // list, exchange list, then the switch.
            List<Func<string>> ops = new List<Func<string>>();
            JObject origRate = FirstOf("points_rate");
            if (hasRate)
            {
                // The formatted inputs are compared with the stored text, so when both strings
                // match nothing is queued for the rate rule.
                string p1 = MemberPageImpl.Fmt(rx), p2 = MemberPageImpl.Fmt(ry);
                if (origRate == null)
                    ops.Add(() => PostRule("points_rate", p1, p2, 0));
                else if (!p1.Equals(MemberPageImpl.Str(origRate["param1"])) || !p2.Equals(MemberPageImpl.Str(origRate["param2"])))
                    ops.Add(() => PostRule("points_rate", p1, p2, (long)MemberPageImpl.Num(origRate["id"])));
            }
            else if (origRate != null)
            {
                // The id is read into a local before the lambda, so the closure holds a plain
                // number rather than the JObject.
                long oid = (long)MemberPageImpl.Num(origRate["id"]);
                ops.Add(() => DeleteRule(oid));
            }

            JObject origGift = FirstOf("open_gift");
            if (hasGift)
            {
                // Same index mapping as in LoadAll: index 1 is money and any other index is
                // points.
                string gType = _giftType.SelectedIndex == 1 ? "money" : "points";
                string gVal = MemberPageImpl.Fmt(gv);
                if (origGift == null)
                    ops.Add(() => PostRule("open_gift", gType, gVal, 0));
                else if (!gType.Equals(MemberPageImpl.Str(origGift["param1"])) || !gVal.Equals(MemberPageImpl.Str(origGift["param2"])))
                    ops.Add(() => PostRule("open_gift", gType, gVal, (long)MemberPageImpl.Num(origGift["id"])));
            }
            else if (origGift != null)
            {
                long oid = (long)MemberPageImpl.Num(origGift["id"]);
                ops.Add(() => DeleteRule(oid));
            }

            // List differences are appended after the single rules.
            DiffList("recharge_bonus", _rechargeRows, ops);
            DiffList("points_exchange", _exchangeRows, ops);

            // The switch change is queued last, after all rule changes.
            if (_switch.On != _origPointsOn)
            {
                bool on = _switch.On;
                ops.Add(() => PostSwitch(on));
            }

            // When nothing has changed the dialog tells the user and closes without any request.
            if (ops.Count == 0)
            {
                UiKit.Info(this, "没有需要保存的修改");
                Close();
                return;
            }
            // Operations run one after another and stop at the first error. Operations that ran
            // earlier have already taken effect on the server.
            foreach (Func<string> op in ops)
            {
                string err = op();
                if (err != null)
                {
                    UiKit.Error(this, err, "错误");
                    LoadAll();                      // 部分成功也刷新，让界面反映服务端真实状态
                    return;
                }
            }
            // The dialog closes only when every queued operation returned null.
            Close();
        }

        /// <summary>列表规则（充值赠送/积分兑换）与服务端对比：新增 / 改参数 / 删除。</summary>
        private void DiffList(string type, List<JObject> rows, List<Func<string>> ops)
        {
            // Gathers the originals of this type from _orig; these are the rules the server had
            // when the dialog loaded.
            List<JObject> orig = new List<JObject>();
            foreach (JObject r in _orig)
                if (type.Equals(MemberPageImpl.Str(r["ruleType"]))) orig.Add(r);
            // Ids of originals that still have a working row; any original missing from this set
            // gets deleted.
            HashSet<long> keep = new HashSet<long>();
            foreach (JObject row in rows)
            {
                long id = (long)MemberPageImpl.Num(row["id"]);
                string p1 = MemberPageImpl.Str(row["param1"]);
                string p2 = MemberPageImpl.Str(row["param2"]);
                // An id of 0 means the row was added in this dialog, so a create is queued.
                if (id == 0)
                {
                    ops.Add(() => PostRule(type, p1, p2, 0));
                }
                else
                {
                    keep.Add(id);
                    JObject src = null;
                    foreach (JObject r in orig)
                        if ((long)MemberPageImpl.Num(r["id"]) == id) { src = r; break; }
                    // An update is queued only when param1 or param2 text differs. If no original
                    // has this id, nothing is queued for the row.
                    if (src != null && (!p1.Equals(MemberPageImpl.Str(src["param1"])) || !p2.Equals(MemberPageImpl.Str(src["param2"]))))
                        ops.Add(() => PostRule(type, p1, p2, id));
                }
            }
            // Deletes are appended after all posts for this type. Example: originals 5 and 7, and
            // working rows 5 (edited) and a new row, queue an update of 5, a create, then a delete
            // of 7.
            foreach (JObject r in orig)
            {
                long id = (long)MemberPageImpl.Num(r["id"]);
                if (!keep.Contains(id)) ops.Add(() => DeleteRule(id));
            }
        }

        /// <summary>
        /// One POST serves both create and update: the id is added to the body only when positive,
        /// so id 0 creates a new rule.
        /// </summary>
        private string PostRule(string type, string p1, string p2, long id)
        {
            try
            {
                JObject body = new JObject { ["ruleType"] = type, ["param1"] = p1, ["param2"] = p2 };
                if (id > 0) body["id"] = id;
                ApiResult res = _api.Post("/api/member/rules", body);
                // Returns null on success and the server message otherwise. Client exceptions also
                // become messages, so SaveAll handles a single error shape.
                return res.Ok ? null : res.Message;
            }
            catch (ApiClientException ex)
            {
                return ex.Message;
            }
        }

        private string DeleteRule(long id)
        {
            try
            {
                // The id is formatted with InvariantCulture so the path segment does not depend on
                // the machine's locale.
                ApiResult res = _api.Delete("/api/member/rules/" + id.ToString(CultureInfo.InvariantCulture));
                return res.Ok ? null : res.Message;
            }
            catch (ApiClientException ex)
            {
                return ex.Message;
            }
        }

        private string PostSwitch(bool on)
        {
            try
            {
                // Posts the new switch state with the same null-or-message contract as PostRule
                // and DeleteRule.
                ApiResult res = _api.Post("/api/member/points-switch", new JObject { ["enabled"] = on });
                return res.Ok ? null : res.Message;
            }
            catch (ApiClientException ex)
            {
                return ex.Message;
            }
        }
    }
}
