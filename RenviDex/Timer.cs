using System.Diagnostics;

namespace RenviDex
{
    class Timer
    {
        int timeout;
        Stopwatch time = new Stopwatch();

        public Timer(int timeoutMilliSec)
        {
            SetTimeOut(timeoutMilliSec);
        }

        /// <summary>
        /// Calling this restarts the stopwatch from zero, so it also serves as a reset.
        /// </summary>
        public void SetTimeOut(int timeoutMilliSec)
        {
            timeout = timeoutMilliSec;
            time.Reset();
            time.Start();          
        }

        public bool CheckTimeOut()
        { 
            // The comparison is strictly greater than, so a timeout of 0 expires once at least 1
            // ms has elapsed. After expiry the stopwatch is stopped, so later calls keep returning
            // true until SetTimeOut is called again.
            if (time.ElapsedMilliseconds > timeout)
            {
                time.Stop();
                return true;
            }
            return false;
        }
    }
}
