using System.IO;
using System.Linq;

namespace SynthesisCockpit.Services.Cloud.Logic.LotModels;

/// <summary>Rules for laying model files out on disk.</summary>
public static class ModelFileLayout
{
    /// <summary>
    /// This literal is also matched by TryParseBackup; changing it orphans the existing backups
    /// from pruning and listing.
    /// </summary>
    private const string MissingVersion = "inconnue";

    /// <summary>Replaces characters Windows forbids in a file name (&lt; &gt; : " / \ | ? * and control characters) with '_'.</summary>
    public static string SanitizeSegment(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "_";
        // Separators and wildcards are listed explicitly, in addition to the platform list, so the
        // result does not depend on the OS.
        var bad = new HashSet<char>(Path.GetInvalidFileNameChars()) { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
        // Trailing dots and spaces are removed because Windows drops them silently. For example,
        // "Lot A. " becomes "Lot A".
        var cleaned = new string(s.Select(c => bad.Contains(c) || c < ' ' ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        return cleaned.Length == 0 ? "_" : cleaned;
    }

    /// <summary>Where a model lands inside the models folder: '{lot}\{name}.rvt'.</summary>
    public static string LocalRelativePath(string lotCode, string modelName) =>
        SanitizeSegment(lotCode) + "\\" + SanitizeSegment(modelName);

    /// <summary>Backup file name: '{Name}_v{versionNo}_{yyyy-MM-dd}[_NN].ext', with 'inconnue' when the version is unknown.</summary>
    public static string BackupFileName(string modelName, int? versionNo, DateTime localDate, Func<string, bool> exists)
    {
        var safeName = SanitizeSegment(modelName);
        var ext = Path.GetExtension(safeName);
        // The extension comes from the sanitized name. For example, "Tour.rvt" gives base "Tour"
        // and ext ".rvt"; a name with no extension keeps ext empty.
        var baseName = ext.Length > 0 ? safeName.Substring(0, safeName.Length - ext.Length) : safeName;
        var version = versionNo.HasValue ? versionNo.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : MissingVersion;
        var main = baseName + "_v" + version + "_" + localDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var fileName = main + ext;
        // Collisions count up from _2. For example, Tour_v4_2024-05-01.rvt is taken, so the next
        // is Tour_v4_2024-05-01_2.rvt, then _3.
        var n = 2;
        while (exists != null && exists(fileName))
        {
            fileName = main + "_" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + ext;
            n++;
        }
        return fileName;
    }

    /// <summary>The '_versions' folder of a lot inside the models folder.</summary>
    public static string BackupDirectory(string folder, string lotCode) =>
        Path.Combine(folder, SanitizeSegment(lotCode), "_versions");

    /// <summary>True when a backup file name belongs to this model's backup family.</summary>
    public static bool IsBackupOf(string modelName, string backupFileName) =>
        TryParseBackup(modelName, backupFileName, out _, out _, out _);

    /// <summary>For listing: recognises '{Name}_v{versionNo}_{yyyy-MM-dd}[_NN].ext'; the version is null when unknown.</summary>
    public static bool TryParseBackup(string modelName, string fileName, out int? versionNo, out DateTime date, out int suffix)
    {
        versionNo = null; date = default; suffix = 0;
        if (string.IsNullOrEmpty(modelName) || string.IsNullOrEmpty(fileName)) return false;

        // The model name is sanitized the same way as in BackupFileName, so names with forbidden
        // characters still match their own backups.
        var safeName = SanitizeSegment(modelName);
        var ext = Path.GetExtension(safeName);
        var baseName = ext.Length > 0 ? safeName.Substring(0, safeName.Length - ext.Length) : safeName;

        var pattern = "^" + System.Text.RegularExpressions.Regex.Escape(baseName) + @"_v(?<v>\d+|" + MissingVersion + ")_" +
                      @"(?<d>\d{4}-\d{2}-\d{2})(_(?<n>\d+))?" +
                      System.Text.RegularExpressions.Regex.Escape(ext) + "$";
        var m = System.Text.RegularExpressions.Regex.Match(fileName, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!m.Success) return false;

        if (!DateTime.TryParseExact(m.Groups["d"].Value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedDate)) return false;
        var version = m.Groups["v"].Value;
        if (!string.Equals(version, MissingVersion, StringComparison.OrdinalIgnoreCase))
        {
            if (!int.TryParse(version, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var parsedVersion)) return false;
            versionNo = parsedVersion;
        }
        date = parsedDate;
        // A name without a suffix counts as 1, so it sorts before _2 on the same version and day.
        suffix = 1;
        if (m.Groups["n"].Success && int.TryParse(m.Groups["n"].Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n)) suffix = n;
        return true;
    }

    /// <summary>Chooses which backups of a model may be deleted, keeping the <paramref name="keep"/> newest versioned ones.</summary>
    public static IReadOnlyList<string> BackupsToPrune(string modelName, IEnumerable<(string path, DateTime lastWriteUtc)> backups, int keep = 3)
    {
        var parsed = new List<(string path, int vn, DateTime date, int suffix, DateTime writeUtc)>();
        if (backups == null) return new List<string>();
        foreach (var (path, writeUtc) in backups)
        {
            string name;
            try { name = Path.GetFileName(path ?? ""); } catch (ArgumentException) { continue; }
            // Backups with an unknown version are never pruned, because only numbered versions are
            // added.
            if (TryParseBackup(modelName, name, out var vn, out var d, out var suffix) && vn.HasValue)
                parsed.Add((path, vn.Value, d, suffix, writeUtc));
        }
        return parsed
            .OrderByDescending(k => k.vn).ThenByDescending(k => k.date).ThenByDescending(k => k.suffix).ThenByDescending(k => k.writeUtc)
            .Skip(Math.Max(0, keep)).Select(k => k.path).ToList();
    }

    /// <summary>Joins a folder and a relative path, refusing anything that aims outside the folder.</summary>
    public static string ResolveInFolder(string folder, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(folder) || string.IsNullOrWhiteSpace(relativePath)) return null;
        try
        {
            var rel = relativePath.Replace('/', '\\');
            // A rooted path, a drive letter or an alternate-stream colon is rejected before it is
            // combined.
            if (Path.IsPathRooted(rel) || rel.IndexOf(':') >= 0) return null;

            // The trailing backslash stops a sibling such as "Models2" from passing the prefix
            // test for "Models".
            var baseFull = Path.GetFullPath(folder.Replace('/', '\\')).TrimEnd('\\') + "\\";
            var full = Path.GetFullPath(Path.Combine(baseFull, rel));
            // The result must be strictly longer than the base, so a path resolving to the folder
            // itself is refused.
            return full.Length > baseFull.Length && full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>The default models folder for a project: sibling of the central ('{parent}\Maquettes Lordador') when workshared, otherwise the per-user fallback.</summary>
    public static string DefaultFolder(bool isWorkshared, string centralUserVisiblePath, string projectName, string documentsFolder)
    {
        if (isWorkshared && IsFileSystemPath(centralUserVisiblePath))
        {
            var parent = Path.GetDirectoryName(centralUserVisiblePath);
            if (!string.IsNullOrEmpty(parent)) return Path.Combine(parent, "Maquettes Lordador");
        }
        return Path.Combine(documentsFolder, "Lordador", "Synthesis", SanitizeSegment(projectName ?? ""));
    }

    /// <summary>True to a real local file path ('C:\…' or a UNC).</summary>
    public static bool IsFileSystemPath(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return false;
        // URL-like paths, such as cloud-model addresses, are not file paths.
        if (p.Contains("://")) return false;
        if (p.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        // A bare "C:" or a drive-relative "C:foo" is rejected; only rooted drive paths are
        // accepted.
        return p.Length >= 3 && char.IsLetter(p[0]) && p[1] == ':' && (p[2] == '\\' || p[2] == '/');
    }

    /// <summary>'Don't touch' matching: normalized path, case-insensitive; '' for anything invalid.</summary>
    public static string NormalizePath(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return string.Empty;
        string full;
        try { full = Path.GetFullPath(p.Replace('/', '\\')); }
        catch (Exception) { full = p.Replace('/', '\\'); }
        return full.TrimEnd('\\').ToLowerInvariant();
    }
}
