namespace Production.Services.Cloud;

using System;
using Production.Models;
using Production.Services.Data;

/// <summary>
/// Écriture et lecture des sessions de l'ORGANISATION par projet. Le client
/// d'organisation interroge d'abord tous les projets rattachés à l'organisation,
/// puis sépare les sessions par Bcf_Session.Project_Id.
/// </summary>
internal static class OrgSessionSnapshots
{
    /// <summary>
    /// Drops Guid.Empty and repeats while keeping first-seen order, so {A, Empty, B, A} becomes [A,
    /// B]; a null input yields an empty list rather than null.
    /// </summary>
    public static System.Collections.Generic.List<Guid> Normalise(
        System.Collections.Generic.IEnumerable<Guid>? projectIds)
    {
        var ids = new System.Collections.Generic.List<Guid>();
        if (projectIds is null) return ids;
        var seen = new System.Collections.Generic.HashSet<Guid>();
        foreach (var id in projectIds)
        {
            if (id == Guid.Empty || !seen.Add(id)) continue;
            ids.Add(id);
        }
        return ids;
    }

    public static System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.List<BcfSession>> GroupByProject(
        System.Collections.Generic.IReadOnlyList<Guid> projectIds,
        System.Collections.Generic.IEnumerable<BcfSession>? sessions)
    {
        // Every requested project gets a list, even an empty one, so SaveAll still writes a page
        // for projects that now have no sessions.
        var grouped = new System.Collections.Generic.Dictionary<Guid, System.Collections.Generic.List<BcfSession>>(projectIds.Count);
        foreach (var projectId in projectIds) grouped[projectId] = [];
        if (sessions is null) return grouped;

        foreach (var session in sessions)
        {
            // Sessions whose ProjectId is not among the requested projects are dropped, as are
            // null entries.
            if (session is not null && grouped.TryGetValue(session.ProjectId, out var list))
                list.Add(session);
        }
        return grouped;
    }

    /// <summary>
    /// Écrit systématiquement la page de chaque projet, vide comprise. Sauter les
    /// projets sans session préserverait les résidus de vidages précédents et
    /// empêcherait l'assemblage hors ligne du cache de l'organisation.
    /// </summary>
    public static void SaveAll(
        ProjectCache? cache,
        System.Collections.Generic.IReadOnlyDictionary<Guid, System.Collections.Generic.List<BcfSession>> grouped)
    {
        // A missing cache or grouping is a no-op, never an exception.
        if (cache is null || grouped is null) return;
        foreach (var kv in grouped) cache.SaveSessions(kv.Key, kv.Value);
    }

    /// <summary>
    /// Il manque un projet → pas d'assemblage, la vue repart sur le réseau. Une
    /// organisation qui n'a PAS ENCORE été interrogée d'un bout à l'autre rend donc
    /// <c>null</c>. L'assemblage ne sert qu'une fois la première synchronisation faite.
    /// </summary>
    public static DatedRead<BcfSession>? TryAssembleStale(
        ProjectCache? cache, System.Collections.Generic.IReadOnlyList<Guid> projectIds)
    {
        // Without a cache there is nothing to assemble, so the caller goes back to the network.
        if (cache is null) return null;
        var items = new System.Collections.Generic.List<BcfSession>();
        var captured = new System.Collections.Generic.List<System.DateTimeOffset?>(projectIds.Count);
        foreach (var projectId in projectIds)
        {
            var snapshot = cache.TryRead(projectId)?.Sessions;
            // One project without a sessions page aborts the whole assembly, because a partial
            // organisation view would silently hide that project's sessions.
            if (snapshot?.Items is null) return null;
            items.AddRange(snapshot.Items);
            captured.Add(snapshot.CapturedAt);
        }
        // The whole result is dated by its oldest page; when no capture date comes back the items
        // are reported as live.
        var oldest = DatedRead.OldestCapture(captured);
        return oldest is null
            ? DatedRead.Live(items)
            : DatedRead.Stale(items, oldest.Value);
    }
}
