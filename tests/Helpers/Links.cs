using System.Windows.Forms;
using UPyTool;
using Xunit;

namespace Tests.Helpers
{
    /// <summary>Opens and closes the two links from the window's own controls.</summary>
    public static class Links
    {
        public static void OpenSerial(frmMain form)
        {
            Ui.Run(() => Ui.Field<ComboBox>(form, "cmb_SPCOM").SelectedItem = BoardFixture.SerialPort);
            Ui.Click(Ui.Field<Button>(form, "btn_OpenSP"));
            Assert.True(Ui.WaitFor(() => Ui.Field<Button>(form, "btn_OpenSP").Text == "关闭"));
        }

        public static void ConnectUdp(frmMain form)
        {
            Ui.Run(() => Ui.Field<ComboBox>(form, "txtDeviceIP").Text = "127.0.0.1");
            Ui.Click(Ui.Field<Button>(form, "btnListen"));
            Assert.True(Ui.WaitFor(() => Ui.Field<Button>(form, "btnListen").Text == "断开"));
        }

        /// <summary>Closes whichever link is open, then the window.</summary>
        public static void CloseAll(frmMain form)
        {
            foreach (var (name, open) in new[] { ("btn_OpenSP", "关闭"), ("btnListen", "断开") })
            {
                var button = Ui.Field<Button>(form, name);
                if (Ui.Run(() => button.Text) == open)
                {
                    Ui.Click(button);
                    Ui.WaitFor(() => button.Text != open, 3000);
                }
            }
            Ui.Close(form);
        }
    }
}
