using System.IO;
using com.sap.nw.nwbc.config;

namespace com.sap.nw.nwbc.util.cache
{
    public static class ChromiumCache
    {
        /// <summary>
        /// Deletes the per-process copies of the Chromium cache when the parallel cache mode is enabled.
        /// </summary>
        public static void CleanUp(ChromiumParallelCacheMode mode)
        {
            if (mode == ChromiumParallelCacheMode.ENABLED)
            {
                CacheManagerFactory.DeleteFolder(Path.Combine("ChromiumCache", "Parallel"));
            }
        }
    }
}
