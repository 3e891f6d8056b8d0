using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Revit release years as the cloud and the UI compare them: every version text is reduced to its
/// "20xx" year token ("Autodesk Revit 2024" → "2024"); an unreadable text gives "".
/// </summary>
public static class RevitYear
{
    private const int FirstPublishYear = 2019;
    private static readonly Regex YearToken = new(@"(?<!\d)(20\d{2})(?!\d)", RegexOptions.Compiled);

    public static string Normalize(string? version)
    {
        if (string.IsNullOrWhiteSpace(version)) return string.Empty;
        var m = YearToken.Match(version);
        return m.Success ? m.Groups[1].Value : string.Empty;
    }

    /// <summary>
    /// A family saved with <paramref name="familyYear"/> opens in <paramref name="runningYear"/>
    /// when it is not newer. An unknown year on either side cannot be ruled out, so it counts as
    /// compatible.
    /// </summary>
    public static bool IsCompatible(string? familyYear, string? runningYear)
    {
        var f = Normalize(familyYear);
        var r = Normalize(runningYear);
        if (f.Length == 0 || r.Length == 0) return true;
        return int.Parse(f) <= int.Parse(r);
    }

    /// <summary>The years offered in the publish form, newest first.</summary>
    public static IReadOnlyList<string> PublishChoices()
    {
        int last = DateTime.Now.Year + 1;
        return Enumerable.Range(FirstPublishYear, last - FirstPublishYear + 1)
            .Reverse()
            .Select(y => y.ToString())
            .ToList();
    }

    /// <summary>The year of <paramref name="version"/> when it is one of the choices, else "".</summary>
    public static string DefaultPublishChoice(string? version)
    {
        var y = Normalize(version);
        return y.Length > 0 && PublishChoices().Contains(y) ? y : string.Empty;
    }
}

/// <summary>A Revit year put into the publish form and where it came from.</summary>
public sealed record RevitYearChoice(string Year, RevitYearOrigin Origin);

/// <summary>
/// How the publish form's Revit year follows its source: read from the file, saved by the running
/// Revit, or typed by the user.
/// </summary>
public static class PublishRevitYear
{
    /// <summary>The family was just saved by the running Revit, so its year is the running year.</summary>
    public static RevitYearChoice FromRunningRevitExport(string? runningYear)
    {
        var y = RevitYear.Normalize(runningYear);
        return y.Length > 0
            ? new RevitYearChoice(y, RevitYearOrigin.SavedByRunningRevit)
            : new RevitYearChoice(string.Empty, RevitYearOrigin.Unreadable);
    }

    /// <summary>The year read out of the file; nothing readable gives Unreadable.</summary>
    public static RevitYearChoice FromRead(string? year)
    {
        var y = RevitYear.Normalize(year);
        return y.Length > 0
            ? new RevitYearChoice(y, RevitYearOrigin.ReadFromFile)
            : new RevitYearChoice(string.Empty, RevitYearOrigin.Unreadable);
    }

    /// <summary>
    /// After the user edits the year: back to the prefilled year keeps its origin; a cleared year
    /// has none; any other year is declared by the user.
    /// </summary>
    public static RevitYearOrigin AfterEdit(RevitYearOrigin origin, string? prefill, string? selected)
    {
        var s = RevitYear.Normalize(selected);
        if (s.Length == 0) return RevitYearOrigin.None;
        return s == RevitYear.Normalize(prefill) ? origin : RevitYearOrigin.Declared;
    }

    /// <summary>The year check passes once a year is set and no longer being read.</summary>
    public static bool CheckIsOk(RevitYearOrigin origin, string? version) =>
        origin != RevitYearOrigin.Reading && RevitYear.Normalize(version).Length > 0;

    /// <summary>Localisation key of the year check line ({0} is the year).</summary>
    public static string CheckKey(RevitYearOrigin origin, string? version)
    {
        if (origin == RevitYearOrigin.Reading) return "Comm_Publish_Check_YearReading";
        if (RevitYear.Normalize(version).Length == 0) return "Comm_Publish_Check_YearMissing";
        return origin switch
        {
            RevitYearOrigin.ReadFromFile => "Comm_Publish_Check_YearFromFile",
            RevitYearOrigin.SavedByRunningRevit => "Comm_Publish_Check_YearSaved",
            RevitYearOrigin.Declared => "Comm_Publish_Check_YearDeclared",
            _ => "Comm_Publish_Check_YearSet"
        };
    }
}
