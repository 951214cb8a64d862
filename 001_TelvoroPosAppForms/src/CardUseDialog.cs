/*
 * Lets the cashier sell punch cards and redeem them against a scanned item barcode, with every
 * request going through the ApiClient passed in. The upper grid lists card types fetched when the
 * form loads or on 刷新, and Sell posts the selected row's type id, plus the member phone when one
 * was given. The lower half takes a card number and a barcode: QueryCard shows a card's remaining
 * and total uses, and Redeem posts one redemption, hands the returned receipt to LocalPrint and
 * clears the barcode for the next scan. A successful sale copies the new card number into the
 * redeem box, so selling and then redeeming follow on directly. API failures and
 * ApiClientException are reported in the status label or a message box instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.App;
using Telvoro.Pos.Core.Http;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>卖卡 / 核销（收银扫商品条码 → 命中权益商品才扣次）。</summary>
    internal class CardUseDialog : Form
    {
        private readonly ApiClient _api;
        /// <summary>
        /// Phone of the member the sold card is bound to. A null value means no member is selected,
        /// which changes the title, the confirm text and whether the sell request carries
        /// memberPhone.
        /// </summary>
        private readonly string _memberPhone;
        private readonly DataGridView _grid = new DataGridView();
        /// <summary>
        /// Card types from the last successful load, in server order. It is only read for the count
        /// in the status line, because Sell takes the type from the row Tag.
        /// </summary>
        private readonly List<JObject> _types = new List<JObject>();
        /// <summary>
        /// Card number used by query and redeem. A successful sale fills it with the new card's
        /// number.
        /// </summary>
        private readonly TextBox _cardBox = UiKit.Input(240, "");
        /// <summary>
        /// Barcode of the item being redeemed. Enter in this box redeems, and a successful
        /// redemption clears it.
        /// </summary>
        private readonly TextBox _bcBox = UiKit.Input(240, "");
        private readonly Label _status = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);

        public CardUseDialog(ApiClient api, string memberPhone)
        {
            _api = api;
            _memberPhone = memberPhone;
            Text = "次卡（卖卡 / 核销）";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(660, 560);
            BackColor = UiKit.Bg;

            NumPadDialog.Hook(_cardBox, "卡号", false, null, null, false, true);
            NumPadDialog.Hook(_bcBox, "商品条码", false, null, null, false, true);

            // The header shows before any sale whether a member will be bound.
            Label title = UiKit.Label("卡类型（选中后「卖出」）" + (_memberPhone == null ? "\u3000当前未选会员" : "\u3000绑定会员 " + _memberPhone), UiKit.FontBold);
            title.Location = new System.Drawing.Point(16, 12);

            UiKit.StyleGrid(_grid, "pos.cards", true);
            _grid.Location = new System.Drawing.Point(16, 40);
            _grid.Size = new System.Drawing.Size(628, 240);
            _grid.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            _grid.Columns.Add("name", "卡名");
            _grid.Columns.Add("price", "售价");
            _grid.Columns.Add("times", "次数");
            _grid.Columns.Add("bind", "权益商品");
            _grid.Columns.Add("state", "状态");
            _grid.Columns["name"].FillWeight = 26;
            _grid.Columns["price"].FillWeight = 14;
            _grid.Columns["times"].FillWeight = 12;
            _grid.Columns["bind"].FillWeight = 30;
            _grid.Columns["state"].FillWeight = 18;

            Button refreshButton = UiKit.Button("刷新", 84, 32);
            refreshButton.Location = new System.Drawing.Point(16, 292);
            refreshButton.Click += (s, e) => LoadTypes();
            Button sellButton = UiKit.PrimaryButton("卖出（收款）", 140, 40, UiKit.FontBold);
            sellButton.Location = new System.Drawing.Point(110, 288);
            sellButton.Click += (s, e) => Sell();

            // 分隔 + 核销
            Label sep = new Label { BorderStyle = BorderStyle.Fixed3D, Location = new System.Drawing.Point(16, 344), Size = new System.Drawing.Size(628, 2), Text = "" };
            Label redeemTitle = UiKit.Label("核销：卡号", UiKit.FontBold);
            redeemTitle.Location = new System.Drawing.Point(16, 360);
            _cardBox.Location = new System.Drawing.Point(16, 382);
            Label bcTitle = UiKit.Label("商品条码（扫描/输入）", UiKit.FontBold);
            bcTitle.Location = new System.Drawing.Point(282, 360);
            _bcBox.Location = new System.Drawing.Point(282, 382);
            // Pressing Enter, as a scan ending in Enter does, redeems at once. SuppressKeyPress
            // keeps the key from reaching the text box.
            _bcBox.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    Redeem();
                }
            };
            Button queryButton = UiKit.Button("查卡", 84, 38);
            queryButton.Location = new System.Drawing.Point(16, 424);
            queryButton.Click += (s, e) => QueryCard();
            Button redeemButton = UiKit.PrimaryButton("核销一次", 140, 42, UiKit.FontBold);
            redeemButton.Location = new System.Drawing.Point(110, 422);
            redeemButton.Click += (s, e) => Redeem();
            Button closeButton = UiKit.Button("关闭", 100, 42);
            closeButton.Location = new System.Drawing.Point(544, 422);
            closeButton.Click += (s, e) => Close();

            _status.Location = new System.Drawing.Point(16, 484);

            Controls.Add(title);
            Controls.Add(_grid);
            Controls.Add(refreshButton);
            Controls.Add(sellButton);
            Controls.Add(sep);
            Controls.Add(redeemTitle);
            Controls.Add(_cardBox);
            Controls.Add(bcTitle);
            Controls.Add(_bcBox);
            Controls.Add(queryButton);
            Controls.Add(redeemButton);
            Controls.Add(closeButton);
            Controls.Add(_status);
            // Types are loaded once the form is shown, so a load failure appears in the status
            // label of a visible dialog.
            Load += (s, e) => LoadTypes();
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Fetches the card types and rebuilds the grid. A non-OK result only updates the status
        /// and keeps the old rows. On success the list and the grid are cleared together, so the
        /// rows match the types just loaded. Each type must carry name, price, times and enabled,
        /// because these are cast directly.
        /// </summary>
        private void LoadTypes()
        {
            try
            {
                ApiResult r = _api.Get("/api/card/types");
                if (!r.Ok)
                {
                    _status.Text = r.Message;
                    return;
                }
                _types.Clear();
                _grid.Rows.Clear();
                // If data is not an array, the grid stays empty and the status reports 0 types.
                JArray arr = r.Data as JArray;
                if (arr != null)
                {
                    foreach (JObject t in arr)
                    {
                        _types.Add(t);
                        // Each row carries its type in Tag, so Sell can look a type up from the
                        // selected row in any sort order. A null barcode means the card is valid
                        // for any single item.
                        int rowIndex = _grid.Rows.Add((string)t["name"], "¥" + FastfoodOptionDialog.Money((double)t["price"]), ((long)t["times"]) + " 次", t["barcode"] == null || t["barcode"].Type == JTokenType.Null ? "任意单品" : (string)t["barcode"], (int)t["enabled"] == 1 ? "启用" : "停用");
                        _grid.Rows[rowIndex].Tag = t;
                    }
                }
                _status.Text = "共 " + _types.Count + " 种卡类型";
            }
            catch (ApiClientException ex)
            {
                _status.Text = ex.Message;
            }
        }

        /// <summary>
        /// Sells one card of the type in the selected row after a confirm. A type whose enabled is
        /// not 1 is refused before any request is made. The reply must supply cardNo, typeName and
        /// totalTimes, which are shown to the cashier.
        /// </summary>
        private void Sell()
        {
            // CurrentRow is null when the grid is empty, for example after a failed first load.
            if (_grid.CurrentRow == null)
            {
                UiKit.Info(this, "请先选择卡类型", "提示");
                return;
            }
            JObject t = (JObject)_grid.CurrentRow.Tag;
            if ((int)t["enabled"] != 1)
            {
                UiKit.Error(this, "卡类型已停用", "错误");
                return;
            }
            string bind = t["barcode"] == null || t["barcode"].Type == JTokenType.Null ? "" : "\r\n权益商品：" + (string)t["barcode"];
            if (!UiKit.Confirm(this, "确认卖出「" + (string)t["name"] + "」？\r\n售价 ¥" + FastfoodOptionDialog.Money((double)t["price"]) + bind + (_memberPhone == null ? "\r\n当前未选会员（卡不绑会员）" : "\r\n绑定会员：" + _memberPhone), "确认"))
            {
                return;
            }
            JObject body = new JObject();
            body["typeId"] = (long)t["id"];
            // The memberPhone key is left out entirely when no member is selected.
            if (_memberPhone != null)
            {
                body["memberPhone"] = _memberPhone;
            }
            try
            {
                ApiResult r = _api.Post("/api/card/sell", body);
                if (!r.Ok)
                {
                    // An empty server message falls back to a fixed text, so the error box is not
                    // blank.
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "卖卡失败", "错误");
                    return;
                }
                UiKit.Info(this, "卖卡成功\r\n卡号：" + (string)r.Data["cardNo"] + "\r\n卡类型：" + (string)r.Data["typeName"] + "\r\n总次数：" + ((long)r.Data["totalTimes"]), "卖卡");
                // Copying the new number into the redeem box lets the cashier query or redeem this
                // card straight away.
                _cardBox.Text = (string)r.Data["cardNo"];
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// Looks up one card by its trimmed number and shows its type, remaining and total uses,
        /// status and bound member.
        /// </summary>
        private void QueryCard()
        {
            string cardNo = _cardBox.Text.Trim();
            if (cardNo.Length == 0)
            {
                UiKit.Error(this, "请填写卡号", "错误");
                return;
            }
            try
            {
                // The number is escaped into the path, so a character such as '/' or '?' stays
                // part of the card number instead of changing the route.
                ApiResult r = _api.Get("/api/card/" + Uri.EscapeDataString(cardNo));
                if (!r.Ok)
                {
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "未找到次卡", "错误");
                    return;
                }
                // A memberPhone that is missing or JSON null reads as null and is shown as 未绑定.
                UiKit.Info(this, "卡号：" + (string)r.Data["cardNo"] + "\r\n类型：" + (string)r.Data["typeName"] + "\r\n剩余：" + ((long)r.Data["remainTimes"]) + " / " + ((long)r.Data["totalTimes"]) + " 次\r\n状态：" + (string)r.Data["status"] + "\r\n会员：" + ((string)r.Data["memberPhone"] == null ? "未绑定" : (string)r.Data["memberPhone"]), "查卡");
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }

        /// <summary>
        /// Redeems one use of the card for the entered barcode. Both fields are required and the
        /// cashier confirms first. The client does not check the barcode against the card type
        /// itself; that is left to the redeem request. On success it shows the remaining uses and
        /// the order number.
        /// </summary>
        private void Redeem()
        {
            string cardNo = _cardBox.Text.Trim();
            string barcode = _bcBox.Text.Trim();
            if (cardNo.Length == 0 || barcode.Length == 0)
            {
                UiKit.Error(this, "请填写卡号与商品条码", "错误");
                return;
            }
            if (!UiKit.Confirm(this, "确认核销一次？\r\n卡号：" + cardNo + "\r\n商品：" + barcode, "确认"))
            {
                return;
            }
            try
            {
                JObject body = new JObject();
                body["cardNo"] = cardNo;
                body["barcode"] = barcode;
                LocalPrint.MarkSelf(body);
                ApiResult r = _api.Post("/api/card/redeem", body);
                if (!r.Ok)
                {
                    UiKit.Error(this, r.Message.Length > 0 ? r.Message : "核销失败", "错误");
                    return;
                }
                // The `as` cast gives null when receipt is absent or is not an object, and that
                // null is what AfterSale receives.
                LocalPrint.AfterSale(r.Data["receipt"] as JObject);
                UiKit.Info(this, "核销成功\r\n剩余次数：" + ((long)r.Data["remainTimes"]) + "\r\n单号：" + (string)r.Data["orderNo"], "次卡核销");
                // Only the barcode is cleared and refocused, so further items can be scanned and
                // redeemed on the same card.
                _bcBox.Clear();
                _bcBox.Focus();
            }
            catch (ApiClientException ex)
            {
                UiKit.Error(this, ex.Message, "错误");
            }
        }
    }
}
