/*
 * Sends like, save, comment, helpful and report writes to the family-social cloud function through
 * CloudCall, one JSON body per call with an action field naming the operation. Paired operations
 * pick their action name from a boolean. Like and helpful responses are parsed into small state
 * objects holding the resulting flag and count, while delete and report yield a fixed true.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Lordador.Auth.Supabase;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Data.Cloud;
using Serilog;
using ILogger = Serilog.ILogger;

namespace SmartBrowse.Services.Cloud
{
    /// <summary>Like / save / comment writes via the family-social edge function. The auth service
    /// is injected so the composition root supplies the one shared instance; a held client must always
    /// use THAT instance — a fresh client would be signed out and every write would 401. Calls go
    /// through CloudCall like the other clients.</summary>
    public sealed class SupabaseFamilySocialClient : IFamilySocialClient
    {
        /// <summary>
        /// One HttpClient is shared by all instances of this client.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        private const string Fn = "family-social";
        private readonly ISupabaseAuthService _auth;
        private readonly ILogger _logger;

        public SupabaseFamilySocialClient(ISupabaseAuthService auth)
        {
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            // The global logger is captured once here, so later reassignments of Log.Logger are
            // not seen.
            _logger = Log.Logger;
        }

        /// <summary>
        /// The returned LikeState comes from the response's liked and likesCount fields, so the
        /// caller gets the server's count rather than a local increment.
        /// </summary>
        public Task<CloudResult<LikeState>> SetLikeAsync(string familyId, bool like, CancellationToken ct = default)
            => CloudCall.InvokeAsync(Http, _auth, Fn, new JObject
            {
                ["action"] = like ? "like" : "unlike",
                ["familyId"] = familyId ?? string.Empty,
            }, o => new LikeState { Liked = CloudJson.Bool(o["liked"]), LikesCount = CloudJson.Int(o["likesCount"]) }, _logger, ct);

        /// <summary>
        /// The result is the response's saved flag, not the requested value.
        /// </summary>
        public Task<CloudResult<bool>> SetSaveAsync(string familyId, bool save, CancellationToken ct = default)
            => CloudCall.InvokeAsync(Http, _auth, Fn, new JObject
            {
                ["action"] = save ? "save" : "unsave",
                ["familyId"] = familyId ?? string.Empty,
            }, o => CloudJson.Bool(o["saved"]), _logger, ct);

        public Task<CloudResult<PostedComment>> PostCommentAsync(string familyId, string body, string parentId, string testedRevitVersion, CancellationToken ct = default)
        {
            // A null familyId or body becomes an empty string rather than being omitted.
            var json = new JObject { ["action"] = "comment", ["familyId"] = familyId ?? string.Empty, ["body"] = body ?? string.Empty };
            if (!string.IsNullOrEmpty(parentId)) json["parentId"] = parentId;
            // v1.20: app-controlled Revit-version segment; omitted when unknown.
            if (!string.IsNullOrEmpty(testedRevitVersion)) json["testedRevitVersion"] = testedRevitVersion;
            return CloudCall.InvokeAsync(Http, _auth, Fn, json, CloudJson.ParsePostedComment, _logger, ct);
        }

        /// <summary>
        /// The parser ignores the response body and always yields true.
        /// </summary>
        public Task<CloudResult<bool>> DeleteCommentAsync(string commentId, CancellationToken ct = default)
            => CloudCall.InvokeAsync(Http, _auth, Fn, new JObject
            {
                ["action"] = "deleteComment",
                ["commentId"] = commentId ?? string.Empty,
            }, _ => true, _logger, ct);

        /// <summary>
        /// The request carries no target state; the resulting state is read back from the helpful
        /// and helpfulCount fields of the response.
        /// </summary>
        public Task<CloudResult<HelpfulState>> ToggleHelpfulAsync(string commentId, CancellationToken ct = default)
            => CloudCall.InvokeAsync(Http, _auth, Fn, new JObject
            {
                ["action"] = "helpful",
                ["commentId"] = commentId ?? string.Empty,
            }, o => new HelpfulState { Helpful = CloudJson.Bool(o["helpful"]), HelpfulCount = CloudJson.Int(o["helpfulCount"]) }, _logger, ct);

        public Task<CloudResult<bool>> ReportCommentAsync(string commentId, string reason, CancellationToken ct = default)
        {
            var json = new JObject { ["action"] = "reportComment", ["commentId"] = commentId ?? string.Empty };
            // A blank reason is omitted; otherwise it is trimmed, so "  spam " is sent as "spam".
            if (!string.IsNullOrWhiteSpace(reason)) json["reason"] = reason.Trim();
            return CloudCall.InvokeAsync(Http, _auth, Fn, json, _ => true, _logger, ct);
        }
    }
}
