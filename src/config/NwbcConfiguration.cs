/*
 * Reads the agent's app settings, checks them and publishes the result as the shared Instance.
 * Initialize validates each enum-typed setting against its enum type and resolves the landscape
 * file path, gathers every problem into one message for the given message box, and only then
 * replaces Instance. Readers get enum settings back through GetChromiumSettingsValue.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using com.sap.nw.nwbc.uiutil.api;
using com.sap.nw.nwbc.util;

namespace com.sap.nw.nwbc.config
{
    public enum CfgEnums
    {
        CHROMIUM_PARALLEL_CACHE_MODE
    }

    public enum ChromiumParallelCacheMode
    {
        DISABLED,
        ENABLED
    }

    /// <summary>
    /// The checked configuration: each value that cannot be used is reported once and replaced by its default.
    /// </summary>
    public class NwbcConfiguration
    {
        /// <summary>
        /// Maps each setting key to the enum type its value must name; a new enum setting needs an
        /// entry here.
        /// </summary>
        private static readonly Dictionary<CfgEnums, Type> _enumTypes = new Dictionary<CfgEnums, Type>
        {
            { CfgEnums.CHROMIUM_PARALLEL_CACHE_MODE, typeof(ChromiumParallelCacheMode) }
        };

        private readonly Dictionary<CfgEnums, string> _values = new Dictionary<CfgEnums, string>();

        public static NwbcConfiguration Instance { get; private set; } = new NwbcConfiguration();

        /// <summary>
        /// Full path of the landscape file; null when none is configured or it is missing.
        /// </summary>
        public string LandscapeFile { get; private set; }

        public static System.Threading.Tasks.Task Initialize(IMessageBox messageBox)
        {
            var configuration = new NwbcConfiguration();
            var problems = new List<string>();
            foreach (var entry in _enumTypes)
            {
                string text = ConfigurationManager.AppSettings[entry.Key.ToString()];
                // Enum.IsDefined with a string compares member names case-sensitively: "ENABLED"
                // passes, "enabled" is reported and dropped.
                if (text.IsSet() && !Enum.IsDefined(entry.Value, text))
                {
                    // GetValues lists members by value, so the fallback named is the first one,
                    // here DISABLED, which is also default(T) in GetChromiumSettingsValue.
                    problems.Add(string.Format("The value '{0}' of {1} is unknown; {2} is used.", text, entry.Key,
                        Enum.GetValues(entry.Value).GetValue(0)));
                    text = null;
                }
                // A missing or rejected value is stored as null.
                configuration._values[entry.Key] = text;
            }

            string landscape = ConfigurationManager.AppSettings["LandscapeFile"];
            if (landscape.IsSet())
            {
                // A relative path is taken from the program folder; Path.Combine returns an
                // absolute one unchanged.
                landscape = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, landscape);
                if (File.Exists(landscape))
                {
                    configuration.LandscapeFile = landscape;
                }
                else
                {
                    problems.Add(string.Format("The landscape file '{0}' is missing; no connections are known.", landscape));
                }
            }

            // Instance is replaced only after all checks, so readers see either the earlier object
            // or the complete new one.
            Instance = configuration;
            if (problems.Count > 0)
            {
                messageBox.ShowMessage(string.Join(Environment.NewLine, problems));
            }
            // All work runs synchronously; the returned task is already completed.
            return System.Threading.Tasks.Task.FromResult(0);
        }

        /// <summary>
        /// The enum value of that setting, else default(T).
        /// </summary>
        public T GetChromiumSettingsValue<T>(CfgEnums entry) where T : struct
        {
            T value;
            string text;
            // A stored null fails TryParse and so also yields default(T).
            return (_values.TryGetValue(entry, out text) && Enum.TryParse(text, out value)) ? value : default(T);
        }
    }
}
