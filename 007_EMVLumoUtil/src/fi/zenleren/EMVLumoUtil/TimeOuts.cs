using System;

namespace fi.zenleren.EMVLumoUtil
{
    public class TimeOuts
    {
        private int _TimeOut;

        public TimeOuts()
        {
        }

        /// <summary>
        /// Starts the countdown right away.
        /// </summary>
        public TimeOuts(int milliseconds)
        {
            SetMilliSeconds(milliseconds);
        }

        public void SetMilliSeconds(int milliseconds)
        {
            // TickCount wraps about every 24.9 days, so a deadline that crosses the wrap can
            // report a timeout early or late.
            _TimeOut = (Environment.TickCount + milliseconds);
        }

        public bool HasTimedOut()
        {
            if (_TimeOut <= Environment.TickCount)
            {
                return true;
            }
            return false;
        }
    }
}
