/*
 * Builds the JSON bodies sent to PostgREST to insert a BCF topic, patch a topic header and insert
 * a comment. Identifiers are written as hyphenated "D" GUID strings and dates as invariant
 * yyyy-MM-dd, while status and priority keys arrive already mapped by the caller. Optional text
 * goes through Put, which drops blank values, whereas PatchFor writes explicit JSON nulls so the
 * assignee and due date can be cleared.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Production.Models;

namespace Production.Services.Cloud;

/// <summary>
/// Corps de requête PostgREST pour l'écriture des sujets BCF et de leurs
/// commentaires. Uniquement des JObject: rien dans ce fichier ne touche
/// Revit ni HttpClient.
/// </summary>
internal static class TopicWriteBodies
{
    /// <summary>
    /// Title is trimmed and never null, a null becoming empty; priority and the optional texts are
    /// added only when non-blank and trimmed, so a blank priority or description is omitted.
    /// </summary>
    public static JObject ForCreate(
        BcfTopicDraft draft, Guid id, Guid guid, Guid createdBy,
        string statusKey, string priorityKey)
    {
        if (draft == null)
            throw new ArgumentNullException(nameof(draft));
        JObject body = new JObject
        {
            ["id"] = id.ToString("D"),
            ["guid"] = guid.ToString("D"),
            ["org_id"] = draft.OrgId.ToString("D"),
            ["bcf_id"] = draft.BcfId.ToString("D"),
            ["title"] = (draft.Title ?? string.Empty).Trim(),
            ["status_key"] = statusKey,
            ["origin"] = BcfEnums.ToStored(draft.Origin),
            ["created_by"] = createdBy.ToString("D"),
        };
        Put(body, "priority_key", priorityKey);
        Put(body, "description", draft.Description);
        Put(body, "topic_type", draft.TopicType);
        Put(body, "revit_version", draft.RevitVersion);
        // Une colonne nullable omise se remplit à NULL.
        if (draft.AssignedTo.HasValue)
            body["assigned_to"] = draft.AssignedTo.Value.ToString("D");
        if (draft.DueDate.HasValue)
            body["due_date"] = DateOnly(draft.DueDate.Value);
        return body;
    }

    /// <summary>
    /// True quand le statut change.
    /// </summary>
    public static bool ChangesStatus(BcfTopicHeaderPatch patch)
    {
        if (patch == null)
            throw new ArgumentNullException(nameof(patch));
        // Uses != on the two statuses, so equal values give false and PatchFor then leaves
        // status_key out of the body.
        return patch.TopicStatus != patch.PreviousStatus;
    }

    public static JObject PatchFor(
        BcfTopicHeaderPatch patch, string statusKey, string priorityKey)
    {
        if (patch == null)
            throw new ArgumentNullException(nameof(patch));
        JObject body = new JObject();
        if (ChangesStatus(patch))
            Put(body, "status_key", statusKey);
        // A blank priority key is omitted from the patch rather than sent as null, so the stored
        // priority is left as it was.
        Put(body, "priority_key", priorityKey);
        // Null envoyé sur le fil, pas la clé omise: l'échéance et l'assigné se
        // retirent.
        body["assigned_to"] = patch.AssignedTo.HasValue
            ? (JToken)patch.AssignedTo.Value.ToString("D")
            : JValue.CreateNull();
        body["due_date"] = patch.DueDate.HasValue
            ? (JToken)DateOnly(patch.DueDate.Value)
            : JValue.CreateNull();
        return body;
    }

    public static JObject ForComment(
        Guid id, Guid guid, Guid topicId, Guid orgId, Guid authorId,
        string body, Guid? viewpointId)
    {
        // The body text is trimmed with null becoming empty, origin is always stored as Revit
        // whatever the caller, and viewpoint_id is added only when given.
        JObject json = new JObject
        {
            ["id"] = id.ToString("D"),
            ["guid"] = guid.ToString("D"),
            ["org_id"] = orgId.ToString("D"),
            ["topic_id"] = topicId.ToString("D"),
            ["author_id"] = authorId.ToString("D"),
            ["body"] = (body ?? string.Empty).Trim(),
            ["origin"] = BcfEnums.ToStored(BcfOrigin.Revit),
        };
        if (viewpointId.HasValue)
            json["viewpoint_id"] = viewpointId.Value.ToString("D");
        return json;
    }

    /// <summary>
    /// Keeps only the date part, formatted with the invariant culture so the month and day order
    /// never follows the user's locale.
    /// </summary>
    private static string DateOnly(DateTime value) =>
        value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Whitespace-only values count as absent; kept values are trimmed, so "  high " is stored as
    /// "high".
    /// </summary>
    private static void Put(JObject body, string key, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            body[key] = value.Trim();
    }
}
