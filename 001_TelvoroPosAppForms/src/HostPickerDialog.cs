/*
 * Shows a modal list of discovered hosts and returns the one the user confirms. Pick builds the
 * dialog, shows it over the owner and returns Picked only when the result is OK, otherwise null.
 * Rows are added in the same order as the host list, so a row index maps straight to a host. The
 * button and a double-click both go through Confirm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Telvoro.Pos.Core.Http;

namespace Telvoro.Pos.App.Forms
{
    /// <summary>发现多台主机时弹出，选定本店主机。</summary>
    internal class HostPickerDialog : Form
    {
        /// <summary>
        /// Stays null until Confirm runs with a valid row.
        /// </summary>
        public MasterClient.HostInfo Picked { get; private set; }
        private readonly ListBox _list;
        private readonly List<MasterClient.HostInfo> _hosts;

        public static MasterClient.HostInfo Pick(IWin32Window owner, List<MasterClient.HostInfo> hosts)
        {
            // The using block disposes the dialog after Picked has been read. Cancelling or
            // closing the window gives a result other than OK, so the caller gets null.
            using (var d = new HostPickerDialog(hosts))
                return d.ShowDialog(owner) == DialogResult.OK ? d.Picked : null;
        }

        private HostPickerDialog(List<MasterClient.HostInfo> hosts)
        {
            _hosts = hosts;
            Text = "选择主机";
            Font = UiKit.FontNormal;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(UiKit.Dpi(460), UiKit.Dpi(306));
            BackColor = UiKit.Bg;
            Icon = BrandLogo.AppIcon();

            var lab = UiKit.Label("发现 " + hosts.Count + " 台主机，请选择本店的主机（选定后长期锁定，之后不再询问）：",
                UiKit.FontSmall, UiKit.TextSub);
            lab.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(16));
            lab.MaximumSize = new Size(UiKit.Dpi(412), 0);

            _list = new ListBox
            {
                Font = UiKit.FontNormal,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(UiKit.Dpi(24), UiKit.Dpi(48)),
                Size = new Size(UiKit.Dpi(412), UiKit.Dpi(172))
            };
            // Hosts without a machine code still get a row, with placeholder text, so the row
            // count matches the host count.
            foreach (var h in hosts)
                _list.Items.Add(h.Ip + ":" + h.Port + "    机器码 " +
                                (h.MachineCode ?? "（旧版主机，无机器码）"));
            // Preselecting the first row lets Enter or the button confirm it without a click.
            _list.SelectedIndex = 0;
            _list.DoubleClick += (s, e) => Confirm();

            var ok = UiKit.PrimaryButton("就选这台", UiKit.Dpi(150), UiKit.Dpi(42));
            ok.Location = new Point(UiKit.Dpi(24), UiKit.Dpi(238));
            ok.Click += (s, e) => Confirm();
            var cancel = UiKit.Button("取消", UiKit.Dpi(110), UiKit.Dpi(42));
            cancel.Location = new Point(UiKit.Dpi(190), UiKit.Dpi(238));
            cancel.Click += (s, e) => DialogResult = DialogResult.Cancel;
            Controls.AddRange(new Control[] { lab, _list, ok, cancel });
            AcceptButton = ok;
        }

        private void Confirm()
        {
            // Rejects no selection (-1) before indexing into the host list.
            if (_list.SelectedIndex < 0 || _list.SelectedIndex >= _hosts.Count) return;
            Picked = _hosts[_list.SelectedIndex];
            DialogResult = DialogResult.OK;
        }
    }
}
