using System;
using System.Collections.Generic;

namespace SynthesisCockpit.Services.Avatars
{
    /// <summary>
    /// Minimal bounded, thread-safe LRU: a hash map into a recency list, so the cache never grows past
    /// its capacity. Sits next to its consumer, AvatarPhotoLoader.
    /// </summary>
    /// <remarks>
    /// No key here carries a bearer token, so no value can outlive the credential it was derived from.
    /// Revisit (add a TTL / revoke-on-invalidate) before caching any value that is itself a
    /// token-gated response.
    /// </remarks>
    public sealed class LruCache<TKey, TValue>
    {
        private struct CacheEntry { public TKey Key; public TValue Value; }

        private readonly int _capacity;
        private readonly object _gate = new object();
        private readonly Dictionary<TKey, LinkedListNode<CacheEntry>> _map;
        private readonly LinkedList<CacheEntry> _order = new LinkedList<CacheEntry>(); // front = most recent

        public LruCache(int capacity, IEqualityComparer<TKey> comparer = null)
        {
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity), "capacity must be positive");
            _capacity = capacity;
            _map = new Dictionary<TKey, LinkedListNode<CacheEntry>>(comparer ?? EqualityComparer<TKey>.Default);
        }

        public int Capacity { get { return _capacity; } }

        /// <summary>Current entry count — exposed so callers can assert the bound actually holds.</summary>
        public int Count { get { lock (_gate) return _map.Count; } }

        /// <summary>Returns the stored value and marks the key most-recently-used; false when absent
        /// (the caller recomputes — a miss is never an error).</summary>
        public bool TryGet(TKey key, out TValue value)
        {
            lock (_gate)
            {
                // A hit moves the node to the front, making reads count as use for eviction order.
                if (_map.TryGetValue(key, out var node))
                {
                    _order.Remove(node);
                    _order.AddFirst(node);
                    value = node.Value.Value;
                    return true;
                }
                value = default(TValue);
                return false;
            }
        }

        /// <summary>Inserts or refreshes <paramref name="value"/> under <paramref name="key"/>, evicting
        /// the least-recently-used entry whenever the bound is exceeded. Never throws on a full cache.</summary>
        public void Set(TKey key, TValue value)
        {
            lock (_gate)
            {
                // Replacing a key removes the old node first, so a key is never in the recency
                // list twice.
                if (_map.TryGetValue(key, out var existing)) _order.Remove(existing);
                var node = new LinkedListNode<CacheEntry>(new CacheEntry { Key = key, Value = value });
                _order.AddFirst(node);
                _map[key] = node;
                // With capacity 128, the 129th distinct key evicts exactly the least recently used
                // one.
                while (_map.Count > _capacity)
                {
                    var eldest = _order.Last;
                    if (eldest == null) break;
                    _order.RemoveLast();
                    _map.Remove(eldest.Value.Key);
                }
            }
        }

        /// <summary>Drops every entry.</summary>
        public void Clear()
        {
            lock (_gate) { _map.Clear(); _order.Clear(); }
        }
    }
}
