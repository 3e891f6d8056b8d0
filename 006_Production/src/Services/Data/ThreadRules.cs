using Production.Models;

namespace Production.Services.Data;

/// <summary>
/// The review-thread composition rules. Pure — no HTTP, no async — so the rules the thread
/// projection and its UI both depend on are unit-testable in isolation.
/// </summary>
public static class ThreadRules
{
    public const string CreatedKey = "Bcf_EventCreated";
    public const string ImportedKey = "Bcf_EventImported";

    /// <summary>Carries visible prose. Whitespace-only text is not prose — it would render
    /// as an empty message row.</summary>
    public static bool HasBody(BcfComment comment)
        => comment != null && !string.IsNullOrWhiteSpace(comment.Body);

    /// <summary>
    /// What a comment renders as. A comment with text renders as a message, with its image row when
    /// its viewpoint resolves; a comment without text renders as the image row alone when its viewpoint
    /// resolves, and not at all otherwise.
    /// </summary>
    public static ThreadRowShape ShapeOf(BcfComment? comment, bool viewpointResolves)
    {
        // HasBody treats whitespace-only text as empty, so such a comment takes the image-only or
        // omitted path.
        if (comment == null) return ThreadRowShape.Omitted;
        if (HasBody(comment)) return viewpointResolves
            ? ThreadRowShape.MessageWithAttachment
            : ThreadRowShape.MessageOnly;
        return viewpointResolves ? ThreadRowShape.AttachmentOnly : ThreadRowShape.Omitted;
    }

    /// <summary>How many comments carry visible text.</summary>
    public static int VisibleMessageCount(IEnumerable<BcfComment>? comments)
    {
        if (comments == null) return 0;
        var n = 0;
        foreach (var c in comments) if (HasBody(c)) n++;
        return n;
    }

    /// <summary>
    /// Which marker the thread's superscript shows. An imported topic shows the earliest
    /// <see cref="BcfHistoryKind.Imported"/> entry; any other topic is one the user made here and
    /// shows its creation time.
    /// </summary>
    public static ThreadOpening OpeningOf(BcfTopic topic, IEnumerable<BcfHistoryEntry>? history)
    {
        // Every origin other than Import counts as made here, so a topic keeps its creation time.
        if (topic.Origin != BcfOrigin.Import) return new ThreadOpening(CreatedKey, topic.CreatedAt);
        DateTimeOffset? earliest = null;
        if (history != null)
            foreach (var h in history)
                if (h != null && h.Kind == BcfHistoryKind.Imported && (earliest == null || h.At < earliest.Value))
                    earliest = h.At;
        // An imported topic without an Imported history entry still gets the imported wording,
        // with a null instant.
        return new ThreadOpening(ImportedKey, earliest);
    }
}

/// <summary>
/// What a comment renders as once its viewpoint has been resolved against the viewpoint list.
/// </summary>
public enum ThreadRowShape
{
    /// <summary>Text with the viewpoint resolved — its message row AND its image row.</summary>
    MessageWithAttachment,
    /// <summary>Text whose viewpoint did NOT resolve — message row only.</summary>
    MessageOnly,
    /// <summary>An empty body whose viewpoint resolved — the image row alone.</summary>
    AttachmentOnly,
    /// <summary>An empty body over an unresolved viewpoint reference — nothing to render.</summary>
    Omitted,
}

/// <summary>An opening marker and its instant: the key selects the wording, the instant the
/// time shown. Two openings are the same only when both key and instant match.</summary>
public sealed class ThreadOpening
{
    /// <summary>
    /// SameAs compares the key ordinally and the instant exactly. Two equal instants in different
    /// offsets compare equal, because DateTimeOffset equality is by UTC time.
    /// </summary>
    public ThreadOpening(string key, DateTimeOffset? at) { Key = key; At = at; }

    public string Key { get; }
    public DateTimeOffset? At { get; }

    public bool SameAs(ThreadOpening other)
        => other != null && string.Equals(Key, other.Key, StringComparison.Ordinal) && At == other.At;
}
