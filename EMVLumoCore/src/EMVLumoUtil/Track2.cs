using System;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// Magnetic stripe track 2: [;]PAN=YYMM service code and discretionary data[?].
    /// </summary>
    public class Track2 : IDisposable
    {
        private string m_PAN = String.Empty;
        private string m_Validity = String.Empty;

        public Track2()
        {
        }

        /// <summary>
        /// Card number.
        /// </summary>
        public string PAN
        {
            get { return m_PAN; }
        }

        /// <summary>
        /// Expiry date as on the stripe, YYMM.
        /// </summary>
        public string Validity
        {
            get { return m_Validity; }
        }

        /// <summary>
        /// Splits the track text into PAN and validity; false when it has no separator, a PAN that is
        /// not digits, or fewer than four digits of date.
        /// </summary>
        public bool Parse(string track2)
        {
            string t = track2.Trim().TrimStart(';').TrimEnd('?');
            int sep = t.IndexOfAny(new char[] { '=', 'D', 'd' });
            if (sep < 1 || t.Length < sep + 5)
                return false;
            string pan = t.Substring(0, sep);
            string validity = t.Substring(sep + 1, 4);
            foreach (char c in pan + validity)
            {
                if (c < '0' || c > '9')
                    return false;
            }
            m_PAN = pan;
            m_Validity = validity;
            return true;
        }

        public void Dispose()
        {
        }
    }
}
