/*
 * Stores any value in a distributed cache as a JSON string under the text of its key, and reads it
 * back by deserializing that string. A miss yields false or a default value. The Set overloads
 * differ only in their expiry options. GetOrCreate and its async form call the factory on a miss
 * and store the result with no expiry.
 */
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

using LorlaNor.Core.Infrastructure;

namespace LorlaNor.Services.Misc
{
    public class RedisCacheService : IRedisCacheService
    {
        private readonly IDistributedCache _cache;

        public RedisCacheService(IDistributedCache cache)
        {
            _cache = cache;
        }

        public bool TryGetValue<T>(object key, out T value)
        {
            // The cache key is key.ToString(), so two keys with the same text share one entry.
            var jsonData = _cache.GetString(key.ToString());
            if (jsonData == null)
            {
                value = default!;
                return false;
            }
            try
            {
                value = JsonConvert.DeserializeObject<T>(jsonData)!;
                return true;
            }
            catch
            {
                // A stored string that can't be deserialized as T counts as a miss rather than an
                // error.
                value = default!;
                return false;
            }
        }

        public T Get<T>(object key)
        {
            var jsonData = _cache.GetString(key.ToString());
            // Unlike TryGetValue, a deserialization failure throws here. A miss returns
            // default(T), such as 0 for int, which can't be told apart from a stored 0.
            return jsonData != null ? JsonConvert.DeserializeObject<T>(jsonData)! : default!;
        }

        public void Set<T>(object key, T value)
        {
            var jsonData = JsonConvert.SerializeObject(value);
            // With no entry options, the entry lasts until it is removed or the cache evicts it.
            _cache.SetString(key.ToString(), jsonData);
        }

        public void Set<T>(object key, T value, TimeSpan absoluteExpirationRelativeToNow)
        {
            var jsonData = JsonConvert.SerializeObject(value);
            _cache.SetString(key.ToString(), jsonData, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = absoluteExpirationRelativeToNow
            });
        }

        public void Set<T>(object key, T value, DateTimeOffset absoluteExpiration)
        {
            var jsonData = JsonConvert.SerializeObject(value);
            _cache.SetString(key.ToString(), jsonData, new DistributedCacheEntryOptions
            {
                AbsoluteExpiration = absoluteExpiration
            });
        }

        public void Remove(object key)
        {
            _cache.Remove(key.ToString());
        }

        public T GetOrCreate<T>(object key, Func<object, T> factory)
        {
            if (!TryGetValue(key, out T value))
            {
                value = factory(key);
                // The lookup and the store are separate calls, so concurrent callers can each run
                // the factory.
                Set(key, value);
            }
            return value;
        }

        public async Task<T> GetOrCreateAsync<T>(object key, Func<object, Task<T>> factory)
        {
            // Only this read is awaited, and the Set at the end writes synchronously. A malformed
            // stored string throws here instead of re-running the factory.
            var jsonData = await _cache.GetStringAsync(key.ToString());
            if (jsonData != null)
            {
                return JsonConvert.DeserializeObject<T>(jsonData)!;
            }
            var value = await factory(key);
            Set(key, value);
            return value;
        }
    }
}
