using System;
using System.IO;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// Text logger: appends dated lines to EMVLumo-yyyy_MM_dd.log in the current directory, one file a day.
    /// </summary>
    public class TxtLogger
    {
        /// <summary>
        /// Flag levels, several names each as the callers spell them. The bits follow the writers of
        /// TxtLoggerSettings.LogLevel: hundreds digit 2 (errors), tens 1 (warnings), ones digit 1 gives 8
        /// (info), 2 gives 4 (debug, on top of info as the terminal's setting does).
        /// </summary>
        [Flags]
        public enum LogLevel
        {
            Warning = 1,
            Error = 2,
            ERROR = Error,
            Errors = Error,
            LEVEL_ERROR = Error,
            ERROR_PROBLEM = Error,
            Debug = 4,
            LEVEL_DEBUG = Debug,
            Info = 8
        }

        public enum LogType
        {
            FILE,
            ErrorLog,
            TXT_IP_LISTEN,
            UnexpectedException
        }

        private static readonly object m_Lock = new object();
        private static string m_RolledFor = String.Empty;

        public TxtLogger()
        {
        }

        /// <summary>
        /// Writes the message when the bit of its level is set in TxtLoggerSettings.LogLevel.
        /// </summary>
        public void Log(LogLevel level, LogType type, string message)
        {
            if ((TxtLoggerSettings.LogLevel & level) == 0)
                return;
            DateTime now = DateTime.Now;
            string name = "EMVLumo-" + now.ToString("yyyy_MM_dd") + ".log";
            string levelName = level == LogLevel.Error ? "ERROR" : level == LogLevel.Warning ? "WARNING" : level == LogLevel.Info ? "INFO" : "DEBUG";
            lock (m_Lock)
            {
                try
                {
                    if (m_RolledFor != name)
                    {
                        m_RolledFor = name;
                        RemoveOldFiles(now);
                    }
                    File.AppendAllText(Path.Combine(Environment.CurrentDirectory, name),
                        now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + levelName + " " + type + " " + message + Environment.NewLine);
                }
                catch (Exception e)
                {
                    Debugging.BreakHere("TxtLogger", "Log", e.Message);
                }
            }
        }

        /// <summary>
        /// Removes the day files older than TxtLoggerSettings.LogRollingDayCount days (0 keeps all).
        /// </summary>
        private void RemoveOldFiles(DateTime now)
        {
            if (TxtLoggerSettings.LogRollingDayCount <= 0)
                return;
            string oldest = "EMVLumo-" + now.AddDays(-TxtLoggerSettings.LogRollingDayCount).ToString("yyyy_MM_dd") + ".log";
            foreach (string file in Directory.GetFiles(Environment.CurrentDirectory, "EMVLumo-*.log"))
            {
                if (String.CompareOrdinal(Path.GetFileName(file), oldest) < 0)
                    File.Delete(file);
            }
        }
    }

    /// <summary>
    /// Settings shared by every TxtLogger.
    /// </summary>
    public class TxtLoggerSettings
    {
        /// <summary>
        /// Levels written (flags); errors and warnings until someone sets it.
        /// </summary>
        public static TxtLogger.LogLevel LogLevel = TxtLogger.LogLevel.Error | TxtLogger.LogLevel.Warning;
        /// <summary>
        /// Days of log files kept; 0 keeps all.
        /// </summary>
        public static int LogRollingDayCount;
    }
}
