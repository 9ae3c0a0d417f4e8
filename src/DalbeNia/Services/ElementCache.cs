/*
 * Caches shared objects per type: ElementCache<T> holds a lock-guarded dictionary keyed by any
 * object plus one keyless slot, and ElementCache returns the cached T or stores a new one on a
 * miss. Static fields of a generic class exist once per closed type, so each T has its own store.
 */
using System.Collections.Generic;

namespace DalbeNia.Services
{
    public static class ElementCache<T> where T : class
    {
        /// <summary>
        /// a singleton to save large bulks of items, which are frequently needed (-> Booru tag input suggestions, states, etc.)
        /// </summary>
        private static readonly Dictionary<object, T> sharedElementCache = new Dictionary<object, T>();

        public static T GetSharedElement(object key)
        {
            lock (sharedElementCache)
            {
                // A stored null looks the same as a missing key; both return null.
                return sharedElementCache.ContainsKey(key) ? sharedElementCache[key] : null;
            }
        }

        public static T StoreSharedElement(object key, T element)
        {
            lock (sharedElementCache)
            {
                // Overwrites any entry for the key and returns the element just stored.
                return sharedElementCache[key] = element;
            }
        }

        // for keyless caching/storings
        private static T sharedElementCacheSingleton = null;

        /// <summary>
        /// The keyless slot is read and written without the lock used by the keyed dictionary.
        /// </summary>
        public static T GetSharedElement()
        {
            return sharedElementCacheSingleton;
        }

        public static T StoreSharedElement(T element)
        {
            return sharedElementCacheSingleton = element;
        }
    }

    public static class ElementCache
    {
        public static T GetSharedOrStoreNewElement<T>(object key) where T : class, new()
        {
            T element = ElementCache<T>.GetSharedElement(key);

            if (element == null)
            {
                element = ElementCache<T>.StoreSharedElement(key, new T());
            }

            return element;
        }

        public static T GetSharedOrStoreNewElement<T>() where T : class, new()
        {
            T element = ElementCache<T>.GetSharedElement();

            if (element == null)
            {
                element = ElementCache<T>.StoreSharedElement(new T());
            }

            return element;
        }
    }
}
