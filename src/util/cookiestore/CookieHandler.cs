using System;
using System.Globalization;
using System.Linq;
using System.Net;

namespace com.sap.nw.nwbc.util.cookiestore
{
    public static class CookieHandler
    {
        /// <summary>
        /// The cookie of one Set-Cookie header received from uri (the "set-cookie:" prefix is
        /// optional); null when the header has no name=value or .NET does not accept the name.
        /// Attribute names compare case-insensitively; an attribute value .NET does not accept is
        /// ignored; Max-Age wins over Expires. Domain and Path not given default as in SetDefaults.
        /// </summary>
        public static Cookie ParseCookie(Uri uri, string setCookieHeader)
        {
            if (setCookieHeader == null)
            {
                return null;
            }
            string header = setCookieHeader.Trim();
            if (header.StartsWith("set-cookie:", StringComparison.OrdinalIgnoreCase))
            {
                header = header.Substring("set-cookie:".Length);
            }
            string[] parts = header.Split(';');
            int separator = parts[0].IndexOf('=');
            string name = (separator > 0) ? parts[0].Substring(0, separator).Trim() : "";
            if (name.Length == 0)
            {
                return null;
            }
            Cookie cookie;
            try
            {
                cookie = new Cookie(name, parts[0].Substring(separator + 1).Trim());
            }
            catch (CookieException)
            {
                return null;
            }

            bool hasMaxAge = false;
            foreach (string part in parts.Skip(1))
            {
                separator = part.IndexOf('=');
                string attribute = ((separator < 0) ? part : part.Substring(0, separator)).Trim().ToLowerInvariant();
                string value = (separator < 0) ? "" : part.Substring(separator + 1).Trim().Trim('"');
                int number;
                try
                {
                    switch (attribute)
                    {
                        case "path":
                            // RFC 6265: a path that does not start with "/" gives the default path.
                            if (value.StartsWith("/"))
                            {
                                cookie.Path = value;
                            }
                            break;
                        case "domain":
                            cookie.Domain = value;
                            break;
                        case "secure":
                            cookie.Secure = true;
                            break;
                        case "httponly":
                            cookie.HttpOnly = true;
                            break;
                        case "max-age":
                            if (int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out number))
                            {
                                cookie.Expires = DateTime.Now.AddSeconds(number);
                                hasMaxAge = true;
                            }
                            break;
                        case "expires":
                            DateTime expires;
                            if (!hasMaxAge && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out expires))
                            {
                                cookie.Expires = expires;
                            }
                            break;
                        case "port":
                            // .NET wants the port list quoted; an empty list means the port of uri.
                            cookie.Port = (value.Length > 0) ? "\"" + value + "\"" : "";
                            break;
                        case "comment":
                            cookie.Comment = value;
                            break;
                        case "commenturl":
                            Uri commentUri;
                            if (Uri.TryCreate(value, UriKind.Absolute, out commentUri))
                            {
                                cookie.CommentUri = commentUri;
                            }
                            break;
                        case "discard":
                            cookie.Discard = true;
                            break;
                        case "version":
                            if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out number))
                            {
                                cookie.Version = number;
                            }
                            break;
                    }
                }
                catch (CookieException)
                {
                    // The attribute is ignored.
                }
            }
            SetDefaults(uri, cookie);
            return cookie;
        }

        /// <summary>
        /// Sets Domain to the host of uri and Path to RFC 6265's default-path of uri (its path up to,
        /// not including, the last "/"; "/" when that leaves nothing) where they are not set.
        /// </summary>
        internal static void SetDefaults(Uri uri, Cookie cookie)
        {
            if (!cookie.Domain.IsSet())
            {
                cookie.Domain = uri.Host;
            }
            if (!cookie.Path.IsSet())
            {
                int last = uri.AbsolutePath.LastIndexOf('/');
                cookie.Path = (last > 0) ? uri.AbsolutePath.Substring(0, last) : "/";
            }
        }
    }
} // namespace com.sap.nw.nwbc.util.cookiestore
