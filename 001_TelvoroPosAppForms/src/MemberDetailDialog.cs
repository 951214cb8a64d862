/*
 * Shows one member looked up by phone number, lets the operator edit name and category, adjust
 * points, recharge or refund the balance, and open a combined history view, with every change sent
 * to the backend through ApiClient. The form's Load event calls RefreshInfo(true), which fills the
 * inputs and the category list; later refreshes pass false so that name and category edits are
 * kept while points and balance update. `_loaded` blocks Save and AdjustPoints until a member
 * object has been read, and `_points` holds the last server value, which the deduction limit and
 * the preview text use. MemberMoneyDialog reports a successful recharge or refund through
 * DialogResult.OK plus its Amount and Bonus properties. MemberFlowDialog fills two grids from one
 * request.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 会员详细信息：资料维护（手机号、姓名、会员类别）+ 积分调整 + 充值/退款 +
    /// 集中流水查询。金额类经后端服务写库。
    /// </summary>
    internal class MemberDetailDialog : Form
    {
        private readonly ApiClient _api;
        /// <summary>
        /// The key for every request this dialog sends; it is URL-escaped in GET paths and sent
        /// as-is in POST bodies.
        /// </summary>
        private readonly string _phone;
        private readonly TextBox _name;
        private readonly ComboBox _category;
        private readonly TextBox _delta;
        private readonly Label _pointsValue;
        private readonly Label _balanceValue;
        private readonly Label _regTime;
        private readonly Label _status;
        private readonly Button _add;
        private readonly Button _minus;
        /// <summary>
        /// Set to true only when RefreshInfo receives a JSON object, and never reset, so a later
        /// failed refresh leaves edits allowed.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// The last points value read from the server; AdjustPoints checks deductions against it
        /// and uses it for its preview and result messages.
        /// </summary>
        private double _points;
        // 详情-D：两块白卡（资料 / 积分余额）+ 分割线 + 金额变体（积分偏主色 / 余额金色）
        private const int CardX = 20;
        private const int CardW = 520;
        private const int Card1Y = 16, Card1H = 108;   // 资料卡
        private const int Card2Y = 138, Card2H = 148;  // 积分余额卡
        /// <summary>
        /// Lies inside card 2, between the points/balance row (y 156–182) and the adjust row that
        /// starts at y 234.
        /// </summary>
        private const int DividerY = 224;              // 卡内分割线
        private const int PadX = 18;

        public MemberDetailDialog(ApiClient api, string phone)
        {
            _api = api;
            _phone = phone;
            Text = "会员详情";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 418);
            BackColor = UiKit.Bg;
            UiKit.EnableDoubleBuffer(this);

            // 资料卡内：手机号（只读）/ 姓名（可编辑）/ 会员类别（可编辑）
            Label phoneTip = FieldLabel("手机号", 38, 36, 76);
            Label phoneVal = FieldValue(phone, 122, 36, 150);
            Label nameTip = FieldLabel("姓名", 280, 36, 76);
            _name = UiKit.Input(156, "");
            _name.Location = new Point(364, 34);
            Label catTip = FieldLabel("会员类别", 38, 76, 76);
            // DropDownList allows only listed entries; the list stays empty until the Load-time
            // RefreshInfo fills it through LoadCategories.
            _category = new ComboBox { Location = new Point(122, 74), Width = 398, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };

            // 积分余额卡内：积分（主色数字）/ 余额（金色数字）/ 注册时间（次级）
            Label pointsTip = UiKit.Label("积分", UiKit.FontSmall, UiKit.TextSub);
            pointsTip.Location = new Point(38, 156);
            _pointsValue = UiKit.Label("—", UiKit.FontMoney, UiKit.Primary);
            _pointsValue.Location = new Point(38, 176);
            Label balTip = UiKit.Label("余额（元）", UiKit.FontSmall, UiKit.TextSub);
            balTip.Location = new Point(214, 156);
            _balanceValue = UiKit.Label("—", UiKit.FontMoney, UiKit.Gold);
            _balanceValue.Location = new Point(214, 176);
            Label regTip = UiKit.Label("注册时间", UiKit.FontSmall, UiKit.TextSub);
            regTip.Location = new Point(390, 156);
            _regTime = UiKit.Label("—", UiKit.FontSmall, UiKit.TextSub);
            _regTime.Location = new Point(390, 182);

            // 区块 3：积分增减（输入框底边对齐左右按钮底边）
            Label deltaTip = FieldLabel("积分增减", 38, 238, 76);
            _delta = UiKit.Input(90, "");
            _delta.Location = new Point(122, 236);
            _delta.KeyPress += OnDeltaKeyPress;
            NumPadDialog.Hook(_delta, "积分增减数量", true, "输入要增减的积分数，再点下面的「增加」或「扣减」", null, false, false);
            _add = UiKit.Button("＋ 增加积分", 142, 32);
            _add.Location = new Point(222, 235);
            _add.Click += (OnSenderArg, e) => AdjustPoints(true);
            _minus = UiKit.DangerOutlineButton("－ 扣减积分", 144, 32);
            _minus.Location = new Point(376, 235);
            _minus.Click += (OnSenderArg, e) => AdjustPoints(false);

            Button btnRecharge = UiKit.Button("充值", 160, 42);
            btnRecharge.Location = new Point(20, 302);
            btnRecharge.Click += (OnSenderArg, e) => Money(true);
            Button btnRefund = UiKit.DangerOutlineButton("退款", 160, 42);
            btnRefund.Location = new Point(196, 302);
            btnRefund.Click += (OnSenderArg, e) => Money(false);
            Button btnSave = UiKit.PrimaryButton("保存资料", 166, 42);
            btnSave.Location = new Point(374, 302);
            btnSave.Click += (OnSenderArg, e) => Save();
            Button btnFlow = UiKit.Button("流水查询", 160, 42);
            btnFlow.Location = new Point(20, 356);
            // A new history dialog is built for each click, shown modally over this one, and
            // disposed by the using block when it closes.
            btnFlow.Click += (OnSenderArg, e) =>
            {
                using (MemberFlowDialog dlg = new MemberFlowDialog(_api, _phone))
                {
                    dlg.ShowDialog(this);
                }
            };

            // Serves as both the standing hint and the error line; SetStatus changes text and
            // colour, and a successful RefreshInfo restores the hint text.
            _status = new Label
            {
                Text = "增减积分会记入会员流水",
                Font = UiKit.FontSmall,
                ForeColor = UiKit.TextHint,
                AutoSize = false,
                Size = new Size(166, 42),
                Location = new Point(196, 356),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            Button btnClose = UiKit.Button("关闭", 166, 42);
            btnClose.Location = new Point(374, 356);
            btnClose.Click += (OnSenderArg, e) => Close();
            Controls.AddRange(new Control[] { phoneTip, phoneVal, nameTip, _name, catTip, _category, pointsTip, _pointsValue,
                balTip, _balanceValue, regTip, _regTime, deltaTip, _delta, _add, _minus, btnRecharge, btnRefund, btnSave, btnFlow, _status, btnClose });
            // The Load event runs after every control above has been created, so RefreshInfo can
            // write into the name box and category list.
            Load += (OnSenderArg, e) =>
            {
                // 一次性拉会员信息，内含类别清单；资料区只在打开时填这一次，刷新不覆盖输入
                RefreshInfo(true);
                // Puts the caret after the loaded name with nothing selected.
                _name.Select(_name.TextLength, 0);
            };
            // Both layout helpers run only after Controls.AddRange, so they see every child
            // control.
            UiKit.FitDialog(this);
            UiKit.FitInputWidths(this);
        }

        /// <summary>
        /// Builds a fixed-size label, 26 high and right-aligned, so caption text ends next to the
        /// value column that starts just after it.
        /// </summary>
        private static Label FieldLabel(string text, int x, int y, int w)
        {
            return new Label
            {
                Text = text,
                Font = UiKit.FontNormal,
                ForeColor = UiKit.TextSub,
                AutoSize = false,
                Size = new Size(w, 26),
                Location = new Point(x, y),
                TextAlign = ContentAlignment.MiddleRight,
                BackColor = Color.Transparent
            };
        }

        private static Label FieldValue(string text, int x, int y, int w)
        {
            return new Label
            {
                Text = text,
                Font = UiKit.FontBold,
                ForeColor = UiKit.TextMain,
                AutoSize = false,
                Size = new Size(w, 26),
                Location = new Point(x, y),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
        }

        // 详情-D：两块小白卡（资料 / 积分余额）+ 卡内分割线；文字控件仍在父面板上
        protected override void OnPaint(PaintEventArgs e)
        {
            // The cards are painted after the base background, and the labels have a transparent
            // BackColor, so the card fill shows behind their text.
            base.OnPaint(e);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            PaintSurface(e.Graphics, CardX, Card1Y, CardW, Card1H);
            PaintSurface(e.Graphics, CardX, Card2Y, CardW, Card2H);
            using (Pen divPen = new Pen(UiKit.Divider))
            {
                // Runs from x 38 to 522, inside the card's horizontal span of 20 to 540.
                e.Graphics.DrawLine(divPen, UiKit.Dpi(38), UiKit.Dpi(DividerY), UiKit.Dpi(522), UiKit.Dpi(DividerY));
            }
        }

        private static void PaintSurface(Graphics g, int x, int y, int w, int h)
        {
            // The rounded rectangle's width and height are each reduced by Dpi(2) from the scaled
            // card size before it is filled and outlined.
            int mr = UiKit.Dpi(2);
            using (System.Drawing.Drawing2D.GraphicsPath path = UiKit.RoundedRect(new Rectangle(UiKit.Dpi(x), UiKit.Dpi(y), UiKit.Dpi(w) - mr, UiKit.Dpi(h) - mr), UiKit.Dpi(12)))
            {
                using (SolidBrush fill = new SolidBrush(UiKit.CardBg))
                {
                    g.FillPath(fill, path);
                }
                using (Pen pen = new Pen(UiKit.Divider))
                {
                    g.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// Blocks every key except control keys, digits and '.', so Backspace still works. Repeated
        /// dots are not blocked here; the TryParse in AdjustPoints rejects them.
        /// </summary>
        private static void OnDeltaKeyPress(object sender, KeyPressEventArgs e)
        {
            // 积分增减只输正数：允许控制键、数字、小数点
            if (char.IsControl(e.KeyChar) || char.IsDigit(e.KeyChar) || e.KeyChar == '.')
            {
                return;
            }
            e.Handled = true;
        }

        private void SetStatus(string text, Color color)
        {
            _status.Text = text;
            _status.ForeColor = color;
        }

        private void AdjustPoints(bool add)
        {
            // Without a loaded member, `_points` would still be 0 and the deduction check and
            // preview would be meaningless.
            if (!_loaded)
            {
                UiKit.Error(this, "会员资料未读取成功，请关闭后重新打开再试", "错误");
                return;
            }
            // The invariant culture makes '.' the decimal separator on any system locale.
            // NumberStyles.Float also accepts a sign and an exponent, so "1e2" parses as 100, and
            // a zero or negative result is rejected.
            if (!double.TryParse(_delta.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double n) || n <= 0)
            {
                UiKit.Error(this, "请输入要" + (add ? "增加" : "扣减") + "的积分（大于 0）", "错误");
                return;
            }
            // Rounds to two decimals before building the message and the body, e.g. 3.456 becomes
            // 3.46.
            n = Math.Round(n, 2);
            double delta = add ? n : -n;
            // The 1e-9 margin lets the operator deduct exactly the current total despite float
            // representation. With 10 points, n = 10 passes because 10 + 1e-9 < 10 is false, while
            // n = 10.01 is refused.
            if (!add && _points + 1e-9 < n)
            {
                UiKit.Error(this, "扣减积分超过会员现有积分（当前 " + MemberPageImpl.Fmt(_points) + "）", "错误");
                return;
            }
            // The preview is computed locally from the cached `_points`, e.g. 50 points minus 20
            // is shown as 30.
            if (!UiKit.Confirm(this, (add ? "给该会员增加 " : "从该会员扣减 ") + MemberPageImpl.Fmt(n) + " 积分？\r\n\r\n" + "调整后积分：" + MemberPageImpl.Fmt(_points + delta) + "（会记入会员积分流水）", "确认"))
            {
                return;
            }
            // The sign of delta carries the direction; the reason text is fixed for every manual
            // adjustment.
            JObject body = new JObject { ["phone"] = _phone, ["delta"] = delta, ["reason"] = "手工调整" };
            // Both buttons stay disabled while the synchronous POST runs; the finally block
            // re-enables them on every path, including the early return on failure.
            _add.Enabled = false;
            _minus.Enabled = false;
            try
            {
                ApiResult res = _api.Post("/api/member/points/adjust", body);
                if (!res.Ok)
                {
                    UiKit.Error(this, res.Message, "错误");
                    return;
                }
                // The refresh passes false so pending name or category edits survive, and the
                // message that follows reads `_points` after that refresh.
                _delta.Text = "";
                RefreshInfo(false);
                UiKit.Info(this, "积分已" + (add ? "增加 " : "扣减 ") + MemberPageImpl.Fmt(n) + "，当前 " + MemberPageImpl.Fmt(_points) + " 分", "提示");
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
            finally
            {
                _add.Enabled = true;
                _minus.Enabled = true;
            }
        }

        /// <summary>
        /// Fetches the member by escaped phone. A failed result or an exception only writes to the
        /// status label, and data that is not a JSON object returns silently, so neither case
        /// changes `_loaded` or the displayed values.
        /// </summary>
        private void RefreshInfo(bool fillInputs)
        {
            try
            {
                ApiResult res = _api.Get("/api/member/" + Uri.EscapeDataString(_phone));
                if (!res.Ok)
                {
                    SetStatus("会员资料读取失败：" + res.Message, UiKit.Danger);
                    return;
                }
                JObject o = res.Data as JObject;
                if (o == null)
                {
                    return;
                }
                _loaded = true;
                if (fillInputs)
                {
                    // 只在打开时填输入框，刷新积分余额时不覆盖正在编辑的内容
                    _name.Text = MemberPageImpl.Str(o["name"]);
                    string cur = MemberPageImpl.Str(o["category"]);
                    // The first filling call loads the category list with one extra request; later
                    // filling calls, such as after Save, reuse that list and only reselect.
                    if (_category.Items.Count == 0)
                    {
                        LoadCategories(cur);
                    }
                    else
                    {
                        SelectCategory(cur);
                    }
                }
                // Points are shown through Fmt and balance through F2, the same helpers used for
                // points and money in the history grids.
                _points = MemberPageImpl.Num(o["points"]);
                _pointsValue.Text = MemberPageImpl.Fmt(_points);
                _balanceValue.Text = MemberPageImpl.F2(MemberPageImpl.Num(o["balance"]));
                string reg = MemberPageImpl.Str(o["createTime"]);
                // An empty registration time shows a dash instead of a blank.
                _regTime.Text = reg.Length == 0 ? "—" : reg;
                SetStatus("增减积分会记入会员流水", UiKit.TextHint);
            }
            catch (ApiClientException ex)
            {
                SetStatus("读取失败：" + ex.Message, UiKit.Danger);
            }
        }

        // 类别下拉：「（无类别）」始终是第 1 项，其后为后端返回的类别清单
        private void LoadCategories(string current)
        {
            // The placeholder is added before the request, so it exists even when the request
            // fails or throws.
            _category.Items.Add("（无类别）");
            try
            {
                ApiResult res = _api.Get("/api/member/categories");
                if (res.Ok && res.Data is JArray arr)
                {
                    foreach (JToken t in arr)
                    {
                        // Each element's "name" is added in server order, and duplicates are not
                        // filtered.
                        _category.Items.Add(MemberPageImpl.Str(t["name"]));
                    }
                }
            }
            catch (ApiClientException)
            {
                // 清单读不到就只出「（无类别）」，不影响资料编辑
            }
            // Runs after the list is complete, so a category that was found or appended gets the
            // right index.
            SelectCategory(current);
        }

        // 会员已挂的类别即便不在清单里也要保留选中（不清空，防误改成无类别）
        private void SelectCategory(string current)
        {
            // Index 0 means no category. The search starts at 1 so the placeholder can never
            // match, and it compares ordinally, so case matters. For list [none, A, B] with
            // current "C", "C" is appended at index 3 and selected; an empty current selects index
            // 0.
            int idx = 0;
            if (!string.IsNullOrEmpty(current))
            {
                for (int i = 1; i < _category.Items.Count; i++)
                {
                    if (string.Equals((string)_category.Items[i], current, StringComparison.Ordinal))
                    {
                        idx = i;
                        break;
                    }
                }
                if (idx == 0)
                {
                    // Items.Add returns the index of the new entry, which becomes the selection.
                    idx = _category.Items.Add(current);
                }
            }
            _category.SelectedIndex = idx;
        }

        private void Save()
        {
            if (!_loaded)
            {
                UiKit.Error(this, "会员资料未读取成功，请关闭后重新打开再改", "错误");
                return;
            }
            // Requires a 1 followed by exactly ten digits, with no spaces or separators left after
            // Trim.
            string phone = _phone.Trim();
            if (!System.Text.RegularExpressions.Regex.IsMatch(phone, @"^1\d{10}$"))
            {
                UiKit.Error(this, "手机号格式不正确（应为1开头的11位数字）", "错误");
                return;
            }
            // Both the placeholder (index 0) and no selection (-1) map to an empty category
            // string.
            string category = _category.SelectedIndex <= 0 ? "" : (string)_category.SelectedItem;
            JObject body = new JObject { ["phone"] = phone, ["name"] = _name.Text.Trim(), ["category"] = category };
            try
            {
                ApiResult res = _api.Post("/api/member/update", body);
                if (!res.Ok)
                {
                    UiKit.Error(this, res.Message, "错误");
                    return;
                }
                // A successful save refills the inputs from the server with true, so what is shown
                // afterwards is what was stored.
                RefreshInfo(true);
                UiKit.Info(this, "会员资料已保存", "提示");
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        private void Money(bool recharge)
        {
            // Only an OK result shows the outcome and refreshes points and balance; Cancel or
            // closing the dialog changes nothing here.
            using (MemberMoneyDialog dlg = new MemberMoneyDialog(_api, _phone, recharge))
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    MemberPageImpl.ShowMoneyResult(this, dlg);
                    RefreshInfo(false);
                }
            }
        }
    }

    /// <summary>充值/退款金额输入弹窗。</summary>
    internal class MemberMoneyDialog : Form
    {
        private readonly ApiClient _api;
        private readonly string _phone;
        private readonly bool _recharge;
        private readonly TextBox _amount;
        /// <summary>提交成功的金额。</summary>
        public double Amount { get; private set; }
        /// <summary>充值赠送金额（退款为 0）。</summary>
        public double Bonus { get; private set; }
        private readonly ComboBox _pay;
        private readonly Button _ok;

        public MemberMoneyDialog(ApiClient api, string phone, bool recharge)
        {
            _api = api;
            _phone = phone;
            _recharge = recharge;
            Text = recharge ? "会员充值" : "会员退款";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // The recharge layout is taller for its extra hint line, and every row below it moves
            // down by 16 (payment 168 vs 152, buttons 216 vs 200).
            ClientSize = new Size(400, recharge ? 288 : 264);
            BackColor = UiKit.Bg;
            // 顶部一块小白卡展示会员手机号（上下文）
            Panel head = new Panel { Location = new Point(20, 16), Size = new Size(360, 72), BackColor = Color.Transparent };
            // The outline rectangle is one pixel smaller than the panel, so the border is drawn
            // inside the panel's bounds.
            head.Paint += (OnSenderArg, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (System.Drawing.Drawing2D.GraphicsPath path = UiKit.RoundedRect(new Rectangle(0, 0, head.Width - 1, head.Height - 1), UiKit.Dpi(12)))
                {
                    using (SolidBrush fill = new SolidBrush(UiKit.PrimaryLight)) { g.FillPath(fill, path); }
                    using (Pen pen = new Pen(UiKit.Primary)) { g.DrawPath(pen, path); }
                }
                TextRenderer.DrawText(g, recharge ? "会员充值" : "会员退款", UiKit.FontSmall, new Point(UiKit.Dpi(18), UiKit.Dpi(12)), UiKit.TextSub);
                TextRenderer.DrawText(g, phone, UiKit.FontBold, new Point(UiKit.Dpi(18), UiKit.Dpi(36)), UiKit.Primary);
            };
            Label tipLbl = UiKit.Label(recharge ? "充值金额 *" : "退款金额 *");
            tipLbl.Location = new Point(20, 108);
            _amount = UiKit.Input(230, "");
            _amount.Location = new Point(130, 104);
            // 充值可输负数（冲回充错）；退款只能输非负数
            _amount.KeyPress += (OnSenderArg, e) =>
            {
                // Digits, '.' and control keys are always accepted; a minus is then considered
                // only for recharges.
                if (char.IsControl(e.KeyChar) || char.IsDigit(e.KeyChar) || e.KeyChar == '.')
                {
                    return;
                }
                if (recharge)
                {
                    // '-'（半角）与 '－'（全角减 0xFF0D，来自中文拼音模式）
                    if (e.KeyChar == '-' || e.KeyChar == '－')
                    {
                        // A minus is accepted only as the first character, with the caret at
                        // position 0, and only when the text has no '-' yet.
                        if (_amount.SelectionStart == 0 && _amount.Text.IndexOf('-') < 0)
                        {
                            return;
                        }
                    }
                }
                e.Handled = true;
            };
            NumPadDialog.Hook(_amount, recharge ? "充值金额（负数冲回）" : "退款金额",
                true, recharge ? "充错了？输负数即可冲回（从余额扣回）" : "从会员余额扣除并退还顾客", null, recharge, false);
            if (recharge)
            {
                // Added only in recharge mode, which is why the recharge dialog is taller.
                Label negHint = UiKit.Label("充错了：直接输负数（如 -100）即可冲回", UiKit.FontSmall, UiKit.TextHint);
                negHint.Location = new Point(20, 140);
                Controls.Add(negHint);
            }

            Label payTip = UiKit.Label("支付方式");
            payTip.Location = new Point(20, recharge ? 168 : 152);
            // DropDownList with index 0 preselected, so SelectedItem is always one of the two
            // listed methods.
            _pay = new ComboBox { Location = new Point(130, recharge ? 164 : 148), Width = 230, Font = UiKit.FontNormal, DropDownStyle = ComboBoxStyle.DropDownList };
            _pay.Items.Add("现金");
            _pay.Items.Add("拉卡拉");
            _pay.SelectedIndex = 0;

            _ok = UiKit.PrimaryButton(recharge ? "确认充值" : "确认退款", 170, 44);
            _ok.Location = new Point(20, recharge ? 216 : 200);
            _ok.Click += (OnSenderArg, e) => Submit();
            Button btnCancel = UiKit.Button("取消", 170, 44);
            btnCancel.Location = new Point(210, recharge ? 216 : 200);
            // Setting DialogResult closes the modal dialog without sending anything.
            btnCancel.Click += (OnSenderArg, e) => { DialogResult = DialogResult.Cancel; };
            Controls.AddRange(new Control[] { head, tipLbl, _amount, payTip, _pay, _ok, btnCancel });
            // Enter runs Submit through the OK button, and Escape acts as Cancel.
            AcceptButton = _ok;
            CancelButton = btnCancel;
            UiKit.FitDialog(this);
        }

        private void Submit()
        {
            // Parsed with the invariant culture like the points box; text that does not parse
            // stops here and keeps the dialog open.
            if (!double.TryParse(_amount.Text.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double amt))
            {
                UiKit.Error(this, "请输入正确的金额", "错误");
                return;
            }
            amt = Math.Round(amt, 2);
            // After rounding, any amount below half a cent is zero, e.g. 0.004 becomes 0.00 and is
            // refused.
            if (Math.Abs(amt) < 0.005)
            {
                UiKit.Error(this, "金额不能为 0", "错误");
                return;
            }
            // Refunds must be positive; a negative amount is accepted only in recharge mode, as a
            // reversal.
            if (!_recharge && amt < 0)
            {
                UiKit.Error(this, "退款金额必须大于 0（充错冲回请在本页「充值」里输负数）", "错误");
                return;
            }
            // The cast cannot get null because an item is always selected.
            string pay = (string)_pay.SelectedItem;
            // 负数充值（冲回）是高风险操作，二次确认
            if (amt < 0 && !UiKit.Confirm(this, "冲回充值 ¥" + MemberPageImpl.F2(-amt) + "？\r\n\r\n" + "将从会员余额中扣回，并按「" + pay + "」退还顾客。", "确认"))
            {
                return;
            }
            JObject body = new JObject { ["phone"] = _phone, ["amount"] = amt, ["payMethod"] = pay };
            _ok.Enabled = false;
            try
            {
                // The mode chosen in the constructor picks the endpoint; the body is the same for
                // both.
                ApiResult res = _api.Post(_recharge ? "/api/member/recharge" : "/api/member/refund", body);
                if (!res.Ok)
                {
                    UiKit.Error(this, res.Message, "错误");
                    return;
                }
                Amount = amt;
                if (_recharge && res.Data != null)
                {
                    Bonus = MemberPageImpl.Num(res.Data["bonus"]);
                }
                // Setting DialogResult.OK closes the modal dialog; the caller then reads Amount
                // and Bonus. On any failure the dialog stays open so the operator can retry.
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
            finally
            {
                // Runs on every path, including success, where the dialog is already closing.
                _ok.Enabled = true;
            }
        }
    }

    /// <summary>会员集中流水查询：分「充值记录」「积分记录」两个 tab。
    /// 充值记录口径 = 充值 + 退款 + 消费退款（余额怎么变的全在里面）。</summary>
    internal class MemberFlowDialog : Form
    {
        private readonly ApiClient _api;
        private readonly string _phone;
        private readonly System.Windows.Forms.DataGridView _rechargeGrid = new System.Windows.Forms.DataGridView();
        private readonly System.Windows.Forms.DataGridView _pointsGrid = new System.Windows.Forms.DataGridView();
        /// <summary>
        /// A single line docked to the bottom that shows either the row counts or an error message.
        /// </summary>
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        public MemberFlowDialog(ApiClient api, string phone)
        {
            _api = api;
            _phone = phone;
            Text = "会员流水 · " + phone;
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            Icon = BrandLogo.AppIcon();
            ClientSize = new Size(720, 460);
            MinimumSize = new Size(640, 400);
            BackColor = UiKit.Bg;
            TabControl tabs = new TabControl { Dock = DockStyle.Fill, Font = UiKit.FontNormal };
            UiKit.StyleTabs(tabs, false);

            // Each grid gets its own key string for UiKit.StyleGrid.
            UiKit.StyleGrid(_rechargeGrid, "member.flow.recharge", true);
            _rechargeGrid.Dock = DockStyle.Fill;
            _rechargeGrid.Columns.Add("time", "时间");
            _rechargeGrid.Columns.Add("type", "类型");
            _rechargeGrid.Columns.Add("amount", "金额");
            _rechargeGrid.Columns.Add("bonus", "赠送");
            _rechargeGrid.Columns.Add("pay", "支付方式");
            _rechargeGrid.Columns.Add("op", "操作员");
            // These are relative weights, with the time column given the largest share.
            _rechargeGrid.Columns["time"].FillWeight = 150;
            _rechargeGrid.Columns["type"].FillWeight = 60;
            _rechargeGrid.Columns["amount"].FillWeight = 85;
            _rechargeGrid.Columns["bonus"].FillWeight = 85;
            _rechargeGrid.Columns["pay"].FillWeight = 95;
            _rechargeGrid.Columns["op"].FillWeight = 90;

            UiKit.StyleGrid(_pointsGrid, "member.flow.points", true);
            _pointsGrid.Dock = DockStyle.Fill;
            _pointsGrid.Columns.Add("time", "时间");
            _pointsGrid.Columns.Add("chg", "变动");
            _pointsGrid.Columns.Add("reason", "原因");
            _pointsGrid.Columns.Add("biz", "相关单号");
            _pointsGrid.Columns.Add("op", "操作员");
            _pointsGrid.Columns["time"].FillWeight = 150;
            _pointsGrid.Columns["chg"].FillWeight = 60;
            _pointsGrid.Columns["reason"].FillWeight = 120;
            _pointsGrid.Columns["biz"].FillWeight = 120;
            _pointsGrid.Columns["op"].FillWeight = 90;

            TabPage tabRecharge = new TabPage("充值记录") { BackColor = UiKit.Bg };
            tabRecharge.Controls.Add(_rechargeGrid);
            TabPage tabPoints = new TabPage("积分记录") { BackColor = UiKit.Bg };
            tabPoints.Controls.Add(_pointsGrid);
            tabs.TabPages.Add(tabRecharge);
            tabs.TabPages.Add(tabPoints);
            // The tab control fills whatever space the 24-high bottom status line leaves.
            _status.Dock = DockStyle.Bottom;
            _status.Height = 24;
            Controls.Add(tabs);
            Controls.Add(_status);
            // History is fetched once when the dialog opens, and there is no reload control.
            Load += (OnSenderArg, e) => LoadFlow();
            UiKit.FitDialog(this);
        }

        private void LoadFlow()
        {
            try
            {
                // On a failed result only the status text changes; the grids are cleared only
                // after a successful response.
                ApiResult res = _api.Get("/api/member/flow/" + Uri.EscapeDataString(_phone));
                if (!res.Ok)
                {
                    _status.Text = res.Message;
                    return;
                }
                _rechargeGrid.Rows.Clear();
                _pointsGrid.Rows.Clear();
                int r1 = 0;
                int r2 = 0;
                // 两种返回：新版 {recharges,points} 对象 / 旧版双元素数组（容错）
                JArray jArr = res.Data as JArray;
                if (jArr != null)
                {
                    if (jArr.Count >= 2)
                    {
                        r1 = FillRecharge(jArr[0] as JArray);
                        r2 = FillPoints(jArr[1] as JArray);
                    }
                }
                else
                {
                    JObject jObj = res.Data as JObject;
                    if (jObj != null)
                    {
                        r1 = FillRecharge(jObj["recharges"] as JArray);
                        r2 = FillPoints(jObj["points"] as JArray);
                    }
                }
                // The counts are the lengths of the received arrays, which equal the rows added.
                _status.Text = "充值 " + r1 + " 条 · 积分 " + r2 + " 条";
            }
            catch (ApiClientException ex)
            {
                _status.Text = ex.Message;
            }
        }

        private int FillRecharge(JArray arr)
        {
            // A missing list gives an empty grid and a count of 0.
            if (arr == null)
            {
                return 0;
            }
            foreach (JToken t in arr)
            {
                // The values must stay in the same order as the Columns.Add calls: time, type,
                // amount, bonus, pay, op.
                _rechargeGrid.Rows.Add(
                    MemberPageImpl.Str(t["createTime"]),
                    TypeText(MemberPageImpl.Str(t["type"])),
                    MemberPageImpl.F2(MemberPageImpl.Num(t["amount"])),
                    MemberPageImpl.F2(MemberPageImpl.Num(t["bonus"])),
                    MemberPageImpl.Str(t["payMethod"]),
                    MemberPageImpl.Str(t["operator"]));
            }
            return arr.Count;
        }

        private int FillPoints(JArray arr)
        {
            if (arr == null)
            {
                return 0;
            }
            foreach (JToken t in arr)
            {
                _pointsGrid.Rows.Add(
                    MemberPageImpl.Str(t["createTime"]),
                    MemberPageImpl.Fmt(MemberPageImpl.Num(t["chg"])),
                    MemberPageImpl.Str(t["reason"]),
                    MemberPageImpl.Str(t["bizNo"]),
                    MemberPageImpl.Str(t["operator"]));
            }
            return arr.Count;
        }

        /// <summary>
        /// Maps the three known codes by exact ordinal match; any other code, including an empty
        /// one, is shown unchanged.
        /// </summary>
        private static string TypeText(string type)
        {
            if ("recharge".Equals(type))
            {
                return "充值";
            }
            if ("refund".Equals(type))
            {
                return "退款";
            }
            if ("sale_refund".Equals(type))
            {
                return "消费退款";
            }
            return type;
        }
    }
}
