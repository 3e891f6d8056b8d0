// Edge functions of 003 Library (SmartBrowse) in the cloud stand-in (see CloudStandInServer.cs):
// publishing, browsing, detail, social, download, contributions, creators, notifications, account, config.
// The organisation library's own calls and figures are in OrgLibraryFunctions.cs.
// Family rows are kept in the shape the client parses (CloudJson.ParseFamilyRow); "_" fields are internal.
using System.Globalization;
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class LibraryFunctions
{
    public static void Register(Dictionary<string, Func<Call, IResult>> h)
    {
        h["publish-family"] = Publish;
        h["browse-families"] = Browse;
        h["family-detail"] = Detail;
        h["family-social"] = Social;
        h["download-family"] = Download;
        h["rate-family"] = Rate;
        h["follow-manufacturer"] = FollowManufacturer;
        h["report-family"] = c => { c.S.Insert("family_reports", J.Public(c.B))["userId"] = c.Me.Id; return Ok(); };
        h["manufacturer-notifications"] = Notifications;
        h["community-contributions"] = Contributions;
        h["creator-profiles"] = Creators;
        h["account-overview"] = AccountOverview;
        h["app-config"] = c => c.S.Where("app_config", "key", c.Str("key")).FirstOrDefault() is { } row
            ? J.Json(J.Public(row))
            : J.Error(404, "not_found");
    }

    private static IResult Ok(JsonObject? o = null) { o ??= new JsonObject(); o["ok"] = true; return J.Json(o); }

    private static IEnumerable<JsonObject> Families(Call c) => c.S.Table("families").Where(f => f["deletedAt"] is null);

    private static bool Visible(Call c, JsonObject f)
        => J.Str(f["ownerId"]) == c.Me.Id || (J.Str(f["scope"]) == "organization"
            ? J.Str(f["status"]) != "draft" && OrgLibraryFunctions.IsMemberOf(c, J.Str(f["orgId"]))
            : J.Str(f["status"]) == "published");

    // ------------------------------------------------------------------ family rows

    private static JsonObject Row(Call c, JsonObject f)
    {
        string id = J.Str(f["id"])!;
        var o = J.Public(f);
        var ratings = c.S.Where("family_ratings", "familyId", id).Select(r => J.Num(r["stars"]) ?? 0).ToList();
        o["ratingAverage"] = ratings.Count == 0 ? 0 : Math.Round(ratings.Average(), 2);
        o["ratingCount"] = ratings.Count;
        o["likesCount"] = c.S.Where("family_likes", "familyId", id).Count();
        o["commentsCount"] = c.S.Where("family_comments", "familyId", id).Count(r => !J.Bool(r["deleted"]));
        o["downloads"] = c.S.Where("family_downloads", "familyId", id).Count();
        o["iLiked"] = c.S.Where("family_likes", "familyId", id).Any(r => J.Str(r["userId"]) == c.Me.Id);
        o["iSaved"] = c.S.Where("family_saves", "familyId", id).Any(r => J.Str(r["userId"]) == c.Me.Id);
        o["isMine"] = J.Str(f["ownerId"]) == c.Me.Id;
        o["thumbnailUrl"] = c.GetUrl(J.Str(f["_thumbKey"]));
        o["hasDatasheet"] = f["_pdfKey"] != null;
        o["gallery"] = new JsonArray(Files(c, id, "image").Select(g => (JsonNode)new JsonObject
            { ["id"] = J.Clone(g["id"]), ["label"] = J.Clone(g["label"]), ["url"] = c.GetUrl(J.Str(g["_key"])) }).ToArray());
        return o;
    }

    private static IEnumerable<JsonObject> Files(Call c, string familyId, string kind)
        => c.S.Where("family_files", "familyId", familyId).Where(r => J.Str(r["kind"]) == kind);

    private static JsonObject NewFamily(Call c, string status)
    {
        string now = c.S.Now();
        var f = new JsonObject
        {
            ["id"] = CloudState.NewId(), ["name"] = c.Str("name"), ["category"] = c.Str("category"),
            ["scope"] = c.Str("scope") ?? "community", ["discipline"] = c.Str("discipline"), ["lod"] = c.Str("lod"),
            ["revitVersion"] = c.Str("revitVersion"), ["minRevitVersion"] = c.Str("revitVersion"),
            ["description"] = c.Str("description"), ["about"] = c.Str("description"), ["sourceUrl"] = c.Str("sourceUrl"),
            ["manufacturerId"] = c.Str("manufacturerId"), ["folderId"] = c.Str("folderId"),
            ["orgId"] = c.Str("scope") == "organization" ? J.Clone(OrgLibraryFunctions.Membership(c)?["orgId"]) : null,
            ["tags"] = J.Clone(c.B["tags"]) ?? new JsonArray(), ["status"] = status, ["license"] = "standard",
            ["ownerId"] = c.Me.Id, ["ownerName"] = c.Me.DisplayName, ["ownerHandle"] = c.Me.Handle,
            ["createdAt"] = now, ["updatedAt"] = now, ["latestVersionNumber"] = 0, ["downloads7d"] = 0,
        };
        return c.S.Insert("families", f);
    }

    private static JsonObject AddVersion(Call c, JsonObject f, string rfaKey, long size, string? changelog)
    {
        int n = (int)(J.Num(f["latestVersionNumber"]) ?? 0) + 1;
        f["latestVersionNumber"] = n;
        f["_rfaKey"] = rfaKey;
        f["updatedAt"] = c.S.Now();
        return c.S.Insert("family_versions", new JsonObject
        {
            ["familyId"] = J.Clone(f["id"]), ["versionNumber"] = n, ["version"] = n.ToString(), ["revitVersion"] = J.Clone(f["revitVersion"]),
            ["changelog"] = changelog, ["sizeBytes"] = size, ["createdAt"] = c.S.Now(), ["_key"] = rfaKey,
        });
    }

    // ------------------------------------------------------------------ publish

    private static IResult Publish(Call c)
    {
        if (c.Str("name") is null) return J.Error(400, "name_required");
        if (c.Str("scope") == "organization")
        {
            var member = OrgLibraryFunctions.Membership(c);
            if (!OrgLibraryFunctions.MayOrganise(member)) return J.Error(403, member is null ? "not_a_member" : "forbidden_role");
            if (c.Str("folderId") is { } folderId && c.S.Find("org_folders", folderId) is var folder
                && (folder is null || folder["deletedAt"] != null || J.Str(folder["orgId"]) != J.Str(member!["orgId"])))
                return J.Error(404, "folder_not_found");
        }
        if (c.Str("flow") == "staged")
        {
            var staged = NewFamily(c, "draft");
            var sub = NewSubmission(c, staged, "new");
            return J.Json(new JsonObject { ["familyId"] = J.Clone(staged["id"]), ["submissionId"] = J.Clone(sub["id"]) });
        }
        if (c.B["rfa"] is not JsonObject rfa || J.Str(rfa["fileName"]) is not { } rfaName) return J.Error(400, "rfa_required");
        var f = NewFamily(c, "published");
        string root = $"families/{J.Str(f["id"])}/";
        AddVersion(c, f, root + "v1/" + rfaName, (long)(J.Num(rfa["sizeBytes"]) ?? 0), null);
        var uploads = new JsonObject { ["rfa"] = new JsonObject { ["url"] = c.Url(root + "v1/" + rfaName, true) } };
        if (c.B["thumb"] is JsonObject) { f["_thumbKey"] = root + "thumb.png"; uploads["thumb"] = new JsonObject { ["url"] = c.Url(root + "thumb.png", true) }; }
        if (c.B["pdf"] is JsonObject) { f["_pdfKey"] = root + "datasheet.pdf"; uploads["pdf"] = new JsonObject { ["url"] = c.Url(root + "datasheet.pdf", true) }; }
        OrgLibraryFunctions.Bump(c, J.Str(f["orgId"]));
        return J.Json(new JsonObject { ["familyId"] = J.Clone(f["id"]), ["uploads"] = uploads });
    }

    // ------------------------------------------------------------------ browse and detail

    private static IResult Browse(Call c)
    {
        if (c.Action == "brands")
            return J.Json(new JsonObject { ["brands"] = new JsonArray(c.S.Table("manufacturers").Select(m => (JsonNode)Brand(c, m)).ToArray()) });
        string scope = c.Str("scope") ?? "community";
        bool trash = c.Str("view") == "trash";
        var member = OrgLibraryFunctions.Membership(c);
        if (scope == "private" && member is null) return J.Error(403, "not_a_member");
        var rows = scope switch
        {
            "private" => OrgLibraryFunctions.OrgFamilies(c, J.Str(member!["orgId"])).Where(f => (f["deletedAt"] is null) != trash),
            "manufacturer" => Families(c).Where(f => f["manufacturerId"] != null && Visible(c, f) && J.Str(f["status"]) == "published"),
            _ => Families(c).Where(f => J.Str(f["scope"]) == "community" && J.Str(f["status"]) == "published"),
        };
        var (page, next) = J.Page(rows.OrderByDescending(f => J.Str(f["createdAt"])).ToList(), c.Str("cursor"), 200);
        var o = new JsonObject { ["families"] = new JsonArray(page.Select(f => (JsonNode)Row(c, f)).ToArray()), ["nextCursor"] = next };
        if (scope == "private") OrgLibraryFunctions.AddLibrary(c, o, member!, trash);
        if (scope == "manufacturer") o["collections"] = new JsonArray();
        return J.Json(o);
    }

    private static IResult Detail(Call c)
    {
        var f = c.S.Find("families", c.Str("familyId"));
        if (f is null || !Visible(c, f)) return J.Error(404, "family_not_found");
        string id = J.Str(f["id"])!;
        var (comments, actors) = CommentPage(c, id, c.Str("cursor"));
        if (c.Action == "comments") return J.Json(new JsonObject { ["comments"] = comments, ["actors"] = actors });
        var versions = c.S.Where("family_versions", "familyId", id).OrderByDescending(v => J.Num(v["versionNumber"])).ToList();
        var stars = c.S.Where("family_ratings", "familyId", id).ToList();
        var histogram = new JsonObject();
        for (int i = 1; i <= 5; i++) histogram[i.ToString()] = stars.Count(r => J.Num(r["stars"]) == i);
        return J.Json(new JsonObject
        {
            ["family"] = Row(c, f),
            ["gallery"] = new JsonArray(Files(c, id, "image").Select(g => (JsonNode)new JsonObject
                { ["id"] = J.Clone(g["id"]), ["label"] = J.Clone(g["label"]), ["url"] = c.GetUrl(J.Str(g["_key"])), ["fallback"] = null }).ToArray()),
            ["documents"] = new JsonArray(Files(c, id, "document").Select(d => (JsonNode)new JsonObject
            {
                ["id"] = J.Clone(d["id"]), ["kind"] = J.Clone(d["docKind"]) ?? "document", ["title"] = J.Clone(d["title"]),
                ["fileName"] = J.Clone(d["fileName"]), ["sizeBytes"] = J.Clone(d["declaredBytes"]), ["url"] = c.GetUrl(J.Str(d["_key"])), ["fallback"] = null,
            }).ToArray()),
            ["versions"] = new JsonArray(versions.Select((v, i) => { var o = J.Public(v); o["current"] = i == 0; return (JsonNode)o; }).ToArray()),
            ["ratingHistogram"] = histogram,
            ["myStars"] = J.Clone(stars.FirstOrDefault(r => J.Str(r["userId"]) == c.Me.Id)?["stars"]),
            ["actors"] = actors,
            ["comments"] = comments,
            ["similar"] = new JsonArray(),
        });
    }

    private static (JsonObject Page, JsonObject Actors) CommentPage(Call c, string familyId, string? cursor)
    {
        var all = c.S.Where("family_comments", "familyId", familyId).ToList();
        var (top, next) = J.Page(all.Where(r => r["parentId"] is null).OrderByDescending(r => J.Str(r["createdAt"])).ToList(), cursor, 20);
        var page = new JsonObject
        {
            ["items"] = new JsonArray(top.Select(r => (JsonNode)Comment(c, r, all)).ToArray()),
            ["nextCursor"] = next, ["hasMore"] = next != null,
        };
        return (page, c.Actors(all.Select(r => J.Str(r["userId"]))));
    }

    private static JsonObject Comment(Call c, JsonObject r, List<JsonObject> all)
    {
        var o = J.Public(r);
        var helpful = c.S.Where("comment_helpful", "commentId", J.Str(r["id"])).ToList();
        o["helpfulCount"] = helpful.Count;
        o["iFoundHelpful"] = helpful.Any(h => J.Str(h["userId"]) == c.Me.Id);
        o["isMine"] = J.Str(r["userId"]) == c.Me.Id;
        o["replies"] = new JsonArray(all.Where(x => J.Str(x["parentId"]) == J.Str(r["id"]))
            .OrderBy(x => J.Str(x["createdAt"])).Select(x => (JsonNode)Comment(c, x, all)).ToArray());
        return o;
    }

    // ------------------------------------------------------------------ social, rating, download

    private static IResult Social(Call c)
    {
        string? familyId = c.Str("familyId"), commentId = c.Str("commentId");
        var f = c.S.Find("families", familyId);
        var comment = c.S.Find("family_comments", commentId);
        bool Mark(string table, string col, string? id, bool on)
        {
            var rows = c.S.Table(table);
            rows.RemoveAll(r => J.Str(r[col]) == id && J.Str(r["userId"]) == c.Me.Id);
            if (on) rows.Add(new JsonObject { [col] = id, ["userId"] = c.Me.Id, ["createdAt"] = c.S.Now() });
            return on;
        }
        switch (c.Action)
        {
            case "like" or "unlike" or "save" or "unsave" or "comment" when f is null || !Visible(c, f):
                return J.Error(404, "family_not_found");
            case "deleteComment" or "helpful" or "reportComment" when comment is null:
                return J.Error(404, "comment_not_found");
            case "like" or "unlike":
                bool liked = Mark("family_likes", "familyId", familyId, c.Action == "like");
                return J.Json(new JsonObject { ["liked"] = liked, ["likesCount"] = c.S.Where("family_likes", "familyId", familyId).Count() });
            case "save" or "unsave":
                return J.Json(new JsonObject { ["saved"] = Mark("family_saves", "familyId", familyId, c.Action == "save") });
            case "comment":
                if (c.Str("body") is not { } text || string.IsNullOrWhiteSpace(text)) return J.Error(400, "empty_body");
                var parent = c.S.Find("family_comments", c.Str("parentId"));
                if (c.Str("parentId") != null && parent is null) return J.Error(404, "comment_not_found");
                var row = c.S.Insert("family_comments", new JsonObject
                {
                    ["familyId"] = familyId, ["parentId"] = c.Str("parentId"), ["userId"] = c.Me.Id, ["body"] = text.Trim(),
                    ["testedRevitVersion"] = c.Str("testedRevitVersion"), ["createdAt"] = c.S.Now(), ["deleted"] = false,
                });
                if (parent != null && J.Str(parent["userId"]) != c.Me.Id)
                    Notify(c, J.Str(parent["userId"]), "comment_reply", f!, J.Str(row["id"]), J.Str(parent["id"]));
                return J.Json(new JsonObject { ["comment"] = Comment(c, row, [row]), ["actors"] = c.Actors([c.Me.Id]) });
            case "deleteComment":
                if (J.Str(comment!["userId"]) != c.Me.Id) return J.Error(403, "not_author");
                comment["deleted"] = true;
                comment["body"] = "";
                return Ok();
            case "helpful":
                bool on = !c.S.Where("comment_helpful", "commentId", commentId).Any(r => J.Str(r["userId"]) == c.Me.Id);
                Mark("comment_helpful", "commentId", commentId, on);
                return J.Json(new JsonObject { ["helpful"] = on, ["helpfulCount"] = c.S.Where("comment_helpful", "commentId", commentId).Count() });
            case "reportComment":
                c.S.Insert("comment_reports", new JsonObject { ["commentId"] = commentId, ["userId"] = c.Me.Id, ["reason"] = c.Str("reason") });
                return Ok();
            default:
                return J.Error(400, "unknown_action");
        }
    }

    private static void Notify(Call c, string? userId, string kind, JsonObject f, string? commentId = null, string? parentCommentId = null, string? submissionId = null)
        => c.S.Insert("notifications", new JsonObject
        {
            ["userId"] = userId, ["kind"] = kind, ["familyId"] = J.Clone(f["id"]), ["familyName"] = J.Clone(f["name"]),
            ["familyScope"] = J.Clone(f["scope"]), ["commentId"] = commentId, ["parentCommentId"] = parentCommentId,
            ["submissionId"] = submissionId, ["createdAt"] = c.S.Now(),
            ["actor"] = new JsonObject { ["name"] = c.Me.DisplayName, ["avatarUrl"] = null, ["userId"] = c.Me.Id },
        });

    private static IResult Rate(Call c)
    {
        var f = c.S.Find("families", c.Str("familyId"));
        if (f is null || !Visible(c, f)) return J.Error(404, "family_not_found");
        int stars = c.Int("stars", 0);
        if (stars is < 1 or > 5) return J.Error(400, "invalid_stars");
        var rows = c.S.Table("family_ratings");
        rows.RemoveAll(r => J.Str(r["familyId"]) == J.Str(f["id"]) && J.Str(r["userId"]) == c.Me.Id);
        rows.Add(new JsonObject { ["familyId"] = J.Clone(f["id"]), ["userId"] = c.Me.Id, ["stars"] = stars, ["at"] = c.S.Now() });
        var row = Row(c, f);
        return J.Json(new JsonObject { ["ratingAverage"] = J.Clone(row["ratingAverage"]), ["ratingCount"] = J.Clone(row["ratingCount"]) });
    }

    private static IResult Download(Call c)
    {
        var f = c.S.Find("families", c.Str("familyId"));
        if (f is null || f["deletedAt"] != null || !Visible(c, f)) return J.Error(404, "family_not_found");
        if (c.Str("kind") == "datasheet")
            return J.Str(f["_pdfKey"]) is { } pdf && c.S.Blobs.ContainsKey(pdf)
                ? J.Json(new JsonObject { ["datasheetUrl"] = c.Url(pdf, false) })
                : J.Error(404, "no_datasheet");
        var versions = c.S.Where("family_versions", "familyId", J.Str(f["id"])).OrderByDescending(v => J.Num(v["versionNumber"])).ToList();
        var year = J.Num(c.B["revitVersion"]);
        var version = c.Str("versionId") is { } vid
            ? versions.FirstOrDefault(v => J.Str(v["id"]) == vid)
            : versions.FirstOrDefault(v => year is null || (J.Num(v["revitVersion"]) ?? 0) <= year);
        if (version is null || !c.S.Blobs.ContainsKey(J.Str(version["_key"])!)) return J.Error(404, "version_not_found");
        c.S.Insert("family_downloads", new JsonObject { ["familyId"] = J.Clone(f["id"]), ["userId"] = c.Me.Id, ["at"] = c.S.Now() });
        return J.Json(new JsonObject { ["downloadUrl"] = c.Url(J.Str(version["_key"])!, false) });
    }

    /// <summary>A stored manufacturer with its figures: follows, and the downloads and ratings of its published families.</summary>
    private static JsonObject Brand(Call c, JsonObject m)
    {
        var o = J.Public(m);
        var follows = c.S.Where("manufacturer_follows", "manufacturerId", J.Str(m["id"])).ToList();
        var ids = Families(c).Where(f => J.Str(f["manufacturerId"]) == J.Str(m["id"]) && J.Str(f["status"]) == "published").Select(f => J.Str(f["id"])).ToHashSet();
        var stars = c.S.Table("family_ratings").Where(r => ids.Contains(J.Str(r["familyId"]))).Select(r => J.Num(r["stars"]) ?? 0).ToList();
        o["followerCount"] = follows.Count;
        o["following"] = follows.Any(r => J.Str(r["userId"]) == c.Me.Id);
        o["downloadsTotal"] = c.S.Table("family_downloads").Count(r => ids.Contains(J.Str(r["familyId"])));
        o["ratingAverage"] = stars.Count == 0 ? 0 : Math.Round(stars.Average(), 2);
        o["ratingCount"] = stars.Count;
        return o;
    }

    /// <summary>The caller's organisations per product: the Library's (org_members) and Production's
    /// (sqm_org_member). Access comes from entitlements alone: the licence functions grant none, and
    /// Production's is the billing record a test sets.</summary>
    private static IResult AccountOverview(Call c)
    {
        JsonObject Product(string product, string? orgId, string? role, List<(string? User, string? Role, bool Pending)> members, bool access)
        {
            var org = c.S.Find("organizations", orgId);
            return new JsonObject
            {
                ["product"] = product, ["org"] = new JsonObject { ["id"] = orgId, ["name"] = J.Clone(org?["name"]), ["logoUrl"] = J.Clone(org?["logoUrl"]) },
                ["myRole"] = role, ["canManage"] = role is "owner" or "admin", ["access"] = access, ["memberCount"] = members.Count,
                ["members"] = new JsonArray(members.Select(m => (JsonNode)OrgLibraryFunctions.Person(c, m.User, m.Role, m.Pending)).ToArray()),
            };
        }
        var products = new JsonArray();
        foreach (var m in c.S.Where("org_members", "userId", c.Me.Id).ToList())
            products.Add(Product("smart-browse", J.Str(m["orgId"]), J.Str(m["role"]), c.S.Where("org_members", "orgId", J.Str(m["orgId"]))
                .Select(x => (J.Str(x["userId"]), J.Str(x["role"]), J.Bool(x["pending"]))).ToList(), false));
        foreach (var m in c.S.Where("sqm_org_member", "user_id", c.Me.Id).DistinctBy(m => J.Str(m["org_id"])).ToList())
            products.Add(Product("squad-manager", J.Str(m["org_id"]), J.Str(m["role"]), c.S.Where("sqm_org_member", "org_id", J.Str(m["org_id"]))
                .DistinctBy(x => J.Str(x["user_id"])).Select(x => (J.Str(x["user_id"]), J.Str(x["role"]), false)).ToList(), ProductionRpc.Entitled(c.S, J.Str(m["org_id"]), "active")));
        return J.Json(new JsonObject { ["reportAccess"] = false, ["products"] = products });
    }

    private static IResult FollowManufacturer(Call c)
    {
        string? id = c.Str("manufacturerId");
        if (id is null) return J.Error(400, "manufacturer_required");
        var rows = c.S.Table("manufacturer_follows");
        rows.RemoveAll(r => J.Str(r["manufacturerId"]) == id && J.Str(r["userId"]) == c.Me.Id);
        bool follow = J.Bool(c.B["follow"]);
        if (follow) rows.Add(new JsonObject { ["manufacturerId"] = id, ["userId"] = c.Me.Id });
        return J.Json(new JsonObject { ["following"] = follow, ["followerCount"] = rows.Count(r => J.Str(r["manufacturerId"]) == id) });
    }

    private static IResult Notifications(Call c)
    {
        string surface = c.Str("surface") ?? "all";
        var seen = c.S.Table("notification_seen");
        if (c.Action == "markSeen")
        {
            seen.RemoveAll(r => J.Str(r["userId"]) == c.Me.Id && J.Str(r["surface"]) == surface);
            seen.Add(new JsonObject { ["userId"] = c.Me.Id, ["surface"] = surface, ["seenAt"] = c.S.Now() });
            return Ok();
        }
        string? seenAt = seen.Where(r => J.Str(r["userId"]) == c.Me.Id && J.Str(r["surface"]) == surface).Select(r => J.Str(r["seenAt"])).FirstOrDefault();
        var events = c.S.Where("notifications", "userId", c.Me.Id).OrderByDescending(r => J.Str(r["createdAt"])).ToList();
        var unread = events.Where(e => seenAt is null || string.CompareOrdinal(J.Str(e["createdAt"]), seenAt) > 0).ToList();
        int Count(params string[] kinds) => unread.Count(e => kinds.Contains(J.Str(e["kind"])));
        return J.Json(new JsonObject
        {
            ["surface"] = surface, ["unreadCount"] = unread.Count, ["replyCount"] = Count("comment_reply"),
            ["moderationCount"] = Count("submission_approved", "update_approved", "submission_rejected"),
            ["creatorFamilyCount"] = Count("creator_new_family"), ["totalUnreadCount"] = unread.Count,
            ["events"] = J.Arr(events.Select(J.Public)),
        });
    }

    // ------------------------------------------------------------------ contributions (staged publishing)

    private static JsonObject NewSubmission(Call c, JsonObject f, string kind) => c.S.Insert("submissions", new JsonObject
    {
        ["familyId"] = J.Clone(f["id"]), ["kind"] = kind, ["status"] = "draft", ["isLegacy"] = false,
        ["revitVersion"] = c.Str("revitVersion") ?? J.Str(f["revitVersion"]), ["changelog"] = c.Str("changelog"),
        ["replacesImages"] = J.Bool(c.B["replacesImages"]), ["replacesDocuments"] = J.Bool(c.B["replacesDocuments"]),
        ["reasonCode"] = null, ["reasonNote"] = null, ["createdAt"] = c.S.Now(), ["submittedAt"] = null, ["reviewedAt"] = null,
    });

    private static IResult Contributions(Call c)
    {
        if (c.Action == "list")
            return J.Json(new JsonObject { ["families"] = new JsonArray(Families(c).Where(f => J.Str(f["ownerId"]) == c.Me.Id).Select(f => (JsonNode)Contribution(c, f)).ToArray()) });
        if (c.Action == "stats") return Stats(c);
        var sub = c.S.Find("submissions", c.Str("submissionId"));
        var f = c.S.Find("families", c.Str("familyId") ?? J.Str(sub?["familyId"]));
        if (f is null || f["deletedAt"] != null) return J.Error(404, c.Str("submissionId") != null ? "submission_not_found" : "family_not_found");
        if (J.Str(f["ownerId"]) != c.Me.Id) return J.Error(403, "not_owner");
        bool Open(JsonObject s) => J.Str(s["status"]) is "draft" or "pending";
        var files = c.S.Table("submission_files");
        switch (c.Action)
        {
            case "startSubmission":
                if (c.S.Where("submissions", "familyId", J.Str(f["id"])).Any(Open)) return J.Error(409, "submission_in_progress");
                return J.Json(new JsonObject { ["familyId"] = J.Clone(f["id"]), ["submissionId"] = J.Clone(NewSubmission(c, f, "update")["id"]) });
            case "presignFile":
                if (sub is null || J.Str(sub["status"]) != "draft") return J.Error(409, "submission_not_editable");
                string? kind = c.Str("kind"), name = c.Str("fileName");
                if (kind is not ("rfa" or "thumb" or "image" or "document")) return J.Error(415, "invalid_kind");
                if (name is null || c.Int("declaredBytes", 0) <= 0) return J.Error(400, "invalid_file");
                var file = J.Public(c.B);
                file.Remove("action");
                string fileId = CloudState.NewId(), key = $"contributions/{J.Str(sub["id"])}/{fileId}/{name}";
                file["id"] = fileId; file["_key"] = key; file["confirmed"] = false;
                files.Add(file);
                return J.Json(new JsonObject { ["fileId"] = fileId, ["key"] = key, ["url"] = c.Url(key, true) });
            case "confirmFile" or "removeFile":
                var target = files.FirstOrDefault(r => J.Str(r["id"]) == c.Str("fileId") && J.Str(r["submissionId"]) == J.Str(sub?["id"]));
                if (target is null) return J.Error(404, "file_not_found");
                if (c.Action == "removeFile") { files.Remove(target); return Ok(); }
                if (!c.S.Blobs.ContainsKey(J.Str(target["_key"])!)) return J.Error(412, "upload_missing");
                target["confirmed"] = true;
                return Ok();
            case "submit":
                if (sub is null || J.Str(sub["status"]) != "draft") return J.Error(409, "submission_not_editable");
                var mine = files.Where(r => J.Str(r["submissionId"]) == J.Str(sub["id"]) && J.Bool(r["confirmed"])).ToList();
                var rfa = mine.LastOrDefault(r => J.Str(r["kind"]) == "rfa");
                if (rfa is null) return J.Error(412, "required_mismatch", new JsonObject { ["missing"] = new JsonArray("rfa") });
                // No moderator here: the submission is approved and published at once.
                string now = c.S.Now();
                sub["status"] = "approved"; sub["submittedAt"] = now; sub["reviewedAt"] = now;
                f["revitVersion"] = J.Clone(sub["revitVersion"]);
                f["status"] = "published";
                AddVersion(c, f, J.Str(rfa["_key"])!, (long)(J.Num(rfa["declaredBytes"]) ?? 0), J.Str(sub["changelog"]));
                if (mine.LastOrDefault(r => J.Str(r["kind"]) == "thumb") is { } thumb) f["_thumbKey"] = J.Clone(thumb["_key"]);
                if (J.Bool(sub["replacesImages"])) c.S.Table("family_files").RemoveAll(r => J.Str(r["familyId"]) == J.Str(f["id"]) && J.Str(r["kind"]) == "image");
                if (J.Bool(sub["replacesDocuments"])) c.S.Table("family_files").RemoveAll(r => J.Str(r["familyId"]) == J.Str(f["id"]) && J.Str(r["kind"]) == "document");
                foreach (var extra in mine.Where(r => J.Str(r["kind"]) is "image" or "document"))
                {
                    var copy = (JsonObject)extra.DeepClone();
                    copy["familyId"] = J.Clone(f["id"]);
                    c.S.Table("family_files").Add(copy);
                    if (J.Str(copy["docKind"]) == "datasheet") f["_pdfKey"] = J.Clone(copy["_key"]);
                }
                Notify(c, c.Me.Id, J.Str(sub["kind"]) == "new" ? "submission_approved" : "update_approved", f, submissionId: J.Str(sub["id"]));
                OrgLibraryFunctions.Bump(c, J.Str(f["orgId"]));
                return Ok(new JsonObject { ["status"] = "approved" });
            case "cancelSubmission":
                if (sub is null || !Open(sub)) return J.Error(409, "submission_not_editable");
                sub["status"] = "cancelled";
                return Ok();
            case "updateDetails":
                foreach (string k in new[] { "name", "description", "category", "sourceUrl", "tags" })
                    if (c.B.ContainsKey(k)) f[k] = J.Clone(c.B[k]);
                f["about"] = J.Clone(f["description"]);
                f["updatedAt"] = c.S.Now();
                return Ok();
            case "withdraw":
                f["status"] = "withdrawn"; f["withdrawnAt"] = c.S.Now();
                return Ok();
            case "republish":
                if (f["latestVersionNumber"] is null || J.Num(f["latestVersionNumber"]) == 0) return J.Error(412, "no_published_version");
                f["status"] = "published"; f["withdrawnAt"] = null;
                return Ok();
            case "delete":
                f["deletedAt"] = c.S.Now();
                return Ok();
            default:
                return J.Error(400, "unknown_action");
        }
    }

    private static JsonObject Contribution(Call c, JsonObject f)
    {
        var row = Row(c, f);
        var subs = c.S.Where("submissions", "familyId", J.Str(f["id"])).OrderByDescending(s => J.Str(s["createdAt"])).Select(J.Public).ToList();
        var latest = c.S.Where("family_versions", "familyId", J.Str(f["id"])).MaxBy(v => J.Num(v["versionNumber"]));
        row["latestVersion"] = latest is null ? null : new JsonObject
            { ["number"] = J.Clone(latest["versionNumber"]), ["revitVersion"] = J.Clone(latest["revitVersion"]), ["createdAt"] = J.Clone(latest["createdAt"]) };
        row["activeSubmission"] = J.Clone(subs.FirstOrDefault(s => J.Str(s["status"]) is "draft" or "pending"));
        row["submissions"] = J.Arr(subs);
        row["downloadsCount"] = J.Clone(row["downloads"]);
        return row;
    }

    /// <summary>The contributor dashboard: this period's figures against the previous one, downloads per day
    /// (per month for 12m), and the ratings and comments others left on the caller's families.</summary>
    private static IResult Stats(Call c)
    {
        var mine = Families(c).Where(f => J.Str(f["ownerId"]) == c.Me.Id && (c.Str("familyId") is null || J.Str(f["id"]) == c.Str("familyId"))).Select(f => Row(c, f)).ToList();
        var names = mine.ToDictionary(r => J.Str(r["id"])!, r => J.Str(r["name"]));
        int Sum(string k) => mine.Sum(r => (int)(J.Num(r[k]) ?? 0));
        int ratingCount = Sum("ratingCount");
        double ratingAverage = ratingCount == 0 ? 0 : mine.Sum(r => (J.Num(r["ratingAverage"]) ?? 0) * (J.Num(r["ratingCount"]) ?? 0)) / ratingCount;
        string period = c.Str("period") is "7d" or "12m" ? c.Str("period")! : "30d";
        bool monthly = period == "12m";
        var today = DateTime.UtcNow.Date;
        var from = monthly ? new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-11) : today.AddDays(period == "7d" ? -6 : -29);
        var prevFrom = monthly ? from.AddMonths(-12) : from.AddDays(-(today - from).Days - 1);
        DateTime Step(DateTime d, int n) => monthly ? d.AddMonths(n) : d.AddDays(n);
        IEnumerable<JsonObject> Of(string table) => c.S.Table(table).Where(r => names.ContainsKey(J.Str(r["familyId"]) ?? ""));
        int Count(string table, string at, DateTime a, DateTime b, string? familyId = null)
            => Of(table).Count(r => (familyId is null || J.Str(r["familyId"]) == familyId) && When(r[at]) is { } t && t >= a && t < b);
        var end = DateTime.MaxValue;
        var comments = Of("family_comments").Where(r => !J.Bool(r["deleted"])).ToList();
        var unanswered = comments.Where(r => r["parentId"] is null && J.Str(r["userId"]) != c.Me.Id
                && !comments.Any(x => J.Str(x["parentId"]) == J.Str(r["id"]) && J.Str(x["userId"]) == c.Me.Id))
            .OrderByDescending(r => J.Str(r["createdAt"])).ToList();
        var feedback = Of("family_ratings").Where(r => J.Str(r["userId"]) != c.Me.Id).Select(r => new JsonObject
            {
                ["type"] = "rating", ["familyId"] = J.Clone(r["familyId"]), ["familyName"] = names[J.Str(r["familyId"])!],
                ["stars"] = J.Clone(r["stars"]), ["createdAt"] = J.Clone(r["at"]),
            })
            .Concat(comments.Where(r => J.Str(r["userId"]) != c.Me.Id).Select(r => new JsonObject
            {
                ["type"] = "comment", ["familyId"] = J.Clone(r["familyId"]), ["familyName"] = names[J.Str(r["familyId"])!],
                ["commentId"] = J.Clone(r["id"]), ["body"] = J.Clone(r["body"]), ["createdAt"] = J.Clone(r["createdAt"]),
                ["authorName"] = J.Clone(c.Actor(J.Str(r["userId"]))["name"]), ["authorAvatarUrl"] = J.Clone(c.Actor(J.Str(r["userId"]))["avatarUrl"]),
            }))
            .OrderByDescending(r => J.Str(r["createdAt"])).Take(10);
        return J.Json(new JsonObject
        {
            ["period"] = period, ["bucket"] = monthly ? "month" : "day", ["from"] = from.ToString("yyyy-MM-dd"), ["to"] = c.S.Now(),
            ["kpis"] = new JsonObject
            {
                ["downloads"] = Count("family_downloads", "at", from, end), ["downloadsPrev"] = Count("family_downloads", "at", prevFrom, from),
                ["likes"] = Count("family_likes", "createdAt", from, end), ["likesPrev"] = Count("family_likes", "createdAt", prevFrom, from),
                ["saves"] = Count("family_saves", "createdAt", from, end), ["savesPrev"] = Count("family_saves", "createdAt", prevFrom, from),
                ["ratingAverage"] = Math.Round(ratingAverage, 2), ["ratingCount"] = ratingCount,
            },
            ["series"] = new JsonArray(Enumerable.Range(0, monthly ? 12 : (today - from).Days + 1).Select(i => (JsonNode)new JsonObject
                { ["date"] = Step(from, i).ToString("yyyy-MM-dd"), ["count"] = Count("family_downloads", "at", Step(from, i), Step(from, i + 1)) }).ToArray()),
            ["myByRevitVersion"] = new JsonArray(), ["communityByRevitVersion"] = new JsonArray(),
            ["families"] = new JsonArray(mine.Select(r => (JsonNode)new JsonObject
            {
                ["id"] = J.Clone(r["id"]), ["name"] = J.Clone(r["name"]), ["revitVersion"] = J.Clone(r["revitVersion"]),
                ["downloadsPeriod"] = Count("family_downloads", "at", from, end, J.Str(r["id"])), ["downloadsTotal"] = J.Clone(r["downloads"]),
                ["ratingAverage"] = J.Clone(r["ratingAverage"]), ["ratingCount"] = J.Clone(r["ratingCount"]),
            }).ToArray()),
            ["recentFeedback"] = new JsonArray(feedback.Select(r => (JsonNode)r).ToArray()),
            ["unanswered"] = new JsonObject
            {
                ["count"] = unanswered.Count,
                ["items"] = new JsonArray(unanswered.Take(10).Select(r => (JsonNode)new JsonObject
                {
                    ["familyId"] = J.Clone(r["familyId"]), ["familyName"] = names[J.Str(r["familyId"])!],
                    ["commentId"] = J.Clone(r["id"]), ["body"] = J.Clone(r["body"]), ["createdAt"] = J.Clone(r["createdAt"]),
                }).ToArray()),
            },
        });
    }

    private static DateTime? When(JsonNode? n)
        => DateTime.TryParse(J.Str(n), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

    // ------------------------------------------------------------------ creators

    private static IResult Creators(Call c)
    {
        var follows = c.S.Table("creator_follows");
        JsonObject Profile(Account a)
        {
            var fams = Families(c).Where(f => J.Str(f["ownerId"]) == a.Id && J.Str(f["status"]) == "published" && J.Str(f["scope"]) == "community").Select(f => Row(c, f)).ToList();
            var mine = follows.FirstOrDefault(r => J.Str(r["followerId"]) == c.Me.Id && J.Str(r["userId"]) == a.Id);
            int ratings = fams.Sum(f => (int)(J.Num(f["ratingCount"]) ?? 0));
            return new JsonObject
            {
                ["userId"] = a.Id, ["handle"] = a.Handle, ["displayName"] = a.DisplayName, ["avatarUrl"] = J.Str(a.Metadata["avatar_url"]),
                ["coverUrl"] = null, ["bio"] = null, ["headline"] = null, ["orgLabel"] = null, ["city"] = null,
                ["specialties"] = new JsonArray(), ["badge"] = null, ["joinedAt"] = a.CreatedAt,
                ["stats"] = new JsonObject
                {
                    ["familiesOnline"] = fams.Count, ["ratingCount"] = ratings,
                    ["ratingAverage"] = ratings == 0 ? 0 : Math.Round(fams.Sum(f => (J.Num(f["ratingAverage"]) ?? 0) * (J.Num(f["ratingCount"]) ?? 0)) / ratings, 2),
                    ["downloadsTotal"] = fams.Sum(f => (int)(J.Num(f["downloads"]) ?? 0)),
                    ["followerCount"] = follows.Count(r => J.Str(r["userId"]) == a.Id),
                },
                ["isMe"] = a.Id == c.Me.Id, ["iFollow"] = mine != null, ["followedAt"] = J.Clone(mine?["at"]),
            };
        }
        IResult Creators(IEnumerable<Account> accounts)
        {
            var (page, next) = J.Page(accounts.ToList(), c.Str("cursor"), Math.Clamp(c.Int("pageSize", 20), 1, 100));
            return J.Json(new JsonObject { ["creators"] = new JsonArray(page.Select(a => (JsonNode)Profile(a)).ToArray()), ["nextCursor"] = next, ["hasMore"] = next != null });
        }
        IResult FamilyPage(IEnumerable<JsonObject> fams)
        {
            var (page, next) = J.Page(fams.OrderByDescending(f => J.Str(f["createdAt"])).ToList(), c.Str("cursor"), Math.Clamp(c.Int("pageSize", 50), 1, 200));
            return J.Json(new JsonObject { ["families"] = new JsonArray(page.Select(f => (JsonNode)Row(c, f)).ToArray()), ["nextCursor"] = next, ["hasMore"] = next != null });
        }
        var target = c.Str("userId") is { } uid ? c.S.AccountById(uid) : c.S.Accounts.Values.FirstOrDefault(a => a.Handle == c.Str("handle")?.ToLowerInvariant());
        var published = Families(c).Where(f => J.Str(f["status"]) == "published" && J.Str(f["scope"]) == "community");
        var followed = follows.Where(r => J.Str(r["followerId"]) == c.Me.Id).Select(r => J.Str(r["userId"])).ToHashSet();
        switch (c.Action)
        {
            case "get":
                return target is null ? J.Error(404, "creator_not_found") : J.Json(new JsonObject { ["profile"] = Profile(target) });
            case "list":
                string q = c.Str("query") ?? "";
                var found = c.S.Accounts.Values.Where(a => a.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) || a.Handle.Contains(q, StringComparison.OrdinalIgnoreCase));
                return Creators(c.Str("sort") switch
                {
                    "recent" => found.OrderByDescending(a => a.CreatedAt),
                    "families" => found.OrderByDescending(a => published.Count(f => J.Str(f["ownerId"]) == a.Id)),
                    _ => found.OrderByDescending(a => follows.Count(r => J.Str(r["userId"]) == a.Id)),
                });
            case "following":
                return Creators(c.S.Accounts.Values.Where(a => followed.Contains(a.Id)));
            case "follow" or "unfollow":
                if (target is null) return J.Error(404, "creator_not_found");
                if (target.Id == c.Me.Id) return J.Error(400, "cannot_follow_self");
                follows.RemoveAll(r => J.Str(r["followerId"]) == c.Me.Id && J.Str(r["userId"]) == target.Id);
                if (c.Action == "follow") follows.Add(new JsonObject { ["followerId"] = c.Me.Id, ["userId"] = target.Id, ["at"] = c.S.Now() });
                return J.Json(new JsonObject { ["following"] = c.Action == "follow", ["followerCount"] = follows.Count(r => J.Str(r["userId"]) == target.Id) });
            case "feed":
                return FamilyPage(published.Where(f => followed.Contains(J.Str(f["ownerId"]))));
            case "families":
                return target is null ? J.Error(404, "creator_not_found") : FamilyPage(published.Where(f => J.Str(f["ownerId"]) == target.Id));
            case "getNotifPrefs" or "setNotifPrefs":
                var prefs = c.S.Where("notification_prefs", "userId", c.Me.Id).FirstOrDefault()
                            ?? c.S.Insert("notification_prefs", new JsonObject { ["userId"] = c.Me.Id, ["prefs"] = new JsonObject() });
                if (c.Action == "setNotifPrefs" && c.B["prefs"] is JsonObject set)
                    foreach (var (k, v) in set) ((JsonObject)prefs["prefs"]!)[k] = J.Clone(v);
                return J.Json(new JsonObject { ["prefs"] = J.Clone(prefs["prefs"]) });
            default:
                return J.Error(400, "unknown_action");
        }
    }
}
