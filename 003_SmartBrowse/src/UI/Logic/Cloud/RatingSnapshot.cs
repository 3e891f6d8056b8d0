using System.Collections.Generic;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// The rating each family had when the lists were last built. A vote only moves a card when it
/// actually changes the stored average or count, so the browser compares against this snapshot
/// before rebuilding.
/// </summary>
public sealed class RatingSnapshot
{
    private readonly Dictionary<string, (double Average, int Count)> _byId = new(System.StringComparer.Ordinal);

    /// <summary>Replaces the snapshot with the ratings of <paramref name="families"/>.</summary>
    public void Record(IEnumerable<CloudFamilyItem>? families)
    {
        _byId.Clear();
        if (families is null) return;
        foreach (var f in families)
        {
            if (f is null || string.IsNullOrEmpty(f.Id)) continue;
            _byId[f.Id] = (f.RatingAverage, f.RatingCount);
        }
    }

    /// <summary>
    /// Stores the new rating of <paramref name="id"/>; true when it differs from the recorded one
    /// (a family not recorded yet counts as changed).
    /// </summary>
    public bool TryUpdate(string? id, double average, int count)
    {
        if (string.IsNullOrEmpty(id)) return false;
        bool changed = !_byId.TryGetValue(id, out var old) || old.Average != average || old.Count != count;
        _byId[id] = (average, count);
        return changed;
    }

    public void Clear() => _byId.Clear();
}
