using System;

namespace Production.Models;

/// <summary>
/// Pièce jointe d'un sujet BCF, rattachée éventuellement à un commentaire.
/// </summary>
public sealed class BcfAttachment
{
    public Guid Id { get; init; }

    public Guid TopicId { get; init; }

    /// <summary>Commentaire joint, <c>null</c> si pièce du sujet.</summary>
    public Guid? CommentId { get; init; }

    public string StorageKey { get; init; }

    public string FileName { get; init; }

    public string Mime { get; init; }

    public long SizeBytes { get; init; }

    public Guid CreatedBy { get; init; }

    public DateTimeOffset CreatedAt { get; init; }
}
