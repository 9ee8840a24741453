// Stand-in of the host server's cache: hands on to Microsoft.Extensions.Caching.Memory, keeping values as objects.
using Microsoft.Extensions.Caching.Memory;
using System;

namespace GrapeCity.Forguncy.ServerApi
{
    public class CacheService : ICacheService
    {
        private readonly MemoryCache cache = new MemoryCache(new MemoryCacheOptions());

        public void Add(string key, object value, TimeSpan expiration)
        {
            cache.Set(key, value, expiration);
        }

        public T Get<T>(string key)
        {
            return cache.Get<T>(key);
        }

        public object Get(string key)
        {
            return cache.Get(key);
        }

        public void Remove(string key)
        {
            cache.Remove(key);
        }
    }
}
