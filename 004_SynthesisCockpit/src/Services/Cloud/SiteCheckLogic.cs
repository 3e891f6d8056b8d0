using System;
using System.Collections.Generic;
using System.Linq;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>One site-check photo: the original storage key and its thumbnail sibling (when generated).</summary>
internal sealed class SitePhotoRef
{
    public SitePhotoRef(string originalKey, string? thumbKey)
    {
        OriginalKey = originalKey;
        ThumbKey = thumbKey;
    }

    public string OriginalKey { get; }
    public string? ThumbKey { get; }

    /// <summary>What the card renders: the JPEG thumbnail if generated, the original otherwise.</summary>
    public string DisplayKey => ThumbKey ?? OriginalKey;
    public bool HasThumb => ThumbKey != null;
}

/// <summary>Project-wide counters shown on the Site tab story strip.</summary>
internal sealed class SiteCheckCounters
{
    public int Checked { get; set; }
    public int ToCheck { get; set; }
    public int Conforming { get; set; }
    public int NonConforming { get; set; }
    public int NotFound { get; set; }
    public int Photos { get; set; }
}

/// <summary>
/// Pure logic of the Sync board's "Site" tab: photo-key pairing (original/thumb batching), the
/// "never checked" delta derivation, latest-check-per-reservation folding, tally counters, the
/// board filter predicate, and lot color reading. No network, no UI, no Revit — unit-testable.
/// </summary>
internal static class SiteCheckLogic
{
    /// <summary>Most storage keys sent in one photo-URL request.</summary>
    public const int MaxPhotoUrlKeys = 60;

    /// <summary>
    /// Pairs each non-blank original key with its thumbnail. Thumbnails are only used when both
    /// lists have the same length; a blank thumbnail key means "no thumbnail".
    /// </summary>
    public static List<SitePhotoRef> PhotoRefs(IReadOnlyList<string>? photoKeys, IReadOnlyList<string>? thumbKeys)
    {
        var result = new List<SitePhotoRef>();
        if (photoKeys == null) return result;
        // If the lists differ in length the thumbnails can't be aligned by index, so none are
        // used.
        bool paired = thumbKeys != null && thumbKeys.Count == photoKeys.Count;
        for (int i = 0; i < photoKeys.Count; i++)
        {
            var key = photoKeys[i];
            // Blank originals are skipped, and their thumbnails are dropped with them.
            if (string.IsNullOrWhiteSpace(key)) continue;
            var thumb = paired ? thumbKeys![i] : null;
            result.Add(new SitePhotoRef(key, string.IsNullOrWhiteSpace(thumb) ? null : thumb));
        }
        return result;
    }

    /// <summary>
    /// Splits keys into batches of at most <paramref name="size"/> (at least 1), skipping blank
    /// and duplicate keys while keeping the original order.
    /// </summary>
    public static List<List<string>> Batches(IEnumerable<string>? keys, int size)
    {
        var batches = new List<List<string>>();
        if (keys == null) return batches;
        // A size of zero or below is clamped to 1, so it never loops or divides by zero.
        int max = size < 1 ? 1 : size;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        List<string>? current = null;
        foreach (var key in keys)
        {
            // Dedup is case-sensitive: "a.jpg" and "A.jpg" both go through.
            if (string.IsNullOrWhiteSpace(key) || !seen.Add(key)) continue;
            // A new batch opens only when a key arrives, so no empty trailing batch is produced;
            // e.g. 130 unique keys at size 60 give batches of 60, 60, 10.
            if (current == null || current.Count == max)
            {
                current = new List<string>();
                batches.Add(current);
            }
            current.Add(key);
        }
        return batches;
    }

    /// <summary>
    /// The "never checked" delta: lots (reservations without a zone) whose id is not among the
    /// checked reservation ids, each listed once in input order.
    /// </summary>
    public static List<string> NeverChecked(
        IEnumerable<(string ReservationId, bool HasZone)> reservations,
        IEnumerable<string> checkedReservationIds)
    {
        // Ids match ignoring case here, while Batches and photo URLs compare ordinally.
        var checkedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var id in checkedReservationIds ?? Enumerable.Empty<string>())
            if (!string.IsNullOrEmpty(id)) checkedIds.Add(id);

        var witnessed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (var r in reservations ?? Enumerable.Empty<(string, bool)>())
        {
            if (string.IsNullOrEmpty(r.ReservationId)) continue;
            if (r.HasZone) continue;                                // zones carry no site checks
            if (checkedIds.Contains(r.ReservationId)) continue;     // checked — skip before Add
            if (witnessed.Add(r.ReservationId)) result.Add(r.ReservationId);
        }
        return result;
    }

    /// <summary>Keeps the most recent check per reservation from an unordered set.</summary>
    public static Dictionary<string, T> LatestByReservation<T>(
        IEnumerable<T> items, Func<T, string?> reservationId, Func<T, DateTime?> checkedAt)
    {
        var best = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        if (items == null) return best;
        foreach (var it in items)
        {
            if (it == null) continue;
            var rid = reservationId(it);
            if (string.IsNullOrEmpty(rid)) continue;
            // The first item for a reservation is kept even with a null date, and only a strictly
            // later non-null date replaces it; ties keep the earlier-seen item.
            if (!best.TryGetValue(rid, out var prev)) { best[rid] = it; continue; }
            // A NULL checkedAt never displaces the check already kept.
            var d = checkedAt(it);
            var pd = checkedAt(prev);
            if (d != null && (pd == null || d.Value > pd.Value)) best[rid] = it;
        }
        return best;
    }

    /// <summary>Counters for the story strip, from per-check (status, photoCount) pairs.</summary>
    public static SiteCheckCounters Count(IEnumerable<(string Status, int PhotoCount)> checks)
    {
        var c = new SiteCheckCounters();
        foreach (var k in checks ?? Enumerable.Empty<(string, int)>())
        {
            c.Checked++;
            // Negative photo counts are ignored instead of lowering the total.
            if (k.PhotoCount > 0) c.Photos += k.PhotoCount;
            // Every check counts in Checked, but an unknown status adds to no status counter, so
            // the status counters may sum to less than Checked.
            switch (k.Status)
            {
                case ToCheck:      c.ToCheck++;      break;
                case Conforming:   c.Conforming++;   break;
                case NonConforming: c.NonConforming++; break;
                case NotFound:     c.NotFound++;     break;
            }
        }
        return c;
    }

    // Filter keys and canonical statuses.
    public const string FilterAll = "all";
    public const string FilterNever = "never";
    public const string ToCheck = "to_check";
    public const string Conforming = "conforming";
    public const string NonConforming = "non_conforming";
    public const string NotFound = "not_found";

    /// <summary>
    /// Board filter predicate for a reservation card. Empty/All = no filtering;
    /// <see cref="FilterNever"/> = never checked; otherwise exact status match.
    /// </summary>
    public static bool MatchesFilter(string? status, string? filter)
    {
        if (string.IsNullOrEmpty(filter) || filter == FilterAll) return true;
        // The never-checked filter rejects every status here; those cards must come from
        // NeverChecked.
        if (filter == FilterNever) return false; // never-checked cards pass via the separate path
        return string.Equals(status, filter, StringComparison.Ordinal);
    }

    /// <summary>
    /// #RRGGBB (or #AARRGGBB) resolved color → WPF strong (#FFRRGGBB) + translucent (#1ARRGGBB,
    /// ~10% alpha for the timeline/selection wash) brush strings. Malformed input falls back to
    /// the default accent, never throws.
    /// </summary>
    public static (string Strong, string Soft) LotColors(string hex)
    {
        var s = (hex ?? string.Empty).Trim().TrimStart('#');
        // An 8-digit value is read as AARRGGBB and its first two digits discarded.
        if (s.Length == 8) s = s.Substring(2); // drop any alpha → RRGGBB
        if (s.Length != 6 || !s.All(Uri.IsHexDigit)) s = "4A9EFF";
        // 1A is 26 of 255 alpha, about 10%; e.g. "#12AB34" gives "#FF12AB34" and "#1A12AB34".
        return ("#FF" + s, "#1A" + s);
    }
}
