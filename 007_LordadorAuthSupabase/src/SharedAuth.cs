/*
 * Keeps one ISupabaseAuthService for the whole process behind a lock. Initialize builds the
 * client, DPAPI store and service once, from the first options it receives, after moving any
 * legacy per-product session file to the configured path. Service and EnsureRestoredAsync throw
 * until Initialize has run. Restore is wrapped in a Lazy task, so TryRestoreSessionAsync runs at
 * most once and every caller awaits that same task.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Lordador.Auth.Supabase
{
    /// <summary>
    /// Process-wide auth holder shared across a suite: one Supabase client and session,
    /// so signing in once authenticates every Lordador product (Smart Browse, Synthesis Cockpit…).
    /// The founding app calls Initialize(); add-ons reuse the same instance.
    /// </summary>
    public static class SharedAuth
    {
        /// <summary>
        /// Guards _service and _restore, which Initialize sets together inside one lock.
        /// </summary>
        private static readonly object Sync = new object();
        private static ISupabaseAuthService? _service;
        /// <summary>
        /// Assigned just before _service, so it is never null once _service is set.
        /// </summary>
        private static Lazy<Task<bool>>? _restore;

        /// <summary>%APPDATA%\Lordador\auth-session.bin -- one session for the whole suite.</summary>
        public static string SuiteSessionFilePath
        {
            get
            {
                // Built fresh on each get and creates nothing on disk. Initialize uses
                // options.SessionFilePath rather than this property, so hosts must pass it there.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Lordador", "auth-session.bin");
            }
        }

        public static bool IsInitialized { get { lock (Sync) return _service != null; } }

        public static ISupabaseAuthService Service
        {
            get
            {
                lock (Sync)
                {
                    if (_service == null) throw new InvalidOperationException("SharedAuth.Initialize has not been called.");
                    return _service;
                }
            }
        }

        /// <summary>Creates the shared service once; later calls are ignored.</summary>
        public static void Initialize(SupabaseAuthOptions options)
        {
            if (options is null) throw new ArgumentNullException(nameof(options));
            lock (Sync)
            {
                // Later calls return here even with different options, so the first options win.
                if (_service != null) return;
                // Runs before the store exists, so the first Load can already see a migrated file.
                TryMigrateLegacySession(options.SessionFilePath);
                var client = new SupabaseAuthClient(options);
                var store = new DpapiSessionStore(options.SessionFilePath);
                var service = new SupabaseAuthService(client, store);
                // ExecutionAndPublication makes the factory run once across threads. Task.Run
                // moves the synchronous file read and decryption off the caller's thread. The
                // resulting task, including a false result, is cached for the life of the process.
                _restore = new Lazy<Task<bool>>(
                    () => Task.Run(() => service.TryRestoreSessionAsync()),
                    LazyThreadSafetyMode.ExecutionAndPublication);
                _service = service;
            }
        }

        /// <summary>Restores the persisted session once so the UI can act on it.</summary>
        public static Task<bool> EnsureRestoredAsync()
        {
            Lazy<Task<bool>> restore;
            lock (Sync)
            {
                if (_service == null) throw new InvalidOperationException("SharedAuth.Initialize has not been called.");
                // Safe to dereference because Initialize assigns _restore before _service under
                // the same lock.
                restore = _restore!;
            }
            // Value is read outside the lock, so the lock is never held while the task is created
            // or awaited.
            return restore.Value;
        }

        private static void TryMigrateLegacySession(string suitePath)
        {
            try
            {
                // An empty configured path turns migration off entirely.
                if (string.IsNullOrEmpty(suitePath)) return;
                string root = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lordador");
                string[] legacy =
                {
                    Path.Combine(root, "SmartBrowse", "auth-session.bin"),
                    Path.Combine(root, "SynthesisCockpit", "auth-session.bin"),
                };
                // A legacy file is copied only when the suite file is missing, and the first
                // existing one in list order wins.
                if (!File.Exists(suitePath))
                {
                    foreach (string candidate in legacy)
                    {
                        if (!File.Exists(candidate)) continue;
                        string dir = Path.GetDirectoryName(suitePath);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        File.Copy(candidate, suitePath);
                        break;
                    }
                }
                // Legacy files are deleted even when the suite file already existed. If the copy
                // above throws, the outer catch skips this step, so the legacy file stays for the
                // next start.
                foreach (string candidate in legacy)
                {
                    try { if (File.Exists(candidate)) File.Delete(candidate); } catch { }
                }
            }
            catch { /* migration is best-effort */ }
        }
    }
}
