/*
 * Reads values from the injected distributed cache. It looks them up by the key's ToString() form
 * and deserializes the stored JSON string into the caller's type with Newtonsoft.Json.
 */
using Microsoft.Extensions.Caching.Distributed;
using Newtonsoft.Json;
using LorlaNor.Core.Infrastructure;

namespace LorlaNor.Services.Misc;

public class AdminRedisCacheService : IAdminRedisCacheService
{
    private readonly IDistributedCache _cache;

    public AdminRedisCacheService(IDistributedCache cache)
    {
        _cache = cache;
    }

    public bool TryGetValue<T>(object key, out T value)
    {
        var cached = _cache.GetString(key.ToString());
        if (cached == null)
        {
            value = default;
            return false;
        }

        // If the stored string fails to deserialize to T, this method reports a miss with
        // default(T) instead of throwing.
        try
        {
            value = JsonConvert.DeserializeObject<T>(cached);
            return true;
        }
        catch
        {
            value = default;
            return false;
        }
    }

    public T Get<T>(object key)
    {
        var cached = _cache.GetString(key.ToString());
        // A missing key gives default(T), but a deserialization error here is not caught and
        // reaches the caller.
        return cached == null ? default : JsonConvert.DeserializeObject<T>(cached);
    }
}
