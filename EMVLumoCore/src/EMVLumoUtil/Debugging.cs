using System;
using System.Collections.Generic;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// Debugging helpers. Basically to get a trace on some exception.
    /// </summary>
    public class Debugging
    {
        /// <summary>
        /// Every member is static and an instance holds no state. BreakHere has an empty body, so
        /// each caller's catch block alone decides whether to swallow or rethrow.
        /// </summary>
        public Debugging()
        {

        }

        /// <summary>
        /// Debugging function. Set break to catch exceptions and see function name and message
        /// </summary>
        /// <param name="className">Name of class related the error.</param>
        /// <param name="functionName">Name of function related the error.</param>
        /// <param name="errorMessage">Error message passed with the exception.</param>
        public static void BreakHere(string className, string functionName, string errorMessage)
        {
        }

		/// <summary>
		/// Stack tracing is disabled; returns an empty string.
		/// </summary>
		/// <returns>empty string</returns>
		public static String DebugPrintTrace()
		{
			return String.Empty;
		}
    }
}
