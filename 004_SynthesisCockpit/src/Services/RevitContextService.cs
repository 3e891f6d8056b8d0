/*
 * Bridges the plugin's WPF windows and the Revit API thread. Calls from the UI queue work through
 * two Revit ExternalEvents: one for selection and zoom, one for everything else. Results go back
 * to the WPF dispatcher captured in Initialize. Initialize must run before any action; until it
 * does, and after Dispose, IsReady is false and actions return without effect. Writes first ask
 * DocumentOwnershipService whether the active document accepts plugin writes, then bracket the
 * write with ReservationSyncService.MarkWriting and UnmarkWriting. Callbacks run on the
 * dispatcher, except null-entry early exits, which answer synchronously on the caller's thread.
 */
using System;
using System.Windows.Markup;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using SynthesisCockpit.Events;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Cloud;

namespace SynthesisCockpit.Services
{
    public static class RevitContextService
    {
        /// <summary>
        /// The selection handler receives its target through properties set just before its event
        /// is raised; both fields live from Initialize to Dispose.
        /// </summary>
        private static SelectionEventHandler? _selectionHandler;
        private static ExternalEvent? _selectionEvent;

        /// <summary>
        /// Despite the name, every InvokeOnRevitThread action goes through this handler's queue,
        /// reads included.
        /// </summary>
        private static OpeningEventHandler? _writeHandler;
        private static ExternalEvent? _writeEvent;

        /// <summary>
        /// Set once by Initialize; it stays null when capture threw, and WpfDispatch then falls
        /// back to the calling thread's dispatcher.
        /// </summary>
        private static System.Windows.Threading.Dispatcher? _wpfDispatcher;

        /// <summary>
        /// Mémorise le handle de la fenêtre principale Revit. Idempotent.
        /// </summary>
        public static IntPtr MainWindowHandle { get; private set; }

        /// <summary>
        /// Zero handles are ignored, so a later call with IntPtr.Zero never clears a handle already
        /// cached.
        /// </summary>
        public static void CacheMainWindowHandle(IntPtr handle)
        {
            if (handle != IntPtr.Zero) MainWindowHandle = handle;
        }

        /// <summary>
        /// The fallback Dispatcher.CurrentDispatcher belongs to whichever thread asks, so when
        /// called from a Revit handler without a captured dispatcher it is the Revit thread's own
        /// dispatcher, not the UI's.
        /// </summary>
        public static System.Windows.Threading.Dispatcher WpfDispatch =>
            _wpfDispatcher ?? System.Windows.Threading.Dispatcher.CurrentDispatcher;

        public static bool HasWpfDispatcher => _wpfDispatcher != null;

        /// <summary>
        /// Readiness follows the write event only, because that event carries every
        /// InvokeOnRevitThread action.
        /// </summary>
        public static bool IsReady => _writeEvent != null;
        public static string? RevitVersionNumber { get; set; }

        public static void Initialize()
        {
            // Initialize must run on the WPF thread, because the dispatcher captured here is where
            // every result callback is posted. Without WPF the Revit events are still created.
            try { CaptureDispatcher(); }
            catch (Exception ex) { LogService.Warning("RevitContextService: no WPF dispatcher ({Message})", ex.Message); }

            // ExternalEvent.Create needs a valid Revit API context, so Initialize must be called
            // from inside one.
            _selectionHandler = new SelectionEventHandler();
            _selectionEvent   = ExternalEvent.Create(_selectionHandler);

            _writeHandler = new OpeningEventHandler();
            _writeEvent   = ExternalEvent.Create(_writeHandler);

            LogService.Info("RevitContextService initialized (selection + write events).");
        }

        /// <summary>
        /// Posts a callback to the WPF thread. NoInlining keeps the dispatcher type out of the
        /// Revit event handlers that call it, so without WPF the failure lands in their catch.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void PostToWpf(Action action) => WpfDispatch.BeginInvoke(action);

        /// <summary>
        /// NoInlining keeps the dispatcher type out of Initialize's own body, so a missing WPF
        /// assembly fails inside the try there instead of when Initialize is compiled.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void CaptureDispatcher() =>
            _wpfDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        /// <summary>
        /// After this, IsReady is false, and SelectAndZoom and InvokeOnRevitThread drop requests
        /// until Initialize runs again.
        /// </summary>
        public static void Dispose()
        {
            _selectionEvent?.Dispose();
            _selectionEvent   = null;
            _selectionHandler = null;

            _writeEvent?.Dispose();
            _writeEvent   = null;
            _writeHandler = null;
        }

        // ── Actions ────────────────────────────────────────

        public static void SelectAndZoom(long elementId, ReservationEntry? entry = null)
        {
            // Non-positive ids, or a call before Initialize, are dropped without raising the
            // event.
            if (_selectionEvent == null || elementId <= 0) return;
            _selectionHandler!.TargetElementId = elementId;
            _selectionHandler.TargetEntry      = entry;
            _selectionEvent.Raise();
        }

        // ── Thread Revit ──────────────────────────────────────

        /// <summary>
        /// Exécute <paramref name="action"/> sur le thread API Revit via ExternalEvent.
        /// </summary>
        public static void InvokeOnRevitThread(Action<UIApplication> action)
        {
            // Calls made before Initialize or after Dispose are dropped, so callbacks passed by
            // the methods below are then never invoked.
            if (_writeEvent == null || action == null) return;
            _writeHandler!.Enqueue(action);
            _writeEvent.Raise();
        }

        /// <summary>
        /// Verdict propriétaire du document actif, délégué au silo
        /// <see cref="DocumentOwnershipService"/>.
        /// </summary>
        private static bool Blocked(Document doc, string what)
        {
            // Returns true when the ownership service blocks writes, logging the action label and
            // document title so the skipped write can be traced.
            if (!DocumentOwnershipService.BlocksPluginWrites(doc)) return false;
            LogService.Warning(
                "{What} ignoré : la maquette active appartient à un autre lot ou son propriétaire est inconnu ({Doc})",
                what, doc.Title);
            return true;
        }

        public static void IsolateInView(long elementId)
        {
            InvokeOnRevitThread(uiapp =>
            {
                var uidoc = uiapp.ActiveUIDocument;
                // Without an active UI document nothing happens, and no error is raised.
                if (uidoc != null) RevitWriteService.IsolateInView(uidoc, elementId);
            });
        }

        public static void ShowReservation(ReservationEntry entry, Action<bool>? onResult = null)
        {
            // A null entry answers false at once on the caller's thread, without touching Revit.
            if (entry == null) { onResult?.Invoke(false); return; }
            InvokeOnRevitThread(uiapp =>
            {
                bool ok = false;
                var uidoc = uiapp.ActiveUIDocument;
                if (uidoc != null)
                    ok = RevitWriteService.ShowWithSectionBox(uidoc, entry, 3.0);
                // There is no catch in this action, so an exception from ShowWithSectionBox leaves
                // the action before onResult is posted.
                if (onResult != null)
                    WpfDispatch.BeginInvoke(() => onResult(ok));
            });
        }

        /// <summary>
        /// Clic sur la carte : sélection et cadrage, puis aperçu d'analyse.
        /// result = (présente dans le document actif, déjà épinglée).
        /// </summary>
        public static void ResolveSelection(
            ReservationEntry entry,
            Action<bool, bool> onResult)
        {
            if (entry == null) { onResult?.Invoke(false, false); return; }
            InvokeOnRevitThread(uiapp =>
            {
                // Both flags start false, so a missing UI document reports (false, false).
                bool inDoc = false, pinned = false;
                try
                {
                    var uidoc = uiapp.ActiveUIDocument;
                    if (uidoc != null)
                        RevitWriteService.ResolveSelectionAndPreview(
                            uidoc, entry, out inDoc, out pinned);
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "ResolveSelection failed for {Uid}", entry.Uid);
                    // Reset because the out values may already have been assigned before the
                    // throw.
                    inDoc = false; pinned = false;
                }
                // Posted on success and on failure alike, so once the action runs the UI always
                // gets an answer.
                WpfDispatch.BeginInvoke(() => onResult?.Invoke(inDoc, pinned));
            });
        }

        /// <summary>
        /// Reprise différée de l'analyse d'aperçu — fire & forget.
        /// </summary>
        public static void ResolvePreview(ReservationEntry entry)
        {
            // Fire and forget: there is no callback, and errors are only logged.
            if (entry == null) return;
            InvokeOnRevitThread(uiapp =>
            {
                try
                {
                    var doc = uiapp.ActiveUIDocument?.Document;
                    if (doc != null)
                        RevitWriteService.ResolvePreviewOnly(doc, entry);
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "ResolvePreview failed for {Uid}", entry.Uid);
                }
            });
        }

        /// <summary>
        /// Étape 1 du clic sur la carte : vérification de présence seule.
        /// result = (présente dans le document actif, déjà épinglée).
        /// </summary>
        public static void ResolvePresence(
            ReservationEntry entry,
            Action<bool, bool> onResult)
        {
            if (entry == null) { onResult?.Invoke(false, false); return; }
            InvokeOnRevitThread(uiapp =>
            {
                bool inDoc = false, pinned = false;
                try
                {
                    var uidoc = uiapp.ActiveUIDocument;
                    if (uidoc != null)
                        inDoc = RevitWriteService.TryResolveActiveDocState(
                            uidoc.Document, entry, out pinned);
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "ResolvePresence failed for {Uid}", entry.Uid);
                    inDoc = false; pinned = false;
                }
                WpfDispatch.BeginInvoke(() => onResult?.Invoke(inDoc, pinned));
            });
        }

        /// <summary>
        /// Sonde étendue de présence dans le document ouvert : identifiants du
        /// document ET propriétaire lot associé. En cas d'échec, le résultat
        /// reste <c>Unresolved</c>.
        /// </summary>
        public static void ProbeActiveDocPresence(
            ReservationEntry entry,
            Action<PresenceProbeResult> onResult)
        {
            // Unlike the other entry points, a null entry or callback returns without calling back
            // at all.
            if (entry == null || onResult == null) return;
            InvokeOnRevitThread(uiapp =>
            {
                // Starts as Unresolved, so a missing document yields Unresolved with the owner
                // fields left at their defaults.
                var res = new PresenceProbeResult { Presence = ActiveDocPresence.Unresolved };
                try
                {
                    var doc = uiapp.ActiveUIDocument?.Document;
                    if (doc != null)
                    {
                        res.Presence = RevitWriteService.ProbeActiveDocPresence(doc, entry);
                        // This inner try means a failure reading project information clears only
                        // DocUniqueId and keeps the presence already found.
                        try { res.DocUniqueId = doc.ProjectInformation?.UniqueId; }
                        catch { res.DocUniqueId = null; }
                        var ownership = DocumentOwnershipService.DecisionFor(doc);
                        // A missing ownership decision counts as writes not allowed.
                        res.OwnerAllowsWrites = ownership?.AllowsPluginWrites ?? false;
                        res.OwnerLot = ownership?.OwnerLot;
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "ProbeActiveDocPresence failed for {Uid}", entry.Uid);
                    // An outer failure discards every partial field, including a presence value
                    // already computed.
                    res = new PresenceProbeResult { Presence = ActiveDocPresence.Unresolved };
                }
                WpfDispatch.BeginInvoke(() => onResult(res));
            });
        }

        /// <summary>
        /// Bascule le verrouillage épinglé de l'ouverture correspondant à
        /// l'entrée. result = (correspondance trouvée, état épinglé relu après
        /// bascule).
        /// </summary>
        public static void TogglePinned(
            ReservationEntry entry,
            bool pinned,
            Action<bool, bool> onResult)
        {
            if (entry == null) { onResult?.Invoke(false, false); return; }
            InvokeOnRevitThread(uiapp =>
            {
                bool inDoc = false, live = false;
                try
                {
                    var doc = uiapp.ActiveUIDocument?.Document;
                    if (doc != null)
                    {
                        // When the document is blocked the write is skipped but the state is still
                        // read back. For example, asking pinned=true on a blocked document whose
                        // match is unpinned returns (true, false).
                        if (!Blocked(doc, "TogglePinned"))
                            RevitWriteService.SetPinnedByUid(doc, entry, pinned);
                        inDoc = RevitWriteService.TryResolveActiveDocState(doc, entry, out live);
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "TogglePinned failed for {Uid}", entry.Uid);
                    inDoc = false; live = false;
                }
                WpfDispatch.BeginInvoke(() => onResult?.Invoke(inDoc, live));
            });
        }

        public static void SetElementPinned(long elementId, bool pinned)
        {
            InvokeOnRevitThread(uiapp =>
            {
                var doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null) return;
                if (Blocked(doc, "SetElementPinned")) return;
                // The finally clause removes the writing mark even when SetPinned throws, so the
                // element is never left marked.
                ReservationSyncService.MarkWriting(elementId);
                try { RevitWriteService.SetPinned(doc, elementId, pinned); }
                finally { ReservationSyncService.UnmarkWriting(elementId); }
            });
        }

        public static void WriteParameter(
            long elementId, string paramName, string value)
        {
            InvokeOnRevitThread(uiapp =>
            {
                var doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null) return;
                // The parameter name goes into the action label, so a blocked write is logged with
                // the parameter it targeted.
                if (Blocked(doc, "WriteParameter(" + paramName + ")")) return;
                ReservationSyncService.MarkWriting(elementId);
                try { RevitWriteService.WriteStringParameter(doc, elementId, paramName, value); }
                finally { ReservationSyncService.UnmarkWriting(elementId); }
            });
        }

        /// <summary>
        /// Écriture ciblée par entrée : l'ouverture correspondante est résolue
        /// dans le document ACTIF d'abord, et l'écriture n'est émise que là où
        /// on a confirmé l'élément.
        /// </summary>
        public static void WriteParameter(
            ReservationEntry entry, string paramName, string value)
        {
            if (entry == null) return;
            InvokeOnRevitThread(uiapp =>
            {
                var doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null) return;
                if (Blocked(doc, "WriteParameter(" + paramName + ")")) return;
                var el = RevitWriteService.ResolveOwnElement(doc, entry);
                if (el == null)
                {
                    LogService.Warning(
                        "WriteParameter: écriture ignorée pour {Uid} — élément absent du document actif",
                        entry.Uid);
                    return;
                }
                // The element's id is converted to a long only to key the
                // MarkWriting/UnmarkWriting bracket; the write itself uses the resolved element.
                long elementId = RevitVersionHelper.GetId(el.Id);
                ReservationSyncService.MarkWriting(elementId);
                try { RevitWriteService.WriteStringParameter(doc, el, paramName, value); }
                finally { ReservationSyncService.UnmarkWriting(elementId); }
            });
        }
    }
}
