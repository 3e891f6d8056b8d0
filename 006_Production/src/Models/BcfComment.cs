/*
 * Holds one comment on a BCF topic as init-only data: its topic, author or optional external
 * author, body text, optional viewpoint link, creation time and origin.
 */
using System;

namespace Production.Models;

/// <summary>
/// Commentaire d'un sujet BCF.
/// </summary>
public sealed class BcfComment
{
    public Guid Id { get; init; }

    public Guid TopicId { get; init; }

    public Guid Guid { get; init; }

    public Guid AuthorId { get; init; }

    public string? ExternalAuthor { get; init; }

    public string Body { get; init; }

    public Guid? ViewpointId { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public BcfOrigin Origin { get; init; }
}
