using System;

namespace fi.zenleren.EMVLumoUtil
{
    public class TimeOuts
    {
        private int m_Deadline;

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
            // TickCount wraps about every 24.9 days; the deadline wraps with it, and HasTimedOut
            // compares by difference, so a deadline across the wrap still holds.
            m_Deadline = (Environment.TickCount + milliseconds);
        }

        public bool HasTimedOut()
        {
            if (Environment.TickCount - m_Deadline >= 0)
            {
                return true;
            }
            return false;
        }
    }
}
