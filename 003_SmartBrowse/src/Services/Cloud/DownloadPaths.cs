using System;
using System.IO;
using System.Linq;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Where cloud downloads are written under the download root, and how the after-download mode is
/// stored. Layout: <c>root\Community\&lt;owner&gt;\&lt;family&gt;.rfa</c> or
/// <c>root\Manufacturers\&lt;brand&gt;\&lt;family&gt;.rfa</c>; a family's documents go to
/// <c>…\&lt;owner or brand&gt;\Documents\&lt;family&gt;</c>.
/// </summary>
public static class DownloadPaths
{
    private const string SaveValue = "save";
    private const string LoadValue = "load";

    /// <summary>"save" (any case) is Save; anything else, null included, is Load.</summary>
    public static AfterDownloadMode ParseMode(string? value) =>
        string.Equals(value?.Trim(), SaveValue, StringComparison.OrdinalIgnoreCase)
            ? AfterDownloadMode.Save
            : AfterDownloadMode.Load;

    public static string ModeValue(AfterDownloadMode mode) =>
        mode == AfterDownloadMode.Save ? SaveValue : LoadValue;

    /// <summary>
    /// Full path of the readable copy of a family, or empty when the root or the name is missing.
    /// </summary>
    public static string FamilyPath(string? root, bool isManufacturer, string? ownerOrBrand, string? familyName)
    {
        var folder = OwnerFolder(root, isManufacturer, ownerOrBrand);
        var name = Segment(familyName);
        if (folder.Length == 0 || name.Length == 0) return string.Empty;
        if (name.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return Path.Combine(folder, name + ".rfa");
    }

    /// <summary>
    /// Folder that receives the documents (datasheets…) of one family, or empty when the root or
    /// the name is missing.
    /// </summary>
    public static string DocumentsFolder(string? root, bool isManufacturer, string? ownerOrBrand, string? familyName)
    {
        var folder = OwnerFolder(root, isManufacturer, ownerOrBrand);
        var name = Segment(familyName);
        if (folder.Length == 0 || name.Length == 0) return string.Empty;
        return Path.Combine(folder, "Documents", name);
    }

    private static string OwnerFolder(string? root, bool isManufacturer, string? ownerOrBrand)
    {
        if (string.IsNullOrWhiteSpace(root)) return string.Empty;
        var owner = Segment(ownerOrBrand);
        if (owner.Length == 0) owner = "Unknown";
        return Path.Combine(root.Trim(), isManufacturer ? "Manufacturers" : "Community", owner);
    }

    /// <summary>
    /// One path segment: characters invalid in a Windows file name become '_', and trailing dots
    /// and spaces (which Windows drops) are trimmed.
    /// </summary>
    private static string Segment(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        const string invalid = "<>:\"/\\|?*";
        var chars = text.Trim().Select(c => c < 32 || invalid.IndexOf(c) >= 0 ? '_' : c).ToArray();
        var s = new string(chars).TrimEnd('.', ' ');
        return s is "." or ".." ? string.Empty : s;
    }
}
