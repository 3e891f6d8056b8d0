// 006 Production in the cloud stand-in (see CloudStandInServer.cs): the upload/download edge functions
// (check-in shots, BCF viewpoint snapshots) and the RPCs behind /rest/v1/rpc. Its tables are served by
// RestEndpoints; organisation access comes from rows of sqm_org_member {org_id, user_id, role, ...}.
// Production is sold per organisation: as a billing stand-in it answers unpaid until a test's own
// in-process call (CloudState.EntitleProduction) records the organisation's entitlement, and only a
// member of an entitled organisation writes into it. Every change to a topic appends a sqm_bcf_event
// of the kind 006 reads (BcfEventKinds).
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudStandIn;

public static class ProductionFunctions
{
    private const long SnapshotMax = 20L * 1024 * 1024, ThumbMax = 1L * 1024 * 1024;

    public static void Register(Dictionary<string, Func<Call, IResult>> h)
    {
        h["sqm-checkin-upload"] = CheckInUpload;
        h["sqm-attachment-upload"] = AttachmentUpload;
        h["sqm-attachment-download"] = c =>
        {
            if (c.Action != "presign") return J.Error(400, "unknown_action");
            var urls = new JsonObject();
            foreach (string? key in (c.B["keys"] as JsonArray ?? []).Select(J.Str))
            {
                if (key is null || !key.StartsWith("bcf/")) return J.Error(403, "forbidden_key");
                urls[key] = c.Url(key, false);
            }
            return J.Json(new JsonObject { ["urls"] = urls });
        };
    }

    private static IResult Fail(int status, string code) => J.Json(new JsonObject { ["ok"] = false, ["code"] = code }, status);

    private static IResult CheckInUpload(Call c)
    {
        switch (c.Action)
        {
            case "presign":
                string? target = c.Str("targetId"), client = c.Str("clientId"), mime = c.Str("mime");
                if (target is null || client is null) return Fail(400, "bad_target");
                if (mime is not ("image/png" or "image/jpeg")) return Fail(415, "invalid_type");
                string key = $"checkin/{target}/{client}.{(mime == "image/png" ? "png" : "jpg")}";
                return J.Json(new JsonObject { ["ok"] = true, ["key"] = key, ["url"] = c.Url(key, true), ["contentType"] = mime });
            case "confirm":
                return c.Str("key") is { } k && c.S.Blobs.ContainsKey(k) ? J.Json(new JsonObject { ["ok"] = true }) : Fail(404, "not_found");
            default:
                return Fail(400, "unknown_action");
        }
    }

    private static readonly Regex RevisionKey = new(@"\.r(\d+)\.png$");

    private static IResult AttachmentUpload(Call c)
    {
        string? artefact = c.Str("artefact");
        long declared = (long)(J.Num(c.B["declaredBytes"]) ?? 0);
        IResult? Check()
        {
            if (artefact is not ("snapshot" or "thumb")) return J.Error(400, "invalid_artefact");
            long max = artefact == "snapshot" ? SnapshotMax : ThumbMax;
            if (declared <= 0) return J.Error(400, "invalid_size");
            return declared > max ? J.Error(413, "invalid_size", new JsonObject { ["maxBytes"] = max }) : null;
        }
        JsonObject Grant(string key) => new()
            { ["key"] = key, ["uploadUrl"] = c.Url(key, true), ["maxBytes"] = artefact == "snapshot" ? SnapshotMax : ThumbMax };
        switch (c.Action)
        {
            case "presign":
                if (Check() is { } bad) return bad;
                if (!Guid.TryParse(c.Str("orgId"), out var org) || !Guid.TryParse(c.Str("topicId"), out var topic) || !Guid.TryParse(c.Str("viewpointGuid"), out var vp))
                    return J.Error(400, "bad_ids");
                if (c.S.Find("sqm_bcf_topic", topic.ToString("D")) is null) return J.Error(404, "topic_not_found");
                if (!ProductionRpc.MayWrite(c.S, c.Me, org.ToString("D"))) return J.Error(403, "not_a_member");
                string key = $"bcf/{org:D}/{topic:D}/{vp:D}/{artefact}.png";
                return c.S.Blobs.ContainsKey(key) ? J.Error(409, "object_exists", new JsonObject { ["key"] = key }) : J.Json(Grant(key));
            case "replace":
                if (Check() is { } invalid) return invalid;
                var viewpoint = c.S.Find("sqm_bcf_viewpoint", c.Str("viewpointId"));
                if (viewpoint is null) return J.Error(404, "viewpoint_not_found");
                if (J.Str(viewpoint["created_by"]) is { } author && author != c.Me.Id) return J.Error(403, "forbidden_not_author");
                string current = J.Str(viewpoint[artefact + "_key"]) ?? "";
                int rev = RevisionKey.Match(current) is { Success: true } m ? int.Parse(m.Groups[1].Value) + 1 : 1;
                return J.Json(Grant($"bcf/{J.Str(viewpoint["org_id"])}/{J.Str(viewpoint["topic_id"])}/{J.Str(viewpoint["guid"])}/{artefact}.r{rev}.png"));
            case "confirm":
                string? k = c.Str("key");
                if (k is null || !k.StartsWith("bcf/")) return J.Error(403, "forbidden_key");
                if (!c.S.Blobs.TryGetValue(k, out var blob)) return J.Error(404, "upload_not_found");
                var answer = new JsonObject { ["bytes"] = blob.Bytes.Length };
                if (RevisionKey.IsMatch(k))
                {
                    var parts = k.Split('/');
                    string word = parts[4].Split('.')[0];
                    foreach (var row in c.S.Where("sqm_bcf_viewpoint", "topic_id", parts[2]).Where(r => J.Str(r["guid"]) == parts[3]))
                        row[word + "_key"] = k;
                    answer["replaced"] = true;
                }
                return J.Json(answer);
            default:
                return J.Error(400, "unknown_action");
        }
    }
}

/// <summary>The Postgres functions 006 calls under /rest/v1/rpc; null for an unknown one.</summary>
public static class ProductionRpc
{
    public static bool IsMember(CloudState s, Account me, string? orgId)
        => s.Where("sqm_org_member", "org_id", orgId).Any(m => J.Str(m["user_id"]) == me.Id);

    /// <summary>Whether the organisation's Production entitlement has the given status (active or pending_init).</summary>
    public static bool Entitled(CloudState s, string? orgId, string status)
        => s.Where(CloudState.EntitlementTable, "org_id", orgId).Any(e => J.Str(e["status"]) == status);

    public static bool MayWrite(CloudState s, Account me, string? orgId) => IsMember(s, me, orgId) && Entitled(s, orgId, "active");

    /// <summary>The caller's organisations whose entitlement has the given status, with their name.</summary>
    private static JsonArray Orgs(CloudState s, Account me, string status)
        => J.Arr(s.Where("sqm_org_member", "user_id", me.Id).GroupBy(m => J.Str(m["org_id"])).Where(g => Entitled(s, g.Key, status))
            .Select(g => new JsonObject { ["org_id"] = g.Key, ["role"] = J.Clone(g.First()["role"]), ["name"] = J.Clone(s.Find("organizations", g.Key)?["name"]) }));

    /// <summary>Appends the event 006's bell and history read for one change to a topic.</summary>
    public static void Event(CloudState s, Account me, JsonObject topic, string kind, JsonNode? toValue = null, string? toName = null, string? origin = null)
        => s.Insert("sqm_bcf_event", new JsonObject
        {
            ["org_id"] = J.Clone(topic["org_id"]), ["topic_id"] = J.Clone(topic["id"]), ["kind"] = kind, ["to_value"] = J.Clone(toValue),
            ["to_name"] = toName, ["actor_id"] = me.Id, ["actor_name"] = me.DisplayName, ["origin"] = origin ?? J.Str(topic["origin"]), ["created_at"] = s.Now(),
        });

    /// <summary>The events of rows 006 writes through the REST tables: a topic created (or imported), a comment, a viewpoint.</summary>
    public static void Inserted(CloudState s, Account me, string table, JsonObject row)
    {
        if (table == "sqm_bcf_topic")
        {
            Event(s, me, row, J.Str(row["origin"]) == "import" ? "imported" : "created");
            if (J.Str(row["assigned_to"]) is { } assignee) Event(s, me, row, "assigned", assignee, s.AccountById(assignee)?.DisplayName);
        }
        else if (table is "sqm_bcf_comment" or "sqm_bcf_viewpoint" && s.Find("sqm_bcf_topic", J.Str(row["topic_id"])) is { } topic)
            Event(s, me, topic, table == "sqm_bcf_comment" ? "comment_added" : "viewpoint_added", origin: J.Str(row["origin"]));
    }

    /// <summary>The event kind of one header field changed by sqm_bcf_update_topic; null for a field no event tells of.</summary>
    private static string? Kind(string field, JsonNode? to) => field switch
    {
        "status_key" => "status_changed",
        "priority_key" => "priority_changed",
        "assigned_to" => to is null ? "unassigned" : "assigned",
        "due_date" => to is null ? "due_cleared" : "due_changed",
        "title" => "title_changed",
        "description" => "description_changed",
        "topic_type" => "topic_type_changed",
        _ => null,
    };

    private static JsonObject Ok(string key, JsonNode? value) => new() { ["ok"] = true, [key] = value };

    private static JsonObject Fail(string code, string? field = null) => new() { ["ok"] = false, ["code"] = code, ["field"] = field };

    public static JsonNode? Call(CloudState s, Account me, string fn, JsonObject a)
    {
        string? Arg(string k) => J.Str(a[k]) is { Length: > 0 } v ? v : null;
        switch (fn)
        {
            case "sqm_entitled_orgs":
                return Orgs(s, me, "active");
            case "sqm_pending_init_orgs":
                return Orgs(s, me, "pending_init");
            case "sqm_checkin_get_schema":
                var schema = s.Table("sqm_checkin_schema").FirstOrDefault(r => J.Str(r["target_id"]) == Arg("p_target") || J.Str(r["project_id"]) == Arg("p_target"));
                return schema is null ? Fail("no_schema") : Ok("schema", J.Clone(schema["schema"]));
            case "sqm_checkin_submit":
                return Submit(s, me, a["p_payload"] as JsonObject);
            case "sqm_bcf_create_session":
                string? org = Arg("p_org_id"), name = Arg("p_name")?.Trim();
                if (!MayWrite(s, me, org)) return Fail("refused");
                if (string.IsNullOrEmpty(name)) return Fail("refused", "name");
                var participants = (a["p_participant_ids"] as JsonArray ?? []).Select(J.Str).OfType<string>().Append(me.Id).Distinct().ToList();
                if (participants.FirstOrDefault(p => s.AccountById(p) is not { } person || !IsMember(s, person, org)) is { } unknown)
                    return new JsonObject { ["ok"] = false, ["code"] = "unknownPerson", ["userId"] = unknown };
                var session = s.Find("sqm_bcf", Arg("p_id"));
                if (session is null)
                {
                    string now = s.Now();
                    session = s.Insert("sqm_bcf", new JsonObject
                    {
                        ["id"] = Arg("p_id") ?? CloudState.NewId(), ["org_id"] = org, ["project_id"] = Arg("p_project_id"), ["subproject_id"] = Arg("p_subproject_id"),
                        ["name"] = name, ["description"] = Arg("p_description"), ["review_due"] = Arg("p_review_due"), ["status"] = "active",
                        ["created_by"] = me.Id, ["created_at"] = now, ["updated_at"] = now,
                    });
                    foreach (string p in participants) s.Insert("sqm_bcf_participant", new JsonObject { ["bcf_id"] = J.Clone(session["id"]), ["user_id"] = p });
                }
                var result = Ok("session", J.Public(session));
                result["participants"] = J.Arr(s.Where("sqm_bcf_participant", "bcf_id", J.Str(session["id"])).Select(p => p["user_id"]));
                return result;
            case "sqm_bcf_update_topic":
                var topic = s.Find("sqm_bcf_topic", Arg("p_topic_id"));
                if (topic is null) return Fail("not_found");
                if (!MayWrite(s, me, J.Str(topic["org_id"]))) return Fail("refused");
                if (J.Str(topic["updated_at"]) != Arg("p_expected_updated_at"))
                    return new JsonObject { ["ok"] = false, ["code"] = "stale", ["topic"] = J.Public(topic) };
                if (a["p_patch"] is not JsonObject patch || patch.Count == 0) return Fail("empty_patch");
                foreach (var (k, v) in patch)
                {
                    if (J.Str(v) != J.Str(topic[k]) && Kind(k, v) is { } kind)
                        Event(s, me, topic, kind, v, k == "assigned_to" ? s.AccountById(J.Str(v))?.DisplayName : null, "revit");
                    topic[k] = J.Clone(v);
                }
                topic["updated_at"] = s.Now();
                topic["updated_by"] = me.Id;
                return Ok("topic", J.Public(topic));
            case "sqm_bcf_analytics":
                return Analytics(s, Arg("p_project_id"), Arg("p_period"));
            case "sqm_bcf_delete_session":
                var bcf = s.Find("sqm_bcf", Arg("p_bcf_id"));
                if (bcf is null) return Fail("not_found");
                if (!MayWrite(s, me, J.Str(bcf["org_id"]))) return Fail("refused");
                var topics = s.Where("sqm_bcf_topic", "bcf_id", J.Str(bcf["id"])).Select(t => J.Str(t["id"])).ToHashSet();
                foreach (string child in new[] { "sqm_bcf_viewpoint", "sqm_bcf_comment", "sqm_bcf_event", "sqm_bcf_attachment" })
                    s.Table(child).RemoveAll(r => topics.Contains(J.Str(r["topic_id"])));
                s.Table("sqm_bcf_topic").RemoveAll(t => topics.Contains(J.Str(t["id"])));
                s.Table("sqm_bcf_participant").RemoveAll(p => J.Str(p["bcf_id"]) == J.Str(bcf["id"]));
                s.Table("sqm_bcf").Remove(bcf);
                return new JsonObject { ["ok"] = true };
            default:
                return null;
        }
    }

    /// <summary>Topic figures of one project's sessions; a topic is open unless its status's catalogue category is solved or
    /// closed. As in the module's own mock, the period keeps the topics created in it (last_7_days, last_30_days; the phase
    /// start is not stored, so since_phase_start reads as all). The week's trends compare with the topics open a week ago:
    /// created by then and not yet resolved (a resolved topic's last update is its resolution).</summary>
    private static JsonObject Analytics(CloudState s, string? projectId, string? period)
    {
        var sessions = s.Where("sqm_bcf", "project_id", projectId).ToList();
        var now = DateTimeOffset.UtcNow;
        DateTimeOffset? from = period switch { "last_7_days" => now.AddDays(-7), "last_30_days" => now.AddDays(-30), _ => null };
        DateTimeOffset At(JsonObject t, string col) => DateTimeOffset.TryParse(J.Str(t[col]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : now;
        double Age(JsonObject t, string col) => (now - At(t, col)).TotalDays;
        var done = s.Table("sqm_field_option").Where(o => J.Str(o["field"]) == "bcf_status" && J.Str(o["category"]) is "solved" or "closed")
            .Select(o => (J.Str(o["org_id"]), J.Str(o["value"]))).ToHashSet();
        var topics = sessions.SelectMany(b => s.Where("sqm_bcf_topic", "bcf_id", J.Str(b["id"])))
            .Where(t => t["archived_at"] is null && (from is null || At(t, "created_at") >= from)).ToList();
        bool IsOpen(JsonObject t) => !done.Contains((J.Str(t["org_id"]), J.Str(t["status_key"])));
        var open = topics.Where(IsOpen).ToList();
        var weekAgo = now.AddDays(-7);
        var openThen = topics.Where(t => At(t, "created_at") <= weekAgo && (IsOpen(t) || At(t, "updated_at") > weekAgo)).ToList();
        static double Median(List<double> ages) => ages.Count == 0 ? 0
            : ages.Count % 2 == 1 ? ages[ages.Count / 2] : (ages[ages.Count / 2 - 1] + ages[ages.Count / 2]) / 2;
        double median = Median(open.Select(t => Age(t, "created_at")).OrderBy(a => a).ToList());
        double medianThen = Median(openThen.Select(t => (weekAgo - At(t, "created_at")).TotalDays).OrderBy(a => a).ToList());
        JsonArray Buckets(IEnumerable<JsonObject> rows) => new(new[] { ("0_3", 0d, 4d), ("4_7", 4, 8), ("8_14", 8, 15), ("15_30", 15, 31), ("30_plus", 31, double.MaxValue) }
            .Select(b => (JsonNode)new JsonObject { ["label"] = b.Item1, ["count"] = rows.Count(t => Age(t, "created_at") >= b.Item2 && Age(t, "created_at") < b.Item3) }).ToArray());
        JsonArray Mix(IEnumerable<JsonObject> rows, string col) => new(rows.GroupBy(t => J.Str(t[col]) ?? "")
            .Select(g => (JsonNode)new JsonObject { ["key"] = g.Key, ["count"] = g.Count() }).ToArray());
        return new JsonObject
        {
            ["openTopics"] = open.Count, ["totalTopics"] = topics.Count,
            ["openDeltaWeek"] = open.Count - openThen.Count, ["medianAgeDays"] = Math.Round(median, 1), ["medianAgeDeltaDays"] = Math.Round(median - medianThen, 1),
            ["staleOver7"] = open.Count(t => Age(t, "updated_at") > 7), ["staleOver30"] = open.Count(t => Age(t, "updated_at") > 30),
            ["ageBuckets"] = Buckets(topics), ["openAgeBuckets"] = Buckets(open),
            ["statusMix"] = Mix(topics, "status_key"), ["priorityMix"] = Mix(topics, "priority_key"), ["openPriorityMix"] = Mix(open, "priority_key"),
            ["sessionProgress"] = new JsonArray(sessions.Select(b => (JsonNode)new JsonObject
            {
                ["bcfId"] = J.Clone(b["id"]), ["name"] = J.Clone(b["name"]),
                ["total"] = topics.Count(t => J.Str(t["bcf_id"]) == J.Str(b["id"])), ["open"] = open.Count(t => J.Str(t["bcf_id"]) == J.Str(b["id"])),
            }).ToArray()),
        };
    }

    private static JsonNode Submit(CloudState s, Account me, JsonObject? p)
    {
        if (p is null || J.Str(p["projectId"]) is not { } project) return Fail("bad_target");
        if (J.Str(p["clientId"]) is not { } clientId) return Fail("invalid_input", "clientId");
        var sys = p["system"] as JsonObject ?? new JsonObject();
        var row = s.Where("sqm_checkin", "client_id", clientId).FirstOrDefault(r => J.Str(r["author_id"]) == me.Id);
        bool idempotent = row != null;
        if (row is null)
        {
            if (J.Str(sys["work_date"]) is null) return Fail("invalid_input", "work_date");
            row = s.Insert("sqm_checkin", new JsonObject
            {
                ["org_id"] = J.Clone(s.Find("sqm_project", project)?["org_id"]), ["project_id"] = project, ["author_id"] = me.Id,
                ["schema_id"] = J.Clone(p["schemaId"]), ["schema_version"] = J.Clone(p["schemaVersion"]), ["values"] = J.Clone(p["values"]) ?? new JsonObject(),
                ["images"] = new JsonObject(), ["work_date"] = J.Clone(sys["work_date"]), ["hours"] = J.Clone(sys["hours"]),
                ["work_kind"] = J.Clone(sys["work_kind"]), ["progress"] = J.Clone(sys["progress"]), ["status"] = J.Clone(sys["status"]),
                ["client_id"] = clientId, ["source"] = J.Clone(p["source"]), ["created_at"] = s.Now(),
            });
        }
        var checkin = new JsonObject();
        foreach (var (k, v) in row)
            if (k is not ("client_id" or "source")) checkin[string.Concat(k.Split('_').Select((w, i) => i == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]))] = J.Clone(v);
        return new JsonObject { ["ok"] = true, ["checkin"] = checkin, ["idempotent"] = idempotent };
    }
}
