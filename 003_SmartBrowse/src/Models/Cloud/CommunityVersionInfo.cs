using System;

namespace SmartBrowse.Models.Cloud;

/// <summary>Version summary embedded in a contribution — the latest one on list and detail payloads.</summary>
public sealed class CommunityVersionInfo
{
    /// <summary>
    /// The revision number of this version.
    /// </summary>
    public int Number { get; set; }
    public string? RevitVersion { get; set; }
    public DateTime CreatedAt { get; set; }
}
