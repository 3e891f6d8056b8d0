/*
 * Turns a contributor's badge level and approved count into display values: a star or mark icon, a
 * hex color, a tooltip and a visibility flag.
 */
namespace SmartBrowse.Models;

public sealed class ContributorBadge
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public BadgeLevel Level { get; set; }
    public int ApprovedCount { get; set; }

    public string Icon => Level switch
    {
        BadgeLevel.Contributor => "⭐",
        BadgeLevel.Maker => "⭐⭐",
        BadgeLevel.Expert => "⭐⭐⭐",
        BadgeLevel.VerifiedCreator => "✦",
        _ => string.Empty,
    };

    /// <summary>
    /// Verified creators get their own color and None a grey; every other level, including any
    /// unlisted value, shares one color.
    /// </summary>
    public string HexColor => Level switch
    {
        BadgeLevel.VerifiedCreator => "#A855F7",
        BadgeLevel.None => "#888888",
        _ => "#00C9A7",
    };

    /// <summary>
    /// The default arm prints the enum name with the count, e.g. Maker with 12 gives "Maker — 12
    /// familles publiées".
    /// </summary>
    public string Tooltip => Level switch
    {
        BadgeLevel.None => string.Empty,
        BadgeLevel.VerifiedCreator => "Verified Creator — sélectionné par Lordador",
        _ => $"{Level} — {ApprovedCount} familles publiées",
    };

    public bool IsVisible => Level != BadgeLevel.None;
}
