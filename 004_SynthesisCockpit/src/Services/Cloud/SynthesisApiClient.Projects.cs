/*
 * Wraps the sc-projects and sc-members functions. Each method builds a JSON action body, posts it
 * through the shared CallAsync transport, and turns the (status, body) pair into an ScResult. Only
 * a 200 with a body counts as success; otherwise ErrOf supplies the code, preferring the body's
 * "error" string and falling back to "network" for status 0 or "http_<status>". Missing response
 * arrays read as empty, so a 200 without a list gives an empty collection rather than a failure.
 * ListProjectEventsAsync follows the cursor itself, while ListProjectEventsPageAsync returns one
 * page and leaves paging to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Serilog;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>sc-projects / sc-members: the project envelope, roster and
/// event-history endpoints.</summary>
internal sealed partial class SynthesisApiClient
{
    /// <summary>Create a project; the caller becomes owner.</summary>
    public async Task<ScResult<ScProject>> CreateProjectAsync(
        string name, string code, CancellationToken ct = default)
    {
        (int status, JObject? j) = await CallAsync(
            "sc-projects",
            new JObject { ["action"] = "create", ["name"] = name, ["code"] = code },
            ct).ConfigureAwait(false);
        // Success needs both a 200 and a "project" object. A 200 without one falls through to the
        // failure path, where ErrOf yields "http_200" unless the body carries an "error" string.
        if (status == 200 && j?["project"] is JObject p)
            return ScResult<ScProject>.Success(ScProject.From(p)!, status);
        return ScResult<ScProject>.Fail(ErrOf(j, status), status);
    }

    /// <summary>Fetch a project by id with its lots and the caller's
    /// membership. Failures carry the function's error code.</summary>
    public async Task<ScResult<ScProjectBundle>> GetProjectAsync(
        string projectId, CancellationToken ct = default)
    {
        (int status, JObject? j) = await CallAsync(
            "sc-projects",
            new JObject { ["action"] = "get", ["projectId"] = projectId },
            ct).ConfigureAwait(false);
        // Status 401 (no session) and status 0 (transport error) from CallAsync also end here with
        // a null body.
        if (status != 200 || j == null)
            return ScResult<ScProjectBundle>.Fail(ErrOf(j, status), status);
        var lots = new List<ScLot>();
        // The `as` casts pass any non-object element to ScLot.From as null, and whatever From
        // returns is added unchecked.
        foreach (JToken t in j["lots"] as JArray ?? new JArray())
            lots.Add(ScLot.From(t as JObject)!);
        return ScResult<ScProjectBundle>.Success(new ScProjectBundle
        {
            Project = ScProject.From(j["project"] as JObject)!,
            Lots = lots,
            MyMembership = ScMembership.From(j["myMembership"] as JObject),
        }, status);
    }

    /// <summary>Every project the caller belongs to, with their membership
    /// per project in ONE call.</summary>
    public async Task<ScResult<ScMyProjects>> ListMyProjectsAsync(CancellationToken ct = default)
    {
        (int status, JObject? j) = await CallAsync("sc-projects",
            new JObject { ["action"] = "list", ["projectId"] = "" }, ct).ConfigureAwait(false);
        // An empty projectId is sent because this action lists across all of the caller's
        // projects.
        if (status != 200 || j == null)
            return ScResult<ScMyProjects>.Fail(ErrOf(j, status), status);
        var result = new ScMyProjects();
        foreach (JToken t in j["projects"] as JArray ?? new JArray())
            result.Projects.Add(ScProject.From(t as JObject)!);
        // Memberships are keyed by project_id, so a later entry for the same project overwrites an
        // earlier one.
        foreach (JToken t in j["memberships"] as JArray ?? new JArray())
        {
            var m = t as JObject;
            if (m == null) continue;
            string? pid = (string?)m["project_id"];
            // Entries without a project id cannot be keyed and are dropped.
            if (string.IsNullOrEmpty(pid)) continue;
            result.MembershipByProject[pid!] = new ScMembership
            {
                Role = (string?)m["role"],
                LotCode = (string?)m["lot_code"],
            };
        }
        // coverUrls: per-project cover URLs; empty entries are skipped.
        if (j["coverUrls"] is JObject covers)
            foreach (var prop in covers.Properties())
            {
                // A null or non-string value casts to null or its text; only non-empty strings
                // become cover entries.
                string? url = (string?)prop.Value;
                if (!string.IsNullOrEmpty(url))
                    result.CoverUrls[prop.Name] = url!;
            }
        // lastActivityAt: a token may already be a DateTime (Newtonsoft's
        // date parsing); strings are parsed explicitly.
        if (j["lastActivityAt"] is JObject activity)
            foreach (var prop in activity.Properties())
            {
                // A string the parser rejects, or a null value, leaves that project without an
                // activity time rather than failing the call. Strings use the current culture
                // (null provider) and are normalised to UTC.
                if (prop.Value.Type == JTokenType.Date)
                    result.LastActivityAt[prop.Name] = prop.Value.ToObject<DateTime>();
                else if (DateTime.TryParse((string?)prop.Value, null,
                             DateTimeStyles.AdjustToUniversal, out DateTime dt))
                    result.LastActivityAt[prop.Name] = dt;
            }
        return ScResult<ScMyProjects>.Success(result, status);
    }

    /// <summary>Register a new discipline (lot) on a project. Returns the row.</summary>
    public async Task<ScResult<ScLot>> AddLotAsync(
        string projectId, string code, string name, string color,
        CancellationToken ct = default)
    {
        (int status, JObject? j) = await CallAsync(
            "sc-projects",
            new JObject { ["action"] = "addLot", ["projectId"] = projectId,
                ["code"] = code, ["name"] = name, ["color"] = color },
            ct).ConfigureAwait(false);
        if (status == 200 && j?["lot"] is JObject l)
            return ScResult<ScLot>.Success(ScLot.From(l)!, status);
        return ScResult<ScLot>.Fail(ErrOf(j, status), status);
    }

    /// <summary>Project roster (members).</summary>
    public async Task<ScResult<List<ScMember>>> ListMembersAsync(
        string projectId, CancellationToken ct = default)
    {
        (int status, JObject? j) = await CallAsync("sc-members",
            new JObject { ["action"] = "list", ["projectId"] = projectId }, ct).ConfigureAwait(false);
        if (status != 200 || j == null)
            return ScResult<List<ScMember>>.Fail(ErrOf(j, status), status);
        var list = new List<ScMember>();
        foreach (JToken t in j["members"] as JArray ?? new JArray())
            list.Add(ScMember.From(t as JObject)!);
        return ScResult<List<ScMember>>.Success(list, status);
    }

    /// <summary>Project event history (optionally since <paramref name="sinceIso"/>)
    /// with actor display names, following the cursor for at most 10 pages of 100.</summary>
    public async Task<ScResult<(List<ScEvent> Events, Dictionary<string, string> Actors)>>
        ListProjectEventsAsync(string projectId, string? sinceIso, CancellationToken ct = default)
    {
        var events = new List<ScEvent>();
        // Actor ids match case-insensitively, and a name from a later page replaces an earlier one
        // for the same id.
        var actors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string? cursor = null;
        // At most 10 requests of 100 events each, so up to 1000 events are gathered.
        for (int page = 0; page < 10; page++)
        {
            var body = new JObject { ["action"] = "events", ["projectId"] = projectId, ["pageSize"] = 100 };
            // The since filter is resent on every page so each cursor continues the same filtered
            // query.
            if (!string.IsNullOrEmpty(sinceIso)) body["since"] = sinceIso;
            if (cursor != null) body["cursor"] = cursor;
            var (status, j) = await CallAsync("sc-projects", body, ct).ConfigureAwait(false);
            // A failure on any page discards the events already gathered and returns only the
            // error.
            if (status != 200 || j == null)
                return ScResult<(List<ScEvent>, Dictionary<string, string>)>.Fail(ErrOf(j, status), status);
            foreach (JToken t in j["events"] as JArray ?? new JArray())
                events.Add(ScEvent.From(t as JObject)!);
            if (j["actors"] is JObject actorMap)
                foreach (JProperty prop in actorMap.Properties())
                {
                    // Actors without a non-empty displayName are skipped, so the map may lack ids
                    // that appear in events.
                    string? displayName = (string?)prop.Value?["displayName"];
                    if (!string.IsNullOrEmpty(displayName))
                        actors[prop.Name] = displayName!;
                }
            // A missing or empty nextCursor means the last page was reached; success reports 200
            // rather than the page's status.
            cursor = (string?)j["nextCursor"];
            if (string.IsNullOrEmpty(cursor))
                return ScResult<(List<ScEvent>, Dictionary<string, string>)>.Success((events, actors), 200);
        }
        // Hitting the cap still returns success, with the first 1000 events, so callers cannot
        // tell the list is incomplete except from this log line.
        Log.Warning("ListProjectEventsAsync: 10-page cap hit for {ProjectId} ({Count} events)",
            projectId, events.Count);
        return ScResult<(List<ScEvent>, Dictionary<string, string>)>.Success((events, actors), 200);
    }

    /// <summary>One filtered page of project events, with the cursor for the
    /// next page and whether more follow.</summary>
    public async Task<ScResult<(List<ScEvent> Events, Dictionary<string, string> Actors, string? NextCursor, bool HasMore)>>
        ListProjectEventsPageAsync(string projectId, EventQuery? filters, string? cursor,
            int pageSize = 100, CancellationToken ct = default)
    {
        // The request (filters, cursor, day bounds) is built against the
        // device's local time zone.
        var body = EventQueryBuilder.Build(projectId, filters, cursor, pageSize, TimeZoneInfo.Local);
        var (status, j) = await CallAsync("sc-projects", body, ct).ConfigureAwait(false);
        // A null body with status 200 also lands here, reported as "http_200".
        if (status != 200 || j == null)
        {
            // A filter the function rejects surfaces as error + field —
            // folded into the error code for the UI to show.
            string err = ErrOf(j, status);
            // For example, error "bad_filter" with field "since" becomes "bad_filter:since";
            // without a field the bare error code is returned.
            string? field = (string?)j?["field"];
            return ScResult<(List<ScEvent>, Dictionary<string, string>, string?, bool)>
                .Fail(string.IsNullOrEmpty(field) ? err : err + ":" + field, status);
        }
        // Parsing of events, actors, cursor and the has-more flag is left to
        // ScJson.ParseEventPage, and the tuple passes its fields through unchanged.
        ScEventPage page = ScJson.ParseEventPage(j);
        return ScResult<(List<ScEvent>, Dictionary<string, string>, string?, bool)>.Success(
            (page.Events, page.Actors, page.NextCursor, page.HasMore), status);
    }

}
