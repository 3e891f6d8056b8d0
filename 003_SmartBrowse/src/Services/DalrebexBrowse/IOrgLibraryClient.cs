/*
 * Remote operations on an organization's library: editing the folder tree, moving, renaming and
 * flagging families, and deleting. DeleteFolderAsync reports flagged counts, and the restore and
 * purge methods act on those flagged items afterwards.
 */
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;

namespace SmartBrowse.Services.DalrebexBrowse;

public interface IOrgLibraryClient
{
    Task<OrgInfo> GetOrgAsync(CancellationToken ct = default);

    // Versión ligera para el auto-refresco.
    Task<long> GetLibraryVersionAsync(CancellationToken ct = default);
    Task<OrgFolder> CreateFolderAsync(string name, string? parentId, CancellationToken ct = default);
    Task RenameFolderAsync(string folderId, string name, CancellationToken ct = default);
    Task MoveFolderAsync(string folderId, string? newParentId, CancellationToken ct = default);
    /// <summary>
    /// Returns the subtree's folder and family counts as a named tuple.
    /// </summary>
    Task<(int FolderCount, int FamilyCount)> CountSubtreeAsync(string folderId, CancellationToken ct = default);
    /// <summary>
    /// Returns how many folders and families were flagged. RestoreFolderAsync and
    /// RestoreFamilyAsync can bring flagged items back, and the purge methods remove them for good.
    /// </summary>
    Task<(int FoldersFlagged, int FamiliesFlagged)> DeleteFolderAsync(string folderId, CancellationToken ct = default);
    Task<bool> RestoreFolderAsync(string folderId, CancellationToken ct = default);
    Task<bool> RestoreFamilyAsync(string familyId, CancellationToken ct = default);
    Task PurgeFolderAsync(string folderId, CancellationToken ct = default);
    Task PurgeFamilyAsync(string familyId, CancellationToken ct = default);
    /// <summary>
    /// A null folderId is accepted here, just as a null newParentId is in MoveFolderAsync.
    /// </summary>
    Task MoveFamilyAsync(string familyId, string? folderId, CancellationToken ct = default);
    Task DeleteFamilyAsync(string familyId, CancellationToken ct = default);
    Task RenameFamilyAsync(string familyId, string name, CancellationToken ct = default);
    Task SetRecommendedAsync(string familyId, bool value, CancellationToken ct = default);
    Task SetDeprecatedAsync(string familyId, bool value, string? note = null, CancellationToken ct = default);

    /// <summary>
    /// These overloads differ from the ones above: this CreateFolderAsync takes no parent id, and
    /// the DeleteFolderAsync below takes a deleteContents flag and returns no counts.
    /// </summary>
    Task<OrgFolder> CreateFolderAsync(string name, CancellationToken ct = default);
    Task DeleteFolderAsync(string folderId, bool deleteContents, CancellationToken ct = default);
}
