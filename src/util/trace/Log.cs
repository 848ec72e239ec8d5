/*
 * Formats each trace call into a timestamped line and appends it through one shared StreamWriter.
 * Write opens that writer lazily under a lock, and StopLogging closes it so the next line reopens
 * the file. Every public entry funnels into Write with a TraceLevel, and IsEnabled checks it
 * against LogInfrastructure.TraceLevel before any formatting is done.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Writes one line per call to this process's trace file when LogInfrastructure.TraceLevel allows.
    /// </summary>
    public static class Log
    {
        private static readonly object _lock = new object();
        private static StreamWriter _writer;

        public static void Verbose(params object[] parts)
        {
            Write(TraceLevel.Verbose, parts);
        }

        /// <summary>
        /// Debug lines are written at TraceLevel.Info, so they appear when the configured level is
        /// Info or Verbose.
        /// </summary>
        public static void Debug(params object[] parts)
        {
            Write(TraceLevel.Info, parts);
        }

        public static void Warn(params object[] parts)
        {
            Write(TraceLevel.Warning, parts);
        }

        public static void Error(params object[] parts)
        {
            Write(TraceLevel.Error, parts);
        }

        public static void LogException(Exception e, string text)
        {
            Write(TraceLevel.Error, text, ": ", e);
        }

        public static bool IsEnabled(TraceLevel level)
        {
            // TraceLevel orders Off < Error < Warning < Info < Verbose; with Warning configured,
            // Error and Warning pass while Info and Verbose are dropped.
            return level != TraceLevel.Off && level <= LogInfrastructure.TraceLevel;
        }

        /// <summary>
        /// (Re)opens the trace file after the trace level changed: the next line opens it anew.
        /// </summary>
        public static void StartLogging()
        {
            StopLogging();
        }

        internal static void StopLogging()
        {
            lock (_lock)
            {
                if (_writer != null)
                {
                    _writer.Dispose();
                    _writer = null;
                }
            }
        }

        private static void Write(TraceLevel level, params object[] parts)
        {
            if (!IsEnabled(level))
            {
                return;
            }
            // Line shape: timestamp, level, then in brackets the thread name or, for an unnamed
            // thread, its managed id, then the parts joined without separators.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, level,
                System.Threading.Thread.CurrentThread.Name ?? System.Threading.Thread.CurrentThread.ManagedThreadId.ToString(),
                string.Concat(parts ?? new object[0]));
            lock (_lock)
            {
                try
                {
                    // If opening fails, _writer stays null and the next Write tries again.
                    if (_writer == null)
                    {
                        Directory.CreateDirectory(LogInfrastructure.TraceFolder);
                        _writer = new StreamWriter(LogInfrastructure.TraceFile, true) { AutoFlush = true };
                    }
                    _writer.WriteLine(line);
                }
                catch (Exception)
                {
                    // A trace that cannot be written is dropped.
                }
            }
        }
    }
}
