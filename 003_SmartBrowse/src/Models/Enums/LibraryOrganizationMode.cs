namespace SmartBrowse.Models.Enums;

/// <summary>
/// Criterio de agrupación del árbol de la biblioteca (tab Organización).
/// </summary>
public enum LibraryOrganizationMode
{
    /// <summary>Carpetas físicas, anidadas según la ruta de indexado.</summary>
    ByFolder,

    /// <summary>
    /// Groups the tree by the Revit version each family was saved in.
    /// </summary>
    ByRevitVersion,

    /// <summary>
    /// Groups by modification; other groups cover author, status and favorites.
    /// </summary>
    ByModification,

    ByAuthor,

    ByStatus,

    /// <summary>Las familias marcadas como favoritas, planas.</summary>
    Favorites
}
