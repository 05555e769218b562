/*
 * Starts the main window from another working folder, with a logo.ico placed beside the program,
 * and checks the title prefix, the captions of both tab controls, the image on a toolbar button
 * and the serial open button's text. Only the form's creation runs in the temp folder: the folder
 * is switched back and the icon deleted in finally, before any assertion runs. A second finally
 * closes the form even if an assertion fails.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Tests.Helpers;
using UPyTool;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        /// <summary>Started from another folder, with a logo.ico beside the program.</summary>
        [Fact]
        public void MainWindowStartsWithTitleVersionTabsAndToolbar()
        {
            // SystemIcons.Application is saved as logo.ico in the base directory, so an icon file
            // exists there while the working folder points elsewhere.
            var logo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logo.ico");
            using (var file = File.Create(logo))
                SystemIcons.Application.Save(file);
            var folder = Environment.CurrentDirectory;
            // The container, with its config folder, is set up first, as the program's Main does.
            Assert.NotNull(Ui.Host);
            Environment.CurrentDirectory = Path.GetTempPath();
            frmMain form;
            try
            {
                form = Ui.NewMainForm();
            }
            finally
            {
                Environment.CurrentDirectory = folder;
                File.Delete(logo);
            }
            try
            {
                Ui.Run(() =>
                {
                    // The title must begin with "UPyTool V", followed by the version.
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

        /// <summary>
        /// Copies the tab captions in page order into an array, so they can be compared with an
        /// expected array in one assertion.
        /// </summary>
        private static string[] TabTexts(TabControl tabs)
        {
            var texts = new string[tabs.TabPages.Count];
            for (int i = 0; i < texts.Length; i++)
                texts[i] = tabs.TabPages[i].Text;
            return texts;
        }
    }
}
