using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Production.Models;
using Serilog;

namespace Production.Services.Data.Viewpoints;

/// <summary>Everything stored for one viewpoint, as read back.</summary>
public sealed class ViewpointArtefactSet
{
    /// <summary>The (possibly annotated) snapshot everyone sees.</summary>
    public byte[]? Snapshot { get; init; }
    /// <summary>The capture before any annotation was burnt in.</summary>
    public byte[]? Original { get; init; }
    public AnnotationLayer? Annotation { get; init; }
    /// <summary>Why a stored annotation layer could not be read; null when there was none or it read.</summary>
    public string? AnnotationFailure { get; init; }
    public ViewpointExtras? Extras { get; init; }
    /// <summary>An annotation can be edited again: the original is there and no layer is broken.</summary>
    public bool HasEditableLayer => Original != null && AnnotationFailure == null;
}

/// <summary>Writes a viewpoint's artefacts through the store: target, put, confirm.</summary>
public sealed class ViewpointArtefactWriter
{
    private readonly IViewpointBlobStore _store;
    private readonly Func<byte[], byte[]> _thumbnail;

    public ViewpointArtefactWriter(IViewpointBlobStore store, Func<byte[], byte[]> thumbnailEncoder)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _thumbnail = thumbnailEncoder ?? throw new ArgumentNullException(nameof(thumbnailEncoder));
    }

    public async Task<BlobWriteResult> WriteAsync(Guid orgId, Guid topicId, Guid viewpointGuid, string artefact, byte[] bytes, CancellationToken ct)
    {
        var target = await _store.RequestTargetAsync(orgId, topicId, viewpointGuid, artefact, bytes?.LongLength ?? 0, ct).ConfigureAwait(false);
        return await DepositAsync(target, bytes, ct).ConfigureAwait(false);
    }

    /// <summary>The thumbnail of a snapshot, written beside it; its key, or null when it could not be stored.</summary>
    public async Task<string?> WriteThumbnailAsync(Guid orgId, Guid topicId, Guid viewpointGuid, byte[] png, CancellationToken ct)
    {
        byte[]? thumb = Encode(png);
        if (thumb == null) return null;
        var written = await WriteAsync(orgId, topicId, viewpointGuid, "thumb.png", thumb, ct).ConfigureAwait(false);
        return written.IsSuccess ? written.Key : null;
    }

    /// <summary>A new revision of an artefact of a viewpoint that already has a row.</summary>
    public async Task<BlobWriteResult> ReplaceAsync(Guid orgId, BcfViewpoint viewpoint, string artefact, byte[] bytes, CancellationToken ct)
    {
        var target = await _store.RequestReplacementAsync(orgId, viewpoint.TopicId, viewpoint.Guid, viewpoint.Id, artefact, bytes?.LongLength ?? 0, ct).ConfigureAwait(false);
        return await DepositAsync(target, bytes, ct).ConfigureAwait(false);
    }

    public async Task<string?> ReplaceThumbnailAsync(Guid orgId, BcfViewpoint viewpoint, byte[] png, CancellationToken ct)
    {
        byte[]? thumb = Encode(png);
        if (thumb == null) return null;
        var written = await ReplaceAsync(orgId, viewpoint, "thumb.png", thumb, ct).ConfigureAwait(false);
        return written.IsSuccess ? written.Key : null;
    }

    /// <summary>
    /// Removes what this machine holds for a viewpoint. The cloud copies stay: the cloud store has
    /// no delete.
    /// </summary>
    public async Task DeleteAllAsync(Guid orgId, Guid topicId, Guid viewpointGuid, CancellationToken ct)
    {
        foreach (var artefact in new[] { "snapshot.original.png", "annotation.json", "extras.json" })
        {
            var key = SnapshotKeys.For(orgId, topicId, viewpointGuid, artefact);
            if (key == null) continue;
            var deleted = await _store.DeleteAsync(key, ct).ConfigureAwait(false);
            if (!deleted.IsSuccess) Log.Debug("Viewpoint artefact not deleted: {Key} ({Code})", key, deleted.FailureCode);
        }
    }

    private async Task<BlobWriteResult> DepositAsync(BlobTargetResult target, byte[]? bytes, CancellationToken ct)
    {
        if (!target.IsSuccess) return BlobWriteResult.Fail(null, target.FailureCode ?? "write_failed");
        if (bytes == null || bytes.Length == 0) return BlobWriteResult.Fail(target.Target!.Key, "empty");
        if (!target.Target!.AlreadyDeposited)
        {
            var put = await _store.PutAsync(target.Target, bytes, ct).ConfigureAwait(false);
            if (!put.IsSuccess) return put;
        }
        return await _store.ConfirmAsync(target.Target, ct).ConfigureAwait(false);
    }

    private byte[]? Encode(byte[] png)
    {
        try { return png == null ? null : _thumbnail(png); }
        catch (Exception ex)
        {
            Log.Warning(ex, "Viewpoint thumbnail could not be encoded");
            return null;
        }
    }
}

/// <summary>Reads a viewpoint's artefacts back from the store.</summary>
public sealed class ViewpointArtefactReader
{
    private readonly IViewpointBlobStore _store;

    public ViewpointArtefactReader(IViewpointBlobStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    public async Task<ViewpointArtefactSet> ReadAsync(Guid orgId, BcfViewpoint viewpoint, CancellationToken ct)
    {
        string? snapshotKey = ViewpointReadKeys.Snapshot(orgId, viewpoint);
        byte[]? snapshot = snapshotKey == null ? null : await _store.ReadAsync(snapshotKey, ct).ConfigureAwait(false);
        byte[]? original = await ReadLocalAsync(orgId, viewpoint, "snapshot.original.png", ct).ConfigureAwait(false);
        byte[]? layerBytes = await ReadLocalAsync(orgId, viewpoint, "annotation.json", ct).ConfigureAwait(false);

        AnnotationLayer? layer = null;
        string? failure = null;
        if (layerBytes != null)
        {
            try { layer = AnnotationLayerCodec.Deserialize(Encoding.UTF8.GetString(layerBytes)); }
            catch (ViewpointDataException ex) { failure = ex.Message; }
        }

        return new ViewpointArtefactSet
        {
            Snapshot = snapshot,
            Original = original,
            Annotation = layer,
            AnnotationFailure = failure,
            Extras = await ReadExtrasAsync(orgId, viewpoint, ct).ConfigureAwait(false),
        };
    }

    /// <summary>
    /// The Revit extras: the copy kept on this machine first, then the row's column; extras that
    /// are there but unreadable come back marked <see cref="ViewpointExtras.IsUnreadable"/>.
    /// </summary>
    public async Task<ViewpointExtras?> ReadExtrasAsync(Guid orgId, BcfViewpoint viewpoint, CancellationToken ct)
    {
        byte[]? local = await ReadLocalAsync(orgId, viewpoint, "extras.json", ct).ConfigureAwait(false);
        string? json = local != null ? Encoding.UTF8.GetString(local) : viewpoint?.ExtrasJson;
        try { return ViewpointExtrasCodec.Deserialize(json); }
        catch (ViewpointDataException ex)
        {
            Log.Warning(ex, "Viewpoint extras unreadable for {Guid}", viewpoint?.Guid);
            return new ViewpointExtras { IsUnreadable = true };
        }
    }

    private Task<byte[]?> ReadLocalAsync(Guid orgId, BcfViewpoint viewpoint, string artefact, CancellationToken ct)
    {
        if (viewpoint == null) return Task.FromResult<byte[]?>(null);
        string? key = SnapshotKeys.For(orgId, viewpoint.TopicId, viewpoint.Guid, artefact);
        return key == null ? Task.FromResult<byte[]?>(null) : _store.ReadAsync(key, ct)!;
    }
}
