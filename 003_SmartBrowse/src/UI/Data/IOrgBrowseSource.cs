using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;

namespace SmartBrowse.UI.Data;

/// <summary>Acceso estructural a la biblioteca de la organización.</summary>
public interface IOrgBrowseSource
{
    /// <summary>
    /// Snapshot of the folders and families that are not deleted.
    /// </summary>
    Task<OrgLibrarySnapshot> GetLibraryAsync(CancellationToken ct = default);

    /// <summary>Papelera: lo borrado de forma reversible.</summary>
    Task<OrgLibrarySnapshot> GetTrashAsync(CancellationToken ct = default);
}
