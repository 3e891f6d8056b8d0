using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Tagy karty: prvních N zobrazených + počet zbývajících.
/// </summary>
public static class TagOverflow
{
    /// <summary>
    /// Rozdělí neprázdné tagy na ≤<paramref name="max"/> zobrazených; zbytek vrátí v <paramref name="overflow"/>.
    /// </summary>
    public static System.Collections.Generic.List<string> Split(System.Collections.Generic.IReadOnlyList<string> tags, int max, out int overflow)
    {
        // Blank and whitespace tags are dropped before counting, so they take neither a visible
        // slot nor part of the overflow.
        var all = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(tags ?? new string[0], t => !string.IsNullOrWhiteSpace(t)));
        // A negative max is clamped to 0, which shows nothing and puts every tag in the overflow.
        var shown = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Take(all, Math.Max(0, max)));
        overflow = all.Count - shown.Count;
        return shown;
    }
}
