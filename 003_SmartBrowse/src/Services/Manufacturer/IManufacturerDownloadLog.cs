using System.Collections.Generic;
using SmartBrowse.Models;

namespace SmartBrowse.Services.Manufacturer;

/// <summary>Registro local de los comerciales descargados de la nube.</summary>
public interface IManufacturerDownloadLog
{
    /// <summary>Registra una única descarga.</summary>
    void Record(string manufacturerId, string manufacturerName, string familyId, string familyName);

    /// <summary>Las descargas guardadas.</summary>
    IReadOnlyList<ManufacturerDownloadRecord> GetEntries();

    /// <summary>Agrupación por fabricante con su número de descargas.</summary>
    IReadOnlyList<ManufacturerDownloadStat> GetByManufacturer();

    /// <summary>
    /// Clears every recorded download stored at FilePath.
    /// </summary>
    void Clear();

    string FilePath { get; }
}
