/*
 * Holds the local and remote device IP address and port for a UDP connection.
 */
namespace UPyTool.Models
{
    public class UdpConnetParams
    {
        public string LocalIP { get; set; }
        public int LocalPort { get; set; }
        public string DeviceIP { get; set; }
        public int DevicePort { get; set; }
    }
}
