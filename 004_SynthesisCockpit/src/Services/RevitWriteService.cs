/*
 * Applies cockpit-side edits to the Revit document and works out which Revit element a reservation
 * entry refers to, either in the active document or in a loaded link. Each write method opens its
 * own Transaction and raises the shared IsWriting flag for its duration, lowering it in a finally
 * block. The pinning and batch writers also register the affected element ids with
 * ReservationSyncService around the transaction. ResolveOwnElement and FindLinkedElement are the
 * lookup core, and the presence probe, pin-state read, selection and preview painting all build on
 * them. Preview fields on the entry are set through the WPF dispatcher, while isolation, section
 * box and zoom act on the given UIDocument's views.
 */
using System;
using System.Linq;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Permissions;
using SynthesisCockpit.Services.Audit;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Services
{
    /// <summary>
    /// Service unifié **dans le seul sens permis** : Cockpit → Revit.
    /// Toutes les écritures dans la base Revit passent par ici.
    /// </summary>
    public static class RevitWriteService
    {
        /// <summary>Flag global : true pendant qu'une écriture Revit est en cours.</summary>
        public static volatile bool IsWriting;

        // ─────── Paramètres unitaires ───────

        public static bool WriteStringParameter(Document doc, long elementId, string paramName, string value)
        {
            // Non-positive ids are rejected before any lookup, and only FamilyInstance elements
            // qualify, so an id that resolves to another element kind returns false just like a
            // missing one.
            if (doc == null || elementId <= 0) return false;
            var elem = doc.GetElement(RevitVersionHelper.MakeId(elementId)) as FamilyInstance;
            if (elem == null) return false;
            return WriteStringParameter(doc, elem, paramName, value);
        }

        /// <summary>
        /// Écrit la valeur string d'un paramètre sur un élément, après contrôle
        /// des droits d'écriture.
        /// </summary>
        public static bool WriteStringParameter(Document doc, Element elem, string paramName, string value)
        {
            if (doc == null || elem == null) return false;
            var elemId = RevitVersionHelper.GetId(elem.Id);
            // The permission check runs before IsWriting is raised and before any transaction
            // exists, so a refused write leaves the flag and the document untouched and returns
            // false.
            if (!CheckWritePermission(elemId, paramName)) return false;
            // The flag is raised just outside the try so the finally block lowers it on every
            // path: success, the rollback for a missing or read-only parameter, and an exception.
            IsWriting = true;
            try
            {
                using (var t = new Transaction(doc, $"ELTELOR: {paramName}"))
                {
                    t.Start();
                    // The parameter is looked up only after Start, so a missing or read-only
                    // parameter costs a rollback and returns false with nothing written.
                    var param = elem.LookupParameter(paramName);
                    if (param == null || param.IsReadOnly) { t.RollBack(); return false; }
                    // A null value is stored as an empty string.
                    param.Set(value ?? "");
                    t.Commit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception from Start, LookupParameter, Set or Commit is logged with
                // parameter, value and element id and turned into false; the using block disposes
                // the unfinished transaction.
                LogService.Error(ex, "WriteStringParameter {Param}='{Val}' failed for element {Id}",
                    paramName, value, elemId);
                return false;
            }
            finally
            {
                IsWriting = false;
            }
        }

        /// <summary>
        /// Épingler / désépingler un élément.
        /// </summary>
        public static bool SetPinned(Document doc, long elementId, bool pinned)
        {
            // Unlike the string writer, any element kind can be pinned here, and the element is
            // fetched inside the started transaction, so an unknown id costs a rollback and
            // returns false.
            if (doc == null || elementId <= 0) return false;
            IsWriting = true;
            try
            {
                // The transaction label depends on the requested state.
                using (var t = new Transaction(doc, pinned ? "ELTELOR: Verrouiller RSV" : "ELTELOR: Déverrouiller RSV"))
                {
                    t.Start();
                    var elem = doc.GetElement(RevitVersionHelper.MakeId(elementId));
                    if (elem == null) { t.RollBack(); return false; }
                    elem.Pinned = pinned;
                    t.Commit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "SetPinned({Pinned}) failed for element {Id}", pinned, elementId);
                return false;
            }
            finally
            {
                IsWriting = false;
            }
        }

        /// <summary>
        /// Épingle / désépingle l'élément résolu pour cette entrée par
        /// <see cref="ResolveOwnElement"/>. Élément introuvable → <c>false</c>
        /// sans écriture.
        /// </summary>
        public static bool SetPinnedByUid(Document doc, ReservationEntry entry, bool pinned)
        {
            if (doc == null || entry == null) return false;
            // Resolution goes through ResolveOwnElement, so in a cloud or versioned context an
            // element found only by ElementId is pinned only when its stored UID matches
            // entry.Uid.
            var elem = ResolveOwnElement(doc, entry);
            if (elem == null) return false;

            // The id comes from the resolved element rather than entry.RevitElementId, because
            // resolution may have succeeded through the UniqueId; the same value is passed to
            // MarkWriting here and to UnmarkWriting in finally.
            long elementId = RevitVersionHelper.GetId(elem.Id);
            IsWriting = true;
            ReservationSyncService.MarkWriting(elementId);
            try
            {
                using (var t = new Transaction(doc, pinned ? "ELTELOR: Épingler RSV" : "ELTELOR: Désépingler RSV"))
                {
                    t.Start();
                    elem.Pinned = pinned;
                    t.Commit();
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "SetPinnedByUid({Pinned}) failed for {Uid}", pinned, entry.Uid);
                return false;
            }
            finally
            {
                IsWriting = false;
                ReservationSyncService.UnmarkWriting(elementId);
            }
        }

        /// <summary>
        /// Écrit AiSolM recalculé dans ELTELOR_OPENING_BOTTOM_ELEVATION pour un lot
        /// d'ouvertures. Une seule TX pour le tout.
        /// </summary>
        public static void WriteBatchAiSol(Document doc, System.Collections.Generic.IEnumerable<ReservationEntry> entries)
        {
            // Returns before touching IsWriting when there is no document.
            if (doc == null) return;
            // Seules les entrées avec un AiSol et un id Revit natif sont écrites.
            var list = entries.Where(e =>
                e != null && e.AiSolM.HasValue &&
                e.RevitElementId > 0).ToList();
            // An empty filtered list returns before IsWriting is raised or a transaction opened.
            // The ToList above makes marking, writing and unmarking iterate the same fixed set.
            if (!list.Any()) return;
            IsWriting = true;
            try
            {
                // Every filtered id is marked before the transaction starts, including ids whose
                // element later proves missing or not a FamilyInstance; the finally block unmarks
                // exactly this list.
                foreach (var e in list) ReservationSyncService.MarkWriting(e.RevitElementId);
                using (var t = new Transaction(doc, "ELTELOR: Recalc AI SOL"))
                {
                    t.Start();
                    int writtenCount = 0;
                    foreach (var entry in list)
                    {
            // Ids that do not resolve to a FamilyInstance, or instances without a writable
            // ELTELOR_OPENING_BOTTOM_ELEVATION, are skipped without counting.
            if ((doc.GetElement(RevitVersionHelper.MakeId(entry.RevitElementId)) is FamilyInstance fi))
                        {
                            var pEl = fi.LookupParameter("ELTELOR_OPENING_BOTTOM_ELEVATION");
                            if (pEl != null && !pEl.IsReadOnly)
                            {
                                // AiSolM holds metres and is converted with GeometryHelper.MToFeet
                                // before comparing it with the parameter's stored double.
                                double ft = GeometryHelper.MToFeet(entry.AiSolM.Value);
                                // Only a difference of at least 1e-6 ft is written: a stored
                                // 2.9527559 against a computed 2.9527563 differs by 4e-7, so that
                                // opening is left alone and not counted. Because of the negated
                                // form, a NaN difference counts as a change.
                                if (!(System.Math.Abs(pEl.AsDouble() - ft) < 1e-6))
                                {
                                    pEl.Set(ft);
                                    writtenCount++;
                                }
                            }
                        }
                    }
                    // When no opening changed, the transaction is rolled back instead of
                    // committed, so nothing is logged as recalculated.
                    if (writtenCount > 0)
                    {
                        t.Commit();
                        LogService.Info("AiSol recalculé pour {N} ouvertures", writtenCount);
                    }
                    else t.RollBack();
                }
            }
            catch (Exception ex) { LogService.Error(ex, "WriteBatchAiSol failed"); }
            finally
            {
                IsWriting = false;
                foreach (var e in list) ReservationSyncService.UnmarkWriting(e.RevitElementId);
            }
        }

        // ─────── Visualisation ───────

        /// <summary>
        /// Isole l'élément dans la vue active (IsolateElementsTemporary en transaction, puis ShowElements).
        /// Ne change pas la vue, ne coupe rien.
        /// </summary>
        public static bool IsolateInView(UIDocument uidoc, long elementId)
        {
            // The element must exist in uidoc.Document itself; an id that belongs to a linked
            // document does not resolve here and the method returns false.
            if (uidoc?.Document == null || elementId <= 0) return false;
            try
            {
                var eid = RevitVersionHelper.MakeId(elementId);
                var doc = uidoc.Document;
                if (doc.GetElement(eid) == null) return false; // exact doc only

                var ids = new System.Collections.Generic.List<ElementId> { eid };
                // Temporary isolation changes the view and is therefore done inside a transaction;
                // this method does not set IsWriting.
                using (var t = new Transaction(uidoc.Document, "ELTELOR: Isoler RSV"))
                {
                    t.Start();
                    uidoc.ActiveView.IsolateElementsTemporary(ids);
                    t.Commit();
                    // ShowElements runs after Commit, outside the transaction, so navigation
                    // happens once the isolation is in place.
                    uidoc.ShowElements(ids);
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "IsolateInView failed for element {Id}", elementId);
                return false;
            }
        }

        /// <summary>
        /// Active une SectionBox 3D autour du point d'origine du RSV (OriginXyz = lower_center d'origine).
        /// Tente de trouver la TransformInstance du lien pour transformer les coords dans
        /// le référentiel host. Ouvre la vue 3D si nécessaire.
        /// marginFt = 3.0 ft (~ 1 m) de chaque côté.
        /// </summary>
        public static bool ShowWithSectionBox(UIDocument uidoc, ReservationEntry entry, double marginFt = 3.0)
        {
            if (uidoc?.Document == null || entry == null) return false;
            try
            {
                var doc = uidoc.Document;

                // 1) Élément du document actif + son origine.
                ElementId targetElementId = null;
                XYZ originHost = null;
                // First choice is an element of the active document found by UniqueId. Its origin
                // is then the entry's stored OriginXyz, used unchanged, not a location read from
                // the element.
                if (!string.IsNullOrEmpty(entry.RevitUniqueId))
                {
                    Element elemToUse = null;
                    // Lookup exceptions are swallowed and treated as not found, which leads into
                    // the link search below.
                    try { elemToUse = doc.GetElement(entry.RevitUniqueId); } catch { }
                    if (elemToUse != null)
                    {
                        targetElementId = elemToUse.Id;
                        originHost = RawOrigin(entry.OriginXyz);
                    }
                }

                // 1b) Élément dans un lien : l'origine locale au lien est
                // transformée dans le référentiel host.
                if (originHost == null && !string.IsNullOrEmpty(entry.RevitUniqueId))
                {
                    // This also runs when the element was found locally but OriginXyz was
                    // unusable; localOrigin is then null and the loop is skipped.
                    var localOrigin = RawOrigin(entry.OriginXyz);
                    if (localOrigin != null)
                    {
                        // Links are visited in collector order, and the first one whose document
                        // contains the UniqueId supplies its total transform: a link shifted by
                        // (10, 0, 0) ft maps local origin (2, 3, 0) to host (12, 3, 0).
                        foreach (var linkInst in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
                        {
                            Document linkDoc;
                            try { linkDoc = linkInst.GetLinkDocument(); } catch { continue; }
                            if (linkDoc == null) continue;
                            Element candidate;
                            try { candidate = linkDoc.GetElement(entry.RevitUniqueId); }
                            catch { continue; }
                            if (candidate == null) continue;
                            originHost = linkInst.GetTotalTransform().OfPoint(localOrigin);
                            break;
                        }
                    }
                }

                // Fallback: raw local coords
                if (originHost == null) originHost = RawOrigin(entry.OriginXyz);

                // After the raw-coordinate fallback, originHost can only be null when OriginXyz is
                // null or has fewer than three values.
                if (originHost == null)
                {
                    LogService.Warning("ShowWithSectionBox: no origin available for {Uid}", entry.Uid);
                    return false;
                }

                // This may switch the active view to another 3D view before the section box is
                // set.
                var view3D = FindOrActivate3DView(uidoc);
                if (view3D == null)
                {
                    LogService.Warning("ShowWithSectionBox: no 3D view available for {Uid}", entry.Uid);
                    return false;
                }

                // The box is an axis-aligned cube of side 2 × marginFt around the origin: with the
                // default 3.0 and origin (12, 3, 0) it spans Min (9, 0, -3) to Max (15, 6, 3) in
                // feet.
                var margin = new XYZ(marginFt, marginFt, marginFt);
                var bbox = new BoundingBoxXYZ { Min = originHost - margin, Max = originHost + margin };

                // IsWriting covers only this transaction, in its own try/finally, so an exception
                // here still lowers the flag before the outer catch logs it and returns false.
                IsWriting = true;
                try
                {
                    using (var t = new Transaction(doc, "ELTELOR: Isoler RSV"))
                    {
                        t.Start();
                        // The section box is switched on and its extent set in the same
                        // transaction.
                        view3D.IsSectionBoxActive = true;
                        view3D.SetSectionBox(bbox);
                        t.Commit();
                    }
                }
                finally
                {
                    IsWriting = false;
                }

                // Only an element found in the active document is selected and shown; a linked or
                // coordinate-only result just has the open UI view zoomed to the box.
                if (targetElementId != null)
                {
                    var ids = new System.Collections.Generic.List<ElementId> { targetElementId };
                    uidoc.Selection.SetElementIds(ids);
                    uidoc.ShowElements(ids);
                }
                else
                {
                    ZoomToBox(uidoc, view3D, bbox);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "ShowWithSectionBox failed for {Uid}", entry?.Uid);
                return false;
            }
        }

        /// <summary>
        /// Raw origin vector, or null when the entry carries no origin.
        /// </summary>
        private static XYZ RawOrigin(double[] xyz)
        {
            // Values beyond the third are ignored.
            if (xyz == null || xyz.Length < 3) return null;
            return new XYZ(xyz[0], xyz[1], xyz[2]);
        }

        /// <summary>
        /// Retourne la vue 3D active, ou en active une existante si nécessaire.
        /// </summary>
        private static View3D FindOrActivate3DView(UIDocument uidoc)
        {
            // An active non-template 3D view is returned without changing anything; otherwise the
            // first non-template 3D view named "{3D}", or failing that the first one found,
            // becomes the active view.
            if (uidoc.ActiveView is View3D av && !av.IsTemplate) return av;

            var all3D = new FilteredElementCollector(uidoc.Document)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .Where(v => !v.IsTemplate)
                .ToList();

            // No usable 3D view means null, which the caller reports as a warning and a false
            // result.
            if (all3D.Count == 0) return null;

            // Préférer "{3D}" si dispo
            var dflt = all3D.FirstOrDefault(v => v.Name == "{3D}") ?? all3D.First();
            uidoc.ActiveView = dflt;
            return dflt;
        }

        /// <summary>
        /// Works only when the view is open as a UI view; if it is not, nothing happens, and errors
        /// are logged rather than thrown.
        /// </summary>
        private static void ZoomToBox(UIDocument uidoc, View3D view3D, BoundingBoxXYZ bbox)
        {
            try
            {
                // Zoom UI — sans interrompre les transactions
                var uiView = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == view3D.Id);
                uiView?.ZoomAndCenterRectangle(bbox.Min, bbox.Max);
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "ZoomToBox failed for view {Id}", view3D?.Id);
            }
        }

        // ─────────── Résolution de l'élément d'une réservation ───────────

        /// <summary>
        /// Résout l'élément de la réservation dans le document actif : par
        /// UniqueId, puis par ElementId en repli. Hors projet cloud/versionné,
        /// l'ElementId suffit ; sinon l'UID porté par l'élément doit
        /// correspondre à l'UID de l'entrée. <c>null</c> ⇒ l'élément n'est pas
        /// dans le document actif.
        /// </summary>
        internal static Element ResolveOwnElement(Document doc, ReservationEntry entry)
        {
            if (doc == null || entry == null) return null;
            Element host = null;
            if (!string.IsNullOrEmpty(entry.RevitUniqueId))
            {
                // A UniqueId hit is returned at once; the UID comparison below applies only to the
                // ElementId fallback.
                try { host = doc.GetElement(entry.RevitUniqueId); }
                catch { }
            }
            if (host != null) return host;
            if (entry.RevitElementId <= 0) return null;
            var legacy = doc.GetElement(RevitVersionHelper.MakeId(entry.RevitElementId));
            if (legacy == null) return null;
            // The UID check applies in a cloud session, for a versioned entry (Version > 0), or
            // when the current model is flagged cloud; a missing MainViewModel or model counts as
            // not cloud.
            bool needsUidCheck = CloudSession.IsCloudProject || entry.Version > 0
                                 || (MainViewModel.Instance?.CurrentModel?.IsCloud ?? false);
            if (!needsUidCheck) return legacy;
            // Then the entry must have a Uid, the element must carry a readable one, and they must
            // match ignoring case. An element found under id 123456 but carrying another
            // reservation's UID yields null.
            return !string.IsNullOrEmpty(entry.Uid)
                   && ElementUidService.TryGetUid(legacy, out string uid)
                   && string.Equals(uid, entry.Uid, System.StringComparison.OrdinalIgnoreCase)
                ? legacy
                : null;
        }

        /// <summary>
        /// Indique si la réservation est résolue dans le document actif et lit
        /// son état d'épinglage (<see cref="Element.Pinned"/>). En projet
        /// cloud/versionné, le document auteur doit être le document actif.
        /// </summary>
        public static bool TryResolveActiveDocState(Document doc, ReservationEntry entry, out bool isPinned)
        {
            // isPinned stays false on every false return.
            isPinned = false;
            if (doc == null || entry == null) return false;
            try
            {
                var host = ResolveOwnElement(doc, entry);
                if (host == null) return false;
                // This condition looks only at the cloud session and entry.Version, not at the
                // model's IsCloud flag used inside ResolveOwnElement.
                if (CloudSession.IsCloudProject || entry.Version > 0)
                {
                    // An empty AuthorDocId skips the author check. Otherwise the active project's
                    // ProjectInformation.UniqueId must match ignoring case; a null
                    // ProjectInformation gives a null id, which never matches here.
                    if (!string.IsNullOrEmpty(entry.AuthorDocId))
                    {
                        var thisDocId = doc.ProjectInformation?.UniqueId;
                        if (!string.Equals(entry.AuthorDocId, thisDocId, StringComparison.OrdinalIgnoreCase))
                            return false;
                    }
                }
                isPinned = host.Pinned;
                return true;
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "TryResolveActiveDocState failed for {Uid}", entry.Uid);
                return false;
            }
        }

        /// <summary>
        /// Présence de l'élément de la réservation dans le document actif :
        /// élément propre, instance portant le même UID, ou élément d'un lien.
        /// </summary>
        public static ActiveDocPresence ProbeActiveDocPresence(Document doc, ReservationEntry entry)
        {
            // An entry without Uid is Unresolved even when it carries Revit ids.
            if (doc == null || entry == null || string.IsNullOrEmpty(entry.Uid))
                return ActiveDocPresence.Unresolved;
            try
            {
                // The probe tries three routes in order: ResolveOwnElement, then a UID scan of the
                // active document's instances, then the links.
                if (ResolveOwnElement(doc, entry) != null) return ActiveDocPresence.Present;
                // When the UID schema cannot be registered, the result is Unresolved instead of
                // Absent, so that failure is not reported as absence.
                if (!ElementUidService.EnsureSchemaRegistered()) return ActiveDocPresence.Unresolved;
                // This is a linear scan over every non-type FamilyInstance in the active document
                // and stops at the first UID match, ignoring case.
                foreach (Element e in new FilteredElementCollector(doc)
                             .OfClass(typeof(FamilyInstance))
                             .WhereElementIsNotElementType())
                {
                    if (ElementUidService.TryGetUid(e, out string uid)
                        && string.Equals(uid, entry.Uid, StringComparison.OrdinalIgnoreCase))
                        return ActiveDocPresence.Present;
                }
                return FindLinkedElement(doc, entry, out _) != null
                    ? ActiveDocPresence.Present
                    : ActiveDocPresence.Absent;
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "ProbeActiveDocPresence failed for {Uid}", entry.Uid);
                // Any exception during the probe also yields Unresolved.
                return ActiveDocPresence.Unresolved;
            }
        }

        /// <summary>
        /// Trouve l'élément (document actif, puis liens), peint
        /// <paramref name="entry"/>.CategoryName/FamilyName/FamilyPreviewSource
        /// au thread UI, puis sélectionne et cadre l'élément (référence-lien si
        /// lien). Échec silencieux ⇒ aperçu effacé.
        /// </summary>
        public static void ResolveSelectionAndPreview(UIDocument uidoc, ReservationEntry entry,
                                                      out bool inActiveDoc, out bool isPinned)
        {
            inActiveDoc = false;
            isPinned = false;
            if (uidoc?.Document == null || entry == null) return;
            try
            {
                var doc = uidoc.Document;
                // This runs both the element resolution and, in a cloud or versioned context, the
                // author-document check.
                inActiveDoc = TryResolveActiveDocState(doc, entry, out isPinned);

                if (inActiveDoc)
                {
                    // The element is resolved a second time here because TryResolveActiveDocState
                    // does not return it.
                    var own = ResolveOwnElement(doc, entry);
                    if (own != null)
                    {
                        var ids = new System.Collections.Generic.List<ElementId> { own.Id };
                        uidoc.Selection.SetElementIds(ids);
                        uidoc.ShowElements(ids);
                        ApplyPreview(own, entry);
                        return;
                    }
                    // If the second resolution fails, both outputs are reset so the result does
                    // not claim an element that cannot be selected.
                    inActiveDoc = false;
                    isPinned = false;
                }

                // Links are searched before the own-element fallback, and only a linked hit gets
                // selection and zoom through a link reference.
                var linked = FindLinkedElement(doc, entry, out var hostLink);
                if (linked != null)
                {
                    ApplyPreview(linked, entry);
                    SelectAndZoomLinked(uidoc, hostLink, linked);
                    return;
                }

                // This is reached, for example, when the element exists locally but AuthorDocId
                // names another project: the preview is painted, with no selection and inActiveDoc
                // false.
                var own2 = ResolveOwnElement(doc, entry);
                if (own2 != null)
                {
                    ApplyPreview(own2, entry);
                    return;
                }
                // No element anywhere clears the preview asynchronously.
                ClearPreview(entry);
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "ResolveSelectionAndPreview failed for {Uid}", entry?.Uid);
            }
        }

        /// <summary>
        /// Résout l'élément (liens, puis document actif) et peint l'aperçu, sans
        /// sélection ni zoom.
        /// </summary>
        public static void ResolvePreviewOnly(Document doc, ReservationEntry entry)
        {
            if (doc == null || entry == null) return;
            try
            {
                // The order is the reverse of ResolveSelectionAndPreview: links first. An element
                // found in both a link and the active document therefore previews as the linked
                // one.
                var linked = FindLinkedElement(doc, entry, out _);
                if (linked == null)
                    linked = ResolveOwnElement(doc, entry);
                if (linked != null) ApplyPreview(linked, entry);
                else ClearPreview(entry);
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "ResolvePreviewOnly failed for {Uid}", entry.Uid);
            }
        }

        internal static Element FindLinkedElement(Document doc, ReservationEntry entry, out RevitLinkInstance hostLink)
        {
            hostLink = null;
            if (doc == null || entry == null) return null;
            // Projet cloud : l'UID de l'élément trouvé doit correspondre à celui de l'entrée.
            bool uidMatch = CloudSession.IsCloudProject && !string.IsNullOrEmpty(entry.Uid);
            bool hasRevitId = !string.IsNullOrEmpty(entry.RevitUniqueId);
            // With neither a UniqueId nor a UID requirement there is nothing to match, and no link
            // is scanned.
            if (!hasRevitId && !uidMatch) return null;

            var links = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<RevitLinkInstance, Document>>();
            var seenDocs = new System.Collections.Generic.HashSet<Document>();
            foreach (var linkInst in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>())
            {
                Document linkDoc;
                try { linkDoc = linkInst.GetLinkDocument(); }
                catch (Exception ex)
                {
                    LogService.Warning("FindLinkedElement: lien illisible ({Message})", ex.Message);
                    continue;
                }
                if (linkDoc == null) continue;
                // Several instances of the same linked document are collapsed to the first one
                // found, so hostLink is always that first placed instance.
                if (!seenDocs.Add(linkDoc)) continue;
                links.Add(new System.Collections.Generic.KeyValuePair<RevitLinkInstance, Document>(linkInst, linkDoc));
            }

            // Étape A : match par UniqueId.
            if (hasRevitId)
            {
                foreach (var kv in links)
                {
                    Element found = null;
                    // Only Revit's ArgumentException is swallowed here; any other exception leaves
                    // this method and reaches the caller's catch.
                    try { found = kv.Value.GetElement(entry.RevitUniqueId); }
                    catch (Autodesk.Revit.Exceptions.ArgumentException) { /* normal cross-doc */ }
                    // In a cloud session a UniqueId hit is accepted only if its UID also matches;
                    // a mismatch moves on to the next link.
                    if (found != null &&
                        (!uidMatch || ElementUidService.TryGetUid(found, out var u)
                                   && string.Equals(u, entry.Uid, StringComparison.OrdinalIgnoreCase)))
                    {
                        hostLink = kv.Key;
                        return found;
                    }
                }
            }

            // Outside the cloud UID mode the search ends after step A.
            if (!uidMatch) return null;

            // Étape B : match UID parmi les ouvertures de tous les liens.
            foreach (var kv in links)
            {
                // A failure while scanning one link is logged, and the scan continues with the
                // next link.
                try
                {
                    // Step B only looks at Generic Model family instances that IsEltelorOpening
                    // accepts, so other element kinds carrying the same UID are never matched.
                    var targets = new FilteredElementCollector(kv.Value)
                        .OfCategory(BuiltInCategory.OST_GenericModel)
                        .OfClass(typeof(FamilyInstance))
                        .Cast<FamilyInstance>()
                        .Where(RevitReadService.IsEltelorOpening);
                    foreach (var elem in targets)
                    {
                        if (!ElementUidService.TryGetUid(elem, out var u)
                            || !string.Equals(u, entry.Uid, StringComparison.OrdinalIgnoreCase))
                            continue;
                        // The first matching opening in collector order wins; later duplicates of
                        // the same UID are not looked at.
                        hostLink = kv.Key;
                        return elem;
                    }
                }
                catch (Exception ex)
                {
                    LogService.Warning("FindLinkedElement: balayage du lien échoué ({Message})", ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike ApplyPreview's blocking Invoke, this queues the clearing with BeginInvoke and
        /// returns before it runs.
        /// </summary>
        private static void ClearPreview(ReservationEntry entry)
        {
            RevitContextService.WpfDispatch.BeginInvoke(() =>
            {
                entry.CategoryName = null;
                entry.FamilyName = null;
                entry.FamilyPreviewSource = null;
            });
        }

        private static void SelectAndZoomLinked(UIDocument uidoc, RevitLinkInstance link, Element linkedElem)
        {
            // Sélection par référence-lien. Refus de Revit ⇒ silencieux.
            try
            {
                // Selection must go through a link reference because the element belongs to the
                // linked document, not to uidoc.Document.
                var linkRef = new Reference(linkedElem).CreateLinkReference(link);
                uidoc.Selection.SetReferences(new System.Collections.Generic.List<Reference> { linkRef });
            }
            catch (Exception ex)
            {
                LogService.Warning("SelectAndZoomLinked: sélection refusée ({Message})", ex.Message);
            }

            // Centrage sur la bbox de l'élément dans la vue active.
            // Corners mapped through the
            // link transform can come out min/max-swapped when the link is
            // mirrored; the rect is normalized before ZoomAndCenterRectangle.
            try
            {
                // Passing null asks for the element's model bounding box, expressed in the link's
                // own coordinates.
                var bbox = linkedElem.get_BoundingBox(null);
                if (bbox == null) return;
                var t = link.GetTotalTransform();
                var c0 = t.OfPoint(bbox.Min);
                var c1 = t.OfPoint(bbox.Max);
                // Corners are re-sorted per axis: a link mirrored as x → 5 − x maps Min (0, 0, 0)
                // to (5, 0, 0) and Max (2, 1, 1) to (3, 1, 1), which gives min (3, 0, 0) and max
                // (5, 1, 1).
                var min = new XYZ(System.Math.Min(c0.X, c1.X), System.Math.Min(c0.Y, c1.Y), System.Math.Min(c0.Z, c1.Z));
                var max = new XYZ(System.Math.Max(c0.X, c1.X), System.Math.Max(c0.Y, c1.Y), System.Math.Max(c0.Z, c1.Z));
                // The zoom targets the active view whatever its kind, and only if it is open as a
                // UI view.
                var activeViewId = uidoc.ActiveView?.Id;
                if (activeViewId == null) return;
                var uiView = uidoc.GetOpenUIViews().FirstOrDefault(v => v.ViewId == activeViewId);
                uiView?.ZoomAndCenterRectangle(min, max);
            }
            catch (Exception ex)
            {
                LogService.Warning("SelectAndZoomLinked: zoom impossible ({Message})", ex.Message);
            }
        }

        private static void ApplyPreview(Element elem, ReservationEntry entry)
        {
            try
            {
                // "—" stands in for a missing category or family name.
                var categoryName = elem.Category?.Name ?? "—";
                var familyName = (elem as FamilyInstance)?.Symbol?.FamilyName ?? "—";
                ImageSource preview = null;
                if (elem is FamilyInstance fi && fi.Symbol != null)
                {
                    // The type's preview image is fetched at 128×128 and converted to a WPF
                    // ImageSource before dispatching; the GDI bitmap is disposed by the using
                    // block.
                    using (var bmp = fi.Symbol.GetPreviewImage(new System.Drawing.Size(128, 128)))
                        if (bmp != null) preview = Helpers.GdiInterop.ToBitmapSource(bmp);
                }

                // Invoke blocks until the UI thread has set all three properties, so the entry is
                // updated when this method returns.
                RevitContextService.WpfDispatch.Invoke(() =>
                {
                    entry.CategoryName = categoryName;
                    entry.FamilyName = familyName;
                    entry.FamilyPreviewSource = preview;
                });
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "ApplyPreview failed for {Uid}", entry?.Uid);
            }
        }
        private static bool CheckWritePermission(long elementId, string context)
        {
            var perms = PermissionServiceFacade.Instance;
            // With no permission facade instance, every write is allowed.
            if (perms == null) return true;
            // The reservation is matched by RevitElementId in the current model. A match is judged
            // by CanModifyGeometry, and no match falls back to the general CanEditReservation
            // right.
            var entry = MainViewModel.Instance?.CurrentModel?.Reservations
                ?.FirstOrDefault(r => r.RevitElementId == elementId);
            bool canWrite = entry != null
                ? perms.CanModifyGeometry(entry)
                : perms.CanEditReservation();
            if (canWrite) return true;

            // A refusal is recorded twice, once in the audit service and once in the log;
            // "UNKNOWN" stands in when there is no current user.
            var user = PermissionService.CurrentUser?.Id ?? "UNKNOWN";
            var reason = perms.GetDenyReason(entry);
            AuditService.Instance.LogUnauthorizedAttempt(user, context,
                Helpers.RevitVersionHelper.MakeId(elementId));
            LogService.Warning(
                "RevitWriteService: écriture refusée pour {Context} sur élément {Id} — {Reason}",
                context, elementId, reason);
            return false;
        }
    }
}
