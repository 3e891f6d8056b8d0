/*
 * Reads and creates BCF sessions through PostgREST and an RPC, fetching each session's participant
 * user ids embedded in the same request. Both reads order by created_at descending and warn when
 * an embedded participant list may be cut at the page size. On success they store what was read in
 * the per-user ProjectCache. When a failure passes ProjectCache.MayServeStale, they fall back to
 * that cache and return a Stale result dated by its capture time, and with nothing cached the
 * original exception is rethrown. CreateSessionAsync validates the draft locally, then sends a
 * single create RPC carrying a client-generated id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data;
using Serilog;

namespace Production.Services.Cloud
{
    /// <summary>
    /// Séances BCF via <c>sqm_bcf</c>, avec la liste des participants embarquée
    /// (<c>sqm_bcf_participant(user_id)</c>).
    /// </summary>
    public sealed class SupabaseBcfSessionSource : IBcfSessionSource
    {
        /// <summary>
        /// Never null, because the constructor rejects a null client.
        /// </summary>
        private readonly SupabaseBcfClient _client;

        internal SupabaseBcfSessionSource(SupabaseBcfClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public async Task<DatedRead<BcfSession>> GetSessionsAsync(
            Guid projectId, CancellationToken ct)
        {
            try
            {
                // The project id uses the D format for the eq filter, and the select embeds only
                // user_id from each participant row.
                var path =
                    "sqm_bcf" +
                    $"?project_id=eq.{projectId:D}" +
                    "&select=*,sqm_bcf_participant(user_id)" +
                    "&order=created_at.desc";
                var (status, body) = await _client.GetAllAsync(path, ct).ConfigureAwait(false);
                var rows = PostgrestVerdict.RowsOrThrow(status, body, nameof(GetSessionsAsync));
                WarnIfParticipantsTruncated(rows);
                // ReadSession receives null as its second argument for every row.
                var sessions = rows.Select(row => BcfRowCodec.ReadSession(row, null)).ToList();
                // Un rafraîchissement réussi remplace l'instantané du projet.
                ProjectCache.ForUser(_client.CurrentUserId)?.SaveSessions(projectId, sessions);
                // The cache write happens before the Live result is returned; when ForUser returns
                // null the save is skipped and the read still succeeds.
                return DatedRead.Live(sessions);
            }
            catch (SupabaseReadException ex) when (ProjectCache.MayServeStale(ex, ct.IsCancellationRequested))
            {
                // Offline: serve this project's snapshot, of any age, and date it.
                var slice = ProjectCache.ForUser(_client.CurrentUserId)?.TryRead(projectId)?.Sessions;
                // This covers a null cache, no snapshot for the project, no Sessions slice or a
                // null Items list, and throw; keeps the original stack trace.
                if (slice?.Items == null)
                {
                    // No snapshot for this project - nothing to serve.
                    throw;
                }
                Log.Warning(ex,
                    "SupabaseBcfSessionSource: hors ligne — les {Count} session(s) du projet {ProjectId} viennent de l'instantané du {CapturedAt:u}.",
                    slice.Items.Count, projectId, slice.CapturedAt);
                // Stale carries CapturedAt so the caller can show how old the list is.
                return DatedRead.Stale(slice.Items, slice.CapturedAt);
            }
        }

        public async Task<DatedRead<BcfSession>> GetOrgSessionsAsync(
            Guid orgId, IReadOnlyCollection<Guid> projectIds, CancellationToken ct)
        {
            // Normalise runs first, so an empty project list or an empty org id returns an empty
            // Live list with no request and no cache write.
            var ids = OrgSessionSnapshots.Normalise(projectIds);
            if (ids.Count == 0 || orgId == Guid.Empty)
                return DatedRead.Live(new List<BcfSession>());

            // One request for the whole org, every project included.
            try
            {
                var path =
                    "sqm_bcf" +
                    $"?org_id=eq.{orgId:D}" +
                    "&select=*,sqm_bcf_participant(user_id)" +
                    "&order=created_at.desc";
                var (status, body) = await _client.GetAllAsync(path, ct).ConfigureAwait(false);
                var rows = PostgrestVerdict.RowsOrThrow(status, body, nameof(GetOrgSessionsAsync));
                WarnIfParticipantsTruncated(rows);
                var sessions = rows.Select(row => BcfRowCodec.ReadSession(row, null)).ToList();

                // Group by the project each session names; sessions under a
                // project absent from the list are not shown.
                var grouped = OrgSessionSnapshots.GroupByProject(ids, sessions);
                // Example: 10 sessions of which 2 name a project not in ids leave 8 shown and log
                // a count of 2; null entries are also dropped and counted in that figure.
                var shown = sessions.Where(s => s != null && grouped.ContainsKey(s.ProjectId)).ToList();
                if (shown.Count != sessions.Count)
                {
                    Log.Information(
                        "SupabaseBcfSessionSource: {Count} session(s) de l'organisation {OrgId} rangée(s) sous un projet absent de la liste — non affichée(s).",
                        sessions.Count - shown.Count, orgId);
                }
                // The ForUser result is passed as is, null included, together with the grouped map
                // built from the listed projects.
                OrgSessionSnapshots.SaveAll(ProjectCache.ForUser(_client.CurrentUserId), grouped);
                return DatedRead.Live(shown);
            }
            catch (SupabaseReadException ex) when (ProjectCache.MayServeStale(ex, ct.IsCancellationRequested))
            {
                // The result is assembled from the per-project snapshots of ids; null means it
                // could not be built, and the original exception is rethrown.
                var stale = OrgSessionSnapshots.TryAssembleStale(
                    ProjectCache.ForUser(_client.CurrentUserId), ids);
                if (stale == null) throw;
                Log.Warning(ex,
                    "SupabaseBcfSessionSource: hors ligne — les {Count} session(s) de l'organisation {OrgId} viennent de l'instantané (le plus ancien : {CapturedAt:u}).",
                    stale.Count, orgId, stale.CapturedAt);
                return stale;
            }
        }

        // An embedded participant list can reach the page cap without any error;
        // warn when one may be truncated.
        private static void WarnIfParticipantsTruncated(IEnumerable<JObject> rows)
        {
            foreach (var row in rows)
            {
                // Rows without the embedded key, or whose value is not an array, are skipped
                // without a warning.
                if (!(row["sqm_bcf_participant"] is JArray participants)) continue;
                if (!PostgrestPaging.LooksTruncated(PostgrestPaging.PageSize, participants.Count)) continue;
                Log.Warning(
                    "SupabaseBcfSessionSource: la liste de participants de la session {SessionId} atteint {Count} lignes embarquées — peut-être tronquée.",
                    BcfRowCodec.GuidOf(row, "id"), participants.Count);
            }
        }

        public async Task<DataResult<BcfSession>> CreateSessionAsync(
            BcfSessionDraft draft, CancellationToken ct)
        {
            // The checks run in order (missing draft, blank name, then write permission), so a
            // nameless draft for a forbidden org reports name_required.
            if (draft == null)
                return new DataResult<BcfSession>.Failed("draft_required", "brouillon absent");
            if (string.IsNullOrWhiteSpace(draft.Name))
                return new DataResult<BcfSession>.Failed("name_required", "nom vide");
            if (!_client.MayWriteTo(draft.OrgId))
                return new DataResult<BcfSession>.Forbidden("org_not_allowed");

            // Warn and continue: the RPC carries neither flag, so the session
            // keeps the schema's defaults.
            if (!draft.NotifyParticipants || draft.GuestsCanCreateTopics)
            {
                Log.Warning(
                    "SupabaseBcfSessionSource: sqm_bcf_create_session ne porte ni notify_participants ({Notify}) ni guests_can_create_topics ({Guests}) — la session {Name} garde les défauts du schéma.",
                    draft.NotifyParticipants, draft.GuestsCanCreateTopics, draft.Name);
            }

            var participants = new JArray();
            // Empty GUIDs and duplicates are removed, and a null ParticipantIds list sends an
            // empty array rather than JSON null.
            if (draft.ParticipantIds != null)
            {
                foreach (var p in draft.ParticipantIds.Where(p => p != Guid.Empty).Distinct())
                    participants.Add(p.ToString("D"));
            }

            // p_id is generated on the client, so each call proposes a new session id, and
            // p_subproject_id is always null. Name and objective are trimmed, a blank objective
            // becomes JSON null, and the review date is sent as yyyy-MM-dd in the invariant
            // culture.
            var args = new JObject
            {
                ["p_org_id"] = draft.OrgId.ToString("D"),
                ["p_project_id"] = draft.ProjectId.ToString("D"),
                ["p_subproject_id"] = JValue.CreateNull(),
                ["p_name"] = draft.Name.Trim(),
                ["p_description"] = string.IsNullOrWhiteSpace(draft.Objective) ? JValue.CreateNull() : draft.Objective.Trim(),
                ["p_review_due"] = draft.ReviewDate.HasValue
                    ? draft.ReviewDate.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                    : JValue.CreateNull(),
                ["p_participant_ids"] = participants,
                ["p_id"] = Guid.NewGuid().ToString("D"),
            };

            var (status, body) = await _client
                .RpcAsync("sqm_bcf_create_session", args, ct).ConfigureAwait(false);
            // A body that is not a JSON object reaches ReadCreate as null.
            return SessionWriteVerdicts.ReadCreate(status, body as JObject);
        }
    }
}
