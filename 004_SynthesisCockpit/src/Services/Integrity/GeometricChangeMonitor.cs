/*
 * Watches Revit document changes to elements in ELTELOR worksets and turns them into sentinel
 * incidents and orphan reports. OnDocumentChanged gathers added and modified ids and keeps those
 * in matching worksets. It classifies each ELTELOR opening instance through ClassifyOpening and
 * records every other categorised element as an orphan. ProcessIncidents audits each incident,
 * writes Amber-or-higher ones onto their reservations and, outside cloud, sends geometric Green
 * ones to the status service. It then triggers the compromised state on Red or raises an alert.
 * Orphan ids live in one static set under a lock, shared by all instances and drained through
 * PendingOrphans and ClearOrphans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using SynthesisCockpit.Models;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Status;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Services.Integrity
{
    /// <summary>
    /// Surveille les modifications DANS Revit via l'événement DocumentChanged.
    ///
    /// Pour chaque élément modifié dans un workset ELTELOR (préfixe ELTELOR_ ou workset
    /// configuré dans EltelorProjectConfig.WorksetName) :
    ///   - Identifier l'auteur Revit du changement et le membre correspondant.
    ///   - Classer le niveau de sécurité selon l'identité et la conformité du changement.
    ///   - Mettre à jour ReservationEntry.SentinelSeverity/SentinelIncidentAt/Author/Detail
    ///     (via TrySaveTargeted), et signaler les changements géométriques au service de statut.
    ///   - Détecter les éléments non-ELTELOR présents dans un workset ELTELOR (orphelins).
    /// </summary>
    public class GeometricChangeMonitor
    {
        /// <summary>Seuil géométrique minimum pour considérer un déplacement comme réel (≈1mm).</summary>
        private const double GeometricThresholdFt = 0.00328;

        /// <summary>Seuil dimensionnel minimum (0.05 cm = 0.5 mm) pour considérer W/H comme modifié.</summary>
        private const double DimensionToleranceCm = 0.05;

        private readonly CompromisedStateService _compromised;
        private readonly StatusTransitionService _statusSvc;
        /// <summary>
        /// Static, so every monitor shares one registry. An id stays here, and is reported only
        /// once, until ClearOrphans removes it.
        /// </summary>
        private static readonly HashSet<long> _knownOrphans = new HashSet<long>();
        /// <summary>
        /// Guards every read and write of _knownOrphans, since the set is shared across instances.
        /// </summary>
        private static readonly object _orphanLock = new object();

        /// <summary>
        /// Path the cached _cfg was loaded for. GetEltelorWorksetIds reloads the config only when
        /// the document path differs, ignoring case.
        /// </summary>
        private string _cfgRvtPath;
        private EltelorProjectConfig _cfg;

        public GeometricChangeMonitor(CompromisedStateService compromised, StatusTransitionService statusSvc)
        {
            _compromised = compromised ?? throw new ArgumentNullException(nameof(compromised));
            _statusSvc   = statusSvc   ?? throw new ArgumentNullException(nameof(statusSvc));
        }

        public void OnDocumentChanged(Document doc, DocumentChangedEventArgs args)
        {
            try
            {
                if (doc == null) return;

                // A non-workshared document, or one with no matching workset, yields an empty set,
                // so nothing is checked.
                var eltelorWorksetIds = GetEltelorWorksetIds(doc);
                if (eltelorWorksetIds.Count == 0) return;

                // Added and modified ids are merged and made distinct, so an id in both lists is
                // classified once. Ids for which ReservationSyncService.IsBeingWritten returns
                // true are left out.
                var modified = args.GetModifiedElementIds()
                    .Concat(args.GetAddedElementIds())
                    .Where(id => !ReservationSyncService.IsBeingWritten(RevitVersionHelper.GetId(id)))
                    .Distinct()
                    .ToList();

                if (modified.Count == 0) return;

                // May be null when no project is loaded; ClassifyOpening then reports every
                // opening as Red.
                var model = MainViewModel.Instance?.CurrentModel;

                var incidents = new List<Incident>();
                var newOrphans = new List<long>();

                foreach (var id in modified)
                {
                    Element el;
                    // An id that cannot be resolved is skipped rather than aborting the whole
                    // batch.
                    try { el = doc.GetElement(id); } catch { continue; }
                    if (el == null || el is ElementType) continue;
                    if (el.WorksetId == null) continue;
                    if (!eltelorWorksetIds.Contains(el.WorksetId.IntegerValue)) continue;

                    // ELTELOR opening instances are classified. Any other element with a category
                    // in these worksets counts as an orphan, and elements without a category are
                    // ignored.
                    if (el is FamilyInstance fi && RevitReadService.IsEltelorOpening(fi))
                    {
                        var inc = ClassifyOpening(doc, fi, id, model);
                        if (inc != null) incidents.Add(inc);
                    }
                    else if (el.Category != null)
                    {
                        long elId = RevitVersionHelper.GetId(id);
                        lock (_orphanLock)
                        {
                            // HashSet.Add returns false for an id already registered, so only
                            // first sightings reach ProcessOrphans.
                            if (_knownOrphans.Add(elId))
                                newOrphans.Add(elId);
                        }
                    }
                }

                if (incidents.Count > 0)
                    ProcessIncidents(doc, model, incidents);

                if (newOrphans.Count > 0)
                    ProcessOrphans(doc, model, newOrphans);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so no failure propagates out of this change
                // handler.
                LogService.Error(ex, "GeometricChangeMonitor.OnDocumentChanged failed");
            }
        }

        // ── Classification d'un seul élément modifié ────────────────────────

        private Incident ClassifyOpening(Document doc, FamilyInstance fi, ElementId id, OpeningModel model)
        {
            long longId  = RevitVersionHelper.GetId(id);
            // Falls back to the literal UNKNOWN when the native author cannot be resolved.
            string author = SentinelIdentityService.ResolveNativeAuthor(doc, id) ?? "UNKNOWN";

            if (model == null)
            {
                // Pas de projet .opn chargé → tout changement ELTELOR est inexpliqué.
                return new Incident
                {
                    Rsv = null, Severity = SentinelSeverity.Red, Author = author,
                    Geometric = true,
                    Detail    = $"Élément ELTELOR {longId} modifié sans session ELTELOR active",
                    ElementId = longId
                };
            }

            // A reservation matches on the numeric element id or, when it has one, on the Revit
            // UniqueId compared ignoring case.
            var rsv = model.Reservations?.FirstOrDefault(r =>
                r.RevitElementId == longId ||
                (!string.IsNullOrEmpty(r.RevitUniqueId) &&
                 string.Equals(r.RevitUniqueId, fi.UniqueId, StringComparison.OrdinalIgnoreCase)));

            // Changement d'un élément ELTELOR sans réservation connue du modèle : ignoré.
            if (rsv == null) return null;

            // Maps the Revit author to a project member. No match makes the change Red whatever
            // the lock or geometry.
            var member = SentinelIdentityService.MapToMember(model, author, doc);

            bool locked   = rsv.Status?.IsLocked == true;
            // Computed for every matched reservation because it sets SYN's severity,
            // status-service calls and the cloud locked-reservation warning.
            bool geometric = HasGeometricChange(doc, fi, rsv);

            SentinelSeverity severity;
            if (member == null)
            {
                severity = SentinelSeverity.Red;
            }
            else
            {
                // Role comparison ignores case and treats a null role as empty, which falls to the
                // lot-based branch.
                string role = (member.Role ?? string.Empty).ToUpperInvariant();
                if (role == "SYN")
                {
                    // SYN is Green unless it moved or resized a locked reservation, which gives
                    // Amber.
                    severity = (locked && geometric)
                        ? SentinelSeverity.Amber
                        : SentinelSeverity.Green;
                }
                else if (role == "STR")
                {
                    // STR edits are Coral whatever the lock or geometry.
                    severity = SentinelSeverity.Coral;
                }
                else
                {
                    string memberLot = member.Lot;
                    // Any other role without a lot cannot be matched against the reservation and
                    // gets Coral.
                    if (string.IsNullOrWhiteSpace(memberLot))
                        severity = SentinelSeverity.Coral;
                    else
                    {
                        // Cloud : rsv.Lot ; local : ownership.Lot.
                        var lotActive = (model.IsCloud || CloudSession.IsCloudProject) ? rsv.Lot : rsv.Ownership?.Lot;
                        // Example: member lot L1 against reservation lot l1 matches ignoring case,
                        // giving Green if unlocked and Amber if locked, while L2 against L1 gives
                        // Coral. In cloud mode the reservation's own Lot is compared; locally its
                        // Ownership lot is compared.
                        bool sameLot = string.Equals(lotActive, memberLot, StringComparison.OrdinalIgnoreCase);
                        severity = sameLot
                            ? (locked ? SentinelSeverity.Amber : SentinelSeverity.Green)
                            : SentinelSeverity.Coral;
                    }
                }
            }

            return new Incident
            {
                Rsv       = rsv,
                Severity  = severity,
                Author    = author,
                AuthorEltelorId = member?.Id,
                Geometric = geometric,
                Detail    = $"Modification native de {rsv.DisplayId} (élément {longId}) — verrouillée={locked}, géométrique={geometric}",
                ElementId = longId
            };
        }

        // ── Traitement des incidents classifiés ─────────────────────────────

        private void ProcessIncidents(Document doc, OpeningModel model, List<Incident> incidents)
        {
            // Audit d'investigation de chaque incident.
            foreach (var inc in incidents)
                Services.Audit.AuditService.Instance.LogSentinelCapture(
                    inc.Author, RevitVersionHelper.MakeId(inc.ElementId),
                    $"[{inc.Severity}] {inc.Detail}");

            // Pas de .opn chargé : seule escalade possible, l'état compromis.
            if (model == null)
            {
                // With no model, every incident is Red with a null reservation. Their details are
                // joined into one OutOfPluginEdit trigger, and nothing is written to reservations.
                string detailOrphan = string.Join(" · ", incidents.Select(i => i.Detail));
                _compromised.Trigger("OutOfPluginEdit", detailOrphan, SentinelSeverity.Red);
                return;
            }

            var now = DateTime.UtcNow;
            // Cloud mode holds if either the session or the model says so. It decides status
            // promotion, in-memory-only writes and the locked-reservation warning.
            bool isCloud = CloudSession.IsCloudProject || model.IsCloud;

            // Incidents persistés sur la réservation (Amber/Coral/Red) uniquement — Green n'est pas une faute.
            var writableIncidents = incidents.Where(i => i.Severity >= SentinelSeverity.Amber && i.Rsv != null).ToList();

            // Promotion statut : un "Green" est la cible de promotion, pas un incident à persister.
            var promotions = incidents.Where(i => i.Severity == SentinelSeverity.Green && i.Rsv != null).ToList();

            // Locally, geometric Green changes are passed to the status service; Greens are never
            // written as incidents.
            if (!isCloud)
            {
                // En cloud, pas de promotion de statut côté local.
                foreach (var inc in promotions.Where(g => g.Geometric))
                    _statusSvc.OnNativeGeometricChange(inc.Rsv);
            }

            // En cloud, les réservations verrouillées modifiées dans Revit sont signalées dans l'alerte.
            string lockedNames = string.Empty;
            // Checks geometric incidents of any severity whose reservation Uid LockedUidCache
            // reports as locked. It builds a localised warning naming their display ids.
            if (isCloud)
            {
                // Réservation verrouillée éditée dans Revit : on alerte au moment de l'édition.
                var touchedLocked = incidents
                    .Where(i => i.Geometric && i.Rsv != null && LockedUidCache.IsLocked(i.Rsv.Uid))
                    .ToList();
                if (touchedLocked.Count > 0)
                {
                    var ids = string.Join(", ", touchedLocked.Select(i => i.Rsv.DisplayId));
                    LogService.Warning("Sentinel: {Count} réservation(s) verrouillée(s) modifiée(s) localement — {Ids}",
                        touchedLocked.Count, ids);
                    lockedNames = Lordador.UI.Helpers.LocalizationService.GetString("Sync_LockedTouchWarning")
                                  + " (" + ids + ")";
                }
            }

            if (writableIncidents.Count > 0)
            {
                // The needed fields are copied out so the delegate can match reservations by Uid
                // in whichever model it is given, instead of holding the original entries.
                var snapshot = writableIncidents
                    .Select(i => new { i.Rsv.Uid, i.Severity, i.Author, i.AuthorEltelorId, i.Geometric, i.Detail })
                    .ToList();
                Action<OpeningModel> apply = m =>
                {
                    foreach (var inc in snapshot)
                    {
                        // Entries with no Uid, or with no matching reservation in m, are skipped
                        // silently.
                        if (inc.Uid == null) continue;
                        var target = m.Reservations?.FirstOrDefault(x => x.Uid == inc.Uid);
                        if (target == null) continue;

                        // Outside cloud, geometric writable incidents also go to the status
                        // service, on the reservation found in m.
                        if (inc.Geometric && !isCloud) _statusSvc.OnNativeGeometricChange(target);

                        target.SentinelSeverity    = inc.Severity.ToOpnString();
                        // All incidents of one batch share one timestamp, taken before the
                        // delegate was built.
                        target.SentinelIncidentAt  = now;
                        target.SentinelIncidentAuthor = inc.Author;
                        target.SentinelIncidentDetail = inc.Detail;

                        m.Journal.Add(JournalService.BuildSystemEntry("SENTINEL_INCIDENT", target.DisplayId,
                            new System.Collections.Generic.Dictionary<string, object>
                            {
                                ["severity"]  = inc.Severity.ToOpnString(),
                                ["author"]    = inc.Author,
                                ["author_id"] = inc.AuthorEltelorId,
                                ["geometric"] = inc.Geometric,
                                ["detail"]    = inc.Detail
                            }));
                    }
                };

                // In cloud mode the changes are applied in memory only, with no .opn save.
                if (isCloud)
                {
                    apply(model);
                }
                else
                {
                    var path = OpnService.CurrentPath;
                    try
                    {
                        // Locally, a known path gets a targeted save. Without a path, or when
                        // write protection refuses the save, the changes stay in memory.
                        if (!string.IsNullOrEmpty(path))
                            OpnService.TrySaveTargeted(path, model, apply);
                        else
                            apply(model);
                    }
                    catch (OpnWriteProtectedException)
                    {
                        // Protection d'écriture active : application en mémoire seulement.
                        apply(model);
                    }
                }
            }

            // Tout incident Red déclenche l'état compromis.
            var redIncidents = incidents.Where(i => i.Severity == SentinelSeverity.Red).ToList();
            if (redIncidents.Count > 0)
            {
                // Any Red incident triggers the compromised state with reason UnknownUser. Each
                // detail carries the Revit author, and the locked warning is appended.
                string primaryDetail = string.Join(" · ", redIncidents.Select(i => i.Detail + " [auteur Revit: " + i.Author + "]"));
                _compromised.Trigger("UnknownUser", Append(primaryDetail, lockedNames), SentinelSeverity.Red);
            }
            else
            {
                // Max is safe because OnDocumentChanged calls this only with at least one
                // incident. The comparisons rely on the enum's ordering.
                var maxSeverity = incidents.Max(i => i.Severity);
                // Une réservation verrouillée touchée donne au moins une alerte Amber.
                if (!string.IsNullOrEmpty(lockedNames) && maxSeverity < SentinelSeverity.Amber)
                    maxSeverity = SentinelSeverity.Amber;
                if (maxSeverity >= SentinelSeverity.Amber)
                {
                    // The alert detail lists only writable incidents. When only the locked warning
                    // lifted the severity to Amber, the detail is just that warning.
                    var alertDetail = string.Join(" · ", writableIncidents.Select(i => i.Detail));
                    SentinelAlerts.Raise(maxSeverity, BuildAlertMessage(maxSeverity, writableIncidents.Count), Append(alertDetail, lockedNames));
                }
            }
        }

        private static string Append(string detail, string suffix)
        {
            // Examples: Append("a", "b") gives "a · b", Append("", "b") gives "b", and an empty
            // suffix returns detail unchanged.
            if (string.IsNullOrEmpty(suffix)) return detail;
            return string.IsNullOrEmpty(detail) ? suffix : detail + " · " + suffix;
        }

        private static string BuildAlertMessage(SentinelSeverity severity, int count)
        {
            // Maps the severity to a localised message; any other severity gives an empty string.
            return severity switch
            {
                SentinelSeverity.Amber => Lordador.UI.Helpers.LocalizationService.GetString("Sentinel_AmberMsg"),
                SentinelSeverity.Coral => Lordador.UI.Helpers.LocalizationService.GetString("Sentinel_CoralMsg"),
                SentinelSeverity.Red   => Lordador.UI.Helpers.LocalizationService.GetString("Sentinel_RedMsg"),
                _ => string.Empty,
            };
        }

        private static void ProcessOrphans(Document doc, OpeningModel model, List<long> newOrphans)
        {
            try
            {
                // Lists only the new orphan ids, e.g. "…ELTELOR : 101, 205".
                string detail = "Élément(s) étranger(s) dans un workset ELTELOR : " + string.Join(", ", newOrphans);
                LogService.Warning("Sentinel: {Count} orphelin(s) détecté(s) — {Detail}", newOrphans.Count, detail);

                foreach (var elId in newOrphans)
                    Services.Audit.AuditService.Instance.LogSentinelCapture(
                        "—", RevitVersionHelper.MakeId(elId), "[ORPHAN] élément non-ELTELOR dans un workset ELTELOR");

                // Journal entries are added only when a model is loaded. They are saved like
                // incidents: a targeted save with a path, in memory otherwise or when
                // write-protected.
                if (model != null)
                {
                    var path = OpnService.CurrentPath;
                    Action<OpeningModel> apply = m =>
                    {
                        foreach (var elId in newOrphans)
                            m.Journal.Add(JournalService.BuildSystemEntry("ORPHAN_DETECTED", elId.ToString(), null));
                    };
                    try
                    {
                        if (!string.IsNullOrEmpty(path))
                            OpnService.TrySaveTargeted(path, model, apply);
                        else
                            apply(model);
                    }
                    catch (OpnWriteProtectedException)
                    {
                        apply(model);
                    }
                }

                int count;
                // The alert count is the whole registry size read under the lock, so it includes
                // earlier orphans not yet cleared.
                lock (_orphanLock) { count = _knownOrphans.Count; }
                SentinelAlerts.RaiseOrphans(count, detail);
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "GeometricChangeMonitor.ProcessOrphans failed");
            }
        }

        // Retourne les IDs des orphelins connus
        public static IReadOnlyList<long> PendingOrphans
        {
            // Returns a copy taken under the lock, so callers can iterate while new orphans are
            // added.
            get { lock (_orphanLock) { return _knownOrphans.ToList(); } }
        }

        // Supprime les IDs traités du registre
        public static void ClearOrphans(IEnumerable<long> treated)
        {
            lock (_orphanLock)
            {
                // Ids not in the set are ignored. Removed ids are reported again if they change
                // later.
                foreach (var id in treated)
                    _knownOrphans.Remove(id);
            }
        }

        /// <summary>
        /// Compare la position ET les dimensions/diamètre live au snapshot
        /// de la réservation, pour ne pas manquer les redimensionnements.
        /// </summary>
        private static bool HasGeometricChange(Document doc, FamilyInstance fi, ReservationEntry rsv)
        {
            // Any exception while reading live values counts as a geometric change.
            try
            {
                var liveOrigin = RevitReadService.GetOriginXyz(fi);
                if (liveOrigin == null || rsv.OriginXyz == null || rsv.OriginXyz.Length < 3)
                    return true; // No comparable snapshot → treat as geometric (safer)

                double dx = liveOrigin[0] - rsv.OriginXyz[0];
                double dy = liveOrigin[1] - rsv.OriginXyz[1];
                double dz = liveOrigin[2] - rsv.OriginXyz[2];
                // Compares the straight-line distance with about 1 mm. Example: dx = dy = 0.002 ft
                // gives √0.000008 ≈ 0.00283 ft, below 0.00328, so dimensions are checked next.
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) > GeometricThresholdFt)
                    return true;

                // Relire les dimensions live de l'élément
                var liveEntry = RevitReadService.ReadEntry(fi, doc);
                // An unreadable live entry counts as changed.
                if (liveEntry == null) return true;
                if (DiffersCm(liveEntry.WidthCm, rsv.WidthCm))  return true;
                if (DiffersCm(liveEntry.HeightCm, rsv.HeightCm)) return true;
                // Diameter counts only when both sides have a value and they differ by more than
                // 0.5 mm.
                if (liveEntry.DiameterMm.HasValue && rsv.DiameterMm.HasValue &&
                    Math.Abs(liveEntry.DiameterMm.Value - rsv.DiameterMm.Value) > 0.5)
                    return true;

                return false;
            }
            catch { return true; }
        }

        private static bool DiffersCm(double? live, double? baseline)
        {
            // A missing value on either side is not a change. Example: 60.00 against 60.04 cm
            // differ by 0.04, within 0.05, so false; 60.10 gives true.
            if (!live.HasValue || !baseline.HasValue) return false;
            return Math.Abs(live.Value - baseline.Value) > DimensionToleranceCm;
        }

        private HashSet<int> GetEltelorWorksetIds(Document doc)
        {
            var ids = new HashSet<int>();
            try
            {
                // Worksets exist only in workshared documents. Otherwise the empty set makes
                // OnDocumentChanged return.
                if (!doc.IsWorkshared) return ids;

                string rvtPath = doc.PathName;
                if (string.IsNullOrEmpty(rvtPath))
                {
                    // Without a local path, the central model's user-visible path is used to
                    // locate the config. If that fails, the path stays empty.
                    try { rvtPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(doc.GetWorksharingCentralModelPath()); }
                    catch { }
                }
                if (!string.Equals(rvtPath, _cfgRvtPath, StringComparison.OrdinalIgnoreCase))
                {
                    _cfg = EltelorProjectConfig.LoadFrom(rvtPath);
                    _cfgRvtPath = rvtPath;
                }
                // When there is no config or no workset name, ELTELOR_OPENINGS is used as the
                // exact name.
                var eltelorName = _cfg?.WorksetName ?? "ELTELOR_OPENINGS";
                foreach (Workset ws in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
                {
                    // A user workset matches on the ELTELOR_ prefix or on the configured name,
                    // both ignoring case.
                    if (ws.Name.StartsWith("ELTELOR_", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(ws.Name, eltelorName, StringComparison.OrdinalIgnoreCase))
                    {
                        ids.Add(ws.Id.IntegerValue);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged as warnings, and the ids gathered so far are returned.
                LogService.Warning("GeometricChangeMonitor.GetEltelorWorksetIds: {Message}", ex.Message);
            }
            return ids;
        }

        // ── Types ────────────────────────────────────────────────────────────

        private sealed class Incident
        {
            /// <summary>
            /// Null for incidents raised without a loaded model.
            /// </summary>
            public ReservationEntry   Rsv;
            public SentinelSeverity   Severity;
            public string             Author;
            /// <summary>
            /// Id of the mapped member; null when the author matched none.
            /// </summary>
            public string             AuthorEltelorId;
            public bool               Geometric;
            public string             Detail;
            /// <summary>
            /// Numeric Revit element id, used for audit entries and detail text.
            /// </summary>
            public long               ElementId;
        }
    }
}
