namespace Production.Services.Data.Viewpoints;

/// <summary>
/// The annotation palette — five named colour keys, each a fixed hex. PURE: no HTTP, no WPF types,
/// and no silent default colour.
///
/// <para><see cref="IsKnown"/> is the validation applied to every colour key, so a corrupted or
/// hostile file cannot introduce a colour the app never reviewed.</para>
/// </summary>
public static class AnnotationPalette
{
    public const string KeyRed = "AnnRed";
    public const string KeyAmber = "AnnAmber";
    public const string KeyTeal = "AnnTeal";
    public const string KeyPurple = "AnnPurple";
    public const string KeyInk = "AnnInk";

    /// <summary>
    /// This lists the same five keys that HexFor maps. A key added to one must be added to the
    /// other, or it will not pass validation.
    /// </summary>
    public static readonly string[] Keys = { KeyRed, KeyAmber, KeyTeal, KeyPurple, KeyInk };

    /// <summary>True when <paramref name="colorKey"/> is one of the five keys this build renders.</summary>
    public static bool IsKnown(string? colorKey) => HexFor(colorKey) != null;

    /// <summary>The fixed hex for a known key, or null for null/unknown. No silent default colour.</summary>
    public static string? HexFor(string? colorKey) => colorKey switch
    {
        KeyRed => "#E5484D",
        KeyAmber => "#F59E0B",
        KeyTeal => "#00C9A7",
        KeyPurple => "#A855F7",
        KeyInk => "#111827",
        _ => null,
    };
}
