/*
 * Keeps downloaded .rfa files in a per-user application-data folder, named by family id. A family
 * is fetched from its URL only when no non-empty copy exists yet. Downloads stream into a .part
 * file, which is renamed into place only after the copy completes. A cancelled or failed download
 * therefore never leaves a partial .rfa that later counts as a cache hit. The size, count and
 * clear members look only at *.rfa files, so stray .part files are ignored.
 */
using System.IO;
using System.Net.Http;
using Serilog;

namespace SmartBrowse.Services.DalrebexBrowse;

/// <summary>
/// Local cache of R2-downloaded family artifacts so placement works offline.
/// Cache key = family id.
/// </summary>
public sealed class FamilyCacheService : IFamilyCacheService
{
    private static readonly HttpClient Http = new();

    private readonly ILogger _logger;
    private readonly string _cacheDir;

    public FamilyCacheService()
    {
        _logger = Log.Logger;
        _cacheDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Lordador", "SmartBrowse", "DalrebexBrowseCache");
    }

    public long CacheSizeBytes
    {
        get
        {
            if (!Directory.Exists(_cacheDir)) return 0;
            long total = 0;
            foreach (var f in Directory.GetFiles(_cacheDir, "*.rfa"))
            {
                // A file that vanishes or cannot be read between listing and measuring is skipped.
                try { total += new FileInfo(f).Length; } catch { /* unreadable — skip */ }
            }
            return total;
        }
    }

    public int CachedFileCount =>
        Directory.Exists(_cacheDir) ? Directory.GetFiles(_cacheDir, "*.rfa").Length : 0;

    public async Task<string> EnsureCachedAsync(
        string familyId,
        string downloadUrl,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(familyId)) throw new ArgumentException("familyId required", nameof(familyId));
        if (string.IsNullOrWhiteSpace(downloadUrl)) throw new ArgumentException("downloadUrl required", nameof(downloadUrl));

        Directory.CreateDirectory(_cacheDir);
        var path = Path.Combine(_cacheDir, familyId + ".rfa");
        // A zero-length file is treated as a miss and downloaded again.
        if (File.Exists(path) && new FileInfo(path).Length > 0)
        {
            _logger.Debug("FamilyCacheService: cache hit {Id}", familyId);
            return path;
        }

        var tmp = path + ".part";
        try
        {
            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory first.
            using (var resp = await Http
                       .GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct)
                       .ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode)
                    throw new InvalidOperationException($"R2 download failed ({(int)resp.StatusCode}) for {familyId}");

                using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
                await src.CopyToAsync(dst, 81920, ct).ConfigureAwait(false);
            }

            // File.Move fails if the target exists, so a file already at the target, such as an
            // empty one left from before, is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            _logger.Information("FamilyCacheService: cached {Id} → {Path}", familyId, path);
            return path;
        }
        catch
        {
            // Removing the partial file is best effort. The original exception is always rethrown.
            try { if (File.Exists(tmp)) File.Delete(tmp); } catch { /* ignore */ }
            throw;
        }
    }

    public void ClearCache()
    {
        if (!Directory.Exists(_cacheDir)) return;
        foreach (var f in Directory.GetFiles(_cacheDir, "*.rfa"))
        {
            try { File.Delete(f); }
            catch (Exception ex) { _logger.Warning(ex, "ClearCache: {F}", f); }
        }
    }
}
