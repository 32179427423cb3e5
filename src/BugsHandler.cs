/*
 * Writes one line per call through System.Diagnostics.Trace, stamped with the time to the
 * millisecond, so output goes to whatever trace listeners the host has added. Exceptions are
 * logged under ERROR with their type name and message.
 */
using System;
using System.Diagnostics;

namespace CyreZo
{
    public enum LogInfoLevel
    {
        TRACE,
        DEBUG,
    }

    public class BugsHandler
    {
        public void Log(LogInfoLevel level, string message, string source)
        {
            Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + level.ToString() + " [" + source + "] " + message);
        }

        public void Log(Exception ex, string source)
        {
            Trace.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " ERROR [" + source + "] " + ex.GetType().Name + ": " + ex.Message);
        }
    }
}
