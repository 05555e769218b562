/*
 * Sets up, once for the whole Board collection, a socat pty pair and the board program under mono
 * on a fresh copy of the sample folder. Dispose stops both and deletes the copy. The board's
 * output lines are gathered into Log and searched by Received and Count. File maps path parts into
 * the copied storage, so tests can read what the board wrote.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests.Helpers
{
    /// <summary>
    /// The stand-in board on UDP 127.0.0.1:48899, on the virtual serial port /dev/ttyUSB90 (a socat
    /// pty pair) and for the search, working on a fresh copy of its sample storage.
    /// </summary>
    public sealed class BoardFixture : IDisposable
    {
        public const string SerialPort = "/dev/ttyUSB90";
        private const string Peer = "/tmp/upytool-test-tty";
        private readonly Process socat;
        private readonly Process board;
        /// <summary>
        /// Filled on the process's output thread and searched from test threads, so it is only
        /// touched under lock(Log).
        /// </summary>
        public readonly List<string> Log = new List<string>();

        public string Storage { get; }

        public BoardFixture()
        {
            Storage = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "upytool-board-" + Guid.NewGuid().ToString("N"));
            Copy("sample", Storage);
            socat = Start("socat", $"pty,raw,echo=0,link={SerialPort} pty,raw,echo=0,link={Peer}");
            // Waits up to 5 s for socat's two links and up to 10 s for "board ready", but goes on
            // without failing if they do not appear.
            for (int i = 0; i < 50 && !(System.IO.File.Exists(SerialPort) && System.IO.File.Exists(Peer)); i++)
                Thread.Sleep(100);
            board = Start("mono", $"Board.exe {Storage} --udp 48899 --serial {Peer} --search");
            board.OutputDataReceived += (s, e) => { lock (Log) Log.Add(e.Data); };
            board.BeginOutputReadLine();
            for (int i = 0; i < 100 && !Received("board ready"); i++)
                Thread.Sleep(100);
        }

        public bool Received(string line)
        {
            lock (Log)
                return Log.Contains(line);
        }

        public int Count(string line)
        {
            lock (Log)
                return Log.FindAll(l => l == line).Count;
        }

        public string File(params string[] parts) => System.IO.Path.Combine(Storage, System.IO.Path.Combine(parts));

        private static Process Start(string file, string arguments) =>
            Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = file == "mono" });

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                System.IO.File.Copy(file, System.IO.Path.Combine(to, System.IO.Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
                Copy(dir, System.IO.Path.Combine(to, System.IO.Path.GetFileName(dir)));
        }

        public void Dispose()
        {
            foreach (var process in new[] { board, socat })
            {
                // Kill throws InvalidOperationException when the process has already exited; that
                // is ignored so the storage is still deleted.
                try { process.Kill(); } catch (InvalidOperationException) { }
            }
            Directory.Delete(Storage, true);
        }
    }

    [CollectionDefinition("Board")]
    public class BoardCollection : ICollectionFixture<BoardFixture>
    {
    }
}
