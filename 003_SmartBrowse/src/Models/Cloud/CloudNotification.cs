using System;

namespace SmartBrowse.Models.Cloud;

/// <summary>
/// One feed entry from /v1/notifications/feed: new_family (a community family published in a
/// followed category), comment_reply (a reply under one of the caller's community families),
/// a moderation decision or a followed creator's new family. <see cref="Count"/> > 1 is a
/// category rollup, fields then read from the item's representative.
/// </summary>
public sealed class CloudNotification
{
    /// <summary>Event types this client renders; anything else is skipped defensively.</summary>
    public const string KindNewFamily = "new_family";
    /// <summary>
    /// Any new kind must also go into IsKnownKind, or events of that kind are dropped.
    /// </summary>
    public const string KindCommentReply = "comment_reply";
    public const string KindSubmissionApproved = "submission_approved";
    public const string KindUpdateApproved = "update_approved";
    public const string KindSubmissionRejected = "submission_rejected";
    public const string KindCreatorNewFamily = "creator_new_family";

    /// <summary>
    /// Exact, case-sensitive match. A null kind returns false.
    /// </summary>
    public static bool IsKnownKind(string? kind) =>
        kind == KindNewFamily || kind == KindCommentReply
        || kind == KindSubmissionApproved || kind == KindUpdateApproved
        || kind == KindSubmissionRejected || kind == KindCreatorNewFamily;

    /// <summary>
    /// Defaults to new_family, so a payload without a kind is shown as a new-family event.
    /// </summary>
    public string Kind { get; set; } = "new_family";
    public string FamilyId { get; set; } = string.Empty;
    public string FamilyName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }

    /// <summary>new_family only.</summary>
    public string ManufacturerId { get; set; } = string.Empty;
    public string ManufacturerName { get; set; } = string.Empty;
    /// <summary>
    /// Copied from the payload as is; it is not resolved through FamilyScope.Resolve.
    /// </summary>
    public string FamilyScope { get; set; } = string.Empty;

    /// <summary>comment_reply only — comment id for deep-linking the convo.</summary>
    public string CommentId { get; set; } = string.Empty;
    /// <summary>
    /// Empty unless the event is a reply.
    /// </summary>
    public string ParentCommentId { get; set; } = string.Empty;

    /// <summary>The comment's author (resolved server-side).</summary>
    public string ActorName { get; set; } = string.Empty;
    public string ActorAvatarUrl { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to 1, a single event. A value above 1 marks a rollup, and the other fields describe
    /// its representative item.
    /// </summary>
    public int Count { get; set; } = 1;

    /// <summary>actor.userId and creator handle (creator Signal items).</summary>
    public string ActorUserId { get; set; } = string.Empty;
    public string CreatorHandle { get; set; } = string.Empty;

    /// <summary>
    /// These flags read Kind when called, so they follow any later change to Kind.
    /// </summary>
    public bool IsReply => Kind == KindCommentReply;
    public bool IsCreatorFamily => Kind == KindCreatorNewFamily;

    /// <summary>Moderation decision sent to the author.</summary>
    public bool IsModeration =>
        Kind == KindSubmissionApproved || Kind == KindUpdateApproved || Kind == KindSubmissionRejected;

    /// <summary>Submission the moderation decision refers to.</summary>
    public string? SubmissionId { get; set; }

    /// <summary>Kind of the moderated submission.</summary>
    public string? SubmissionKind { get; set; }

    /// <summary>Closed vocabulary resolved to one of Strings.*.xaml keys; the
    /// free-text moderator note is never notification text.</summary>
    public string? ReasonCode { get; set; }
}
