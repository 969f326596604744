/*
 * Forwards every programming setting and command to one WorkingThread, which the constructor
 * creates and every member relies on. The setters pass the port, the file names, the clear-memory
 * flag and the TFTP address into the worker. The StartProgramming overloads begin a run and
 * StopProgramming ends it. While a run is going on, callers poll GetProgressInfo or the get
 * methods, which read progress, error state and queued log lines from the worker. The finalizer
 * stops a run that is still in progress.
 */
using System;
using System.Reflection;



namespace RenviDex
{
	public class ApplProgrammer
	{
        private WorkingThread m_WorkingThread;

        public string Version
        {
            get
            {
                // Built from the assembly's version metadata, with the minor part padded to two
                // digits: version 1.5 gives "1.05" and 2.12 gives "2.12".
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return version.Major + "." + version.Minor.ToString().PadLeft(2, '0');
            }
        }


        public	string PortName
		{
            get { return m_WorkingThread.PortName; }
            set { m_WorkingThread.PortName = value; }
		}

		/// <summary>
		/// The value goes only to the worker's FileName, and the getter returns an empty string
		/// rather than reading it back.
		/// </summary>
		public string ProgrammingFileName
		{
            get { return ""; }
            set { m_WorkingThread.FileName = value;}
        }

        public string ProgrammingH8FileName
        {
            get { return ""; }
            set { m_WorkingThread.H8FileName = value; }
        }

        public bool ClearMemory
        {
            get { return m_WorkingThread.ClearMemory; }
            set { m_WorkingThread.ClearMemory = value; }
        }

        public string TFTPServerIPAddress
        {
            get { return m_WorkingThread.TFTPServerIPAddress; }
            set { m_WorkingThread.TFTPServerIPAddress = value; }
        }

		public bool IsProgramming
		{
            get {return m_WorkingThread.IsProgrammingInProgress();}
		}

		public int LastErrorNumber
		{
            get { return m_WorkingThread.LastErrorNo; }
		}


        public bool StartProgramming(int mode, bool bExitProgMode)
        {
            return m_WorkingThread.StartProgramming(mode, bExitProgMode);
        }

        public bool StartProgramming(int mode, bool bExitProgMode, int HwDetectMode)
        {
            return m_WorkingThread.StartProgramming(mode, bExitProgMode, HwDetectMode);
        }

        public bool StopProgramming() {
        
            return m_WorkingThread.StopProgramming();
        }

        public void GetLastErrorInfo(out int ErrorNo, out string ErrorMessage)
        {
            ErrorNo = m_WorkingThread.LastErrorNo;
            ErrorMessage = m_WorkingThread.LastErrorMsg;
        }

        public int GetProgressInfo(out int PctDone, out string Message, out bool IsProgramming)
        {
            // Each call takes at most one queued log line. With 3 lines queued, Message gets the
            // oldest and the method returns 2, the count left after that removal. With none
            // queued, Message is null and the method returns 0.
            int n = m_WorkingThread.msglog.getNoLogs();

            PctDone = m_WorkingThread.PctDone;
            IsProgramming = m_WorkingThread.IsProgrammingInProgress();

            if (n > 0)
            {
                Message = m_WorkingThread.msglog.getLogs();
                n = m_WorkingThread.msglog.getNoLogs();
            }
            else
            {
                Message = null;
            }
            return (n);
        }


        // PctDone
        //
        // description: return percentage complete of programming
        // parameter: none
        // return value: 0-100
        public int getPctDone()
        {
            return m_WorkingThread.PctDone;
        }

        // getErrorMessage
        //
        // description: get most recently reported error message
        // parameter: none
        // return value: error message (string)
        public string getErrorMessage()
        {
            return m_WorkingThread.LastErrorMsg;
        }

        // getErrorNo
        //
        // description: get most recently reported error number
        // parameter: none
        // return value: error number
        public int getErrorNo()
        {
            return m_WorkingThread.LastErrorNo;
        }

        public ApplProgrammer( )
        {
            m_WorkingThread = new WorkingThread();
        }

        ~ApplProgrammer()
        {
            // Stops a run that is still in progress when the object is collected.
            if (m_WorkingThread.IsProgrammingInProgress()) 
            { 
                m_WorkingThread.StopProgramming(); 
            }

        }
    
    }
}
