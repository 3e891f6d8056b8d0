using System;
using System.Collections.Generic;
using System.Linq;
using Production.Models;

namespace Production.Services.Data;

/// <summary>
/// The pure half of the per-organisation Espace workspace. No I/O, no
/// state: the ordering, the containment predicate the scope switch filters the
/// Projects read source by, and the badge counts.
///
/// <para>"Active" means exactly the screen's Active tab: a top-level project that
/// is not archived. Every consumer reads it from here rather than re-deriving it,
/// so a count on a mat tile and the Projects screen agree for the same Espace.</para>
///
/// <para>Swatch colours travel as the raw stored text; producing a brush is left
/// to the UI layer.</para>
/// </summary>
public static class EspaceFilter
{
    /// <summary>
    /// Catalogue order the way every surface lists Espaces: manual position first,
    /// then creation time, then the id so an otherwise-equal tie settles the same
    /// way every time.
    /// </summary>
    public static IReadOnlyList<SqmCompany> Order(IEnumerable<SqmCompany>? companies) =>
        (companies ?? Enumerable.Empty<SqmCompany>())
            .OrderBy(c => c.SortOrder)
            .ThenBy(c => c.CreatedAt)
            .ThenBy(c => c.Id)
            .ToList();

    /// <summary>
    /// Whether a project belongs to the scope's Espace. <c>null</c> scope is "All
    /// Espaces" and contains every project; a <c>null</c> project is never inside.
    /// </summary>
    public static bool InEspace(SqmProject? project, Guid? companyId) =>
        project != null && (companyId is null || project.CompanyId == companyId.Value);

    /// <summary>
    /// The projects inside the scope's Espace. The consumer decides what else
    /// counts; <see cref="ActiveRoots"/> and <see cref="CountActiveRoots"/>
    /// are the two fixed forms.
    /// </summary>
    public static IReadOnlyList<SqmProject> Filter(IEnumerable<SqmProject>? projects, Guid? companyId) =>
        (projects ?? Enumerable.Empty<SqmProject>()).Where(p => InEspace(p, companyId)).ToList();

    /// <summary>
    /// The screen's Active tab, scoped: top-level, not archived, inside the Espace.
    /// </summary>
    public static IReadOnlyList<SqmProject> ActiveRoots(IEnumerable<SqmProject>? projects, Guid? companyId) =>
        (projects ?? Enumerable.Empty<SqmProject>())
            .Where(p => p.ParentId is null && !p.Archived && InEspace(p, companyId)).ToList();

    /// <summary>
    /// The active-project count a catalogue mat tile carries, under the
    /// same definition as the screen's Active tab.
    /// </summary>
    public static int CountActiveRoots(IEnumerable<SqmProject>? projects, Guid? companyId) =>
        (projects ?? Enumerable.Empty<SqmProject>())
            .Count(p => p.ParentId is null && !p.Archived && InEspace(p, companyId));

    /// <summary>
    /// Active-project counts per Espace in one pass over the set, for a grouped
    /// consumer.
    /// </summary>
    public static IReadOnlyDictionary<Guid, int> CountsByEspace(IEnumerable<SqmProject>? projects)
    {
        // Only top-level, unarchived projects are counted. An Espace with no active projects gets
        // no key at all, so a consumer must read a missing key as zero rather than as an unknown
        // Espace.
        var counts = new Dictionary<Guid, int>();
        foreach (var p in projects ?? Enumerable.Empty<SqmProject>())
        {
            // This is the same predicate as ActiveRoots and CountActiveRoots minus the scope test.
            // All three must change together or the tiles and the Active tab drift apart.
            if (p.ParentId is null && !p.Archived)
            {
                // On a miss TryGetValue leaves n at 0, so the first hit stores 1 without a
                // separate insert branch.
                counts.TryGetValue(p.CompanyId, out var n);
                counts[p.CompanyId] = n + 1;
            }
        }
        return counts;
    }

    /// <summary>
    /// The strict 6-digit hex form a stored colour is drawn from — <c>#</c> then six
    /// hex digits.
    /// </summary>
    public static bool TryParseColor(string? text, out byte r, out byte g, out byte b)
    {
        r = g = b = 0;
        // Only the exact form "#rrggbb" passes. "#abc", "#aabbccdd", leading spaces and a missing
        // '#' all return false with r, g and b left at 0.
        if (string.IsNullOrEmpty(text) || text.Length != 7 || text[0] != '#') return false;
        // Every digit is checked before any conversion, so Convert.ToByte below can never throw on
        // a non-hex character.
        for (var i = 1; i < text.Length; i++)
            if (!Uri.IsHexDigit(text[i])) return false;
        // Each channel is two hex digits, so "#1A2B3C" gives r = 0x1A = 26, g = 0x2B = 43, b =
        // 0x3C = 60.
        r = Convert.ToByte(text.Substring(1, 2), 16);
        g = Convert.ToByte(text.Substring(3, 2), 16);
        b = Convert.ToByte(text.Substring(5, 2), 16);
        return true;
    }
}
