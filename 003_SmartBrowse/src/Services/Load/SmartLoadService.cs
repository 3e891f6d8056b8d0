using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using SmartBrowse.EventHandlers;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;
using SmartBrowse.Services.Revit;

namespace SmartBrowse.Services.Load;

/// <summary>
/// Loads .rfa files into the active document through the external-event dispatcher (the Revit
/// work runs in the handlers: CheckFamilyStatus, LoadFamily, PlaceInstance, OpenExternalFamily).
/// </summary>
public sealed class SmartLoadService : ISmartLoadService
{
    private readonly IExternalEventDispatcher _dispatcher;
    private readonly ILoadedFamilyCacheService? _cache;

    public SmartLoadService(IExternalEventDispatcher dispatcher, ILoadedFamilyCacheService? cache = null)
    {
        _dispatcher = dispatcher;
        _cache = cache;
    }

    public async Task<FamilyLoadStatus> CheckStatusAsync(string filePath, CancellationToken ct = default)
    {
        var result = await _dispatcher.DispatchAsync<CheckFamilyStatusRequest, CheckFamilyStatusResult>(
            new CheckFamilyStatusRequest { FilePath = filePath }, ct).ConfigureAwait(false);
        return result.Status;
    }

    public async Task<FamilyLoadResult> LoadFamilyAsync(FamilyLoadRequest request, CancellationToken ct = default)
    {
        // The overwrite question waits on the user, so the load gets a long timeout.
        var result = await _dispatcher.DispatchAsync<FamilyLoadRequest, FamilyLoadResult>(
            request, ct, TimeSpan.FromMinutes(5)).ConfigureAwait(false);
        if (result.Success)
        {
            // A family was added or replaced: the loaded-family list is stale.
            _cache?.Invalidate();
            if (request.AutoPlace && result.TypeId != 0)
                await EnterPlacementAsync(result.TypeId, ct).ConfigureAwait(false);
        }
        return result;
    }

    public async Task EnterPlacementAsync(long typeId, CancellationToken ct = default)
    {
        if (typeId == 0) return;
        var result = await _dispatcher.DispatchAsync<PlaceInstanceRequest, PlaceInstanceResult>(
            new PlaceInstanceRequest { TypeId = typeId }, ct, TimeSpan.FromMinutes(10)).ConfigureAwait(false);
        if (!result.Success)
            Log.Warning("SmartLoad: placement of type {TypeId} failed: {Error}", typeId, result.Error);
    }

    public Task<OpenExternalFamilyResult> OpenExternalFamilyAsync(string filePath, CancellationToken ct = default) =>
        _dispatcher.DispatchAsync<OpenExternalFamilyRequest, OpenExternalFamilyResult>(
            new OpenExternalFamilyRequest { FilePath = filePath }, ct);
}
