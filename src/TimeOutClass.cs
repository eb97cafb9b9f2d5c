using System;

namespace StreamingClient
{
    /// <summary>
    /// A clock for the polling loops: Reset starts it, IsTimeOut tells whether the given number of
    /// seconds has passed since then.
    /// </summary>
    public class TimeOutClass
    {
        private DateTime dtStart = DateTime.Now;

        public void Reset()
        {
            dtStart = DateTime.Now;
        }
        public bool IsTimeOut(int nSeconds)
        {
            return (DateTime.Now - dtStart).TotalSeconds >= nSeconds;
        }
    }
}
