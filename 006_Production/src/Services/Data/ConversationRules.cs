using System;
using System.Collections.Generic;
using System.Linq;
using Production.Models;

namespace Production.Services.Data;

/// <summary>Who wrote a topic or a comment: the name a file gave (an outside author), else the member.</summary>
public sealed class AuthorAttribution
{
    public string Name { get; init; } = "";
    public SqmMember? Member { get; init; }
    public bool IsExternal { get; init; }

    public static AuthorAttribution Of(string? externalAuthor, SqmMember? member)
    {
        var external = externalAuthor?.Trim();
        if (!string.IsNullOrEmpty(external)) return new AuthorAttribution { Name = external, IsExternal = true };
        return new AuthorAttribution { Name = member?.DisplayName ?? string.Empty, Member = member };
    }

    /// <summary>Written by the signed-in member; an outside author's words never are.</summary>
    public bool IsMine(Guid authorId, SqmMember? me) => !IsExternal && me != null && authorId != Guid.Empty && authorId == me.UserId;
}

/// <summary>The people a topic can be assigned to.</summary>
public static class AssigneeCandidates
{
    /// <summary>
    /// The project's members, or the organisation's when the project lists none, plus anyone in
    /// <paramref name="alsoKeep"/> (the current assignee, the author) so they stay choosable; each
    /// person once, by name.
    /// </summary>
    public static IReadOnlyList<SqmMember> Compute(IReadOnlyList<SqmMember>? projectMembers, IReadOnlyList<SqmMember>? orgMembers, IEnumerable<SqmMember?> alsoKeep)
    {
        var pool = projectMembers is { Count: > 0 } ? projectMembers : orgMembers ?? Array.Empty<SqmMember>();
        return pool.Concat((alsoKeep ?? Enumerable.Empty<SqmMember?>()).Where(m => m != null)!)
            .Where(m => m != null && m.UserId != Guid.Empty)
            .GroupBy(m => m.UserId).Select(g => g.First())
            .OrderBy(m => m.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}

public enum AssigneeSelectionKind { Empty, Person, Unresolved }

/// <summary>The topic's assignee as the picker shows it: nobody, a candidate, or someone no longer listed.</summary>
public sealed class AssigneeSelection
{
    public AssigneeSelectionKind Kind { get; init; }
    public SqmMember? Person { get; init; }
    public Guid UnresolvedUserId { get; init; }

    public static AssigneeSelection Resolve(Guid? assignedTo, IReadOnlyList<SqmMember>? candidates)
    {
        if (assignedTo is not Guid id || id == Guid.Empty) return new AssigneeSelection { Kind = AssigneeSelectionKind.Empty };
        var person = candidates?.FirstOrDefault(m => m != null && m.UserId == id);
        return person != null
            ? new AssigneeSelection { Kind = AssigneeSelectionKind.Person, Person = person }
            : new AssigneeSelection { Kind = AssigneeSelectionKind.Unresolved, UnresolvedUserId = id };
    }
}

/// <summary>Where the attachment waiting in the message box came from.</summary>
public enum PendingAttachmentOrigin { Capture, ImportedImage }

/// <summary>What becomes of the viewpoint that left with a send.</summary>
public enum SentAttachmentDisposal { Keep, ClearSlot, DeleteSentRow }

public static class PendingAttachmentRules
{
    public static string PendingLabelKey(PendingAttachmentOrigin origin) =>
        origin == PendingAttachmentOrigin.ImportedImage ? "Bcf_PendingImage" : "Bcf_PendingCapture";

    /// <summary>
    /// A written message takes its viewpoint with it, so the slot empties when it still holds
    /// that one. A failed message keeps the slot for another try; only when the slot meanwhile
    /// holds another viewpoint is the one that left an orphan to delete.
    /// </summary>
    public static SentAttachmentDisposal AfterSend(Guid? sentId, Guid? slotId, bool messageWasWritten)
    {
        if (sentId == null) return SentAttachmentDisposal.Keep;
        bool stillInSlot = slotId == sentId;
        if (messageWasWritten) return stillInSlot ? SentAttachmentDisposal.ClearSlot : SentAttachmentDisposal.Keep;
        return stillInSlot ? SentAttachmentDisposal.Keep : SentAttachmentDisposal.DeleteSentRow;
    }

    /// <summary>A waiting attachment may go unless it is the one leaving with the current send.</summary>
    public static bool MayDiscard(Guid? pendingId, Guid? sendingId) => pendingId != null && pendingId != sendingId;
}

/// <summary>The image files a viewpoint or a check-in shot can be made from.</summary>
public static class ImageAttachmentRules
{
    public static bool IsSupportedExtension(string? extension) =>
        extension != null && (extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase));
}
