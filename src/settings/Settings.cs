using System;
using System.Configuration;

namespace com.sap.nw.nwbc.settings
{
    public class Settings
    {
        public static readonly Settings INSTANCE = new Settings();

        /// <summary>
        /// The appSetting of that name as a member of T, else the default.
        /// </summary>
        public T FetchEnum<T>(string name, T defaultValue) where T : struct
        {
            T value;
            string text = ConfigurationManager.AppSettings[name];
            return (Enum.TryParse(text, out value) && Enum.IsDefined(typeof(T), value)) ? value : defaultValue;
        }
    }
}
