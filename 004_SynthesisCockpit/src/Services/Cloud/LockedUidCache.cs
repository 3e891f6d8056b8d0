using System;
using System.Collections.Generic;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Cache des UIDs cloud des r&#233;servations en &#233;tat verrouill&#233;.
    ///
    /// <para>Mis &#224; jour &#224; chaque d&#233;codage de l'index
    /// (chargement / rafra&#238;chissement), et vid&#233; au changement de projet.</para>
    /// </summary>
    internal static class LockedUidCache
    {
        private static readonly object _gate = new object();
        private static HashSet<string> _locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reconstruit la liste &#224; partir d'un mod&#232;le de r&#233;servations (l'index
        /// d&#233;cod&#233;).
        /// </summary>
        public static void Rebuild(OpeningModel model)
        {
            try
            {
                // The new set is built aside and swapped in under the lock, so readers see either
                // the old set or the full new one, never a half-filled set.
                var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var list = model?.Reservations;
                if (list != null)
                {
                    foreach (var r in list)
                    {
                        if (r == null || string.IsNullOrEmpty(r.Uid)) continue;
                        // Only reservations whose status is explicitly locked count; a null status
                        // is treated as not locked.
                        if (r.Status?.IsLocked == true) locked.Add(r.Uid);
                    }
                }
                lock (_gate) _locked = locked;
                LogService.Debug("LockedUidCache: {Count} réservation(s) verrouillée(s)", locked.Count);
            }
            catch (Exception ex)
            {
                // On failure the previous set stays in place, because the swap has not happened
                // yet.
                LogService.Error(ex, "LockedUidCache.Rebuild failed");
            }
        }

        /// <summary>Reset au changement de projet (cache d'un autre projet).</summary>
        public static void Clear()
        {
            lock (_gate) _locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Snapshot (copie défensive).</summary>
        public static HashSet<string> Snapshot()
        {
            // The copy keeps the case-insensitive comparer, so callers get the same matching as
            // IsLocked.
            lock (_gate) return new HashSet<string>(_locked, StringComparer.OrdinalIgnoreCase);
        }

        public static bool IsLocked(string uid)
        {
            // A null or empty UID is never locked, so unmarked elements never count as locked.
            if (string.IsNullOrEmpty(uid)) return false;
            lock (_gate) return _locked.Contains(uid);
        }
    }
}
