using System.Drawing;
using System.Globalization;
using System.Resources;

namespace UPyTool.Properties
{
    /// <summary>
    /// Strongly typed access to Properties/Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager =>
            resourceManager ?? (resourceManager = new ResourceManager("UPyTool.Properties.Resources", typeof(Resources).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static Bitmap folderOpen => (Bitmap)ResourceManager.GetObject("folderOpen", Culture);

        internal static Bitmap save => (Bitmap)ResourceManager.GetObject("save", Culture);

        internal static Bitmap upload => (Bitmap)ResourceManager.GetObject("upload", Culture);

        internal static Bitmap download => (Bitmap)ResourceManager.GetObject("download", Culture);

        internal static Bitmap download_fw => (Bitmap)ResourceManager.GetObject("download_fw", Culture);

        internal static Bitmap bitbug_favicon => (Bitmap)ResourceManager.GetObject("bitbug_favicon", Culture);

        internal static Bitmap Start => (Bitmap)ResourceManager.GetObject("Start", Culture);

        internal static Bitmap stop => (Bitmap)ResourceManager.GetObject("stop", Culture);

        internal static Bitmap iconfinder_7752926_open_file_ui_basic_interface_icon_512px => (Bitmap)ResourceManager.GetObject("iconfinder_7752926_open_file_ui_basic_interface_icon_512px", Culture);
    }
}
