using System.Collections.Generic;

namespace com.sap.nw.nwbc.util.cookiestore
{
    /// <summary>
    /// The cookie stores by id. Pipe reader threads call it concurrently, so every access locks.
    /// </summary>
    public class CookieStoreCollection
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, CookieStore> _cookieStores = new Dictionary<string, CookieStore>();

        /// <summary>
        /// A store whose id is already known is not added: the known store stays.
        /// </summary>
        public void AddCookieStore(CookieStore cookieStore)
        {
            lock (_lock)
            {
                if (!_cookieStores.ContainsKey(cookieStore.Id))
                {
                    _cookieStores.Add(cookieStore.Id, cookieStore);
                }
            }
        }

        /// <summary>
        /// Null when the id is unknown.
        /// </summary>
        public ICookieStore GetCookieStore(string id)
        {
            return Find(id);
        }

        /// <summary>
        /// Null when the id is unknown.
        /// </summary>
        public ICookieStoreInternal GetCookieStoreInternal(string id)
        {
            return Find(id);
        }

        public void Remove(string id)
        {
            lock (_lock)
            {
                _cookieStores.Remove(id);
            }
        }

        /// <summary>
        /// False when oldId is unknown or newId is taken.
        /// </summary>
        public bool ChangeId(string oldId, string newId)
        {
            lock (_lock)
            {
                CookieStore cookieStore;
                if (!_cookieStores.TryGetValue(oldId, out cookieStore) || _cookieStores.ContainsKey(newId))
                {
                    return false;
                }
                _cookieStores.Remove(oldId);
                cookieStore.Id = newId;
                _cookieStores.Add(newId, cookieStore);
                return true;
            }
        }

        private CookieStore Find(string id)
        {
            lock (_lock)
            {
                CookieStore cookieStore;
                return _cookieStores.TryGetValue(id, out cookieStore) ? cookieStore : null;
            }
        }
    }
} // namespace com.sap.nw.nwbc.util.cookiestore
