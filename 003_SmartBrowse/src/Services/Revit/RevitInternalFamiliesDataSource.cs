/*
 * Exposes the Revit family service through the internal-families data-source contract, passing
 * almost every call straight through unchanged. RefreshAsync is the exception: it invalidates the
 * loaded-family cache before asking for the list, so a cached result is not returned. Type-change
 * notifications from the notifier are re-raised as FamilyChanged, with this data source as the
 * sender.
 */
#nullable enable
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;
using SmartBrowse.UI.Data;

namespace SmartBrowse.Services.Revit;

/// <summary>
/// Revit-backed <see cref="IInternalFamiliesDataSource"/>: delegates to
/// <see cref="IRevitFamilyService"/>.
/// </summary>
public sealed class RevitInternalFamiliesDataSource : IInternalFamiliesDataSource
{
    private readonly IRevitFamilyService _service;
    private readonly ILoadedFamilyCacheService _cache;
    public event System.EventHandler<FamilyTypesChangedEventArgs>? FamilyChanged;

    public RevitInternalFamiliesDataSource(
        IRevitFamilyService service,
        ILoadedFamilyCacheService cache,
        IFamilyChangedNotifier notifier)
    {
        _service = service;
        _cache = cache;
        // If no one has subscribed to FamilyChanged, the null-conditional invoke drops the
        // notification.
        notifier.FamilyTypesChanged += (_, e) => FamilyChanged?.Invoke(this, e);
    }

    public string ActiveDocumentName => _service.ActiveDocumentName;
    public string RevitVersion => _service.RevitVersion;

    /// <summary>
    /// This may return the cached list without any Revit scan, because the service checks its cache
    /// first.
    /// </summary>
    public Task<IReadOnlyList<LoadedFamilyRecord>> GetLoadedFamiliesAsync(CancellationToken ct = default) =>
        _service.GetLoadedFamiliesAsync(ct);

    public Task<IReadOnlyList<LoadedFamilyRecord>> RefreshAsync(CancellationToken ct = default)
    {
        // Invalidating first makes the service's validity check fail, provided it uses this same
        // cache instance. It then dispatches a fresh scan and repopulates the cache.
        _cache.Invalidate();
        return _service.GetLoadedFamiliesAsync(ct);
    }

    public Task OpenTypePropertiesAsync(long typeId, CancellationToken ct = default) =>
        _service.OpenTypePropertiesAsync(typeId, ct);

    public Task PlaceInstanceAsync(long typeId, CancellationToken ct = default) =>
        _service.PlaceInstanceAsync(typeId, ct);

    public Task<FamilyTypeRecord?> DuplicateTypeAsync(long typeId, CancellationToken ct = default) =>
        _service.DuplicateTypeAsync(typeId, ct);

    public Task<TypeOperationResult> RenameTypeAsync(long typeId, string newName, CancellationToken ct = default) =>
        _service.RenameTypeAsync(typeId, newName, ct);

    public Task<TypeOperationResult> DeleteTypeAsync(long typeId, CancellationToken ct = default) =>
        _service.DeleteTypeAsync(typeId, ct);

    public Task<TypeOperationResult> RenameFamilyAsync(long familyId, string newName, CancellationToken ct = default) =>
        _service.RenameFamilyAsync(familyId, newName, ct);

    public Task<FamilySaveResult> SaveFamilyAsync(long familyId, CancellationToken ct = default) =>
        _service.SaveFamilyAsync(familyId, ct);

    public Task<TypeOperationResult> EditFamilyAsync(long familyId, CancellationToken ct = default) =>
        _service.EditFamilyAsync(familyId, ct);

    public Task<TypeOperationResult> DeleteFamilyAsync(long familyId, CancellationToken ct = default) =>
        _service.DeleteFamilyAsync(familyId, ct);

    /// <summary>
    /// Cache invalidation after a purge happens inside the service, and only when something was
    /// deleted.
    /// </summary>
    public Task<TypeOperationResult> PurgeFamiliesAsync(
        IReadOnlyList<long> familyIds, CancellationToken ct = default) =>
        _service.PurgeFamiliesAsync(familyIds, ct);

    public Task<ReloadFromLibraryResult> ReloadFromLibraryAsync(string folderPath, CancellationToken ct = default) =>
        _service.ReloadFromLibraryAsync(folderPath, ct);
}
