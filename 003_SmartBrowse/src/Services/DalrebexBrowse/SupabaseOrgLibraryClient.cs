/*
 * Sends every organisation-library operation as one JSON body whose "action" field names the
 * operation, then reads the reply into models, tuples or nothing. Each public method builds its
 * JObject and goes through PostAsync, which posts the compact JSON, parses the reply leniently and
 * throws on any non-2xx status, so a method returns only after the server accepted the call. Null
 * ids and names are sent as empty strings. The static HttpClient is shared by all instances, while
 * the auth service and logger belong to each instance.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Lordador.Auth.Supabase;
using Newtonsoft.Json.Linq;
using Serilog;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Data.Cloud;
using ILogger = Serilog.ILogger;

namespace SmartBrowse.Services.DalrebexBrowse;

/// <summary>
/// The organisation library's writes and header, through the <c>org-library</c> edge function
/// (<c>POST /functions/v1/org-library {action, …}</c>, bearer auth with one refresh on 401, as the
/// other Supabase clients). A non-2xx reply throws <see cref="HttpRequestException"/> carrying the
/// status and the server's error code. The auth service must be the one shared instance.
/// </summary>
public sealed class SupabaseOrgLibraryClient : IOrgLibraryClient
{
    /// <summary>
    /// A single HttpClient serves every instance, so connections are reused across calls instead of
    /// opened per request.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();
    private const string Fn = "org-library";
    private readonly ISupabaseAuthService _auth;
    private readonly ILogger _logger;

    public SupabaseOrgLibraryClient(ISupabaseAuthService auth)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        // The logger is read from Serilog's global logger once, here; a later replacement of
        // Log.Logger does not reach this instance.
        _logger = Log.Logger;
    }

    public async Task<OrgInfo> GetOrgAsync(CancellationToken ct = default)
    {
        var o = await PostAsync(new JObject { ["action"] = "getOrg" }, ct).ConfigureAwait(false);
        // The reply may wrap the organisation under "org" or send it bare; both shapes are read
        // the same way.
        var org = o["org"] as JObject ?? o;
        // An empty logo URL is stored as null rather than "", and member avatars below follow the
        // same rule.
        var info = new OrgInfo
        {
            Name = CloudJson.Str(org["name"]),
            Slug = CloudJson.Str(org["slug"]),
            Plan = CloudJson.Str(org["plan"]),
            IsAdmin = CloudJson.Bool(org["isAdmin"]),
            LogoUrl = CloudJson.Str(org["logoUrl"]) is { Length: > 0 } logo ? logo : null,
        };
        // A missing or non-array "members" leaves Members empty, and entries that are not JSON
        // objects are skipped.
        foreach (var m in org["members"] as JArray ?? new JArray())
        {
            if (m is not JObject mo) continue;
            info.Members.Add(new AccountMember
            {
                Name = CloudJson.Str(mo["name"]),
                Role = CloudJson.Str(mo["role"]),
                AvatarUrl = CloudJson.Str(mo["avatarUrl"]) is { Length: > 0 } a ? a : null,
                Pending = CloudJson.Bool(mo["pending"]),
                IsMe = CloudJson.Bool(mo["isMe"]),
            });
        }
        return info;
    }

    public async Task<long> GetLibraryVersionAsync(CancellationToken ct = default)
    {
        var o = await PostAsync(new JObject { ["action"] = "libraryVersion" }, ct).ConfigureAwait(false);
        // A reply that gives no version reads as 0.
        return CloudJson.NullableLong(o["version"]) ?? 0;
    }

    public async Task<OrgFolder> CreateFolderAsync(string name, string? parentId, CancellationToken ct = default)
    {
        var body = new JObject { ["action"] = "createFolder", ["name"] = name ?? string.Empty };
        // A null or empty parent leaves "parentId" out of the body entirely, which is what the
        // overload without a parent relies on.
        if (!string.IsNullOrEmpty(parentId)) body["parentId"] = parentId;
        var o = await PostAsync(body, ct).ConfigureAwait(false);
        // If the reply has no name, the requested name is kept: creating "Doors" against a reply
        // lacking "name" still gives Name "Doors".
        var f = o["folder"] as JObject ?? o;
        return new OrgFolder
        {
            Id = CloudJson.Str(f["id"]),
            Name = CloudJson.Str(f["name"]) is { Length: > 0 } n ? n : name ?? string.Empty,
            ParentId = CloudJson.Str(f["parentId"]),
            Count = CloudJson.Int(f["count"]),
        };
    }

    public Task<OrgFolder> CreateFolderAsync(string name, CancellationToken ct = default) =>
        CreateFolderAsync(name, null, ct);

    public Task RenameFolderAsync(string folderId, string name, CancellationToken ct = default) =>
        PostAsync(new JObject { ["action"] = "renameFolder", ["folderId"] = folderId ?? string.Empty, ["name"] = name ?? string.Empty }, ct);

    public Task MoveFolderAsync(string folderId, string? newParentId, CancellationToken ct = default) =>
        PostAsync(new JObject
        {
            ["action"] = "moveFolder",
            ["folderId"] = folderId ?? string.Empty,
            ["parentId"] = string.IsNullOrEmpty(newParentId) ? JValue.CreateNull() : newParentId,
        }, ct);

    public async Task<(int FolderCount, int FamilyCount)> CountSubtreeAsync(string folderId, CancellationToken ct = default)
    {
        var o = await PostAsync(new JObject { ["action"] = "countSubtree", ["folderId"] = folderId ?? string.Empty }, ct).ConfigureAwait(false);
        return (CloudJson.Int(o["folderCount"]), CloudJson.Int(o["familyCount"]));
    }

    /// <summary>
    /// This overload reads back how many folders and families were flagged; the overload below
    /// sends deleteContents and ignores the reply.
    /// </summary>
    public async Task<(int FoldersFlagged, int FamiliesFlagged)> DeleteFolderAsync(string folderId, CancellationToken ct = default)
    {
        var o = await PostAsync(new JObject { ["action"] = "deleteFolder", ["folderId"] = folderId ?? string.Empty }, ct).ConfigureAwait(false);
        return (CloudJson.Int(o["foldersFlagged"]), CloudJson.Int(o["familiesFlagged"]));
    }

    public Task DeleteFolderAsync(string folderId, bool deleteContents, CancellationToken ct = default) =>
        PostAsync(new JObject { ["action"] = "deleteFolder", ["folderId"] = folderId ?? string.Empty, ["deleteContents"] = deleteContents }, ct);

    public async Task<bool> RestoreFolderAsync(string folderId, CancellationToken ct = default)
    {
        var o = await PostAsync(new JObject { ["action"] = "restoreFolder", ["folderId"] = folderId ?? string.Empty }, ct).ConfigureAwait(false);
        // A reply without "restored" counts as restored; otherwise the value CloudJson.Bool reads
        // decides.
        return o["restored"] is null || CloudJson.Bool(o["restored"]);
    }

    public async Task<bool> RestoreFamilyAsync(string familyId, CancellationToken ct = default)
    {
        var o = await PostAsync(new JObject { ["action"] = "restoreFamily", ["familyId"] = familyId ?? string.Empty }, ct).ConfigureAwait(false);
        return o["restored"] is null || CloudJson.Bool(o["restored"]);
    }

    public Task PurgeFolderAsync(string folderId, CancellationToken ct = default) =>
        PostAsync(new JObject { ["action"] = "purgeFolder", ["folderId"] = folderId ?? string.Empty }, ct);

    public Task PurgeFamilyAsync(string familyId, CancellationToken ct = default) =>
        PostAsync(new JObject { ["action"] = "purgeFamily", ["familyId"] = familyId ?? string.Empty }, ct);

    public Task MoveFamilyAsync(string familyId, string? folderId, CancellationToken ct = default) =>
        PostAsync(new JObject
        {
            ["action"] = "moveFamily",
            ["familyId"] = familyId ?? string.Empty,
            ["folderId"] = string.IsNullOrEmpty(folderId) ? JValue.CreateNull() : folderId,
        }, ct);

    public Task DeleteFamilyAsync(string familyId, CancellationToken ct = default) =>
        PostAsync(new JObject { ["action"] = "deleteFamily", ["familyId"] = familyId ?? string.Empty }, ct);

    public Task RenameFamilyAsync(string familyId, string name, CancellationToken ct = default) =>
        PostAsync(new JObject { ["action"] = "renameFamily", ["familyId"] = familyId ?? string.Empty, ["name"] = name ?? string.Empty }, ct);

    public Task SetRecommendedAsync(string familyId, bool value, CancellationToken ct = default) =>
        PostAsync(new JObject { ["action"] = "setRecommended", ["familyId"] = familyId ?? string.Empty, ["value"] = value }, ct);

    public Task SetDeprecatedAsync(string familyId, bool value, string? note = null, CancellationToken ct = default)
    {
        var body = new JObject { ["action"] = "setDeprecated", ["familyId"] = familyId ?? string.Empty, ["value"] = value };
        // A null or empty note is left out of the body.
        if (!string.IsNullOrEmpty(note)) body["note"] = note;
        return PostAsync(body, ct);
    }

    private async Task<JObject> PostAsync(JObject body, CancellationToken ct)
    {
        (int status, string raw) = await AuthorizedCloudCall
            .PostForStatusAsync(Http, _auth, Fn, body.ToString(Newtonsoft.Json.Formatting.None), ct)
            .ConfigureAwait(false);

        JObject payload;
        try
        {
            // A blank or unparsable body becomes an empty object, so a successful reply without
            // JSON still returns and callers just find keys missing.
            payload = string.IsNullOrWhiteSpace(raw) ? new JObject() : JObject.Parse(raw);
        }
        catch (Newtonsoft.Json.JsonException)
        {
            payload = new JObject();
        }

        // The status is checked after parsing so an error reply's "error" code can go into the
        // exception.
        if (status is < 200 or >= 300)
        {
            // A string "error" field gives the code, else "http_" plus the status: a 404 with no
            // body throws "org-library renameFolder: http_404" with StatusCode NotFound.
            string code = payload["error"] is { Type: JTokenType.String } e ? (string)e! : "http_" + status;
            _logger.Warning("{Fn} {Action} {Status}: {Code}", Fn, body["action"], status, code);
            throw new HttpRequestException($"{Fn} {body["action"]}: {code}", null, (HttpStatusCode)status);
        }
        return payload;
    }
}
