using System.Collections.Generic;
using SmartBrowse.Models.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// The shelves of the browsing window's Discover tab.
/// </summary>
public sealed class DiscoverResult
{
    /// <summary>Recent activity across visible creators and makers.</summary>
    public List<CloudFamilyItem> Trending { get; } = new();

    /// <summary>Activity from the viewer's followed makers.</summary>
    public List<CloudFamilyItem> FromFollowed { get; } = new();

    /// <summary>Recently updated families.</summary>
    public List<CloudFamilyItem> RecentlyUpdated { get; } = new();

    /// <summary>Makers suggested to follow.</summary>
    public List<CloudManufacturer> ToFollow { get; } = new();
}
