using System;

namespace Production.Services.Data.Bcfzip;

/// <summary>
/// The spelling of a ZIP entry name, and the rules that decide whether a name is safe to follow. Self-contained
/// and pure: the same string comes out on every machine.
/// </summary>
internal static class EntryNames {
    /// <summary>
    /// An entry's full name as a portable relative name, or null when the name is not safe to treat as a location
    /// inside the archive. A backslash reads the same as the forward slash this archive uses; a leading "./" is
    /// dropped; anything rooted, naming a drive or a stream, ending in a slash, or with an empty, "." or ".."
    /// segment is rejected.
    /// </summary>
    public static string? Normalise(string? fullName, int maxChars) {
        if (fullName is null) return null;
        // Backslashes are folded first, so "..\x" meets the same ".." segment check as "../x".
        var name = fullName.Replace('\\', '/');
        // A loop, not one strip, so "././a.png" reduces to "a.png"; the length check follows, so a
        // name of only "./" is rejected as empty.
        while (name.StartsWith("./", StringComparison.Ordinal))
            name = name[2..];
        if (name.Length == 0 || name.Length > maxChars) return null;
        // Any colon is refused, which covers both "C:" and "file:stream" with one test.
        if (name[0] == '/' || name.IndexOf(':') >= 0 || name.IndexOf('\0') >= 0) return null; // rooted, a drive, or an ADS stream
        if (name[^1] == '/') return null;                                                     // names a folder, not a file
        foreach (var part in name.Split('/')) {
            // An empty part catches "a//b", which some extractors would read as rooted.
            if (part.Length == 0 || part == "." || part == "..") return null;                 // absolute-in-disguise or a way up
        }
        return name;
    }

    /// <summary>
    /// A reference exactly as the file wrote it, resolved against its folder to an entry name, or null when it is
    /// not a safe name.
    /// </summary>
    public static string? Resolve(string folder, string? reference) {
        if (reference is null) return null;
        // The reference is normalised alone, before the folder is joined, so it can never climb
        // out of the folder; the folder itself is taken as already safe.
        var name = Normalise(reference.Trim(), 512);
        if (name is null) return null;
        // An empty folder means the archive root, so no leading slash is added.
        return folder.Length != 0 ? folder + "/" + name : name;
    }

    /// <summary>The last segment of an entry name: `subdir/a.png` returns `a.png`.</summary>
    public static string FileNameOf(string entryName) {
        int slash = entryName.LastIndexOf('/');
        return slash < 0 ? entryName : entryName[(slash + 1)..];
    }
}
