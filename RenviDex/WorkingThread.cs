/*
 * Updates a device's firmware over a serial port from a background worker. It uses one of four
 * flows: ARM9 serial download, H8 serial download, a detection step that chooses between those
 * two, or a TFTP download that the device fetches itself. StartProgramming checks the inputs and
 * sets m_WaitingForWork; WorkingThreadFunction then wakes, picks the flow from Mode and
 * m_HWDetectMode, and clears ProgrammingIsProgress when the flow returns. Each flow first sends a
 * DNIP request to the running application, then switches SerialThread to PRO_MODE for loader
 * commands. Each command resets m_ProgramResponse, pushes a frame, waits for the callback to set
 * the event and drains popRxMsg for the expected answer code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.IO;
using System.Timers;
using RenviDex.FileHandler;
using RenviDex.TransportLayer;
using RenviDex.HWLayer;
using RenviDex.MessageSerialization;
using RenviDex.MessageSerialization.DataBody;
using RenviDex.NetworkModel;
using RenviDex.DeviceModel;
using RenviDex.MessageSerialization.MsgHeader;
using RenviDex;

namespace RenviDex
{
    /// <summary>
    /// Runs one firmware update at a time on a background thread. Set PortName, FileName,
    /// H8FileName, TFTPServerIPAddress and ClearMemory before calling StartProgramming. The caller
    /// polls PctDone, LastErrorNo and LastErrorMsg while the work runs.
    /// </summary>
    class WorkingThread : AK2MsgSubcodeConst
    {
        /// <summary>
        /// Percentage shown once the loader has answered. UpdateDownLoadProcent adds the clear,
        /// download and unpack shares on top of it, so with shares 40/40/20 the end of the download
        /// gives 6 + 40 + 40 = 86.
        /// </summary>
        private const int PROCENT_PRO_START = 6;
        /// <summary>
        /// Port rates: 38400 for the DNIP contact with the application and for the H8 loader,
        /// 115200 for the ARM9 loader in both serial and TFTP runs.
        /// </summary>
        private const int B38400 = 38400;
        private const int B115200 = 115200;
        /// <summary>
        /// Wait limits in milliseconds. DNIP_TIMEOUT bounds replies from the application.
        /// APP_TIMEOUT bounds single waits of most loader commands and the pause after closing the
        /// port. LOADER_TIMEOUT is the per-attempt limit of loader commands, and
        /// LOADER_SHORT_TIMEOUT serves the one-attempt probes used while detecting the hardware.
        /// </summary>
        private const int DNIP_TIMEOUT = 5000;
        private const int APP_TIMEOUT = 2000;
        private const int LOADER_TIMEOUT = 200;
        private const int LOADER_SHORT_TIMEOUT = 50;
        /// <summary>
        /// Default attempt count for each command. ProgramTheDeviceH8 also compares its
        /// FirstPackageRetries argument with it, so passing exactly 5 turns the first-package
        /// override off.
        /// </summary>
        private const int Retries = 5;
        /// <summary>
        /// Data bytes per PROGRAM frame; with the 5-byte command and address header, a full frame
        /// is 255 bytes.
        /// </summary>
        private const int PACKAGE_SIZE = 250;
        /// <summary>
        /// Created on the first StartProgramming call and again whenever the previous thread has
        /// ended, as it does after StopProgramming interrupts it; an idle live thread is reused.
        /// </summary>
        private Thread m_WorkingThread = null;
        /// <summary>
        /// Owns the port, the transmit queue and the received-message queue read through popRxMsg;
        /// every frame this class sends goes through pushTxMsg on it.
        /// </summary>
        private  SerialThread SerialThread;
        /// <summary>
        /// Set by RespRcvCallback whenever a response reaches the SerialThread request list. Each
        /// loader command resets it just before sending, so a signal left from an earlier response
        /// cannot end the new wait early.
        /// </summary>
        private  ManualResetEvent m_ProgramResponse;
        /// <summary>
        /// Work gate: StartProgramming sets it after its checks pass, and the worker resets it when
        /// a run ends.
        /// </summary>
        private  ManualResetEvent m_WaitingForWork;
        /// <summary>
        /// Set by AckRcvCallback and awaited by SendingClearMemReq. Any ack counts, because the
        /// ack's content is not looked at.
        /// </summary>
        private  ManualResetEvent m_Ak2AckResponse;
        /// <summary>
        /// Parses the firmware file. The ARM9 download reads DataBuffer and getSize from it; the H8
        /// download reads A37DataList.
        /// </summary>
        private csFileHandler fileHandler;
        /// <summary>
        /// Caller settings, read by the worker without locking, so they need to be set before
        /// StartProgramming and left alone during a run. H8FileName is read only when detection
        /// finds an H8, and it then replaces FileName.
        /// </summary>
        public string PortName;
        public bool ClearMem;
        public string FileName;
        public string TFTPServerIPAddress;
        public int Mode;
        public string H8FileName;
        private bool m_InProgress = false;
        /// <summary>
        /// Outcome fields, both written by ReportError. A successful run ends with errorNo
        /// Error.SUCCESS and the message Finished.
        /// </summary>
        public int LastErrorNo;
        public string LastErrorMsg;
        /// <summary>
        /// Runs from 0 to 100. Written by the worker and by the Clock's Elapsed handler on a timer
        /// thread, and read by the caller, all without a lock.
        /// </summary>
        public int PctDone;
        /// <summary>
        /// Fills gaps where nothing can be counted, during erase and unpacking: each Elapsed adds
        /// one point. Each flow sets its interval per phase from CalculateProcenTime.
        /// </summary>
        private System.Timers.Timer Clock;
        /// <summary>
        /// DNIP request building: ak2Message is rebuilt for each request from format2A and a
        /// payload, and serialProtocol.MsgData keeps the serialized bytes pushed to SerialThread.
        /// </summary>
        private AK2Message ak2Message;
        private PGMProtocol pgmProtocol;
        private DNIP2Protocol serialProtocol;

        /// <summary>
        /// Per-frame wait and attempt count used by SendProgramData. ProgramTheDeviceH8 rewrites
        /// both before each package. The ARM9 download leaves them as they are, so it uses 5000 ms
        /// and 3 attempts unless an earlier H8 run on this instance left other values.
        /// </summary>
        private int DynamicTimeout = DNIP_TIMEOUT;
        private int DynamicRetries = 3;
        /// <summary>
        /// Zero-valued addresses combined into format2A, the header shared by every DNIP request.
        /// Each sender overwrites destination type, ports, message id and subcode before
        /// serializing, so no request inherits the previous request's header.
        /// </summary>
        private NetworkID lclNetID;
        private DeviceID deviceID;
        private Ak2DeviceID ak2DeviceID;
        private NetworkID lclAk2NetID;
        private Format2A format2A;
        /// <summary>
        /// Running CRC over the H8 data, sent at the end in the trailer frame.
        /// </summary>
        private csCRC crc = new csCRC();
        /// <summary>
        /// True only after the application acked the clear-memory request in
        /// ExitOrClearMemoryProcess. StillNeed2ClearMemory reads it to skip the later erase steps.
        /// </summary>
        private bool ClearMemOK = false;
        /// <summary>
        /// Decides how SendProgramData judges a PROGRAM answer. StartProgramming or DetectHardware
        /// sets it; while it is Notfound, no answer is accepted.
        /// </summary>
        private HardwareType HwType = HardwareType.Notfound;
        /// <summary>
        /// Percent shares of the clear, download and unpack phases. They are set per flow by
        /// InitMaxProcentDone, used as offsets in UpdateDownLoadProcent and used to pace the Clock.
        /// </summary>
        private int MaxProcentClearProcess = 0;
        private int MaxProcentDownloadingProcess = 0;
        private int MaxProcentUnpackingProcess = 0;
        /// <summary>
        /// When true, the run ends by sending EXIT_CMD_MODE to the loader, and ExitProgModeProcess
        /// fails the run if the loader stays silent.
        /// </summary>
        private bool m_bExitProgMode = false;
        /// <summary>
        /// DetectMode value that the worker switches on in serial mode.
        /// </summary>
        private int m_HWDetectMode = 0;
        /// <summary>
        /// Parsed from TFTPServerIPAddress by StartProgramming in TFTP mode, and sent in the UPLOAD
        /// frame.
        /// </summary>
        private IPAddress IPaddr;

        /// <summary>
        /// Log for the user; StartProgramming empties it at each call.
        /// </summary>
        public MsgLogging msglog = new MsgLogging();

        public WorkingThread()
        {
            SerialThread = new SerialThread();
            m_ProgramResponse = new ManualResetEvent(false);
            m_Ak2AckResponse = new ManualResetEvent(false);
            m_WaitingForWork = new ManualResetEvent(false);
            fileHandler = new csFileHandler();
            pgmProtocol = new PGMProtocol();
            serialProtocol = new DNIP2Protocol();
            lclNetID = new NetworkID(0);
            deviceID = new DeviceID(0, lclNetID);
            lclAk2NetID = new NetworkID(0);
            ak2DeviceID = new Ak2DeviceID(0, lclAk2NetID);
            format2A = new Format2A(deviceID, ak2DeviceID);
            // These two subscriptions are how replies reach this class. The SerialThread request
            // list raises them, the callbacks only set events, and the waiting method fetches the
            // data itself through popRxMsg.
            SerialThread.ReqMsgList.AskRcvAckChanged += new MsgListObserver.AskRcvAckDelegate(AckRcvCallback);
            SerialThread.ReqMsgList.AskRcvRespChanged += new MsgListObserver.AskRcvRespDelegate(RespRcvCallback);
            LastErrorNo = 0;
            LastErrorMsg = "";
            PctDone = 0;
            ProgrammingIsProgress = false;
            // Created stopped with a 1 s interval; each flow resets the interval before it starts
            // the timer.
            Clock = new System.Timers.Timer();
            Clock.Interval = 1000.0;
            Clock.Elapsed += new ElapsedEventHandler(Timer_Tick);
        }
        /// <summary>
        /// Forces ARM9: sets m_HWDetectMode and HwType to ARM9 whatever they held before. Serial
        /// mode then needs a .tgz FileName, and TFTP mode needs a parseable IP address. Returns
        /// true once the worker has been signalled, and false when the call is refused or a check
        /// fails, with the reason in the log or in LastErrorNo and LastErrorMsg.
        /// </summary>
        public bool StartProgramming(int mode,bool bExitProgMode)
        {
            // The log and error fields are reset first, so even a refused call leaves no result
            // from the previous run.
            msglog.EmptyLogs();
            LastErrorNo = 0;
            LastErrorMsg = "";
            // The Clock is stopped before the busy check, so a refused call also halts the ticks
            // of the run in progress.
            Clock.Stop();
            // A second call while a run is active returns false and leaves the in-progress flag
            // set. The running job is not stopped.
            if (ProgrammingIsProgress)
            {
                msglog.putLogs("Failed to start a new programming, because programming is already in progress.");
                return false;
            }
                
            // The worker is started here but blocks on m_WaitingForWork, so if a check below fails
            // it stays idle until the next call.
            if (m_WorkingThread == null)
            {
                m_WorkingThread = new Thread(new ThreadStart(this.WorkingThreadFunction));
                m_WorkingThread.Start();
            }
            else if (!m_WorkingThread.IsAlive)
            {
                m_WorkingThread = new Thread(new ThreadStart(this.WorkingThreadFunction));
                m_WorkingThread.Start();
            }
            // Marked busy before the checks. The failure paths below clear the flag again;
            // VerifyFiles does this for file errors.
            ProgrammingIsProgress = true;
            m_bExitProgMode = bExitProgMode;
            m_HWDetectMode = (int)DetectMode.ARM9;
            HwType = HardwareType.ARM9;
             
            // Mode is stored before the event is set, so the worker reads the right flow. Any
            // value other than SerialMode makes the worker run the TFTP flow.
            Mode = mode;
            switch (mode)
            {
                case (int)ProMode.SerialMode:
                    if (this.VerifyFiles(m_HWDetectMode)==false)
                        return false;
                    break;
                case (int)ProMode.TFTPMode:
                    // IPaddr keeps the parsed address for ProgrammingTFTP; a failure clears the
                    // busy flag and records the error.
                    if (!IPAddress.TryParse(this.TFTPServerIPAddress, out IPaddr))
                    {
                        ProgrammingIsProgress = false;
                        this.ReportError((int)Error.ERROR_INVALID_IP_ADDRESS, "TFTP server IP address " + 
                            TFTPServerIPAddress + " invalid");
                        return false;
                    }
                    break;
                default:
                    break;
            }

            // Reached only when every check passed; setting the event wakes WorkingThreadFunction.
            this.m_WaitingForWork.Set();
            return true;
        }

        /// <summary>
        /// Same as the two-argument overload, but the caller picks ARM9, H8 or automatic detection.
        /// With DetectMode.Detecting the file check waits until the hardware is known, in
        /// ProgrammingBoth.
        /// </summary>
        public bool StartProgramming(int mode, bool bExitProgMode, int HwDetectMode)
        {
            msglog.EmptyLogs();
            LastErrorNo = 0;
            LastErrorMsg = "";
            Clock.Stop();
            if (ProgrammingIsProgress)
            {
                msglog.putLogs("Failed to start a new programming, because programming is already in progress.");
                return false;
            }

            if (m_WorkingThread == null)
            {
                m_WorkingThread = new Thread(new ThreadStart(this.WorkingThreadFunction));
                m_WorkingThread.Start();
            }
            else if (!m_WorkingThread.IsAlive)
            {
                m_WorkingThread = new Thread(new ThreadStart(this.WorkingThreadFunction));
                m_WorkingThread.Start();
            }
            ProgrammingIsProgress = true;
            m_bExitProgMode = bExitProgMode;
            // Unlike the two-argument overload, HwType is changed only for an explicit ARM9 or H8
            // choice; with Detecting, DetectHardware sets it later.
            Mode = mode;
            switch (mode)
            {
                case (int)ProMode.SerialMode:
                    // HwDetectMode only matters in serial mode. In TFTP mode m_HWDetectMode keeps
                    // its previous value, and the worker ignores it.
                    switch (HwDetectMode)
                    {
                        case (int)DetectMode.ARM9:
                            m_HWDetectMode = HwDetectMode;
                            HwType = HardwareType.ARM9;
                            if (this.VerifyFiles(m_HWDetectMode) == false)
                                return false;
                            break;
                        case (int)DetectMode.H8:
                            m_HWDetectMode = HwDetectMode;
                            HwType = HardwareType.H8;
                            if (this.VerifyFiles(m_HWDetectMode) == false)
                                return false;
                            break;
                        case (int)DetectMode.Detecting:
                            m_HWDetectMode = HwDetectMode;
                            break;
                        default:
                            // An unknown detection value fails after the worker thread was already
                            // started; that thread stays parked on m_WaitingForWork.
                            ReportError((int)Error.ERROR_HW_DETECT_MODE_NOT_SUPPORTED, "Dectecting mode is not supported");
                            ProgrammingIsProgress = false;
                            return false;
                    }
                    break;
                case (int)ProMode.TFTPMode:
                    if (!IPAddress.TryParse(this.TFTPServerIPAddress, out IPaddr))
                    {
                        ProgrammingIsProgress = false;
                        this.ReportError((int)Error.ERROR_INVALID_IP_ADDRESS, "TFTP server IP address " +
                            TFTPServerIPAddress + " invalid");
                        return false;
                    }
                    break;
                default:
                    break;
            }

            this.m_WaitingForWork.Set();
            return true;
        }

        /// <summary>
        /// Interrupts the worker wherever it is, including the endless retry loops, and waits for
        /// it to end. Then it closes the port, so no more frames are sent. Exceptions are swallowed
        /// and the result is always true.
        /// </summary>
        public bool StopProgramming()
        {
            try
            {
                if (m_WorkingThread != null)
                {
                    if (m_WorkingThread.IsAlive)
                    {
                        // Thread.Interrupt throws ThreadInterruptedException in the worker's
                        // current or next wait. Any device exchange in progress is cut off
                        // mid-step.
                        m_WorkingThread.Interrupt();
                        m_WorkingThread.Join();
                    }
                }
                this.SerialThread.Stop();
                // Clearing the flag lets the next StartProgramming proceed, and that call creates
                // a fresh thread because this one is no longer alive.
                ProgrammingIsProgress = false;
            }
            catch (Exception )
            {
            }

            return true;
            
        }
      
        /// <summary>
        /// Read by the worker through StillNeed2ClearMemory and ExitOrClearMemoryProcess. The lock
        /// object is the WorkingThread Type, so all instances share one lock.
        /// </summary>
        public Boolean ClearMemory
        {
            get
            {
                lock (typeof(WorkingThread))
                {
                    return this.ClearMem;
                }
            }
           
            set
            {
                lock (typeof(WorkingThread))
                {
                    this.ClearMem = value;
                }
            }
        }
        
        /// <summary>
        /// Busy flag under the same lock. StartProgramming refuses while it is set, and Timer_Tick
        /// and UpdateDownLoadProcent change PctDone only while it is set.
        /// </summary>
        public Boolean ProgrammingIsProgress
        {
            get
            {
                lock (typeof(WorkingThread))
                {
                    return this.m_InProgress;
                }
            }

            set
            {
                lock (typeof(WorkingThread))
                {
                    this.m_InProgress = value;
                }
            }
        }

        public Boolean IsProgrammingInProgress()
        {
            return this.ProgrammingIsProgress;
        }
        /// <summary>
        /// Raised from the SerialThread request list when a response arrives. The argument is not
        /// used, because the waiting method reads the queued messages itself through popRxMsg.
        /// </summary>
        public void RespRcvCallback(Object aRcvResp)
        {
            m_ProgramResponse.Set();
        }
        /// <summary>
        /// Same pattern for acks from the application; it releases the wait in SendingClearMemReq.
        /// </summary>
        public void AckRcvCallback(Object aRcvAck)
        {
            m_Ak2AckResponse.Set();
        }
        private void ReportError(int errorNo, String errorStr)
        {
            LastErrorNo = errorNo;
            LastErrorMsg = errorStr;
        }
      
        /// <summary>
        /// Sends a SetVar request to the application. Returns 0 once a SetVar_Ack arrives, or -1
        /// after 5 attempts of up to DNIP_TIMEOUT each, about 25 s in all. The H8 flows repeat it
        /// until it succeeds, as a check that the application runs again after programming.
        /// </summary>
        private int SendingRead_Variable()
        {
            Int32 index, i;
                       
            format2A.DstType.Value = (byte)AkDeviceType.Peripheral_Controller;
            format2A.DstPort.Value = 0x01;
            format2A.SrcPort.Value = 0x02;
            format2A.MsgId.Value = 1;
            format2A.SubCode.Value = SetVarID;
            byte[] receiveData;
            Timer aTimer = new Timer(10);

            DataBody dbPayload = new DataBody();
            // Payload: variable id VARID_TIMING_DELAY as two big-endian bytes, then the value 1 as
            // two big-endian bytes, 00 01, because 1>>8 is 0.
            dbPayload.AppData.Value[0] = (byte)(VARID_TIMING_DELAY>>8);
            dbPayload.AppData.Value[1] = (byte)(VARID_TIMING_DELAY&0xff);
            dbPayload.AppData.Value[2] = (byte)(1>>8);
            dbPayload.AppData.Value[3] = (byte)(1);
            ak2Message = new AK2Message(format2A, dbPayload);
            ak2Message.SizeOfData = SetVarSizeOfData;
            this.serialProtocol.MsgData = ak2Message.Serialize();

            try
            {
                for (i = 0; i < Retries; i++)
                {
                    // Cleared before each send, so a signal from an earlier response cannot end
                    // this wait before the new frame is answered.
                    m_ProgramResponse.Reset();
                    this.SerialThread.pushTxMsg((int)SendMode.DNIP_MODE, this.serialProtocol.MsgData.ToList());
                    aTimer.SetTimeOut(DNIP_TIMEOUT);
                    while (true)
                    {
                        // The event is not reset after a wake. Once it is set, each later WaitAny
                        // returns at once, so the loop keeps polling popRxMsg until the ack shows
                        // up or aTimer.CheckTimeOut returns true.
                        index = ManualResetEvent.WaitAny(new ManualResetEvent[] { m_ProgramResponse }, DNIP_TIMEOUT, true);
                        if (index == WaitHandle.WaitTimeout)
                        {
                            break;
                        }                        
                        while ((receiveData = this.SerialThread.popRxMsg()) != null)
                        {
                            // The length guard keeps index 15 in range; the reply's subcode is
                            // read at that offset. Any other message popped here is dropped.
                            if (receiveData.Length >15 && receiveData[15] == (byte)AK2SubCode.SetVar_Ack)
                            {
                                return 0;                                       
                            } 
                        }
                        if (aTimer.CheckTimeOut())
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception e) when (!(e is ThreadInterruptedException))
            {
            }
            // Reached after every attempt timed out, or when an exception other than
            // ThreadInterruptedException was caught. An interrupt passes through to
            // WorkingThreadFunction.
            return -1;
        }

        /// <summary>
        /// Sends the restart request with no payload and does not wait for a reply. The frame goes
        /// out in DNIP_1SHOT_MODE, and SUCCESS is returned whether or not it arrived. The flows
        /// then switch the port and keep trying to reach the loader.
        /// </summary>
        private int SendingRestartReq()
        {
            // Send
            format2A.DstType.Value = (byte)AkDeviceType.Peripheral_Controller;
            format2A.DstPort.Value = 0x07;
            format2A.SrcPort.Value = 0x07;
            format2A.MsgId.Value = 1;
            format2A.SubCode.Value = SendRestartReqSubcode;

            // No Data
            DataBody dbPayload = new DataBody();
            ak2Message = new AK2Message(format2A, dbPayload);
            ak2Message.SizeOfData = 0;
            this.serialProtocol.MsgData = ak2Message.Serialize();

            this.SerialThread.pushTxMsg((int)SendMode.DNIP_1SHOT_MODE, this.serialProtocol.MsgData.ToList());

            return (int)Error.SUCCESS;
        }

        /// <summary>
        /// Sends the clear-memory request to the application with the two payload bytes 00 08, then
        /// waits for any ack: 1000 ms in one-shot mode, DNIP_TIMEOUT otherwise. Returns SUCCESS on
        /// an ack and FAILED on a timeout.
        /// </summary>
        private int SendingClearMemReq(SendMode sndmode)
        {
            // Send
            int result;
            Int32 timeout = 0;
            format2A.DstType.Value = (byte)AkDeviceType.Peripheral_Controller;
            format2A.DstPort.Value = 0x45;
            format2A.SrcPort.Value = 0x46;
            format2A.MsgId.Value = 1;
            format2A.SubCode.Value = ClearMemReqSubcode;

            DataBody dbPayload = new DataBody();
            dbPayload.AppData.Value[0] = 0;
            dbPayload.AppData.Value[1] = 8;
            ak2Message = new AK2Message(format2A, dbPayload);
            ak2Message.SizeOfData = ClearMemReqSizeOfData;
            this.serialProtocol.MsgData = ak2Message.Serialize();

            // Resets before sending so that an earlier ack cannot satisfy this wait and a quick ack
            // to this request is not erased. The second reset leaves the event clear for the next
            // request.
            this.m_Ak2AckResponse.Reset();
            if (sndmode == SendMode.DNIP_1SHOT_MODE)
            {
                this.SerialThread.pushTxMsg((int)SendMode.DNIP_1SHOT_MODE, this.serialProtocol.MsgData.ToList());
                timeout = 1000;
            }
            else
            {
                this.SerialThread.pushTxMsg((int)SendMode.DNIP_MODE, this.serialProtocol.MsgData.ToList());
                timeout = DNIP_TIMEOUT;
            }

            result = ManualResetEvent.WaitAny(new ManualResetEvent[] { m_Ak2AckResponse }, timeout, true);
            if (result != WaitHandle.WaitTimeout)
            {
                this.m_Ak2AckResponse.Reset();
                return (int)Error.SUCCESS;
            }
            return (int) Error.FAILED;
        }
        /// <summary>
        /// Starts the loader-side erase with a two-byte frame: CLEAR_MEM, then the pattern byte.
        /// Returns byte 3 of the first CLEAR_MEM_ANS, or -1 if no answer comes in 5 attempts.
        /// ClearMemoryProcess goes on to poll only when that byte equals SUCCESS.
        /// </summary>
        private int StartFlashErasure(byte pattern)
        {
            Int32 index;
            Int32 result = -1;
            Int32 retries;
            byte[] receiveData;
            Timer aTimer = new Timer(10);
            byte[] cmData = new byte[2];
            cmData[0] = (byte)ApplicationCommand.CLEAR_MEM;
            cmData[1] = pattern;
            // Loader answers carry the answer code at index 2 and the status at index 3; other
            // answers are dropped. An attempt ends when APP_TIMEOUT passes with no response, or
            // when aTimer.CheckTimeOut returns true after a wake without a match. With no reply at
            // all, the wait is 5 × 2000 ms = 10 s.
            for (retries = 0; retries < Retries; retries++)
            {
                m_ProgramResponse.Reset();
                this.SerialThread.pushTxMsg((int)SendMode.PRO_MODE, cmData.ToList());
                aTimer.SetTimeOut(LOADER_TIMEOUT);
                while(true)
                {
                    index = ManualResetEvent.WaitAny(new ManualResetEvent[] { m_ProgramResponse }, APP_TIMEOUT, true);
                    if (index == WaitHandle.WaitTimeout)
                    {
                        break;
                    }
                    while ((receiveData = this.SerialThread.popRxMsg()) != null)
                    {
                        if (receiveData[2] == (byte)Response.CLEAR_MEM_ANS)
                        {
                            result = receiveData[3];
                            return result;
                        }
                    }
                    if (aTimer.CheckTimeOut())
                    {
                        break;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Polls erase progress. The returned status byte is compared by ClearMemoryProcess
        /// against SUCCESS and BUSY; -1 means no answer.
        /// </summary>
        private int GetFlashErasureStatus()
        {
            Int32 index;
            Int32 result = -1;
            Int32 retries;
            byte[] receiveData;
            Timer aTimer = new Timer(10);
            byte[] cmData = new byte[1];
            cmData[0] = (byte)ApplicationCommand.CLEAR_MEM_STATUS;
            for (retries = 0; retries < Retries; retries++)
            {
                // Same attempt pattern as StartFlashErasure, sending the one-byte CLEAR_MEM_STATUS
                // frame and waiting for CLEAR_MEM_STATUS_ANS.
                m_ProgramResponse.Reset();
                this.SerialThread.pushTxMsg((int)SendMode.PRO_MODE, cmData.ToList());
                aTimer.SetTimeOut(LOADER_TIMEOUT);
                while(true)
                {
                    index = ManualResetEvent.WaitAny(new ManualResetEvent[] { m_ProgramResponse }, APP_TIMEOUT, true);
                    if (index == WaitHandle.WaitTimeout)
                    {
                        break;
                    }
                    while ((receiveData = this.SerialThread.popRxMsg()) != null)
                    {
                        if (receiveData[2] == (byte)Response.CLEAR_MEM_STATUS_ANS)
                        {
                            result = receiveData[3];
                            return result;
                        }
                    }
                    if (aTimer.CheckTimeOut())
                    {
                        break;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// GO frame with 5 attempts at LOADER_TIMEOUT. The one-argument overload keeps the caller's
        /// attempt count but shortens the wait to LOADER_SHORT_TIMEOUT; DetectHardware uses it with
        /// one attempt as a 50 ms probe.
        /// </summary>
        private int StartDownload()
        {
            return this.StartDownload(Retries, LOADER_TIMEOUT);
        }
        private int StartDownload(int retriesNo)
        {
            return this.StartDownload(retriesNo, LOADER_SHORT_TIMEOUT);
        }
        /// <summary>
        /// Returns byte 3 of the first VERSION_RESPONSE, or -1. Here timeOut serves both as each
        /// wait and as aTimer's limit, so 5 silent attempts at 200 ms cost about 1 s.
        /// </summary>
        private int StartDownload(int retriesNo, int timeOut)
        {
            Int32 index;
            Int32 result = -1;
            Int32 retries;
            byte[] receiveData;
            Timer aTimer = new Timer(10);
            byte[] cmData = new byte[1];
            cmData[0] = (byte)ApplicationCommand.GO;
            for (retries = 0; retries < retriesNo; retries++)
            {
                m_ProgramResponse.Reset();
                this.SerialThread.pushTxMsg((int)SendMode.PRO_MODE, cmData.ToList());
                aTimer.SetTimeOut(timeOut);
                while (true)
                {
                    index = ManualResetEvent.WaitAny(new ManualResetEvent[] { m_ProgramResponse }, timeOut, true);
                    if (index == WaitHandle.WaitTimeout)
                    {
                        break;
                    }
                    while ((receiveData = this.SerialThread.popRxMsg()) != null)
                    {
                        if (receiveData[2] == (byte)VersionResponse.VERSION_RESPONSE)
                        {
                            result = receiveData[3];
                            return result;
                        }
                    }
                    if (aTimer.CheckTimeOut())
                    {
                        break;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Asks the loader to fetch the file over TFTP. The frame is UPLOAD, four address bytes,
        /// the file name with one byte per char, then a 0. For the name fw.tgz the frame has 12
        /// bytes, with the terminator at index 11. Returns the status byte of UPLOAD_ANS, or -1.
        /// </summary>
        private int StartIPDownload(byte[] ip, String strFile)
        {
            Int32 index;
            Int32 result = -1;
            Int32 retries;
            byte[] receiveData;
            Int32 i = 5;
            Timer aTimer = new Timer(10);
            // Only ip[0] to ip[3] are copied, so the frame carries a four-byte address. A char
            // above 255 keeps only its low 8 bits in the (byte) cast.
            byte[] cmData = new byte[strFile.Length + 5 + 1];
            cmData[0] = (byte)ApplicationCommand.UPLOAD;                    
            cmData[1] = ip[0];
            cmData[2] = ip[1];
            cmData[3] = ip[2];
            cmData[4] = ip[3];
            try
            {
                foreach (Char ch in strFile)
                {
                    cmData[i] = (byte)ch;
                    i++;
                }
                
            }
            catch 
            {
                return -1;
            }          
            cmData[i] = 0;

            for (retries = 0; retries < Retries; retries++)
            {
                m_ProgramResponse.Reset();

                this.SerialThread.pushTxMsg((int)SendMode.PRO_MODE, cmData.ToList());

                aTimer.SetTimeOut(LOADER_TIMEOUT);
                while (true)
                {
                    index = ManualResetEvent.WaitAny(new ManualResetEvent[] { m_ProgramResponse }, APP_TIMEOUT, true);
                    if (index == WaitHandle.WaitTimeout)
                    {
                        break;
                    }
                    // The event is also reset inside the loop here, after a wake and before the
                    // queue is drained, so only a response queued after the drain wakes the next
                    // wait.
                    m_ProgramResponse.Reset();
                    while ((receiveData = this.SerialThread.popRxMsg()) != null)
                    {
                        if (receiveData[2] == (byte)Response.UPLOAD_ANS)
                        {
                            result = receiveData[3];
                            return result;
                        }
                    }
                    if (aTimer.CheckTimeOut())
                    {
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Polls the TFTP transfer with UPLOAD_STATUS and returns the status byte of
        /// UPLOAD_STATUS_ANS, or -1 after 5 silent attempts. ProgrammingTFTP fails on -1, IDLE or
        /// ERROR and polls again on BUSY.
        /// </summary>
        private int GetIPDownloadStatus()
        {
            Int32 index;
            Int32 result = -1;
            Int32 retries;
            byte[] receiveData;
            Timer aTimer = new Timer(10);
            byte[] cmData = new byte[1];
            cmData[0] = (byte)ApplicationCommand.UPLOAD_STATUS;            
            for (retries = 0; retries < Retries; retries++)
            {
                m_ProgramResponse.Reset();
                this.SerialThread.pushTxMsg((int)SendMode.PRO_MODE, cmData.ToList());
                aTimer.SetTimeOut(LOADER_TIMEOUT);
                while (true)
                {
                    index = ManualResetEvent.WaitAny(new ManualResetEvent[] { m_ProgramResponse }, APP_TIMEOUT, true);
                    if (index == WaitHandle.WaitTimeout)
                    {
                        break;
                    }
                    while ((receiveData = this.SerialThread.popRxMsg()) != null)
                    {
                        if (receiveData[2] == (byte)Response.UPLOAD_STATUS_ANS)
                        {
                            result = receiveData[3];
                            return result;
                        }
                    }
                    if (aTimer.CheckTimeOut())
                    {
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Polls unpacking with UNPACK_STATUS and returns the status byte of UNPACK_STATUS_ANS, or
        /// -1. UnpackingProcess interprets the byte.
        /// </summary>
        private int GetProgramUnpackStatus()
        {
            Int32 index;
            Int32 result = -1;
            Int32 retries;
            byte[] receiveData;
            Timer aTimer = new Timer(10);
            byte[] cmData = new byte[1];
            cmData[0] = (byte)ApplicationCommand.UNPACK_STATUS;
            for (retries = 0; retries < Retries; retries++)
            {
                m_ProgramResponse.Reset();

                this.SerialThread.pushTxMsg((int)SendMode.PRO_MODE, cmData.ToList());

                aTimer.SetTimeOut(LOADER_TIMEOUT);
                while (true)
                {
                    index = ManualResetEvent.WaitAny(new ManualResetEvent[] { m_ProgramResponse }, APP_TIMEOUT, true);
                    if (index == WaitHandle.WaitTimeout)
                    {
                        break;
                    }
                    while ((receiveData = this.SerialThread.popRxMsg()) != null)
                    {
                        if (receiveData[2] == (byte)Response.UNPACK_STATUS_ANS)
                        {
                            result = receiveData[3];
                            return result;
                        }
                    }
                    if (aTimer.CheckTimeOut())
                    {

                        break;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Chain of overloads: 5 attempts at LOADER_TIMEOUT, or a caller-chosen count at
        /// LOADER_SHORT_TIMEOUT, which DetectHardware uses with a single attempt.
        /// </summary>
        private int EnterCommandMode()
        {
            return this.EnterCommandMode(Retries, LOADER_TIMEOUT);
        }
        private int EnterCommandMode(int retries)
        {
            return this.EnterCommandMode(retries, LOADER_SHORT_TIMEOUT);
        }
        /// <summary>
        /// Sends ENTER_CMD_MODE and returns byte 3 of ENTER_CMD_MODE_ANS, or -1. The port is closed
        /// first and reopened at the start of each attempt, retrying the reopen until
        /// aTimer.CheckTimeOut returns true. If the reopen still fails, -1 is returned without
        /// sending anything.
        /// </summary>
        private int EnterCommandMode(int retries, int timeOut)
        {
            Int32 index;
            Int32 result = -1;
            Int32 retriesCounter;
            byte[] receiveData;
            Timer aTimer = new Timer(10);
            byte[] cmData = new byte[1];
            cmData[0] = (byte)ApplicationCommand.ENTER_CMD_MODE;

            SerialThread.SerialComPortClose();
            for (retriesCounter = 0; retriesCounter < retries; retriesCounter++)
            {
                aTimer.SetTimeOut(timeOut);
                
                do
                {
                    result = this.SerialThread.SerialComPortReOpen();
                   
                } while ((result == -1) && !aTimer.CheckTimeOut());
                
                if (result == -1)
                {
                    return result;
                }            
              
                m_ProgramResponse.Reset();
               
                this.SerialThread.pushTxMsg((int)SendMode.PRO_MODE, cmData.ToList());

               
                // result still held the reopen's return value. Resetting it means a silent loader
                // yields -1 rather than that value.
                result = -1;
                while (true)
                {
                    index = ManualResetEvent.WaitAny(new ManualResetEvent[] { m_ProgramResponse }, timeOut, true);
                    if (index == WaitHandle.WaitTimeout)
                    {
                        break;
                    }
                    while ((receiveData = this.SerialThread.popRxMsg()) != null)
                    {
                        if (receiveData[2] == (byte)Response.ENTER_CMD_MODE_ANS)
                        {
                            result = receiveData[3];
                            return result;
                        }
                    }
                    if (aTimer.CheckTimeOut())
                    {
                        break;
                    }
                }
                
            }
            return result;
        }
        /// <summary>
        /// Sends EXIT_CMD_MODE; both the wait and aTimer use LOADER_TIMEOUT. Any status byte in
        /// EXIT_CMD_MODE_ANS is returned, and ExitProgModeProcess treats every value except -1 as
        /// success.
        /// </summary>
        private int ExitCommandMode()
        {
            Int32 index;
            Int32 result = -1;
            Int32 retries;
            byte[] receiveData;
            Timer aTimer = new Timer(10);
            byte[] cmData = new byte[1];
            cmData[0] = (byte)ApplicationCommand.EXIT_CMD_MODE;
            for (retries = 0; retries < Retries; retries++)
            {
                m_ProgramResponse.Reset();
                this.SerialThread.pushTxMsg((int)SendMode.PRO_MODE, cmData.ToList());

                aTimer.SetTimeOut(LOADER_TIMEOUT);
                while (true)
                {
                    index = ManualResetEvent.WaitAny(new ManualResetEvent[] { m_ProgramResponse }, LOADER_TIMEOUT, true);
                    if (index == WaitHandle.WaitTimeout)
                    {
                        break;
                    }
                    while ((receiveData = this.SerialThread.popRxMsg()) != null)
                    {
                        if (receiveData[2] == (byte)Response.EXIT_CMD_MODE_ANS)
                        {
                            result = receiveData[3];
                            return receiveData[3];
                        }
                    }
                    if (aTimer.CheckTimeOut())
                    {
                        break;
                    }
                }
            }
            return result;
        }
       
        /// <summary>
        /// Sends one PROGRAM frame: command, then the 32-bit target address big-endian, then the
        /// data. Example: address 500 gives 00 00 01 F4. An empty dataArray gives a bare 5-byte
        /// frame, which the callers use as the end marker. Worst-case wait is DynamicRetries ×
        /// DynamicTimeout.
        /// </summary>
        private Boolean SendProgramData(byte[] dataArray, Int32 pgmAddress)
        {
            Int32 index, sentAddress;
            byte[] receiveData;
            byte[] cmData = new byte[dataArray.Length + 4 + 1];
            Timer aTimer = new Timer(10);
            cmData[0] = (byte)ApplicationCommand.PROGRAM;
            cmData[1] = (byte)((pgmAddress >> 24) & 0xff);
            cmData[2] = (byte)((pgmAddress >> 16) & 0xff);
            cmData[3] = (byte)((pgmAddress >> 8) & 0xff);
            cmData[4] = (byte)((pgmAddress) & 0xff);

            // Data starts at index 5, so a full 250-byte package makes cmData 255 bytes long.
            System.Array.Copy(dataArray, 0, cmData, 5, dataArray.Length);
            try
            {
                for (int retries = 0; retries < DynamicRetries; retries++)
                {
                    m_ProgramResponse.Reset();
                    this.SerialThread.pushTxMsg((int)SendMode.PRO_MODE, cmData.ToList());

                    aTimer.SetTimeOut(DynamicTimeout);
                    while (true)
                    {
                        // Each wake waits up to DynamicTimeout. For H8 packages this is
                        // LOADER_TIMEOUT or APP_TIMEOUT, as ProgramTheDeviceH8 chose.
                        index = ManualResetEvent.WaitAny(new ManualResetEvent[] { m_ProgramResponse }, DynamicTimeout, true);
                        if (index == WaitHandle.WaitTimeout)
                        {
                            break;
                        }
                        while ((receiveData = this.SerialThread.popRxMsg()) != null)
                        {
                            if (receiveData[2] == (byte)Response.PROGRAM_ANS)
                            {
                                // The echoed address is read big-endian from bytes 3 to 6, the
                                // same way the request encodes it. Answers for any other address
                                // are skipped, so a late answer to an earlier package cannot
                                // confirm this one.
                                sentAddress = (receiveData[3] << 24) + (receiveData[4] << 16) + (receiveData[5] << 8) + receiveData[6];
                                if (sentAddress == pgmAddress)
                                {
                                    // ARM9 answers carry a result byte at index 9: 0 accepts the
                                    // package, and any other value fails at once with no further
                                    // attempt. For H8, the matching address alone accepts. With
                                    // HwType Notfound nothing is accepted and the attempts run
                                    // out.
                                    if (HwType == HardwareType.ARM9)
                                    {
                                        if (receiveData[9] == 0)
                                        {
                                            return true;
                                        }
                                        else
                                        {
                                            return false;
                                        }
                                    }
                                    else if (HwType == HardwareType.H8)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                        if (aTimer.CheckTimeOut())
                        {
                            break;
                        }    
                    }
                }
            }
            catch (Exception e) when (!(e is ThreadInterruptedException))
            {
            }
            return false;
        }
        /// <summary>
        /// Sends the parsed ARM9 image from address 0 in 250-byte packages, then one shorter
        /// package for any remainder, then an empty frame as end marker. With 600 bytes: packages
        /// of 250 at 0 and at 250, one of 100 at 500, and the end marker at 600. Returns FAILED
        /// once a package is refused.
        /// </summary>
        private int ProgramTheDeviceArm9()
        {
            Int32 pgmAddress = 0;
            Int32 totalByteCount = fileHandler.DataBuffer.Count;
            Int32 byteCounter = 0;
            Int32 byteCount = 0;
            byte[] dataArray;
            bool bOk = true;
            bool bEnd = false;
            Int32 nPackagesCounter = 0;
            // Progress divisor taken from getSize with integer division. Below 250 bytes it is 0,
            // and the download share is never shown; only full packages move the bar.
            Int32 nPackages = (int)(fileHandler.getSize / PACKAGE_SIZE);

            // The loop ends on bEnd after the end marker, or when bOk turns false. The remainder
            // branch sets totalByteCount to 0, so the next pass reaches the end-marker branch.
            while((totalByteCount >= 0) && (bOk == true) && (bEnd == false))
            {
                if (totalByteCount >= (PACKAGE_SIZE))
                {
                    dataArray = new byte[PACKAGE_SIZE];
                    fileHandler.DataBuffer.CopyTo(byteCounter, dataArray, 0, PACKAGE_SIZE);
                    byteCounter += PACKAGE_SIZE;
                    bOk = SendProgramData(dataArray, pgmAddress);
                    pgmAddress += PACKAGE_SIZE;
                    totalByteCount -= PACKAGE_SIZE;
                    nPackagesCounter++;
                    if (nPackages > 0)
                    {
                        // With share 40 and 4 packages, after the third package 3 × 40 / 4 = 30,
                        // so PctDone becomes 6 + MaxProcentClearProcess + 30.
                        UpdateDownLoadProcent((int)PgmSequence.STATE_PROGRAM_FIRST_START, (nPackagesCounter * MaxProcentDownloadingProcess) / nPackages);
                    }
                }
                else if (totalByteCount == 0)
                {
                    // Reached right after the remainder package, or at once for an empty buffer,
                    // which then sends only the end marker at address 0. A refused remainder
                    // leaves bOk false and skips the end marker.
                    if (bOk)
                    {
                        dataArray = new byte[0];
                        bOk = SendProgramData(dataArray, pgmAddress);
                    }
                    bEnd = true;
                }
                else
                {
                    byteCount = fileHandler.DataBuffer.Count - byteCounter;
                    dataArray = new byte[byteCount];
                    fileHandler.DataBuffer.CopyTo(byteCounter, dataArray, 0, byteCount);
                    byteCounter += byteCount;
                    bOk = SendProgramData(dataArray, pgmAddress);
                    totalByteCount -= byteCount;
                    pgmAddress += byteCount;
                    totalByteCount = 0;
                }
             }
                
            if (bOk == false)
            {
               return (int)Error.FAILED;
            }

            return (int)Error.SUCCESS;
        }
        /// <summary>
        /// Sends every A37 block at its own start address in packages of up to 250 bytes, keeping a
        /// running CRC over all data sent. Then it sends a 7-byte trailer ending in the CRC, high
        /// byte first, at the address after the last block. An empty end frame follows 7 bytes
        /// further on.
        /// </summary>
        private int ProgramTheDeviceH8(int FirstPackageRetries)
        {
            List<csA37Data> a37dataList = fileHandler.A37DataList;
            Int32 byteCounter = 0;
            Int32 packagesCounter = 0;
            byte[] dataArray;
            bool bOk = true;
            Int32 i;
            uint checksum;
            int pgmAddress;
            int totalPackages = 0;
            Int32 pgmByteCount;
            csA37Data a37Data;


            for (i = 0; i < a37dataList.Count; i++)
            {
                a37Data = a37dataList[i];
                // end_address lies one past the block's last byte, so a block of 300 bytes gives
                // 300/250 + 1 = 2. It is only the divisor for the progress share.
                totalPackages += (a37Data.end_address - a37Data.start_address)/PACKAGE_SIZE + 1;
            }
            checksum = 0;
            pgmByteCount = PACKAGE_SIZE;
            pgmAddress = 0;
            // One 300-byte block at start S gives packages of 250 bytes at S and 50 bytes at S +
            // 250, the trailer at S + 300 and the end frame at S + 307.
            for (i = 0; i < a37dataList.Count; i++)
            {
                 byteCounter = 0;
                csA37Data a37datablock = a37dataList[i];
                pgmAddress = a37datablock.start_address;
                int datalength = a37datablock.dataBuffer.Count;
                while (datalength> 0 && bOk == true)
                {
                    // The package at 0x200000 gets FirstPackageRetries attempts of LOADER_TIMEOUT
                    // each, e.g. 205 × 200 ms = 41 s from ProgrammingH8, unless
                    // FirstPackageRetries equals Retries. Every other package gets 5 attempts of
                    // APP_TIMEOUT.
                    if ((pgmAddress == 0x200000) && (FirstPackageRetries != Retries))
                    {
                        DynamicRetries = FirstPackageRetries;
                        DynamicTimeout = LOADER_TIMEOUT;
                    }
                    else
                    {
                        DynamicRetries = Retries;
                        DynamicTimeout = APP_TIMEOUT;
                    }
                    pgmByteCount = PACKAGE_SIZE;
                    if (datalength < pgmByteCount)
                    {
                        pgmByteCount = datalength;
                    }
                    dataArray = new byte[pgmByteCount];
                    a37datablock.dataBuffer.CopyTo(byteCounter, dataArray, 0, pgmByteCount);
                    byteCounter += pgmByteCount;
                    bOk = SendProgramData(dataArray, pgmAddress);
                    // The CRC continues from the previous value, so it covers all blocks in send
                    // order. It is updated even after a refused send, but the loop then stops.
                    checksum = crc.DniCrc16(dataArray, pgmByteCount, checksum);
                    pgmAddress += pgmByteCount;
                    datalength -= pgmByteCount;
                    packagesCounter++;
                    if (totalPackages > 0)
                    {
                        UpdateDownLoadProcent((int)PgmSequence.STATE_PROGRAM_FIRST_START, (packagesCounter * MaxProcentDownloadingProcess) / totalPackages);
                    }
                } 
            }

            // The trailer and the end frame use the Dynamic values that the last package left
            // behind.
            if (bOk)
            {
                dataArray = new byte[7];
                dataArray[0] = 2;
                dataArray[1] = 0;
                dataArray[2] = 0;
                dataArray[3] = 0;
                dataArray[4] = 7;
                // Only the low 16 bits of checksum go into the trailer.
                dataArray[5] = (byte)(checksum >> 8);
                dataArray[6] = (byte)(checksum & 0xff);    
                bOk = SendProgramData(dataArray, pgmAddress);
                pgmAddress += 7;

            }
            if (bOk)
            {
                dataArray = new byte[0];
                bOk = SendProgramData(dataArray, pgmAddress);
            }
            if (bOk == false)
            {
                return (int)Error.FAILED;
            }
            return (int)Error.SUCCESS;
        }
     
        /// <summary>
        /// Sets the three phase shares. The flows use 45/0/55 or 0/0/98 for TFTP, 40/40/20 or
        /// 0/80/20 for ARM9, and 0/97/0 for H8.
        /// </summary>
        private void InitMaxProcentDone(int MaxProClear, int MaxProDown, int MaxProUnpack)
        {
            MaxProcentClearProcess = MaxProClear;
            MaxProcentDownloadingProcess = MaxProDown ;
            MaxProcentUnpackingProcess = MaxProUnpack;
         }
        /// <summary>
        /// Runs on a timer thread at each Clock interval. The sender check ignores other timers,
        /// and the busy check keeps ticks from moving the bar once a run has ended. From 97 on it
        /// adds nothing, so only the worker's final 100 completes the bar.
        /// </summary>
        private void Timer_Tick(Object sender, EventArgs eArgs)
        {
            if ((sender == Clock) && (this.IsProgrammingInProgress()))
            {
                if (PctDone >= 97)
                {
                    Clock.Start();
                    return;
                }
                PctDone++;
            }
        }
        /// <summary>
        /// Turns a phase's own progress into the overall percentage by adding the shares of the
        /// phases before it. With ARM9 shares 40/40/20 and a download at 20: 6 + 40 + 20 = 66. An
        /// unknown state gives 0, and values of 97 or more are not written.
        /// </summary>
        private void UpdateDownLoadProcent(int state, int SerialProcentdone)
        {
            int Pct = 0;

            switch (state)
            {
                case (int)PgmSequence.STATE_CLEAR_MEMORY_START:
                    Pct = PROCENT_PRO_START + SerialProcentdone;
                    break;
                case (int)PgmSequence.STATE_PROGRAM_FIRST_START:
                    Pct = PROCENT_PRO_START + MaxProcentClearProcess + SerialProcentdone;
                    break;
                case (int)PgmSequence.STATE_UNPACKING_START:
                    Pct = PROCENT_PRO_START + MaxProcentClearProcess + MaxProcentDownloadingProcess + SerialProcentdone;
                    break;
                default:
                    break;
            }
            if (IsProgrammingInProgress() && Pct < 97)
            {
                PctDone = Pct;
            }
        }
        /// <summary>
        /// Seconds per percentage point for the Clock: the expected phase duration divided by its
        /// share, at least 1 s. 80 s over 40 points gives 2 s; 80 over 45 gives about 1.78 s; 60
        /// over 98 gives 0.61 s, raised to 1 s. A share of 0 leaves the whole duration.
        /// </summary>
        private double CalculateProcenTime(int durationInSec, int maxprocent)
        {
            double timer = durationInSec;
            if (maxprocent > 0)
            {
                timer = timer / maxprocent;
            }
            if (timer < 1.0)
            {
                return 1.0;
            }
            return timer;
        }

        /// <summary>
        /// PctDone 1 marks that the application has been contacted; the restart request itself is
        /// not confirmed.
        /// </summary>
        private int ExitAppl()
        {
            msglog.putLogs("Exit the application.");
            PctDone = 1;
            return this.SendingRestartReq(); 
        }
        /// <summary>
        /// First contact with the running application. With ClearMemory set, it sends the
        /// clear-memory request instead of the restart request. ClearMemOK becomes true only when
        /// that request is acked, and later steps use it to skip the loader-side erase. OnlyExit
        /// forces the plain restart.
        /// </summary>
        private int ExitOrClearMemoryProcess(bool OnlyExit)
        {
            int result = -1;
            if ((ClearMemory) && (!OnlyExit))
            {
                msglog.putLogs("Clear the memory.");
                PctDone = 1;
                ClearMemOK = false;
                result = SendingClearMemReq(SendMode.DNIP_1SHOT_MODE);
                if (result != (int)Error.SUCCESS)
                {
                    return (int)Error.FAILED;
                }
                msglog.putLogs("Clear Memory Done.");
                ClearMemOK = true;
                return (int)Error.SUCCESS;
            }
            // ProgrammingTFTP, ProgrammingArm, ProgrammingH8 and DetectHardware overwrite this
            // result without checking it. What carries forward is ClearMemOK and PctDone 1.
            return this.ExitAppl();
        }
        /// <summary>
        /// Returns SUCCESS when m_bExitProgMode is false or the loader answered EXIT_CMD_MODE.
        /// Otherwise it records ERROR_EXIT_PROG_MODE and returns -1, which the flows check for.
        /// </summary>
        private int ExitProgModeProcess()
        {
            int result = -1;
            
            if (m_bExitProgMode)
            {
                msglog.putLogs("Exit the programming mode. Device will be rebooted");
                result = this.ExitCommandMode();
                if (result != -1)
                {
                    return (int)Error.SUCCESS;
                }
                else
                {
                    ReportError((int)Error.ERROR_EXIT_PROG_MODE,"Failed to exit the programming mode");
                } 
            }
            else
            {
                return (int)Error.SUCCESS;
            }
            return result;
        }
        /// <summary>
        /// True when clearing was asked for and the application did not ack the clear request at
        /// the start, so a later step has to clear.
        /// </summary>
        private bool StillNeed2ClearMemory()
        {
            if (ClearMemory && (ClearMemOK == false))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Clears on the H8 through the application once it runs again. It repeats the DNIP
        /// clear-memory request one second apart, each try waiting DNIP_TIMEOUT, until an ack
        /// arrives. There is no attempt limit, so without an ack only a StopProgramming interrupt
        /// ends it; ClearMemOK is not changed here.
        /// </summary>
        private int ClearH8MemoryProcess()
        {
            int result = (int)Error.SUCCESS;

             if (StillNeed2ClearMemory())
             {
                 do
                 {
                     result =  SendingClearMemReq(SendMode.DNIP_MODE);   
                     if (result == (int)Error.SUCCESS )
                     {
                         msglog.putLogs("Clear Memory Done.");
                         return result;
                     }
                     Thread.Sleep(1000);
                 }
                 while (result != (int)Error.SUCCESS);
             }
             return result;
        }
        /// <summary>
        /// Erases through the loader when the application did not clear: it starts the erase with
        /// CLEAR_PATTERN, then polls the status once a second while it is BUSY. SUCCESS ends it.
        /// Any other status, including -1 for no answer, records ERROR_CLEAR_MEMORY_FAILED and
        /// returns FAILED. Nothing is sent when no clear is needed.
        /// </summary>
        private int ClearMemoryProcess()
        {
              int result = (int)Error.SUCCESS;

              if (StillNeed2ClearMemory())
              {
                  msglog.putLogs("Clear the memory Retry.");
                  result = this.StartFlashErasure((byte)ApplicationCommand.CLEAR_PATTERN);
                  if (result!= (int)Error.SUCCESS)
                  {
                      ReportError((int)Error.ERROR_CLEAR_MEMORY_FAILED, "Clear Memory Failed");
                      return (int)Error.FAILED;
                  }
                  msglog.putLogs("Clear Memory process...");
                  do
                  {
                      result = this.GetFlashErasureStatus();
                      if (result == (int)Error.SUCCESS)
                      {
                         msglog.putLogs("Clear Memory Done.");
                          return result;
                      }
                      else if (result != (int)Error.BUSY)
                      {
                          ReportError((int)Error.ERROR_CLEAR_MEMORY_FAILED, "Clear Memory Failed.");
                          return (int)Error.FAILED;
                      }
                      Thread.Sleep(1000);
                  }
                  while (result == (int)Error.BUSY);
              }
              return result;
        }
        /// <summary>
        /// Repeats GO with no limit until the loader answers 0. After 30 s it logs a reboot hint
        /// and moves the next hint to 60 s, then 90 s and so on, so the hint appears at most once
        /// per 30 s.
        /// </summary>
        private int StartDownloadProcess()
        {
            int result = -1;
            int newTimeLimit = 30;
            DateTime startTime = DateTime.Now;
            msglog.putLogs("Entering the programming mode...");
            do
            {
                result = this.StartDownload();
                DateTime currentTime = DateTime.Now;
                if ((currentTime - startTime).TotalSeconds > newTimeLimit)
                {
                    newTimeLimit += 30;
                    msglog.putLogs("Can not Enter programming Mode. Please REBOOT the device.");
                }
            }
            while (result != 0);
            return result;
        }

        /// <summary>
        /// Same endless pattern for the ARM9 loader, with the hint every 50 s. Callers proceed only
        /// after this returns SUCCESS, or StopProgramming interrupts the thread.
        /// </summary>
        private int EnterCommandModeProcess()
        {
            int result = -1;
            int newTimeLimit = 50;
            DateTime startTime = DateTime.Now;
            msglog.putLogs("Entering the programming mode...");
            do
            {
                result = this.EnterCommandMode();
                DateTime currentTime = DateTime.Now;
                if ((currentTime - startTime).TotalSeconds > newTimeLimit)
                {
                    newTimeLimit += 50;
                    msglog.putLogs("Can not Enter programming Mode. Please REBOOT the device.");
                }
            }
            while (result != (int)Error.SUCCESS);
            return result;
        }
        /// <summary>
        /// Variant with a limit and without hints. A timelimit of -1 waits without end; any other
        /// value returns the last EnterCommandMode result, which may be -1, once timelimit seconds
        /// have passed. newTimeLimit is advanced but drives nothing here.
        /// </summary>
        private int EnterCommandModeProcess(int timelimit)
        {
            int result = -1;
            int newTimeLimit = 50;
            DateTime startTime = DateTime.Now;

            do
            {
                result = this.EnterCommandMode();
                DateTime currentTime = DateTime.Now;
                TimeSpan ts = (currentTime - startTime);
                
                if ((timelimit != -1) && (ts.TotalSeconds >= timelimit))
                {
                    break;
                }
                if (ts.TotalSeconds > newTimeLimit)
                {
                    newTimeLimit += 50;
                }
            }
            while (result != (int)Error.SUCCESS);
            return result;
        }
	
        /// <summary>
        /// Polls unpacking every 300 ms while the loader answers BUSY. SUCCESS returns SUCCESS, and
        /// IDLE or ERROR records ERROR_UNPACK_FAILED and returns FAILED. Any other value, such as
        /// -1 when no answer came, ends the loop and is returned as is; the flows compare the
        /// result with -1.
        /// </summary>
        private int UnpackingProcess()
        {
            int result = -1;
            msglog.putLogs("Unpacking process...");
            do
            {
                result = this.GetProgramUnpackStatus();
                if (result == (int)Error.SUCCESS)
                {
                    return (int)Error.SUCCESS;
                }
                else if (result == (int)Error.IDLE)
                {
                    ReportError((int)Error.ERROR_UNPACK_FAILED, "Failed to unpack the file");
                    return (int)Error.FAILED;
                }
                else if (result == (int)Error.ERROR)
                {
                    ReportError((int)Error.ERROR_UNPACK_FAILED, "Failed to unpack the file");
                    return (int)Error.FAILED;
                }
                Thread.Sleep(300);
            }
            while (result == (int)Error.BUSY);
            return result; 
        }
   
        /// <summary>
        /// Checks that the file exists and has exactly the given extension. CompareTo is
        /// case-sensitive, so image.tgz passes and image.TGZ fails, and image.tgz.bak fails because
        /// its extension is .bak. A missing file is reported by its name without the folder.
        /// </summary>
        private bool VerifyFiles(string sFileName, string sExtension)
        {
            bool bOk = true;
            msglog.putLogs("Verify " + sFileName);
            if (sFileName == null ||(!File.Exists(sFileName)))
            {
                String fileName = sFileName;
                if (sFileName != null)
                    fileName = Path.GetFileName(sFileName);
                
                ReportError((int)Error.ERROR_FILE_NOT_FOUND, "File " + fileName + " not found");
                bOk = false;
            }
            else
            {
                String ext = Path.GetExtension(sFileName);
                
                if (ext.CompareTo(sExtension) != 0)
                {
                    ReportError((int)Error.ERROR_FILE_FORMAT, "Wronge file format");
                    bOk = false;
                }
            }

            return bOk;
        }
        /// <summary>
        /// ARM9 expects a .tgz file and H8 an .a37 file in FileName. Detecting defers the check
        /// until the hardware is known.
        /// </summary>
        private bool VerifyFiles(int HwDetectMode)
        {
            bool bOk = true;         
            // Besides checking, it stores the mode in m_HWDetectMode. File errors clear the busy
            // flag, so the next StartProgramming is accepted. The catch returns whatever bOk held
            // when the exception was thrown.
            try
            {
                switch (HwDetectMode)
                {
                    case (int)DetectMode.ARM9:
                        m_HWDetectMode = HwDetectMode;
                        if (!this.VerifyFiles(FileName, ".tgz"))
                        {
                            ProgrammingIsProgress = false;
                            bOk = false;
                        }
                        break;
                    case (int)DetectMode.H8:
                        m_HWDetectMode = HwDetectMode;
                        if (!this.VerifyFiles(FileName, ".a37"))
                        {
                            ProgrammingIsProgress = false;
                            bOk = false;
                        }
                        break;
                    case (int)DetectMode.Detecting:
                        m_HWDetectMode = HwDetectMode;
                        break;
                    default:
                        ReportError((int)Error.ERROR_HW_DETECT_MODE_NOT_SUPPORTED, "Dectecting mode is not supported");
                        bOk = false;
                        break;
                }
            }
            catch (Exception )
            {
            }
            return bOk;
        }
        /// <summary>
        /// TFTP flow. It contacts the application at 38400 in one-shot DNIP, switches to PRO_MODE
        /// at 115200 and enters the loader. Then it erases if still needed, has the loader fetch
        /// FileName from IPaddr, polls the transfer and unpacking, and optionally leaves command
        /// mode. The first failing step returns FAILED.
        /// </summary>
        private int ProgrammingTFTP()
        {
            int result = (int)Error.SUCCESS;
            if (SerialThread.changeMode((int)SendMode.DNIP_1SHOT_MODE, B38400, this.PortName) == -1)
            {
                ReportError((int)Error.ERROR_PORT_OPEN, String.Format("Failed opening '{0}' ", this.PortName));
                return (int)Error.FAILED;
            } 

            // The result is replaced below without being checked; only ClearMemOK carries over to
            // the erase decision.
            result = this.ExitOrClearMemoryProcess(false);
            Thread.Sleep(100);

            if (SerialThread.changeMode((int)SendMode.PRO_MODE, B115200, this.PortName) == -1)
            {
                ReportError((int)Error.ERROR_PORT_OPEN, String.Format("Failed opening '{0}' ", this.PortName));
                return (int)Error.FAILED;
            }
            Thread.Sleep(100);
            PctDone = 2;
            this.EnterCommandModeProcess();
            msglog.putLogs("Entered programming mode.");
            PctDone = PROCENT_PRO_START;

            // When the loader has to erase, the erase gets 45 points paced at 80 s / 45 ≈ 1.78 s
            // per point; otherwise unpacking gets 98 points.
            if (StillNeed2ClearMemory())
            {
                this.InitMaxProcentDone(45, 0, 55);
                Clock.Interval = CalculateProcenTime(80, MaxProcentClearProcess) * 1000.0;
                Clock.Start();
            }
            else
            {
                this.InitMaxProcentDone(0, 0, 98);
            }
            result = ClearMemoryProcess();
            if (result != (int)Error.SUCCESS)
            {
                return (int)Error.FAILED;
            }
            Clock.Stop();

            msglog.putLogs("Start TFTP download process.");
            // FileName goes into the UPLOAD frame exactly as set by the caller.
            result = this.StartIPDownload(IPaddr.GetAddressBytes(), this.FileName);
            if (result != (int)Error.SUCCESS)
            {
                ReportError((int)Error.ERROR_UPLOAD_ANS, "Device is busy");
                return (int)Error.FAILED;
            }
            msglog.putLogs("TFTP downloading...");
            // Any BUSY or SUCCESS answer leads to another 300 ms sleep. The loop leaves on SUCCESS,
            // and -1, when the status request goes unanswered, fails the download.
            do
            {
                result = this.GetIPDownloadStatus();
                if (result == (int)Error.SUCCESS)
                {
                    msglog.putLogs("Downloading via TFTP OK");
                }
                else if (result == (int)Error.IDLE)
                {
                    ReportError((int)Error.ERROR_UPLOAD_STATUS, "Failed to download the file via TFTP.");
                    return (int)Error.FAILED;
                }
                else if (result == (int)Error.ERROR || result == -1)
                {
                    ReportError((int)Error.ERROR_UPLOAD_STATUS, "Failed to download the file via TFTP.");
                    return (int)Error.FAILED;
                }
                Thread.Sleep(300);
            }
            while (result == (int)Error.BUSY);

            msglog.putLogs("TFTP download process is DONE");
            // Unpacking ticks every 60 s / 55 ≈ 1.09 s after an erase, or every 1 s when its share
            // is 98.
            Clock.Interval = CalculateProcenTime(60, MaxProcentUnpackingProcess) * 1000.0;
            Clock.Start();
            result = UnpackingProcess();
            Clock.Stop();
            if (result == -1)
            {
                return (int)Error.FAILED;
            }

            msglog.putLogs("Unpacking is Done.");
            // Marked finished before leaving command mode. ExitProgModeProcess overwrites this
            // with ERROR_EXIT_PROG_MODE if the loader stays silent, and the second call below sets
            // it again on success.
            ReportError((int)Error.SUCCESS, "Finished"); 

            result = ExitProgModeProcess();
            if (result == -1)
            {
                return (int)Error.FAILED;
            }
            ReportError((int)Error.SUCCESS, "Finished"); 
            return result; 
        }
        /// <summary>
        /// Serial ARM9 flow. It contacts the application, reopens the port, enters the loader at
        /// 115200 and parses the .tgz file. Then it erases if still needed, starts the download
        /// with GO, sends the image, waits for unpacking and optionally leaves command mode.
        /// </summary>
        private int ProgrammingArm()
        {
            int result = (int)Error.SUCCESS;
                        
            if (SerialThread.changeMode((int)SendMode.DNIP_1SHOT_MODE, B38400, this.PortName) == -1)
            {
                ReportError((int)Error.ERROR_PORT_OPEN, String.Format("Failed opening '{0}' ", this.PortName));
                return (int)Error.FAILED;
            } 
            result = this.ExitOrClearMemoryProcess(false);            

            Thread.Sleep(100);
            // The port stays closed for APP_TIMEOUT, 2 s, then reopens with up to 20 tries 200 ms
            // apart, about 4 s at most. The changeMode below runs whether or not a reopen
            // succeeded.
            SerialThread.SerialComPortClose();
            Thread.Sleep(APP_TIMEOUT);
            for (Int32 i = 0; i < 20; i++)
            {
                Thread.Sleep(LOADER_TIMEOUT);
                if (SerialThread.SerialComPortReOpen() == 0)
                {
                    break;
                }
            }
            if (SerialThread.changeMode((int)SendMode.PRO_MODE, B115200, this.PortName) == -1)
            {
                ReportError((int)Error.ERROR_PORT_OPEN, String.Format("Failed opening '{0}' ", this.PortName));
                return (int)Error.FAILED;
            }
            Thread.Sleep(100);
            PctDone = 2;
            this.EnterCommandModeProcess();

            msglog.putLogs("Entered programming mode.");

            PctDone = PROCENT_PRO_START;

            fileHandler.FileName = this.FileName;
            fileHandler.Mode = true;
            // Parsing happens once the loader has answered, and a parse error ends the run at that
            // point.
            if (fileHandler.ParseFile() != 0)
            {
                ReportError((int)Error.ERROR_PARSE_FILE, "Not able to parse the file");
                return (int)Error.FAILED;
            }

            if (StillNeed2ClearMemory())
            {
                // With an erase, the shares are 40/40/20 and the erase ticks every 80 s / 40 = 2
                // s; without one, the download gets 80 points.
                this.InitMaxProcentDone(40, 40, 20);
                Clock.Interval = CalculateProcenTime(80, MaxProcentClearProcess) * 1000.0;
                Clock.Start();
            }
            else
            {
                this.InitMaxProcentDone(0, 80, 20);
            }
            result = ClearMemoryProcess();
            if (result != (int)Error.SUCCESS)
            {
                return (int)Error.FAILED;
            }
            Clock.Stop();

            msglog.putLogs("Start serial download process.");
            // GO must be answered with SUCCESS before any PROGRAM frame is sent.
            result = this.StartDownload(); 
            if (result != (int)Error.SUCCESS)
            {
                ReportError((int)Error.ERROR_DLOAD_ANS, "Device is busy.");
                return (int)Error.FAILED;
            }
            msglog.putLogs("Downloading...");

            result = this.ProgramTheDeviceArm9();
            if (result != (int)Error.SUCCESS)
            {
                ReportError((int)Error.ERROR_PROGRAM_FAILED, "Failed to program the device");
                return (int)Error.FAILED;
            }
            msglog.putLogs("Serial download process is DONE.");
            // Unpacking ticks every 60 s / 20 = 3 s.
            Clock.Interval = CalculateProcenTime(60, MaxProcentUnpackingProcess) * 1000.0;
            Clock.Start();
            result = UnpackingProcess();
            Clock.Stop();
            if (result == -1)
            {
                return (int)Error.FAILED;
            }

            msglog.putLogs("Unpacking is Done.");
            result = ExitProgModeProcess();
            if (result == -1)
            {
                return (int)Error.FAILED;
            }
            ReportError((int)Error.SUCCESS, "Finished"); 
            return result; 
        }
        /// <summary>
        /// ARM9 part of the detection flow, with the same steps as ProgrammingArm from entering
        /// command mode on. DetectHardware has already left the port in PRO_MODE at 115200 with the
        /// loader answering, so there is no application contact or port switch here.
        /// </summary>
        private int StartDownloadingArm()
        {
            int result = (int)Error.SUCCESS;

            this.EnterCommandModeProcess();

            msglog.putLogs("Entered programming mode.");

            PctDone = PROCENT_PRO_START;

            fileHandler.FileName = this.FileName;
            fileHandler.Mode = true;
            if (fileHandler.ParseFile() != 0)
            {
                ReportError((int)Error.ERROR_PARSE_FILE, "Not able to parse the file");
                return (int)Error.FAILED;
            }

            if (StillNeed2ClearMemory())
            {
                this.InitMaxProcentDone(40, 40, 20);
                Clock.Interval = CalculateProcenTime(80, MaxProcentClearProcess) * 1000.0;
                Clock.Start();
            }
            else
            {
                this.InitMaxProcentDone(0, 80, 20);
            }
            result = ClearMemoryProcess();

            // The Clock is stopped before the result check here, so a failed erase also stops the
            // ticks.
            Clock.Stop();
            if (result != (int)Error.SUCCESS)
            {
                return (int)Error.FAILED;
            }
            msglog.putLogs("Start serial download process.");
            result = this.StartDownload();
            if (result != (int)Error.SUCCESS)
            {
                ReportError((int)Error.ERROR_DLOAD_ANS, "Device is busy.");
                return (int)Error.FAILED;
            }
            msglog.putLogs("Downloading...");

            result = this.ProgramTheDeviceArm9();
            if (result != (int)Error.SUCCESS)
            {
                ReportError((int)Error.ERROR_PROGRAM_FAILED, "Failed to program the device");
                return (int)Error.FAILED;
            }
            msglog.putLogs("Serial download process is DONE.");
            Clock.Interval = CalculateProcenTime(60, MaxProcentUnpackingProcess) * 1000.0;
            Clock.Start();
            result = UnpackingProcess();
            Clock.Stop();
            if (result == -1)
            {
                return (int)Error.FAILED;
            }

            msglog.putLogs("Unpacking is Done.");
            result = ExitProgModeProcess();
            if (result == -1)
            {
                return (int)Error.FAILED;
            }
            ReportError((int)Error.SUCCESS, "Finished"); 
            return result; 
        }
        /// <summary>
        /// Serial H8 flow. It parses the .a37 file before touching the device, contacts the
        /// application, switches to PRO_MODE at 38400 and repeats GO until the loader answers. Then
        /// it sends the blocks, switches back to DNIP_MODE and clears through the application if
        /// still needed. ExitProgModeProcess is not called here.
        /// </summary>
        private int ProgrammingH8()
        {
            int result = (int)Error.SUCCESS;

            msglog.putLogs("Loading file...");
            fileHandler.FileName = this.FileName;
            fileHandler.Mode = true;
            if (fileHandler.ParseFile() != 0)
            {
                ReportError((int)Error.ERROR_PARSE_FILE, "Not able to parse the file");
                return (int)Error.FAILED;
            }

            if (SerialThread.changeMode((int)SendMode.DNIP_1SHOT_MODE, B38400, this.PortName) == -1)
            {
                ReportError((int)Error.ERROR_PORT_OPEN, String.Format("Failed opening '{0}' ", this.PortName));
                return (int)Error.FAILED;
            }
            
            result = this.ExitOrClearMemoryProcess(false);

            
            Thread.Sleep(100);
            
           // The H8 loader is reached at 38400, the same rate as the application.
           if (SerialThread.changeMode((int)SendMode.PRO_MODE, B38400, this.PortName) == -1)
           {
               ReportError((int)Error.ERROR_PORT_OPEN, String.Format("Failed opening '{0}' ", this.PortName));
               return (int)Error.FAILED;
           }
           Thread.Sleep(5);
            result = this.StartDownloadProcess();

            if (result != (int)Error.SUCCESS)
            {
                ReportError((int)Error.ERROR_DLOAD_ANS, "Device is busy.");
                return (int)Error.FAILED;
            }
            
            PctDone = PROCENT_PRO_START;
            msglog.putLogs("Entered programming mode.");
            msglog.putLogs("Start serial download process.");
            // The download is the only measured phase here: 6 plus up to 97 points, with values of
            // 97 or more held back by UpdateDownLoadProcent.
            InitMaxProcentDone(0, 97, 0);
            
            msglog.putLogs("Downloading...");
            // 205 attempts of 200 ms for the package at 0x200000, about 41 s.
            result = this.ProgramTheDeviceH8(205);
            if (result != (int)Error.SUCCESS)
            {
                ReportError((int)Error.ERROR_PROGRAM_FAILED, "Failed to program the device");
                return (int)Error.FAILED;
            }
            msglog.putLogs("Serial download process is DONE.");
     
            // Back to DNIP framing, so SendingRead_Variable can reach the application once it runs
            // again.
            if (SerialThread.changeMode((int)SendMode.DNIP_MODE, B38400, this.PortName) == -1)
            {
                ReportError((int)Error.ERROR_PORT_OPEN, String.Format("Failed opening '{0}' ", this.PortName));
                return (int)Error.FAILED;
            }
            Thread.Sleep(100);
            // Clear Memory had to be done at the end of H8 programming otherwise Appli will be started
            if (StillNeed2ClearMemory())
            {
                msglog.putLogs("Clear the memory Retry. Waiting for Application starts up...");
                do
                {
                    // Repeats the SetVar probe with no limit until the application acks it.
                    result = this.SendingRead_Variable();
                }
                while ((result != (int)Error.SUCCESS) );
                this.ClearH8MemoryProcess();
            }
            ReportError((int)Error.SUCCESS, "Finished");
            return result;
        }
        /// <summary>
        /// H8 part of the detection flow. DetectHardware left the port in PRO_MODE at 38400 with
        /// the loader answering GO, so the blocks are sent at once. The parser runs with Mode
        /// false, unlike the other flows. The package at 0x200000 gets LOADER_TIMEOUT, 200,
        /// attempts of 200 ms each.
        /// </summary>
        private int StartDownloadingH8()
        {
            int result = (int)Error.SUCCESS;

            msglog.putLogs("Loading file...");
             fileHandler.FileName = this.FileName;
             fileHandler.Mode = false;
            if (fileHandler.ParseFile() != 0)
            {
                ReportError((int)Error.ERROR_PARSE_FILE, "Not able to parse the file");
                return (int)Error.FAILED;
            }
          
            msglog.putLogs("Downloading...");
            InitMaxProcentDone(0, 97, 0);
            result = this.ProgramTheDeviceH8(LOADER_TIMEOUT);
            if (result != (int)Error.SUCCESS)
            {
                ReportError((int)Error.ERROR_PROGRAM_FAILED, "Failed to program the device");
                return (int)Error.FAILED;
            }
            msglog.putLogs("Serial download process is DONE.");
            if (SerialThread.changeMode((int)SendMode.DNIP_MODE, B38400, this.PortName) == -1)
            {
                ReportError((int)Error.ERROR_PORT_OPEN, String.Format("Failed opening '{0}' ", this.PortName));
                return (int)Error.FAILED;
            }
            Thread.Sleep(10);
            // Clear Memory had to be done at the end of H8 programming otherwise Appli will be started
            if (StillNeed2ClearMemory())
            {
                msglog.putLogs("Clear the memory Retry. Waiting for Application starts up...");
                do
                {
                    result = this.SendingRead_Variable();
                }
                while ((result != (int)Error.SUCCESS));
                this.ClearH8MemoryProcess();
            }
            ReportError((int)Error.SUCCESS, "Finished");
            return result; 
        }
        /// <summary>
        /// Contacts the application and reopens the port, then alternates two probes until one
        /// answers. A GO at 38400 with one 50 ms attempt marks H8 when its status is SUCCESS; an
        /// ENTER_CMD_MODE at 115200 with one attempt marks ARM9. A port error returns 1 after
        /// recording it. The probe rounds have no limit.
        /// </summary>
        private int DetectHardware()
        {
            int result = (int)Error.FAILED;
            // Notfound until a probe answers, so SendProgramData accepts nothing before detection
            // ends.
            HwType = HardwareType.Notfound;

           if (SerialThread.changeMode((int)SendMode.DNIP_1SHOT_MODE, B38400, this.PortName) == -1)
           {
               ReportError((int)Error.ERROR_PORT_OPEN, String.Format("Failed opening '{0}' ", this.PortName));
               return 1;
           }
           result = this.ExitOrClearMemoryProcess(false);
           Thread.Sleep(100);
           SerialThread.SerialComPortClose();
            Thread.Sleep(APP_TIMEOUT); 
            msglog.putLogs("Detecting the hardware...");
            for (Int32 i = 0; i < 20; i++)
            {
                Thread.Sleep(LOADER_TIMEOUT);
                if (SerialThread.SerialComPortReOpen() == 0)
                {
                    break;
                }
            }
            
            do
            {
                if (SerialThread.changeMode((int)SendMode.PRO_MODE, B38400, this.PortName) == -1)
                {
                    ReportError((int)Error.ERROR_PORT_OPEN, String.Format("Failed opening '{0}' ", this.PortName));
                    return 1;
                }

                result = this.StartDownload(1);
                if (result == (int)Error.SUCCESS)
                {
                    HwType = HardwareType.H8;
                    msglog.putLogs("H8 detected.");
                    return result;
                }

                if (SerialThread.changeMode((int)SendMode.PRO_MODE, B115200, this.PortName) == -1)
                {
                    ReportError((int)Error.ERROR_PORT_OPEN, String.Format("Failed opening '{0}' ", this.PortName));
                    return 1;
                }

                Thread.Sleep(5);
                PctDone = 2;
                result = this.EnterCommandMode(1);
            }
            while (result != (int)Error.SUCCESS);

           HwType = HardwareType.ARM9;  
           msglog.putLogs("ARM9 detected.");

            return result;
        }
        /// <summary>
        /// Detects the hardware first, then checks the file matching the result. On H8, H8FileName
        /// replaces FileName for the rest of the run. If the file check fails, the run fails with
        /// the file error.
        /// </summary>
        private int ProgrammingBoth()
        {
            int result = (int)Error.SUCCESS;

            result = DetectHardware();
            if (result == (int)Error.FAILED)
            {
                ReportError((int)Error.ERROR_HW_DETECT_FAILED, "Failed to detect the hardware.");
                return result;
            }
            // A port error from DetectHardware comes back as 1 with its error already recorded,
            // and is mapped to FAILED here.
            if (result != (int)Error.SUCCESS)
            {
                return (int)Error.FAILED;
            }
            PctDone = PROCENT_PRO_START;
            // FAILED stays the result when the file check fails or HwType is neither H8 nor ARM9.
            result = (int)Error.FAILED;
            switch (HwType)
            {
                case HardwareType.H8:
                    if (VerifyFiles(this.H8FileName, ".a37"))
                    {
                        this.FileName = H8FileName;
                        result = this.StartDownloadingH8();
                    }
                    break;
                case HardwareType.ARM9:
                    if (VerifyFiles(this.FileName, ".tgz"))
                    {
                       result = this.StartDownloadingArm();
                    }
                    else
                    {
                        ExitProgModeProcess(); //just to return to appli if no file to download
                    }
                    break;
            }
            return result; 
        }
        /// <summary>
        /// Worker loop: waits for the work event, starts SerialThread and runs the chosen flow,
        /// setting PctDone to 100 on success. Then it re-arms the event and clears the busy flag.
        /// An interrupt from StopProgramming ends the thread.
        /// </summary>
        private void WorkingThreadFunction()
        {
            int result = (int)Error.FAILED;
            try
            {
                while (true)
                {
                    // An infinite wait. The thread only wakes for work or ends through Interrupt.
                    ManualResetEvent.WaitAny(new ManualResetEvent[] { m_WaitingForWork }, -1, true);

                    this.SerialThread.Start();
                 
                    ProgrammingIsProgress = true;
                    // PctDone starts at 0 for each run; the flows raise it to 1, 2 and 6 as they
                    // reach the application and then the loader.
                    PctDone = 0;
                    if (Mode == (int)ProMode.SerialMode)
                    {
                        switch (m_HWDetectMode)
                        {
                            case (int)DetectMode.ARM9: result = ProgrammingArm();
                                 break;
                            case (int)DetectMode.H8: result = ProgrammingH8();
                                 break;
                            case (int)DetectMode.Detecting: result = ProgrammingBoth();
                                 break;
                        }
                        // result keeps its last value when m_HWDetectMode matches none of the cases.
                        if (result == (int)Error.SUCCESS )
                        {
                            PctDone = 100; 
                        }
                        else
                        {
                            msglog.putLogs("Programming the device FAILED");
                        }
                    }
                    else
                    {
                        if (ProgrammingTFTP() == (int)Error.SUCCESS)
                        {
                            PctDone = 100;
                        }
                        else
                        {
                            msglog.putLogs("Programming the device FAILED");
                        }
                    }
                   // The event is reset before the flag is cleared. A StartProgramming that sees
                   // the flag clear then sets the event after this reset, so its request is not
                   // lost.
                   this.m_WaitingForWork.Reset();
                   ProgrammingIsProgress = false;
                }
            }
            catch (ThreadInterruptedException)
            {
                // StopProgramming ended the run. A new thread waits for the next start.
                this.m_WaitingForWork.Reset();
            }
        }
    }
}
