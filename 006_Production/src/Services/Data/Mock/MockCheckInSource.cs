using System.Linq;
using Production.Models;
using Production.Services.Data.CheckInSchema;
using Serilog;

namespace Production.Services.Data.Mock;

/// <summary>
/// In-memory check-in source over the shared <see cref="MockData"/> store. Each
/// check-in carries its free-text <c>values</c> and the sparse typed core in the
/// same row. Schemas come from two embedded profiles rather than a real
/// org/project store — every mock project shares the neutral default except
/// SkyTower and its child spaces, which use the extended form. A space resolves
/// through its parent project.
/// </summary>
internal sealed class MockCheckInSource : ICheckInSource
{
    /// <summary>
    /// This cache is shared by all instances and only ever holds successfully parsed schemas, so a
    /// missing or broken resource is retried on every call.
    /// </summary>
    private static readonly Dictionary<string, FormSchema> Parsed = new(StringComparer.Ordinal);

    private readonly MockData _data;
    private readonly IClock _clock;
    private readonly bool _latency;

    public MockCheckInSource(MockData data, IClock clock, bool latency = true)
    {
        _data = data; _clock = clock; _latency = latency;
    }

    public async Task<DataResult<FormSchema>> GetSchemaAsync(Guid targetId, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        var target = _data.Projects.FirstOrDefault(p => p.Id == targetId);
        if (target is null) return new DataResult<FormSchema>.NotFound();
        // A space resolves to its parent project. If that parent id is not in the store, the space
        // itself is used, which then falls back to the default profile.
        var project = target.ParentId is { } parent
            ? _data.Projects.FirstOrDefault(p => p.Id == parent) ?? target
            : target;
        var resource = project.Id == MockData.ProjectSkyTowerId
            ? MockCheckInSchemas.ProjectResource
            : MockCheckInSchemas.SpaceResource;
        var schema = Resolve(resource);
        return schema is null
            ? new DataResult<FormSchema>.Failed("schema_unreadable", resource)
            : new DataResult<FormSchema>.Ok(schema);
    }

    private static FormSchema? Resolve(string resource)
    {
        // The read, the parse and the cache write all happen under one lock, so concurrent first
        // calls parse each resource only once.
        lock (Parsed)
        {
            if (Parsed.TryGetValue(resource, out var cached)) return cached;
            var json = MockCheckInSchemas.Read(resource);
            if (json is null) return null;
            try
            {
                var schema = FormSchemaParser.Parse(json);
                Parsed[resource] = schema;
                return schema;
            }
            catch (FormSchemaException ex)
            {
                Log.Error(ex, "Mock check-in schema {Resource} does not parse", resource);
                return null;
            }
        }
    }

    public async Task<TodayTotals> GetTodayTotalsAsync(Guid memberId, DateTime workDate, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        // Only the calendar date counts; times of day on either side are ignored.
        var day = workDate.Date;
        var mine = _data.CheckIns.Where(c => c.MemberId == memberId && c.WorkDate.Date == day).ToList();
        return new TodayTotals { Count = mine.Count, Hours = mine.Sum(c => c.Hours) };
    }

    public async Task<DataResult<CheckIn>> SubmitAsync(CheckInDraft draft, CancellationToken ct)
    {
        await MockLatency.WaitAsync(_latency, ct);
        if (draft == null) return new DataResult<CheckIn>.Failed("bad_request", "null draft");
        if (_data.Projects.All(p => p.Id != draft.ProjectId)) return new DataResult<CheckIn>.NotFound();

        // The mock never rejects on validation: it models the happy path.
        var sys = draft.System ?? new CheckInSystemValues();
        var checkIn = new CheckIn
        {
            Id = Guid.NewGuid(),
            OrgId = draft.OrgId,
            ProjectId = draft.ProjectId,
            MemberId = draft.MemberId,
            SchemaId = draft.SchemaId,
            SchemaVersion = draft.SchemaVersion,
            System = new CheckInSystemValues
            {
                WorkDate = (sys.WorkDate ?? _clock.Today).Date,
                WorkKindCode = sys.WorkKindCode,
                Hours = sys.Hours,
                Progress = sys.Progress,
            },
            Values = draft.Values ?? new Dictionary<string, object?>(),
            CreatedAt = _clock.Now,
        };
        _data.CheckIns.Add(checkIn);
        // A reported progress updates the project's % complete.
        if (sys.Progress is { } progress) _data.SetProjectProgress(draft.ProjectId, progress);
        return new DataResult<CheckIn>.Ok(checkIn);
    }
}
