/*
 * Exposes build date, time and label as public static strings that remain assignable at runtime.
 */
using System;

namespace fi.zenleren
{
    public static class VersionInfo
    {
        public static String BuildDate = " =";
        public static String BuildTime = "15:54";
        public static String BuildLabel = "2.3.3114"; 
    }
}
