// The organisation library of 003 Library in the cloud stand-in (see CloudStandInServer.cs): the
// org-library function (SupabaseOrgLibraryClient) over the caller's organisation, its folders and its
// families (scope "organization"), and the folders and figures browse-families scope=private answers.
// Deleting sends items to a trash they are restored from; purge removes them for good; every change
// moves the library version on. Organisations {id, name, slug, plan, logoUrl} and members {orgId,
// userId, role, pending} are set up by a test (CloudState.Join or the REST tables). Roles: a viewer
// reads; an editor organises; an admin (or owner) also purges and sets the recommended/deprecated flags.
using System.Text.Json.Nodes;

namespace CloudStandIn;

public static class OrgLibraryFunctions
{
    public static void Register(Dictionary<string, Func<Call, IResult>> h) => h["org-library"] = OrgLibrary;

    /// <summary>The caller's first joined membership, or null.</summary>
    public static JsonObject? Membership(Call c)
        => c.S.Where("org_members", "userId", c.Me.Id).FirstOrDefault(m => !J.Bool(m["pending"]));

    public static bool IsMemberOf(Call c, string? orgId)
        => orgId != null && c.S.Where("org_members", "userId", c.Me.Id).Any(m => !J.Bool(m["pending"]) && J.Str(m["orgId"]) == orgId);

    public static bool MayOrganise(JsonObject? member) => member != null && J.Str(member["role"]) != "viewer";

    private static bool IsAdmin(JsonObject? member) => J.Str(member?["role"]) is "admin" or "owner";

    private static bool InOrg(JsonObject f, string? orgId) => J.Str(f["scope"]) == "organization" && J.Str(f["orgId"]) == orgId;

    public static IEnumerable<JsonObject> OrgFamilies(Call c, string? orgId) => c.S.Table("families").Where(f => InOrg(f, orgId) && J.Str(f["status"]) != "draft");

    private static long Version(JsonObject? org) => (long)(J.Num(org?["_libraryVersion"]) ?? 1);

    /// <summary>Moves the organisation's library version on (nothing for a family of no organisation).</summary>
    public static void Bump(Call c, string? orgId)
    {
        if (c.S.Find("organizations", orgId) is { } org) org["_libraryVersion"] = Version(org) + 1;
    }

    /// <summary>A member as the clients' member lists read it.</summary>
    public static JsonObject Person(Call c, string? userId, string? role, bool pending)
    {
        var a = c.S.AccountById(userId);
        return new JsonObject
        {
            ["name"] = a?.DisplayName, ["role"] = role, ["avatarUrl"] = a is null ? null : J.Str(a.Metadata["avatar_url"]),
            ["pending"] = pending, ["isMe"] = userId == c.Me.Id,
        };
    }

    /// <summary>The folders (of the library or of its trash) and the figures of the caller's organisation, added to a browse reply.</summary>
    public static void AddLibrary(Call c, JsonObject reply, JsonObject member, bool trash)
    {
        string? orgId = J.Str(member["orgId"]);
        var families = OrgFamilies(c, orgId).ToList();
        var live = families.Where(f => f["deletedAt"] is null).ToList();
        reply["folders"] = new JsonArray(c.S.Where("org_folders", "orgId", orgId).Where(f => (f["deletedAt"] is null) != trash).Select(f =>
        {
            var o = J.Public(f);
            o["count"] = live.Count(x => J.Str(x["folderId"]) == J.Str(f["id"]));
            return (JsonNode)o;
        }).ToArray());
        var prefixes = families.Select(f => $"families/{J.Str(f["id"])}/").ToList();
        reply["stats"] = new JsonObject
        {
            ["orgFamilyCount"] = live.Count, ["myFamilyCount"] = live.Count(f => J.Str(f["ownerId"]) == c.Me.Id),
            ["storageUsedBytes"] = c.S.Blobs.Where(b => prefixes.Any(b.Key.StartsWith)).Sum(b => (long)b.Value.Bytes.Length),
            ["storageQuotaBytes"] = 1L << 30, ["libraryVersion"] = Version(c.S.Find("organizations", orgId)), ["myRole"] = J.Clone(member["role"]),
        };
    }

    private static List<JsonObject> Subtree(List<JsonObject> folders, JsonObject root)
    {
        var tree = new List<JsonObject> { root };
        for (int i = 0; i < tree.Count; i++) tree.AddRange(folders.Where(f => J.Str(f["parentId"]) == J.Str(tree[i]["id"])));
        return tree;
    }

    private static void Purge(Call c, JsonObject f)
    {
        string id = J.Str(f["id"])!;
        c.S.Table("families").Remove(f);
        foreach (string table in new[] { "family_versions", "family_files" }) c.S.Table(table).RemoveAll(r => J.Str(r["familyId"]) == id);
        foreach (string key in c.S.Blobs.Keys.Where(k => k.StartsWith($"families/{id}/")).ToList()) c.S.Blobs.Remove(key);
    }

    private static IResult OrgLibrary(Call c)
    {
        var me = Membership(c);
        var org = c.S.Find("organizations", J.Str(me?["orgId"]));
        if (me is null || org is null) return J.Error(403, "not_a_member");
        string orgId = J.Str(org["id"])!;
        if (c.Action == "getOrg")
            return J.Json(new JsonObject
            {
                ["org"] = new JsonObject
                {
                    ["id"] = orgId, ["name"] = J.Clone(org["name"]), ["slug"] = J.Clone(org["slug"]), ["plan"] = J.Clone(org["plan"]),
                    ["logoUrl"] = J.Clone(org["logoUrl"]), ["isAdmin"] = IsAdmin(me),
                    ["members"] = new JsonArray(c.S.Where("org_members", "orgId", orgId)
                        .Select(m => (JsonNode)Person(c, J.Str(m["userId"]), J.Str(m["role"]), J.Bool(m["pending"]))).ToArray()),
                },
            });
        if (c.Action == "libraryVersion") return J.Json(new JsonObject { ["version"] = Version(org) });

        bool trashed = c.Action is "restoreFolder" or "restoreFamily" or "purgeFolder" or "purgeFamily";
        var folders = c.S.Where("org_folders", "orgId", orgId).ToList();
        JsonObject? Live(string? id) => folders.FirstOrDefault(f => J.Str(f["id"]) == id && f["deletedAt"] is null);
        var folder = folders.FirstOrDefault(f => J.Str(f["id"]) == c.Str("folderId") && (trashed || f["deletedAt"] is null));
        var family = OrgFamilies(c, orgId).FirstOrDefault(f => J.Str(f["id"]) == c.Str("familyId") && (trashed || f["deletedAt"] is null));
        bool onFamily = c.Action is "restoreFamily" or "purgeFamily" or "moveFamily" or "deleteFamily" or "renameFamily" or "setRecommended" or "setDeprecated";
        bool onFolder = c.Action is "renameFolder" or "moveFolder" or "countSubtree" or "deleteFolder" or "restoreFolder" or "purgeFolder";
        if (!onFamily && !onFolder && c.Action != "createFolder") return J.Error(400, "unknown_action");
        if (onFamily && family is null) return J.Error(404, "family_not_found");
        if (onFolder && folder is null || c.Action == "moveFamily" && c.Str("folderId") != null && folder is null)
            return J.Error(404, "folder_not_found");
        if (c.Action == "countSubtree")
        {
            var tree = Subtree(folders, folder!).Where(f => f["deletedAt"] is null).Select(f => J.Str(f["id"])).ToHashSet();
            return J.Json(new JsonObject
            {
                ["folderCount"] = tree.Count - 1,
                ["familyCount"] = OrgFamilies(c, orgId).Count(f => f["deletedAt"] is null && tree.Contains(J.Str(f["folderId"]))),
            });
        }
        if (!MayOrganise(me) || c.Action is "purgeFolder" or "purgeFamily" or "setRecommended" or "setDeprecated" && !IsAdmin(me))
            return J.Error(403, "forbidden_role");

        string now = c.S.Now();
        string? name = c.Str("name")?.Trim();
        var reply = new JsonObject { ["ok"] = true };
        switch (c.Action)
        {
            case "createFolder":
                if (string.IsNullOrEmpty(name)) return J.Error(400, "name_required");
                if (c.Str("parentId") is { } parent && Live(parent) is null) return J.Error(404, "folder_not_found");
                var created = c.S.Insert("org_folders", new JsonObject
                    { ["orgId"] = orgId, ["name"] = name, ["parentId"] = c.Str("parentId"), ["createdAt"] = now, ["deletedAt"] = null });
                reply["folder"] = new JsonObject { ["id"] = J.Clone(created["id"]), ["name"] = name, ["parentId"] = c.Str("parentId"), ["count"] = 0 };
                break;
            case "renameFolder" or "renameFamily":
                if (string.IsNullOrEmpty(name)) return J.Error(400, "name_required");
                (folder ?? family)!["name"] = name;
                break;
            case "moveFolder":
                string? target = c.Str("parentId");
                if (target != null && Live(target) is null) return J.Error(404, "folder_not_found");
                if (Subtree(folders, folder!).Any(f => J.Str(f["id"]) == target)) return J.Error(400, "folder_cycle");
                folder!["parentId"] = target;
                break;
            case "deleteFolder":
                var flagged = Subtree(folders, folder!).Where(f => f["deletedAt"] is null).ToList();
                var inside = flagged.Select(f => J.Str(f["id"])).ToHashSet();
                var contents = OrgFamilies(c, orgId).Where(f => f["deletedAt"] is null && inside.Contains(J.Str(f["folderId"]))).ToList();
                bool withContents = c.B["deleteContents"] is null || J.Bool(c.B["deleteContents"]);
                foreach (var f in flagged.Concat(withContents ? contents : []))
                {
                    f["deletedAt"] = now;
                    f["_deletedWith"] = J.Clone(folder!["id"]);
                }
                if (!withContents) foreach (var f in contents) f["folderId"] = J.Clone(folder!["parentId"]);
                reply["foldersFlagged"] = flagged.Count;
                reply["familiesFlagged"] = withContents ? contents.Count : 0;
                break;
            case "restoreFolder":
                if (folder!["deletedAt"] is null) return J.Json(new JsonObject { ["restored"] = false });
                // What was deleted together comes back together: the folder, its subfolders and their families.
                string? batch = J.Str(folder["_deletedWith"]);
                var back = Subtree(folders, folder).Where(f => f["deletedAt"] != null && J.Str(f["_deletedWith"]) == batch).ToList();
                var ids = back.Select(f => J.Str(f["id"])).ToHashSet();
                foreach (var f in back.Concat(OrgFamilies(c, orgId).Where(f => J.Str(f["_deletedWith"]) == batch && ids.Contains(J.Str(f["folderId"]))).ToList()))
                {
                    f["deletedAt"] = null;
                    f.Remove("_deletedWith");
                }
                if (J.Str(folder["parentId"]) is { } up && Live(up) is null) folder["parentId"] = null;
                reply["restored"] = true;
                break;
            case "restoreFamily":
                if (family!["deletedAt"] is null) return J.Json(new JsonObject { ["restored"] = false });
                family["deletedAt"] = null;
                family.Remove("_deletedWith");
                if (J.Str(family["folderId"]) is { } home && Live(home) is null) family["folderId"] = null;
                reply["restored"] = true;
                break;
            case "purgeFolder":
                if (folder!["deletedAt"] is null) return J.Error(409, "not_in_trash");
                var gone = Subtree(folders, folder);
                var goneIds = gone.Select(f => J.Str(f["id"])).ToHashSet();
                foreach (var f in OrgFamilies(c, orgId).Where(f => goneIds.Contains(J.Str(f["folderId"]))).ToList()) Purge(c, f);
                c.S.Table("org_folders").RemoveAll(gone.Contains);
                break;
            case "purgeFamily":
                if (family!["deletedAt"] is null) return J.Error(409, "not_in_trash");
                Purge(c, family);
                break;
            case "moveFamily":
                family!["folderId"] = c.Str("folderId");
                break;
            case "deleteFamily":
                family!["deletedAt"] = now;
                break;
            case "setRecommended":
                family!["isRecommended"] = J.Bool(c.B["value"]);
                break;
            case "setDeprecated":
                bool deprecated = J.Bool(c.B["value"]);
                family!["status"] = deprecated ? "deprecated" : "published";
                family["deprecatedNote"] = deprecated ? c.Str("note") : null;
                break;
        }
        if (family != null && c.S.Table("families").Contains(family)) family["updatedAt"] = now;
        Bump(c, orgId);
        return J.Json(reply);
    }
}
