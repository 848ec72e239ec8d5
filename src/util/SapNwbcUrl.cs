using System;

namespace com.sap.nw.nwbc.util
{
    /// <summary>
    /// The parts of a Business Client URL the agent looks at. Every part is "" when the URL is no
    /// absolute URI or lacks that part.
    /// </summary>
    public class SapNwbcUrl
    {
        /// <summary>
        /// Scheme, authority and path, without query and fragment.
        /// </summary>
        public string LoginUrl { get; private set; } = "";
        public string AbapClient { get; private set; } = "";
        public string User { get; private set; } = "";
        public string Language { get; private set; } = "";
        /// <summary>
        /// The text of the connectionType query parameter.
        /// </summary>
        public string ConnectionType { get; private set; } = "";

        public SapNwbcUrl(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return;
            }
            LoginUrl = uri.GetLeftPart(UriPartial.Path);
            // Parameter names compare case-insensitively; a repeated parameter's last value counts.
            foreach (string parameter in uri.Query.TrimStart('?').Split('&'))
            {
                string[] parts = parameter.Split(new[] { '=' }, 2);
                string value = (parts.Length > 1) ? Unescape(parts[1]) : "";
                switch (Unescape(parts[0]).ToLowerInvariant())
                {
                    case "sap-client":
                        AbapClient = value;
                        break;
                    case "sap-user":
                        User = value;
                        break;
                    case "sap-language":
                        Language = value;
                        break;
                    case "connectiontype":
                        ConnectionType = value;
                        break;
                }
            }
        }

        private static string Unescape(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
} // namespace com.sap.nw.nwbc.util
