using System;
using System.Net;
using com.sap.nw.nwbc.util.cookiestore;
// ReSharper disable InconsistentNaming
namespace com.sap.nw.nwbc.desktopagent.cookies
{
    /// <summary>
    /// Class for parsing and caching cookies received from http requests.
    /// </summary>
    [Serializable]
    public sealed class GlobalCookieHandler
    {
        /// <summary>
        /// Event which is fired when the cookie store is changed.
        /// </summary>
        public event EventHandler CookieStoreChanged;

        /// <summary>
        /// The single shared handler, created on first access to Instance, so every caller shares
        /// one store collection and one CookieStoreChanged event.
        /// </summary>
        private static GlobalCookieHandler _instance;
        private readonly CookieStoreCollection _cookieStoreCollection;

        private GlobalCookieHandler()
        {
            _cookieStoreCollection = new CookieStoreCollection();
        }

        /// <summary>
        /// The Instance.
        /// </summary>
        public static GlobalCookieHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new GlobalCookieHandler();
                }
                return _instance;
            }
        }


        /// <summary>
        /// The collection of all CookieStore instances.
        /// </summary>
        public CookieStoreCollection CookieStoreCollection
        {
            get { return _cookieStoreCollection; }
        }


        /// <summary>
        /// Creates a new CookieStore.
        /// </summary>
        /// <param name="id">ID of the cookie store.</param>
        public void CreateCookieStore(string id)
        {
            // Creating an id that already exists does nothing. The existing store keeps its
            // cookies and its Changed subscription, so this method never subscribes a store twice.
            if (_cookieStoreCollection.GetCookieStore(id) == null)
            {
                CookieStore cookieStore = new CookieStore(id, isNew: true);
                // The handler is attached before the store joins the collection, so every change
                // the store raises reaches CookieStoreChanged listeners.
                cookieStore.Changed += OnCookieStoreChanged;
                _cookieStoreCollection.AddCookieStore(cookieStore);
            }
        }


        /// <summary>
        /// Removes a cookie store from the cookie store collection.
        /// </summary>
        /// <param name="id">ID of the cookie store to be removed.</param>
        public void RemoveCookieStore(string id)
        {
            // The collection's result is cast to ICookieStoreInternal and asked again for the same
            // id. The handler is detached from that returned store. An id without a store is ignored.
            ICookieStoreInternal parentCookieStore = (ICookieStoreInternal)_cookieStoreCollection.GetCookieStore(id);
            if (parentCookieStore == null)
            {
                return;
            }
            CookieStore cookieStore = (CookieStore) parentCookieStore.GetCookieStore(id);
            // Detaching before removal keeps a removed store from still raising this handler's
            // CookieStoreChanged.
            cookieStore.Changed -= OnCookieStoreChanged;

            _cookieStoreCollection.Remove(id);
        }


        /// <summary>
        /// Changes the id of a cookie store.
        /// </summary>
        /// <param name="oldId">The old id of the cookie store.</param>
        /// <param name="newId">The new id of the cookie store.</param>
        /// <returns><c>true</c> if the id of the cookie store was changed.</returns>
        public bool ChangeId(string oldId, string newId)
        {
            return _cookieStoreCollection.ChangeId(oldId, newId);
        }


        /// <summary>
        /// Adds a collection of cookies for an URL to a given cookie store.
        /// </summary>
        /// <param name="id">ID of the cookie store.</param>
        /// <param name="url">Url the colletion is associated with.</param>
        /// <param name="collection">Collection of cookies.</param>
        public void Add(string id, Uri url, CookieCollection collection)
        {
            // A null collection or an empty id is ignored without error. An id with no store is
            // also ignored, below.
            if ((collection == null) || String.IsNullOrEmpty(id))
            {
                return;
            }

            ICookieStore cookieStore = CookieStoreFromId(id);

            if (cookieStore == null)
            {
                return;
            }

            foreach (Cookie cookie in collection)
            {
                // Cookies are added one at a time, each tied to the given url.
                cookieStore.Add(url, cookie, "", true);
            }
        }


        private void OnCookieStoreChanged(object sender, EventArgs e)
        {
            // With no subscribers the change is dropped. The sender passed on is the store that
            // changed, not this handler.
            if (CookieStoreChanged != null)
            {
                CookieStoreChanged(sender, e);
            }
        }


        public delegate void SerializeCookieStore();


        private const string c_cookiePrefix = "set-cookie:";
        private const string c_cookiePath = "path";
        private const string c_cookieDomain = "domain";
        private const string c_cookieSecure = "secure";
        private const string c_cookieHttpOnly = "httponly";
        private const string c_cookieMaxAge = "max-age";
        private const string c_cookieExpires = "expires";
        private const string c_cookiePort = "port";
        private const string c_cookieComment = "comment";
        private const string c_cookieCommentUrl = "commenturl";
        private const string c_cookieDiscard = "discard";
        private const string c_cookieVersion = "version";

        /// <summary>
        /// Static and independent of any store; the parsed cookie still has to be added through
        /// Add.
        /// </summary>
        public static Cookie ParseCookie(Uri uri, string setCookieHeaderCmd)
        {
            return CookieHandler.ParseCookie(uri, setCookieHeaderCmd);
        }


        private ICookieStore CookieStoreFromId(string id)
        {
            return _cookieStoreCollection.GetCookieStore(id);
        }
    }
} // namespace com.sap.nw.nwbc.desktopagent.cookies
