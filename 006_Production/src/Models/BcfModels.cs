/*
 * Plain data shapes for topics, viewpoints, sessions, history and definitions, plus a static
 * BcfEnums class that turns the per-topic enums into stored strings and resource keys, and turns
 * stored strings back into enums. ToStored and the FromStored methods are paired: each listed enum
 * value maps to one lowercase string, and any string that matches none of them, null included,
 * reads back as the fallback member (Open, Normal or Web). Every model is immutable through
 * init-only properties, so a BcfTopic is changed by copy methods that build a new instance, carry
 * every property over and replace only the named ones. Draft and patch types carry the fields for
 * creating or updating a topic, session or viewpoint, while the full types add identifiers and
 * timestamps.
 */
using System;
using System.Collections.Generic;

namespace Production.Models
{
    // The stored (and API) representation of each per-topic enum, plus the
    // resource keys used to label and colour them.
    public static class BcfEnums
    {
        /// <summary>
        /// Tests InProgress, Solved and Closed in that order, and every other value falls through
        /// to "open", which StatusFromStored reads back as Open.
        /// </summary>
        public static string ToStored(BcfTopicStatus status) =>
            status == BcfTopicStatus.InProgress ? "in_progress"
            : status == BcfTopicStatus.Solved ? "solved"
            : status == BcfTopicStatus.Closed ? "closed"
            : "open";

        /// <summary>
        /// Any priority other than Critical, Major and Minor is written as "normal", which matches
        /// the fallback in PriorityFromStored.
        /// </summary>
        public static string ToStored(BcfPriority priority) =>
            priority == BcfPriority.Critical ? "critical"
            : priority == BcfPriority.Major ? "major"
            : priority == BcfPriority.Minor ? "minor"
            : "normal";

        /// <summary>
        /// Origins that match none of the four explicit tests are written as "web", and
        /// OriginFromStored maps "web" and every unknown string back to Web.
        /// </summary>
        public static string ToStored(BcfOrigin origin) =>
            origin == BcfOrigin.Revit ? "revit"
            : origin == BcfOrigin.Autocad ? "autocad"
            : origin == BcfOrigin.Navisworks ? "navisworks"
            : origin == BcfOrigin.Import ? "import"
            : "web";

        /// <summary>
        /// Comparison is ordinal and case-sensitive, so "Solved" or " solved" is not recognised and
        /// yields Open. Null also yields Open because string.Equals treats it as unequal to every
        /// literal, and no input ever raises an error.
        /// </summary>
        public static BcfTopicStatus StatusFromStored(string stored)
        {
            if (string.Equals(stored, "in_progress", StringComparison.Ordinal)) return BcfTopicStatus.InProgress;
            if (string.Equals(stored, "solved", StringComparison.Ordinal)) return BcfTopicStatus.Solved;
            if (string.Equals(stored, "closed", StringComparison.Ordinal)) return BcfTopicStatus.Closed;
            return BcfTopicStatus.Open;
        }

        /// <summary>
        /// Uses the same ordinal matching as StatusFromStored: "major" gives Major, while "MAJOR",
        /// "" or null all give Normal.
        /// </summary>
        public static BcfPriority PriorityFromStored(string stored)
        {
            if (string.Equals(stored, "critical", StringComparison.Ordinal)) return BcfPriority.Critical;
            if (string.Equals(stored, "major", StringComparison.Ordinal)) return BcfPriority.Major;
            if (string.Equals(stored, "minor", StringComparison.Ordinal)) return BcfPriority.Minor;
            return BcfPriority.Normal;
        }

        /// <summary>
        /// An unrecognised or null origin string is read as Web rather than rejected.
        /// </summary>
        public static BcfOrigin OriginFromStored(string stored)
        {
            if (string.Equals(stored, "revit", StringComparison.Ordinal)) return BcfOrigin.Revit;
            if (string.Equals(stored, "autocad", StringComparison.Ordinal)) return BcfOrigin.Autocad;
            if (string.Equals(stored, "navisworks", StringComparison.Ordinal)) return BcfOrigin.Navisworks;
            if (string.Equals(stored, "import", StringComparison.Ordinal)) return BcfOrigin.Import;
            return BcfOrigin.Web;
        }

        /// <summary>
        /// This extension method returns a localization key, not a label. Open and any unlisted
        /// status share "Bcf_Status_Open".
        /// </summary>
        public static string LabelKey(this BcfTopicStatus status) =>
            status == BcfTopicStatus.InProgress ? "Bcf_Status_InProgress"
            : status == BcfTopicStatus.Solved ? "Bcf_Status_Solved"
            : status == BcfTopicStatus.Closed ? "Bcf_Status_Closed"
            : "Bcf_Status_Open";

        /// <summary>
        /// This extension method maps Normal and any unlisted priority to "Bcf_Prio_Normal".
        /// </summary>
        public static string LabelKey(this BcfPriority priority) =>
            priority == BcfPriority.Critical ? "Bcf_Prio_Critical"
            : priority == BcfPriority.Major ? "Bcf_Prio_Major"
            : priority == BcfPriority.Minor ? "Bcf_Prio_Minor"
            : "Bcf_Prio_Normal";

        // The app-resource keys for each status / priority.
        public static string BrushKey(BcfTopicStatus status) =>
            status == BcfTopicStatus.InProgress ? "BcfInProgressBrush"
            : status == BcfTopicStatus.Solved ? "BcfSolvedBrush"
            : status == BcfTopicStatus.Closed ? "BcfClosedBrush"
            : "BcfOpenBrush";

        /// <summary>
        /// Mirrors the status BrushKey with a "Soft" infix, so the two key sets must be kept in
        /// step whenever a status is added.
        /// </summary>
        public static string SoftBrushKey(BcfTopicStatus status) =>
            status == BcfTopicStatus.InProgress ? "BcfSoftInProgressBrush"
            : status == BcfTopicStatus.Solved ? "BcfSoftSolvedBrush"
            : status == BcfTopicStatus.Closed ? "BcfSoftClosedBrush"
            : "BcfSoftOpenBrush";

        /// <summary>
        /// Priority brush keys use a "Prio" prefix, unlike the "Bcf" prefix of the status keys, and
        /// Normal and unlisted priorities map to "PrioNormalBrush".
        /// </summary>
        public static string BrushKey(BcfPriority priority) =>
            priority == BcfPriority.Critical ? "PrioCriticalBrush"
            : priority == BcfPriority.Major ? "PrioMajorBrush"
            : priority == BcfPriority.Minor ? "PrioMinorBrush"
            : "PrioNormalBrush";
    }

    /// <summary>
    /// One change recorded against the topic named by TopicId. Payload is an optional string that
    /// these models never interpret.
    /// </summary>
    public sealed class BcfHistoryEntry
    {
        public Guid TopicId { get; init; }
        public BcfHistoryKind Kind { get; init; }
        public string? Payload { get; init; }
        public Guid ActorId { get; init; }
        public DateTimeOffset At { get; init; }
    }

    // Detail payload bundle for one topic.
    public sealed class BcfTopicDetail
    {
        /// <summary>
        /// Must be assigned at construction, because the null! initialiser only silences the
        /// nullable warning and leaves the property null if it is omitted.
        /// </summary>
        public BcfTopic Topic { get; init; } = null!;
        /// <summary>
        /// Each list property defaults to an empty list, so a detail built with only Topic can
        /// still be enumerated without null checks.
        /// </summary>
        public IReadOnlyList<BcfComment> Comments { get; init; } = new List<BcfComment>();
        public IReadOnlyList<BcfViewpoint> Viewpoints { get; init; } = new List<BcfViewpoint>();
        public IReadOnlyList<BcfAttachment> Attachments { get; init; } = new List<BcfAttachment>();
        public IReadOnlyList<BcfHistoryEntry> History { get; init; } = new List<BcfHistoryEntry>();
    }

    // A priority definition.
    public sealed class BcfPriorityDefinition
    {
        /// <summary>
        /// Key, Label and Color rely on null! and must be set. Rank and SortOrder are separate
        /// integers, so rank and display order can differ.
        /// </summary>
        public string Key { get; init; } = null!;
        public string Label { get; init; } = null!;
        public string Color { get; init; } = null!;
        public int Rank { get; init; }
        public int SortOrder { get; init; }
    }

    public sealed class BcfSession
    {
        public Guid Id { get; init; }
        public Guid OrgId { get; init; }
        public Guid ProjectId { get; init; }
        /// <summary>
        /// Nullable, unlike ProjectId, so a session may exist without a subproject.
        /// </summary>
        public Guid? SubprojectId { get; init; }
        public string Name { get; init; } = null!;
        public BcfSessionStatus Status { get; init; }
        public DateTime? ReviewDate { get; init; }
        /// <summary>
        /// Defaults to the shared empty array rather than null, so an omitted participant list
        /// reads as zero participants.
        /// </summary>
        public Guid[] ParticipantIds { get; init; } = Array.Empty<Guid>();
        // Aggregates.
        public int? TopicsTotal { get; init; }
        /// <summary>
        /// Like TopicsTotal above, this is nullable, so an absent count stays distinct from a count
        /// of zero.
        /// </summary>
        public int? TopicsOpen { get; init; }
        public DateTimeOffset? LastActivityAt { get; init; }
    }

    // New-session request.
    public sealed class BcfSessionDraft
    {
        public Guid ProjectId { get; init; }
        public Guid OrgId { get; init; }
        public string Name { get; init; } = null!;

        public string? Objective { get; init; }
        public DateTime? ReviewDate { get; init; }
        public Guid[] ParticipantIds { get; init; } = Array.Empty<Guid>();
        /// <summary>
        /// Defaults to true, so participants are notified unless the caller sets false.
        /// GuestsCanCreateTopics has no initialiser and defaults to false.
        /// </summary>
        public bool NotifyParticipants { get; init; } = true;
        public bool GuestsCanCreateTopics { get; init; }
    }

    // A workflow-status definition.
    public sealed class BcfStatusDefinition
    {
        public string Key { get; init; } = null!;
        public string Label { get; init; } = null!;
        public string Color { get; init; } = null!;
        /// <summary>
        /// Category is a free string that nothing in these models constrains.
        /// </summary>
        public string Category { get; init; } = null!;
        public int SortOrder { get; init; }
    }

    public sealed class BcfTopic
    {
        public Guid Id { get; init; }
        public Guid OrgId { get; init; }
        public Guid ProjectId { get; init; }
        /// <summary>
        /// A Guid kept apart from Id and from BcfId, and each copy method carries all three over
        /// unchanged.
        /// </summary>
        public Guid Guid { get; init; }
        public string Title { get; init; } = null!;
        public string? Description { get; init; }
        public string? TopicType { get; init; }                // Issue/Comment/…
        public BcfTopicStatus TopicStatus { get; init; }
        public BcfPriority Priority { get; init; }
        public Guid? AssignedTo { get; init; }
        public DateTime? DueDate { get; init; }
        public Guid CreatedBy { get; init; }
        public DateTimeOffset CreatedAt { get; init; }
        public DateTimeOffset UpdatedAt { get; init; }
        // UpdatedAt as the server sent it.
        public string? UpdatedAtToken { get; init; }
        public Guid? UpdatedBy { get; init; }
        public BcfOrigin Origin { get; init; }
        public string? ExternalAuthor { get; init; }
        public Guid BcfId { get; init; }
        public string? Ref { get; init; }
        public string? LotCode { get; init; }
        public string? LevelName { get; init; }
        public string? ModelName { get; init; }
        public string? RevitVersion { get; init; }
        public string? ThumbnailKey { get; init; }
        public string? ThumbnailSourceKey { get; init; }
        /// <summary>
        /// Every copy method carries this value over, so a rebuilt topic keeps its unread count.
        /// </summary>
        public int UnreadCount { get; init; }

        /// <summary>
        /// Replaces status, priority, title, type, assignee, due date, UpdatedAt and UpdatedBy, and
        /// copies everything else, Description included. A property added to the class must also be
        /// added here and in the three other copy methods, or the copy resets it to its default.
        /// </summary>
        public BcfTopic With(
            BcfTopicStatus status, BcfPriority priority, string title,
            string? topicType, Guid? assignedTo, DateTime? dueDate,
            DateTimeOffset updatedAt, Guid? updatedBy) => new()
            {
                Id = Id, OrgId = OrgId, ProjectId = ProjectId, Guid = Guid,
                Title = title, Description = Description, TopicType = topicType,
                TopicStatus = status, Priority = priority, AssignedTo = assignedTo,
                DueDate = dueDate, CreatedBy = CreatedBy, CreatedAt = CreatedAt,
                UpdatedAt = updatedAt, UpdatedAtToken = UpdatedAtToken,
                UpdatedBy = updatedBy, Origin = Origin, ExternalAuthor = ExternalAuthor,
                BcfId = BcfId, Ref = Ref, LotCode = LotCode, LevelName = LevelName,
                ModelName = ModelName, RevitVersion = RevitVersion,
                ThumbnailKey = ThumbnailKey, ThumbnailSourceKey = ThumbnailSourceKey,
                UnreadCount = UnreadCount,
            };

        /// <summary>
        /// thumbnailSourceKey defaults to null, so WithThumbnail("k") sets ThumbnailKey to "k" and
        /// clears any existing ThumbnailSourceKey instead of keeping it.
        /// </summary>
        public BcfTopic WithThumbnail(
            string? thumbnailKey, string? thumbnailSourceKey = null) => new()
            {
                Id = Id, OrgId = OrgId, ProjectId = ProjectId, Guid = Guid,
                Title = Title, Description = Description, TopicType = TopicType,
                TopicStatus = TopicStatus, Priority = Priority, AssignedTo = AssignedTo,
                DueDate = DueDate, CreatedBy = CreatedBy, CreatedAt = CreatedAt,
                UpdatedAt = UpdatedAt, UpdatedAtToken = UpdatedAtToken,
                UpdatedBy = UpdatedBy, Origin = Origin, ExternalAuthor = ExternalAuthor,
                BcfId = BcfId, Ref = Ref, LotCode = LotCode, LevelName = LevelName,
                ModelName = ModelName, RevitVersion = RevitVersion,
                ThumbnailKey = thumbnailKey, ThumbnailSourceKey = thumbnailSourceKey,
                UnreadCount = UnreadCount,
            };

        /// <summary>
        /// Replaces only UpdatedAtToken and copies UpdatedAt unchanged, so the two values are set
        /// independently of each other.
        /// </summary>
        public BcfTopic WithUpdatedAtToken(string? updatedAtToken) => new()
        {
            Id = Id, OrgId = OrgId, ProjectId = ProjectId, Guid = Guid,
            Title = Title, Description = Description, TopicType = TopicType,
            TopicStatus = TopicStatus, Priority = Priority, AssignedTo = AssignedTo,
            DueDate = DueDate, CreatedBy = CreatedBy, CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt, UpdatedAtToken = updatedAtToken,
            UpdatedBy = UpdatedBy, Origin = Origin, ExternalAuthor = ExternalAuthor,
            BcfId = BcfId, Ref = Ref, LotCode = LotCode, LevelName = LevelName,
            ModelName = ModelName, RevitVersion = RevitVersion,
            ThumbnailKey = ThumbnailKey, ThumbnailSourceKey = ThumbnailSourceKey,
            UnreadCount = UnreadCount,
        };

        /// <summary>
        /// Moves the copy to another project by changing only ProjectId, while Id, Guid, BcfId and
        /// OrgId stay the same.
        /// </summary>
        public BcfTopic WithProjectId(Guid projectId) => new()
        {
            Id = Id, OrgId = OrgId, ProjectId = projectId, Guid = Guid,
            Title = Title, Description = Description, TopicType = TopicType,
            TopicStatus = TopicStatus, Priority = Priority, AssignedTo = AssignedTo,
            DueDate = DueDate, CreatedBy = CreatedBy, CreatedAt = CreatedAt,
            UpdatedAt = UpdatedAt, UpdatedAtToken = UpdatedAtToken,
            UpdatedBy = UpdatedBy, Origin = Origin, ExternalAuthor = ExternalAuthor,
            BcfId = BcfId, Ref = Ref, LotCode = LotCode, LevelName = LevelName,
            ModelName = ModelName, RevitVersion = RevitVersion,
            ThumbnailKey = ThumbnailKey, ThumbnailSourceKey = ThumbnailSourceKey,
            UnreadCount = UnreadCount,
        };
    }

    public sealed class BcfTopicDraft
    {
        public Guid ProjectId { get; init; }
        public Guid OrgId { get; init; }
        public Guid BcfId { get; init; }
        public string Title { get; init; } = null!;
        public string? Description { get; init; }
        public string? TopicType { get; init; }
        /// <summary>
        /// Priority defaults to Normal when not set. Origin below has no initialiser, so it takes
        /// the enum's default value.
        /// </summary>
        public BcfPriority Priority { get; init; } = BcfPriority.Normal;
        public Guid? AssignedTo { get; init; }
        public DateTime? DueDate { get; init; }
        public BcfOrigin Origin { get; init; }
        public string? ModelName { get; init; }
        public string? RevitVersion { get; init; }
    }

    public sealed class BcfTopicHeaderPatch
    {
        public Guid TopicId { get; init; }
        public Guid OrgId { get; init; }
        public Guid ProjectId { get; init; }
        public BcfTopicStatus TopicStatus { get; init; }
        /// <summary>
        /// Carries the status before the change alongside the new TopicStatus, and nothing in this
        /// type checks that the two differ.
        /// </summary>
        public BcfTopicStatus PreviousStatus { get; init; }
        public BcfPriority Priority { get; init; }
        public Guid? AssignedTo { get; init; }
        public DateTime? DueDate { get; init; }
    }

    public sealed class BcfViewpoint
    {
        public Guid Id { get; init; }
        public Guid TopicId { get; init; }
        public Guid Guid { get; init; }
        /// <summary>
        /// Camera is required through null!, while Components may be null.
        /// </summary>
        public BcfCamera Camera { get; init; } = null!;
        public BcfComponents? Components { get; init; }
        public string? SnapshotKey { get; init; }
        public string? ThumbKey { get; init; }
        public Guid CreatedBy { get; init; }
        public DateTimeOffset CreatedAt { get; init; }

        // Bookmark metadata.
        public string? Label { get; init; }
        public int SortOrder { get; init; }
        /// <summary>
        /// Held as a raw JSON string that these models do not parse or validate.
        /// </summary>
        public string? ExtrasJson { get; init; }
    }

    public sealed class BcfCamera
    {
        /// <summary>
        /// Type defaults to "perspective". The vector arrays have no length check here, and
        /// FieldOfView and ViewToWorldScale are both nullable, so either may be absent.
        /// </summary>
        public string Type { get; init; } = "perspective";
        public double[] Position { get; init; } = null!;
        public double[] Direction { get; init; } = null!;
        public double[] Up { get; init; } = null!;
        public double? FieldOfView { get; init; }
        public double? ViewToWorldScale { get; init; }
    }

    public sealed class BcfComponent
    {
        /// <summary>
        /// All four fields are optional, so a component may carry an IfcGuid, a RevitUniqueId,
        /// both, or neither.
        /// </summary>
        public string? IfcGuid { get; init; }
        public string? RevitUniqueId { get; init; }
        public string? Name { get; init; }
        public string? OriginatingSystem { get; init; }
    }

    public sealed class BcfComponents
    {
        /// <summary>
        /// Each array is nullable, which keeps "not given" distinct from an empty array. Visible
        /// and Hidden hold plain id strings, while Selected holds full BcfComponent entries.
        /// </summary>
        public string[]? Visible { get; init; }
        public string[]? Hidden { get; init; }
        public BcfComponent[]? Selected { get; init; }
        public BcfColoredComponent[]? Colored { get; init; }
    }

    public sealed class BcfColoredComponent
    {
        /// <summary>
        /// Unlike BcfComponent, both fields are required, so a colored entry is identified by
        /// IfcGuid alone.
        /// </summary>
        public string IfcGuid { get; init; } = null!;
        public string Color { get; init; } = null!;
    }

    public sealed class BcfViewpointDraft
    {
        /// <summary>
        /// Lacks the Id, CreatedBy and CreatedAt of BcfViewpoint and adds RevitVersion, which
        /// BcfViewpoint does not carry.
        /// </summary>
        public Guid TopicId { get; init; }
        public Guid Guid { get; init; }
        public BcfCamera Camera { get; init; } = null!;
        public BcfComponents? Components { get; init; }
        public string? SnapshotKey { get; init; }
        public string? ThumbKey { get; init; }

        // Bookmark metadata.
        public string? Label { get; init; }
        public int SortOrder { get; init; }

        public string? RevitVersion { get; init; }

        public string? ExtrasJson { get; init; }
    }
}
