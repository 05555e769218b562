/*
 * Sends a typed command or a chosen file to the device, over the UDP link or the serial port
 * depending on which connection the form's buttons show as open. Outside the debug path, a UDP
 * send first does a connect handshake and takes the device's frame size from the reply. It then
 * sends a NUL-terminated JSON header followed by the payload, either in one frame or as a start
 * frame, numbered frames that each repeat the header, and a stop frame. NetCommFlag marks a UDP
 * exchange in progress, while talkLength and FmSum hold the frame size and frame count. Over
 * serial the methods only queue a connect order in lisSendOrder and run timer_SPSend_Tick, except
 * in debug mode.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common.Communication.SP;
using CustomControl.Controls;
using Newtonsoft.Json;
using UPyTool.Models.InlayerProtocol;
using UPyTool.Orders;
using System.IO;

namespace UPyTool
{
    /// <summary>
    /// 主界面
    /// </summary>
    public partial class frmMain : UIForm
    {
        /// <summary>
        /// Sends the text in txtSendCmd. With debugFlag set, one frame goes out at once with no
        /// handshake and no check of the reply. Otherwise the UDP branch handshakes and may split
        /// the text into frames, and the serial branch only queues work. Because the method is
        /// async void no caller can await it, so every failure has to end in its own catch blocks.
        /// </summary>
        private async void OpenSendCmdAsync()
        {
            try
            {
                if (this.debugFlag)
                {
                    if (this.txtSendCmd.Text != "")
                    {
                        string sendOrder = this.txtSendCmd.Text;
                        // Carriage returns are removed so that the "\r\n" appended next is the
                        // only line ending added; any "\n" inside the text is kept.
                        sendOrder = sendOrder.Replace("\r", "").Replace("\r", "");
                        sendOrder += "\r\n";
                        byte[] sendLst = System.Text.Encoding.UTF8.GetBytes(sendOrder);
                        // Len is the UTF-8 byte count including the appended "\r\n", so "ab" gives
                        // 4 and a non-ASCII character counts more than once.
                        CmdProtol cmdProto = new CmdProtol() { Fun = "cmd", Len = sendLst.Length };
                        // The header is ended by a NUL character, and the command text follows it
                        // directly in the same frame.
                        string jsondata = JsonConvert.SerializeObject(cmdProto) + "\0";
                        // btnListen showing "断开" is read as the UDP link being up; this text test
                        // is what selects UDP over serial.
                        if (btnListen.Text == "断开")
                        {
                            // The debug path sends one frame whatever the text length and does not
                            // look at the reply.
                            await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildSingleData(talkLength, jsondata + sendOrder), TimeSpan.FromSeconds(1), 3);

                            uiLogger.TX(sendOrder, sendOrder.Length);
                        }
                        else
                        {
                            if (this.btn_OpenSP.Text == "关闭")
                            {
                                // The serial debug path fixes the frame size at 1024 instead of
                                // taking it from a handshake.
                                talkLength = 1024;
                                CommandSender.Instance.WriteByte(BuildOrders.ToBuildSingleData(talkLength, jsondata + sendOrder));

                                uiLogger.TX(sendOrder, sendOrder.Length);
                            }
                            else
                            {
                                MessageBox.Show("请先建立通讯！");
                            }
                        }
                    }
                }
                else
                {
                    // Outside debug mode the text is sent as typed: carriage returns are not
                    // removed and no line ending is added.
                    string sendOrder = this.txtSendCmd.Text;
                    if (sendOrder.Trim() == "")
                    {
                        MessageBox.Show("请输入要发送的指令！");
                    }
                    else
                    {
                        if (btnListen.Text == "断开")
                        {

                            // A second call returns here while an exchange is still waiting for
                            // replies; the flag is cleared at the end of this branch and in both
                            // catch blocks.
                            if (NetCommFlag)
                                return;
                            NetCommFlag = true;

                            var dw = await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildConnect(talkLength), TimeSpan.FromSeconds(1), 3);
                            var orderResult = OrderResult.parseOrderResult(dw);
                            if (orderResult.Type == OrderResultType.OK)
                            {
                                logger.Information("上下位机连接成功！", "DefaultInformation");
                                OnStatus("", "上下位机连接成功！");

                                // The device's reply decides the frame size for the rest of this
                                // exchange, and both the fit test and the split below depend on
                                // it.
                                talkLength = orderResult.DataLength;

                                byte[] sendLst = System.Text.Encoding.UTF8.GetBytes(sendOrder);

                                CmdProtol cmdProto = new CmdProtol() { Fun = "cmd", Len = sendLst.Length };
                                string jsondata = JsonConvert.SerializeObject(cmdProto) + "\0";

                                // jsondata.Length counts characters of the header string, while
                                // sendLst.Length counts UTF-8 bytes of the text.
                                if (talkLength >= (jsondata.Length + sendLst.Length))
                                {
                                    dw = await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildSingleData(talkLength, jsondata + sendOrder), TimeSpan.FromSeconds(1), 3);
                                    orderResult = OrderResult.parseOrderResult(dw);
                                    if (orderResult.Type == OrderResultType.OK)
                                    {
                                        OnStatus("", "指令发送成功！");
                                    }
                                    else if (orderResult.Type == OrderResultType.ERR)
                                    {
                                        OnStatus("", "指令发送失败！");
                                        logger.Information(" 指令发送失败", "DefaultInformation");
                                    }
                                }
                                else
                                {


                                    // Every frame repeats the header, so only talkLength minus the
                                    // header length is left for text bytes; talkLength 1024 with a
                                    // 24-character header leaves 1000.
                                    ushort dataLen = (ushort)(this.talkLength - jsondata.Length);
                                    // This is the frame count announced to the device before any
                                    // data is sent. For example, 2500 bytes at 1000 per frame
                                    // gives 3 frames, and 2000 bytes 2.
                                    ushort Fm_sum = (ushort)((sendLst.Length + dataLen - 1) / dataLen);
                                    FmSum = Fm_sum;
                                    // The start frame tells the device how many numbered frames
                                    // follow, and frames are sent only if its reply is OK.
                                    dw = await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildDatasStart(Fm_sum), TimeSpan.FromSeconds(1), 3);
                                    orderResult = OrderResult.parseOrderResult(dw);

                                    if (orderResult.Type == OrderResultType.OK)
                                    {

                                        for (int index = 0; index < Fm_sum; index++)
                                        {
                                            byte[] SendMessage;

                                            // The last frame takes whatever is left: 2500 bytes
                                            // with dataLen 1000 gives a last slice from offset
                                            // 2000 holding 500 bytes, while earlier frames hold
                                            // exactly dataLen.
                                            if (index == Fm_sum - 1)
                                            {
                                                SendMessage = sendLst.AsSpan().Slice(index * dataLen).ToArray();
                                            }
                                            else
                                            {
                                                SendMessage = sendLst.AsSpan().Slice(index * dataLen, dataLen).ToArray();

                                            }
                                            // Frame numbers sent to the device start at 1, while
                                            // the loop index starts at 0. The bytes are sent as
                                            // they are, so a character split between frames
                                            // arrives whole.
                                            dw = await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildDatas((ushort)(index + 1), System.Text.Encoding.UTF8.GetBytes(jsondata).Concat(SendMessage).ToArray()), TimeSpan.FromSeconds(1), 3);
                                            orderResult = OrderResult.parseOrderResult(dw);

                                            // Each frame waits for its own reply. ERR ends the
                                            // loop, a reply that is neither OK nor ERR lets the
                                            // next frame go, and the header with the text is
                                            // logged only once the last frame is acknowledged.
                                            if (orderResult.Type == OrderResultType.OK)
                                            {
                                                if (index == Fm_sum - 1)
                                                {

                                                    string log = jsondata + sendOrder;
                                                    logger.Information(log, "DefaultInformation");

                                                }
                                            }
                                            else if (orderResult.Type == OrderResultType.ERR)
                                            {
                                                string log = "ERR:指令发送失败";
                                                OnStatus("", log);
                                                logger.Information(log, "DefaultInformation");
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A reply to the start frame that is neither OK nor ERR
                                        // produces no message.
                                        if (orderResult.Type == OrderResultType.ERR)
                                        {
                                            string log = "ERR:指令发送失败";
                                            OnStatus("", log);
                                            logger.Information(log, "DefaultInformation");
                                        }
                                    }
                                }
                                // The stop frame follows both the single-frame send and the split
                                // send, whatever their outcome, but only when the handshake
                                // succeeded.
                                dw = await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildDatasStop(), TimeSpan.FromSeconds(1), 3);
                            }
                            else
                            {
                                // Only an ERR reply to the handshake is reported; any other non-OK
                                // type ends without a message.
                                if (orderResult.Type == OrderResultType.ERR)
                                {
                                    logger.Information("上下位机连接失败！", "DefaultInformation");
                                    OnStatus("", "上下位机连接失败！");
                                    NetCommFlag = false;
                                }
                            }
                            // Reached on every path after the flag was set, so the next call can
                            // start a new exchange.
                            NetCommFlag = false;
                        }
                        else
                        {
                            // Over serial nothing is sent from here. If lisSendOrder still holds
                            // orders the call is ignored; otherwise the queue is reset and a
                            // connect order is queued.
                            if (this.btn_OpenSP.Text == "关闭")
                            {
                                //添加任务
                                if (this.lisSendOrder.Count > 0)
                                {
                                    return;
                                }

                                // The timer is stopped, the frame size is set back to 1024 and the
                                // frame count to 0, so the timer-driven sender starts from the
                                // beginning.
                                lisSendOrder.Clear();
                                this.timer_SPSend.Enabled = false;
                                this.talkLength = 1024;
                                FmSum = 0;
                                // The queued order holds only the connect frame, typed Cmd; the
                                // command text itself is not stored in it.
                                this.lisSendOrder.Add(new Orders.orderObject(BuildOrders.ToBuildConnect(talkLength), 3, Orders.orderStatus.osUnExcuted, Orders.orderType.Cmd));
                                // Calling the tick handler directly runs the first order without
                                // waiting for the timer, which was just disabled.
                                timer_SPSend_Tick(null, null);
                            }
                            else
                            {
                                MessageBox.Show("请先建立通讯！");
                            }
                        }
                    }
                }




            }
            catch (TaskCanceledException ex)
            {
                // A TaskCanceledException from SendWaitRecv is shown as a network timeout; both
                // catch blocks clear NetCommFlag so the UDP branch is not left blocked.
                logger.Error("btn_Send_Click:", ex, "DefaultError");
                NetCommFlag = false;

                OnStatus("", "网络通讯超时！");
            }
            catch (Exception ex)
            {
                // Other exceptions are only logged and show no status message.
                logger.Error("btn_Send_Click:", ex, "DefaultError");
                NetCommFlag = false;
            }
        }

        /// <summary>
        /// Sends a file the user picks as a "fwd" transfer. Over UDP it uses the same handshake,
        /// fit test, numbered frames and stop frame as the command path; over serial it queues a
        /// DownFwToDev connect order for the timer.
        /// </summary>
        private async void OpenDownFwToDev()
        {
            try
            {
                if (btnListen.Text == "断开")
                {
                    // The same guard as the command path, checked before the file dialog opens.
                    if (NetCommFlag)
                        return;

                    #region 同UDP功能端口的功能的下载固件

                    OpenFileDialog fileDialog = new OpenFileDialog()
                    {
                        Multiselect = false,
                        Title = "请选择文件夹",
                        Filter = "所有文件(*.*)|*.*"
                    };
                    // Both fields are cleared first, so they stay empty if the dialog is
                    // cancelled.
                    this.fwPath = "";
                    this.fwName = "";

                    if (fileDialog.ShowDialog() == DialogResult.OK)
                    {
                        this.fwPath = fileDialog.FileName;
                        this.fwName = System.IO.Path.GetFileName(fileDialog.FileName);
                    }

                    else
                    {
                        // Cancelling returns before NetCommFlag is set, so there is no flag to
                        // clear.
                        return;
                    }
                    #endregion

                    NetCommFlag = true;

                    var dw = await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildConnect(talkLength), TimeSpan.FromSeconds(1), 3);
                    var orderResult = OrderResult.parseOrderResult(dw);
                    if (orderResult.Type == OrderResultType.OK)
                    {

                        logger.Information("下载固件到设备：上下位机连接成功！正在下载固件到设备，请稍等...", "DefaultInformation");
                        OnStatus("", "下载固件到设备：上下位机连接成功！正在下载固件到设备，请稍等...");

                        // As in the command path, the handshake reply sets the frame size for this
                        // transfer.
                        talkLength = orderResult.DataLength;
                        // The file is sent as its raw bytes, so Len in the header is its size.
                        using (FileStream fs = File.OpenRead(this.fwPath))
                        {
                            // The whole file is read into memory, and the cast to int means its
                            // length has to fit in an int.
                            byte[] sendLst = new BinaryReader(fs).ReadBytes((int)fs.Length);
                            // File carries only the name without its folder, taken from fwName.
                            FwdProto fwd = new FwdProto() { Fun = "fwd", Len = sendLst.Length, File = fwName };

                            // Unlike the command path, the header is encoded to bytes here, so the
                            // fit test and dataLen use its byte length.
                            byte[] jsondata = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(fwd) + "\0");

                            if (talkLength >= (jsondata.Length + sendLst.Length))
                            {
                                // One buffer holds the header bytes followed by the file bytes;
                                // this ToBuildSingleData overload is not given talkLength.
                                byte[] newLst = new byte[jsondata.Length + sendLst.Length];

                                Array.Copy(jsondata, 0, newLst, 0, jsondata.Length);
                                Array.Copy(sendLst, 0, newLst, jsondata.Length, sendLst.Length);

                                dw = await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildSingleData(newLst), TimeSpan.FromSeconds(1), 3);
                                orderResult = OrderResult.parseOrderResult(dw);

                                if (orderResult.Type == OrderResultType.OK)
                                {
                                    string log = fwName + "下载到设备成功";
                                    logger.Information(log, "DefaultInformation");
                                    OnStatus("", log);

                                }
                                else if (orderResult.Type == OrderResultType.ERR)
                                {
                                    OnStatus("", "下载固件到设备到设备失败");
                                    logger.Information("下载固件到设备失败", "DefaultInformation");

                                }

                            }
                            else
                            {

                                ushort dataLen = (ushort)(this.talkLength - jsondata.Length);
                                // The same count as for commands: total bytes divided by the
                                // payload per frame, rounded up.
                                ushort Fm_sum = (ushort)((sendLst.Length + dataLen - 1) / dataLen);
                                FmSum = Fm_sum;

                                // The start frame announces the frame count, and chunks are sent
                                // only if its reply is OK.
                                dw = await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildDatasStart(Fm_sum), TimeSpan.FromSeconds(1), 3);
                                orderResult = OrderResult.parseOrderResult(dw);

                                if (orderResult.Type == OrderResultType.OK)
                                {

                                    for (int index = 0; index < Fm_sum; index++)
                                    {
                                        byte[] SendMessage;
                                        if (index == Fm_sum - 1)
                                        {
                                            SendMessage = sendLst.AsSpan().Slice(index * dataLen).ToArray();
                                        }
                                        else
                                        {
                                            SendMessage = sendLst.AsSpan().Slice(index * dataLen, dataLen).ToArray();

                                        }

                                        // Each chunk is copied into a fresh buffer after the
                                        // header bytes, so every numbered frame carries the header
                                        // plus at most dataLen file bytes.
                                        byte[] newLst = new byte[jsondata.Length + SendMessage.Length];

                                        Array.Copy(jsondata, 0, newLst, 0, jsondata.Length);
                                        Array.Copy(SendMessage, 0, newLst, jsondata.Length, SendMessage.Length);

                                        // Frame numbers start at 1 while the loop index starts at
                                        // 0.
                                        dw = await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildDatas((ushort)(index + 1), newLst), TimeSpan.FromSeconds(1), 3);
                                        orderResult = OrderResult.parseOrderResult(dw);

                                        if (orderResult.Type == OrderResultType.OK)
                                        {
                                            // Success is reported only after the last frame is
                                            // acknowledged; an ERR reply on any frame ends the
                                            // loop.
                                            if (index == Fm_sum - 1)
                                            {

                                                string msg = fwName + "下载到设备成功";
                                                logger.Information(msg, "DefaultInformation");
                                                OnStatus("", msg);
                                            }
                                        }
                                        else if (orderResult.Type == OrderResultType.ERR)
                                        {
                                            OnStatus("", "下载固件到设备到设备失败");
                                            logger.Information("下载固件到设备到设备失败", "DefaultInformation");
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    // A reply to the start frame that is neither OK nor ERR gives
                                    // no message, and the stop frame is still sent.
                                    if (orderResult.Type == OrderResultType.ERR)
                                    {
                                        OnStatus("", "下载固件到设备失败");
                                    }
                                }
                            }

                        }

                        // Sent after the file stream is closed, on every path past a successful
                        // handshake, including after an ERR reply.
                        dw = await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildDatasStop(), TimeSpan.FromSeconds(1), 3);
                    }
                    else
                    {
                        if (orderResult.Type == OrderResultType.ERR)
                        {
                            logger.Information("上下位机连接失败！", "DefaultInformation");
                            OnStatus("", "上下位机连接失败");
                            NetCommFlag = false;
                        }
                    }
                    // Cleared on every path after the flag was set, so another transfer or command
                    // can start.
                    NetCommFlag = false;
                }
                else
                {
                    if (btn_OpenSP.Text == "关闭")
                    {
                        //添加任务
                        if (this.lisSendOrder.Count > 0)
                        {
                            return;
                        }
                        // The queue, timer, frame size and frame count are reset before the dialog
                        // opens, so a cancelled dialog leaves the timer stopped and talkLength at
                        // 1024.
                        lisSendOrder.Clear();
                        this.timer_SPSend.Enabled = false;
                        this.talkLength = 1024;
                        FmSum = 0;
                        #region 串口 同UDP功能端口的功能的下载固件

                        OpenFileDialog fileDialog = new OpenFileDialog()
                        {
                            Multiselect = false,
                            Title = "请选择文件夹",
                            Filter = "所有文件(*.*)|*.*"
                        };
                        this.fwPath = "";
                        this.fwName = "";

                        if (fileDialog.ShowDialog() == DialogResult.OK)
                        {
                            this.fwPath = fileDialog.FileName;
                            this.fwName = System.IO.Path.GetFileName(fileDialog.FileName);
                        }

                        else
                        {
                            return;
                        }
                        #endregion

                        // The queued order holds only the connect frame, typed DownFwToDev; the
                        // chosen file stays in fwPath and fwName.
                        this.lisSendOrder.Add(new Orders.orderObject(BuildOrders.ToBuildConnect(this.talkLength), 3, Orders.orderStatus.osUnExcuted, Orders.orderType.DownFwToDev));
                        // Calling the tick handler directly runs the first order without waiting
                        // for the stopped timer.
                        timer_SPSend_Tick(null, null);
                    }
                    else
                    {
                        MessageBox.Show("请先建立通讯！");
                    }
                }
            }
            catch (TaskCanceledException ex)
            {
                // A timeout is reported the same way as in the command path, and NetCommFlag is
                // cleared.
                logger.Error("toolStrip_DownFw_Click:", ex, "DefaultError");
                NetCommFlag = false;
                OnStatus("", "网络通讯超时！");
            }
            catch (Exception ex)
            {
                // Other exceptions are only logged, with NetCommFlag cleared.
                logger.Error("toolStrip_DownFw_Click:", ex, "DefaultError");
                NetCommFlag = false;
            }
        }
    }
}
