// Edge functions of 004 Synthesis (sc-*) in the cloud stand-in (see CloudStandInServer.cs): projects,
// lots, members, reservations with their optimistic version, requests, site checks, model files,
// and the project event history every write appends to. Rows are snake_case as SynthesisApiClient reads them.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CloudStandIn;

public static class SynthesisFunctions
{
    public static void Register(Dictionary<string, Func<Call, IResult>> h)
    {
        h["sc-projects"] = Projects;
        h["sc-members"] = c => Member(c, out var p, out _) is { } err ? err
            : J.Json(new JsonObject { ["members"] = J.Arr(c.S.Where("sc_members", "project_id", J.Str(p!["id"])).Select(J.Public)) });
        h["sc-reservations"] = Reservations;
        h["sc-requests"] = Requests;
        h["sc-sitechecks"] = SiteChecks;
        h["sc-files"] = Files;
    }

    /// <summary>Finds the project and the caller's membership; an error reply when either is missing.</summary>
    private static IResult? Member(Call c, out JsonObject? project, out JsonObject? member)
    {
        project = c.S.Find("sc_projects", c.Str("projectId"));
        string? pid = J.Str(project?["id"]);
        member = c.S.Where("sc_members", "project_id", pid).FirstOrDefault(m => J.Str(m["user_id"]) == c.Me.Id && J.Str(m["status"]) != "removed");
        if (project is null) return J.Error(404, "project_not_found");
        return member is null ? J.Error(403, "not_a_member") : null;
    }

    private static JsonObject Event(Call c, string? projectId, string type, string? reservationId, JsonObject? payload, string? role)
        => c.S.Insert("sc_events", new JsonObject
        {
            ["id"] = c.S.Table("sc_events").Count + 1, ["project_id"] = projectId, ["reservation_id"] = reservationId,
            ["actor_id"] = c.Me.Id, ["actor_role"] = role, ["type"] = type, ["payload"] = payload ?? new JsonObject(),
            ["severity"] = "info", ["created_at"] = c.S.Now(),
        });

    private static JsonObject ActorMap(Call c, IEnumerable<string?> ids) => c.Actors(ids);

    // ------------------------------------------------------------------ projects

    private static IResult Projects(Call c)
    {
        switch (c.Action)
        {
            case "create":
                string? name = c.Str("name"), code = c.Str("code");
                if (name is null) return J.Error(400, "invalid_name", new JsonObject { ["field"] = "name" });
                if (code is null) return J.Error(400, "invalid_code", new JsonObject { ["field"] = "code" });
                var project = c.S.Insert("sc_projects", new JsonObject
                {
                    ["org_id"] = null, ["name"] = name, ["code"] = code, ["status"] = "active", ["created_at"] = c.S.Now(),
                    ["settings"] = new JsonObject { ["revitVersion"] = null, ["address"] = null, ["modelAlertThreshold"] = null },
                });
                string pid = J.Str(project["id"])!;
                c.S.Insert("sc_members", new JsonObject
                {
                    ["project_id"] = pid, ["user_id"] = c.Me.Id, ["email"] = c.Me.Email, ["role"] = "syn", ["lot_code"] = "SYN",
                    ["status"] = "active", ["created_at"] = c.S.Now(), ["displayName"] = c.Me.DisplayName, ["avatarUrl"] = null,
                });
                Event(c, pid, "project_created", null, new JsonObject { ["name"] = name, ["code"] = code }, "syn");
                return J.Json(new JsonObject { ["project"] = J.Public(project) });
            case "list":
                var mine = c.S.Where("sc_members", "user_id", c.Me.Id).Where(m => J.Str(m["status"]) != "removed").ToList();
                var ids = mine.Select(m => J.Str(m["project_id"])).ToHashSet();
                var activity = new JsonObject();
                foreach (var id in ids.OfType<string>())
                    activity[id] = J.Clone(c.S.Where("sc_events", "project_id", id).Select(e => e["created_at"]).LastOrDefault());
                return J.Json(new JsonObject
                {
                    ["projects"] = J.Arr(c.S.Table("sc_projects").Where(p => ids.Contains(J.Str(p["id"]))).Select(J.Public)),
                    ["memberships"] = J.Arr(mine.Select(m => new JsonObject { ["project_id"] = J.Clone(m["project_id"]), ["role"] = J.Clone(m["role"]), ["lot_code"] = J.Clone(m["lot_code"]) })),
                    ["coverUrls"] = new JsonObject(), ["lastActivityAt"] = activity,
                });
        }
        if (Member(c, out var p, out var me) is { } err) return err;
        string projectId = J.Str(p!["id"])!;
        switch (c.Action)
        {
            case "get":
                return J.Json(new JsonObject
                {
                    ["project"] = J.Public(p),
                    ["lots"] = J.Arr(c.S.Where("sc_lots", "project_id", projectId).Select(J.Public)),
                    ["myMembership"] = new JsonObject { ["role"] = J.Clone(me!["role"]), ["lotCode"] = J.Clone(me["lot_code"]) },
                });
            case "addLot":
                if (J.Str(me!["role"]) != "syn") return J.Error(403, "forbidden_role");
                string? lotCode = c.Str("code")?.ToUpperInvariant();
                if (lotCode is null || c.S.Where("sc_lots", "project_id", projectId).Any(l => J.Str(l["code"]) == lotCode))
                    return J.Error(409, "lot_exists_or_failed");
                var lot = c.S.Insert("sc_lots", new JsonObject { ["project_id"] = projectId, ["code"] = lotCode, ["name"] = c.Str("name") ?? lotCode, ["color"] = c.Str("color") });
                Event(c, projectId, "lot_added", null, new JsonObject { ["code"] = lotCode, ["name"] = J.Clone(lot["name"]) }, "syn");
                return J.Json(new JsonObject { ["lot"] = J.Public(lot) });
            case "events":
                var events = c.S.Where("sc_events", "project_id", projectId).Reverse().AsEnumerable();
                var types = (c.B["types"] as JsonArray)?.Select(J.Str).ToHashSet();
                if (types is { Count: > 0 }) events = events.Where(e => types.Contains(J.Str(e["type"])));
                if (c.Str("actorId") is { } actor) events = events.Where(e => J.Str(e["actor_id"]) == actor);
                if (c.Str("reservationId") is { } rid) events = events.Where(e => J.Str(e["reservation_id"]) == rid);
                if (c.Str("since") is { } since) events = events.Where(e => string.CompareOrdinal(J.Str(e["created_at"]), since) >= 0);
                if (c.Str("until") is { } until) events = events.Where(e => string.CompareOrdinal(J.Str(e["created_at"]), until) < 0);
                if (c.Str("cursor") is { } cursor) events = events.Where(e => J.Num(e["id"]) < double.Parse(cursor, System.Globalization.CultureInfo.InvariantCulture));
                int size = Math.Clamp(c.Int("pageSize", 100), 1, 200);
                var page = events.Take(size + 1).ToList();
                bool more = page.Count > size;
                page = page.Take(size).ToList();
                return J.Json(new JsonObject
                {
                    ["events"] = J.Arr(page.Select(J.Public)),
                    ["actors"] = ActorMap(c, page.Select(e => J.Str(e["actor_id"]))),
                    ["nextCursor"] = more ? J.Str(page[^1]["id"]) : null, ["hasMore"] = more,
                });
            default:
                return J.Error(400, "bad_action");
        }
    }

    // ------------------------------------------------------------------ reservations

    private static readonly Regex Camel = new("([a-z0-9])([A-Z])");

    private static string Snake(string name) => Camel.Replace(name, "$1_$2").ToLowerInvariant();

    private static IResult Reservations(Call c)
    {
        if (Member(c, out var p, out var me) is { } err) return err;
        string projectId = J.Str(p!["id"])!, role = J.Str(me!["role"])!;
        var all = c.S.Where("sc_reservations", "project_id", projectId);
        var res = c.S.Find("sc_reservations", c.Str("reservationId"));
        if (res != null && J.Str(res["project_id"]) != projectId) res = null;
        switch (c.Action)
        {
            case "list":
                var (page, next) = J.Page(all.OrderBy(r => J.Str(r["created_at"])).ToList(), c.Str("cursor"), Math.Clamp(c.Int("pageSize", 200), 1, 200));
                return J.Json(new JsonObject { ["reservations"] = J.Arr(page.Select(J.Public)), ["nextCursor"] = next });
            case "get":
                if (res is null) return J.Error(404, "reservation_not_found");
                var events = c.S.Where("sc_events", "reservation_id", J.Str(res["id"])).ToList();
                return J.Json(new JsonObject
                {
                    ["reservation"] = J.Public(res), ["events"] = J.Arr(events.Select(J.Public)),
                    ["actors"] = ActorMap(c, events.Select(e => J.Str(e["actor_id"]))),
                });
            case "create":
                if (c.B["reservation"] is not JsonObject input || !Guid.TryParse(J.Str(input["id"]), out _)) return J.Error(400, "bad_reservation");
                if (c.S.Find("sc_reservations", J.Str(input["id"])) is { } existing)
                    return J.Error(409, "already_exists", new JsonObject { ["reservation"] = J.Public(existing) });
                if (role == "str") return J.Error(403, "forbidden_role");
                if (role == "be" && J.Str(input["lotCode"]) != J.Str(me["lot_code"])) return J.Error(403, "forbidden_lot");
                var row = new JsonObject();
                foreach (var (k, v) in input) row[Snake(k)] = J.Clone(v);
                string now = c.S.Now();
                row["project_id"] = projectId; row["be_status"] = "new"; row["syn_status"] = "pending"; row["str_status"] = "pending";
                row["is_locked"] = false; row["sentinel_severity"] = null; row["snapshot_key"] = null; row["version"] = 1;
                row["created_by"] = c.Me.Id; row["created_at"] = now; row["updated_by"] = c.Me.Id; row["updated_at"] = now;
                c.S.Table("sc_reservations").Add(row);
                Event(c, projectId, "reservation_created", J.Str(row["id"]), new JsonObject { ["number"] = J.Clone(row["number"]) }, role);
                return J.Json(new JsonObject { ["reservation"] = J.Public(row) });
            case "act":
                if (res is null) return J.Error(404, "reservation_not_found");
                if ((long)(J.Num(c.B["expectedVersion"]) ?? -1) != (long)(J.Num(res["version"]) ?? 0))
                    return J.Error(409, "version_conflict", new JsonObject { ["current"] = J.Public(res) });
                return c.B["resAction"] is JsonObject act ? Act(c, projectId, role, me, res, act) : J.Error(400, "bad_action");
            case "acknowledgeNew":
                var acks = c.S.Table("sc_acks");
                string? last = acks.Where(a => J.Str(a["project_id"]) == projectId && J.Str(a["user_id"]) == c.Me.Id).Select(a => J.Str(a["at"])).LastOrDefault();
                int count = c.S.Where("sc_events", "project_id", projectId).Count(e => J.Str(e["type"]) is "reservation_created" or "request_created"
                    && J.Str(e["actor_id"]) != c.Me.Id && (last is null || string.CompareOrdinal(J.Str(e["created_at"]), last) > 0));
                acks.Add(new JsonObject { ["project_id"] = projectId, ["user_id"] = c.Me.Id, ["at"] = c.S.Now() });
                if (count > 0) Event(c, projectId, "new_acknowledged", null, new JsonObject { ["count"] = count }, role);
                return J.Json(new JsonObject { ["count"] = count });
            case "logSync":
                var payload = new JsonObject { ["counters"] = J.Clone(c.B["counters"]) ?? new JsonObject() };
                foreach (string k in new[] { "authorDocId", "authorDocTitle", "revitVersion" }) if (c.Str(k) is { } v) payload[Snake(k)] = v;
                Event(c, projectId, "model_synced", null, payload, role);
                return J.Json(new JsonObject { ["ok"] = true });
            case "logDocumentOwner":
                Event(c, projectId, "document_owner_set", null, new JsonObject
                    { ["source"] = c.Str("source"), ["author_doc_title"] = c.Str("authorDocTitle"), ["previousOwner"] = c.Str("previousOwner") }, role);
                return J.Json(new JsonObject { ["ok"] = true });
            case "presignRefusalUpload":
                if (res is null) return J.Error(404, "reservation_not_found");
                if (c.Int("sizeBytes", 0) > 20 * 1024 * 1024) return J.Error(413, "attachment_too_large");
                string key = $"sc/{projectId}/{J.Str(res["id"])}/{Guid.NewGuid():N}-{Path.GetFileName(c.Str("fileName") ?? "file")}";
                return J.Json(new JsonObject { ["uploadUrl"] = c.Url(key, true), ["key"] = key });
            case "presignAttachmentDownload":
                string? wanted = c.Str("key");
                if (wanted is null || !wanted.StartsWith($"sc/{projectId}/")) return J.Error(403, "forbidden_key");
                return c.S.Blobs.ContainsKey(wanted) ? J.Json(new JsonObject { ["url"] = c.Url(wanted, false) }) : J.Error(404, "attachment_missing");
            default:
                return J.Error(400, "bad_action");
        }
    }

    private static IResult Act(Call c, string projectId, string role, JsonObject me, JsonObject res, JsonObject act)
    {
        string kind = J.Str(act["kind"]) ?? "";
        string? Text(string k) => J.Str(act[k]) is { Length: > 0 } v ? v : null;
        bool owner = role == "syn" || (role == "be" && J.Str(me["lot_code"]) == J.Str(res["lot_code"]));
        var payload = new JsonObject();
        string eventType;
        string now = c.S.Now();
        if (kind is "updateIdentity" or "updateGeometry" or "markDeleted" or "updateReference")
        {
            if (!owner) return J.Error(403, role == "be" ? "forbidden_lot" : "forbidden_role");
            if (J.Bool(res["is_locked"]) && kind != "updateReference") return J.Error(409, "reservation_locked");
            if (Text("authorDocId") is { } doc && J.Str(res["author_doc_id"]) is { } had && had != doc && kind != "updateReference")
                return J.Error(409, "wrong_author_document");
        }
        switch (kind)
        {
            case "decideSyn" or "decideStr":
                string side = kind == "decideSyn" ? "syn" : "str";
                if (role != side) return J.Error(403, "forbidden_role");
                string? to = Text("to");
                if (to is not ("pending" or "approved" or "revision" or "rejected")) return J.Error(400, "invalid_value");
                if (to is "rejected" or "revision" && Text("comment") is null) return J.Error(400, "comment_required");
                res[side + "_status"] = to; res[side + "_decided_by"] = c.Me.Id; res[side + "_decided_at"] = now;
                res["is_locked"] = J.Str(res["syn_status"]) == "approved";
                payload["to"] = to; payload["comment"] = Text("comment"); payload["attachments"] = J.Clone(act["attachments"]); payload["divergence"] = J.Clone(act["divergence"]);
                eventType = side + "_decision";
                break;
            case "updateIdentity":
                var fields = new JsonArray();
                foreach (string k in new[] { "number", "level", "hostType", "hostName" })
                    if (act.ContainsKey(k)) { res[Snake(k)] = J.Clone(act[k]); fields.Add(Snake(k)); }
                if (J.Str(res["be_status"]) == "active") res["be_status"] = "modified";
                payload["fields"] = fields; payload["comment"] = Text("comment");
                eventType = "identity_changed";
                break;
            case "updateReference":
                var geometry = res["geometry"] as JsonObject ?? new JsonObject();
                res["geometry"] = geometry;
                if (act.ContainsKey("gridRef")) geometry["grid_ref"] = J.Clone(act["gridRef"]);
                if (act.ContainsKey("bottomAboveLevelMm")) geometry["bottom_above_level_mm"] = J.Clone(act["bottomAboveLevelMm"]);
                if (act.ContainsKey("hostName")) res["host_name"] = J.Clone(act["hostName"]);
                if (act.ContainsKey("authorDocTitle")) { res["author_doc_title"] = J.Clone(act["authorDocTitle"]); res["author_doc_id"] = J.Clone(act["authorDocId"]); }
                eventType = "reference_refreshed";
                break;
            case "updateGeometry":
                if (act["geometry"] is not JsonObject g) return J.Error(400, "bad_action");
                res["geometry"] = g.DeepClone();
                if (J.Str(res["be_status"]) != "new") res["be_status"] = "modified";
                res["syn_status"] = "pending"; res["str_status"] = "pending"; res["is_locked"] = false;
                payload["comment"] = Text("comment");
                eventType = "geometry_changed";
                break;
            case "markDeleted":
                res["be_status"] = "deleted";
                payload["reason"] = Text("reason");
                eventType = "delete_requested";
                break;
            case "acceptModificationRequest":
                if (role != "syn") return J.Error(403, "forbidden_role");
                var request = c.S.Find("sc_requests", Text("requestId"));
                if (request is null) return J.Error(404, "request_not_found");
                if (J.Str(request["status"]) != "pending") return J.Error(409, "request_already_decided");
                request["status"] = "accepted";
                res["syn_status"] = "pending"; res["is_locked"] = false;
                payload["requestId"] = J.Clone(request["id"]);
                eventType = "modification_accepted";
                break;
            case "comment":
                if (Text("text") is not { } text) return J.Error(400, "comment_required");
                Event(c, projectId, "comment", J.Str(res["id"]), new JsonObject { ["text"] = text }, role);
                return J.Json(new JsonObject { ["reservation"] = J.Public(res) });
            default:
                return J.Error(400, "bad_action");
        }
        res["version"] = (long)(J.Num(res["version"]) ?? 0) + 1;
        res["updated_by"] = c.Me.Id;
        res["updated_at"] = now;
        Event(c, projectId, eventType, J.Str(res["id"]), payload, role);
        return J.Json(new JsonObject { ["reservation"] = J.Public(res) });
    }

    // ------------------------------------------------------------------ requests, site checks, files

    private static IResult Requests(Call c)
    {
        if (Member(c, out var p, out var me) is { } err) return err;
        string projectId = J.Str(p!["id"])!, role = J.Str(me!["role"])!;
        var request = c.S.Find("sc_requests", c.Str("requestId"));
        if (request != null && J.Str(request["project_id"]) != projectId) request = null;
        if (c.Action is "acceptModification" or "refuse" or "materialize")
        {
            if (request is null) return J.Error(404, "request_not_found");
            if (role != "syn") return J.Error(403, "forbidden_role");
            if (J.Str(request["status"]) != "pending") return J.Error(409, "request_already_decided");
        }
        switch (c.Action)
        {
            case "list":
                var rows = c.S.Where("sc_requests", "project_id", projectId).Where(r => c.Str("status") is not { } st || J.Str(r["status"]) == st);
                return J.Json(new JsonObject { ["requests"] = J.Arr(rows.Select(J.Public)) });
            case "create":
                if (c.Str("type") is not { } type) return J.Error(400, "invalid_type");
                var row = c.S.Insert("sc_requests", new JsonObject
                {
                    ["project_id"] = projectId, ["type"] = type, ["reservation_id"] = c.Str("reservationId"), ["author_id"] = c.Me.Id,
                    ["lot_code"] = c.Str("lotCode") ?? J.Str(me["lot_code"]), ["level"] = c.Str("level"), ["desired_dims"] = c.Str("desiredDims"),
                    ["location_text"] = c.Str("locationText"), ["reason"] = c.Str("reason"), ["status"] = "pending", ["created_at"] = c.S.Now(),
                });
                Event(c, projectId, "request_created", c.Str("reservationId"), new JsonObject { ["type"] = type, ["reason"] = c.Str("reason") }, role);
                return J.Json(new JsonObject { ["request"] = J.Public(row) });
            case "acceptModification":
                var res = c.S.Find("sc_reservations", J.Str(request!["reservation_id"]));
                if (res is null) return J.Error(404, "reservation_not_found");
                return Act(c, projectId, role, me, res, new JsonObject { ["kind"] = "acceptModificationRequest", ["requestId"] = J.Clone(request["id"]) });
            case "refuse":
                request!["status"] = "refused";
                request["refusal_reason"] = c.Str("reason");
                Event(c, projectId, "request_refused", J.Str(request["reservation_id"]), new JsonObject { ["reason"] = c.Str("reason") }, role);
                return J.Json(new JsonObject { ["request"] = J.Public(request) });
            case "materialize":
                if (c.S.Find("sc_reservations", c.Str("reservationId")) is null) return J.Error(404, "reservation_not_found");
                request!["status"] = "materialized";
                request["reservation_id"] = c.Str("reservationId");
                Event(c, projectId, "request_materialized", c.Str("reservationId"), new JsonObject(), role);
                return J.Json(new JsonObject { ["request"] = J.Public(request) });
            default:
                return J.Error(400, "bad_action");
        }
    }

    private static IResult SiteChecks(Call c)
    {
        if (Member(c, out var p, out _) is { } err) return err;
        string projectId = J.Str(p!["id"])!;
        if (c.Action == "photoUrls")
        {
            var urls = new JsonObject();
            var refused = new JsonArray();
            foreach (string? key in (c.B["keys"] as JsonArray ?? []).Take(60).Select(J.Str))
                if (key != null && key.StartsWith($"sc/{projectId}/") && c.S.Blobs.ContainsKey(key)) urls[key] = c.Url(key, false);
                else refused.Add(key);
            return J.Json(new JsonObject { ["urls"] = urls, ["refused"] = refused });
        }
        var checks = c.S.Where("sc_sitechecks", "project_id", projectId).ToList();
        return J.Json(new JsonObject
        {
            ["checks"] = J.Arr(checks.Select(J.Public)), ["actors"] = ActorMap(c, checks.Select(s => J.Str(s["checked_by"]))), ["truncated"] = false,
        });
    }

    private static IResult Files(Call c)
    {
        if (Member(c, out var p, out var me) is { } err) return err;
        string projectId = J.Str(p!["id"])!;
        if (c.Action == "presignVersionDownload")
        {
            var version = c.S.Find("sc_model_versions", c.Str("versionId"));
            if (version is null || J.Str(version["project_id"]) != projectId || !c.S.Blobs.TryGetValue(J.Str(version["_key"]) ?? "", out var blob))
                return J.Error(404, "version_not_found");
            return J.Json(new JsonObject
                { ["downloadUrl"] = c.Url(J.Str(version["_key"])!, false), ["sizeBytes"] = blob.Bytes.Length, ["versionNo"] = J.Clone(version["versionNo"]), ["name"] = J.Clone(version["name"]) });
        }
        var models = c.S.Where("sc_models", "project_id", projectId).ToList();
        var versions = models.SelectMany(m => c.S.Where("sc_model_versions", "modelId", J.Str(m["id"]))).ToList();
        return J.Json(new JsonObject
        {
            ["models"] = J.Arr(models.Select(m =>
            {
                var o = J.Public(m);
                o["versions"] = J.Arr(versions.Where(v => J.Str(v["modelId"]) == J.Str(m["id"])).Select(J.Public));
                return o;
            })),
            ["changes"] = new JsonArray(), ["actors"] = ActorMap(c, versions.Select(v => J.Str(v["uploadedBy"]))), ["defaultLot"] = J.Clone(me!["lot_code"]),
            ["usedBytes"] = c.S.Blobs.Where(b => b.Key.StartsWith($"sc/{projectId}/")).Sum(b => (long)b.Value.Bytes.Length), ["quotaBytes"] = 10L << 30,
        });
    }
}
