/*
 * UI-side access to the families loaded in the active document. It matches IRevitFamilyService
 * member for member, except ExportFamilyToTempAsync and IsDocumentOpen. It adds RefreshAsync and a
 * FamilyChanged event.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;
using SmartBrowse.Services.Revit;

namespace SmartBrowse.UI.Data;

/// <summary>Abstracción local sobre las familias cargadas en el documento activo: lectura y todas las operaciones de gestión expuestas en el menú contextual.</summary>
public interface IInternalFamiliesDataSource
{
    /// <summary>
    /// Uses the same FamilyTypesChangedEventArgs as IFamilyChangedNotifier.FamilyTypesChanged.
    /// </summary>
    event EventHandler<FamilyTypesChangedEventArgs>? FamilyChanged;

    /// <summary>
    /// Has the same return type as RefreshAsync, so a caller can swap a plain read for a forced
    /// reread.
    /// </summary>
    Task<IReadOnlyList<LoadedFamilyRecord>> GetLoadedFamiliesAsync(CancellationToken ct = default);

    /// <summary>Relee el documento activo de Revit.</summary>
    Task<IReadOnlyList<LoadedFamilyRecord>> RefreshAsync(CancellationToken ct = default);

    Task OpenTypePropertiesAsync(long typeId, CancellationToken ct = default);

    Task PlaceInstanceAsync(long typeId, CancellationToken ct = default);

    /// <summary>
    /// Returns the new type's record instead of a TypeOperationResult.
    /// </summary>
    Task<FamilyTypeRecord> DuplicateTypeAsync(long typeId, CancellationToken ct = default);

    Task<TypeOperationResult> RenameTypeAsync(long typeId, string newName, CancellationToken ct = default);

    Task<TypeOperationResult> DeleteTypeAsync(long typeId, CancellationToken ct = default);

    Task<TypeOperationResult> RenameFamilyAsync(long familyId, string newName, CancellationToken ct = default);

    Task<FamilySaveResult> SaveFamilyAsync(long familyId, CancellationToken ct = default);

    Task<TypeOperationResult> EditFamilyAsync(long familyId, CancellationToken ct = default);

    Task<TypeOperationResult> DeleteFamilyAsync(long familyId, CancellationToken ct = default);

    /// <summary>
    /// Ids are long values, the same kind as the typeId and familyId of the other methods; a single
    /// result covers the whole batch.
    /// </summary>
    Task<TypeOperationResult> PurgeFamiliesAsync(IReadOnlyList<long> familyIds, CancellationToken ct = default);

    /// <summary>
    /// Takes a folder path instead of a family id.
    /// </summary>
    Task<ReloadFromLibraryResult> ReloadFromLibraryAsync(string folderPath, CancellationToken ct = default);

    string? ActiveDocumentName { get; }

    string? RevitVersion { get; }
}
