/*
 * Wraps the Supabase GoTrue REST endpoints over one HttpClient rooted at Url/auth/v1/. Password
 * sign-in, sign-up, refresh and PKCE code exchange all POST JSON through PostSessionAsync. That
 * method adds the apikey header, turns transport failures into network exceptions and error bodies
 * into SupabaseAuthException, and returns a session only when both tokens are present.
 * GetUserAsync and SignOutAsync send the access token as a Bearer header, and BuildAuthorizeUri
 * only builds the browser URL without sending any request.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lordador.Auth.Supabase
{
    /// <summary>
    /// Thin client over the Supabase GoTrue REST endpoints.
    /// Stateless: every call takes tokens explicitly and returns a fresh result.
    /// </summary>
    public sealed class SupabaseAuthClient : ISupabaseAuthClient
    {
        /// <summary>
        /// Shared by all calls; its BaseAddress is fixed in the constructor, and every request path
        /// is relative to it.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Sent as the apikey header on every request, with or without a Bearer token.
        /// </summary>
        private readonly string _apiKey;

        public SupabaseAuthClient(SupabaseAuthOptions options, HttpClient? http = null)
        {
            if (options is null) throw new ArgumentNullException(nameof(options));
            if (string.IsNullOrWhiteSpace(options.Url)) throw new ArgumentException("Supabase Url is required.", nameof(options));
            if (string.IsNullOrWhiteSpace(options.PublishableKey)) throw new ArgumentException("Supabase PublishableKey is required.", nameof(options));

            // .NET Framework 4.8 defaults to TLS 1.0/1.1 only; Supabase requires TLS 1.2.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            _apiKey = options.PublishableKey;
            // An injected HttpClient gets its BaseAddress overwritten, and HttpClient throws
            // InvalidOperationException if that happens after it has already sent a request.
            _http = http ?? new HttpClient();
            // The trailing slash matters: relative paths such as token?grant_type=password resolve
            // under auth/v1 instead of replacing its last segment. A Url ending in / is trimmed
            // first, so it does not produce a double slash.
            _http.BaseAddress = new Uri(options.Url.TrimEnd('/') + "/auth/v1/");
        }

        public async Task<SupabaseSession?> SignInWithPasswordAsync(string email, string password, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(email)) throw new ArgumentException("Email is required.", nameof(email));
            // The password is checked with IsNullOrEmpty, not IsNullOrWhiteSpace, so an all-space
            // password is sent unchanged.
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.", nameof(password));

            // Building the body with JObject escapes quotes and control characters in the values.
            var body = new JObject { ["email"] = email, ["password"] = password };
            return await PostSessionAsync("token?grant_type=password", body, ct).ConfigureAwait(false);
        }

        public async Task<SupabaseSession?> SignUpWithPasswordAsync(string email, string password, IDictionary<string, object?>? metadata = null, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(email)) throw new ArgumentException("Email is required.", nameof(email));
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.", nameof(password));

            var body = new JObject { ["email"] = email, ["password"] = password };
            // Metadata goes under data only when it is non-empty; an empty dictionary sends no
            // data key.
            if (metadata != null && metadata.Count > 0)
                body["data"] = JObject.FromObject(metadata);

            // A sign-up the server accepts without issuing tokens surfaces as a
            // SupabaseAuthException from PostSessionAsync, not as null.
            return await PostSessionAsync("signup", body, ct).ConfigureAwait(false);
        }

        public async Task<SupabaseSession?> RefreshSessionAsync(string refreshToken, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(refreshToken)) throw new ArgumentException("Refresh token is required.", nameof(refreshToken));

            var body = new JObject { ["refresh_token"] = refreshToken };
            return await PostSessionAsync("token?grant_type=refresh_token", body, ct).ConfigureAwait(false);
        }

        public async Task<SupabaseUser?> GetUserAsync(string accessToken, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(accessToken)) throw new ArgumentException("Access token is required.", nameof(accessToken));

            using (var req = new HttpRequestMessage(HttpMethod.Get, "user"))
            {
                // Transport failures in this method reach the caller as raw HttpClient exceptions,
                // not as network SupabaseAuthExceptions, because only PostSessionAsync wraps them.
                req.Headers.Add("apikey", _apiKey);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

                using (HttpResponseMessage resp = await _http.SendAsync(req, ct).ConfigureAwait(false))
                {
                    string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode) throw BuildError(resp.StatusCode, json);
                    // A literal JSON null body gives null here and is reported with the actual
                    // status code.
                    return JsonConvert.DeserializeObject<SupabaseUser>(json)
                           ?? throw new SupabaseAuthException("Empty user response.", resp.StatusCode);
                }
            }
        }

        public async Task SignOutAsync(string accessToken, CancellationToken ct = default)
        {
            // Server-side revocation is best-effort: local state is already cleared by the caller.
            if (string.IsNullOrWhiteSpace(accessToken)) return;

            using (var req = new HttpRequestMessage(HttpMethod.Post, "logout?scope=local"))
            {
                req.Headers.Add("apikey", _apiKey);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                req.Content = new StringContent("{}", Encoding.UTF8, "application/json");

                try
                {
                    // The response status is never checked; the using only disposes it, so a
                    // server rejection of the logout goes unnoticed.
                    using (await _http.SendAsync(req, ct).ConfigureAwait(false)) { }
                }
                catch (HttpRequestException) { /* offline sign-out still succeeds locally */ }
            }
        }

        public Uri BuildAuthorizeUri(string provider, Uri redirectTo, string codeChallenge)
        {
            if (string.IsNullOrWhiteSpace(provider)) throw new ArgumentException("Provider is required.", nameof(provider));
            if (redirectTo is null) throw new ArgumentNullException(nameof(redirectTo));
            if (string.IsNullOrWhiteSpace(codeChallenge)) throw new ArgumentException("Code challenge is required.", nameof(codeChallenge));

            // Each value is percent-escaped, so the colons and slashes of the redirect URI arrive
            // as %3A and %2F. The method value s256 is sent exactly as written.
            string target = "authorize?provider=" + Uri.EscapeDataString(provider)
                + "&redirect_to=" + Uri.EscapeDataString(redirectTo.AbsoluteUri)
                + "&code_challenge=" + Uri.EscapeDataString(codeChallenge)
                + "&code_challenge_method=s256";
            // Resolved against BaseAddress, which gives Url/auth/v1/authorize with this query.
            return new Uri(_http.BaseAddress, target);
        }

        public async Task<SupabaseSession?> ExchangeCodeForSessionAsync(string authCode, string codeVerifier, CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(authCode)) throw new ArgumentException("Auth code is required.", nameof(authCode));
            if (string.IsNullOrWhiteSpace(codeVerifier)) throw new ArgumentException("Code verifier is required.", nameof(codeVerifier));

            var body = new JObject { ["auth_code"] = authCode, ["code_verifier"] = codeVerifier };
            // The verifier must be the one whose S256 challenge went into BuildAuthorizeUri for
            // this code.
            return await PostSessionAsync("token?grant_type=pkce", body, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Either returns a session that has both tokens or throws; it never returns null.
        /// </summary>
        private async Task<SupabaseSession?> PostSessionAsync(string relativePath, JObject body, CancellationToken ct)
        {
            using (var req = new HttpRequestMessage(HttpMethod.Post, relativePath))
            {
                req.Headers.Add("apikey", _apiKey);
                req.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");

                HttpResponseMessage resp;
                string json;
                // Sending and reading the body share one try block, so a connection dropped
                // mid-read is also reported as a network error. A TaskCanceledException while the
                // caller's token has not fired is HttpClient's timeout; real caller cancellation
                // passes through unchanged.
                try
                {
                    resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
                    json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
                catch (HttpRequestException ex) { throw SupabaseAuthException.Network(ex); }
                catch (TaskCanceledException ex) when (!ct.IsCancellationRequested) { throw SupabaseAuthException.Network(ex); }

                // The response is disposed on every exit below, including the paths that throw.
                using (resp)
                {
                    if (!resp.IsSuccessStatusCode) throw BuildError(resp.StatusCode, json);

                    var session = JsonConvert.DeserializeObject<SupabaseSession>(json);
                    if (session is null || !session.HasTokens)
                        throw new SupabaseAuthException("Auth response did not contain tokens.", resp.StatusCode);
                    // Without expires_at, the expiry is fixed now from expires_in (ExpiresAtUtc
                    // would otherwise start again from each load of the stored session).
                    if (session.ExpiresAt <= 0 && session.ExpiresIn > 0)
                        session.ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + session.ExpiresIn;
                    return session;
                }
            }
        }

        /// <summary>
        /// Turns an error response into SupabaseAuthException, taking the message and code from the
        /// JSON body when it can be parsed.
        /// </summary>
        private static SupabaseAuthException BuildError(HttpStatusCode status, string json)
        {
            string? message = null;
            string? code = null;
            try
            {
                JObject o = JObject.Parse(json);
                // Takes the first non-null of error_description, msg and message. For example, a
                // body with only msg set to x gives message x and a null code.
                message = (string?)o["error_description"] ?? (string?)o["msg"] ?? (string?)o["message"];
                // error_code takes precedence over error.
                code = (string?)o["error_code"] ?? (string?)o["error"];
            }
            catch { /* non-JSON gateway errors fall through with nulls */ }

            // The fallback message carries the numeric status; for example, a 502 with an HTML
            // body gives "Supabase auth request failed (502)."
            return new SupabaseAuthException(message ?? $"Supabase auth request failed ({(int)status}).", status, code);
        }
    }
}
