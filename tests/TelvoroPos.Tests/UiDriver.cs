using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Telvoro.Pos.App.Forms;
using Xunit;

namespace TelvoroPos.Tests
{
    /// <summary>Drives the app's pages and dialogs from tests. Needs a display (Xvfb).</summary>
    internal static class UiDriver
    {
        /// <summary>Builds the page in a shown form on its own UI thread, as MainForm does; bounded to 60 s.</summary>
        public static void OnPage<T>(Func<T> newPage, int width, Action<T> body) where T : PageBase
        {
            Exception error = null;
            Thread t = new Thread(() =>
            {
                try
                {
                    using (Form host = new Form { Width = width, Height = 700 })
                    {
                        T page = newPage();
                        host.Controls.Add(page);
                        host.Show();
                        page.OnShowPage();
                        page.OnShownPage();
                        body(page);
                    }
                }
                catch (Exception e) { error = e; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            Assert.True(t.Join(60000), "UI thread timed out");
            if (error != null) throw new Exception(error.ToString());
        }

        /// <summary>
        /// Runs action while a timer handles the modal forms it opens: handler takes the ones it
        /// knows; any other is a message box, whose texts are collected before 确定 is clicked.
        /// </summary>
        public static List<string> WithDialogs(Func<Form, bool> handler, Action action)
        {
            List<string> texts = new List<string>();
            HashSet<Form> busy = new HashSet<Form>();
            int ticks = 0;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 150 })
            {
                timer.Tick += (s, e) =>
                {
                    ticks++;
                    Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
                    // A form is handled once per tick round; its clicks run after the tick returns.
                    if (top == null || busy.Contains(top)) return;
                    if (ticks > 200) { top.Close(); return; }
                    busy.Add(top);
                    top.BeginInvoke(new Action(() => busy.Remove(top)));
                    if (handler != null && handler(top)) return;
                    texts.Add(top.Text + "|" + string.Join("|", All<Control>(top).Select(c => c.Text)));
                    Click(top, "确定");
                };
                timer.Start();
                action();
            }
            return texts;
        }

        /// <summary>Clicks the button whose text starts with this. In a dialog the click runs queued, so what it opens does not block the tick.</summary>
        public static void Click(Control root, string text)
        {
            Button b = All<Button>(root).First(x => x.Text.StartsWith(text));
            MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
            if (root is Form) root.BeginInvoke(new Action(() => onClick.Invoke(b, new object[] { EventArgs.Empty })));
            else onClick.Invoke(b, new object[] { EventArgs.Empty });
        }

        /// <summary>Every control of this type under root, depth first.</summary>
        public static IEnumerable<T> All<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T t) yield return t;
                foreach (T x in All<T>(c)) yield return x;
            }
        }

        /// <summary>Reads an instance field by name, private or inherited.</summary>
        public static T Field<T>(object o, string name)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, name);
        }
    }
}
