using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceStandIn;
using Xunit;

// Global.app is one programmer for the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RenviDex.Tests
{
    /// <summary>
    /// A pseudo-terminal pair that socat makes in a folder of its own: the library opens Host, the
    /// board stand-in, when one is given, opens Device.
    /// </summary>
    sealed class Line : IDisposable
    {
        public readonly string Folder;
        public readonly string Host;
        public readonly string Device;
        public Board Board;
        private readonly Process m_Socat;

        static Line()
        {
            // xUnit runs each test on a pool thread that waits out the run, and the test host keeps
            // another; the port's DataReceived runs on the pool too. With two cores the pool would
            // add a thread only each half second, too late for detection's 50 ms probes.
            int workers, ports;
            ThreadPool.GetMinThreads(out workers, out ports);
            ThreadPool.SetMinThreads(Math.Max(workers, 8), ports);
        }

        public Line(Board board)
        {
            Folder = Directory.CreateTempSubdirectory("renvidex").FullName;
            Host = Path.Combine(Folder, "host");
            Device = Path.Combine(Folder, "dev");
            m_Socat = Process.Start("socat", "pty,raw,echo=0,link=" + Host + " pty,raw,echo=0,link=" + Device);
            for (int i = 0; i < 100 && !(File.Exists(Host) && File.Exists(Device)); i++)
            {
                Thread.Sleep(50);
            }
            if (board != null)
            {
                StartBoard(board);
            }
        }

        public void StartBoard(Board board)
        {
            Board = board;
            board.Start(Device);
        }

        public string WriteFile(string name, byte[] content)
        {
            string path = Path.Combine(Folder, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// A new Global.app on this line's host end, the way the program sets it up.
        /// </summary>
        public ApplProgrammer NewApp()
        {
            Global.app = new ApplProgrammer();
            Global.app.PortName = Host;
            return Global.app;
        }

        /// <summary>
        /// Follows a run through GetProgressInfo until it ends and returns its messages; the
        /// percent of every call goes into percents.
        /// </summary>
        public static List<string> Follow(ApplProgrammer app, List<int> percents)
        {
            List<string> messages = new List<string>();
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < 60)
            {
                int pctDone;
                string message;
                bool isProgramming;
                app.GetProgressInfo(out pctDone, out message, out isProgramming);
                percents.Add(pctDone);
                if (message != null)
                {
                    messages.Add(message);
                }
                else if (!isProgramming)
                {
                    return messages;
                }
                else
                {
                    Thread.Sleep(20);
                }
            }
            throw new TimeoutException(string.Join(" | ", messages));
        }

        public static List<string> Follow(ApplProgrammer app)
        {
            return Follow(app, new List<int>());
        }

        /// <summary>
        /// An .a37 file: each (address, data) block as S2 records of up to 32 bytes, with their
        /// count and checksum.
        /// </summary>
        public static byte[] A37(params (int Address, byte[] Data)[] blocks)
        {
            List<string> lines = new List<string> { "S0030000FC" };
            foreach ((int start, byte[] block) in blocks)
            {
                for (int offset = 0; offset < block.Length; offset += 32)
                {
                    int address = start + offset;
                    byte[] data = block.Skip(offset).Take(32).ToArray();
                    byte[] record = new byte[] { (byte)(data.Length + 4), (byte)(address >> 16), (byte)(address >> 8), (byte)address }
                        .Concat(data).ToArray();
                    lines.Add("S2" + Convert.ToHexString(record) + ((byte)~record.Sum(b => b)).ToString("X2"));
                }
            }
            lines.Add("S804000000FB");
            return System.Text.Encoding.ASCII.GetBytes(string.Join("\n", lines) + "\n");
        }

        public static byte[] Bytes(int count, int seed)
        {
            byte[] bytes = new byte[count];
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        public static byte[] Read(Board board, int address, int count)
        {
            return Enumerable.Range(address, count).Select(a => board.Memory[a]).ToArray();
        }

        public void Dispose()
        {
            if (Board != null)
            {
                Board.Stop();
            }
            m_Socat.Kill();
            m_Socat.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
