/*
 * Runs the checkout dialog. It totals the cart lines, lets the cashier lower the amount received
 * (the difference becomes the order discount), applies the configured rounding to get the payable
 * amount, and shows change for cash. A sale goes out by one of three paths, each posting to
 * /api/sale/checkout: a single payment method; a 拉卡拉 charge by payment code, polled to a result
 * before the sale is posted; or a combined payment whose 拉卡拉 part is charged first. Member balance
 * and the payment buttons are loaded in the Load handler, in that order, because the default
 * button choice depends on the balance. Receipt is set only after the server accepts the sale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Common;
using Telvoro.Pos.Core.Http;
using static Telvoro.Pos.App.UiKit;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 结算弹窗：合计 / 应收 / 优惠 + 实收输入 + 支付方式按钮（含组合支付）。
    /// v1.5.12：横向大屏化。
    /// </summary>
    public class CheckoutDialog : Form
    {
        private readonly ApiClient _api;
        private readonly List<CartLine> _lines;
        private readonly string _memberPhone;
        private readonly Label _totalLabel = Label("", FontBold, TextMain);
        private readonly Label _payableLabel = Label("0.00", FontMoney, Danger);
        private readonly Label _discountLabel = Label("", FontSmall, TextHint);
        private readonly TextBox _receivedBox;
        private readonly TextBox _paidBox;
        private readonly Label _changeLabel = Label("", F(13, FontStyle.Bold), Success);
        private readonly Panel _payPanel = new Panel();
        private readonly Button _confirm;
        private readonly CheckBox _pickupBox;
        /// <summary>
        /// Null until SelectMethod runs; DoCheckout refuses to submit while it is null or empty.
        /// </summary>
        private string _payMethod;
        private readonly string _preselect;
        /// <summary>
        /// Stays 0 unless the member lookup succeeds, so _memberBalanceOk is what tells a balance
        /// of zero apart from a balance that was never loaded.
        /// </summary>
        private double _memberBalance;
        private bool _memberBalanceOk;
        /// <summary>
        /// Both rounding settings are read once in the constructor and fixed for the life of the
        /// dialog; RoundModeForPay combines them.
        /// </summary>
        private readonly string _roundMode;
        private readonly bool _roundBalanceOn;

        /// <summary>
        /// Server response for the accepted sale; the paths that close the dialog with OK always
        /// set it first, and PickupText reads it.
        /// </summary>
        public JObject Receipt { get; private set; }

        public CheckoutDialog(ApiClient api, List<CartLine> lines, string memberPhone, string memberText,
            bool foodMode, double discountInit, string preselectMethod = null)
        {
            _api = api;
            _lines = lines;
            _memberPhone = memberPhone;
            _preselect = preselectMethod;

            // Synchronous request made while the form is still being built; a failed or non-object
            // response gives null.
            JObject cfg = LoadRuntimeConfig();
            // With no config the mode is "none"; otherwise the raw round_mode value goes through
            // RoundOff.Normalize.
            _roundMode = cfg == null ? "none" : RoundOff.Normalize(MemberPageImpl.Str(cfg["round_mode"]));
            // Rounding for member sales stays on unless the config explicitly holds "0"; a missing
            // config also counts as on.
            _roundBalanceOn = cfg == null || !"0".Equals(MemberPageImpl.Str(cfg["round_balance"]));

            Text = "结算";
            Font = FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // v1.5.12：横向大屏布局，原 440×560 窗口在 4K 下显得找零、储值等关键数字过小。
            // 合计卡 + 实收卡 左右并排，支付方式按钮一行 5 个，对话框不再被压成细长条。
            ClientSize = new Size(780, 520);
            BackColor = Bg;

            double total = Total();

            // ---- 合计 / 应收 / 优惠：左卡 ----
            Panel leftCard = Card();
            leftCard.Location = new Point(16, 16);
            leftCard.Size = new Size(368, 170);
            Label lb = Label("合计", FontNormal, TextSub);
            lb.Location = new Point(18, 16);
            _totalLabel.Text = "¥" + Money(total);
            _totalLabel.Location = new Point(64, 16);
            if (memberText != null)
            {
                Label memberLabel = Label(memberText, FontSmall, Primary);
                memberLabel.Location = new Point(18, 48);
                leftCard.Controls.Add(memberLabel);
            }
            Label lp = Label("应收", FontNormal, TextSub);
            lp.Location = new Point(18, 76);
            _payableLabel.Location = new Point(18, 96);
            _discountLabel.Location = new Point(18, 140);
            leftCard.Controls.AddRange(new Control[] { lb, _totalLabel, lp, _payableLabel, _discountLabel });
            Controls.Add(leftCard);

            // ---- 实收 + 找零：右卡 ----
            // v1.5.13：实收初值 = 抹零后应收（合计 - 显示态优惠）：
            // 整单抹零开着时输入框就是抹后金额，直接收款不必再手改一次。
            Panel rightCard = Card();
            rightCard.Location = new Point(396, 16);
            rightCard.Size = new Size(368, 170);
            Label lr = Label("实收金额", FontNormal, TextSub);
            lr.Location = new Point(18, 14);
            // A discount of 0.005 or less is ignored. Example: total 23.50 with discount 0.50
            // gives a starting received amount of 23.00, shown as "23" by the "0.##" format; total
            // 12.30 with no discount shows "12.3".
            double dv = discountInit > 0.005 ? discountInit : 0;
            double recvInit = Math.Round(total - dv, 2);
            _receivedBox = Input(332, recvInit.ToString("0.##", CultureInfo.InvariantCulture));
            _receivedBox.Location = new Point(18, 36);
            _receivedBox.Font = F(12, FontStyle.Bold);
            // Every edit to either amount box recomputes the payable, discount and change labels
            // at once.
            _receivedBox.TextChanged += (s, e) => Recalc();
            _receivedBox.KeyPress += OnlyNumber;
            NumPadDialog.Hook(_receivedBox, "实收金额", true, "合计可改小（实收 ≤ 合计）");
            Label lpaid = Label("现金付款", FontNormal, TextSub);
            lpaid.Location = new Point(18, 74);
            _paidBox = Input(332, "");
            _paidBox.Location = new Point(18, 96);
            _paidBox.Font = F(12);
            _paidBox.TextChanged += (s, e) => Recalc();
            _paidBox.KeyPress += OnlyNumber;
            NumPadDialog.Hook(_paidBox, "现金付款", true, "顾客实付现金，自动算找零");
            _changeLabel.Location = new Point(18, 132);
            rightCard.Controls.AddRange(new Control[] { lr, _receivedBox, lpaid, _paidBox, _changeLabel });
            Controls.Add(rightCard);

            // Shown and pre-checked only in food mode; when hidden it stays unchecked, so no
            // withPickup flag is sent.
            _pickupBox = new CheckBox
            {
                Text = "生成取餐号（快餐）",
                Location = new Point(18, 202),
                AutoSize = true,
                Font = FontNormal,
                Visible = foodMode,
                Checked = foodMode
            };
            Controls.Add(_pickupBox);

            // ---- 支付方式按钮：一行 5 个 ----
            Label lm = Label("支付方式", FontNormal, TextSub);
            lm.Location = new Point(18, 238);
            Controls.Add(lm);
            _payPanel.Location = new Point(16, 262);
            _payPanel.Size = new Size(748, 118);
            _payPanel.BackColor = Color.Transparent;
            Controls.Add(_payPanel);

            Button cancel = Button("取消", 140, 60, F(13));
            cancel.Location = new Point(16, 440);
            // Setting DialogResult on a modal form closes it; CancelButton below also maps Esc to
            // this button.
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            Controls.Add(cancel);
            _confirm = PrimaryButton("确认收款", 320, 60, F(16, FontStyle.Bold));
            _confirm.Location = new Point(444, 440);
            _confirm.Click += (s, e) => DoCheckout();
            Controls.Add(_confirm);

            CancelButton = cancel;

            // Deferred to Load so the lookups run once the dialog is opening. The balance must
            // come before the buttons because LoadPayMethods picks the balance button by default
            // only when a positive balance was loaded.
            Load += (s, e) =>
            {
                LoadMemberBalance();
                LoadPayMethods();
                Recalc();
            };
            // v1.5.13：按内容自适应尺寸，收银窗口不再死板（大屏原样不长高）
            FitDialog(this);
        }

        /// <summary>
        /// v1.5.3：回车 = 点【确认收款】。窗口里多个按键/复选框（CheckBox 是回车触发器），
        /// 按钮又没默认样式时回车会被它们"劫持"，点不了确认——这里统一兜底：
        /// 回车一律执行收款；弹出的校验/储值不足提示框过后这里重新接管（同扫码枪）。
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Enter is consumed whether or not checkout runs, so it never reaches a focused
            // checkbox or button.
            if ((keyData & Keys.KeyCode) == Keys.Return)
            {
                // _confirm is disabled during the single-payment and 拉卡拉 submissions, which keeps
                // Enter from starting a second submission meanwhile.
                if (_confirm.Enabled && CanFocus) DoCheckout();
                return true; // 消费掉，免得触发别的（会 beep 的）回车默认行为
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Sum of line subtotals rounded to cents; every amount check compares against this value.
        /// </summary>
        private double Total()
        {
            double t = 0;
            foreach (CartLine l in _lines) t += l.Subtotal;
            return Math.Round(t, 2);
        }

        /// <summary>
        /// Request errors raised as ApiClientException are swallowed, so the dialog still opens
        /// with default rounding.
        /// </summary>
        private JObject LoadRuntimeConfig()
        {
            try
            {
                ApiResult res = _api.Get("/api/config/runtime");
                if (res.Ok && res.Data is JObject o) return o;
            }
            catch (ApiClientException)
            {
            }
            return null;
        }

        /// <summary>
        /// Rounding is turned off only for a member sale when round_balance is "0"; walk-in sales
        /// always use the configured mode.
        /// </summary>
        private string RoundModeForPay()
        {
            return _roundBalanceOn || _memberPhone == null ? _roundMode : "none";
        }

        /// <summary>
        /// Unparsable text, including an empty box, counts as the full total, i.e. no discount;
        /// negatives clamp to 0. Example: "abc" on a 30.00 cart gives 30.00, and "-5" gives 0.
        /// </summary>
        private double ReceivedInput()
        {
            double v;
            if (!double.TryParse(_receivedBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) return Total();
            v = Math.Round(v, 2);
            return v < 0 ? 0 : v;
        }

        /// <summary>
        /// The received amount is capped at the total before rounding, so an over-entered amount
        /// cannot raise the payable; a negative rounded result clamps to 0.
        /// </summary>
        private double Payable()
        {
            double p = RoundOff.Apply(RoundModeForPay(), Math.Min(ReceivedInput(), Total()));
            return p < 0 ? 0 : p;
        }

        /// <summary>
        /// Taken from the received amount before rounding, so any rounding difference is not part
        /// of the discount sent to the server. Example: total 30.00, received 27.50 gives 2.50;
        /// received 35 gives 0 after clamping.
        /// </summary>
        private double DiscountForOrder()
        {
            double d = Math.Round(Total() - ReceivedInput(), 2);
            return d < 0 ? 0 : d;
        }

        /// <summary>
        /// Called on every box edit, on method selection, and once after Load.
        /// </summary>
        private void Recalc()
        {
            _payableLabel.Text = Money(Payable());
            double d = DiscountForOrder();
            _discountLabel.Text = d > 0.005 ? "优惠 -" + Money(d) : "无优惠";
            _discountLabel.ForeColor = d > 0.005 ? Warning : TextHint;
            double paid;
            // Change is shown only for a positive parsed cash amount; otherwise the label is
            // cleared.
            if (double.TryParse(_paidBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out paid) && paid > 0)
            {
                // Measured against the rounded payable. Example: payable 20.00 and cash 50 shows
                // change 30.00; cash 15 gives -5 and shows 5.00 still owed, in the danger colour.
                double change = Math.Round(paid - Payable(), 2);
                _changeLabel.Text = change >= 0 ? "找零 " + Money(change) : "还差 " + Money(-change);
                _changeLabel.ForeColor = change >= 0 ? Success : Danger;
            }
            else
            {
                _changeLabel.Text = "";
            }
        }

        /// <summary>
        /// Walk-in sales skip the lookup. On an API error the balance stays unloaded, which later
        /// switches off the balance shortfall check in DoCheckout.
        /// </summary>
        private void LoadMemberBalance()
        {
            if (_memberPhone == null) return;
            try
            {
                ApiResult res = _api.Get("/api/member/" + Uri.EscapeDataString(_memberPhone));
                if (res.Ok && res.Data is JObject o)
                {
                    _memberBalance = MemberPageImpl.Num(o["balance"]);
                    _memberBalanceOk = true;
                }
            }
            catch (ApiClientException)
            {
            }
        }

        /// <summary>收银/盘点/改单共用：线上 /api/paymethod/list 的启用方式名，并确保有兜底。</summary>
        internal static List<string> CollectPayMethods(ApiClient api)
        {
            // Shared by several screens through the static form, so it keeps no dialog state.
            var methods = new List<string>();
            try
            {
                ApiResult res = api.Get("/api/paymethod/list");
                if (res.Ok && res.Data is JArray arr)
                {
                    foreach (JToken t in arr)
                    {
                        // A missing or null "enabled" counts as enabled.
                        bool enabled = true;
                        JToken en = t["enabled"];
                        if (en != null && en.Type != JTokenType.Null)
                        {
                            // Accepts either a JSON boolean or a number, where any non-zero value
                            // means enabled.
                            enabled = en.Type == JTokenType.Boolean ? en.Value<bool>() : (en.Value<int>() != 0);
                        }
                        string name = (string)t["name"];
                        // Blank names are dropped and the rest are trimmed before being used as
                        // button text.
                        if (name != null && name.Trim().Length > 0 && enabled) methods.Add(name.Trim());
                    }
                }
            }
            catch (ApiClientException)
            {
            }
            // An empty list, from a failed request or from every method being disabled, falls back
            // to cash, balance and 拉卡拉, so the dialog always has buttons to offer.
            if (methods.Count == 0)
            {
                methods.Add("现金");
                methods.Add("余额");
                methods.Add("拉卡拉");
            }
            return methods;
        }

        private void LoadPayMethods()
        {
            List<string> methods = CollectPayMethods(_api);
            // Button size and gap are scaled by Dpi so the grid of five per row fits the 748-pixel
            // panel.
            int bw = Dpi(140), bh = Dpi(52), gap = Dpi(10);
            int i = 0;
            foreach (string name in methods)
            {
                // 余额按钮只在记名（顾客手机号）下显示
                if ("余额".Equals(name) && _memberPhone == null) continue;
                // Copied per iteration so each click handler selects its own method name.
                string captured = name;
                Button b = Button(name, bw, bh, F(11, FontStyle.Bold));
                // Row-major grid, five per row. Example: index 7 goes to column 2, row 1, i.e. x =
                // 2·(bw+gap), y = bh+gap.
                b.Location = new Point((i % 5) * (bw + gap), (i / 5) * (bh + gap));
                b.Click += (s, e) => SelectMethod(captured);
                _payPanel.Controls.Add(b);
                i++;
            }
            // 组合支付入口
            Button combo = Button("组合支付", bw, bh, F(11, FontStyle.Bold));
            // The combined-payment button always takes the slot after the last method button.
            combo.Location = new Point((i % 5) * (bw + gap), (i / 5) * (bh + gap));
            combo.Click += (s, e) => OpenCombo();
            _payPanel.Controls.Add(combo);

            // 预选的支付方式在可选按钮里就直接预选（"余额"被过滤掉则退回常规逻辑）
            if (_preselect != null && _preselect.Length > 0)
            {
                // A preselection is honoured only if a button with that exact text exists; a
                // filtered-out balance button falls through to the default rules below.
                foreach (Control c in _payPanel.Controls)
                {
                    // The casts here and below hold because _payPanel only ever receives Buttons.
                    if (_preselect.Equals(((Button)c).Text)) { SelectMethod(_preselect); return; }
                }
            }
            // 默认选中：有储值付储值；否则优先现金，否则第一个非组合按钮
            string def = null;
            // The balance button is preferred only when a member is present, the balance actually
            // loaded, and it exceeds half a cent.
            if (_memberPhone != null && _memberBalanceOk && _memberBalance > 0.005)
            {
                foreach (Control c in _payPanel.Controls)
                {
                    if ("余额".Equals(((Button)c).Text)) { def = "余额"; break; }
                }
            }
            if (def == null)
            {
                // Remembers the first non-combined button as a fallback but stops at cash.
                // Example: buttons [微信, 现金, 组合支付] select 现金; [微信, 组合支付] selects 微信.
                foreach (Control c in _payPanel.Controls)
                {
                    string text = ((Button)c).Text;
                    if ("组合支付".Equals(text)) continue;
                    if (def == null) def = text;
                    if ("现金".Equals(text)) { def = text; break; }
                }
            }
            if (def != null) SelectMethod(def);
        }

        /// <summary>
        /// Matches buttons by text, so the combined-payment button highlights like the others if
        /// its name is passed.
        /// </summary>
        private void SelectMethod(string name)
        {
            _payMethod = name;
            foreach (Control c in _payPanel.Controls)
            {
                Button b = (Button)c;
                bool sel = b.Text == name;
                b.BackColor = sel ? Primary : BtnNeutral;
                b.ForeColor = sel ? Color.White : TextMain;
            }
            Recalc();
        }

        private void OnlyNumber(object sender, KeyPressEventArgs e)
        {
            TextBox box = (TextBox)sender;
            // Filters typed keys only: control keys such as Backspace pass, digits pass, and a '.'
            // is refused once the box already holds one.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.')
            {
                e.Handled = true;
                return;
            }
            if (e.KeyChar == '.' && box.Text.IndexOf('.') >= 0) e.Handled = true;
        }

        /// <summary>
        /// Checks run in order: a method is chosen, received does not exceed total, the balance
        /// covers the payable, then 拉卡拉 branches off; only the remaining methods post here
        /// directly.
        /// </summary>
        private void DoCheckout()
        {
            if (_payMethod == null || _payMethod.Length == 0)
            {
                Error(this, "请选择支付方式"); return;
            }
            // The tiny epsilon absorbs floating-point noise so a received amount equal to the
            // total is not rejected.
            if (ReceivedInput() > Total() + 0.000000001)
            {
                Error(this, "实收不能大于合计 " + Money(Total())); return;
            }
            // Applies only when the balance was loaded; if the lookup failed the shortfall check
            // is skipped. The dialog offers the combined flow instead and never submits a short
            // balance payment.
            if ("余额".Equals(_payMethod) && _memberBalanceOk && _memberBalance + 0.000001 < Payable())
            {
                if (Confirm(this, "会员储值不足（可用 ¥" + Money(_memberBalance) + "，应收 ¥" + Money(Payable())
                        + "）。\r\n是否改用组合支付（储值 + 其他方式补差）？", "储值不足"))
                {
                    OpenCombo();
                }
                return;
            }
            // 拉卡拉 needs a payment code and polling, so it takes its own flow.
            if ("拉卡拉".Equals(_payMethod))
            {
                DoCheckoutLakala();
                return;
            }
            // The discount sent is total minus received, not the rounded payable.
            JArray items = BuildItems();
            JObject body = new JObject
            {
                ["items"] = items,
                ["discount"] = DiscountForOrder(),
                ["payMethod"] = _payMethod
            };
            if (_memberPhone != null) body["memberPhone"] = _memberPhone;
            if (_pickupBox.Checked) body["withPickup"] = true;
            LocalPrint.MarkSelf(body);

            // Re-enabled in finally, so a failed request leaves the button usable for a retry.
            _confirm.Enabled = false;
            try
            {
                ApiResult res = _api.Post("/api/sale/checkout", body);
                if (!res.Ok)
                {
                    Error(this, res.Message.Length > 0 ? res.Message : "结算失败");
                    return;
                }
                // Set before PickupText, which reads the pickup number from it.
                Receipt = (JObject)res.Data;
                LocalPrint.AfterSale(Receipt);
                double paid;
                // The change message appears only for cash with a positive cash amount that covers
                // the payable; otherwise the plain success message below is shown.
                if ("现金".Equals(_payMethod) && double.TryParse(_paidBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out paid) && paid > 0)
                {
                    double change = Math.Round(paid - Payable(), 2);
                    if (change >= 0)
                    {
                        Info(this, "收款成功\r\n找零：" + Money(change) + "\r\n单号：" + (string)Receipt["orderNo"] + PickupText(), "结算成功");
                        DialogResult = DialogResult.OK;
                        return;
                    }
                }
                Info(this, "收款成功\r\n单号：" + (string)Receipt["orderNo"] + PickupText(), "结算成功");
                DialogResult = DialogResult.OK;
            }
            catch (ApiClientException e)
            {
                Error(this, e.Message);
            }
            finally
            {
                _confirm.Enabled = true;
            }
        }

        private JArray BuildItems()
        {
            var arr = new JArray();
            foreach (CartLine l in _lines)
            {
                // Gift and exchange lines are sent at price 0 with their flag set, while qty is
                // kept. Unit, spec and addons are added only when present.
                var it = new JObject
                {
                    ["barcode"] = l.Barcode,
                    ["price"] = (l.IsGift || l.IsExchange) ? 0.0 : l.Price,
                    ["qty"] = l.Qty
                };
                if (l.IsGift) it["gift"] = true;
                if (l.IsExchange) it["exchange"] = true;
                if (!string.IsNullOrEmpty(l.UnitName)) it["unitName"] = l.UnitName;
                if (!string.IsNullOrEmpty(l.SpecName)) it["specName"] = l.SpecName;
                if (l.Addons != null && l.Addons.Count > 0)
                {
                    var names = new JArray();
                    foreach (string a in l.Addons) names.Add(a);
                    it["addons"] = names;
                }
                arr.Add(it);
            }
            return arr;
        }

        /// <summary>
        /// Repeats the received-versus-total check because it can be reached from the
        /// balance-shortfall prompt as well as from its own button.
        /// </summary>
        private void OpenCombo()
        {
            if (ReceivedInput() > Total() + 0.000000001)
            {
                Error(this, "实收不能大于合计 " + Money(Total())); return;
            }
            double payable = Payable();
            // Compares against a float literal; any payable under one cent is treated as nothing
            // to split.
            if (payable < 0.01f)
            {
                Error(this, "应收金额为 0，无需组合支付"); return;
            }
            List<string> methods = CollectPayMethods(_api);
            // Balance is offered only for a member with more than half a cent. An unloaded balance
            // stays 0 and is removed too.
            if (_memberPhone == null || _memberBalance <= 0.005) methods.Remove("余额");
            // An unloaded balance is passed as 0.
            using (var dlg = new ComboPayDialog(payable, methods, _memberBalanceOk ? _memberBalance : 0))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                SubmitCombo(dlg.Parts);
            }
        }

        /// <summary>
        /// Builds the payments array first, then, if any 拉卡拉 part exists, charges it before the
        /// sale is posted; a sale with no 拉卡拉 part posts at once.
        /// </summary>
        private void SubmitCombo(List<ComboPart> parts)
        {
            double lakalaAmt = 0;
            var payments = new JArray();
            foreach (ComboPart p in parts)
            {
                // 拉卡拉 parts are summed in case several are given, so one code scan covers them
                // all.
                if ("拉卡拉".Equals(p.Method)) lakalaAmt += p.Amount;
                payments.Add(new JObject
                {
                    ["method"] = p.Method,
                    ["amount"] = Math.Round(p.Amount, 2)
                });
            }
            string payCode = null;
            // Cancelling the code prompt or leaving it blank returns before anything is charged or
            // posted.
            if (lakalaAmt > 0.005)
            {
                using (var d = new TextInputDialog("拉卡拉收款", "请扫描或输入顾客付款码（拉卡拉部分 ¥" + Money(lakalaAmt) + "）：", ""))
                {
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    payCode = (d.Value ?? "").Trim();
                }
                if (payCode.Length == 0)
                {
                    Error(this, "付款码不能为空"); return;
                }
            }

            // Cart items, member, discount and pickup flag are captured on the UI thread before
            // the background task reads them.
            JArray items = BuildItems();
            string memberPhone = _memberPhone;
            double discount = DiscountForOrder();
            bool withPickup = _pickupBox.Checked;
            JObject receipt = null;
            _confirm.Enabled = false;
            try
            {
                if (lakalaAmt > 0.005)
                {
                    using (var dlg = new PayStatusDialog(lakalaAmt))
                    {
                        // The charge and the sale post run on a worker thread that starts once the
                        // status dialog is visible; receipt is written there and read only after
                        // ShowDialog returns.
                        dlg.Shown += (s, e) => Task.Run(() =>
                        {
                            string lkId;
                            if (!LakalaCharge(dlg, payCode, lakalaAmt, out lkId)) return;
                            receipt = SettleCombo(dlg, lakalaAmt, payments, items, memberPhone, discount, withPickup, lkId);
                        });
                        dlg.ShowDialog(this);
                    }
                }
                else
                {
                    // With no 拉卡拉 part the sale posts synchronously, and errors go to a message
                    // box because there is no status dialog.
                    receipt = SettleCombo(null, 0, payments, items, memberPhone, discount, withPickup, null);
                }
            }
            finally
            {
                _confirm.Enabled = true;
            }
            // A null receipt, from a failed charge or a failed post, leaves the checkout dialog
            // open.
            if (receipt != null)
            {
                Receipt = receipt;
                Info(this, "收款成功\r\n单号：" + (string)receipt["orderNo"] + PickupText(), "结算成功");
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// With dlg set, any failure is reported as "拉卡拉 part already collected" because this call
        /// comes only after a successful charge; with dlg null, failures use a plain error box.
        /// </summary>
        private JObject SettleCombo(PayStatusDialog dlg, double lakala, JArray payments, JArray items,
            string memberPhone, double discount, bool withPickup, string lkOrderId)
        {
            try
            {
                var body = new JObject { ["items"] = items, ["discount"] = discount, ["payments"] = payments };
                if (memberPhone != null) body["memberPhone"] = memberPhone;
                if (withPickup) body["withPickup"] = true;
                if (!string.IsNullOrEmpty(lkOrderId)) body["lkOrderId"] = lkOrderId;
                LocalPrint.MarkSelf(body);
                ApiResult res = _api.Post("/api/sale/checkout", body);
                if (res.Ok)
                {
                    var o = (JObject)res.Data;
                    LocalPrint.AfterSale(o);
                    // The success text carries the server's order number.
                    if (dlg != null) dlg.SetSuccess("支付成功，单号：" + (string)o["orderNo"]);
                    return o;
                }
                string msg = res.Message.Length > 0 ? res.Message : "落单失败";
                if (dlg != null)
                    dlg.SetFail("已收款拉卡拉部分 ¥" + Money(lakala) + "，但落单失败：" + msg + "\r\n请勿重复收款，稍后核对后手动补单");
                else Error(this, "落单失败：" + msg);
                return null;
            }
            catch (ApiClientException e)
            {
                if (dlg != null)
                    dlg.SetFail("已收款拉卡拉部分 ¥" + Money(lakala) + "，但落单失败：" + e.Message + "\r\n请勿重复收款，稍后核对后手动补单");
                else Error(this, e.Message);
                return null;
            }
        }

        private void DoCheckoutLakala()
        {
            double payable = Payable();
            if (payable < 0.01f)
            {
                Error(this, "应收金额为 0，无需拉卡拉收款"); return;
            }
            string payCode;
            using (var d = new TextInputDialog("拉卡拉收款", "请扫描或输入顾客付款码：", ""))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                payCode = (d.Value ?? "").Trim();
            }
            if (payCode.Length == 0)
            {
                Error(this, "付款码不能为空"); return;
            }

            JArray items = BuildItems();
            string memberPhone = _memberPhone;
            double discount = DiscountForOrder();
            bool withPickup = _pickupBox.Checked;
            JObject receipt = null;
            _confirm.Enabled = false;
            try
            {
                using (var dlg = new PayStatusDialog(payable))
                {
                    dlg.Shown += (s, e) => Task.Run(() =>
                    {
                        string lkId;
                        if (!LakalaCharge(dlg, payCode, payable, out lkId)) return;
                        receipt = SettleLakala(dlg, payable, items, memberPhone, discount, withPickup, lkId);
                    });
                    dlg.ShowDialog(this);
                }
            }
            finally
            {
                _confirm.Enabled = true;
            }
            if (receipt != null)
            {
                Receipt = receipt;
                Info(this, "收款成功\r\n单号：" + (string)receipt["orderNo"] + PickupText(), "结算成功");
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>拉卡拉扫码收款 + 最长 30 轮询（每轮 2 秒）。成功返回 true（dlg 已标成功），失败标记 dlg 并返回 false。</summary>
        private bool LakalaCharge(PayStatusDialog dlg, string payCode, double payable, out string lkOrderId)
        {
            // The out value stays null unless the charge is confirmed paid.
            lkOrderId = null;
            string lakalaOrderId = null;
            string fail = null;
            bool paid = false;
            try
            {
                dlg.SetPaying("支付中，请让顾客在付款码页面确认…");
                // The first response may already be final; an unfinished one must carry an order
                // id for polling.
                ApiResult res = _api.Post("/api/pay/lakala/authcode",
                    new JObject { ["amount"] = payable, ["authCode"] = payCode, ["goodsName"] = "POS收银" });
                if (!res.Ok)
                {
                    fail = res.Message.Length > 0 ? res.Message : "拉卡拉收款失败";
                }
                else
                {
                    JObject o = res.Data as JObject;
                    lakalaOrderId = o == null ? null : (string)o["orderId"];
                    string status = o == null || o["status"] == null ? "" : ((string)o["status"]).Trim();
                    // Status comparison is case-insensitive and trimmed; any status that is
                    // neither paid nor closed counts as still pending.
                    if (IsPaidStatus(status)) paid = true;
                    else if (IsClosedStatus(status)) fail = "拉卡拉收款未成功（" + status + "），请让顾客刷新付款码后重试";
                    else if (!string.IsNullOrEmpty(lakalaOrderId))
                    {
                        bool settled = false;
                        // Stops early on a paid or closed status. Errors on a single query are
                        // ignored, so one network hiccup does not end the wait.
                        for (int i = 0; i < 30 && !settled; i++)
                        {
                            // Elapsed seconds shown to the cashier: the first round shows 2, the
                            // thirtieth shows 60.
                            int sec = (i + 1) * 2;
                            dlg.SetPaying("等待顾客完成付款…（已 " + sec + " 秒）");
                            try
                            {
                                // Blocks the calling thread, which here is the worker started by
                                // the status dialog, not the UI thread.
                                System.Threading.Thread.Sleep(2000);
                                ApiResult q = _api.Post("/api/pay/lakala/query", new JObject { ["orderId"] = lakalaOrderId });
                                if (q.Ok && q.Data is JObject qo)
                                {
                                    string qs = qo["status"] == null ? "" : ((string)qo["status"]).Trim();
                                    if (IsPaidStatus(qs)) { paid = true; settled = true; }
                                    else if (IsClosedStatus(qs)) { fail = "拉卡拉收款未成功（" + qs + "），请让顾客刷新付款码后重试"; settled = true; }
                                }
                            }
                            catch (ApiClientException) { /* 继续轮询 */ }
                        }
                        // A timeout is reported with the order id so the payment can be checked
                        // against the provider's records.
                        if (!settled && !paid && fail == null)
                            fail = "拉卡拉收款结果超时未确认，如顾客已扣款请按订单号 " + lakalaOrderId + " 在拉卡拉后台核对";
                    }
                    else fail = "拉卡拉收款未返回订单号，请稍后在拉卡拉后台核对收款记录";
                }
            }
            catch (ApiClientException e)
            {
                fail = e.Message;
            }
            catch (Exception e)
            {
                fail = "拉卡拉收款异常：" + e.Message;
            }
            // Success and failure both finish by updating the dialog; only a confirmed payment
            // hands the order id back for the sale post.
            if (paid)
            {
                dlg.SetSuccess("支付成功 ¥" + payable.ToString("F2", CultureInfo.InvariantCulture));
                lkOrderId = lakalaOrderId;
                return true;
            }
            dlg.SetFail(fail ?? "拉卡拉收款失败");
            return false;
        }

        /// <summary>
        /// Posts the single-method 拉卡拉 sale after a confirmed charge, sending the provider order id
        /// with it; on failure it warns that the money is already collected.
        /// </summary>
        private JObject SettleLakala(PayStatusDialog dlg, double payable, JArray items, string memberPhone,
            double discount, bool withPickup, string lkOrderId)
        {
            // Formatted once up front so both failure messages quote the same amount.
            string amt = payable.ToString("F2", CultureInfo.InvariantCulture);
            try
            {
                var body = new JObject { ["items"] = items, ["discount"] = discount, ["payMethod"] = "拉卡拉" };
                if (memberPhone != null) body["memberPhone"] = memberPhone;
                if (withPickup) body["withPickup"] = true;
                if (!string.IsNullOrEmpty(lkOrderId)) body["lkOrderId"] = lkOrderId;
                LocalPrint.MarkSelf(body);
                ApiResult res = _api.Post("/api/sale/checkout", body);
                if (res.Ok)
                {
                    var o = (JObject)res.Data;
                    LocalPrint.AfterSale(o);
                    dlg.SetSuccess("支付成功，单号：" + (string)o["orderNo"]);
                    return o;
                }
                string msg = res.Message.Length > 0 ? res.Message : "落单失败";
                dlg.SetFail("已收款 ¥" + amt + "，但落单失败：" + msg + "\r\n请勿重复收款，稍后核对后手动补单");
                return null;
            }
            catch (ApiClientException e)
            {
                dlg.SetFail("已收款 ¥" + amt + "，但落单失败：" + e.Message + "\r\n请勿重复收款，稍后核对后手动补单");
                return null;
            }
        }

        /// <summary>
        /// The only status treated as paid.
        /// </summary>
        private static bool IsPaidStatus(string status)
        {
            return "SUCCESS".Equals(status, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Final failure states, matched case-insensitively; anything else keeps the polling going.
        /// </summary>
        private static bool IsClosedStatus(string status)
        {
            return "FAIL".Equals(status, StringComparison.OrdinalIgnoreCase)
                || "CLOSE".Equals(status, StringComparison.OrdinalIgnoreCase)
                || "CLOSED".Equals(status, StringComparison.OrdinalIgnoreCase)
                || "TIME_OUT".Equals(status, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Needs Receipt set first; returns an extra line only when the server assigned a pickup
        /// number.
        /// </summary>
        private string PickupText()
        {
            string pk = (string)Receipt["pickupNo"];
            return pk != null ? "\r\n取餐号：" + pk : "";
        }

        /// <summary>
        /// Two decimals, invariant culture, so a comma-decimal locale does not change the format:
        /// 3.5 becomes "3.50".
        /// </summary>
        private static string Money(double v)
        {
            return v.ToString("F2", CultureInfo.InvariantCulture);
        }
    }
}
