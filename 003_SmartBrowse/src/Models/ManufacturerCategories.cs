using System.Collections.Generic;

using Lordador.UI.Helpers;
using SmartBrowse.UI.Logic.Cloud;
using LocalizationService = Lordador.UI.Helpers.LocalizationService;

namespace SmartBrowse.Models;

/// <summary>
/// Closed vocabulary used by the "Filtrer par fabricant" panel: the manufacturer categories plus
/// Annotation. The panel lists every entry — even the 0-result ones — so the user can see the
/// full vocabulary the catalogue is built on.
/// </summary>
public static class ManufacturerCategories
{
    /// <summary>
    /// Sentinel for the unfiltered view. It is not part of Vocabulary, so callers must test for it
    /// before any lookup.
    /// </summary>
    public const string All = "Toutes";

    /// <summary>Shared "all categories" icon key — never shadowed by a manufacturer's own glyph.</summary>
    public const string AllIconKey = "Icon.ViewGrid";

    /// <summary>
    /// Order here is the order the panel lists entries. Every name must match the keys of IconKeys
    /// and LocKeys exactly, accents and ampersands included, or the lookups fall back.
    /// </summary>
    public static readonly IReadOnlyList<string> Vocabulary = new[]
    {
        "Appareils sanitaires",
        "Plomberie",
        "Éclairage",
        "Équipements électriques",
        "CVC",
        "Menuiseries",
        "Cloisons & plafonds",
        "Structure & fixation",
        "Mobilier",
        "Quincaillerie",
        "Façade",
        "Annotation"
    };

    // "Voir tout" browse-index icon per category.
    private static readonly Dictionary<string, string> IconKeys = new()
    {
        ["Appareils sanitaires"]  = "Mfg.Cat.Sanitaire",
        ["Plomberie"]             = "Mfg.Cat.Plomberie",
        ["Éclairage"]             = "Mfg.Cat.Eclairage",
        ["Équipements électriques"] = "Mfg.Cat.Electrique",
        ["CVC"]                   = "Mfg.Cat.Cvc",
        ["Menuiseries"]           = "Mfg.Cat.Menuiserie",
        ["Cloisons & plafonds"]   = "Mfg.Cat.Cloison",
        ["Structure & fixation"]  = "Mfg.Cat.Structure",
        ["Mobilier"]              = "Mfg.Cat.Mobilier",
        ["Quincaillerie"]         = "Mfg.Cat.Quincaillerie",
        ["Façade"]                = "Mfg.Cat.Facade",
        ["Annotation"]            = "Mfg.Cat.Annotation",
    };

    /// <summary>Icon-font key for a category (category name to key), falling back to the
    /// neutral glyph.</summary>
    public static string IconKeyFor(string category)
    {
        // Null or empty input and unknown names both return the neutral glyph, so a new category
        // with no entry still renders. Lookup is case-sensitive and ordinal, so "plomberie" falls
        // back too.
        return !string.IsNullOrEmpty(category) && IconKeys.TryGetValue(category, out var key)
            ? key
            : "Mfg.generique";
    }

    // Logical keys into SmartBrowse.Localization/Strings.fr.xaml.
    private static readonly Dictionary<string, string> LocKeys = new()
    {
        ["Appareils sanitaires"]    = "MfgCat_Sanitaire",
        ["Plomberie"]               = "MfgCat_Plomberie",
        ["Éclairage"]               = "MfgCat_Eclairage",
        ["Équipements électriques"] = "MfgCat_Electrique",
        ["CVC"]                     = "MfgCat_Cvc",
        ["Menuiseries"]             = "MfgCat_Menuiserie",
        ["Cloisons & plafonds"]     = "MfgCat_Cloison",
        ["Structure & fixation"]    = "MfgCat_Structure",
        ["Mobilier"]                = "MfgCat_Mobilier",
        ["Quincaillerie"]           = "MfgCat_Quincaillerie",
        ["Façade"]                  = "MfgCat_Facade",
        ["Annotation"]              = "MfgCat_Annotation",
    };

    /// <summary>Display label for a category. <paramref name="category"/> is always the raw
    /// French key (sort/filter/stats); only the rendered label is localised. Falls back to the key.</summary>
    public static string LocalizedLabel(string category)
    {
        // Null comes back as an empty string and empty stays empty, so the label binding never
        // receives null.
        if (string.IsNullOrEmpty(category)) return category ?? string.Empty;
        // A missing resource or an empty localized string falls back to the raw French key. For
        // example, "CVC" with no translation displays as "CVC".
        return LocKeys.TryGetValue(category, out var locKey)
            && LocalizationService.GetString(locKey) is { Length: > 0 } label
            ? label
            : category;
    }
}

/// <summary>
/// Thin facade over the shared <see cref="DisciplineMap"/>. Categories map to disciplines by
/// name; a category can appear under several disciplines.
/// </summary>
public static class ManufacturerDisciplines
{
    /// <summary>
    /// Each member forwards straight to DisciplineMap. Filter and count logic should change there,
    /// not here.
    /// </summary>
    public static IReadOnlyList<string> Keys => DisciplineMap.Keys;
    public static IReadOnlyList<string> CategoriesOf(string key) => DisciplineMap.CategoriesOf(key);
    public static string DisciplineOf(string category) => DisciplineMap.DisciplineOf(category);
    /// <summary>
    /// Folds per-category counts into per-discipline counts. Because a category can sit under
    /// several disciplines, the totals can add up to more than the category total.
    /// </summary>
    public static Dictionary<string, int> Counts(IDictionary<string, int> categoryCounts) =>
        DisciplineMap.Counts(categoryCounts);

    // Logical keys into SmartBrowse.Localization/Strings.fr.xaml (discipline keys stay English slugs).
    private static string? LocKey(string key) => key switch
    {
        "coordination" => "Discipline_Coordination",
        "architecture" => "Discipline_Architecture",
        "structure" => "Discipline_Structure",
        "mechanical" => "Discipline_Mechanical",
        "electrical" => "Discipline_Electrical",
        "plumbing" => "Discipline_Plumbing",
        _ => null
    };

    /// <summary>Display label for a discipline key (slug → local term); falls back to the key.</summary>
    public static string LocalizedLabel(string key) =>
        string.IsNullOrEmpty(key) ? (key ?? string.Empty)
        : LocKey(key) is { } locKey && LocalizationService.GetString(locKey) is { Length: > 0 } label
            ? label
            : key;
}
