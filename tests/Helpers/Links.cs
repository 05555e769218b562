/*
 * Opens the serial or UDP link by clicking the main window's own controls, reads the board's
 * parameters, and closes everything afterwards. Each click runs later on the UI thread, so every
 * step then polls with Ui.WaitFor until a button caption or the status text changes, and asserts
 * if that never happens. Run puts a test job inside try/finally so CloseAll still runs when the
 * job throws.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using UPyTool.Orders;
using UPyTool;
using Xunit;

namespace Tests.Helpers
{
    /// <summary>Opens and closes the two links from the window's own controls.</summary>
    public static class Links
    {
        public static void OpenSerial(frmMain form)
        {
            // Setting the port goes through Ui.Run because the combo box belongs to the UI thread.
            Ui.Run(() => Ui.Field<ComboBox>(form, "cmb_SPCOM").SelectedItem = BoardFixture.SerialPort);
            Ui.Click(Ui.Field<Button>(form, "btn_OpenSP"));
            // WaitFor polls every 50 ms for up to 10 s, and the caption change is what confirms
            // the port opened.
            Assert.True(Ui.WaitFor(() => Ui.Field<Button>(form, "btn_OpenSP").Text == "关闭"));
        }

        public static void ConnectUdp(frmMain form)
        {
            Ui.Run(() => Ui.Field<ComboBox>(form, "txtDeviceIP").Text = "127.0.0.1");
            Ui.Click(Ui.Field<Button>(form, "btnListen"));
            Assert.True(Ui.WaitFor(() => Ui.Field<Button>(form, "btnListen").Text == "断开"));
        }

        public static frmMain Connect(string link)
        {
            var form = Ui.NewMainForm();
            // Any value other than "udp" opens the serial port instead.
            if (link == "udp")
                ConnectUdp(form);
            else
                OpenSerial(form);
            return form;
        }

        /// <summary>Reads the board's parameters into the tree with the window's own button.</summary>
        public static TreeView ReadParams(frmMain form)
        {
            var tree = Ui.Field<TreeView>(form, "treeView_Params");
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_ParamDevData"));
            Assert.True(Ui.WaitFor(() => tree.Nodes.Count == 2 && Status(form) == "获取设备参数完成"));
            // This second wait means callers get the tree only once no network exchange is running
            // and the serial order queue is empty.
            Assert.True(Ui.WaitFor(() => Idle(form)));
            return tree;
        }

        /// <summary>No network exchange running and no serial order queued.</summary>
        public static bool Idle(frmMain form) =>
            !Ui.Field<bool>(form, "NetCommFlag") && Ui.Field<List<orderObject>>(form, "lisSendOrder").Count == 0;

        public static string Status(frmMain form) => Ui.Field<ToolStripStatusLabel>(form, "lbl_statusOperation").Text;

        /// <summary>Runs a job on the window, then closes its link and the window.</summary>
        public static void Run(frmMain form, Action<frmMain> job)
        {
            try
            {
                job(form);
            }
            finally
            {
                CloseAll(form);
            }
        }

        /// <summary>Closes whichever link is open, then the window.</summary>
        public static void CloseAll(frmMain form)
        {
            // Each pair names a button and the caption it shows while its link is open, and only
            // an open link gets clicked.
            foreach (var (name, open) in new[] { ("btn_OpenSP", "关闭"), ("btnListen", "断开") })
            {
                var button = Ui.Field<Button>(form, name);
                if (Ui.Run(() => button.Text) == open)
                {
                    Ui.Click(button);
                    // This waits up to 3 s and answers OK to any message box meanwhile. Its result
                    // is ignored, so the window still closes if the caption never changes.
                    Ui.WaitConfirming(() => button.Text != open, 3000);
                }
            }
            Ui.Close(form);
        }
    }
}
