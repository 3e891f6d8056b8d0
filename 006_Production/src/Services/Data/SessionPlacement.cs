using Production.Models;

namespace Production.Services.Data;

/// <summary>
/// Where a project's review sessions belong. Pure — no REST, no Revit —
/// so the placement rule is unit-testable alongside <see cref="TopicCountAggregation"/>.
/// </summary>
public static class SessionPlacement
{
    /// <summary>
    /// The sessions this project shows. A top-level project shows every session whose project is it.
    /// A subproject shows the sessions filed on that subproject, and those without a subproject whose
    /// project is it.
    /// </summary>
    public static List<BcfSession> For(SqmProject? project, IEnumerable<BcfSession>? sessions)
    {
        if (project is null || sessions is null) return new List<BcfSession>();
        // A top-level project's own sessions include those filed on any of its subprojects.
        if (project.ParentId is null)
            return sessions.Where(s => s.ProjectId == project.Id).ToList();
        // A session filed on a different subproject of the same project is excluded, even though
        // its ProjectId matches.
        return sessions.Where(s => s.SubprojectId == project.Id
            || (s.SubprojectId is null && s.ProjectId == project.Id)).ToList();
    }
}
