// Stand-in for the MicroPython board (a device, not rebuilt): plays the board side of UPyTool's
// protocol over UDP on 127.0.0.1, over the far end of a virtual serial port, and for the network
// search on UDP 0.0.0.0:1566. Its storage is a folder: board.json (its settings), params/ (parameter
// files), files/ (program files by board path) and firmware/.
// Usage: mono Board.exe STORAGE [--udp PORT] [--serial PATH] [--search]
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Board
{
    public static class Program
    {
        private const string SearchMarker = "FENRINIX1566";
        private static readonly CountdownEvent bound = new CountdownEvent(1);

        public static void Main(string[] args)
        {
            var storage = args[0];
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(storage, "board.json")));
            var threads = new List<Thread>();
            for (int i = 1; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--udp":
                        var port = int.Parse(args[++i]);
                        threads.Add(Start(() => ServeUdp(storage, settings, port)));
                        break;
                    case "--serial":
                        var path = args[++i];
                        threads.Add(Start(() => ServeSerial(storage, settings, path)));
                        break;
                    case "--search":
                        threads.Add(Start(() => ServeSearch(settings)));
                        break;
                }
            }
            bound.Signal();
            bound.Wait();
            Console.WriteLine("board ready");
            threads.ForEach(t => t.Join());
        }

        private static Thread Start(ThreadStart body)
        {
            bound.AddCount();
            var thread = new Thread(body) { IsBackground = true };
            thread.Start();
            return thread;
        }

        /// <summary>Each datagram is one frame; replies go to the sender of the last frame.</summary>
        private static void ServeUdp(string storage, JObject settings, int port)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            IPEndPoint peer = null;
            bound.Signal();
            var session = new Session("udp", storage, settings, frame => udp.Send(frame, frame.Length, peer));
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var frame = udp.Receive(ref from);
                peer = from;
                session.Handle(frame);
            }
        }

        /// <summary>Reads the byte stream of the pty and cuts it into frames by their headers.</summary>
        private static void ServeSerial(string storage, JObject settings, string path)
        {
            var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            var output = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            var session = new Session("serial", storage, settings, frame => { output.Write(frame, 0, frame.Length); output.Flush(); });
            bound.Signal();
            var buffer = new List<byte>();
            var chunk = new byte[4096];
            while (true)
            {
                int read = input.Read(chunk, 0, chunk.Length);
                if (read <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                for (int i = 0; i < read; i++)
                    buffer.Add(chunk[i]);
                while (buffer.Count >= 2)
                {
                    int length = FrameLength(buffer);
                    if (length == 0)
                    {
                        buffer.RemoveAt(0);
                        continue;
                    }
                    if (length < 0 || buffer.Count < length)
                        break;
                    var frame = buffer.GetRange(0, length).ToArray();
                    buffer.RemoveRange(0, length);
                    session.Handle(frame);
                }
            }
        }

        /// <summary>The whole frame's length from its header, -1 while more bytes are needed, 0 for no frame start.</summary>
        private static int FrameLength(List<byte> buffer)
        {
            if ((byte)~buffer[0] != buffer[1])
                return 0;
            switch (buffer[0])
            {
                case (byte)'3': case 0xB3: case 0xB6: return 4;
                case (byte)'1': case (byte)'7': case 0xB1: case 0xB7: case 0xB8: case 0xF1: case 0xF6: case 0xF7: return 6;
                case 0xF8: return 8;
                case (byte)'6': return buffer.Count < 4 ? -1 : 8 + BitConverter.ToUInt16(new[] { buffer[2], buffer[3] }, 0);
                case (byte)'8': return buffer.Count < 6 ? -1 : 8 + BitConverter.ToUInt16(new[] { buffer[4], buffer[5] }, 0);
                default: return 0;
            }
        }

        /// <summary>Answers a search for all types or for its own type with its device keys.</summary>
        private static void ServeSearch(JObject settings)
        {
            var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 1566));
            udp.EnableBroadcast = true;
            var reply = Encoding.UTF8.GetBytes(SearchMarker + settings["device"].ToString(Newtonsoft.Json.Formatting.None) + SearchMarker);
            bound.Signal();
            while (true)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                var text = Encoding.UTF8.GetString(udp.Receive(ref from));
                if (!text.StartsWith(SearchMarker) || !text.EndsWith(SearchMarker))
                    continue;
                var type = (string)JObject.Parse(text.Replace(SearchMarker, ""))["TYPE"];
                if (type != "ALL" && type != (string)settings["type"])
                    continue;
                udp.Send(reply, reply.Length, from);
                Console.WriteLine($"[search] answered {from}");
            }
        }
    }
}
