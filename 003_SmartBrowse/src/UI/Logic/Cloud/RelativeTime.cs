using System;
using System.Globalization;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>Jednotky pro relativní čas.</summary>
public enum AgoUnit
{
    Now,
    Minutes,
    Hours,
    Days,
    Weeks,
    Date
}

public struct AgoBucket
{
    public AgoUnit Unit;
    /// <summary>0 pro now / date (u date se tiskne datum zvlášť).</summary>
    public int Value;

    public AgoBucket(AgoUnit unit, int value)
    {
        Unit = unit;
        Value = value;
    }
}

/// <summary>
/// Relativní čas: minuty, hodiny, dny, týdny (do 8 týdnů), pak datum.
/// </summary>
public static class RelativeTime
{
    public static AgoBucket Bucket(DateTime createdUtc, DateTime nowUtc)
    {
        TimeSpan age = nowUtc - createdUtc;
        // A negative age, meaning a creation time in the future, also lands in Now.
        if (age.TotalMinutes < 1) return new AgoBucket(AgoUnit.Now, 0);
        // Values truncate: 59.9 minutes → 59 Minutes, and 25 hours → 1 Days.
        if (age.TotalMinutes < 60) return new AgoBucket(AgoUnit.Minutes, (int)age.TotalMinutes);
        if (age.TotalHours < 24) return new AgoBucket(AgoUnit.Hours, (int)age.TotalHours);
        if (age.TotalDays < 7) return new AgoBucket(AgoUnit.Days, (int)age.TotalDays);
        // 56 days is 8 weeks. Days 7–55 give 1–7 weeks, and from day 56 on only the date is shown.
        if (age.TotalDays < 56) return new AgoBucket(AgoUnit.Weeks, (int)(age.TotalDays / 7.0));
        return new AgoBucket(AgoUnit.Date, 0);
    }

}

/// <summary>
/// Odznak „nové": položka vytvořená před méně než 14 dny.
/// </summary>
public static class CloudBadges
{
    public static readonly TimeSpan NewWindow = TimeSpan.FromDays(14);

    public static bool IsNew(DateTime createdUtc, DateTime nowUtc)
    {
        // A default creation time means "unknown" and is never new. A future time gives a negative
        // age, so it counts as new.
        return createdUtc != default(DateTime) && (nowUtc - createdUtc) < NewWindow;
    }
}

/// <summary>
/// Datum jen jako měsíc a rok v dané kultuře.
/// </summary>
public static class DateOnlyText
{
    public static string MonthYear(DateTime d, CultureInfo culture)
    {
        return d.ToString("MMM yyyy", culture);
    }
}

/// <summary>Klíč cache: id rodiny + id verze, případně čas poslední změny.</summary>
public static class CacheKey
{
    public static string For(string? familyId, string? versionId, DateTime updatedAtUtc)
    {
        string fid = familyId ?? string.Empty;
        // A version id takes precedence, and the update time is ignored once it is present.
        if (!string.IsNullOrEmpty(versionId)) return fid + "_" + versionId;
        // Bez id verze rozliší verze čas poslední změny.
        return updatedAtUtc == default(DateTime)
            ? fid
            : fid + "_" + updatedAtUtc.ToUniversalTime().ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
    }
}
