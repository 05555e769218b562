using Common.DependencyInjection;
using System;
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
