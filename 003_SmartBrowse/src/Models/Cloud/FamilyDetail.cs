/*
 * Holds the data for one family's detail view and a page of its comments. Both carry a dictionary
 * of ActorInfo keyed by ordinal, case-sensitive strings.
 */
using System;
using System.Collections.Generic;

namespace SmartBrowse.Models.Cloud;

public sealed class CommentPage
{
    public List<CloudComment> Items { get; set; } = new();
    public bool HasMore { get; set; }
    public string NextCursor { get; set; } = string.Empty;
    public Dictionary<string, ActorInfo> Actors { get; set; } = new(StringComparer.Ordinal);
}

public sealed class FamilyDetail
{
    public CloudFamilyItem? Family { get; set; }
    public int MyStars { get; set; }
    public List<GalleryImage> Gallery { get; set; } = new();
    public List<FamilyDocument> Documents { get; set; } = new();
    public List<FamilyVersionInfo> Versions { get; set; } = new();
    /// <summary>
    /// Starts with five zeroed slots, so indexes 0 to 4 are valid unless the array is replaced.
    /// </summary>
    public int[] RatingHistogram { get; set; } = new int[5];
    public CommentPage Comments { get; set; } = new();
    public List<CloudFamilyItem> Similar { get; set; } = new();
    public Dictionary<string, ActorInfo> Actors { get; set; } = new(StringComparer.Ordinal);
}
