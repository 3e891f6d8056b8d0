/*
 * Holds a creator's public profile and, separately, the reply to a follow or unfollow request.
 * Specialties starts as an empty list, and JoinedAt reads DateTime.MinValue when unset, while
 * FollowedAt can be null.
 */
namespace SmartBrowse.Models.Cloud;

/// <summary>Public profile of a community creator (creator-profiles).</summary>
public sealed class CreatorProfile
{
    public string UserId { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
    public string CoverUrl { get; set; } = string.Empty;
    public string Bio { get; set; } = string.Empty;
    public string Headline { get; set; } = string.Empty;
    public string OrgLabel { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public List<string> Specialties { get; set; } = new();
    /// <summary>Badge code ("none", "contributor", "maker"…).</summary>
    public string Badge { get; set; } = "none";
    public DateTime JoinedAt { get; set; }
    public int FamiliesOnline { get; set; }
    public double RatingAverage { get; set; }
    public int RatingCount { get; set; }
    /// <summary>
    /// A long, unlike the int download totals on manufacturers.
    /// </summary>
    public long DownloadsTotal { get; set; }
    public int FollowerCount { get; set; }
    public bool IsMe { get; set; }
    public bool IFollow { get; set; }
    public DateTime? FollowedAt { get; set; }
}

/// <summary>Reply to follow/unfollow; HasFollowerCount says whether the server sent the count.</summary>
public sealed class CreatorFollowState
{
    public bool Following { get; set; }
    public int FollowerCount { get; set; }
    /// <summary>
    /// An int FollowerCount cannot be absent, so without this flag a reply that carries no count
    /// would look the same as one reporting 0 followers.
    /// </summary>
    public bool HasFollowerCount { get; set; }
}
