/*
 * Keeps check-in shots as files under a root directory, one file per blob key. Each file's path is
 * the key's slash-separated segments joined under the root. PutShotAsync checks the key and size
 * before it writes. ReadAsync and DeleteShotAsync act only on keys that CheckInBlobKeys reports as
 * well formed, and DeleteDraftAsync removes a draft's whole folder. The work runs synchronously
 * and is returned as completed tasks. I/O and access failures are logged and become a failure
 * code, a null read or nothing at all.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Production.Services.Data.Viewpoints;
using Serilog;

namespace Production.Services.Data.CheckInAttachments.Local;

/// <summary>Check-in shots kept as files under the user's application data until the form is sent.</summary>
public sealed class LocalCheckInBlobStore : ICheckInBlobStore
{
    private readonly string _root;

    public LocalCheckInBlobStore() : this(DefaultRoot) { }

    /// <summary>A store rooted somewhere else, so a test never reaches the real folder.</summary>
    public LocalCheckInBlobStore(string rootDirectory) { _root = rootDirectory; }

    public static string DefaultRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Lordador", "Production");

    public Task<BlobWriteResult> PutShotAsync(Guid orgId, Guid draftId, string fieldKey, Guid shotId, byte[] bytes, CancellationToken ct)
    {
        string? key = CheckInBlobKeys.For(orgId, draftId, fieldKey, shotId);
        // When CheckInBlobKeys cannot build a key, the call fails before any size check, so the
        // result carries no key.
        if (key == null) return Task.FromResult(BlobWriteResult.Fail(null, "bad_key"));
        // The checks run in order: null or empty bytes fail as "empty" before the size limit is
        // asked, so a zero-length array never reaches Fits.
        if (bytes == null || bytes.Length == 0) return Task.FromResult(BlobWriteResult.Fail(key, "empty"));
        if (!BcfAttachmentLimits.Fits(bytes.Length)) return Task.FromResult(BlobWriteResult.Fail(key, "too_large"));
        try
        {
            string path = PathOf(key);
            // Creates every missing folder along the key's path; WriteAllBytes then overwrites a
            // file that already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, bytes);
            return Task.FromResult(BlobWriteResult.Ok(key, bytes.Length));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Check-in shot could not be written: {Key}", key);
            return Task.FromResult(BlobWriteResult.Fail(key, "write_failed"));
        }
    }

    public Task<byte[]> ReadAsync(string key, CancellationToken ct)
    {
        if (!CheckInBlobKeys.IsWellFormed(key)) return Task.FromResult<byte[]>(null!);
        try
        {
            string path = PathOf(key);
            // A missing file reads as null, the same as a malformed key or a failed read, so
            // callers must check for null.
            return Task.FromResult(File.Exists(path) ? File.ReadAllBytes(path) : null!);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warning(ex, "Check-in shot could not be read: {Key}", key);
            return Task.FromResult<byte[]>(null!);
        }
    }

    public Task DeleteShotAsync(string key, CancellationToken ct)
    {
        if (!CheckInBlobKeys.IsWellFormed(key)) return Task.CompletedTask;
        // File.Delete does not throw when the file is absent, so deleting the same shot twice does
        // nothing the second time.
        try { File.Delete(PathOf(key)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Check-in shot could not be deleted: {Key}", key);
        }
        return Task.CompletedTask;
    }

    public Task DeleteDraftAsync(Guid orgId, Guid draftId, CancellationToken ct)
    {
        string folder = PathOf(CheckInBlobKeys.DraftFolder(orgId, draftId));
        // The recursive delete removes every shot of the draft in one call, and an absent folder
        // is skipped.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Debug(ex, "Check-in draft folder could not be swept: {Folder}", folder);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Example: the key "p/q/r/" loses its trailing slash and, on Windows, becomes root\p\q\r.
    /// </summary>
    private string PathOf(string key) =>
        Path.Combine(_root, key.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
}
