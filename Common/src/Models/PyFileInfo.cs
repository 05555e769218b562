/*
 * Holds one found file's full path and its bare name.
 */
namespace Common.Models
{
    public class PyFileInfo
    {
        public string FileFullName { get; set; }

        public string FileName { get; set; }
    }

}
