using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Production.Models;
using Serilog;

namespace Production.Services.Data;

/// <summary>
/// One pass of the organisation overview's data: the project set,
/// the Espace rows, the status catalogue, the org's sessions, and the org roster
/// with the current member.
///
/// <para>A pure static seam (same shape as <see cref="EspaceFilter"/>) so the
/// failure modes the screen lives by are testable against a fake source without
/// Supabase, WPF or a signed-in session.</para>
///
/// <para>The companies, status-catalogue and roster reads start together before
/// the projects read and are awaited afterwards. Each tolerates its own failure,
/// so none of them can fail the projects.</para>
/// </summary>
public static class ProjectsOrgLoad
{
    public static async Task<ProjectsOrgLoadResult> RunAsync(
        IProductionPortfolioSource portfolio,
        IBcfSessionSource sessions,
        Guid orgId,
        CancellationToken ct)
    {
        if (portfolio is null) throw new ArgumentNullException(nameof(portfolio));
        if (sessions is null) throw new ArgumentNullException(nameof(sessions));

        // These three reads are started and not awaited yet, so they run alongside the projects
        // and sessions reads. Each catches its own exception, so an await later never throws out
        // of RunAsync.
        var companiesTask = ReadCompaniesAsync(portfolio, orgId, ct);
        var statusTask = ReadStatusDefsAsync(portfolio, orgId, ct);
        var rosterTask = ReadRosterAsync(portfolio, orgId, ct);

        // The projects read is not caught. Its failure, or a cancellation, fails the whole load.
        var projects = await portfolio.GetProjectsAsync(orgId, ct).ConfigureAwait(false)
                       ?? Array.Empty<SqmProject>();

        // Sessions are read for the main (top-level) projects only.
        var mainProjectIds = projects
            .Where(p => p is not null && !p.ParentId.HasValue)
            .Select(p => p.Id)
            .ToList();

        // The sessions read is also not caught, so its failure fails the whole load too. If it
        // throws, the three started tasks are left unobserved, but their handlers have already
        // caught any error.
        var orgSessions = await sessions.GetOrgSessionsAsync(orgId, mainProjectIds, ct).ConfigureAwait(false)
                          ?? DatedRead.Live<BcfSession>(Array.Empty<BcfSession>());

        // Awaiting only after the sessions read means a slow Espace read overlaps the other work
        // instead of adding to it.
        var (companies, espacesFailed) = await companiesTask.ConfigureAwait(false);

        var statusDefs = await statusTask.ConfigureAwait(false);

        // Roster and identity are one read. A failure leaves the
        // roster empty; the projects never fail on it.
        var (roster, rosterReadFailed) = await rosterTask.ConfigureAwait(false);

        return new ProjectsOrgLoadResult
        {
            Projects = projects,
            Companies = companies,
            EspacesFailed = espacesFailed,
            StatusDefs = statusDefs,
            Sessions = orgSessions,
            Members = roster?.Members,
            CurrentMember = roster?.Current,
            RosterReadFailed = rosterReadFailed,
        };
    }

    /// <summary>
    /// The Espace catalogue, tolerating its failure: on failure the result is empty
    /// and flagged, and the screen lists every project ungrouped.
    /// </summary>
    private static async Task<(IReadOnlyList<SqmCompany> Companies, bool EspacesFailed)> ReadCompaniesAsync(
        IProductionPortfolioSource portfolio, Guid orgId, CancellationToken ct)
    {
        try
        {
            var companies = await portfolio.GetCompaniesAsync(orgId, ct).ConfigureAwait(false)
                            ?? Array.Empty<SqmCompany>();
            return (companies, EspacesFailed: false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Espaces load failed for {OrgId}; the screen lists every project", orgId);
            return (Array.Empty<SqmCompany>(), EspacesFailed: true);
        }
    }

    /// <summary>
    /// The org's status catalogue, tolerating its failure: on failure the
    /// rows show no status rather than the list being lost.
    /// </summary>
    private static async Task<IReadOnlyList<SqmStatusDef>> ReadStatusDefsAsync(
        IProductionPortfolioSource portfolio, Guid orgId, CancellationToken ct)
    {
        try
        {
            var defs = await portfolio.GetStatusDefsAsync(orgId, ct).ConfigureAwait(false);
            return defs ?? Array.Empty<SqmStatusDef>();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Status catalogue load failed for {OrgId}; the rows show no status", orgId);
            return Array.Empty<SqmStatusDef>();
        }
    }

    /// <summary>
    /// Roster and identity in one read, tolerating its failure: on failure the rows
    /// stand without faces and the failure is flagged for the consumer.
    /// </summary>
    private static async Task<(SqmOrgRoster? Roster, bool RosterReadFailed)> ReadRosterAsync(
        IProductionPortfolioSource portfolio, Guid orgId, CancellationToken ct)
    {
        try
        {
            var roster = await portfolio.GetOrgRosterAsync(orgId, ct).ConfigureAwait(false);
            return (roster, RosterReadFailed: false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Org roster load failed for {OrgId}; the rows stand without faces", orgId);
            return (null, RosterReadFailed: true);
        }
    }
}
