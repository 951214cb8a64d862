/*
 * Edits one expiry-tracking record in a modal dialog, pre-filled with production date, shelf life
 * in days, expiry date and quantity, and exposes the validated values through its properties after
 * OK. Changing the production date or shelf life recomputes the expiry date through RecalcExpire.
 * An expiry date chosen by hand is kept until one of those two changes again. Save checks ranges
 * and date order, then writes dates as yyyy-MM-dd, or null when their checkbox is cleared.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>编辑/添加一行效期商品（纯登记，不动库存）。生产日期 + 保质期（天） → 到期日自动推算，到期日可手动改；0 表示未设置。</summary>
    internal class ExpiryEditDialog : Form
    {
        private readonly DateTimePicker _prod;
        private readonly TextBox _shelf;
        private readonly DateTimePicker _expire;
        private readonly TextBox _qty;
        /// <summary>
        /// Set while RecalcExpire writes to the expiry picker, so a re-entrant call during that
        /// write returns at once.
        /// </summary>
        private bool _setting;

        /// <summary>结果：生产日期 yyyy-MM-dd（可为空）。</summary>
        public string ProductionDate { get; private set; }
        /// <summary>结果：保质期（天，0=未设置）。</summary>
        public long ShelfLifeDays { get; private set; }
        /// <summary>结果：到期日 yyyy-MM-dd（可为空）。</summary>
        public string ExpireDate { get; private set; }
        /// <summary>结果：数量（非负小数）。</summary>
        public double Qty { get; private set; }

        public ExpiryEditDialog(string name, string productionDate, long shelfLifeDays, string expireDate, double qty, bool isNew = false)
        {
            Text = isNew ? "添加效期商品" : "编辑效期";
            Font = UiKit.FontNormal;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(440, 306);
            BackColor = UiKit.Bg;

            var nm = UiKit.Label(name + (isNew ? "　（新添加）" : ""), UiKit.FontBold);
            nm.Location = new System.Drawing.Point(20, 18); nm.AutoSize = true;

            var lp = UiKit.Label("生产日期");
            lp.Location = new System.Drawing.Point(20, 58);
            _prod = new DateTimePicker
            {
                Location = new System.Drawing.Point(120, 54), Width = 180, Font = UiKit.FontNormal,
                Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", ShowCheckBox = true,
                MaxDate = DateTime.Today, Value = DateTime.Today,
            };
            var pd = ParseDate(productionDate);
            // MaxDate is raised before assigning a stored production date later than today, since
            // a DateTimePicker rejects values above MaxDate. The checkbox records whether a date
            // existed at all.
            _prod.Checked = pd.HasValue; if (pd.HasValue) { if (pd.Value > _prod.MaxDate) _prod.MaxDate = pd.Value; _prod.Value = pd.Value; }

            var lsh = UiKit.Label("保质期(天)");
            lsh.Location = new System.Drawing.Point(20, 98);
            // A shelf life of zero or less starts as an empty box. MaxLength 4 allows at most
            // 9999, which Save then limits to 3650.
            _shelf = UiKit.Input(180, shelfLifeDays > 0 ? shelfLifeDays.ToString(CultureInfo.InvariantCulture) : "");
            _shelf.Location = new System.Drawing.Point(120, 94);
            _shelf.MaxLength = 4;
            var hint1 = UiKit.Label("0/空 = 未设置", UiKit.FontSmall, UiKit.TextSub);
            hint1.Location = new System.Drawing.Point(310, 100); hint1.AutoSize = true;

            var le = UiKit.Label("到期日");
            le.Location = new System.Drawing.Point(20, 138);
            _expire = new DateTimePicker
            {
                Location = new System.Drawing.Point(120, 134), Width = 180, Font = UiKit.FontNormal,
                Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", ShowCheckBox = true,
                MinDate = new DateTime(2000, 1, 1), MaxDate = new DateTime(2100, 12, 31), Value = DateTime.Today,
            };
            var ed = ParseDate(expireDate);
            _expire.Checked = ed.HasValue; if (ed.HasValue) _expire.Value = ed.Value;

            var lq = UiKit.Label("数量");
            lq.Location = new System.Drawing.Point(20, 178);
            // Shows up to four decimals without trailing zeros, so 2.5 shows as 2.5 and 3 as 3.
            // Save rounds to the same precision.
            _qty = UiKit.Input(180, qty.ToString("0.####", CultureInfo.InvariantCulture));
            _qty.Location = new System.Drawing.Point(120, 174);
            var hint3 = UiKit.Label("数量（只记台账，不动库存）", UiKit.FontSmall, UiKit.TextSub);
            hint3.Location = new System.Drawing.Point(310, 180); hint3.AutoSize = true;

            var save = UiKit.PrimaryButton("保存", 110, 38);
            save.Location = new System.Drawing.Point(206, 244);
            save.Click += delegate { Save(); };
            var cancel = UiKit.Button("取消", 100, 38);
            cancel.Location = new System.Drawing.Point(324, 244);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };

            // These handlers are attached after the initial values are set, so opening the dialog
            // does not overwrite the stored expiry date.
            _prod.ValueChanged += delegate { RecalcExpire(); };
            _shelf.TextChanged += delegate { RecalcExpire(); };

            Controls.AddRange(new System.Windows.Forms.Control[] { nm, lp, _prod, lsh, _shelf, hint1, le, _expire, lq, _qty, hint3, save, cancel });
            AcceptButton = save;
            UiKit.FitDialog(this);
        }

        /// <summary>
        /// Returns null for null or blank text. It tries exact yyyy-MM-dd with the invariant
        /// culture first, then a general parse in the current culture. A failed parse leaves the
        /// default value, which is treated as null.
        /// </summary>
        private static DateTime? ParseDate(string s)
        {
            if (s == null || s.Trim().Length == 0) return null;
            DateTime d;
            if (DateTime.TryParseExact(s.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            DateTime.TryParse(s.Trim(), out d);
            return d == default(DateTime) ? (DateTime?)null : d;
        }

        /// <summary>保质期（天）输入值，无法解析时为 0。</summary>
        private long Shelf()
        {
            // Negative input such as -5 parses as-is. RecalcExpire ignores it and Save rejects it.
            long n; long.TryParse(_shelf.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out n);
            return n;
        }

        /// <summary>
        /// Sets the expiry to production date plus shelf life minus one, counting the production
        /// day as day one: made on the 1st with 30 days, it expires on the 30th. Nothing changes
        /// when the production date is unchecked, the shelf life is not positive, or the result
        /// falls outside the picker's range, which would otherwise throw.
        /// </summary>
        private void RecalcExpire()
        {
            if (_setting || !_prod.Checked || Shelf() <= 0) return;
            DateTime expected = _prod.Value.Date.AddDays(Shelf() - 1);
            if (expected < _expire.MinDate || expected > _expire.MaxDate) return;
            _setting = true;
            _expire.Value = expected;
            _expire.Checked = true;
            _setting = false;
        }

        /// <summary>
        /// Validates in order: shelf life 0–3650, a non-negative number for quantity, a production
        /// date not after today, and an expiry not before production when both are set. It shows
        /// the first problem and leaves the dialog open. Only when all checks pass are the
        /// properties filled and the dialog closed with OK.
        /// </summary>
        private void Save()
        {
            long sh = Shelf();
            if (sh < 0 || sh > 3650) { UiKit.Error(this, "保质期天数应在 0~3650 之间（0=未设置）"); return; }
            double q;
            if (!double.TryParse(_qty.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out q) || q < 0)
            { UiKit.Error(this, "数量应为不小于 0 的数字"); return; }
            if (_prod.Checked && _prod.Value.Date > DateTime.Today)
            { UiKit.Error(this, "生产日期不能晚于今天"); return; }
            if (_prod.Checked && _expire.Checked && _expire.Value.Date < _prod.Value.Date)
            { UiKit.Error(this, "到期日不能早于生产日期"); return; }

            ProductionDate = _prod.Checked ? _prod.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            ShelfLifeDays = sh;
            // The expiry date is stored independently of the shelf life, so a manual expiry with
            // shelf life 0 is kept as entered.
            ExpireDate = _expire.Checked ? _expire.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            Qty = Math.Round(q, 4);
            DialogResult = DialogResult.OK;
        }
    }
}
