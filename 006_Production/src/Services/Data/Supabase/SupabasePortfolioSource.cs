/*
 * Reads the portfolio over a PostgREST client. Organisations come from one RPC, and every other
 * list comes from a select filtered on an organisation or project id and ordered on the server.
 * Each response goes through PostgrestVerdict.RowsOrThrow, with an offline response passed as
 * status 0. Rows are mapped by BcfRowCodec or by inline initialisers. The current member is
 * matched against the signed-in user id from the auth service, and GetOrgRosterAsync reuses
 * GetOrgMembersAsync instead of making a second query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Production.Models;
using Production.Services.Cloud;

namespace Production.Services.Data.Supabase;

/// <summary>
/// The portfolio (organisations, companies, projects, members) over the sqm_* tables. The
/// organisations are those <c>sqm_entitled_orgs</c> lists; every other read is a PostgREST
/// select filtered on the organisation or project. A failed read throws
/// <see cref="SupabaseReadException"/>.
/// </summary>
internal sealed class SupabasePortfolioSource : IProductionPortfolioSource
{
    /// <summary>
    /// Shared by the organisation, project and current-member reads, so all of them map through
    /// BcfRowCodec.ReadMember in the same way.
    /// </summary>
    private const string MemberColumns = "user_id,org_id,role,display_name,avatar_url";
    private readonly SqmRestClient _rest;
    private readonly ISupabaseAuthService _auth;

    public SupabasePortfolioSource(SqmRestClient rest, ISupabaseAuthService auth)
    {
        // Both dependencies are required at construction, so later calls never check them for
        // null.
        _rest = rest ?? throw new ArgumentNullException(nameof(rest));
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
    }

    public async Task<IReadOnlyList<SqmOrgSummary>> GetOrganisationsAsync(CancellationToken ct = default)
    {
        // The RPC is called with an empty parameter object, and its rows are the organisations.
        var r = await _rest.RpcAsync("sqm_entitled_orgs", new JObject(), ct).ConfigureAwait(false);
        // Rows without an organisation id are dropped, and a repeated id keeps only its first row,
        // so each organisation appears once.
        return PostgrestVerdict.RowsOrThrow(r.Offline ? 0 : r.Status, r.Body, nameof(GetOrganisationsAsync))
            .Select(BcfRowCodec.ReadOrganisation).Where(o => o.OrgId != Guid.Empty)
            .GroupBy(o => o.OrgId).Select(g => g.First()).ToList();
    }

    /// <summary>
    /// Ordered by sort_order, then name. Missing text reads as empty, a missing sort order as 0 and
    /// a missing created_at as DateTimeOffset.MinValue.
    /// </summary>
    public async Task<IReadOnlyList<SqmCompany>> GetCompaniesAsync(Guid orgId, CancellationToken ct = default) =>
        (await SelectAsync("sqm_company", "org_id=eq." + Id(orgId) + "&select=id,org_id,name,color,sort_order,created_at&order=sort_order.asc,name.asc", ct).ConfigureAwait(false))
        .Select(r => new SqmCompany
        {
            Id = BcfRowCodec.GuidOf(r, "id"),
            OrgId = BcfRowCodec.GuidOf(r, "org_id"),
            Name = (string?)r["name"] ?? string.Empty,
            Color = (string?)r["color"] ?? string.Empty,
            SortOrder = (int?)r["sort_order"] ?? 0,
            CreatedAt = BcfRowCodec.TimestampOf(r, "created_at") ?? DateTimeOffset.MinValue,
        }).ToList();

    /// <summary>
    /// An absent or unparseable company_id becomes null rather than Guid.Empty; the other defaults
    /// follow the companies read.
    /// </summary>
    public async Task<IReadOnlyList<SqmStatusDef>> GetStatusDefsAsync(Guid orgId, CancellationToken ct = default) =>
        (await SelectAsync("sqm_status_defs", "org_id=eq." + Id(orgId) + "&select=org_id,company_id,key,label,color,category,sort_order,created_at&order=sort_order.asc", ct).ConfigureAwait(false))
        .Select(r => new SqmStatusDef
        {
            OrgId = BcfRowCodec.GuidOf(r, "org_id"),
            CompanyId = Guid.TryParse((string?)r["company_id"], out var c) ? c : null,
            Key = (string?)r["key"] ?? string.Empty,
            Label = (string?)r["label"] ?? string.Empty,
            Color = (string?)r["color"] ?? string.Empty,
            Category = (string?)r["category"] ?? string.Empty,
            SortOrder = (int?)r["sort_order"] ?? 0,
            CreatedAt = BcfRowCodec.TimestampOf(r, "created_at") ?? DateTimeOffset.MinValue,
        }).ToList();

    /// <summary>
    /// Projects come back ordered by name and are mapped whole by BcfRowCodec.ReadProject.
    /// </summary>
    public async Task<IReadOnlyList<SqmProject>> GetProjectsAsync(Guid orgId, CancellationToken ct = default) =>
        (await SelectAsync("sqm_project", "org_id=eq." + Id(orgId)
            + "&select=id,org_id,company_id,name,ref_code,status_key,progress,phase,discipline,due_date,archived,updated_at&order=name.asc", ct).ConfigureAwait(false))
        .Select(BcfRowCodec.ReadProject).ToList();

    /// <summary>
    /// Subprojects for the entire organisation come back in one read, ordered by sort_order, and
    /// carry their project_id.
    /// </summary>
    public async Task<IReadOnlyList<SqmSubproject>> GetSubprojectsAsync(Guid orgId, CancellationToken ct = default) =>
        (await SelectAsync("sqm_subproject", "org_id=eq." + Id(orgId)
            + "&select=id,org_id,project_id,name,status_key,progress,due_date,sort_order&order=sort_order.asc", ct).ConfigureAwait(false))
        .Select(BcfRowCodec.ReadSubproject).ToList();

    /// <summary>
    /// Rows whose user id is empty are dropped, as they are in GetProjectMembersAsync.
    /// </summary>
    public async Task<IReadOnlyList<SqmMember>> GetOrgMembersAsync(Guid orgId, CancellationToken ct = default) =>
        (await SelectAsync("sqm_member", "org_id=eq." + Id(orgId) + "&select=" + MemberColumns + "&order=display_name.asc", ct).ConfigureAwait(false))
        .Select(BcfRowCodec.ReadMember).Where(m => m.UserId != Guid.Empty).ToList();

    public async Task<IReadOnlyList<SqmMember>> GetProjectMembersAsync(Guid projectId, CancellationToken ct = default) =>
        (await SelectAsync("sqm_project_member", "project_id=eq." + Id(projectId) + "&select=" + MemberColumns + "&order=display_name.asc", ct).ConfigureAwait(false))
        .Select(BcfRowCodec.ReadMember).Where(m => m.UserId != Guid.Empty).ToList();

    public async Task<SqmMember?> GetCurrentMemberAsync(Guid orgId, CancellationToken ct = default)
    {
        // With no signed-in user, or a user id that is not a uuid, null is returned and no request
        // is made.
        if (!Guid.TryParse(_auth.CurrentUser?.Id, out var me)) return null;
        var rows = await SelectAsync("sqm_member", "org_id=eq." + Id(orgId) + "&user_id=eq." + Id(me) + "&select=" + MemberColumns, ct).ConfigureAwait(false);
        // A query that matches no row gives null.
        return rows.Select(BcfRowCodec.ReadMember).FirstOrDefault();
    }

    public async Task<SqmOrgRoster> GetOrgRosterAsync(Guid orgId, CancellationToken ct = default)
    {
        var members = await GetOrgMembersAsync(orgId, ct).ConfigureAwait(false);
        // A failed parse leaves me as Guid.Empty, and the guard below then leaves Current null
        // instead of matching a row.
        Guid.TryParse(_auth.CurrentUser?.Id, out var me);
        return new SqmOrgRoster { Members = members, Current = members.FirstOrDefault(m => m.UserId == me && me != Guid.Empty) };
    }

    private async Task<IReadOnlyList<JObject>> SelectAsync(string table, string query, CancellationToken ct)
    {
        var r = await _rest.SelectAsync(table, query, exactCount: false, ct).ConfigureAwait(false);
        // An offline response has no real status, so 0 is passed; the table name labels any
        // failure that RowsOrThrow raises.
        return PostgrestVerdict.RowsOrThrow(r.Offline ? 0 : r.Status, r.Body, table);
    }

    /// <summary>
    /// Format "D" gives 32 hex digits in hyphenated groups, as in
    /// org_id=eq.xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx.
    /// </summary>
    private static string Id(Guid id) => id.ToString("D");
}
