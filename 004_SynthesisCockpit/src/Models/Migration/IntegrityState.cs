using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SynthesisCockpit.Models.Migration;

/// <summary>
/// État d'un RSV lors d'une vérification d'intégrité.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum IntegrityState
{
    /// <summary>RSV intacte.</summary>
    Clean,

    /// <summary>RSV modifiée.</summary>
    Modified,

    /// <summary>RSV modifiée sans autorisation.</summary>
    Unauthorized,

    /// <summary>RSV déplacée dans un mauvais workset.</summary>
    WorksetDrift,

    /// <summary>RSV isolée.</summary>
    Rogue,

    /// <summary>RSV manquante.</summary>
    Missing,
}
