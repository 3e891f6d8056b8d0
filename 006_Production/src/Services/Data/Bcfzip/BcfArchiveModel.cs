using System;
using System.Collections.Generic;
using System.Linq;
using Production.Models;
using Production.Services.Data.Viewpoints;

namespace Production.Services.Data.Bcfzip;

/// <summary>What a .bcfzip holds, as read: topics with their comments and viewpoints, and what was noticed.</summary>
public sealed class BcfArchive
{
    public List<BcfArchiveTopic> Topics { get; init; } = new();
    public List<BcfArchiveNotice> Notices { get; init; } = new();
    /// <summary>
    /// When the archive states no version, the reader fills this with
    /// BcfArchiveReader.AssumedVersion and sets VersionAssumed.
    /// </summary>
    public string Version { get; init; } = "";
    /// <summary>The archive had no readable bcf.version; <see cref="Version"/> is assumed.</summary>
    public bool VersionAssumed { get; init; }
}

public sealed class BcfArchiveTopic
{
    public string Folder { get; init; } = "";
    /// <summary>
    /// These are the strings as read from the markup; they are not parsed or checked here.
    /// </summary>
    public string RawGuid { get; init; }
    public string Title { get; init; }
    public string Description { get; init; }
    public string TopicType { get; init; }
    public string TopicStatus { get; init; }
    public string Priority { get; init; }
    public string CreationDate { get; init; }
    public string CreationAuthor { get; init; }
    public string ModifiedDate { get; init; }
    public string ModifiedAuthor { get; init; }
    public string DueDate { get; init; }
    public string AssignedTo { get; init; }
    public List<BcfArchiveComment> Comments { get; init; } = new();
    public List<BcfArchiveViewpoint> Viewpoints { get; init; } = new();
}

public sealed class BcfArchiveComment
{
    public string RawGuid { get; init; }
    public string Body { get; init; }
    public string Author { get; init; }
    public string Date { get; init; }
    public string ViewpointRawGuid { get; init; }
    public string VerbalStatus { get; init; }
}

public sealed class BcfArchiveViewpoint
{
    public string RawGuid { get; init; }
    public BcfCamera Camera { get; init; }
    public BcfArchiveComponents Components { get; init; }
    public List<ClippingPlane> ClippingPlanes { get; init; } = new();
    public BcfArchiveImage Image { get; init; }
    public DrawingView DrawingView { get; init; }
}

public sealed class BcfArchiveComponents
{
    public List<BcfArchiveComponent> Selection { get; init; } = new();
    public List<string> Visible { get; init; } = new();
    public List<string> Hidden { get; init; } = new();
    public List<BcfArchiveColorGroup> Coloring { get; init; } = new();

    /// <summary>How many entries the lists hold together, coloured guids counted one by one.</summary>
    public int EntryCount => Selection.Count + Visible.Count + Hidden.Count + Coloring.Sum(c => c.IfcGuids?.Count ?? 0);
    public bool IsEmpty => EntryCount == 0;
}

public sealed class BcfArchiveComponent
{
    public string IfcGuid { get; init; }
    public string OriginatingSystem { get; init; }
    public string AuthoringToolId { get; init; }
}

public sealed class BcfArchiveColorGroup
{
    public string Color { get; init; }
    public List<string> IfcGuids { get; init; } = new();
}

/// <summary>A snapshot entry, probed (kind and size) but not read.</summary>
public sealed class BcfArchiveImage
{
    public string EntryName { get; init; } = "";
    public string FileName => EntryNames.FileNameOf(EntryName);
    public BcfImageKind Kind { get; init; }
    /// <summary>
    /// This is the size the zip entry declares, not a count of bytes read; the send path checks the
    /// real size again.
    /// </summary>
    public long DeclaredBytes { get; init; }
    /// <summary>Width × height when the header states it (PNG).</summary>
    public long? Pixels { get; init; }
}

public sealed class BcfArchiveNotice
{
    public BcfNoticeKind Kind { get; init; }
    public string Where { get; init; } = "";
    public string Detail { get; init; }
}

public enum BcfNoticeKind
{
    DuplicateEntry, MissingReference, ReferenceOutsideFolder, Skipped, TextCut, UnreadableCamera,
    UnreadableClippingPlane, UnreadableEntry, UnsafeEntryName, UnstoredElement, UnstoredFile,
    UnsupportedImage, ViewpointWithoutGuid,
}

/// <summary>
/// Each failure carries the seen value and the limit it broke; NotBcf and NoTopics carry 0 for
/// both.
/// </summary>
public enum BcfReadFailureKind { NotBcf, FileTooLarge, TooManyEntries, EntryTooLarge, TotalTooLarge, TooManyTopics, NoTopics }

public enum BcfImageKind { Png, Jpeg, Tga, Unsupported }

/// <summary>What the import plans for one topic of the file.</summary>
public sealed class BcfImportPlan
{
    public List<PlannedTopic> Topics { get; init; } = new();
    public List<IgnoredTopic> Ignored { get; init; } = new();
    public List<HeaderDifference> Differences { get; init; } = new();
    public List<PlanNotice> Notices { get; init; } = new();
    public List<UnmatchedAssignee> UnmatchedAssignees { get; init; } = new();
    public ImportPlanCounts Counts { get; init; } = new();
    /// <summary>Something would be written: a topic to create, or a viewpoint or comment to add.</summary>
    public bool HasWork => Topics.Any(t => t.Action == PlannedAction.Create || t.Viewpoints.Count > 0 || t.Comments.Count > 0);
}

/// <summary>
/// Create makes a new topic. Complete only adds viewpoints and comments to a topic that is already
/// held.
/// </summary>
public enum PlannedAction { Create, Complete }

public sealed class PlannedTopic
{
    public PlannedAction Action { get; init; }
    public Guid Id { get; init; }
    public Guid Guid { get; init; }
    public string Title { get; init; } = "";
    public string Description { get; init; }
    public string TopicType { get; init; }
    public string StatusKey { get; init; } = "";
    public string PriorityKey { get; init; }
    public Guid? AssignedTo { get; init; }
    public string AssigneeFileValue { get; init; }
    public DateTime? DueDate { get; init; }
    public string ExternalAuthor { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public List<PlannedViewpoint> Viewpoints { get; init; } = new();
    public List<PlannedComment> Comments { get; init; } = new();
}

public sealed class PlannedViewpoint
{
    public Guid Id { get; init; }
    public Guid Guid { get; init; }
    public int SortOrder { get; init; }
    public BcfCamera Camera { get; init; }
    public BcfArchiveComponents Components { get; init; }
    public List<ClippingPlane> ClippingPlanes { get; init; } = new();
    public BcfArchiveImage Image { get; init; }
    public DrawingView DrawingView { get; init; }
    public string ImageName { get; init; } = "";
}

public sealed class PlannedComment
{
    public Guid Id { get; init; }
    public Guid Guid { get; init; }
    public string Body { get; init; } = "";
    public string ExternalAuthor { get; init; }
    public DateTimeOffset? CreatedAt { get; init; }
    public Guid? ViewpointId { get; init; }
}

public sealed class PlanNotice
{
    public PlanNoticeKind Kind { get; init; }
    public string TopicTitle { get; init; } = "";
    public string Detail { get; init; } = "";
}

public enum PlanNoticeKind
{
    CitationLost, ClippingPlanesTooMany, CommentBadGuid, ComponentsTooMany, DueDateUnreadable,
    DuplicateComment, DuplicateViewpoint, EmptyViewpoint, ImageTooLarge, ImageTooManyPixels, ViewpointBadGuid,
}

public sealed class IgnoredTopic
{
    public string Title { get; init; } = "";
    public string RawGuid { get; init; } = "";
    public IgnoreReason Reason { get; init; }
}

/// <summary>
/// HeldElsewhere counts toward ImportPlanCounts.IgnoredElsewhere; BadGuid and DuplicateInFile count
/// toward IgnoredInvalid.
/// </summary>
public enum IgnoreReason { BadGuid, DuplicateInFile, HeldElsewhere }

public sealed class UnmatchedAssignee
{
    public string TopicTitle { get; init; } = "";
    public string FileValue { get; init; } = "";
}

public sealed class ImportPlanCounts
{
    public int FileTopics { get; init; }
    public int FileViewpoints { get; init; }
    public int FileComments { get; init; }
    public int FileImages { get; init; }
    public int ToCreate { get; init; }
    public int KnownInSession { get; init; }
    public int IgnoredElsewhere { get; init; }
    public int IgnoredInvalid { get; init; }
    public int ViewpointsToAdd { get; init; }
    public int CommentsToAdd { get; init; }
    public int ImagesToSend { get; init; }
    public int EmptyComments { get; init; }
    public int DatesReplaced { get; init; }
    public int AssigneesUnmatched { get; init; }
}

/// <summary>One header field where the file and the session disagree; a null patch is shown only.</summary>
public sealed class HeaderDifference
{
    public Guid TopicId { get; init; }
    public string Ref { get; init; } = "";
    public string TopicTitle { get; init; } = "";
    public DifferenceField Field { get; init; }
    public string Ours { get; init; } = "";
    public string Theirs { get; init; } = "";
    public string? PatchValue { get; init; }
    public string UpdatedAtToken { get; init; } = "";
    public string? ModifiedDate { get; init; }
    public string? ModifiedAuthor { get; init; }
    /// <summary>
    /// A difference with no patch value can be shown but never applied.
    /// </summary>
    public bool IsApplicable => PatchValue != null;
}

public enum DifferenceField { Status, Priority, Assignee, DueDate, Title, Description }

public enum DifferenceLineState { Pending, Applied, Failed, Offline, Refused, Stale }

public enum MappingField { Status, Priority, Type }

public enum MappingOrigin { Exact, Synonym, Fallback, User }

public enum ImportPhase { Planning, Ready, Running, Stopping, Finished, Failed, ClosedUnknown }

/// <summary>Why a run stopped. <see cref="None"/> and <see cref="Completed"/> are one value: the run was not stopped.</summary>
public enum ImportStopReason
{
    /// <summary>
    /// Because Completed equals None, a switch cannot list both, and ToString may print either
    /// name.
    /// </summary>
    None, Completed = None, Cancelled, Offline, Forbidden, OrgNotAllowed, AccountChanged, BatchRefused, AnswerUnreadable, LocalError,
}

public enum ImportFailureKind { Topic, Viewpoint, Comment, Image }

public enum ImportTable { Topic, Viewpoint, Comment }

public enum SessionRemoval { None, Removed, Failed, NotEmpty }

/// <summary>
/// Only the names are defined here; which failure falls into which class is decided where images
/// are sent.
/// </summary>
public enum ImageFailureClass { Deferred, Permanent, Stopping, OnItsOwn }
