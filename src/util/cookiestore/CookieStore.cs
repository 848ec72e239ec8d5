using System;
using System.Collections.Generic;
using System.Net;
using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util.cookiestore
{
    /// <summary>
    /// The cookies of one connection. A CookieContainer decides which cookies a URL receives
    /// (domain, path, secure, port, expiry); the store maps them back to the headers they came with.
    /// </summary>
    public class CookieStore : ICookieStore, ICookieStoreInternal
    {
        private class CookieData : ICookieData
        {
            public string CookieHeader { get; set; }
        }

        private readonly object _lock = new object();
        private readonly CookieContainer _container = new CookieContainer();
        /// <summary>
        /// Keyed like the container tells cookies apart: name, domain and path (see Key).
        /// </summary>
        private readonly Dictionary<string, CookieData> _cookieDatas = new Dictionary<string, CookieData>();

        public event EventHandler Changed;

        /// <summary>
        /// The store starts empty whether isNew or not: nothing is persisted to load.
        /// </summary>
        public CookieStore(string id, bool isNew)
        {
            Id = id;
        }

        public string Id { get; internal set; }

        /// <summary>
        /// Fills in the cookie's Domain and Path from url when they are not set (as ParseCookie does).
        /// A cookie the container rejects (e.g. a domain url does not belong to) is logged and
        /// dropped, and Changed is not raised.
        /// </summary>
        public void Add(Uri url, Cookie cookie, string setCookieHeader, bool notify)
        {
            CookieHandler.SetDefaults(url, cookie);
            lock (_lock)
            {
                try
                {
                    _container.Add(url, cookie);
                }
                catch (CookieException e)
                {
                    Log.Warn("Cookie ", cookie.Name, " from ", url, " is not stored: ", e.Message);
                    return;
                }
                _cookieDatas[Key(cookie)] = new CookieData
                {
                    CookieHeader = setCookieHeader.IsSet() ? setCookieHeader : cookie.Name + "=" + cookie.Value
                };
            }
            var changed = Changed;
            if (notify && changed != null)
            {
                changed(this, EventArgs.Empty);
            }
        }

        public ICookieStore GetCookieStore(string id)
        {
            return (id == Id) ? this : null;
        }

        public List<ICookieData> GetCookieDatasForUrl(Uri url)
        {
            var result = new List<ICookieData>();
            lock (_lock)
            {
                foreach (Cookie cookie in _container.GetCookies(url))
                {
                    CookieData cookieData;
                    if (_cookieDatas.TryGetValue(Key(cookie), out cookieData) && !result.Contains(cookieData))
                    {
                        result.Add(cookieData);
                    }
                }
            }
            return (result.Count > 0) ? result : null;
        }

        /// <summary>
        /// A leading dot of the domain does not count (RFC 6265), nor does its case.
        /// </summary>
        private static string Key(Cookie cookie)
        {
            return cookie.Name + ";" + cookie.Domain.TrimStart('.').ToLowerInvariant() + ";" + cookie.Path;
        }
    }
} // namespace com.sap.nw.nwbc.util.cookiestore
