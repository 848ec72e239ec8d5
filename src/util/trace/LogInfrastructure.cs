using System;
using System.Diagnostics;
using System.IO;
using com.sap.nw.nwbc.util.config;

namespace com.sap.nw.nwbc.util.trace
{
    public static class LogInfrastructure
    {
        /// <summary>
        /// Lines above this level are not written; Off writes none.
        /// </summary>
        public static TraceLevel TraceLevel { get; set; }

        public static string TraceFolder
        {
            get { return Path.Combine(ConfigManager.Instance.DataFolder, "Traces"); }
        }

        /// <summary>
        /// This process's own trace file.
        /// </summary>
        public static string TraceFile
        {
            get { return Path.Combine(TraceFolder, "DesktopAgent_" + Process.GetCurrentProcess().Id + ".trc"); }
        }

        /// <summary>
        /// Deletes the trace files; this process's own only when includeOwn is true.
        /// </summary>
        public static void DeleteTraces(bool includeOwn)
        {
            if (!Directory.Exists(TraceFolder))
            {
                return;
            }
            if (includeOwn)
            {
                Log.StopLogging();
            }
            foreach (string file in Directory.GetFiles(TraceFolder))
            {
                if (!includeOwn && string.Equals(Path.GetFullPath(file), Path.GetFullPath(TraceFile)))
                {
                    continue;
                }
                try
                {
                    File.Delete(file);
                }
                catch (Exception e)
                {
                    Log.LogException(e, "Failed to delete trace file " + file);
                }
            }
        }
    }
}
