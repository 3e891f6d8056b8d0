using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Serilog;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Data.Cloud;

namespace SmartBrowse.Services.Cloud;

/// <summary>
/// The shared call skeleton behind the call-and-parse cloud clients (such as <c>account-overview</c>):
/// build the body, POST it through the suite-owned bearer transport, parse the reply, and fold every
/// outcome into a <see cref="CloudResult{T}"/>.
/// </summary>
/// <remarks>
/// <para>A missing auth service or an expired session (<see cref="SupabaseSessionExpiredException"/>)
/// becomes <c>unauthorized</c> with status 401.</para>
/// <para>A caller cancellation becomes <c>cancelled</c>. A cancellation that did <b>not</b> come from
/// the caller falls through to the <c>network</c> fallback: a timed-out request is a transport
/// failure, and collapsing it into a caller cancellation would hide it from the diagnostics.</para>
/// </remarks>
internal static class CloudCall
{
    public static async Task<CloudResult<T>> InvokeAsync<T>(
        HttpClient http,
        ISupabaseAuthService? auth,
        string functionName,
        JObject body,
        Func<JObject, T> map,
        ILogger logger,
        CancellationToken ct)
    {
        // With no auth service there is nothing to send, so this mirrors the expired-session
        // result without touching the network.
        if (auth is null) return CloudResult<T>.Fail("unauthorized", 401);
        try
        {
            (int status, string reply) = await AuthorizedCloudCall
                .PostForStatusAsync(http, auth, functionName, body.ToString(Formatting.None), ct)
                .ConfigureAwait(false);
            // The server's error code is preferred; with none, the status is used, e.g. a bare 503
            // becomes "http_503".
            if (status is < 200 or >= 300)
            {
                string code = CloudJson.ErrorCode(reply);
                logger.Warning("{Fn} {Status}: {Code}", functionName, status, code);
                return CloudResult<T>.Fail(code.Length > 0 ? code : "http_" + status, status);
            }
            JObject payload;
            // An empty 2xx body maps from an empty object rather than failing, so functions that
            // return nothing still succeed.
            try { payload = string.IsNullOrWhiteSpace(reply) ? [] : JObject.Parse(reply); }
            catch (JsonException ex)
            {
                logger.Warning(ex, "{Fn}: unparsable 2xx body", functionName);
                // The 2xx status is kept on the failure so diagnostics show the server claimed
                // success.
                return CloudResult<T>.Fail("bad_response", status);
            }
            return CloudResult<T>.Success(map(payload));
        }
        catch (SupabaseSessionExpiredException)
        {
            return CloudResult<T>.Fail("unauthorized", 401);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return CloudResult<T>.Fail("cancelled", 0);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "{Fn} call failed", functionName);
            return CloudResult<T>.Fail("network", 0);
        }
    }
}
