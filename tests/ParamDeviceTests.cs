using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows.Forms;
using Tests.Helpers;
using UPyTool;
using Xunit;

namespace Tests
{
    [Collection("Board")]
    public class ParamDeviceTests
    {
        public static TheoryData<string> Links => new TheoryData<string> { "udp", "serial" };

        private static frmMain Connect(string link)
        {
            var form = Ui.NewMainForm();
            if (link == "udp")
                Helpers.Links.ConnectUdp(form);
            else
                Helpers.Links.OpenSerial(form);
            return form;
        }

        /// <summary>Reads the board's parameters into the tree with the window's own button.</summary>
        private static TreeView ReadParams(frmMain form)
        {
            var tree = Ui.Field<TreeView>(form, "treeView_Params");
            Ui.Click(Ui.Field<ToolStripButton>(form, "toolStripBtn_ParamDevData"));
            Assert.True(Ui.WaitFor(() => tree.Nodes.Count == 2 && Ui.Field<ToolStripStatusLabel>(form, "lbl_statusOperation").Text == "获取设备参数完成"));
            return tree;
        }

        [Theory]
        [MemberData(nameof(Links))]
        public void ReadingParametersFillsTheTreeWithEachFileOfTheBoard(string link)
        {
            var form = Connect(link);
            try
            {
                var tree = ReadParams(form);
                Ui.Run(() =>
                {
                    Assert.Equal(new[] { "cfg.json", "net.json" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                    var net = tree.Nodes[1].Nodes.Cast<TreeNode>().Select(n => n.Text).ToList();
                    Assert.Contains("hostname:\"upy-board-in-the-laboratory\"", net);
                    Assert.Contains("comment:\"network settings of the stand-in board, long enough to need several frames\"", net);
                    var formats = Ui.Field<ConcurrentDictionary<string, JObject>>(form, "keyValuePairsNodeinfo");
                    Assert.Equal("超时(毫秒)", (string)formats["net_format.json"]["timeout"]["disc"]);
                    Assert.True(formats.ContainsKey("cfg_format.json"));
                });
            }
            finally
            {
                Helpers.Links.CloseAll(form);
            }
        }
    }
}
