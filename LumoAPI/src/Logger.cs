/*
 * Appends timestamped lines to a daily UTF-8 text file through one shared instance, and writes
 * nothing until a logging folder is set.
 */
using System;
using System.IO;
using System.Text;

namespace LumoAPI {
    public class Logger {
        private static Logger myLogger = new Logger();
        private Logger() { }

        private string myLoggingFolder;
        private object myLoggerLockObject = new object();

        public string LoggingFolder {
            get {
                return myLoggingFolder;
            }
            set {
                myLoggingFolder = value;
                // The folder is assigned first, so this confirmation line goes to the new folder's
                // file.
                WriteLog("Logging folder set.");
            }
        }

        public static Logger Instance {
            get {
                return myLogger;
            }
        }

        public void WriteLog(string paMessage) {
            if (!string.IsNullOrEmpty(myLoggingFolder)) {
                // Serializes writes from concurrent threads to the same file.
                lock (myLoggerLockObject) {
                    try {
                        // Each day gets its own file, named by date, and true appends rather than
                        // overwrites.
                        using (StreamWriter writer = new StreamWriter(myLoggingFolder + "\\" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", true, Encoding.UTF8)) {
                            // Padding the timestamp to 20 characters keeps the messages aligned.
                            writer.WriteLine(DateTime.Now.ToString().PadRight(20) + paMessage);
                        }
                    }
                    catch (Exception) { }
                }
            }
        }
    }
}
