using System;
using System.Collections.Generic;
using System.Linq;
using Production.Models;

namespace Production.Services.Data;

/// <summary>
/// The pure user-first selection rules behind the check-in flow. Kept free of the
/// Revit and WPF surface so the choices a user sees — which org, which projects,
/// which Espace is expanded — are unit-testable without a live Revit session.
/// </summary>
public static class CheckInContextRules
{
    /// <summary>
    /// The organisation to preselect, preserving the user's last choice where it is
    /// still one of theirs, otherwise the first.
    /// </summary>
    public static SqmOrgSummary? PickOrganisation(
        IReadOnlyList<SqmOrgSummary>? orgs, Guid? preferred)
    {
        if (orgs is null || orgs.Count == 0) return null;
        // A preferred id that matches none of the given orgs falls through to the first non-null
        // org, so a stale preference never leaves the selection empty.
        return orgs.FirstOrDefault(o => o is not null && preferred is Guid p && o.OrgId == p)
            ?? orgs.FirstOrDefault(o => o is not null);
    }

    /// <summary>
    /// The selectable projects inside one espace, parents leading their children, archived
    /// dropped. Ordered by name within each parent.
    /// </summary>
    public static IReadOnlyList<CheckInProjectEntry> ProjectsOf(
        IEnumerable<SqmProject?> all, Guid? companyId)
    {
        var list = new List<CheckInProjectEntry>();
        var space = (all ?? Enumerable.Empty<SqmProject?>())
            .Where(p => p is not null && !p.Archived && EspaceFilter.InEspace(p, companyId))
            .ToList();

        // Only parentless projects start a group, so a child whose parent is archived or in
        // another espace is never listed.
        foreach (var root in space.Where(p => p.ParentId is null)
                                  .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
        {
            list.Add(new CheckInProjectEntry(root, null));
            // Only one level of nesting is listed: a grandchild is neither a root nor a direct
            // child of a root, so it never appears.
            foreach (var child in space.Where(p => p.ParentId == root.Id)
                                       .OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The parent's name goes with each child so the list can label it without looking
                // the parent up again.
                list.Add(new CheckInProjectEntry(child, root.Name));
            }
        }
        return list;
    }

    /// <summary>
    /// The espace to expand first: the one the user last used, else the one whose
    /// projects they last touched, else the first that has any projects at all, else
    /// simply the first — so the list never opens collapsed into nothing.
    /// </summary>
    public static SqmCompany? PickEspace(
        IReadOnlyList<SqmCompany>? ordered,
        IEnumerable<SqmProject?> all,
        Guid? preferredEspace,
        Guid? preferredProject)
    {
        if (ordered is null || ordered.Count == 0) return null;
        var projects = (all ?? Enumerable.Empty<SqmProject?>()).Where(p => p is not null).ToList();

        if (preferredEspace is Guid e)
        {
            var byPref = ordered.FirstOrDefault(c => c is not null && c.Id == e);
            if (byPref is not null) return byPref;
        }

        if (preferredProject is Guid pid)
        {
            // An archived last project is ignored, since its espace would open onto a project that
            // is no longer selectable.
            var last = projects.FirstOrDefault(p => p.Id == pid && !p.Archived);
            var owner = last is null
                ? null
                : ordered.FirstOrDefault(c => c is not null && c.Id == last.CompanyId);
            if (owner is not null) return owner;
        }

        // Reuses the same filter as the visible list, so an espace counted as having projects
        // never opens empty.
        return ordered.FirstOrDefault(c => c is not null
               && ProjectsOf(projects, c.Id).Count > 0)
            ?? ordered.FirstOrDefault(c => c is not null);
    }

    /// <summary>
    /// The project to select: the preferred one if present in the list, else the first.
    /// </summary>
    public static CheckInProjectEntry? PickProject(
        IReadOnlyList<CheckInProjectEntry>? entries, Guid? preferred)
    {
        if (entries is null || entries.Count == 0) return null;
        // With no preference, or one absent from the list, the first entry is chosen.
        return entries.FirstOrDefault(e => preferred is Guid p && e.Project.Id == p)
            ?? entries[0];
    }
}
