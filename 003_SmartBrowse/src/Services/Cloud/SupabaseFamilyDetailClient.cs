/*
 * Reads a family's detail and its paged comments from the family-detail cloud function. Each call
 * sends the operation as the action field through CloudCall and parses the result with CloudJson,
 * sharing one static HttpClient across instances.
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
    /// <summary>Detail + comments reads via the family-detail edge function. Same injected-auth
    /// pattern as SupabaseFamilyCatalogClient; calls go through CloudCall like the other clients.</summary>
    public sealed class SupabaseFamilyDetailClient : IFamilyDetailClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly ISupabaseAuthService _auth;
        private readonly ILogger _logger;

        public SupabaseFamilyDetailClient(ISupabaseAuthService auth)
        {
            // Construction fails on a null auth service, so every call has one to pass to
            // CloudCall.
            _auth = auth ?? throw new ArgumentNullException(nameof(auth));
            _logger = Log.Logger;
        }

        /// <summary>
        /// A null familyId is sent as an empty string rather than omitted.
        /// </summary>
        public Task<CloudResult<FamilyDetail>> GetDetailAsync(string familyId, CancellationToken ct = default)
            => CloudCall.InvokeAsync(Http, _auth, "family-detail", new JObject
            {
                ["action"] = "get",
                ["familyId"] = familyId ?? string.Empty,
            }, CloudJson.ParseFamilyDetail, _logger, ct);

        public Task<CloudResult<CommentPage>> GetCommentsAsync(string familyId, string cursor, CancellationToken ct = default)
        {
            var body = new JObject { ["action"] = "comments", ["familyId"] = familyId ?? string.Empty };
            if (!string.IsNullOrEmpty(cursor)) body["cursor"] = cursor;
            // The comment parser receives both the whole response and its separate actors node.
            return CloudCall.InvokeAsync(Http, _auth, "family-detail", body,
                o => CloudJson.ParseCommentPage(o, o["actors"]), _logger, ct);
        }
    }
}
