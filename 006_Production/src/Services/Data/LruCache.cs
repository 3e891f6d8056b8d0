using System;
using System.Collections.Generic;

namespace Production.Services.Data;

/// <summary>
/// A small, bounded, thread-safe map with least-recently-used eviction.
/// </summary>
/// <remarks>
/// <para>
/// <b>A cache miss must be free of observable effect.</b> <c>TryGet</c> on a key
/// that was never stored changes nothing: no entry, no eviction, no refresh of
/// recency.
/// </para>
/// </remarks>
/// <typeparam name="TKey">The key. Carries whatever a stored value was answered for.</typeparam>
/// <typeparam name="TValue">What a hit returns.</typeparam>
public sealed class LruCache<TKey, TValue>
    where TKey : notnull
{
    private readonly int _capacity;
    /// <summary>
    /// Each key maps to its node in _order. Recency can then move in constant time, with no list
    /// search.
    /// </summary>
    private readonly Dictionary<TKey, LinkedListNode<CacheEntry>> _map;
    // The head is most recently used; the tail is the next to go. Every key in
    // _map has exactly one node here.
    private readonly LinkedList<CacheEntry> _order = new();
    private readonly object _gate = new();

    public LruCache(int capacity, IEqualityComparer<TKey>? comparer = null)
    {
        if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity), "capacity must be positive");
        _capacity = capacity;
        _map = new Dictionary<TKey, LinkedListNode<CacheEntry>>(comparer ?? EqualityComparer<TKey>.Default);
    }

    /// <summary>The bound. Fixed at construction.</summary>
    public int Capacity => _capacity;

    /// <summary>How many entries are held right now (diagnostics and tests).</summary>
    public int Count { get { lock (_gate) return _map.Count; } }

    /// <summary>
    /// Reads a value. A hit refreshes its recency and returns true; a miss returns
    /// <c>false</c> with <paramref name="value"/> set to <c>default</c> and leaves
    /// the cache untouched.
    /// </summary>
    public bool TryGet(TKey key, out TValue? value)
    {
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var node))
            {
                // A hit moves the node to the head. A read counts as a use and protects this key
                // from the next eviction.
                _order.Remove(node);
                _order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
            value = default;
            return false;
        }
    }

    /// <summary>
    /// Stores a value under a key, replacing any existing value, then evicts from
    /// the least-recently-used end until the bound holds.
    /// </summary>
    public void Set(TKey key, TValue value)
    {
        lock (_gate)
        {
            // The old node is unlinked before a new one is linked. Otherwise the list would keep a
            // stale duplicate and a later tail eviction would remove the live key from _map.
            if (_map.TryGetValue(key, out var existing)) _order.Remove(existing);
            var node = new LinkedListNode<CacheEntry>(new CacheEntry { Key = key, Value = value });
            _order.AddFirst(node);
            _map[key] = node;
            // Only one entry is added per Set, so this loop removes at most one tail entry.
            // Replacing an existing key never evicts anything.
            while (_map.Count > _capacity)
            {
                var tail = _order.Last;
                if (tail is null) break; // unreachable: a non-empty map always has an order node
                _order.RemoveLast();
                _map.Remove(tail.Value.Key);
            }
        }
    }

    /// <summary>Drops every entry.</summary>
    public void Clear()
    {
        lock (_gate) { _map.Clear(); _order.Clear(); }
    }

    /// <summary>
    /// Each node stores its key so the tail eviction can remove the matching _map entry.
    /// </summary>
    private struct CacheEntry
    {
        public TKey Key;
        public TValue? Value;
    }
}
