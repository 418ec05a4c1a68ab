using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Perceptron.Helpers;

/// <summary>
/// Thread-safe bounded cache with LRU eviction.
/// Prevents unbounded memory growth in long-running applications.
/// </summary>
/// <typeparam name="TKey">Cache key type</typeparam>
/// <typeparam name="TValue">Cache value type</typeparam>
public class BoundedCache<TKey, TValue> where TKey : notnull
{
    private readonly int _maxSize;
    private readonly double _evictionRatio;
    private readonly ConcurrentDictionary<TKey, CacheEntry> _cache = new();
    private readonly object _evictionLock = new();
    private readonly Action<int, int>? _onEviction; // Called with (evictedCount, remainingCount)
    private readonly string _name;

    /// <summary>
    /// LastAccessed is mutable so a read can mark the entry as recently used without replacing it
    /// in the dictionary.
    /// </summary>
    private class CacheEntry
    {
        public TValue Value { get; }
        public DateTime LastAccessed { get; set; }

        public CacheEntry(TValue value)
        {
            Value = value;
            LastAccessed = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// Create a bounded cache.
    /// </summary>
    /// <param name="maxSize">Maximum number of entries before eviction triggers (default: 500)</param>
    /// <param name="evictionRatio">Ratio of entries to evict when max reached (0.0-1.0, default: 0.25)</param>
    /// <param name="name">Cache name for debugging/logging</param>
    /// <param name="onEviction">Optional callback when eviction occurs (evictedCount, remainingCount)</param>
    public BoundedCache(int maxSize = 500, double evictionRatio = 0.25, string? name = null, Action<int, int>? onEviction = null)
    {
        _maxSize = maxSize;
        _evictionRatio = evictionRatio;
        _name = name ?? "BoundedCache";
        _onEviction = onEviction;
    }

    /// <summary>
    /// Current count of cached items.
    /// </summary>
    public int Count => _cache.Count;

    /// <summary>
    /// Try to get a cached value.
    /// </summary>
    public bool TryGetValue(TKey key, out TValue? value)
    {
        // A hit refreshes LastAccessed, which delays the entry's eviction.
        if (_cache.TryGetValue(key, out var entry))
        {
            entry.LastAccessed = DateTime.UtcNow;
            value = entry.Value;
            return true;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Set a value in the cache, evicting oldest entries if at capacity.
    /// </summary>
    public void Set(TKey key, TValue value)
    {
        // Replacing an existing key also triggers eviction when the cache is full, even though the
        // count will not grow.
        if (_cache.Count >= _maxSize)
        {
            EvictOldest();
        }

        var entry = new CacheEntry(value);
        // The new entry replaces any existing one, so its value and LastAccessed are both reset.
        _cache.AddOrUpdate(key, entry, (_, _) => entry);
    }

    /// <summary>
    /// Try to add a value only if key doesn't exist.
    /// </summary>
    public TValue GetOrAdd(TKey key, Func<TKey, TValue> valueFactory)
    {
        if (_cache.TryGetValue(key, out var existing))
        {
            existing.LastAccessed = DateTime.UtcNow;
            return existing.Value;
        }

        if (_cache.Count >= _maxSize)
        {
            EvictOldest();
        }

        // The factory runs outside any lock. Two callers can both build a value for the same key,
        // and only the one stored first is kept and returned.
        var newEntry = new CacheEntry(valueFactory(key));
        var entry = _cache.GetOrAdd(key, newEntry);
        // The timestamp is refreshed on whichever entry won, whether it was this caller's or
        // another thread's.
        entry.LastAccessed = DateTime.UtcNow;
        return entry.Value;
    }

    /// <summary>
    /// Remove a specific key from the cache.
    /// </summary>
    public bool Remove(TKey key)
    {
        return _cache.TryRemove(key, out _);
    }

    /// <summary>
    /// Clear all cached entries.
    /// </summary>
    public void Clear()
    {
        _cache.Clear();
    }

    /// <summary>
    /// Check if a key exists in the cache.
    /// </summary>
    public bool ContainsKey(TKey key)
    {
        return _cache.ContainsKey(key);
    }

    /// <summary>
    /// Evict oldest entries when cache is at capacity.
    /// Thread-safe via lock to prevent race conditions.
    /// </summary>
    private void EvictOldest()
    {
        lock (_evictionLock)
        {
            // Check again inside the lock, so callers queued behind a finished eviction do not
            // evict a second batch.
            if (_cache.Count < _maxSize)
                return; // Another thread already evicted

            // Calculate how many to evict (at least 1)
            int evictCount = (int)(_maxSize * _evictionRatio);
            // Example: 500 × 0.25 removes 125 entries. A ratio that rounds down to 0 still removes
            // one entry, so the insert gets room.
            if (evictCount < 1) evictCount = 1;

            // Find oldest entries by LastAccessed timestamp
            var keysToRemove = _cache
                .OrderBy(kvp => kvp.Value.LastAccessed)
                .Take(evictCount)
                .Select(kvp => kvp.Key)
                .ToList();

            // TryRemove ignores keys that a concurrent Remove or Clear already deleted.
            foreach (var key in keysToRemove)
            {
                _cache.TryRemove(key, out _);
            }

            // Notify via callback
            _onEviction?.Invoke(keysToRemove.Count, _cache.Count);
        }
    }
}
