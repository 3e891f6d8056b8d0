using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;

namespace SmartBrowse.Services.ProjectReader;

public interface IProjectFamilyExtractionService
{
    /// <summary>
    /// Loads the family from an external project into the active document.
    /// </summary>
    Task<ProjectFamilyExtractResult> ExtractToProjectAsync(
        ProjectFamilyRecord fam,
        CancellationToken ct = default);

    /// <summary>Copia la .rfa a la carpeta indicada; <paramref name="overwrite"/> decide si se reemplaza un archivo existente.</summary>
    Task<ProjectFamilyExtractResult> ExtractToLibraryAsync(
        ProjectFamilyRecord fam,
        string destFolder,
        bool overwrite,
        CancellationToken ct = default);

    /// <summary>Extrae la .rfa en <paramref name="stageFolder"/> y la abre en el editor de familias.</summary>
    Task<ProjectFamilyExtractResult> OpenForEditAsync(
        ProjectFamilyRecord fam,
        string stageFolder,
        CancellationToken ct = default);

    /// <summary>Activa el tipo y entra al modo de colocación de Revit.</summary>
    Task EnterPlacementAsync(
        long typeId,
        CancellationToken ct = default);
}
