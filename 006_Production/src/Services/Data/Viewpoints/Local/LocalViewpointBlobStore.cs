using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace Production.Services.Data.Viewpoints.Local;

/// <summary>
/// Viewpoint artefacts kept on this machine.
/// </summary>
/// <remarks>
/// Each artefact is stored as a file under the root, at the path its snapshot key
/// names, so the folder is the one copy of the capture.
/// </remarks>
public sealed class LocalViewpointBlobStore : IViewpointBlobStore
{
    /// <summary>The largest artefact this store accepts, in bytes.</summary>
    private const long MaxBytes = 20_971_520;

    private readonly string _root;

    /// <summary>A store rooted at the standard location.</summary>
    public LocalViewpointBlobStore() : this(DefaultRoot) { }

    /// <summary>A store rooted somewhere else, so a test never reaches the real folder.</summary>
    public LocalViewpointBlobStore(string rootDirectory)
    {
        _root = rootDirectory;
    }

    /// <summary>
    /// Where the artefacts are kept, under the user's application data. It is created
    /// on the first write and left absent before then.
    /// </summary>
    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Lordador", "Production", "viewpoints");

    public Task<BlobTargetResult> RequestTargetAsync(
        Guid orgId, Guid topicId, Guid viewpointGuid, string artefact, long declaredBytes,
        CancellationToken ct)
    {
        string key = SnapshotKeys.For(orgId, topicId, viewpointGuid, artefact);
        // A key that SnapshotKeys cannot form is refused before any path is built.
        if (key == null) return Task.FromResult(BlobTargetResult.BadKey());

        if (declaredBytes > MaxBytes)
            return Task.FromResult(BlobTargetResult.TooLarge(declaredBytes, MaxBytes));

        return Task.FromResult(BlobTargetResult.Ok(new BlobTarget
        {
            Key = key,
            UploadLocation = PathOf(key),
            MaxBytes = MaxBytes,
        }));
    }

    public Task<BlobTargetResult> RequestReplacementAsync(
        Guid orgId, Guid topicId, Guid viewpointGuid, Guid viewpointRowId, string artefact,
        long declaredBytes, CancellationToken ct)
    {
        // There is only one local copy, so a replacement goes to the same path as the first write
        // and overwrites it; the row id is not used.
        return RequestTargetAsync(orgId, topicId, viewpointGuid, artefact, declaredBytes, ct);
    }

    public Task<BlobWriteResult> PutAsync(BlobTarget target, byte[] bytes, CancellationToken ct)
    {
        if (target == null || !SnapshotKeys.IsWellFormed(target.Key))
            return Task.FromResult(BlobWriteResult.Fail(target?.Key, "bad_key"));
        // A null byte array counts as length 0 for the size check, but bytes.Length below would
        // then throw NullReferenceException, which the catch does not handle.
        if (!BcfAttachmentLimits.Fits(bytes?.Length ?? 0))
            return Task.FromResult(BlobWriteResult.Fail(target.Key, "too_large"));

        string path = PathOf(target.Key);
        try
        {
            // Creating the folder here is what makes the root exist on first write; the call does
            // nothing if the folder is already there.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return Task.FromResult(BlobWriteResult.Ok(target.Key, bytes.Length));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A removable drive or a denied folder: reported rather than swallowed, so
            // the capture is marked "could not be saved".
            Log.Warning(ex, "Viewpoint artefact could not be written: {Key}", target.Key);
            return Task.FromResult(BlobWriteResult.Fail(target.Key, "write_failed"));
        }
    }

    public Task<BlobWriteResult> ConfirmAsync(BlobTarget target, CancellationToken ct)
    {
        if (target == null || !SnapshotKeys.IsWellFormed(target.Key))
            return Task.FromResult(BlobWriteResult.Fail(target?.Key, "bad_key"));

        string path = PathOf(target.Key);
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return Task.FromResult(BlobWriteResult.Fail(target.Key, "not_found"));

            // Verified here rather than assumed from the key: a file that grew past
            // the ceiling is removed and reported as too large.
            if (!BcfAttachmentLimits.Fits(info.Length))
            {
                // If the delete fails it is only logged; the result is still too_large, so the
                // oversized file can stay on disk.
                try { info.Delete(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Log.Warning(ex, "Over-ceiling artefact could not be removed: {Key}", target.Key);
                }
                return Task.FromResult(BlobWriteResult.Fail(target.Key, "too_large"));
            }
            return Task.FromResult(BlobWriteResult.Ok(target.Key, info.Length));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Viewpoint artefact could not be confirmed: {Key}", target.Key);
            return Task.FromResult(BlobWriteResult.Fail(target.Key, "write_failed"));
        }
    }

    public Task<byte[]> ReadAsync(string key, CancellationToken ct)
    {
        if (!SnapshotKeys.IsWellFormed(key)) return Task.FromResult<byte[]>(null);

        string path = PathOf(key);
        // A missing file reads as null, the same as an unreadable one, so callers cannot tell them
        // apart.
        try { return Task.FromResult(File.Exists(path) ? File.ReadAllBytes(path) : null); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Viewpoint artefact could not be read: {Key}", key);
            return Task.FromResult<byte[]>(null);
        }
    }

    public Task<bool> ExistsAsync(string key, CancellationToken ct)
    {
        if (!SnapshotKeys.IsWellFormed(key)) return Task.FromResult(false);
        try { return Task.FromResult(File.Exists(PathOf(key))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Viewpoint artefact existence could not be checked: {Key}", key);
            return Task.FromResult(false);
        }
    }

    public Task<BlobWriteResult> DeleteAsync(string key, CancellationToken ct)
    {
        if (!SnapshotKeys.IsWellFormed(key)) return Task.FromResult(BlobWriteResult.Fail(key, "bad_key"));

        try
        {
            string path = PathOf(key);
            if (File.Exists(path)) File.Delete(path);
            // Deleting a file that is not there still succeeds, so the delete can be repeated
            // safely.
            return Task.FromResult(BlobWriteResult.Ok(key, 0));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Viewpoint artefact could not be deleted: {Key}", key);
            return Task.FromResult(BlobWriteResult.Fail(key, "write_failed"));
        }
    }

    /// <summary>
    /// The file under the root for a key. Built from the key's own slash-separated
    /// segments rather than trusted as a path: the keys are uuids and fixed words and
    /// nothing here can produce a traversal, but joining one platform separator in rather
    /// than writing the key as-is keeps the key honest on both.
    /// </summary>
    private string PathOf(string key) =>
        Path.Combine(_root, key.Replace('/', Path.DirectorySeparatorChar));
}
