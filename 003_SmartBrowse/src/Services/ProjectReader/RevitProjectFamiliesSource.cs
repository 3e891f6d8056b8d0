using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;
using SmartBrowse.Services.Config;
using SmartBrowse.UI.Data;
using ILogger = Serilog.ILogger;

namespace SmartBrowse.Services.ProjectReader;

/// <summary>
/// IProjectFamiliesSource for the Revit app. The registered-project paths are the
/// ISettingsService-persisted list (ProjectFamilyBrowser settings — per-user, independent
/// of file availability). Families per project resolve cache-first (mtime+size stamped,
/// <see cref="IProjectFamiliesCacheStore"/>): unchanged files cost nothing on revisit or
/// restart. A read STILL runs when the file changed or is new, or when forceRescan is set
/// (the Rescan button) — one OpenSourceProject ExternalEvent round trip per project.
/// </summary>
public sealed class RevitProjectFamiliesSource : IProjectFamiliesSource
{
    private readonly IProjectFileReaderService _reader;
    private readonly ISettingsService _settings;
    private readonly IProjectFamiliesCacheStore _cache;
    private readonly ILogger _logger;

    public RevitProjectFamiliesSource(
        IProjectFileReaderService reader,
        ISettingsService settings,
        IProjectFamiliesCacheStore cache,
        ILogger logger)
    {
        _reader = reader;
        _settings = settings;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Registered paths whose files are currently missing are left out but stay in settings.
    /// </summary>
    public Task<IReadOnlyList<ProjectFileEntry>> GetProjectsAsync(CancellationToken ct = default)
        => Task.FromResult<IReadOnlyList<ProjectFileEntry>>(
            LoadPaths().Where(File.Exists)
                .Select(p => new ProjectFileEntry { Name = Path.GetFileName(p), Path = p })
                .ToList());

    public async Task<IReadOnlyList<ProjectFamilyRecord>> GetFamiliesAsync(string projectPath, bool forceRescan = false, CancellationToken ct = default)
    {
        // A missing file returns empty without touching the cache, so its stale entry remains
        // until removal or pruning.
        if (string.IsNullOrWhiteSpace(projectPath) || !File.Exists(projectPath))
            return Array.Empty<ProjectFamilyRecord>();

        // Cache-first (admission): a changed file or an explicit Rescan falls through
        // to the real read.
        if (!forceRescan)
        {
            // A null result means no entry or a stale one; an empty list is a valid hit for a
            // project with no families.
            var cached = _cache.TryGet(projectPath);
            if (cached != null)
            {
                _logger.Debug("Project Families: cache hit for {Path} ({Count} families)", projectPath, cached.Count);
                return cached;
            }
        }

        try
        {
            _logger.Debug("Project Families: reading {Path} (forceRescan={Force})", projectPath, forceRescan);
            var res = await _reader.ReadFamiliesAsync(projectPath, ct).ConfigureAwait(false);
            // Failed reads are never cached, so the next visit tries again.
            if (res.Status != ProjectReadOutcome.Success)
            {
                _logger.Warning("Project Families: skipping {Path} — status {Status}", projectPath, res.Status);
                return Array.Empty<ProjectFamilyRecord>();
            }
            // Race guard: Remove during the read-to-write window must NOT
            // let this Put resurrect the removed project's cache entry.
            if (!IsRegistered(projectPath))
            {
                _logger.Debug("Project Families: {Path} was removed during the read — not cached", projectPath);
                return res.Families;
            }
            _cache.Put(projectPath, res.Families);
            return res.Families;
        }
        catch (System.Exception ex)
        {
            _logger.Error(ex, "Project Families: failed reading {Path}", projectPath);
            return Array.Empty<ProjectFamilyRecord>();
        }
    }

    public async Task<OpenSourceProjectResult> AddProjectAsync(string projectPath, CancellationToken ct = default)
    {
        var res = await _reader.ReadFamiliesAsync(projectPath, ct).ConfigureAwait(false);
        if (res.Status == ProjectReadOutcome.Success)
        {
            // The path is persisted only after a successful read, so unreadable files never get
            // registered.
            PersistPath(projectPath);
            _cache.Put(projectPath, res.Families); // warm the next session
        }
        return res;
    }

    /// <summary>
    /// Every cached project's families, catalog-shaped, without decoding the
    /// thumbnails. Also prunes orphans the settings list no longer accounts for.
    /// </summary>
    public IReadOnlyList<ProjectFamilyRecord> PeekCached()
    {
        var registered = new HashSet<string>(LoadPaths(), StringComparer.OrdinalIgnoreCase);
        var all = _cache.PeekAll();
        // ToList snapshots the orphan paths before Remove changes the cache.
        foreach (var sp in all.Select(f => f.SourcePath).Where(sp => !string.IsNullOrEmpty(sp) && !registered.Contains(sp)).Distinct(StringComparer.OrdinalIgnoreCase).ToList())
        {
            _logger.Information("Project Families: dropping cached families of unregistered source {Path}", sp);
            _cache.Remove(sp);
        }
        // Cached families of registered but currently missing files are hidden without being
        // deleted.
        var present = new HashSet<string>(registered.Where(File.Exists), StringComparer.OrdinalIgnoreCase);
        return all.Where(f => !string.IsNullOrEmpty(f.SourcePath) && present.Contains(f.SourcePath)).ToList();
    }

    // ---------------------------------------------------------------- lifecycle

    /// <summary>True while the project path still sits in the persisted registered list.</summary>
    private bool IsRegistered(string projectPath)
        => LoadPaths().Any(p => string.Equals(p, projectPath, StringComparison.OrdinalIgnoreCase));

    public string GetCacheDirectory()
    {
        try { return Path.GetDirectoryName(_cache.CacheFilePath) ?? string.Empty; }
        catch { return string.Empty; }
    }

    public long GetCacheSizeBytes() => _cache.ComputeSizeBytes();

    public ProjectCacheStatus GetCacheStatus(string projectPath) => _cache.GetStatus(projectPath);

    public BitmapSource TryGetCachedPreview(string sourcePath, long familyId)
        => _cache.TryGetPreview(sourcePath, familyId);

    public Task ClearCacheAsync(CancellationToken ct = default)
    {
        _cache.ClearAll();
        return Task.CompletedTask;
    }

    public Task RemoveProjectAsync(string projectPath, CancellationToken ct = default)
    {
        // Remove the path from the persisted registered-project list, then its cache entry.
        var settings = _settings.Load();
        if (settings.ProjectFamilyBrowser.SavedProjectPaths.RemoveAll(
                p => string.Equals(p, projectPath, StringComparison.OrdinalIgnoreCase)) > 0)
            _settings.Save(settings);
        _cache.Remove(projectPath);
        return Task.CompletedTask;
    }

    private List<string> LoadPaths()
        => _settings.Load().ProjectFamilyBrowser.SavedProjectPaths ?? new List<string>();

    private void PersistPath(string projectPath)
    {
        var settings = _settings.Load();
        var list = settings.ProjectFamilyBrowser.SavedProjectPaths;
        if (!list.Any(p => string.Equals(p, projectPath, StringComparison.OrdinalIgnoreCase)))
        {
            list.Add(projectPath);
            _settings.Save(settings);
        }
    }
}
