/*
 * Turns each family or type operation into a typed request and sends it through the external-event
 * dispatcher, then maps the typed result into a UI-facing record. Document name, Revit version and
 * open state are static, so every instance reports whatever UpdateContext last set.
 * GetLoadedFamiliesAsync reads from the loaded-family cache when it is valid and only dispatches a
 * scan on a miss, then fills the cache. Purge and reload invalidate that cache whenever they
 * changed something, so the next read rescans the document.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using SmartBrowse.EventHandlers;
using SmartBrowse.Models;
using SmartBrowse.UI.Data;

namespace SmartBrowse.Services.Revit;

/// <summary>
/// Facade over all the per-operation Revit event handlers. Every public method
/// builds the matching Request, hands it to
/// <see cref="IExternalEventDispatcher"/>, and unpacks the typed Result.
/// </summary>
public sealed class RevitFamilyService : IRevitFamilyService
{
    /// <summary>
    /// Static, so these are shared by every instance and written only through UpdateContext.
    /// </summary>
    private static string _documentName = string.Empty;
    private static string _revitVersion = string.Empty;
    private static bool _isDocOpen;

    private readonly IExternalEventDispatcher _dispatcher;
    private readonly ILoadedFamilyCacheService _cache;

    public RevitFamilyService(IExternalEventDispatcher dispatcher, ILoadedFamilyCacheService cache)
    {
        _dispatcher = dispatcher;
        _cache = cache;
    }

    public bool IsDocumentOpen => _isDocOpen;
    public string ActiveDocumentName => _documentName;
    public string RevitVersion => _revitVersion;

    public static void UpdateContext(string docName, string version, bool isOpen)
    {
        _documentName = docName;
        _revitVersion = version;
        _isDocOpen = isOpen;
    }

    public async Task OpenTypePropertiesAsync(long typeId, CancellationToken ct = default)
    {
        var req = new OpenTypePropertiesRequest { TypeId = typeId };
        // The result is not inspected; the call only waits for completion under the dispatcher's
        // default timeout.
        await _dispatcher.DispatchAsync<OpenTypePropertiesRequest, OpenTypePropertiesResult>(req, ct);
    }

    public async Task PlaceInstanceAsync(long typeId, CancellationToken ct = default)
    {
        var req = new PlaceInstanceRequest { TypeId = typeId };
        // Placement is interactive, so allow a generous timeout.
        await _dispatcher.DispatchAsync<PlaceInstanceRequest, PlaceInstanceResult>(
            req, ct, timeout: TimeSpan.FromMinutes(10));
    }

    public async Task<FamilyTypeRecord?> DuplicateTypeAsync(long typeId, CancellationToken ct = default)
    {
        var req = new DuplicateTypeRequest { TypeId = typeId };
        var result = await _dispatcher.DispatchAsync<DuplicateTypeRequest, DuplicateTypeResult>(req, ct);

        // A NewTypeId of 0 is taken as "nothing created" and yields null. Otherwise the new type
        // is reported as loaded with zero instances.
        if (result.NewTypeId == 0) return null;
        return new FamilyTypeRecord
        {
            TypeId = result.NewTypeId,
            Name = result.NewTypeName,
            InstanceCount = 0,
            IsLoadedInRevit = true,
        };
    }

    public async Task<TypeOperationResult> RenameTypeAsync(long typeId, string newName, CancellationToken ct = default)
    {
        var req = new RenameTypeRequest { TypeId = typeId, NewName = newName };
        var result = await _dispatcher.DispatchAsync<RenameTypeRequest, RenameTypeResult>(req, ct);
        // On success the count is fixed at 1, since exactly one type was targeted.
        return result.Success ? TypeOperationResult.Ok(1) : TypeOperationResult.Fail(result.Error);
    }

    public async Task<TypeOperationResult> DeleteTypeAsync(long typeId, CancellationToken ct = default)
    {
        // The single id is wrapped in a list. Success depends only on an empty Error, and Affected
        // takes result.Deleted, which may differ from 1.
        var req = new DeleteTypeRequest { TypeIds = new List<long> { typeId } };
        var result = await _dispatcher.DispatchAsync<DeleteTypeRequest, DeleteTypeResult>(req, ct);
        return string.IsNullOrEmpty(result.Error)
            ? TypeOperationResult.Ok(result.Deleted)
            : TypeOperationResult.Fail(result.Error);
    }

    public async Task<TypeOperationResult> RenameFamilyAsync(long familyId, string newName, CancellationToken ct = default)
    {
        var req = new RenameFamilyRequest { FamilyId = familyId, NewName = newName };
        var result = await _dispatcher.DispatchAsync<RenameFamilyRequest, RenameFamilyResult>(req, ct);
        return result.Success ? TypeOperationResult.Ok(1) : TypeOperationResult.Fail(result.Error);
    }

    public async Task<FamilySaveResult> SaveFamilyAsync(long familyId, CancellationToken ct = default)
    {
        var req = new SaveFamilyRequest { FamilyId = familyId };
        // Uses the same ten-minute allowance as placement rather than the default timeout.
        var result = await _dispatcher.DispatchAsync<SaveFamilyRequest, SaveFamilyResult>(
            req, ct, timeout: TimeSpan.FromMinutes(10));
        return new FamilySaveResult
        {
            Success = result.Success,
            Cancelled = result.Cancelled,
            Path = result.Path,
            Error = result.Error,
        };
    }

    public async Task<TypeOperationResult> EditFamilyAsync(long familyId, CancellationToken ct = default)
    {
        var req = new EditFamilyRequest { FamilyId = familyId };
        var result = await _dispatcher.DispatchAsync<EditFamilyRequest, EditFamilyResult>(req, ct);
        return result.Success ? TypeOperationResult.Ok(1) : TypeOperationResult.Fail(result.Error);
    }

    public async Task<FamilyExportResult> ExportFamilyToTempAsync(long familyId, CancellationToken ct = default)
    {
        var req = new ExportFamilyToTempRequest { FamilyId = familyId };
        // Export gets five minutes instead of the default timeout.
        var result = await _dispatcher.DispatchAsync<ExportFamilyToTempRequest, ExportFamilyToTempResult>(
            req, ct, timeout: TimeSpan.FromMinutes(5));
        return new FamilyExportResult { Success = result.Success, Path = result.Path, Error = result.Error };
    }

    public async Task<TypeOperationResult> DeleteFamilyAsync(long familyId, CancellationToken ct = default)
    {
        var req = new DeleteFamilyRequest { FamilyId = familyId };
        var result = await _dispatcher.DispatchAsync<DeleteFamilyRequest, DeleteFamilyResult>(req, ct);
        return result.Success ? TypeOperationResult.Ok(1) : TypeOperationResult.Fail(result.Error);
    }

    public async Task<TypeOperationResult> PurgeFamiliesAsync(
        IReadOnlyList<long> familyIds, CancellationToken ct = default)
    {
        // A null list becomes an empty one. ToList copies the ids, so the request does not share
        // the caller's list.
        var req = new PurgeFamiliesRequest { FamilyIds = familyIds?.ToList() ?? new List<long>() };
        var result = await _dispatcher.DispatchAsync<PurgeFamiliesRequest, PurgeFamiliesResult>(
            req, ct, timeout: TimeSpan.FromMinutes(5));

        // Deleted > 0 means families were removed, so the loaded-family cache
        // is stale; invalidate so the next scan reflects the change.
        if (result.Deleted > 0)
        {
            _cache.Invalidate();
        }

        // Success needs only an empty Error, even when nothing was deleted. For example, Deleted 3
        // and Skipped 1 give Affected 3, Skipped 1, plus the skipped names.
        return string.IsNullOrEmpty(result.Error)
            ? new TypeOperationResult
            {
                Success      = true,
                Affected     = result.Deleted,
                Skipped      = result.Skipped,
                SkippedNames = result.SkippedNames,
            }
            : TypeOperationResult.Fail(result.Error);
    }

    public async Task<ReloadFromLibraryResult> ReloadFromLibraryAsync(
        string folderPath, CancellationToken ct = default)
    {
        var req = new ReloadLibraryRequest { FolderPath = folderPath };
        // Reload gets the longest allowance here, fifteen minutes.
        var result = await _dispatcher.DispatchAsync<ReloadLibraryRequest, ReloadLibraryResult>(
            req, ct, timeout: TimeSpan.FromMinutes(15));

        // Replaced > 0 means at least one family was swapped, so the
        // loaded-family cache is stale. Invalidate so the next scan is authoritative.
        if (result.Replaced > 0)
        {
            _cache.Invalidate();
        }

        // Success depends only on Error being empty, so partial failures still count as success
        // with a nonzero Failed.
        return new ReloadFromLibraryResult
        {
            Success       = string.IsNullOrEmpty(result.Error),
            Replaced      = result.Replaced,
            Failed        = result.Failed,
            Skipped       = result.Skipped,
            Error         = result.Error,
            ReplacedNames = result.ReplacedNames,
            SkippedLines  = result.SkippedDetails
                .Select(s => $"{s.Name} (\"{s.RemovedType}\" → {s.Instances})")
                .ToList(),
        };
    }

    public async Task<IReadOnlyList<LoadedFamilyRecord>> GetLoadedFamiliesAsync(CancellationToken ct = default)
    {
        // On a hit the token is not used and no Revit call happens.
        if (_cache.IsValid)
        {
            Log.Debug("SmartBrowse.LoadedFamilyCache: hit — skipping Revit scan");
            return _cache.GetFamilies();
        }

        Log.Debug("SmartBrowse.LoadedFamilyCache: miss — dispatching Revit scan");
        var req = new GetLoadedFamiliesRequest();
        var result = await _dispatcher.DispatchAsync<GetLoadedFamiliesRequest, GetLoadedFamiliesResult>(req, ct);
        // The cache is filled before returning, so later calls hit until something invalidates it.
        _cache.Populate(result.Families);
        return result.Families;
    }
}
