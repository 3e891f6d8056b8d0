using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Serilog;

namespace SynthesisCockpit.Services.Cloud;

/// <summary>
/// HTTP client for the sc-* edge functions — the Plumbob synthesis backend.
/// Authenticated through Lordador.Auth (ISupabaseAuthService supplies the
/// signed-in user's JWT). This partial: the transport.
/// </summary>
internal sealed partial class SynthesisApiClient
{
    private readonly ISupabaseAuthService _auth;

    /// <summary>
    /// The auth service is asked for a fresh token on every call, not once here.
    /// </summary>
    public SynthesisApiClient(ISupabaseAuthService auth)
    {
        _auth = auth;
    }

    // ======================================================= transport

    /// <summary>POST an action to an sc-* function with the user's JWT.
    /// Returns (httpStatus, parsedBody-or-null). Never throws — a missing
    /// session maps to (401, null), transport errors to (0, null).</summary>
    private async Task<(int Status, JObject? Body)> CallAsync(
        string fn, JObject body, CancellationToken ct)
    {
        string jwt;
        // Any failure to get a token, including cancellation, is reported as 401 and no request is
        // sent.
        try { jwt = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false); }
        catch (Exception ex)
        {
            Log.Warning(ex, "sc call {Fn}: no session", fn);
            return (401, null);
        }

        // TrimEnd ensures exactly one slash before "/functions/v1/".
        string baseUrl = Lordador.Auth.Supabase.CloudEndpoint.Resolve("https://synthesis-backend.example").TrimEnd('/');
        string url = baseUrl + "/functions/v1/" + fn;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("apikey", "YOUR_SUPABASE_PUBLISHABLE_KEY");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
            using HttpResponseMessage resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            // The body is read for every status, so error responses still yield their "error"
            // field for ErrOf.
            string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            JObject? parsed = null;
            // A non-JSON body, or a JSON array, leaves parsed null while the real status is still
            // returned.
            try { parsed = JObject.Parse(json); } catch { /* non-JSON error page */ }
            return ((int)resp.StatusCode, parsed);
        }
        catch (Exception ex)
        {
            // Network errors and cancellation both map to status 0, which ErrOf reports as
            // "network".
            Log.Warning(ex, "sc call {Fn} failed (network)", fn);
            return (0, null);
        }
    }

    /// <summary>
    /// The function's own "error" string wins. Otherwise, for example, status 0 gives "network" and
    /// 404 gives "http_404".
    /// </summary>
    private static string ErrOf(JObject? j, int status) =>
        (string?)j?["error"] ?? (status == 0 ? "network" : "http_" + status);
}
