using Common.DependencyInjection;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using UPyTool;

namespace Tests.Helpers
{
    /// <summary>
    /// One STA thread with a message loop, as the program's own Main has, on which the tests
    /// create and drive the windows; the container is built once, by the program's own set-up.
    /// </summary>
    public static class Ui
    {
        private static Control marshal;
        public static readonly AutofacContainerHost Host;

        static Ui()
        {
            var ready = new ManualResetEventSlim();
            Control control = null;
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            ready.Wait();
            marshal = control;
            Host = Program.BuildContainer();
        }

        public static T Run<T>(Func<T> func) => (T)marshal.Invoke(func);

        public static void Run(Action action) => marshal.Invoke(action);

        /// <summary>Creates and shows a main window from the container.</summary>
        public static frmMain NewMainForm()
        {
            return Run(() =>
            {
                var form = Host.Resolve<frmMain>();
                form.Show();
                return form;
            });
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static).GetValue(owner);

        /// <summary>
        /// Clicks as a user would, first bringing forward the tab pages that hold the control; the
        /// handler runs later on the UI thread, so the test can answer its dialogs.
        /// </summary>
        public static void Click(object control)
        {
            marshal.BeginInvoke((Action)(() =>
            {
                for (var parent = control is ToolStripItem tool ? tool.Owner : ((Control)control).Parent; parent != null; parent = parent.Parent)
                {
                    if (parent is TabPage page)
                        ((TabControl)page.Parent).SelectedTab = page;
                }
                if (control is ToolStripItem item)
                    typeof(ToolStripItem).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(item, new object[] { EventArgs.Empty });
                else
                    ((Button)control).PerformClick();
            }));
        }

        /// <summary>Waits for a message box, answers it with result and returns its text.</summary>
        public static string AnswerMessage(DialogResult result = DialogResult.OK)
        {
            var box = WaitForForm(f => f.GetType().Name == "MessageBoxForm");
            return Run(() =>
            {
                var text = Field<string>(box, "msgbox_text");
                box.DialogResult = result;
                return text;
            });
        }

        /// <summary>Picks path in Mono's folder dialog and presses OK.</summary>
        public static void ChooseFolder(string path)
        {
            var dialog = WaitForForm(f => Find(f, c => c.GetType().Name == "FolderBrowserTreeView") != null);
            Run(() =>
            {
                var tree = Find(dialog, c => c.GetType().Name == "FolderBrowserTreeView");
                tree.GetType().GetProperty("SelectedPath").SetValue(tree, path);
                ((Button)Find(dialog, c => c is Button && c.Text == "OK")).PerformClick();
            });
        }

        /// <summary>Types path into Mono's file dialog and presses Open.</summary>
        public static void ChooseFile(string path)
        {
            var dialog = WaitForForm(f => f.GetType().Name == "DialogForm" && Find(f, c => c is ComboBox) != null);
            Run(() =>
            {
                Find(dialog, c => c is ComboBox box && box.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
                ((Button)Find(dialog, c => c is Button && c.Text.Replace("&", "") == "Open")).PerformClick();
            });
        }

        private static Form WaitForForm(Func<Form, bool> match)
        {
            Form found = null;
            if (!WaitFor(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(match)) != null))
                throw new TimeoutException("no such dialog");
            return found;
        }

        private static Control Find(Control parent, Func<Control, bool> match)
        {
            foreach (Control child in parent.Controls)
            {
                if (match(child))
                    return child;
                var inner = Find(child, match);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        /// <summary>Closes a main window, confirming a close while the link is busy.</summary>
        public static void Close(Form form)
        {
            marshal.BeginInvoke((Action)form.Close);
            WaitFor(() =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box != null)
                    box.DialogResult = DialogResult.OK;
                return form.IsDisposed || !form.Visible;
            });
        }

        /// <summary>Polls condition on the UI thread until it holds or the time runs out.</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                if (Run(condition))
                    return true;
                Thread.Sleep(50);
            }
            return Run(condition);
        }
    }
}
