using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Data;

/// <summary>Catálogo de fabricantes para la pestaña "Comerciales Nube".</summary>
public interface IManufacturerBrowseSource
{
    /// <summary>
    /// All manufacturers in the catalog at once, with no paging.
    /// </summary>
    Task<IReadOnlyList<CloudManufacturer>> GetCatalogAsync(CancellationToken ct = default);
}
