/*
 * Calls the cloud backend's edge functions over HTTP. Most calls build a small JSON body, attach
 * the anon key as an apikey header and a bearer token fetched from the injected auth service, and
 * post to /functions/v1/<name>. A non-success status is logged and then thrown as an exception,
 * except for the notification calls, which swallow failures. All requests, including the
 * unauthenticated presigned GET and PUT calls, share one static HttpClient. Publishing has two
 * phases: publish-family returns a family id and presigned upload URLs, and the .rfa, optional
 * thumbnail and optional PDF bytes are then PUT directly to those URLs.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Lordador.Auth.Supabase;
using SmartBrowse.Models;
using SmartBrowse.UI.Data.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;

namespace SmartBrowse.Services.DalrebexBrowse;

/// <summary>
/// Lordador Browse Cloud client. The Supabase session comes from the
/// shared Lordador.Auth.Supabase store.
/// </summary>
public sealed class DalrebexApiClient : IDalrebexApiClient
{
    /// <summary>
    /// Evaluated on each access, so every request builds its URL from the current result of
    /// CloudEndpoint.Resolve. Callers trim a trailing slash before appending the function path, so
    /// a base ending in '/' still yields a single slash.
    /// </summary>
    private static string SupabaseUrl => Lordador.Auth.Supabase.CloudEndpoint.Resolve("https://your-project.supabase.example");
    /// <summary>
    /// Sent as the apikey header on each request this class builds itself. The user's identity
    /// travels separately in the bearer token. GetCloudNotificationsAsync does not use this
    /// constant, because its headers are set inside AuthorizedCloudCall.
    /// </summary>
    private const string SupabaseAnonKey = "YOUR_SUPABASE_PUBLISHABLE_KEY";

    private readonly ILogger _logger;
    private readonly ISupabaseAuthService _auth;

    public DalrebexApiClient(ISupabaseAuthService auth)
    {
        // Most request paths need a token from _auth, so a missing service fails here at
        // construction rather than at the first network call.
        _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        _logger = Log.Logger;
    }

    /// <summary>
    /// Headers are set on each HttpRequestMessage rather than on the shared client. That keeps the
    /// anon key and bearer token off the presigned storage requests that reuse the same client.
    /// </summary>
    private static readonly HttpClient Http = new();

    // ── Search (PostgREST) ──────────────────────────────────────────

    public Task<IReadOnlyList<CloudFamily>> SearchAsync(
        CloudScope scope,
        string? query = null,
        string? discipline = null,
        string? category = null,
        int page = 1,
        CancellationToken ct = default)
    {
        _logger.Debug("DalrebexBrowse search: scope={S} q={Q}", scope, query);
        // The UI works with an empty result.
        return Task.FromResult<IReadOnlyList<CloudFamily>>(new List<CloudFamily>());
    }

    // ── Download ────────────────────────────────────────────────────

    public async Task<string> GetDownloadUrlAsync(
        string familyId,
        string? versionId = null,
        CancellationToken ct = default)
    {
        // Blank ids fail before any token fetch or network traffic.
        if (string.IsNullOrWhiteSpace(familyId)) throw new ArgumentException("familyId required", nameof(familyId));

        // The token is fetched on every call rather than stored, so each request uses whatever the
        // shared store hands out at that moment.
        var token = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        // GetDatasheetUrlAsync posts to this same function, sending a kind field instead of
        // source.
        var url = $"{SupabaseUrl.TrimEnd('/')}/functions/v1/download-family";
        var body = new JObject
        {
            ["familyId"] = familyId,
            ["source"] = "plugin"
        };
        // Omitting versionId leaves the version choice to the server. A whitespace-only id counts
        // as absent, just like null.
        if (!string.IsNullOrWhiteSpace(versionId)) body["versionId"] = versionId;
        // Requested Revit year rides along so the server favors a same-year version.
        var requestedYear = RevitYear.Normalize(RevitContext.VersionNumber);
        // When normalization yields an empty string the field is omitted entirely, so the server
        // gets no year hint rather than an empty one.
        if (requestedYear.Length > 0) body["revitVersion"] = requestedYear;

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("apikey", SupabaseAnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read before the status check so that on failure it can be logged and
        // inspected for an error code.
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            _logger.Error("download-family EF failed {Status}: {Body}", (int)resp.StatusCode, text);
            // EF signals "exists, but not for this Revit year" with a 404 +
            // version_not_found; surface it as a typed error.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound
                && CloudJson.ErrorCode(text) == "version_not_found")
            {
                // Lets callers tell a missing same-year version apart from every other failure,
                // which surfaces as InvalidOperationException carrying the raw response text.
                throw new VersionNotFoundException(familyId, versionId);
            }
            throw new InvalidOperationException($"Download failed: {text}");
        }

        // A success body without downloadUrl yields an empty string rather than null. A non-JSON
        // success body throws from Parse.
        var jo = JObject.Parse(text);
        return (string?)jo["downloadUrl"] ?? string.Empty;
    }

    // ── Datasheet PDF ───────────────────────────────────────────────

    /// <summary>
    /// Fetches a short-lived presigned URL for the family's datasheet PDF.
    /// Returns an empty string if no datasheet is attached.
    /// </summary>
    public async Task<string> GetDatasheetUrlAsync(
        string familyId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(familyId)) throw new ArgumentException("familyId required", nameof(familyId));

        var token = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        var url = $"{SupabaseUrl.TrimEnd('/')}/functions/v1/download-family";
        var body = new JObject
        {
            ["familyId"] = familyId,
            ["kind"] = "datasheet"
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("apikey", SupabaseAnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // This 404 test runs before the general success check, so any not-found response returns
        // empty whatever its body. In contrast, GetDownloadUrlAsync treats a 404 as an error.
        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
            return string.Empty; // No datasheet — let caller decide what to do.
        if (!resp.IsSuccessStatusCode)
        {
            _logger.Error("download-family[datasheet] EF failed {Status}: {Body}", (int)resp.StatusCode, text);
            throw new InvalidOperationException($"Datasheet failed: {text}");
        }

        var jo = JObject.Parse(text);
        // A missing datasheetUrl field also returns empty, so callers cannot tell it apart from a
        // 404.
        return (string?)jo["datasheetUrl"] ?? string.Empty;
    }

    /// <summary>
    /// Convenience: gets presigned URL + downloads bytes → writes to temp file → returns path.
    /// </summary>
    public async Task<string> DownloadDatasheetAsync(
        string familyId,
        CancellationToken ct = default)
    {
        // An empty URL, from a 404 or a missing field, short-circuits to an empty path. Callers
        // therefore test for empty rather than catching.
        var url = await GetDatasheetUrlAsync(familyId, ct).ConfigureAwait(false);
        if (string.IsNullOrEmpty(url)) return string.Empty;

        byte[] bytes;
        // Presigned URL — no auth header needed.
        using (var dlResp = await Http.GetAsync(url, ct).ConfigureAwait(false))
        {
            if (!dlResp.IsSuccessStatusCode)
            {
                _logger.Error("Datasheet download failed {Status} for {Family}", (int)dlResp.StatusCode, familyId);
                throw new InvalidOperationException("Datasheet download failed: " + ((int)dlResp.StatusCode));
            }
            // The whole PDF is buffered in memory before being written to disk.
            bytes = await dlResp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        }

        var tempDir = Path.Combine(Path.GetTempPath(), "Lordador", "Datasheets");
        Directory.CreateDirectory(tempDir);
        // Files are named by family id alone, so family "abc" lands at
        // <temp>/Lordador/Datasheets/abc.pdf. A repeat download overwrites the earlier file, and
        // nothing here deletes it.
        var filePath = Path.Combine(tempDir, familyId + ".pdf");
        File.WriteAllBytes(filePath, bytes);
        return filePath;
    }

    // ── Rating ──────────────────────────────────────────────────────

    /// <summary>
    /// Sets (or updates) the caller's star rating for a family via
    /// <c>rate-family</c>. Returns the recomputed average + count.
    /// </summary>
    public async Task<RatingResult> RateFamilyAsync(
        string familyId,
        int stars,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(familyId)) throw new ArgumentException("familyId required", nameof(familyId));

        var token = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        var url = $"{SupabaseUrl.TrimEnd('/')}/functions/v1/rate-family";
        // stars is sent exactly as the caller passed it.
        var body = new JObject { ["familyId"] = familyId, ["stars"] = stars };

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("apikey", SupabaseAnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            _logger.Error("rate-family EF failed {Status}: {Body}", (int)resp.StatusCode, text);
            throw new InvalidOperationException($"Rating failed: {text}");
        }

        var jo = JObject.Parse(text);
        // Missing fields fall back to an average of 0 and a count of 0.
        return new RatingResult
        {
            Average = (double?)jo["ratingAverage"] ?? 0,
            Count = (int?)jo["ratingCount"] ?? 0
        };
    }

    // ── Follow + notifications ──────────────────────────────────────

    /// <summary>
    /// Follows / unfollows a manufacturer via
    /// <c>follow-manufacturer</c>. Returns the new state + follower count.
    /// </summary>
    public async Task<FollowResult> FollowManufacturerAsync(
        string manufacturerId,
        bool follow,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(manufacturerId)) throw new ArgumentException("manufacturerId required", nameof(manufacturerId));

        var token = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        var url = $"{SupabaseUrl.TrimEnd('/')}/functions/v1/follow-manufacturer";
        var body = new JObject { ["manufacturerId"] = manufacturerId, ["follow"] = follow };

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("apikey", SupabaseAnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            _logger.Error("follow-manufacturer EF failed {Status}: {Body}", (int)resp.StatusCode, text);
            throw new InvalidOperationException($"Follow failed: {text}");
        }

        var jo = JObject.Parse(text);
        return new FollowResult
        {
            Following = (bool?)jo["following"] ?? follow,
            FollowerCount = (int?)jo["followerCount"] ?? 0
        };
    }

    /// <summary>
    /// Marks an inbox surface as viewed via the <c>markSeen</c> action of
    /// <c>manufacturer-notifications</c>.
    /// </summary>
    public async Task MarkManufacturerNotificationsSeenAsync(
        string surface,
        CancellationToken ct = default)
    {
        var token = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        var url = $"{SupabaseUrl.TrimEnd('/')}/functions/v1/manufacturer-notifications";
        var body = new JObject { ["action"] = "markSeen" };
        // No argument check here: a null or empty surface simply leaves the field out, and the
        // request still goes out.
        if (!string.IsNullOrEmpty(surface)) body["surface"] = surface;

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("apikey", SupabaseAnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        // Only the failure path reads the body, and only so it can be logged.
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            _logger.Error("manufacturer-notifications[markSeen] failed {Status}: {Body}",
                (int)resp.StatusCode, text);
            // intentionally not throwing — caller's UI stays useful even on
            // transient failure.
        }
    }

    /// <summary>
    /// Pulls the cloud-inbox feed for the given surface. Returns an empty feed
    /// on failure.
    /// </summary>
    public async Task<CloudNotificationFeed> GetCloudNotificationsAsync(
        string surface,
        bool includeCreatorFamilies,
        CancellationToken ct = default)
    {
        // Every failure inside, including cancellation and JSON parse errors, is logged as a
        // warning and replaced with an empty feed. This method therefore never throws to its
        // caller.
        try
        {
            var body = new JObject { ["action"] = "list" };
            if (!string.IsNullOrEmpty(surface)) body["surface"] = surface;
            // Set only when true, so false and an absent flag look the same to the server.
            if (includeCreatorFamilies) body["includeCreatorFamilies"] = true;

            var bodyText = body.ToString(Formatting.None);
            // Unlike the other calls, token and header handling is delegated to
            // AuthorizedCloudCall. A null result maps to an empty feed below.
            var text = await AuthorizedCloudCall.PostJsonAsync(
                Http, _auth, "manufacturer-notifications", bodyText, _logger, ct).ConfigureAwait(false);
            return text is null
                ? new CloudNotificationFeed()
                : CloudJson.ParseNotifications(JObject.Parse(text));
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "manufacturer-notifications (v2) failed");
            return new CloudNotificationFeed();
        }
    }

    /// <summary>
    /// Reports a family for policy review via <c>report-family</c>.
    /// </summary>
    public async Task ReportFamilyAsync(
        string familyId,
        string reportType,
        string description,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(familyId)) throw new ArgumentException("familyId required", nameof(familyId));

        var token = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        var url = $"{SupabaseUrl.TrimEnd('/')}/functions/v1/report-family";
        // A null description is sent as an empty string. reportType is passed through unchanged.
        var body = new JObject
        {
            ["familyId"] = familyId,
            ["reportType"] = reportType,
            ["description"] = description ?? string.Empty
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("apikey", SupabaseAnonKey);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            _logger.Error("report-family EF failed {Status}: {Body}", (int)resp.StatusCode, text);
            throw new InvalidOperationException($"Report failed: {text}");
        }
    }

    // ── Publish (EF → presigned R2 upload) ──────────────────────────

    public async Task<string> PublishAsync(
        PublishRequest request,
        CancellationToken ct = default)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        // Only the .rfa is required. Thumbnail and PDF paths that are blank or point to absent
        // files are skipped below without error.
        if (string.IsNullOrWhiteSpace(request.FamilyDocPath) || !File.Exists(request.FamilyDocPath))
            throw new FileNotFoundException("Family .rfa not found.", request.FamilyDocPath);

        // 1) Gather artifacts + checksum.
        var rfaBytes = File.ReadAllBytes(request.FamilyDocPath);
        // Hashed over the same byte array that is later PUT, so the declared hash and sizeBytes
        // match the uploaded content exactly.
        var rfaSha256 = Sha256Hex(rfaBytes);

        byte[]? thumbBytes = null;
        if (!string.IsNullOrWhiteSpace(request.ImagePath) && File.Exists(request.ImagePath))
            thumbBytes = File.ReadAllBytes(request.ImagePath);

        byte[]? pdfBytes = null;
        if (!string.IsNullOrWhiteSpace(request.PdfPath) && File.Exists(request.PdfPath))
            pdfBytes = File.ReadAllBytes(request.PdfPath);

        // 2) Initiate — EF request body.
        var body = new JObject
        {
            ["name"] = request.Name,
            ["category"] = NullIfEmpty(request.Category),
            ["scope"] = request.Scope == PublishScope.Community ? "community" : "organization",
            ["discipline"] = NullIfEmpty(request.Discipline),
            ["lod"] = NullIfEmpty(request.Lod),
            ["revitVersion"] = NullIfEmpty(request.RevitVersion),
            ["description"] = NullIfEmpty(request.Description),
            ["sourceUrl"] = NullIfEmpty(request.SourceUrl),
            ["manufacturerId"] = NullIfEmpty(request.ManufacturerId),
            ["folderId"] = NullIfEmpty(request.FolderId),
            ["tags"] = new JArray(ParseTags(request.Tags)),
            ["rfa"] = new JObject
            {
                ["fileName"] = Path.GetFileName(request.FamilyDocPath),
                ["sizeBytes"] = rfaBytes.Length,
                ["sha256"] = rfaSha256,
                ["contentType"] = "application/octet-stream"
            }
        };

        // Descriptors are added only for artifacts whose bytes were read. The upload step below
        // looks up uploads.thumb and uploads.pdf only for those same artifacts.
        if (thumbBytes != null)
        {
            body["thumb"] = new JObject
            {
                ["fileName"] = Path.GetFileName(request.ImagePath!),
                ["sizeBytes"] = thumbBytes.Length,
                ["contentType"] = "image/png"
            };
        }
        if (pdfBytes != null)
        {
            body["pdf"] = new JObject
            {
                ["fileName"] = Path.GetFileName(request.PdfPath!),
                ["sizeBytes"] = pdfBytes.Length,
                ["contentType"] = "application/pdf"
            };
        }

        var token = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        var url = $"{SupabaseUrl.TrimEnd('/')}/functions/v1/publish-family";

        string? familyId;
        JObject? uploads;
        // The initiate request and its response are scoped to this block, so both are disposed
        // before the uploads begin.
        using (var req = new HttpRequestMessage(HttpMethod.Post, url))
        {
            req.Headers.Add("apikey", SupabaseAnonKey);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var respText = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.Error("Publish EF failed {Status}: {Body}", (int)resp.StatusCode, respText);
                // EF signals the publisher cap with HTTP 413 + error 'quota_exceeded'.
                if (resp.StatusCode == System.Net.HttpStatusCode.RequestEntityTooLarge)
                {
                    string? errCode = null;
                    // A 413 whose body is not JSON leaves errCode null and falls through to the
                    // generic exception.
                    try { errCode = (string?)JObject.Parse(respText)["error"]; } catch { /* opaque */ }
                    // Only a 413 carrying the exact, case-sensitive code quota_exceeded maps to
                    // the typed exception. Any other 413 gets InvalidOperationException.
                    if (string.Equals(errCode, "quota_exceeded", StringComparison.Ordinal))
                    {
                        throw new PublishQuotaExceededException();
                    }
                }
                throw new InvalidOperationException($"Publish failed: {respText}");
            }

            var jo = JObject.Parse(respText);
            familyId = (string?)jo["familyId"];
            // A missing uploads object leaves this null, which makes the mandatory rfa PUT below
            // throw "Missing presigned upload URL".
            uploads = jo["uploads"] as JObject;
        }

        // 3) Upload each artifact to its presigned URL.
        await PutAsync((string?)uploads?["rfa"]?["url"], rfaBytes, "application/octet-stream", ct).ConfigureAwait(false);
        // Thumbnail and PDF URLs are optional: if the server gave none, that upload is skipped
        // silently, unlike the rfa upload, which requires its URL.
        if (thumbBytes != null)
        {
            var putUrl = (string?)uploads?["thumb"]?["url"];
            if (!string.IsNullOrEmpty(putUrl)) await PutAsync(putUrl, thumbBytes, "image/png", ct).ConfigureAwait(false);
        }
        if (pdfBytes != null)
        {
            var putUrl = (string?)uploads?["pdf"]?["url"];
            if (!string.IsNullOrEmpty(putUrl)) await PutAsync(putUrl, pdfBytes, "application/pdf", ct).ConfigureAwait(false);
        }

        _logger.Information("Published family {Name} → {Id} (scope {Scope})", request.Name, familyId, request.Scope);
        // Presigned PUTs are the entire handshake — no server-side confirm step.
        return familyId!;
    }

    public Task ConfirmUploadAsync(string familyId, CancellationToken ct = default) => Task.CompletedTask;

    public Task UpdateStatusAsync(string familyId, CloudFamilyStatus status, string? note = null, CancellationToken ct = default)
    {
        _logger.Debug("DalrebexBrowse status update: {Id} → {S}", familyId, status);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the bytes in a single request with no auth headers, since the presigned URL carries
    /// its own authorization. Any non-success status throws with the storage response text.
    /// </summary>
    private static async Task PutAsync(string? url, byte[] bytes, string contentType, CancellationToken ct)
    {
        // Throws instead of skipping, which is why callers check optional URLs before calling.
        if (string.IsNullOrEmpty(url)) throw new InvalidOperationException("Missing presigned upload URL.");
        using var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using var resp = await Http.PutAsync(url, content, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            throw new InvalidOperationException($"R2 upload failed ({(int)resp.StatusCode}): {body}");
        }
    }

    /// <summary>
    /// Produces a lowercase hex digest: the 32 hash bytes become 64 characters, and a byte 0x0A is
    /// written as "0a".
    /// </summary>
    private static string Sha256Hex(byte[] data)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(data);
        var sb = new System.Text.StringBuilder(hash.Length * 2);
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Splits on commas, semicolons and spaces, so multi-word tags become separate tags. Duplicates
    /// are dropped case-insensitively, keeping the first spelling: "Door, door;Steel  " yields
    /// ["Door", "Steel"].
    /// </summary>
    private static string[] ParseTags(string? tags)
    {
        if (string.IsNullOrWhiteSpace(tags)) return Array.Empty<string>();
        return tags
            .Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim())
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Blank or whitespace-only strings become JSON null rather than "". Other strings are trimmed,
    /// so "  LOD 300 " is sent as "LOD 300".
    /// </summary>
    private static JToken NullIfEmpty(string? s) =>
        string.IsNullOrWhiteSpace(s) ? JValue.CreateNull() : new JValue(s.Trim());
}
