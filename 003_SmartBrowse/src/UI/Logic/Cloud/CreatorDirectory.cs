using System;
using System.Collections.Generic;
using System.Linq;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Pure shaping rules for the browse window's creator directory: sort
/// keys, query shaping, paging without duplicates, suggestions and the
/// texts a creator row shows.
/// </summary>
public static class CreatorDirectory
{
    /// <summary>
    /// The longest search sent. The window shortens a pasted query ahead of
    /// time so every page searches the same text.
    /// </summary>
    public const int MaxQueryLength = 60;

    /// <summary>
    /// The list-endpoint wire value for the sort key.
    /// </summary>
    public static string ToWire(CreatorSort sort) => sort switch
    {
        CreatorSort.Recent => "recent",
        CreatorSort.Families => "families",
        _ => "followers"
    };

    /// <summary>
    /// The stable lookup key for the persisted preference.
    /// </summary>
    public static CreatorSort FromKey(string? key) => (key ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "recent" => CreatorSort.Recent,
        "families" => CreatorSort.Families,
        _ => CreatorSort.Followers
    };

    /// <summary>
    /// Trims a search, drops a leading @ and caps its length, so the pager
    /// and anything remembering the query search the same text. A query that
    /// is blank after shaping is a plain directory listing.
    /// </summary>
    public static string ShapeQuery(string? raw)
    {
        var query = (raw ?? string.Empty).Trim();
        // Only one leading @ is dropped, after trimming, and the remainder is trimmed again, so "@
        // name" searches "name".
        if (query.StartsWith("@", StringComparison.Ordinal))
            query = query.Substring(1).Trim();
        if (query.Length <= MaxQueryLength)
            return query;
        // Cut after shaping so the stored query never exceeds 60 characters, whatever was pasted.
        return query.Substring(0, MaxQueryLength);
    }

    /// <summary>
    /// Appends only creators whose id is not already loaded, so a page
    /// repeated by the server or a duplicate fired by slow scrolling
    /// cannot show the same creator twice. Returns how many were added;
    /// zero past the end is what ends the paging.
    /// </summary>
    public static int AppendUnique<T>(IList<T>? list, IEnumerable<T>? page, Func<T, string?> key)
    {
        if (list == null || page == null || key == null) return 0;
        // Existing ids go in the set first, so duplicates against loaded rows and within the same
        // page are both rejected.
        var seen = new HashSet<string>(
            list.Select(key).Where(k => !string.IsNullOrEmpty(k)),
            StringComparer.Ordinal);
        int added = 0;
        foreach (var item in page)
        {
            if (item == null) continue;
            var k = key(item);
            // Items without a key are dropped, because they cannot be de-duplicated.
            if (string.IsNullOrEmpty(k) || !seen.Add(k)) continue;
            list.Add(item);
            added++;
        }
        return added;
    }

    /// <summary>
    /// Picks "Suggested for you" from the loaded directory. The user's own
    /// profile, creators already followed, ones without an id and
    /// duplicates are skipped, and the list stops at max.
    /// </summary>
    public static List<CreatorProfile> Suggest(IEnumerable<CreatorProfile>? directory, int max)
    {
        var result = new List<CreatorProfile>();
        if (directory == null || max <= 0) return result;
        foreach (var creator in directory)
        {
            if (creator == null || creator.IsMe || creator.IFollow) continue;
            if (string.IsNullOrEmpty(creator.UserId)) continue;
            // A linear scan is enough because the list stays at most max long.
            if (result.Any(r => r.UserId == creator.UserId)) continue;
            result.Add(creator);
            if (result.Count >= max) break;
        }
        return result;
    }

    /// <summary>
    /// The resource key of the trust badge a creator row and profile show;
    /// null when the creator has earned none yet.
    /// </summary>
    public static string? BadgeKey(string? badge)
    {
        switch ((badge ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "contributor": return "Comm_Cr_Badge_Contributor";
            case "maker": return "Comm_Cr_Badge_Maker";
            case "expert": return "Comm_Cr_Badge_Expert";
            case "verified_creator": return "Comm_Cr_Badge_Verified";
            default: return null;
        }
    }

    /// <summary>
    /// The handle as it is shown, with exactly one leading at-sign, or
    /// the empty string when there is no handle.
    /// </summary>
    public static string HandleText(string? handle)
    {
        // All leading at-signs are removed, so "@@x" shows as "@x".
        var trimmed = (handle ?? string.Empty).Trim().TrimStart('@');
        return trimmed.Length == 0 ? string.Empty : "@" + trimmed;
    }

    /// <summary>
    /// Joins the non-empty parts with the house separator (a count line,
    /// or handle and badge on one subdued line).
    /// </summary>
    public static string JoinParts(params string?[] parts)
        => string.Join(" · ", (parts ?? Array.Empty<string?>())
            .Select(p => (p ?? string.Empty).Trim())
            .Where(p => p.Length > 0));
}
