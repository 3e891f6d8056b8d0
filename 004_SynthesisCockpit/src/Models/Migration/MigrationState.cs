using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SynthesisCockpit.Models.Migration;

/// <summary>
/// État de la migration d'un projet.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum MigrationState
{
    /// <summary>Migration pas commencée.</summary>
    NotStarted,

    /// <summary>Migration en cours.</summary>
    InProgress,

    /// <summary>Migration partielle.</summary>
    Partial,

    /// <summary>Migration terminée.</summary>
    Complete,
}
