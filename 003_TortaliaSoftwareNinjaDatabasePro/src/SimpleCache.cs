using System;
using System.Collections.Generic;
using System.Linq;

namespace TortaliaSoftware.NinjaDatabasePro
{
    /// <summary>
    /// Keeps serialized records in memory, up to MaxCacheSize bytes
    /// </summary>
    internal class SimpleCache
    {
        private readonly Dictionary<string, SimpleCacheItem> _items = new Dictionary<string, SimpleCacheItem>();

        /// <summary>
        /// Bytes held by the cached items
        /// </summary>
        private long _size;

        /// <summary>
        /// When the cache was last cleared
        /// </summary>
        private DateTime _cleared = DateTime.Now;

        public SimpleCache()
        {
            CacheExpirationTime = TimeSpan.FromMinutes(1);
        }

        /// <summary>
        /// Maximum bytes held; 0 caches nothing
        /// </summary>
        public long MaxCacheSize { get; set; }

        /// <summary>
        /// The whole cache is cleared once this time has passed since it was last cleared
        /// </summary>
        public TimeSpan CacheExpirationTime { get; set; }

        public void ClearCache()
        {
            _items.Clear();
            _size = 0;
            _cleared = DateTime.Now;
        }

        /// <summary>
        /// The bytes stored under the key, or null
        /// </summary>
        public byte[] Load(string key)
        {
            ClearIfExpired();

            SimpleCacheItem item;
            if (!_items.TryGetValue(key, out item))
            {
                return null;
            }

            item.LastUsed = DateTime.Now;
            return item.Bytes;
        }

        public void Save(string key, SimpleCacheItem item)
        {
            ClearIfExpired();
            Remove(key);

            if (item.Bytes == null || item.Size > MaxCacheSize)
            {
                return;
            }

            // The least recently used items make room for the new one.
            while (_size + item.Size > MaxCacheSize)
            {
                Remove(_items.OrderBy(pair => pair.Value.LastUsed).First().Key);
            }

            _items.Add(key, item);
            _size += item.Size;
        }

        public void Remove(string key)
        {
            SimpleCacheItem item;
            if (_items.TryGetValue(key, out item))
            {
                _items.Remove(key);
                _size -= item.Size;
            }
        }

        private void ClearIfExpired()
        {
            if (DateTime.Now - _cleared > CacheExpirationTime)
            {
                ClearCache();
            }
        }
    }
}
