/*
 * Wraps the creator-profiles cloud function: each method builds a JSON body whose action field
 * selects the operation, then hands it to CloudCall with a CloudJson parser that turns the
 * response into the typed CloudResult. The operations are profile lookup, creator listing, the
 * following list, the feed, a creator's families, follow toggling and notification preferences.
 * Page sizes are clamped before sending, and cursors are forwarded only when present. All
 * instances share one static HttpClient, and each instance uses the auth service it was built
 * with.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Data.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using Serilog;
using ILogger = Serilog.ILogger;

namespace SmartBrowse.Services.Cloud
{
    /// <summary>Creator-profiles edge function client. Same injected-auth pattern as the other
    /// discovery clients; profile and follow graph read/write through one function, list/feed paginate
    /// like family lists. Calls go through CloudCall.</summary>
    public sealed class SupabaseCreatorProfilesClient : ICreatorProfilesClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly ISupabaseAuthService _auth;
        private readonly ILogger _logger;
        private const string Fn = "creator-profiles";

        public SupabaseCreatorProfilesClient(ISupabaseAuthService auth)
        {
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            // Captures the global Serilog logger at construction, so a later reassignment of
            // Log.Logger is not seen by this instance.
            _logger = Log.Logger;
        }

        public Task<CloudResult<CreatorProfile>> GetAsync(string userId, string handle, CancellationToken ct = default)
        {
            // A non-blank userId takes precedence and the handle is sent only otherwise, so userId
            // " " with handle "abc" sends handle "abc", and a null handle sends an empty string.
            var body = new JObject { ["action"] = "get" };
            if (!string.IsNullOrWhiteSpace(userId))
                body["userId"] = userId.Trim();
            else
                body["handle"] = (handle ?? string.Empty).Trim(); // pure routing key; never surfaced as a label
            // The profile is read from the response's profile property rather than from its root.
            return CloudCall.InvokeAsync(Http, _auth, Fn, body,
                o => CloudJson.ParseCreatorProfile(o["profile"]), _logger, ct);
        }

        public Task<CloudResult<CreatorPage>> ListAsync(CreatorSort sort, string query, string cursor, int pageSize, CancellationToken ct = default)
        {
            // pageSize is clamped to 1..100, so 0 becomes 1 and 250 becomes 100.
            var body = new JObject
            {
                ["action"] = "list",
                ["sort"] = CreatorDirectory.ToWire(sort),
                ["pageSize"] = Clamp(pageSize, 1, 100),
            };
            var q = CreatorDirectory.ShapeQuery(query);
            // When the shaped query is empty, the field is left out entirely.
            if (q.Length > 0) body["query"] = q;
            if (!string.IsNullOrEmpty(cursor)) body["cursor"] = cursor;
            return CloudCall.InvokeAsync(Http, _auth, Fn, body, CloudJson.ParseCreatorPage, _logger, ct);
        }

        /// <summary>
        /// The boolean picks the action name; a null userId is still sent, as an empty string.
        /// </summary>
        public Task<CloudResult<CreatorFollowState>> SetFollowAsync(string userId, bool follow, CancellationToken ct = default)
            => CloudCall.InvokeAsync(Http, _auth, Fn, new JObject
            {
                ["action"] = follow ? "follow" : "unfollow",
                ["userId"] = userId ?? string.Empty,
            }, CloudJson.ParseCreatorFollowState, _logger, ct);

        public Task<CloudResult<CreatorPage>> FollowingAsync(string cursor, int pageSize, CancellationToken ct = default)
        {
            var body = new JObject
            {
                ["action"] = "following",
                ["pageSize"] = Clamp(pageSize, 1, 100),
            };
            if (!string.IsNullOrEmpty(cursor)) body["cursor"] = cursor;
            return CloudCall.InvokeAsync(Http, _auth, Fn, body, CloudJson.ParseCreatorPage, _logger, ct);
        }

        public Task<CloudResult<CreatorFamilyPage>> FeedAsync(string cursor, int pageSize, CancellationToken ct = default)
        {
            // Feed pages allow up to 200 items, unlike the 100 cap of list and following, so a
            // page size of 150 is sent unchanged here.
            var body = new JObject { ["action"] = "feed", ["pageSize"] = Clamp(pageSize, 1, 200) };
            if (!string.IsNullOrEmpty(cursor)) body["cursor"] = cursor;
            return CloudCall.InvokeAsync(Http, _auth, Fn, body, CloudJson.ParseCreatorFamilyPage, _logger, ct);
        }

        public Task<CloudResult<CreatorFamilyPage>> FamiliesAsync(string userId, string cursor, int pageSize, CancellationToken ct = default)
        {
            var body = new JObject
            {
                ["action"] = "families",
                ["userId"] = userId ?? string.Empty,
                ["pageSize"] = Clamp(pageSize, 1, 200),
            };
            if (!string.IsNullOrEmpty(cursor)) body["cursor"] = cursor;
            return CloudCall.InvokeAsync(Http, _auth, Fn, body, CloudJson.ParseCreatorFamilyPage, _logger, ct);
        }

        public Task<CloudResult<CreatorNotifPrefs>> GetNotifPrefsAsync(CancellationToken ct = default)
            => CloudCall.InvokeAsync(Http, _auth, Fn, new JObject { ["action"] = "getNotifPrefs" },
                CloudJson.ParseCreatorNotifPrefs, _logger, ct);

        public Task<CloudResult<CreatorNotifPrefs>> SetNotifPrefAsync(string key, bool value, CancellationToken ct = default)
        {
            // An unknown key fails locally with a "bad_field" result and 400, without any network
            // call.
            if (!CreatorNotifPrefs.IsKnownKey(key))
                return Task.FromResult(CloudResult<CreatorNotifPrefs>.Fail("bad_field", 400));
            return CloudCall.InvokeAsync(Http, _auth, Fn, new JObject
            {
                ["action"] = "setNotifPrefs",
                ["prefs"] = new JObject { [key] = value }, // only the known key, sent by name
            }, CloudJson.ParseCreatorNotifPrefs, _logger, ct);
        }

        /// <summary>
        /// Bounds are inclusive: a value below min returns min, a value above max returns max, and
        /// anything else passes through.
        /// </summary>
        private static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    }
}
