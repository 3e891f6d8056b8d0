/*
 * Each public method builds a JSON body keyed by an "action" (or, for a first publication, by
 * "flow") and sends it through the private PostAsync. PostAsync posts via
 * AuthorizedCloudCall.PostForStatusAsync, parses the reply and returns it on a 2xx. On any other
 * status it throws CommunityApiException, while transport and cancellation exceptions pass through
 * uncaught. The start calls return a StagedStart, and its SubmissionId is the value that presign,
 * confirm, remove, submit and cancel bodies carry back. All instances share one static HttpClient
 * and hold the injected auth service and a logger.
 */
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Serilog;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Data.Cloud;

namespace SmartBrowse.Services.Cloud;

/// <summary>
/// <see cref="ICommunityContributionsClient"/> against the deployed community edge functions.
/// </summary>
/// <remarks>
/// A non-2xx throws <see cref="CommunityApiException"/> with the parsed payload attached.
/// <para>Auth comes from <see cref="AuthorizedCloudCall.PostForStatusAsync"/>: bearer attached, and a
/// single silent refresh on a 401.</para>
/// </remarks>
public sealed class SupabaseCommunityContributionsClient : ICommunityContributionsClient
{
    /// <summary>
    /// Every action-based call goes to this function; only StartFirstPublicationAsync uses
    /// PublishFn.
    /// </summary>
    private const string Fn = "community-contributions";
    /// <summary>
    /// Its body has "flow" but no "action", so PostAsync logs a null action for failures here.
    /// </summary>
    private const string PublishFn = "publish-family";

    /// <summary>
    /// Shared by every instance; it needs no BaseAddress because PostForStatusAsync builds the
    /// absolute URL.
    /// </summary>
    private static readonly HttpClient Http = new();

    private readonly ISupabaseAuthService _auth;
    private readonly ILogger _logger;

    public SupabaseCommunityContributionsClient(ISupabaseAuthService auth)
    {
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        // Captured once at construction, so a later reassignment of Log.Logger does not reach this
        // instance.
        _logger = Log.Logger;
    }

    public async Task<IReadOnlyList<CommunityContribution>> ListAsync(CancellationToken ct = default)
    {
        JObject payload = await PostAsync(Fn, new JObject { ["action"] = "list" }, ct).ConfigureAwait(false);
        return CloudJson.ParseContributions(payload);
    }

    public async Task<CommunityStats> GetStatsAsync(StatsPeriod period, string? familyId, CancellationToken ct = default)
    {
        var body = new JObject
        {
            ["action"] = "stats",
            ["period"] = period.ToWire(),
        };
        // A null or blank familyId leaves the key out entirely rather than sending an empty
        // string.
        if (!string.IsNullOrWhiteSpace(familyId))
            body["familyId"] = familyId;

        JObject payload = await PostAsync(Fn, body, ct).ConfigureAwait(false);
        return CloudJson.ParseCommunityStats(payload);
    }

    public async Task<StagedStart> StartFirstPublicationAsync(CommunityPublishDetails details, CancellationToken ct = default)
    {
        // A null details object throws before any request is made. Below, Name, Category and
        // RevitVersion fall back to empty strings and null Tags become an empty array. Description
        // and SourceUrl are sent as they are, so null goes out as JSON null.
        if (details is null) throw new ArgumentNullException(nameof(details));

        var body = new JObject
        {
            ["flow"] = "staged",
            ["name"] = details.Name ?? string.Empty,
            ["category"] = details.Category ?? string.Empty,
            ["description"] = details.Description,
            ["sourceUrl"] = details.SourceUrl,
            ["revitVersion"] = details.RevitVersion ?? string.Empty,
            ["tags"] = new JArray((details.Tags ?? []).ToArray()),
        };

        JObject payload = await PostAsync(PublishFn, body, ct).ConfigureAwait(false);
        return new StagedStart
        {
            FamilyId = CloudJson.Str(payload["familyId"]),
            SubmissionId = CloudJson.Str(payload["submissionId"]),
        };
    }

    public async Task<StagedStart> StartSubmissionAsync(string familyId, string revitVersion, string changelog,
        bool replacesImages, bool replacesDocuments, CancellationToken ct = default)
    {
        var body = new JObject
        {
            ["action"] = "startSubmission",
            ["familyId"] = familyId ?? string.Empty,
            ["revitVersion"] = revitVersion,
            ["changelog"] = changelog,
            ["replacesImages"] = replacesImages,
            ["replacesDocuments"] = replacesDocuments,
        };

        JObject payload = await PostAsync(Fn, body, ct).ConfigureAwait(false);
        // If the reply has no familyId, the id passed in is used. For example, passing "f1" with a
        // reply of {"submissionId":"s9"} yields FamilyId "f1" and SubmissionId "s9".
        return new StagedStart
        {
            FamilyId = CloudJson.Str(payload["familyId"] ?? familyId),
            SubmissionId = CloudJson.Str(payload["submissionId"]),
        };
    }

    public async Task<PresignedFile> PresignFileAsync(string submissionId, UploadFileSpec file, CancellationToken ct = default)
    {
        if (file is null) throw new ArgumentNullException(nameof(file));

        var body = new JObject
        {
            ["action"] = "presignFile",
            ["submissionId"] = submissionId ?? string.Empty,
            ["kind"] = file.Kind ?? string.Empty,
            ["fileName"] = file.FileName ?? string.Empty,
            ["declaredBytes"] = file.DeclaredBytes,
        };
        // These optional fields are sent only when non-empty, whereas declaredBytes is always
        // sent, even when it is zero.
        if (!string.IsNullOrEmpty(file.ContentType)) body["contentType"] = file.ContentType;
        if (!string.IsNullOrEmpty(file.Label)) body["label"] = file.Label;
        if (!string.IsNullOrEmpty(file.DocKind)) body["docKind"] = file.DocKind;
        if (!string.IsNullOrEmpty(file.Title)) body["title"] = file.Title;
        if (!string.IsNullOrEmpty(file.Sha256)) body["sha256"] = file.Sha256;

        JObject payload = await PostAsync(Fn, body, ct).ConfigureAwait(false);
        return new PresignedFile
        {
            FileId = CloudJson.Str(payload["fileId"]),
            Key = CloudJson.Str(payload["key"]),
            Url = CloudJson.Str(payload["url"]),
        };
    }

    /// <summary>
    /// The reply payload is discarded; a non-2xx still faults the returned Task with
    /// CommunityApiException.
    /// </summary>
    public Task ConfirmFileAsync(string submissionId, string fileId, CancellationToken ct = default) =>
        PostAsync(Fn, new JObject
        {
            ["action"] = "confirmFile",
            ["submissionId"] = submissionId ?? string.Empty,
            ["fileId"] = fileId ?? string.Empty,
        }, ct);

    public Task RemoveFileAsync(string submissionId, string fileId, CancellationToken ct = default) =>
        PostAsync(Fn, new JObject
        {
            ["action"] = "removeFile",
            ["submissionId"] = submissionId ?? string.Empty,
            ["fileId"] = fileId ?? string.Empty,
        }, ct);

    public Task SubmitAsync(string submissionId, CancellationToken ct = default) =>
        PostAsync(Fn, new JObject
        {
            ["action"] = "submit",
            ["submissionId"] = submissionId ?? string.Empty,
        }, ct);

    public Task CancelSubmissionAsync(string submissionId, CancellationToken ct = default) =>
        PostAsync(Fn, new JObject
        {
            ["action"] = "cancelSubmission",
            ["submissionId"] = submissionId ?? string.Empty,
        }, ct);

    public Task UpdateDetailsAsync(string familyId, DetailsPatch patch, CancellationToken ct = default)
    {
        var body = new JObject
        {
            ["action"] = "updateDetails",
            ["familyId"] = familyId ?? string.Empty,
        };

        // A null field means "leave unchanged", and a Clear flag wins over any value by sending an
        // empty string. For example, ClearCategory true with Category "Doors" sends category "".
        // Name has no clear flag, and an empty Tags list sends [] while null Tags sends nothing.
        if (patch is not null)
        {
            if (patch.Name is not null) body["name"] = patch.Name;
            if (patch.ClearDescription) body["description"] = string.Empty;
            else if (patch.Description is not null) body["description"] = patch.Description;
            if (patch.ClearCategory) body["category"] = string.Empty;
            else if (patch.Category is not null) body["category"] = patch.Category;
            if (patch.ClearSourceUrl) body["sourceUrl"] = string.Empty;
            else if (patch.SourceUrl is not null) body["sourceUrl"] = patch.SourceUrl;
            if (patch.Tags is not null) body["tags"] = new JArray(patch.Tags.ToArray());
        }

        return PostAsync(Fn, body, ct);
    }

    public Task WithdrawAsync(string familyId, CancellationToken ct = default) =>
        PostAsync(Fn, new JObject
        {
            ["action"] = "withdraw",
            ["familyId"] = familyId ?? string.Empty,
        }, ct);

    public Task RepublishAsync(string familyId, CancellationToken ct = default) =>
        PostAsync(Fn, new JObject
        {
            ["action"] = "republish",
            ["familyId"] = familyId ?? string.Empty,
        }, ct);

    public Task DeleteAsync(string familyId, CancellationToken ct = default) =>
        PostAsync(Fn, new JObject
        {
            ["action"] = "delete",
            ["familyId"] = familyId ?? string.Empty,
        }, ct);

    /// <summary>
    /// This is the single path for every call, so its parse-then-check order applies to all
    /// methods.
    /// </summary>
    private async Task<JObject> PostAsync(string functionName, JObject body, CancellationToken ct)
    {
        (int status, string raw) = await AuthorizedCloudCall
            .PostForStatusAsync(Http, _auth, functionName, body.ToString(Newtonsoft.Json.Formatting.None), ct)
            .ConfigureAwait(false);

        // The body is parsed before the status check so that error replies can also be attached to
        // the exception.
        JObject payload;
        try
        {
            // A blank reply becomes an empty object, so void actions that return no body still
            // succeed.
            payload = string.IsNullOrWhiteSpace(raw) ? new JObject() : JObject.Parse(raw);
        }
        catch (Newtonsoft.Json.JsonException ex)
        {
            _logger.Warning(ex, "{Fn} {Action}: unparsable response body", functionName, body["action"]);
            // An unparsable body is not fatal. On a 2xx the caller gets an empty payload and reads
            // empty fields; on a non-2xx the error code becomes empty.
            payload = new JObject();
        }

        if (status is < 200 or >= 300)
        {
            // The code is taken only when "error" is a JSON string. For example, a 404 with
            // {"error":"not_found"} throws CommunityApiException(404, "not_found", payload), while
            // {"error":{...}} gives code "".
            string code = payload["error"] is { Type: Newtonsoft.Json.Linq.JTokenType.String } e ? (string)e! : string.Empty;
            _logger.Warning("{Fn} {Action} {Status}: {Code}", functionName, body["action"], status, code);
            throw new CommunityApiException(status, code, payload);
        }

        return payload;
    }
}
