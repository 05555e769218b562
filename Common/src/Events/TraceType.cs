/*
 * Numbers trace kinds for error, transmitted, received, other and log entries.
 */
namespace Common.Events
{
    /// <summary> 可以参考各设备的Event实现
    /// </summary>
    public enum TraceType
    {
        Error = 1,
        TX = 2,
        RX = 3,
        Other = 4,
        Log = 5
    }
}
