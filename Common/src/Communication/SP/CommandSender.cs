/*
 * Drives a serial port that receives framed replies. The DataReceived handler reads the waiting
 * bytes and queues them as hex text. A background thread joins those pieces in StrRecData, cuts
 * the text into frames at the two-byte headers in FmHead, checks each frame with CRC16, and raises
 * ReceiveHandel for it. The queue is filled and emptied only under DataRecDatasLock, because the
 * port's event thread and the parse thread both use it. The writing methods send bytes or text
 * straight to the port.
 */
using Common.Abstracts;
using Common.Util;
using HslCommunication.Serial;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace Common.Communication.SP
{
    public class CommandSender
    {
        private SerialPortAP sp;
        public event Action<string> ReceiveHandel;
        private Thread thReceive = null;
        /// <summary>
        /// Pieces of received data as hex text, in arrival order; filled by the port's event thread
        /// and emptied by ProcessReceive.
        /// </summary>
        private Queue<string> DataRecDatas = new Queue<string>();
        private Queue<string> fwDataRecDatas = new Queue<string>();
        private object DataRecDatasLock=new object();
        public bool Closeing = true;
        /// <summary>
        /// Received hex text not yet delivered; it can hold a partial frame, several frames, or
        /// text before the first header.
        /// </summary>
        private string StrRecData = string.Empty;
        private string fwStrRecData = string.Empty;

        /// <summary>
        /// Derived from the baud rate in the constructor; see GetReadIntervalTimeout.
        /// </summary>
        private int RcvDalayTime = 100;
        /// <summary>
        /// Frame headers as four hex characters each; IsHead compares them exactly, so received
        /// text must use the same upper-case letters.
        /// </summary>
        private string[] FmHead = new string[]{
            "31CE", //RTU从站到RTU主站读输入寄存器应答代码
            "B14E", //RTU从站到RTU主站写单个寄存器应答代码
            "F10E", //RTU从站到RTU主站写多个寄存器应答代码
            "36C9", //RTU从站到RTU主站读输入状态应答代码
            "B649", //RTU从站到RTU主站写线圈单个应答代码
            "F609", //RTU从站到RTU主站写线圈多个应答代码
            "37C8", //RTU从站到RTU主站读保持寄存器应答代码
            "B748", //RTU从站到RTU主站写单个保持寄存器应答代码
            "F708", //RTU从站到RTU主站写多个保持寄存器应答代码
            "38C7", //RTU从站到RTU主站读线圈状态应答代码
            "B847", //RTU从站到RTU主站写继电器单个应答代码
            "F807", //RTU从站到RTU主站写继电器多个应答代码
            "33CC", //RTU从站到RTU主站读离散状态应答代码
            "B34C", //RTU从站到RTU主站自动上传应答代码
            "3FC0"  //自动上传(用于亿图)
        };
        public static CommandSender Instance;

        private readonly ISimpleLogger logger;

        /// <summary>
        /// Leaves the port and the parse thread unset, so members that use the port need the other
        /// constructor.
        /// </summary>
        public CommandSender()
        {

        }

        /// <summary>
        /// 通信类构造函数
        /// </summary>
        /// <param name="comName">串口名称</param>
        /// <param name="baudrate">波特率</param>
        /// <param name="parity">效验位</param>
        /// <param name="dataBits">数据位</param>
        /// <param name="stopBits">停止位</param>
        public CommandSender(string comName, int baudrate, Parity parity, int dataBits, StopBits stopBits, ISimpleLogger logger)
        {
            if (thReceive != null)
            {
                sp.ErrorReceived -= new SerialErrorReceivedEventHandler(sp_ErrorReceived);
                sp.DataReceived -= new SerialDataReceivedEventHandler(CommandSender_DataReceived);
                thReceive.Abort();
            }
           
            // The port is only configured here; Open must be called before any data moves.
            sp = new SerialPortAP();
            //串口设置
            sp.PortName = comName;
            sp.BaudRate = baudrate;
            sp.Parity = parity;
            sp.DataBits = dataBits;
            sp.StopBits = stopBits;
            sp.RtsEnable = false;
            sp.DtrEnable = false;
            RcvDalayTime = GetReadIntervalTimeout(baudrate);
            this.logger = logger;

            //错误事件
            sp.ErrorReceived += new SerialErrorReceivedEventHandler(sp_ErrorReceived);
            //数据接收事件
            sp.DataReceived += new SerialDataReceivedEventHandler(CommandSender_DataReceived);

            //启动消息解析线程
            thReceive = new Thread(ProcessReceive);
            // A background thread, so the endless parse loop does not keep the process alive.
            thReceive.IsBackground = true;
            thReceive.Start();
        }

        /// <summary>
        /// Example: 9600 baud gives ceil(400 - 117.408) = 283 ms and 19200 gives 166 ms; rates
        /// above 20000 get 100 and rates up to 2400 get 400, so the middle range runs from about
        /// 371 down to 156.
        /// </summary>
        private int GetReadIntervalTimeout(int baudrate)
        {
            if (baudrate > 20000)
                return 100;
            else if (baudrate <= 2400)
                return 400;
            return Convert.ToInt32(Math.Ceiling(400 - baudrate * 0.01223));

        }

        /// <summary>
        /// 接收错误事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void sp_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }

        /// <summary>
        /// 串口数据接收事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void CommandSender_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (DataRecDatasLock)//SerialPort有自己的线程（线程1），新开了一个线程（线程2），难免会有冲突
            {
                try
                {
                    // All bytes waiting at the moment of the event are read as one piece; a frame
                    // split over several events becomes several queue entries, which
                    // ProcessReceive joins.
                    byte[] readBuffer=new byte[sp.BytesToRead];
                    sp.Read(readBuffer, 0, readBuffer.Length);
                    DataRecDatas.Enqueue(publicFun.byteToHexStr(readBuffer));
                }
                catch (Exception ex)
                {
                    // A failed read is logged and dropped, so its bytes never reach the parser.
                    logger.Error("CommandSender_DataReceived:", ex, "DefaultError");
                }
            }
        }

        public bool IsOpen
        {
            get { return sp.IsOpen; }
        }
        /// <summary>
        /// 打开连接
        /// </summary>
        public void Open()
        {
            try
            {
                // Open returns at once if the port is already open.
                if (!sp.IsOpen)
                {
                    sp.Open();
                    logger.Information(string.Format("串口号{0}波特率{1}停止位/校验位/数据位{2}/{3}/{4}",
                     sp.PortName, sp.BaudRate.ToString(), sp.StopBits.ToString(), sp.Parity, sp.DataBits), "DefaultInformation");
                }

            }
            catch (Exception ex)
            {
                logger.Error("Open SerialPort ERROR:", ex, "DefaultError");
                throw ex;
            }
        }
        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            Closeing = true;
            try
            {
                // Closing also ends the Mono polling thread in SerialPortAP, whose loop stops once
                // IsOpen is false.
                sp.Close();
            }
            catch { }
        }

        /// <summary>
        /// 刷新连接
        /// </summary>
        /// <param name="comName"></param>
        /// <param name="comRate"></param>
        public void ReFresh(string comName, int comRate)
        {
            // SerialPort throws if PortName is changed while the port is open, so this is meant
            // for a closed port.
            sp.PortName = comName;
            sp.BaudRate = comRate;
        }

        /// <summary>
        /// 处理接收到的数据
        /// </summary>
        private void ProcessReceive()
        {
            // Runs for the life of the process, polling every few milliseconds; the inner loop
            // runs while any received text is queued or still unparsed.
            while (true)
            {
                Thread.Sleep(1);

                while (StrRecData.Length> 0 || DataRecDatas.Count > 0)//等回复完数据才继续解析
                {
                    Thread.Sleep(1);
                    #region 每次进入查表处理
                    while (true)//串口不一定一次发送完数据，解析前先合并
                    {
                        // retry means the text was cut or is still incomplete, so another queued
                        // piece is joined and the text is parsed again from the start.
                        bool retry = false;
                        lock (DataRecDatasLock)
                        {
                            if (DataRecDatas.Count > 0)
                            {
                                StrRecData += DataRecDatas.Dequeue();
                            }
                        }
                        int index = -1;

                        // Headers count only on byte boundaries, and the nearest one is taken.
                        for (int i = 0; i < StrRecData.Length; i += 2)//通信指令所有的开头
                        {
                            // Only the first header found is used; every branch below ends the
                            // scan with a break.
                            index = IsHead(StrRecData, i) ? i : -1;

                            // A header at the start marks a frame that runs to the next header or
                            // to the end of the text; a header further in means the text before it
                            // is delivered on its own.
                            if (index != -1)
                            {
                                //发送了多条指令数据就分割处理
                                if (index == 0)
                                {
                                    //开头式时寻找下一个开头标志。无则直接解析
                                    for (int u = 2; u < StrRecData.Length; u += 2)
                                    {
                                        // The nearest later header on a byte boundary ends the frame
                                        // when the text up to it passes CRC.
                                        index = IsHead(StrRecData, u) ? u : -1;
                                        // Example: headers at 0 and 20 give a candidate frame of
                                        // the first 20 hex characters, 10 bytes, which is
                                        // delivered if its CRC passes.
                                        if (index != -1)
                                        {
                                            string DataRecData = StrRecData.Substring(0, index);
                                            // A header pattern inside a payload or CRC neither ends a
                                            // frame nor starts one, and is passed over. Text that
                                            // fails CRC before a header starting a valid frame is
                                            // dropped, and the text is cut there.
                                            if (SoftCRC16.CheckCRC16(publicFun.HexStringToByteArray(DataRecData)))
                                            {

                                                if (ReceiveHandel != null)
                                                {
                                                    Delegate[] delegates = ReceiveHandel.GetInvocationList();

                                                    foreach (Delegate d in delegates)
                                                    {
                                                        try
                                                        {
                                                            var m = d as Action<string>;
                                                            // BeginInvoke starts each handler asynchronously, so
                                                            // the parse thread does not wait for it; an
                                                            // exception while starting one is logged and the
                                                            // others still run.
                                                            m.BeginInvoke(DataRecData, null, null);//輸出數據
                                                        }
                                                        catch (Exception exc)
                                                        {
                                                            logger.Error("ProcessReceive:", exc, "DefaultError");
                                                        }
                                                    }

                                                }

                                                lock (DataRecDatasLock)//截去已解析部分
                                                {
                                                    // The text from the next header on stays for the
                                                    // next pass.
                                                    StrRecData = StrRecData.Substring(index);
                                                }
                                                retry = true;
                                                break;
                                            }
                                            else
                                            {
                                                if (!StartsFrame(StrRecData, index))
                                                    continue;
                                                lock (DataRecDatasLock)//截去已解析部分
                                                {
                                                    // The dropped prefix is not delivered to any
                                                    // handler.
                                                    StrRecData = StrRecData.Substring(index);
                                                }
                                                retry = true;
                                                break;
                                            }

                                        }
                                    }
                                    // No later header ended a frame, so the whole text is checked
                                    // as one frame.
                                    if (retry)
                                        break;
                                    //看下前面是不是完整的指令（之前有,但已被，俺去前部）
                                    if (SoftCRC16.CheckCRC16(publicFun.HexStringToByteArray(StrRecData)))
                                    {
                                        if (ReceiveHandel != null)
                                        {
                                            Delegate[] delegates = ReceiveHandel.GetInvocationList();

                                            foreach (Delegate d in delegates)
                                            {
                                                try
                                                {
                                                    var m = d as Action<string>;
                                                    m.BeginInvoke(StrRecData, null, null);//輸出數據
                                                }
                                                catch (Exception exc)
                                                {
                                                    logger.Error("ProcessReceive:", exc, "DefaultError");
                                                }
                                            }

                                        }
                                        // Delivered in full, so nothing is kept for the next pass.
                                        StrRecData = string.Empty;
                                        break;
                                    }
                                    else//指令不完整
                                    {
                                        // A header with no valid end yet waits for more data: the
                                        // text is kept, and the next queued piece is appended
                                        // before parsing again.
                                        retry = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    //指令之前的解析走单指令设备处理
                                    string DataRecData = StrRecData.Substring(0, index);

                                    // Text before a later header is delivered without a CRC check,
                                    // and the header then starts the text for the next pass.
                                    lock (DataRecDatasLock)
                                    {
                                        StrRecData = StrRecData.Substring(index);
                                    }
                                    if (ReceiveHandel != null)
                                    {
                                        Delegate[] delegates = ReceiveHandel.GetInvocationList();

                                        foreach (Delegate d in delegates)
                                        {
                                            try
                                            {
                                                var m = d as Action<string>;
                                                m.BeginInvoke(DataRecData, null, null);//輸出數據
                                            }
                                            catch (Exception exc)
                                            {
                                                logger.Error("ProcessReceive:", exc, "DefaultError");
                                            }
                                        }

                                    }

                                    // retry stays false here, but the outer while sees the
                                    // remaining text and parses it again.
                                    break;
                                }
                            }
                        }

                        // With no header anywhere, the text stays in place and waits for more
                        // data; once a header appears later, that text is delivered as the leading
                        // part.
                        if (!retry)
                            break;

                    }



                    #endregion



                }

                // Pauses about 2 ms before checking for new data.
                Thread.CurrentThread.Join(2);
            }
        }
        /// <summary>Whether one of the known headers starts at index of the hex text.</summary>
        private bool IsHead(string text, int index)
        {
            // Near the end of the text fewer than four characters are compared, and these never
            // equal a four-character header.
            return Array.IndexOf(FmHead, text.Substring(index, Math.Min(4, text.Length - index))) != -1;
        }

        /// <summary>
        /// Whether a frame passing CRC starts at start and ends at a later header or at the end of
        /// the hex text.
        /// </summary>
        private bool StartsFrame(string text, int start)
        {
            // Example: with start 20 in 40 characters and another header at 30, characters 20 to
            // 30 are tested, then 20 to 40, stopping at the first that passes CRC.
            for (int end = start + 2; end <= text.Length; end += 2)
            {
                if ((end == text.Length || IsHead(text, end)) && SoftCRC16.CheckCRC16(publicFun.HexStringToByteArray(text.Substring(start, end - start))))
                    return true;
            }
            return false;
        }
#region 发送数据
        /// <summary>
        /// 发送字节数组
        /// </summary>
        /// <param name="bytes"></param>
        public void WriteBytes(byte[] bytes)
        {
            
            try
            {
                // Write errors are logged and not thrown, so callers cannot tell a failed write
                // from a sent one.
                sp.Write(bytes, 0, bytes.Length);
                logger.Information("TX:" + publicFun.byteToHexStr(bytes), "DefaultInformation");
            }
            catch (Exception ex)
            {
                logger.Error("SP Write:", ex, "DefaultError");
            }

        }

        public void Write(string text,bool hex=false)
        {
            try
            {
                if (hex)
                {
                    // With hex set, publicFun.strToToHexByte turns the text into bytes; otherwise
                    // SerialPort.Write(string) encodes it with the port's Encoding.
                    var array = publicFun.strToToHexByte(text);
                    sp.Write(array, 0, array.Length);
                }
                else
                {
                    sp.Write(text);
                }
                logger.Information("TX:" + text, "DefaultInformation");
            }
            catch (Exception ex)
            {
                logger.Error("SP Write:", ex, "DefaultError");
            }
        }

        public void WriteByte(byte[] text)
        {
            // Unlike WriteBytes, this neither logs nor catches, so a write error reaches the
            // caller.
            sp.Write(text, 0, text.Length);

        }
#endregion
    }
}
