/*
 * Edits one line of a member rule. When the rule type is exactly "points_exchange", the line is a
 * goods barcode plus the points it costs. For every other type, it is a recharge amount plus a
 * bonus amount. A null row opens an empty "new" form, and a given row prefills both fields and its
 * goods name. FindGoods looks up a barcode through the API and remembers the name it finds. Save
 * validates and normalizes the inputs, picks the goods name to return and sets the Result
 * properties, which the caller reads once the dialog returns OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;

namespace Telvoro.Pos.App.Forms {
    /// <summary>规则子项编辑（积分兑换 / 充值档位）。</summary>
    internal class RuleLineEditForm : Form {
        private readonly ApiClient _api;
        private readonly string _ruleType;

        /// <summary>
        /// Set only by a successful Save. ResultGoodsName is assigned only in exchange mode and
        /// stays null for recharge lines.
        /// </summary>
        public string ResultP1 { get; private set; }
        public string ResultP2 { get; private set; }
        public string ResultGoodsName { get; private set; }

        /// <summary>
        /// Result of the last successful lookup. The name is cleared at the start of every lookup,
        /// so a failed lookup cannot leave a stale name attached to a new barcode.
        /// </summary>
        private string _foundGoodsName = "";
        private string _foundBarcode = "";
        private readonly TextBox _p1, _p2;
        private readonly Label _goodsInfo;
        /// <summary>
        /// Values from the row being edited, or empty strings for a new line. Save uses them to
        /// keep the goods name when the barcode is unchanged.
        /// </summary>
        private readonly string _origBarcode, _origGoodsName;

        public RuleLineEditForm(ApiClient api, string ruleType, JObject row) {
            _api = api;
            _ruleType = ruleType;
            // Any other rule type, including null, gets the recharge layout and validation.
            bool exch = "points_exchange".Equals(ruleType);
            Text = exch ? (row == null ? "新增兑换商品" : "编辑兑换商品")
                        : (row == null ? "新增充值档位" : "编辑充值档位");
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = UiKit.Bg;
            ClientSize = exch ? new Size(480, 300) : new Size(420, 236);

            var l1 = UiKit.Label(exch ? "商品条码 *" : "充值金额（元） *", UiKit.FontNormal);
            l1.Location = new Point(28, exch ? 30 : 34);
            _p1 = UiKit.Input(exch ? 200 : 150);
            _p1.Location = new Point(exch ? 130 : 170, exch ? 26 : 30);

            _goodsInfo = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _goodsInfo.Location = new Point(130, 64);
            _goodsInfo.MaximumSize = new Size(330, 0);

            var bFind = UiKit.Button("查商品", 90, 30);
            bFind.Location = new Point(340, 25);
            // The lookup button exists in both layouts but is shown only for exchange lines.
            bFind.Visible = exch;
            bFind.Click += (s, e) => FindGoods();

            var l2 = UiKit.Label(exch ? "所需积分 *" : "赠送金额（元） *", UiKit.FontNormal);
            l2.Location = new Point(28, exch ? 112 : 82);
            _p2 = UiKit.Input(150);
            _p2.Location = new Point(exch ? 130 : 170, exch ? 108 : 78);

            var tip = UiKit.Label(exch ? "输入商品主条码（可用「查商品」核对品名/售价/库存）"
                                       : "会员单笔充值满该金额，余额多送对应金额", UiKit.FontSmall, UiKit.TextSub);
            tip.Location = new Point(exch ? 130 : 170, exch ? 146 : 112);
            tip.MaximumSize = new Size(330, 0);

            var ok = UiKit.PrimaryButton("确定", 100, 40);
            ok.Location = new Point(exch ? 130 : 105, exch ? 216 : 160);
            ok.Click += (s, e) => Save();
            var cancel = UiKit.Button("取消", 100, 40);
            cancel.Location = new Point(exch ? 250 : 225, exch ? 216 : 160);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { l1, _p1, _goodsInfo, bFind, l2, _p2, tip, ok, cancel });

            // 编辑态：预填，记住“原绑定”用于品名联动
            _origGoodsName = row == null ? "" : MemberPageImpl.Str(row["goodsName"]);
            _origBarcode = row == null ? "" : MemberPageImpl.Str(row["param1"]);
            if (row != null) {
                _p1.Text = MemberPageImpl.Str(row["param1"]);
                _p2.Text = MemberPageImpl.Str(row["param2"]);
                if (exch && _origGoodsName.Length > 0) {
                    _goodsInfo.Text = _origGoodsName;
                }
            }
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Synchronous GET on the UI thread. The barcode is escaped as a path segment, so
        /// characters like "/" cannot change the route.
        /// </summary>
        private void FindGoods() {
            string code = _p1.Text.Trim();
            if (code.Length == 0) {
                _goodsInfo.Text = "请先输入商品条码";
                return;
            }
            _foundGoodsName = "";
            try {
                ApiResult r = _api.Get("/api/goods/" + Uri.EscapeDataString(code));
                // An unsuccessful result or a null payload counts as not found, and
                // _foundGoodsName stays empty.
                if (!r.Ok || r.Data == null) {
                    _goodsInfo.Text = "未找到商品：" + code;
                    return;
                }
                JObject g = (JObject)r.Data;
                _foundGoodsName = MemberPageImpl.Str(g["name"]);
                _foundBarcode = code;
                // Shows the name, the price to two decimals and the stock, so the user can confirm
                // it is the right product before saving.
                _goodsInfo.Text = _foundGoodsName + "　售价 ¥" + MemberPageImpl.F2(MemberPageImpl.Num(g["salePrice"]))
                        + "　库存 " + MemberPageImpl.Fmt(MemberPageImpl.Num(g["stockQty"]));
            } catch (ApiClientException ex) {
                _goodsInfo.Text = ex.Message;
            }
        }

        private void Save() {
            bool exch = "points_exchange".Equals(_ruleType);
            string p1 = _p1.Text.Trim();
            if (exch) {
                if (p1.Length == 0) {
                    UiKit.Info(this, "请输入商品条码", "提示");
                    return;
                }
                double pts;
                // Parsed with the invariant culture, so "1.5" works on any OS locale while "1,5"
                // fails. Zero or negative points are rejected.
                if (!double.TryParse(_p2.Text.Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out pts) || pts <= 0) {
                    UiKit.Info(this, "每件所需积分必须大于 0", "提示");
                    return;
                }
                ResultP1 = p1;
                // Stored as the text Fmt produces from the parsed number, not as the raw input.
                ResultP2 = MemberPageImpl.Fmt(pts);
                // 品名联动：查到的商品名优先；否则条码未改沿用原品名；否则清空待服务端反查
                if (_foundGoodsName.Length > 0 && p1.Equals(_foundBarcode)) {
                    ResultGoodsName = _foundGoodsName;
                } else if (p1.Equals(_origBarcode)) {
                    ResultGoodsName = _origGoodsName;
                } else {
                    ResultGoodsName = "";
                }
            } else {
                // Recharge lines require an amount greater than 0 but allow a zero bonus. Only a
                // negative bonus is rejected.
                double amt;
                if (!double.TryParse(p1, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out amt) || amt <= 0) {
                    UiKit.Info(this, "充值金额必须大于 0", "提示");
                    return;
                }
                double gift;
                if (!double.TryParse(_p2.Text.Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out gift) || gift < 0) {
                    UiKit.Info(this, "赠送金额不能为负", "提示");
                    return;
                }
                ResultP1 = MemberPageImpl.Fmt(amt);
                ResultP2 = MemberPageImpl.Fmt(gift);
            }
            // Reached only after every check in the chosen branch has passed and the Result
            // properties are set.
            DialogResult = DialogResult.OK;
        }
    }
}
