/*
 * Enumerates operation kinds numbered 1 to 8, so default(orderType), 0, matches no member.
 */
namespace UPyTool.Orders
{
    public enum orderType
    {
        GetDevParams=1,
        SetDevParams=2,
        DowmPyToDev=3,
        DebugAllFlie=4,
        DebugCheckedFile=5,
        StopDebug=6,
        Cmd=7,
        DownFwToDev=8
    }
}
