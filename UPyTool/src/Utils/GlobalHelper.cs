using System.Reflection;

namespace UPyTool.Utils
{
    public static class GlobalHelper
    {
        /// <summary>The program's version as appended to the window title, e.g. " V1.0.0.0".</summary>
        public static string GetCurrentVersion()
        {
            return " V" + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
