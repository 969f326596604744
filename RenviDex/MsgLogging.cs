/*
 * Keeps a first-in, first-out queue of log strings. putLogs appends, getLogs removes and returns
 * the oldest, and getNoLogs reports the count. Each method locks the list, so one thread can add
 * lines while another reads them.
 */
using System.Collections.Generic;
using System.IO;                                   // For file handling
using System.Diagnostics;                          // For exception tracking

namespace RenviDex
{
    class MsgLogging
    {
		List<string> logs = new List<string>();

        public void putLogs(string strLog)
        {
            lock (logs)
            {
                logs.Add (strLog);
            }
        }

        /// <summary>
        /// Returns an empty string when the queue is empty. Callers check getNoLogs first to tell
        /// that case from an empty logged line, as ApplProgrammer.GetProgressInfo does.
        /// </summary>
        public string getLogs()
        {
            string s ="";
            lock (logs)
            {
                if (logs.Count > 0)
                {
                    s = logs[0];
                    logs.RemoveAt(0);
                }
            }
            return s;
        }


        public int getNoLogs()
        {
            int n = 0;
            lock (logs)
            {
                n = logs.Count;
            }
            return n;
        }

        /// <summary>
        /// Always returns 0.
        /// </summary>
        public int EmptyLogs()
        {
            lock (logs)
            {
              
                while (logs.Count > 0)
                {
                    logs.RemoveAt(0);
                }
            }
            return 0;
        }

    }
}
