/*
 * Source of external project files and their family records, backed by a cache with a status per
 * project. GetFamiliesAsync takes an optional forceRescan flag. PeekCached and TryGetCachedPreview
 * read the cache synchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SmartBrowse.Models;

namespace SmartBrowse.UI.Data;

public interface IProjectFamiliesSource
{
    Task<IReadOnlyList<ProjectFileEntry>> GetProjectsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<ProjectFamilyRecord>> GetFamiliesAsync(string projectPath, bool forceRescan = false, CancellationToken ct = default);
    Task<OpenSourceProjectResult> AddProjectAsync(string projectPath, CancellationToken ct = default);
    Task RemoveProjectAsync(string projectPath, CancellationToken ct = default);
    IReadOnlyList<ProjectFamilyRecord> PeekCached();
    string GetCacheDirectory();
    long GetCacheSizeBytes();
    Task ClearCacheAsync(CancellationToken ct = default);
    ProjectCacheStatus GetCacheStatus(string projectPath);
    BitmapSource? TryGetCachedPreview(string sourcePath, long familyId);
}

/// <summary>Estado del caché de un proyecto externo.</summary>
public enum ProjectCacheStatus
{
    /// <summary>
    /// Value zero, so a default ProjectCacheStatus reads as NotScanned.
    /// </summary>
    NotScanned,
    Fresh,
    Stale
}
