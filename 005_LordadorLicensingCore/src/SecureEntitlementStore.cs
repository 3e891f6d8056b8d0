using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics;

namespace Lordador.Licensing.Core
{
    /// <summary>
    /// Persists the portal-issued entitlement (signed) in a per-user, DPAPI-protected local
    /// store keyed by product, with per-user and personal archives beside it.
    /// </summary>
    public sealed class SecureEntitlementStore
    {
        private readonly string _path;
        /// <summary>
        /// The entropy is part of every protected file. Changing it makes existing files fail to
        /// unprotect, so they load as null and resolve to Free.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Lordador.Licensing.v1");

        public SecureEntitlementStore(string productSlug)
        {
            // Resulting path: %AppData%\Lordador\<slug or "shared">\entitlement.dat. Each product
            // gets its own folder.
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Lordador",
                string.IsNullOrWhiteSpace(productSlug) ? "shared" : productSlug);
            _path = Path.Combine(folder, "entitlement.dat");
        }

        public void Save(string token)
        {
            // An empty token is ignored; it never clears the slot. Unlike the other members, IO
            // and protection errors propagate to the caller.
            if (string.IsNullOrEmpty(token)) return;
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            byte[] data = Encoding.UTF8.GetBytes(token);
            // The CurrentUser scope means only the same Windows account can unprotect the file.
            byte[] cipher = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_path, cipher);
        }

        public string TryLoadToken()
        {
            try
            {
                if (!File.Exists(_path)) return null;
                byte[] cipher = File.ReadAllBytes(_path);
                byte[] data = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch
            {
                // Null is the one signal for all failures; callers cannot tell a missing file from
                // a corrupt one.
                return null; // unreadable / corrupt / wrong user → treat as no cached token
            }
        }

        public void Clear()
        {
            // Failures are swallowed, so the file may still exist afterwards.
            try { if (File.Exists(_path)) File.Delete(_path); } catch { }
        }

        // Moves the active entitlement into the archive of this user. An empty (sanitized) userId
        // has no owner to file it under, so the active entitlement is removed instead.
        public void ArchiveFor(string userId)
        {
            try
            {
                var safe = Sanitize(userId);
                if (string.IsNullOrEmpty(safe)) { Clear(); return; }   // no owner to file it under
                if (!File.Exists(_path)) return;                        // nothing to archive
                var archive = ArchivePath(safe);
                // File.Move fails when the target exists, so the old archive is deleted first.
                if (File.Exists(archive)) File.Delete(archive);
                // The still-protected file is moved as is; nothing is decrypted here.
                File.Move(_path, archive);
            }
            catch { }
        }

        // Restores the most recent archived entitlement for this user into the active slot so
        // they keep their last (possibly stale) perms across a logout/login. The active slot is
        // overwritten here.
        public bool TryRestoreFor(string userId)
        {
            try
            {
                var safe = Sanitize(userId);
                // Also false when sanitizing removes every character.
                if (string.IsNullOrEmpty(safe)) return false;
                var archive = ArchivePath(safe);
                if (!File.Exists(archive)) return false;
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Cleared first because File.Move does not overwrite.
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(archive, _path);
                return true;
            }
            catch { return false; }
        }

        private string ArchivePath(string sanitizedUserId)
        {
            string dir = Path.GetDirectoryName(_path) ?? string.Empty;
            // Example: "a-1" maps to entitlement.a-1.dat beside the active file.
            return Path.Combine(dir, "entitlement." + sanitizedUserId + ".dat");
        }

        private string PersonalArchivePath()
        {
            string dir = Path.GetDirectoryName(_path) ?? string.Empty;
            return Path.Combine(dir, "entitlement.personal.dat");
        }

        // The pre-org personal entitlement, preserved when an org token is saved.
        public void ArchivePersonalCopy()
        {
            try
            {
                if (!File.Exists(_path)) return;
                // A copy, not a move: the active slot keeps the personal token until Save
                // overwrites it.
                File.Copy(_path, PersonalArchivePath(), overwrite: true);
            }
            catch (Exception ex) { Trace.WriteLine("Personal archive: " + ex.Message); }
        }

        // Archived personal token, or null. Not consumed.
        public string PeekPersonalArchiveToken()
        {
            try
            {
                string path = PersonalArchivePath();
                if (!File.Exists(path)) return null;
                byte[] cipher = File.ReadAllBytes(path);
                // Same entropy and scope as the active file, so an archive from another Windows
                // account reads as null.
                byte[] data = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch { return null; }
        }

        // Moves the archived personal token back over the (possibly org) active slot.
        // Consumes the archive.
        public bool RestorePersonalArchive()
        {
            try
            {
                string path = PersonalArchivePath();
                if (!File.Exists(path)) return false;
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // Cleared first because File.Move does not overwrite.
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(path, _path);
                return true;
            }
            catch (Exception ex) { Trace.WriteLine("Personal restore: " + ex.Message); return false; }
        }

        // Keeps only filesystem-safe characters (letters, digits, '-') so a userId can never escape
        // the store directory. Returns an empty string for an empty input.
        private static string Sanitize(string userId)
        {
            if (string.IsNullOrEmpty(userId)) return string.Empty;
            var sb = new StringBuilder(userId.Length);
            foreach (char c in userId)
            {
                // Only ASCII letters, digits and '-' are kept. Example: "jo.e@x" becomes "joex".
                // Path separators and dots never survive.
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-')
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
