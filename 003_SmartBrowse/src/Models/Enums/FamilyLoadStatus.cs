namespace SmartBrowse.Models.Enums;

/// <summary>
/// Estado de carga de un archivo .rfa con respecto al documento activo de Revit
/// </summary>
public enum FamilyLoadStatus
{
    /// <summary>
    /// El archivo no está cargado en el documento activo.
    /// Acción disponible: Cargar
    /// </summary>
    NotLoaded,

    /// <summary>
    /// Ya cargado. RVT embebe y ParamID coinciden con el archivo.
    /// Acción disponible: Recargar
    /// </summary>
    LoadedSameVersion,

    /// <summary>
    /// Ya cargado pero el archivo en disco es más antiguo que RVT embebe.
    /// Acción disponible: Recargar (con advertencia)
    /// </summary>
    LoadedOlderVersion,

    /// <summary>
    /// Ya cargado pero el archivo en disco es más reciente que RVT embebe.
    /// Acción disponible: Recargar
    /// </summary>
    LoadedNewerVersion,

    /// <summary>
    /// El ParamID coincide pero la ruta del archivo es diferente.
    /// Acción disponible: Cargar o cancelar
    /// </summary>
    LoadedFromDifferentPath,

    /// <summary>
    /// No puede determinarse — nombre igual, ruta diferente.
    /// Acción disponible: Cargar o cancelar con advertencia
    /// </summary>
    NameConflict
}
