/*
 * Reads appSettings of the application configuration. ReadValue converts an entry's text with
 * TypeDescriptor's converter using the invariant culture, and DataFolder names the folder that the
 * cache code deletes under.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;

namespace com.sap.nw.nwbc.util.config
{
    public enum ConfigEntry
    {
        ENABLE_SHELL_BALLON
    }

    public class ConfigManager
    {
        public static readonly ConfigManager Instance = new ConfigManager();

        /// <summary>
        /// The appSetting named like the entry, converted to T, else default(T).
        /// </summary>
        public T ReadValue<T>(ConfigEntry entry)
        {
            // The key is the member's name exactly as spelled, e.g. ENABLE_SHELL_BALLON.
            string text = ConfigurationManager.AppSettings[entry.ToString()];
            try
            {
                if (text != null)
                {
                    // For bool, "true" gives true, while "yes" makes the converter throw and
                    // yields false.
                    return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                }
            }
            catch (Exception)
            {
            }
            // A missing key and unconvertible text both return default(T), so callers cannot tell
            // them apart.
            return default(T);
        }

        /// <summary>
        /// The folder of traces and caches: appSetting DataFolder, else LocalApplicationData/DesktopAgent.
        /// </summary>
        public string DataFolder
        {
            get
            {
                string folder = ConfigurationManager.AppSettings["DataFolder"];
                // An empty value counts as unset.
                return folder.IsSet() ? folder
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesktopAgent");
            }
        }
    }
}
