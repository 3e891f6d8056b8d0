namespace SmartBrowse.Models;

/// <summary>Level of a contributor badge.</summary>
public enum BadgeLevel
{
    None,
    Contributor,
    Maker,
    Expert,
    VerifiedCreator
}
