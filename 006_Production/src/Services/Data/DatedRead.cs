using System;
using System.Collections;
using System.Collections.Generic;

namespace Production.Services.Data;

/// <summary>
/// A read that says how old it is.
///
/// <para>
/// This carries the item set the caller asked for together with <see cref="CapturedAt"/>, which is null when the
/// rows were read live.
/// </para>
/// </summary>
public sealed class DatedRead<T> : IReadOnlyList<T>
{
    /// <summary>
    /// The list is wrapped, not copied; a caller sees whatever the given list holds.
    /// </summary>
    private readonly IReadOnlyList<T> _items;

    internal DatedRead(IReadOnlyList<T> items, DateTimeOffset? capturedAt)
    {
        // An empty list is allowed and means a genuinely empty read; only null is refused.
        _items = items ?? throw new ArgumentNullException(nameof(items));
        CapturedAt = capturedAt;
    }

    /// <summary>When the rows were captured — null when they were read live.</summary>
    public DateTimeOffset? CapturedAt { get; }

    /// <summary>True when the rows are a capture rather than a fresh read.</summary>
    public bool IsStale => CapturedAt is not null;

    /// <summary>
    /// Pass-throughs let a DatedRead stand wherever a plain IReadOnlyList is bound, while its age
    /// still travels with it.
    /// </summary>
    public int Count => _items.Count;
    public T this[int index] => _items[index];
    public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Builders for <see cref="DatedRead{T}"/>, and the one place that reduces several clocks to one.</summary>
public static class DatedRead
{
    /// <summary>A read that reached the well just now.</summary>
    public static DatedRead<T> Live<T>(IReadOnlyList<T> items) => new(items, null);

    /// <summary>A read that came from a capture taken at this time.</summary>
    public static DatedRead<T> Stale<T>(IReadOnlyList<T> items, DateTimeOffset capturedAt)
        => new(items, capturedAt);

    /// <summary>
    /// The oldest clock among a set, null where all of them are live.
    ///
    /// <para>
    /// One source read fresh must not mask one answered from an old capture.
    /// </para>
    /// </summary>
    public static DateTimeOffset? OldestCapture(IEnumerable<DateTimeOffset?>? captures)
    {
        // A null sequence counts as all live rather than as an error.
        if (captures is null) return null;

        DateTimeOffset? oldest = null;
        foreach (var at in captures)
        {
            if (at is null) continue;                                  // live, and so not the limit
            // Earliest wins, e.g. captures at 09:00 and 10:30 plus a live read give 09:00.
            if (oldest is null || at.Value < oldest.Value) oldest = at;
        }
        return oldest;
    }
}
