using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.EventHandlers;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Services.Load;

/// <summary>
/// Loads .rfa files into the active document based on their load status.
/// </summary>
public interface ISmartLoadService
{
    /// <summary>Lectura pura del documento activo; no modifica nada.</summary>
    Task<FamilyLoadStatus> CheckStatusAsync(
        string filePath,
        CancellationToken ct = default);

    /// <summary>
    /// The request carries the file and the action the user chose for its status.
    /// </summary>
    Task<FamilyLoadResult> LoadFamilyAsync(
        FamilyLoadRequest request,
        CancellationToken ct = default);

    /// <summary>Activa el tipo indicado y entra al modo de colocación de Revit.</summary>
    Task EnterPlacementAsync(
        long typeId,
        CancellationToken ct = default);

    /// <summary>Abre una .rfa suelta del disco en el editor de familias de Revit.</summary>
    Task<OpenExternalFamilyResult> OpenExternalFamilyAsync(
        string filePath,
        CancellationToken ct = default);
}
