/*
 * Loads the organisation library or its trash by running page-followed browse-families calls with
 * scope private and a view of active or trash. It then maps the merged JSON into CloudFamily,
 * OrgFolder and OrgLibraryStats objects. A thrown fetch or a null result yields an empty snapshot
 * instead of an error. Folder counts are recomputed from the fetched families rather than taken
 * from the response.
 */
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Serilog;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;
using SmartBrowse.Services.Cloud;

namespace SmartBrowse.UI.Data;

/// <summary>The "Organisation" tab data from Supabase (<c>browse-families</c>
/// scope=private): families the member's team owns/participates in — private + request +
/// disciplined unified — plus their team's folders + stats. Page-followed (backend cap 200).
/// Drafts/rejected are always excluded server-side; owners also see archived copies.
/// Not signed in / error → an empty <see cref="OrgLibrarySnapshot"/>.</summary>
public sealed class SupabasePrivateBrowseSource(ISupabaseAuthService auth) : IOrgBrowseSource
{
    /// <summary>
    /// One client shared by all instances and passed to every page request.
    /// </summary>
    private static readonly HttpClient Http = new();
    private readonly ISupabaseAuthService _auth = auth ?? throw new ArgumentNullException(nameof(auth));
    private readonly ILogger _logger = Log.Logger;

    /// <summary>
    /// Library and trash differ only in the view value sent along with scope private.
    /// </summary>
    public Task<OrgLibrarySnapshot> GetLibraryAsync(CancellationToken ct = default) => FetchAsync("active", ct);

    public Task<OrgLibrarySnapshot> GetTrashAsync(CancellationToken ct = default) => FetchAsync("trash", ct);

    private async Task<OrgLibrarySnapshot> FetchAsync(string view, CancellationToken ct)
    {
        JObject? data;
        try
        {
            // The loop clones this template for each page and adds the cursor; a null return means
            // some page failed.
            data = await BrowsePageLoop.FetchAllAsync(
                    Http, _auth, new JObject { ["scope"] = "private", ["view"] = view }, _logger, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Every exception type ends here and becomes an empty snapshot, so neither public
            // method throws from the fetch.
            _logger.Warning(ex, "Org browse: not authenticated");
            return new OrgLibrarySnapshot();
        }
        if (data is null) return new OrgLibrarySnapshot();

        var families = new List<CloudFamily>();
        // A missing or non-array families value gives an empty list. Absent strings become empty
        // and numbers zero. Only a status of "deprecated", in any case, maps to Deprecated. Null
        // or empty tags are dropped, and DeletedAt stays null when absent. Scope and IsTeamMember
        // are fixed for every row.
        foreach (var t in data["families"] as JArray ?? new JArray())
            families.Add(new CloudFamily
            {
                Id = (string?)t["id"] ?? string.Empty,
                Name = (string?)t["name"] ?? string.Empty,
                Category = (string?)t["category"] ?? string.Empty,
                Discipline = MapDiscipline((string?)t["discipline"]),
                Scope = CloudScope.Private,
                Tags = (t["tags"] as JArray)?.Select(x => (string?)x).Where(s => !string.IsNullOrEmpty(s))
                    .Cast<string>().ToList() ?? [],
                Status = string.Equals((string?)t["status"], "deprecated", StringComparison.OrdinalIgnoreCase)
                    ? CloudFamilyStatus.Deprecated : CloudFamilyStatus.Active,
                IsRecommended = (bool?)t["isRecommended"] ?? false,
                DeprecatedNote = (string?)t["deprecatedNote"] ?? string.Empty,
                PublishedByName = (string?)t["ownerName"] ?? string.Empty,
                OwnerHandle = (string?)t["ownerHandle"] ?? string.Empty,
                IsTeamMember = true,
                RatingAverage = (double?)t["ratingAverage"] ?? 0,
                RatingCount = (int?)t["ratingCount"] ?? 0,
                DownloadsCount = (int?)t["downloads"] ?? 0,
                IsMine = (bool?)t["isMine"] ?? false,
                SizeBytes = (long?)t["sizeBytes"] ?? 0,
                CreatedAt = (DateTime?)t["createdAt"] ?? default,
                ThumbnailUrl = (string?)t["thumbnailUrl"] ?? string.Empty,
                HasDatasheet = (bool?)t["hasDatasheet"] ?? false,
                FolderId = (string?)t["folderId"] ?? string.Empty,
                DeletedAt = (DateTime?)t["deletedAt"],
            });

        var folders = new List<OrgFolder>();
        // The count parsed here is overwritten just below.
        foreach (var t in data["folders"] as JArray ?? new JArray())
            folders.Add(new OrgFolder
            {
                Id = (string?)t["id"] ?? string.Empty,
                Name = (string?)t["name"] ?? string.Empty,
                ParentId = (string?)t["parentId"] ?? string.Empty,
                Count = (int?)t["count"] ?? 0,
                DeletedAt = (DateTime?)t["deletedAt"],
            });

        // In-folder count per folder, recomputed from the fetched families.
        var counts = families.Where(f => !string.IsNullOrEmpty(f.FolderId))
            .GroupBy(f => f.FolderId).ToDictionary(g => g.Key, g => g.Count());
        // Example: families in folders f1, f1 and none give f1 a count of 2 and every other folder
        // 0; families with an empty FolderId are counted nowhere.
        foreach (var f in folders) f.Count = counts.TryGetValue(f.Id, out var c) ? c : 0;

        OrgLibraryStats? stats = null;
        // Stats stay null unless the body holds a stats object; MyRole falls back to viewer, and
        // LibraryVersion stays null when absent.
        if (data["stats"] is JObject s)
            stats = new OrgLibraryStats
            {
                OrgFamilyCount = (int?)s["orgFamilyCount"] ?? 0,
                MyFamilyCount = (int?)s["myFamilyCount"] ?? 0,
                StorageUsedBytes = (long?)s["storageUsedBytes"] ?? 0,
                StorageQuotaBytes = (long?)s["storageQuotaBytes"] ?? 0,
                LibraryVersion = (long?)s["libraryVersion"],
                MyRole = (string?)s["myRole"] ?? "viewer",
            };

        return new OrgLibrarySnapshot { Families = families, Folders = folders, Stats = stats };
    }

    /// <summary>
    /// Case-insensitive enum parse, e.g. "mep" gives Mep; null or an unmatched name gives Generic.
    /// </summary>
    private static Discipline MapDiscipline(string? s) =>
        Enum.TryParse<Discipline>(s, ignoreCase: true, out var d) ? d : Discipline.Generic;
}
