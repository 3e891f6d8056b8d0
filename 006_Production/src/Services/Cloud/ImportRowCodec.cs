/*
 * Builds the PostgREST paths the import reads and writes, and turns the JSON rows that come back
 * into import models. Every filter uses GUIDs in "D" form, and topic queries are scoped by org id.
 * The session-topics path embeds viewpoint and comment children, so ReadKnownTopic can gather a
 * topic's viewpoints and comment GUIDs from one read. List answers pass through ListOrThrow before
 * any reader sees them. The classes at the end only carry values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data;
using Production.Services.Data.Bcfzip;

namespace Production.Services.Cloud;

internal static class ImportRowCodec
{
    /// <summary>select=*,children(*) would drag the 16 KB snapshot into what is read only for Guid and RefNo.</summary>
    public const string SessionTopicsSelect =
        "id,guid,ref_no,title,description,status_key,priority_key,assigned_to,assigned_to_name,due_date,updated_at,"
        + "sqm_bcf_viewpoint(id,guid,sort_order),sqm_bcf_comment(guid)";

    /// <summary>
    /// Caps GuidsElsewherePath so the in.(...) list stays bounded; passing 101 GUIDs throws before
    /// any path is built.
    /// </summary>
    private const int MaxElsewhereGuids = 100;

    /// <summary>
    /// Topics come back sorted by ref_no ascending and filtered on both the session and the org.
    /// </summary>
    public static string SessionTopicsPath(Guid orgId, Guid bcfId)
        => "sqm_bcf_topic?bcf_id=eq." + Id(bcfId) + "&org_id=eq." + Id(orgId) + "&select=" + SessionTopicsSelect + "&order=ref_no.asc";

    /// <summary>One column, no echo: the narrowest answer the database hands back for who else holds a GUID.</summary>
    public static string GuidsElsewherePath(Guid orgId, IReadOnlyList<Guid> guids)
    {
        ArgumentNullException.ThrowIfNull(guids);
        if (guids.Count > MaxElsewhereGuids) throw new ArgumentOutOfRangeException(nameof(guids));
        // Example: two GUIDs give guid=in.(a,b), and an empty list gives in.().
        return "sqm_bcf_topic?org_id=eq." + Id(orgId) + "&guid=in.(" + string.Join(",", guids.Select(Id)) + ")&select=guid,bcf_id";
    }

    /// <summary>
    /// Rows are ordered by sort_order and then value, and ReadTypes keeps that order.
    /// </summary>
    public static string TopicTypesPath(Guid orgId)
        => "sqm_field_option?org_id=eq." + Id(orgId) + "&field=eq.bcf_type&select=value,sort_order&order=sort_order.asc,value.asc";

    /// <summary>
    /// scopeId is the org for a topic and the parent topic for a viewpoint or comment. Any table
    /// other than Topic or Viewpoint falls to the comment table. Each select names exactly the
    /// columns ReadExisting parses.
    /// </summary>
    public static string FindPath(ImportTable table, Guid scopeId, Guid guid) => table switch
    {
        ImportTable.Topic => "sqm_bcf_topic?org_id=eq." + Id(scopeId) + "&guid=eq." + Id(guid) + "&select=id,bcf_id",
        ImportTable.Viewpoint => "sqm_bcf_viewpoint?topic_id=eq." + Id(scopeId) + "&guid=eq." + Id(guid) + "&select=id,topic_id",
        _ => "sqm_bcf_comment?topic_id=eq." + Id(scopeId) + "&guid=eq." + Id(guid) + "&select=id,topic_id",
    };

    public static IReadOnlyList<JObject> SessionRowsOf(int status, JToken? json)
        => ListOrThrow(status, json, "session topics");

    public static IReadOnlyList<JObject> ElsewhereRowsOf(int status, JToken? json)
        => ListOrThrow(status, json, "guids elsewhere");

    private static IReadOnlyList<JObject> ListOrThrow(int status, JToken? json, string what)
    {
        // A 2xx answer that is not an array throws with code unexpected_answer. Statuses outside
        // 2xx are left to RowsOrThrow.
        if (status >= 200 && status < 300 && json is not JArray)
            throw new SupabaseReadException(SupabaseReadExceptionKind.Failed, what + ": the answer is not a list", "unexpected_answer");
        return PostgrestVerdict.RowsOrThrow(status, json, what);
    }

    /// <summary>
    /// select=id makes the database echo one row per inserted record, which
    /// ImportInsertVerdicts.Read counts against the number sent.
    /// </summary>
    public static string InsertPath(ImportTable table) => TableOf(table) + "?select=id";

    // ---------------------------------------------------------------------- читання

    public static ImportKnownTopic ReadKnownTopic(JObject row)
    {
        // Id, guid, title, description, assignee, due date and update token come from BcfRowCodec.
        // Ref, status, priority and assignee name are read here from the same row.
        var topic = BcfRowCodec.ReadTopic(row);

        var viewpoints = new List<ImportKnownViewpoint>();
        if (row["sqm_bcf_viewpoint"] is JArray viewpointRows)
        {
            foreach (var one in viewpointRows.OfType<JObject>())
            {
                var id = ParseGuid(Text(one, "id"));
                var guid = ParseGuid(Text(one, "guid"));
                // A child row without a parseable id or guid is skipped, not reported.
                if (id is not { } i || guid is not { } g) continue;
                var sort = one["sort_order"];
                // A missing or non-integer sort_order becomes 0.
                viewpoints.Add(new ImportKnownViewpoint
                {
                    Id = i,
                    Guid = g,
                    SortOrder = sort is not null && sort.Type == JTokenType.Integer ? (int)sort : 0,
                });
            }
        }

        // A set, so a comment GUID listed twice is kept once.
        var comments = new HashSet<Guid>();
        if (row["sqm_bcf_comment"] is JArray commentRows)
        {
            foreach (var one in commentRows.OfType<JObject>())
            {
                if (ParseGuid(Text(one, "guid")) is { } g) comments.Add(g);
            }
        }

        // Ref and StatusKey fall back to "" when absent, while PriorityKey and AssignedToName stay
        // null.
        return new ImportKnownTopic
        {
            Id = topic.Id,
            Guid = topic.Guid,
            Ref = BcfRowCodec.RefOf(row) ?? "",
            Title = topic.Title,
            Description = topic.Description,
            StatusKey = Text(row, "status_key") ?? "",
            PriorityKey = Text(row, "priority_key"),
            AssignedTo = topic.AssignedTo,
            AssignedToName = Text(row, "assigned_to_name"),
            DueDate = topic.DueDate,
            UpdatedAtToken = topic.UpdatedAtToken,
            Viewpoints = viewpoints,
            CommentGuids = comments,
        };
    }

    /// <summary>'id' says what is stored in the database, the item's GUID says what the file carries.</summary>
    public static ImportExistingRow? ReadExisting(ImportTable table, JObject row)
    {
        var id = ParseGuid(Text(row, "id"));
        // The parent column follows the table: bcf_id for a topic, topic_id otherwise, matching
        // what FindPath selects.
        var parent = ParseGuid(Text(row, table == ImportTable.Topic ? "bcf_id" : "topic_id"));
        // Null when either id is missing or unparseable.
        return id is { } i && parent is { } p ? new ImportExistingRow { Id = i, ParentId = p } : null;
    }

    /// <summary>Only the names, each once, in the order they come.</summary>
    public static IReadOnlyList<string> ReadTypes(IEnumerable<JObject> rows)
    {
        // Ordinal, so "Bug" and "bug" are both kept. Example: values Bug, Bug, Clash give [Bug,
        // Clash], and rows without a non-blank value are skipped.
        var seen = new HashSet<string>(System.StringComparer.Ordinal);
        var result = new List<string>();
        foreach (var row in rows)
        {
            var value = Text(row, "value");
            if (value is not null && seen.Add(value)) result.Add(value);
        }
        return result;
    }

    /// <summary>One roundtrip takes the session's cloud rows away, the viewpoint files in storage and the session itself.</summary>
    public static DataResult<Unit> ReadDeleteSession(int status, JObject? body)
    {
        // Non-2xx statuses get the generic verdict, before the body is looked at.
        if (status < 200 || status >= 300) return PostgrestVerdict.Read<Unit>(status, body, Unit.Value);
        if (body is null) return new DataResult<Unit>.Failed("bad_response", "");
        var ok = body["ok"];
        // Only a JSON boolean true counts; a string "true" does not.
        if (ok is not null && ok.Type == JTokenType.Boolean && (bool)ok) return new DataResult<Unit>.Ok(Unit.Value);
        var code = Text(body, "code");
        if (code is null) return new DataResult<Unit>.Failed("bad_response", "");
        // Example: {"code":"refused"} gives Forbidden, {"code":"x"} gives Failed("x"), and a body
        // with neither ok nor code gives bad_response.
        return code == "refused" ? new DataResult<Unit>.Forbidden("refused") : new DataResult<Unit>.Failed(code, "");
    }

    private static string TableOf(ImportTable table) => table switch
    {
        ImportTable.Topic => "sqm_bcf_topic",
        ImportTable.Viewpoint => "sqm_bcf_viewpoint",
        _ => "sqm_bcf_comment",
    };

    /// <summary>
    /// "D" gives 36 lowercase characters with hyphens and no braces, the form every filter and row
    /// here uses.
    /// </summary>
    private static string Id(Guid g) => g.ToString("D");

    private static Guid? ParseGuid(string? s)
        => s is not null && Guid.TryParse(s, out var g) ? g : null;

    private static string? Text(JObject row, string name)
    {
        var token = row[name];
        if (token is null || token.Type != JTokenType.String) return null;
        var text = ((string?)token)?.Trim();
        // A whitespace-only value is treated the same as a missing one, so callers only ever see
        // null or non-empty trimmed text.
        return text is { Length: > 0 } ? text : null;
    }
}

/// <summary>What an existing row yields: its own id and the parent it was left under.</summary>
public sealed class ImportExistingRow
{
    public Guid Id { get; init; }
    public Guid ParentId { get; init; }
}

/// <summary>
/// A key, such as a status or priority value, paired with how many topics carry it.
/// </summary>
internal sealed class AnalyticsCount
{
    public string Key { get; init; } = "";
    public int Count { get; init; }
}

internal sealed class AnalyticsBucket
{
    public string Label { get; init; } = "";
    public int Count { get; init; }
}

/// <summary>How many topics a session holds and how many of them are still open.</summary>
internal sealed class AnalyticsSessionRow
{
    public Guid BcfId { get; init; }
    public string Name { get; init; } = "";
    public int Total { get; init; }
    public int Open { get; init; }
}

/// <summary>A null count means it is not known, which is not the same as zero.</summary>
internal sealed class AnalyticsRow
{
    /// <summary>
    /// Unlike the list properties below, OpenAgeBuckets and OpenPriorityMix have no initializer, so
    /// they hold null unless set.
    /// </summary>
    public int OpenTopics { get; init; }
    public int TotalTopics { get; init; }
    public int OpenDeltaWeek { get; init; }
    public double MedianAgeDays { get; init; }
    public double MedianAgeDeltaDays { get; init; }
    public int StaleOver7 { get; init; }
    public int StaleOver30 { get; init; }
    public IReadOnlyList<AnalyticsBucket> OpenAgeBuckets { get; init; }
    public IReadOnlyList<AnalyticsCount> OpenPriorityMix { get; init; }
    /// <summary>
    /// Nullable, unlike the other counts, so an unknown value can be told apart from zero.
    /// </summary>
    public int? NoReplyOver7 { get; init; }
    public int? NoReplyOver30 { get; init; }
    public IReadOnlyList<AnalyticsBucket> AgeBuckets { get; init; } = Array.Empty<AnalyticsBucket>();
    public IReadOnlyList<AnalyticsCount> StatusMix { get; init; } = Array.Empty<AnalyticsCount>();
    public IReadOnlyList<AnalyticsCount> PriorityMix { get; init; } = Array.Empty<AnalyticsCount>();
    public IReadOnlyList<AnalyticsSessionRow> SessionProgress { get; init; } = Array.Empty<AnalyticsSessionRow>();
}
