/*
 * Holds one contribution row as plain settable properties with no logic of its own. The list
 * members Tags and Submissions default to empty arrays, so they can be enumerated without a null
 * check, while optional text, dates, LatestVersion and ActiveSubmission stay nullable. Submissions
 * carries CommunitySubmission summaries, and LatestVersion a CommunityVersionInfo.
 */
using System;
using System.Collections.Generic;

namespace SmartBrowse.Models.Cloud;

/// <summary>
/// One contribution row from the backend GET /v1/community-contributions list.
/// </summary>
public sealed class CommunityContribution
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Category { get; set; }
    public string? Description { get; set; }
    public IReadOnlyList<string> Tags { get; set; } = Array.Empty<string>();
    public string Status { get; set; } = string.Empty;
    public string? SourceUrl { get; set; }
    public DateTime? WithdrawnAt { get; set; }
    public string? License { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public CommunityVersionInfo? LatestVersion { get; set; }
    public CommunitySubmission? ActiveSubmission { get; set; }
    public IReadOnlyList<CommunitySubmission> Submissions { get; set; } = Array.Empty<CommunitySubmission>();
    /// <summary>
    /// DownloadsCount is a long, while LikesCount and the other counters are int.
    /// </summary>
    public long DownloadsCount { get; set; }
    public int LikesCount { get; set; }
    public double RatingAverage { get; set; }
    public int RatingCount { get; set; }
    public int CommentsCount { get; set; }
    public string? ThumbnailUrl { get; set; }
}
