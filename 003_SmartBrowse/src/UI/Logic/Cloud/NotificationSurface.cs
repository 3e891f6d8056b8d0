using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>Which window's bell a notification belongs to ("community" or "manufacturer").</summary>
public static class NotificationSurface
{
    /// <summary>
    /// Moderation decisions and followed-creator families are community events; any other event
    /// belongs to the scope of its family, resolved from its scope and manufacturer id.
    /// </summary>
    public static bool Matches(string? surface, CloudNotification? n)
    {
        if (n is null) return false;
        var s = (surface ?? string.Empty).Trim().ToLowerInvariant();
        if (n.IsModeration || n.IsCreatorFamily) return s == FamilyScope.Community;
        return FamilyScope.Resolve(n.FamilyScope, n.ManufacturerId) == s;
    }
}
