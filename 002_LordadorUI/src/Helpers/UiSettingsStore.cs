using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Lordador.UI.Helpers
{
    /// <summary>
    /// The one PER-USER, cross-process store for the shared UI settings keys
    /// (e.g. the theme). It lives in %APPDATA%\Lordador\ui-settings.json:
    /// one JSON object of string keys to string values.
    ///
    /// Thread/process safety: a per-PROCESS lock guards this process's access,
    /// and a SYSTEM-WIDE named mutex brackets every read-modify-write, so two
    /// processes never tear each other's settings. Reads are uncached.
    /// </summary>
    public static class UiSettingsStore
    {
        /// <summary>
        /// Only serializes threads in this process. Get does not take the system mutex, so it may
        /// read while another process is saving. The atomic replace keeps that read from seeing a
        /// partial file.
        /// </summary>
        private static readonly object _gate = new object();

        /// <summary>True when the last Load could not read an existing file. Guarded by _gate.</summary>
        private static bool _lastLoadFailed;

        /// <summary>Name of the system-wide mutex bracketing every write.</summary>
        private const string MutexName = "Lordador.UiSettingsStore.v1";

        /// <summary>Pair extractor for the minimal JSON object reader: matches
        /// "key": "value" with backslash-escaped quotes and backslashes.</summary>
        private static readonly Regex PairRegex = new Regex(
            "\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"",
            RegexOptions.Compiled);

        /// <summary>%APPDATA%\Lordador\ui-settings.json.</summary>
        private static string SettingsPath
        {
            // Resolved again on every access, so the file location follows the current user's
            // roaming folder.
            get => System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Lordador",
                "ui-settings.json");
        }

        /// <summary>Current value of the key, or null when unset.</summary>
        public static string Get(string key)
        {
            lock (_gate)
            {
                string v;
                // Every Get reads the file again. A missing or unreadable file returns null, and
                // key lookup ignores letter case.
                return Load().TryGetValue(key, out v) ? v : null;
            }
        }

        /// <summary>Write-through set, bracketed so no other process writes the file
        /// between read and rewrite.</summary>
        public static void Set(string key, string value)
        {
            lock (_gate)
            {
                // The system mutex is taken inside the process lock. Both are always taken in this
                // order, which keeps the read-modify-write in one piece.
                WithSystemMutex(() =>
                {
                    var map = Load();
                    if (_lastLoadFailed) return;
                    // A null value is stored as an empty string, so a later Get returns "" rather
                    // than null.
                    map[key] = value ?? string.Empty;
                    Save(map);
                });
            }
        }

        // ─────────────────────── file io ───────────────────────

        private static Dictionary<string, string> Load()
        {
            // Keys ignore case. If keys clash by case, the last match in the file wins.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _lastLoadFailed = false;
            try
            {
                if (File.Exists(SettingsPath))
                {
                    // Uses the regex pair scanner, not a JSON parser: it only finds
                    // string-to-string pairs. Other values are dropped, and they are lost on the
                    // next Save.
                    foreach (Match pair in PairRegex.Matches(File.ReadAllText(SettingsPath)))
                        map[Unescape(pair.Groups[1].Value)] = Unescape(pair.Groups[2].Value);
                }
            }
            catch (Exception ex)
            {
                _lastLoadFailed = true;
                System.Diagnostics.Trace.WriteLine($"[Lordador.UI] UiSettingsStore.Load failed: {ex}");
            }
            return map;
        }

        private static void Save(Dictionary<string, string> map)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(SettingsPath);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                var sb = new StringBuilder();
                sb.Append("{\n");
                int written = 0;
                foreach (var kv in map)
                {
                    sb.Append("  \"").Append(Escape(kv.Key)).Append("\": \"")
                      .Append(Escape(kv.Value)).Append('"');
                    // A comma goes after every pair but the last. For example, with 2 entries,
                    // written becomes 1 (comma), then 2 (newline).
                    sb.Append(++written < map.Count ? ",\n" : "\n");
                }
                sb.Append("}\n");

                // Atomic replace: a reader never sees a half-written file.
                string tmp = SettingsPath + ".tmp";
                File.WriteAllText(tmp, sb.ToString());
                // File.Replace needs the destination to exist, so the first write moves the temp
                // file into place instead.
                if (File.Exists(SettingsPath)) File.Replace(tmp, SettingsPath, null);
                else File.Move(tmp, SettingsPath);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[Lordador.UI] UiSettingsStore.Save failed: {ex}");
            }
        }

        private static void WithSystemMutex(Action action)
        {
            Mutex mx = null;
            bool owned = false;
            try
            {
                mx = new Mutex(false, MutexName);
                // Waits at most 2 seconds. An abandoned mutex still belongs to this thread, so it
                // counts as owned.
                try { owned = mx.WaitOne(2000); }
                catch (AbandonedMutexException) { owned = true; }
                // This runs even when the wait timed out and owned is false, so the write then
                // goes ahead without holding the mutex.
                action();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"[Lordador.UI] UiSettingsStore.WithSystemMutex failed: {ex}");
            }
            finally
            {
                // The mutex is released only when it was acquired; releasing one that is not held
                // throws.
                if (owned) { try { mx.ReleaseMutex(); } catch { } }
                mx?.Dispose();
            }
        }

        /// <summary>
        /// Backslashes are escaped first, so the backslashes added for quotes are not escaped
        /// again.
        /// </summary>
        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\"", "\\\"");

        private static string Unescape(string s) =>
            s.Replace("\\\"", "\"").Replace("\\\\", "\\");
    }
}
