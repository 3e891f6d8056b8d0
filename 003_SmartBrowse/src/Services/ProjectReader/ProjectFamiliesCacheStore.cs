using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using SmartBrowse.Models;
using SmartBrowse.UI.Data;
using ILogger = Serilog.ILogger;

namespace SmartBrowse.Services.ProjectReader;

/// <summary>
/// JSON-file project-families cache. One file holds, keyed by project full path, the
/// project's families (type list plus a small preview) and each entry's file stamp.
/// One file rather than one per project so "Clear cache" removes everything in one move.
/// Loaded lazily, written through on every <see cref="Put"/>, under one lock that
/// serialises all reads and writes. A corrupt/missing file, or a schema bump, is simply
/// treated as empty — the cache is disposable.
/// </summary>
public sealed class ProjectFamiliesCacheStore : IProjectFamiliesCacheStore
{
    // v2: per-family small preview PNGs (base64) added alongside the metadata.
    private const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Fixed per-user location under the roaming application-data folder; every instance of this
    /// store reads and writes the same single JSON file.
    /// </summary>
    private readonly string _path;
    private readonly ILogger _logger;
    /// <summary>
    /// Null until the first LoadLocked; after that it is the in-memory copy that every read and
    /// write goes through, so the file is read from disk at most once per instance unless ClearAll
    /// resets it.
    /// </summary>
    private ProjectFamiliesCache _cache;
    private readonly object _gate = new();

    /// <summary>
    /// Per-project decode memo: the first <see cref="TryGet"/> on a fresh entry decodes the
    /// Base64 PNGs and freezes them once; subsequent reads return the memo.
    /// Keyed by path only — not the stamp — and refreshed or dropped explicitly by
    /// <see cref="Put"/>, <see cref="Remove"/> and <see cref="ClearAll"/>.
    /// Guarded by <see cref="_gate"/> alongside the file cache itself.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<ProjectFamilyRecord>> _decoded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Decode memo for the preview pane: one entry per project/family pair, so deselecting and
    /// re-selecting a family doesn't re-decode its PNG. Purged together with
    /// <see cref="_decoded"/>.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _previewMemo = new(StringComparer.OrdinalIgnoreCase);

    public ProjectFamiliesCacheStore(ILogger logger)
    {
        _logger = logger;
        // Per-user %APPDATA%.
        _path = Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "Lordador",
            "SmartBrowse",
            "project-families-cache.json");
    }

    public IReadOnlyList<ProjectFamilyRecord> TryGet(string path)
    {
        // Blank paths never reach the dictionary, so a null key cannot throw inside the lock.
        if (string.IsNullOrWhiteSpace(path)) return null;
        lock (_gate)
        {
            var cache = LoadLocked();
            if (!cache.Projects.TryGetValue(path, out var cp))
            {
                _logger.Debug("Project Families cache: no entry for {Path} (new file)", path);
                return null;
            }
            // A missing file and a changed file both return null; only a changed file is logged,
            // so deleted projects stay quiet.
            if (!IsFreshLocked(cp, path, out var fileExists))
            {
                if (fileExists) _logger.Debug("Project Families cache: {Path} changed on disk — will rescan", path);
                return null;
            }

            // The disk body is already fresh — decode once, memoize, hand back the same list
            // on every later TryGet instead of re-decoding all the Base64 PNGs.
            if (_decoded.TryGetValue(path, out var memo)) return memo;

            // Decoding happens under the lock, so the first read of a large project blocks other
            // callers until every preview PNG is turned into a frozen bitmap.
            var list = cp.Families.Select(f => Decode(f, path)).ToList();
            _decoded[path] = list;
            return list;
        }
    }

    public ProjectCacheStatus GetStatus(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return ProjectCacheStatus.NotScanned;
        lock (_gate)
        {
            var cache = LoadLocked();
            if (!cache.Projects.TryGetValue(path, out var cp))
                return ProjectCacheStatus.NotScanned;
            return IsFreshLocked(cp, path, out _) ? ProjectCacheStatus.Fresh : ProjectCacheStatus.Stale;
        }
    }

    /// <summary>
    /// Decode-memoized preview for one family: served from <see cref="_decoded"/> when
    /// the project's list is already hydrated, otherwise just that family's PNG is read from
    /// the cache (no other family's png turned into a BitmapImage), decoded outside the lock
    /// and memoized via <see cref="_previewMemo"/>.
    /// </summary>
    public BitmapSource TryGetPreview(string path, long familyId)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Key shape is "path|familyId", for example "C:\p\a.rvt|42"; PurgePreviewMemoLocked relies
        // on this exact prefix form.
        var key = path + "|" + familyId;
        string b64;
        lock (_gate)
        {
            // A memoized null is a hit too, so a family without a preview is looked up only once.
            if (_previewMemo.TryGetValue(key, out var hit)) return hit;

            // On a _decoded miss pull just the one png rather than hydrating the
            // whole project list.
            if (_decoded.TryGetValue(path, out var list))
            {
                // Serves the preview already decoded for the hydrated list, so no second bitmap is
                // built for the same family.
                var record = list.FirstOrDefault(r => r.FamilyId == familyId);
                var fromList = record?.Preview;
                _previewMemo[key] = fromList;
                return fromList;
            }

            var cache = LoadLocked();
            // Stays null when the project or family is not cached, and DecodePreview then returns
            // null, which gets memoized.
            b64 = null;
            if (cache.Projects.TryGetValue(path, out var cp))
            {
                var fam = cp.Families.FirstOrDefault(f => f.FamilyId == familyId);
                b64 = fam?.PreviewPng;
            }
        }

        // decode outside the lock
        var preview = DecodePreview(b64);
        // Decoding runs without the lock, so two threads can decode the same key; the first to
        // store wins and the other result is dropped, so every caller sees one instance.
        lock (_gate)
        {
            if (_previewMemo.TryGetValue(key, out var existing))
                return existing; // another thread won the race
            _previewMemo[key] = preview;
            return preview;
        }
    }

    /// <summary>Fresh only when the stored stamps still match the file right now — a changed
    /// mtime OR size OR a missing file all count as stale.</summary>
    private static bool IsFreshLocked(CachedProject cp, string path, out bool fileExists)
    {
        FileInfo fi;
        // The FileInfo constructor throws on malformed paths; that is treated as a missing file
        // and therefore stale.
        try { fi = new FileInfo(path); }
        catch { fileExists = false; return false; }
        fileExists = fi.Exists;
        if (!fileExists) return false;
        // Exact tick and byte equality: a file touched without changing content still forces a
        // rescan.
        return cp.LastWriteUtcTicks == fi.LastWriteTimeUtc.Ticks && cp.Length == fi.Length;
    }

    public void Put(string path, IReadOnlyList<ProjectFamilyRecord> families)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        lock (_gate)
        {
            var cache = LoadLocked();
            // Stamps are taken now, after the scan, so a file edited between the read and this Put
            // is recorded as fresh with the old families.
            long ticks = 0, len = 0;
            try
            {
                var fi = new FileInfo(path);
                if (fi.Exists) { ticks = fi.LastWriteTimeUtc.Ticks; len = fi.Length; }
            }
            catch { /* stamps stay 0 → the entry will read as stale next time */ }

            // Overwrites any earlier entry for the same path; the dictionary key comparison
            // decides whether differently cased paths share one entry.
            cache.Projects[path] = new CachedProject
            {
                LastWriteUtcTicks = ticks,
                Length = len,
                Families = (families ?? System.Array.Empty<ProjectFamilyRecord>()).Select(Encode).ToList(),
            };

            // The caller still holds this exact list — refresh the memo with it so a cold
            // re-read right after a real scan doesn't pay a pointless decode.
            _decoded[path] = (families ?? System.Array.Empty<ProjectFamilyRecord>()).ToList();
            // Any previously memoized previews for this project are now stale relative to
            // the write just done — drop just this path's entries rather than all projects.
            PurgePreviewMemoLocked(path);

            // Every Put rewrites the whole file, so its cost grows with the total number of cached
            // projects.
            SaveLocked(cache);
        }
    }

    /// <summary>
    /// Every family from every cached project, catalog-shaped, hydrated WITHOUT the
    /// Base64 type previews. The search index only needs names, so a UI prime
    /// stays cheap; preview chrome loads per selection.
    /// </summary>
    public IReadOnlyList<ProjectFamilyRecord> PeekAll()
    {
        lock (_gate)
        {
            var cache = LoadLocked();
            var list = new List<ProjectFamilyRecord>();
            foreach (var kv in cache.Projects)
                foreach (var f in kv.Value.Families)
                    list.Add(DecodeLight(f, kv.Key));
            return list;
        }
    }

    /// <summary>Drops one project's entry, its decode memo and its memoized previews.</summary>
    public void Remove(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        lock (_gate)
        {
            var cache = LoadLocked();
            // Only an existing entry triggers memo purging and a file rewrite; removing an unknown
            // path has no effect.
            if (cache.Projects.Remove(path))
            {
                _decoded.Remove(path);
                PurgePreviewMemoLocked(path);
                SaveLocked(cache);
            }
        }
    }

    // ---- lifecycle (folder size / clear cache) ---------------------------

    public string CacheFilePath => _path;

    public long ComputeSizeBytes()
    {
        try
        {
            var fi = new FileInfo(_path);
            // Reports only the JSON file's size, 0 when it is absent or unreadable.
            return fi.Exists ? fi.Length : 0L;
        }
        catch { return 0L; }
    }

    public void ClearAll()
    {
        lock (_gate)
        {
            _decoded.Clear();   // nothing on disk survives this, so no admission left to fall back to
            _previewMemo.Clear();
            // Resets to an empty cache in memory, so a failed delete does not resurrect old
            // entries in this session; the stale file would still be read by a new instance.
            _cache = new ProjectFamiliesCache { SchemaVersion = CurrentSchemaVersion };
            try
            {
                if (File.Exists(_path)) File.Delete(_path);
            }
            catch (System.Exception ex)
            {
                _logger.Error(ex, "Project Families cache: clear-all failed");
            }
        }
    }

    /// <summary>
    /// Drops every <see cref="_previewMemo"/> entry keyed under <paramref name="path"/> —
    /// called from <see cref="Put"/> and <see cref="Remove"/> so the next draw re-fetches.
    /// <see cref="ClearAll"/> wipes the whole dictionary instead.
    /// </summary>
    private void PurgePreviewMemoLocked(string path)
    {
        var prefix = path + "|";
        // ToList materializes the keys before removing, since a Dictionary cannot be modified
        // while being enumerated.
        foreach (var key in _previewMemo.Keys.Where(k => k.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase)).ToList())
            _previewMemo.Remove(key);
    }

    private ProjectFamiliesCache LoadLocked()
    {
        if (_cache != null) return _cache;
        try
        {
            if (File.Exists(_path))
            {
                var json = File.ReadAllText(_path);
                // A JSON "null" body deserializes to null and becomes an empty cache with schema
                // 0, which the version check below then discards.
                var loaded = JsonConvert.DeserializeObject<ProjectFamiliesCache>(json) ?? new ProjectFamiliesCache();
                if (loaded.SchemaVersion != CurrentSchemaVersion)
                {
                    _logger.Debug("Project Families cache: schema {Old} != {New} — discarding",
                        loaded.SchemaVersion, CurrentSchemaVersion);
                    _cache = new ProjectFamiliesCache { SchemaVersion = CurrentSchemaVersion };
                    return _cache;
                }
                _cache = loaded;
                return _cache;
            }
        }
        catch (System.Exception ex)
        {
            _logger.Warning(ex, "Project Families cache load failed — starting empty");
        }
        // Reached when the file is missing or when reading or parsing throws; the bad file is left
        // on disk until the next save replaces it.
        _cache = new ProjectFamiliesCache { SchemaVersion = CurrentSchemaVersion };
        return _cache;
    }

    private void SaveLocked(ProjectFamiliesCache cache)
    {
        // Stamping the version on every save means a file from an older schema is replaced
        // wholesale on the first write.
        cache.SchemaVersion = CurrentSchemaVersion;
        _cache = cache;   // hold the saved version in memory too — no re-read on the next Load
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // A plain overwrite, not write-then-rename: a crash midway leaves a truncated file,
            // which the next load treats as empty.
            File.WriteAllText(_path, JsonConvert.SerializeObject(cache, Formatting.None));
        }
        catch (System.Exception ex)
        {
            _logger.Error(ex, "Project Families cache save failed");
        }
    }

    /// <summary>Record → on-disk shape.</summary>
    private static CachedFamily Encode(ProjectFamilyRecord r) => new()
    {
        FamilyId = r.FamilyId,
        Name = r.Name,
        Category = r.Category,
        Discipline = r.Discipline,
        TypeCount = r.TypeCount,
        HasConflict = r.HasConflict,
        PreviewPng = EncodePreview(r.Preview),
        Types = (r.Types ?? new List<FamilyTypeRecord>())
            .Select(t => new CachedType { TypeId = t.TypeId, Name = t.Name })
            .ToList(),
    };

    /// <summary>On-disk shape → catalog-shaped, already HYDRATED record.</summary>
    private static ProjectFamilyRecord Decode(CachedFamily f, string sourcePath) => new()
    {
        FamilyId = f.FamilyId,
        Name = f.Name,
        Category = f.Category,
        Discipline = f.Discipline,
        TypeCount = f.TypeCount,
        HasConflict = f.HasConflict,
        SourcePath = sourcePath,
        Preview = DecodePreview(f.PreviewPng),
        Types = (f.Types ?? new List<CachedType>())
            .Select(t => new FamilyTypeRecord { TypeId = t.TypeId, Name = t.Name })
            .ToList(),
    };

    /// <summary>Light shape for <see cref="PeekAll"/>: names only, no Base64 decode.</summary>
    private static ProjectFamilyRecord DecodeLight(CachedFamily f, string sourcePath) => new()
    {
        FamilyId = f.FamilyId,
        Name = f.Name,
        Category = f.Category,
        Discipline = f.Discipline,
        TypeCount = f.TypeCount,
        HasConflict = f.HasConflict,
        SourcePath = sourcePath,
        Preview = null,
        Types = (f.Types ?? new List<CachedType>())
            .Select(t => new FamilyTypeRecord { TypeId = t.TypeId, Name = t.Name })
            .ToList(),
    };

    /// <summary>A type thumbnail → PNG base64 for the cache file.</summary>
    private static string EncodePreview(BitmapSource src)
    {
        if (src == null) return null;
        try
        {
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            // Any encode failure yields null, so that family simply has no cached preview.
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return System.Convert.ToBase64String(ms.ToArray());
        }
        catch { return null; }
    }

    /// <summary>PNG base64 → frozen detached BitmapImage (thread-safe, binds off the UI thread too).</summary>
    private static BitmapSource DecodePreview(string b64)
    {
        if (string.IsNullOrEmpty(b64)) return null;
        try
        {
            using var ms = new MemoryStream(System.Convert.FromBase64String(b64));
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole stream during EndInit, which is what lets the MemoryStream be
            // disposed on return.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.StreamSource = ms;
            bi.EndInit();
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // created it.
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }
}
