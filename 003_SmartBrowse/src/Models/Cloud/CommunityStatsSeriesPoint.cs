namespace SmartBrowse.Models.Cloud;

/// <summary>One bucket of a stats series.</summary>
public sealed class CommunityStatsSeriesPoint
{
    /// <summary>
    /// Bucket key kept as the raw string the server sends; it is not parsed here.
    /// </summary>
    public string Date { get; set; } = string.Empty;
    public long Count { get; set; }
}
