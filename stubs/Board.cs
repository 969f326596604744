// Stand-in for the board that RenviDex programs: no board is attached to these machines. It
// plays one ARM9 or H8 board on the device end of a pseudo-terminal pair. Its application
// answers DNIP frames, its loader answers program-mode frames; baud rates mean nothing on a pty
// and are ignored. It records what it received: the image bytes by address, the TFTP address
// and file name, and a log line per request.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    public class Board
    {
        // Application requests, by the subcode at byte 9 of the AK2 message.
        private const byte RESTART = 0x0F;
        private const byte CLEAR = 0x66;
        private const byte SET_VAR = 0x04;
        private const byte SET_VAR_ACK = 0x05;
        // Loader commands; each answer is the command plus one, with the status first.
        private const byte GO = 0x0F;
        private const byte PROGRAM = 0x11;
        private const byte ENTER_CMD_MODE = 0x40;
        private const byte EXIT_CMD_MODE = 0x42;
        private const byte UPLOAD = 0x15;
        private const byte CLEAR_MEM = 0x26;
        private const byte SUCCESS = 0;
        private const byte BUSY = 1;
        private const byte FAILURE = 2;
        private static readonly Dictionary<byte, string> COMMANDS = new Dictionary<byte, string>
        {
            { GO, "GO" }, { PROGRAM, "PROGRAM" }, { 0x13, "UNPACK_STATUS" }, { UPLOAD, "UPLOAD" },
            { 0x17, "UPLOAD_STATUS" }, { ENTER_CMD_MODE, "ENTER_CMD_MODE" }, { EXIT_CMD_MODE, "EXIT_CMD_MODE" },
            { CLEAR_MEM, "CLEAR_MEM" }, { 0x28, "CLEAR_MEM_STATUS" },
        };

        private readonly bool m_IsH8;
        private bool m_AppClearUnanswered;
        private readonly byte m_FailCommand;
        private bool m_InLoader;
        private bool m_CommandMode;
        private byte m_FrameNo = 0x11;
        private readonly HashSet<byte> m_Polled = new HashSet<byte>();
        private readonly List<KeyValuePair<int, byte[]>> m_Packages = new List<KeyValuePair<int, byte[]>>();
        private readonly List<byte> m_Rx = new List<byte>();
        private SerialPort m_Port;
        private Thread m_Thread;
        private volatile bool m_Running;

        public readonly SortedDictionary<int, byte> Memory = new SortedDictionary<int, byte>();
        public readonly List<string> Log = new List<string>();
        public string TftpAddress;
        public string TftpFile;
        public bool TrailerCrcOk;
        public Action<string> Logged;

        /// <summary>
        /// appClearUnanswered: the application leaves the first clear request unanswered and
        /// restarts into its loader uncleared. failStep: the loader command, by name, whose answer
        /// reports a failure.
        /// </summary>
        public Board(bool isH8, bool appClearUnanswered, string failStep)
        {
            m_IsH8 = isH8;
            m_AppClearUnanswered = appClearUnanswered;
            m_FailCommand = COMMANDS.FirstOrDefault(c => c.Value == failStep).Key;
        }

        public void Start(string portName)
        {
            m_Port = new SerialPort(portName);
            m_Port.ReadTimeout = 100;
            m_Port.Open();
            m_Running = true;
            m_Thread = new Thread(ReadLoop);
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        public void Stop()
        {
            m_Running = false;
            m_Thread.Join();
            m_Port.Close();
        }

        private void ReadLoop()
        {
            byte[] buffer = new byte[1024];
            while (m_Running)
            {
                int count;
                try
                {
                    count = m_Port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                m_Rx.AddRange(buffer.Take(count));
                while (m_InLoader ? TakeLoaderFrame() : TakeApplicationFrame())
                {
                }
            }
        }

        private void AddLog(string line)
        {
            lock (Log)
            {
                Log.Add(line);
            }
            if (Logged != null)
            {
                Logged(line);
            }
        }

        private void Reboot(bool intoLoader)
        {
            m_InLoader = intoLoader;
            m_CommandMode = false;
            m_Polled.Clear();
            m_Rx.Clear();
        }

        /// <summary>
        /// DNIP: 10 1F, then type, frame number, 16-bit length, message and CRC with every 0x10
        /// doubled, then 10 17. The host's own ACKs (type 6) are 8 bytes and not stuffed.
        /// </summary>
        private bool TakeApplicationFrame()
        {
            int start = 0;
            while (start + 1 < m_Rx.Count && !(m_Rx[start] == 0x10 && m_Rx[start + 1] == 0x1F))
            {
                start++;
            }
            m_Rx.RemoveRange(0, start);
            if (m_Rx.Count < 3)
            {
                return false;
            }
            if (m_Rx[2] == 0x06)
            {
                if (m_Rx.Count < 8)
                {
                    return false;
                }
                m_Rx.RemoveRange(0, 8);
                return true;
            }
            List<byte> body = new List<byte>();
            for (int i = 2; i + 1 < m_Rx.Count; i++)
            {
                if (m_Rx[i] != 0x10)
                {
                    body.Add(m_Rx[i]);
                }
                else if (m_Rx[i + 1] == 0x10)
                {
                    body.Add(m_Rx[++i]);
                }
                else
                {
                    // 10 17 ends the frame; 10 followed by anything else starts the next one.
                    bool end = m_Rx[i + 1] == 0x17;
                    m_Rx.RemoveRange(0, end ? i + 2 : i);
                    if (end)
                    {
                        Application(body);
                    }
                    return true;
                }
            }
            return false;
        }

        private void Application(List<byte> body)
        {
            int length = body.Count >= 4 ? (body[2] << 8) | body[3] : -1;
            if (body[0] != 0x02 || body.Count != length + 6 || length < 10
                || Crc(body, 0, length + 4) != ((body[length + 4] << 8) | body[length + 5]))
            {
                return;
            }
            byte[] message = body.GetRange(4, length).ToArray();
            switch (message[9])
            {
                case RESTART:
                    AddLog("RESTART");
                    SendAck(body[1]);
                    Reboot(true);
                    break;
                case CLEAR:
                    if (m_AppClearUnanswered)
                    {
                        m_AppClearUnanswered = false;
                        AddLog("CLEAR unanswered");
                    }
                    else
                    {
                        // It clears the application's data, which the stand-in does not hold.
                        AddLog("CLEAR");
                        SendAck(body[1]);
                    }
                    Reboot(true);
                    break;
                case SET_VAR:
                    AddLog("SET_VAR");
                    SendAck(body[1]);
                    message[9] = SET_VAR_ACK;
                    SendFrame(message);
                    break;
                default:
                    SendAck(body[1]);
                    break;
            }
        }

        /// <summary>
        /// Program mode: 01, length of the data, command, data, CRC over length, command and data.
        /// </summary>
        private bool TakeLoaderFrame()
        {
            int start = m_Rx.IndexOf(0x01);
            m_Rx.RemoveRange(0, start < 0 ? m_Rx.Count : start);
            if (m_Rx.Count < 2 || m_Rx.Count < m_Rx[1] + 5)
            {
                return false;
            }
            int size = m_Rx[1] + 5;
            if (Crc(m_Rx, 1, size - 3) != ((m_Rx[size - 2] << 8) | m_Rx[size - 1]))
            {
                m_Rx.RemoveAt(0);
                return true;
            }
            byte command = m_Rx[2];
            byte[] data = m_Rx.GetRange(3, size - 5).ToArray();
            m_Rx.RemoveRange(0, size);
            Loader(command, data);
            return true;
        }

        private void Loader(byte command, byte[] data)
        {
            string name;
            bool answered = m_IsH8 ? (command == GO || command == PROGRAM) : (m_CommandMode || command == ENTER_CMD_MODE);
            if (!COMMANDS.TryGetValue(command, out name) || !answered)
            {
                AddLog(name + " unanswered");
                return;
            }
            byte status = command == m_FailCommand ? FAILURE : SUCCESS;
            switch (command)
            {
                case ENTER_CMD_MODE:
                    m_CommandMode = true;
                    break;
                case CLEAR_MEM:
                    Memory.Clear();
                    name += " pattern " + data[0].ToString("X2");
                    break;
                case PROGRAM:
                    Program(command, data, status);
                    return;
                case UPLOAD:
                    int end = Array.IndexOf(data, (byte)0, 4);
                    TftpAddress = string.Join(".", data.Take(4));
                    TftpFile = Encoding.ASCII.GetString(data, 4, end - 4);
                    name += " " + TftpAddress + " " + TftpFile;
                    break;
                case GO:
                case EXIT_CMD_MODE:
                    break;
                default:
                    // A status poll answers BUSY once before it answers SUCCESS.
                    if (status == SUCCESS && m_Polled.Add(command))
                    {
                        status = BUSY;
                    }
                    break;
            }
            AddLog(name);
            Answer(command, new byte[] { status });
            if (command == EXIT_CMD_MODE)
            {
                Reboot(false);
            }
        }

        /// <summary>
        /// PROGRAM data: 32-bit address, then the bytes. The answer echoes the address; ARM9 adds
        /// the count written and the result (0 = written). The empty package ends the image.
        /// </summary>
        private void Program(byte command, byte[] data, byte status)
        {
            int address = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
            byte[] bytes = data.Skip(4).ToArray();
            AddLog("PROGRAM " + address.ToString("X6") + " " + bytes.Length);
            if (bytes.Length > 0 && status == SUCCESS)
            {
                if (m_Packages.Count > 0 && m_Packages[m_Packages.Count - 1].Key == address)
                {
                    m_Packages.RemoveAt(m_Packages.Count - 1);
                }
                m_Packages.Add(new KeyValuePair<int, byte[]>(address, bytes));
            }
            byte[] answer = data.Take(4).ToArray();
            if (!m_IsH8)
            {
                answer = answer.Concat(new byte[] { (byte)(bytes.Length >> 8), (byte)bytes.Length, status }).ToArray();
            }
            Answer(command, answer);
            if (bytes.Length == 0)
            {
                EndOfImage();
            }
        }

        /// <summary>
        /// H8: the last package is the trailer 02 00 00 00 07 and the CRC of all the others, and
        /// the new application starts.
        /// </summary>
        private void EndOfImage()
        {
            if (m_IsH8 && m_Packages.Count > 0)
            {
                byte[] trailer = m_Packages[m_Packages.Count - 1].Value;
                m_Packages.RemoveAt(m_Packages.Count - 1);
                List<byte> image = m_Packages.SelectMany(p => p.Value).ToList();
                ushort crc = Crc(image, 0, image.Count);
                TrailerCrcOk = trailer.Length == 7 && trailer.Take(5).SequenceEqual(new byte[] { 2, 0, 0, 0, 7 })
                    && trailer[5] == (byte)(crc >> 8) && trailer[6] == (byte)crc;
                AddLog("TRAILER " + (TrailerCrcOk ? "CRC OK" : "CRC WRONG"));
            }
            foreach (KeyValuePair<int, byte[]> package in m_Packages)
            {
                for (int i = 0; i < package.Value.Length; i++)
                {
                    Memory[package.Key + i] = package.Value[i];
                }
            }
            AddLog("IMAGE " + m_Packages.Sum(p => p.Value.Length) + " bytes");
            m_Packages.Clear();
            if (m_IsH8)
            {
                Reboot(false);
            }
        }

        private void Answer(byte command, byte[] data)
        {
            List<byte> frame = new List<byte> { 0x01, (byte)data.Length, (byte)(command + 1) };
            frame.AddRange(data);
            ushort crc = Crc(frame, 1, frame.Count - 1);
            frame.Add((byte)(crc >> 8));
            frame.Add((byte)crc);
            Write(frame);
        }

        private void SendAck(byte frameNo)
        {
            ushort crc = Crc(new byte[] { 0x06, frameNo }, 0, 2);
            Write(new List<byte> { 0x10, 0x1F, 0x06, frameNo, (byte)(crc >> 8), (byte)crc, 0x10, 0x17 });
        }

        private void SendFrame(byte[] message)
        {
            m_FrameNo = (byte)(m_FrameNo == 0x7B ? 0x11 : m_FrameNo + 1);
            List<byte> body = new List<byte> { 0x02, m_FrameNo, (byte)(message.Length >> 8), (byte)message.Length };
            body.AddRange(message);
            ushort crc = Crc(body, 0, body.Count);
            body.Add((byte)(crc >> 8));
            body.Add((byte)crc);
            List<byte> frame = new List<byte> { 0x10, 0x1F };
            foreach (byte b in body)
            {
                frame.Add(b);
                if (b == 0x10)
                {
                    frame.Add(b);
                }
            }
            frame.Add(0x10);
            frame.Add(0x17);
            Write(frame);
        }

        private void Write(List<byte> frame)
        {
            m_Port.Write(frame.ToArray(), 0, frame.Count);
        }

        /// <summary>
        /// CRC-16, polynomial 0x8408 taken low bit first, starting from 0.
        /// </summary>
        private static ushort Crc(IList<byte> data, int start, int count)
        {
            int crc = 0;
            for (int i = start; i < start + count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
                }
            }
            return (ushort)crc;
        }
    }
}
