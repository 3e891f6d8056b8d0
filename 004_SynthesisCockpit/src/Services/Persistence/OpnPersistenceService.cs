/*
 * Reads and writes the .opn JSON file that sits beside a Revit central model, guarding it with an
 * embedded signature and timestamped backups. Saves go through WriteAtomic, which signs the
 * serialized model and swaps a temporary file into place. On load, a null model, a bad signature
 * or any exception falls back to TryRestoreAndLoad. That method copies the newest backup that
 * DetectCorruption accepts over the central file and loads again. CreateBackup adds a copy named
 * after the central file plus a UTC timestamp, then PurgeOldBackups trims the set to MaxBackups,
 * and every model that loads cleanly passes through MigrateLegacyStatuses first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SynthesisCockpit.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SynthesisCockpit.Services.Persistence;

public class OpnPersistenceService : IOpnPersistenceService
{
    /// <summary>
    /// Number of timestamped backups kept per central file; PurgeOldBackups deletes every older one
    /// beyond this count, so with 23 backups on disk the 3 oldest names are deleted.
    /// </summary>
    private const int MaxBackups = 20;

    // ── Read ───────────────────────────────────────────────────────────────────

    public OpeningModel? LoadFromCentral(string centralOpnPath)
    {
        try
        {
            // An empty path returns null at once, without the backup fallback used by the content
            // checks further down.
            if (string.IsNullOrEmpty(centralOpnPath))
            {
                LogService.Warning("OpnPersistenceService.LoadFromCentral: chemin vide.");
                return null;
            }

            // A missing file also returns null with no restore attempt; restore is tried only when
            // the file exists but reading, deserializing or the signature check fails.
            if (!File.Exists(centralOpnPath))
            {
                LogService.Warning("OpnPersistenceService.LoadFromCentral: fichier introuvable — {Path}", centralOpnPath);
                return null;
            }

            string json;
            // FileShare.Read allows other readers at the same time; any IO failure here lands in
            // the catch, which tries a backup.
            using (var fs = new FileStream(centralOpnPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
                json = sr.ReadToEnd();

            // A JSON literal null deserializes to a null model, which is treated like corruption.
            var model = JsonConvert.DeserializeObject<OpeningModel>(json);
            if (model == null)
            {
                LogService.Error(null, "OpnPersistenceService.LoadFromCentral: désérialisation nulle — {Path}", centralOpnPath);
                return TryRestoreAndLoad(centralOpnPath);
            }

            // The signature is checked against the exact text read from disk; the computation
            // itself lives in OpnSignature.
            if (!ValidateSignature(json, model.Signature))
            {
                LogService.Warning("OpnPersistenceService.LoadFromCentral: signature invalide — {Path}. Tentative restauration.", centralOpnPath);
                return TryRestoreAndLoad(centralOpnPath);
            }

            // Migration runs only on a model that passed the signature check, and it changes the
            // in-memory model only; nothing is written back here.
            MigrateLegacyStatuses(model);

            LogService.Info("OpnPersistenceService.LoadFromCentral: {Count} RSV chargées depuis {Path}",
                model.Reservations?.Count ?? 0, centralOpnPath);
            return model;
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "OpnPersistenceService.LoadFromCentral failed — {Path}", centralOpnPath);
            // Any exception, malformed JSON included, falls back to the newest valid backup;
            // TryRestoreAndLoad calls back into this method after copying it.
            return TryRestoreAndLoad(centralOpnPath);
        }
    }

    // ── Write ──────────────────────────────────────────────────────────────────

    public void SaveToCentral(string centralOpnPath, OpeningModel model,
        IEnumerable<ReservationEntry>? updatedEntries)
    {
        try
        {
            // A null or empty path or a null model is a silent no-op, but write failures are
            // logged and rethrown, unlike the load path, which swallows them.
            if (string.IsNullOrEmpty(centralOpnPath) || model == null) return;
            WriteAtomic(centralOpnPath, model);
            LogService.Info("OpnPersistenceService.SaveToCentral: écrit vers {Path}", centralOpnPath);
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "OpnPersistenceService.SaveToCentral failed — {Path}", centralOpnPath);
            throw;
        }
    }

    // ── Backup ─────────────────────────────────────────────────────────────────

    public void CreateBackup(string centralOpnPath)
    {
        try
        {
            // Nothing to back up before the first save.
            if (!File.Exists(centralOpnPath)) return;
            // The yyyyMMdd-HHmmss UTC form makes string order equal time order, which
            // RestoreLatestBackup and PurgeOldBackups rely on when they sort names descending; two
            // backups within the same second share a name and the later one overwrites the
            // earlier.
            var ts     = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            var bakPath = centralOpnPath + "." + ts + ".bak";
            File.Copy(centralOpnPath, bakPath, overwrite: true);
            LogService.Info("OpnPersistenceService.CreateBackup: {Path}", bakPath);
            PurgeOldBackups(centralOpnPath);
        }
        catch (Exception ex)
        {
            // Backup failures are only logged, never thrown to the caller.
            LogService.Error(ex, "OpnPersistenceService.CreateBackup failed — {Path}", centralOpnPath);
        }
    }

    // ── Corruption ─────────────────────────────────────────────────────────────

    public bool DetectCorruption(string path)
    {
        try
        {
            // A missing file counts as corrupt, so RestoreLatestBackup skips it.
            if (!File.Exists(path)) return true;

            string json;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
                json = sr.ReadToEnd();

            // JObject.Parse throws unless the text is a JSON object, so arrays, scalars and
            // malformed text all end in the catch and report corruption.
            JObject.Parse(json);

            var model = JsonConvert.DeserializeObject<OpeningModel>(json);
            if (model == null) return true;

            // These are the same checks LoadFromCentral applies: parseable object, non-null model
            // and a valid signature.
            return !ValidateSignature(json, model.Signature);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Walks the backups newest first and copies the first one that passes DetectCorruption over
    /// the central file, overwriting whatever is there; returns false when none qualifies or the
    /// directory cannot be listed.
    /// </summary>
    public bool RestoreLatestBackup(string centralOpnPath)
    {
        try
        {
            var dir      = Path.GetDirectoryName(centralOpnPath) ?? string.Empty;
            var fileName = Path.GetFileName(centralOpnPath);
            // The pattern matches the names CreateBackup produces, and descending string order
            // puts the newest timestamp first.
            var bakFiles = Directory
                .GetFiles(dir, fileName + ".*.bak")
                .OrderByDescending(f => f)
                .ToList();

            foreach (var bak in bakFiles)
            {
                if (!DetectCorruption(bak))
                {
                    File.Copy(bak, centralOpnPath, overwrite: true);
                    LogService.Info("OpnPersistenceService.RestoreLatestBackup: restauré depuis {Bak}", bak);
                    return true;
                }
            }

            LogService.Warning("OpnPersistenceService.RestoreLatestBackup: aucun backup valide trouvé pour {Path}", centralOpnPath);
            return false;
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "OpnPersistenceService.RestoreLatestBackup failed — {Path}", centralOpnPath);
            return false;
        }
    }

    // ── Path / access helpers ──────────────────────────────────────────────────

    public string? GetCentralOpnPath(string revitCentralPath)
    {
        // Drops the Revit file's extension and appends .opn, so Proj.rvt maps to Proj.opn in the
        // same folder; a path with no extension simply gains .opn.
        if (string.IsNullOrEmpty(revitCentralPath)) return null;
        return Path.ChangeExtension(revitCentralPath, null) + ".opn";
    }

    /// <summary>
    /// Only checks that the containing directory exists; the .opn file itself may still be absent,
    /// which LoadFromCentral handles by returning null.
    /// </summary>
    public bool IsCentralAccessible(string centralOpnPath)
    {
        try
        {
            if (string.IsNullOrEmpty(centralOpnPath)) return false;
            var dir = Path.GetDirectoryName(centralOpnPath);
            return !string.IsNullOrEmpty(dir) && Directory.Exists(dir);
        }
        catch
        {
            return false;
        }
    }

    // ── Legacy status migration ────────────────────────────────────────────────

    public static void MigrateLegacyStatuses(OpeningModel model)
    {
        // A null model or a null reservation list is a no-op.
        if (model?.Reservations == null) return;

        foreach (var rsv in model.Reservations)
        {
            // Only entries still at the SYN Pending / BE Active pair are rewritten from
            // CoordStatus; entries with any other pair, or with no Status, are left unchanged.
            if (rsv.Status == null || rsv.Status.Syn != SynthesisCockpit.Models.SynStatus.Pending
                || rsv.Status.Be != SynthesisCockpit.Models.BeStatus.Active)
                continue;

            // Matching ignores case: approved and reviewed both become SYN-approved, deleted
            // becomes a BE deletion, and null or any other text falls to the default, which keeps
            // Active/Pending and sets Str to Pending.
            switch (rsv.CoordStatus?.ToLowerInvariant())
            {
                case "approved":
                    rsv.Status.Be  = BeStatus.Active;
                    rsv.Status.Syn = SynStatus.Approved;
                    rsv.Status.Str = StrStatus.Pending;
                    break;
                case "reviewed":
                    rsv.Status.Be  = BeStatus.Active;
                    rsv.Status.Syn = SynStatus.Approved;
                    rsv.Status.Str = StrStatus.Pending;
                    break;
                case "deleted":
                    rsv.Status.Be  = BeStatus.Deleted;
                    rsv.Status.Syn = SynStatus.Pending;
                    rsv.Status.Str = StrStatus.Pending;
                    break;
                case "new":
                case "active":
                default:
                    rsv.Status.Be  = BeStatus.Active;
                    rsv.Status.Syn = SynStatus.Pending;
                    rsv.Status.Str = StrStatus.Pending;
                    break;
            }

            // Ownership is filled from the flat fields only for entries that reached this point
            // with no lot recorded; ModifiedAt falls back to CreatedAt when no modification time
            // exists.
            if (rsv.Ownership == null || string.IsNullOrEmpty(rsv.Ownership.Lot))
            {
                rsv.Ownership = new OwnershipInfo
                {
                    Lot        = rsv.Lot ?? string.Empty,
                    UserId     = rsv.CreatedBy ?? string.Empty,
                    CreatedAt  = rsv.CreatedAt,
                    ModifiedAt = rsv.ModifiedAt ?? rsv.CreatedAt
                };
            }
        }

        LogService.Info("MigrateLegacyStatuses: {Count} RSV migrées vers TriStatus", model.Reservations.Count);
    }

    // ── Private helpers ────────────────────────────────────────────────────────

    private static void WriteAtomic(string path, OpeningModel model)
    {
        // Signing takes two passes: the first serialization is hashed, the result is stored in
        // Signature, and the model is serialized again so the file carries it; the caller's model
        // keeps the new Signature.
        var json      = JsonConvert.SerializeObject(model, Formatting.Indented);
        var signature = ComputeSignature(json);
        model.Signature = signature;
        json = JsonConvert.SerializeObject(model, Formatting.Indented);

        // Content goes to a sibling .tmp file first, so a failure while writing leaves the
        // existing central file as it was; FileMode.Create truncates any .tmp left from an earlier
        // run.
        var tmpPath = path + ".tmp";
        using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var sw = new StreamWriter(fs, Encoding.UTF8))
            sw.Write(json);

        // File.Replace swaps the temp file into place and keeps the previous content as path.bak;
        // on the first save there is nothing to replace, so the temp file is simply moved.
        if (File.Exists(path))
            File.Replace(tmpPath, path, path + ".bak");
        else
            File.Move(tmpPath, path);
    }

    /// <summary>
    /// After a restore this re-enters LoadFromCentral, whose checks the restored file already
    /// passed in DetectCorruption.
    /// </summary>
    private OpeningModel? TryRestoreAndLoad(string path)
    {
        if (RestoreLatestBackup(path)) return LoadFromCentral(path);
        return null;
    }

    private static void PurgeOldBackups(string centralOpnPath)
    {
        try
        {
            var dir      = Path.GetDirectoryName(centralOpnPath) ?? string.Empty;
            var fileName = Path.GetFileName(centralOpnPath);
            var bakFiles = Directory
                .GetFiles(dir, fileName + ".*.bak")
                .OrderByDescending(f => f)
                .ToList();

            // Names are sorted newest first, so skipping MaxBackups keeps the 20 newest and
            // deletes the rest; a file that cannot be deleted is ignored and the loop goes on.
            foreach (var old in bakFiles.Skip(MaxBackups))
            {
                try { File.Delete(old); } catch { }
            }
        }
        catch (Exception ex)
        {
            LogService.Warning("OpnPersistenceService.PurgeOldBackups: {Message}", ex.Message);
        }
    }

    private static string ComputeSignature(string json) => OpnSignature.Compute(json);

    private static bool ValidateSignature(string json, string? signature) =>
        OpnSignature.Validate(json, signature);
}
