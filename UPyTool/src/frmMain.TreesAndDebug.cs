/*
 * Lets the user browse and edit device parameter JSON as a tree, pick Python files from a local
 * folder, and start, run or stop debugging of one file on a board. Selecting a parameter node
 * fills the name and value boxes and a description found through keyValuePairsNodeinfo. The modify
 * button checks the new value against paramsInfo, rewrites the node text and passes the change to
 * modifyJsonValue along with the JObject stored in lisTreeView. Debug commands go out in one of
 * two ways. Over the network each reply is awaited in turn under NetCommFlag. Over serial the
 * orders are queued in lisSendOrder for timer_SPSend_Tick. initParamLabel and UIinit reset the
 * shared state the handlers test.
 */
using CustomControl.Controls;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UPyTool.Models;
using UPyTool.Models.InlayerProtocol;
using UPyTool.Orders;

namespace UPyTool
{
    public partial class frmMain : UIForm
    {
        /// <summary>
        /// Fills the name and value boxes from the selected node's text, which has one of three
        /// shapes. Then it builds the list of names from the node up to the top and shows the lines
        /// that showParamsInfo returns for that path.
        /// </summary>
        private void treeView_Params_AfterSelect(object sender, TreeViewEventArgs e)
        {
            try
            {
                var paramName = "";
                var nodeText = treeView_Params.SelectedNode;
                // Shape "key:value". For rate:115200 the label becomes "rate:" and the box shows
                // 115200. All double quotes are removed, so a string shown as "abc" is edited as
                // abc.
                if (nodeText.Text.Split(':').Length == 2)
                {
                    lbl_ParamName.Text = nodeText.Text.Split(':')[0] + ":";
                    txt_ParamsData.Text = nodeText.Text.Split(':')[1].Replace("\"","");
                    paramName = nodeText.Text.Split(':')[0];
                }
                else if (nodeText.Text.Split(':').Length > 2)
                {
                    // The value itself holds colons, so parts 1 to n-1 are joined back with ':'.
                    // For time:12:30 the parts are time, 12 and 30. The loop appends "12:" and the
                    // last part is added after it, giving 12:30.
                    var key = ((TreeView)sender).SelectedNode.Text.Split(':')[0];
                    lbl_ParamName.Text = key + ":";
                    txt_ParamsData.Text = "";
                    for (int i = 1; i < nodeText.Text.Split(':').Length - 1; i++)
                    {
                        txt_ParamsData.Text += nodeText.Text.Split(':')[i]+':';
                    }
                    txt_ParamsData.Text = (txt_ParamsData.Text + nodeText.Text.Split(':')[nodeText.Text.Split(':').Length - 1]).Replace("\"","");
                    paramName = nodeText.Text.Split(':')[0];
                }
                else
                {
                    // No colon at all. A node without a parent resets the boxes. A node whose
                    // parent's text parses as an int takes its name from the grandparent and shows
                    // its own text as the value.
                    var currNode = ((TreeView)sender).SelectedNode;
                    var parentNode=currNode.Parent;
                    if (parentNode==null)
                    {
                        initParamLabel();
                    }
                    else
                    {
                        if (int.TryParse(parentNode.Text, out int IntValue))
                        {
                            var pName = parentNode.Parent.Text;//上上层
                            lbl_ParamName.Text = pName + ":";
                            txt_ParamsData.Text = treeView_Params.SelectedNode.Text.Replace("\"","");
                            paramName = parentNode.Parent.Text;//上上层
                        }
                        else
                        {
                            initParamLabel();
                        }
                    }
                }
                // highParentNode returns names whose last entry ends up naming the format file.
                // For config.json the key is config_format.json. After the selected name is put
                // first and that last entry is dropped, the remaining path goes to showParamsInfo.
                if (paramName != "")
                {
                    var nodeGetInfo = treeView_Params.SelectedNode.Parent;
                    List<string> fatherParamList = highParentNode(nodeGetInfo);
                    fatherParamList.Insert(0,paramName);
                    if (!keyValuePairsNodeinfo.TryGetValue(fatherParamList[fatherParamList.Count-1].Split('.')[0] + "_format.json",out JObject st))
                    {
                        throw new KeyNotFoundException(fatherParamList[fatherParamList.Count - 1]);
                    }
                    fatherParamList.RemoveAt(fatherParamList.Count - 1);
                    var lisStr = showParamsInfo(fatherParamList,st);
                    // An empty result leaves the info box as it was, so earlier text, or the
                    // clearing done by initParamLabel, stays visible.
                    if (lisStr.Count > 0) 
                    {
                        StringBuilder builder = new StringBuilder();
                        foreach (var item in lisStr)
                        {
                            builder.Append(item + "\r\n");
                        }
                        txt_ParamsInfo.Clear();
                        txt_ParamsInfo.AppendText(builder.ToString());
                    }
                }
                else {
                    // The node has no editable value. Its own text is put first in the path and
                    // showParamsInfo is called with true instead of the default.
                    var nodeGetInfo = treeView_Params.SelectedNode.Parent;
                    List<string> fatherParamList = highParentNode(nodeGetInfo);
                    if (!keyValuePairsNodeinfo.TryGetValue(fatherParamList[fatherParamList.Count - 1].Split('.')[0] + "_format.json", out JObject st))
                    {
                        throw new KeyNotFoundException(fatherParamList[fatherParamList.Count - 1]);
                    }
                    fatherParamList.Insert(0,treeView_Params.SelectedNode.Text);
                    fatherParamList.RemoveAt(fatherParamList.Count - 1);
                    var lisStr = showParamsInfo(fatherParamList, st,true);
                    if (lisStr.Count > 0)
                    {
                        StringBuilder builder = new StringBuilder();
                        foreach (var item in lisStr)
                        {
                            builder.Append(item + "\r\n");
                        }
                        txt_ParamsInfo.Clear();
                        txt_ParamsInfo.AppendText(builder.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception ends here and is only logged. This includes the
                // KeyNotFoundException for a missing format entry. The boxes keep whatever was set
                // before the failure.
                logger.Error("treeView_Params_AfterSelect:", ex, "DefaultError");
                return;
            }
        }

        /// <summary>
        /// Checks the typed value against paramsInfo and refuses it with a message if any check
        /// fails. It then rewrites the selected node's text and applies the value to the stored
        /// JObject through modifyJsonValue.
        /// </summary>
        private void btn_ModifyParams_Click(object sender, EventArgs e)
        {
            // initParamLabel leaves the label as "param:", so this returns when no editable value
            // is loaded.
            if (lbl_ParamName.Text == "param:") return;
            if (treeView_Params.SelectedNode == null) return;
            try
            {
                var modifyStr=txt_ParamsData.Text;
                var format=true;
                // Every Type except 0 and 3 must look numeric: an optional sign, digits and an
                // optional fraction. "-12.5" passes, while "1e3" and "12," fail.
                if (paramsInfo.Type != 3 && paramsInfo.Type != 0)
                {
                    if (!new Regex("((^[+-][0-9]*)|(^[0-9][0-9]*))((\\.\\d+)|(\\d*))$").IsMatch(modifyStr))
                    {
                        format = false;
                    }
                }
                // For Enum 1 the text must equal the ToString of one Range entry. With Range
                // [1,2,4], "4" passes and "04" or "4.0" fail. Enum -1, set by initParamLabel,
                // skips both the enum and range checks.
                if(paramsInfo.Enum == 1)
                {
                    if (!paramsInfo.Range.ToList().Exists(tx => tx.ToString() == modifyStr))
                    {
                        format = false;
                    }
                }
                else if(paramsInfo.Enum == 0)
                {
                    if (paramsInfo.Type==3)
                    {
                        // For Type 3 only the length is checked. With Range [1,8], "abc" passes,
                        // and both an empty string and nine characters fail.
                        if (modifyStr.Length > int.Parse(paramsInfo.Range[1].ToString()) || modifyStr.Length < int.Parse(paramsInfo.Range[0].ToString()))
                        {
                            format = false;
                        }
                    }
                    else
                    {
                        // Numeric values must lie inside Range and on the Step grid counted from
                        // Range[0]. With Range [0,100] and Step 5, 35 passes and 37 fails, and so
                        // does 35.5. A Step of 0 sets no grid.
                        if (!decimal.TryParse(modifyStr, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out decimal value)
                            || value > int.Parse(paramsInfo.Range[1].ToString()) || value < int.Parse(paramsInfo.Range[0].ToString()))
                        {
                            format = false;
                        }
                        else if (paramsInfo.Step != 0 && (value - int.Parse(paramsInfo.Range[0].ToString())) % paramsInfo.Step != 0)
                        {
                            format = false;
                        }
                    }
                }
                // The node and the JSON are left unchanged, and only the input box is cleared.
                if (!format)
                {
                    MessageBox.Show("输入的修改值不符合参数格式，请重新填写！");
                    txt_ParamsData.Text = "";
                    return;
                }
                var nodeText = treeView_Params.SelectedNode;
                var nodeParentText=treeView_Params.SelectedNode.Parent;
                // The path runs from the parent upward, and its last entry is the key for
                // lisTreeView.
                List<string> modifyPath = highParentNode(nodeParentText);
                int intval = 0;
                var isInt = int.TryParse(nodeParentText.Text, out intval);
                var kv = nodeText.Text.Split(':');
                // Double quotes are put back only where the old text had them, so a value that
                // addJobjectToTree marked as a string stays marked after an edit.
                if (isInt)
                {
                    if (treeView_Params.SelectedNode.Text.Split(':').Length == 2)
                    {
                        if (kv[1].Contains("\""))
                        {
                            treeView_Params.SelectedNode.Text = $"{lbl_ParamName.Text}\"{txt_ParamsData.Text}\"";
                        }
                        else
                        {
                            treeView_Params.SelectedNode.Text = $"{lbl_ParamName.Text}{txt_ParamsData.Text}";
                        }
                    }
                    else
                    {
                        // A bare element has no colon, so kv[0] is its whole old text.
                        if(kv[0].Contains("\""))
                        {
                            treeView_Params.SelectedNode.Text=$"\"{txt_ParamsData.Text}\"";
                        }
                        else
                        {
                            treeView_Params.SelectedNode.Text = $"{txt_ParamsData.Text}";
                        }
                    }
                }
                else
                {
                    if (kv[1].Contains("\""))
                    {
                        treeView_Params.SelectedNode.Text = $"{lbl_ParamName.Text}\"{txt_ParamsData.Text}\"";
                    }
                    else
                    {
                        treeView_Params.SelectedNode.Text = $"{lbl_ParamName.Text}{txt_ParamsData.Text}";
                    }
                }
                // The key is the text of the node that fillTreeNode filled. The node text has
                // already changed by now, while the stored JObject changes only if this lookup
                // succeeds.
                if (!lisTreeView.TryGetValue(modifyPath[modifyPath.Count - 1], out JObject modifyJo))
                {
                    throw new KeyNotFoundException(modifyPath[modifyPath.Count - 1]);

                }
                // Dropping the top entry leaves the path below the stored object. The parameter
                // name is the label text before its colon.
                modifyPath.RemoveAt(modifyPath.Count - 1);
                modifyJsonValue(modifyPath, txt_ParamsData.Text, lbl_ParamName.Text.Split(':')[0],modifyJo);

            }
            catch (Exception ex)
            {
                logger.Error("btn_ModifyParams_Click:",ex, "DefaultError");
                return;
            }
        }
        /// <summary>
        /// Lists the serial ports in sorted order and selects the first, or nothing when there are
        /// none. The sort compares strings, so COM10 comes before COM2.
        /// </summary>
        private void SpInit()
        {
            cmb_SPCOM.Items.Clear();
            string[] portArr = SerialPort.GetPortNames();
            //排序
            Array.Sort(portArr);
            cmb_SPCOM.Items.AddRange(portArr);
            cmb_SPCOM.SelectedIndex = cmb_SPCOM.Items.Count > 0 ? 0 : -1;

            // These are fixed positions in each combo box's item list and carry no numeric meaning
            // here.
            cmb_BaudRate.SelectedIndex = 2;
            cmb_Parity.SelectedIndex = 0;
            cmb_data.SelectedIndex = 1;
            cmb_Stop.SelectedIndex = 0;
            cmb_Flow.SelectedIndex = 0;
        }
        /// <summary>
        /// Refills the local address list from publicFun.GetAllIP, adding each address only once.
        /// </summary>
        private void NetInit()
        {

            var ips = publicFun.GetAllIP();
 
            cmb_LocalIP.Items.Clear();
            foreach (var item in ips)
            {
                // The IPv6 loopback also adds the IPv4 loopback to the list, and "::1" itself is
                // added afterwards if it is not already listed.
                if(item== "::1")//IPv6的本机IP
                {
                    cmb_LocalIP.Items.Add("127.0.0.1");
                }
                if (cmb_LocalIP.FindStringExact(item) == -1)//查找是否已在combox中
                    cmb_LocalIP.Items.Add(item);
            }
        }

        /// <summary>
        /// Puts the parameter boxes in their empty state. The "param:" label makes the modify
        /// button return at once, and Enum -1 makes it skip the enum and range checks.
        /// </summary>
        private void initParamLabel()
        {
            lbl_ParamName.Text = "param:";
            txt_ParamsData.Text = "";
            txt_ParamsInfo.Clear();
            paramsInfo=new ParamsInfo();
            paramsInfo.Enum = -1;
        }
        /// <summary>
        /// Clears the send queue, the communication flags and the firmware and parameter fields.
        /// talkLength goes back to 1024, the same length the debug handlers send with the connect
        /// order.
        /// </summary>
        private void UIinit()
        {
           
            orderSendNum = 0;
            lisSendOrder.Clear();

            NetCommFlag = false;
            talkLength = 1024;

            fwPath = "";
            fwName = "";
            FmSum = 0;

            diDevParamsJson.Clear();
            sbDevParamsPaJson = new StringBuilder();
            paramsName = "";
            getDeviceParamsFlag = false;
            debugFlag = false;
        }
        /// <summary>
        /// Rebuilds lisStrCheckedPyName from the file tree on every call and returns the first
        /// entry. It returns "" when nothing is checked, which the debug handlers read as no
        /// selection.
        /// </summary>
        private string checkedFirstFileName()
        {
            string res = "";
            lisStrCheckedPyName = new List<string>();
            checkedTvPyFileName(treeView_PyFlie.Nodes);
            if (lisStrCheckedPyName.Count > 0)
            {
                res = lisStrCheckedPyName[0];
            }
            return res;

        }
        /// <summary>
        /// Ignored while a parameter fetch, a network exchange or a queued serial send is in
        /// progress. pyFilePath changes only when the dialog returns OK.
        /// </summary>
        private void toolStripBtn_DebugOpen_Click(object sender, EventArgs e)
        {
            if (getDeviceParamsFlag) return;
            if (NetCommFlag) return;//正在通讯时按下，临时处理
            if (lisSendOrder.Count > 0)
            {
                return;
            }
            FolderBrowserDialog d = new FolderBrowserDialog();
            d.Description = "请选择文件路径";
            d.SelectedPath = pyFilePath;
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var fullPath = d.SelectedPath;
                pyFilePath = fullPath;
                PaintTreeView(treeView_PyFlie, fullPath);
                treeView_PyFlie.ExpandAll();
            }
            d.Dispose();
        }
        /// <summary>
        /// Rebuilds the file tree under one root node. Any IO failure is shown in a message box and
        /// leaves the tree partly filled.
        /// </summary>
        private void PaintTreeView(TreeView treeView, string fullPath)
        {
            try
            {
                treeView.Nodes.Clear();

                DirectoryInfo theFolder = new DirectoryInfo(fullPath);
                DirectoryInfo[] dirInfo = theFolder.GetDirectories();
                //将文件绑定在TreeView上  
                //文件   
                FileInfo[] filesInfo = theFolder.GetFiles().ToList().FindAll(tx => tx.Name.Contains(".py")).ToArray();
                // A file is kept when ".py" appears anywhere in its name, so a.pyc is listed too.
                int dirCount = dirInfo.Count();
                int fileCount = filesInfo.Count();
                // When the chosen folder itself holds no matching file, the tree stays empty even
                // if subfolders hold some.
                if (fileCount == 0) return;
                // Folders are added before files, so root.Nodes[i] is the folder just added when
                // GetMultiNode fills it.
                treeView.Nodes.Add("全选");
                TreeNode root = treeView.Nodes[0];
                //绑用所有文件夹目录
                for (int i = 0; i < dirCount; i++)
                {
                    root.Nodes.Add(dirInfo[i].Name);
                    var childPath = fullPath + "\\" + dirInfo[i].Name;
                    GetMultiNode(root.Nodes[i], childPath);
                }
                //绑用文件   
                for (int i = 0; i < fileCount; i++)
                {
                    root.Nodes.Add(filesInfo[i].Name);
                }
            }
            catch (Exception e1)
            {
                //利用弹窗程序将代码中出现的问题报出 
                MessageBox.Show(e1.Message + "\r\n出错的位置为：Form1.PaintTreeView()");
            }
        }
        //递归生成目录下的文件到treeview中
        private bool GetMultiNode(TreeNode treeNode, string path)
        {
            // Returns whether anything was added. The caller has already added this folder's node,
            // so a missing or empty folder still shows as a leaf.
            if (!Directory.Exists(path)) return false;
            DirectoryInfo theFolder = new DirectoryInfo(path);
            DirectoryInfo[] dirInfo = theFolder.GetDirectories();
            //文件   
            FileInfo[] filesInfo = theFolder.GetFiles().ToList().FindAll(tx => tx.Name.Contains(".py")).ToArray();
            int dirCount = dirInfo.Count();
            int fileCount = filesInfo.Count();
            if (dirCount + fileCount == 0) return false;
            //绑用所有文件夹目录
            for (int i = 0; i < dirCount; i++)
            {
                // As in PaintTreeView, folders come first so that Nodes[i] is the node just added.
                treeNode.Nodes.Add(dirInfo[i].Name);
                var childPath = path + "\\" + dirInfo[i].Name;
                GetMultiNode(treeNode.Nodes[i], childPath);
            }
            //绑用文件   
            for (int i = 0; i < fileCount; i++)
            {
                treeNode.Nodes.Add(filesInfo[i].Name);
            }
            return true;
        }
        //单片机Fw代码下载
        private void toolStrip_DownFw_Click(object sender, EventArgs e)
        {
            OpenDownFwToDev();
        }

        /// <summary>
        /// The link is chosen by button text. btnListen reading "断开" means the network link is up,
        /// and btn_OpenSP reading "关闭" means the serial port is open. The network path awaits each
        /// reply in turn, while the serial path only queues orders.
        /// </summary>
        private async void toolStripBtn_DebugStart_Click(object sender, EventArgs e)
        {
            try
            {
                string fileName = checkedFirstFileName();
                if (btnListen.Text == "断开")//网络处理方式为单次
                {
                    // NetCommFlag is set before the first await, so further clicks return here
                    // until a branch below clears it.
                    if (NetCommFlag) return;
                    if (fileName == "")
                    {
                        MessageBox.Show("请选择需要调试的文件！");
                        return;
                    }
                    NetCommFlag = true;
                    // Sends the connect order and parses the reply. An OK reply goes on to the stg
                    // order, and an ERR reply clears the flag and stops.
                    var res = OrderResult.parseOrderResult(await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildConnect(talkLength), TimeSpan.FromSeconds(1), 3));
                    if (res.Type == OrderResultType.OK)
                    {
                        logger.Information("上下位机连接成功！");
                        OnStatus("", "上下位机连接成功！");
                        // Read again after the await, since the checkboxes may have changed while
                        // waiting for the reply.
                        fileName = checkedFirstFileName();
                        if (fileName != "")
                        {
                            // The file path is the board path box followed by the tree name, so
                            // "/" and test.py give "/test.py". The JSON ends in a NUL, and the
                            // length sent is its char count, NUL included, cast to ushort.
                            StgProto stgProto = new StgProto() { Fun = "stg", Len = 0, File = tstb_BoardPath.Text + fileName };
                            string stgOrder = JsonConvert.SerializeObject(stgProto) + "\0";

                            res = OrderResult.parseOrderResult(await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildSingleData((ushort)(stgOrder.Length), stgOrder),
                                TimeSpan.FromSeconds(1), 3));
                            if (res.Type == OrderResultType.OK)
                            {
                                // debugFlag marks a debug session as active, and the stop handler
                                // clears it on an OK reply.
                                debugFlag = true;
                            }
                            else if (res.Type == OrderResultType.ERR)
                            {
                                OnStatus("", "调试文件失败！");
                                NetCommFlag = false;
                                return;
                            }
                        }
                    }
                    else if (res.Type == OrderResultType.ERR)
                    {
                        NetCommFlag = false;
                        logger.Information("上下位机连接失败！");
                        OnStatus("", "上下位机连接失败！");
                        return;
                    }
                    
                }
                else if (btn_OpenSP.Text == "关闭")//串口处理方式为队列处理
                {
                    // A non-empty queue means an earlier exchange is still running, so the click
                    // is ignored.
                    if (lisSendOrder.Count > 0)
                    {
                        return;
                    }
                    if (fileName == "")
                    {
                        MessageBox.Show("请选择需要调试的文件！");
                        return;
                    }
                    // Orders are queued in the order connect, stg, then DatasStop. The timer is
                    // disabled first and the tick handler is then called once directly with null
                    // arguments.
                    lisSendOrder.Clear();
                    timer_SPSend.Enabled = false;
                    talkLength = 1024;
                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildConnect(talkLength), 3, orderStatus.osUnExcuted, orderType.DebugCheckedFile));
                    fileName = checkedFirstFileName();
                    if (fileName != "")
                    {
                        StgProto stgProto = new StgProto() { Fun = "stg", Len = 0, File = tstb_BoardPath.Text + fileName };
                        string stgOrder = JsonConvert.SerializeObject(stgProto) + "\0";
                        lisSendOrder.Add(new orderObject(BuildOrders.ToBuildSingleData((ushort)(stgOrder.Length), stgOrder), 3, orderStatus.osUnExcuted, orderType.DebugCheckedFile));
                    }

                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStop(), 3, orderStatus.osUnExcuted, orderType.DebugCheckedFile));
                    timer_SPSend_Tick(null, null);
                }
                else
                {
                    MessageBox.Show("请先建立通讯！");
                }
            }
            catch (TaskCanceledException ex)
            {
                // A TaskCanceledException from SendWaitRecv is reported as a network timeout. Both
                // catches clear NetCommFlag so later clicks are accepted.
                logger.Error("toolStripBtn_DebugStart_Click:", ex, "DefaultError");
                NetCommFlag = false;
                OnStatus("", "网络通讯超时！");
            }
            catch (Exception ex)
            {
                logger.Error("toolStripBtn_DebugStart_Click:", ex, "DefaultError");
                NetCommFlag = false;
            }
        }

        private async void toolStripBtn_DebugRun_Click(object sender, EventArgs e)
        {
            try
            {
                // Exactly one file must be checked. None or more than one is refused with a
                // message before anything is sent.
                lisStrCheckedPyName = new List<string>();
                checkedTvPyFileName(treeView_PyFlie.Nodes);
                if (lisStrCheckedPyName.Count == 0)
                {
                    MessageBox.Show("请选择需要下载的文件");
                    return;
                }
                if (lisStrCheckedPyName.Count > 1)
                {
                    MessageBox.Show("最多只能调试一个文件，请重新选择！");
                    return;
                }
                string fileName = lisStrCheckedPyName[0];
                if (btnListen.Text == "断开")
                {
                    if (NetCommFlag) return;
                    if (fileName == "")
                    {
                        MessageBox.Show("请选择需要调试的文件！");
                        return;
                    }
                    NetCommFlag = true;
                    var res = OrderResult.parseOrderResult(await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildConnect(talkLength), TimeSpan.FromSeconds(1), 3));
                    if (res.Type == OrderResultType.OK)
                    {
                        logger.Information("上下位机连接成功！");
                        OnStatus("", "上下位机连接成功！");
                        // Unlike the start handler, this uses the name read before the await.
                        if (fileName != "")
                        {
                            StgProto stgProto = new StgProto() { Fun = "stg", Len = 0, File = tstb_BoardPath.Text + fileName };
                            string stgOrder = JsonConvert.SerializeObject(stgProto) + "\0";

                            res = OrderResult.parseOrderResult(await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildSingleData((ushort)(stgOrder.Length), stgOrder),
                                TimeSpan.FromSeconds(1), 3));
                            if (res.Type == OrderResultType.OK)
                            {
                                debugFlag = true;
                            }
                            else if (res.Type == OrderResultType.ERR)
                            {
                                OnStatus("", "调试文件失败！");
                                NetCommFlag = false;
                                return;
                            }
                        }
                    }
                    else if (res.Type == OrderResultType.ERR)
                    {
                        NetCommFlag = false;
                        logger.Information("上下位机连接失败！");
                        OnStatus("", "上下位机连接失败！");
                        return;
                    }

                }
                else if (btn_OpenSP.Text == "关闭")
                {
                    if (lisSendOrder.Count > 0)
                    {
                        return;
                    }
                    if (fileName == "")
                    {
                        MessageBox.Show("请选择需要调试的文件！");
                        return;
                    }
                    lisSendOrder.Clear();
                    timer_SPSend.Enabled = false;
                    talkLength = 1024;
                    // The same three orders as the start handler, in the same order.
                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildConnect(talkLength), 3, orderStatus.osUnExcuted, orderType.DebugCheckedFile));
                    if (fileName != "")
                    {
                        StgProto stgProto = new StgProto() { Fun = "stg", Len = 0, File = tstb_BoardPath.Text + fileName };
                        string stgOrder = JsonConvert.SerializeObject(stgProto) + "\0";
                        lisSendOrder.Add(new orderObject(BuildOrders.ToBuildSingleData((ushort)(stgOrder.Length), stgOrder), 3, orderStatus.osUnExcuted, orderType.DebugCheckedFile));
                    }

                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStop(), 3, orderStatus.osUnExcuted, orderType.DebugCheckedFile));
                    timer_SPSend_Tick(null, null);
                }
                else
                {
                    MessageBox.Show("请先建立通讯！");
                }
            }
            catch (TaskCanceledException ex)
            {
                logger.Error("toolStripBtn_DebugStart_Click:", ex, "DefaultError");
                NetCommFlag = false;
                OnStatus("", "网络通讯超时！");
            }
            catch (Exception ex)
            {
                logger.Error("toolStripBtn_DebugStart_Click:", ex, "DefaultError");
                NetCommFlag = false;
            }
        }
        /// <summary>
        /// Stops debugging of the checked file, or of main.py when nothing is checked. With board
        /// path "/" that gives "/main.py", and checking more than one file is refused.
        /// </summary>
        private async void toolStripBtn_DebugStop_Click(object sender, EventArgs e)
        {
            try 
            {
                if(btnListen.Text == "断开")
                {
                    string fileName = "";
                    lisStrCheckedPyName = new List<string>();
                    checkedTvPyFileName(treeView_PyFlie.Nodes);
                    if (lisStrCheckedPyName.Count == 0)
                    {
                        fileName = "main.py";
                    }
                    else
                    {
                        if (lisStrCheckedPyName.Count > 1)
                        {
                            MessageBox.Show("最多只能调试一个文件，请重新选择！");
                            return;
                        }
                        fileName = lisStrCheckedPyName[0];
                    }
                    NetCommFlag = true;
                    SpgProto spgProto = new SpgProto()
                    {
                        Fun = "spg",
                        Len = 0,
                        File = tstb_BoardPath.Text+fileName
                    };
                    string SpOrder = JsonConvert.SerializeObject(spgProto) + "\0";
                    // An OK reply clears debugFlag, while an ERR reply only shows a status. The
                    // DatasStop order below is sent either way, and the flag is cleared after it.
                    var res = OrderResult.parseOrderResult(await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildSingleData((ushort)(SpOrder.Length), SpOrder), TimeSpan.FromSeconds(1), 3));
                    if (res.Type == OrderResultType.OK)
                    {
                        OnStatus("", "停止调试成功！");
                        debugFlag = false;
                    }
                    else if (res.Type == OrderResultType.ERR)
                    {
                        OnStatus("", "停止调试失败！");

                    }
                    await udpSocketDeviceManager.SendWaitRecv(BuildOrders.ToBuildDatasStop(), TimeSpan.FromSeconds(1), 3);//避免粘包
                    NetCommFlag = false;
                }
                else if (btn_OpenSP.Text == "关闭")
                {
                    string fileName = "";
                    lisStrCheckedPyName = new List<string>();
                    checkedTvPyFileName(treeView_PyFlie.Nodes);
                    if (lisStrCheckedPyName.Count == 0)
                    {
                        fileName = "main.py";
                    }
                    else
                    {
                        if (lisStrCheckedPyName.Count > 1)
                        {
                            MessageBox.Show("最多只能调试一个文件，请重新选择！");
                            return;
                        }
                        fileName = lisStrCheckedPyName[0];
                    }
                    // Unlike the start handlers, a non-empty queue is cleared here rather than
                    // refused, so any pending orders are dropped.
                    lisSendOrder.Clear();
                    timer_SPSend.Enabled = false;
                    talkLength = 1024;    
                    SpgProto spgProto = new SpgProto()
                    {
                        Fun = "spg",
                        Len = 0,
                        File = tstb_BoardPath.Text+fileName
                    };
                    string SpOrder = JsonConvert.SerializeObject(spgProto) + "\0";

                    // Both orders are tagged StopDebug, so the queue's handling can tell them
                    // apart from the start orders.
                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildSingleData((ushort)(SpOrder.Length), SpOrder), 3, orderStatus.osUnExcuted, orderType.StopDebug));
                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStop(), 3, orderStatus.osUnExcuted, orderType.StopDebug));
                    timer_SPSend_Tick(null, null);
                }
                else
                {
                    MessageBox.Show("请先建立通讯！");
                }

            }
            catch (TaskCanceledException ex)
            {
                logger.Error("toolStripBtn_DebugStop_Click:", ex, "DefaultError");
                NetCommFlag = false;
                OnStatus("", "网络通讯超时！");
            }
            catch (Exception ex)
            {
                logger.Error("toolStripBtn_DebugStop_Click:", ex, "DefaultError");
                NetCommFlag = false;
            }
        }

        private void chb_AllSelect_CheckedChanged(object sender, EventArgs e)
        {
            foreach (TreeNode node in treeView_PyFlie.Nodes)
            {
            }
        }

        private void 清除ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            rchtxt_DebugInfo.Clear();
        }
        /// <summary>
        /// Sets every descendant to the same state and clears its ToolTipText, which is where a
        /// partial mark is kept.
        /// </summary>
        private void setChildNodeCheckedState(TreeNode currNode, bool state)
        {
            TreeNodeCollection nodes = currNode.Nodes;
            if (nodes.Count > 0)
            {
                foreach (TreeNode tn in nodes)
                {
                    tn.Checked = state;
                    tn.ToolTipText = "";
                    setChildNodeCheckedState(tn, state);
                }
            }
        }
        /// <summary>
        /// Walks up from a node whose check changed. A parent is marked partial by the tooltip
        /// "部分勾选" together with Checked false.
        /// </summary>
        private void setParentNodeCheckedState(TreeNode currNode, bool state)
        {
            TreeNode parentNode = currNode.Parent;
            if (parentNode == null)
                return;
            parentNode.Checked = state;
            // On uncheck the parent is partial if any child is checked or partial. For a folder
            // holding a.py and b.py, unchecking a.py while b.py stays checked makes the folder
            // partial.
            if (!state)
            {
                int i = 0;
                foreach (TreeNode brotherNode in parentNode.Nodes)
                {
                    if (brotherNode.Checked || brotherNode.ToolTipText.Equals("部分勾选"))
                        i = 1;
                }
                if (i == 1)
                {
                    parentNode.ToolTipText = "部分勾选";
                    parentNode.Checked = false;
                }
                else
                {
                    parentNode.ToolTipText = "";
                    // The parent ends unchecked. Setting true then false changes Checked twice,
                    // and the TreeView raises its check events for each change.
                    parentNode.Checked = true;
                    parentNode.Checked = false;
                }
            }
            else
            {
                // On check the parent is checked only when every child is checked. Checking a.py
                // while b.py is unchecked leaves the folder partial.
                int i = 0;
                foreach (TreeNode brotherNode in parentNode.Nodes)
                {
                    if (!brotherNode.Checked)
                        i = 1;
                }
                if (i == 1)
                {
                    parentNode.ToolTipText = "部分勾选";
                    parentNode.Checked = false;
                }
                else
                {
                    parentNode.ToolTipText = "";
                    parentNode.Checked = true;
                }
            }
            // Recursion keeps the original state and stops once the parent is a top-level node,
            // which the last call has already updated. A partial folder therefore also makes the
            // 全选 root partial.
            if (currNode.Parent.Parent != null)
            {
                setParentNodeCheckedState(currNode.Parent, state);
            }
        }
     
        //发送调试框数据
        private void btn_Send_Click(object sender, EventArgs e)
        {
            OpenSendCmdAsync();
        }

        /// <summary>
        /// The JSON root must be an object because of the cast. It is stored under the node's text,
        /// the key the modify button looks up through its path. New child nodes are added after any
        /// that already exist.
        /// </summary>
        public void fillTreeNode(TreeNode treeNode, string json)
        {
            JObject jobj = (JObject)JsonConvert.DeserializeObject<dynamic>(json);
            lisTreeView.AddOrUpdate(treeNode.Text, jobj, (k, v) => v);
            TreeNode[] nodes = addJobjectToTree(jobj);
            treeNode.Nodes.AddRange(nodes);
        }

        /// <summary>
        /// With jValue given, returns one node for that scalar. Otherwise it returns one node for
        /// each property of jobj, and objects and arrays get child nodes.
        /// </summary>
        public TreeNode[] addJobjectToTree(JObject jobj, JValue jValue = null)
        {
            List<TreeNode> nodes = new List<TreeNode>();
            if (jValue != null)
            {
                if (jValue.Type == JTokenType.String)
                {
                    // Strings are wrapped in double quotes. AfterSelect strips them for editing
                    // and the modify button puts them back, so the quotes mark the value type.
                    nodes.Add(new TreeNode($"\"{jValue}\""));
                }
                else
                {
                    nodes.Add(new TreeNode(jValue.ToString()));
                }
            }
            else
            {
                foreach (var item in jobj)
                {
                    // The exact type is compared, so only JObject and JArray values become
                    // branches.
                    if (item.Value.GetType() == typeof(JObject))
                    {
                        nodes.Add(new TreeNode(item.Key, addJobjectToTree((JObject)item.Value)));
                    }
                    else if (item.Value.GetType() == typeof(JArray))
                    {
                        nodes.Add(new TreeNode(item.Key, addJArrayToTree((JArray)item.Value)));
                    }
                    else if (item.Value.Type == JTokenType.String)
                    {
                        // {"name":"abc","rate":9600} becomes name:"abc" and rate:9600, the
                        // key:value shape that AfterSelect splits on ':'.
                        nodes.Add(new TreeNode($"{item.Key}:\"{item.Value}\""));
                    }
                    else
                    {
                        nodes.Add(new TreeNode(item.Key + ":" + item.Value?.ToString()));
                    }
                }
            }
            return nodes.ToArray();
        }
        
    }
}
