using System.Windows.Forms;
using Telvoro.Pos.App;
using Telvoro.Pos.App.Forms;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>UiKit rules the forms rest on (needs DISPLAY, e.g. Xvfb).</summary>
    public class UiKitTests
    {
        private static ComboBox ModeCombo()
        {
            var mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            mode.Items.AddRange(new object[] { "单机模式", "主机模式", "副机模式" });
            return mode;
        }

        // NetworkModeDialog / SettingsPageImpl: slave edits the master IP, master shows the local
        // IP read-only but saves the stored master IP, single clears and disables the box.
        [Fact]
        public void ModeIpBinder_FollowsModeAndKeepsMasterIp()
        {
            var mode = ModeCombo();
            var ip = new TextBox();
            var binder = new UiKit.ModeIpBinder(mode, ip, 2, 1, () => "192.168.1.50");
            binder.Reset("192.168.1.9", 2);
            Assert.Equal("192.168.1.9", ip.Text);
            Assert.False(ip.ReadOnly);

            ip.Text = "192.168.1.10";
            mode.SelectedIndex = 1;
            Assert.Equal("192.168.1.50", ip.Text);
            Assert.True(ip.ReadOnly);
            Assert.Equal("192.168.1.10", binder.SaveIp);

            mode.SelectedIndex = 0;
            Assert.False(ip.Enabled);
            Assert.Equal("", ip.Text);

            mode.SelectedIndex = 2;
            Assert.Equal("192.168.1.10", ip.Text);
            Assert.Equal("192.168.1.10", binder.SaveIp);
        }

        // NetworkModeDialog calls the returned action after discovery to disable "find" again
        // unless slave is selected.
        [Fact]
        public void BindModeEnable_ApplyNowRestoresTheRule()
        {
            var mode = ModeCombo();
            var find = new Button();
            var apply = UiKit.BindModeEnable(mode, 2, find);
            Assert.False(find.Enabled);
            find.Enabled = true;
            apply();
            Assert.False(find.Enabled);
            mode.SelectedIndex = 2;
            Assert.True(find.Enabled);
        }

        [Fact]
        public void BindEnable_DepsFollowTheSwitch()
        {
            var sw = new CheckBox { Checked = false };
            var a = new TextBox();
            var b = new Button();
            UiKit.BindEnable(sw, a, b);
            Assert.False(a.Enabled);
            sw.Checked = true;
            Assert.True(a.Enabled && b.Enabled);
        }
    }
}
