/*
 * Sends data to a connected device from the main form and routes the form's logging. Five small
 * helpers switch timer_Timeout on or off around serial frame exchanges and log each change.
 * UILogger writes every message to the file logger, and its coloured variants also raise
 * OnTracing. The two click handlers download either the tree-view parameters or the checked Python
 * files. Over UDP they do the whole exchange inline: a connect handshake that fixes the frame
 * size, then one frame or a start frame plus numbered data frames per item, then a stop frame.
 * Over serial they only queue a connect order and start the send timer.
 */
using CustomControl.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common.Util;
using Common.Events;
using Common.Models;
using Common.Abstracts;
using Common.Abstracts.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UPyTool.Models;
using UPyTool.Orders;

namespace UPyTool
{
    public partial class frmMain : UIForm
    {
        /// <summary>
        /// Static, so every frmMain instance shares this one list; it starts empty.
        /// </summary>
        public static List<DiscoveredDevice> SearchedDevices = new List<DiscoveredDevice>();
        /// <summary>
        /// Arms timer_Timeout while the serial side waits for parameters to come back, and logs
        /// that it did.
        /// </summary>
        private void StartTimeoutWaitingParams()
        {
            this.timer_Timeout.Enabled = true;
            this.logger.Information("串口通讯等待参数返回开启timer", "DefaultInformation");
        }
        /// <summary>
        /// Disarms timer_Timeout once a single-frame reply has arrived over serial.
        /// </summary>
        private void StopTimeoutSingleFrame()
        {
            this.timer_Timeout.Enabled = false;
            this.logger.Information("串口收到单帧数据关闭timer", "DefaultInformation");
        }
        /// <summary>
        /// Disarms timer_Timeout once multi-frame data has arrived over serial.
        /// </summary>
        private void StopTimeoutMultiFrame()
        {
            this.timer_Timeout.Enabled = false;
            this.logger.Information("串口收到多帧数据关闭timer", "DefaultInformation");
        }
        /// <summary>
        /// Arms timer_Timeout after a multi-frame acknowledgement has been sent over serial.
        /// </summary>
        private void StartTimeoutMultiFrameAck()
        {
            this.timer_Timeout.Enabled = true;
            this.logger.Information("串口多帧发送确认帧开启timer", "DefaultInformation");
        }
        /// <summary>
        /// Arms timer_Timeout after a single-frame acknowledgement has been sent over serial.
        /// </summary>
        private void StartTimeoutSingleFrameAck()
        {
            this.timer_Timeout.Enabled = true;
            this.logger.Information("串口单帧发送确认帧开启timer", "DefaultInformation");
        }
        /// <summary>
        /// Adapts the form to IUILogger. Every method writes to the wrapped ISimpleLogger. Only the
        /// coloured methods and TX also push a LogEventArgs through the form's OnTracing. The
        /// length argument is used only by those builders.
        /// </summary>
        private class UILogger : IUILogger
        {
            private readonly frmMain mainForm;
            private readonly ISimpleLogger logger;
            public UILogger(frmMain mainForm, ISimpleLogger logger)
            {
                this.mainForm = mainForm;
                this.logger = logger;
            }

            /// <summary>
            /// Goes to the file log only; nothing reaches the form's trace view.
            /// </summary>
            public void Tx(string content, int length)
            {
                this.logger.Information(content, "DefaultInformation");
            }
            public void Rx(string content, int length)
            {
                this.logger.Information(content, "DefaultInformation");
            }
            /// <summary>
            /// Logs under the DefaultError category; hexContent is accepted but not used.
            /// </summary>
            public void Error(string content, Exception exception, string hexContent = null)
            {
                this.logger.Error(content, exception, "DefaultError");
            }
            public void Other(string content, int length)
            {
                this.logger.Information(content, "DefaultInformation");
            }
            public void Log(string content, int length)
            {
                this.logger.Information(content, "DefaultInformation");
            }
            /// <summary>
            /// Logs first, then raises OnTracing with a red entry. The other coloured methods below
            /// follow the same two steps with their own builder.
            /// </summary>
            public void RedLog(string content, int length)
            {
                this.logger.Information(content, "DefaultInformation");

                this.mainForm.OnTracing(LogEventArgs.BuildRedLog(content, length));
            }
            public void YellowLog(string content, int length)
            {
                this.logger.Information(content, "DefaultInformation");

                this.mainForm.OnTracing(LogEventArgs.BuildYellowLog(content, length));
            }
            public void PurpleLog(string content, int length)
            {
                this.logger.Information(content, "DefaultInformation");

                this.mainForm.OnTracing(LogEventArgs.BuildPurpleLog(content, length));
            }
            public void DarkGreenLog(string content, int length)
            {
                this.logger.Information(content, "DefaultInformation");

                this.mainForm.OnTracing(LogEventArgs.BuildDarkGreenLog(content, length));
            }
            public void OtherLog(string content, int length)
            {
                this.logger.Information(content, "DefaultInformation");

                this.mainForm.OnTracing(LogEventArgs.BuildOtherLog(content, length));
            }
            /// <summary>
            /// Unlike Tx above, this one also sends the text to the trace view through OnTracing.
            /// </summary>
            public void TX(string content, int length)
            {
                this.logger.Information(content, "DefaultInformation");

                this.mainForm.OnTracing(LogEventArgs.BuildTX(content, length));
            }
        }
        #region 功能按键
        /// <summary>
        /// 下载到设备：将树状图中的参数下载到设备上
        /// </summary>
        private async void toolStripBtn_DownloadToDev_Click(object sender, EventArgs e)
        {
            // Both catch blocks clear NetCommFlag, so a timeout or other failure does not leave
            // later downloads blocked.
            try
            {
                // Nothing is sent when the tree holds no parameter entries.
                if (lisTreeView.Count == 0)
                {
                    MessageBox.Show("请将参数读取到树状图中！");
                    this.logger.Warning("请将参数读取到树状图中！");
                }
                else
                {
                    // With OK/Cancel buttons, any result other than Cancel carries on to the
                    // download.
                    DialogResult diaRet = MessageBox.Show("是否确认将树状图数据下载到设备?", "UPyTool", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                    if (diaRet == DialogResult.Cancel) return;

                    //1.将树状图参数下载到设备
                    if (btnListen.Text == "断开")
                    {
                        // NetCommFlag guards against a second UDP exchange while one is in
                        // progress; a repeat click returns without any message.
                        if (NetCommFlag) return;
                        NetCommFlag = true;
                        var order = BuildOrders.ToBuildConnect(talkLength);
                        // The connect handshake and the per-frame sends after it allow 1 second per
                        // try.
                        byte[] buffer = await udpSocketDeviceManager.SendWaitRecv(order, TimeSpan.FromSeconds(1d), retryCount: 3);
                        // An OK reply also carries DataLength. That value replaces talkLength and
                        // sets the maximum frame size for all packing below.
                        OrderResult ret = OrderResult.parseOrderResult(buffer);
                        if (ret.Type == OrderResultType.OK)
                        {
                            logger.Information("上下位机连接成功！");
                            OnStatus("", "上下位机连接成功！");
                            talkLength = ret.DataLength;
                            foreach (KeyValuePair<string, JObject> kv in lisTreeView)
                            {
                                // Each tree entry is sent as its JSON text in UTF-8. The entry's
                                // key becomes the target file name in the header.
                                byte[] infoBuffer = Encoding.UTF8.GetBytes(kv.Value.ToString());
                                Models.InlayerProtocol.SpdProto infoProto = new Models.InlayerProtocol.SpdProto
                                {
                                    Fun = "spd",
                                    Len = infoBuffer.Length,
                                    File = kv.Key
                                };
                                // The header is serialized JSON ending in a NUL byte, which
                                // separates it from the raw content that follows in the same
                                // frame. Len holds the full content length, even when the content
                                // is later split.
                                byte[] infoProtoBuffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(infoProto) + "\0");
                                // Header plus content fit within talkLength, so a single data
                                // frame is enough. For example, a 60-byte header and 300 bytes of
                                // content with talkLength 1024 go in one frame.
                                if (talkLength >= (infoProtoBuffer.Length + infoBuffer.Length))
                                {//协议和文件内容打包到一帧中
                                    byte[] packbuff = new byte[infoProtoBuffer.Length + infoBuffer.Length];
                                    Array.Copy(infoProtoBuffer, 0, packbuff, 0, infoProtoBuffer.Length);
                                    Array.Copy(infoBuffer, 0, packbuff, infoProtoBuffer.Length, infoBuffer.Length);
                                    order = BuildOrders.ToBuildSingleData(packbuff);
                                    buffer = await udpSocketDeviceManager.SendWaitRecv(order, TimeSpan.FromSeconds(1d), retryCount: 3);
                                    OrderResult singleRet = OrderResult.parseOrderResult(buffer);
                                    if (singleRet.Type == OrderResultType.OK)
                                    {
                                        OnStatus("", "向设备同步参数成功");
                                    }
                                    else if (singleRet.Type == OrderResultType.ERR)
                                    {
                                        OnStatus("", "向设备同步参数失败");
                                        // An ERR reply here leaves the foreach, so later entries
                                        // are skipped. The stop frame is still sent afterwards. A
                                        // reply that is neither OK nor ERR moves on to the next
                                        // entry without a status.
                                        break;
                                    }
                                }
                                else
                                {//协议和文件内容分开打包
                                    // nlen is the content room left in each frame, because every
                                    // frame repeats the full header.
                                    ushort nlen = (ushort)(talkLength - infoProtoBuffer.Length);
                                    // Frame count is the payload length divided by the room left
                                    // after the header, rounded up. For example, with talkLength
                                    // 1024 and a 100-byte header, nlen is 924, and a 2000-byte
                                    // parameter file gives 3 frames.
                                    ushort fmSum = (ushort)((infoBuffer.Length + nlen - 1) / nlen);
                                    // Stored in the form-level FmSum, which the serial path resets
                                    // to 0.
                                    FmSum = fmSum;

                                    // The start frame tells the device how many numbered data
                                    // frames to expect before any content is sent.
                                    order = BuildOrders.ToBuildDatasStart(FmSum);
                                    buffer = await udpSocketDeviceManager.SendWaitRecv(order, TimeSpan.FromSeconds(1d), retryCount: 3);
                                    OrderResult start = OrderResult.parseOrderResult(buffer);
                                    if (start.Type == OrderResultType.OK)
                                    {
                                        for (int i = 0; i < FmSum; i++)
                                        {
                                            byte[] data;
                                            // The last frame takes whatever remains, so only it
                                            // can be shorter than nlen. Earlier frames take
                                            // exactly nlen bytes from offset i * nlen.
                                            if (i == FmSum - 1) data = infoBuffer.AsSpan().Slice(i * nlen).ToArray();
                                            else data = infoBuffer.AsSpan().Slice(i * nlen, nlen).ToArray();
                                            byte[] packbuff = new byte[infoProtoBuffer.Length + data.Length];
                                            Array.Copy(infoProtoBuffer, 0, packbuff, 0, infoProtoBuffer.Length);
                                            Array.Copy(data, 0, packbuff, infoProtoBuffer.Length, data.Length);
                                            // Frame numbers sent to the device start at 1, not at
                                            // the loop's 0.
                                            order = BuildOrders.ToBuildDatas((ushort)(i + 1), packbuff);
                                            buffer = await udpSocketDeviceManager.SendWaitRecv(order, TimeSpan.FromSeconds(1d), retryCount: 3);
                                            OrderResult datas = OrderResult.parseOrderResult(buffer);
                                            if (datas.Type == OrderResultType.OK)
                                            {
                                                // Success is reported only when the final frame is
                                                // acknowledged.
                                                if (i == FmSum - 1)
                                                {
                                                    OnStatus("", "向设备同步参数成功");
                                                }
                                            }
                                            else if (datas.Type == OrderResultType.ERR)
                                            {
                                                OnStatus("", "向设备同步参数失败");
                                                // This break leaves only the frame loop, so the
                                                // foreach carries on with the next tree entry.
                                                break;
                                            }
                                        }
                                    }
                                    else if (start.Type == OrderResultType.ERR)
                                    {
                                        // When the start frame is refused, none of this entry's
                                        // data is sent and the loop moves on to the next entry.
                                        OnStatus("", "向设备同步参数失败");
                                    }
                                }
                                infoBuffer = null;
                                infoProtoBuffer = null;
                            }

                            // The stop frame ends the session after all entries, whatever their
                            // outcome. Its reply is awaited but not inspected.
                            order = BuildOrders.ToBuildDatasStop();
                            await udpSocketDeviceManager.SendWaitRecv(order, TimeSpan.FromSeconds(1d), retryCount: 3);
                        }
                        else if (ret.Type == OrderResultType.ERR)
                        {
                            // A refused handshake sends no data. A reply that is neither OK nor
                            // ERR also sends nothing and gives no status.
                            logger.Information("下载到设备：上下位机连接失败！");
                            OnStatus("", "下载到设备：上下位机连接失败");
                            NetCommFlag = false;
                        }
                        NetCommFlag = false;
                    }
                    else
                    {
                        // The serial path runs only while the serial-port button shows its close
                        // caption, which means the port is open.
                        if (btn_OpenSP.Text == "关闭")
                        {
                            //提示：处理串口请求过快的问题
                            if (lisSendOrder.Count <= 0)
                            {
                                // A new download starts only when no serial order is pending. It
                                // clears the queue, stops the send timer and resets talkLength to
                                // 1024 and FmSum to 0 before queueing the connect frame.
                                lisSendOrder.Clear();
                                timer_SPSend.Enabled = false;
                                talkLength = 1024;
                                FmSum = 0;
                                //1. 添加连接帧
                                lisSendOrder.Add(new orderObject(BuildOrders.ToBuildConnect(talkLength), 3, orderStatus.osUnExcuted, orderType.SetDevParams));
                                // Calls the tick handler directly so the connect frame goes out at
                                // once, without waiting for the timer.
                                timer_SPSend_Tick(null, null);
                            }
                        }
                        else
                        {
                            MessageBox.Show("请先建立通讯！");
                        }
                    }
                }
            }
            catch (TaskCanceledException exc)
            {
                // A TaskCanceledException from the awaited exchange is reported to the user as a
                // network timeout.
                this.logger.Error("toolStripBtn_ParamDowload_Click:", exc);
                NetCommFlag = false;
                OnStatus("", "网络通讯超时！");
            }
            catch (Exception exc)
            {
                this.logger.Error("toolStripBtn_ParamDowload_Click:", exc);
                NetCommFlag = false;
            }
        }
        /// <summary>
        /// 调试下载：py文件调试中选择文件进行下载到设备
        /// </summary>
        private async void toolStripBtn_DebugDownload_Click(object sender, EventArgs e)
        {
            try
            {
                // The list is rebuilt on every click by checkedTvPyFileName walking
                // treeView_PyFlie's nodes, so earlier selections do not carry over.
                lisStrCheckedPyName = new List<string>();
                checkedTvPyFileName(this.treeView_PyFlie.Nodes);
                if (lisStrCheckedPyName.Count == 0)
                {
                    MessageBox.Show("请选择需要下载的文件");
                    return;
                }

                if (btnListen.Text == "断开")
                {
                    // Same re-entry guard as the parameter download; both handlers share
                    // NetCommFlag, so only one UDP download runs at a time.
                    if (NetCommFlag) return;
                    NetCommFlag = true;
                    var order = BuildOrders.ToBuildConnect(talkLength);
                    byte[] buffer = await udpSocketDeviceManager.SendWaitRecv(order, TimeSpan.FromSeconds(1d), retryCount: 3);
                    OrderResult ret = OrderResult.parseOrderResult(buffer);
                    if (ret.Type == OrderResultType.OK)
                    {
                        logger.Information("上下位机连接成功！");
                        OnStatus("", "上下位机连接成功");
                        // The device-reported DataLength replaces talkLength for every frame of
                        // this session.
                        talkLength = ret.DataLength;
                        //需要下载到设备的文件逐个打包发送
                        if (Directory.Exists(pyFilePath))
                        {
                            List<PyFileInfo> pApp = new List<PyFileInfo>();
                            pApp = publicFun.GetAllSubFiles(pyFilePath, pApp);
                            foreach (PyFileInfo file in pApp)
                            {
                                // Files are matched on FileName only, not the full path. Every
                                // file under pyFilePath with a checked name is sent, even if
                                // several share that name in different subfolders.
                                if (lisStrCheckedPyName.Exists(tx => tx == file.FileName))
                                {//需要下载到设备的文件
                                    using (StreamReader sr = File.OpenText(file.FileFullName))
                                    {
                                        // The whole script is read as text and re-encoded as
                                        // UTF-8, so the byte count in Len is the UTF-8 size.
                                        string fileCont = sr.ReadToEnd();
                                        byte[] infoBuffer = Encoding.UTF8.GetBytes(fileCont);
                                        Models.InlayerProtocol.PydProto infoProto = new Models.InlayerProtocol.PydProto
                                        {
                                            Fun = "pyd",
                                            Len = infoBuffer.Length,
                                            File = this.tstb_BoardPath.Text + file.FileName
                                        };
                                        byte[] infoProtoBuffer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(infoProto) + "\0");
                                        if (talkLength >= (infoProtoBuffer.Length + infoBuffer.Length))
                                        {//协议和文件内容打包到一帧中
                                            byte[] packbuff = new byte[infoProtoBuffer.Length + infoBuffer.Length];
                                            Array.Copy(infoProtoBuffer, 0, packbuff, 0, infoProtoBuffer.Length);
                                            Array.Copy(infoBuffer, 0, packbuff, infoProtoBuffer.Length, infoBuffer.Length);
                                            order = BuildOrders.ToBuildSingleData(packbuff);
                                            buffer = await udpSocketDeviceManager.SendWaitRecv(order, TimeSpan.FromSeconds(1d), retryCount: 3);
                                            OrderResult singleRet = OrderResult.parseOrderResult(buffer);
                                            if (singleRet.Type == OrderResultType.OK)
                                            {
                                                string msg = file.FileName + "下载到设备成功";
                                                logger.Information(msg);
                                                OnStatus("", msg);
                                                // Goes on to the next file; the using block still
                                                // disposes the reader.
                                                continue;
                                            }
                                            else if (singleRet.Type == OrderResultType.ERR)
                                            {
                                                OnStatus("", $"下载选中文件{file.FileName}到设备失败");
                                                logger.Information($"下载选中文件{file.FileName}到设备失败");
                                                // An ERR reply stops the whole file loop, so the
                                                // remaining checked files are not sent. The stop
                                                // frame below is still sent.
                                                break;
                                            }
                                        }
                                        else
                                        {//协议和文件内容分开打包
                                            // As in the parameter download, each frame repeats the
                                            // header, so only nlen bytes of script fit per frame.
                                            ushort nlen = (ushort)(talkLength - infoProtoBuffer.Length);
                                            // Split the same way as the parameter download. For
                                            // example, a 5000-byte script with a 124-byte header
                                            // and talkLength 1024 has nlen 900 and 6 frames, the
                                            // last one carrying 500 bytes.
                                            ushort fmSum = (ushort)((infoBuffer.Length + nlen - 1) / nlen);
                                            FmSum = fmSum;
                                            // The start frame announces the frame count before any
                                            // script bytes are sent.
                                            order = BuildOrders.ToBuildDatasStart(FmSum);
                                            buffer = await udpSocketDeviceManager.SendWaitRecv(order, TimeSpan.FromSeconds(1d), retryCount: 3);
                                            OrderResult start = OrderResult.parseOrderResult(buffer);
                                            if (start.Type == OrderResultType.OK)
                                            {
                                                for (int i = 0; i < FmSum; i++)
                                                {
                                                    byte[] data;
                                                    // The last frame takes the remainder; earlier frames
                                                    // carry exactly nlen bytes.
                                                    if (i == FmSum - 1) data = infoBuffer.AsSpan().Slice(i * nlen).ToArray();
                                                    else data = infoBuffer.AsSpan().Slice(i * nlen, nlen).ToArray();
                                                    byte[] packbuff = new byte[infoProtoBuffer.Length + data.Length];
                                                    Array.Copy(infoProtoBuffer, 0, packbuff, 0, infoProtoBuffer.Length);
                                                    Array.Copy(data, 0, packbuff, infoProtoBuffer.Length, data.Length);
                                                    // Frames are numbered from 1 for the device.
                                                    order = BuildOrders.ToBuildDatas((ushort)(i + 1), packbuff);
                                                    buffer = await udpSocketDeviceManager.SendWaitRecv(order, TimeSpan.FromSeconds(1d), retryCount: 3);
                                                    OrderResult datas = OrderResult.parseOrderResult(buffer);
                                                    if (datas.Type == OrderResultType.OK)
                                                    {
                                                        if (i == FmSum - 1)
                                                        {
                                                            var msg = file.FileName + "下载到设备成功";
                                                            OnStatus("", msg);
                                                        }
                                                    }
                                                    else if (datas.Type == OrderResultType.ERR)
                                                    {
                                                        OnStatus("", $"下载选中文件{file.FileName}到设备失败");
                                                        logger.Information($"下载选中文件{file.FileName}到设备失败");
                                                        // Leaves only this file's frame loop; the next
                                                        // checked file is still attempted.
                                                        break;
                                                    }
                                                }
                                            }
                                            else if (start.Type == OrderResultType.ERR)
                                            {
                                                // A refused start frame skips only this file; the
                                                // loop continues with the next one.
                                                OnStatus("", "下载到设备：向设备下载文件失败");
                                            }
                                        }
                                        infoBuffer = null;
                                        infoProtoBuffer = null;
                                    }
                                }
                            }
                            // Sent once after all files, but only inside the branch where
                            // pyFilePath exists.
                            order = BuildOrders.ToBuildDatasStop();//下载文件到设备结束
                            await udpSocketDeviceManager.SendWaitRecv(order, TimeSpan.FromSeconds(1d), retryCount: 3);
                        }
                    }
                    else if (ret.Type == OrderResultType.ERR)
                    {
                        // A refused handshake sends nothing and the flag is cleared. The same
                        // clearing follows for any other reply type.
                        logger.Information("下载选中文件到设备：上下位机连接失败！");
                        OnStatus("", "下载选中文件到设备：上下位机连接失败");
                        NetCommFlag = false;
                    }
                    NetCommFlag = false;
                }
                else
                {
                    if (btn_OpenSP.Text == "关闭")
                    {
                        //提示：处理串口请求过快的问题
                        if (lisSendOrder.Count <= 0)
                        {
                            // As in the parameter download, the serial path only resets the queue
                            // and frame state, queues a connect frame, and fires the send tick
                            // once.
                            lisSendOrder.Clear();
                            timer_SPSend.Enabled = false;
                            talkLength = 1024;
                            FmSum = 0;
                            //1. 添加连接帧
                            lisSendOrder.Add(new orderObject(BuildOrders.ToBuildConnect(talkLength), 3, orderStatus.osUnExcuted, orderType.DowmPyToDev));
                            timer_SPSend_Tick(null, null);
                        }
                    }
                    else
                    {
                        MessageBox.Show("请先建立通讯！");
                    }
                }
            }
            catch (TaskCanceledException exc)
            {
                // Cancellation of the awaited exchange is shown as a network timeout; the flag is
                // cleared in both catch blocks.
                this.logger.Error("toolStripBtn_DebugDownload_Click:", exc);
                NetCommFlag = false;
                OnStatus("", "网络通讯超时！");
            }
            catch (Exception exc)
            {
                this.logger.Error("toolStripBtn_DebugDownload_Click:", exc);
                NetCommFlag = false;
            }
        }
        #endregion
    }
}
