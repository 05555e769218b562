/*
 * Lists the files directly inside path, not in its subfolders, as FileInfo objects.
 */
using System.IO;

namespace Common.Util
{
    public class FileHelper
    {
        public static FileInfo[] GetFileInfos(string path)
        {
            DirectoryInfo dir = new DirectoryInfo(path);
            return dir.GetFiles();
        }
    }
}
