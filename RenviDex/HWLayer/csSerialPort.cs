using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.Windows;
using System.IO;
using System.Reflection;

namespace RenviDex.HWLayer
{
    /// <summary>
    /// Wraps one SerialPort with open retries, a lock around sends and an optional append-mode text
    /// log; the port defaults to 38400 baud on COM2 until ComPortOpen is called.
    /// </summary>
    class csSerialPort
    {
        /// <summary>
        /// Stays null unless LogSerialInputToFile was true when ComPortOpen ran; every LogComm call
        /// is a no-op while it is null.
        /// </summary>
        private TextWriter commLog = null;  // that is the log file for file, will be auto created when ComPortOpen
        private String commLogPath;     // this is the path on disk where log is stored
        public bool SendSerialInputToDebugTrace = false;
        public bool LogSerialInputToFile = false;

        private int iBaudRate = 38400;  //device specific default baudrate
        private String strComPort = "COM2";

        private object lockThis = new object();

        public SerialPort comport = new SerialPort();

        public csSerialPort()
        {   // Constructor
            comport.BaudRate = iBaudRate;
            comport.PortName = strComPort;
            comport.StopBits = StopBits.One;
            comport.Handshake = Handshake.None;
            // The log path is fixed once here, so later changes to the working directory do not
            // move the log file.
            commLogPath = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                "CommLog.txt"); // keep the log next to the executing assembly
        }

        /// <summary>
        /// Any exception while reading IsOpen is reported as closed rather than thrown to the
        /// caller.
        /// </summary>
        public bool SerialIsOpened()
        {   //This function returns the status of the Serial link.
            try
            {
                if (comport.IsOpen == true)
                {
                    return true;    //if the port is opened, then return true
                }
            }
            catch (Exception )
            {
                return false; // if there is an excepton return false
            }
            return false; //If the port is not opened then return false
        }


        /// <summary>
        /// Returns 0 when the port ends up closed and -1 otherwise; the log file is closed on every
        /// path, so ComPortOpen must run again before logging resumes.
        /// </summary>
        public int ComPortClose()
        {//Closes the serial link.
            try
            {
                if (comport.IsOpen == true)
                {
                    comport.Close();    //Close the COM port
                }
            }
            catch (Exception e) when (!(e is ThreadInterruptedException))
            {
                LogComm( "ComPortClose: failed\n");
                if (commLog != null)
                {
                    commLog.Close();
                    commLog = null;
                }
                return -1;  // On Exception, return -1
            }

            if (comport.IsOpen == false)
            {
                LogComm("ComPortClose: succeded\n");
                if (commLog != null)
                {
                    commLog.Close();
                    commLog = null;
                }
                return 0;   //if the port is closed then return 0
            }
            else
            {
                LogComm("ComPortClose: failed\n");
                if (commLog != null)
                {
                    commLog.Close();
                    commLog = null;
                }
                return -1;  //if the port is still open then return -1
            }
        }

        /// <summary>
        /// Reuses the baud rate and port name from the last ComPortOpen call, or the property
        /// values if they were set afterwards.
        /// </summary>
        public int ComPortReOpen()
        {
            return ComPortOpen(iBaudRate, strComPort);
        }

        /// <summary>
        /// Returns 0 once the port is open and -1 on failure. With 70 attempts and a one second
        /// wait after each failed one, a port that never opens blocks the caller for about 70
        /// seconds.
        /// </summary>
        public int ComPortOpen(int baudrate, String strcomport)
        {//This funcition opens the comport.

            UInt16 i;
            try
            {
                if (comport.IsOpen == true)
                {   // // Throttle back sending when the link it closed
                    // Waits a single 20 ms pause for pending output; Close can discard bytes still
                    // waiting in the buffer.
                    if (comport.BytesToWrite > 0)
                    {
                        Thread.Sleep(20);
                    }
                    comport.Close();    //if the port is open, then close it.
                }
                if (LogSerialInputToFile)
                {
                    try
                    {
                        // Opens in append mode so logs from earlier sessions are kept; a failure
                        // here only disables logging and does not stop the port from opening. A
                        // log left open by an earlier open is closed first.
                        if (commLog != null)
                            commLog.Close();
                        commLog = new StreamWriter(commLogPath, true);
                    }
                    catch (Exception )
                    {
                        commLog = null;
                    }
                }
            }
            catch (Exception e) when (!(e is ThreadInterruptedException))
            {
                LogComm("ComPortOpen " + strcomport + "," + baudrate + " : Failed with exception" + e.ToString() + "\n");
                return -1;
            }


            // The fields are updated before opening, so ComPortReOpen repeats these settings even
            // if this attempt fails.
            comport.BaudRate = iBaudRate = baudrate;    //From the user input assign the baudrate for communication.
            comport.PortName = strComPort = strcomport; //Assign the comport number for communication.

            // The counter is a UInt16, so 70 fits; the loop stops as soon as Open succeeds.
            for (i = 0; (i < 70 && comport.IsOpen == false); i++)
            {   // upon first init after buad rate change we may need to give the device a chance to react. so we try several times
                try
                {
                    comport.Open(); //open the port.
                }
                catch (Exception e) when (!(e is ThreadInterruptedException))
                {
                    LogComm("ComPortOpen" + strcomport + "," + baudrate + " : Exception Trying again later " + e.ToString() + "\n");

                    Thread.Sleep(1000);
                }
            }
            if (comport.IsOpen)
            {   // successfully opened the comport
                LogComm("ComPortOpen" + strcomport + "," + baudrate + " : Succeded\n");

                return 0;
            }
            else
            {   // It was not possible to open the port. give up
                LogComm("ComPortOpen" + strcomport + "," + baudrate + " : failed\n");

                return -1;
            }
        }

        /// <summary>
        /// Setting these properties does not reconfigure an open port; they only take effect on the
        /// next ComPortReOpen.
        /// </summary>
        public String StrComPort
        {
            get { return strComPort; }
            set { strComPort = value; }
        }
        public int IntBaudRate
        {
            get { return iBaudRate; }
            set { iBaudRate = value; }
        }

        #region Logging of data

        /// <summary>
        /// With both logging flags false, the hex string is empty and only the timestamp is
        /// written.
        /// </summary>
        public void LogComm(byte[] data)
        {   // If asked to do so by the app print the application data in bytes in a nice form
            string str = "";

            str = ByteArrayToHexString(data) + "\n";
            LogComm(str);
        }
        private void LogComm(string str)
        {
            // If asked to do so by the app add the app log string in a meaning display
            // - also amend the text with time
            str = DateTime.Now.ToLongTimeString() + ": " + str;

            // A write failure closes the log and turns off file logging until the next
            // ComPortOpen.
            if (commLog != null)
            {
                try
                {
                    commLog.WriteLine(str);
                }
                catch (Exception)
                {
                    commLog.Close();
                    commLog = null;
                }
            }
        }

        #endregion
        #region Send serial utility functions

        /// <summary>
        /// The lock keeps each write and its log line together, so concurrent callers cannot
        /// interleave bytes or log entries. The size argument is ignored and the whole buffer is
        /// sent.
        /// </summary>
        public void SendData(byte[] buffer, UInt16 size)
        {   // sending byte stream from DNAP layer
            string str;
            lock (lockThis)
            {   // critical section
                str = SendMessageOnPort(buffer, size);

                LogComm(str);   // File or Console
            }
        }

        private string SendMessageOnPort(byte[] buffer, UInt16 Size)
        {   // Sending byte stream from DNAP protocol layer
            string strTxLog = "";
            try
            {
                if (comport.IsOpen)
                {
                    // Nothing is sent and an empty string is logged when the port is closed; a
                    // write exception is logged as a formatting error rather than thrown.
                    comport.Write(buffer, 0, buffer.Length);    // Sent!!!

                    strTxLog = "Tx:" + ByteArrayToHexString(buffer) + "\n";
                }
            }
            catch (Exception)
            {
                strTxLog = "Not properly formatted buffer \n";
            }
            return strTxLog;
        }

        private string ByteArrayToHexString(byte[] data)
        {
            // Formatting is skipped unless one of the logging flags is set. Each byte becomes two
            // upper-case hex digits and a space, so {0x0A, 0xFF} gives "0A FF ".
            if (LogSerialInputToFile == true || SendSerialInputToDebugTrace == true)
            {
                
                try
                {   // this function, does not have to be blazing fast. has a few, easy to read loops, uses a string builder.
                    StringBuilder sb = new StringBuilder(data.Length * 3);
                    foreach (byte b in data)
                        sb.Append(Convert.ToString(b, 16).PadLeft(2, '0').PadRight(3, ' '));
                    return sb.ToString().ToUpper();
                }
                catch (Exception) { }
            }

            return "";
        }

        #endregion

    }
}
