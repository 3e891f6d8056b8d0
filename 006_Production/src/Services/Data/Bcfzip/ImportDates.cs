using System;
using System.Globalization;
using System.Text.RegularExpressions;
namespace Production.Services.Data.Bcfzip;

/// <summary>
/// BCF carries two kinds of timing, and neither accepts the other's shape. A comment or viewpoint carries an
/// instant that must end in Z or a numeric offset, so an offset-less timestamp does not parse. A due date is a
/// date-only statement, so its calendar day is the one conclusion drawn from it. Pure CLR rules.
/// </summary>
public static class ImportDates {
    /// <summary>
    /// The calendar years a due date may name, inclusive.
    /// </summary>
    private const int MinDueYear = 1990, MaxDueYear = 2200;
    /// <summary>
    /// The earliest instant a comment, a viewpoint or a header's audit may carry.
    /// </summary>
    public static readonly DateTimeOffset Floor = new(1990, 1, 1, 0, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The offset takes "+hh:mm" or "+hhmm"; the hour pattern keeps the range to 00-23, and the
    /// date groups are range-checked by the constructor below.
    /// </summary>
    private static readonly Regex Instant = new(
        @"^(\d{4})-(\d{2})-(\d{2})T([01]\d|2[0-3]):([0-5]\d)(?::([0-5]\d)(?:\.(\d{1,9}))?)?(Z|[+-](?:[01]\d|2[0-3]):?[0-5]\d)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// An instant BCF carries as text ("2024-06-03T14:30:00Z"): a calendar date, "T", a time, seconds and any
    /// fraction optional, then Z or a '+'/'-' offset. Null when the text is not that shape, does not exist on the
    /// calendar, lies after now or before the floor.
    /// </summary>
    public static DateTimeOffset? PastInstant(string? raw, DateTimeOffset now) {
        if (raw is null) return null;
        var m = Instant.Match(raw.Trim());
        if (!m.Success) return null;
        if (!Number(m.Groups[1].Value, out int year) || !Number(m.Groups[2].Value, out int month)
            || !Number(m.Groups[3].Value, out int day) || !Number(m.Groups[4].Value, out int hour)
            || !Number(m.Groups[5].Value, out int minute)) return null;
        int second = 0;
        if (m.Groups[6].Success && !Number(m.Groups[6].Value, out second)) return null;
        int fraction = 0;
        // Up to nine digits are accepted but only seven kept, padded to ticks: ".5" becomes
        // 5000000 ticks, 0.5 s; digits beyond the seventh are dropped, not rounded.
        if (m.Groups[7].Success && !Number(m.Groups[7].Value.PadRight(7, '0')[..7], out fraction)) return null;
        var offset = TimeSpan.Zero;
        string zone = m.Groups[8].Value;
        if (zone != "Z") {
            // zone[1..3] is the offset hour and zone[^2..] the minutes, right for both the colon
            // and colon-less forms.
            if (!Number(zone[1..3], out int hours) || !Number(zone[^2..], out int minutes)) return null;
            offset = new TimeSpan(hours, minutes, 0);
            if (zone[0] == '-') offset = offset.Negate();
        }
        DateTimeOffset instant;
        // Feb 30 or an offset pushing the instant past the supported range throws here and reads
        // as not a date.
        try { instant = new DateTimeOffset(year, month, day, hour, minute, second, offset).AddTicks(fraction); }
        catch (ArgumentOutOfRangeException) { return null; }
        // Both bounds are inclusive of the instant itself: exactly now or exactly the floor is
        // kept.
        return instant > now || instant < Floor ? null : instant;
    }
    /// <summary>Digits read in the invariant culture, with no sign, spaces or separators.</summary>
    private static bool Number(string digits, out int value) => int.TryParse(
        digits, NumberStyles.None, CultureInfo.InvariantCulture, out value);
    /// <summary>A due date's calendar day, read from the text's first ten characters as yyyy-MM-dd, or null when
    /// those are not a real date in the years 1990 through 2200.</summary>
    public static DateTime? Day(string? raw) {
        if (raw is null) return null;
        string t = raw.Trim();
        if (t.Length < 10) return null;
        // Anything after the tenth character, a time or a zone, is ignored, so
        // "2024-06-03T23:00-05:00" still gives 3 June.
        if (!DateTime.TryParseExact(t[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var d)) return null;
        if (d.Year < MinDueYear || d.Year > MaxDueYear) return null;
        // Unspecified kind so no later conversion shifts the day through a time zone.
        return DateTime.SpecifyKind(d.Date, DateTimeKind.Unspecified);
    }
}
