namespace SmartBrowse.Models.Cloud;

/// <summary>One row of the stats payload's <c>revit_versions</c> list — per-version counts.</summary>
public sealed class CommunityRevitVersionCount
{
    /// <summary>
    /// Version label kept as the raw string the server sends.
    /// </summary>
    public string Version { get; set; } = string.Empty;
    public long Count { get; set; }
}
