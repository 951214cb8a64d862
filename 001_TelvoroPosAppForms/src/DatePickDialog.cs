/*
 * Lets the user pick one date no later than today, starting from a date string, and reports the
 * choice through SelectedDate. OK gives the date, "清空" gives null, and both close with
 * DialogResult.OK; cancel closes with DialogResult.Cancel, so callers must check DialogResult to
 * tell a clear from a cancel.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>日期选择，不晚于今天。返回 null 表示清空（查全部）。</summary>
    internal class DatePickDialog : Form
    {
        private readonly DateTimePicker _date;
        public DateTime? SelectedDate { get; private set; }

        public DatePickDialog(string title, string current)
        {
            Text = title;
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ClientSize = new System.Drawing.Size(320, 150);
            BackColor = UiKit.Bg;

            // MaxDate is set before Value in the initializer, so the future is blocked from the
            // start.
            _date = new DateTimePicker { Location = new System.Drawing.Point(20, 26), Width = 260, Font = UiKit.FontNormal,
                                         Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd",
                                         MaxDate = DateTime.Today, Value = DateTime.Today };
            var cur = ParseDate(current);
            // A future date is clamped to today, because assigning a Value above MaxDate throws
            // ArgumentOutOfRangeException.
            if (cur != null) _date.Value = cur.Value.Date > DateTime.Today ? DateTime.Today : cur.Value.Date;

            var ok = UiKit.PrimaryButton("确定", 84, 34);
            ok.Location = new System.Drawing.Point(20, 82);
            // .Date drops any time part.
            ok.Click += (s, e) => { SelectedDate = _date.Value.Date; DialogResult = DialogResult.OK; };
            var okClear = UiKit.Button("清空", 84, 34);
            okClear.Location = new System.Drawing.Point(112, 82);
            okClear.Click += (s, e) => { SelectedDate = null; DialogResult = DialogResult.OK; };
            var cancel = UiKit.Button("取消", 84, 34);
            cancel.Location = new System.Drawing.Point(204, 82);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            Controls.AddRange(new Control[] { _date, ok, okClear, cancel });
            AcceptButton = ok; CancelButton = cancel;
            UiKit.FitDialog(this);
        }

        private static DateTime? ParseDate(string s)
        {
            // Tries yyyy-MM-dd in the invariant culture first, then falls back to a
            // current-culture parse. A failed fallback leaves d at its default, which is returned
            // as null.
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime d;
            if (DateTime.TryParseExact(s.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                       DateTimeStyles.None, out d)) return d;
            DateTime.TryParse(s.Trim(), out d);
            return d == default(DateTime) ? (DateTime?)null : d;
        }
    }
}
