using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models;
using Enums = SmartBrowse.Models.Enums;

namespace SmartBrowse.Services.Search;

/// <summary>
/// Search over the indexed assets of the active sources.
/// </summary>
public interface IAssetSearchService
{
    /// <summary>
    /// Query alfanumérica: lee el `.index.json` de cada fuente (rápido) y aplica:
    ///   • Filtros estructurados opcionales (folder, discipline, source)
    ///   • Ranking por score del manifest con boosts por campo y coincidencia parcial.
    ///   • Umbral mínimo: descarta assets cuyo mejor score queda por debajo.
    /// Si filtros y query están vacíos, devuelve todos los assets de las fuentes activas.
    /// </summary>
    Task<IReadOnlyList<AssetRecord>> SearchAsync(
        string? query,
        string? folderPath = null,
        Enums.Discipline? discipline = null,
        string? sourceId = null,
        CancellationToken ct = default);
}
