using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Perceptron.Helpers;

/// <summary>
/// Thread-safe bounded cache with automatic TTL expiration and better eviction strategy.
///
/// Improvements over simple clear-on-limit:
/// - Lock-based eviction only (reads are lock-free via ConcurrentDictionary)
/// - Evicts oldest entries first when cache is full (by expiration time)
/// - Configurable max size and TTL
/// </summary>
public class BoundedTtlCache<TKey, TValue> where TKey : notnull
{
    /// <summary>
    /// Capacity is checked only in Set, so concurrent writers can briefly push Count past this
    /// value before eviction runs.
    /// </summary>
    private readonly int _maxSize;
    private readonly TimeSpan _ttl;
    /// <summary>
    /// Fraction of _maxSize removed per capacity eviction; 500 at 0.25 removes 125 oldest entries,
    /// and any ratio that rounds to zero still removes one.
    /// </summary>
    private readonly double _evictionRatio;
    /// <summary>
    /// Not invoked while holding no lock: it runs inside _evictionLock, so a slow callback delays
    /// every Set that needs eviction.
    /// </summary>
    private readonly Action<int, int, int>? _onEviction;
    private readonly string _name;
    private readonly ConcurrentDictionary<TKey, TtlCacheEntry> _cache = new();
    private readonly object _evictionLock = new();

    /// <param name="onEviction">
    /// Optional callback invoked after an eviction pass.
    /// Receives: (expiredEvicted, lruEvicted, currentCacheSize).
    /// Intended for logging without coupling the cache directly to a logger.
    /// </param>
    public BoundedTtlCache(
        int maxSize = 500,
        TimeSpan? ttl = null,
        double evictionRatio = 0.25,
        string? name = null,
        Action<int, int, int>? onEviction = null)
    {
        _maxSize = maxSize;
        // Every entry lives for the same TTL, so expiry order equals insertion or last-update
        // order.
        _ttl = ttl ?? TimeSpan.FromMinutes(10);
        _evictionRatio = evictionRatio;
        _name = name ?? nameof(BoundedTtlCache<TKey, TValue>);
        _onEviction = onEviction;
    }

    public int Count => _cache.Count;

    /// <summary>
    /// Try to retrieve a value from the cache.
    /// Returns false if key doesn't exist or has expired.
    /// </summary>
    public bool TryGetValue(TKey key, out TValue? value)
    {
        if (_cache.TryGetValue(key, out var entry))
        {
            // An entry whose expiry equals the current instant counts as expired, matching the
            // eviction pass that uses <=.
            if (entry.ExpiresAt > DateTime.UtcNow)
            {
                value = entry.Value;
                return true;
            }
            // Expired - remove
            _cache.TryRemove(key, out _);
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Add or update a value in the cache.
    /// Automatically evicts expired and oldest entries if cache is full.
    /// </summary>
    public void Set(TKey key, TValue value)
    {
        // Check if we need to evict before adding
        if (_cache.Count >= _maxSize)
        {
            // Eviction runs before the add, so a Set at exactly _maxSize first frees space, even
            // when it only overwrites an existing key.
            EvictExpiredAndOldest();
        }

        var entry = new TtlCacheEntry(value, DateTime.UtcNow.Add(_ttl));
        // The update delegate returns the new entry, so overwriting an existing key also resets
        // its expiry.
        _cache.AddOrUpdate(key, entry, (_, _) => entry);
    }

    /// <summary>
    /// Remove a cached entry for the given key.
    /// </summary>
    public bool Remove(TKey key)
    {
        return _cache.TryRemove(key, out _);
    }

    /// <summary>
    /// Remove all cached entries matching the given predicate on the key.
    /// </summary>
    public void RemoveWhere(Func<TKey, bool> predicate)
    {
        // The matching keys are copied to a list first so removal does not run while the key
        // snapshot is still being enumerated.
        foreach (var key in _cache.Keys.Where(predicate).ToList())
        {
            _cache.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Clear all cached entries.
    /// </summary>
    public void Clear() => _cache.Clear();

    /// <summary>
    /// Evict expired entries first, then remove oldest (by expiration) if still over capacity.
    /// Uses lock to prevent concurrent eviction attempts.
    /// </summary>
    private void EvictExpiredAndOldest()
    {
        lock (_evictionLock)
        {
            var now = DateTime.UtcNow;

            // First pass: remove expired entries
            var expiredKeys = _cache
                .Where(kvp => kvp.Value.ExpiresAt <= now)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in expiredKeys)
            {
                _cache.TryRemove(key, out _);
            }

            // Second pass: if still over capacity, remove oldest by expiration time (LRU approximation)
            var lruEvicted = 0;
            // Same >= test as Set, so the oldest entries are removed whenever expired ones alone
            // did not bring the count below the limit.
            if (_cache.Count >= _maxSize)
            {
                // Calculate how many to remove (configurable ratio above max size)
                var toRemove = Math.Max(1, (int)(_maxSize * _evictionRatio));

                // Oldest expiry means earliest written, since reads never extend an entry; this is
                // insertion order, not true least-recently-used.
                var oldestKeys = _cache
                    .OrderBy(kvp => kvp.Value.ExpiresAt)
                    .Take(toRemove)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var key in oldestKeys)
                {
                    _cache.TryRemove(key, out _);
                }

                lruEvicted = oldestKeys.Count;
            }

            // Notify via callback only if something was actually removed.
            if (expiredKeys.Count > 0 || lruEvicted > 0)
            {
                _onEviction?.Invoke(expiredKeys.Count, lruEvicted, _cache.Count);
            }
        }
    }

    private class TtlCacheEntry(TValue value, DateTime expiresAt)
    {
        public TValue Value { get; } = value;
        public DateTime ExpiresAt { get; } = expiresAt;
    }
}
