/*
 * Main window of a tool that reaches one device over either a serial port or UDP, never both; each
 * connect button's caption records whether its link is open, and each button refuses to open while
 * the other link is open. Serial exchanges queue orderObject entries in lisSendOrder, and
 * timer_SPSend_Tick sends, resends and retires them one at a time. Network exchanges instead await
 * udpSocketDeviceManager.SendWaitRecv inline. Parameters live in treeView_Params: they are filled
 * from a folder of JSON files or from the device's reply, saved back to files, and rebuilt from
 * the edited text in txt_ParamsData on download. NetCommFlag, getDeviceParamsFlag and a non-empty
 * queue each stop a second exchange from starting while one runs.
 */
using Common.Abstracts;
using Common.Abstracts.Configurations;
using Common.Abstracts.Location;
using Common.Communication.Net;
using Common.Communication.SP;
using Common.Util;
using CustomControl.Controls;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Prism.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using UPyTool.Models;

using UPyTool.Models.InlayerProtocol;
using UPyTool.Orders;
using UPyTool.Utils;

namespace UPyTool
{
    public partial class frmMain : UIForm
    {
        #region constant

        private const string conStatusInit = "等待连接";

        private const string opeStatusInit = "等待功能操作";
        #endregion

        #region 字段
        private readonly IResourceManager resourceManager;
        private readonly IConfigHelper configHelper;
        private readonly IEventAggregator eventAggregator;
        private readonly IUdpSocketDeviceManager udpSocketDeviceManager;
        private readonly IBroadcastManager broadcastManager;
        private ISimpleLogger logger;
        /// <summary>
        /// Created by the injected constructor with this form, so it exists only when that
        /// constructor is used.
        /// </summary>
        private UILogger uiLogger;
        private int receivedBytes;
        private int sentBytes;
        /// <summary>
        /// Counts resends of the head serial order. timer_SPSend_Tick compares it with the order's
        /// SentNum to decide when the order has timed out.
        /// </summary>
        private int orderSendNum;
        /// <summary>
        /// True while a network exchange runs. The network branches of the fetch and download
        /// buttons return at once while it is set, and disconnecting asks for confirmation first.
        /// </summary>
        private bool NetCommFlag;
        private ushort FmSum;
        /// <summary>
        /// Set once the device has accepted a parameter request. It is cleared when the reply has
        /// been turned into tree nodes, on timeout or failure, and on any tick error; opening a
        /// parameter folder is ignored while it is set.
        /// </summary>
        private bool getDeviceParamsFlag;
        /// <summary>
        /// Cleared when the head order reaches the debug-end state, or when a timer tick throws.
        /// </summary>
        private bool debugFlag;
        /// <summary>
        /// Counts the ticks spent waiting on the head serial order since it was last sent. Every
        /// tenth tick triggers a resend and resets the count to 0.
        /// </summary>
        private int index;
        /// <summary>
        /// Last chosen serial port. It is reselected after the drop-down list is rebuilt.
        /// </summary>
        private string currentSPCom = "";
        /// <summary>
        /// Last chosen local IP. It is reselected after the drop-down list is rebuilt.
        /// </summary>
        private string currentNetIp = "";
        /// <summary>
        /// Parameter objects keyed by name. The save button writes each entry to a .json file named
        /// after its key, as indented JSON.
        /// </summary>
        private ConcurrentDictionary<string, JObject> lisTreeView = new ConcurrentDictionary<string, JObject>();
        /// <summary>
        /// Whole contents of the JSON files whose names contain "_format", keyed by file name. They
        /// are kept out of the tree and written back unindented on save.
        /// </summary>
        private ConcurrentDictionary<string, JObject> keyValuePairsNodeinfo = new ConcurrentDictionary<string, JObject>();
        /// <summary>
        /// Folder of the last opened or saved parameter set. While it is empty, save asks for a
        /// folder first.
        /// </summary>
        private string paramsFilePath = "";
        private string pyFilePath = "";
        private ParamsInfo paramsInfo = new ParamsInfo();
        /// <summary>
        /// Serial command queue. Only the head entry is ever acted on, and a non-empty queue means
        /// a serial exchange is in progress.
        /// </summary>
        private List<orderObject> lisSendOrder = new List<orderObject>();
        /// <summary>
        /// Data length passed to the connect order. It starts at 1024, is replaced by the
        /// DataLength of a successful network connect reply, and is reset to 1024 before each
        /// serial fetch.
        /// </summary>
        private ushort talkLength = 1024;
        private string fwPath = "";
        private string fwName = "";
        /// <summary>
        /// Device parameter JSON text grouped by name. In the data-complete state each entry
        /// becomes one root node of treeView_Params, with "/" removed from its name, and the
        /// dictionary is then cleared.
        /// </summary>
        private ConcurrentDictionary<string, StringBuilder> diDevParamsJson = new ConcurrentDictionary<string, StringBuilder>();
        private StringBuilder sbDevParamsPaJson = new StringBuilder();
        private string paramsName = "";
        private List<string> lisStrCheckedPyName = new List<string>();
        private StringBuilder log = new StringBuilder();
        private object LocalDevicesLocker = new object();
        #endregion

        #region 控件
        private System.ComponentModel.IContainer components;
        private UITabControl tabControl_Channel;
        private TabPage tabPage_SP;
        private UIPanel uiPanel1;
        private UIButton btn_OpenSP;
        private ComboBox cmb_Flow;
        private Label label4;
        private ComboBox cmb_Stop;
        private ComboBox cmb_data;
        private ComboBox cmb_Parity;
        private Label label3;
        private ComboBox cmb_BaudRate;
        private Label label2;
        private ComboBox cmb_SPCOM;
        private Label label1;
        private TabPage tabPage_Net;
        private UIPanel uiPanel2;
        private Label label8;
        private ComboBox cmb_LocalIP;
        private UIButton btnListen;
        private Label label5;
        private StatusStrip status_Operation;
        private ToolStripStatusLabel lbl_StatusConnet;
        private ToolStripStatusLabel lbl_statusOperation;
        private UITabControl tabcontrol_oparation;
        private TabPage tabPage_ParamsSet;
        private ToolStripEx toolStrip1;
        private ToolStripButton toolStripBtn_ParamOpen;
        private ToolStripButton toolStripBtn_ParamSave;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton toolStripBtn_ParamDevData;
        private ToolStripButton toolStripBtn_ParamDowload;
        private UIPanel uiPanel3;
        private UIPanel uiPanel4;
        private GroupBox groupBox3;
        private GroupBox groupBox5;
        private TextBox txt_ParamsInfo;
        private GroupBox grp_ParamsModify;
        private UIButton btn_ModifyParams;
        private TextBox txt_ParamsData;
        private Label lbl_ParamName;
        private Splitter splitter3;
        private GroupBox groupBox1;
        private TreeView treeView_Params;
        private TabPage tabPage_loadDebug;
        private UIPanel uiPanel5;
        private GroupBox groupBox4;
        private RichTextBox rchtxt_DebugInfo;
        private Splitter splitter4;
        private Panel panel1;
        private TextBox txtSendCmd;
        private UIButton btn_Send;
        private Splitter splitter2;
        private GroupBox groupBox2;
        private TreeViewCostum treeView_PyFlie;
        private ToolStripEx tsPath;
        private ToolStripEx toolStrip2;
        private ToolStripButton toolStripBtn_DebugOpen;
        private ToolStripButton toolStripBtn_DebugDownload;
        private ToolStripButton toolStrip_DownFw;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton toolStripBtn_DebugStart;
        private ToolStripButton toolStripBtn_DebugRun;
        private ToolStripButton toolStripBtn_DebugStop;
        private ContextMenuStrip contextMenu_RichMenu;
        private ToolStripMenuItem 清除ToolStripMenuItem;
        private System.Windows.Forms.Timer timer_SPSend;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.Timer timer_Timeout;
        private UIButton btnSearch;
        private ComboBox txtDeviceIP;
        private ToolStripSeparator toolStripSeparator5;
        private ToolStripLabel toolStripLabel1;
        private ToolStripTextBox tstb_BoardPath;
        private UIButton btnDevDetail;
        private ToolTip toolTip1;
        private ToolStripSeparator toolStripSeparator6;
        private ToolStripButton toolStrip_ParamRestart;
        private ToolStripButton toolStrip_DebugRestart;
        private ToolStripButton toolStrip_OpenFlie;
        #endregion

        #region 构造函数

        /// <summary>
        /// Designer constructor. The injected constructor chains here, so the controls exist before
        /// UILogger is handed this form.
        /// </summary>
        public frmMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 主函数
        /// </summary>
        /// <param name="resourceManager"></param>
        /// <param name="configHelper"></param>
        /// <param name="eventAggregator"></param>
        /// <param name="udpSocketDeviceManager"></param>
        /// <param name="broadcastManager"></param>
        public frmMain(IResourceManager resourceManager,
            IConfigHelper configHelper,
            IEventAggregator eventAggregator,
            IUdpSocketDeviceManager udpSocketDeviceManager,
            IBroadcastManager broadcastManager,
            ISimpleLogger logger) : this()
        {
            // Every dependency is required. A null one fails construction with
            // ArgumentNullException.
            this.resourceManager = resourceManager ?? throw new ArgumentNullException(nameof(resourceManager));
            
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.configHelper = configHelper ?? throw new ArgumentNullException(nameof(configHelper));
            this.eventAggregator = eventAggregator ?? throw new ArgumentNullException(nameof(eventAggregator));
            this.udpSocketDeviceManager = udpSocketDeviceManager ?? throw new ArgumentNullException(nameof(udpSocketDeviceManager));
            this.broadcastManager = broadcastManager ?? throw new ArgumentNullException(nameof(broadcastManager));
            this.uiLogger = new UILogger(this, logger);
        }
        #endregion

        #region 窗体初始化
        /// <summary>
        /// Opens the second operation tab (index 1) first. It takes the icon from logo.ico beside
        /// the executable when that file exists, builds the title from the configured custom title
        /// plus the current version, and fills the serial and local IP lists.
        /// </summary>
        private void frmMain_Load(object sender, EventArgs e)
        {
            tabcontrol_oparation.SelectedIndex = 1;
            if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.ico")))
            {
                this.Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.ico"));
            }
            string strTitle = configHelper.GetConfigCoreAsync().CustomTitle;
            this.Text = strTitle;
            string strV= GlobalHelper.GetCurrentVersion();
            this.Text += strV;
            SpInit();
            NetInit();
            // Preselects the first local address only when NetInit found one, because setting
            // SelectedIndex to 0 on an empty list would throw.
            if (cmb_LocalIP.Items.Count > 0)
            {
                cmb_LocalIP.SelectedIndex = 0;
            }
            initParamLabel();
            // Mono lays out this AutoSize=false ToolStripTextBox 0 wide, and after each resize as wide as its
            // text, so its hosted box takes no click or typing; a minimum of the designed size keeps it usable
            // (on Windows it already has this size).
            tstb_BoardPath.Control.MinimumSize = tstb_BoardPath.Size;
        }
        #endregion

        #region 串口操作
        private void btn_OpenSP_Click(object sender, EventArgs e)
        {
            try
            {
                // The caption is the state. "打开" means the port is closed and this click opens it;
                // any other caption closes it.
                if (btn_OpenSP.Text == "打开")
                {
                    // A connected network link shows "断开" on btnListen, and the serial port may
                    // not open alongside it.
                    if (btnListen.Text == "断开")
                    {
                        MessageBox.Show("网口已打开，无法使用串口！");
                        return;
                    }
                    // All five settings must be non-empty. Otherwise only a warning is logged and
                    // no port is opened.
                    if (string.IsNullOrEmpty(cmb_SPCOM.Text) || string.IsNullOrEmpty(cmb_BaudRate.Text) || string.IsNullOrEmpty(cmb_Parity.Text)
                        || string.IsNullOrEmpty(cmb_data.Text) || string.IsNullOrEmpty(cmb_Stop.Text))
                    {
                        this.logger.Warning("请选择串口的参数！", "DefaultInformation", null);
                    }
                    else
                    {
                        string com = cmb_SPCOM.Text;
                        // int.Parse throws on a non-numeric baud rate or data-bit value. The outer
                        // catch logs the error and the port stays closed.
                        int baud = int.Parse(cmb_BaudRate.Text);
                        // Parity is taken from the item position, so the parity combo's items must
                        // follow the Parity enum order: None, Odd, Even, Mark, Space.
                        Parity parity = (Parity)cmb_Parity.SelectedIndex;
                        int byteBit = int.Parse(cmb_data.Text);
                        StopBits stop = (StopBits)(cmb_Stop.SelectedIndex + 1);//SelectedIndex:从0开始 1：1位停止位，2：2位停止位，3：1.5停止位
                        // CommandSender.Instance is the shared sender that timer_SPSend_Tick
                        // writes through. It is created before OpenPort and set back to null after
                        // ClosePort.
                        CommandSender.Instance = new CommandSender(com, baud, parity, byteBit, stop, this.logger);
                        OpenPort();
                        logger.Information($"btn_OpenSP_Click: comName({com}),baudrate({baud}),parity({parity}),byteBit({byteBit}),parity({stop} is opened successfully)", "DefaultInformation");
                    }
                }
                else//关闭串口操作
                {
                    // A non-empty queue means a serial exchange is under way, so closing the port
                    // then needs confirmation.
                    if (lisSendOrder.Count > 0)
                    {
                        if (MessageBox.Show("上下位机正在连接通讯，请确认是否关闭？", "UPyTool", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                        {
                            return;
                        }
                    }
                    UIinit();
                    ClosePort();
                    CommandSender.Instance = null;
                    logger.Information("btn_OpenSP_Click:Serial Port is Closed!", "DefaultInformation");
                }
            }
            catch (Exception ex)
            {
                logger.Error("btn_OpenSP_Click:", ex, "DefaultError");
            }
        }

        #endregion

        #region 网络通讯操作

        /// <summary>
        /// 网口连接函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnListen_Click(object sender, EventArgs e)
        {
            try
            {
                // "连接" means the link is down and this click connects it; any other caption
                // disconnects.
                if (btnListen.Text == "连接")
                {
                    if (btn_OpenSP.Text == "关闭")
                    {
                        MessageBox.Show("串口已打开,无法使用网络！");
                        return;
                    }
                    // The device port comes from configuration, not from the form, and must parse
                    // to a value from 1 to IPEndPoint.MaxPort (65535).
                    string DevPort = configHelper.GetConfigCoreAsync().DevPorts;
                    if (string.IsNullOrEmpty(cmb_LocalIP.Text) || string.IsNullOrEmpty(txtDeviceIP.Text) || string.IsNullOrEmpty(DevPort))
                    {
                        this.logger.Warning("请填写网口参数！", "DefaultInformation", null);
                    }
                    else
                    {
                        try
                        {
                            // A non-numeric port throws here and lands in the inner catch, which
                            // reports a failed connection and resets the button colour.
                            int port = Int32.Parse(DevPort);
                            if (port < 1 || port > IPEndPoint.MaxPort)
                            {
                                this.logger.Warning("设备端口号范围为1~65535，请重新填写！", "DefaultInformation", null);
                                MessageBox.Show("设备端口号范围为1~65535，请重新填写！");
                                return;
                            }
                            // Only the text before the first comma of the device box is used as
                            // the device address.
                            string ip = txtDeviceIP.Text.Split(',')[0];
                            // IPAddress.Parse throws on a malformed local or device address, which
                            // the inner catch also reports as a failed connection.
                            this.udpSocketDeviceManager.InitConnector(IPAddress.Parse(cmb_LocalIP.Text), Common.Util.IPAndPortHelper.GetFirstAvailablePort(10000), IPAddress.Parse(ip), port);
                            // The handler is attached to the static Connector only after
                            // InitConnector, so it listens on the connector just created; it is
                            // detached again after CloseConnector.
                            UdpSocketDeviceManager.Connector.OnReceived += Connector_OnReceived;
                            netbtn_color(true);
                        }
                        catch (Exception ex)
                        {
                            this.logger.Error("btnListen_Click:", ex, "DefaultError");
                            OnStatus("", "网络连接失败");
                            MessageBox.Show("网络连接失败");
                            netbtn_color(false);
                        }
                    }
                }//end open listen connect
                else//del connect
                {
                    // NetCommFlag marks a network exchange that is still running, so disconnecting
                    // then needs confirmation.
                    if (NetCommFlag)
                    {
                        if (MessageBox.Show("上下位机正在连接通讯，请确认是否关闭？", "对话框标题", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                        {
                            return;
                        }
                    }
                    try
                    {
                        UIinit();
                        this.udpSocketDeviceManager.CloseConnector();
                        UdpSocketDeviceManager.Connector.OnReceived -= Connector_OnReceived;
                        netbtn_color(false);//初始化绿色
                    }
                    catch (Exception ex)
                    {
                        this.logger.Error("btnListen_Click:", ex, "DefaultError");
                        netbtn_color(false);
                        OnStatus("", "网络断开失败");
                        MessageBox.Show("网络断开失败");
                    }
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("btnListen_Click:", ex, "DefaultError");
                netbtn_color(false);
            }
        }
        #endregion

        #region 端口号IP地址切换

        private void cmb_SPCOM_DropDown(object sender, EventArgs e)
        {
            // The list is rebuilt each time it opens, so newly attached ports appear, sorted by
            // name. The earlier choice is reselected by prefix match; failing that the first port
            // is selected, or none if the list is empty.
            cmb_SPCOM.Items.Clear();
            string[] sPortName = SerialPort.GetPortNames();
            Array.Sort(sPortName);
            cmb_SPCOM.Items.AddRange(sPortName);
            int idx = cmb_SPCOM.FindString(currentSPCom);
            cmb_SPCOM.SelectedIndex = idx >= 0 ? idx : (cmb_SPCOM.Items.Count > 0 ? 0 : -1);
        }

        private void cmb_LocalIP_DropDown(object sender, EventArgs e)
        {
            // NetInit refills the local address list, and the same reselection rule applies.
            NetInit();
            int idx = cmb_LocalIP.FindString(currentNetIp);
            cmb_LocalIP.SelectedIndex = idx >= 0 ? idx : (cmb_LocalIP.Items.Count > 0 ? 0 : -1);
        }

        private void cmb_SPCOM_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.currentSPCom = cmb_SPCOM.Text;
        }

        private void cmb_LocalIP_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.currentNetIp = cmb_LocalIP.Text;
        }
        #endregion

        #region 定时器相关操作
        /// <summary>
        /// Drives the serial queue. Each tick looks only at the head order and acts on its state,
        /// so one order is in flight at a time and the next is sent only after the head has been
        /// removed. States other than unexecuted, waiting and timeout are not set here; the tick
        /// only reacts to them.
        /// </summary>
        private void timer_SPSend_Tick(object sender, EventArgs e)
        {
            // The timer is off during the tick so ticks cannot overlap. The finally block switches
            // it back on for every path, including the early return on an empty queue.
            timer_SPSend.Enabled = false;
            try
            {
                if (lisSendOrder.Count == 0)
                {
                    return;
                }
                orderObject Cmd = lisSendOrder[0];
                switch (Cmd.orderstatus)
                {
                    // First send of an order: both counters reset and the order moves to waiting.
                    case orderStatus.osUnExcuted:
                        orderSendNum = 0; index = 0;
                        Cmd.orderstatus = orderStatus.osWaitResult;
                        CommandSender.Instance.WriteBytes(Cmd.SendText);
                        break;
                    // A failed order drops every queued order, not just the head, which ends the
                    // whole exchange.
                    case orderStatus.osFailure:
                        lisSendOrder.Clear();
                        getDeviceParamsFlag = false;
                        break;
                    // Removing the head lets the next tick send the following order.
                    case orderStatus.osSuccess:
                        lisSendOrder.Remove(Cmd);
                        break;
                    case orderStatus.osWaitResult:
                        // Example with SentNum 3: the order is sent once, then resent at waiting
                        // ticks 10, 20 and 30 as orderSendNum goes 1, 2, 3. Tick 31 sees 3 >= 3
                        // and marks a timeout, so four writes are made in all before giving up.
                        if (orderSendNum >= Cmd.SentNum)
                        {
                            Cmd.orderstatus = orderStatus.osRequestTimeout;
                        }
                        else
                        {
                            index++;
                            if (index == 10)
                            {
                                orderSendNum++;
                                CommandSender.Instance.WriteBytes(Cmd.SendText);
                                index = 0;
                            }
                        }
                        break;
                    // A timeout clears the queue and the fetch flag and reports a serial timeout
                    // in the status bar.
                    case orderStatus.osRequestTimeout:
                        lisSendOrder.Clear();                        
                        OnStatus("", "串口通讯超时");
                        getDeviceParamsFlag = false;
                        break;
                    case orderStatus.osDataComplate:
                        // Only a GetDevParams order acts on this state. Each collected JSON text
                        // becomes a root node tagged 1, then the order is removed and the buffers
                        // are cleared.
                        if (Cmd.orderType == orderType.GetDevParams)
                        {
                            foreach (KeyValuePair<string, StringBuilder> DevJson in diDevParamsJson)
                            {
                                TreeNode nParams = new TreeNode { Tag = 1, Text = DevJson.Key.Replace("/","") };
                                treeView_Params.Nodes.Add(nParams);
                                fillTreeNode(nParams, DevJson.Value.ToString());
                            }
                            lisSendOrder.Remove(Cmd);
                            diDevParamsJson.Clear();
                            getDeviceParamsFlag = false;
                        }
                        break;
                    case orderStatus.osDebugEnd:
                        debugFlag = false;
                        lisSendOrder.Remove(Cmd);
                        OnStatus("", "文件调试完成！");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception abandons the exchange: the queue, the collected JSON and both
                // flags are reset.
                this.logger.Error("timer_SPSend_Tick:", ex, "DefaultError");
                lisSendOrder.Clear();
                diDevParamsJson.Clear();
                this.getDeviceParamsFlag = false;
                this.debugFlag = false;
            }
            finally
            {
                // Invoke runs the re-enable on the UI thread. The fetch button disables the timer
                // and then calls this tick directly, so this is also where the timer comes back on
                // after a serial fetch starts.
                this.Invoke((MethodInvoker)(() =>
                {
                    timer_SPSend.Enabled = true;
                }));
            }
        }
        #endregion

        #region 参数配置
        #region 打开下载文件参数
        /// <summary>
        /// Loads a parameter set from a chosen folder. The tree and both dictionaries are cleared,
        /// and then each JSON file is either kept whole or turned into a root node.
        /// </summary>
        private void toolStripBtn_ParamOpen_Click(object sender, EventArgs e)
        {
            try
            {
                // Ignored while device parameters are being fetched, because both actions fill the
                // same tree.
                if (getDeviceParamsFlag == true) { return; }
                initParamLabel();
                FolderBrowserDialog fb = new FolderBrowserDialog();
                fb.Description = "请选择文件路径";
                fb.SelectedPath = this.paramsFilePath;
                if (fb.ShowDialog() == DialogResult.OK)
                {
                    string filePath = fb.SelectedPath;
                    FileInfo[] fileArrs = FileHelper.GetFileInfos(filePath);
                    this.paramsFilePath = filePath;
                    // An empty folder stops here and keeps the current tree, since the clearing
                    // happens only after this check.
                    if (fileArrs.Length == 0)
                    {
                        MessageBox.Show("Params文件下无json文件");
                        return;
                    }
                    treeView_Params.Nodes.Clear();
                    lisTreeView.Clear();
                    keyValuePairsNodeinfo.Clear();
                    String nameKey = "";
                    foreach (FileInfo FInfo in fileArrs)
                    {
                        // Only names containing ".json" are read. Names that also contain
                        // "_format" are stored whole; every other file becomes a root node tagged
                        // 1, named after the file and filled by fillTreeNode.
                        if (FInfo.Name.Contains(".json"))
                        {
                            nameKey = FInfo.Name.Replace("/", "");
                            if (nameKey.Contains("_format"))
                            {
                                using (StreamReader sr = File.OpenText(FInfo.FullName))
                                {
                                    string jsonText = sr.ReadToEnd();
                                    // The cast throws if the file's top level is not a JSON
                                    // object. The catch below logs it, and the files after it are
                                    // not loaded.
                                    JObject value = (JObject)JsonConvert.DeserializeObject(jsonText);
                                    // On an existing key the update delegate returns the stored
                                    // value, so the content loaded first is kept.
                                    this.keyValuePairsNodeinfo.AddOrUpdate(nameKey, value, (k, v) => { return v; });
                                }
                            }
                            else
                            {
                                TreeNode nParams = new TreeNode { Tag = 1, Text = nameKey };
                                treeView_Params.Nodes.Add(nParams);
                                using (StreamReader sr = File.OpenText(FInfo.FullName))
                                {
                                    string jsonText = sr.ReadToEnd();
                                    fillTreeNode(nParams, jsonText);
                                }
                                treeView_Params.ExpandAll();
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                this.logger.Error("toolStripBtn_ParamOpen_Click:", ex, "DefaultError");
            }
        }
        #endregion

        #region 保存参数到文件
        /// <summary>
        /// Writes the tree's parameter objects and the format files back to disk as JSON, after a
        /// confirmation.
        /// </summary>
        private void toolStripBtn_ParamSave_Click(object sender, EventArgs e)
        {
            // With no tree nodes there is nothing to save.
            if (treeView_Params.Nodes.Count == 0)
            {
                return;
            }
            if (MessageBox.Show("否确认将树状图数据保存到文件?", "UPyTool", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
            {
                return;
            }
            // If the folder dialog is cancelled nothing is saved.
            if (this.paramsFilePath == "")
            {
                FolderBrowserDialog fb = new FolderBrowserDialog();
                fb.Description = "请选择文件路径";
                if (fb.ShowDialog() == DialogResult.OK)
                {
                    this.paramsFilePath = fb.SelectedPath;
                }
                else
                {
                    return;
                }
            }
            // Each lisTreeView entry is written to the chosen folder, with ".json" appended only
            // if the key lacks it. For example, key "net" writes net.json, overwriting any
            // existing file.
            foreach (KeyValuePair<string, JObject> lisData in lisTreeView)
            {
                string path = Path.Combine(paramsFilePath, (lisData.Key.Contains(".json") ? lisData.Key : lisData.Key + ".json"));
                if (!this.lisTreeView.TryGetValue(lisData.Key, out JObject value))
                {
                    throw new KeyNotFoundException(lisData.Key);
                }
                if (!File.Exists(path))
                {
                    File.Create(path).Close();
                }
                File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
            }
            // Format entries are written back under their own file names without indentation.
            foreach (KeyValuePair<string, JObject> lisInfoData in this.keyValuePairsNodeinfo)
            {
                string path = Path.Combine(paramsFilePath, (lisInfoData.Key.Contains(".json") ? lisInfoData.Key : lisInfoData.Key + ".json"));
                if (!this.keyValuePairsNodeinfo.TryGetValue(lisInfoData.Key, out JObject value))
                {
                    throw new KeyNotFoundException(lisInfoData.Key);
                }
                if (!File.Exists(path))
                {
                    File.Create(path).Close();
                }
                File.WriteAllText(path, JsonConvert.SerializeObject(value));
            }
            OnStatus("", "Json文件保存成功！");
        }
        #endregion

        #region 获取设备参数
        /// <summary>
        /// Fetches device parameters over whichever link is open. The network branch runs a connect
        /// handshake and the "rpd" request inline; on success it sets getDeviceParamsFlag and
        /// enables timer_Timeout. The serial branch queues the same two steps plus a stop order,
        /// for timer_SPSend_Tick to send.
        /// </summary>
        private async void toolStripBtn_ParamDevData_Click(object sender, EventArgs e)
        {
            try
            {
                RpdProto rpd = new RpdProto
                {
                    Fun = "rpd",
                    Len = 0
                };
                // The request is the JSON of RpdProto followed by a "\0" terminator. Its length,
                // which counts that terminator, is sent as the data length.
                string sendDataJson = JsonConvert.SerializeObject(rpd) + "\0";
                // The network link is checked first; btnListen showing "断开" means it is connected.
                if (btnListen.Text == "断开")
                {
                    // NetCommFlag is not cleared on the success path here, so further clicks are
                    // ignored while it stays set.
                    if (NetCommFlag == true) { return; }
                    treeView_Params.Nodes.Clear();
                    lisTreeView.Clear();
                    NetCommFlag = true;
                    sbDevParamsPaJson = new StringBuilder();
                    FmSum = 0;
                    paramsName = "";
                    diDevParamsJson.Clear();
                    byte[] buildConnectDatas = BuildOrders.ToBuildConnect(this.talkLength);
                    // Connect handshake: the reply, or the failure after the retries given to
                    // SendWaitRecv, is parsed into an OrderResult.
                    OrderResult cmdRes = OrderResult.parseOrderResult(await udpSocketDeviceManager.SendWaitRecv(buildConnectDatas, TimeSpan.FromSeconds(1), 3));
                    if (cmdRes.Type == OrderResultType.OK)
                    {
                        this.logger.Information("上下位机连接成功！", "DefaultInformation");
                        this.OnStatus("", "上下位机连接成功！");
                        // The device's reply sets the data length used for later connect orders.
                        this.talkLength = cmdRes.DataLength;
                        byte[] buildRpdDatas = BuildOrders.ToBuildSingleData((ushort)sendDataJson.Length, sendDataJson);
                        cmdRes = OrderResult.parseOrderResult(await this.udpSocketDeviceManager.SendWaitRecv(buildRpdDatas, TimeSpan.FromSeconds(1), 3));
                        if (cmdRes.Type == OrderResultType.OK)
                        {
                            this.OnStatus("", "等待设备返回参数");
                            this.getDeviceParamsFlag = true;
                            timer_Timeout.Enabled = true;
                            this.logger.Information("网络连接等待参数返回开启timer", "DefaultInformation");
                        }
                        else if (cmdRes.Type == OrderResultType.ERR)
                        {
                            this.OnStatus("", "获取设备参数失败");
                            this.logger.Information("获取设备参数失败", "DefaultInformation");
                            this.NetCommFlag = false;
                        }
                    }
                    else if (cmdRes.Type == OrderResultType.ERR)
                    {
                        this.OnStatus("", "上下位机连接失败");
                        this.logger.Information("上下位机连接失败", "DefaultInformation");
                        this.NetCommFlag = false;
                    }
                }//end socket struct
                else if (btn_OpenSP.Text == "关闭")
                {
                    // A non-empty queue means a serial exchange is still running, so the click is
                    // ignored.
                    if (lisSendOrder.Count > 0) { return; };
                    treeView_Params.Nodes.Clear();
                    lisTreeView.Clear();
                    lisSendOrder.Clear();
                    // The timer stops while the queue is rebuilt. The direct tick call below
                    // switches it back on in its finally block.
                    timer_SPSend.Enabled = false;
                    // Serial fetches always start from the default data length of 1024.
                    this.talkLength = 1024;
                    sbDevParamsPaJson = new StringBuilder();
                    FmSum = 0;
                    paramsName = "";
                    diDevParamsJson.Clear();
                    // Three orders, each allowing 3 resends: connect, the rpd request, and stop.
                    // Each is sent only after the one before it has been removed as successful.
                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildConnect(this.talkLength), 3, orderStatus.osUnExcuted, orderType.GetDevParams));
                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildSingleData((ushort)sendDataJson.Length, sendDataJson), 3, orderStatus.osUnExcuted, orderType.GetDevParams));
                    lisSendOrder.Add(new orderObject(BuildOrders.ToBuildDatasStop(), 3, orderStatus.osUnExcuted, orderType.GetDevParams));
                    // Runs the first tick at once, so the connect order goes out without waiting
                    // for the timer interval.
                    timer_SPSend_Tick(null, null);
                }
                else
                {
                    MessageBox.Show("请先建立通讯！");
                }
            }
            catch (TaskCanceledException ex)
            {
                this.logger.Error("toolStripBtn_ParamDevData_Click:", ex, "DefaultError");
                NetCommFlag = false;
                this.getDeviceParamsFlag = false;
                OnStatus("", "网络通讯超时！");
            }
            catch (Exception ex)
            {
                this.logger.Error("toolStripBtn_ParamDevData_Click:", ex, "DefaultError");
                NetCommFlag = false;
            }
        }
        #endregion 

        #region 下载参数
        /// <summary>
        /// Parses the edited parameter text into named JSON blocks and writes each block back into
        /// the matching root node of treeView_Params. Over the network this follows a connect
        /// handshake; over serial it runs when the queue is idle.
        /// </summary>
        private async void toolStripBtn_ParamDowload_Click(object sender, EventArgs e)
        {
            try
            {
                // The click is ignored while txt_ParamsData has focus.
                List<Control> preventList = new List<Control>();
                preventList.Add(txt_ParamsData);
                bool b = preventList.Exists(c => c.Focused);
                if (b == true) { return; }
                if (MessageBox.Show("确认下载到设备?", "UPyTool", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.Cancel)
                {
                    return;
                }
                if (btnListen.Text == "断开")
                {
                    // NetCommFlag is held for the rest of this branch and cleared on every exit
                    // from the parser.
                    if (NetCommFlag == true) { return; }
                    NetCommFlag = true;
                    byte[] buildConnectDatas = BuildOrders.ToBuildConnect(this.talkLength);
                    OrderResult cmdRes = OrderResult.parseOrderResult(await this.udpSocketDeviceManager.SendWaitRecv(buildConnectDatas, TimeSpan.FromSeconds(1), 3));
                    if (cmdRes.Type == OrderResultType.OK)
                    {
                        this.logger.Warning("上下位机连接成功！", "DefaultInformation", null);
                        this.OnStatus("", "上下位机连接成功！");
                        this.talkLength = cmdRes.DataLength;
                        // Block parser: t marks the header line of the current block, and a line
                        // holding "}" closes it; the next non-empty line heads the next block.
                        // Every line between the header and the closing line becomes one JSON
                        // property.
                        int t = 0;
                        int j = 0;
                        // The node index is linenum - 8, so the k-th parsed block is written into
                        // root node k.
                        int linenum = 8;
                        Dictionary<string, JObject> diSLData = new Dictionary<string, JObject>();
                        // Blank lines are skipped, so they never become a block header.
                        for (int i = 0; i < this.txt_ParamsData.Lines.Length; i++)
                        {
                            string str = this.txt_ParamsData.Lines[i];
                            if (str == "")
                            {
                                continue;
                            }
                            // j counts the non-empty lines of the current block. While j is 0, the
                            // line is taken as the block header and its index is saved in t.
                            if (j == 0)
                            {
                                t = i;
                            }
                            j = j + 1;
                            // ~x != 0 holds exactly when x != -1, so this tests whether the line
                            // contains "[root]". Such a line sets t to 0 and is never treated as a
                            // closer.
                            if (~str.IndexOf("[root]", 0) != 0)
                            {
                                t = 0;
                            }
                            else if (str.Substring(0, 1) == "}" || ~str.IndexOf("}", 0) != 0)
                            {
                                JObject dest = new JObject();
                                try
                                {
                                    // Each line strictly between the header and the closer is one
                                    // property. Its last character is dropped and the rest is
                                    // wrapped in braces, so "baud": 9600, becomes {"baud": 9600}
                                    // and is merged into dest. Every property line, the last
                                    // included, therefore needs one trailing character such as a
                                    // comma, and a blank line inside a block makes Substring
                                    // throw.
                                    for (int p = t + 1; p < i; p++)
                                    {
                                        string kvsj = this.txt_ParamsData.Lines[p];
                                        string kv = kvsj.Substring(0, kvsj.Length - 1);
                                        JObject value = (JObject)JsonConvert.DeserializeObject<object>("{" + kv + "}");
                                        dest.Merge(value);
                                    }
                                    // A repeated header text aborts the download. The warning
                                    // gives the 1-based line t + 1, OnStatus receives the header's
                                    // first character offset, and the affected node is relabelled
                                    // and turned red.
                                    if (diSLData.ContainsKey(this.txt_ParamsData.Lines[t]))
                                    {
                                        linenum++;
                                        TreeNode nNode = this.index < 1 ? new TreeNode() : treeView_Params.Nodes[index - 1];
                                        nNode.Tag = 0;
                                        nNode.Text = this.txt_ParamsData.Lines[t];
                                        nNode.ForeColor = Color.Red;
                                        if (this.index >= 1) this.treeView_Params.Nodes[index - 1] = nNode;
                                        this.logger.Warning("检测到数据存在重复键名(" + this.txt_ParamsData.Lines[t] + ")，请检查修正后再下载！\r\n跳转到行数：" + (t + 1).ToString(), "DefaultInformation", null);
                                        OnStatus("", "检测到数据存在重复键名(" + this.txt_ParamsData.Lines[t] + ")，请检查修正后再下载！", this.txt_ParamsData.GetFirstCharIndexFromLine(t));
                                        NetCommFlag = false;
                                        return;
                                    }
                                    // After the entry is added, j = 0 makes the next non-empty
                                    // line the header of the next block.
                                    diSLData.Add(this.txt_ParamsData.Lines[t], dest);
                                    j = 0;
                                }
                                catch (Exception)
                                {
                                    this.logger.Warning("数据键名存在无效字符导致无法下载！", "DefaultInformation", null);
                                    OnStatus("", "数据键名存在无效字符导致无法下载！", this.txt_ParamsData.GetFirstCharIndexFromLine(t));
                                    NetCommFlag = false;
                                    return;
                                }
                            }
                        }
                        linenum = 8;
                        // Each parsed block is written back through fillTreeNode into the root
                        // node at the same position. If there are more blocks than root nodes, the
                        // indexer throws and the outer catch handles it.
                        foreach (KeyValuePair<string, JObject> dispiData in diSLData)
                        {
                            fillTreeNode(this.treeView_Params.Nodes[linenum - 8], dispiData.Value.ToString());
                            linenum++;
                        }
                        // The network flag is released once parsing and the tree update have
                        // finished.
                        NetCommFlag = false;
                    }
                    else if (cmdRes.Type == OrderResultType.ERR)
                    {
                        this.OnStatus("", "上下位机连接失败");
                        this.logger.Information("上下位机连接失败", "DefaultInformation");
                        this.NetCommFlag = false;
                    }
                }//end socket struct
                else if (btn_OpenSP.Text == "关闭")
                {
                    // A busy serial queue means an exchange is running, so the download is
                    // skipped.
                    if (lisSendOrder.Count > 0) { return; };
                    int t = 0;
                    int j = 0;
                    int linenum = 8;
                    Dictionary<string, JObject> diSLData = new Dictionary<string, JObject>();
                    for (int i = 0; i < this.txt_ParamsData.Lines.Length; i++)
                    {
                        string str = this.txt_ParamsData.Lines[i];
                        if (str == "")
                        {
                            continue;
                        }
                        if (j == 0)
                        {
                            t = i;
                        }
                        j = j + 1;
                        if (~str.IndexOf("[root]", 0) != 0)
                        {
                            t = 0;
                        }
                        else if (str.Substring(0, 1) == "}" || ~str.IndexOf("}", 0) != 0)
                        {
                            JObject dest = new JObject();
                            try
                            {
                                for (int p = t + 1; p < i; p++)
                                {
                                    string kvsj = this.txt_ParamsData.Lines[p];
                                    string kv = kvsj.Substring(0, kvsj.Length - 1);
                                    JObject value = (JObject)JsonConvert.DeserializeObject<object>("{" + kv + "}");
                                    dest.Merge(value);
                                }
                                // A duplicate header aborts here just as in the network branch,
                                // with the same line number and offset reporting.
                                if (diSLData.ContainsKey(this.txt_ParamsData.Lines[t]))
                                {
                                    linenum++;
                                    TreeNode nNode = this.index < 1 ? new TreeNode() : treeView_Params.Nodes[index - 1];
                                    nNode.Tag = 0;
                                    nNode.Text = this.txt_ParamsData.Lines[t];
                                    nNode.ForeColor = Color.Red;
                                    if (this.index >= 1) this.treeView_Params.Nodes[index - 1] = nNode;
                                    this.logger.Warning("检测到数据存在重复键名(" + this.txt_ParamsData.Lines[t] + ")，请检查修正后再下载！\r\n跳转到行数：" + (t + 1).ToString(), "DefaultInformation", null);
                                    OnStatus("", "检测到数据存在重复键名(" + this.txt_ParamsData.Lines[t] + ")，请检查修正后再下载！", this.txt_ParamsData.GetFirstCharIndexFromLine(t));
                                    return;
                                }
                                diSLData.Add(this.txt_ParamsData.Lines[t], dest);
                                j = 0;
                            }
                            catch (Exception)
                            {
                                this.logger.Warning("数据键名存在无效字符导致无法下载！", "DefaultInformation", null);
                                OnStatus("", "数据键名存在无效字符导致无法下载！", this.txt_ParamsData.GetFirstCharIndexFromLine(t));
                                return;
                            }
                        }
                    }
                    linenum = 8;
                    // Writes the parsed blocks back into the root nodes in the same order as the
                    // network branch.
                    foreach (KeyValuePair<string, JObject> dispiData in diSLData)
                    {
                        fillTreeNode(this.treeView_Params.Nodes[linenum - 8], dispiData.Value.ToString());
                        linenum++;
                    }
                }
                else
                {
                    MessageBox.Show("请先建立通讯！");
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("toolStripBtn_ParamDowload_Click:", ex, "DefaultError");
                NetCommFlag = false;
            }
        }
        #endregion
        #endregion
    }
}
