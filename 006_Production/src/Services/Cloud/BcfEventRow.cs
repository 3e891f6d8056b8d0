/*
 * Turns rows of the bcf_event table, read as JSON objects, into typed events and then into topic
 * history entries. BcfEventKinds maps the stored kind text to an enum value, and BcfEventRow reads
 * one row into typed columns, refusing any row that has no usable created_at timestamp.
 * HistoryFromEvents.Build keeps the rows that read, sorts them newest first, and asks TryDescribe
 * to turn each one into a history kind with an optional payload. Events whose kind, status or
 * priority cannot be resolved are dropped from the history; nothing is filled in for them.
 */
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data;

namespace Production.Services.Cloud;

/// <summary>
/// Discriminant stocké dans <c>bcf_event.kind</c> → <see cref="BcfEventKind"/> ; toute valeur
/// inconnue ou absente rend <see cref="BcfEventKind.Unknown"/>.
/// </summary>
internal static class BcfEventKinds
{
    /// <summary>
    /// The match is exact and case-sensitive, so "Created" or null gives Unknown. Values reach this
    /// method through TextOf, which trims them first, so " created " still matches.
    /// </summary>
    public static BcfEventKind Parse(string? stored) => stored switch
    {
        "created" => BcfEventKind.Created,
        "imported" => BcfEventKind.Imported,
        "title_changed" => BcfEventKind.TitleChanged,
        "status_changed" => BcfEventKind.StatusChanged,
        "priority_changed" => BcfEventKind.PriorityChanged,
        "assigned" => BcfEventKind.Assigned,
        "unassigned" => BcfEventKind.Unassigned,
        "due_changed" => BcfEventKind.DueChanged,
        "due_cleared" => BcfEventKind.DueCleared,
        "comment_added" => BcfEventKind.CommentAdded,
        "viewpoint_added" => BcfEventKind.ViewpointAdded,
        "attachment_added" => BcfEventKind.AttachmentAdded,
        "description_changed" => BcfEventKind.DescriptionChanged,
        "topic_type_changed" => BcfEventKind.TopicTypeChanged,
        _ => BcfEventKind.Unknown,
    };
}

/// <summary>
/// Identité minimale d'un topic pour l'interprétation des événements — obtenue par lot en amont.
/// </summary>
internal sealed class BcfEventTopicInfo
{
    public string? Ref { get; init; }

    public string? Title { get; init; }

    public Guid SessionId { get; init; }

    public Guid ProjectId { get; init; }
}

/// <summary>
/// Ligne de <c>bcf_event</c> : colonnes typées pour les prédicats, discriminant interprété via
/// <see cref="BcfEventKinds"/>. La colonne <c>id</c> sert d'identité à une notification.
/// </summary>
internal sealed class BcfEventRow
{
    public Guid Id { get; }

    public Guid OrgId { get; }

    public Guid TopicId { get; }

    public BcfEventKind Kind { get; }

    public string? ToValue { get; }

    public string? ToName { get; }

    public Guid ActorId { get; }

    public string? ActorName { get; }

    public string? Origin { get; }

    public DateTimeOffset At { get; }

    /// <summary>
    /// Private, so a row can only be built through TryRead. This means At always holds the
    /// timestamp that TryRead has already checked.
    /// </summary>
    private BcfEventRow(JObject row, DateTimeOffset at)
    {
        Id = BcfRowCodec.GuidOf(row, "id");
        OrgId = BcfRowCodec.GuidOf(row, "org_id");
        TopicId = BcfRowCodec.GuidOf(row, "topic_id");
        Kind = BcfEventKinds.Parse(TextOf(row, "kind"));
        ToValue = TextOf(row, "to_value");
        ToName = TextOf(row, "to_name");
        ActorId = BcfRowCodec.GuidOf(row, "actor_id");
        ActorName = TextOf(row, "actor_name");
        Origin = TextOf(row, "origin");
        At = at;
    }

    /// <summary>
    /// Only a null row or a created_at that yields no timestamp makes this return false. When it
    /// returns false, read is null; when it returns true, read is set.
    /// </summary>
    public static bool TryRead(JObject? row, out BcfEventRow? read)
    {
        read = null;
        if (row == null) return false;
        var at = BcfRowCodec.TimestampOf(row, "created_at");
        if (at == null) return false;
        read = new BcfEventRow(row, at.Value);
        return true;
    }

    /// <summary>
    /// A missing key, a JSON null, and text that is empty or only whitespace after trimming all
    /// give null. Any other text comes back trimmed, so "  open " gives "open".
    /// </summary>
    private static string? TextOf(JObject row, string field)
    {
        var token = row[field];
        if (token == null || token.Type == JTokenType.Null) return null;
        var text = (string?)token;
        return text?.Trim() is { Length: > 0 } trimmed ? trimmed : null;
    }
}

/// <summary>
/// Interprétation des lignes de <c>bcf_event</c> pour l'historique : les événements sans lecture
/// non ambiguë sont écartés, jamais inventés.
/// </summary>
internal static class HistoryFromEvents
{
    /// <summary>
    /// Projette les lignes en entrées d'historique triées par date puis id décroissants : les
    /// lignes illisibles et les événements non interprétables sont écartés silencieusement.
    /// </summary>
    public static IReadOnlyList<BcfHistoryEntry> Build(
        IEnumerable<JObject>? rows,
        IReadOnlyList<BcfStatusDefinition>? statusDefinitions,
        IReadOnlyList<BcfPriorityDefinition>? priorityDefinitions)
    {
        // A null input gives an empty list, never null.
        var entries = new List<BcfHistoryEntry>();
        if (rows == null) return entries;

        var events = new List<BcfEventRow>();
        foreach (var row in rows)
        {
            // TryRead always sets the event when it returns true, which is why the null-forgiving
            // operator is used here.
            if (BcfEventRow.TryRead(row, out var e)) events.Add(e!);
        }
        // Newest events come first. Events with the same At are ordered by Id, descending, so two
        // events stamped at the same instant keep a fixed order whatever order the rows arrived
        // in.
        foreach (var e in events.OrderByDescending(x => x.At).ThenByDescending(x => x.Id))
        {
            if (TryDescribe(e, statusDefinitions, priorityDefinitions, out var kind, out var payload))
            {
                entries.Add(new BcfHistoryEntry
                {
                    TopicId = e.TopicId,
                    Kind = kind,
                    Payload = payload,
                    ActorId = e.ActorId,
                    At = e.At,
                });
            }
        }
        return entries;
    }

    private static bool TryDescribe(
        BcfEventRow e,
        IReadOnlyList<BcfStatusDefinition>? statusDefinitions,
        IReadOnlyList<BcfPriorityDefinition>? priorityDefinitions,
        out BcfHistoryKind kind,
        out string? payload)
    {
        // The out parameters must be set before any return false. The caller ignores these
        // placeholder values when the method returns false.
        kind = BcfHistoryKind.Created;
        payload = null;
        switch (e.Kind)
        {
            case BcfEventKind.Created:
                kind = BcfHistoryKind.Created;
                return true;
            case BcfEventKind.Imported:
                kind = BcfHistoryKind.Imported;
                return true;
            case BcfEventKind.CommentAdded:
                kind = BcfHistoryKind.CommentAdded;
                return true;
            case BcfEventKind.ViewpointAdded:
                kind = BcfHistoryKind.ViewpointAdded;
                return true;
            case BcfEventKind.StatusChanged:
                // ToValue is resolved against the status definitions, and the payload is the
                // canonical stored form of that status, not the raw text. If the value does not
                // resolve, the event is left out of the history.
                if (BcfStatusMapping.FromKey(e.ToValue, statusDefinitions) is not { } status) return false;
                kind = BcfHistoryKind.StatusChanged;
                payload = BcfEnums.ToStored(status);
                return true;
            case BcfEventKind.PriorityChanged:
                if (BcfPriorityRank.FromKey(e.ToValue, priorityDefinitions) is not { } priority) return false;
                kind = BcfHistoryKind.PriorityChanged;
                payload = BcfEnums.ToStored(priority);
                return true;
            case BcfEventKind.Assigned:
                kind = BcfHistoryKind.AssigneeChanged;
                payload = e.ToValue;
                return true;
            // This shares AssigneeChanged with Assigned. A null payload is what tells an
            // unassignment apart from an assignment.
            case BcfEventKind.Unassigned:
                kind = BcfHistoryKind.AssigneeChanged;
                return true;
            case BcfEventKind.DueChanged:
                kind = BcfHistoryKind.DueDateChanged;
                payload = e.ToValue;
                return true;
            // As with Unassigned, the null payload marks a due date that was cleared, as opposed
            // to one that was changed.
            case BcfEventKind.DueCleared:
                kind = BcfHistoryKind.DueDateChanged;
                return true;
            case BcfEventKind.TitleChanged:
                kind = BcfHistoryKind.TitleChanged;
                payload = e.ToValue;
                return true;
            // ToValue is not read for this kind, so the entry never carries the new description.
            case BcfEventKind.DescriptionChanged:
                kind = BcfHistoryKind.DescriptionChanged;
                return true;
            case BcfEventKind.TopicTypeChanged:
                kind = BcfHistoryKind.TopicTypeChanged;
                payload = e.ToValue;
                return true;
            case BcfEventKind.AttachmentAdded:
                kind = BcfHistoryKind.AttachmentAdded;
                payload = e.ToValue;
                return true;
            // This catches Unknown and every kind that has no case above, so such events are
            // dropped from the history.
            default:
                return false;
        }
    }
}
