using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Production.Models;
using Production.Services.Data;
using Production.Services.Data.Viewpoints;

namespace Production.Services.Cloud;

/// <summary>
/// Écriture d'un point de vue : confirmation des objets R2, puis ligne.
/// <para>
/// La ligne n'entre jamais sans capture R2 confirmée.
/// </para>
/// <para>
/// La miniature n'a pas d'obligation : en cas d'échec de sa confirmation, le
/// point de vue part quand même, sans clé de miniature.
/// </para>
/// </summary>
internal static class ViewpointWriteFlow
{
    /// <summary>
    /// Brouillon sans capture : refusé avant toute confirmation, aucune ligne.
    /// </summary>
    public const string CodeSnapshotRequired = "snapshot_required";

    /// <summary>
    /// Capture non confirmée dans R2 : aucune ligne écrite.
    /// </summary>
    public const string CodeSnapshotUnconfirmed = "snapshot_unconfirmed";

    /// <summary>Clé hors du point de vue, relevée avant toute confirmation.</summary>
    public const string CodeKeyMismatch = "key_mismatch";

    public delegate Task<DataResult<BcfViewpoint>> InsertRow(JObject body, CancellationToken ct);

    /// <summary>
    /// <paramref name="insert"/> écrit la ligne ; <paramref name="orgId"/> borne
    /// les clés du brouillon.
    /// </summary>
    public static async Task<DataResult<BcfViewpoint>> AddAsync(
        IViewpointBlobStore store, BcfViewpointDraft? draft, Guid orgId, Guid createdBy,
        InsertRow insert, CancellationToken ct)
    {
        if (store == null) throw new ArgumentNullException(nameof(store));
        if (insert == null) throw new ArgumentNullException(nameof(insert));
        // A missing draft is returned as a failure, not thrown, unlike the missing dependencies
        // above.
        if (draft == null)
            return new DataResult<BcfViewpoint>.Failed("draft_required", "brouillon absent");
        if (string.IsNullOrWhiteSpace(draft.SnapshotKey))
            return new DataResult<BcfViewpoint>.Failed(
                CodeSnapshotRequired, "aucune capture");
        // Both keys are checked against the org, topic and viewpoint before any storage call, so a
        // misdirected key costs no round trip.
        string? unanchored = FirstUnanchoredKey(draft, orgId);
        if (unanchored != null)
        {
            Serilog.Log.Warning(
                "ViewpointWriteFlow: clé hors du point de vue {Guid} (sujet {Topic}, org {Org})" +
                " — aucune ligne écrite : {Key}",
                draft.Guid, draft.TopicId, orgId, unanchored);
            return new DataResult<BcfViewpoint>.Failed(CodeKeyMismatch, unanchored);
        }
        // The snapshot must be confirmed first; on failure the row is never written.
        var snapshot = await store.ConfirmAsync(TargetFor(draft.SnapshotKey!), ct).ConfigureAwait(false);
        if (snapshot == null || !snapshot.IsSuccess)
        {
            Serilog.Log.Warning(
                "ViewpointWriteFlow: capture non confirmée pour {Guid} ({Code})",
                draft.Guid, snapshot?.FailureCode);
            return new DataResult<BcfViewpoint>.Failed(
                CodeSnapshotUnconfirmed, snapshot?.FailureCode ?? "no_result");
        }
        // Stays null unless the thumbnail is confirmed, so the row never points at an unconfirmed
        // object.
        string? thumbKey = null;
        if (!string.IsNullOrWhiteSpace(draft.ThumbKey))
        {
            var thumb = await store.ConfirmAsync(TargetFor(draft.ThumbKey!), ct).ConfigureAwait(false);
            if (thumb != null && thumb.IsSuccess)
                thumbKey = draft.ThumbKey;
            else
                Serilog.Log.Warning(
                    "ViewpointWriteFlow: miniature non confirmée pour {Guid} ({Code})" +
                    " — le point de vue part sans elle",
                    draft.Guid, thumb?.FailureCode);
        }
        var body = ViewpointWriteBodies.ForInsert(
            draft, orgId, createdBy, draft.SnapshotKey!, thumbKey);
        // The insert is the last step and happens only after the snapshot is confirmed.
        return await insert(body, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Première clé qui n'appartient pas à ce point de vue, <c>null</c> quand
    /// les deux s'y tiennent.
    /// </summary>
    private static string? FirstUnanchoredKey(BcfViewpointDraft draft, Guid orgId)
    {
        // The snapshot is checked first, so it is reported when both keys are wrong.
        if (!R2BlobKeys.Matches(draft.SnapshotKey, orgId, draft.TopicId, draft.Guid))
            return draft.SnapshotKey;
        if (!string.IsNullOrWhiteSpace(draft.ThumbKey)
            && !R2BlobKeys.Matches(draft.ThumbKey, orgId, draft.TopicId, draft.Guid))
            return draft.ThumbKey;
        return null;
    }

    /// <summary>
    /// Le plafond appartient au type de l'objet, lu sur sa clé ; 20 Mio à défaut.
    /// </summary>
    private static BlobTarget TargetFor(string key) => new()
    {
        Key = key,
        MaxBytes = R2BlobKeys.MaxBytesForWord(R2BlobKeys.ArtefactWordOf(key)) ?? 20_971_520,
    };
}
