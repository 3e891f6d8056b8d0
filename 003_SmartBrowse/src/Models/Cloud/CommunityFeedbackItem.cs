using System;

namespace SmartBrowse.Models.Cloud;

/// <summary>One row from GET /v1/community-contributions/feedback/me: a comment or a rating
/// left on one of the caller's contributions.</summary>
public sealed class CommunityFeedbackItem
{
    public const string TypeComment = "comment";
    public const string TypeRating = "rating";

    /// <summary>"comment" or "rating".</summary>
    public string Type { get; set; } = string.Empty;

    public string? CommentId { get; set; }
    public string FamilyId { get; set; } = string.Empty;

    /// <summary>The contribution's <i>current</i> name.</summary>
    public string FamilyName { get; set; } = string.Empty;
    public string? Body { get; set; }
    public string? AuthorName { get; set; }
    public string? AuthorAvatarUrl { get; set; }
    /// <summary>
    /// Set for ratings only. CommentId and Body are set for comments only.
    /// </summary>
    public int? Stars { get; set; }
    public DateTime CreatedAt { get; set; }

    public bool IsComment => Type == TypeComment;
    public bool IsRating => Type == TypeRating;
}
