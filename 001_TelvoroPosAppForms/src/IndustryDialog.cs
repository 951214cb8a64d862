/*
 * Asks for the business type as a required choice and exposes it as Selected, set to "food" or
 * "retail" by the card buttons. Each card sets Selected and closes the dialog with OK. The window
 * has no control box, and OnFormClosing refuses to close while Selected is null, except when the
 * application itself is exiting. Passing a non-null current value prefills Selected, which lifts
 * that block.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Telvoro.Pos.Core;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>首次启动选业态（必选，无取消）</summary>
    public class IndustryDialog : Form
    {
        public string Selected { get; private set; }

        public IndustryDialog(string current)
        {
            Text = "选择收银模式";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ControlBox = false;
            ClientSize = new Size(520, 260);
            BackColor = UiKit.Bg;

            var title = UiKit.Label("请选择您的经营类型", UiKit.FontTitle);
            title.Location = new Point(30, 22);
            var sub = UiKit.Label("决定收银台样式，之后可在「系统设置」中更换", UiKit.FontSmall, UiKit.TextSub);
            sub.Location = new Point(32, 58);

            var cardFood = MakeCard("快餐 / 餐饮", "大按钮点单 · 规格加料 · 取餐号叫号", "food");
            cardFood.Location = new Point(30, 92);
            var cardRetail = MakeCard("零售 / 商超", "扫码枪录入 · 快速结账 · 会员价", "retail");
            cardRetail.Location = new Point(270, 92);

            Controls.AddRange(new Control[] { title, sub, cardFood, cardRetail });
            // With a current value, Selected is already set, so the dialog can be closed without
            // picking and keeps the old value.
            if (current != null) Selected = current;
            UiKit.FitDialog(this);
        }

        private Button MakeCard(string name, string desc, string value)
        {
            var btn = new Button
            {
                Width = 220, Height = 96, FlatStyle = FlatStyle.Flat,
                BackColor = UiKit.BtnNeutral, ForeColor = UiKit.TextMain,
                TextAlign = ContentAlignment.MiddleCenter, Font = UiKit.FontBigBtn,
                Text = name + "\r\n" + desc, Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderColor = UiKit.BtnBorder;
            // Setting DialogResult on a modal form closes it, which passes through OnFormClosing
            // with Selected now set.
            btn.Click += (s, e) => { Selected = value; DialogResult = DialogResult.OK; };
            return btn;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Base runs first so the window handle exists before the title bar is styled.
            base.OnHandleCreated(e);
            UiKit.DarkTitleBar(this);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (Selected == null && e.CloseReason != CloseReason.ApplicationExitCall) { e.Cancel = true; return; }
            base.OnFormClosing(e);
        }
    }
}
