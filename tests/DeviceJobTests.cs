/*
 * Drives each device job through the main window's buttons against the board process of
 * BoardFixture, then checks the result in the board's storage folder or in the lines the board
 * printed. Theories fed by LinkKinds run a job once over UDP and once over the serial port. Where
 * the two links need a different value or button, InlineData carries it instead. Links opens a
 * window on the chosen link. Ui runs control access on the UI thread, clicks buttons and answers
 * the message boxes and dialogs that a click opens. The Board collection shares one fixture with
 * LinkTests, and xUnit runs the classes of one collection one after another.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Tests.Helpers;
using UPyTool;
using Xunit;

namespace Tests
{
    /// <summary>Each device job from its own button, over UDP and over the serial port.</summary>
    [Collection("Board")]
    public class DeviceJobTests
    {
        /// <summary>
        /// The shared fixture, used to read the files the board stored and the lines it printed.
        /// </summary>
        private readonly BoardFixture board;

        public DeviceJobTests(BoardFixture board)
        {
            this.board = board;
        }

        public static TheoryData<string> LinkKinds => new TheoryData<string> { "udp", "serial" };

        /// <summary>
        /// Connects a new main window over the named link through Links and runs job with it.
        /// </summary>
        private static void Run(string link, Action<frmMain> job) => Links.Run(Links.Connect(link), job);

        [Theory]
        [MemberData(nameof(LinkKinds))]
        public void ReadingParametersFillsTheTreeWithEachFileOfTheBoard(string link) => Run(link, form =>
        {
            // The tree gets one top node per parameter file. Under net.json each value shows as
            // key:"value", including the long comment that takes several frames to arrive.
            var tree = Links.ReadParams(form);
            Ui.Run(() =>
            {
                Assert.Equal(new[] { "cfg.json", "net.json" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                var net = tree.Nodes[1].Nodes.Cast<TreeNode>().Select(n => n.Text).ToList();
                Assert.Contains("hostname:\"upy-board-in-the-laboratory\"", net);
                Assert.Contains("comment:\"network settings of the stand-in board, long enough to need several frames\"", net);
                // Format files are kept by file name, with each key's disc text, so the tree can
                // show what a value means.
                var formats = Ui.Field<ConcurrentDictionary<string, JObject>>(form, "keyValuePairsNodeinfo");
                Assert.Equal("超时(毫秒)", (string)formats["net_format.json"]["timeout"]["disc"]);
                Assert.True(formats.ContainsKey("cfg_format.json"));
            });
        });

        /// <summary>
        /// Each link writes its own timeout because both share one board storage; waiting for this
        /// run's value cannot be satisfied by a file the other run left.
        /// </summary>
        [Theory]
        [InlineData("udp", "1600")]
        [InlineData("serial", "1700")]
        public void DownloadingParametersLeavesTheTreeValuesInTheBoardFiles(string link, string timeout) => Run(link, form =>
        {
            var tree = Links.ReadParams(form);
            Ui.Run(() =>
            {
                // Selects the timeout node, types the new value and applies it to the tree before
                // anything is sent.
                tree.SelectedNode = tree.Nodes[1].Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith("timeout:"));
                Ui.Field<TextBox>(form, "txt_ParamsData").Text = timeout;
                Ui.Field<Button>(form, "btn_ModifyParams").PerformClick();
            });
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_ParamDowload"));
            // Answering the confirmation with OK is what lets the download go ahead.
            Assert.Equal("是否确认将树状图数据下载到设备?", Ui.AnswerMessage());
            // The tree's values are read after confirming, so they include the edited timeout that
            // the board files must match.
            var expected = Ui.Run(() => Ui.Field<ConcurrentDictionary<string, JObject>>(form, "lisTreeView"));
            // The wait ends once net.json on the board holds the new timeout. Both files must then
            // equal the tree's JSON exactly.
            Assert.True(Ui.WaitFor(() => BoardParam("net.json")?["timeout"]?.ToString() == timeout));
            Assert.True(JToken.DeepEquals(expected["net.json"], BoardParam("net.json")));
            Assert.True(JToken.DeepEquals(expected["cfg.json"], BoardParam("cfg.json")));
        });

        /// <summary>
        /// Gives null while the file is missing, busy or only half written, so a WaitFor loop keeps
        /// polling instead of failing.
        /// </summary>
        private JObject BoardParam(string name)
        {
            try
            {
                return JObject.Parse(File.ReadAllText(board.File("params", name)));
            }
            catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// The restart button sits on a different tab for each link; Click brings that tab forward
        /// first.
        /// </summary>
        [Theory]
        [InlineData("udp", "toolStrip_ParamRestart")]
        [InlineData("serial", "toolStrip_DebugRestart")]
        public void RestartSendsRebootToTheBoard(string link, string button) => Run(link, form =>
        {
            Ui.Click(Ui.Field<ToolStripButton>(form, button));
            Assert.True(Ui.WaitFor(() => board.Received($"[{link}] command reboot")));
        });

        [Theory]
        [MemberData(nameof(LinkKinds))]
        public void DownloadingCheckedProgramFilesStoresThemUnderTheBoardPath(string link) => Run(link, form =>
        {
            var project = ProgramFolder();
            OpenProgramFolder(form, project);
            // Over UDP, a download with nothing checked is refused with a prompt first.
            if (link == "udp")
            {
                Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_DebugDownload"));
                Assert.Equal("请选择需要下载的文件", Ui.AnswerMessage());
            }
            Check(form, "main.py", "big.py");
            var boardPath = Ui.Field<ToolStripTextBox>(form, "tstb_BoardPath");
            // The board path gets the link's name, so files sent over the two links land in
            // separate folders.
            Ui.Run(() => boardPath.Text = $"/{link}/");
            Ui.Run(() => form.Width += 80);
            // After the window widens by 80, the board path box must stay 200 wide.
            Assert.Equal(200, Ui.Run(() => boardPath.Control.Width));
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_DebugDownload"));
            // big.py sits in lib/ locally but is expected directly under the board path, next to
            // main.py.
            Assert.True(Ui.WaitFor(() => SameFile(Path.Combine(project, "lib", "big.py"), board.File("files", link, "big.py"))));
            Assert.True(SameFile(Path.Combine(project, "main.py"), board.File("files", link, "main.py")));
        });

        [Theory]
        [MemberData(nameof(LinkKinds))]
        public void DownloadingFirmwareStoresTheChosenFile(string link) => Run(link, form =>
        {
            var firmware = Path.Combine(ProgramFolder(), $"firmware-{link}.bin");
            // Builds 600 bytes of 1 + i * 37 % 255, so each byte is from 1 to 255 (for i = 7, 259
            // % 255 = 4, giving 5). A byte-by-byte comparison shows the whole image arrived
            // unchanged.
            var image = Enumerable.Range(0, 600).Select(i => (byte)(1 + i * 37 % 255)).ToArray();
            File.WriteAllBytes(firmware, image);
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStrip_DownFw"));
            Ui.ChooseFile(firmware);
            // The board stores the firmware under the same file name in its firmware folder.
            var stored = board.File("firmware", Path.GetFileName(firmware));
            Assert.True(Ui.WaitFor(() => File.Exists(stored) && File.ReadAllBytes(stored).SequenceEqual(image)));
        });

        [Theory]
        [MemberData(nameof(LinkKinds))]
        public void StartingDebugShowsTheBoardLogInItsColours(string link) => Run(link, form =>
        {
            // Acknowledgements are counted from the value before the run, since earlier tests on
            // the same board already added some.
            var acknowledged = board.Count($"[{link}] log acknowledged");
            var log = StartDebug(form);
            Assert.True(Ui.WaitFor(() => board.Count($"[{link}] log acknowledged") >= acknowledged + 3));
            Ui.Run(() =>
            {
                // The checks read the colour of each line in the log box, and so they must run on
                // the UI thread.
                Assert.Equal(Color.FromArgb(255, 54, 182), Ui.ColourOf(log, "debug start main.py"));
                Assert.Equal(Color.FromArgb(55, 255, 220), Ui.ColourOf(log, "hello from the board"));
                Assert.Equal(Color.FromArgb(255, 95, 95), Ui.ColourOf(log, "error: sensor not found"));
            });
        });

        [Theory]
        [MemberData(nameof(LinkKinds))]
        public void StoppingDebugEndsTheRunAndLeavesDebugMode(string link) => Run(link, form =>
        {
            var log = StartDebug(form);
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_DebugStop"));
            // Stopping is done when the log shows "debug stop", debugFlag is cleared and the link
            // is idle again.
            Assert.True(Ui.WaitFor(() => log.Text.Contains("debug stop") && !Ui.Field<bool>(form, "debugFlag") && Links.Idle(form)));
        });

        [Theory]
        [MemberData(nameof(LinkKinds))]
        public void SendingACommandReachesTheBoard(string link) => Run(link, form =>
        {
            var command = Ui.Field<TextBox>(form, "txtSendCmd");
            // Over UDP, an empty command is refused with a prompt before anything is sent.
            if (link == "udp")
            {
                Ui.Click(Ui.Field<Button>(form, "btn_Send"));
                Assert.Equal("请输入要发送的指令！", Ui.AnswerMessage());
            }
            // The second command carries 100 three-byte UTF-8 characters, so it is much longer
            // than the first. It must reach the board and appear in the debug log just the same.
            foreach (var text in new[] { $"print('{link}')", $"# {link} " + new string('中', 100) })
            {
                Ui.Run(() => command.Text = text);
                Ui.Click(Ui.Field<Button>(form, "btn_Send"));
                Assert.True(Ui.WaitFor(() => board.Received($"[{link}] command {text}")), text);
                Assert.True(Ui.WaitFor(() => Links.Idle(form) && Ui.Field<RichTextBox>(form, "rchtxt_DebugInfo").Text.Contains(text)));
            }
            // In debug mode a command still has to reach the board.
            StartDebug(form);
            Ui.Run(() => command.Text = $"x = '{link} debug'");
            Ui.Click(Ui.Field<Button>(form, "btn_Send"));
            Assert.True(Ui.WaitFor(() => board.Received($"[{link}] command x = '{link} debug'")));
        });

        [Theory]
        [InlineData("udp", "网络通讯超时！")]
        [InlineData("serial", "串口通讯超时")]
        public void ABoardThatStopsAnsweringTimesOutAndTheProgramIsUsableAgain(string link, string message) => Run(link, form =>
        {
            var mute = board.File("mute");
            // While a file named mute is in the board storage, this test expects the board to give
            // no answer, so the window reports the link's timeout text.
            File.WriteAllText(mute, "");
            try
            {
                Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_ParamDevData"));
                // The wait allows 15 s, longer than the usual 10 s, so the window's own timeout
                // can run out first.
                Assert.True(Ui.WaitFor(() => Links.Status(form) == message, 15000));
            }
            finally
            {
                // The mute file is deleted even if the wait fails, so later tests get answers
                // again.
                File.Delete(mute);
            }
            // Reading the parameters again proves the window works after the timeout.
            Links.ReadParams(form);
        });

        /// <summary>A local program folder: main.py and, in lib/, a file larger than one packet.</summary>
        private static string ProgramFolder()
        {
            var folder = Ui.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "lib"));
            File.WriteAllText(Path.Combine(folder, "main.py"), "print('hello')\n");
            // Thirty lines, each with a Chinese comment, make big.py large.
            File.WriteAllText(Path.Combine(folder, "lib", "big.py"), string.Concat(Enumerable.Range(0, 30).Select(i => $"value_{i} = {i} * 2  # 注释\n")));
            return folder;
        }

        private static void OpenProgramFolder(frmMain form, string folder)
        {
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_DebugOpen"));
            Ui.ChooseFolder(folder);
            // Opening is done once the file tree has its single root node for the folder.
            Assert.True(Ui.WaitFor(() => Ui.Field<TreeView>(form, "treeView_PyFlie").Nodes.Count == 1));
        }

        private static void Check(frmMain form, params string[] names)
        {
            Ui.Run(() =>
            {
                // Checks matching nodes at any depth, so big.py inside lib is found too.
                foreach (var node in Ui.All(Ui.Field<TreeView>(form, "treeView_PyFlie").Nodes).Where(n => names.Contains(n.Text)))
                    node.Checked = true;
            });
        }

        /// <summary>Starts debugging main.py, which the board holds at its root, and waits for its last line.</summary>
        private static RichTextBox StartDebug(frmMain form)
        {
            var folder = Ui.NewFolder();
            // The local main.py is empty; only the checked name matters here.
            File.WriteAllText(Path.Combine(folder, "main.py"), "");
            OpenProgramFolder(form, folder);
            Check(form, "main.py");
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_DebugRun"));
            var log = Ui.Field<RichTextBox>(form, "rchtxt_DebugInfo");
            // Waits until the last expected log line has been shown and debugFlag is set.
            Assert.True(Ui.WaitFor(() => log.Text.Contains("error: sensor not found") && Ui.Field<bool>(form, "debugFlag")));
            return log;
        }

        /// <summary>
        /// A missing board file counts as different, so polling goes on until it exists with the
        /// same text.
        /// </summary>
        private static bool SameFile(string expected, string actual) =>
            File.Exists(actual) && File.ReadAllText(expected) == File.ReadAllText(actual);
    }
}
