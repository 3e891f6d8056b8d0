using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Production.Services.Data.Viewpoints;

/// <summary>
/// Magasin d'octets des points de vue qui distribue chaque artefact à son
/// foyer : <c>snapshot</c> et <c>thumb</c> en nuage, l'original,
/// l'annotation et les extras localement.
/// </summary>
/// <remarks>
/// <para>
/// Le foyer d'un artefact se lit sur son identité (ou sur la clé stockée).
/// Le type porte les deux magasins séparément ; les deux sont requis.
/// </para>
/// <para>
/// <b>Clé sans foyer : sonde et lecture silencieuses, écriture bruyante.</b>
/// <see cref="ExistsAsync"/> répond <c>false</c> et <see cref="ReadAsync"/>
/// <see langword="null"/> sans appeler aucun magasin. Les écritures sont
/// refusées et journalisées.
/// </para>
/// </remarks>
public sealed class CompositeViewpointBlobStore : IViewpointBlobStore
{
    private readonly IViewpointBlobStore _cloud;
    private readonly IViewpointBlobStore _local;

    public CompositeViewpointBlobStore(IViewpointBlobStore cloud, IViewpointBlobStore local)
    {
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        _local = local ?? throw new ArgumentNullException(nameof(local));
    }

    /// <summary>
    /// Foyer d'un artefact nu, selon sa seule identité : les artefacts du
    /// nuage par
    /// <see cref="R2BlobKeys.ServerWordFor(string)"/>, le disque par
    /// l'ensemble connu des artefacts locaux.
    /// </summary>
    public static ViewpointBlobHome HomeOfArtefact(string artefact)
    {
        // A cloud word is checked first, so an artefact that the cloud and the local set both
        // recognise is always sent to the cloud.
        if (R2BlobKeys.ServerWordFor(artefact) != null)
            return ViewpointBlobHome.Cloud;
        if (ViewpointArtefacts.IsKnown(artefact))
            return ViewpointBlobHome.Local;
        return ViewpointBlobHome.Unknown;
    }

    /// <summary>
    /// Foyer d'une clé stockée, selon l'artefact du dernier segment.
    /// </summary>
    public static ViewpointBlobHome HomeOfKey(string key) =>
        R2BlobKeys.ArtefactWordOf(key) != null
            ? ViewpointBlobHome.Cloud
            : HomeOfArtefact(SnapshotKeys.ArtefactOf(key));

    public Task<BlobTargetResult> RequestTargetAsync(Guid orgId, Guid topicId,
        Guid viewpointGuid, string artefact, long declaredBytes, CancellationToken ct)
    {
        switch (HomeOfArtefact(artefact))
        {
            case ViewpointBlobHome.Cloud:
                return _cloud.RequestTargetAsync(
                    orgId, topicId, viewpointGuid, artefact, declaredBytes, ct);
            case ViewpointBlobHome.Local:
                return _local.RequestTargetAsync(
                    orgId, topicId, viewpointGuid, artefact, declaredBytes, ct);
            default:
                // La réponse décrit une requête refusée, jamais un succès silencieux.
                Log.Warning(
                    "CompositeViewpointBlobStore: artefact sans foyer — {Artefact}. Aucun magasin n'est " +
                    "appelé ; l'ensemble fermé est snapshot/thumb (nuage) et original/annotation/extras " +
                    "(disque).",
                    artefact);
                // An unknown artefact gets BadKey and a warning, and no store is ever reached.
                return Task.FromResult(BlobTargetResult.BadKey());
        }
    }

    /// <inheritdoc />
    public Task<BlobTargetResult> RequestReplacementAsync(Guid orgId, Guid topicId,
        Guid viewpointGuid, Guid viewpointRowId, string artefact, long declaredBytes,
        CancellationToken ct)
    {
        switch (HomeOfArtefact(artefact))
        {
            case ViewpointBlobHome.Cloud:
                return _cloud.RequestReplacementAsync(
                    orgId, topicId, viewpointGuid, viewpointRowId, artefact, declaredBytes, ct);
            case ViewpointBlobHome.Local:
                return _local.RequestReplacementAsync(
                    orgId, topicId, viewpointGuid, viewpointRowId, artefact, declaredBytes, ct);
            default:
                Log.Warning(
                    "CompositeViewpointBlobStore: remplacement d'un artefact sans foyer — {Artefact}. " +
                    "Aucun magasin n'est appelé.",
                    artefact);
                return Task.FromResult(BlobTargetResult.BadKey());
        }
    }

    /// <inheritdoc />
    public Task<BlobWriteResult> PutAsync(BlobTarget target, byte[] bytes,
        CancellationToken ct)
    {
        // A null target gets a refusal result and is never passed to a store.
        if (target == null)
            return Task.FromResult(Refuse(null,"PutAsync"));
        switch (HomeOfKey(target.Key))
        {
            case ViewpointBlobHome.Cloud:
                return _cloud.PutAsync(target, bytes, ct);
            case ViewpointBlobHome.Local:
                return _local.PutAsync(target, bytes, ct);
            default:
                return Task.FromResult(Refuse(target.Key, "PutAsync"));
        }
    }

    /// <inheritdoc />
    public Task<BlobWriteResult> ConfirmAsync(BlobTarget target, CancellationToken ct)
    {
        if (target == null)
            return Task.FromResult(Refuse(null,"ConfirmAsync"));
        switch (HomeOfKey(target.Key))
        {
            case ViewpointBlobHome.Cloud:
                return _cloud.ConfirmAsync(target, ct);
            case ViewpointBlobHome.Local:
                return _local.ConfirmAsync(target, ct);
            default:
                return Task.FromResult(Refuse(target.Key, "ConfirmAsync"));
        }
    }

    /// <inheritdoc />
    public Task<byte[]?> ReadAsync(string key, CancellationToken ct)
    {
        // Unlike writes, a read of an unknown key only logs at debug level and returns null, so a
        // probe for an unroutable key is not reported as an error.
        switch (HomeOfKey(key))
        {
            case ViewpointBlobHome.Cloud:
                return _cloud.ReadAsync(key, ct);
            case ViewpointBlobHome.Local:
                return _local.ReadAsync(key, ct);
            default:
                // Clé sans foyer : lecture absente.
                Log.Debug("CompositeViewpointBlobStore: lecture d'une clé sans foyer — {Key}", key);
                return Task.FromResult<byte[]?>(null);
        }
    }

    /// <inheritdoc />
    public Task<bool> ExistsAsync(string key, CancellationToken ct)
    {
        switch (HomeOfKey(key))
        {
            case ViewpointBlobHome.Cloud:
                return _cloud.ExistsAsync(key, ct);
            case ViewpointBlobHome.Local:
                return _local.ExistsAsync(key, ct);
            default:
                // Clé sans foyer : réponse false sans appeler de magasin.
                Log.Debug("CompositeViewpointBlobStore: sondage d'une clé sans foyer — {Key}", key);
                return Task.FromResult(false);
        }
    }

    /// <inheritdoc />
    public Task<BlobWriteResult> DeleteAsync(string key, CancellationToken ct)
    {
        switch (HomeOfKey(key))
        {
            case ViewpointBlobHome.Cloud:
                return _cloud.DeleteAsync(key, ct);
            case ViewpointBlobHome.Local:
                return _local.DeleteAsync(key, ct);
            default:
                // A delete of an unknown key is treated as a write: it is refused and logged as a
                // warning, and no store is asked.
                return Task.FromResult(Refuse(key, "DeleteAsync"));
        }
    }

    private static BlobWriteResult Refuse(string? key, string what)
    {
        Log.Warning(
            "CompositeViewpointBlobStore.{What}: clé sans foyer — {Key}. Aucun magasin n'est appelé.",
            what, key);
        // Writes, confirms and deletes of unrouted keys all fail with the same "bad_key" code.
        return BlobWriteResult.Fail(key, "bad_key");
    }
}
