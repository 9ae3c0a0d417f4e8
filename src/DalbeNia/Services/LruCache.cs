using BooruNav.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DalbeNia.Services
{
    /// <summary>
    /// In-memory cache of downloaded image bytes, keyed by the image's absolute URI. When the total
    /// passes its budget, the least recently used entries are dropped first.
    /// </summary>
    internal static class LruCache
    {
        private const long MaxTotalBytes = 64L * 1024 * 1024;

        private static readonly LinkedList<(string Key, byte[] Bytes)> usage = new LinkedList<(string Key, byte[] Bytes)>();
        private static readonly Dictionary<string, LinkedListNode<(string Key, byte[] Bytes)>> entries = new Dictionary<string, LinkedListNode<(string Key, byte[] Bytes)>>();
        private static long totalBytes;

        /// <summary>
        /// Copies the whole stream (from its start when it can seek) into the cache. Returns false
        /// for <see cref="CacheType.None"/> and for data larger than the whole budget.
        /// </summary>
        internal static async Task<bool> Store(CacheType cacheType, Stream data, Uri key)
        {
            if (cacheType == CacheType.None || data == null || key == null)
                return false;
            if (data.CanSeek)
                data.Seek(0, SeekOrigin.Begin);
            using var copy = new MemoryStream();
            await data.CopyToAsync(copy).ConfigureAwait(false);
            byte[] bytes = copy.ToArray();
            if (bytes.Length > MaxTotalBytes)
                return false;

            lock (entries)
            {
                Remove(key.AbsoluteUri);
                entries[key.AbsoluteUri] = usage.AddFirst((key.AbsoluteUri, bytes));
                totalBytes += bytes.Length;
                while (totalBytes > MaxTotalBytes)
                    Remove(usage.Last.Value.Key);
            }
            return true;
        }

        internal static bool TryLookup(Uri key, out byte[] bytes)
        {
            bytes = Lookup(key);
            return bytes != null;
        }

        /// <summary>
        /// Returns the cached bytes, or null, and marks the entry as recently used.
        /// </summary>
        internal static byte[] Lookup(Uri key)
        {
            if (key == null)
                return null;
            lock (entries)
            {
                if (!entries.TryGetValue(key.AbsoluteUri, out var node))
                    return null;
                usage.Remove(node);
                usage.AddFirst(node);
                return node.Value.Bytes;
            }
        }

        internal static bool TryRemove(string key)
        {
            lock (entries)
                return key != null && Remove(key);
        }

        private static bool Remove(string key)
        {
            if (!entries.Remove(key, out var node))
                return false;
            usage.Remove(node);
            totalBytes -= node.Value.Bytes.Length;
            return true;
        }
    }
}
