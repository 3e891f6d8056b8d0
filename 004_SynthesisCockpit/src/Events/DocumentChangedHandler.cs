/*
 * Keeps the WPF reservation model in step with Revit events. On DocumentChanged, deletions are
 * applied at once on the WPF thread. Added and modified ids are resolved later on the Revit API
 * thread, where the handler reads ELTELOR openings and writes them back. It also moves new ones
 * into the reservation workset and fills the BE lot in cloud mode, then posts the delta back to
 * WPF. ReservationSyncService's MarkWriting/UnmarkWriting markers are the shared state that keeps
 * the plugin's own edits from being treated as user changes. OnViewActivated updates permissions,
 * level filter, selection presence, family preview and ownership, each in its own try so one
 * failure does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Auth;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Permissions;
using SynthesisCockpit.Services.Worksets;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Events
{
    public static class DocumentChangedHandler
    {
        // ------------------------------------------------------------
        //  DocumentChanged
        //
        //  Les ids ajoutés/modifiés sont résolus dans le document actif :
        //  seules les réservations ELTELOR de ce document sont lues et écrites.
        // ------------------------------------------------------------
        public static void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
        {
            try
            {
                // Only modified ids are filtered by the writing markers; added and deleted ids are
                // always kept.
                var deletedIds = e.GetDeletedElementIds().Select(id => RevitVersionHelper.GetId(id)).ToList();
                var addedIds = e.GetAddedElementIds().Select(id => RevitVersionHelper.GetId(id)).ToList();
                var modifiedIds = e.GetModifiedElementIds().Select(id => RevitVersionHelper.GetId(id))
                    .Where(id => !ReservationSyncService.IsBeingWritten(id))
                    .ToList();

                if (!addedIds.Any() && !modifiedIds.Any() && !deletedIds.Any()) return;

                var model = MainViewModel.Instance?.CurrentModel;
                // With no model loaded, the event is dropped entirely, deletions included.
                if (model == null) return;

                // Suppressions — application locale immédiate.
                if (deletedIds.Any())
                {
                    // Deleted elements can no longer be read from the document, so their ids go
                    // straight to ApplyDelta without a trip to the Revit thread.
                    RevitContextService.PostToWpf(() =>
                    {
                        try
                        {
                            ReservationSyncService.ApplyDelta(
                                model,
                                new List<ReservationEntry>(),
                                new List<ReservationEntry>(),
                                deletedIds);
                            MainViewModel.Instance?.RefreshReservations();
                        }
                        catch (Exception ex)
                        {
                            LogService.Error(ex, "DocumentChanged: delete dispatch failed");
                        }
                    });
                }

                if (!addedIds.Any() && !modifiedIds.Any()) return;

                // The ids captured now are resolved later in whatever document is active when the
                // Revit-thread callback runs, not necessarily the document that raised the event.
                RevitContextService.PostToWpf(() =>
                {
                    try
                    {
                        RevitContextService.InvokeOnRevitThread(uiapp =>
                        {
                            var activeDoc = uiapp.ActiveUIDocument?.Document;
                            if (activeDoc == null) return;

                            // Ids that are not ELTELOR openings, or that cannot be read, are
                            // dropped here, so the lists can be shorter than the id lists.
                            var addedEntries = ReadEntries(activeDoc, addedIds);
                            var updatedEntries = ReadEntries(activeDoc, modifiedIds);

                            // Computed once and shared by the write-back and the workset move;
                            // FillLotOnAdded repeats its own ownership check.
                            bool blockWrites = DocumentOwnershipService.BlocksPluginWrites(activeDoc);
                            if (blockWrites)
                            {
                                LogService.Debug(
                                    "DocumentChanged: écritures plugin ignorées — maquette d'un autre lot ou propriétaire inconnu ({Doc})",
                                    activeDoc.Title);
                            }

                            // Here a null permission facade counts as no write right, unlike the
                            // migration check in InitializeProjectCommand, where null lets the
                            // command go on.
                            if (!blockWrites && (addedEntries.Any() || updatedEntries.Any())
                                && (PermissionServiceFacade.Instance?.CanWriteOpn() ?? false))
                            {
                                RevitWriteService.WriteBatchAiSol(activeDoc, addedEntries.Concat(updatedEntries));
                            }

                            // ---- Règle plateforme : placement manuel → workset réservation ----
                            // Une réservation placée hors de son workset réservation y est
                            // déplacée (projet workshared).
                            if (!blockWrites && addedEntries.Any() && SessionContext.IsReady && activeDoc.IsWorkshared)
                            {
                                // Resolves the path the same way as InitializeProjectCommand, so
                                // the workset name matches the one used at initialisation. A null
                                // config leaves the workset name null.
                                var centralPath = activeDoc.PathName;
                                if (string.IsNullOrEmpty(centralPath))
                                {
                                    try { centralPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(activeDoc.GetWorksharingCentralModelPath()); }
                                    catch { /* tolerance */ }
                                }
                                var workset = new WorksetService(EltelorProjectConfig.LoadFrom(centralPath)?.WorksetName);
                                foreach (var entry in addedEntries)
                                {
                                    var eid = RevitVersionHelper.MakeId(entry.RevitElementId);
                                    if (!workset.IsElementInReservationWorkset(activeDoc, eid))
                                    {
                                        // The move modifies the element, which raises a new
                                        // DocumentChanged. The marker makes that change filtered
                                        // out, and the finally clears it even if the move throws;
                                        // otherwise the id would stay filtered from later
                                        // modifications.
                                        ReservationSyncService.MarkWriting(entry.RevitElementId);
                                        try { workset.MoveElementToReservationWorkset(activeDoc, eid); }
                                        finally { ReservationSyncService.UnmarkWriting(entry.RevitElementId); }
                                    }
                                }
                            }

                            // ---- Attribution automatique du lot BE (cloud) ----
                            // Un BE qui place une réservation la marque automatiquement de son lot
                            // (ELTELOR_OPENING_DISCIPLINE) — le lot est l'identité en mode cloud.
                            if (addedEntries.Any() && CloudSession.IsCloudProject && CloudSession.IsBe
                                && !string.IsNullOrWhiteSpace(CloudSession.MyLotCode)
                                && MainViewModel.Instance?.IsReadOnly == false)
                            {
                                // This runs before the WPF delta is posted, so lots written here
                                // are already set on the entries that ApplyDelta receives.
                                FillLotOnAdded(activeDoc, addedEntries);
                            }

                            // Ids that did not resolve to ELTELOR openings leave both lists empty,
                            // and nothing is pushed to the UI.
                            if (!addedEntries.Any() && !updatedEntries.Any()) return;

                            // Appliquer le delta à l'Observable collection sur le thread WPF
                            RevitContextService.PostToWpf(() =>
                            {
                                try
                                {
                                    // Reads the model current at this point, not the one captured
                                    // when the event fired; if none is loaded any more, the delta
                                    // is dropped.
                                    if (MainViewModel.Instance?.CurrentModel == null) return;

                                    ReservationSyncService.ApplyDelta(
                                        MainViewModel.Instance.CurrentModel,
                                        addedEntries,
                                        updatedEntries,
                                        new List<long>());
                                    MainViewModel.Instance.RefreshReservations();
                                }
                                catch (Exception ex)
                                {
                                    LogService.Error(ex, "DocumentChanged: ApplyDelta dispatch failed");
                                }
                            });
                        });
                    }
                    catch (Exception ex)
                    {
                        LogService.Error(ex, "DocumentChanged: ExternalEvent dispatch failed");
                    }
                });
            }
            catch (Exception ex)
            {
                // Exceptions are logged and never propagate out of the Revit event.
                LogService.Error(ex, "OnDocumentChanged handler failed");
            }
        }

        // ------------------------------------------------------------
        //  ViewActivated
        //
        //  Contexte des permissions, filtre niveau, présence de la sélection,
        //  aperçu des familles et re-résolution de l'ownership de la maquette.
        // ------------------------------------------------------------
        public static void OnViewActivated(object? sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
        {
            // Permissions par document : l'état suit le document de la vue activée.
            try { PermissionServiceFacade.Instance?.SetContext(e.CurrentActiveView?.Document); }
            catch (Exception ex) { LogService.Error(ex, "OnViewActivated: SetContext failed"); }

            try
            {
                // Views without an associated level have a null GenLevel, and the current level
                // filter is left unchanged.
                var levelName = e.CurrentActiveView?.GenLevel?.Name;
                if (levelName != null)
                {
                    RevitContextService.PostToWpf(() =>
                    {
                        MainViewModel.Instance?.FilterByLevel(levelName);
                    });
                }
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "OnViewActivated handler failed");
            }

            try
            {
                RevitContextService.PostToWpf(() =>
                {
                    MainViewModel.Instance?.ReservationListVM?.InvalidateSelectionPresence();
                });
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "OnViewActivated: InvalidateSelectionPresence dispatch failed");
            }

            try
            {
                // The key is computed here from the Document, so the posted WPF callback only
                // carries the key.
                var docKey = Services.FamilyPreviewReader.KeyFor(e.CurrentActiveView?.Document);
                RevitContextService.PostToWpf(() =>
                {
                    MainViewModel.Instance?.SettingsVM?.NotifyActiveDocument(docKey);
                });
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "OnViewActivated: family preview notify failed");
            }

            try { Services.Cloud.DocumentOwnershipService.RequestResolve(false); }
            catch (Exception ex) { LogService.Error(ex, "OnViewActivated: ownership resolve dispatch failed"); }
        }

        // ---- Attribution automatique du lot BE sur les éléments placés (cloud) ----
        //
        // Règles : maquette liée au projet courant + écritures plugin autorisées
        // + paramètre ELTELOR_OPENING_DISCIPLINE modifiable + valeur différente de notre lot.
        // Pas d'UI : les échecs sont visibles dans le journal, jamais modaux.
        private static void FillLotOnAdded(Document doc, List<ReservationEntry> addedEntries)
        {
            // Liaison projet : un document qui ne porte pas l'id du projet courant
            // ne reçoit jamais d'écriture de lot automatique.
            if (!ProjectBindingService.TryGetProjectId(doc, out var boundId)
                || !string.Equals(boundId, CloudSession.CurrentProjectId, StringComparison.OrdinalIgnoreCase))
            {
                // A document without a project id, or bound to another project (compared
                // case-insensitively), is skipped.
                LogService.Debug("DocumentChanged: lot automatique ignoré — document non lié au projet courant");
                return;
            }

            if (DocumentOwnershipService.BlocksPluginWrites(doc))
            {
                LogService.Info("DocumentChanged: lot automatique ignoré — maquette d'un autre lot ou propriétaire inconnu");
                return;
            }

            // The only caller in this code reaches this point only after checking that MyLotCode
            // is not blank.
            var lot = CloudSession.MyLotCode!;

            // Collecte des paramètres à écrire. Les markers sont posés avant la
            // transaction : la modification qui en découle n'est pas retraitée
            // par DocumentChanged.
            var candidates = new List<(ReservationEntry Entry, Parameter Param)>();
            foreach (var entry in addedEntries)
            {
                try
                {
                    // Entries already on this lot are skipped, case-insensitively; for example,
                    // Lot "cvc" with MyLotCode "CVC" writes nothing.
                    if (string.Equals(entry.Lot, lot, StringComparison.OrdinalIgnoreCase)) continue;
                    var fi = doc.GetElement(RevitVersionHelper.MakeId(entry.RevitElementId)) as FamilyInstance;
                    var param = fi?.LookupParameter("ELTELOR_OPENING_DISCIPLINE");
                    // Only writable string parameters can receive the lot code; other elements are
                    // silently left out.
                    if (param == null || param.IsReadOnly || param.StorageType != StorageType.String) continue;
                    candidates.Add((entry, param));
                }
                catch (Exception ex)
                {
                    // A failure while preparing one entry only drops that entry.
                    LogService.Warning("DocumentChanged: préparation du lot automatique échouée pour {Id} ({Message})",
                        entry.RevitElementId, ex.Message);
                }
            }
            if (candidates.Count == 0) return;
            // Markers are set for all candidates before the transaction, so the parameter changes
            // it commits are filtered out of the next DocumentChanged.
            foreach (var c in candidates) ReservationSyncService.MarkWriting(c.Entry.RevitElementId);
            try
            {
                // Only entries whose Set succeeded get Lot updated in memory, and only after
                // Commit returns; if the transaction throws, no in-memory lot changes.
                var written = new List<ReservationEntry>();
                // One transaction covers all candidates; a failed Set is logged and the others are
                // still committed.
                using (var t = new Transaction(doc, "ELTELOR: Lot automatique"))
                {
                    t.Start();
                    foreach (var c in candidates)
                    {
                        try
                        {
                            c.Param.Set(lot);
                            written.Add(c.Entry);
                        }
                        catch (Exception ex)
                        {
                            LogService.Warning("DocumentChanged: lot automatique échoué pour {Id} ({Message})",
                                c.Entry.RevitElementId, ex.Message);
                        }
                    }

                    t.Commit();
                }

                // Mise à jour des lignes effectivement écrites.
                foreach (var entry in written) entry.Lot = lot;
                if (written.Count > 0)
                    LogService.Info("DocumentChanged: {Count} lot(s) renseigné(s) au placement", written.Count);
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "DocumentChanged: transaction lot automatique échouée");
            }
            finally
            {
                // Markers are always removed, even when the transaction fails, so later edits to
                // these elements are seen again.
                foreach (var c in candidates) ReservationSyncService.UnmarkWriting(c.Entry.RevitElementId);
            }
        }

        // Lit les réservations ELTELOR correspondant aux ids donnés dans le document.
        private static List<ReservationEntry> ReadEntries(Document doc, List<long> elementIds)
        {
            // Result order follows the input ids. Elements that are missing, are not ELTELOR
            // openings, throw while being read, or give a null entry are all left out.
            var entries = new List<ReservationEntry>();
            foreach (var id in elementIds)
            {
                try
                {
                    var fi = doc.GetElement(RevitVersionHelper.MakeId(id)) as FamilyInstance;
                    if (fi != null && RevitReadService.IsEltelorOpening(fi))
                    {
                        var entry = RevitReadService.ReadEntry(fi, doc);
                        if (entry != null) entries.Add(entry);
                    }
                }
                catch { /* élément illisible : ignoré */ }
            }
            return entries;
        }
    }
}
