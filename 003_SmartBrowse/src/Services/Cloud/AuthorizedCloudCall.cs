using System.Net;
using System.Net.Http;
using Lordador.Auth.Supabase;
using Serilog;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Config;

namespace SmartBrowse.Services.Cloud;

/// <summary>
/// The shared, bearer-authorised POST to one of the suite's <c>functions/v1</c> endpoints.
/// </summary>
/// <remarks>
/// One place owns the problems every caller would otherwise repeat: building the URL, attaching the
/// apikey + bearer, and the single 401 silent-refresh-and-retry.
/// </remarks>
internal static class AuthorizedCloudCall
{
    /// <summary>
    /// Returns the raw JSON body for a 2xx, or <c>null</c> for any other status (logged at <c>Error</c>).
    /// </summary>
    public static async Task<string?> PostJsonAsync(
        HttpClient http,
        ISupabaseAuthService auth,
        string functionName,
        string bodyJson,
        ILogger logger,
        CancellationToken ct)
    {
        (int status, string body) = await PostForStatusAsync(http, auth, functionName, bodyJson, ct)
            .ConfigureAwait(false);

        // Every non-2xx collapses to null here, so callers needing the status code must use
        // PostForStatusAsync instead.
        if (status is < 200 or >= 300)
        {
            logger.Error("{Fn} {Status}: {Body}", functionName, status, body);
            return null;
        }

        return body;
    }

    /// <remarks>
    /// On a 401 the caller's own failing token is handed to the suite's
    /// <c>ForceRefreshAccessTokenAsync(staleAccessToken)</c> and the request is sent once more.
    /// </remarks>
    public static async Task<(int Status, string Body)> PostForStatusAsync(
        HttpClient http,
        ISupabaseAuthService auth,
        string functionName,
        string bodyJson,
        CancellationToken ct)
    {
        string url = SupabaseConfig.Url.TrimEnd('/') + "/functions/v1/" + functionName;
        string? token = await auth.GetAccessTokenAsync(ct).ConfigureAwait(false);
        (HttpStatusCode status, string body) = await SendAsync(http, url, token, bodyJson, ct)
            .ConfigureAwait(false);

        // Exactly one retry: a second 401 is returned as-is, so a revoked session cannot loop.
        if (status == HttpStatusCode.Unauthorized)
        {
            // Passing the token that failed lets the auth service tell a stale token from one
            // another caller has already refreshed.
            token = await auth.ForceRefreshAccessTokenAsync(token, ct).ConfigureAwait(false);
            (status, body) = await SendAsync(http, url, token, bodyJson, ct).ConfigureAwait(false);
        }

        return ((int)status, body);
    }

    private static async Task<(HttpStatusCode Status, string Body)> SendAsync(
        HttpClient http, string url, string? token, string bodyJson, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.Add("apikey", SupabaseConfig.PublishableKey);
        // A null token still sends the header with an empty bearer value; the server then answers
        // 401 and the refresh path runs.
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        req.Content = new StringContent(bodyJson, System.Text.Encoding.UTF8, "application/json");
        using HttpResponseMessage resp = await http.SendAsync(req, ct).ConfigureAwait(false);
        // The body is read for every status so error replies can be logged or parsed by the
        // caller.
        string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        return (resp.StatusCode, body);
    }
}
