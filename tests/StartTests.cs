using System.Windows.Forms;
using Tests.Helpers;
using UPyTool;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void MainWindowStartsWithTitleVersionTabsAndToolbar()
        {
            var form = Ui.NewMainForm();
            try
            {
                Ui.Run(() =>
                {
                    Assert.StartsWith("UPyTool V", form.Text);
                    Assert.Equal(new[] { "串口", "网络" }, TabTexts(Ui.Field<TabControl>(form, "tabControl_Channel")));
                    Assert.Equal(new[] { "参数设置", "下载调试" }, TabTexts(Ui.Field<TabControl>(form, "tabcontrol_oparation")));
                    Assert.NotNull(Ui.Field<ToolStripButton>(form, "toolStripBtn_ParamDevData").Image);
                    Assert.Equal("打开", Ui.Field<Button>(form, "btn_OpenSP").Text);
                });
            }
            finally
            {
                Ui.Run(form.Close);
            }
        }

        private static string[] TabTexts(TabControl tabs)
        {
            var texts = new string[tabs.TabPages.Count];
            for (int i = 0; i < texts.Length; i++)
                texts[i] = tabs.TabPages[i].Text;
            return texts;
        }
    }
}
