/*
 * Starts the WinForms program: it builds an Autofac container host with the shared registrations
 * and the main window, runs that window's message loop, and stops the host once the loop ends.
 */
using Autofac;
using Common.Abstracts;
using Common.DependencyInjection;
using System;
using System.Windows.Forms;
using UPyTool.Internals;

namespace UPyTool
{
    static class Program
    {
        /// <summary>
        /// WinForms needs its UI thread in a single-threaded apartment, e.g. for the clipboard and
        /// common dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The container must be built before Application.Run, because the main window and its
            // dependencies are resolved from it.
            var host = BuildContainer();
            Application.Run(host.Resolve<frmMain>());
            // Run blocks until the main window closes, so the host is stopped only after the UI
            // has ended.
            host.Stop();
        }

        /// <summary>
        /// Registers the shared services, the program's own log configuration and the main window,
        /// then builds the container.
        /// </summary>
        public static AutofacContainerHost BuildContainer()
        {
            var host = new AutofacContainerHost()
                .RegisterDefault()
                .RegisterUdpSocketManager()
                .RegisterBroadcastManager()
                .Register(builder =>
                {
                    builder.RegisterType<SerilogWrapperConfiger>().As<ISerilogWrapperConfiger>().SingleInstance();
                    // Without SingleInstance, Autofac creates a new window on each Resolve; Main
                    // resolves it once.
                    builder.RegisterType<frmMain>();
                });
            host.Build();
            return host;
        }
    }
}
