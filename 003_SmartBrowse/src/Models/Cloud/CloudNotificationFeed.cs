using System.Collections.Generic;

namespace SmartBrowse.Models.Cloud;

/// <summary>
/// Parsed /v1/notifications/feed response.
/// <see cref="TotalUnreadCount"/> is the authoritative badge number — it is never recomputed
/// from the returned <see cref="Events"/>.
/// </summary>
public sealed class CloudNotificationFeed
{
    /// <summary>
    /// The breakdown counters are reported by the server on their own and are not required to add
    /// up to TotalUnreadCount.
    /// </summary>
    public int TotalUnreadCount { get; set; }
    public int NewFamilyUnreadCount { get; set; }
    public int ReplyCount { get; set; }

    /// <summary>'internal' (default) or 'external' — the Signal destination the server chose.</summary>
    public string Surface { get; set; } = string.Empty;

    /// <summary>Unread events.</summary>
    public List<CloudNotification> Events { get; set; } = new();

    /// <summary>Server counter for the notification popover's moderation banner.</summary>
    public int ModerationCount { get; set; }

    /// <summary>Followed-creator new-family events.</summary>
    public int CreatorFamilyCount { get; set; }
}
