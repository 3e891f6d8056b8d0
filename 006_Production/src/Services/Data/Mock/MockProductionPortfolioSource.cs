using System.Linq;
using Production.Models;

namespace Production.Services.Data.Mock;

/// <summary>
/// <see cref="IProductionPortfolioSource"/> over <see cref="MockData"/> — the Studio's
/// writing-free portfolio + identity reads. Reads return copies; a source
/// never hands out the live mock seed for a caller to mutate. One source backs every
/// seat — the same shared data the portfolio grid and the com seed both read.
///
/// Teaches: shared mock seed — the portfolio source's loaders.
/// </summary>
public sealed class MockProductionPortfolioSource : IProductionPortfolioSource
{
    private readonly MockData _data;
    private readonly bool _latency;

    /// <param name="latency">Simulate network latency — off in unit tests.</param>
    public MockProductionPortfolioSource(MockData data, bool latency = true)
    {
        _data = data;
        _latency = latency;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SqmOrgSummary>> GetOrganisationsAsync(CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // A copy of the list, so callers cannot add to or remove from the shared seed.
        return _data.Organisations.ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SqmCompany>> GetCompaniesAsync(Guid orgId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // The ordering goes through the shared Espace filter.
        return EspaceFilter.Order(_data.Companies.Where(c => c.OrgId == orgId));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SqmStatusDef>> GetStatusDefsAsync(Guid orgId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // An unknown org id yields an empty list, never null.
        return _data.StatusDefs.Where(d => d.OrgId == orgId).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SqmProject>> GetProjectsAsync(Guid orgId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        return _data.Projects.Where(p => p.OrgId == orgId).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SqmSubproject>> GetSubprojectsAsync(Guid orgId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        return _data.Subprojects.Where(s => s.OrgId == orgId).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SqmMember>> GetOrgMembersAsync(Guid orgId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        return _data.Members.Where(m => m.OrgId == orgId).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<SqmMember>> GetProjectMembersAsync(Guid projectId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        var project = _data.Projects.FirstOrDefault(p => p.Id == projectId);
        // An unknown project answers an empty team, not an error.
        if (project is null) return new List<SqmMember>();
        // Team membership is matched on UserId across all members, not filtered by org.
        return _data.Members.Where(m => project.TeamIds.Contains(m.UserId)).ToList();
    }

    /// <inheritdoc />
    public async Task<SqmMember?> GetCurrentMemberAsync(Guid orgId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // Session-scoped: every call is the one caller the mock seed is built for,
        // whatever the org.
        return _data.CurrentMember;
    }

    /// <inheritdoc />
    public async Task<SqmOrgRoster> GetOrgRosterAsync(Guid orgId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);

        // The org's full roster — the create wizard's assignee pool.
        return new SqmOrgRoster
        {
            Members = _data.Members.Where(m => m.OrgId == orgId).ToList(),
            Current = _data.CurrentMember,
        };
    }
}
