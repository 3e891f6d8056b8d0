using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Data;

/// <summary>Acceso de solo lectura al catálogo de ParamFam.</summary>
public interface IDalrebexBrowseSource
{
    /// <summary>
    /// Whole catalog in one list, read only.
    /// </summary>
    Task<IReadOnlyList<CloudFamilyItem>> GetCatalogAsync(CancellationToken ct = default);
}
