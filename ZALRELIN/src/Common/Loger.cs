/*
 * Sends log entries as single lines to System.Diagnostics.Trace. The public overloads all pass to
 * one private writer, defaulting the level to Error when an exception is given.
 */
using System;
using System.Diagnostics;

namespace ZALRELIN.Common
{
    public enum LogLevel
    {
        Error
    }

    /// <summary>
    /// Writes one line per entry to System.Diagnostics.Trace: time, level, message and the
    /// exception's text.
    /// </summary>
    public static class Loger
    {
        public static void Write(Exception ex)
        {
            WriteLine(null, LogLevel.Error, ex);
        }
        public static void Write(string message, Exception ex)
        {
            WriteLine(message, LogLevel.Error, ex);
        }
        public static void WriteLine(string message, Exception ex)
        {
            WriteLine(message, LogLevel.Error, ex);
        }
        public static void WriteLine(string message, LogLevel level)
        {
            WriteLine(message, level, null);
        }
        static void WriteLine(string message, LogLevel level, Exception ex)
        {
            // A missing message or exception formats as nothing, and TrimEnd drops the trailing
            // spaces that leaves.
            Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2} {3}", DateTime.Now, level, message, ex).TrimEnd());
        }
    }
}
