using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data;
using Lordador.UI.Helpers;

namespace Production.Services.Cloud;

/// <summary>
/// The organisation's status and priority catalogues, read from <c>sqm_field_option</c> (the
/// <c>bcf_status</c> and <c>bcf_priority</c> fields, as the <c>bcf_type</c> list is) and kept
/// per organisation until <see cref="Invalidate"/>. A failed read throws
/// <see cref="SupabaseReadException"/>.
/// </summary>
public sealed class SupabaseBcfDefinitionsSource : IBcfDefinitionsSource
{
    private readonly SupabaseBcfClient _client;
    private readonly ConcurrentDictionary<Guid, IReadOnlyList<BcfStatusDefinition>> _statuses = new();
    private readonly ConcurrentDictionary<Guid, IReadOnlyList<BcfPriorityDefinition>> _priorities = new();

    public SupabaseBcfDefinitionsSource(SupabaseBcfClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public async Task<IReadOnlyList<BcfStatusDefinition>> GetStatusDefinitionsAsync(Guid orgId, CancellationToken ct = default)
    {
        // The check and the store are not atomic: two concurrent callers may both read, and the
        // last store wins. An empty catalogue is cached like any other.
        if (_statuses.TryGetValue(orgId, out var cached)) return cached;
        var rows = await ReadAsync(orgId, "bcf_status", "value,label,color,category,sort_order", ct).ConfigureAwait(false);
        // Rows without a value are dropped; a missing label falls back to the value.
        IReadOnlyList<BcfStatusDefinition> list = rows.Select(r => new BcfStatusDefinition
        {
            Key = (string?)r["value"] ?? "",
            Label = (string?)r["label"] ?? (string?)r["value"] ?? "",
            Color = (string?)r["color"] ?? "",
            Category = (string?)r["category"] ?? "",
            SortOrder = (int?)r["sort_order"] ?? 0,
        }).Where(d => d.Key.Length > 0).ToList();
        // Nothing is cached when ReadAsync throws, so the next call reads again.
        return _statuses[orgId] = list;
    }

    public async Task<IReadOnlyList<BcfPriorityDefinition>> GetPriorityDefinitionsAsync(Guid orgId, CancellationToken ct = default)
    {
        if (_priorities.TryGetValue(orgId, out var cached)) return cached;
        var rows = await ReadAsync(orgId, "bcf_priority", "value,label,color,rank,sort_order", ct).ConfigureAwait(false);
        IReadOnlyList<BcfPriorityDefinition> list = rows.Select(r => new BcfPriorityDefinition
        {
            Key = (string?)r["value"] ?? "",
            Label = (string?)r["label"] ?? (string?)r["value"] ?? "",
            Color = (string?)r["color"] ?? "",
            Rank = (int?)r["rank"] ?? 3,
            SortOrder = (int?)r["sort_order"] ?? 0,
        }).Where(d => d.Key.Length > 0).ToList();
        return _priorities[orgId] = list;
    }

    /// <summary>
    /// Clears the catalogues of every organisation, not one.
    /// </summary>
    public void Invalidate()
    {
        _statuses.Clear();
        _priorities.Clear();
    }

    private async Task<IReadOnlyList<JObject>> ReadAsync(Guid orgId, string field, string select, CancellationToken ct)
    {
        // Ordering by value after sort_order gives rows with equal sort_order a stable order.
        string path = "sqm_field_option?org_id=eq." + orgId.ToString("D") + "&field=eq." + field
                    + "&select=" + select + "&order=sort_order.asc,value.asc";
        var (status, body) = await _client.GetAllAsync(path, ct).ConfigureAwait(false);
        return PostgrestVerdict.RowsOrThrow(status, body, "GetDefinitions(" + field + ")");
    }
}

/// <summary>
/// A project's analytics: the aggregate <c>rpc/sqm_bcf_analytics {p_project_id, p_period}</c>
/// (camelCase answer, <see cref="BcfRowCodec.ReadAnalytics"/>), projected over the organisation's
/// catalogues; the project's sessions give the organisation and each session's last update.
/// </summary>
public sealed class SupabaseAnalyticsSource : IAnalyticsSource
{
    private readonly SupabaseBcfClient _client;
    private readonly SupabaseBcfDefinitionsSource _definitions;

    public SupabaseAnalyticsSource(SupabaseBcfClient client, SupabaseBcfDefinitionsSource definitions)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _definitions = definitions ?? throw new ArgumentNullException(nameof(definitions));
    }

    public async Task<BcfAnalytics> GetProjectAnalyticsAsync(Guid projectId, AnalyticsPeriod period, CancellationToken ct = default)
    {
        // Sessions are read first; a failure here throws before the analytics RPC is sent.
        var (sStatus, sBody) = await _client.GetAllAsync(
            "sqm_bcf?project_id=eq." + projectId.ToString("D") + "&select=id,org_id,updated_at", ct).ConfigureAwait(false);
        var sessions = PostgrestVerdict.RowsOrThrow(sStatus, sBody, nameof(GetProjectAnalyticsAsync));

        var (status, body) = await _client.RpcAsync("sqm_bcf_analytics", new JObject
        {
            ["p_project_id"] = projectId.ToString("D"),
            ["p_period"] = PeriodWire(period),
        }, ct).ConfigureAwait(false);
        var verdict = PostgrestVerdict.Read(status, body as JObject, Unit.Value);
        // Status 0 is a transport failure and becomes Offline; any other failure, or a body that
        // is not an object, becomes Failed.
        if (verdict is not DataResult<Unit>.Ok || body is not JObject row)
            throw new SupabaseReadException(status == 0 ? SupabaseReadExceptionKind.Offline : SupabaseReadExceptionKind.Failed,
                "analytics could not be read (" + status + ")");
        var a = BcfRowCodec.ReadAnalytics(row);

        IReadOnlyList<BcfStatusDefinition> statusDefs = Array.Empty<BcfStatusDefinition>();
        IReadOnlyList<BcfPriorityDefinition> priorityDefs = Array.Empty<BcfPriorityDefinition>();
        // The organisation is taken from the first session that carries one. A project without
        // sessions gets empty catalogues, and the mixes are built without definitions.
        Guid orgId = sessions.Select(r => BcfRowCodec.GuidOf(r, "org_id")).FirstOrDefault(g => g != Guid.Empty);
        if (orgId != Guid.Empty)
        {
            statusDefs = await _definitions.GetStatusDefinitionsAsync(orgId, ct).ConfigureAwait(false);
            priorityDefs = await _definitions.GetPriorityDefinitionsAsync(orgId, ct).ConfigureAwait(false);
        }
        // Rows without an id or a readable timestamp are skipped; for a repeated id, the first
        // row's time is kept.
        var updated = sessions
            .Select(r => (Id: BcfRowCodec.GuidOf(r, "id"), At: BcfRowCodec.TimestampOf(r, "updated_at")))
            .Where(x => x.Id != Guid.Empty && x.At.HasValue)
            .GroupBy(x => x.Id).ToDictionary(g => g.Key, g => g.First().At!.Value);

        // The percentages are 0 when nothing is open, avoiding a division by zero. For example, 3
        // stale of 12 open gives 25.0.
        int open = a.OpenTopics;
        return new BcfAnalytics
        {
            OpenTopics = open,
            TotalTopics = a.TotalTopics,
            OpenDeltaWeek = a.OpenDeltaWeek,
            MedianAgeDays = a.MedianAgeDays,
            MedianAgeDeltaDays = a.MedianAgeDeltaDays,
            StaleOver7 = AnalyticsProjection.NoReplyOrStale(a.NoReplyOver7, a.StaleOver7),
            StaleOver7Pct = open == 0 ? 0 : AnalyticsProjection.NoReplyOrStale(a.NoReplyOver7, a.StaleOver7) * 100.0 / open,
            StaleOver30 = AnalyticsProjection.NoReplyOrStale(a.NoReplyOver30, a.StaleOver30),
            StaleOver30Pct = open == 0 ? 0 : AnalyticsProjection.NoReplyOrStale(a.NoReplyOver30, a.StaleOver30) * 100.0 / open,
            SessionCount = sessions.Count,
            AgeBuckets = AnalyticsProjection.BuildAgeBuckets(a.OpenAgeBuckets ?? a.AgeBuckets),
            StatusMix = AnalyticsProjection.BuildStatusMix(a.StatusMix, statusDefs),
            PriorityMix = AnalyticsProjection.BuildPriorityMix(a.OpenPriorityMix ?? a.PriorityMix, priorityDefs),
            Sessions = AnalyticsProjection.BuildSessions(a.SessionProgress, string.Empty, CategoryPalette.BrushKeyAt(0), updated),
        };
    }

    /// <summary>
    /// Any period not listed is sent as "all".
    /// </summary>
    private static string PeriodWire(AnalyticsPeriod period) => period switch
    {
        AnalyticsPeriod.SincePhaseStart => "since_phase_start",
        AnalyticsPeriod.Last30Days => "last_30_days",
        AnalyticsPeriod.Last7Days => "last_7_days",
        _ => "all",
    };
}
