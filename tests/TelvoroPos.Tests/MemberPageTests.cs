using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.App.Forms;
using Xunit;
using static TelvoroPos.Tests.UiDriver;

namespace TelvoroPos.Tests
{
    /// <summary>
    /// The member page as MainForm hosts it, on a core started in a temp folder and an API client
    /// logged in as admin (<see cref="CoreHost"/>). Needs a display (Xvfb). Modal dialogs are driven by a UI timer.
    /// </summary>
    [Collection("UI")]
    public class MemberPageTests : IDisposable
    {
        private readonly CoreHost _core = new CoreHost();

        public void Dispose()
        {
            _core.Dispose();
        }

        [Fact]
        public void Search_FindsMemberByPhoneAndByNameInitials()
        {
            Register("13900000001", "张三");
            Register("13900000002", "李四");
            OnPage(page =>
            {
                Search(page, "13900000001");
                Assert.Equal(new[] { "13900000001" }, Phones(page));
                Search(page, "zs");
                Assert.Equal(new[] { "13900000001" }, Phones(page));
            });
        }

        [Fact]
        public void Import_TwoLinesOneBad_ReportsBoth()
        {
            string csv = Path.Combine(_core.Dir, "members.csv");
            File.WriteAllText(csv, "手机号,姓名,类别,积分,余额\r\n13900000011,王五,,10,20\r\n12345,坏行,,0,0\r\n", new UTF8Encoding(true));
            OnPage(page =>
            {
                List<string> shown = WithDialogs(null, () =>
                    typeof(MemberPageImpl).GetMethod("ImportFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { csv }));
                string report = string.Join("\n", shown);
                Assert.Contains("成功 1 条", report);
                Assert.Contains("失败 1 条", report);
                Assert.Contains("第 3 行", report);
                Assert.Contains("13900000011", Phones(page));
            });
        }

        [Fact]
        public void Recharge_FromDetailDialog_ChangesBalanceShown()
        {
            Register("13900000021", "赵六");
            OnPage(page =>
            {
                Search(page, "13900000021");
                DataGridView grid = All<DataGridView>(page).Single();
                grid.Rows[0].Selected = true;
                bool clicked = false;
                List<string> shown = WithDialogs(f =>
                {
                    string type = f.GetType().Name;
                    if (type == "MemberMoneyDialog")
                    {
                        All<TextBox>(f).First().Text = "100";
                        Click(f, "确认充值");
                        return true;
                    }
                    // The detail dialog: recharge once, then close it.
                    if (type != "MemberDetailDialog") return false;
                    if (!clicked) { clicked = true; Click(f, "充值"); }
                    else f.Close();
                    return true;
                }, () => Click(page, "会员详情"));
                Assert.Contains(shown, s => s.Contains("充值成功：¥100.00"));
                Assert.Equal("100.00", grid.Rows[0].Cells[4].Value);
            });
        }

        // ---- helpers ----------------------------------------------------------

        private void Register(string phone, string name)
        {
            _core.Post("/api/member", new JObject { ["phone"] = phone, ["name"] = name, ["createSource"] = "后台" });
        }

        private void OnPage(Action<MemberPageImpl> body)
        {
            UiDriver.OnPage(() => new MemberPageImpl(_core.Host, _core.Api, _core.Session), 1100, body);
        }

        private static void Search(MemberPageImpl page, string keyword)
        {
            All<TextBox>(page).First().Text = keyword;
            Click(page, "查询");
        }

        private static string[] Phones(MemberPageImpl page)
        {
            return All<DataGridView>(page).Single().Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToArray();
        }
    }
}
