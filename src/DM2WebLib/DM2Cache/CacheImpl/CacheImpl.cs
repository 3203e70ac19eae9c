/*
 * Stores a value in the process-wide MemoryCache under a key prefixed with its entity, with a
 * sliding expiry and a callback when it leaves the cache.
 */
using System;
using System.Runtime.Caching;
using DM2WebLib.DM2Cache.CvCacheCallbackWrapper;

namespace DM2WebLib.DM2Cache.CacheImpl
{
    /// <summary>
    /// In-memory cache whose entries expire after the CacheExpiryInSec setting without use.
    /// </summary>
    public static class CacheImpl
    {
        public enum CacheEntity { SolrSearchResponse }

        public static void AddToCustomEntityWithExpiry(string key, object value, CacheEntity entity, Action<object, object, CvCacheRemovedReason> onRemoved)
        {
            var policy = new CacheItemPolicy
            {
                SlidingExpiration = TimeSpan.FromSeconds(dmConf.Get("CacheExpiryInSec", 300)),
                RemovedCallback = args => onRemoved(args.CacheItem.Key, args.CacheItem.Value, (CvCacheRemovedReason)args.RemovedReason)
            };
            // Set replaces an entry with the same key, and the replaced entry's callback fires.
            MemoryCache.Default.Set($"{entity}_{key}", value, policy);
        }
    }
}
