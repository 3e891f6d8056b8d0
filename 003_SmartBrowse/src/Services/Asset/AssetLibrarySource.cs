/*
 * Keeps a list of folder-based family libraries in settings and, for each one, an index of its
 * .rfa files in AssetIndexStore, and turns these into AssetRecord objects for callers. Adding or
 * reindexing a source walks the folder tree and saves index entries under the source id. It then
 * updates the settings list and raises SourcesChanged. Category, discipline and type names are
 * filled in lazily by ExtractFileAsync, which writes them back into the stored entry, and
 * reindexing carries them over for files still present. The two read methods first try to seed a
 * default Autodesk library, which is done at most once per DefaultLibraryOffered flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models;
using SmartBrowse.Services.Config;
using SmartBrowse.Services.Revit;
using SmartBrowse.UI.Data;
using SourceType = SmartBrowse.Models.LibrarySourceType;

namespace SmartBrowse.Services.Asset;

public sealed class AssetLibrarySource : IAssetLibrarySource
{
    private readonly ISettingsService _settings;
    private readonly ILibraryMetadataService _metadata;
    /// <summary>
    /// Holds one saved index per source, keyed by the source id that AddSourceCore generates.
    /// </summary>
    private readonly AssetIndexStore _store = new();
    /// <summary>
    /// Stops two concurrent read calls from both seeding the default library and adding it twice.
    /// </summary>
    private readonly object _defaultLibraryLock = new();

    public event EventHandler SourcesChanged;

    public AssetLibrarySource(ISettingsService settings, ILibraryMetadataService metadata)
    {
        _settings = settings;
        _metadata = metadata;
    }

    /// <summary>
    /// Each access calls Load. Methods that change sources load and save their own settings object
    /// instead of going through this property.
    /// </summary>
    private List<LibrarySource> Sources => _settings.Load().AssetBrowser.Sources;

    public Task<IReadOnlyList<LibrarySource>> GetSourcesAsync(CancellationToken ct = default)
    {
        EnsureDefaultLibrary();
        var sources = Sources;
        // IsOnline is recomputed on every call from whether the root folder exists, and it is not
        // saved here.
        foreach (var s in sources)
            s.IsOnline = SafeExists(s.RootPath);
        return Task.FromResult<IReadOnlyList<LibrarySource>>(sources.ToList());
    }

    public Task<IReadOnlyList<AssetRecord>> GetAssetsAsync(CancellationToken ct = default)
    {
        EnsureDefaultLibrary();
        var list = new List<AssetRecord>();
        // Disabled sources are skipped, but offline ones still return their stored entries because
        // no folder check is made here.
        foreach (var source in Sources.Where(s => s.IsEnabled))
        {
            foreach (var entry in _store.Load(source.Id))
                list.Add(ToRecord(source, entry));
        }
        return Task.FromResult<IReadOnlyList<AssetRecord>>(list);
    }

    public Task<SourceMutationResult> AddSourceAsync(string folderPath, CancellationToken ct = default)
    {
        // The display name is the folder's last segment. A null path reaches AddSourceCore as null
        // and fails with Error_FolderNotFound.
        var result = AddSourceCore(folderPath, LeafName(folderPath ?? string.Empty), raiseEvent: true);
        return Task.FromResult(result);
    }

    private void EnsureDefaultLibrary()
    {
        lock (_defaultLibraryLock)
        {
            var settings = _settings.Load();
            // Once the flag is set this returns at once. While no folder resolves or adding fails,
            // the flag stays unset, so every read call repeats the lookup.
            if (settings.AssetBrowser.DefaultLibraryOffered)
                return;

            // The user already has sources, so the offer is marked as done without adding
            // anything.
            if (settings.AssetBrowser.Sources.Count > 0)
            {
                settings.AssetBrowser.DefaultLibraryOffered = true;
                _settings.Save(settings);
                return;
            }

            try
            {
                var folder = AutodeskLibraryLocator.Resolve(
                    RevitContext.VersionNumber,
                    RevitContext.LanguageName);
                if (string.IsNullOrEmpty(folder))
                {
                    Log.Debug("AssetLibrarySource: no Autodesk library resolved to seed");
                    return;
                }

                var display = AutodeskLibraryLocator.DisplayNameFor(RevitContext.VersionNumber, folder);
                // No SourcesChanged event is raised, because seeding runs inside GetSourcesAsync
                // and GetAssetsAsync.
                var result = AddSourceCore(folder, display, raiseEvent: false);
                if (result.Success)
                {
                    // Settings are loaded again so the flag is set on settings that already hold
                    // the source AddSourceCore saved, rather than on the object read before that
                    // call.
                    var reloaded = _settings.Load();
                    reloaded.AssetBrowser.DefaultLibraryOffered = true;
                    _settings.Save(reloaded);
                    Log.Information(
                        "AssetLibrarySource: seeded default Autodesk library {Folder} ({Count} families)",
                        folder, result.FamilyCount);
                }
                else
                {
                    Log.Debug(
                        "AssetLibrarySource: default Autodesk library seed skipped ({Folder}) — {Reason}",
                        folder, result.ErrorKey);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged. The flag stays unset, so the next read call tries
                // again.
                Log.Warning(ex, "AssetLibrarySource: default library seeding failed");
            }
        }
    }

    private SourceMutationResult AddSourceCore(string folderPath, string displayName, bool raiseEvent)
    {
        // Checks the folder, enumerates its .rfa files, writes the index under a new id, and only
        // then appends the settings entry that points at that index.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return SourceMutationResult.Fail("Error_FolderNotFound");

        var rfaFiles = SafeEnumerateRfa(folderPath);
        if (rfaFiles.Count == 0)
            return SourceMutationResult.Fail("Error_NoRfaFound");

        // A fresh 32-hex-digit id is made on every call. Adding the same folder twice gives two
        // separate sources with separate indexes.
        var sourceId = Guid.NewGuid().ToString("N");
        // New entries are unextracted and carry only path, name, size and timestamp.
        var entries = rfaFiles.Select(p => Discover(p, folderPath)).ToList();
        _store.Save(sourceId, entries);

        var settings = _settings.Load();
        // Priority is the count before the add, so with three existing sources the new one gets 3
        // and sorts last. A path starting with two backslashes is marked Network.
        settings.AssetBrowser.Sources.Add(new LibrarySource
        {
            Id = sourceId,
            Name = displayName,
            RootPath = folderPath,
            IsEnabled = true,
            IsOnline = true,
            SourceType = IsUnc(folderPath) ? SourceType.Network : SourceType.Local,
            FamilyCount = entries.Count,
            LastIndexedAt = DateTime.Now,
            Priority = settings.AssetBrowser.Sources.Count
        });
        _settings.Save(settings);

        if (raiseEvent)
            RaiseSourcesChanged();

        return SourceMutationResult.Ok(sourceId, entries.Count, 0);
    }

    public Task<SourceMutationResult> ReindexSourceAsync(string sourceId, CancellationToken ct = default)
    {
        // Looks up the source, rewalks its folder and replaces the whole index. Files gone from
        // disk drop out, and new files come in unextracted.
        var src = Sources.FirstOrDefault(s => s.Id == sourceId);
        if (src == null || !Directory.Exists(src.RootPath))
            return Task.FromResult(SourceMutationResult.Fail("Error_FolderNotFound"));

        // Only extracted entries are kept, keyed by path ignoring case, so their metadata can be
        // reused.
        var existing = _store.Load(sourceId).Where(e => e.IsExtracted)
            .ToDictionary(e => e.FilePath, StringComparer.OrdinalIgnoreCase);

        var rfaFiles = SafeEnumerateRfa(src.RootPath);
        var entries = rfaFiles.Select(p =>
        {
            // Size and timestamp are refreshed from disk, while matched metadata is copied over as
            // is rather than extracted again.
            var fresh = Discover(p, src.RootPath);
            if (existing.TryGetValue(p, out var old))
            {
                fresh.IsExtracted = true;
                fresh.Category = old.Category;
                fresh.Discipline = old.Discipline;
                fresh.IsAnnotation = old.IsAnnotation;
                fresh.RevitVersion = old.RevitVersion;
                fresh.TypeNames = old.TypeNames;
            }
            return fresh;
        }).ToList();

        _store.Save(sourceId, entries);

        var settings = _settings.Load();
        // If the source is no longer in the freshly loaded settings, its count and time are left
        // alone, but the index is still saved and the event still fires.
        var s = settings.AssetBrowser.Sources.FirstOrDefault(x => x.Id == sourceId);
        if (s != null)
        {
            s.FamilyCount = entries.Count;
            s.LastIndexedAt = DateTime.Now;
            _settings.Save(settings);
        }

        RaiseSourcesChanged();
        return Task.FromResult(SourceMutationResult.Ok(sourceId, entries.Count, 0));
    }

    public Task RemoveSourceAsync(string sourceId, CancellationToken ct = default)
    {
        var settings = _settings.Load();
        // An unknown id removes nothing, yet settings are still saved, the store delete is still
        // called and the event is still raised.
        settings.AssetBrowser.Sources.RemoveAll(s => s.Id == sourceId);
        _settings.Save(settings);
        _store.Delete(sourceId);
        RaiseSourcesChanged();
        return Task.CompletedTask;
    }

    public Task<bool> ToggleSourceAsync(string sourceId, CancellationToken ct = default)
    {
        var settings = _settings.Load();
        var s = settings.AssetBrowser.Sources.FirstOrDefault(x => x.Id == sourceId);
        if (s == null)
            return Task.FromResult(false);

        // The new state is returned, but false is also returned for an unknown id.
        s.IsEnabled = !s.IsEnabled;
        _settings.Save(settings);
        RaiseSourcesChanged();
        return Task.FromResult(s.IsEnabled);
    }

    public async Task<bool> ExtractFileAsync(AssetRecord record, CancellationToken ct = default)
    {
        // A null record, or one already extracted, counts as success without calling the metadata
        // service.
        if (record == null || record.IsExtracted)
            return true;

        try
        {
            // Only the first result of the one-file request is used. An empty result gives false
            // and leaves the record unchanged.
            var parts = await _metadata.ExtractAsync(new[] { record.FilePath }, ct).ConfigureAwait(false);
            var atom = parts.FirstOrDefault();
            if (atom == null)
                return false;

            // Discipline and the annotation flag are derived from the category rather than read
            // from the file.
            var m = LibraryDisciplineMap.Resolve(atom.Category);
            record.Category = atom.Category ?? string.Empty;
            record.Discipline = m.Discipline;
            record.IsAnnotation = m.IsAnnotation;
            record.RevitVersion = atom.Version ?? string.Empty;
            record.Types = atom.TypeNames.Select(t => new FamilyTypeRecord { Name = t }).ToList();
            record.IsExtracted = true;

            // The record is changed in place first, then the matching stored entry is updated so
            // later loads see the metadata.
            PersistExtracted(record);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as false.
            Log.Error(ex, "AssetLibrarySource: lazy extract failed for {Path}", record.FilePath);
            return false;
        }
    }

    private static AssetIndexEntry Discover(string path, string root)
    {
        // If FileInfo fails, ticks and size stay 0, and ToRecord turns the zero ticks into
        // DateTime.MinValue.
        long ticks = 0;
        double mb = 0;
        try
        {
            var fi = new FileInfo(path);
            ticks = fi.LastWriteTime.Ticks;
            // Bytes are converted to megabytes, rounded to one decimal place. For example,
            // 1,572,864 bytes gives 1.5.
            mb = Math.Round(fi.Length / 1024.0 / 1024.0, 1);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "AssetLibrarySource: FileInfo failed for {Path}", path);
        }

        return new AssetIndexEntry
        {
            FilePath = path,
            RelativeFolder = RelativeFolderOf(path, root),
            Name = Path.GetFileNameWithoutExtension(path),
            IsExtracted = false,
            Category = string.Empty,
            FileSizeMb = mb,
            LastModifiedTicks = ticks,
            TypeNames = new List<string>()
        };
    }

    private void PersistExtracted(AssetRecord record)
    {
        // Loads, changes and resaves the whole index for the source, matching the entry by path
        // ignoring case.
        var entries = _store.Load(record.SourceId).ToList();
        var entry = entries.FirstOrDefault(e =>
            string.Equals(e.FilePath, record.FilePath, StringComparison.OrdinalIgnoreCase));
        // If the entry has gone, for instance because a reindex dropped the file, nothing is
        // saved.
        if (entry == null)
            return;

        entry.IsExtracted = true;
        entry.Category = record.Category;
        entry.Discipline = record.Discipline;
        entry.IsAnnotation = record.IsAnnotation;
        entry.RevitVersion = record.RevitVersion;
        entry.TypeNames = record.Types.Select(t => t.Name).ToList();
        _store.Save(record.SourceId, entries);
    }

    private static AssetRecord ToRecord(LibrarySource src, AssetIndexEntry e)
    {
        // Entries stored without a relative folder have it computed from the source root.
        var rel = string.IsNullOrEmpty(e.RelativeFolder)
            ? RelativeFolderOf(e.FilePath, src.RootPath)
            : e.RelativeFolder;
        // An entry with a non-empty category counts as extracted even when its flag is false.
        var extracted = e.IsExtracted || !string.IsNullOrEmpty(e.Category);
        return new AssetRecord
        {
            Id = src.Id + "|" + e.FilePath,
            SourceId = src.Id,
            SourceName = src.Name,
            FilePath = e.FilePath,
            RelativeFolder = rel,
            IsExtracted = extracted,
            Name = e.Name,
            DisplayName = e.Name,
            Category = e.Category,
            Discipline = e.Discipline,
            IsAnnotation = e.IsAnnotation,
            RevitVersion = e.RevitVersion,
            MinRevitVersion = e.RevitVersion,
            FileSizeMb = e.FileSizeMb,
            LastModified = e.LastModifiedTicks > 0
                ? new DateTime(e.LastModifiedTicks)
                : DateTime.MinValue,
            Types = e.TypeNames.Select(t => new FamilyTypeRecord { Name = t }).ToList()
        };
    }

    private static string RelativeFolderOf(string path, string root)
    {
        try
        {
            // Example: root C:\Lib\ and path C:\Lib\Doors\Wood\x.rfa trim to C:\Lib and
            // C:\Lib\Doors\Wood, which gives Doors\Wood.
            var dir = Path.GetDirectoryName(path) ?? string.Empty;
            if (string.IsNullOrEmpty(root))
                return string.Empty;
            var trimmedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // A file directly in the root, or a path whose directory does not start with the root,
            // gets an empty folder.
            if (dir.Length <= trimmedRoot.Length)
                return string.Empty;
            if (!dir.StartsWith(trimmedRoot, StringComparison.OrdinalIgnoreCase))
                return string.Empty;
            return dir.Substring(trimmedRoot.Length)
                      .Trim(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Every folder below the root, skipping those that cannot be read, with the
    /// attributes and name matching of <see cref="SearchOption.AllDirectories"/>.</summary>
    internal static readonly EnumerationOptions RfaTree = new() { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0, MatchType = MatchType.Win32 };

    private static List<string> SafeEnumerateRfa(string folderPath)
    {
        try
        {
            // Unreadable subfolders are skipped rather than ending the walk.
            return Directory
                .EnumerateFiles(folderPath, "*.rfa", RfaTree)
                .Where(p => !Path.GetFileName(p).StartsWith("~", StringComparison.Ordinal))
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AssetLibrarySource: enumerate failed for {Path}", folderPath);
            // An enumeration error gives an empty list, which AddSourceCore reports as
            // Error_NoRfaFound.
            return new List<string>();
        }
    }

    private static bool SafeExists(string path)
    {
        // An empty path, or any exception, is treated as offline.
        try { return !string.IsNullOrEmpty(path) && Directory.Exists(path); }
        catch { return false; }
    }

    private static bool IsUnc(string path) =>
        path != null && path.StartsWith(@"\\", StringComparison.Ordinal);

    private static string LeafName(string folderPath)
    {
        // Trailing separators are trimmed first, so D:\Families\ gives Families. When no leaf
        // remains, the full path is used instead.
        var leaf = Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        return string.IsNullOrEmpty(leaf) ? folderPath : leaf;
    }

    public string GetCacheDirectory() => _store.Directory;

    public long GetCacheSizeBytes() => _store.ComputeSizeBytes();

    public Task ClearIndexCacheAsync(CancellationToken ct = default)
    {
        // Sources stay in settings with their enabled state. Only the index data, family counts
        // and index times are reset.
        _store.ClearAll();
        var settings = _settings.Load();
        foreach (var s in settings.AssetBrowser.Sources)
        {
            s.FamilyCount = 0;
            s.LastIndexedAt = null;
        }
        _settings.Save(settings);
        RaiseSourcesChanged();
        return Task.CompletedTask;
    }

    private void RaiseSourcesChanged()
    {
        // Handlers run synchronously on the thread that made the change.
        SourcesChanged?.Invoke(this, EventArgs.Empty);
    }
}
