/*
 * Runs a framed serial link on two background threads. Callers queue messages with pushTxMsg, and
 * the transmit thread pops one at a time. It sends each as a DLE-stuffed DNIP2 frame (resent up to
 * five times until an ACK, or sent once) or as a PGM frame, chosen by the mode current when the
 * message is popped. Bytes from the port's DataReceived event collect in pRxBuffer under
 * lockDataBuff, and m_EventWaitData wakes the receive thread to parse them. Parsed data frames are
 * acknowledged and queued for popRxMsg; ACK and response numbers go out through MsgListObserver,
 * whose AskRcvAckChanged event releases the transmit thread's ACK wait.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO.Ports;
using RenviDex.HWLayer;

namespace RenviDex.TransportLayer
{
    class SerialThread : DLEStuff
    {
        private csSerialPort m_SerialPort;
        private Thread m_SerialTxThread;
        private Thread m_SerialRxThread;
        /// <summary>
        /// Outgoing messages in FIFO order; the list itself is the lock object for every access to
        /// it.
        /// </summary>
        private List<List<byte>> TxmessageList = new List<List<byte>>();
        /// <summary>
        /// Parsed incoming frames waiting for popRxMsg, locked on the list itself.
        /// </summary>
        private List<List<byte>> RxmessageList = new List<List<byte>>();
        private csCommonCRC m_CommonCrc = new csCommonCRC();

        //private Serial process variable
        private int m_mode;
        /// <summary>
        /// Copied from m_mode when a message is popped, so an IntMode change after the pop does not
        /// alter how the message in hand is framed.
        /// </summary>
        private int m_curProcessMode;
        /// <summary>
        /// Message being sent, written by popTxMsg and read by the transmit thread.
        /// </summary>
        private List<byte> m_curProcessMsg = new List<byte>();

        /// <summary>
        /// Set by verifyAckFrame when a matching ACK is published; the DNIP_MODE retry loop waits
        /// on it.
        /// </summary>
        private ManualResetEvent m_EventWaitAck;
        /// <summary>
        /// Set by comPort_DataReceived after bytes are appended; it wakes the receive thread.
        /// </summary>
        private ManualResetEvent m_EventWaitData;
        /// <summary>
        /// Byte at index 3 of the last stuffed DNIP frame sent; an incoming ACK is published only
        /// if it carries this number.
        /// </summary>
        private int m_lastTxFrameNo;
        /// <summary>
        /// Frame number of the last accepted data frame, used to drop a retransmitted duplicate; it
        /// starts at 0.
        /// </summary>
        private byte m_lastRxFrameNo;

        //private SerialReceiveThread Serial Variable
        private object lockDataBuff = new object();
        /// <summary>
        /// Raw received bytes awaiting parsing, guarded by lockDataBuff.
        /// </summary>
        private List<byte> pRxBuffer = new List<byte>();

        //Varible to control the program
        private MsgListObserver m_ReqMsgList;
        /// <summary>
        /// Holds the handler that InitThreads subscribes to AskRcvAckChanged.
        /// </summary>
        private MsgListObserver.AskRcvAckDelegate aDelegate;

        /// <summary>
        /// Reused for every DNIP frame; only MsgData is replaced before each Serialize.
        /// </summary>
        private DNIP2Protocol serialProtocol = new DNIP2Protocol();
        /// <summary>
        /// Replaced by a new instance for each PRO_MODE message.
        /// </summary>
        private PGMProtocol pgmProtocol = new PGMProtocol();

        /// <summary>
        /// Called just before a PGM frame is sent, so bytes received earlier are not parsed as the
        /// reply to it.
        /// </summary>
        private void emptyRcvBuf()
        {
            lock (lockDataBuff)
            {
                pRxBuffer.Clear();
            }
        }

        /// <summary>
        /// Observer through which the frame numbers of received ACKs (AskRcvAck) and responses
        /// (AskRcvResp) are published.
        /// </summary>
        public MsgListObserver ReqMsgList
        {
            get { return m_ReqMsgList; }
        }

        /// <summary>
        /// Builds the port wrapper, events and observer; no thread runs until Start.
        /// </summary>
        public SerialThread()
        {
            InitThreads();
        }

        public int SerialComPortOpen(int baudrate, String comport)
        {
            return m_SerialPort.ComPortOpen(baudrate, comport);
        }

        public int SerialComPortReOpen()
        {
            return m_SerialPort.ComPortReOpen();
        }

        /// <summary>
        /// Retries the close back to back, with no delay, while the wrapper returns -1, up to 50
        /// attempts, and returns the last result.
        /// </summary>
        public int SerialComPortClose()
        {
            int ret;
            int iterateWaitOpen = 0;
            do
            {
                ret = m_SerialPort.ComPortClose();
                iterateWaitOpen++;
            } while (ret == -1 && iterateWaitOpen < 50);
            return ret;
        }

        /// <summary>
        /// pushTxMsg accepts only messages pushed with a mode equal to this value.
        /// </summary>
        public int IntMode
        {
            get { return m_mode; }
            set { m_mode = value; }
        }

        /// <summary>
        /// Drops queued outgoing messages so they are not sent under the new mode, reopens the
        /// port, then sets the mode. The result is the open result, and the mode changes even when
        /// opening fails.
        /// </summary>
        public int changeMode(int mode, int baudrate, String portname)
        {
            int ret = -1;
            lock (TxmessageList)
            {
                if (TxmessageList.Count > 0)
                {
                    TxmessageList.Clear();
                }
            }
            ret = m_SerialPort.ComPortOpen(baudrate, portname);
            IntMode = mode;
            return ret;
        }

        public void Start()
        {
            // Locking on the type serializes Start and Stop across all instances.
            lock (typeof(SerialThread))
            {
                try
                {
                    // Each thread is created only if it never ran or has ended; both loop forever,
                    // so a Start after Stop keeps the existing threads.
                    if (m_SerialTxThread == null || !m_SerialTxThread.IsAlive)
                    {
                        /* start serial server */
                        m_SerialTxThread = new Thread(new ThreadStart(SerialTxThreadFunction));
                        m_SerialTxThread.Start();
                    }
                    if (m_SerialRxThread == null || !m_SerialRxThread.IsAlive)
                    {
                        // The handler is added only when a new receive thread is created, so
                        // repeated Start calls do not subscribe it twice while that thread lives.
                        m_SerialPort.comport.DataReceived += new SerialDataReceivedEventHandler(comPort_DataReceived);
                        m_SerialRxThread = new Thread(new ThreadStart(SerialRxThreadFunction));
                        m_SerialRxThread.Start();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public void Stop()
        {
            int ret;
            int iterateWaitOpen = 0;
            lock (typeof(SerialThread))
            {
                try
                {
                    // Only the port is closed. The send and receive threads live on idle, and
                    // Start reuses them.
                    do
                    {
                        // Same up-to-50 close retries as SerialComPortClose; afterwards the
                        // transmit loop sleeps in 1 ms steps until the port reports open again.
                        ret = m_SerialPort.ComPortClose();
                        iterateWaitOpen++;
                    } while (ret == -1 && iterateWaitOpen < 50);
                }
                catch (Exception)
                {
                }
            }
        }

        /*
         * Called By Serial Thread */
        void verifyAckFrame(object aRcvAck)
        {
            // The argument is ignored since processBuffer publishes only an ACK whose CRC and
            // frame number already matched.
            m_EventWaitAck.Set();
        }

        /* Function: InitThreads();
         * Parameter : None
         * Description: Allocation memory for the Threads.
         */
        private void InitThreads()
        {
            // RAW_MODE has no case in the transmit switch, so messages pushed in that mode are
            // popped and dropped without being sent.
            m_mode = (int)SendMode.RAW_MODE;

            m_SerialPort = new csSerialPort();

            // Both events start unsignalled.
            m_EventWaitAck = new ManualResetEvent(false);
            m_EventWaitData = new ManualResetEvent(false);

            m_ReqMsgList = new MsgListObserver();
            aDelegate = new MsgListObserver.AskRcvAckDelegate(verifyAckFrame);
            // Connects ACK notifications from the receive side to the transmit thread's wait on
            // m_EventWaitAck.
            m_ReqMsgList.AskRcvAckChanged += aDelegate;
        }

        /// <summary>
        /// Loops forever: while the port is open it takes one queued message per pass and frames it
        /// by m_curProcessMode; when the queue is empty or the port closed it sleeps 1 ms.
        /// </summary>
        private void SerialTxThreadFunction()
        {
            byte[] Query;

            while (true)
            {
                if (m_SerialPort.SerialIsOpened())
                {
                    if (popTxMsg() == 0)
                    {
                        switch (m_curProcessMode)
                        {
                            case (int)SendMode.DNIP_MODE:
                                serialProtocol.MsgData = m_curProcessMsg.ToArray();

                                Query = serialProtocol.Serialize();
                                Query = this.DLE_Stuffing(Query);
                                // Index 3 is read after stuffing, and processBuffer compares
                                // incoming ACK numbers against it.
                                m_lastTxFrameNo = Query[3];
                                // Reset before the first send so an ACK left over from an earlier
                                // frame cannot end this wait.
                                m_EventWaitAck.Reset();
                                // Up to 5 sends, each followed by a 1000 ms wait for the ACK
                                // event, so an unanswered frame takes about 5 s and is then
                                // dropped with no report.
                                for(int i=0; i < 5; i++)
                                {
                                    m_SerialPort.SendData(Query, (ushort)Query.Length);
                                    ManualResetEvent[] waitHandles =
                                           new ManualResetEvent[]{ m_EventWaitAck };
                                    var waitSignal = WaitHandle.WaitAny(waitHandles, 1000, true);
                                    if (waitSignal == WaitHandle.WaitTimeout)
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                break;
                            // Same framing as DNIP_MODE but sent once with no wait;
                            // m_lastTxFrameNo is still updated, so a later ACK for it can be
                            // matched.
                            case (int)SendMode.DNIP_1SHOT_MODE:
                                serialProtocol.MsgData = m_curProcessMsg.ToArray();

                                Query = serialProtocol.Serialize();
                                Query = this.DLE_Stuffing(Query);
                                m_lastTxFrameNo = Query[3];
                                m_SerialPort.SendData(Query, (ushort)Query.Length);
                                break;
                            case (int)SendMode.PRO_MODE:
                                // PGM frames are not DLE-stuffed, and SizeOfData is one less than
                                // the message length: a 10-byte message gives 9.
                                pgmProtocol = new PGMProtocol(m_curProcessMsg.ToArray());
                                pgmProtocol.SizeOfData = m_curProcessMsg.Count - 1;

                                Query = pgmProtocol.Serialize();
                                emptyRcvBuf();
                                m_SerialPort.SendData(Query, (ushort)Query.Length);
                                break;
                        }
                    }
                    else
                    {
                        Thread.Sleep(1);
                    }
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }
        #region Serial Thread Function
        /*
         * Called when data is received.
         */
        void comPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the port's event thread: it reads all bytes available now, appends them
            // under lockDataBuff and wakes the receive thread, and exceptions are caught and
            // ignored.
            try
            {
                //Retrieve number of bytes in the buffer
                int bytes = m_SerialPort.comport.BytesToRead;
                //Create a byte array to hold the awaiting data
                byte[] comBuffer = new byte[bytes];
                //Read the data and store it
                m_SerialPort.comport.Read(comBuffer, 0, bytes);

                lock (lockDataBuff)
                {

                    pRxBuffer.AddRange(comBuffer);
                }
                // The receive thread clears this event before taking the lock, so arrivals during
                // a parse trigger one more pass over everything buffered by then.
                m_EventWaitData.Set();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Waits with no timeout for new data, then parses while holding lockDataBuff, which blocks
        /// the DataReceived handler until parsing ends.
        /// </summary>
        private void SerialRxThreadFunction()
        {
            while (true)
            {
                ManualResetEvent[] waitHandles =
                                            new ManualResetEvent[]{ m_EventWaitData };
                var waitSignal = WaitHandle.WaitAny(waitHandles, -1, true);
                m_EventWaitData.Reset();
                lock (lockDataBuff)
                {
                    processBuffer(pRxBuffer);
                }
            }
        }

        /*
         * Function: SendAck()
         * Description: Send Acknowledge Frame.
         */
        public void SendAck(byte rxFrameNo)
        {
            // ACK frame: DLE, SOF, type ACK, frame number, two CRC bytes, DLE, EOF. The CRC covers
            // the first 4 bytes and is stored high byte first.
            byte[] ByteBuffer = new byte[] { DLE, SOF, ACK, rxFrameNo, 0x00, 0x00, DLE, EOF };
            ushort usTransmitSize = 8;
            // The CRC covers 8 - 4 = 4 bytes: DLE, SOF, type and frame number.
            ushort crc = m_CommonCrc.GetCRCDnip(ByteBuffer, (ushort)(usTransmitSize - 4));

            ByteBuffer[4] = (byte)(crc >> 8);
            ByteBuffer[5] = (byte)(crc & 0x00FF);

            // Sent straight from the receive thread, not through TxmessageList, so the ACK does
            // not wait behind queued messages.
            m_SerialPort.SendData(ByteBuffer, usTransmitSize);
        }

        /*
         * Function: processBuffer(List<byte> pBuffer)
         * Description: Process the Received Data from the buffer.
         */
        private void processBuffer(List<byte> pBuffer)
        {
            //Check if valid Packet
            List<byte> dataList = new List<byte>();
            // Nothing is parsed until at least 3 bytes are buffered, since the frame type is the
            // third byte; fewer bytes stay for the next pass.
            if (pBuffer.Count > 2)
            {
                if (pBuffer[0] == DLE && pBuffer[1] == SOF)
                {
                    switch (pBuffer[2])
                    {
                        case SAD: //Message Type 2
                            // Scans from the type byte for the closing DLE EOF pair.
                            for (int i = 2; i < pBuffer.Count; i++)
                            {
                                // A frame ends at DLE 0x17 only when that DLE is not the second
                                // of a stuffed pair, because a stuffed DLE appears doubled.
                                if (pBuffer[i] == EOF && IsFrameDle(pBuffer, i))
                                {
                                    dataList = this.DLE_DeStuffing(pBuffer);
                                    //Verify CRC First
                                    if (m_CommonCrc.CheckCRCListDnip(dataList) == 1)
                                    {
                                        //Send Acknowledge
                                        SendAck(dataList[3]);
                                        //Check if Duplicate frame.
                                        if (m_lastRxFrameNo == dataList[3])
                                        {
                                            // The ACK has already gone out, so a retransmission is
                                            // acknowledged again but not queued. Clearing the
                                            // number means a third copy would be queued. With the
                                            // initial value 0, a first frame numbered 0 is taken
                                            // as a duplicate and not queued.
                                            m_lastRxFrameNo = 0;
                                        }
                                        else
                                        {
                                            m_lastRxFrameNo = dataList[3];
                                            //Store Data in "the Respond Frame List"
                                            pushRxMsg(dataList);
                                            // The message is queued before its number is
                                            // published, so it is already in RxmessageList when
                                            // AskRcvResp changes.
                                            m_ReqMsgList.AskRcvResp = m_lastRxFrameNo;
                                        }
                                        // A frame that came in the same read follows at once.
                                        this.processBuffer(pRxBuffer);
                                        break;
                                    }
                                    else
                                    {
                                        this.processBuffer(pRxBuffer);
                                    }
                                }
                                else if (pBuffer[i - 2] != DLE && pBuffer[i - 1] == DLE && pBuffer[i] == SOF)
                                {
                                    //Discard processed data.
                                    pBuffer.RemoveRange(0, i - 1);
                                    // A DLE SOF that is not a stuffed DLE marks a new frame
                                    // starting before any end was found. Removing i - 1 bytes
                                    // keeps that DLE at index 0: with i = 7, 6 bytes go.
                                    this.processBuffer(pRxBuffer);
                                }
                            }
                            break;
                        case ACK: //Message Type 6
                            for (int i = 2; i < pBuffer.Count; i++)
                            {
                                if (pBuffer[i] == EOF && IsFrameDle(pBuffer, i))
                                {
                                    dataList = this.DLE_DeStuffing(pBuffer);
                                    // An ACK is published only if its CRC checks and it carries
                                    // the last sent frame number; otherwise it is dropped, and the
                                    // sender's wait runs on to timeout.
                                    if (m_CommonCrc.CheckCRCListAckDnip(dataList) == 1
                                        && m_lastTxFrameNo == dataList[3])
                                    {
                                        m_ReqMsgList.AskRcvAck = dataList[3];
                                    }
                                    this.processBuffer(pRxBuffer);
                                }
                                else if (i > 2 && pBuffer[i - 2] != DLE && pBuffer[i - 1] == DLE && pBuffer[i] == SOF)
                                {
                                    //Discard processed data.
                                    pBuffer.RemoveRange(0, i - 1);
                                    this.processBuffer(pRxBuffer);
                                }
                            }
                            break;
                        default:
                            // Unknown frame type: the DLE SOF pair is dropped and scanning
                            // restarts at the type byte.
                            pBuffer.RemoveRange(0, 2);
                            // Recursive calls always pass the field pRxBuffer, the same list as
                            // pBuffer, and run while the caller still holds lockDataBuff.
                            this.processBuffer(pRxBuffer);
                            break;
                    }
                }
                else if (pBuffer[0] == PSOF)
                {
                    // A PGM frame spans the byte at index 1 plus 5 bytes: a value of 3 needs 8
                    // buffered bytes, and a shorter buffer waits for more data.
                    if (pBuffer[1] + 5 <= pBuffer.Count)
                    {
                        if (m_CommonCrc.CheckCRCListProgram(pBuffer) == 1)
                        {
                            //Copy data
                            for (int i = 0; i < pBuffer[1] + 5; i++)
                            {
                                dataList.Add(pBuffer[i]);
                            }

                            pushRxMsg(dataList);
                            // Byte 2 of the PGM frame is published as the response number.
                            m_ReqMsgList.AskRcvResp = pBuffer[2];
                        }

                        // The frame is removed whether or not its CRC passed; only a passing frame
                        // was queued.
                        pBuffer.RemoveRange(0, pBuffer[1] + 5);
                        this.processBuffer(pRxBuffer);
                    }
                }
                else
                {
                    // Bytes that start no known frame are dropped, all up to the next DLE or 0x01
                    // at once, until a header lines up.
                    int next = pBuffer.FindIndex(1, b => b == DLE || b == PSOF);
                    // next is -1 when neither byte occurs after index 0, and then the whole buffer
                    // is cleared; with DLE at index 2, two bytes go.
                    pBuffer.RemoveRange(0, next < 0 ? pBuffer.Count : next);
                    this.processBuffer(pRxBuffer);
                }
            }
        }

        /// <summary>
        /// True when the byte before index is a DLE of the frame's own and not the second of a
        /// stuffed pair: the run of DLEs that ends there, after the 10 1F head, is odd.
        /// </summary>
        private static bool IsFrameDle(List<byte> pBuffer, int index)
        {
            // Counts consecutive DLEs backward from index - 1, stopping at index 2 so the header
            // is never counted. DLE DLE DLE EOF gives 3, odd, so the EOF ends the frame; DLE DLE
            // EOF gives 2, a stuffed DLE.
            int count = 0;
            while (index - 1 - count > 1 && pBuffer[index - 1 - count] == DLE)
            {
                count++;
            }
            return count % 2 == 1;
        }
        #endregion

        /* Public functions */
        public int pushTxMsg(int mode, List<byte> msg)
        {
            // A mode other than IntMode is rejected with -1; an accepted list is stored by
            // reference, so later changes by the caller reach the queued message.
            lock (TxmessageList)
            {
                if (mode != m_mode)
                {
                    return -1;
                }
                else
                {
                    TxmessageList.Add(msg);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Takes the oldest message and records the mode at that moment; returns 0 on success and
        /// -1 when the queue is empty.
        /// </summary>
        public int popTxMsg()
        {
            lock (TxmessageList)
            {
                if (TxmessageList.Count > 0)
                {
                    m_curProcessMode = m_mode;
                    m_curProcessMsg = TxmessageList[0];
                    TxmessageList.RemoveAt(0);

                    return 0;
                }
                else
                    return -1;
            }
        }

        public int pushRxMsg(List<byte> msg)
        {
            lock (RxmessageList)
            {
                RxmessageList.Add(msg);
                return 0;
            }
        }

        /// <summary>
        /// Returns the oldest parsed frame as a new array, or null when none is waiting.
        /// </summary>
        public byte[] popRxMsg()
        {
            lock (RxmessageList)
            {
                if (RxmessageList.Count > 0)
                {
                    m_curProcessMode = m_mode;
                    byte[] pmsg = RxmessageList[0].ToArray();
                    RxmessageList.RemoveAt(0);

                    return pmsg;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Drops every parsed frame not yet popped; raw bytes in pRxBuffer are left alone.
        /// </summary>
        public void ClearAllRxMsg()
        {
            lock (RxmessageList)
            {
                while (RxmessageList.Count > 0)
                {
                    RxmessageList.RemoveAt(0);
                }
            }
        }
    }
}
