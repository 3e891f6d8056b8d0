/*
 * Classifies a category term, in English or French, into a discipline and an annotation flag.
 * Resolve trims the term, tests it for annotation-like substrings, then looks the whole term up in
 * a case-insensitive table; terms not in the table fall back to Generic but keep their annotation
 * result. Each call returns a fresh Mapping.
 */
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Services.Asset;

public static class LibraryDisciplineMap
{
    /// <summary>
    /// Example: " Doors " trims to "Doors", matches the key "doors" ignoring case, and yields
    /// Architecture with IsAnnotation false.
    /// </summary>
    public static Mapping Resolve(string categoryTerm)
    {
        // Null, empty or whitespace-only input stops here as Generic and not annotation, so the
        // trim and lookup below never see null.
        if (string.IsNullOrWhiteSpace(categoryTerm))
        {
            return new Mapping { Discipline = Discipline.Generic, IsAnnotation = false };
        }

        // Trimming is needed because the lookup matches the whole term, ignoring only case; a
        // stray leading or trailing space would miss every key.
        string cat = categoryTerm.Trim();
        // These are substring tests, not whole-word ones, so any term containing "tag" anywhere
        // counts, e.g. "Door Tags"; the result is passed into both return paths below.
        bool annotation = cat.IndexOf("tag", StringComparison.OrdinalIgnoreCase) >= 0
            || cat.IndexOf("étiquette", StringComparison.OrdinalIgnoreCase) >= 0
            || cat.IndexOf("annotation", StringComparison.OrdinalIgnoreCase) >= 0
            || cat.IndexOf("title block", StringComparison.OrdinalIgnoreCase) >= 0
            || cat.IndexOf("cartouche", StringComparison.OrdinalIgnoreCase) >= 0
            || cat.IndexOf("detail item", StringComparison.OrdinalIgnoreCase) >= 0
            || cat.IndexOf("composant de détail", StringComparison.OrdinalIgnoreCase) >= 0;

        // Only a whole-term match succeeds: "Doors" hits, but "Exterior Doors" misses and falls
        // through to Generic.
        if (ModelMap.TryGetValue(cat, out var discipline))
        {
            return new Mapping { Discipline = discipline, IsAnnotation = annotation };
        }

        // Unlisted categories land here, e.g. "Door Tags" becomes Generic with IsAnnotation true.
        return new Mapping { Discipline = Discipline.Generic, IsAnnotation = annotation };
    }

    /// <summary>
    /// The OrdinalIgnoreCase comparer makes "DOORS" and "doors" the same key; English and French
    /// names of one category map to the same discipline, and the table is built once when the type
    /// initializes.
    /// </summary>
    private static readonly Dictionary<string, Discipline> ModelMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["structural framing"] = Discipline.Structure,
            ["ossature"] = Discipline.Structure,
            ["structural columns"] = Discipline.Structure,
            ["poteaux porteurs"] = Discipline.Structure,
            ["structural foundations"] = Discipline.Structure,
            ["fondations"] = Discipline.Structure,
            ["structural connections"] = Discipline.Structure,
            ["structural stiffeners"] = Discipline.Structure,
            ["structural rebar"] = Discipline.Structure,

            ["doors"] = Discipline.Architecture,
            ["portes"] = Discipline.Architecture,
            ["windows"] = Discipline.Architecture,
            ["fenêtres"] = Discipline.Architecture,
            ["furniture"] = Discipline.Architecture,
            ["mobilier"] = Discipline.Architecture,
            ["furniture systems"] = Discipline.Architecture,
            ["systèmes de mobilier"] = Discipline.Architecture,
            ["casework"] = Discipline.Architecture,
            ["meubles de rangement"] = Discipline.Architecture,
            ["specialty equipment"] = Discipline.Architecture,
            ["équipement spécialisé"] = Discipline.Architecture,
            ["planting"] = Discipline.Architecture,
            ["plantes"] = Discipline.Architecture,
            ["entourage"] = Discipline.Architecture,
            ["parking"] = Discipline.Architecture,
            ["stationnement"] = Discipline.Architecture,
            ["site"] = Discipline.Architecture,
            ["railings"] = Discipline.Architecture,
            ["garde-corps"] = Discipline.Architecture,
            ["curtain panels"] = Discipline.Architecture,
            ["panneaux de mur-rideau"] = Discipline.Architecture,
            ["curtain wall mullions"] = Discipline.Architecture,
            ["meneaux de mur-rideau"] = Discipline.Architecture,
            ["balusters"] = Discipline.Architecture,
            ["balustres"] = Discipline.Architecture,

            ["mechanical equipment"] = Discipline.Mep,
            ["équipement mécanique"] = Discipline.Mep,
            ["équipement de génie climatique"] = Discipline.Mep,
            ["air terminals"] = Discipline.Mep,
            ["bouches d'aération"] = Discipline.Mep,
            ["duct accessories"] = Discipline.Mep,
            ["duct fittings"] = Discipline.Mep,
            ["pipe accessories"] = Discipline.Mep,
            ["pipe fittings"] = Discipline.Mep,
            ["plumbing fixtures"] = Discipline.Mep,
            ["appareils sanitaires"] = Discipline.Mep,
            ["electrical equipment"] = Discipline.Mep,
            ["équipement électrique"] = Discipline.Mep,
            ["electrical fixtures"] = Discipline.Mep,
            ["appareils électriques"] = Discipline.Mep,
            ["lighting fixtures"] = Discipline.Mep,
            ["luminaires"] = Discipline.Mep,
            ["lighting devices"] = Discipline.Mep,
            ["data devices"] = Discipline.Mep,
            ["fire alarm devices"] = Discipline.Mep,
            ["communication devices"] = Discipline.Mep,
            ["security devices"] = Discipline.Mep,
            ["sprinklers"] = Discipline.Mep,
            ["cable tray fittings"] = Discipline.Mep,
            ["conduit fittings"] = Discipline.Mep,
        };

    /// <summary>
    /// Plain result holder with settable properties; because Resolve creates a new instance per
    /// call, a caller changing one does not affect others.
    /// </summary>
    public sealed class Mapping
    {
        public Discipline Discipline { get; set; }
        public bool IsAnnotation { get; set; }
    }
}
