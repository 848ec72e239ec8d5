using System;
using System.Collections.Generic;
using System.Net;

namespace com.sap.nw.nwbc.util.cookiestore
{
    public interface ICookieStore
    {
        /// <summary>
        /// Stores the cookie received from url, with the Set-Cookie header it came with ("" when
        /// none); raises the store's Changed event when notify is true.
        /// </summary>
        void Add(Uri url, Cookie cookie, string setCookieHeader, bool notify);
    }

    public interface ICookieStoreInternal
    {
        ICookieStore GetCookieStore(string id);

        /// <summary>
        /// The stored cookies that a request to url receives; null when there is none.
        /// </summary>
        List<ICookieData> GetCookieDatasForUrl(Uri url);
    }

    public interface ICookieData
    {
        /// <summary>
        /// The Set-Cookie header the cookie came with, or name=value when it came without one.
        /// </summary>
        string CookieHeader { get; }
    }
} // namespace com.sap.nw.nwbc.util.cookiestore
