using System;
using System.Collections.Generic;

namespace SmartBrowse.Models.Cloud;

/// <summary>Unanswered-comments nudge for the signed-in creator: GET
/// /v1/community-contributions/comments/unanswered — a count plus a few recent conversations.</summary>
public sealed class CommunityUnanswered
{
    /// <summary>
    /// Count is the server's total, which can be larger than the number of Items returned.
    /// </summary>
    public int Count { get; set; }
    public IReadOnlyList<CommunityUnansweredItem> Items { get; set; } = Array.Empty<CommunityUnansweredItem>();
}
