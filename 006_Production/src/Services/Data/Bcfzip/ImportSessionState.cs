namespace Production.Services.Data.Bcfzip;

using System;
using System.Collections.Generic;

/// <summary>
/// One existing topic, as much of its database row as matching an imported file needs.
/// Built from the database, never from the file.
/// </summary>
public sealed class ImportKnownTopic
{
    /// <summary>The record's own row identifier.</summary>
    public Guid Id { get; init; }

    /// <summary>The id the import matches records by — the archive's own, not the row's.</summary>
    public Guid Guid { get; init; }

    public string Ref { get; init; } = "";
    public string Title { get; init; } = "";
    public string Description { get; init; }
    /// <summary>
    /// StatusKey defaults to empty, while PriorityKey stays null when there is no priority.
    /// </summary>
    public string StatusKey { get; init; } = "";

    /// <summary>The recorded priority key; none when the topic has no priority.</summary>
    public string PriorityKey { get; init; }

    /// <summary>The id of the member the topic is assigned to, if any.</summary>
    public Guid? AssignedTo { get; init; }

    public string AssignedToName { get; init; }
    public DateTime? DueDate { get; init; }

    /// <summary>
    /// Kept as an opaque text; the import compares it and does not read it.
    /// </summary>
    public string UpdatedAtToken { get; init; } = "";

    /// <summary>The viewpoints the record has right now.</summary>
    public IReadOnlyList<ImportKnownViewpoint> Viewpoints { get; init; } = new List<ImportKnownViewpoint>();

    /// <summary>Guid keys of the comment records under it.</summary>
    public ICollection<Guid> CommentGuids { get; init; } = new HashSet<Guid>();
}

/// <summary>
/// One existing viewpoint: <see cref="Guid"/> is the id the import matches it by,
/// kept apart from the row's own identifier.
/// </summary>
public sealed class ImportKnownViewpoint
{
    /// <summary>The record's own row identifier.</summary>
    public Guid Id { get; init; }

    /// <summary>The id the import matched it by.</summary>
    public Guid Guid { get; init; }

    public int SortOrder { get; init; }
}

/// <summary>
/// What the preview needs to know about the database before the import writes anything:
/// the organisation and BCF the rows would belong to, the topics already there,
/// and the guids held elsewhere.
/// </summary>
public sealed class ImportSessionState
{
    public Guid OrgId { get; init; }
    public Guid BcfId { get; init; }

    public IReadOnlyList<ImportKnownTopic> Topics { get; init; } = new List<ImportKnownTopic>();

    /// <summary>Every guid held that is not one of the Topics', each once.</summary>
    public ICollection<Guid> GuidsElsewhere { get; init; } = new HashSet<Guid>();
}
