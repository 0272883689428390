/*
 * Keeps objects in a thread-safe dictionary keyed by the pair of key and entity, so one key may
 * hold one object per entity. Add replaces any earlier object, and Get returns null when nothing
 * is stored.
 */
using System.Collections.Concurrent;

namespace DM2WebLib.DM2Cache
{
    /// <summary>
    /// Process local cache of objects by key and entity
    /// </summary>
    public static class CacheImpl
    {
        public enum CacheEntity
        {
            SolrReqQBuilderLocal
        }

        static readonly ConcurrentDictionary<(string, CacheEntity), object> cache = new ConcurrentDictionary<(string, CacheEntity), object>();

        public static void Add(string key, CacheEntity entity, object value)
        {
            cache[(key, entity)] = value;
        }

        public static object Get(string key, CacheEntity entity)
        {
            object value;
            return cache.TryGetValue((key, entity), out value) ? value : null;
        }
    }
}
