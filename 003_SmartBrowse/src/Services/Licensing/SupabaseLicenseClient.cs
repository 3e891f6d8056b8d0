/*
 * Calls three backend functions (activate, validate, org entitlement), each by POSTing a JSON body
 * that carries the machine fingerprint. All three go through CallAsync. CallAsync gets an access
 * token, sends it only as a Bearer header and maps the JSON reply to an ActivationOutcome. A call
 * succeeds only with a 2xx status, a non-empty token and a valid field that is not false.
 * Otherwise it fails with unauthorized, bad_response, the server's error or reason, or http_ plus
 * the status code.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Lordador.Licensing.Core;
using Serilog;

namespace SmartBrowse.Services.Licensing
{
    /// <summary>Real <see cref="ILicenseActivationClient"/> over the live Supabase backend. Tokens never enter request bodies.</summary>
    public sealed class SupabaseLicenseClient : ILicenseActivationClient
    {
        private readonly ISupabaseAuthService _auth;

        public SupabaseLicenseClient(ISupabaseAuthService auth)
        {
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
        }

        public Task<ActivationOutcome> ActivateAsync(string licenseKey, CancellationToken ct = default)
            => CallAsync("license-activate", new JObject
            {
                ["licenseKey"] = licenseKey,
                ["fingerprint"] = Fingerprint(),
                ["machineName"] = SafeMachineName(),
                ["osVersion"] = SafeOs(),
            }, ct);

        public Task<ActivationOutcome> ValidateAsync(string licenseId, CancellationToken ct = default)
            => CallAsync("license-validate", new JObject
            {
                ["licenseId"] = licenseId,
                ["fingerprint"] = Fingerprint(),
            }, ct);

        public Task<ActivationOutcome> ResolveOrgEntitlementAsync(CancellationToken ct = default)
            => CallAsync("org-entitlement", new JObject { ["fingerprint"] = Fingerprint() }, ct);

        /// <summary>
        /// Builds a fresh fingerprint on each call from the registry GUID and user SID. The
        /// captured machine name is not included.
        /// </summary>
        private static JObject Fingerprint()
        {
            MachineFingerprint fp = WindowsMachineFingerprint.Capture();
            return new JObject { ["machineGuid"] = fp.MachineGuid, ["userSid"] = fp.UserSid };
        }

        private async Task<ActivationOutcome> CallAsync(string fn, JObject body, CancellationToken ct)
        {
            string? token;
            // A throwing token fetch or an empty token fails as unauthorized before any request is
            // sent.
            try { token = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false); }
            catch { return ActivationOutcome.Fail("unauthorized", null); }
            if (string.IsNullOrEmpty(token)) return ActivationOutcome.Fail("unauthorized", null);

            // The trailing slash is trimmed so the function path joins with exactly one slash.
            string url = Lordador.Auth.Supabase.CloudEndpoint.Resolve("https://licensing-backend.example").TrimEnd('/') + "/functions/v1/" + fn;
            using var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Headers.Add("apikey", "YOUR_SUPABASE_PUBLISHABLE_KEY");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

            using HttpResponseMessage resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            // Network errors and cancellation from SendAsync are not caught here and reach the
            // caller.
            string payload = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);

            JObject json;
            // A body that is not a JSON object fails as bad_response, whatever the status.
            try { json = JObject.Parse(payload); }
            catch { return ActivationOutcome.Fail("bad_response", null); }

            string? resultToken = (string?)json["token"];
            JToken? validField = json["valid"];
            // A valid field counts only when it is a boolean. Example: {"token":"t","valid":false}
            // fails, while "valid":"no" is ignored and succeeds.
            if (resp.IsSuccessStatusCode && !string.IsNullOrEmpty(resultToken)
                && (validField == null || validField.Type != JTokenType.Boolean || (bool)validField))
            {
                return ActivationOutcome.Ok(resultToken!);
            }

            // Error takes precedence over reason. Example: a 403 with neither field gives
            // http_403.
            string err = (string?)json["error"] ?? (string?)json["reason"] ?? "http_" + ((int)resp.StatusCode);
            // Null when maxDevices is absent.
            int? maxDev = (int?)json["maxDevices"];
            Log.Warning("{Fn} failed {Status}: {Err}", fn, (int)resp.StatusCode, err);
            return ActivationOutcome.Fail(err, maxDev);
        }

        private static string? SafeMachineName()
        {
            try { return Environment.MachineName; } catch { return null; }
        }

        private static string? SafeOs()
        {
            try { return Environment.OSVersion.ToString(); } catch { return null; }
        }

        /// <summary>
        /// One shared client serves every call, so connections are reused.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
    }
}
