using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.Load;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Logic.Cloud;
using FamilyDetail = SmartBrowse.Models.Cloud.FamilyDetail;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// The cloud download chain. <see cref="DownloadAsync"/> downloads a family (an unpinned
/// card first resolves the version that opens in the running Revit year) to the shared
/// cache, writes a readable copy under the download folder, loads it through the SAME load
/// service the local grid uses, then places it.
/// </summary>
public sealed partial class CloudDownloadChain : ObservableObject
{
    private readonly IDalrebexApiClient? _api;
    private readonly IFamilyCacheService? _cache;
    private readonly ISmartLoadService? _load;
    private readonly IFamilyDetailClient? _detailClient;
    private readonly Func<string>? _runningYear;

    public CloudDownloadChain() { }

    public CloudDownloadChain(
        IDalrebexApiClient? api,
        IFamilyCacheService? cache,
        ISmartLoadService? load,
        IFamilyDetailClient? detailClient,
        Func<string>? runningYear)
    {
        _api = api;
        _cache = cache;
        _load = load;
        _detailClient = detailClient;
        _runningYear = runningYear;
    }

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private string _downloadStatus = string.Empty;

    [ObservableProperty]
    private string _lastSavedFolder = string.Empty;

    /// <summary>Show a transient notice in the download status area (for example a
    /// paid-license pointer for an owner-protected family); it clears after 4s.</summary>
    public void ShowNotice(string text)
    {
        DownloadStatus = text ?? string.Empty;
        LastSavedFolder = string.Empty;
        _ = AutoClearStatusAsync();
    }

    [RelayCommand]
    private void OpenLastSavedFolder()
    {
        if (string.IsNullOrEmpty(LastSavedFolder)) return;
        try
        {
            System.IO.Directory.CreateDirectory(LastSavedFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(LastSavedFolder)
            { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Cloud download: could not open {Folder}", LastSavedFolder);
        }
    }

    public async Task DownloadAsync(CloudFamilyItemViewModel item, string? versionId)
    {
        if (item is null || string.IsNullOrWhiteSpace(item.Id)) return;
        if (_api is null || _cache is null || _load is null)
        {
            Log.Information("Cloud download: not wired (preview) — {Name}", item.Name);
            return;
        }
        LastSavedFolder = string.Empty;
        FamilyLoadResult? res = null;
        IsDownloading = true;
        try
        {
            DownloadStatus = CloudText.LF("MfgW_Downloading", item.Name);
            // An unpinned card resolves the running year's compatible build first, so the
            // download fetches a file the running Revit can open.
            if (string.IsNullOrEmpty(versionId))
            {
                // Null here is allowed: the URL request below then asks for the latest version
                // instead of a pinned one.
                versionId = await ResolveCompatibleVersionAsync(item).ConfigureAwait(true);
            }

            var url = await _api.GetDownloadUrlAsync(item.Id, versionId).ConfigureAwait(true);

            // The key includes the card's UpdatedAt, so a family republished under the same id and
            // version misses the old cache entry.
            var key = CacheKey.For(item.Id, versionId, item.Model.UpdatedAt);
            var cachePath = await _cache.EnsureCachedAsync(key, url).ConfigureAwait(true);

            // Before the load, write ONE readable copy under the download folder so a reload
            // from the user's disk does not depend on the cloud cache. The load then targets
            // that copy.
            var rootFolder = SmartBrowse.Infrastructure.DownloadPreferences.Folder;
            var mode = SmartBrowse.Infrastructure.DownloadPreferences.AfterDownload;
            var isManufacturer = item.Model.IsManufacturer;
            var ownerOrBrand = isManufacturer ? item.Model.ManufacturerName : item.Model.OwnerName;
            // File copying runs off the UI thread; the continuation returns to it because the
            // status properties below are bound.
            var readablePath = await Task.Run(
                    () => TryWriteReadableCopy(cachePath, rootFolder, isManufacturer, ownerOrBrand, item.Name))
                .ConfigureAwait(true);
            // A failed copy is not fatal: the load falls back to the cache file, and the status
            // text names the download folder that could not be written.
            var copyFailed = readablePath is null;
            if (!copyFailed) LastSavedFolder = System.IO.Path.GetDirectoryName(readablePath) ?? string.Empty;

            // "Save without loading": the readable copy IS the file — no Revit-side import.
            if (mode == AfterDownloadMode.Save)
            {
                DownloadStatus = copyFailed
                    ? CloudText.LF("Cloud_SaveFailed", rootFolder)
                    : CloudText.LF("Cloud_SavedTo", LastSavedFolder);
                if (!copyFailed) item.BumpDownloads();
                return; // finally still runs the status auto-clear
            }

            // Same load service the local grid uses, then placed by the shared placement flow.
            var loadPath = copyFailed ? cachePath : readablePath!;
            res = await _load.LoadFamilyAsync(new FamilyLoadRequest(loadPath, false, item.Name))
                              .ConfigureAwait(true);
            // A null result is treated like a failure and reaches the else branch, which logs its
            // null message.
            if (res is not null && res.Success)
            {
                DownloadStatus = copyFailed
                    ? CloudText.LF("Cloud_LoadedCopyFailed", rootFolder)
                    : CloudText.L("MfgW_Loaded");
                item.BumpDownloads();
            }
            else if (res is not null && res.Cancelled)
            {
                // Cancelled by the user's own load dialog: the readable copy (when there is
                // one) stays put, so the family is still on disk even though the insert
                // was cancelled.
                DownloadStatus = copyFailed
                    ? CloudText.L("MfgW_LoadKept") + " " + CloudText.LF("Cloud_CopyNotSaved", rootFolder)
                    : CloudText.L("MfgW_LoadKept");
            }
            else
            {
                DownloadStatus = copyFailed
                    ? CloudText.L("MfgW_LoadFailed") + " " + CloudText.LF("Cloud_CopyNotSaved", rootFolder)
                    : CloudText.L("MfgW_LoadFailed");
                Log.Warning("Cloud download: load failed for {Name}: {Msg}", item.Name, res?.Message);
            }
        }
        catch (VersionNotFoundException vnf)
        {
            Log.Warning(vnf, "Cloud download: version {Version} of {Name} not found", versionId, item.Name);
            DownloadStatus = CloudText.L("MfgW_VersionNotFound");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Cloud download: failed for {Name}", item.Name);
            DownloadStatus = CloudText.L("MfgW_LoadFailed");
        }
        finally
        {
            // This runs on every exit, including the early return for "Save", so the spinner
            // always stops and the status always gets its timed clear.
            IsDownloading = false;
            _ = AutoClearStatusAsync();
        }

        // Place the just-loaded symbol through the SAME flow the local grid uses.
        // Best-effort; the family is already loaded even if placement can't proceed.
        if (res is not null && res.Success)
        {
            try
            {
                await SmartBrowse.Infrastructure.PostDownloadPlacement.TryPlaceAsync(res.TypeId,
                    lifted => _load.EnterPlacementAsync(lifted)).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Cloud download: placement after download failed for {Name}", item.Name);
            }
        }
    }

    /// <summary>Save the cache file to the readable root at the path given by
    /// <see cref="DownloadPaths.FamilyPath"/>, via a <c>.part</c> sibling + a move so the user
    /// never sees a half-written file. Returns the final path, or <c>null</c> when the copy
    /// could not be done (disk, permission, path length) — the cache file remains the fallback.</summary>
    private static string? TryWriteReadableCopy(
        string cachePath,
        string rootFolder,
        bool isManufacturer,
        string? ownerOrBrand,
        string familyName)
    {
        string? destination = null;
        string? part = null;
        try
        {
            destination = DownloadPaths.FamilyPath(rootFolder, isManufacturer, ownerOrBrand, familyName);
            // An empty destination from the path builder means no readable copy; the caller then
            // loads from the cache.
            if (string.IsNullOrEmpty(destination)) return null;
            part = destination + ".part";
            // The destination has a directory part whenever FamilyPath returns a full path; a bad
            // one raises ArgumentException, which is caught below.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destination)!);
            System.IO.File.Copy(cachePath, part, overwrite: true);
            // A previous version of the same family gets replaced in place (same name).
            if (System.IO.File.Exists(destination)) System.IO.File.Delete(destination);
            System.IO.File.Move(part, destination);
            return destination;
        }
        catch (Exception ex) when (ex is System.IO.IOException
                                       or UnauthorizedAccessException
                                       or System.IO.PathTooLongException
                                       or NotSupportedException
                                       or ArgumentException)
        {
            Log.Warning(ex, "Cloud download: could not save a readable copy of {Name} to {Root}",
                familyName, rootFolder);
            TryDeletePart(part);
            return null;
        }
    }

    /// <summary>
    /// Cleanup must never throw, since it runs inside a catch and would hide the original error.
    /// </summary>
    private static void TryDeletePart(string? partPath)
    {
        try
        {
            if (partPath is not null && System.IO.File.Exists(partPath))
                System.IO.File.Delete(partPath);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Cloud download: could not clean up {Part}", partPath);
        }
    }

    /// <summary>
    /// Resolves the download <c>version_id</c> for an UNPINNED card to a version that opens
    /// in the running Revit year. Best-effort: any miss → null and the caller fetches the
    /// latest (a VersionNotFound on THAT fetch is handled in <see cref="DownloadAsync"/>).
    /// </summary>
    private async Task<string?> ResolveCompatibleVersionAsync(CloudFamilyItemViewModel item)
    {
        string runningYear;
        try
        {
            // A provider that throws is treated like an unknown year: no resolution, fetch the
            // latest.
            runningYear = _runningYear?.Invoke() ?? string.Empty;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Cloud download: running Revit year unavailable");
            return null;
        }
        // Resolution is skipped when the card needs none for this year, so most downloads avoid
        // the extra detail request.
        if (_detailClient is null || !SmartBrowse.UI.Logic.Cloud.CompatibleVersion.NeedsResolution(item.Model, runningYear))
            return null;
        try
        {
            var detail = await _detailClient.GetDetailAsync(item.Id).ConfigureAwait(true);
            if (!detail.Ok || detail.Value is null)
            {
                Log.Warning("Cloud download: versions of {Id} unavailable ({Code}) — fetching the latest",
                    item.Id, detail.ErrorCode);
                return null;
            }
            var picked = SmartBrowse.UI.Logic.Cloud.CompatibleVersion.Pick(detail.Value.Versions, runningYear);
            if (picked == null)
                Log.Information("Cloud download: no version of {Id} opens in Revit {Year} — fetching the latest",
                    item.Id, runningYear);
            return picked?.Id;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Cloud download: resolving a compatible version of {Id} failed — fetching the latest", item.Id);
            return null;
        }
    }

    private async Task AutoClearStatusAsync()
    {
        try
        {
            // The snapshot lets a newer message outlive this timer: only the exact text shown 4s
            // ago gets cleared, and never during a running download.
            var snapshot = DownloadStatus;
            await Task.Delay(4000).ConfigureAwait(true);
            if (!IsDownloading && DownloadStatus == snapshot)
                DownloadStatus = string.Empty;
        }
        catch (Exception ex) { Log.Warning(ex, "Cloud download: status auto-clear failed"); }
    }
}
