using System.Collections.Generic;
using SmartBrowse.Models;
using Enums = SmartBrowse.Models.Enums;

namespace SmartBrowse.Services.Search;

/// <summary>
/// Filtro local sin I/O sobre las familias que ya están en pantalla (ya indexadas). El algoritmo y los boosts son los
/// mismos que el del Asset Browser para que el ranking sea indistinguible al usuario entre pestañas.
/// </summary>
public interface IInternalFamilySearchService
{
    /// <summary>
    /// Ranking, no filtro: el texto del usuario ("puertas manuales") casi nunca está contenido de forma literal en
    /// el nombre, así que filtrar daría cero. Filtra solo por los chips duros (disciplina, instancia en el proyecto).
    /// </summary>
    IReadOnlyList<LoadedFamilyRecord> Search(
        IReadOnlyList<LoadedFamilyRecord> source,
        string? query,
        Enums.Discipline? discipline = null,
        bool? hasInstances = null);
}
