/*
 * Implements the import sink over a Supabase client, covering session reads, topic types, row
 * insert and lookup, image upload, session deletion and topic patching. ReadSessionStateAsync is
 * the central read. It loads the session's topics with their embedded viewpoints and comments,
 * then probes the organisation in chunks for the file's remaining topic GUIDs that sit in a
 * different session, so the caller can tell a re-import from a collision. The read methods turn a
 * SupabaseReadException into a DataResult through PostgrestVerdict. Insert, delete and patch pass
 * status and body straight to their verdict readers, and image uploads go to the ImportImageWriter
 * given at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data;
using Production.Services.Data.Bcfzip;
using Serilog;

namespace Production.Services.Cloud
{
    internal sealed class SupabaseBcfImportSink : IBcfImportSink
    {
        // Probe the file's GUIDs that are not in this session in chunks; the chunk
        // keeps the URL short and each request cheap.
        private const int ElsewhereChunk = 100;

        /// <summary>
        /// Every REST and RPC request this class makes goes through this client, which also
        /// supplies the current user and the write-permission check.
        /// </summary>
        private readonly SupabaseBcfClient _client;
        private readonly ImportImageWriter _images;

        internal SupabaseBcfImportSink(SupabaseBcfClient client, ImportImageWriter images)
        {
            _client = client;
            _images = images;
        }

        public Guid CurrentUserId => _client.CurrentUserId;

        public bool MayWriteTo(Guid orgId) => _client.MayWriteTo(orgId);

        public async Task<DataResult<ImportSessionState>> ReadSessionStateAsync(
            Guid orgId, Guid bcfId, IReadOnlyList<Guid> fileTopicGuids, CancellationToken ct)
        {
            try
            {
                var (status, body) = await _client.GetAllAsync(
                    ImportRowCodec.SessionTopicsPath(orgId, bcfId), ct).ConfigureAwait(false);
                // SessionRowsOf interprets this response rather than RowsOrThrow, and its rows are
                // walked twice: once to read topics and once to check embed sizes.
                var rows = ImportRowCodec.SessionRowsOf(status, body);

                // Topics are read from every row before the truncation check, so a topic that may
                // be short is still included and only logged.
                var topics = rows.Select(ImportRowCodec.ReadKnownTopic).ToList();

                // A topic whose embedded viewpoints or comments reach the page cap
                // may come back short - flag it.
                foreach (var row in rows)
                {
                    foreach (var column in new[] { "sqm_bcf_viewpoint", "sqm_bcf_comment" })
                    {
                        if (row[column] is JArray embedded &&
                            PostgrestPaging.LooksTruncated(PostgrestPaging.PageSize, embedded.Count))
                        {
                            Log.Warning(
                                "Import: topic {Topic} embeds {Count} {Embed} rows - the list may be truncated",
                                (string?)row["id"], embedded.Count, column);
                        }
                    }
                }

                // Example: file GUIDs [A, B, B, C] with A already in the session leave pending as
                // [B, C]; Distinct stops B from being probed twice.
                var inSession = new HashSet<Guid>(topics.Select(t => t.Guid));
                var elsewhere = new HashSet<Guid>();
                var pending = fileTopicGuids.Where(g => !inSession.Contains(g)).Distinct().ToList();

                // With 250 pending GUIDs the loop sends three requests of 100, 100 and 50; with
                // none it sends no request and GuidsElsewhere stays empty.
                for (var i = 0; i < pending.Count; i += ElsewhereChunk)
                {
                    var chunk = pending.Skip(i).Take(ElsewhereChunk).ToList();
                    var (s, b) = await _client.GetAsync(
                        ImportRowCodec.GuidsElsewherePath(orgId, chunk), ct).ConfigureAwait(false);
                    foreach (var row in ImportRowCodec.ElsewhereRowsOf(s, b))
                    {
                        // A GUID in this same session is the normal re-import
                        // path, not a collision.
                        if (BcfRowCodec.GuidOf(row, "bcf_id") == bcfId) continue;
                        // A row that yields Guid.Empty is dropped rather than recorded as a
                        // collision.
                        var guid = BcfRowCodec.GuidOf(row, "guid");
                        if (guid != Guid.Empty) elsewhere.Add(guid);
                    }
                }

                // Reached only after every chunk has been probed; a SupabaseReadException from any
                // step lands in the catch below instead of returning a partial state.
                return new DataResult<ImportSessionState>.Ok(
                    new ImportSessionState
                    {
                        OrgId = orgId,
                        BcfId = bcfId,
                        Topics = topics,
                        GuidsElsewhere = elsewhere,
                    });
            }
            catch (SupabaseReadException ex) { return PostgrestVerdict.FromReadFailure<ImportSessionState>(ex); }
        }

        public async Task<DataResult<IReadOnlyList<string>>> ReadTopicTypesAsync(Guid orgId, CancellationToken ct)
        {
            try
            {
                var (status, body) = await _client
                    .GetAllAsync(ImportRowCodec.TopicTypesPath(orgId), ct)
                    .ConfigureAwait(false);
                return new DataResult<IReadOnlyList<string>>.Ok(
                    ImportRowCodec.ReadTypes(
                        PostgrestVerdict.RowsOrThrow(status, body, nameof(ReadTopicTypesAsync))));
            }
            catch (SupabaseReadException ex) { return PostgrestVerdict.FromReadFailure<IReadOnlyList<string>>(ex); }
        }

        /// <summary>
        /// There is no try/catch here; the status, body and the number of rows sent go to
        /// ImportInsertVerdicts.Read, which builds the result.
        /// </summary>
        public async Task<DataResult<int>> InsertAsync(
            ImportTable table, JArray rows, CancellationToken ct)
        {
            var (status, body) = await _client
                .PostAsync(ImportRowCodec.InsertPath(table), rows, true, ct)
                .ConfigureAwait(false);
            return ImportInsertVerdicts.Read(status, body, rows.Count);
        }

        public async Task<DataResult<ImportExistingRow>> FindAsync(
            ImportTable table, Guid scopeId, Guid guid, CancellationToken ct)
        {
            try
            {
                var (status, body) = await _client
                    .GetAsync(ImportRowCodec.FindPath(table, scopeId, guid), ct)
                    .ConfigureAwait(false);
                var rows = PostgrestVerdict.RowsOrThrow(status, body, nameof(FindAsync));
                // An empty result is NotFound rather than a failure; when several rows match, only
                // the first is read.
                if (rows.Count == 0) return new DataResult<ImportExistingRow>.NotFound();
                var read = ImportRowCodec.ReadExisting(table, rows[0]);
                // A row that ReadExisting cannot decode becomes Failed with code bad_response and
                // an empty message.
                return read == null
                    ? (DataResult<ImportExistingRow>)new DataResult<ImportExistingRow>.Failed("bad_response", "")
                    : new DataResult<ImportExistingRow>.Ok(read);
            }
            catch (SupabaseReadException ex) { return PostgrestVerdict.FromReadFailure<ImportExistingRow>(ex); }
        }

        public Task<ImportImageOutcome> UploadImageAsync(
            Guid orgId, Guid topicId, Guid viewpointGuid, BcfImageKind kind, byte[] bytes,
            CancellationToken ct)
            => _images.WriteAsync(orgId, topicId, viewpointGuid, kind, bytes, ct);

        /// <summary>
        /// The RPC receives only the session id in D format; no organisation id is sent with it.
        /// </summary>
        public async Task<DataResult<Unit>> DeleteSessionAsync(Guid bcfId, CancellationToken ct)
        {
            var (status, body) = await _client
                .RpcAsync("sqm_bcf_delete_session",
                    new JObject { ["p_bcf_id"] = bcfId.ToString("D") }, ct)
                .ConfigureAwait(false);
            // A body that is not a JSON object reaches the reader as null through the as cast.
            return ImportRowCodec.ReadDeleteSession(status, body as JObject);
        }

        public async Task<DataResult<BcfTopic>> PatchTopicAsync(
            Guid topicId, string? expectedUpdatedAtToken, JObject patch, CancellationToken ct)
        {
            // A null or empty token stops the call before any request is sent, and the French
            // message asks the user to refresh first.
            if (string.IsNullOrEmpty(expectedUpdatedAtToken))
                return new DataResult<BcfTopic>.Failed(
                    "stale_token_missing",
                    "Un rafraîchissement est nécessaire avant la synchronisation.");
            var (status, body) = await _client
                .RpcAsync("sqm_bcf_update_topic",
                    ImportWriteBodies.PatchArgs(topicId, expectedUpdatedAtToken, patch), ct)
                .ConfigureAwait(false);
            // ReadPatch is given null as its third argument, and a body that is not a JSON object
            // arrives as null.
            return TopicWriteVerdicts.ReadPatch(status, body as JObject, null);
        }
    }
}
