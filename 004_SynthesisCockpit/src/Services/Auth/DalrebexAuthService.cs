using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using SynthesisCockpit.Models.Auth;
using System.Security.Cryptography;

namespace SynthesisCockpit.Services.Auth
{
    /// <summary>
    /// Gère le cycle de vie de la session Lordador côté client Revit.
    /// Sauvegarde chiffrée (DPAPI) dans %AppData%\Lordador\SynthesisCockpit\session.bin.
    /// ⚠️ Le rôle n'est JAMAIS repris du disque — il est réinitialisé à "UNKNOWN"
    ///    au rechargement.
    /// </summary>
    public class DalrebexAuthService : IDalrebexAuthService
    {
        // Cockpit is the ONLY owner of product-session state.
        private static readonly string SessionDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Lordador", "SynthesisCockpit");

        private static readonly string SessionFile = Path.Combine(SessionDir, "session.bin");

        public static readonly DalrebexAuthService Instance = new DalrebexAuthService();

        private DalrebexAuthService() { }

        // ── Auto-reconnect ──────────────────────────────────────────────────

        /// <summary>
        /// Reads and decrypts the session file, then populates SessionContext.
        /// ⚠️ Role is reset to "UNKNOWN".
        /// </summary>
        public bool TryLoadSavedSession()
        {
            try
            {
                if (!File.Exists(SessionFile)) return false;

                byte[] encrypted = File.ReadAllBytes(SessionFile);
                // CurrentUser scope means only the same Windows account can decrypt; another
                // account or a corrupted file throws and falls to the catch, returning false.
                byte[] plain     = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                string json      = Encoding.UTF8.GetString(plain);
                var    user      = JsonConvert.DeserializeObject<DalrebexUser>(json);

                // An expired token is refused without deleting the file; the next login overwrites
                // it.
                if (user == null || !user.IsTokenValid) return false;

                // ⚠️ The role is never trusted from disk — reset to UNKNOWN after reload.
                user.Role = "UNKNOWN";

                // The role is reset before the session becomes visible, so nothing reads a
                // disk-sourced role.
                SessionContext.InitializeUser(user);
                LogService.Info("DalrebexAuthService: session restaurée pour {User} (rôle réinitialisé → UNKNOWN)", user.DisplayName);
                return true;
            }
            catch (Exception ex)
            {
                LogService.Warning("DalrebexAuthService.TryLoadSavedSession: {Message}", ex.Message);
                return false;
            }
        }

        // ── Save / Clear ────────────────────────────────────────────────────

        /// <summary>
        /// Sérialise le DalrebexUser courant et l'écrit en fichier chiffré (DPAPI).
        /// </summary>
        public void SaveSession()
        {
            var user = SessionContext.CurrentUser;
            if (user == null) return;

            try
            {
                Directory.CreateDirectory(SessionDir);

                string json      = JsonConvert.SerializeObject(user);
                byte[] plain     = Encoding.UTF8.GetBytes(json);
                byte[] encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                // Written directly, not via a temp file; a failed write is only logged and may
                // leave a partial file, which later reads as no valid session.
                File.WriteAllBytes(SessionFile, encrypted);
            }
            catch (Exception ex)
            {
                LogService.Warning("DalrebexAuthService.SaveSession: {Message}", ex.Message);
            }
        }

        /// <summary>
        /// Supprime le fichier de session s'il existe.
        /// </summary>
        public void ClearSavedSession()
        {
            try
            {
                if (File.Exists(SessionFile)) File.Delete(SessionFile);
            }
            catch (Exception ex)
            {
                LogService.Warning("DalrebexAuthService.ClearSavedSession: {Message}", ex.Message);
            }
        }

        // ── Interface methods ───────────────────────────────────────────────

        /// <summary>
        /// Called after AuthWindow resolves a fresh login.
        /// Initializes the session from the PermissionService result and saves it.
        /// </summary>
        public void PopulateFromAuthWindow()
        {
            // The session is saved after population, so the file holds whatever the permission
            // service produced.
            SessionContext.PopulateFromPermissionService();
            SaveSession();
            LogService.Info("DalrebexAuthService: session initialisée depuis AuthWindow.");
        }

        /// <summary>Logs out the user. Optionally clears the saved session file.</summary>
        public void Logout(bool clearSaved = true)
        {
            // With clearSaved false the file remains, and TryLoadSavedSession will restore the
            // user on next start.
            if (clearSaved) ClearSavedSession();
            SessionContext.ClearAll();
            LogService.Info("DalrebexAuthService: session terminée.");
        }

        /// <summary>Returns true if a non-expired session file exists on disk.</summary>
        public bool HasValidSavedSession()
        {
            try
            {
                if (!File.Exists(SessionFile)) return false;

                byte[] encrypted = File.ReadAllBytes(SessionFile);
                byte[] plain     = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                string json      = Encoding.UTF8.GetString(plain);
                var    user      = JsonConvert.DeserializeObject<DalrebexUser>(json);

                // Same decrypt path as TryLoadSavedSession but without side effects: no context
                // change and no role reset.
                return user != null && user.IsTokenValid;
            }
            catch
            {
                return false;
            }
        }
    }
}
