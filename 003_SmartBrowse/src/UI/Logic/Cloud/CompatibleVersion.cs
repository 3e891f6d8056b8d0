using System;
using System.Collections.Generic;
using System.Linq;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Which revision of a shared family to hand over when the model is not
/// authored for the session's release. Pure selection over the detail's
/// versions, so the picker and the pin stay covered by tests without a
/// host or a network.
/// </summary>
public static class CompatibleVersion
{
    /// <summary>
    /// Whether the current version is off the running release. An unknown
    /// release on either side means there is nothing to compare, so the
    /// download fails as it always has rather than guessing a target.
    /// </summary>
    public static bool NeedsResolution(CloudFamilyItem? row, string? runningYear)
    {
        if (row == null) return false;
        var family = RevitYear.Normalize(row.RevitVersion);
        var running = RevitYear.Normalize(runningYear);
        // A release that normalizes to empty on either side means no resolution, and the download
        // proceeds unchanged.
        if (family.Length == 0 || running.Length == 0) return false;
        return !RevitYear.IsCompatible(family, running);
    }

    /// <summary>
    /// The revision to pin for the running release: the newest version the
    /// release can open, or null when no revision can open there.
    /// </summary>
    public static FamilyVersionInfo? Pick(IEnumerable<FamilyVersionInfo>? versions, string? runningYear)
    {
        // Without a known running release nothing is picked rather than guessing.
        if (versions == null || RevitYear.Normalize(runningYear).Length == 0)
            return null;
        // Versions with no id are skipped because they cannot be pinned; ties on version number go
        // to the newest creation time.
        return versions
            .Where(v => v != null && !string.IsNullOrEmpty(v.Id) && RevitYear.IsCompatible(v.RevitVersion, runningYear))
            .OrderByDescending(v => v.VersionNumber)
            .ThenByDescending(v => v.CreatedAt)
            .FirstOrDefault();
    }
}
