using System.Net;
using System.Net.Sockets;

namespace Common.Util
{
    public static class IPAndPortHelper
    {
        /// <summary>
        /// The first local UDP port from startPort upward that can be bound, or -1 when none is free.
        /// </summary>
        public static int GetFirstAvailablePort(int startPort)
        {
            for (int port = startPort; port <= IPEndPoint.MaxPort; port++)
            {
                try
                {
                    using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                    {
                        socket.Bind(new IPEndPoint(IPAddress.Any, port));
                        return port;
                    }
                }
                catch (SocketException)
                {
                }
            }
            return -1;
        }
    }
}
