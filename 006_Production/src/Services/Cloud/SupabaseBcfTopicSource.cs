/*
 * Reads and writes BCF topics, with their comments, viewpoints and deletions, through
 * PostgREST-style paths and RPCs sent by SupabaseBcfClient. Every read that builds a topic first
 * loads the status and priority catalogues of the topic's organisation, then turns the stored keys
 * into enum values in Resolve. The topic list is saved to the per-user ProjectCache after each
 * live read; when the read fails and the cache policy allows it, the saved snapshot is served as
 * stale. Each write validates its input, finds the organisation (from the draft, or from the
 * stored row), checks MayWriteTo, and only then sends anything. Inserts create their id and guid
 * locally, so a unique-violation reply can be checked by rereading the row, and deletes reread the
 * row when the server reports that nothing was removed.
 */
using Newtonsoft.Json.Linq;
using Serilog;
using Production.Models;
using Production.Services.Data;
using Production.Services.Data.Viewpoints;

namespace Production.Services.Cloud;

/// <summary>
/// Adaptateur Supabase de <c>IBcfTopicSource</c> — lecture sujets + détail,
/// créer, patch de l'en-tête, commentaire, point de vue, et les deux suppressions.
/// </summary>
public sealed class SupabaseBcfTopicSource : IBcfTopicSource
{
    // Tableaux embarqués dans la liste pour l'imagerie des cartes : points de vue puis commentaires.
    private static readonly string[] CardImageEmbeds = { "sqm_bcf_viewpoint", "sqm_bcf_comment" };

    /// <summary>
    /// Used for every HTTP call, and also supplies CurrentUserId and the MayWriteTo organisation
    /// check.
    /// </summary>
    private readonly SupabaseBcfClient _client;
    /// <summary>
    /// Supplies the per-organisation status and priority catalogues that Resolve, key lookup and
    /// history building all depend on.
    /// </summary>
    private readonly IBcfDefinitionsSource _definitions;
    /// <summary>
    /// Used only as the blob store passed to ViewpointWriteFlow when a viewpoint is added.
    /// </summary>
    private readonly IViewpointBlobStore _blobs;

    /// <summary>
    /// Null dependencies throw at construction, so the three fields are never null afterwards.
    /// </summary>
    internal SupabaseBcfTopicSource(
        SupabaseBcfClient client, IBcfDefinitionsSource definitions, IViewpointBlobStore blobs)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _definitions = definitions ?? throw new ArgumentNullException(nameof(definitions));
        _blobs = blobs ?? throw new ArgumentNullException(nameof(blobs));
    }

    // ------------------------------------------------------------------ Liste

    /// Relue à CHAQUE affichage ; hors ligne, l'instantané en cache est servi.
    public async Task<DatedRead<BcfTopic>> GetTopicsAsync(Guid projectId, Guid bcfId, CancellationToken ct)
    {
        IReadOnlyList<BcfStatusDefinition> statusDefs;
        IReadOnlyList<BcfPriorityDefinition> priorityDefs;
        try
        {
            // D'abord la liste enrichie des captures des cartes ; refusée, on relit la liste simple.
            var (status, payload) = await _client.GetAllAsync(TopicListQuery.WithCardImages(bcfId), ct)
                .ConfigureAwait(false);
            // Only the first reply is tested for refusal; the fallback reply goes straight to
            // RowsOrThrow, so a failing plain list raises like any other read failure.
            if (TopicListQuery.IsRequestRefusal(status))
            {
                Log.Warning(
                    "SupabaseBcfTopicSource: liste avec captures refusée ({Status} {Code} {Detail}) — relue sans, les cartes de la session {BcfId} n'auront pas d'image.",
                    status, PostgrestVerdict.ErrorCodeOf(payload as JObject), PostgrestVerdict.DetailOf(payload as JObject), bcfId);
                (status, payload) = await _client.GetAllAsync(TopicListQuery.Plain(bcfId), ct).ConfigureAwait(false);
            }
            // A failing status makes RowsOrThrow throw; any SupabaseReadException raised inside
            // this try is handled by the catch below.
            var rows = PostgrestVerdict.RowsOrThrow(status, payload, nameof(GetTopicsAsync));
            WarnIfCapturesTruncated(rows, bcfId);

            // With no rows there is no org_id to read, so the catalogues are not loaded at all; an
            // empty list is still cached, so a later offline read returns empty instead of an
            // older list.
            if (rows.Count == 0)
            {
                // ForUser can yield null, in which case nothing is cached and the live result is
                // still returned.
                ProjectCache.ForUser(_client.CurrentUserId)?.SaveTopics(projectId, bcfId, Array.Empty<BcfTopic>());
                return DatedRead.Live(Array.Empty<BcfTopic>());
            }

            // The organisation is taken from the first row only, and its catalogue is used to
            // resolve every row in the list.
            var orgId = BcfRowCodec.GuidOf(rows[0], "org_id");
            (statusDefs, priorityDefs) = await LoadDefinitionsAsync(orgId, ct).ConfigureAwait(false);
            var topics = rows.Select(row => Resolve(row, projectId, statusDefs, priorityDefs)).ToList();
            // The cache is written only after every row has been resolved, so a failure while
            // resolving leaves the previous snapshot in place.
            ProjectCache.ForUser(_client.CurrentUserId)?.SaveTopics(projectId, bcfId, topics);
            return DatedRead.Live(topics);
        }
        catch (SupabaseReadException ex) when (ProjectCache.MayServeStale(ex, ct.IsCancellationRequested))
        {
            // The snapshot is looked up by project and then by session; a missing cache, project
            // or session all end in the rethrow below.
            var snapshot = ProjectCache.ForUser(_client.CurrentUserId)?.TryRead(projectId)?.TopicsFor(bcfId);
            // A bare throw rethrows the original read exception with its stack intact.
            if (snapshot?.Items is null) throw;
            Log.Warning(ex, "SupabaseBcfTopicSource: hors ligne — les {Count} sujet(s) de la session {BcfId} viennent de l'instantané du {CapturedAt:u}.",
                snapshot.Items.Count, bcfId, snapshot.CapturedAt);
            // The stale result carries the time the snapshot was taken, so the caller can tell how
            // old the list is.
            return DatedRead.Stale(snapshot.Items, snapshot.CapturedAt);
        }
    }

    // ------------------------------------------------------------------ Détail

    /// Un seul aller-retour : points de vue, commentaires, journal et pièces jointes embarqués.
    public async Task<BcfTopicDetail> GetTopicDetailAsync(Guid topicId, CancellationToken ct)
    {
        // PAS de filtre `archived_at` ici : la relecture après une mutation doit pouvoir relire
        // une ligne archivée.
        var path = "sqm_bcf_topic?id=eq." + topicId.ToString("D")
            + "&select=*,sqm_bcf_viewpoint(*),sqm_bcf_comment(*),sqm_bcf_event(*),sqm_bcf_attachment(*)";
        var (status, payload) = await _client.GetAsync(path, ct).ConfigureAwait(false);
        // The embedded select pulls viewpoints, comments, events and attachments in the same
        // request as the topic row.
        var rows = PostgrestVerdict.RowsOrThrow(status, payload, nameof(GetTopicDetailAsync));
        var row = rows.FirstOrDefault();
        // An empty result is surfaced as a NotFound read exception, not as a null detail.
        if (row is null)
            throw new SupabaseReadException(SupabaseReadExceptionKind.NotFound,
                "GetTopicDetailAsync: sujet introuvable");

        // Les libellés se reportent depuis le catalogue de l'organisation du sujet. L'id du projet est
        // INCONNU à cette lecture : il est posé plus haut par l'appelant.
        var orgId = BcfRowCodec.GuidOf(row, "org_id");
        var (statusDefs, priorityDefs) = await LoadDefinitionsAsync(orgId, ct).ConfigureAwait(false);
        // Guid.Empty stands for the unknown project here; the caller sets the real one.
        var topic = Resolve(row, Guid.Empty, statusDefs, priorityDefs);

        // Viewpoints and comments are read with no per-line filter, unlike attachments below.
        var viewpoints = ReadEmbedded(row, "sqm_bcf_viewpoint", BcfRowCodec.ReadViewpoint,
            "SupabaseBcfTopicSource.GetTopicDetailAsync: points de vue du sujet " + topicId.ToString("D"));
        var comments = ReadEmbedded(row, "sqm_bcf_comment", BcfRowCodec.ReadComment,
            "SupabaseBcfTopicSource.GetTopicDetailAsync: commentaires du sujet " + topicId.ToString("D"));
        var attachments = new List<BcfAttachment>();
        foreach (var line in EmbeddedRows(row, "sqm_bcf_attachment",
            "SupabaseBcfTopicSource.GetTopicDetailAsync: pièces jointes du sujet " + topicId.ToString("D")))
        {
            var attachment = BcfRowCodec.ReadAttachment(line);
            // ReadAttachment yields null for a line it cannot read; that line is logged by its id
            // and skipped, so one bad attachment does not fail the whole detail.
            if (attachment is not null) attachments.Add(attachment);
            else Log.Warning("SupabaseBcfTopicSource.GetTopicDetailAsync: pièce jointe illisible écartée (sujet {TopicId}, ligne {Row})",
                topicId, BcfRowCodec.GuidOf(line, "id"));
        }

        // Viewpoints are sorted by SortOrder with CreatedAt as a tie-break, comments by CreatedAt,
        // and attachments keep server order. History labels come from the same catalogues used for
        // the topic.
        return new BcfTopicDetail
        {
            Topic = topic,
            Viewpoints = viewpoints.OrderBy(v => v.SortOrder).ThenBy(v => v.CreatedAt).ToList(),
            Comments = comments.OrderBy(c => c.CreatedAt).ToList(),
            Attachments = attachments,
            History = HistoryFromEvents.Build(
                EmbeddedRows(row, "sqm_bcf_event",
                    "SupabaseBcfTopicSource.GetTopicDetailAsync: journal du sujet " + topicId.ToString("D")),
                statusDefs, priorityDefs)
        };
    }

    // ------------------------------------------------------------------ Création

    /// Crée un sujet ouvert ; un rejeu déjà inscrit est reconnu comme un succès.
    public async Task<DataResult<BcfTopic>> CreateTopicAsync(BcfTopicDraft draft, CancellationToken ct)
    {
        // Checks run before any network call: missing draft, blank title, then organisation
        // permission.
        if (draft is null) return new DataResult<BcfTopic>.Failed("draft_required", "brouillon absent");
        if (string.IsNullOrWhiteSpace(draft.Title))
            return new DataResult<BcfTopic>.Failed("title_required", "titre vide");
        if (!_client.MayWriteTo(draft.OrgId)) return OrgNotAllowed<BcfTopic>();

        var author = _client.CurrentUserId;
        // An empty current user id is reported as Offline, since no author can be recorded.
        if (author == Guid.Empty) return new DataResult<BcfTopic>.Offline();

        IReadOnlyList<BcfStatusDefinition> statusDefs;
        IReadOnlyList<BcfPriorityDefinition> priorityDefs;
        // A catalogue read failure is turned into a DataResult here instead of propagating.
        try { (statusDefs, priorityDefs) = await LoadDefinitionsAsync(draft.OrgId, ct).ConfigureAwait(false); }
        catch (SupabaseReadException ex) { return PostgrestVerdict.FromReadFailure<BcfTopic>(ex); }

        // A new topic always starts Open. If the catalogue has no key for Open, or for the draft
        // priority, the call returns catalogue_miss with the field name and posts nothing.
        var statusKey = BcfStatusMapping.ToKey(BcfTopicStatus.Open, statusDefs);
        if (statusKey is null) return CatalogueMiss<BcfTopic>("status_key");
        var priorityKey = BcfPriorityRank.ToKey(draft.Priority, priorityDefs);
        if (priorityKey is null) return CatalogueMiss<BcfTopic>("priority_key");

        // Les deux identités naissent ICI.
        var id = Guid.NewGuid();
        // The row id and the BCF guid are both created client-side, so the inserted row can be
        // recognised later by this exact pair.
        var guid = Guid.NewGuid();
        var body = TopicWriteBodies.ForCreate(draft, id, guid, author, statusKey, priorityKey);

        var (status, payload) = await _client.PostAsync("sqm_bcf_topic", body, true, ct).ConfigureAwait(false);
        // ReadInsert maps the reply; a returned row is resolved with this organisation's
        // catalogues and the draft's project id.
        var verdict = TopicWriteVerdicts.ReadInsert(status, payload,
            row => Resolve(row, draft.ProjectId, statusDefs, priorityDefs));

        // Rejeu après une perte de réponse : si la ligne est déjà là et que c'est la nôtre,
        // l'issue est le succès.
        return verdict is DataResult<BcfTopic>.Failed { Code: "23505" } duplicate
            ? await AlreadyCreatedAsync(id, guid, draft.ProjectId, statusDefs, priorityDefs, duplicate, ct).ConfigureAwait(false)
            : verdict;
    }

    // ------------------------------------------------------------------ Patch

    /// La mise à jour de l'EN-TÊTE (avec ou sans changement de statut), gardée par le jeton de fraîcheur.
    public async Task<DataResult<BcfTopic>> UpdateTopicHeaderAsync(
        BcfTopicHeaderPatch patch, string expectedUpdatedAtToken, CancellationToken ct)
    {
        if (patch is null) return new DataResult<BcfTopic>.Failed("patch_required", "patch absent");
        // An empty freshness token is rejected locally, before the catalogues are loaded.
        if (string.IsNullOrEmpty(expectedUpdatedAtToken))
            return new DataResult<BcfTopic>.Failed("stale_token_missing", "jeton de fraîcheur absent");
        if (!_client.MayWriteTo(patch.OrgId)) return OrgNotAllowed<BcfTopic>();

        IReadOnlyList<BcfStatusDefinition> statusDefs;
        IReadOnlyList<BcfPriorityDefinition> priorityDefs;
        try { (statusDefs, priorityDefs) = await LoadDefinitionsAsync(patch.OrgId, ct).ConfigureAwait(false); }
        catch (SupabaseReadException ex) { return PostgrestVerdict.FromReadFailure<BcfTopic>(ex); }

        string? statusKey = null;
        // A status key is looked up only when the patch changes status. The priority key is always
        // looked up, so a priority missing from the catalogue blocks even a patch that changes no
        // status.
        if (TopicWriteBodies.ChangesStatus(patch))
        {
            statusKey = BcfStatusMapping.ToKey(patch.TopicStatus, statusDefs);
            if (statusKey is null) return CatalogueMiss<BcfTopic>("status_key");
        }
        var priorityKey = BcfPriorityRank.ToKey(patch.Priority, priorityDefs);
        if (priorityKey is null) return CatalogueMiss<BcfTopic>("priority_key");

        // The topic id, the expected token and the patch object go to the sqm_bcf_update_topic RPC
        // as its three named parameters.
        var body = new JObject
        {
            ["p_topic_id"] = patch.TopicId.ToString("D"),
            ["p_expected_updated_at"] = expectedUpdatedAtToken,
            ["p_patch"] = TopicWriteBodies.PatchFor(patch, statusKey, priorityKey)
        };
        var (status, payload) = await _client.RpcAsync("sqm_bcf_update_topic", body, ct).ConfigureAwait(false);
        // ReadPatch maps the RPC reply; a returned row is resolved with the patch's project id.
        return TopicWriteVerdicts.ReadPatch(status, payload as JObject,
            row => Resolve(row, patch.ProjectId, statusDefs, priorityDefs));
    }

    // ------------------------------------------------------------------ Post-it

    /// Ajoute un commentaire au sujet, éventuellement rattaché à un point de vue.
    public async Task<DataResult<BcfComment>> AddCommentAsync(
        Guid topicId, string body, Guid? viewpointId, CancellationToken ct)
    {
        // A blank body is rejected before the signed-in user is checked.
        if (string.IsNullOrWhiteSpace(body))
            return new DataResult<BcfComment>.Failed("body_required", "commentaire vide");
        var author = _client.CurrentUserId;
        if (author == Guid.Empty) return new DataResult<BcfComment>.Offline();

        Guid orgId;
        try
        {
            // No organisation is passed in, so it is read from the topic row. A missing topic
            // gives NotFound, and a read failure becomes a DataResult.
            var resolved = await OrgOfTopicAsync(topicId, nameof(AddCommentAsync), ct).ConfigureAwait(false);
            if (resolved is null) return new DataResult<BcfComment>.NotFound();
            orgId = resolved.Value;
        }
        catch (SupabaseReadException ex) { return PostgrestVerdict.FromReadFailure<BcfComment>(ex); }
        // Permission is checked against the organisation stored on the topic, not one supplied by
        // the caller.
        if (!_client.MayWriteTo(orgId)) return OrgNotAllowed<BcfComment>();

        // La paire naît ici pour qu'un rejeu porte les mêmes identités.
        var id = Guid.NewGuid();
        var guid = Guid.NewGuid();
        var row = TopicWriteBodies.ForComment(id, guid, topicId, orgId, author, body, viewpointId);

        var (status, payload) = await _client.PostAsync("sqm_bcf_comment", row, true, ct).ConfigureAwait(false);
        var verdict = TopicWriteVerdicts.ReadInsert(status, payload, BcfRowCodec.ReadComment);

        // Rejeu après perte de réponse : la même paire relue confirme que c'est la nôtre.
        if (verdict is DataResult<BcfComment>.Failed { Code: "23505" } duplicate)
            return await AlreadyCommentedAsync(id, guid, duplicate, ct).ConfigureAwait(false);

        // Violation de clé étrangère : sans point de vue, le sujet a disparu ; avec, le point de
        // vue cité n'appartient pas à ce sujet.
        return verdict is DataResult<BcfComment>.Failed { Code: "23503" }
            ? viewpointId is null
                ? new DataResult<BcfComment>.NotFound()
                : new DataResult<BcfComment>.Failed("viewpoint_not_in_topic",
                    "le point de vue cité n'appartient pas à ce sujet")
            : verdict;
    }

    // ------------------------------------------------------------------ Point de vue

    /// Ajoute un point de vue au sujet par le flux d'écriture des points de vue.
    public async Task<DataResult<BcfViewpoint>> AddViewpointAsync(
        BcfViewpointDraft draft, CancellationToken ct)
    {
        if (draft is null) return new DataResult<BcfViewpoint>.Failed("draft_required", "brouillon absent");
        var author = _client.CurrentUserId;
        // As for comments, the author must be known and the organisation is taken from the topic
        // row before any write.
        if (author == Guid.Empty) return new DataResult<BcfViewpoint>.Offline();

        Guid orgId;
        try
        {
            var resolved = await OrgOfTopicAsync(draft.TopicId, nameof(AddViewpointAsync), ct).ConfigureAwait(false);
            if (resolved is null) return new DataResult<BcfViewpoint>.NotFound();
            orgId = resolved.Value;
        }
        catch (SupabaseReadException ex) { return PostgrestVerdict.FromReadFailure<BcfViewpoint>(ex); }
        if (!_client.MayWriteTo(orgId)) return OrgNotAllowed<BcfViewpoint>();

        // The flow receives the blob store and a callback that does the row insert, so the insert
        // itself stays in this class.
        return await ViewpointWriteFlow.AddAsync(_blobs, draft, orgId, author,
            (body, token) => InsertViewpointAsync(body, draft, author, token), ct).ConfigureAwait(false);
    }

    /// L'insert pur d'un point de vue ; un doublon est relu pour confirmer qu'il est le nôtre.
    private async Task<DataResult<BcfViewpoint>> InsertViewpointAsync(
        JObject body, BcfViewpointDraft draft, Guid author, CancellationToken ct)
    {
        var (status, payload) = await _client.PostAsync("sqm_bcf_viewpoint", body, true, ct).ConfigureAwait(false);
        var verdict = TopicWriteVerdicts.ReadInsert(status, payload, BcfRowCodec.ReadViewpoint);
        // A unique violation hands off to AlreadyAddedAsync; any other result is returned as
        // ReadInsert produced it.
        return verdict is DataResult<BcfViewpoint>.Failed { Code: "23505" } duplicate
            ? await AlreadyAddedAsync(draft, author, duplicate, ct).ConfigureAwait(false)
            : verdict;
    }

    /// La ligne existe déjà : relue pour confirmer qu'elle est la nôtre (même auteur).
    private async Task<DataResult<BcfViewpoint>> AlreadyAddedAsync(
        BcfViewpointDraft draft, Guid author, DataResult<BcfViewpoint>.Failed original, CancellationToken ct)
    {
        try
        {
            // The lookup key is the topic plus the draft's own guid, so ownership is confirmed by
            // comparing created_by with the current author instead.
            var (status, payload) = await _client.GetAsync(
                ViewpointPath(draft.TopicId, draft.Guid) + "&select=*", ct).ConfigureAwait(false);
            var row = PostgrestVerdict.RowsOrThrow(status, payload, nameof(AddViewpointAsync)).FirstOrDefault();
            // A row by another author, or no row at all, falls through and returns the original
            // duplicate failure.
            if (row is not null && BcfRowCodec.GuidOf(row, "created_by") == author)
                return new DataResult<BcfViewpoint>.Ok(BcfRowCodec.ReadViewpoint(row));
        }
        catch (SupabaseReadException ex)
        {
            // A failed reread is only logged; the caller still receives the original failure, not
            // the read error.
            Log.Warning(ex, "SupabaseBcfTopicSource: rejeu de point de vue {Guid} non relisible", draft.Guid);
        }
        return original;
    }

    /// Suppression d'un point de vue du sujet.
    public async Task<DataResult<Unit>> RemoveViewpointAsync(Guid topicId, Guid viewpointGuid, CancellationToken ct)
    {
        // The same topic-and-guid path is reused for the org lookup, the delete and the
        // post-delete reread.
        var path = ViewpointPath(topicId, viewpointGuid);

        // L'org vient de la LIGNE : le code appelant ne la détient pas, et l'URL ne dit que le sujet.
        Guid orgId;
        try
        {
            var (status, payload) = await _client.GetAsync(path + "&select=org_id", ct).ConfigureAwait(false);
            var row = PostgrestVerdict.RowsOrThrow(status, payload, nameof(RemoveViewpointAsync)).FirstOrDefault();
            // No matching viewpoint returns NotFound before any permission check or delete.
            if (row is null) return new DataResult<Unit>.NotFound();
            orgId = BcfRowCodec.GuidOf(row, "org_id");
        }
        catch (SupabaseReadException ex) { return PostgrestVerdict.FromReadFailure<Unit>(ex); }
        if (!_client.MayWriteTo(orgId)) return OrgNotAllowed<Unit>();

        // DeleteRowAsync decides between deleted, already gone and refused.
        return await DeleteRowAsync(path, nameof(RemoveViewpointAsync), ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ Suppression sujet

    /// Suppression d'un sujet.
    public async Task<DataResult<Unit>> DeleteTopicAsync(Guid topicId, CancellationToken ct)
    {
        Guid orgId;
        try
        {
            // Uses the same org lookup as the comment path; a missing topic returns NotFound
            // without attempting a delete.
            var resolved = await OrgOfTopicAsync(topicId, nameof(DeleteTopicAsync), ct).ConfigureAwait(false);
            if (resolved is null) return new DataResult<Unit>.NotFound();
            orgId = resolved.Value;
        }
        catch (SupabaseReadException ex) { return PostgrestVerdict.FromReadFailure<Unit>(ex); }
        if (!_client.MayWriteTo(orgId)) return OrgNotAllowed<Unit>();

        // The topic is deleted by id alone; any effect on its child rows is not handled here.
        return await DeleteRowAsync("sqm_bcf_topic?id=eq." + topicId.ToString("D"),
            nameof(DeleteTopicAsync), ct).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ Utilitaires

    /// <summary>
    /// DELETE d'UNE entité clé d'URL, la rangée retirée relue en représentation. Un <c>200 []</c>
    /// n'a rien retiré : si la ligne a déjà disparu c'est un succès, sinon un refus de rôle.
    /// </summary>
    private async Task<DataResult<Unit>> DeleteRowAsync(string path, string what, CancellationToken ct)
    {
        var (status, payload) = await _client.DeleteAsync(path, true, ct).ConfigureAwait(false);
        // Any non-2xx reply is mapped by PostgrestVerdict.Read, with Unit as the success value.
        if (status < 200 || status >= 300)
            return PostgrestVerdict.Read(status, payload as JObject, Unit.Value);

        // A non-empty array means at least one row was removed; a payload that is not an array
        // counts as zero rows.
        if (((payload as JArray)?.Count ?? 0) > 0) return new DataResult<Unit>.Ok(Unit.Value);

        try
        {
            // The reread asks only for id, since it only needs to know whether the row still
            // exists.
            var (readStatus, readPayload) = await _client
                .GetAsync(path + "&select=id", ct).ConfigureAwait(false);
            var remaining = PostgrestVerdict.RowsOrThrow(readStatus, readPayload, what);
            // Example: a 200 reply with an empty array, then a reread that finds no row, means
            // another caller deleted it first, so this call still succeeds.
            if (remaining.FirstOrDefault() is null)
            {
                Log.Information("{What}: ligne déjà supprimée par ailleurs pour {Path}.", what, path);
                return new DataResult<Unit>.Ok(Unit.Value);
            }
        }
        catch (SupabaseReadException ex)
        {
            // When the reread fails the row's state is unknown, and the method falls through to
            // the same refusal as a row that is still present.
            Log.Warning(ex, "{What}: relecture impossible après une suppression sans effet ({Path})", what, path);
        }

        Log.Information("{What}: aucune ligne supprimée pour {Path} — rôle insuffisant.", what, path);
        // Reached when the row is still present or could not be reread after a delete that removed
        // nothing.
        return new DataResult<Unit>.Forbidden("forbidden_role");
    }

    /// <summary>
    /// Returns null when no topic matches; a failed read throws through RowsOrThrow, and every
    /// caller wraps this call in a SupabaseReadException catch.
    /// </summary>
    private async Task<Guid?> OrgOfTopicAsync(Guid topicId, string what, CancellationToken ct)
    {
        var (status, payload) = await _client.GetAsync(
            "sqm_bcf_topic?id=eq." + topicId.ToString("D") + "&select=org_id", ct).ConfigureAwait(false);
        var row = PostgrestVerdict.RowsOrThrow(status, payload, what).FirstOrDefault();
        return row is null ? null : BcfRowCodec.GuidOf(row, "org_id");
    }

    /// <summary>
    /// Both GUIDs use the "D" format, hyphenated with no braces, matching the other paths in this
    /// class.
    /// </summary>
    private static string ViewpointPath(Guid topicId, Guid viewpointGuid) =>
        "sqm_bcf_viewpoint?topic_id=eq." + topicId.ToString("D") + "&guid=eq." + viewpointGuid.ToString("D");

    /// Rejeu d'un commentaire déjà envoyé par une réponse perdue : relu pour confirmer qu'il est le nôtre.
    private async Task<DataResult<BcfComment>> AlreadyCommentedAsync(
        Guid id, Guid guid, DataResult<BcfComment>.Failed original, CancellationToken ct)
    {
        try
        {
            // The comment is looked up by the client-made id, and the guid comparison below
            // confirms that the stored row came from this call.
            var (status, payload) = await _client.GetAsync(
                "sqm_bcf_comment?id=eq." + id.ToString("D") + "&select=*", ct).ConfigureAwait(false);
            var row = PostgrestVerdict.RowsOrThrow(status, payload, nameof(AddCommentAsync)).FirstOrDefault();
            // A missing row or a different guid leaves the original duplicate failure as the
            // result.
            if (row is not null && BcfRowCodec.GuidOf(row, "guid") == guid)
                return new DataResult<BcfComment>.Ok(BcfRowCodec.ReadComment(row));
        }
        catch (SupabaseReadException ex)
        {
            Log.Warning(ex, "SupabaseBcfTopicSource: rejeu de commentaire {CommentId} non relisible", id);
        }
        return original;
    }

    /// <summary>
    /// Rejeu d'une création après une perte de réponse : la ligne relue par son id est la nôtre
    /// si elle porte le même guid.
    /// </summary>
    private async Task<DataResult<BcfTopic>> AlreadyCreatedAsync(
        Guid id, Guid guid, Guid projectId,
        IReadOnlyList<BcfStatusDefinition> statusDefs, IReadOnlyList<BcfPriorityDefinition> priorityDefs,
        DataResult<BcfTopic>.Failed original, CancellationToken ct)
    {
        try
        {
            // The topic is looked up by the client-made id; only a matching guid makes the
            // duplicate count as this call's own insert.
            var (status, payload) = await _client.GetAsync(
                "sqm_bcf_topic?id=eq." + id.ToString("D") + "&select=*", ct).ConfigureAwait(false);
            var row = PostgrestVerdict.RowsOrThrow(status, payload, nameof(CreateTopicAsync)).FirstOrDefault();
            // The reread row is resolved with the catalogues already loaded for the create, so no
            // second catalogue read happens.
            if (row is not null && BcfRowCodec.GuidOf(row, "guid") == guid)
                return new DataResult<BcfTopic>.Ok(Resolve(row, projectId, statusDefs, priorityDefs));
        }
        catch (SupabaseReadException ex)
        {
            Log.Warning(ex, "SupabaseBcfTopicSource: rejeu de création {TopicId} non relisible", id);
        }
        return original;
    }

    /// <summary>
    /// Shared by every write when MayWriteTo refuses the organisation.
    /// </summary>
    private static DataResult<T> OrgNotAllowed<T>() => new DataResult<T>.Forbidden("org_not_allowed");

    // Catalogue incomplet : l'enregistrement n'est pas écrit sans sa clé.
    private static DataResult<T> CatalogueMiss<T>(string field) =>
        new DataResult<T>.Failed("catalogue_miss", field);

    // ------------------------------------------------------------------ Référentiel & décodage

    private static IReadOnlyList<T> ReadEmbedded<T>(JObject row, string embedKey, Func<JObject, T> read,
        string what) =>
        EmbeddedRows(row, embedKey, what).Select(read).ToList();

    private static IReadOnlyList<JObject> EmbeddedRows(JObject row, string embedKey, string what)
    {
        // A missing embed, or one that is not an array, gives an empty list, not an error.
        if (row[embedKey] is not JArray lines) return Array.Empty<JObject>();
        // Le plafond de PostgREST s'applique à chaque ressource embarquée : la troncature se lit
        // ici, par tableau embarqué.
        if (PostgrestPaging.LooksTruncated(PostgrestPaging.PageSize, lines.Count))
            Log.Warning("{What}: {Count} lignes embarquées — peut-être tronqué.", what, lines.Count);
        // Array elements that are not JSON objects are dropped without a warning.
        return lines.OfType<JObject>().ToList();
    }

    /// Diagnostic de la vue de liste : une troncature possible des captures se signale PAR SUJET.
    private static void WarnIfCapturesTruncated(IReadOnlyList<JObject> rows, Guid bcfId)
    {
        // Each topic and each of the two card embeds is checked separately, so one log line names
        // the topic and the embed concerned.
        foreach (var row in rows)
            foreach (var embed in CardImageEmbeds)
                if (row[embed] is JArray lines
                    && PostgrestPaging.LooksTruncated(PostgrestPaging.PageSize, lines.Count))
                    Log.Warning(
                        "SupabaseBcfTopicSource.GetTopicsAsync: {Count} lignes {Embed} embarquées pour le sujet {TopicId} (session {BcfId}) — peut-être tronqué.",
                        lines.Count, embed, BcfRowCodec.GuidOf(row, "id"), bcfId);
    }

    /// <summary>
    /// The two catalogues are fetched one after the other; an exception from either propagates to
    /// the caller unchanged.
    /// </summary>
    private async Task<(IReadOnlyList<BcfStatusDefinition> Statuses, IReadOnlyList<BcfPriorityDefinition> Priorities)>
        LoadDefinitionsAsync(Guid orgId, CancellationToken ct)
    {
        var statuses = await _definitions.GetStatusDefinitionsAsync(orgId, ct).ConfigureAwait(false);
        var priorities = await _definitions.GetPriorityDefinitionsAsync(orgId, ct).ConfigureAwait(false);
        return (statuses, priorities);
    }

    /// Les clés de statut et de priorité sont résolues ICI, une fois, à partir du catalogue de l'org.
    private static BcfTopic Resolve(
        JObject row, Guid projectId,
        IReadOnlyList<BcfStatusDefinition> statusDefs, IReadOnlyList<BcfPriorityDefinition> priorityDefs)
    {
        // ReadTopic supplies the header, while the status and priority are resolved separately
        // from the raw keys against the catalogues.
        var header = BcfRowCodec.ReadTopic(row);
        var statusKey = row["status_key"]?.Value<string?>();
        var priorityKey = row["priority_key"]?.Value<string?>();
        // When the status key has no match in the catalogue, the status falls back to the enum
        // default; an unmatched priority falls back to Normal.
        var status = BcfStatusMapping.FromKey(statusKey, statusDefs).GetValueOrDefault();
        var priority = BcfPriorityRank.FromKey(priorityKey, priorityDefs) ?? BcfPriority.Normal;
        // Only status and priority are replaced; every other header field is passed back
        // unchanged, and then the project id is set.
        return header.With(status, priority, header.Title, header.TopicType,
                header.AssignedTo, header.DueDate, header.UpdatedAt, header.UpdatedBy)
            .WithProjectId(projectId);
    }
}
