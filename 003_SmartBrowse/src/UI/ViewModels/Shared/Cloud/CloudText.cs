using System.Globalization;
using Lordador.UI.Helpers;
using SmartBrowse.UI.Data.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// Display text shared by the cloud windows: string-table lookups, relative times, dates, file
/// sizes and initials. Every lookup goes through <see cref="LocalizationService"/> at call time,
/// so a language switch shows on the next read.
/// </summary>
public static class CloudText
{
    /// <summary>Text of <paramref name="key"/> in the current language (the key when none has it).</summary>
    public static string L(string key) => LocalizationService.GetString(key);

    /// <summary>
    /// Formatted text of <paramref name="key"/>. A template whose placeholders do not fit the
    /// arguments is shown unformatted rather than throwing.
    /// </summary>
    public static string LF(string key, params object[] args)
    {
        string template = L(key);
        try
        {
            return string.Format(CultureInfo.CurrentUICulture, template, args);
        }
        catch (System.FormatException)
        {
            return template;
        }
    }

    /// <summary>"now", "5 min ago" … up to 7 weeks, then the short date (<see cref="RelativeTime.Bucket"/>).</summary>
    public static string Ago(System.DateTime createdAt)
    {
        var utc = createdAt.Kind == System.DateTimeKind.Local ? createdAt.ToUniversalTime() : createdAt;
        var bucket = RelativeTime.Bucket(utc, System.DateTime.UtcNow);
        return bucket.Unit switch
        {
            AgoUnit.Now => L("Cloud_Ago_Now"),
            AgoUnit.Date => ShortDate(createdAt),
            _ => LF("Cloud_Ago_" + bucket.Unit, bucket.Value),
        };
    }

    /// <summary>Label of a document kind ("datasheet" → its localized name); unknown kinds read as a generic document.</summary>
    public static string DocKindLabel(string? kind)
    {
        var k = (kind ?? string.Empty).Trim().ToLowerInvariant();
        return k.Length > 0 && Has("Cloud_DocKind_" + k)
            ? L("Cloud_DocKind_" + k)
            : L("Cloud_DocKind_other");
    }

    /// <summary>
    /// The message for a server or transport error code: its own line when the string table has
    /// one (<c>Cloud_Err_&lt;code&gt;</c>), else the generic line — never the raw code.
    /// </summary>
    public static string ErrorMessage(string? code)
    {
        var c = (code ?? string.Empty).Trim();
        return c.Length > 0 && Has("Cloud_Err_" + c) ? L("Cloud_Err_" + c) : L("Cloud_Err_Generic");
    }

    /// <summary>"340 KB", "1.5 MB" (the publish dialog's size text); empty when the size is unknown (null or negative).</summary>
    public static string FileSize(long? bytes) =>
        bytes is { } b && b >= 0 ? SmartBrowse.UI.ViewModels.Publish.PublishFormat.Size(b) : string.Empty;

    /// <summary>
    /// A gallery label as shown: a known preset label ("cover", "front" …) in the current
    /// language, free text as typed, nothing for a blank label.
    /// </summary>
    public static string ImageLabel(string? label)
    {
        var l = (label ?? string.Empty).Trim();
        if (l.Length == 0) return string.Empty;
        var key = "Cloud_ImageLabel_" + l.ToLowerInvariant();
        return Has(key) ? L(key) : l;
    }

    /// <summary>Two-letter initials of a name ("Acme Lighting" → "AL", "Lux" → "LU"); "?" for a blank name.</summary>
    public static string Initials(string? name) => CloudJson.Initials(name ?? string.Empty);

    /// <summary>"Mar 2024" in the current language.</summary>
    public static string MonthYear(System.DateTime date) => DateOnlyText.MonthYear(date, CultureInfo.CurrentUICulture);

    /// <summary>The local calendar date in the current language's short pattern.</summary>
    public static string ShortDate(System.DateTime date)
    {
        var local = date.Kind == System.DateTimeKind.Utc ? date.ToLocalTime() : date;
        return local.ToString("d", CultureInfo.CurrentUICulture);
    }

    /// <summary>True when the string table knows <paramref name="key"/> (a missing key echoes back).</summary>
    private static bool Has(string key) => !string.Equals(L(key), key, System.StringComparison.Ordinal);
}
