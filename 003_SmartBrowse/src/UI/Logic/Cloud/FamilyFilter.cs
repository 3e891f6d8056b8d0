namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>Client-side filter the catalogue browser applies after a cloud fetch (or a cached
/// catalogue). Every criterion is a plain substring/exact match against the catalogue's own fields, so the
/// browser narrows the already-loaded list locally — searching never re-renders an uncommitted
/// family and never needs the server to know about the current UI state.</summary>
public sealed class FamilyFilter
{
    /// <summary>Single category title; empty = all. Retained for existing call sites and tests;
    /// when <see cref="Categories"/> is null this single value is the filter.</summary>
    public string? Category { get; set; }

    /// <summary>Multi-select categories: when non-null this replaces
    /// <see cref="Category"/>; empty = all. A family matches when its category is in the set.
    /// Additive and defaulted, so no existing caller is affected.</summary>
    public IReadOnlyCollection<string>? Categories { get; set; }

    /// <summary>Free-text search; SPACE-SEPARATED TERMS — a family matches only when EVERY term
    /// appears (case-insensitive) in name, category, tags or a variant's Manufacturer+PartNumber. So
    /// "ManufacturerCode PartNumber" finds that exact variant pair, and a
    /// full title like "Sprinkler System Pendent Standard Response K-25.2 1/2" finds the family. OR
    /// would match far too much; a single simple term behaves exactly as before.</summary>
    public string? Search { get; set; }

    /// <summary>When set, only families whose supported Revit versions include this year
    /// (detail-strip year → server <c>?compatible_year=</c> predicate).</summary>
    public string? CompatibleYear { get; set; }

    /// <summary>When true, only families with a computed 4.5★ rating average.</summary>
    public bool MinRating45 { get; set; }

    /// <summary>When set, only families whose refreshed record names this manufacturer id.</summary>
    public string? ManufacturerId { get; set; }

    /// <summary>When set, only families carried by this editorial collection — the authoritative
    /// family-picker predicate.</summary>
    public string? CollectionId { get; set; }

    /// <summary>Toggleable "max compatible version below the viewer's Revit version".
    /// Applied server-side as <c>?max_revit_version=</c> by the browser; this flag marks the
    /// intent on the typed filter so chrome/state can round-trip it.</summary>
    public bool UseMinRevitVersion { get; set; }
}
