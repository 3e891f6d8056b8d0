using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using Serilog;

namespace Production.Services.Data.Supabase
{
    /// <summary>
    /// Transport for the sqm_* schema over PostgREST, RPC, and Edge Functions, and
    /// for a PUT to a presigned Storage URL. The access token comes from the shared
    /// auth service; the publishable key is sent as apikey on every request and the
    /// token as the Bearer credential.
    /// One-retry rule: a 401 forces one token refresh and retries that single
    /// request. A second 401 surfaces as the status it is.
    /// </summary>
    internal sealed class SqmRestClient
    {
        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Uploads get a longer limit than the 30 second default because a whole image travels in
        /// one request.
        /// </summary>
        private static readonly TimeSpan PutTimeout = TimeSpan.FromSeconds(120);

        private static readonly HttpClient SharedHttp = new HttpClient();
        /// <summary>
        /// Infinite so that the per-call CancelAfter(PutTimeout) is the only limit and is not cut
        /// short by HttpClient's 100 second default.
        /// </summary>
        private static readonly HttpClient SharedPutHttp = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        private readonly ISupabaseAuthService _auth;
        private readonly string _baseUrl;
        private readonly string _publishableKey;
        private readonly HttpClient _http;
        private readonly HttpClient _putHttp;
        private readonly TimeSpan _timeout;

        public SqmRestClient(ISupabaseAuthService auth, string baseUrl, string publishableKey, HttpMessageHandler handler = null, TimeSpan? timeout = null)
        {
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            if (string.IsNullOrEmpty(baseUrl)) throw new ArgumentException("baseUrl is required.", nameof(baseUrl));
            if (string.IsNullOrEmpty(publishableKey)) throw new ArgumentException("publishableKey is required.", nameof(publishableKey));
            // Paths always begin with "/", so a trailing slash here would produce "//".
            _baseUrl = baseUrl.TrimEnd('/');
            _publishableKey = publishableKey;
            _timeout = timeout ?? DefaultTimeout;
            if (handler != null)
            {
                // A supplied handler backs both clients and is not disposed with them;
                // the put client relies on its own cancellation timeout.
                _http = new HttpClient(handler, disposeHandler: false);
                _putHttp = new HttpClient(handler, disposeHandler: false) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            }
            else
            {
                _http = SharedHttp;
                _putHttp = SharedPutHttp;
            }
        }

        /// <summary>POST /rest/v1/rpc/{fn}. A Postgres null return arrives as a JSON
        /// null token in Body.</summary>
        public Task<RestResponse> RpcAsync(string fn, JObject args, CancellationToken ct)
            => AuthenticatedSendAsync(HttpMethod.Post, "/rest/v1/rpc/" + fn, CleanBody(args), exactCount: false, ct);

        /// <summary>GET /rest/v1/{table}?{a pre-built, already-encoded query}. The query
        /// string is passed through verbatim: this client never composes or re-encodes
        /// the filter syntax, which stays the caller's to build.</summary>
        public Task<RestResponse> SelectAsync(string table, string query, bool exactCount, CancellationToken ct)
        {
            string path = "/rest/v1/" + table;
            if (!string.IsNullOrEmpty(query)) path += "?" + query;
            return AuthenticatedSendAsync(HttpMethod.Get, path, null, exactCount, ct);
        }

        /// <summary>Any PostgREST call under /rest/v1/{pathAndQuery}, with an optional Prefer and Range
        /// header; the BCF tables go through here.</summary>
        public Task<RestResponse> SendAsync(HttpMethod method, string pathAndQuery, JToken body, bool exactCount, string prefer, string range, CancellationToken ct)
            => AuthenticatedSendAsync(method, "/rest/v1/" + pathAndQuery, body == null ? null : JsonHygiene.WithoutNul(body), exactCount, ct, prefer, range);

        /// <summary>POST /functions/v1/{slug}.</summary>
        public Task<RestResponse> FunctionAsync(string slug, JObject body, CancellationToken ct)
            => AuthenticatedSendAsync(HttpMethod.Post, "/functions/v1/" + slug, CleanBody(body), exactCount: false, ct);

        /// <summary>PUT raw bytes to a Storage-presigned URL. Deliberately
        /// unauthenticated: the presigned URL carries its own credential in its
        /// query string. Content-Type must match what the function asked
        /// Storage to sign for.</summary>
        public async Task<RestResponse> PutBytesAsync(string presignedUrl, byte[] bytes, string contentType, CancellationToken ct)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Timeout expiry cancels cts, not ct, so it is treated by Classify as offline
                // rather than being rethrown.
                cts.CancelAfter(PutTimeout);
                try
                {
                    if (!MediaTypeHeaderValue.TryParse(contentType, out MediaTypeHeaderValue mediaType))
                        return new RestResponse(0, null, null, offline: false, error: "bad_content_type");
                    using (var content = new ByteArrayContent(bytes ?? Array.Empty<byte>()))
                    {
                        content.Headers.ContentType = mediaType;
                        using (HttpResponseMessage resp = await _putHttp.PutAsync(presignedUrl, content, cts.Token).ConfigureAwait(false))
                        {
                            return await ReadResponseAsync(resp).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    return Classify(ex);
                }
            }
        }

        private static JObject CleanBody(JObject body)
            => (JObject)JsonHygiene.WithoutNul(body ?? new JObject());

        private async Task<RestResponse> AuthenticatedSendAsync(HttpMethod method, string path, JToken body, bool exactCount, CancellationToken ct, string prefer = null, string range = null)
        {
            string token;
            try { token = await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (SupabaseAuthException ex) when (ex.IsNetwork)
            {
                Log.Debug(ex, "SqmRestClient: token refresh offline for {Path}", path);
                return RestResponse.OfflineResult(ex.Message);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "SqmRestClient: no access token for {Path}", path);
                // A token failure that is not network-shaped is reported as a synthetic 401; no
                // request is sent and no refresh is attempted.
                return new RestResponse(401, null, null, offline: false, error: "not_authenticated");
            }

            RestResponse first = await SendOnceAsync(method, path, body, token, exactCount, ct, prefer, range).ConfigureAwait(false);
            // Any status other than 401, including 403, is returned without a refresh.
            if (first.Status != 401) return first;

            // The rejected token is passed in, so the auth service can tell the token was already
            // turned down.
            try { token = await _auth.ForceRefreshAccessTokenAsync(token, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (SupabaseAuthException ex) when (ex.IsNetwork)
            {
                Log.Debug(ex, "SqmRestClient: refresh offline for {Path}", path);
                return RestResponse.OfflineResult(ex.Message);
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "SqmRestClient: refresh failed for {Path}", path);
                // When refresh fails the original 401 response is returned, not an error of the
                // refresh itself.
                return first;
            }
            // The second send is final: a repeated 401 is returned as it is, without another
            // refresh.
            return await SendOnceAsync(method, path, body, token, exactCount, ct, prefer, range).ConfigureAwait(false);
        }

        private async Task<RestResponse> SendOnceAsync(HttpMethod method, string path, JToken body, string token, bool exactCount, CancellationToken ct, string prefer, string range)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(_timeout);
                try
                {
                    using (var req = new HttpRequestMessage(method, _baseUrl + path))
                    {
                        req.Headers.Add("apikey", _publishableKey);
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        // Only with this header does PostgREST send a numeric total in
                        // Content-Range.
                        if (exactCount) req.Headers.TryAddWithoutValidation("Prefer", "count=exact");
                        if (prefer != null) req.Headers.TryAddWithoutValidation("Prefer", prefer);
                        if (range != null) { req.Headers.TryAddWithoutValidation("Range-Unit", "items"); req.Headers.TryAddWithoutValidation("Range", range); }
                        if (body != null)
                            req.Content = new StringContent(body.ToString(Formatting.None),
                                System.Text.Encoding.UTF8, "application/json");

                        // The request body is rebuilt for each SendOnceAsync, so the retry after a
                        // refresh re-sends the same JSON.
                        using (HttpResponseMessage resp = await _http.SendAsync(req, cts.Token).ConfigureAwait(false))
                        {
                            return await ReadResponseAsync(resp).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    return Classify(ex);
                }
            }
        }

        private static async Task<RestResponse> ReadResponseAsync(HttpResponseMessage resp)
        {
            string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            JToken body = null;
            if (!string.IsNullOrEmpty(raw))
            {
                try { body = ParseVerbatim(raw); }
                catch (JsonException) { body = null; }
            }
            // A response that is not valid JSON keeps its raw text as the error.
            string error = body == null && !string.IsNullOrEmpty(raw) ? raw : null;

            long? totalCount = null;
            if (resp.Content.Headers.TryGetValues("Content-Range", out System.Collections.Generic.IEnumerable<string> values))
            {
                foreach (string v in values)
                {
                    totalCount = ParseTotalCount(v);
                    if (totalCount != null) break;
                }
            }
            // Non-2xx statuses come back as ordinary responses; nothing here throws on status.
            return new RestResponse((int)resp.StatusCode, body, totalCount, offline: false, error);
        }

        /// <summary>Parses without turning date-shaped strings into DateTime values, so
        /// a timestamp crosses the transport as the exact text the server sent.
        /// Anything but comments after the root value is rejected.</summary>
        private static JToken ParseVerbatim(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                JToken token = JToken.ReadFrom(reader);
                // Trailing text makes the parse fail, so the body becomes null and the raw text
                // becomes Error.
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.Comment)
                        throw new JsonReaderException("Additional text found in JSON after the root value.");
                }
                return token;
            }
        }

        /// <summary>The total after the last "/" of a Content-Range header; "*" means
        /// the server withheld the count.</summary>
        private static long? ParseTotalCount(string contentRange)
        {
            if (string.IsNullOrEmpty(contentRange)) return null;
            int slash = contentRange.LastIndexOf('/');
            if (slash < 0 || slash == contentRange.Length - 1) return null;
            string total = contentRange.Substring(slash + 1);
            if (total == "*") return null;
            // For example "0-24/573" gives 573; "0-24/" or a value with no slash gives null.
            return long.TryParse(total, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : (long?)null;
        }

        private static RestResponse Classify(Exception ex)
        {
            // Transport floor: every non-cancel failure here is treated as network-shaped
            // and transient. Anything a peer returned comes back through
            // ReadResponseAsync as a status, not an exception.
            return new RestResponse(0, null, null, offline: true, error: ex.Message);
        }
    }
}
