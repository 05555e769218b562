// Stand-in board (see Program.cs): the board side of one link, computed from what it receives
// and what its storage folder holds.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UPyTool.Models.InlayerProtocol;
using UPyTool.Orders;

namespace Board
{
    public class Session
    {
        private const int AckTimeoutMs = 3000;
        private const int PauseMs = 50;

        private readonly string name;
        private readonly string storage;
        private readonly ushort packet;
        private readonly Action<byte[]> sendFrame;
        private readonly object sendLock = new object();
        private readonly BlockingCollection<OrderResult> acks = new BlockingCollection<OrderResult>();
        private volatile bool streaming;
        private ushort expectedFrames;
        private byte[] multiHeader;
        private MemoryStream multiData = new MemoryStream();
        private string debugFile;

        public Session(string name, string storage, JObject settings, Action<byte[]> sendFrame)
        {
            this.name = name;
            this.storage = storage;
            this.sendFrame = sendFrame;
            packet = (ushort)settings["packet"];
        }

        private void Send(byte[] frame)
        {
            lock (sendLock)
                sendFrame(frame);
        }

        public void Handle(byte[] frame)
        {
            // A file named "mute" in the storage folder makes the board stop answering, as a hung
            // board does: frames are dropped while it exists.
            if (File.Exists(Path.Combine(storage, "mute")))
                return;
            var result = OrderResult.parseOrderResult(frame);
            switch (result.Cmd)
            {
                case "31":
                    Send(result.errorCode == 0 ? BuildOrders.ToBuildConnectAck(packet) : result.returnOrders);
                    break;
                case "33":
                    multiHeader = null;
                    Send(result.returnOrders);
                    break;
                case "37":
                    if (result.errorCode == 0)
                    {
                        expectedFrames = result.fm_Sum;
                        multiHeader = null;
                        multiData = new MemoryStream();
                    }
                    Send(result.returnOrders);
                    break;
                case "38":
                    if (result.Type != OrderResultType.Data)
                    {
                        Send(result.returnOrders);
                        break;
                    }
                    Split(Payload(frame), out var header, out var data);
                    multiHeader = multiHeader ?? header;
                    multiData.Write(data, 0, data.Length);
                    if (result.fm_Sum < expectedFrames)
                    {
                        Send(result.returnOrders);
                        break;
                    }
                    var followUp = Process(multiHeader, multiData.ToArray());
                    Send(followUp != null ? result.returnOrders : BuildOrders.ToBuildDatasError(1, result.fm_Sum));
                    multiHeader = null;
                    multiData = new MemoryStream();
                    Later(followUp);
                    break;
                case "36":
                    if (result.Type != OrderResultType.Data)
                    {
                        Send(result.returnOrders);
                        break;
                    }
                    Split(Payload(frame), out header, out data);
                    followUp = Process(header, data);
                    Send(followUp != null ? result.returnOrders : BuildOrders.ToBuildSingleError(1));
                    Later(followUp);
                    break;
                case "B6":
                case "B7":
                case "B8":
                    if (streaming)
                        acks.Add(result);
                    else if (result.Cmd == "B6")
                        Console.WriteLine($"[{name}] log acknowledged");
                    break;
            }
        }

        private static byte[] Payload(byte[] frame) => frame.Skip(6).Take(frame.Length - 8).ToArray();

        /// <summary>Header bytes up to the first NUL; the rest without its zero padding.</summary>
        private static void Split(byte[] payload, out byte[] header, out byte[] data)
        {
            int nul = Array.IndexOf(payload, (byte)0);
            if (nul < 0)
                nul = payload.Length;
            header = payload.Take(nul).ToArray();
            int end = payload.Length;
            while (end > nul + 1 && payload[end - 1] == 0)
                end--;
            data = payload.Skip(nul + 1).Take(Math.Max(0, end - nul - 1)).ToArray();
        }

        private static void Later(Action followUp)
        {
            if (followUp != null)
                Task.Run(() =>
                {
                    Thread.Sleep(PauseMs);
                    followUp();
                });
        }

        /// <summary>
        /// Carries out one message; returns what follows the acknowledgement (an empty action when
        /// nothing does), or null when the message cannot be used.
        /// </summary>
        private Action Process(byte[] headerBytes, byte[] data)
        {
            JObject header;
            try
            {
                header = JObject.Parse(Encoding.UTF8.GetString(headerBytes));
            }
            catch (JsonException)
            {
                return null;
            }
            var fun = (string)header["fun"];
            var file = ((string)header["file"] ?? "").TrimStart('/');
            Console.WriteLine($"[{name}] {fun} {file}");
            switch (fun)
            {
                case "rpd":
                    return StreamParams;
                case "spd":
                    return Store(Path.Combine("params", file), data);
                case "pyd":
                    return Store(Path.Combine("files", file), data);
                case "fwd":
                    return Store(Path.Combine("firmware", file), data);
                case "stg":
                    var program = Path.Combine(storage, "files", file);
                    if (!File.Exists(program))
                        return null;
                    debugFile = file;
                    return () => DebugRun(program);
                case "spg":
                    return () =>
                    {
                        debugFile = null;
                        SendLog("\x1b[33mdebug stop\x1b[0m");
                    };
                case "cmd":
                    var command = Encoding.UTF8.GetString(data).TrimEnd('\r', '\n');
                    Console.WriteLine($"[{name}] command {command}");
                    return () =>
                    {
                        SendLog("\x1b[36m" + command + "\x1b[0m");
                        if (command.Trim() == "reboot")
                        {
                            debugFile = null;
                            multiHeader = null;
                        }
                    };
                default:
                    return null;
            }
        }

        private Action Store(string relativePath, byte[] data)
        {
            var path = Path.Combine(storage, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
            return () => { };
        }

        private void SendLog(string text)
        {
            var log = JsonConvert.SerializeObject(new LogProto { Fun = "log", Len = Encoding.UTF8.GetByteCount(text) }) + "\0" + text;
            Send(BuildOrders.ToBuildSingleData(Encoding.UTF8.GetBytes(log)));
            Thread.Sleep(PauseMs);
        }

        /// <summary>Reports the run of a stored program: each line as a log frame in its colour.</summary>
        private void DebugRun(string program)
        {
            var file = debugFile;
            SendLog($"\x1b[35mdebug start {file}\x1b[0m");
            foreach (var line in File.ReadAllLines(program).Where(l => l.Trim().Length > 0))
            {
                if (debugFile != file)
                    return;
                var colour = line.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ? "31" : "36";
                SendLog($"\x1b[{colour}m{line}\x1b[0m");
            }
        }

        /// <summary>
        /// Sends every parameter file as rpda, in numbered frames when it does not fit the packet,
        /// waiting for the acknowledgement of each frame; last comes the file "done".
        /// </summary>
        private void StreamParams()
        {
            while (acks.TryTake(out _)) { }
            streaming = true;
            try
            {
                var folder = Path.Combine(storage, "params");
                var files = Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
                foreach (var path in files)
                {
                    if (!SendRpda(Path.GetFileName(path), File.ReadAllBytes(path)))
                        return;
                }
                SendRpda("done", new byte[0]);
            }
            finally
            {
                streaming = false;
            }
        }

        private bool SendRpda(string file, byte[] data)
        {
            var header = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new RpdaProto { Fun = "rpda", Len = data.Length, File = file }) + "\0");
            if (header.Length + data.Length <= packet)
            {
                Send(BuildOrders.ToBuildSingleData(header.Concat(data).ToArray()));
                return WaitAck("B6");
            }
            var chunks = Chunks(data, packet - header.Length);
            Send(BuildOrders.ToBuildDatasStart((ushort)chunks.Count));
            if (!WaitAck("B7"))
                return false;
            for (int i = 0; i < chunks.Count; i++)
            {
                Send(BuildOrders.ToBuildDatas((ushort)(i + 1), header.Concat(chunks[i]).ToArray()));
                if (!WaitAck("B8"))
                    return false;
            }
            return true;
        }

        /// <summary>Pieces of at most size bytes, never cutting a UTF-8 character.</summary>
        private static List<byte[]> Chunks(byte[] data, int size)
        {
            var chunks = new List<byte[]>();
            for (int start = 0; start < data.Length;)
            {
                int end = Math.Min(start + size, data.Length);
                while (end < data.Length && end > start + 1 && (data[end] & 0xC0) == 0x80)
                    end--;
                chunks.Add(data.Skip(start).Take(end - start).ToArray());
                start = end;
            }
            return chunks;
        }

        private bool WaitAck(string cmd)
        {
            if (acks.TryTake(out var ack, AckTimeoutMs) && ack.Cmd == cmd)
                return true;
            Console.WriteLine($"[{name}] no {cmd} acknowledgement");
            return false;
        }
    }
}
