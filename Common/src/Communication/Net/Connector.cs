/*
 * Wraps one IPv4 UDP socket that is bound at construction and always sends to a fixed remote
 * address and port. The constructor starts a polling receive loop that copies each datagram, logs
 * it as hex and raises OnReceived with the sender. Send and sendcmd write bytes to the remote
 * endpoint and log them. Disposing cancels the token the loop checks and closes the socket.
 */
using Common.Abstracts;
using Common.Util;
using System;
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Communication.Net
{
    public class Connector : IDisposable
    {
        private const string LOG_GROUP = "UDP";

        private readonly ISimpleLogger logger;
        private readonly IPAddress ip;
        private readonly int remoteport;
        /// <summary>
        /// Its token is RecvLoop's only stop condition, checked once per pass.
        /// </summary>
        private CancellationTokenSource cts;
        private Task recvTask;
        private Socket socket; //新建socket
        private bool disposedValue;

        //定义读取数据事件及委托
        public delegate void UdpRecvEventHandler(object sender, UdpRecvEventArgs e);
        /// <summary>
        /// Raised once per datagram with its own copy of the bytes; handler exceptions are caught
        /// and logged by RecvLoop.
        /// </summary>
        public event UdpRecvEventHandler OnReceived;

        internal Connector(ISimpleLogger logger, IPAddress bindIP, int bindPort, IPAddress ip, int RemotePort)
        {
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.ip = ip ?? throw new ArgumentNullException(nameof(ip));
            remoteport = RemotePort;
            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // A failed Bind closes the socket before rethrowing, so the half-built object leaves
            // no open socket behind.
            try
            {
                socket.Bind(new IPEndPoint(bindIP, bindPort)); //绑定
            }
            catch
            {
                socket.Close();
                throw;
            }
            // Created before RecvLoop is called, because an async method runs synchronously up to
            // its first await and reads cts.Token immediately.
            cts = new CancellationTokenSource();
            //开启等待接收数据
            recvTask = RecvLoop();
        }

        //异步接收返回数据
        private async Task RecvLoop() //等待接收数据
        {
            EndPoint ipep = new IPEndPoint(IPAddress.Any, 0);

            while (!cts.Token.IsCancellationRequested)
            {
                // Polls Available instead of blocking in a receive, so cancellation is seen on the
                // next pass; with no data it only waits.
                if (this.socket.Available > 0)
                {
                    // Rent can return a larger array than requested, so only the first len bytes
                    // count, and they are copied because the array goes back to the pool.
                    byte[] recvBuf = ArrayPool<byte>.Shared.Rent(this.socket.Available);

                    try
                    {
                        var len = this.socket.ReceiveFrom(recvBuf, ref ipep);
                        this.logger.Information("RX:" + publicFun.byteToHexStr(recvBuf.AsSpan().Slice(0, len).ToArray()));
                        OnReceived?.Invoke(this, new UdpRecvEventArgs(ipep, recvBuf.AsSpan().Slice(0, len).ToArray()));
                    }
                    catch (Exception ex)
                    {
                        // Receive and handler exceptions are caught so that a socket error or one
                        // faulty subscriber cannot end the receive loop.
                        this.logger.Error("fire UdpRecvEvent failed!", ex, LOG_GROUP);
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(recvBuf, true);
                    }
                }

                await Task.Delay(1);
            }
        }


        //发送数据
        public void Send(byte[] send, int bufIndex, int bufLength)
        {
            if (ip.Equals(IPAddress.Broadcast))
            {
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
            }
            //发送数据
            socket.SendTo(send, bufIndex, bufLength, SocketFlags.None, new IPEndPoint(ip, remoteport));

            this.logger.Information("TX:" + publicFun.byteToHexStr(send));
        }

        //发送数据
        public void sendcmd(byte[] send)
        {

            // Unlike Send, this never sets the broadcast option and always sends the whole array.
            socket.SendTo(send, 0, send.Length, SocketFlags.None, new IPEndPoint(ip, remoteport));

            this.logger.Information("TX:" + publicFun.byteToHexStr(send));
        }


        /// <summary>
        /// Acts once; each cleanup step has its own try so one failure does not skip the rest.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    try { cts.Cancel(); } catch { }
                    try { cts.Dispose(); } catch { }
                    try { socket.Close(); } catch { }
                }

                disposedValue = true;
            }
        }

        /// <summary>
        /// Explicit implementation, so callers dispose through an IDisposable reference or a using
        /// statement.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(disposing: true);
        }
    }

    /// <summary>
    /// 自定义接收数据返回参数类
    /// </summary>
    public class UdpRecvEventArgs : EventArgs
    {
        private readonly EndPoint ipep;
        private readonly byte[] recvBuf;

        public UdpRecvEventArgs(EndPoint ipep, byte[] recvBuf)
        {
            this.ipep = ipep ?? throw new ArgumentNullException(nameof(ipep));
            this.recvBuf = recvBuf ?? throw new ArgumentNullException(nameof(recvBuf));
        }

        public EndPoint RemoteEP { get { return ipep; } }
        public byte[] Recv { get { return recvBuf; } }
    }
}
