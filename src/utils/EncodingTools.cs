using System;
using System.Globalization;
using System.Security;

namespace com.sap.nw.nwbc.desktopagent.utils
{
    /// <summary>
    /// Text for a pipe message's XML, in the form PipeResultMessage.GetParameterValue parses back.
    /// </summary>
    public static class EncodingTools
    {
        /// <summary>
        /// The text with &lt; &gt; &amp; " and ' escaped; null gives "".
        /// </summary>
        public static string EncodeForXml(string text)
        {
            return text == null ? "" : SecurityElement.Escape(text);
        }

        public static string EncodeForXml(bool value)
        {
            return value ? "true" : "false";
        }

        public static string EncodeForXml(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string EncodeForXml(IntPtr value)
        {
            return value.ToInt64().ToString(CultureInfo.InvariantCulture);
        }
    }
}
