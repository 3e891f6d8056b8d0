/*
 * Describes a manufacturer as a plain mutable record that owns its families, collections and top
 * tags. These lists start empty, so callers can add to them or loop over them without a null
 * check. CloudCollection describes one entry of Collections.
 */
namespace SmartBrowse.Models.Cloud;

/// <summary>A manufacturer (brand) with its families and collections.</summary>
public sealed class CloudManufacturer
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Slug { get; set; } = string.Empty;
    public bool Verified { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    public string Contact { get; set; } = string.Empty;
    public string LogoUrl { get; set; } = string.Empty;
    public string CoverUrl { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string CountryCode { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so an absent date stays null instead of reading as DateTime.MinValue.
    /// </summary>
    public DateTime? PartnerSince { get; set; }
    /// <summary>
    /// This is an int, so it tops out at 2,147,483,647, while creator profiles count downloads in a
    /// long.
    /// </summary>
    public int DownloadsTotal { get; set; }
    public int Followers { get; set; }
    public bool Following { get; set; }
    public string LogoInitials { get; set; } = string.Empty;
    public string LogoBg { get; set; } = string.Empty;
    public string DominantCategory { get; set; } = string.Empty;
    /// <summary>
    /// A double average kept beside an int count; nothing here keeps the two in step.
    /// </summary>
    public double Rating { get; set; }
    public int RatingCount { get; set; }
    public List<CloudFamilyItem> Families { get; set; } = new();
    public List<CloudCollection> Collections { get; set; } = new();
    public List<string> TopTags { get; set; } = new();
}

/// <summary>A collection (product line) of a manufacturer.</summary>
public sealed class CloudCollection
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string CoverUrl { get; set; } = string.Empty;
    /// <summary>
    /// Count and SortOrder both start at 0 when they are not set, so collections that never get a
    /// SortOrder tie.
    /// </summary>
    public int Count { get; set; }
    public int SortOrder { get; set; }
}
