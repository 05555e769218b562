/*
 * Declares a UDP device link lifecycle: InitConnector sets the local and remote endpoints,
 * SendWaitRecv sends a built message and awaits reply bytes within a timeout and retry count, and
 * CloseConnector ends the link.
 */
using System.Net;
using System.Threading.Tasks;

namespace Common.Abstracts
{
    /// <summary>
    /// 可以通过继承此接口来自定义业务逻辑。
    /// </summary>
    /// <remarks>
    /// 你可以用例如HslCommunication库中的UdpSocket类来实现。
    /// 注意，HslCommunication在send的时候内部并不是在线程池中执行的。
    /// 
    /// 注意，HslCommunication扩展的自定义TCP和UDP的功能需要将心跳相关的关掉。
    /// </remarks>
    public interface IUdpSocketDeviceManager
    {
        /// <param name="localPort">0为随机端口(仅本地用不到想要指定端口就不要配置成0),其他值为具体的port端口</param>
        void InitConnector(IPAddress localIp, int localPort, IPAddress remoteIp, int remotePort);

        void CloseConnector();

        /// <summary>
        /// 消息构造完成后，呼叫此api进行消息发送以及同步等待回包
        /// </summary>
        Task<byte[]> SendWaitRecv(byte[] buf, System.TimeSpan timeout, uint retryCount);

        /// <summary>
        /// Unlike SendWaitRecv, this returns nothing, so no reply is awaited through this call.
        /// </summary>
        void SendCmd(byte[] buf);
    }
}
