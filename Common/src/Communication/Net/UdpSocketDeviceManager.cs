/*
 * Sends request frames over one shared UDP Connector and waits for a reply. SendWaitRecv makes a
 * completion source for each attempt, and SendCore subscribes it to the Connector's receive event
 * before sending. A timeout cancels the source and starts a resend. The Connector is static, so
 * InitConnector must run before any send, and all instances use the one created last.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Common.Abstracts;
using System.Buffers;
using Common.Util;
using System.Threading;

namespace Common.Communication.Net
{
    public class UdpSocketDeviceManager : IUdpSocketDeviceManager
    {
        private const string LOG_GROUP = "UDP";
        private readonly ISimpleLogger logger;

        /// <summary>
        /// Shared by all instances and replaced on each InitConnector call.
        /// </summary>
        public static Connector Connector;

        public UdpSocketDeviceManager(ISimpleLogger simpleLogger)
        {
            logger = simpleLogger ?? throw new ArgumentNullException(nameof(simpleLogger));
        }

        private byte[] sendBuf = ArrayPool<byte>.Shared.Rent(1024);

        public void CloseConnector()
        {
            ((IDisposable)Connector)?.Dispose();
        }

        public void InitConnector(IPAddress localIp, int localPort, IPAddress remoteIp, int remotePort)
        {
            Connector = new Connector(logger, localIp, localPort, remoteIp, remotePort);
        }

        /// <summary>
        /// Sends and waits for the first reply of at least 3 bytes; each timeout resends, up to
        /// retryCount attempts in total. Zero means one attempt, and a zero timeout waits with no
        /// limit.
        /// </summary>
        public async Task<byte[]> SendWaitRecv(byte[] buf, TimeSpan timeout, uint retryCount)
        {
            int times = 0;
            while (true)
            {
                times++;

                try
                {
                    var tcs = new TaskCompletionSource<byte[]>();
                    if (!timeout.Equals(TimeSpan.Zero))
                    {
                        var cancelToken = new CancellationTokenSource(timeout);
                        var ct = cancelToken.Token;
                        // When the timer fires the source is cancelled, and awaiting it throws
                        // TaskCanceledException, which the retry branch below catches.
                        ct.Register(state => ((TaskCompletionSource<byte[]>)state).TrySetCanceled(), tcs);
                        // The source, with its timer and registration, is released once the wait ends.
                        tcs.Task.ContinueWith(t => cancelToken.Dispose());
                    }
                    // SendCore returns once the frame is sent; the reply arrives through the event
                    // handler it registered.
                    SendCore(buf, tcs);
                    return await tcs.Task.ConfigureAwait(false);
                }
                catch (TaskCanceledException ex)
                {
                    logger.Error($"SendWaitRecv  timeout {times}/{retryCount}! [{ByteArrayUtil.ToHexString(buf, 0, buf.Length)}]", ex, LOG_GROUP);

                    // Example: with retryCount 3, attempts 1 and 2 are resent after a timeout and
                    // the third timeout is rethrown; with retryCount 0 or 1, the first timeout is
                    // rethrown.
                    if (retryCount > 0 && times < retryCount)
                    {
                        continue;//retry send
                    }
                    else
                    {
                        throw ex;//cannot receive data
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure, such as an exception from the Connector while sending, is
                    // logged and rethrown at once without a retry.
                    logger.Error("SendWaitRecv  failed! " + ByteArrayUtil.ToHexString(buf, 0, buf.Length), ex, LOG_GROUP);
                    throw ex;//cannot receive data
                }
            }
        }

        private Task SendCore(byte[] buf, TaskCompletionSource<byte[]> waitTCS = null)
        {
            if (waitTCS != null)
            {
                // Any reply of 3 or more bytes completes the wait, whatever its content; shorter
                // datagrams are ignored, and the handler stays subscribed.
                Connector.UdpRecvEventHandler onReceived = (sender, e) =>
                {
                    if (e.Recv.Length < 3)
                        return;
                    // The reply is copied, so later changes to the event's buffer do not reach the
                    // caller.
                    waitTCS.TrySetResult(e.Recv.AsSpan(0).ToArray());
                    logger.Verbose("UDP:Recv [" + ByteArrayUtil.ToHexString(e.Recv, 0) + "]");
                };
                Connector.OnReceived += onReceived;
                // The handler is removed however the wait ends, by reply or by timeout, so a
                // retried send leaves only its own handler listening.
                waitTCS.Task.ContinueWith(t =>
                {
                    Connector.OnReceived -= onReceived;
                });
            }
            logger.Verbose("UDP:SendCore [" + ByteArrayUtil.ToHexString(buf, 0) + "]");
            Connector.Send(buf, 0, buf.Length);
            return Task.CompletedTask;
        }

        public void SendCmd(byte[] buf)
        {
            Connector.sendcmd(buf);
        }
    }
}
