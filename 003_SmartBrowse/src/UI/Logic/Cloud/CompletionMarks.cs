using System.Collections.Generic;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// A local clock for deciding whether the host and the window wrote the same
/// operation.
///
/// Every locally completed operation takes the next value of a single
/// monotonic clock and stamps it in here. The caller remembers the stamp the
/// event belonged to instead of hoping. An operation that never finished
/// leaves its mark unchanged, so the answer reads as nothing local was
/// written.
/// </summary>
public sealed class CompletionMarks
{
    private readonly Dictionary<string, int> _marks = new(System.StringComparer.Ordinal);
    private readonly Dictionary<string, int> _sequences = new(System.StringComparer.Ordinal);
    private int _clock;

    /// <summary>
    /// The newest value handed out; 0 before any operation finished.
    /// </summary>
    public int Now => _clock;

    /// <summary>
    /// Records that an operation for the key finished now.
    /// </summary>
    public void Mark(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        // The clock is pre-incremented, so the first mark is 1 and a stamp of Now taken before it
        // compares as older.
        _marks[key] = ++_clock;
    }

    /// <summary>
    /// True when the key has been written since the stamp was taken. An
    /// unknown key has never been written at all.
    /// </summary>
    public bool ChangedSince(string key, int stamp)
    {
        // A negative stamp or an empty key never reports a change.
        if (stamp < 0 || string.IsNullOrEmpty(key)) return false;
        return _marks.TryGetValue(key, out var m) && m > stamp;
    }

    /// <summary>
    /// Starts a write for the key and returns its place in that key's own
    /// sequence, independent of the cross-key clock. The marks above cannot
    /// express this, because a read that began before a write cannot carry a
    /// stamp older than it.
    /// </summary>
    public int BeginWrite(string key)
    {
        // A null key shares the empty-string slot, so null and empty count as the same key.
        _sequences.TryGetValue(key ?? string.Empty, out var n);
        // The first write for a key gets 1, so the 0 of an unknown key never matches a real
        // sequence.
        _sequences[key ?? string.Empty] = n = n + 1;
        return n;
    }

    /// <summary>
    /// False when another write has begun for the key since the given one,
    /// meaning an answer read before that write ran must not seed one built
    /// after it. A key never written has sequence 0.
    /// </summary>
    public bool IsLatest(string key, int sequence)
    {
        return _sequences.TryGetValue(key ?? string.Empty, out var n) && n == sequence;
    }

    /// <summary>
    /// Forgets every stamp and sequence.
    /// </summary>
    public void Clear()
    {
        _marks.Clear();
        _sequences.Clear();
    }
}
