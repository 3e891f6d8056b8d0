using Autodesk.Revit.DB;
using SynthesisCockpit.Services.Cloud.Logic.LotModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SynthesisCockpit.Services.LotModels
{
    /// <summary>
    /// The off-thread half of a model update: download beside the live file,
    /// then swap. Never touches Revit.
    /// </summary>
    internal static class ModelFileUpdater
    {
        /// <summary>Temp files get this suffix.</summary>
        public const string TempSuffix = ".download.tmp";
        /// <summary>Per-model rollback copies kept after each swap: one model's
        ///     updates never touch another's.</summary>
        public const int KeepBackups = 3;

        /// <summary>
        /// 80 KB stays under the 85,000-byte large-object-heap threshold, so the reused read buffer
        /// is an ordinary allocation.
        /// </summary>
        private const int BufferSize = 81920;          // 80 KB GET reads: fewer syscalls on multi-hundred-MB files
        /// <summary>
        /// With 512 KB steps a 200 MB model reports about 400 times; the final total is still
        /// reported once after the loop.
        /// </summary>
        private const long ProgressStep = 512 * 1024;  // the strip refreshes every ~0.5 MB moved

        // Read idleness, not a total-transfer cap: CancelAfter is re-armed per
        // buffer read, so a slow but moving link stays alive.
        private static readonly TimeSpan ReadInactivityTimeout = TimeSpan.FromSeconds(60);

        // Failure codes (localized in the UI layer, not here)
        public const string ErrBadArguments = "bad_arguments";
        public const string ErrBadPath = "bad_path";
        public const string ErrHttp = "http_error";
        public const string ErrSizeMismatch = "size_mismatch";
        public const string ErrCancelled = "cancelled";
        public const string ErrDownloadFailed = "download_failed";
        public const string ErrNothingToRetry = "nothing_to_retry";
        public const string ErrTempMissing = "temp_missing";
        public const string ErrBackupNameFailed = "backup_name_failed";
        public const string ErrFileInUse = "file_in_use";
        public const string ErrSwapFailed = "swap_failed";
        public const string ErrManifestUnreadable = "manifest_unreadable";
        public const string ErrManifestSaveFailed = "manifest_save_failed";

        /// <summary>
        /// One shared client for the process, so connections are pooled across model downloads.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            // No whole-request cap: a total timeout would kill a large body
            // mid-flight and strand a temp file. Reads are bounded by the
            // per-buffer idle watchdog instead.
            Timeout = Timeout.InfiniteTimeSpan
        };

        /// <summary>Where the asset lands: the manifest's POSIX relative path
        ///     resolved under the models folder.</summary>
        public static string FinalPathFor(string folder, ManifestEntry next)
        {
            // An entry without a relative path falls back to the lot/model layout, the same path
            // SwapAndRecord writes back into the manifest.
            string rel = string.IsNullOrEmpty(next.RelativePath)
                ? ModelFileLayout.LocalRelativePath(next.LotCode, next.ModelName)
                : next.RelativePath;
            // ResolveInFolder returns null for a path escaping the models folder; the throw is
            // turned into ErrBadPath by the caller.
            return ModelFileLayout.ResolveInFolder(folder, rel)
                ?? throw new ArgumentException("local path outside the models folder: " + rel);
        }

        /// <summary>Download to the temp path and swap it over the live file.
        ///     <paramref name="previous"/> is the manifest's prior record for this
        ///     model (drives the backup name), <paramref name="next"/> the new one
        ///     (recorded on success).</summary>
        public static async Task<ModelFileResult> DownloadAndSwapAsync(
            string downloadUrl, long expectedBytes, string folder,
            ManifestEntry previous, ManifestEntry next,
            IProgress<long> bytesDone, CancellationToken ct)
        {
            // Checked before any path is resolved, so a bad call touches no file and reports no
            // FinalPath.
            if (string.IsNullOrEmpty(folder) || next == null || string.IsNullOrEmpty(downloadUrl))
                return new ModelFileResult { Outcome = SwapOutcome.Failed, Error = ErrBadArguments };

            // Paths come from server data - resolve them under the
            // model folder before any file is touched.
            string finalPath, tempPath;
            try
            {
                // Any failure here returns before the temp path exists, so nothing needs deleting
                // on this branch.
                finalPath = FinalPathFor(folder, next);
                tempPath = finalPath + TempSuffix;
            }
            catch (Exception ex)
            {
                return new ModelFileResult { Outcome = SwapOutcome.Failed, Error = ErrBadPath, Detail = ex.Message };
            }

            // Declared outside the try so the catch blocks can log and report how far the body
            // got.
            long written = 0;
            // The watchdog's callback sets this; the stall catch only applies when it was set and
            // the caller did not cancel.
            bool stalled = false;   // set by the read watchdog's kill path below
            try
            {
                // The model subtree can be absent on first use: the
                // temp file cannot be created without its folder.
                string dir = Path.GetDirectoryName(finalPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Without this delete a leftover temp from a killed run would stay beside the
                // model until this model is fetched again.
                DeleteQuiet(tempPath);   // a stranded temp from an interrupted run
                using (var req = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
                using (var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct)
                    .ConfigureAwait(false))
                {
                    // A refused request returns before the temp file is created, so no cleanup is
                    // needed on this path.
                    if (!resp.IsSuccessStatusCode)
                    {
                        LogService.Warning("Model download refused {Status} for {Path}", (int)resp.StatusCode, finalPath);
                        return new ModelFileResult
                        {
                            Outcome = SwapOutcome.Failed, FinalPath = finalPath,
                            Error = ErrHttp, Detail = ((int)resp.StatusCode).ToString(CultureInfo.InvariantCulture)
                        };
                    }
                    using (var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var idle = CancellationTokenSource.CreateLinkedTokenSource(ct))
                    // Disposing the response aborts the transfer; this fires when
                    // the body read below has been idle for the whole inactivity
                    // timeout (flow re-arms it per buffer) or on external cancel.
                    using (idle.Token.Register(() =>
                    {
                        // The linked token also fires on the caller's cancel; only the timer path
                        // counts as a stall, so a user cancel is not reported as a timeout.
                        if (!ct.IsCancellationRequested) stalled = true;   // external cancel: not a stall
                        // Disposing the stream and response is what unblocks a pending ReadAsync
                        // that ignores the token.
                        try { src.Dispose(); } catch (Exception) { }
                        try { resp.Dispose(); } catch (Exception) { }
                    }))
                    using (var dst = new FileStream(tempPath, FileMode.Create,
                        FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
                    {
                        var buffer = new byte[BufferSize];
                        long lastReported = 0;
                        // Each CancelAfter replaces the previous deadline, so the 60 s window
                        // counts from the latest read, not from the start.
                        idle.CancelAfter(ReadInactivityTimeout);   // arm the first read
                        int n;
                        // A read of 0 means the body ended; a short body still ends the loop and
                        // is caught by the size check below.
                        while ((n = await src.ReadAsync(buffer, 0, buffer.Length, idle.Token).ConfigureAwait(false)) > 0)
                        {
                            idle.CancelAfter(ReadInactivityTimeout);   // body flowing again: reset the watchdog
                            // Writes use the caller's token, not the idle one, so a slow disk
                            // cannot trip the read watchdog.
                            await dst.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                            written += n;
                            if (written - lastReported >= ProgressStep)
                            {
                                lastReported = written;
                                bytesDone?.Report(written);
                            }
                        }
                        // Disarms the timer so the flush and the disposals after the loop cannot
                        // be mistaken for a stall.
                        idle.CancelAfter(Timeout.InfiniteTimeSpan);   // flow complete; no reads in flight
                        await dst.FlushAsync(ct).ConfigureAwait(false);
                    }
                }
                bytesDone?.Report(written);
                // A cancel that arrived after the last read still stops the swap here.
                ct.ThrowIfCancellationRequested();

                // An exact match is required: a longer body fails too, and a missing size (0) only
                // passes for an empty body.
                if (written != expectedBytes)
                {
                    // A short body is never installed - that mesh would load wrong.
                    DeleteQuiet(tempPath);
                    LogService.Warning("Model download size mismatch for {Path}: {Written} bytes, expected {Expected}",
                        finalPath, written, expectedBytes);
                    return new ModelFileResult
                    {
                        Outcome = SwapOutcome.Failed, FinalPath = finalPath, BytesWritten = written,
                        Error = ErrSizeMismatch,
                        Detail = written.ToString(CultureInfo.InvariantCulture) + " / " + expectedBytes.ToString(CultureInfo.InvariantCulture)
                    };
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Reached only when the caller's token is set, so this case always reports
                // Cancelled.
                DeleteQuiet(tempPath);
                LogService.Info("Model download cancelled for {Path} after {Written} bytes", finalPath, written);
                return new ModelFileResult
                {
                    Outcome = SwapOutcome.Failed, FinalPath = finalPath, BytesWritten = written,
                    Cancelled = true, Error = ErrCancelled
                };
            }
            catch (Exception ex) when (stalled && !ct.IsCancellationRequested)
            {
                // Body flow stopped: the transfer is not resumable, so the temp
                // is removed and the caller may retry with a fresh download.
                DeleteQuiet(tempPath);
                LogService.Warning("Model download stalled for {Path}: no data for {Seconds} s after {Written} bytes ({Type})",
                    finalPath, (int)ReadInactivityTimeout.TotalSeconds, written, ex.GetType().Name);
                return new ModelFileResult
                {
                    Outcome = SwapOutcome.Failed, FinalPath = finalPath, BytesWritten = written,
                    Error = ErrDownloadFailed,
                    Detail = "no data received for " + ((int)ReadInactivityTimeout.TotalSeconds).ToString(CultureInfo.InvariantCulture)
                        + " s (" + written.ToString(CultureInfo.InvariantCulture) + " bytes received)"
                };
            }
            catch (Exception ex)
            {
                DeleteQuiet(tempPath);
                // A caller's cancel can surface as another exception type; the token decides
                // whether it is reported as a cancel.
                bool cancelled = ct.IsCancellationRequested;   // Http aborts still surface as cancel
                if (cancelled)
                    LogService.Info("Model download cancelled for {Path} after {Written} bytes ({Type})",
                        finalPath, written, ex.GetType().Name);
                else
                    LogService.Error(ex, "Model download failed for {Path}", finalPath);
                return new ModelFileResult
                {
                    Outcome = SwapOutcome.Failed, FinalPath = finalPath, BytesWritten = written,
                    Cancelled = cancelled, Error = cancelled ? ErrCancelled : ErrDownloadFailed, Detail = ex.Message
                };
            }

            // Reached only once the full, size-checked body sits in the temp file.
            return SwapAndRecord(tempPath, finalPath, folder, previous, next, written);
        }

        /// <summary>Re-attempt the swap after a FileInUse result, reusing the
        ///     temp file (its size must still match the recorded byte count).</summary>
        public static ModelFileResult RetrySwap(ModelFileResult inUse, string folder,
            ManifestEntry previous, ManifestEntry next)
        {
            // Every rejected call discards whatever temp it can, so a bad retry never leaves a
            // temp behind.
            if (inUse == null || inUse.Outcome != SwapOutcome.FileInUse ||
                string.IsNullOrEmpty(inUse.TempPath) || folder == null || next == null)
            {
                // Discard clears TempPath on the passed result, so a second Discard or RetrySwap
                // finds nothing left to delete.
                if (inUse != null) Discard(inUse);
                return new ModelFileResult { Outcome = SwapOutcome.Failed, FinalPath = inUse?.FinalPath, Error = ErrNothingToRetry };
            }
            long size;
            try
            {
                if (!File.Exists(inUse.TempPath))
                    return new ModelFileResult { Outcome = SwapOutcome.Failed, FinalPath = inUse.FinalPath, Error = ErrTempMissing };
                size = new FileInfo(inUse.TempPath).Length;
            }
            catch (Exception ex)
            {
                DeleteQuiet(inUse.TempPath);
                return new ModelFileResult { Outcome = SwapOutcome.Failed, FinalPath = inUse.FinalPath, Error = ErrTempMissing, Detail = ex.Message };
            }
            // Guards against the temp being changed or truncated between the FileInUse result and
            // this retry.
            if (size != inUse.BytesWritten)
            {
                DeleteQuiet(inUse.TempPath);
                return new ModelFileResult { Outcome = SwapOutcome.Failed, FinalPath = inUse.FinalPath, Error = ErrSizeMismatch };
            }
            return SwapAndRecord(inUse.TempPath, inUse.FinalPath, folder, previous, next, size);
        }

        /// <summary>Discard a pending FileInUse result's temp file.</summary>
        public static void Discard(ModelFileResult inUse)
        {
            // A null TempPath means this result was already discarded or never kept a temp.
            if (inUse?.TempPath == null) return;
            DeleteQuiet(inUse.TempPath);
            inUse.TempPath = null;
        }

        private static ModelFileResult SwapAndRecord(string tempPath, string finalPath, string folder,
            ManifestEntry previous, ManifestEntry next, long bytes)
        {
            var result = new ModelFileResult { FinalPath = finalPath, BytesWritten = bytes };

            // The outgoing version's name comes from the manifest's previous
            // record; null (first fetch, or the file no longer matches it)
            // falls back to a dated name. Backups are scoped per model.
            string backupPath = null;
            try
            {
                // No live file means a first fetch: backupPath stays null and the swap only moves
                // the temp into place.
                if (File.Exists(finalPath))
                {
                    var backupDir = ModelFileLayout.BackupDirectory(folder, next.LotCode);
                    int? prevId = null;
                    // The live file only counts as the previous version when its length equals the
                    // recorded size; otherwise the dated name is used.
                    if (previous != null && previous.SizeBytes == new FileInfo(finalPath).Length)
                        prevId = previous.VersionNo;
                    // The existence check lets the name builder avoid an existing backup of the
                    // same name.
                    string backupName = ModelFileLayout.BackupFileName(
                        next.ModelName, prevId, DateTime.Now,
                        n => File.Exists(Path.Combine(backupDir, n)));
                    backupPath = Path.Combine(backupDir, backupName);
                }
            }
            catch (Exception ex)
            {
                // On failure the temp is dropped, because the swap cannot go ahead without knowing
                // where the old file goes.
                DeleteQuiet(tempPath);
                LogService.Error(ex, "Model swap: backup name failed for {Path}", finalPath);
                result.Outcome = SwapOutcome.Failed;
                result.Error = ErrBackupNameFailed;
                result.Detail = ex.Message;
                return result;
            }

            // The outcome is one of FileInUse, Failed or a success value; only the first two set
            // an error code.
            result.Outcome = ModelFileSwap.Swap(tempPath, finalPath, backupPath, out string detail);
            result.Detail = detail;
            switch (result.Outcome)
            {
                case SwapOutcome.FileInUse:
                    result.Error = ErrFileInUse;
                    break;
                case SwapOutcome.Failed:
                    result.Error = ErrSwapFailed;
                    break;
            }

            switch (result.Outcome)
            {
                case SwapOutcome.FileInUse:
                    // The live file is held open: keep the temp so the
                    // caller's retry needs no re-download.
                    result.TempPath = tempPath;
                    LogService.Warning("Model swap: {Path} is in use ({Error})", finalPath, detail);
                    return result;
                case SwapOutcome.Failed:
                    DeleteQuiet(tempPath);
                    LogService.Warning("Model swap failed for {Path}: {Error}", finalPath, detail);
                    return result;
            }

            LogService.Info("Model {Model} v{Version} written to {Path} ({Outcome}, backup {Backup})",
                next.ModelName, next.VersionNo, finalPath, result.Outcome, backupPath ?? "-");
            // Pruning runs only after a successful swap, so a failed swap never costs an older
            // backup.
            PruneBackups(folder, next);

            // A fresh entry is built so the recorded size is the byte count on disk, not the size
            // the server declared.
            var entry = new ManifestEntry
            {
                ModelId = next.ModelId,
                LotCode = next.LotCode,
                ModelName = next.ModelName,
                VersionId = next.VersionId,
                VersionNo = next.VersionNo,
                // Always written, even by paths that didn't carry one; the
                // manifest stays POSIX.
                RelativePath = string.IsNullOrEmpty(next.RelativePath)
                    ? ModelFileLayout.LocalRelativePath(next.LotCode, next.ModelName)
                    : next.RelativePath,
                SizeBytes = bytes,
                DownloadedAtUtc = next.DownloadedAtUtc == default ? DateTime.UtcNow : next.DownloadedAtUtc
            };
            // The file is already swapped when this runs; a manifest failure leaves the new model
            // in place but unrecorded, and the result still carries the success outcome.
            result.ManifestSaved = TryRecord(folder, entry, out string error, out string detail2);
            if (!result.ManifestSaved)
            {
                result.Error = error;
                result.Detail = detail2;
            }
            return result;
        }

        /// <summary>Keep the <see cref="KeepBackups"/> most recent per-model copies.</summary>
        private static void PruneBackups(string folder, ManifestEntry next)
        {
            try
            {
                var dir = ModelFileLayout.BackupDirectory(folder, next.LotCode);
                if (!Directory.Exists(dir)) return;
                // Only files named as backups of this model are collected, so other models'
                // backups in the same lot folder are kept.
                var list = new List<(string Path, DateTime Modified)>();
                foreach (var f in Directory.GetFiles(dir))
                    if (ModelFileLayout.IsBackupOf(next.ModelName, Path.GetFileName(f)))
                        list.Add((f, File.GetLastWriteTimeUtc(f)));
                // One undeletable backup is logged and skipped without stopping the rest; any
                // other failure skips the prune, never the swap.
                foreach (var path in ModelFileLayout.BackupsToPrune(next.ModelName, list, KeepBackups))
                {
                    try
                    {
                        File.Delete(path);
                        LogService.Info("Model backup pruned: {Path}", path);
                    }
                    catch (Exception ex)
                    {
                        LogService.Warning("Model backup prune failed for {Path}: {Message}", path, ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                LogService.Warning("Model backup prune skipped for {Model}: {Message}", next.ModelName, ex.Message);
            }
        }

        private static bool TryRecord(string folder, ManifestEntry entry, out string error, out string detail)
        {
            error = null; detail = null;
            try
            {
                var path = Path.Combine(folder, "lordador-models.json");
                ModelsManifest manifest = null;
                // Up to three reads, 200 ms apart, since another writer may hold or be halfway
                // through rewriting the manifest.
                for (int attempt = 0; attempt < 3 && manifest == null; attempt++)
                {
                    // A missing manifest is not an error; the first recorded model creates it.
                    if (!File.Exists(path)) { manifest = new ModelsManifest(); break; }
                    string json;
                    try { json = File.ReadAllText(path, System.Text.Encoding.UTF8); }
                    catch (IOException) { Thread.Sleep(200); continue; }   // file busy mid-read
                    var parsed = ModelsManifest.Parse(json);
                    if (!parsed.WasCorrupt) { manifest = parsed; break; }
                    if (attempt < 2) Thread.Sleep(200);
                    else
                    {
                        var aside = Path.Combine(folder, "lordador-models.corrupt-" +
                            DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json");
                        // Only a manifest still corrupt on the third read is moved aside under a
                        // timestamped name, so its contents are kept rather than overwritten.
                        File.Move(path, aside);
                        LogService.Warning("Models manifest unreadable, kept aside as {Aside}; starting a new one", aside);
                        manifest = new ModelsManifest();
                    }
                }
                // Stays null only when all three reads hit an IOException.
                if (manifest == null)
                {
                    error = ErrManifestUnreadable;
                    LogService.Warning("Models manifest locked/unreadable in {Folder}: entry for {Model} not recorded",
                        folder, entry.ModelName);
                    return false;
                }
                // Upsert replaces this model's earlier record, so each model keeps one entry.
                manifest.Upsert(entry);
                manifest.SaveAtomic(folder);
                return true;
            }
            catch (Exception ex)
            {
                error = ErrManifestSaveFailed;
                detail = ex.Message;
                LogService.Error(ex, "Models manifest save failed in {Folder}", folder);
                return false;
            }
        }

        /// <summary>Best-effort removal of a temp/backup file.</summary>
        private static void DeleteQuiet(string p)
        {
            // Never throws: it runs inside catch blocks, where a second exception would hide the
            // first result.
            try { if (!string.IsNullOrEmpty(p) && File.Exists(p)) File.Delete(p); }
            catch (Exception ex) { LogService.Warning("Could not delete temp file {Path}: {Message}", p, ex.Message); }
        }
    }
}
