/*
 * Keeps an in-memory OpeningModel in step with the reservations found in a Revit document, and
 * records changes that come from Revit in each entry's ChangeLog. FullSync rescans the whole
 * document, stamps or checks the model's document identity, matches live entries to known ones,
 * adds new ones and, on local projects, flags vanished ones as deleted. ApplyDelta does the same
 * work from lists of added, updated and deleted elements and returns the ids whose geometry
 * changed. Both use MergeFromRevit for field-by-field merging. ReconciliatePassive only detaches
 * orphans on local projects. A lock-guarded id set lets callers flag elements that the plugin is
 * writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SynthesisCockpit.Services
{
    using Autodesk.Revit.DB;
    using SynthesisCockpit.Helpers;
    using SynthesisCockpit.Models;

    /// <summary>
    /// Algorithme de synchronisation Revit ⇄ OpeningModel.
    /// Fusion métier : chaque modification venant de Revit est journalisée dans le ChangeLog.
    /// </summary>
    public static class ReservationSyncService
    {
        // ── ElementId en cours d'écriture par le plugin ──
        private static readonly HashSet<long> _idsBeingWritten = new();
        /// <summary>
        /// Guards _idsBeingWritten so the mark, unmark and query methods can be called from
        /// different threads without corrupting the set.
        /// </summary>
        private static readonly object _writeLock = new();

        /// <summary>
        /// Adding an id twice leaves one entry in the set, so a single UnmarkWriting clears it even
        /// after repeated marks; marks do not nest.
        /// </summary>
        public static void MarkWriting(long elementId)
        {
            lock (_writeLock) { _idsBeingWritten.Add(elementId); }
        }

        /// <summary>
        /// Removing an id that was never marked does nothing.
        /// </summary>
        public static void UnmarkWriting(long elementId)
        {
            lock (_writeLock) { _idsBeingWritten.Remove(elementId); }
        }

        public static bool IsBeingWritten(long elementId)
        {
            lock (_writeLock) { return _idsBeingWritten.Contains(elementId); }
        }

        // ═══════════════════════════════════════════════════════════════════
        // FullSync — synchronisation complète (ouverture, rechargement)
        //
        // Merge métier des RSV connues, ajout des nouvelles, et (hors cloud)
        // passage en "deleted" des RSV absentes de Revit.
        // Retourne les RSV nouvellement ajoutées.
        // ═══════════════════════════════════════════════════════════════════

        public static List<ReservationEntry> FullSync(Document doc, OpeningModel model)
        {
            var synEntries = new List<ReservationEntry>();
            // A null document or model yields an empty list and leaves the model untouched.
            if (doc == null || model == null) return synEntries;

            // Any exception is logged and swallowed, so the caller gets the entries added before
            // the failure and the model may be only partly reconciled.
            try
            {
                var docKey = doc.ProjectInformation?.UniqueId;

                // The project's stored document id is a seal: once set it is never overwritten,
                // and a mismatch with the open document only logs a warning.
                if (model.Project != null && !string.IsNullOrEmpty(model.Project.RevitDocumentUniqueId))
                {
                    // Sceau d'origine — jamais remplacé une fois posé.
                    if (!string.IsNullOrEmpty(docKey)
                        && !string.Equals(model.Project.RevitDocumentUniqueId, docKey, System.StringComparison.OrdinalIgnoreCase))
                    {
                        LogService.Warning(
                            "FullSync: fichier .opn ouvert dans un projet différent! OPN={OPN}, Revit={Revit}",
                            model.Project.RevitDocumentUniqueId, docKey);
                    }
                }
                else if (model.Project != null && !string.IsNullOrEmpty(docKey))
                {
                    // The first sync against a document with a non-empty ProjectInformation
                    // UniqueId stamps both its id and title; if that id is empty nothing is
                    // stamped.
                    model.Project.RevitDocumentUniqueId = docKey;
                    model.Project.RevitDocumentTitle = doc.Title;
                }

                // ── Scan complet document ─────────────────────────────
                var live = RevitReadService.ScanDocument(doc, resolveHostNames: false);

                // ── Écriture aiSol dans Revit ─────────────────────────
                if (SynthesisCockpit.Services.Permissions.PermissionServiceFacade.Instance?.CanWriteOpn() ?? false)
                    if (!SynthesisCockpit.Services.Cloud.DocumentOwnershipService.BlocksPluginWrites(doc))
                        RevitWriteService.WriteBatchAiSol(doc, live);

                // ── Index live pour lookup rapide ─────────────────────
                var liveById = new Dictionary<string, ReservationEntry>(StringComparer.OrdinalIgnoreCase);
                // Both indexes feed the later deleted pass; if two live entries share an id, the
                // later one wins the slot.
                var liveByEid = new Dictionary<long, ReservationEntry>();
                foreach (var e in live)
                {
                    liveByEid[e.RevitElementId] = e;
                    if (!string.IsNullOrEmpty(e.RevitUniqueId)) liveById[e.RevitUniqueId] = e;
                }

                string currentUserId = PermissionService.GetCurrentUserId();
                var now = DateTime.UtcNow;

                // ── Boucle de réconciliation ──────────────────────────
                foreach (var lv in live)
                {
                    // Matching dual : UniqueId d'abord, ElementId en secours.
                    ReservationEntry existing = null;
                    // UniqueId is tried first because ElementIds can change between sessions; the
                    // ElementId fallback covers stored entries that have no UniqueId.
                    if (!string.IsNullOrEmpty(lv.RevitUniqueId))
                        existing = model.Reservations.FirstOrDefault(r =>
                            string.Equals(r.RevitUniqueId, lv.RevitUniqueId, System.StringComparison.OrdinalIgnoreCase));
                    if (existing == null)
                        existing = model.Reservations.FirstOrDefault(r => r.RevitElementId == lv.RevitElementId);

                    if (existing != null)
                    {
                        // When the match came through UniqueId but the ElementId differs, the
                        // stored id is rewritten so that later ElementId-based lookups in
                        // ApplyDelta find this entry.
                        if (existing.RevitElementId != lv.RevitElementId)
                        {
                            LogService.Info("FullSync: ElementId healed {Old}→{New} (UniqueId={Uid})",
                                existing.RevitElementId, lv.RevitElementId, lv.RevitUniqueId);
                            existing.RevitElementId = lv.RevitElementId;
                        }
                        if (string.IsNullOrEmpty(existing.RevitUniqueId))
                            existing.RevitUniqueId = lv.RevitUniqueId;

                        // A match on an entry flagged SynDeleted means the element is in Revit
                        // again, so its coordination status is set back to active before merging.
                        if (existing.SynDeleted)
                            existing.SetCoordStatus("active");
                        MergeFromRevit(existing, lv, model);
                    }
                    else
                    {
                        // Unmatched live entries join the model as-is and are also returned, so
                        // the caller can tell what is new.
                        lv.SetSynStatus("added");
                        model.Reservations.Add(lv);
                        synEntries.Add(lv);
                        LogService.Info("FullSync: nouvelle RSV détectée id={Id} uid={Uid}",
                            lv.RevitElementId, lv.RevitUniqueId);
                    }
                }

                // RSV absentes de Revit → marquées deleted (projets locaux uniquement).
                if (!model.IsCloud && !SynthesisCockpit.Services.Cloud.CloudSession.IsCloudProject)
                {
                    // Runs after the reconciliation loop, so entries added just above are in the
                    // model too, but they are found in the live indexes and skipped.
                    foreach (var se in model.Reservations)
                    {
                        if (se.SynDeleted) continue;

                        // An entry counts as present if either its ElementId or its non-empty
                        // UniqueId is in the scan; for example, an entry whose ElementId changed
                        // but whose UniqueId is still live is not flagged.
                        bool present = liveByEid.ContainsKey(se.RevitElementId)
                            || (!string.IsNullOrEmpty(se.RevitUniqueId) && liveById.ContainsKey(se.RevitUniqueId));
                        if (present) continue;

                        se.SetSynStatus("deleted");
                        // Clearing the detached flag and reason means a deleted entry is no longer
                        // reported as detached by ReconciliatePassive.
                        se.IsDetached = false;
                        se.DetachedReason = null;
                        se.ModifiedAt = now;
                        se.ModifiedBy = currentUserId;
                        se.ChangeLog.Add(new ChangeLogEntry
                        {
                            Parameter = "STATUS", OldValue = "active", NewValue = "deleted",
                            Source = "revit", ChangedAt = now, ChangedBy = currentUserId,
                        });
                        LogService.Info("FullSync: RSV absente de Revit, marquée deleted uid={Uid}", se.Uid);
                    }
                }

                LogService.Info("FullSync terminé: {Live} dans Revit, {Total} dans .opn",
                    live.Count, model.Reservations.Count);
            }
            catch (System.Exception ex)
            {
                LogService.Error(ex, "ReservationSyncService.FullSync failed");
            }
            return synEntries;
        }

        // ═══════════════════════════════════════════════════════════════════
        // ApplyDelta — synchronisation temps réel.
        // Applique un delta minimal sur le modèle en mémoire et retourne les
        // ElementId qui ont réellement changé.
        // ═══════════════════════════════════════════════════════════════════

        public static HashSet<long> ApplyDelta(
            OpeningModel model,
            List<ReservationEntry> addedEntries,
            List<ReservationEntry> updatedEntries,
            List<long> deletedIds)
        {
            var dirty = new HashSet<long>();
            // The returned set lists only entries whose merge changed geometry, plus unknown
            // entries that arrive through updatedEntries; entries added from addedEntries are not
            // included.
            if (model == null) return dirty;

            // An exception is logged and the partially filled set is returned, with the model
            // holding whatever steps had already run.
            try
            {
                string currentUserId = PermissionService.GetCurrentUserId();
                var now = DateTime.UtcNow;

                // 1) Suppressions — SynStatus=deleted
                foreach (long id in deletedIds)
                {
                    // Deltas match on ElementId only, unlike FullSync, which first tries UniqueId.
                    var existing = model.Reservations.FirstOrDefault(r => r.RevitElementId == id);
                    // Unknown ids and entries already flagged deleted are skipped, so repeating a
                    // deletion adds no second STATUS log line.
                    if (existing == null || existing.SynDeleted) continue;
                    existing.SetSynStatus("deleted");
                    existing.ModifiedAt = now;
                    existing.ModifiedBy = currentUserId;
                    existing.ChangeLog.Add(new ChangeLogEntry
                    {
                        Parameter = "STATUS", OldValue = "active", NewValue = "deleted",
                        Source = "revit", ChangedAt = now, ChangedBy = currentUserId,
                    });
                    LogService.Info("Delta: RSV supprimée dans Revit uid={Uid}", existing.Uid);
                }

                // 2) Créations — dédoublonnage par ElementId
                var knownIds = new HashSet<long>(model.Reservations.Select(r => r.RevitElementId));
                foreach (var e in addedEntries)
                {
                    // HashSet.Add returns false for an id already in the model or earlier in this
                    // list, which also removes duplicates within addedEntries.
                    if (!knownIds.Add(e.RevitElementId))
                    {
                        // For example, deleting id 42 in step 1 and re-adding it in step 2 finds
                        // the SynDeleted entry for 42 and sets its coordination status back to
                        // active.
                        var restored = model.Reservations.FirstOrDefault(r => r.RevitElementId == e.RevitElementId && r.SynDeleted);
                        if (restored != null)
                            restored.SetCoordStatus("active");
                        continue;
                    }

                    e.SetSynStatus("added");
                    model.Reservations.Add(e);
                }

                // 3) Modifications — merge métier avec log
                foreach (var live in updatedEntries)
                {
                    // The first model entry with this ElementId receives the merge; later
                    // duplicates are left alone.
                    var existing = model.Reservations.FirstOrDefault(r => r.RevitElementId == live.RevitElementId);
                    if (existing != null)
                    {
                        if (MergeFromRevit(existing, live, model))
                            dirty.Add(live.RevitElementId);
                    }
                    else if (knownIds.Add(live.RevitElementId))
                    {
                        live.SetSynStatus("added");
                        model.Reservations.Add(live);
                        dirty.Add(live.RevitElementId);
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogService.Error(ex, "ReservationSyncService.ApplyDelta failed");
            }
            return dirty;
        }

        // ═══════════════════════════════════════════════════════════════════
        // MergeFromRevit — cœur de la fusion métier
        // Journalise chaque modification. Retourne true si la géométrie a changé.
        // ═══════════════════════════════════════════════════════════════════

        private static bool MergeFromRevit(ReservationEntry existing, ReservationEntry live, OpeningModel model)
        {
            // changed drives the modification stamp and status reset at the end, while
            // geometricChanged alone is the return value.
            bool changed = false;
            bool geometricChanged = false;
            var now = DateTime.UtcNow;
            string currentUserId = PermissionService.GetCurrentUserId();

            // Null and empty compare as equal, so switching between them logs nothing, but a null
            // live value over non-empty text does replace and log it.
            void MergeText(string paramKey, string liveVal, Func<string> getter, Action<string> setter)
            {
                if (string.Equals(getter() ?? "", liveVal ?? "", StringComparison.Ordinal)) return;
                string oldVal = getter();
                setter(liveVal);
                existing.ChangeLog.Add(new ChangeLogEntry
                {
                    Parameter = paramKey, OldValue = oldVal, NewValue = liveVal,
                    Source = "revit", ChangedAt = now, ChangedBy = currentUserId,
                });
                changed = true;
            }

            // A null live value never clears a stored number; only a present, different value is
            // written, and every numeric change counts as geometric.
            void MergeNumber(string paramKey, double? liveVal, Func<double?> getter, Action<double?> setter, Func<double?, string> format)
            {
                if (!liveVal.HasValue) return;
                if (getter() == liveVal) return;
                double? oldVal = getter();
                setter(liveVal);
                existing.ChangeLog.Add(new ChangeLogEntry
                {
                    Parameter = paramKey, OldValue = format(oldVal), NewValue = format(liveVal),
                    Source = "revit", ChangedAt = now, ChangedBy = currentUserId,
                });
                changed = true;
                geometricChanged = true;
            }

            MergeText("ELTELOR_OPENING_NUMBER", live.Number, () => existing.Number, v => existing.Number = v);
            // On cloud models the discipline is taken from Revit only while the entry's Version is
            // zero or below.
            if (!model.IsCloud || existing.Version <= 0)
                MergeText("ELTELOR_OPENING_DISCIPLINE", live.Lot, () => existing.Lot, v => existing.Lot = v);
            MergeText("ELTELOR_OPENING_HOST", live.HostType, () => existing.HostType, v => existing.HostType = v);

            MergeNumber("ELTELOR_OPENING_WIDTH", live.WidthCm, () => existing.WidthCm, v => existing.WidthCm = v,
                v => v.HasValue ? $"{v.Value:F1} cm" : "—");
            MergeNumber("ELTELOR_OPENING_HEIGTH", live.HeightCm, () => existing.HeightCm, v => existing.HeightCm = v,
                v => v.HasValue ? $"{v.Value:F1} cm" : "—");
            MergeNumber("ELTELOR_OPENING_DIAMETER", live.DiameterMm, () => existing.DiameterMm, v => existing.DiameterMm = v,
                v => v.HasValue ? $"{v.Value:F0} mm" : "—");

            // Champs informatifs — mis à jour sans journalisation.
            if (live.ElevationFromLevel.HasValue && existing.ElevationFromLevel != live.ElevationFromLevel)
                existing.ElevationFromLevel = live.ElevationFromLevel;
            if (!string.IsNullOrEmpty(live.GridRef) && !string.Equals(existing.GridRef, live.GridRef, StringComparison.Ordinal))
                existing.GridRef = live.GridRef;
            if (!string.IsNullOrEmpty(live.HostName) && !string.Equals(existing.HostName, live.HostName, StringComparison.Ordinal))
                existing.HostName = live.HostName;
            if (live.LevelElevation.HasValue && existing.LevelElevation != live.LevelElevation)
                existing.LevelElevation = live.LevelElevation;

            // Bottom elevation goes through MergeNumber, so it is logged and counts as a geometric
            // change like the dimensions.
            MergeNumber("ELTELOR_OPENING_BOTTOM_ELEVATION", live.AiSolM, () => existing.AiSolM, v => existing.AiSolM = v,
                v => v.HasValue ? $"{v.Value:F3} m" : "—");

            // Position — seuil ≈ 1 mm (en pieds)
            if (live.OriginXyz != null)
            {
                // A first known position is stored without a ChangeLog line, yet it still marks
                // the entry changed and geometric.
                if (existing.OriginXyz == null)
                {
                    existing.OriginXyz = live.OriginXyz;
                    changed = true;
                    geometricChanged = true;
                }
                else
                {
                    double dx = live.OriginXyz[0] - existing.OriginXyz[0];
                    double dy = live.OriginXyz[1] - existing.OriginXyz[1];
                    double dz = live.OriginXyz[2] - existing.OriginXyz[2];
                    // Coordinates are in feet and 0.00328 ft is about 1 mm; for example, a shift
                    // of 0.002 ft in both X and Y gives about 0.00283 ft and is ignored.
                    if (Math.Sqrt(dx * dx + dy * dy + dz * dz) > 0.00328)
                    {
                        double[] previous = existing.OriginXyz;
                        // The replaced position is kept in PreviousOriginXyz before being
                        // overwritten, so the prior location stays readable after the move.
                        existing.PreviousOriginXyz = previous;
                        existing.OriginXyz = live.OriginXyz;
                        existing.ChangeLog.Add(new ChangeLogEntry
                        {
                            Parameter = "POSITION", OldValue = FormatXyz(previous), NewValue = FormatXyz(live.OriginXyz),
                            Source = "revit", ChangedAt = now, ChangedBy = currentUserId,
                        });
                        changed = true;
                        geometricChanged = true;
                    }
                }
            }

            // A lock change marks the entry modified but is not geometric, so it does not put the
            // id in ApplyDelta's returned set.
            if (existing.IsLocked != live.IsLocked)
            {
                existing.IsLocked = live.IsLocked;
                changed = true;
            }

            if (changed)
            {
                existing.ModifiedAt = now;
                existing.ModifiedBy = currentUserId;

                string current = existing.CoordStatus;
                // Any logged or lock change sends reviewed, approved or resolved entries back to
                // active so that they get coordinated again; other statuses are kept.
                if (current == "reviewed" || current == "approved" || current == "resolved")
                    existing.SetCoordStatus("active");
            }

            return geometricChanged;
        }

        private static string FormatXyz(double[] xyz)
        {
            // A null array or one shorter than three gives a dash instead of throwing.
            if (xyz == null || xyz.Length < 3) return "—";
            // Each foot coordinate goes through GeometryHelper.FeetToM and is shown with three
            // decimals, suffixed with m.
            return $"({GeometryHelper.FeetToM(xyz[0]):F3}, {GeometryHelper.FeetToM(xyz[1]):F3}, {GeometryHelper.FeetToM(xyz[2]):F3}) m";
        }

        public static void ReconciliatePassive(Document doc, OpeningModel model)
        {
            if (doc == null || model == null) return;
            // Cloud models and cloud sessions are skipped entirely, the same scope as FullSync's
            // deleted pass.
            if (model.IsCloud || SynthesisCockpit.Services.Cloud.CloudSession.IsCloudProject) return;

            try
            {
                var live = RevitReadService.ScanDocument(doc, resolveHostNames: false);
                int orphanCount = 0;
                int divergenceCount = 0;

                // Null UniqueIds become empty strings in this set, but the match below only looks
                // up non-empty UniqueIds, so the empty string never matches.
                var liveUids = new HashSet<string>(live.Select(e => e.RevitUniqueId ?? ""), StringComparer.OrdinalIgnoreCase);
                var liveIds = new HashSet<long>(live.Select(e => e.RevitElementId));

                foreach (var rsv in model.Reservations)
                {
                    // Entries already deleted or detached are skipped, so one orphan is counted
                    // and audited only on its first pass.
                    if (rsv.SynDeleted || rsv.IsDetached || rsv.CoordStatus == "deleted")
                        continue;

                    // An ElementId is only looked up when it is positive, so an entry with no
                    // UniqueId and an id of zero or less is always treated as orphaned.
                    bool match = (!string.IsNullOrEmpty(rsv.RevitUniqueId) && liveUids.Contains(rsv.RevitUniqueId))
                        || (rsv.RevitElementId > 0 && liveIds.Contains(rsv.RevitElementId));

                    if (!match)
                    {
                        // Orphans are only detached with a reason; their sync and coordination
                        // statuses are not changed here.
                        rsv.IsDetached = true;
                        rsv.DetachedReason = "Élément absent de Revit après Reload Latest / SWC.";
                        orphanCount++;
                        SynthesisCockpit.Services.Audit.AuditService.Instance.LogDivergence(
                            $"RSV {rsv.Uid} absente de Revit (detached).", rsv.RevitElementId > 0 ? RevitVersionHelper.MakeId(rsv.RevitElementId) : null);
                    }
                }

                SynthesisCockpit.Services.Audit.AuditService.Instance.LogReconciliation(orphanCount, divergenceCount);
                LogService.Info("ReconciliatePassive: {Orphans} orpheline(s), {Div} divergence(s).", orphanCount, divergenceCount);
            }
            catch (System.Exception ex)
            {
                LogService.Error(ex, "ReservationSyncService.ReconciliatePassive failed");
            }
        }
    }
}
