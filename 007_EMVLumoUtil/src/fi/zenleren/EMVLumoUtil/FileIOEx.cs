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
                // OpenWrite does not truncate, so an existing longer file keeps its bytes past
                // bytes.Length.
                FileStream fs = File.OpenWrite(path);
                fs.Write(bytes, 0, bytes.Length);
                fs.Close();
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
