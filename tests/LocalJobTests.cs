/*
 * Exercises the main window's offline features: loading a parameter folder into a tree, showing
 * and editing values against their format descriptions, saving them back, loading Python files
 * into the program tree, spreading check marks in that tree, colouring debug log text, and asking
 * before closing while a link runs. Most tests get a fresh frmMain through Run, and each test
 * reaches controls and private fields by their names given as strings, so those strings must match
 * frmMain's fields. Parameter tests work on a temporary copy of the sample files made by
 * ParamFolder and loaded by OpenParams.
 */
using Common.Abstracts.Configurations;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Tests.Helpers;
using UPyTool;
using Xunit;

namespace Tests
{
    /// <summary>The jobs that need no board, from the window's own controls.</summary>
    public class LocalJobTests
    {
        /// <summary>
        /// Passes a newly made main form together with the test body to Links.Run, so each test
        /// that uses it starts from a form of its own.
        /// </summary>
        private static void Run(Action<frmMain> job) => Links.Run(Ui.NewMainForm(), job);

        /// <summary>A parameter folder with the sample board's cfg.json and its _format file.</summary>
        private static string ParamFolder()
        {
            // Copies the sample cfg.json and its cfg_format.json into a new folder, so edits and
            // saves never touch the sample files themselves.
            var folder = Ui.NewFolder();
            foreach (var name in new[] { "cfg.json", "cfg_format.json" })
                File.Copy(Path.Combine("sample", "params", name), Path.Combine(folder, name));
            // A non-JSON file sits beside them, so the open step must skip it; the first test
            // expects cfg.json to be the only top node.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a parameter file");
            return folder;
        }

        private static TreeView OpenParams(frmMain form, string folder)
        {
            // Opening takes two steps, the toolbar button and then the folder choice; the tree
            // must have gained nodes before it is returned, so callers can look nodes up at once.
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_ParamOpen"));
            Ui.ChooseFolder(folder);
            var tree = Ui.Field<TreeView>(form, "treeView_Params");
            Assert.True(Ui.WaitFor(() => tree.Nodes.Count > 0));
            return tree;
        }

        /// <summary>
        /// Searches every node yielded by Ui.All, not only the top level, and takes the first one
        /// whose text matches exactly; First throws when none matches, so a wrong text fails the
        /// test at that point.
        /// </summary>
        private static TreeNode Node(TreeView tree, string text) =>
            Ui.All(tree.Nodes).First(n => n.Text == text);

        [Fact]
        public void OpeningAParameterFolderMakesEachJsonFileATopNodeAndKeepsFormatFilesAside() => Run(form =>
        {
            var tree = OpenParams(form, ParamFolder());
            Ui.Run(() =>
            {
                // Only cfg.json becomes a top node; its children show key and value joined by a
                // colon, as in baud:115200.
                Assert.Equal(new[] { "cfg.json" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Contains("baud:115200", tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                // The _format file is kept out of the tree and stored in keyValuePairsNodeinfo
                // under its file name instead.
                Assert.True(Ui.Field<ConcurrentDictionary<string, JObject>>(form, "keyValuePairsNodeinfo").ContainsKey("cfg_format.json"));
            });

            // A second open on a folder with no JSON files must bring up the no-json message.
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_ParamOpen"));
            Ui.ChooseFolder(Ui.NewFolder());
            Assert.Equal("Params文件下无json文件", Ui.AnswerMessage());
        });

        [Fact]
        public void SelectingAParameterShowsItsValueAndDescriptionAndLocksNosetOnes() => Run(form =>
        {
            var tree = OpenParams(form, ParamFolder());
            Ui.Run(() =>
            {
                // A leaf's text is split at the colon: baud:115200 puts "baud:" in lbl_ParamName
                // and "115200" in txt_ParamsData; the info box then lists description, type and
                // allowed values from the format file, each line ending in CRLF.
                tree.SelectedNode = Node(tree, "baud:115200");
                Assert.Equal(("baud:", "115200"), (Ui.Field<Label>(form, "lbl_ParamName").Text, Ui.Field<TextBox>(form, "txt_ParamsData").Text));
                var info = Ui.Field<TextBox>(form, "txt_ParamsInfo");
                Assert.Equal("参数描述:波特率\r\n参数类型:整数\r\n参数范围:[9600,57600,115200]\r\n", info.Text);

                tree.SelectedNode = Node(tree, "level:50");
                // A parameter with a range and a step shows the range line ending in a colon,
                // followed by a step line; this step of 5 is what the modify theory relies on.
                Assert.Equal("参数描述:亮度\r\n参数类型:整数\r\n参数范围:[0,100]:\r\n递增步长:5\r\n", info.Text);

                // Nodes that carry no value, such as led and 0, show only their one description
                // line.
                tree.SelectedNode = Node(tree, "led");
                Assert.Equal("指示灯参数\r\n", info.Text);

                tree.SelectedNode = Node(tree, "0");
                Assert.Equal("第一路继电器\r\n", info.Text);

                // mode is not settable, so the info box shows only the lock message, and both the
                // value box and the modify button are disabled.
                tree.SelectedNode = Node(tree, "mode:1");
                Assert.Equal("此参数不可配置！\r\n", info.Text);
                Assert.False(Ui.Field<TextBox>(form, "txt_ParamsData").Enabled);
                Assert.False(Ui.Field<Button>(form, "btn_ModifyParams").Enabled);
            });
        });

        /// <summary>
        /// Each row gives node text, new value, and the node text expected afterwards, or null when
        /// the value must be rejected. The rejected rows are 12345, which is not in baud's list;
        /// 37, which falls between steps of 5; 105, which is above level's range of 0 to 100; and a
        /// 21-character name.
        /// </summary>
        [Theory]
        [InlineData("baud:115200", "57600", "baud:57600")]
        [InlineData("level:50", "35", "level:35")]
        [InlineData("name:\"board\"", "board-2", "name:\"board-2\"")]
        [InlineData("baud:115200", "12345", null)]
        [InlineData("level:50", "37", null)]
        [InlineData("level:50", "105", null)]
        [InlineData("name:\"board\"", "a-name-longer-than-16", null)]
        public void ModifyingAParameterChecksTheValueAgainstItsDescription(string node, string value, string changed) => Run(form =>
        {
            var tree = OpenParams(form, ParamFolder());
            // The JObject that lisTreeView holds for cfg.json is saved as text beforehand, so a
            // rejected edit can be shown to leave the whole document unchanged.
            var json = Ui.Field<ConcurrentDictionary<string, JObject>>(form, "lisTreeView")["cfg.json"];
            var before = json.ToString();
            // The node object itself is kept, because after a successful edit its Text changes and
            // a lookup by the old text would fail.
            var selected = Ui.Run(() => tree.SelectedNode = Node(tree, node));
            Ui.Run(() => Ui.Field<TextBox>(form, "txt_ParamsData").Text = value);
            Ui.Click(Ui.Field<Button>(form, "btn_ModifyParams"));
            if (changed == null)
            {
                // On rejection the format error message appears, and both the node text and the
                // JSON keep their earlier values.
                Assert.Equal("输入的修改值不符合参数格式，请重新填写！", Ui.AnswerMessage());
                Assert.Equal((node, before), Ui.Run(() => (selected.Text, json.ToString())));
            }
            else
            {
                // On success the node text is rewritten and the JSON token updated. level sits
                // under led, so its path is led.level, while baud and name are top-level keys; the
                // string cast turns a number token such as 35 into "35" for the comparison.
                Assert.True(Ui.WaitFor(() => selected.Text == changed));
                Assert.Equal(value, Ui.Run(() => (string)json.SelectToken(node.Split(':')[0] == "level" ? "led.level" : node.Split(':')[0])));
            }
        });

        [Fact]
        public void SavingWritesEachTreeFileAndEachFormatFileBackToTheFolder() => Run(form =>
        {
            var folder = ParamFolder();
            var tree = OpenParams(form, folder);
            Ui.Run(() =>
            {
                // The edit to 9600 is made inside one Ui.Run and sent through PerformClick, so it
                // is in place before saving starts.
                tree.SelectedNode = Node(tree, "baud:115200");
                Ui.Field<TextBox>(form, "txt_ParamsData").Text = "9600";
                Ui.Field<Button>(form, "btn_ModifyParams").PerformClick();
            });
            // cfg_format.json is deleted before saving, so if name.disc appears in it afterwards,
            // the save has rewritten the format file from what was loaded, not just the tree file.
            File.Delete(Path.Combine(folder, "cfg_format.json"));
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_ParamSave"));
            // Saving asks for confirmation first; the save status is checked only after that
            // answer.
            Assert.Equal("否确认将树状图数据保存到文件?", Ui.AnswerMessage());
            Assert.True(Ui.WaitFor(() => Links.Status(form) == "Json文件保存成功！"));
            Assert.Equal("9600", (string)JObject.Parse(File.ReadAllText(Path.Combine(folder, "cfg.json")))["baud"]);
            Assert.Equal("设备名称", (string)JObject.Parse(File.ReadAllText(Path.Combine(folder, "cfg_format.json")))["name"]["disc"]);
        });

        [Fact]
        public void OpeningProgramFolderOrFilesFillsTheProgramTree() => Run(form =>
        {
            var folder = Ui.NewFolder();
            // Builds main.py at the root, util.py in lib and led.py in lib/drivers, plus
            // readme.txt, which must not show up in the tree.
            Directory.CreateDirectory(Path.Combine(folder, "lib", "drivers"));
            File.WriteAllText(Path.Combine(folder, "main.py"), "");
            File.WriteAllText(Path.Combine(folder, "lib", "util.py"), "");
            File.WriteAllText(Path.Combine(folder, "lib", "drivers", "led.py"), "");
            File.WriteAllText(Path.Combine(folder, "readme.txt"), "");
            var tree = Ui.Field<TreeView>(form, "treeView_PyFlie");
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_DebugOpen"));
            Ui.ChooseFolder(folder);
            Assert.True(Ui.WaitFor(() => tree.Nodes.Count == 1));
            // The tree has one root, 全选, and the expected array lists the other nodes in the order
            // Ui.All yields them.
            Assert.Equal(new[] { "全选", "lib", "drivers", "led.py", "util.py", "main.py" }, Ui.Run(() => Ui.All(tree.Nodes).Select(n => n.Text).ToArray()));

            // Opening a single file replaces the tree with the root and that one file, and
            // pyFilePath becomes the file's own folder, here lib, not the folder opened before.
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStrip_OpenFlie"));
            Ui.ChooseFile(Path.Combine(folder, "lib", "util.py"));
            Assert.True(Ui.WaitFor(() => tree.Nodes.Count == 1 && tree.Nodes[0].Nodes.Count == 1));
            Assert.Equal(new[] { "全选", "util.py" }, Ui.Run(() => Ui.All(tree.Nodes).Select(n => n.Text).ToArray()));
            Assert.Equal(Path.Combine(folder, "lib"), Ui.Field<string>(form, "pyFilePath"));
        });

        [Fact]
        public void CheckingAProgramNodeSpreadsToChildrenAndMarksParents() => Run(form =>
        {
            var folder = Ui.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "lib"));
            foreach (var file in new[] { "main.py", "boot.py", Path.Combine("lib", "a.py"), Path.Combine("lib", "b.py") })
                File.WriteAllText(Path.Combine(folder, file), "");
            var tree = Ui.Field<TreeView>(form, "treeView_PyFlie");
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_DebugOpen"));
            Ui.ChooseFolder(folder);
            Assert.True(Ui.WaitFor(() => tree.Nodes.Count == 1));
            Ui.Run(() =>
            {
                var root = tree.Nodes[0];
                // Checking lib checks both of its files; the root stays unchecked with the partial
                // tooltip because main.py and boot.py are still unchecked.
                ClickCheck(tree, Node(tree, "lib"), true);
                Assert.True(Node(tree, "a.py").Checked && Node(tree, "b.py").Checked);
                Assert.Equal((false, "部分勾选"), (root.Checked, root.ToolTipText));

                ClickCheck(tree, Node(tree, "main.py"), true);
                ClickCheck(tree, Node(tree, "boot.py"), true);
                // Once every child is checked, the root becomes checked and its tooltip is
                // cleared.
                Assert.Equal((true, ""), (root.Checked, root.ToolTipText));

                // Unchecking a.py marks both lib and the root as partial, so the mark travels up
                // more than one level.
                ClickCheck(tree, Node(tree, "a.py"), false);
                Assert.Equal((false, "部分勾选"), (Node(tree, "lib").Checked, Node(tree, "lib").ToolTipText));
                Assert.Equal((false, "部分勾选"), (root.Checked, root.ToolTipText));
            });
        });

        /// <summary>Checks a node as a mouse click does: the box changes, then AfterCheck reports ByMouse.</summary>
        private static void ClickCheck(TreeView tree, TreeNode node, bool value)
        {
            // Set in code, Checked reports TreeViewAction.Unknown and not ByMouse, so OnAfterCheck
            // is invoked again through reflection with ByMouse, which gives the form's AfterCheck
            // handler the same action a user's click would.
            node.Checked = value;
            typeof(TreeView).GetMethod("OnAfterCheck", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(tree, new object[] { new TreeViewEventArgs(node, TreeViewAction.ByMouse) });
        }

        [Fact]
        public void TheDebugBoxShowsColouredLogClearsAndIndentsWithTab() => Run(form =>
        {
            var box = Ui.Field<RichTextBox>(form, "rchtxt_DebugInfo");
            Ui.Run(() =>
            {
                // RecordLog is private and is reached through reflection. Each ANSI SGR code
                // colours the text up to its reset code 0: codes 31, 33, 35 and 36 map to the RGB
                // values asserted below, and text with no code is shown in Snow.
                typeof(frmMain).GetMethod("RecordLog", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { "\x1b[31mfailed\x1b[0m\x1b[33mwarned\x1b[0m\x1b[35mnoted\x1b[0m\x1b[36mran\x1b[0m", 0 });
                // The second call checks that the colours still hold when two coloured runs share
                // one call and the text ends in a line break.
                typeof(frmMain).GetMethod("RecordLog", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { "\x1b[35mstarted\x1b[0m\x1b[36mtook 10ms\x1b[0m\r\n", 0 });
                typeof(frmMain).GetMethod("RecordLog", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { "plain text", 10 });
                Assert.Equal(Color.FromArgb(255, 95, 95), Ui.ColourOf(box, "failed"));
                Assert.Equal(Color.FromArgb(255, 255, 55), Ui.ColourOf(box, "warned"));
                Assert.Equal(Color.FromArgb(255, 54, 182), Ui.ColourOf(box, "noted"));
                Assert.Equal(Color.FromArgb(55, 255, 220), Ui.ColourOf(box, "ran"));
                Assert.Equal(Color.FromArgb(55, 255, 220), Ui.ColourOf(box, "took 10ms"));
                Assert.Equal(Color.Snow, Ui.ColourOf(box, "plain text"));

                // With the caret at the end of the text, a Tab key press must add four spaces in
                // place of a tab character.
                box.Select(box.TextLength, 0);
                typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(box, new object[] { new KeyEventArgs(Keys.Tab) });
                Assert.EndsWith("plain text    ", box.Text);

                // The 清除 menu item must empty the debug box completely.
                Ui.Field<ToolStripMenuItem>(form, "清除ToolStripMenuItem").PerformClick();
                Assert.Equal("", box.Text);
            });
        });

        [Fact]
        public void ClosingWhileTheLinkIsBusyAsksAndCancelKeepsTheWindow()
        {
            var form = Ui.NewMainForm();
            // DevPorts is changed on the object that GetConfigCoreAsync returns; finally sets it
            // back to 48899 and closes every link, whatever the outcome of the test.
            var config = Ui.Host.Resolve<IConfigHelper>().GetConfigCoreAsync();
            config.DevPorts = "48998";
            try
            {
                Links.ConnectUdp(form);
                Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_ParamDevData"));
                // The close is tried only after NetCommFlag has turned true, since the prompt is
                // checked for the case where the link is busy.
                Assert.True(Ui.WaitFor(() => Ui.Field<bool>(form, "NetCommFlag")));
                // Close is queued with BeginInvoke, so the confirmation box it raises does not
                // hold up the Ui.Run call, and AnswerMessage can then reply Cancel.
                Ui.Run(() => form.BeginInvoke((Action)form.Close));
                Assert.Equal("上下位机正在连接通讯，请确认是否关闭？", Ui.AnswerMessage(DialogResult.Cancel));
                // Cancel must leave the form visible and not disposed; the test then waits for the
                // link to go idle before the cleanup in finally.
                Assert.True(Ui.Run(() => form.Visible && !form.IsDisposed));
                Assert.True(Ui.WaitFor(() => Links.Idle(form)));
            }
            finally
            {
                config.DevPorts = "48899";
                Links.CloseAll(form);
            }
        }
    }
}
