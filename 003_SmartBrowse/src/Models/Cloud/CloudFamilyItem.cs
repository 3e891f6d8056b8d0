using System.Collections.Generic;

namespace SmartBrowse.Models.Cloud;

/// <summary>
/// One row from a community catalogue list endpoint (GET /v1/community-contributions
/// or its /mine sibling). Desktop DTO — the contract and the realtime layer map onto
/// this shape.
/// </summary>
public sealed class CloudFamilyItem
{
    /// <summary>Scope derived from <c>scope</c> and <c>manufacturer_id</c> via
    /// <see cref="FamilyScope.Resolve"/>.</summary>
    public string EffectiveScope => FamilyScope.Resolve(Scope, ManufacturerId);

    /// <summary>
    /// Both flags are worked out again from Scope and ManufacturerId on every read, so changing
    /// either field changes them at once.
    /// </summary>
    public bool IsCommunity => EffectiveScope == "community";
    public bool IsManufacturer => EffectiveScope == "manufacturer";
    /// <summary>
    /// RatingAverage is only meaningful when RatingCount is above zero.
    /// </summary>
    public double RatingAverage { get; set; }
    public int RatingCount { get; set; }
    public int Downloads { get; set; }
    /// <summary>
    /// Downloads7d is a separate counter, not a part of Downloads that is derived here.
    /// </summary>
    public int Downloads7d { get; set; }
    public int LikesCount { get; set; }
    public int CommentsCount { get; set; }
    public bool ILiked { get; set; }
    public bool ISaved { get; set; }
    public System.DateTime CreatedAt { get; set; }
    public System.DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Every string defaults to empty rather than null, so bindings and comparisons work on partial
    /// payloads.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string ManufacturerId { get; set; } = string.Empty;
    /// <summary>Persistence origin from the <c>scope</c> column — never snapshot it, always derive (see
    /// <see cref="EffectiveScope"/> and <see cref="FamilyScope.Resolve"/>).</summary>
    public string Scope { get; set; } = string.Empty;
    public string ManufacturerName { get; set; } = string.Empty;
    public string RevitVersion { get; set; } = string.Empty;
    public string ThumbnailUrl { get; set; } = string.Empty;

    /// <summary>
    /// Neutral catalog thumb key derived from <c>thumbnail_url</c>; defaults to "generique".
    /// </summary>
    public string ThumbKey { get; set; } = "generique";
    public string SourceUrl { get; set; } = string.Empty;
    public string About { get; set; } = string.Empty;
    public string CollectionId { get; set; } = string.Empty;
    public string CollectionName { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    public string OwnerName { get; set; } = string.Empty;
    public string OwnerHandle { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    public string OwnerAvatarUrl { get; set; } = string.Empty;
    public string MinRevitVersion { get; set; } = string.Empty;
    public List<GalleryImage> Gallery { get; set; } = new();

    /// <summary>Display-only: latest version number and whether the caller owns the family.</summary>
    public int LatestVersionNumber { get; set; }
    /// <summary>
    /// For display only; server-side permission does not rest on it.
    /// </summary>
    public bool IsMine { get; set; }
}
