using System.Collections.Generic;

namespace SmartBrowse.Models;

/// <summary>
/// Organization Library overview — counter cards + storage-quota bar.
/// </summary>
public sealed class OrgLibraryStats
{
    public int OrgFamilyCount { get; set; }
    public int MyFamilyCount { get; set; }
    public long StorageUsedBytes { get; set; }
    public long StorageQuotaBytes { get; set; }
    /// <summary>
    /// Null when no version was reported, which is different from version zero.
    /// </summary>
    public long? LibraryVersion { get; set; }

    /// <summary>
    /// The caller's role in the active org (owner | admin | viewer); "viewer" by default.
    /// </summary>
    public string MyRole { get; set; } = "viewer";
}

/// <summary>
/// Bundled read result for the org Library screen: folders + families, plus stats. Stats is
/// null when it could not be read.
/// </summary>
public sealed class OrgLibrarySnapshot
{
    /// <summary>
    /// Folders and Families default to empty lists; only Stats uses null to mean "not read".
    /// </summary>
    public IReadOnlyList<OrgFolder> Folders { get; set; } = new List<OrgFolder>();
    public IReadOnlyList<CloudFamily> Families { get; set; } = new List<CloudFamily>();
    public OrgLibraryStats? Stats { get; set; }
}
