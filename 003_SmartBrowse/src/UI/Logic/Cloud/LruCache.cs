using System.Collections.Generic;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Thread-safe LRU bounded both by entry count and by the summed size of its values (as told by
/// <c>sizeOf</c>): inserting evicts the least recently used entries until both bounds hold.
/// </summary>
public sealed class LruCache<TKey, TValue> where TKey : notnull
{
    private readonly struct Entry
    {
        public Entry(TKey key, TValue value, long size) { Key = key; Value = value; Size = size; }
        public TKey Key { get; }
        public TValue Value { get; }
        public long Size { get; }
    }

    private readonly int _maxItems;
    private readonly long _maxBytes;
    private readonly System.Func<TValue, long> _sizeOf;
    private readonly object _gate = new();
    private readonly Dictionary<TKey, LinkedListNode<Entry>> _map;
    private readonly LinkedList<Entry> _order = new(); // front = most recent
    private long _bytes;

    public LruCache(int maxItems, long maxBytes, System.Func<TValue, long> sizeOf, IEqualityComparer<TKey>? comparer = null)
    {
        _maxItems = System.Math.Max(1, maxItems);
        _maxBytes = System.Math.Max(1, maxBytes);
        _sizeOf = sizeOf ?? (_ => 0);
        _map = new Dictionary<TKey, LinkedListNode<Entry>>(comparer ?? EqualityComparer<TKey>.Default);
    }

    /// <summary>The value under <paramref name="key"/>, marked most recently used; false when absent.</summary>
    public bool TryGetValue(TKey key, out TValue value)
    {
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var node))
            {
                _order.Remove(node);
                _order.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
            value = default!;
            return false;
        }
    }

    /// <summary>Inserts or replaces <paramref name="key"/>, then evicts the coldest entries past either bound.</summary>
    public void Set(TKey key, TValue value)
    {
        long size = System.Math.Max(0, _sizeOf(value));
        lock (_gate)
        {
            if (_map.TryGetValue(key, out var existing))
            {
                _order.Remove(existing);
                _bytes -= existing.Value.Size;
            }
            var node = _order.AddFirst(new Entry(key, value, size));
            _map[key] = node;
            _bytes += size;
            // The newest entry stays even when it alone exceeds the byte bound.
            while (_order.Count > 1 && (_map.Count > _maxItems || _bytes > _maxBytes))
            {
                var eldest = _order.Last!;
                _order.RemoveLast();
                _map.Remove(eldest.Value.Key);
                _bytes -= eldest.Value.Size;
            }
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _map.Clear();
            _order.Clear();
            _bytes = 0;
        }
    }
}
