namespace SmartBrowse.Models.Cloud;

/// <summary>One of the contributor's families in the statistics.</summary>
public sealed class CommunityStatsFamily
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? RevitVersion { get; set; }
    public long DownloadsPeriod { get; set; }
    public long DownloadsTotal { get; set; }
    public double RatingAverage { get; set; }
    public int RatingCount { get; set; }
}

/// <summary>A comment on one of the contributor's families that has no reply yet.</summary>
public sealed class CommunityUnansweredItem
{
    public string FamilyId { get; set; } = string.Empty;
    public string FamilyName { get; set; } = string.Empty;
    public string CommentId { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
