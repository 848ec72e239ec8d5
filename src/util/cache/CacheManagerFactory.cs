using System;
using System.IO;
using com.sap.nw.nwbc.util.config;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util.cache
{
    /// <summary>
    /// Deletes the cache folders in the data folder. Runs just before the process ends, so a failure is logged, never thrown.
    /// </summary>
    public static class CacheManagerFactory
    {
        public static void CleanUpLocalCache()
        {
            DeleteFolder("Cache");
        }

        public static void CleanUpChromiumCache()
        {
            DeleteFolder("ChromiumCache");
        }

        public static void CleanUpEdgeCache()
        {
            DeleteFolder("EdgeCache");
        }

        internal static void DeleteFolder(string relativePath)
        {
            string folder = Path.Combine(ConfigManager.Instance.DataFolder, relativePath);
            try
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            catch (Exception e)
            {
                Log.LogException(e, "Failed to delete cache folder " + folder);
            }
        }
    }
}
