using System;
using System.IO;

namespace fi.zenleren.EMVLumoUtil
{
    /// <summary>
    /// Helper functions to read/write byte arrays from / to file.
    /// </summary>
    public static class FileIOEx
    {
        public static byte[] ReadAllBytes(string path)
        {
            try
            {
                FileStream fs = File.OpenRead(path);
                // The buffer is sized from the file length at open time.
                byte[] rb = new byte[fs.Length];
                fs.Read(rb, 0, rb.Length);
                fs.Close();
                fs = null;
                return rb;
            }
            catch (Exception exc)
            {
                Debugging.BreakHere("FileIOEx", "ReadAllBytes()", exc.Message);
                throw exc;
            }
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            try
            {
                // Create truncates an existing file, so nothing of a longer one is left past
                // bytes.Length. The stream is closed even when the write fails.
                FileStream fs = File.Create(path);
                try
                {
                    fs.Write(bytes, 0, bytes.Length);
                }
                finally
                {
                    fs.Close();
                }
                fs = null;
            }
            catch (Exception exc)
            {
                Debugging.BreakHere("FileIOEx", "WriteAllBytes()", exc.Message);
                throw exc;
            }
        }
    }    
}
