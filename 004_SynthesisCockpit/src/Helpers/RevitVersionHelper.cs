using Autodesk.Revit.DB;

namespace SynthesisCockpit.Helpers;

/// <summary>
/// Abstrait les différences d'API entre Revit 2024 et Revit 2025+.
/// Revit 2024 : ElementId .IntegerValue / new ElementId(int)
/// Revit 2025+ : ElementId .Value      / new ElementId(long) + ElementId.InvalidElementId
/// </summary>
public static class RevitVersionHelper
{
    /// <summary>Retourne la valeur entière d'un ElementId (compatible 2024/2025).</summary>
    public static long GetId(this ElementId id) => id.Value;

    /// <summary>Crée un ElementId à partir d'un long (compatible 2024/2025).</summary>
    public static ElementId MakeId(this long value) => new ElementId(value);

    /// <summary>Vérifie si un ElementId est valide (non null et différent de InvalidElementId).</summary>
    public static bool IsValidId(this ElementId id) =>
        id != null && id != ElementId.InvalidElementId;
}
