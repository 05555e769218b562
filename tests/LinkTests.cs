/*
 * Checks the link controls of the main window against the Board collection's board process and
 * pty. It covers serial settings reaching the port, opening and closing each link, and refusing
 * one link while the other is open. It also covers the device port range check, and a search that
 * fills the device box and the details window. A test that opens a link closes it through Links
 * when it ends, so the next test starts with both links closed.
 */
using Common.Abstracts.Configurations;
using Common.Communication.SP;
using System;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Tests.Helpers;
using UPyTool;
using Xunit;

namespace Tests
{
    [Collection("Board")]
    public class LinkTests
    {
        [Fact]
        public void SerialPortOpensWithChosenSettingsClosesAndIsRefusedWhileNetworkIsOpen() => Links.Run(Ui.NewMainForm(), form =>
        {
            Ui.Run(() =>
            {
                Ui.Field<ComboBox>(form, "cmb_BaudRate").SelectedItem = "115200";
                // The parity combo's index follows the Parity enum, so Parity.Even selects the
                // matching entry.
                Ui.Field<ComboBox>(form, "cmb_Parity").SelectedIndex = (int)Parity.Even;
                Ui.Field<ComboBox>(form, "cmb_data").SelectedItem = "7";
                // Stop-bit index 1 must open the port with StopBits.Two, as the assertion checks.
                Ui.Field<ComboBox>(form, "cmb_Stop").SelectedIndex = 1;
            });
            Links.OpenSerial(form);
            // Reads the SerialPort held privately by CommandSender.Instance, to check the settings
            // the port really opened with.
            var port = Ui.Field<SerialPort>(CommandSender.Instance, "sp");
            Assert.Equal((BoardFixture.SerialPort, 115200, Parity.Even, 7, StopBits.Two, true),
                (port.PortName, port.BaudRate, port.Parity, port.DataBits, port.StopBits, port.IsOpen));

            // A second click closes the port, and the button goes back to its open text.
            Ui.Click(Ui.Field<Button>(form, "btn_OpenSP"));
            Assert.True(Ui.WaitFor(() => Ui.Field<Button>(form, "btn_OpenSP").Text == "打开"));
            Assert.False(port.IsOpen);

            Links.ConnectUdp(form);
            // With the network link open, the serial button is refused and stays in its closed
            // state.
            Ui.Click(Ui.Field<Button>(form, "btn_OpenSP"));
            Assert.Equal("网口已打开，无法使用串口！", Ui.AnswerMessage());
            Assert.Equal("打开", Ui.Run(() => Ui.Field<Button>(form, "btn_OpenSP").Text));
        });

        [Fact]
        public void NetworkLinkConnectsDisconnectsAndIsRefusedWhileSerialIsOpenOrPortIsOutOfRange()
        {
            var form = Ui.NewMainForm();
            // The test changes the configuration object it resolves here and expects the window's
            // connect click to read the new DevPorts.
            var config = Ui.Host.Resolve<IConfigHelper>().GetConfigCoreAsync();
            try
            {
                Links.ConnectUdp(form);
                Ui.Click(Ui.Field<Button>(form, "btnListen"));
                Assert.True(Ui.WaitFor(() => Ui.Field<Button>(form, "btnListen").Text == "连接"));

                // 65536 is one past the largest port number, so the click is refused before any
                // connect.
                config.DevPorts = "65536";
                Ui.Click(Ui.Field<Button>(form, "btnListen"));
                Assert.Equal("设备端口号范围为1~65535，请重新填写！", Ui.AnswerMessage());
                config.DevPorts = "48899";

                Links.OpenSerial(form);
                Ui.Click(Ui.Field<Button>(form, "btnListen"));
                Assert.Equal("串口已打开,无法使用网络！", Ui.AnswerMessage());
                Assert.Equal("连接", Ui.Run(() => Ui.Field<Button>(form, "btnListen").Text));
            }
            finally
            {
                // The port is restored and both links are closed even when an assertion fails,
                // since later tests use the same configuration.
                config.DevPorts = "48899";
                Links.CloseAll(form);
            }
        }

        [Fact]
        public void SearchFillsTheDeviceBoxAndTheDetailsWindowListsTheBoard() => Links.Run(Ui.NewMainForm(), form =>
        {
            // Asking for details before any search is refused with a prompt.
            Ui.Click(Ui.Field<Button>(form, "btnDevDetail"));
            Assert.Equal("请先进行设备搜索!", Ui.AnswerMessage());

            // The search listens for 500 ms; on a cold Mono that can pass before the reply,
            // and a user then searches again. Another host answers every search with text that
            // is no device's reply.
            var devices = Ui.Field<ComboBox>(form, "txtDeviceIP");
            using (var otherHost = new UdpClient())
            {
                // ReuseAddress lets this socket bind UDP port 1566 even if another socket is
                // already bound to it.
                otherHost.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                otherHost.Client.Bind(new IPEndPoint(IPAddress.Any, 1566));
                var reply = Encoding.UTF8.GetBytes("not a device");
                Task.Run(() =>
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        // Answers every datagram until the socket is disposed when the using block
                        // ends; the exception that causes is swallowed.
                        while (otherHost.Receive(ref from) != null)
                            otherHost.Send(reply, reply.Length, from);
                    }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                    {
                    }
                });
                // Searches up to three times, waiting 3 s each, until the device box has an entry.
                for (int attempt = 0; attempt < 3 && Ui.Run(() => devices.Items.Count) == 0; attempt++)
                {
                    Ui.Click(Ui.Field<Button>(form, "btnSearch"));
                    Ui.WaitFor(() => devices.Items.Count > 0, 3000);
                }
            }
            // The selected device reads as address, MAC and name, joined by commas; the non-device
            // reply adds no entry.
            Assert.Equal("127.0.0.1,02:00:00:00:15:66,UPyBoard", Ui.Run(() => devices.Text));

            Ui.Click(Ui.Field<Button>(form, "btnDevDetail"));
            Form details = null;
            Assert.True(Ui.WaitFor(() => (details = Application.OpenForms.OfType<frmDevDetails>().FirstOrDefault()) != null));
            Ui.Run(() =>
            {
                var grid = Ui.Field<DataGridView>(details, "dgv_devices");
                // The details grid's first row carries the board's serial number.
                Assert.Equal("UPY20260001", grid.Rows[0].Cells["SN"].Value);
                details.Close();
            });
        });
    }
}
