using System.Collections.Generic;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Export;

/// <summary>
/// Exporta el inventario del archivo activo (filas de <see cref="LoadedFamilyRecord"/>)
/// a .csv o .xlsx. El resumen del Excel se genera a partir de las FILAS (no del panel
/// derecho), así coincide con el filtro activo — misma base que el export de assets.
/// </summary>
public interface IInventoryExportService
{
    /// <summary>Detecta el formato por la extensión de <paramref name="filePath"/> (.csv → CSV, .xlsx → Excel) y escribe.</summary>
    void Export(IReadOnlyList<LoadedFamilyRecord> families, string filePath);

    /// <summary>Misma export a .csv/.xlsx para assets de Asset Browser; columnas distintas de las del inventario.</summary>
    void ExportAssets(IReadOnlyList<AssetRecord> assets, string filePath);

    /// <summary>Export a .csv/.xlsx para familias de proyectos externos; columnas distintas de las del inventario y de los assets.</summary>
    void ExportProjectFamilies(IReadOnlyList<ProjectFamilyRecord> families, string filePath);

    /// <summary>Export de los comerciales descargados: un resumen por fabricante y el detalle de cada descarga.</summary>
    void ExportManufacturerDownloads(IReadOnlyList<ManufacturerDownloadStat> summary, IReadOnlyList<ManufacturerDownloadRecord> entries, string filePath);
}
