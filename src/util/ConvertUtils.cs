using System;

namespace com.sap.nw.nwbc.util
{
    public static class ConvertUtils
    {
        /// <summary>
        /// An absolute Uri for the text, or null when the text is no absolute URI.
        /// </summary>
        public static Uri CreateUriAndDotEscape(string uriString)
        {
            Uri uri;
            return (uriString.IsSet() && Uri.TryCreate(uriString, UriKind.Absolute, out uri)) ? uri : null;
        }
    }
}
