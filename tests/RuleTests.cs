/*
 * Checks the library's parts one at a time: .a37 parsing, DLE stuffing, the CRCs, frame numbering
 * and header round trips. The last two tests drive SerialThread's receive parser through a real
 * socat pair from Line, writing raw bytes on the device end with a SerialPort. Receiver opens the
 * host end in programming mode before the device end opens, Received polls popRxMsg, and Answer
 * builds loader frames the way the board would send them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using RenviDex.DeviceModel;
using RenviDex.FileHandler;
using RenviDex.HWLayer;
using RenviDex.MessageSerialization.MsgHeader;
using RenviDex.NetworkModel;
using RenviDex.TransportLayer;
using Xunit;

namespace RenviDex.Tests
{
    /// <summary>
    /// The rules the jobs rest on: file parsing, framing, CRCs and the receive parser.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void A37RecordsFormOneBlockPerContiguousRunAndBadFilesAreRefused()
        {
            using (Line line = new Line(null))
            {
                byte[] first = Line.Bytes(16, 11);
                byte[] second = Line.Bytes(16, 12);
                byte[] apart = Line.Bytes(8, 13);
                csFileHandler handler = new csFileHandler();
                // The first two blocks touch, since 0x200000 + 16 = 0x200010, while the third
                // starts far away, so the parser should merge two records into one block and keep
                // the third apart.
                handler.FileName = line.WriteFile("image.a37", Line.A37((0x200000, first), (0x200010, second), (0x300000, apart)));
                Assert.Equal(0, handler.ParseFile());

                List<csA37Data> blocks = handler.A37DataList;
                // end_address is one past the last byte: 0x200000 + 32 = 0x200020 and 0x300000 + 8
                // = 0x300008.
                Assert.Equal(new[] { (0x200000, 0x200020), (0x300000, 0x300008) }, blocks.Select(b => (b.start_address, b.end_address)));
                Assert.Equal(first.Concat(second), blocks[0].dataBuffer);
                Assert.Equal(apart, blocks[1].dataBuffer);

                handler.FileName = line.WriteFile("image.bin", first);
                // Raw bytes under a .bin name give -1, and so does an S2 line whose count byte
                // 0x14 promises far more than the two bytes that follow it.
                Assert.Equal(-1, handler.ParseFile());
                handler.FileName = line.WriteFile("short.a37", Encoding.ASCII.GetBytes("S2142000"));
                Assert.Equal(-1, handler.ParseFile());
            }
        }

        [Fact]
        public void DleStuffingDoublesInnerDlesAndDestuffingUndoesItUpToTheFrameEnd()
        {
            DLEStuff dle = new DLEStuff();
            byte[] frame = { 0x10, 0x1F, 0x02, 0x10, 0x05, 0x10, 0x10, 0x17 };
            byte[] stuffed = dle.DLE_Stuffing(frame);
            // Only the inner 0x10 bytes at index 3 and 5 are doubled; the 10 1F head and the 10 17
            // end stay single, so 8 bytes become 10.
            Assert.Equal(new byte[] { 0x10, 0x1F, 0x02, 0x10, 0x10, 0x05, 0x10, 0x10, 0x10, 0x17 }, stuffed);

            List<byte> buffer = stuffed.Concat(new byte[] { 0x10, 0x1F }).ToList();
            Assert.Equal(frame, dle.DLE_DeStuffing(buffer));
            // The frame goes with its end byte; the frame that follows stays.
            Assert.Equal(new byte[] { 0x10, 0x1F }, buffer);
        }

        [Fact]
        public void CrcIsTheReflected8408CrcAndEachFrameCarriesItWhereItsCheckLooks()
        {
            csCRC crc = new csCRC();
            byte[] check = Encoding.ASCII.GetBytes("123456789");
            // 0x2189 is the known check value over "123456789" for the reflected 0x8408 polynomial
            // with start value 0 (CRC-16/KERMIT).
            Assert.Equal(0x2189, crc.DniCrc16(check, 9, 0));
            // The third argument is the running value, so a CRC over the first 4 bytes fed into
            // one over the last 5 equals the CRC over all 9.
            Assert.Equal(0x2189, crc.DniCrc16(check.Skip(4).ToArray(), 5, crc.DniCrc16(check, 4, 0)));

            csCommonCRC common = new csCommonCRC();
            DNIP2Protocol dnip = new DNIP2Protocol();
            dnip.MsgData = Line.Bytes(12, 14);
            List<byte> dnipFrame = dnip.Serialize().ToList();
            Assert.Equal(1, common.CheckCRCListDnip(dnipFrame));
            // One flipped bit inside the frame must turn the check from 1 to 0.
            dnipFrame[9] ^= 1;
            Assert.Equal(0, common.CheckCRCListDnip(dnipFrame));

            PGMProtocol pgm = new PGMProtocol(new byte[] { 0x11, 0, 0, 0, 5, 0xAA });
            // The length byte counts the data after the command byte, here 5 of the 6 bytes.
            pgm.SizeOfData = 5;
            List<byte> pgmFrame = pgm.Serialize().ToList();
            // A loader frame starts with 0x01 and the length byte, followed by the command and
            // data unchanged.
            Assert.Equal(new byte[] { 0x01, 5, 0x11, 0, 0, 0, 5, 0xAA }, pgmFrame.Take(8));
            Assert.Equal(1, common.CheckCRCListProgram(pgmFrame));
            pgmFrame[6] ^= 1;
            Assert.Equal(0, common.CheckCRCListProgram(pgmFrame));
            // A frame shorter than its length byte says is refused, not read past its end.
            Assert.Equal(0, common.CheckCRCListProgram(pgmFrame.Take(6).ToList()));

            byte[] ack = { 0x10, 0x1F, 0x06, 0x26, 0, 0, 0x10, 0x17 };
            // The ACK's CRC covers only bytes 2 and 3 (06 26) after the 10 1F head, and it is
            // stored high byte first at 4 and 5.
            ushort ackCrc = common.GetCRCDnip(ack, 4);
            ack[4] = (byte)(ackCrc >> 8);
            ack[5] = (byte)ackCrc;
            Assert.Equal(crc.DniCrc16(new byte[] { 0x06, 0x26 }, 2, 0), ackCrc);
            Assert.Equal(1, common.CheckCRCListAckDnip(ack.ToList()));
        }

        [Fact]
        public void FrameNumbersRunFrom0x12To0x7BThenWrapTo0x11()
        {
            FrameNumber frameNumber = new FrameNumber();
            // Each read of Value advances it: from 0x12, index 105 is 0x12 + 105 = 0x7B, then 0x11
            // and 0x12 follow.
            List<byte> values = Enumerable.Range(0, 108).Select(_ => frameNumber.Value).ToList();
            Assert.Equal(new byte[] { 0x12, 0x13 }, values.Take(2));
            Assert.Equal(new byte[] { 0x7B, 0x11, 0x12 }, values.Skip(105));
        }

        [Fact]
        public void HeadersReadBackTheKeysTheyWriteAndRefuseABufferTooShort()
        {
            Format0 format0 = new Format0(new DeviceID(3, new NetworkID(4)), new Ak2DeviceID(5, new NetworkID(6)));
            format0.MsgId.Value = 7;
            byte[] header0 = format0.Serialize();
            Format0 read0 = new Format0();
            read0.Deserialize(header0);
            // A header read into a blank instance must write the same bytes again.
            Assert.Equal(header0, read0.Serialize());

            Format2A format2A = new Format2A(new DeviceID(8, new NetworkID(9)), new Ak2DeviceID(10, new NetworkID(11)));
            format2A.SubCode.Value = 12;
            // Format2A reads its header where a received frame holds it, after the 6-byte DNIP head.
            byte[] frame = new byte[6].Concat(format2A.Serialize()).ToArray();
            Format2A read2A = new Format2A();
            read2A.Deserialize(frame);
            Assert.Equal(format2A.Serialize(), read2A.Serialize());
            // Cut to 15 bytes, the frame ends before the header does, and Deserialize throws
            // OverflowException.
            Assert.Throws<OverflowException>(() => read2A.Deserialize(frame.Take(15).ToArray()));
        }

        /// <summary>
        /// A SerialThread on the host end, receiving what the test writes on the device end.
        /// </summary>
        private static SerialThread Receiver(Line line, SerialPort device)
        {
            SerialThread serial = new SerialThread();
            serial.ReqMsgList.AskRcvRespChanged += frameType => { };
            // 0 means the host end opened in programming mode at 115200 baud; the device end opens
            // only after the thread runs.
            Assert.Equal(0, serial.changeMode((int)SendMode.PRO_MODE, 115200, line.Host));
            serial.Start();
            device.Open();
            return serial;
        }

        private static List<byte[]> Received(SerialThread serial, int expected)
        {
            List<byte[]> frames = new List<byte[]>();
            Stopwatch watch = Stopwatch.StartNew();
            // The loop stops only once more frames than expected arrive or a second passes, so an
            // extra frame shows up in the result and a call expecting 0 waits the full second.
            while (watch.ElapsedMilliseconds < 1000 && frames.Count <= expected)
            {
                byte[] frame = serial.popRxMsg();
                if (frame != null)
                {
                    frames.Add(frame);
                }
                Thread.Sleep(10);
            }
            return frames;
        }

        private static byte[] Answer(params byte[] commandAndData)
        {
            PGMProtocol pgm = new PGMProtocol(commandAndData);
            pgm.SizeOfData = commandAndData.Length - 1;
            return pgm.Serialize();
        }

        [Fact]
        public void ReceiverSkipsNoiseAndBadCrcAndWaitsForTheRestOfASplitLoaderFrame()
        {
            using (Line line = new Line(null))
            using (SerialPort device = new SerialPort(line.Device))
            {
                SerialThread serial = Receiver(line, device);
                byte[] good = Answer(0x41, 0);
                byte[] bad = Answer(0x43, 0);
                // Byte 4 comes just after the command and its one data byte, so inverting it
                // breaks the CRC check.
                bad[4] ^= 0xFF;
                // A DNIP frame whose length field reaches past its end marker is noise too.
                byte[] overlong = { 0x10, 0x1F, 0x02, 0x12, 0x00, 0x40, 0xAA, 0xBB, 0x10, 0x17 };
                // Stray bytes, an overlong DNIP frame and a bad-CRC frame come before the good one
                // in one write; only the good frame should be queued.
                byte[] noisy = new byte[] { 0x55, 0x17 }.Concat(overlong).Concat(bad).Concat(good).ToArray();
                device.Write(noisy, 0, noisy.Length);
                Assert.Equal(new[] { good }, Received(serial, 1));

                byte[] split = Answer(0x12, 0, 0, 0, 0, 0, 250, 0);
                // The frame arrives in two writes 100 ms apart, so the parser must hold the first
                // 4 bytes until the rest comes.
                device.Write(split, 0, 4);
                Thread.Sleep(100);
                device.Write(split, 4, split.Length - 4);
                Assert.Equal(new[] { split }, Received(serial, 1));
            }
        }

        [Fact]
        public void ReceiverAcksEveryDnipFrameQueuesFramesOfOneReadAndDropsARepeatedOne()
        {
            using (Line line = new Line(null))
            using (SerialPort device = new SerialPort(line.Device))
            {
                SerialThread serial = Receiver(line, device);
                DLEStuff dle = new DLEStuff();
                DNIP2Protocol dnip = new DNIP2Protocol();
                // The first frame's CRC ends in 0x10, which is stuffed to 10 10 right before 10 17.
                byte[] first;
                // Seeds are tried until the last CRC byte, the third byte from the end, is 0x10.
                int seed = 15;
                do
                {
                    dnip.MsgData = Line.Bytes(16, seed++);
                    first = dnip.Serialize();
                }
                while (first[first.Length - 3] != 0x10);
                first = dle.DLE_Stuffing(first);
                dnip.MsgData = Line.Bytes(16, 16);
                byte[] frame = dle.DLE_Stuffing(dnip.Serialize());
                byte[] both = first.Concat(frame).ToArray();
                device.Write(both, 0, both.Length);
                // Both frames arrive in a single write, and each must be queued.
                Assert.Equal(2, Received(serial, 2).Count);
                // Our ACK was lost, so the board sends the frame again.
                device.Write(frame, 0, frame.Length);
                Assert.Empty(Received(serial, 0));

                Thread.Sleep(100);
                byte[] acks = new byte[device.BytesToRead];
                device.Read(acks, 0, acks.Length);
                Assert.Equal(24, acks.Length);
                // 24 bytes are three 8-byte ACKs, one per frame written, so the dropped repeat is
                // still acknowledged; the third carries the repeat's frame number from byte 3.
                Assert.Equal(new byte[] { 0x10, 0x1F, 0x06, frame[3] }, acks.Skip(16).Take(4));
            }
        }
    }
}
