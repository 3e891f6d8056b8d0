using System;
using System.Globalization;

namespace Production.Services.Data;

/// <summary>
/// How an activity date is written on screen and in a report's Date column.
///
/// <para>
/// Every stamp is turned into the time of the given zone before it is formatted, using the offset that zone
/// reads at that instant.
/// </para>
///
/// <para>
/// Every conversion is guarded — an offset that cannot be applied falls back to UTC rather than throwing.
/// </para>
/// </summary>
public static class DisplayDates
{
    /// <summary>A date and a time, the year appearing only when it is not the current one — "24/05 14:03", "24/05/2025 14:03".</summary>
    public static string DayTime(DateTimeOffset at, DateTimeOffset now, TimeZoneInfo zone)
    {
        // The year check converts now into the same zone, so a stamp just after midnight on 1
        // January local time is compared with the local year, not the UTC year.
        var local = ToLocalSafe(at, zone);
        return local.ToString(SameYear(local, now, zone) ? "dd/MM HH:mm" : "dd/MM/yyyy HH:mm",
                              CultureInfo.InvariantCulture);
    }

    /// <summary>Day first, then month, then year — "24/05/2025".</summary>
    public static string Day(DateTimeOffset at, TimeZoneInfo zone)
        => ToLocalSafe(at, zone).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>A date without a time; the year appears only when it is not the current one.</summary>
    public static string ShortDay(DateTimeOffset at, DateTimeOffset now, TimeZoneInfo zone)
    {
        var local = ToLocalSafe(at, zone);
        return local.ToString(SameYear(local, now, zone) ? "dd/MM" : "dd/MM/yyyy", CultureInfo.InvariantCulture);
    }

    private static bool SameYear(DateTimeOffset local, DateTimeOffset now, TimeZoneInfo zone)
        => local.Year == ToLocalSafe(now, zone).Year;

    /// <summary>
    /// <paramref name="at"/> as the moment <paramref name="zone"/> reads at that instant.
    ///
    /// <para>
    /// Re-expressed at the offset the zone <i>reads</i> at that instant, rather than merely tagged with it.
    /// </para>
    /// </summary>
    public static DateTimeOffset ToLocalSafe(DateTimeOffset at, TimeZoneInfo zone)
    {
        try
        {
            // The offset is taken for the instant itself, so a summer stamp shows the summer
            // offset even when it is read in winter.
            var offset = zone.GetUtcOffset(at.UtcDateTime);

            // A wall-clock time outside the range DateTime can hold leaves the value in UTC.
            var wall = at.UtcTicks + offset.Ticks;
            // ToOffset would throw when the shifted wall clock leaves DateTime's range, e.g.
            // DateTimeOffset.MaxValue with a positive offset, so such values are caught here
            // first.
            if (wall < DateTime.MinValue.Ticks || wall > DateTime.MaxValue.Ticks)
                return at.ToUniversalTime();

            // ToOffset changes only the offset shown; the instant stays the same, so equality and
            // ordering are unaffected.
            return at.ToOffset(offset);
        }
        catch (ArgumentException)
        {
            // An offset that cannot be applied leaves the value in UTC.
            return at.ToUniversalTime();
        }
    }
}
