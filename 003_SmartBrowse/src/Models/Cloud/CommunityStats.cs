/*
 * Holds a community statistics result: period, bucket and from/to strings, headline figures, a
 * time series, per-Revit-version counts for the user and for the community, per-family rows,
 * recent feedback and unanswered items.
 */
using System;
using System.Collections.Generic;

namespace SmartBrowse.Models.Cloud;

public sealed class CommunityStats
{
    public string Period { get; set; } = string.Empty;
    public string Bucket { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public CommunityStatsKpis Kpis { get; set; } = new();
    /// <summary>
    /// Lists start as empty arrays and objects as new instances, so a freshly created instance has
    /// no null members.
    /// </summary>
    public IReadOnlyList<CommunityStatsSeriesPoint> Series { get; set; } = Array.Empty<CommunityStatsSeriesPoint>();
    public IReadOnlyList<CommunityRevitVersionCount> MyByRevitVersion { get; set; } = Array.Empty<CommunityRevitVersionCount>();
    public IReadOnlyList<CommunityRevitVersionCount> CommunityByRevitVersion { get; set; } = Array.Empty<CommunityRevitVersionCount>();
    public IReadOnlyList<CommunityStatsFamily> Families { get; set; } = Array.Empty<CommunityStatsFamily>();
    public IReadOnlyList<CommunityFeedbackItem> RecentFeedback { get; set; } = Array.Empty<CommunityFeedbackItem>();
    public CommunityUnanswered Unanswered { get; set; } = new();
}
