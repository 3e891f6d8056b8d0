using System.Windows.Media;

namespace SmartBrowse.UI.ViewModels.Account;

/// <summary>
/// One-product mark in the user's portal — small icon tile + name +
/// tagline + suite description. Pure data (no localization resolution
/// at construction) so the catalogue can be referenced from designer
/// fixtures or unit tests without a Revit context.
/// </summary>
public sealed class AccountProductMark
{
    /// <summary>Stable entitlement-record product_id.</summary>
    public string Id { get; set; }

    /// <summary>Icon tile label — kept short ("Report", "Synthesis") so
    /// it always fits the tile without ellipsing.</summary>
    public string ShortName { get; set; }

    /// <summary>Full product name rendered beneath the tile.</summary>
    public string LongName { get; set; }

    /// <summary>i18n key for the one-liner under the product name.</summary>
    public string TaglineKey { get; set; }

    /// <summary>i18n key for the suite-level description.</summary>
    public string DescriptionKey { get; set; }

    /// <summary>Marketing site product descriptor page.</summary>
    public string SitePath { get; set; }

    /// <summary>Tile background. Frozen at construction.</summary>
    public Brush? Tile { get; set; }

    /// <summary>Icon glyph geometry. Frozen at construction.</summary>
    public Geometry? Icon { get; set; }
}

/// <summary>
/// Canonical product metadata for the /account portal — order, names,
/// taglines, tile colours, and monochrome path icons. Single source of
/// truth so a new product (or retired product) lands in one place.
/// </summary>
public static class AccountProductCatalog
{
    /// <summary>Stable declaration order for the suite swimlane:
    /// Library → Synthesis → Production → Report.
    /// Ids are unchanged so existing entitlement rows still resolve.</summary>
    public static readonly string[] SuiteOrder = new[]
    {
        "smart-browse",
        "synthesis-cockpit",
        "squad-manager",
        "report",
    };

    /// <summary>
    /// Each mark is built once, when the class is first used; an invalid icon path string makes
    /// Geometry.Parse throw during that type initialization.
    /// </summary>
    private static readonly AccountProductMark LibraryMark = Mark(
        id: "smart-browse",
        shortName: "Library",
        longName: "Lordador Library",
        keyPrefix: "Prod_Library",
        r: 0x00, g: 0xC9, b: 0xA7,
        // Asset library — stacked sheets (library volumes).
        icon: "M12,3 L21,8 L12,13 L3,8 Z "
            + "M3,13 L12,18 L21,13 "
            + "M3,17 L12,22 L21,17",
        sitePath: "/products/library");

    private static readonly AccountProductMark SynthesisMark = Mark(
        id: "synthesis-cockpit",
        shortName: "Synthesis",
        longName: "Lordador Synthesis",
        keyPrefix: "Prod_Synthesis",
        r: 0x3B, g: 0x82, b: 0xF6,
        // AI synthesis — neural network (generation).
        icon: "M14.4,5 A2.4,2.4 0 1 1 9.6,5 A2.4,2.4 0 1 1 14.4,5 Z "
            + "M7.9,18 A2.4,2.4 0 1 1 3.1,18 A2.4,2.4 0 1 1 7.9,18 Z "
            + "M20.9,18 A2.4,2.4 0 1 1 16.1,18 A2.4,2.4 0 1 1 20.9,18 Z "
            + "M12,7.4 V11 "
            + "M10.2,12.3 L7.2,16 "
            + "M13.8,12.3 L16.8,16",
        sitePath: "/pricing/synthesis");

    private static readonly AccountProductMark ProductionMark = Mark(
        id: "squad-manager",
        shortName: "Production",
        longName: "Lordador Production",
        keyPrefix: "Prod_Production",
        r: 0x8B, g: 0x5C, b: 0xF6,
        // Project orchestration — planner grid (planning).
        icon: "M6,5 H18 A2,2 0 0 1 20,7 V19 A2,2 0 0 1 18,21 H6 A2,2 0 0 1 4,19 V7 A2,2 0 0 1 6,5 Z "
            + "M4,9.5 H20 "
            + "M8,3.5 V6.5 "
            + "M16,3.5 V6.5",
        sitePath: "/pricing/production");

    private static readonly AccountProductMark ReportMark = Mark(
        id: "report",
        shortName: "Report",
        longName: "Lordador Report",
        keyPrefix: "Prod_Report",
        r: 0xF9, g: 0x73, b: 0x16,
        // Report — document with text lines (report).
        icon: "M14,3 H6 V21 H18 V8 Z M14,3 V8 H19 "
            + "M9,13 H15 M9,16 H15",
        sitePath: "/products/report");

    /// <summary>Resolves a <see cref="AccountProductMark"/> by product id,
    /// or falls back to the Report default if the id is unknown.</summary>
    public static AccountProductMark For(string id) => id switch
    {
        "smart-browse" => LibraryMark,
        "synthesis-cockpit" => SynthesisMark,
        "squad-manager" => ProductionMark,
        _ => ReportMark,
    };

    private static AccountProductMark Mark(
        string id,
        string shortName,
        string longName,
        string keyPrefix,
        byte r, byte g, byte b,
        string icon,
        string sitePath)
    {
        var tile = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the brush read-only, so the shared instance can be used from any thread
        // and every view that binds to it.
        tile.Freeze();

        // The icon uses WPF path markup; the subpaths with no Z are left open and render only as
        // strokes.
        var geom = Geometry.Parse(icon);
        geom.Freeze();

        return new AccountProductMark
        {
            Id = id,
            ShortName = shortName,
            LongName = longName,
            TaglineKey = $"{keyPrefix}_Tagline",
            DescriptionKey = $"{keyPrefix}_Description",
            Tile = tile,
            Icon = geom,
            SitePath = sitePath,
        };
    }
}
