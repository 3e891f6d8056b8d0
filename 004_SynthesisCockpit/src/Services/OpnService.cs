using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using SynthesisCockpit.Models;
using SynthesisCockpit.Models.Auth;
using SynthesisCockpit.Services.Auth;

namespace SynthesisCockpit.Services;

/// <summary>
/// Fichier central modifié depuis le dernier chargement/sauvegarde.
/// Le coordinateur doit recharger, appliquer au modèle frais et réessayer.
/// </summary>
public sealed class OpnConflictException : Exception
{
    /// <summary>
    /// Thrown only by Save, when the disk hash differs from the baseline and force is false.
    /// </summary>
    public OpnConflictException(string message) : base(message) { }
}

/// <summary>
/// Service de lecture, écriture et validation de la signature SHA-256 des fichiers .opn.
/// </summary>
public static class OpnService
{
    /// <summary>
    /// Serialises Save and TrySaveTargeted. C# lock is reentrant on the same thread, so
    /// TrySaveTargeted can call Save while holding it.
    /// </summary>
    private static readonly object _saveGate = new();

    /// <summary>
    /// One current file per process: path, lock and hash baseline are shared static state.
    /// </summary>
    private static string? _currentPath;
    private static string? _lockPath;
    private static string? _loadedFileHash;
    private static bool   _exitRegistered;

    /// <summary>
    /// Lève la protection d'écriture (tamper/signature invalide) après lecture du rapport
    /// d'intégrité par le SYN — il accuse réception puis relance le pont.
    /// </summary>
    public static void DisableWriteProtection()
    {
        if (!IsWriteProtected) return;
        IsWriteProtected     = false;
        WriteProtectionReason = null;
        LogService.Info("OpnService: protection d'écriture levée (accusé SYN).");
    }

    /// <summary>
    /// Bloque les écritures .opn après détection d'une signature invalide (protection
    /// anti-tamper : surtout pas de migration V1→V2 ou Save sur un fichier potentiellement
    /// falsifié). Jusqu'à accusé du SYN, aucune sauvegarde n'est autorisée.
    /// </summary>
    public static void EnableWriteProtection(string reason)
    {
        IsWriteProtected      = true;
        // A null reason falls back to a default text, so WriteProtectionReason is never null while
        // protection is on.
        WriteProtectionReason = reason ?? "Signature .opn invalide";
        LogService.Warning("OpnService: protection d'écriture ACTIVÉE — {Reason}", WriteProtectionReason);
    }

    public static bool IsWriteProtected { get; private set; }
    public static string? WriteProtectionReason { get; private set; }

    /// <summary>
    /// Charge un fichier .opn depuis disque, valide sa signature SHA-256
    /// et retourne le modèle de données ouvert.
    /// </summary>
    public static OpeningModel Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                throw new FileNotFoundException($"Fichier .opn introuvable : {path}");

            // The raw text is kept because the signature check and the legacy-credential detection
            // both work on it, not on the model.
            string raw = File.ReadAllText(path, Encoding.UTF8);
            var model = JsonConvert.DeserializeObject<OpeningModel>(raw)
                        ?? throw new InvalidDataException("Fichier .opn invalide ou vide.");

            // Validation signature — ne bloque pas le chargement ; si corrompu, log warning
            // et protection d'écriture jusqu'à accusé du SYN.
            if (!ValidateSignature(raw, model.Signature))
            {
                // Loading still succeeds. Only writes are blocked from here on, which also skips
                // the legacy rewrite below.
                LogService.Warning("Signature SHA-256 invalide pour {Path} — fichier peut être corrompu.", path);
                EnableWriteProtection($"Signature .opn invalide : {path}");
            }

            // ── Convention statuts : remplacer "new" par "active" ──────────────
            // Le VolumeComputer ignore les RSV avec Status != "active".
            // Les RSV importées de maquettes existantes (statut "new") sont donc
            // invisibles dans les tableaux et exclues du calcul volumes.
            // Au chargement, tout RSV "new" devient "active" (sans action requise).
            bool legacyAuth = raw.Contains("\"password_hash\"") || raw.Contains("\"password_salt\"");
            // This is a plain text search, so the key names anywhere in the file, even inside a
            // string value, trigger the forced rewrite.
            if (legacyAuth)
                LogService.Info("OpnService.Load: migration V1→V2 détectée — suppression des credentials locaux de {Path}", path);

            // One timestamp is shared by every promotion in this load.
            var now      = DateTime.UtcNow;
            int promoted = 0;

            if (model.Reservations != null)
            {
                foreach (var rsv in model.Reservations)
                {
                    // Exact, case-sensitive match: "New" or " new" is not promoted. The change-log
                    // entry is added before the status changes.
                    if (rsv.CoordStatus == "new")
                    {
                        rsv.ChangeLog.Add(new ChangeLogEntry
                        {
                            Parameter = "STATUS",
                            OldValue  = "new",
                            NewValue  = "active",
                            Source    = "system",
                            ChangedAt = now,
                            ChangedBy = "SYSTEM"
                        });
                        // This only changes the model in memory. Promotions reach disk only
                        // through a later save, or the forced legacy save below.
                        rsv.SetCoordStatus("active");
                        rsv.ModifiedAt        = now;
                        rsv.ModifiedBy        = "SYSTEM";
                        rsv.ModifiedByInitials = "SYS";
                        promoted++;
                    }
                }
            }

            // Reached only after a successful parse, so a failed load leaves the previous path,
            // lock and baseline untouched.
            _currentPath    = path;
            _lockPath       = path + ".lock";
            // The baseline is a hash of the raw file bytes. Save compares against it to detect
            // writes by others.
            _loadedFileHash = ComputeFileHash(path);
            // This overwrites any existing .lock for this file.
            WriteLock();

            // Registered once per process. The handler reads _lockPath at exit, so it releases
            // whatever file is current then.
            if (!_exitRegistered)
            {
                AppDomain.CurrentDomain.ProcessExit += (_, _) => ReleaseLock();
                _exitRegistered = true;
            }

            // force skips the conflict check. The check is redundant here because the baseline was
            // just taken. Under protection, Save would throw.
            if (legacyAuth && !IsWriteProtected)
                Save(path, model, force: true);

            JournalService.Record(model, "OPN_OPENED");
            LogService.Info("OPN chargé: {Path} · {Count} RSV · {Promoted} promus new→active",
                path, model.Reservations?.Count ?? 0, promoted);
            return model;
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "OpnService.Load failed for {Path}", path);
            throw;
        }
    }

    /// <summary>
    /// Enregistre le modèle dans le fichier .opn avec mise à jour de la signature.
    /// </summary>
    public static void Save(string path, OpeningModel model, bool force = false)
    {
        try
        {
            lock (_saveGate)
            {
                // Checked before journaling, so a refused save leaves no OPN_SAVED entry.
                GuardWriteProtection(path);

                JournalService.Record(model, "OPN_SAVED");

                // Skipped when forced, when there is no baseline (nothing loaded, or after
                // DetachCurrent), or when the file no longer exists.
                if (!force && !string.IsNullOrEmpty(_loadedFileHash) && File.Exists(path))
                {
                    string currentDiskHash = ComputeFileHash(path);
                    if (!string.Equals(currentDiskHash, _loadedFileHash, StringComparison.OrdinalIgnoreCase))
                        throw new OpnConflictException(
                            "Le fichier central a été modifié depuis le dernier chargement.");
                }

                WriteAtomic(path, model);
                _currentPath    = path;
                // Re-baseline on our own write, so the next Save does not see it as a conflict.
                _loadedFileHash = ComputeFileHash(path);
                // Refreshes the lock timestamp, so IsLocked's 2-hour expiry counts from the last
                // save.
                WriteLock();
                LogService.Info("OPN sauvegardé: {Path}", path);
            }
        }
        catch (OpnConflictException) { throw; }
        catch (OpnWriteProtectedException) { throw; }
        catch (Exception ex)
        {
            LogService.Error(ex, "OpnService.Save failed for {Path}", path);
            throw;
        }
    }

    /// <summary>
    /// Sauvegarde ciblée anti-divergence.
    /// Le delta est appliqué au modèle de travail puis un <see cref="Save"/> standard est tenté.
    /// Si un conflit ETag est détecté, relit le fichier central frais, re-applique le delta
    /// utilisateur via <paramref name="apply"/>, puis réécrit par <see cref="WriteAtomic"/>.
    ///
    /// Le delta est appliqué exactement 2 fois maximum (workingModel + fresh) — pas de boucle.
    /// Sans conflit, comportement strictement identique à <see cref="Save"/> (single-shot).
    ///
    /// Thread-safe : holds <c>_saveGate</c> sur toute l'opération (Save + reload + write).
    ///
    /// OpnWriteProtectedException — propagé sans fallback (protection d'intégrité prioritaire).
    /// </summary>
    /// <param name="path">Chemin .opn cible</param>
    /// <param name="workingModel">Modèle en mémoire au moment de l'action (peut être muté par apply)</param>
    /// <param name="apply">Delta à re-appliquer sur le modèle frais si conflit (ex: SetStatus, ApprovalPerLot...)</param>
    /// <returns>true si écriture réussie (avec ou sans retry), false si path ou apply absent, rechargement impossible ou erreur non-conflict</returns>
    public static bool TrySaveTargeted(string path, OpeningModel? workingModel, Action<OpeningModel> apply)
    {
        // Invalid arguments return false without throwing.
        if (string.IsNullOrEmpty(path) || apply == null) return false;

        try
        {
            lock (_saveGate)
            {
                // Checked before apply, so under protection workingModel is left unmutated.
                GuardWriteProtection(path);

                // workingModel stays mutated even if the save then fails.
                if (workingModel != null) apply(workingModel);

                if (workingModel != null)
                {
                    try
                    {
                        Save(path, workingModel);
                        return true;
                    }
                    catch (OpnConflictException)
                    {
                        // Only a conflict falls through to the reload. Other failures from Save go
                        // to the outer catch.
                        LogService.Info("TrySaveTargeted: conflit ETag — rechargement + ré-application ciblée.");
                    }
                }

                // A null workingModel skips the first attempt and goes straight to the reload.
                var persistence = new Services.Persistence.OpnPersistenceService();
                var fresh = persistence.LoadFromCentral(path);
                if (fresh == null)
                {
                    LogService.Warning("TrySaveTargeted: rechargement impossible — écriture abandonnée ({Path}).", path);
                    return false;
                }

                // The delta lands on the fresh model. The caller's workingModel is not replaced
                // and no longer matches disk.
                apply(fresh);
                // There is no hash check here, since fresh was just read from disk.
                WriteAtomic(path, fresh);
                // Only the baseline is refreshed. The lock and _currentPath are not rewritten on
                // this path.
                _loadedFileHash = ComputeFileHash(path);
                LogService.Info("OPN sauvegardé (ciblé, post-conflit): {Path}", path);
                return true;
            }
        }
        catch (OpnWriteProtectedException)
        {
            throw;
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "OpnService.TrySaveTargeted failed for {Path}", path);
            return false;
        }
    }

    private static void GuardWriteProtection(string path)
    {
        if (!IsWriteProtected) return;
        LogService.Warning("OpnService.Save refusé — protection d'écriture active ({Reason}) pour {Path}",
            WriteProtectionReason, path);
        throw new OpnWriteProtectedException(
            $"Écriture .opn bloquée — intégrité suspecte non acquittée par SYN ({WriteProtectionReason}).");
    }

    private static void WriteAtomic(string path, OpeningModel model)
    {
        // Two passes: JObjectHash drops "signature" before hashing, so the value it holds in the
        // first pass does not affect sig.
        string json = JsonConvert.SerializeObject(model, Formatting.Indented);
        string sig = ComputeSignature(json);
        // This mutates the caller's model.
        model.Signature = sig;
        json = JsonConvert.SerializeObject(model, Formatting.Indented);
        // The temp file sits beside the target, so Replace/Move stay on one volume.
        // FileMode.Create overwrites a leftover .tmp.
        string tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var sw = new StreamWriter(fs, Encoding.UTF8))
            sw.Write(json);

        // Replace keeps the previous version as .bak. A first write has nothing to back up and
        // just moves.
        if (File.Exists(path))
            File.Replace(tmp, path, path + ".bak");
        else
            File.Move(tmp, path);
    }

    /// <summary>
    /// Crée un nouvel OpeningModel vide avec projet et licence.
    /// </summary>
    public static OpeningModel CreateNew(ProjectBlock project, string licenseKey,
        System.Collections.Generic.IEnumerable<UserProfile>? users = null)
    {
        try
        {
            // Signature stays unset and nothing touches disk or the lock until the first Save.
            var model = new OpeningModel
            {
                LicenseKey = licenseKey,
                Project    = project
            };
            if (users != null)
                model.Users.AddRange(users);
            model.Indices.Add(project.CurrentIndice);
            JournalService.Record(model, "OPN_CREATED");
            LogService.Info("Nouveau projet .opn créé: {Code}", project.Code);
            return model;
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "OpnService.CreateNew failed");
            throw;
        }
    }

    /// <summary>
    /// Valide la signature SHA-256 d'un JSON .opn.
    /// </summary>
    public static bool ValidateSignature(string json, string storedSig)
        => OpnSignature.Validate(json, storedSig);

    private static string ComputeSignature(string content)
        => OpnSignature.Compute(content);

    // ── Verrouillage ──────────────────────────────────────────────────────────

    public static void WriteLock()
    {
        try
        {
            // This is a no-op before any Load and after DetachCurrent.
            if (_lockPath == null) return;

            // Contrat .lock : "userId|displayName|timestamp|machineName|PID".
            var user = SessionContext.CurrentUser;
            int pid = Process.GetCurrentProcess().Id;
            string content =
                $"{user?.Id ?? "UNKNOWN"}|{user?.DisplayName ?? ""}|{DateTime.UtcNow:o}|" +
                $"{Environment.MachineName}|{pid}";
            // Failures are only logged. The caller goes on without a lock.
            File.WriteAllText(_lockPath, content, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            LogService.Warning("WriteLock failed: {Msg}", ex.Message);
        }
    }

    public static void ReleaseLock()
    {
        try
        {
            // This deletes the file at _lockPath whoever wrote it.
            if (_lockPath != null && File.Exists(_lockPath))
                File.Delete(_lockPath);
        }
        catch (Exception ex)
        {
            LogService.Warning("ReleaseLock failed: {Msg}", ex.Message);
        }
    }

    /// <summary>Libère le .lock et désactive l'écriture du fichier courant. Utilisé
    /// quand on bascule vers la vue Multi-Projets pour éviter qu'un éventuel ProcessExit
    /// ultérieur supprime le lock d'un fichier resté ouvert dans la vue locale.</summary>
    public static void DetachCurrent()
    {
        try { ReleaseLock(); } catch (Exception ex) { Serilog.Log.Warning(ex, "DetachCurrent: lock release failed"); }
        // With _lockPath cleared, WriteLock and the ProcessExit handler become no-ops. With the
        // baseline cleared, Save's conflict check is skipped.
        _currentPath = null;
        _lockPath    = null;
        _loadedFileHash = null;
    }

    public static bool IsLocked(string path)
    {
        string lockPath = path + ".lock";
        if (!File.Exists(lockPath)) return false;

        var fileInfo = new FileInfo(lockPath);
        // A lock not written for 2 hours counts as free whatever it contains.
        if ((DateTime.UtcNow - fileInfo.LastWriteTimeUtc).TotalHours >= 2)
            return false;

        // Validation PID : si le process référencé dans le .lock est mort (crash, kill
        // hors-ProcessExit), le lock est considéré STALE et ré-acquérable. Seul le format
        // "userId|name|ts|machine|pid" porte un PID ; sans PID le lock reste valide.
        try
        {
            string content = File.ReadAllText(lockPath);
            var parts = content.Split('|');
            // The PID is checked only for locks from this machine. A lock held by this same
            // process counts as locked.
            if (parts.Length >= 5 && int.TryParse(parts[4], out int pid)
                && string.Equals(parts[3], Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // A reused PID makes a dead holder look alive.
                    Process.GetProcessById(pid); // lève ArgumentException si le PID n'existe plus
                }
                catch (ArgumentException)
                {
                    return false; // lock stale, ré-acquisible
                }
            }
        }
        catch { /* lock illisible → on considère comme locked pour sécurité */ }

        return true;
    }

    /// <summary>
    /// The PID is not returned. A missing or unreadable lock gives nulls and DateTime.MinValue.
    /// </summary>
    public static (string UserId, string UserName, DateTime Since, string MachineName) GetLockInfo(string path)
    {
        string lockPath = path + ".lock";
        if (!File.Exists(lockPath))
            return (null!, null!, DateTime.MinValue, null!);

        try
        {
            // TryParse turns the "o" UTC stamp ending in Z into local time.
            var parts = File.ReadAllText(lockPath).Split('|');
            return (
                parts.Length > 0 ? parts[0] : null!,
                parts.Length > 1 ? parts[1] : null!,
                parts.Length > 2 && DateTime.TryParse(parts[2], out var since) ? since : DateTime.MinValue,
                parts.Length > 3 ? parts[3] : null!);
        }
        catch
        {
            return (null!, null!, DateTime.MinValue, null!);
        }
    }

    public static string? CurrentPath => _currentPath;

    private static string ComputeFileHash(string path)
    {
        // Hashes raw bytes, BOM included, unlike the signature, which hashes text. It throws if
        // the file is missing.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
}
