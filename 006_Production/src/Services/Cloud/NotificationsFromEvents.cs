using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data;

namespace Production.Services.Cloud;

/// <summary>
/// Contexte de rendu d'un lot d'événements — jointures et index, jamais portées par les modèles :
/// la frontière MVVM reste intacte. Les lectures sont des <b>uuid</b> d'événements, contrôlés par
/// appartenance à <see cref="ReadIds"/>.
/// </summary>
internal sealed class NotificationContext
{
    /// <summary>Uuid des lectures — une notification portant l'un d'eux n'est pas non lue.</summary>
    public IReadOnlyCollection<Guid>? ReadIds { get; init; }

    /// <summary>Définitions de statut par organisation, pour interpréter les changements de statut.</summary>
    public IReadOnlyDictionary<Guid, IReadOnlyList<BcfStatusDefinition>>? StatusDefinitionsByOrg { get; init; }

    /// <summary>
    /// Topics missing from this map still produce a notification, without reference, title, session
    /// or project.
    /// </summary>
    public IReadOnlyDictionary<Guid, BcfEventTopicInfo>? TopicsById { get; init; }

    /// <summary>
    /// Organisations visibles par l'appelant — <c>null</c> = filtre désactivé.
    /// </summary>
    public IReadOnlyCollection<Guid>? EntitledOrgIds { get; init; }
}

/// <summary>
/// Projection des événements BCF utiles au centre de notifications. Le modèle
/// <see cref="ProductionNotification"/> n'expose pas de texte pré-formaté — la vue applique à
/// l'affichage les ressources <c>ProdNotif_*</c> sur ce payload.
/// </summary>
internal static class NotificationsFromEvents
{
    /// <summary>Nom d'acteur quand l'identité n'est pas résolue — porté en clair (affiché tel quel plus haut).</summary>
    public const string UnknownActor = "—";

    /// <summary>
    /// Projette les lignes en notifications triées par date puis id décroissants — les lignes
    /// illisibles, les événements de l'appelant lui-même et ceux hors des organisations visibles
    /// sont écartés. L'identité d'une notification est l'<b>id</b> de l'événement.
    /// Lu = uuid dans <c>ReadIds</c> ou couvert par le curseur.
    /// </summary>
    public static IReadOnlyList<ProductionNotification> Build(
        IEnumerable<JObject>? rows,
        Guid currentUserId,
        DateTimeOffset? readUpTo,
        NotificationContext? context = null)
    {
        var notifications = new List<ProductionNotification>();
        // An empty user id would make the self-filter meaningless, so nothing is produced.
        if (rows == null || currentUserId == Guid.Empty) return notifications;
        // Copies into hash sets so per-row membership checks are constant time.
        var readIds = context?.ReadIds == null ? null : new HashSet<Guid>(context.ReadIds);
        var entitled = context?.EntitledOrgIds == null ? null : new HashSet<Guid>(context.EntitledOrgIds);

        foreach (var row in rows)
        {
            // The caller's own events are never notified.
            if (!BcfEventRow.TryRead(row, out var e) || e!.ActorId == currentUserId) continue;
            // Rows with an empty org id are dropped whenever the filter is active.
            if (entitled != null && !entitled.Contains(e.OrgId)) continue; // cloisonnement par organisation desservie
            var topic = TopicOf(context, e.TopicId);
            var (kind, payload) = Describe(e, currentUserId, topic, context);
            var actorName = e.ActorName ?? UnknownActor;
            notifications.Add(new ProductionNotification
            {
                Id = e.Id,
                ActorId = e.ActorId,
                ActorName = actorName,
                ActorInitials = BcfRowCodec.InitialsOf(actorName),
                ActorAvatarUrl = null,
                TopicId = e.TopicId,
                TopicRef = topic?.Ref,
                SessionId = topic?.SessionId ?? Guid.Empty,
                ProjectId = topic?.ProjectId ?? Guid.Empty,
                Kind = kind,
                Payload = payload,
                OccurredAt = e.At,
                IsUnread = IsUnread(e, readUpTo, readIds),
            });
        }
        // Sorting happens after filtering; id breaks timestamp ties so the list order is stable.
        return notifications.OrderByDescending(n => n.OccurredAt).ThenByDescending(n => n.Id).ToList();
    }

    /// <summary>
    /// Non lu = uuid absent des lectures <b>et</b> postérieur au curseur — un événement couvert
    /// par <paramref name="readUpTo"/> est réputé lu même sans uuid enregistré.
    /// </summary>
    private static bool IsUnread(BcfEventRow e, DateTimeOffset? readUpTo, HashSet<Guid>? readIds)
    {
        // An empty event id is never treated as read by id; only the cursor can mark it read.
        if (readIds != null && e.Id != Guid.Empty && readIds.Contains(e.Id)) return false;
        // The bound is inclusive: an event exactly at readUpTo counts as read.
        return !CoveredByBound(e.At, readUpTo);
    }

    /// <summary>
    /// Vrai si l'événement daté <paramref name="at"/> est couvert par la borne de lecture
    /// <paramref name="readUpTo"/>.
    /// </summary>
    public static bool CoveredByBound(DateTimeOffset at, DateTimeOffset? readUpTo)
        => readUpTo is { } bound && at <= bound;

    private static BcfEventTopicInfo? TopicOf(NotificationContext? context, Guid topicId)
        => context?.TopicsById is { } topics && topicId != Guid.Empty && topics.TryGetValue(topicId, out var t) ? t : null;

    /// <summary>
    /// Kind modèle + liste blanche d'interprétation : <c>to_value</c> n'est consommé que pour les
    /// genres qui le lisent. Hors liste ou résolution impossible →
    /// <see cref="ProductionNotificationKind.Other"/>, sans payload.
    /// </summary>
    private static (ProductionNotificationKind Kind, string? Payload) Describe(
        BcfEventRow e, Guid currentUserId, BcfEventTopicInfo? topic, NotificationContext? context)
    {
        var title = topic?.Title;
        switch (e.Kind)
        {
            case BcfEventKind.Created:
            case BcfEventKind.Imported:
                // Only topics of Revit origin with a known title become creation notices;
                // everything else is shown as Other.
                return string.Equals(e.Origin, BcfEnums.ToStored(BcfOrigin.Revit), StringComparison.Ordinal)
                    && !string.IsNullOrEmpty(title)
                        ? (ProductionNotificationKind.TopicCreated, title)
                        : (ProductionNotificationKind.Other, (string?)null);

            case BcfEventKind.StatusChanged:
                // Definitions are per event organisation; unknown definitions are passed as null
                // to the mapping.
                var defs = StatusDefinitionsOf(context, e.OrgId);
                return BcfStatusMapping.FromKey(e.ToValue, defs) is { } status
                    ? (ProductionNotificationKind.StatusChanged, BcfEnums.ToStored(status))
                    : (ProductionNotificationKind.Other, (string?)null);

            case BcfEventKind.Assigned:
                // Only an assignment to the current user is a personal notice; assignment to
                // others falls back to Other.
                return e.ToValue != null && Guid.TryParse(e.ToValue, out var a) && a == currentUserId
                    ? (ProductionNotificationKind.AssignedToYou, (string?)null)
                    : (ProductionNotificationKind.Other, (string?)null);

            case BcfEventKind.ViewpointAdded:
                return string.IsNullOrEmpty(title)
                    ? (ProductionNotificationKind.Other, (string?)null)
                    : (ProductionNotificationKind.ViewpointAdded, title);

            case BcfEventKind.CommentAdded:
                return (ProductionNotificationKind.CommentAdded, (string?)null);

            default:
                return (ProductionNotificationKind.Other, (string?)null);
        }
    }

    /// <summary>Définitions de statut du tenant de l'événement — <c>null</c> si inconnues.</summary>
    private static IReadOnlyList<BcfStatusDefinition>? StatusDefinitionsOf(NotificationContext? context, Guid orgId)
        => context?.StatusDefinitionsByOrg is { } byOrg && orgId != Guid.Empty && byOrg.TryGetValue(orgId, out var defs) ? defs : null;
}
