/*
 * Finds a folder of family content under the common application data folder for a given Revit
 * year, preferring the subfolder that matches the Revit language. Resolve builds an ordered
 * candidate list and returns the first candidate holding at least one .rfa file, or null. The list
 * runs from the language's preferred names, through the English fallbacks, to every subfolder in
 * alphabetical order. DisplayNameFor turns a resolved folder into the name stored for the source.
 * Errors are logged and give null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;

namespace SmartBrowse.Services.Asset;

public static class AutodeskLibraryLocator
{
    /// <summary>
    /// Keys are Revit language names, matched ignoring case. Values are folder leaf names tried in
    /// order, so English_USA tries English-Imperial before English.
    /// </summary>
    private static readonly Dictionary<string, string[]> PreferredByLanguage = new(StringComparer.OrdinalIgnoreCase)
    {
        ["English_USA"] = new[] { "English-Imperial", "English" },
        ["English_GB"] = new[] { "English", "English-Imperial" },
        ["French"] = new[] { "French" },
        ["German"] = new[] { "German" },
        ["Spanish"] = new[] { "Spanish" },
        ["Italian"] = new[] { "Italian" },
        ["Japanese"] = new[] { "Japanese" },
        ["Korean"] = new[] { "Korean" },
        ["Chinese_Simplified"] = new[] { "Chinese" },
        ["Chinese_Traditional"] = new[] { "Traditional Chinese" },
        ["Russian"] = new[] { "Russian" },
        ["Czech"] = new[] { "Czech" },
        ["Polish"] = new[] { "Polish" },
        ["Brazilian_Portuguese"] = new[] { "Portuguese" }
    };

    /// <summary>
    /// These are tried after the language preferences for every language, including unknown or
    /// missing ones.
    /// </summary>
    private static readonly string[] FinalFallback = { "English", "English-Imperial" };

    public static string Resolve(string revitYear, string revitLanguage)
    {
        if (string.IsNullOrWhiteSpace(revitYear))
            return null;
        try
        {
            // For year 2024 this is the common application data folder followed by Autodesk\RVT
            // 2024\Libraries.
            var root = RootFor(revitYear);
            if (!Directory.Exists(root))
                return null;

            var subfolders = Directory.GetDirectories(root);
            foreach (var candidate in BuildCandidates(root, subfolders, revitLanguage))
            {
                if (ContainsRfa(candidate))
                    return candidate;
            }
            return null;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AutodeskLibraryLocator: resolve failed for RVT {Year}", revitYear);
            return null;
        }
    }

    private static List<string> BuildCandidates(string root, string[] subfolders, string revitLanguage)
    {
        // With no subfolders, the root itself is the only candidate.
        if (subfolders.Length == 0)
            return new List<string> { root };

        var candidates = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void AddCandidate(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            // Deduplication uses the trimmed path, so a folder already picked by name is not
            // tested again in the alphabetical pass.
            if (seen.Add(TrimEnd(path)))
                candidates.Add(path);
        }

        if (!string.IsNullOrWhiteSpace(revitLanguage) &&
            PreferredByLanguage.TryGetValue(revitLanguage, out var preferred))
        {
            // Names with no matching folder give null, which AddCandidate skips. For French with
            // subfolders English, French and German, the order is French, English, German.
            foreach (var name in preferred)
                AddCandidate(FindByLeafName(subfolders, name));
        }

        foreach (var name in FinalFallback)
            AddCandidate(FindByLeafName(subfolders, name));

        // Sorting by leaf name, ignoring case, makes the last-resort order stable.
        foreach (var sub in subfolders.OrderBy(p => Path.GetFileName(TrimEnd(p)), StringComparer.OrdinalIgnoreCase))
            AddCandidate(sub);

        return candidates;
    }

    private static bool ContainsRfa(string folderPath)
    {
        try
        {
            return Directory
                .EnumerateFiles(folderPath, "*.rfa", AssetLibrarySource.RfaTree)
                .Any(p => !Path.GetFileName(p).StartsWith("~", StringComparison.Ordinal));
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "AutodeskLibraryLocator: enumerate failed for {Path}", folderPath);
            return false;
        }
    }

    /// <summary>Human label, e.g. "Autodesk Revit 2024 — English-Imperial". Stored as source name.</summary>
    public static string DisplayNameFor(string revitYear, string folderPath)
    {
        var baseName = "Autodesk Revit " + revitYear;
        if (string.IsNullOrWhiteSpace(folderPath))
            return baseName;
        try
        {
            var rootTrimmed = TrimEnd(RootFor(revitYear));
            var trimmed = TrimEnd(folderPath);
            // A folder equal to the year's root gets only the base name, with no language suffix.
            if (string.Equals(trimmed, rootTrimmed, StringComparison.OrdinalIgnoreCase))
                return baseName;
            var leaf = Path.GetFileName(trimmed);
            return string.IsNullOrEmpty(leaf) ? baseName : baseName + " — " + leaf;
        }
        catch
        {
            return baseName;
        }
    }

    private static string RootFor(string revitYear) =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", "RVT " + revitYear, "Libraries");

    private static string FindByLeafName(string[] folders, string leafName)
    {
        // The first match in array order wins, and null means no folder has that name.
        foreach (var f in folders)
            if (string.Equals(Path.GetFileName(TrimEnd(f)), leafName, StringComparison.OrdinalIgnoreCase))
                return f;
        return null;
    }

    private static string TrimEnd(string path) =>
        (path ?? string.Empty).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
