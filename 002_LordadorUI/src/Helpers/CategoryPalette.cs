/*
 * Maps a category name or a position to the resource key of a brush. BrushKeyFor hashes the
 * category text so that a given name gets the same key on every run. BrushKeyAt instead walks
 * through a separate ordered list by index.
 */
namespace Lordador.UI.Helpers
{
/// <summary>Brush keys for categories: one palette for the Library (003) and Production (006).</summary>
public static class CategoryPalette
{
    private static readonly string[] Keys =
    {
        "LotSynBrush", "LotCvcBrush", "LotCuiBrush", "LotPlbBrush", "LotCfoBrush",
        "TealBrush", "PurpleBrush", "OrangeBrush", "WarningBrush", "SuccessBrush",
        "InfoBrush", "PurpleDarkBrush"
    };

    private static readonly string[] DistinctKeys =
    {
        "TealBrush", "PurpleBrush", "OrangeBrush", "InfoBrush", "LotPlbBrush",
        "SuccessBrush", "WarningBrush", "LotCvcBrush", "PurpleDarkBrush", "LotCfoBrush",
        "TealDarkBrush"
    };

    public static string BrushKeyFor(string? category)
    {
        // Null or empty categories skip hashing and get the first key.
        if (string.IsNullOrEmpty(category))
            return Keys[0];

        // FNV-1a: deliberately not string.GetHashCode(), which is randomized per process.
        uint hash = 2166136261;
        foreach (var c in category)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return Keys[(int)(hash % (uint)Keys.Length)];
    }

    public static string BrushKeyAt(int index)
    {
        if (index < 0)
            index = 0;
        // Negative indices clamp to 0 and larger ones wrap, so index 11 maps back to TealBrush.
        return DistinctKeys[index % DistinctKeys.Length];
    }
}
}
