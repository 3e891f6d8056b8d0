/*
 * Serves two fixed project files and a hard-coded set of families per project for design time,
 * with no file access or real caching. GetFamiliesAsync is the single source of records, and
 * AddProjectAsync, PeekCached and TryGetCachedPreview all rebuild their results through it. Make
 * fills each record with synthesized types and a thumbnail from MockInternalFamiliesDataSource.
 * Path matching differs between methods: the family lookup compares exactly, while the cache
 * status and preview lookup ignore case.
 */
using System.Windows.Media.Imaging;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.UI.Data.Mock;

/// <summary>Design-time IProjectFamiliesSource (FR content names).</summary>
public sealed class MockProjectFamiliesSource : IProjectFamiliesSource
{
    private const string CicPath = @"\\NAS\Projets\CIC\CIC SS2.rvt";
    private const string TourNordPath = @"\\NAS\Projets\TourNord\Tour Nord.rvt";

    /// <summary>
    /// Only the Tour Nord entry is flagged with a conflict.
    /// </summary>
    public Task<IReadOnlyList<ProjectFileEntry>> GetProjectsAsync(CancellationToken ct = default)
    {
        IReadOnlyList<ProjectFileEntry> list = new List<ProjectFileEntry>
        {
            new() { Name = "CIC SS2.rvt", Path = CicPath, FamilyCount = 62, HasConflict = false },
            new() { Name = "Tour Nord.rvt", Path = TourNordPath, FamilyCount = 62, HasConflict = true },
        };
        return Task.FromResult(list);
    }

    public Task<IReadOnlyList<ProjectFamilyRecord>> GetFamiliesAsync(
        string projectPath, bool forceRescan = false, CancellationToken ct = default)
    {
        IReadOnlyList<ProjectFamilyRecord> list;
        // This is a case-sensitive exact match. Any other path, including an unknown one or a
        // differently cased Tour Nord path, falls through to the CIC families, and forceRescan and
        // ct are not used.
        if (projectPath == TourNordPath)
        {
            list = new List<ProjectFamilyRecord>
            {
                Make(3, "Façade rideau", "Curtain Wall", Discipline.Architecture, 2, true, TourNordPath, "window1"),
                Make(4, "Garde-corps verre", "Railings", Discipline.Architecture, 3, false, TourNordPath, "deck"),
            };
        }
        else
        {
            list = new List<ProjectFamilyRecord>
            {
                Make(1, "Poteau circulaire BA", "Struct. Columns", Discipline.Structure, 4, false, CicPath, null),
                Make(2, "Poutre IPE", "Struct. Framing", Discipline.Structure, 6, false, CicPath, null),
            };
        }
        return Task.FromResult(list);
    }

    /// <summary>
    /// Always reports Success with fixed version strings and the families for that path, even when
    /// the path is unknown.
    /// </summary>
    public async Task<OpenSourceProjectResult> AddProjectAsync(string projectPath, CancellationToken ct = default)
    {
        var fams = await GetFamiliesAsync(projectPath, ct: ct).ConfigureAwait(false);
        return new OpenSourceProjectResult(ProjectReadOutcome.Success, fams, "2024", "2024", null);
    }

    public Task RemoveProjectAsync(string projectPath, CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Waits on GetFamiliesAsync, whose tasks are already complete. It concatenates both projects
    /// into four records with ids 1 to 4, CIC first.
    /// </summary>
    public IReadOnlyList<ProjectFamilyRecord> PeekCached()
    {
        var l = new List<ProjectFamilyRecord>();
        foreach (var p in new[] { CicPath, TourNordPath })
            l.AddRange(GetFamiliesAsync(p).GetAwaiter().GetResult());
        return l;
    }
    public string GetCacheDirectory() => @"%APPDATA%\Lordador\SmartBrowse";
    public long GetCacheSizeBytes() => 0;
    public Task ClearCacheAsync(CancellationToken ct = default) => Task.CompletedTask;
    /// <summary>
    /// Returns Fresh for the two known paths in any casing and NotScanned otherwise.
    /// </summary>
    public ProjectCacheStatus GetCacheStatus(string projectPath) =>
        string.Equals(projectPath, CicPath, StringComparison.OrdinalIgnoreCase)
        || string.Equals(projectPath, TourNordPath, StringComparison.OrdinalIgnoreCase)
            ? ProjectCacheStatus.Fresh
            : ProjectCacheStatus.NotScanned;

    /// <summary>
    /// Builds all four records anew on each call. It returns null when no record matches both the
    /// id and the path.
    /// </summary>
    public BitmapSource? TryGetCachedPreview(string sourcePath, long familyId) =>
        PeekCached().FirstOrDefault(f => f.FamilyId == familyId
                                        && string.Equals(f.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase))?.Preview;

    /// <summary>
    /// typeCount sets TypeCount and is also the count passed to SynthesizeTypes. The thumb key goes
    /// to LoadThumb, which receives null for the CIC families.
    /// </summary>
    private static ProjectFamilyRecord Make(
        long id, string name, string category, Discipline disc, int typeCount, bool hasConflict,
        string sourcePath, string? thumb) => new()
    {
        FamilyId = id, Name = name, Category = category, Discipline = disc,
        TypeCount = typeCount,
        SourcePath = sourcePath, HasConflict = hasConflict,
        Types = MockInternalFamiliesDataSource.SynthesizeTypes(id, name, 0, typeCount),
        Preview = MockInternalFamiliesDataSource.LoadThumb(thumb)
    };
}
