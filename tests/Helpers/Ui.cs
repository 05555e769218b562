using Common.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Drawing;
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

        public static T Field<T>(object owner, string name)
        {
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                if (field != null)
                    return (T)field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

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

        /// <summary>
        /// A new folder under the home folder, which Mono's folder dialog reaches from its roots.
        /// </summary>
        public static string NewFolder()
        {
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "upytool-test", Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Picks path in the tree of Mono's folder dialog and presses OK.</summary>
        public static void ChooseFolder(string path)
        {
            var form = WaitForForm(f => f.GetType().Name == "DialogForm" && f.Text == "Browse For Folder");
            Run(() =>
            {
                var dialog = Field<object>(form, "owner");
                var tree = Field<TreeView>(dialog, "folderBrowserTreeView");
                tree.GetType().GetProperty("SelectedPath").SetValue(tree, path);
                Field<Button>(dialog, "okButton").PerformClick();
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
            WaitConfirming(() => form.IsDisposed || !form.Visible);
        }

        /// <summary>Waits for condition, answering OK to any message box meanwhile.</summary>
        public static bool WaitConfirming(Func<bool> condition, int milliseconds = 10000)
        {
            return WaitFor(() =>
            {
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box != null)
                    box.DialogResult = DialogResult.OK;
                return condition();
            }, milliseconds);
        }

        /// <summary>Every node of a tree, depth first.</summary>
        public static IEnumerable<TreeNode> All(TreeNodeCollection nodes) =>
            nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(All(n.Nodes)));

        /// <summary>The colour that text shows in the box.</summary>
        public static Color ColourOf(RichTextBox box, string text)
        {
            box.Select(box.Text.IndexOf(text), text.Length);
            return box.SelectionColor;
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
