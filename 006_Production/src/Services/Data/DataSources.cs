/*
 * Declares the asynchronous contracts through which the production data layer is used. They cover
 * BCF topics and sessions, the status and priority catalogues, analytics and notifications. They
 * also cover the portfolio, check-ins and the write side of a .bcfzip import. List reads return
 * DatedRead or plain read-only lists. Writes return DataResult, with Unit standing in where a
 * write has no payload. Every method takes an optional CancellationToken, so callers may leave it
 * out.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Cloud;
using Production.Services.Data.Bcfzip;
using Production.Services.Data.CheckInSchema;

namespace Production.Services.Data;

/// <summary>Topics of a BCF session: list, detail and every topic write.</summary>
public interface IBcfTopicSource
{
    /// <summary>
    /// Topic lists are scoped by both the project id and the BCF session id.
    /// </summary>
    Task<DatedRead<BcfTopic>> GetTopicsAsync(Guid projectId, Guid bcfId, CancellationToken ct = default);
    Task<BcfTopicDetail> GetTopicDetailAsync(Guid topicId, CancellationToken ct = default);
    Task<DataResult<BcfTopic>> CreateTopicAsync(BcfTopicDraft draft, CancellationToken ct = default);
    /// <summary>
    /// Takes the header patch together with the updated-at token the caller holds, passed as a
    /// string.
    /// </summary>
    Task<DataResult<BcfTopic>> UpdateTopicHeaderAsync(BcfTopicHeaderPatch patch, string expectedUpdatedAtToken, CancellationToken ct = default);
    /// <summary>
    /// The viewpoint id is nullable, so a comment can be added without a viewpoint.
    /// </summary>
    Task<DataResult<BcfComment>> AddCommentAsync(Guid topicId, string body, Guid? viewpointId, CancellationToken ct = default);
    Task<DataResult<BcfViewpoint>> AddViewpointAsync(BcfViewpointDraft draft, CancellationToken ct = default);
    /// <summary>
    /// A viewpoint is addressed by topic id and viewpoint GUID; the Unit result reports only
    /// success or failure.
    /// </summary>
    Task<DataResult<Unit>> RemoveViewpointAsync(Guid topicId, Guid viewpointGuid, CancellationToken ct = default);
    Task<DataResult<Unit>> DeleteTopicAsync(Guid topicId, CancellationToken ct = default);
}

/// <summary>BCF sessions of a project or an organisation, and session creation.</summary>
public interface IBcfSessionSource
{
    Task<DatedRead<BcfSession>> GetSessionsAsync(Guid projectId, CancellationToken ct = default);
    /// <summary>
    /// Takes the organisation together with the project ids whose sessions are wanted.
    /// </summary>
    Task<DatedRead<BcfSession>> GetOrgSessionsAsync(Guid orgId, IReadOnlyCollection<Guid> projectIds, CancellationToken ct = default);
    Task<DataResult<BcfSession>> CreateSessionAsync(BcfSessionDraft draft, CancellationToken ct = default);
}

/// <summary>The per-organisation status and priority catalogues.</summary>
public interface IBcfDefinitionsSource
{
    Task<IReadOnlyList<BcfStatusDefinition>> GetStatusDefinitionsAsync(Guid orgId, CancellationToken ct = default);
    Task<IReadOnlyList<BcfPriorityDefinition>> GetPriorityDefinitionsAsync(Guid orgId, CancellationToken ct = default);
    /// <summary>
    /// Synchronous and without parameters, so it acts on the source as a whole rather than on one
    /// organisation.
    /// </summary>
    void Invalidate();
}

/// <summary>The aggregate figures of the analytics section.</summary>
public interface IAnalyticsSource
{
    Task<BcfAnalytics> GetProjectAnalyticsAsync(Guid projectId, AnalyticsPeriod period, CancellationToken ct = default);
}

/// <summary>The bell's notifications.</summary>
public interface INotificationSource
{
    /// <summary>
    /// The event passes plain EventArgs, so a handler reads the current notifications through
    /// GetAsync.
    /// </summary>
    event EventHandler Changed;
    Task<IReadOnlyList<ProductionNotification>> GetAsync(CancellationToken ct = default);
    /// <summary>
    /// Takes an array of ids, so several notifications are marked in one call.
    /// </summary>
    Task MarkReadAsync(Guid[] ids, CancellationToken ct = default);
}

/// <summary>Organisations, companies, projects and members of the portfolio backend.</summary>
public interface IProductionPortfolioSource
{
    Task<IReadOnlyList<SqmOrgSummary>> GetOrganisationsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<SqmCompany>> GetCompaniesAsync(Guid orgId, CancellationToken ct = default);
    Task<IReadOnlyList<SqmStatusDef>> GetStatusDefsAsync(Guid orgId, CancellationToken ct = default);
    Task<IReadOnlyList<SqmProject>> GetProjectsAsync(Guid orgId, CancellationToken ct = default);
    Task<IReadOnlyList<SqmSubproject>> GetSubprojectsAsync(Guid orgId, CancellationToken ct = default);
    Task<IReadOnlyList<SqmMember>> GetOrgMembersAsync(Guid orgId, CancellationToken ct = default);
    Task<IReadOnlyList<SqmMember>> GetProjectMembersAsync(Guid projectId, CancellationToken ct = default);
    /// <summary>
    /// Nullable, because the signed-in user may have no member row in the organisation.
    /// </summary>
    Task<SqmMember?> GetCurrentMemberAsync(Guid orgId, CancellationToken ct = default);
    /// <summary>
    /// Returns the organisation's members together with the current member in one object.
    /// </summary>
    Task<SqmOrgRoster> GetOrgRosterAsync(Guid orgId, CancellationToken ct = default);
}

/// <summary>Check-in schema, today's totals and submission.</summary>
public interface ICheckInSource
{
    Task<DataResult<FormSchema>> GetSchemaAsync(Guid targetId, CancellationToken ct = default);
    /// <summary>
    /// Totals are requested for one member and one work date.
    /// </summary>
    Task<TodayTotals> GetTodayTotalsAsync(Guid memberId, DateTime workDate, CancellationToken ct = default);
    Task<DataResult<CheckIn>> SubmitAsync(CheckInDraft draft, CancellationToken ct = default);
}

/// <summary>The write side of a .bcfzip import.</summary>
public interface IBcfImportSink
{
    /// <summary>
    /// The user id and the permission check are synchronous, so they are available before any
    /// import call is awaited.
    /// </summary>
    Guid CurrentUserId { get; }
    bool MayWriteTo(Guid orgId);
    /// <summary>
    /// Takes the topic GUIDs found in the file, so the existing session state is read for those
    /// topics.
    /// </summary>
    Task<DataResult<ImportSessionState>> ReadSessionStateAsync(Guid orgId, Guid bcfId, IReadOnlyList<Guid> fileTopicGuids, CancellationToken ct = default);
    Task<DataResult<IReadOnlyList<string>>> ReadTopicTypesAsync(Guid orgId, CancellationToken ct = default);
    /// <summary>
    /// Inserts raw JSON rows into the chosen import table, and the result's payload is a count.
    /// </summary>
    Task<DataResult<int>> InsertAsync(ImportTable table, JArray rows, CancellationToken ct = default);
    Task<DataResult<ImportExistingRow>> FindAsync(ImportTable table, Guid scopeId, Guid guid, CancellationToken ct = default);
    Task<ImportImageOutcome> UploadImageAsync(Guid orgId, Guid topicId, Guid viewpointGuid, BcfImageKind kind, byte[] bytes, CancellationToken ct = default);
    Task<DataResult<Unit>> DeleteSessionAsync(Guid bcfId, CancellationToken ct = default);
    /// <summary>
    /// Unlike UpdateTopicHeaderAsync, the expected token here is nullable and the patch is raw
    /// JSON.
    /// </summary>
    Task<DataResult<BcfTopic>> PatchTopicAsync(Guid topicId, string? expectedUpdatedAtToken, JObject patch, CancellationToken ct = default);
}
