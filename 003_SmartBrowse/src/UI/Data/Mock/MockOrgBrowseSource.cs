/*
 * Returns a fixed organization library of eight families with storage stats, plus an empty trash.
 * Fam gives every family private scope, team membership and a fresh random id, so the ids differ
 * on each GetLibraryAsync call.
 */
using SmartBrowse.Models;

namespace SmartBrowse.UI.Data.Mock;

/// <summary>
/// Canned organization library for the Browse-tab ENTREPRISE panel — design-time only.
/// </summary>
public sealed class MockOrgBrowseSource : IOrgBrowseSource
{
    public Task<OrgLibrarySnapshot> GetLibraryAsync(CancellationToken ct = default)
    {
        var families = new List<CloudFamily>
        {
            Fam("Porte simple", "Luc Bernard", "Portes", 124, 2_400_000, mine: true),
            Fam("Porte double", "Luc Bernard", "Portes", 88, 3_100_000, mine: true),
            Fam("Fenêtre oscillo", "Hugo Petit", "Fenêtres", 312, 1_900_000, mine: false),
            Fam("Luminaire LED", "Claire Moreau", "Éclairage", 540, 1_200_000, mine: false, recommended: true),
            Fam("Diffuseur CVC", "Claire Moreau", "CVC", 210, 2_800_000, mine: false),
            Fam("Radiateur", "Luc Bernard", "CVC", 96, 2_100_000, mine: true),
            Fam("Prise murale", "Nora Blanc", "Électricité", 47, 600_000, deprecated: true),
            Fam("Mobilier bureau", "Hugo Petit", "Mobilier", 178, 4_500_000),
        };
        // MyFamilyCount is a literal rather than a count. It matches the three entries built with
        // mine set to true, so changing those flags means updating it by hand.
        var stats = new OrgLibraryStats
        {
            OrgFamilyCount = families.Count,
            MyFamilyCount = 3,
            StorageUsedBytes = 18_600_000,
            StorageQuotaBytes = 2_147_483_648,
        };
        return Task.FromResult(new OrgLibrarySnapshot { Families = families, Stats = stats });
    }

    /// <summary>
    /// A default-constructed snapshot stands for an empty trash.
    /// </summary>
    public Task<OrgLibrarySnapshot> GetTrashAsync(CancellationToken ct = default) =>
        Task.FromResult(new OrgLibrarySnapshot());

    /// <summary>
    /// Deprecated entries get the deprecated status and an explanatory note; all others are active
    /// with an empty note.
    /// </summary>
    private static CloudFamily Fam(string name, string owner, string category, int downloads, long size,
        bool mine = false, bool recommended = false, bool deprecated = false) => new()
    {
        Id = Guid.NewGuid().ToString("N"),
        Name = name,
        PublishedByName = owner,
        Category = category,
        DownloadsCount = downloads,
        IsMine = mine,
        SizeBytes = size,
        Scope = CloudScope.Private,
        Status = deprecated ? CloudFamilyStatus.Deprecated : CloudFamilyStatus.Active,
        IsRecommended = recommended,
        DeprecatedNote = deprecated ? "Version obsolète — préférer la révision 2024." : string.Empty,
        IsTeamMember = true,
    };
}
