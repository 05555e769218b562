/*
 * Searches for devices from one local IPv4 address by UDP broadcast. The constructor binds a
 * broadcast-enabled socket, sends the search text once, and starts a loop that turns each reply
 * into a DiscoveredDevice for the callback. Stop waits for both tasks, so it returns only after
 * the cancellation token has been set.
 */
using Common.Abstracts;
using Common.Util;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UPyTool.Models;

namespace Common.Communication.Net
{
    class BroadcastClass
    {
        /// <summary>
        /// Destination port of the search broadcast; the socket's own port is whatever the caller
        /// binds.
        /// </summary>
        private const int REMOTE_PORT = 1566;

        private Socket socket;
        private Task SendTask;
        private Task ReceiveTask;
        private readonly string adapterName;
        private readonly string searchPro;
        private readonly CancellationToken token;
        private readonly Func<DiscoveredDevice, Task> func;
        private readonly ISimpleLogger logger;
        private readonly Encoding encoding;

        public BroadcastClass(string adapterName, IPAddress bindAddress, int bindPort, string searchPro, CancellationToken token,
            Func<DiscoveredDevice, Task> func, ISimpleLogger logger, Encoding encoding = null)
        {
            this.searchPro = searchPro;
            this.token = token;
            // The callback is required, since every parsed reply goes through it.
            this.func = func ?? throw new ArgumentNullException(nameof(func));
            this.logger = logger;
            this.adapterName = adapterName;
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Without the Broadcast option, sending to the broadcast address fails.
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            var bindEndPoint = new IPEndPoint(bindAddress, bindPort);
            socket.Bind(bindEndPoint);
            this.encoding = encoding ?? Encoding.UTF8;
            logger.Debug($"start broadcast[{adapterName}] {bindAddress} {bindPort}", "DefaultDebug");
            // The socket is bound before sending, so replies that arrive before this loop runs
            // wait in its buffer.
            ReceiveTask = Task.Run(() => Receive());
            SendTask = Task.Run(BroadcastMessage);
        }

        public async Task Stop()
        {
            // Awaiting ReceiveTask returns only once the token is cancelled, and the socket is
            // closed after that, so the loop never reads from a closed socket.
            await SendTask;
            await ReceiveTask;
            socket.Close();
            SendTask.Dispose();
            ReceiveTask.Dispose();
            SendTask = null;
            ReceiveTask = null;
            socket.Dispose();
            socket = null;
        }

        private async Task Receive()
        {
            // One buffer, sized to the socket's receive buffer, is reused for every datagram.
            byte[] buffer = new byte[socket.ReceiveBufferSize];
            while (!token.IsCancellationRequested)
            {
                // Available is checked so that ReceiveFrom does not block, which lets the loop see
                // cancellation within about 100 ms.
                if (socket.Available > 0)
                {
                    EndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    int length = socket.ReceiveFrom(buffer, ref remoteEndPoint);
                    string text = encoding.GetString(buffer, 0, length);
                    logger.Debug($"recv broadcast[{adapterName}] {length} {text}{Environment.NewLine}" + ByteArrayUtil.ToHexString(buffer, 0, length), "DefaultDebug");
                    // The marker text is removed before parsing; a reply that is not a device's
                    // JSON is logged and passed over.
                    DiscoveredDevice device;
                    try
                    {
                        device = JsonConvert.DeserializeObject<DiscoveredDevice>(text.Replace("FENRINIX1566", ""));
                        // The device address comes from the sender of the datagram, not from the
                        // reply body; a body that parses to null throws here and is skipped like
                        // invalid JSON.
                        device.IP = ((IPEndPoint)remoteEndPoint).Address.ToString();
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"recv broadcast[{adapterName}] not a device reply", ex, "DefaultError");
                        continue;
                    }
                    // The next datagram is not read until the callback's task completes.
                    await func.Invoke(device);
                }
                Thread.Sleep(100);
            }
        }

        private void BroadcastMessage()
        {
            var remoteEndPoint = new IPEndPoint(IPAddress.Broadcast, REMOTE_PORT);
            byte[] data = encoding.GetBytes(searchPro);
            socket.SendTo(data, remoteEndPoint);
            logger.Debug($"send broadcast[{adapterName}] {remoteEndPoint}", "DefaultDebug");
        }
    }
}
