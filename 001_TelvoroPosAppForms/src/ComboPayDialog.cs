/*
 * Splits the payable amount across several payment methods and, when the cashier confirms a
 * balanced split, returns it as ComboPart items in Parts. The constructor removes duplicate method
 * names, picks an auto-balance method, and builds one clickable row per method plus an on-screen
 * keypad. Row clicks, keypad keys and keyboard input all go through SetValue, which stores a row's
 * amount and then resets the auto-balance row to whatever is still outstanding. UpdateAll then
 * redraws the rows, the summary, the pad and the confirm button from those row values. On Load,
 * Prefill seeds the amounts before the first refresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>
    /// 组合支付：键盘大、按键分区，单页就能填完。
    ///
    /// 结构：
    ///   ① 应收 —— 收银员必须知道自己要收多少；
    ///   ② 方式列表 —— 每种方式一行；余额示储值可用、现金自动补差；
    ///   ③ 取消 / 确认收款；右侧 ④ 金额板 + ⑤ 0-9/←/补满/清空。
    /// 激活行高亮用 UiKit.PrimaryLight。
    /// </summary>
    internal class ComboPayDialog : Form
    {
        /// <summary>
        /// Assigned only by Confirm after every check passes, and it then holds only the rows whose
        /// amount is above 0.005, in row order. On cancel it stays null.
        /// </summary>
        public List<ComboPart> Parts { get; private set; }

        /// <summary>
        /// Outer margin; it is also added into _padX, so changing it moves the whole keypad column.
        /// </summary>
        private const int PadMargin = 16;
        private const int LeftW = 352;    // 左栏（选择方式）宽
        private const int ColGap = 12;

        // 方式行
        private const int RowH = 58;
        private const int RowGap = 8;
        private const int ListTop = 76;
        /// <summary>
        /// Caps the visible list height. A taller list makes the host panel scroll; for example, 5
        /// methods need 5*66-8 = 322 px, which is more than 256.
        /// </summary>
        private const int ListMaxH = 256;

        private const int KeyW = 76;
        private const int KeyH = 60;
        private const int KeyGap = 8;
        /// <summary>
        /// Sits below the pad box (16+78 = 94) and the two hint labels at y 102 and 122.
        /// </summary>
        private const int KeyTop = 148;          // 金额板下方

        /// <summary>
        /// Rounded to cents in the constructor. Every comparison against it uses a 0.005 tolerance
        /// instead of exact equality.
        /// </summary>
        private readonly double _payable;        // 应收（实付）
        /// <summary>
        /// A negative balance is clamped to 0, so the "余额" row's cap never drops below zero.
        /// </summary>
        private readonly double _balance;        // 会员储值可用

        private readonly Label _summary;         // 选择区底部：已分配 / 还差 / 超出
        private readonly Button _ok;
        private readonly Label _padTitle;        // 金额板标题（当前正在填的方式）
        private readonly Label _padValue;        // 金额板大字
        private readonly Label _line1;           // 上：其他方式已分 / 储值可用
        private readonly Label _line2;           // 下：本项最多 / 超额提示（粗）

        private readonly List<Row> _rows = new List<Row>();
        private readonly List<string> _methods = new List<string>();
        private readonly int _padX;              // 金额板 / 键盘区左边

        /// <summary>
        /// Stays null until SelectRow runs. While it is null, digit, dot and fill keys only show a
        /// hint in the pad.
        /// </summary>
        private Row _active;                     // 当前正在录入的方式
        /// <summary>
        /// Holds the typed text for the active row. ApplyBuf parses it after every key, so the row
        /// value always follows the buffer.
        /// </summary>
        private string _buf = "";                // 金额板输入缓冲
        /// <summary>
        /// Stays null when every method is "余额"; in that case no row is rebalanced automatically.
        /// </summary>
        private string _autoTarget;              // 兜底方式（通常是「现金」）
        /// <summary>
        /// Set after a row is selected, so the next digit or dot replaces the shown amount instead
        /// of appending to it.
        /// </summary>
        private bool _fresh;                     // 刚选中/补满：下一个数字重新输入

        public ComboPayDialog(double payable, List<string> methods, double balance)
        {
            _payable = Math.Round(payable, 2);
            _balance = balance < 0 ? 0 : Math.Round(balance, 2);
            _padX = PadMargin + LeftW + ColGap;   // 16+352+12 = 380

            Text = "组合支付";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            // Lets the form's OnKeyPress and ProcessCmdKey see typed digits even when a keypad
            // button has focus.
            KeyPreview = true;
            BackColor = UiKit.Bg;

            var controls = new List<Control>();

            foreach (var m in methods)
            {
                // Null or blank names are dropped and duplicates are kept once, in first-seen
                // order. This guarantees one row per method, which Find depends on.
                var mm = m == null ? "" : m.Trim();
                if (mm.Length > 0 && !_methods.Contains(mm)) _methods.Add(mm);
            }
            // The method named "现金" is preferred as the auto-balance target; otherwise the first
            // method that is not "余额" is used.
            if (_methods.Contains("现金")) _autoTarget = "现金";
            else foreach (var m in _methods) if (!"余额".Equals(m)) { _autoTarget = m; break; }

            // ① 应收 + 储值可用（主角放大）
            var labPayable = UiKit.Label("应收 ¥" + Money(_payable),
                                         UiKit.F(17, FontStyle.Bold), UiKit.Danger);
            labPayable.Location = new Point(16, 14);
            controls.Add(labPayable);

            // A balance under half a cent counts as none, which is the same threshold Prefill
            // uses.
            var labHint = UiKit.Label(_balance > 0.005
                    ? "储值可用 ¥" + Money(_balance) + "，差额自动补到「" + (_autoTarget ?? "—") + "」"
                    : "点任一方式即带出还差金额，其余自动配平",
                                      UiKit.FontSmall, UiKit.TextHint);
            labHint.AutoSize = false; labHint.AutoEllipsis = true;
            labHint.Location = new Point(16, 50); labHint.Size = new Size(LeftW, 20);
            controls.Add(labHint);

            // ② 方式列表：每种方式一行，名称 + 储值可用 + 当前金额
            int listH = _methods.Count * (RowH + RowGap) - RowGap;
            bool scroll = listH > ListMaxH;
            var host = new Panel
            {
                Location = new Point(16, ListTop),
                Size = new Size(LeftW, Math.Min(listH, ListMaxH)),
                BackColor = UiKit.Bg,
                AutoScroll = scroll,
            };
            controls.Add(host);

            // Leaves 20 px for the vertical scrollbar when the list scrolls.
            int rowW = scroll ? LeftW - 20 : LeftW - 2;
            for (int i = 0; i < _methods.Count; i++)
                _rows.Add(BuildRow(_methods[i], host, i, rowW));

            // 「已分配 / 还差」等选择区底部提示，随 UpdateAll 刷新
            int sumTop = ListTop + Math.Min(listH, ListMaxH);
            _summary = UiKit.Label("", UiKit.F(14, FontStyle.Bold), UiKit.Danger);
            _summary.Location = new Point(16, sumTop + 12);
            controls.Add(_summary);

            int okTop = sumTop + 46;
            var btnCancel = UiKit.Button("取消", 120, 56, UiKit.F(13));
            btnCancel.Location = new Point(16, okTop);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };
            // Starts in the primary style; UpdateAll then enables or disables it and recolours it
            // after every change.
            _ok = UiKit.PrimaryButton("确认收款", 216, 56, UiKit.F(15, FontStyle.Bold));
            _ok.Location = new Point(144, okTop);
            _ok.Click += (s, e) => { Confirm(); };
            controls.Add(btnCancel); controls.Add(_ok);

            // ④ 右侧金额板
            int kpW = 328;
            var padBox = new Panel
            {
                Location = new Point(_padX, 16), Size = new Size(kpW, 78),
                BackColor = UiKit.CardBg
            };
            padBox.Paint += (s, e) =>
            {
                // The pen width is scaled by UiKit.DpiScale so the border keeps its look on
                // high-DPI screens.
                using (var p = new Pen(UiKit.BtnBorder, 1 * UiKit.DpiScale))
                    e.Graphics.DrawRectangle(p, 0, 0, padBox.Width - 1, padBox.Height - 1);
            };
            _padTitle = UiKit.Label("", UiKit.FontSmall, UiKit.TextHint);
            _padTitle.Location = new Point(12, 8);
            _padValue = new Label
            {
                AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight,
                Padding = new Padding(0, 0, 14, 0), Font = UiKit.F(24, FontStyle.Bold),
                ForeColor = UiKit.TextMain, BackColor = Color.Transparent, Text = "0.00"
            };
            padBox.Controls.Add(_padTitle);
            padBox.Controls.Add(_padValue);
            controls.Add(padBox);

            _line1 = UiKit.Label("", UiKit.FontSmall, UiKit.TextSub);
            _line1.Location = new Point(_padX, 102);
            _line2 = UiKit.Label("", UiKit.F(10, FontStyle.Bold), UiKit.TextSub);
            _line2.Location = new Point(_padX, 122);
            controls.Add(_line1); controls.Add(_line2);

            // ⑤ 键盘区：四列四行，0 占两格
            controls.Add(Key("7", 0, 0, 1, (s, e) => PressDigit('7')));
            controls.Add(Key("8", 1, 0, 1, (s, e) => PressDigit('8')));
            controls.Add(Key("9", 2, 0, 1, (s, e) => PressDigit('9')));
            controls.Add(Key("补满", 3, 0, 1, (s, e) => PressFill()));
            controls.Add(Key("4", 0, 1, 1, (s, e) => PressDigit('4')));
            controls.Add(Key("5", 1, 1, 1, (s, e) => PressDigit('5')));
            controls.Add(Key("6", 2, 1, 1, (s, e) => PressDigit('6')));
            controls.Add(Key("清空", 3, 1, 1, (s, e) => PressClear()));
            controls.Add(Key("1", 0, 2, 1, (s, e) => PressDigit('1')));
            controls.Add(Key("2", 1, 2, 1, (s, e) => PressDigit('2')));
            controls.Add(Key("3", 2, 2, 1, (s, e) => PressDigit('3')));
            controls.Add(Key(".", 3, 2, 1, (s, e) => PressDot()));
            controls.Add(Key("0", 0, 3, 2, (s, e) => PressDigit('0')));
            controls.Add(Key("00", 2, 3, 1, (s, e) => PressDigit('0', true)));
            controls.Add(Key("←", 3, 3, 1, (s, e) => PressBack()));

            int keypadBottom = KeyTop + 4 * (KeyH + KeyGap) - KeyGap;   // 412
            // Width is 328+380+16 = 724. Height is whichever is taller, the keypad bottom or the
            // button bottom, plus a 16 px margin.
            ClientSize = new Size(kpW + _padX + 16, Math.Max(keypadBottom + 16, okTop + 56 + 16));

            Controls.AddRange(controls.ToArray());
            CancelButton = btnCancel;
            // Starts with no control focused, so no button is pre-selected.
            ActiveControl = null;

            // Prefill runs at Load, after every row and pad label exists, because it calls
            // SelectRow and UpdateAll, which touch them all.
            Load += (s, e) => { Prefill(); UpdateAll(); };
            UiKit.FitDialog(this);
        }

        /// <summary>一个支付方式的行：名称 + 储值可用 + 当前金额；点行即「往它填金额」。</summary>
        private Row BuildRow(string method, Panel host, int index, int width)
        {
            // The row's position in the host panel is index*66, matching the list height computed
            // in the constructor.
            var r = new Row { Method = method };

            var box = new Panel { Location = new Point(0, index * (RowH + RowGap)), Size = new Size(width, RowH), BackColor = UiKit.CardBg };
            var nameLab = UiKit.Label(method, UiKit.F(12, FontStyle.Bold), UiKit.TextMain);
            nameLab.Location = new Point(14, 8);
            var sub = UiKit.Label("", UiKit.FontSmall, UiKit.TextHint);
            sub.Location = new Point(14, 31);
            var amt = UiKit.Label("¥0.00", UiKit.F(16, FontStyle.Bold), UiKit.TextMain);
            amt.AutoSize = false;
            amt.AutoEllipsis = true;
            amt.TextAlign = ContentAlignment.MiddleRight;
            // Right-aligns the amount 14 px from the row's right edge (170-156).
            amt.Location = new Point(width - 170, 4);
            amt.Size = new Size(156, 50);
            box.Controls.Add(nameLab);
            box.Controls.Add(sub);
            box.Controls.Add(amt);
            // 激活态：主色粗描边，与其它行拉开区分
            box.Paint += (s, e) =>
            {
                // Reads _active at paint time, so the Invalidate call in UpdateAll is enough to
                // move the thick primary border to the newly active row.
                bool active = ReferenceEquals(_active, r);
                using (var p = new Pen(active ? UiKit.Primary : UiKit.Divider, (active ? 2 : 1) * UiKit.DpiScale))
                    e.Graphics.DrawRectangle(p, 0, 0, box.Width - 1, box.Height - 1);
            };
            EventHandler pick = (s, e) => SelectRow(r);
            // All four controls route clicks to SelectRow, so a click anywhere on the row
            // activates it.
            box.Click += pick; nameLab.Click += pick; sub.Click += pick; amt.Click += pick;

            r.Box = box; r.Name = nameLab; r.Sub = sub; r.Amount = amt;
            host.Controls.Add(box);
            return r;
        }

        private Button Key(string text, int col, int row, int span, EventHandler onClick)
        {
            var font = (text.Length == 1 && char.IsDigit(text[0])) || text == "00" || text == "."
                ? UiKit.F(20, FontStyle.Bold) : UiKit.F(15);
            // A spanned key also covers the gaps between columns; for example, "0" with span 2 is
            // 76*2+8 = 160 px wide.
            var btn = UiKit.Button(text, KeyW * span + KeyGap * (span - 1), KeyH, font);
            btn.Location = new Point(_padX + col * (KeyW + KeyGap), KeyTop + row * (KeyH + KeyGap));
            // Keys never take Tab focus, which keeps keyboard entry on the form-level handlers.
            btn.TabStop = false; btn.Click += onClick;
            return btn;
        }

        // ===================== 操作逻辑 =====================

        private void Prefill()
        {
            // Fills the "余额" row first, up to the smaller of the balance and the payable. SetValue
            // then rebalances the auto row; for example, with payable 100 and balance 30, "余额"
            // gets 30 and the auto row gets 70.
            var bal = Find("余额");
            if (bal != null && _balance > 0.005) SetValue(bal, Math.Min(_balance, _payable));

            var auto = Find(_autoTarget);
            // This covers the case where no balance was applied; the auto row takes the full
            // remainder.
            if (auto != null && auto.Value < 0.005)
            {
                double rest = Math.Round(_payable - SumExcept(auto), 2);
                if (rest > 0.005) auto.Value = rest;
            }

            // Prefers the auto row, then "余额", then the first row. A row with zero rows present is
            // null and is ignored.
            SelectRow(auto ?? bal ?? (_rows.Count > 0 ? _rows[0] : null));
        }

        private void SelectRow(Row r)
        {
            if (r == null) return;
            _active = r;
            // 点一个还空着的方式时，直接把它补满能补的部分 —— 对应「智能带出」，而不是等用户手敲
            if (r.Value < 0.005)
            {
                // An empty row is filled straight away with the most it can take, so one click
                // usually balances the bill.
                double cap = CapFor(r);
                if (cap > 0.005) SetValue(r, cap);
            }
            // Fmt shows the amount without trailing zeros; for example, 12.5 becomes "12.5".
            _buf = _active.Value > 0.005 ? Fmt(_active.Value) : "";
            _fresh = true;
            UpdateAll();
        }

        private void SetValue(Row r, double v)
        {
            if (r == null) return;
            // Clamps negatives to 0 and rounds to cents before the auto row is recomputed.
            r.Value = Math.Round(v < 0 ? 0 : v, 2);
            var auto = Find(_autoTarget);
            // The auto row absorbs the difference, but never below 0. For example, with payable
            // 100, setting a card to 60 leaves 40 for the auto row. Editing the auto row itself
            // changes nothing else, so the total can go out of balance.
            if (auto != null && !auto.Method.Equals(r.Method))
            {
                double rest = Math.Round(_payable - SumExcept(auto), 2);
                auto.Value = rest > 0.005 ? rest : 0;
            }
        }

        // ---------------- 金额板按键 ----------------
        // twice：00 键一次键入两个 0

        private void PressDigit(char d, bool twice = false)
        {
            if (_active == null) { FlashPad("请先点左侧一种支付方式"); return; }
            if (_fresh) { _buf = ""; _fresh = false; }
            // Limits the buffer to 9 characters, including the dot.
            if (_buf.Length >= 9) return;
            // A lone leading "0" is replaced, so "0" then "5" gives "5", while "0." is kept.
            if (_buf == "0") _buf = "";
            _buf += d;
            if (twice) _buf += d;
            ApplyBuf();
        }

        private void PressDot()
        {
            if (_active == null) { FlashPad("请先点左侧一种支付方式"); return; }
            if (_fresh) { _buf = ""; _fresh = false; }
            // Only one dot is allowed; a dot on an empty buffer becomes "0.".
            if (_buf.IndexOf('.') >= 0) return;
            _buf = _buf.Length == 0 ? "0." : _buf + ".";
            ApplyBuf();
        }

        private void PressBack()
        {
            // Does nothing on an empty buffer. Clearing _fresh makes the next digit append to what
            // is left.
            if (_active == null || _buf.Length == 0) return;
            _fresh = false;
            _buf = _buf.Substring(0, _buf.Length - 1);
            ApplyBuf();
        }

        private void PressClear()
        {
            if (_active == null) return;
            _fresh = false;
            _buf = "";
            // Because SetValue rebalances, clearing a non-auto row moves its amount back into the
            // auto row.
            SetValue(_active, 0);
            UpdateAll();
        }

        private void PressFill()
        {
            if (_active == null) { FlashPad("请先点左侧一种支付方式"); return; }
            _buf = ""; _fresh = false;
            // Sets the row to its cap. For example, if the auto row is active and a card holds 60
            // of 100, it becomes 40.
            SetValue(_active, CapFor(_active));
            _buf = _active.Value > 0.005 ? Fmt(_active.Value) : "";
            UpdateAll();
        }

        private void ApplyBuf()
        {
            // The pad shows the parsed, rounded row value, not the raw buffer text.
            SetValue(_active, ParseText(_buf));
            UpdateAll();
        }

        /// <summary>
        /// Overwritten by the next UpdateAll, so the hint lasts only until the next change.
        /// </summary>
        private void FlashPad(string msg) { _padValue.Text = "0.00"; _padTitle.Text = msg; _padTitle.ForeColor = UiKit.Warning; }

        private void UpdateAll()
        {
            double assigned = Assigned();
            double diff = Math.Round(_payable - assigned, 2);
            bool overBal = false;

            // 方式行：激活态＋当前金额＋储值可用
            foreach (var r in _rows)
            {
                bool active = ReferenceEquals(_active, r);
                r.Box.BackColor = active ? UiKit.PrimaryLight : UiKit.CardBg;
                // 边框随激活态重画
                r.Box.Invalidate();
                r.Amount.Text = "¥" + Money(r.Value);
                r.Amount.ForeColor = active ? UiKit.PrimaryDark : UiKit.TextMain;
                // Turns the "余额" row's sub-label red with the excess whenever its amount is above
                // the stored balance.
                if ("余额".Equals(r.Method))
                {
                    // 储值可用
                    bool over = r.Value > _balance + 0.005;
                    r.Sub.Text = over ? "超出储值可用 ¥" + Money(r.Value - _balance) : "储值可用 ¥" + Money(_balance);
                    r.Sub.ForeColor = over ? UiKit.Danger : UiKit.TextHint;
                }
                else if (_autoTarget != null && _autoTarget.Equals(r.Method))
                {
                    // 自动补差（一般是 现金）
                    r.Sub.Text = "自动补差"; r.Sub.ForeColor = UiKit.TextHint;
                }
                else
                {
                    // 其他方式
                    r.Sub.Text = "点一下即可输入"; r.Sub.ForeColor = UiKit.TextHint;
                }
            }

            // 选择区底部：粗提示，一眼看出是否平账
            if (Math.Abs(diff) < 0.005)
            {
                _summary.Text = "已分配 ¥" + Money(assigned) + "\u3000✓ 与应收一致";
                _summary.ForeColor = UiKit.Success;
            }
            else if (diff > 0)
            {
                _summary.Text = "已分配 ¥" + Money(assigned) + "\u3000还差 ¥" + Money(diff);
                _summary.ForeColor = UiKit.Danger;
            }
            else
            {
                _summary.Text = "已分配 ¥" + Money(assigned) + "\u3000超出 ¥" + Money(-diff) + "，请减少";
                _summary.ForeColor = UiKit.Warning;
            }

            // 右侧特大金额板
            var cur = _active;
            if (cur == null)
            {
                _padTitle.Text = "点左侧任一方式，直接输金额";
                _padTitle.ForeColor = UiKit.TextHint;
                _padValue.Text = "0.00";
                _padValue.ForeColor = UiKit.TextMain;
                _line1.Text = "";
                _line2.Text = "";
            }
            else
            {
                bool isAuto = _autoTarget != null && _autoTarget.Equals(cur.Method);
                _padTitle.Text = cur.Method + (isAuto ? "（自动补差）" : "") + " 支付金额";
                _padTitle.ForeColor = UiKit.TextHint;
                _padValue.Text = Money(cur.Value);

                // The cap includes the auto row's current amount among the "other" amounts, so a
                // non-auto row's cap shrinks whenever the auto row holds money.
                double otherAssigned = Math.Round(assigned - cur.Value, 2);
                double cap = CapFor(cur);
                _line1.Text = "其他方式已分 ¥" + Money(otherAssigned);
                if ("余额".Equals(cur.Method)) _line1.Text += "\u3000储值可用 ¥" + Money(_balance);

                // Going over the cap is allowed while typing; it is only shown in red here, and
                // the confirm button is gated below.
                if (cur.Value > cap + 0.005)
                {
                    _padValue.ForeColor = UiKit.Danger;
                    _line2.Text = "已超出 ¥" + Money(cur.Value - cap) + "，请减少";
                    _line2.ForeColor = UiKit.Danger;
                }
                else
                {
                    _padValue.ForeColor = UiKit.TextMain;
                    _line2.Text = "本项最多 ¥" + Money(cap);
                    _line2.ForeColor = UiKit.TextSub;
                }
            }

            var bal = Find("余额");
            overBal = bal != null && bal.Value > _balance + 0.005;
            if (_ok != null)
            {
                // Confirmation is enabled only when the total matches within half a cent and "余额"
                // stays within the balance; Confirm repeats both checks.
                bool can = Math.Abs(diff) < 0.005 && !overBal;
                _ok.Enabled = can;
                // 禁用态也要设色，否则会沿用「确认收款」初始的主色底
                _ok.BackColor = can ? UiKit.Primary : UiKit.BtnDisabledBg;
                _ok.ForeColor = can ? Color.White : UiKit.BtnDisabledFg;
            }
        }

        // ===================== 校验 + 确认 =====================

        private void Confirm()
        {
            // The checks run in order: at least one amount, balance not exceeded, and total equal
            // to payable. Any failure shows an error and keeps the dialog open.
            var parts = new List<ComboPart>();
            foreach (var r in _rows)
                if (r.Value > 0.005) parts.Add(new ComboPart { Method = r.Method, Amount = r.Value });

            if (parts.Count == 0) { UiKit.Error(this, "请至少填写一项支付金额", "错误"); return; }

            var bal = Find("余额");
            if (bal != null && bal.Value > _balance + 0.005)
            { UiKit.Error(this, "余额支付 ¥" + Money(bal.Value) + " 超过储值可用 ¥" + Money(_balance), "错误"); return; }

            double diff = Math.Round(_payable - Assigned(), 2);
            if (Math.Abs(diff) >= 0.005)
            {
                UiKit.Error(this, diff > 0 ? "各方式合计还差 ¥" + Money(diff) + "，请调整"
                                           : "各方式合计超出 ¥" + Money(-diff) + "，请调整", "错误");
                return;
            }

            // Parts is set before DialogResult, so it is already filled when ShowDialog returns
            // OK.
            Parts = parts;
            DialogResult = DialogResult.OK;
        }

        // 回车确认 / 退格；数字和小数点由 OnKeyPress 处理
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            var code = keyData & Keys.KeyCode;
            // Enter confirms only while the OK button is enabled. Returning true stops Enter from
            // also reaching the focused control.
            if (code == Keys.Return) { if (_ok.Enabled && CanFocus) Confirm(); return true; }
            if (code == Keys.Back) { PressBack(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Digits and the dot go to the same handlers as the on-screen keys and are marked
            // handled.
            if (char.IsDigit(e.KeyChar)) { PressDigit(e.KeyChar); e.Handled = true; return; }
            if (e.KeyChar == '.') { PressDot(); e.Handled = true; return; }
            base.OnKeyPress(e);
        }

        // ===================== helpers =====================

        /// <summary>该方式最多还能填多少：应收减去其他方式已分配；余额方式再不得超过储值可用。</summary>
        private double CapFor(Row r)
        {
            // Example: with payable 100 and 70 on other rows, the cap is 30; for "余额" with a
            // balance of 20, it is lowered to 20.
            double c = Math.Round(_payable - SumExcept(r), 2);
            if (c < 0) c = 0;
            if ("余额".Equals(r.Method) && c > _balance) c = _balance < 0 ? 0 : _balance;
            return c;
        }

        private double Assigned()
        {
            double s = 0;
            foreach (var r in _rows) s += r.Value;
            // Rounded to cents, whereas SumExcept returns a raw sum that its callers round
            // themselves.
            return Math.Round(s, 2);
        }

        private double SumExcept(Row except)
        {
            double s = 0;
            foreach (var r in _rows) if (!ReferenceEquals(r, except)) s += r.Value;
            return s;
        }

        private Row Find(string method)
        {
            if (method == null) return null;
            // Uses exact string equality and returns the first match; a null name returns null.
            foreach (var r in _rows) if (method.Equals(r.Method)) return r;
            return null;
        }

        private static double ParseText(string text)
        {
            double v;
            // Uses the invariant culture, so "." is always the decimal separator. Empty or
            // unparsable text gives 0 and negative values are clamped to 0.
            if (!double.TryParse((text ?? "").Trim(),
                 System.Globalization.NumberStyles.Float,
                 System.Globalization.CultureInfo.InvariantCulture, out v)) return 0;
            v = Math.Round(v, 2);
            return v < 0 ? 0 : v;
        }

        private static string Fmt(double v)
        {
            // Buffer format with up to two decimals and no trailing zeros, unlike Money, which
            // always shows two, as in "12.50".
            return v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string Money(double v)
        {
            return v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }

        // ---------------- model ----------------

        private class Row
        {
            public string Method;
            public Panel Box;
            public Label Name;
            public Label Sub;
            public Label Amount;
            /// <summary>
            /// The only stored amount; every label in the row is rebuilt from it by UpdateAll.
            /// </summary>
            public double Value;
        }
    }

    // ==============================================================
    // 组合支付中的一项
    // ==============================================================
    internal class ComboPart
    {
        /// <summary>支付方式名称，例如 现金 / 余额。</summary>
        public string Method { get; set; }
        /// <summary>该方式支付金额（元）。</summary>
        public double Amount { get; set; }
    }
}
