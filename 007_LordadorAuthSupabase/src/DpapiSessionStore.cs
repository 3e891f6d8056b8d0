/*
 * Stores one SupabaseSession as an encrypted file tied to the current Windows user. Save turns the
 * session into UTF-8 JSON, encrypts it with DPAPI and overwrites the file, and Load does those
 * steps in reverse. Any failure in Load, whether the file is unreadable, cannot be decrypted or
 * holds bad JSON, returns null, so callers see it as no session. Clear deletes the file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace Lordador.Auth.Supabase
{
    /// <summary>
    /// Persists the session encrypted with DPAPI (CurrentUser scope), bound to the Windows profile.
    /// Callers own the path (per-app), which keeps this library independent of any suite.
    /// </summary>
    public sealed class DpapiSessionStore : ISessionStore
    {
        private readonly string _file;

        public DpapiSessionStore(string filePath)
        {
            // A null, empty or blank path is rejected here, so later calls never have to check it.
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentException("Session file path is required.", nameof(filePath));
            _file = filePath;
        }

        public SupabaseSession? Load()
        {
            try
            {
                if (!File.Exists(_file)) return null;
                byte[] protectedBytes = File.ReadAllBytes(_file);
                // With CurrentUser scope, decryption only works under the Windows account that
                // encrypted the file. A file copied from another user ends up in the catch below.
                byte[] plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(plain);
                return JsonConvert.DeserializeObject<SupabaseSession>(json);
            }
            catch
            {
                return null; // corrupt/unreadable -> treat as no session
            }
        }

        public void Save(SupabaseSession session)
        {
            if (session is null) return;
            string dir = Path.GetDirectoryName(_file);
            // A bare file name has an empty directory part, so no directory is created and the
            // path is used as given.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string json = JsonConvert.SerializeObject(session);
            byte[] plain = Encoding.UTF8.GetBytes(json);
            // No extra entropy is passed, so the user's DPAPI key alone protects the bytes.
            byte[] cipher = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_file, cipher);
        }

        public void Clear()
        {
            // Clear never throws; a file that cannot be deleted simply stays where it is.
            try { if (File.Exists(_file)) File.Delete(_file); } catch { }
        }
    }
}
