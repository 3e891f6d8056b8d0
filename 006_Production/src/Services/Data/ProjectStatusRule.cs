using Production.Models;

namespace Production.Services.Data;

/// <summary>
/// The project-status rule. Every caller routes through <see cref="ForRow"/>, so the rule lives once.
///
/// <para>It works on <c>sqm_status_defs.category</c> — todo, prog, done — and ignores labels.</para>
/// </summary>
public static class ProjectStatusRule
{
    /// <summary>
    /// These are the category values compared against each def's Category, not the defs' own keys
    /// or labels.
    /// </summary>
    public const string Todo = "todo";
    public const string Prog = "prog";
    public const string Done = "done";

    /// <summary>The def for <paramref name="key"/>, falling back to the provider's first.</summary>
    public static SqmStatusDef? DefOf(IReadOnlyList<SqmStatusDef> defs, string key)
    {
        if (defs is null || defs.Count == 0) return null;
        return defs.FirstOrDefault(d => d.Key == key) ?? defs[0];
    }

    public static string? CategoryOf(IReadOnlyList<SqmStatusDef> defs, string key)
        => DefOf(defs, key)?.Category;

    /// <summary>The first def of a category, falling back to the provider's first.</summary>
    public static SqmStatusDef? FirstOfCategory(IReadOnlyList<SqmStatusDef> defs, string category)
    {
        if (defs is null || defs.Count == 0) return null;
        return defs.FirstOrDefault(d => d.Category == category) ?? defs[0];
    }

    /// <summary>A leaf row's def from its stored status key — empty key is To do.</summary>
    public static SqmStatusDef? ForLeaf(IReadOnlyList<SqmStatusDef> defs, string? statusKey)
    {
        if (defs is null || defs.Count == 0) return null;
        return DefOf(defs, string.IsNullOrEmpty(statusKey) ? FirstOfCategory(defs, Todo)!.Key : statusKey!);
    }

    /// <summary>The children's category rollup: all done, or all todo, else in progress.</summary>
    public static string RollUpCategory(IReadOnlyList<SqmStatusDef> defs, IEnumerable<string?> childKeys)
    {
        // An unknown child key resolves through DefOf's fallback to the first def's category, so
        // it still counts toward the rollup.
        var cats = (childKeys ?? Enumerable.Empty<string?>()).Select(k => CategoryOf(defs, k!)).ToList();
        if (cats.Count > 0 && cats.All(c => c == Done)) return Done;
        if (cats.Count > 0 && cats.All(c => c == Todo)) return Todo;
        return Prog;
    }

    /// <summary>The parent's def from its children's statuses.</summary>
    public static SqmStatusDef? ForParent(IReadOnlyList<SqmStatusDef> defs, IEnumerable<string?> childKeys)
        => FirstOfCategory(defs, RollUpCategory(defs, childKeys));

    /// <summary>
    /// The effective status vocabulary for a company: that company's rows, or — if it has none —
    /// the global rows, ordered by sort order, creation time and key.
    /// </summary>
    public static IReadOnlyList<SqmStatusDef> EffectiveList(IReadOnlyList<SqmStatusDef> all, Guid companyId)
    {
        if (all is null || all.Count == 0) return new List<SqmStatusDef>();
        // A company with any row of its own hides every global row; the two lists are never
        // merged.
        var own = all.Where(d => d is not null && d.CompanyId == companyId).ToList();
        return (own.Count > 0 ? own : all.Where(d => d is not null && d.CompanyId is null).ToList())
            .OrderBy(d => d.SortOrder).ThenBy(d => d.CreatedAt).ThenBy(d => d.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// A task row's status: a subproject and a project without children resolve their own key, a parent
    /// the rollup of its children. <paramref name="children"/> may be null or empty.
    /// </summary>
    public static SqmStatusDef? ForRow(IReadOnlyList<SqmStatusDef> all, SqmProject project, IReadOnlyList<SqmProject>? children)
    {
        if (all is null || all.Count == 0 || project is null) return null;
        var defs = EffectiveList(all, project.CompanyId);
        if (defs.Count == 0) return null;
        // A subproject resolves its key directly even when it has children; rollup applies only to
        // top-level rows.
        if (project.ParentId.HasValue) return DefOf(defs, project.StatusKey);
        var kids = children ?? Array.Empty<SqmProject>();
        // A top-level project with children ignores its own stored key.
        return kids.Count == 0 ? ForLeaf(defs, project.StatusKey) : ForParent(defs, kids.Select(c => c.StatusKey));
    }
}
