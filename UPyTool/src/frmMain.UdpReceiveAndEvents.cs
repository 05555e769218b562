using Common.Communication.Net;
using Common.Communication.SP;
using Common.Events;
using Common.Util;
using CustomControl.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using UPyTool.Models;
using UPyTool.Models.InlayerProtocol;
using UPyTool.Orders;

namespace UPyTool
{
    public partial class frmMain : UIForm
    {
        /// <summary>
        /// Handles every UDP frame from the device. Cmd "36" carries parameter-file chunks ("rpda")
        /// and log text ("log"), "37" is the reply for setting parameters, and "38" is a
        /// multi-frame parameter read. Every branch ends by sending order.returnOrders back, so the
        /// device gets an acknowledgement for each frame it sends.
        /// </summary>
        private void Connector_OnReceived(object sender, UdpRecvEventArgs e)
        {
            OrderResult order = OrderResult.parseOrderResult(e.Recv);
            // Any "36" frame that is neither rpda nor log still gets acknowledged, so the device
            // is never left waiting on an unknown payload.
            if (order.Cmd == "36")
            {
                if (order.JsonData.Contains("rpda"))
                {
                    var info = InnerProtolResult<RpdaProto>.ParseInnerData(order.JsonData);
                    // A File value of "done" marks the end of the transfer. Only at that point are
                    // the gathered files turned into tree nodes and the transfer state reset.
                    if (info.GetT.File == "done")
                    {
                        OnStatus("", "获取设备参数完成");
                        getDeviceParamsFlag = false;
                        // The tree belongs to the UI thread, so it is filled there.
                        this.Invoke((Action)(() =>
                        {
                            foreach (var item in diDevParamsJson)
                            {
                                // One root node per file. Slashes are taken out of the key, so "/a/b"
                                // shows as "ab".
                                TreeNode tmpParrentNode = new TreeNode
                                {
                                    Tag = 1,
                                    Text = item.Key.Replace("/", "")
                                };
                                treeView_Params.Nodes.Add(tmpParrentNode);
                                fillTreeNode(tmpParrentNode, item.Value.ToString());
                            }
                        }));
                        // The state is reset only after the tree has been filled from
                        // diDevParamsJson, because Clear on the next line would empty the source
                        // the loop reads from.
                        getDeviceParamsFlag = false;
                        diDevParamsJson.Clear();
                        paramsName = "";
                        sbDevParamsPaJson = new StringBuilder();
                        FmSum = 0;
                        NetCommFlag = false;
                        // The acknowledgement for the "done" frame goes first, then the stop
                        // order. Both sends are not awaited.
                        udpSocketDeviceManager.SendWaitRecv(order.returnOrders, TimeSpan.FromSeconds(1), 1);
                        udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildDatasStop(), TimeSpan.FromSeconds(1), 1);
                    }
                    else
                    {

                        // The timeout timer belongs to the UI thread, so it is changed through
                        // BeginInvoke. It is turned off while the frame is handled and turned back
                        // on after the acknowledgement, so only silence between frames counts as a
                        // timeout.
                        this.BeginInvoke((Action)(() =>
                        {
                            timer_Timeout.Enabled = false;
                            logger.Information("网口收到返回数据关闭timer");
                        }));
                        // Files whose names contain "_format" are parsed straight away into a
                        // JObject. If the data is not a JSON object, the cast throws. Other files
                        // are kept as raw text until "done".
                        if (info.GetT.File.Contains("_format"))
                        {
                            var jtemp = (JObject)JsonConvert.DeserializeObject(info.data);
                            // When a file name arrives twice, the update delegate returns the old
                            // value, so the first copy is kept and later ones are thrown away.
                            keyValuePairsNodeinfo.AddOrUpdate(info.GetT.File, jtemp, (k, v) =>
                            {
                                return v;
                            });
                        }
                        else
                        {
                            diDevParamsJson.AddOrUpdate(info.GetT.File, new StringBuilder(info.data), (k, v) =>
                            {
                                return v;
                            });
                        }
                        udpSocketDeviceManager.SendWaitRecv(order.returnOrders, TimeSpan.FromSeconds(1), 1);
                        this.BeginInvoke((Action)(() =>
                        {
                            timer_Timeout.Enabled = true;
                            logger.Information("确认帧开启timer");
                        }));
                    }
                }
                else if (order.JsonData.Contains("log"))
                {
                    var info = InnerProtolResult<LogProto>.ParseInnerData(order.JsonData);

                    // The whole payload length is passed in, but RecordLog uses it only for pieces
                    // that contain no escape codes.
                    RecordLog(info.data, info.data.Length);
                    logger.Information(info.data);
                    // Every log frame is acknowledged. When the log text contains "debug stop", the
                    // debug session ends, and the stop order follows the acknowledgement.
                    udpSocketDeviceManager.SendWaitRecv(order.returnOrders, TimeSpan.FromSeconds(1), 1);
                    if (info.data.Contains("debug stop"))
                    {
                        OnStatus("", "调试文件完成！");
                        debugFlag = false;
                        NetCommFlag = false;
                        udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildDatasStop(), TimeSpan.FromSeconds(1), 1);
                    }
                }
                else
                {
                    udpSocketDeviceManager.SendWaitRecv(order.returnOrders, TimeSpan.FromSeconds(1), 1);
                }

            }
            #region 设置参数
            else if (order.Cmd == "37")
            {

                // A first return byte of 183 means more frames will follow, and fm_Sum gives the
                // last frame index to expect. Any other value ends network communication.
                if (order.returnOrders[0] == 183)
                {
                    FmSum = order.fm_Sum;
                }
                else
                {
                    NetCommFlag = false;
                }
                udpSocketDeviceManager.SendWaitRecv(order.returnOrders, TimeSpan.FromSeconds(1), 1);

            }
            #endregion
            #region 获取参数
            else if (order.Cmd == "38")
            {
                this.BeginInvoke((Action)(() =>
                {
                    timer_Timeout.Enabled = false;
                    logger.Information("网口收到返回数据关闭timer");
                }));
                // A first return byte of 184 means a parameter fragment. Anything else aborts the
                // read and turns off the timer, but the acknowledgement below is still sent and
                // the timer is turned back on.
                if (order.returnOrders[0] == 184)
                {
                    // Fragments are used only while a transfer is active and only up to the
                    // expected count. Frames with a higher index are dropped, although they are
                    // still acknowledged.
                    if (NetCommFlag && order.fm_Sum <= FmSum)
                    {
                        var info = InnerProtolResult<RpdaProto>.ParseInnerData(order.JsonData);
                        // Fragments with an index below FmSum are appended in the order they
                        // arrive. The one equal to FmSum completes the file. For example, with
                        // FmSum = 3, frames 1 and 2 are buffered and frame 3 triggers the parse or
                        // store.
                        if (order.fm_Sum < FmSum)
                        {
                            paramsName = info.GetT.File;
                            sbDevParamsPaJson.Append(info.data);
                        }
                        else if (order.fm_Sum == FmSum)
                        {
                            sbDevParamsPaJson.Append(info.data);
                            paramsName = info.GetT.File;
                            if (info.GetT.File.Contains("_format"))
                            {
                                var jtemp = (JObject)JsonConvert.DeserializeObject(sbDevParamsPaJson.ToString());
                                keyValuePairsNodeinfo.AddOrUpdate(paramsName, jtemp, (k, v) =>
                                {
                                    return v;
                                });
                            }
                            else
                            {
                                // The StringBuilder itself is stored in the dictionary, not a
                                // copy. This is why a new builder is made just below rather than
                                // calling Clear on the old one.
                                diDevParamsJson.AddOrUpdate(paramsName, sbDevParamsPaJson, (k, v) =>
                                {
                                    return v;
                                });
                            }
                            sbDevParamsPaJson = new StringBuilder();
                            FmSum = 0;
                            paramsName = "";
                        }
                    }
                }
                else
                {
                    NetCommFlag = false;
                    getDeviceParamsFlag = false;
                    this.BeginInvoke((Action)(() => timer_Timeout.Enabled = false));
                }
                udpSocketDeviceManager.SendWaitRecv(order.returnOrders, TimeSpan.FromSeconds(1), 1);
                this.BeginInvoke((Action)(() =>
                {
                    timer_Timeout.Enabled = true;
                    logger.Information("确认帧开启timer");
                }));
            }
            #endregion
        }
        /// <summary>
        /// Walks the tree recursively and adds the text of every checked node whose name contains
        /// ".py". Existing entries in lisStrCheckedPyName are not removed, so repeated calls add
        /// duplicates.
        /// </summary>
        private void checkedTvPyFileName(TreeNodeCollection node)
        {
            foreach (TreeNode childnode in node)
            {
                if (childnode.Checked)
                { //检查当前节点是否选中状态
                    if (childnode.Text.Contains(".py"))
                        lisStrCheckedPyName.Add(childnode.Text);
                }
                checkedTvPyFileName(childnode.Nodes);
            }
        }

        /// <summary>
        /// 网继口btn状态变化
        /// </summary>
        /// <param name="open"></param>
        private void netbtn_color(bool open)
        {
            if (open)
            {
                btnListen.Text = "断开";
                btnListen.FillColor = Color.FromArgb(232, 84, 18);
                btnListen.FillHoverColor = Color.FromArgb(232, 84, 18);
                btnListen.FillPressColor = Color.FromArgb(232, 84, 18);
                btnListen.FillSelectedColor = Color.FromArgb(232, 84, 18);

                btnListen.RectColor = Color.FromArgb(232, 84, 18);
                btnListen.RectHoverColor = Color.FromArgb(232, 84, 18);
                btnListen.RectPressColor = Color.FromArgb(232, 84, 18);
                btnListen.RectSelectedColor = Color.FromArgb(232, 84, 18);

                btnListen.ForeColor = Color.Black;
                btnListen.ForeHoverColor = Color.Black;
                btnListen.ForePressColor = Color.Black;
                btnListen.ForeSelectedColor = Color.Black;
                // The local IP is captured while connecting. The IP selectors are locked so the
                // endpoint cannot change during the session.
                this.currentNetIp = cmb_LocalIP.Text;
                this.cmb_LocalIP.Enabled = false;
                this.txtDeviceIP.Enabled = false;
                OnStatus("网口已经连接:", opeStatusInit);
            }
            else
            {
                btnListen.Text = "连接";
                btnListen.FillColor = Color.FromArgb(49, 66, 108);
                btnListen.FillHoverColor = Color.FromArgb(49, 63, 96);
                btnListen.FillPressColor = Color.FromArgb(102, 113, 137);
                btnListen.FillSelectedColor = Color.FromArgb(102, 113, 137);

                btnListen.RectColor = Color.FromArgb(49, 66, 108);
                btnListen.RectHoverColor = Color.FromArgb(49, 63, 96);
                btnListen.RectPressColor = Color.FromArgb(102, 113, 137);
                btnListen.RectSelectedColor = Color.FromArgb(102, 113, 137);

                btnListen.ForeColor = Color.White;
                btnListen.ForeHoverColor = Color.White;
                btnListen.ForePressColor = Color.White;
                btnListen.ForeSelectedColor = Color.White;
                this.cmb_LocalIP.Enabled = true;
                this.txtDeviceIP.Enabled = true;

                OnStatus(conStatusInit,opeStatusInit);
            }
        }
        /// <summary>
        /// 串口btn状态变化
        /// </summary>
        /// <param name="open"></param>
        private void spbtn_color(bool open)
        {
            if (open)  //打开后的状态
            {
                this.btn_OpenSP.Text = "关闭";
                btn_OpenSP.FillColor = Color.FromArgb(232, 84, 18);
                btn_OpenSP.FillHoverColor = Color.FromArgb(232, 84, 18);
                btn_OpenSP.FillPressColor = Color.FromArgb(232, 84, 18);
                btn_OpenSP.FillSelectedColor = Color.FromArgb(232, 84, 18);

                btn_OpenSP.RectColor = Color.FromArgb(232, 84, 18);
                btn_OpenSP.RectHoverColor = Color.FromArgb(232, 84, 18);
                btn_OpenSP.RectPressColor = Color.FromArgb(232, 84, 18);
                btn_OpenSP.RectSelectedColor = Color.FromArgb(232, 84, 18);

                btn_OpenSP.ForeColor = Color.Black;
                btn_OpenSP.ForeHoverColor = Color.Black;
                btn_OpenSP.ForePressColor = Color.Black;
                btn_OpenSP.ForeSelectedColor = Color.Black;
                this.cmb_SPCOM.Enabled = false;
                this.cmb_BaudRate.Enabled = false;
                this.cmb_Parity.Enabled = false;
                this.cmb_data.Enabled = false;
                this.cmb_Stop.Enabled = false;
                this.cmb_Flow.Enabled = false;
                currentSPCom = cmb_SPCOM.Text;
                OnStatus("串口已打开:", opeStatusInit);
            }
            else
            {
                this.btn_OpenSP.Text = "打开";
                btn_OpenSP.FillColor = Color.FromArgb(49, 66, 108);
                btn_OpenSP.FillHoverColor = Color.FromArgb(49, 63, 96);
                btn_OpenSP.FillPressColor = Color.FromArgb(102, 113, 137);
                btn_OpenSP.FillSelectedColor = Color.FromArgb(102, 113, 137);

                btn_OpenSP.RectColor = Color.FromArgb(49, 66, 108);
                btn_OpenSP.RectHoverColor = Color.FromArgb(49, 63, 96);
                btn_OpenSP.RectPressColor = Color.FromArgb(102, 113, 137);
                btn_OpenSP.RectSelectedColor = Color.FromArgb(102, 113, 137);

                btn_OpenSP.ForeColor = Color.White;
                btn_OpenSP.ForeHoverColor = Color.White;
                btn_OpenSP.ForePressColor = Color.White;
                btn_OpenSP.ForeSelectedColor = Color.White;
                this.cmb_SPCOM.Enabled = true;
                this.cmb_BaudRate.Enabled = true;
                this.cmb_Parity.Enabled = true;
                this.cmb_data.Enabled = true;
                this.cmb_Stop.Enabled = true;
                this.cmb_Flow.Enabled = true;
                OnStatus(conStatusInit,opeStatusInit);
            }
        }
        private void OnTracing(LogEventArgs args)
        {
            this.InvokeSafety(() =>
            {
                if (args.Message == "")
                    return;
                // The message is put on a new line unless it already starts with a line break.
                if (!args.Message.StartsWith("\r\n") && !args.Message.StartsWith("\r") && !args.Message.StartsWith("\n"))
                {
                    log.AppendLine();
                }
                Color clr = Color.Snow;
                // The first append writes out whatever is left in log from the previous call,
                // which is at least the pending newline, and colours it Snow. The append after the
                // switch then adds this message in its own colour.
                this.rchtxt_DebugInfo.ScrollToCaret();
                var pointer = this.rchtxt_DebugInfo.SelectionStart;
                this.rchtxt_DebugInfo.AppendText(log.ToString());
                var length = this.rchtxt_DebugInfo.SelectionStart;
                log.Clear();
                rchtxt_DebugInfo.SelectionStart = pointer;
                rchtxt_DebugInfo.SelectionLength = length - pointer;
                rchtxt_DebugInfo.SelectionColor = clr;
                this.rchtxt_DebugInfo.Select(this.rchtxt_DebugInfo.TextLength, 0);
                this.rchtxt_DebugInfo.ScrollToCaret();
                switch (args.Type)
                {
                    case LogType.Red:
                        clr = Color.FromArgb(255, 95, 95);
                        // Every type except TX counts as received bytes. TX counts as
                        // sent bytes and is the only type that ends with its own newline.
                        receivedBytes += args.Length;
                        log.Append(args.Message);
                        break;
                    case LogType.Yellow:
                        clr = Color.FromArgb(255, 255, 55);
                        receivedBytes += args.Length;
                        log.Append(args.Message);
                        break;
                    case LogType.Purple:
                        clr = Color.FromArgb(255, 54, 182);
                        receivedBytes += args.Length;
                        log.Append(args.Message);
                        break;
                    case LogType.DarkGreen:
                        clr = Color.FromArgb(55, 255, 220);
                        receivedBytes += args.Length;
                        log.Append(args.Message);
                        break;
                    case LogType.TX:
                        sentBytes += args.Length;
                        clr = Color.Snow;
                        log.AppendLine(args.Message);
                        break;
                    default:
                        clr = Color.Snow;
                        receivedBytes += args.Length;
                        log.Append(args.Message);
                        break;
                }
                this.rchtxt_DebugInfo.ScrollToCaret();
                pointer = this.rchtxt_DebugInfo.SelectionStart;
                this.rchtxt_DebugInfo.AppendText(log.ToString());
                length = this.rchtxt_DebugInfo.SelectionStart;
                log.Clear();
                rchtxt_DebugInfo.SelectionStart = pointer;
                rchtxt_DebugInfo.SelectionLength = length - pointer;
                rchtxt_DebugInfo.SelectionColor = clr;
                rchtxt_DebugInfo.SelectionFont = new Font("Tahoma", 10.5f);
                this.rchtxt_DebugInfo.Select(this.rchtxt_DebugInfo.TextLength, 0);
                this.rchtxt_DebugInfo.ScrollToCaret();
            });
        }

        /// <summary>
        /// Breaks device log text into coloured pieces. Records are split on "m\r\n", which is the
        /// end of a reset escape followed by a newline. Inside a record, the text after each ESC
        /// "[" begins with a three-character code such as "31m", and that code picks the colour.
        /// </summary>
        private void RecordLog(string contents, int length)
        {
            var str = contents.Split(new string[] { "m\r\n" }, StringSplitOptions.None);
            foreach (var item in str)
            {
                if (item.Contains("\x1b"))
                {
                    var v = item.Split(new string[] { "\x1b[" }, StringSplitOptions.None);
                    // A record with at least three escape pieces is coloured piece by piece. A
                    // record with fewer keeps its text but loses its colour.
                    if (v.Length >= 3)
                    {
                        foreach (var logItem in v)
                        {
                            // Pieces starting with "0m" are reset codes and are skipped, and so are
                            // pieces shorter than a code, such as the "0" left of a reset whose "m"
                            // ended the record.
                            if (logItem.Length >= 3 && !logItem.StartsWith("0m"))
                            {
                                var tag = logItem.Substring(0, 3).ToLower();
                                // Replace removes the code wherever it appears in the piece, not
                                // only at the start.
                                string tmpContents = logItem.Replace(tag, "").Replace("\x1b", "");
                                tmpContents = tmpContents.Replace("\t", "   ");

                                switch (tag)
                                {
                                    case "31m": uiLogger.RedLog(tmpContents, tmpContents.Length); break;
                                    case "33m": uiLogger.YellowLog(tmpContents, tmpContents.Length); break;
                                    case "35m": uiLogger.PurpleLog(tmpContents, tmpContents.Length); break;
                                    case "36m": uiLogger.DarkGreenLog(tmpContents, tmpContents.Length); break;
                                    default: uiLogger.OtherLog(tmpContents, tmpContents.Length); break;
                                }
                            }
                        }
                    }
                    else
                    {
                        string tmpContent = item.Replace("\x1b", "");
                        uiLogger.OtherLog(tmpContent, tmpContent.Length);
                    }
                }
                else
                {
                    // Text without escape codes is logged with the length of the whole payload,
                    // not the length of this piece.
                    uiLogger.OtherLog(item, length);
                }
            }
        }

        #region 使用窗体事件

        private void tabcontrol_oparation_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (tabcontrol_oparation.SelectedIndex == 1)
            {
                txtSendCmd.Focus();
            }
        }

        private void timer_Timeout_Tick(object sender, EventArgs e)
        {
            this.timer_Timeout.Enabled = false;
            // The timeout only matters during a parameter read. For UDP, NetCommFlag marks the
            // transfer. For the serial port, pending entries in lisSendOrder mark it.
            if (getDeviceParamsFlag == true)
            {
                if (NetCommFlag == true)
                {
                    OnStatus("", "获取设备参数已超时！");
                    logger.Information("网络连接获取设备参数已超时！");
                    getDeviceParamsFlag = false;
                    NetCommFlag = false;
                }
                else
                {
                    if (lisSendOrder.Count > 0)
                    {
                        OnStatus("", "获取设备参数已超时！");
                        logger.Information("串口获取设备参数已超时！");
                        getDeviceParamsFlag = false;
                        lisSendOrder.Clear();
                    }
                }
            }
        }

        #endregion

        private async void btnSearch_Click(object sender, EventArgs e)
        {
            SearchedDevices.Clear();
            var config = configHelper.GetConfigCoreAsync();
            // Replies are collected for 500 ms. The broadcast message is the serialized SearchCmd
            // with "FENRINIX1566" on each side.
            var cs = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
            int searchPort = IPAndPortHelper.GetFirstAvailablePort(5000);
            var searchCmd = new Common.Models.SearchCmd();
            searchCmd.Ver = "1.0";
            searchCmd.SearchMsg = "SEARCH";
            // An empty DevType in the configuration searches for every device type.
            searchCmd.DevType = config.DevType == "" ? "ALL" : config.DevType;
            string strCmd = "FENRINIX1566" + JsonConvert.SerializeObject(searchCmd) + "FENRINIX1566";

            await this.broadcastManager.StartSearch(cs.Token, this.AddSearchedDevice, strCmd, searchPort);
            // The device list is cleared only when at least one device answered. If none did, the
            // entries from the earlier search stay in place.
            if (SearchedDevices != null && SearchedDevices.Count > 0)
            {
                this.txtDeviceIP.Items.Clear();
                foreach (var item in SearchedDevices)
                {
                    this.txtDeviceIP.Items.Add(string.Format("{0},{1},{2}",item.IP,item.MAC,item.DevName));
                }
            }
            if (this.txtDeviceIP.Items.Count > 0)
            {
                // 只选择第一条搜索结果
                this.txtDeviceIP.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Called for each device found. Adding under the lock guards SearchedDevices against the
        /// search and other callbacks running at the same time.
        /// </summary>
        private Task AddSearchedDevice(DiscoveredDevice device)
        {
            return Task.Run(() =>
            {
                lock (this.LocalDevicesLocker)
                {
                    SearchedDevices.Add(device);
                }
            });
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing is confirmed only while a serial send is pending or a network transfer is
            // active.
            if (lisSendOrder.Count > 0 || NetCommFlag == true)
            {
                DialogResult dr = MessageBox.Show("上下位机正在连接通讯，请确认是否关闭？", "UPyTool", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (dr == DialogResult.Cancel)
                    e.Cancel = true;
            }
        }

        private void treeView_PyFlie_AfterCheck(object sender, TreeViewEventArgs e)
        {
            // Only mouse clicks spread the checked state. Changes made in code do not raise this
            // cascade again.
            if (e.Action == TreeViewAction.ByMouse)//限制该代码只作用于鼠标的操作
            {
                if (e.Node.Checked == true)  //当该节点选中则子节点全选中
                {
                    e.Node.ToolTipText = "";
                    this.setChildNodeCheckedState(e.Node, true); //设置该节点的子节点的选中状态
                    if (e.Node.Parent != null)
                        this.setParentNodeCheckedState(e.Node, true);  //设置父节点的选中状态
                }
                else
                {
                    e.Node.ToolTipText = "";
                    this.setChildNodeCheckedState(e.Node, false); //设置该节点的子节点的选中状态
                    if (e.Node.Parent != null)
                        this.setParentNodeCheckedState(e.Node, false);  //设置父节点的选中状态
                }
            }
        }

        private void treeView_PyFlie_DrawNode(object sender, DrawTreeNodeEventArgs e)
        {
            // Nodes with no visible location are not drawn.
            if (e.Bounds.Location.X <= 0)
            {
                return;
            }
            TreeView tv = sender as TreeView;

            Brush brush = Brushes.Black;
            // A node marked "部分勾选" in its tooltip that is not checked is drawn with a small
            // square. This shows a partial check.
            if (e.Node.ToolTipText.EndsWith("部分勾选") && !e.Node.Checked)
            {
                Point point = e.Node.Bounds.Location;
                point.Offset(-10, 7);
                Size size = new Size(7, 7);
                e.Graphics.FillRectangle(brush, new Rectangle(point, size));
            }

            e.Graphics.DrawString(e.Node.Text, tv.Font, brush, e.Bounds.Left, e.Bounds.Top);
        }

        private void btnDevDetail_Click(object sender, EventArgs e)
        {
            if (txtDeviceIP.Items.Count == 0)
            {
                MessageBox.Show("请先进行设备搜索!");
                return;
            }
            using (frmDevDetails frm = new frmDevDetails())
            {
                frm.ShowDialog();
            }
        }

        private async void toolStrip_ParamRestart_Click(object sender, EventArgs e)
        {
            try
            {
                string strReboot = "reboot";
                byte[] byJson = Encoding.UTF8.GetBytes(strReboot);
                var cmdstr = new CmdProtol();
                cmdstr.Fun = "cmd";
                cmdstr.Len = byJson.Length;
                // The reboot frame is the JSON header, then a NUL separator, then the command
                // bytes. Len is the UTF-8 byte count of "reboot".
                string strPJson = JsonConvert.SerializeObject(cmdstr) + '\0';
                // The connection type is decided from the button captions. UDP is used when its
                // button shows "断开", and serial when its button shows "关闭".
                if (btnListen.Text == "断开")
                {
                    await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildSingleData(talkLength, strPJson + strReboot), TimeSpan.FromSeconds(1), 3); //重启设备
                    uiLogger.TX(strReboot, strReboot.Length);
                }
                else if (btn_OpenSP.Text == "关闭")
                {
                    // On the serial port the frame length is set to 1024 before the frame is
                    // built, and that value stays in talkLength afterwards.
                    talkLength = 1024;
                    CommandSender.Instance.WriteByte(BuildOrders.ToBuildSingleData(talkLength, strPJson + strReboot));
                    uiLogger.TX(strReboot, strReboot.Length);
                }
                else
                {
                    MessageBox.Show("请先建立通讯！");
                    return;
                }
            }
            catch (TaskCanceledException ex)
            {
                logger.Error("toolStrip_ParamRestart_Click:", ex);
                NetCommFlag = false;
                OnStatus("", "网络通讯超时！");
            }
            catch (Exception ex)
            {
                logger.Error("toolStrip_ParamRestart_Click:", ex);
                NetCommFlag = false;
            }
        }

        private void toolStrip_OpenFlie_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // Every chosen file comes from one folder, so the folder of the first file is kept
                // for all of them.
                string folder = Path.GetDirectoryName(dialog.FileName);
                pyFilePath = folder;
                if (dialog.SafeFileNames.Length != 0)
                {
                    treeView_PyFlie.Nodes.Clear();
                    treeView_PyFlie.Nodes.Add("全选");
                    TreeNode rootNode = treeView_PyFlie.Nodes[0];
                    foreach (var fileName in dialog.SafeFileNames)
                    {
                        rootNode.Nodes.Add(fileName);
                    }
                    treeView_PyFlie.ExpandAll();
                }
            }
        }

        private void rchtxt_DebugInfo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Tab)
            {
                // Tab would move focus out of the box. Here it inserts four spaces instead.
                rchtxt_DebugInfo.SelectedText = "    ";
                e.SuppressKeyPress = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
