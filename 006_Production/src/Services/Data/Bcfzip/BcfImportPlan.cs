using System;
using System.Collections.Generic;
using Production;
using Production.Services.Data.Viewpoints;

namespace Production.Services.Data.Bcfzip;

public sealed class ImportTarget
{
    public Guid OrgId { get; init; }
    public Guid BcfId { get; init; }
    public bool IsNewSession { get; init; }
    public Guid UserId { get; init; }
}

public sealed class ImportProgress
{
    public int TopicsDone { get; init; }
    public int TopicsTotal { get; init; }
    public int ImagesDone { get; init; }
    public int ImagesTotal { get; init; }
}

/// <summary>
/// What cannot be sent, and the name to show for it.
/// </summary>
public sealed class ImportFailure
{
    public ImportFailureKind Kind { get; init; }
    public string Name { get; init; } = "";
    public string Code { get; init; } = "";
    public string File { get; init; } = "";
}

/// <summary>
/// What an import of a file did, and what it left out.
/// </summary>
public sealed class BcfImportReport
{
    public int TopicsCreated { get; init; }
    public int TopicsCompleted { get; init; }
    public int ViewpointsAdded { get; init; }
    public int CommentsAdded { get; init; }
    public int ImagesSent { get; init; }
    public int AlreadyThere { get; init; }
    public IReadOnlyList<IgnoredTopic> Ignored { get; init; } = new List<IgnoredTopic>();
    public IReadOnlyList<UnmatchedAssignee> UnmatchedAssignees { get; init; } = new List<UnmatchedAssignee>();
    public IReadOnlyList<ImportFailure> Failures { get; init; } = new List<ImportFailure>();
    public ImportStopReason Stop { get; init; }
    public bool WroteAnything { get; init; }

    /// <summary>The session this report is about was created by the import just run.</summary>
    public bool IsNewSession { get; init; }

    /// <summary>
    /// The three flags below are derived from Removal, so at most one of them is ever true.
    /// </summary>
    public SessionRemoval Removal { get; init; }

    // Convenience flags; they always agree with Removal by construction.
    public bool SessionRemoved => Removal == SessionRemoval.Removed;
    public bool SessionRemovalFailed => Removal == SessionRemoval.Failed;
    public bool SessionNotEmpty => Removal == SessionRemoval.NotEmpty;
}
