// Stand-in of nopCommerce's cache: an in-memory static cache keyed by CacheKey.
using System.Collections.Concurrent;

namespace Nop.Core.Caching;

public class CacheKey
{
    public CacheKey(string key, params string[] prefixes)
    {
        Key = key;
        Prefixes = prefixes?.Where(p => !string.IsNullOrEmpty(p)).ToList() ?? new List<string>();
    }

    public string Key { get; protected set; }

    public List<string> Prefixes { get; protected set; }

    /// <summary>Cache time in minutes.</summary>
    public int CacheTime { get; set; } = 60;

    public virtual CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
    {
        var cacheKey = new CacheKey(Key, Prefixes.ToArray()) { CacheTime = CacheTime };
        if (keyObjects.Length > 0)
            cacheKey.Key = string.Format(cacheKey.Key, keyObjects.Select(createCacheKeyParameters).ToArray());
        return cacheKey;
    }
}

public interface IStaticCacheManager
{
    Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);

    Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);

    /// <summary>The cached value, or the default value when nothing is cached under the key.</summary>
    Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);

    Task SetAsync<T>(CacheKey key, T data);

    Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

    Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);

    Task ClearAsync();

    CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
}

public class MemoryStaticCacheManager : IStaticCacheManager
{
    private static readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _items = new();

    /// <summary>
    /// In this stub only a BaseEntity parameter becomes its Id, and the key keeps its own
    /// CacheTime. nopCommerce's key service turns more parameter kinds into key text: null becomes
    /// a fixed text, id and entity lists become hashes, and decimals become invariant-culture text.
    /// It also resets CacheTime to the configured default.
    /// </summary>
    public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
        cacheKey.Create(p => p is BaseEntity e ? e.Id : p, cacheKeyParameters);

    public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
    {
        if (key.CacheTime > 0 && _items.TryGetValue(key.Key, out var item) && item.ExpiresUtc > DateTime.UtcNow)
            return (T)item.Value;
        var value = await acquire();
        if (key.CacheTime > 0 && value != null)
            _items[key.Key] = (value, DateTime.UtcNow.AddMinutes(key.CacheTime));
        return value;
    }

    public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

    public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default) =>
        Task.FromResult(_items.TryGetValue(key.Key, out var item) && item.ExpiresUtc > DateTime.UtcNow ? (T)item.Value : defaultValue);

    public Task SetAsync<T>(CacheKey key, T data)
    {
        if (key.CacheTime > 0 && data != null)
            _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
        return Task.CompletedTask;
    }

    public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
    {
        _items.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
    {
        if (prefixParameters.Length > 0)
            prefix = string.Format(prefix, prefixParameters);
        foreach (var key in _items.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            _items.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    public Task ClearAsync()
    {
        _items.Clear();
        return Task.CompletedTask;
    }
}
