/*
 * Asynchronous operations on families and types in the active document, addressed by long ids,
 * plus synchronous properties that describe the document. Several edits return a
 * TypeOperationResult. DuplicateTypeAsync returns the new type record, while save, export and
 * reload each return their own result type.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Revit;

public interface IRevitFamilyService
{
    Task<IReadOnlyList<LoadedFamilyRecord>> GetLoadedFamiliesAsync(CancellationToken ct = default);

    Task OpenTypePropertiesAsync(long typeId, CancellationToken ct = default);

    Task PlaceInstanceAsync(long typeId, CancellationToken ct = default);

    /// <summary>
    /// Returns the record of the duplicated type instead of an operation result.
    /// </summary>
    Task<FamilyTypeRecord> DuplicateTypeAsync(long typeId, CancellationToken ct = default);

    Task<TypeOperationResult> RenameTypeAsync(long typeId, string newName, CancellationToken ct = default);

    Task<TypeOperationResult> DeleteTypeAsync(long typeId, CancellationToken ct = default);

    Task<TypeOperationResult> RenameFamilyAsync(long familyId, string newName, CancellationToken ct = default);

    Task<FamilySaveResult> SaveFamilyAsync(long familyId, CancellationToken ct = default);

    Task<TypeOperationResult> EditFamilyAsync(long familyId, CancellationToken ct = default);

    Task<TypeOperationResult> DeleteFamilyAsync(long familyId, CancellationToken ct = default);

    Task<FamilyExportResult> ExportFamilyToTempAsync(long familyId, CancellationToken ct = default);

    /// <summary>
    /// Takes a batch of family ids and returns one combined result.
    /// </summary>
    Task<TypeOperationResult> PurgeFamiliesAsync(IReadOnlyList<long> familyIds, CancellationToken ct = default);

    Task<ReloadFromLibraryResult> ReloadFromLibraryAsync(string folderPath, CancellationToken ct = default);

    /// <summary>
    /// Synchronous document state: IsDocumentOpen is a plain bool, while ActiveDocumentName and
    /// RevitVersion are nullable.
    /// </summary>
    bool IsDocumentOpen { get; }

    string? ActiveDocumentName { get; }

    string? RevitVersion { get; }
}
