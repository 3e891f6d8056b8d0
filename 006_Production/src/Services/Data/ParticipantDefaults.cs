using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Production.Models;

namespace Production.Services.Data;

/// <summary>
/// Project-defined participants.
///
/// <para>The default is the project's own team: every member already allocated
/// to it, plus the org's managers and admins — who lead and step in across
/// projects and should stay addable even unallocated. Every other org member
/// is still listed, just not picked by default.</para>
/// </summary>
public static class ParticipantDefaults
{
    /// <summary>
    /// <paramref name="orgMembers"/> and <paramref name="assignedUserIds"/> are the
    /// org roster and the project's allocation — two reads of different shapes,
    /// joined here in one place rather than at each call site. Default-picked
    /// candidates come first, then by display name.
    /// </summary>
    public static IReadOnlyList<Candidate> Compute(
        IEnumerable<SqmMember> orgMembers, IEnumerable<Guid>? assignedUserIds)
    {
        // When there is no allocation, only admins and managers are default-picked.
        var assigned = assignedUserIds is null ? new HashSet<Guid>() : new HashSet<Guid>(assignedUserIds);
        var seen = new HashSet<Guid>();
        var list = new List<Candidate>();
        foreach (var m in orgMembers ?? Enumerable.Empty<SqmMember>())
        {
            // The first row for a user id wins. A later duplicate is dropped even if its role
            // would have made it default-picked.
            if (m is null || !seen.Add(m.UserId)) continue; // skip nulls and duplicate ids
            var defaultPicked = assigned.Contains(m.UserId) || IsAdminOrManager(m.Role);
            list.Add(new Candidate(m, defaultPicked));
        }
        // Picked members come first. The name sort is case-insensitive, and a stable sort keeps
        // the roster order when names are equal.
        return list
            .OrderByDescending(c => c.IsDefaultPicked)
            .ThenBy(c => c.Member.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Only the roles "admin" and "manager" count here, matched case-insensitively. A null or any
    /// other role is not default-picked.
    /// </summary>
    private static bool IsAdminOrManager(string? role) =>
        string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase)
        || string.Equals(role, "manager", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The project's allocated user ids: its own allocation plus, for a main
    /// project, every allocation of its sub-projects.
    /// </summary>
    public static async Task<IReadOnlyCollection<Guid>> CollectAssignedIdsAsync(
        IProductionPortfolioSource portfolio, SqmProject? project,
        IReadOnlyList<SqmProject>? allProjects, CancellationToken ct)
    {
        var ids = new HashSet<Guid>();
        // A missing source or project yields an empty set rather than an error.
        if (portfolio is null || project is null) return ids;
        foreach (var m in await portfolio.GetProjectMembersAsync(project.Id, ct).ConfigureAwait(false) ?? Array.Empty<SqmMember>())
            ids.Add(m.UserId);
        // Only direct children are included, and only for a top-level project. A sub-project never
        // pulls in its siblings or its parent's members.
        if (project.ParentId is null && allProjects is not null)
        {
            // The sub-project reads run one at a time, one round trip each, and any failure
            // propagates to the caller.
            foreach (var sub in allProjects.Where(p => p.ParentId == project.Id))
                foreach (var m in await portfolio.GetProjectMembersAsync(sub.Id, ct).ConfigureAwait(false) ?? Array.Empty<SqmMember>())
                    ids.Add(m.UserId);
        }
        return ids;
    }

    public sealed class Candidate
    {
        public SqmMember Member { get; }

        /// <summary>Part of this project's team: allocated, or a manager/admin.
        /// The picker opens with exactly these set.</summary>
        public bool IsDefaultPicked { get; }

        public Candidate(SqmMember member, bool isDefaultPicked)
        {
            Member = member;
            IsDefaultPicked = isDefaultPicked;
        }
    }
}
