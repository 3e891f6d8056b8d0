using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SynthesisCockpit.Services.Cloud.Logic.LotModels;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>
/// HTTP client for the sc-* edge functions — the Plumbob synthesis backend.
/// Authenticated through Lordador.Auth (ISupabaseAuthService supplies the
/// signed-in user's JWT). This partial: the HTTP clients and the Files
/// endpoints (presigned PUT/GET for model versions).
/// </summary>
internal sealed partial class SynthesisApiClient
{
    /// <summary>
    /// Shared by every sc-* function call; its 30-second timeout is set in the static constructor.
    /// </summary>
    private static readonly HttpClient Http;

    /// <summary>Dedicated client for the presigned-URL transfers (NOT our
    /// functions): no HttpClient timeout — the deadline comes from
    /// <see cref="FileUploadTimeout"/> on a token linked to the caller's.</summary>
    private static readonly HttpClient FileHttp;
    private static readonly System.TimeSpan FileUploadTimeout = System.TimeSpan.FromMinutes(5);

    static SynthesisApiClient()
    {
        Http = new HttpClient();
        // The timeout is infinite so a large model upload is not cut off by the client's default
        // limit. The only deadline is the linked token in PutFileAsync.
        FileHttp = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        Http.Timeout = System.TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// PUT a local file's bytes to a presigned upload URL (no auth needed, the
    /// URL is the credential). Uploads via the dedicated <see cref="FileHttp"/>
    /// client, cancelled after <see cref="FileUploadTimeout"/> or by the
    /// caller's token. Returns true on a success status; HTTP and network
    /// failures are logged and return false — never throws.
    /// </summary>
    public async Task<bool> PutFileAsync(string presignedUrl, string filePath, CancellationToken ct = default)
    {
        try
        {
            // The token is linked, so either the caller's cancellation or the five-minute deadline
            // stops the transfer.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(FileUploadTimeout);
            // The file is streamed rather than loaded into memory whole. A missing or locked file
            // throws here and is caught below, so the method returns false.
            using var stream = File.OpenRead(filePath);
            using var content = new StreamContent(stream);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using HttpResponseMessage resp = await FileHttp.PutAsync(
                presignedUrl, content, cts.Token).ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return true;
            // Only the path is logged, not the URL, because the presigned URL is itself the
            // credential.
            Serilog.Log.Warning("PutFileAsync: upload failed {Status} for {Path}",
                resp.StatusCode, filePath);
            return false;
        }
        catch (System.Exception ex)
        {
            // Cancellation, including the five-minute deadline, also lands here and returns false
            // instead of throwing.
            Serilog.Log.Warning(ex, "PutFileAsync: upload failed (network) for {Path}", filePath);
            return false;
        }
    }

    private const string FilesFn = "sc-files";

    /// <summary>Read Synthesis model versions for a project.</summary>
    public async Task<ScResult<LotModelsSnapshot>> ListLotModelsAsync(
        string projectId, CancellationToken ct = default)
    {
        (int status, JObject? j) = await CallAsync(FilesFn,
            new JObject { ["action"] = "listModels", ["projectId"] = projectId }, ct)
            .ConfigureAwait(false);
        // A 200 whose body is not a JSON object arrives with j null and fails as "http_200".
        if (status != 200 || j == null) return ScResult<LotModelsSnapshot>.Fail(ErrOf(j, status), status);
        try
        {
            // Parse exceptions become "bad_response" so the method never throws on a malformed
            // body.
            return ScResult<LotModelsSnapshot>.Success(LotModelsCodec.Parse(j), status);
        }
        catch (System.Exception ex)
        {
            LogService.Warning("listModels: unreadable response for project {ProjectId} ({Type}: {Message})",
                projectId, ex.GetType().Name, ex.Message);
            return ScResult<LotModelsSnapshot>.Fail("bad_response", status);
        }
    }

    /// <summary>Resolve a presigned GET for one model version, with the
    /// version's name, byte size and number.</summary>
    public async Task<ScResult<ScVersionDownload>> PresignVersionDownloadAsync(
        string projectId, string versionId, CancellationToken ct = default)
    {
        (int status, JObject? j) = await CallAsync(FilesFn,
            new JObject { ["action"] = "presignVersionDownload",
                ["projectId"] = projectId, ["versionId"] = versionId }, ct)
            .ConfigureAwait(false);
        // Only a non-empty JSON string counts as a URL. Null, a number or "" falls through to
        // "bad_response" below.
        if (status == 200 && j?["downloadUrl"] is Newtonsoft.Json.Linq.JValue { Type: Newtonsoft.Json.Linq.JTokenType.String } d
            && !string.IsNullOrEmpty((string)d!))
        {
            long size = 0;
            int no = 0;
            // An absent or non-numeric sizeBytes becomes -1 and is rejected below. A Float is
            // truncated by the cast, for example 1024.9 becomes 1024. A cast that overflows also
            // becomes -1.
            try { size = j["sizeBytes"]?.Type is Newtonsoft.Json.Linq.JTokenType.Integer or Newtonsoft.Json.Linq.JTokenType.Float ? (long)j["sizeBytes"]! : -1L; } catch { size = -1; }
            // Unlike the size, a missing or non-integer versionNo does not fail the call; it
            // defaults to 0.
            try { no = j["versionNo"]?.Type == Newtonsoft.Json.Linq.JTokenType.Integer ? (int)j["versionNo"]! : 0; } catch { no = 0; }
            if (size < 0)
            {
                // A usable download snapshot needs a byte size — without it the
                // caller cannot verify the file. Same error code as invalid URL.
                LogService.Warning("presignVersionDownload: missing sizeBytes for version {VersionId}", versionId);
                return ScResult<ScVersionDownload>.Fail("bad_response", status);
            }
            return ScResult<ScVersionDownload>.Success(new ScVersionDownload
            {
                DownloadUrl = (string)d!,
                Name = j["name"]?.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)j["name"]! : "",
                SizeBytes = size,
                VersionNo = no,
            }, status);
        }
        // A 200 without a usable URL reports "bad_response", not the function's own error text.
        return ScResult<ScVersionDownload>.Fail(status == 200 ? "bad_response" : ErrOf(j, status), status);
    }

}
