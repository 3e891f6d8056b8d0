using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Uploads the submission's files with the three-step direct upload and
/// drives the manifest to completion. Per file: presign, PUT the bytes,
/// then confirm. Once all files are confirmed the submission is submitted
/// and the manifest is dropped.
///
/// A presigned URL is never trusted on disk: a resume always presigns a
/// fresh one. A cached file id is reconciled with the server first; a file
/// that vanished server-side gets its local id cleared and is presigned
/// again.
/// </summary>
public sealed class CommunityUploader
{
    private readonly ICommunityUploadGateway _gateway;
    private readonly UploadManifestStore _store;

    /// <summary>
    /// The session supplies the concrete gateway and the per-user store;
    /// the uploader only sees the contracts, which keeps the flow testable
    /// without a live API.
    /// </summary>
    public CommunityUploader(ICommunityUploadGateway gateway, UploadManifestStore store)
    {
        _gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// Whether a leftover manifest can be resumed. <paramref name="currentUserId"/>
    /// may be empty when the caller could not obtain a session; the manifest is
    /// then reported as belonging to another account rather than resumed.
    /// </summary>
    public static ResumeCheck CanResume(UploadManifest m, string? currentUserId)
    {
        if (m == null) return ResumeCheck.NoManifest;
        if (string.IsNullOrEmpty(currentUserId)
            || string.IsNullOrEmpty(m.OwnerUserId)
            || !string.Equals(m.OwnerUserId, currentUserId, StringComparison.Ordinal))
        {
            // Another account owns this file; never touch it and never guess.
            return ResumeCheck.OtherAccount;
        }
        return CheckPending(m.Files);
    }

    /// <summary>
    /// Drives the upload to completion. Throws if the manifest is null;
    /// every other problem comes back in the outcome instead so the
    /// dialog can map each code to the right message and action.
    /// </summary>
    public async Task<UploadOutcome> RunAsync(UploadManifest m, IProgress<UploadProgress>? progress, CancellationToken ct)
    {
        if (m == null)
            throw new ArgumentNullException(nameof(m));

        // A null file list is treated as empty, so the run goes straight to submitting.
        var files = m.Files ?? new List<ManifestFile>();
        int count = files.Count;
        // Holds the name of the file in flight so a failure can be blamed on it; cleared before
        // submit so a submit error names no file.
        string? current = null;
        try
        {
            ct.ThrowIfCancellationRequested();

            // Every file that will actually upload is checked first, so
            // nothing is sent when any of them changed.
            for (int i = 0; i < count; i++)
            {
                var mf = files[i];
                // Null entries and already confirmed files are skipped here and in the second
                // pass, so a resume only re-checks and re-sends what is still open.
                if (mf == null || mf.Confirmed) continue;
                var early = CheckLocal(mf);
                if (early != ResumeCheck.Ok)
                    return LocalFailure(mf, early);
            }

            for (int i = 0; i < count; i++)
            {
                var mf = files[i];
                if (mf == null || mf.Confirmed) continue;
                current = DisplayName(mf);
                ct.ThrowIfCancellationRequested();

                // Checked again per file because an earlier file's upload can take long enough for
                // this one to change on disk.
                var pre = CheckLocal(mf);
                if (pre != ResumeCheck.Ok)
                    return LocalFailure(mf, pre);

                Report(progress, i, count, current, 0, mf.Length);

                // A retry or resume knows the id but not whether the
                // confirmation landed. Ask the server instead of guessing:
                // a body still waiting gets a clean confirmation, one lost
                // mid-flight already succeeded, and one the server cleaned
                // up goes through a fresh presign with the stale id
                // discarded first.
                if (!string.IsNullOrEmpty(mf.FileId)
                    && await ReconcileAsync(m, mf, ct).ConfigureAwait(false))
                {
                    // Cancellation is honoured before the confirmed flag is written, so a
                    // cancelled run never persists a state it did not finish.
                    ct.ThrowIfCancellationRequested();
                    mf.Confirmed = true;
                    _store.Save(m);
                    Report(progress, i, count, current, mf.Length, mf.Length);
                    continue;
                }

                // A fresh URL is always requested here; the manifest stores only the file id,
                // never the URL.
                var presigned = await _gateway.PresignFileAsync(m.SubmissionId, mf.Spec, ct).ConfigureAwait(false);
                mf.FileId = presigned.FileId;
                // The new id is saved before any bytes move, so an interruption during the PUT
                // leaves an id the next run can reconcile.
                _store.Save(m);
                ct.ThrowIfCancellationRequested();

                // A file could change between the check above and the read
                // behind the upload, so it is checked again around the transfer.
                pre = CheckLocal(mf);
                if (pre != ResumeCheck.Ok)
                    return LocalFailure(mf, pre);

                // Copies for the closure so progress callbacks keep the values of this iteration.
                int index = i;
                long total = mf.Length;
                string name = current;
                // Sent bytes are clamped to 0..total, so a gateway reporting past the end still
                // draws a full bar, not an overflow.
                var progressAdapter = new InlineProgress(sent =>
                    Report(progress, index, count, name, Math.Max(0, Math.Min(sent, total)), total));

                await _gateway.PutAsync(presigned.Url!, mf.LocalPath!, ContentTypeOf(mf.Spec), progressAdapter, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // The file is checked a third time after the PUT, so a file edited during the
                // transfer is not confirmed under its old identity.
                pre = CheckLocal(mf);
                if (pre != ResumeCheck.Ok)
                    return LocalFailure(mf, pre);

                await _gateway.ConfirmFileAsync(m.SubmissionId, mf.FileId!, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();

                // Confirmed is set and saved per file, so a crash after this point never
                // re-uploads this file.
                mf.Confirmed = true;
                _store.Save(m);
                Report(progress, i, count, current, mf.Length, mf.Length);
            }

            current = null;
            ct.ThrowIfCancellationRequested();
            await _gateway.SubmitAsync(m.SubmissionId, ct).ConfigureAwait(false);
            // The manifest is removed only after submit succeeds; a failed delete is swallowed
            // because the submission is already done.
            TryDeleteManifest(m.SubmissionId);
            return new UploadOutcome { Submitted = true };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The manifest stays for a later resume.
            return new UploadOutcome { Cancelled = true };
        }
        catch (CommunityApiException ex)
        {
            // A gateway may surface a cancelled request as an API or other error; a requested
            // cancellation still wins, keeping the manifest for resume.
            if (ct.IsCancellationRequested)
                return new UploadOutcome { Cancelled = true };
            return new UploadOutcome { FailedFileName = current, Error = ex };
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (ct.IsCancellationRequested)
                return new UploadOutcome { Cancelled = true };
            return new UploadOutcome { FailedFileName = current, OtherError = ex };
        }
    }

    // ---- recovery of an interrupted or retried file -------------------

    /// <summary>
    /// Whether the server still holds the file behind a cached Id. True
    /// means the confirmation got through and no more work is needed;
    /// false means the id is a leftover the server has let go of, so it
    /// has been discarded and the file must be presigned again. Other
    /// problems keep propagating.
    /// </summary>
    private async Task<bool> ReconcileAsync(UploadManifest m, ManifestFile f, CancellationToken ct)
    {
        // Only the two codes below end up here; any other API error or cancellation escapes to
        // RunAsync.
        bool missing;
        try
        {
            await _gateway.ConfirmFileAsync(m.SubmissionId, f.FileId!, ct).ConfigureAwait(false);
            return true;
        }
        catch (CommunityApiException e) when (e.Code == "file_not_found")
        {
            // The server no longer knows the id; there is nothing to clean up.
            missing = false;
        }
        catch (CommunityApiException e) when (e.Code == "file_missing")
        {
            // The server holds a record but the upload never landed: the
            // row is dead and a fresh presign comes back under a new id.
            // Delete it so no phantom attachment is left behind.
            missing = true;
        }

        if (missing)
        {
            // Best effort: a row the server already cleaned up is the
            // outcome asked for.
            ct.ThrowIfCancellationRequested();
            try
            {
                // Removing a row the server already dropped counts as success, so file_not_found
                // is ignored.
                await _gateway.RemoveFileAsync(m.SubmissionId, f.FileId!, ct).ConfigureAwait(false);
            }
            catch (CommunityApiException e) when (e.Code == "file_not_found") { }
        }

        ct.ThrowIfCancellationRequested();
        // The stale id is cleared and saved, so the caller presigns a new one and a later resume
        // does not reconcile the dead id again.
        f.FileId = null;
        _store.Save(m);
        return false;
    }

    // ---- local-file comparison ----------------------------------------

    private static ResumeCheck CheckPending(IList<ManifestFile>? files)
    {
        // A null list has nothing pending, so it resumes as Ok.
        if (files == null) return ResumeCheck.Ok;
        foreach (var f in files)
        {
            if (f == null || f.Confirmed) continue;
            var r = CheckLocal(f);
            if (r != ResumeCheck.Ok) return r;
        }
        return ResumeCheck.Ok;
    }

    /// <summary>
    /// A file still in the manifest must be exactly the file that was
    /// scanned and registered. Anything that can no longer be read as a
    /// regular file counts as missing (a folder created in its place
    /// reports the same as a delete), and a changed length or last-write
    /// time counts as changed.
    /// </summary>
    private static ResumeCheck CheckLocal(ManifestFile f)
    {
        try
        {
            if (string.IsNullOrEmpty(f.LocalPath))
                return ResumeCheck.FileMissing;

            var fi = new FileInfo(f.LocalPath!);
            if (!fi.Exists)
                return ResumeCheck.FileMissing;

            if (fi.Length != f.Length)
                return ResumeCheck.FileChanged;

            // Both sides are compared in UTC ticks; a Local-kind stored time is converted first so
            // a timezone shift is not read as a change.
            if (UtcTicks(fi.LastWriteTimeUtc) != UtcTicks(f.LastWriteUtc))
                return ResumeCheck.FileChanged;

            return ResumeCheck.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or ArgumentException or NotSupportedException)
        {
            // A vanished drive, unmapped share, or an access denial is
            // the same to the user as a file that is no longer there.
            return ResumeCheck.FileMissing;
        }
    }

    /// <summary>
    /// Utc and Unspecified kinds are taken as already UTC.
    /// </summary>
    private static long UtcTicks(DateTime d)
        => d.Kind == DateTimeKind.Local ? d.ToUniversalTime().Ticks : d.Ticks;

    private static UploadOutcome LocalFailure(ManifestFile f, ResumeCheck check) => new()
    {
        FailedFileName = DisplayName(f),
        LocalFileCheck = check
    };

    private static string DisplayName(ManifestFile f)
    {
        // The spec's name wins; otherwise the local file name, or the raw path if the path cannot
        // be parsed.
        if (!string.IsNullOrEmpty(f.Spec?.FileName))
            return f.Spec!.FileName!;
        try
        {
            return Path.GetFileName(f.LocalPath ?? string.Empty);
        }
        catch (ArgumentException)
        {
            return f.LocalPath ?? string.Empty;
        }
    }

    /// <summary>
    /// A missing or blank content type falls back to a generic binary type.
    /// </summary>
    private static string ContentTypeOf(UploadFileSpec spec)
        => string.IsNullOrWhiteSpace(spec?.ContentType) ? "application/octet-stream" : spec!.ContentType!;

    private static void Report(IProgress<UploadProgress>? p, int index, int count, string? name, long sent, long total)
    {
        p?.Report(new UploadProgress
        {
            FileIndex = index,
            FileCount = count,
            FileName = name ?? string.Empty,
            Sent = sent,
            Total = total
        });
    }

    private void TryDeleteManifest(string submissionId)
    {
        try { _store.Delete(submissionId); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Passes the sent byte count straight to a delegate.
    /// </summary>
    private sealed class InlineProgress : IProgress<long>
    {
        private readonly Action<long> _report;
        public InlineProgress(Action<long> report) => _report = report;
        public void Report(long value) => _report(value);
    }
}
