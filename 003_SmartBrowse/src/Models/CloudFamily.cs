using SmartBrowse.Models.Enums;

namespace SmartBrowse.Models;

/// <summary>Scope of a cloud family; the organisation library lists private families.</summary>
public enum CloudScope
{
    Private
}

/// <summary>Governance status of a cloud family.</summary>
public enum CloudFamilyStatus
{
    Active,
    Approved,
    Deprecated
}

/// <summary>
/// One family of the organisation library (browse-families scope=private).
/// </summary>
public sealed class CloudFamily
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public Discipline Discipline { get; set; } = Discipline.Generic;
    public CloudScope Scope { get; set; }
    public List<string> Tags { get; set; } = new();
    public CloudFamilyStatus Status { get; set; } = CloudFamilyStatus.Active;
    public bool IsRecommended { get; set; }
    public string DeprecatedNote { get; set; } = string.Empty;
    public string PublishedByName { get; set; } = string.Empty;
    public string OwnerHandle { get; set; } = string.Empty;
    public bool IsTeamMember { get; set; }
    public double RatingAverage { get; set; }
    public int RatingCount { get; set; }
    public int DownloadsCount { get; set; }
    public bool IsMine { get; set; }
    public long SizeBytes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public string ThumbnailUrl { get; set; } = string.Empty;
    public bool HasDatasheet { get; set; }
    /// <summary>Empty when the family sits at the library root.</summary>
    public string FolderId { get; set; } = string.Empty;
    /// <summary>Set when the family is in the trash.</summary>
    public DateTime? DeletedAt { get; set; }
}
