/*
 * Scans the active Revit document for reservation family instances, compares them with the server
 * rows held in the loaded model, and pushes the differences to the cloud before reloading the
 * project and showing a recap. Run checks session, rights and document ownership, then claims a
 * single-flight flag. On the Revit thread, BuildJobs writes missing uids and lot values in one
 * transaction and turns each difference into a Job. PushPullAsync sends those jobs in order on the
 * thread pool and reloads the project, and Finish on the WPF dispatcher realigns pins and shows
 * the recap. The _syncing flag is claimed once by TryBeginSync and released by EndSync on every
 * exit path: through Abort, through Finish, or through the duplicate-number branch.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Cloud.Logic.LotModels;
using SynthesisCockpit.ViewModels;
using SynthesisCockpit.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Interop;

namespace SynthesisCockpit.Services.Cloud
{
    internal static class SynchronizeService
    {
        /// <summary>
        /// One unit of work for the push loop. Create jobs carry a full Payload and target the live
        /// scanned row. Every other kind carries an Action built by ScActions and targets the
        /// server row it modifies. TargetLocked routes the job through the motif dialog in Run.
        /// NeedsSynLot makes EnsureSynLotAsync guarantee the SYN lot before the create is sent.
        /// </summary>
        private sealed class Job
        {
            public JobKind Kind;
            public string Label;
            public ReservationEntry Target;
            public JObject Payload;
            public JObject Action;
            public bool TargetLocked;
            public bool NeedsSynLot;
        }

        /// <summary>
        /// PushPullAsync sends Create jobs through a separate API call. For the other kinds, a
        /// success counts Geometry as Updated, Identity as IdentityUpdated, Reference as
        /// ReferenceUpdated and anything else, which is Delete, as Deleted.
        /// </summary>
        private enum JobKind
        {
            Create,
            Geometry,
            Identity,
            Reference,
            Delete
        }

        /// <summary>
        /// Lot code given to creates when the session is in the Syn role and the row has no lot of
        /// its own, or already names this code.
        /// </summary>
        private const string SynLotCode = "SYN";
        /// <summary>
        /// Straight-line distance in feet that the live origin must exceed, compared with the
        /// server origin, before GeometryChanged reports a move.
        /// </summary>
        private const double OriginThresholdFt = 0.00328;
        /// <summary>
        /// Width and height in centimetres, and diameter in millimetres, may each drift by up to
        /// these amounts without counting as a geometry change.
        /// </summary>
        private const double DimensionToleranceCm = 0.05;
        private const double DiameterToleranceMm = 0.5;
        /// <summary>
        /// Maximum number of Reference jobs queued in one pass. Once it is reached, further
        /// reference differences are dropped and report.ReferenceTruncated is set.
        /// </summary>
        private const int ReferenceJobCap = 250;
        /// <summary>
        /// Clip keeps at most this many characters of grid, host name and document title before
        /// they are compared and sent.
        /// </summary>
        private const int ReferenceTextMax = 200;
        /// <summary>
        /// 0 when idle and 1 while a pass runs. It is changed only through Interlocked in
        /// TryBeginSync and EndSync, so two concurrent calls to Run cannot both start a pass.
        /// </summary>
        private static int _syncing;
        /// <summary>
        /// The volatile read lets any thread check the flag without taking a lock.
        /// </summary>
        public static bool IsSyncing => System.Threading.Volatile.Read(ref _syncing) != 0;
        /// <summary>
        /// Raised with true when a pass starts and false when it ends. Notify always delivers it
        /// through the WPF dispatcher, never on the caller's thread.
        /// </summary>
        public static event Action<bool> SyncingChanged;
        /// <summary>
        /// Entry point that runs the gate checks in order: project loaded, signed in, not
        /// read-only, and ownership decision. The sync flag is claimed only after every check
        /// passes, so a refused call never leaves IsSyncing set. The work then moves to the Revit
        /// thread and afterwards to the thread pool, and the flag is released by whichever branch
        /// ends the pass.
        /// </summary>
        public static void Run(OpeningModel model)
        {
            try
            {
                if (model == null || !CloudSession.IsCloudProject)
                {
                    CloudProjectFlows.ShowError(LocalizationService.GetString("Sync_NoProject"));
                    return;
                }
                if (!CloudServices.IsInitialized || CloudServices.Auth?.IsAuthenticated != true)
                {
                    CloudProjectFlows.ShowError(LocalizationService.GetString("Sync_Offline"));
                    return;
                }
                if (MainViewModel.Instance?.IsReadOnly == true)
                {
                    LogService.Warning("SynchronizeService.Run refusé : projet en lecture seule (non-membre)");
                    CloudProjectFlows.ShowError(LocalizationService.GetString("Sync_ReadOnly"));
                    return;
                }
                // The decision is read once here. An Unknown decision triggers AskOrClaim, whose
                // callback calls Run again with the same model if access is granted, so all the
                // checks above are repeated on that second call.
                var ownershipAtEntry = DocumentOwnershipService.ActiveDecision;
                if (ownershipAtEntry.Access == DocumentAccess.Foreign)
                {
                    LogService.Warning("SynchronizeService.Run refusé : maquette du lot {Owner}, connecté en {Me}", ownershipAtEntry.OwnerLot ?? "<inconnu>", DocumentOwnershipService.MyKey ?? "<aucun>");
                    CloudProjectFlows.ShowError(LocalizationService.GetString("Own_SyncBlocked"));
                    return;
                }
                if (ownershipAtEntry.Access == DocumentAccess.Declined)
                {
                    LogService.Warning("SynchronizeService.Run refusé : maquette consultée seulement (session)");
                    CloudProjectFlows.ShowError(LocalizationService.GetString("Own_Banner_Declined"));
                    return;
                }
                if (ownershipAtEntry.Access == DocumentAccess.Unknown)
                {
                    DocumentOwnershipService.AskOrClaim(granted => { if (granted) Run(model); });
                    return;
                }
                // This is checked before TryBeginSync because InvokeOnRevitThread cannot run
                // without the bridge, and nothing would then release the flag.
                if (!RevitContextService.IsReady)
                {
                    LogService.Warning("SynchronizeService.Run : pont Revit non initialisé");
                    CloudProjectFlows.ShowError(LocalizationService.GetString("Sync_ScanFailed"));
                    return;
                }
                // From this point every exit path must reach EndSync, either directly, through
                // Abort, or through Finish at the end of PushPullAsync.
                if (!TryBeginSync())
                {
                    // Synchronisation déjà en cours : on ignore, le récap de la passe en cours fera foi.
                    LogService.Debug("SynchronizeService.Run ignoré : synchronisation déjà en cours");
                    return;
                }
                // The project id and user id are captured now so that StillOurs can tell later
                // whether the project or the account changed while the push was running.
                var projectId = CloudSession.CurrentProjectId;
                var authUserId = CloudServices.Auth?.CurrentUser?.Id;
                RevitContextService.InvokeOnRevitThread(uiapp =>
                {
                    // The same report object travels through BuildJobs, the push, the pull and
                    // Finish. Each stage adds counters or notes, and the recap is built from the
                    // result.
                    var report = new SyncReport();
                    List<Job> jobs;
                    try
                    {
                        var doc = uiapp?.ActiveUIDocument?.Document;
                        if (doc == null) { Abort(LocalizationService.GetString("Sync_NoDocument")); return; }
                        // The document's stored project binding must match the loaded project,
                        // compared case-insensitively. Otherwise the scan would mix one model's
                        // elements with another project's server rows.
                        if (!ProjectBindingService.TryGetProjectId(doc, out var boundProjectId) ||
                            !string.Equals(boundProjectId, projectId, StringComparison.OrdinalIgnoreCase))
                        {
                            LogService.Warning(
                                "Synchronize abandonné : document lié à {Bound}, projet chargé {Loaded}",
                                boundProjectId ?? "<aucun>", projectId);
                            Abort(LocalizationService.GetString("Sync_DocumentMismatch"));
                            return;
                        }
                        // The ownership check is repeated against the document actually scanned,
                        // because the entry check used ActiveDecision before the thread hop.
                        if (DocumentOwnershipService.BlocksPluginWrites(doc))
                        {
                            var decisionNow = DocumentOwnershipService.DecisionFor(doc);
                            LogService.Warning("Synchronize abandonné : écritures du plugin bloquées dans {Doc} ({Access})", doc.Title, decisionNow.Access);
                            Abort(LocalizationService.GetString(DocumentOwnershipService.SyncBlockedMessageKey(decisionNow)));
                            return;
                        }

                        // BuildJobs can write uids and lot values into the document inside its own
                        // transaction. Any exception from it lands in the catch below, which
                        // aborts the pass.
                        jobs = BuildJobs(doc, model, report);
                    }
                    catch (Exception ex)
                    {
                        LogService.Error(ex, "SynchronizeService: phase Revit échouée");
                        Abort(LocalizationService.GetString("Sync_ScanFailed"));
                        return;
                    }
                    try
                    {
                        // When duplicate numbers block the pass, nothing is pushed. Only the
                        // recap, which holds the duplicate lines, is shown, and EndSync runs in
                        // its finally block.
                        if (report.BlockedByDuplicates)
                        {
                            RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                            {
                                try { ShowRecap(projectId, report); }
                                finally { EndSync(); }
                            }));
                            return;
                        }
                        // Only geometry, identity and delete changes on locked server rows need a
                        // motif. Create and Reference jobs never set TargetLocked, so they are
                        // pushed without one.
                        var lockedJobs = jobs
                            .Where(j => j.TargetLocked && (j.Kind == JobKind.Geometry || j.Kind == JobKind.Delete || j.Kind == JobKind.Identity))
                            .ToList();
                        if (lockedJobs.Count == 0)
                        {
                            // Without locked jobs the push starts straight away on the thread
                            // pool. The finally block in PushPullAsync always posts Finish, which
                            // releases the flag.
                            _ = Task.Run(() => PushPullAsync(projectId, authUserId, jobs, report));
                            return;
                        }
                        RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                        {
                            // The guard makes the continuation run only once, even if the dialog's
                            // Closed handler and the catch below both reach it.
                            bool completed = false;
                            Action<string> continueWith = chosenMotif =>
                            {
                                if (completed) return;
                                completed = true;
                                try
                                {
                                    // A blank or cancelled motif drops every locked job from the
                                    // pass, and the rest are still pushed. For example, with 3
                                    // locked jobs out of 10, the 7 others are sent and the note is
                                    // formatted with the count 3.
                                    if (string.IsNullOrWhiteSpace(chosenMotif))
                                    {
                                        var msg = string.Format(LocalizationService.GetString("Sync_Note_LockedNoMotif"), lockedJobs.Count);
                                        foreach (var job in lockedJobs) jobs.Remove(job);
                                        report.Notes.Add(msg);
                                        LogService.Info("Synchronize: {Count} modification(s) de réservation validée retenue(s) — motif non fourni", lockedJobs.Count);
                                    }
                                    else
                                    {
                                        // Each locked job's action gets the same motif attached
                                        // before it is sent.
                                        foreach (var job in lockedJobs) ScActions.WithMotif(job.Action, chosenMotif);
                                    }
                                }
                                catch (Exception ex) { LogService.Error(ex, "Synchronize: préparation du motif échouée"); }
                                finally { _ = Task.Run(() => PushPullAsync(projectId, authUserId, jobs, report)); }
                            };
                            // The dialog is not modal. The continuation runs later, from its
                            // Closed event. If the dialog cannot be opened, the null motif path
                            // takes over and the locked jobs are dropped.
                            try { PromptLockedMotif(lockedJobs, continueWith); }
                            catch (Exception ex)
                            {
                                LogService.Error(ex, "Synchronize: dialogue de motif en échec");
                                continueWith(null);
                            }
                        }));
                    }
                    catch (Exception ex)
                    {
                        // This is reached only if scheduling onto the dispatcher itself fails. No
                        // push was started, so the flag is released here.
                        LogService.Error(ex, "Synchronize: dispatch du motif échoué");
                        EndSync();
                    }
                });
            }
            catch (Exception ex)
            {
                // This catch covers failures in the gate checks and in the thread hop. EndSync
                // does nothing if the flag was never claimed.
                LogService.Error(ex, "SynchronizeService.Run failed");
                EndSync();
            }
        }
        /// <summary>
        /// Runs on the Revit thread and returns the ordered job list. First it filters the scan to
        /// valid family instances. Then it resolves copied uids, readopts lost uids, and stops on
        /// blocking duplicate numbers. After that it writes any missing uids and lot values, and
        /// compares each row with its server row to queue Create, Geometry, Identity and Reference
        /// jobs. Last, it decides which absent reservations can safely become Delete jobs. An early
        /// return with an empty list means the pass was blocked.
        /// </summary>
        private static List<Job> BuildJobs(Document doc, OpeningModel model, SyncReport report)
        {
            var jobs = new List<Job>();

            // The full scan stays in live for the duplicate-number check and for the present-uid
            // set. Only liveOk rows take part in job building.
            var live = RevitReadService.ScanDocument(doc, true);
            report.Scanned = live.Count;
            report.AuthorDocId = doc.ProjectInformation?.UniqueId;
            report.AuthorDocTitle = doc.Title;
            // The document path and Revit version are optional report fields, so a failure to read
            // them is ignored.
            try { report.AuthorDocPath = doc.PathName; } catch { }
            try { report.RevitVersion = doc.Application.VersionNumber; } catch { }
            var liveOk = new List<(ReservationEntry Row, Element El)>();
            foreach (var row in live)
            {
                if (row == null) continue;
                Element el = null;
                try { el = doc.GetElement(RevitVersionHelper.MakeId(row.RevitElementId)); }
                catch { /* élément disparu */ }
                // A row whose element is gone, or is not a FamilyInstance, is listed as excluded.
                // Its uid still counts as present further down, so it is never proposed for
                // deletion.
                if (el is not FamilyInstance fi) { report.ExcludedBadFamily.Add(Label(row)); continue; }

                var missing = MissingParameters(fi, row.Shape);
                if (missing.Count > 0)
                {
                    report.ExcludedBadFamily.Add($"{Label(row)} — {string.Join(", ", missing)}");
                    LogService.Warning("Synchronize: élément {Id} exclu, paramètre(s) manquant(s) {Params}", row.RevitElementId, string.Join(",", missing));
                    continue;
                }
                liveOk.Add((row, el));
            }

            // Only server rows with a uid and a Version above 0 are indexed. If the model holds
            // two rows with the same uid, the later one wins.
            var byUid = new Dictionary<string, ReservationEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in model.Reservations ?? new List<ReservationEntry>())
            {
                if (r != null && !string.IsNullOrEmpty(r.Uid) && r.Version > 0) byUid[r.Uid] = r;
            }

            // A uid carried by several live elements comes from a copy. For each such uid one
            // element keeps it: the element whose RevitUniqueId matches the server row, or failing
            // that the lowest element id. For example, if uid U sits on elements 101 and 205 and
            // the server row points at 205, then 205 keeps U and 101 loses it. With no server
            // match, 101 keeps it.
            foreach (var dup in liveOk.Where(k => !string.IsNullOrEmpty(k.Row.Uid))
                                      .GroupBy(k => k.Row.Uid, StringComparer.OrdinalIgnoreCase)
                                      .Where(g => g.Count() > 1))
            {
                byUid.TryGetValue(dup.Key, out var canonicalRow);
                var mirrors = canonicalRow != null && !string.IsNullOrEmpty(canonicalRow.RevitUniqueId)
                    ? dup.Where(k => string.Equals(k.Row.RevitUniqueId, canonicalRow.RevitUniqueId, StringComparison.OrdinalIgnoreCase)).ToList()
                    : new List<(ReservationEntry Row, Element El)>();
                long keeperId = mirrors.Count > 0
                    ? mirrors[0].Row.RevitElementId
                    : dup.OrderBy(k => k.Row.RevitElementId).First().Row.RevitElementId;
                foreach (var losing in dup)
                {
                    if (losing.Row.RevitElementId == keeperId) continue;
                    LogService.Warning("Synchronize: uid {Uid} dupliqué (copier/coller) — élément {Id} réaffecté à une nouvelle réservation",
                        dup.Key, losing.Row.RevitElementId);
                    // The uid is cleared in memory only. The row then lands in needUid below and
                    // gets a fresh GUID written inside the transaction.
                    losing.Row.Uid = null; // sans uid, l'élément devient une création
                }
            }

            // These are the uids still claimed by a live element after duplicates are resolved. A
            // server row whose uid is in this set cannot be readopted.
            var canonicalLiveUids = new HashSet<string>(
                liveOk.Where(k => !string.IsNullOrEmpty(k.Row.Uid)).Select(k => k.Row.Uid),
                StringComparer.OrdinalIgnoreCase);

            // Réadoption par identité Revit : un élément sans uid dont l'UniqueId correspond à une
            // réservation connue du serveur, non revendiquée par un autre élément, reprend son uid.
            var byRevitUniqueId = new Dictionary<string, ReservationEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in byUid.Values)
            {
                if (r != null && !string.IsNullOrEmpty(r.RevitUniqueId) && !canonicalLiveUids.Contains(r.Uid))
                    byRevitUniqueId[r.RevitUniqueId] = r;
            }
            var readopted = new List<(ReservationEntry Row, Element El)>();
            if (byRevitUniqueId.Count > 0)
            {
                foreach (var k in liveOk)
                {
                    // Only rows without a uid but with a RevitUniqueId can be readopted.
                    // HashSet.Add returning false stops a second element from taking a server uid
                    // that was already claimed earlier in this loop.
                    if (!string.IsNullOrEmpty(k.Row.Uid) || string.IsNullOrEmpty(k.Row.RevitUniqueId)) continue;
                    if (!byRevitUniqueId.TryGetValue(k.Row.RevitUniqueId, out var match)) continue;
                    if (!canonicalLiveUids.Add(match.Uid)) continue;
                    k.Row.Uid = match.Uid;
                    readopted.Add(k);
                }
            }
            int readoptedTotal = readopted.Count;
            if (readoptedTotal > 0)
            {
                LogService.Warning("Synchronize: {Count} réservation(s) réadoptée(s) par identifiant Revit — la maquette n'avait pas été enregistrée après une synchro précédente", readoptedTotal);
                report.Notes.Add(string.Format(LocalizationService.GetString("Sync_ReadoptedByUniqueId"), readoptedTotal));
            }

            // The number check runs before any document write, so a blocked pass leaves the model
            // untouched and returns no jobs.
            if (CheckDuplicateNumbers(live, model, report))
            {
                return jobs;
            }

            // This list is built after deduplication and readoption. It therefore includes rows
            // that lost a copied uid and leaves out rows that just got one back.
            var needUid = liveOk.Where(k => string.IsNullOrEmpty(k.Row.Uid)).ToList();
            var stampLot = new List<(ReservationEntry Row, Element El)>();
            // Lot stamping applies only to Be sessions that have a lot code. Rows whose server row
            // belongs to another lot are left alone. Rows that are new, or already in this lot,
            // are stamped when the discipline parameter differs from the lot code, compared
            // case-insensitively.
            if (CloudSession.IsBe && !string.IsNullOrWhiteSpace(CloudSession.MyLotCode))
            {
                foreach (var k in liveOk)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(k.Row.Uid) && byUid.TryGetValue(k.Row.Uid, out var srv))
                        {
                            if (!string.Equals(srv.Lot ?? string.Empty, CloudSession.MyLotCode, StringComparison.OrdinalIgnoreCase))
                                continue;
                        }
                        var lp = k.El.LookupParameter("ELTELOR_OPENING_DISCIPLINE");
                        var cur = lp != null && lp.StorageType == StorageType.String ? lp.AsString() : null;
                        if (!string.Equals(cur, CloudSession.MyLotCode, StringComparison.OrdinalIgnoreCase))
                            stampLot.Add(k);
                    }
                    catch (Exception ex)
                    {
                        LogService.Warning("Synchronize: lecture du paramètre lot échouée pour {Id} ({Message})", k.Row.RevitElementId, ex.Message);
                    }
                }
            }

            // Readopted uids, new uids and lot values are all written in a single transaction. The
            // document is modified only when at least one of the three lists is non-empty.
            if (needUid.Count > 0 || stampLot.Count > 0 || readopted.Count > 0)
            {
                var newUids = new List<(ReservationEntry Row, string Uid)>();
                var uidFailed = new List<ReservationEntry>();
                var lotFilledElements = new List<ReservationEntry>();
                int lotSkippedCount = 0;

                // Each element about to be written is marked before the transaction and unmarked
                // in the finally block below, whether or not the commit succeeds.
                foreach (var k in needUid) ReservationSyncService.MarkWriting(k.Row.RevitElementId);
                foreach (var k in stampLot) ReservationSyncService.MarkWriting(k.Row.RevitElementId);
                foreach (var k in readopted) ReservationSyncService.MarkWriting(k.Row.RevitElementId);
                try
                {
                    using (var tx = new Transaction(doc, "ELTELOR: Synchroniser"))
                    {
                        tx.Start();
                        foreach (var k in readopted)
                        {
                            try { ElementUidService.SetUid(k.El, k.Row.Uid); }
                            catch (Exception ex) { LogService.Warning("Synchronize: réécriture du uid réadopté échouée pour {Id} ({Message})", k.Row.RevitElementId, ex.Message); }
                        }
                        // Each element gets its own new GUID. A failure on one element is recorded
                        // and does not stop the others or the transaction.
                        foreach (var k in needUid)
                        {
                            try
                            {
                                var uid = Guid.NewGuid().ToString();
                                ElementUidService.SetUid(k.El, uid);
                                newUids.Add((k.Row, uid));
                            }
                            catch (Exception ex)
                            {
                                uidFailed.Add(k.Row);
                                LogService.Warning("Synchronize: écriture du uid échouée pour {Id} ({Message})", k.Row.RevitElementId, ex.Message);
                            }
                        }
                        foreach (var k in stampLot)
                        {
                            try
                            {
                                var lp = k.El.LookupParameter("ELTELOR_OPENING_DISCIPLINE");
                                // A missing, read-only or non-string parameter is counted as
                                // skipped instead of throwing.
                                if (lp == null || lp.IsReadOnly || lp.StorageType != StorageType.String) { lotSkippedCount++; continue; }
                                lp.Set(CloudSession.MyLotCode);
                                lotFilledElements.Add(k.Row);
                            }
                            catch (Exception ex) { lotSkippedCount++; LogService.Warning("Synchronize: renseignement du lot échoué pour {Id} ({Message})", k.Row.RevitElementId, ex.Message); }
                        }
                        tx.Commit();
                    }
                    // In-memory rows take their new uid and lot only after a successful commit. If
                    // the commit throws, the rows stay without a uid and the main loop skips them,
                    // so no Create job is queued for them.
                    foreach ((var row, var uid) in newUids) row.Uid = uid;
                    foreach (var row in lotFilledElements) row.Lot = CloudSession.MyLotCode;
                    foreach (var row in uidFailed) report.Rejected.Add((Label(row), LocalizationService.GetString("Sync_UidWriteFailed")));
                    if (newUids.Count > 0) LogService.Info("Synchronize: {Count} uid(s) écrit(s) en Extensible Storage", newUids.Count);
                    if (lotFilledElements.Count > 0 || lotSkippedCount > 0) LogService.Info("Synchronize: {Filled} valeur(s) de lot renseignée(s) automatiquement, {Skipped} ignorée(s)", lotFilledElements.Count, lotSkippedCount);
                    // Any committed write leaves the model with unsaved changes. The flag and the
                    // note let the recap offer to save.
                    if (newUids.Count > 0 || lotFilledElements.Count > 0 || readopted.Count > 0)
                    {
                        report.DocumentModified = true;
                        report.Notes.Add(LocalizationService.GetString("Sync_Note_SaveModel"));
                    }
                }
                catch (Exception ex)
                {
                    // If the transaction as a whole fails, every element that needed a uid is
                    // reported as rejected. The list of filled lots is cleared so no lot note is
                    // added.
                    LogService.Error(ex, "Synchronize: écriture des uid/lot échouée");
                    foreach (var k in needUid) report.Rejected.Add((Label(k.Row), LocalizationService.GetString("Sync_UidWriteFailed")));
                    lotFilledElements.Clear();
                }
                finally
                {
                    foreach (var k in needUid) ReservationSyncService.UnmarkWriting(k.Row.RevitElementId);
                    foreach (var k in stampLot) ReservationSyncService.UnmarkWriting(k.Row.RevitElementId);
                    foreach (var k in readopted) ReservationSyncService.UnmarkWriting(k.Row.RevitElementId);
                }
                if (lotFilledElements.Count > 0) report.Notes.Add(string.Format(LocalizationService.GetString("Sync_LotAutoFilled"), lotFilledElements.Count));
            }

            // The ProjectInformation UniqueId identifies this model as the author document. It is
            // sent with creates and actions, and compared with each server row's AuthorDocId.
            var docId = doc.ProjectInformation?.UniqueId;
            // When the model lists no lots, this set is empty and the unknown-lot check below
            // accepts any lot code.
            var knownLotCodes = new HashSet<string>(
                (model.Lots ?? new List<LotEntry>())
                    .Select(l => l?.Code)
                    .Where(c => !string.IsNullOrWhiteSpace(c)),
                StringComparer.OrdinalIgnoreCase);
            // Labels of foreign-author rows whose geometry changed, for the note shown further down.
            var foreignGeometryLabels = new List<string>();
            int reconciliationJobCount = 0;
            int foreignLotSkipped = 0;
            int foreignIdentitySkipped = 0;

            // Each valid live row with a uid is either created, because it has no server row, or
            // compared field by field with its server row.
            foreach (var k in liveOk)
            {
                var row = k.Row;
                if (string.IsNullOrEmpty(row.Uid)) continue;
                if (!byUid.TryGetValue(row.Uid, out var srv))
                {
                    // Lot for a new reservation: Be sessions always use their own lot. Other roles
                    // use the element's lot. A Syn session with no lot falls back to SYN, for
                    // example a blank row.Lot becomes SYN, and if the model has no SYN lot,
                    // needsSynLot is set and the unknown-lot check is bypassed.
                    var createLot = CloudSession.IsBe
                        ? CloudSession.MyLotCode
                        : row.Lot;
                    if (string.IsNullOrWhiteSpace(createLot) && CloudSession.IsSyn) createLot = SynLotCode;
                    var needsSynLot = false;
                    if (CloudSession.IsSyn && string.Equals(createLot, SynLotCode, StringComparison.OrdinalIgnoreCase))
                    {
                        createLot = SynLotCode;
                        needsSynLot = !knownLotCodes.Contains(SynLotCode);
                    }
                    if (string.IsNullOrWhiteSpace(createLot))
                    {
                        report.Rejected.Add((Label(row), CloudProjectFlows.MapCloudError("lot_required")));
                        continue;
                    }
                    if (!needsSynLot && knownLotCodes.Count > 0 && !knownLotCodes.Contains(createLot))
                    {
                        report.Rejected.Add((Label(row), CloudProjectFlows.MapCloudError("unknown_lot")));
                        continue;
                    }
                    var payload = new JObject
                    {
                        ["id"] = row.Uid,
                        ["lotCode"] = createLot,
                        ["authorDocId"] = docId,
                        ["number"] = row.Number,
                        ["level"] = row.Level,
                        ["hostType"] = row.HostType,
                        ["authorDocTitle"] = doc.Title,
                        ["geometry"] = CloudGeometry.Build(row),
                        ["revitUniqueId"] = row.RevitUniqueId,
                        ["revitElementId"] = row.RevitElementId
                    };
                    if (row.HostName != null) payload["hostName"] = row.HostName;
                    jobs.Add(new Job { Kind = JobKind.Create, Label = Label(row), Target = row, Payload = payload, NeedsSynLot = needsSynLot });
                    continue;
                }

                // A Be member never pushes any change to a reservation of another lot. The row is
                // only counted for the log.
                if (CloudSession.IsBe && !string.Equals(srv.Lot ?? string.Empty, CloudSession.MyLotCode ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    foreignLotSkipped++;
                    continue;
                }

                // A server row with no author document counts as authored here. Geometry and
                // identity are pushed only for rows authored by this document.
                var sameAuthor = string.IsNullOrEmpty(srv.AuthorDocId) || string.Equals(srv.AuthorDocId, docId, StringComparison.OrdinalIgnoreCase);
                var geometryChanged = GeometryChanged(row, srv);
                // Geometry moved in a model that is not the author is not sent. The label is
                // collected for a note that names at most five rows.
                if (!sameAuthor && geometryChanged)
                {
                    LogService.Debug("Synchronize: géométrie de {Uid} ignorée — document auteur {Author} ≠ {Mine}", row.Uid, srv.AuthorDocId, docId);
                    foreignGeometryLabels.Add(Label(row));
                }
                if (sameAuthor && geometryChanged)
                {
                    // The locked status comes from the server row, so a locked reservation makes
                    // this job wait for a motif in Run.
                    jobs.Add(new Job
                    {
                        Kind = JobKind.Geometry, Label = Label(row), Target = srv,
                        TargetLocked = srv.Status?.IsLocked ?? false,
                        Action = ScActions.UpdateGeometry(CloudGeometry.Build(row), docId)
                    });
                }

                var identityChanged = IdentityChanged(row, srv);
                if (sameAuthor && identityChanged)
                {
                    jobs.Add(new Job
                    {
                        Kind = JobKind.Identity, Label = Label(row), Target = srv,
                        TargetLocked = srv.Status?.IsLocked ?? false,
                        Action = ScActions.UpdateIdentity(row.Number, row.Level, row.HostType, null, docId)
                    });
                }
                else if (!sameAuthor && identityChanged) foreignIdentitySkipped++;

                // Str sessions send no reference updates. Grid and bottom level are left out when
                // a geometry job goes out for the same row. Host name and document title are
                // compared whatever happens to the geometry.
                if (!CloudSession.IsStr)
                {
                    var revisionTransmitted = sameAuthor && geometryChanged;
                    var transmittableGrid = Clip(row.GridRef);
                    var refGridChanged = !revisionTransmitted && !string.IsNullOrEmpty(transmittableGrid) && !SameText(transmittableGrid, srv.ServerGridRef);
                    // The bottom level is stored in metres and compared in millimetres with a 0.5
                    // mm margin. For example, 1.2345 m becomes 1234.5 mm, and against a server
                    // value of 1234.2 the gap of 0.3 counts as unchanged.
                    var refBottomMm = row.AiSolM.HasValue ? row.AiSolM.Value * 1000.0 : (double?)null;
                    var refBottomChanged = !revisionTransmitted && refBottomMm.HasValue &&
                        (!srv.ServerBottomMm.HasValue || Math.Abs(refBottomMm.Value - srv.ServerBottomMm.Value) > 0.5);
                    var refHostName = Clip(row.HostName);
                    var refHostNameChanged = !string.IsNullOrEmpty(refHostName) && !SameText(refHostName, srv.ServerHostName);
                    var refDocTitle = Clip(doc.Title);
                    // The document title is refreshed only when the server row names an author
                    // document and that id equals this document's id, compared here with ordinal
                    // case.
                    var refDocTitleChanged = !string.IsNullOrEmpty(refDocTitle) && !string.IsNullOrEmpty(srv.AuthorDocId) &&
                        !string.IsNullOrEmpty(docId) && string.Equals(srv.AuthorDocId, docId, StringComparison.Ordinal) &&
                        !SameText(refDocTitle, srv.ServerAuthorDocTitle);
                    if (refGridChanged || refBottomChanged || refHostNameChanged || refDocTitleChanged)
                    {
                        // When the cap is reached, the row's reference difference is dropped for
                        // this pass and the report records that the list was truncated.
                        if (reconciliationJobCount >= ReferenceJobCap)
                        {
                            report.ReferenceTruncated = true;
                        }
                        else
                        {
                            reconciliationJobCount++;
                            jobs.Add(new Job
                            {
                                Kind = JobKind.Reference, Label = Label(row), Target = srv,
                                Action = ScActions.UpdateReference(refGridChanged, transmittableGrid, refBottomChanged, refBottomMm,
                                    refHostNameChanged, refHostName, refDocTitleChanged, refDocTitle, docId)
                            });
                        }
                    }
                }
            }
            if (foreignLotSkipped > 0)
                LogService.Info("Synchronize: {Count} réservation(s) d'un autre lot ignorée(s) (membre BE du lot {Lot})", foreignLotSkipped, CloudSession.MyLotCode);
            if (foreignIdentitySkipped > 0)
                LogService.Info("Synchronize: {Count} changement(s) d'identité (N°/Hôte) ignoré(s) — réservation(s) d'une autre maquette auteur", foreignIdentitySkipped);
            if (foreignGeometryLabels.Count > 0)
            {
                LogService.Warning("Synchronize: {Count} géométrie(s) non envoyée(s) — réservation(s) d'une autre maquette auteur", foreignGeometryLabels.Count);
                report.Notes.Add(string.Format(LocalizationService.GetString("Sync_Note_GeometryForeignAuthor"),
                    foreignGeometryLabels.Count, string.Join(", ", foreignGeometryLabels.Take(5)) + (foreignGeometryLabels.Count > 5 ? "…" : string.Empty)));
            }

            // Presence is taken from the whole scan, excluded rows included. Any uid seen here
            // protects its reservation from deletion.
            var presentUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in live)
            {
                if (row != null && !string.IsNullOrEmpty(row.Uid)) presentUids.Add(row.Uid);
            }
            bool sweepComplete = true;
            try
            {
                // This sweep looks at every family instance in the document, not just the scanned
                // ones. An element that still carries a uid but fell outside the scan, for example
                // after a family rename, is listed as altered and its uid is added to the present
                // set.
                foreach (Element e in new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilyInstance))
                    .WhereElementIsNotElementType())
                {
                    try
                    {
                        if (e is not FamilyInstance anyFi) continue;
                        if (!ElementUidService.TryGetUid(anyFi, out var uid) || string.IsNullOrEmpty(uid)) continue;
                        if (!presentUids.Add(uid)) continue;
                        var famName = anyFi.Symbol?.FamilyName;
                        if (string.IsNullOrEmpty(famName)) famName = anyFi.Name;
                        report.AlteredFamily.Add($"{famName ?? string.Empty} · id {RevitVersionHelper.GetId(anyFi.Id)}");
                    }
                    catch (Exception exInner)
                    {
                        LogService.Warning("Synchronize: élément illisible pendant la détection des familles altérées ({Message})", exInner.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the sweep is interrupted, the present set may be incomplete. Every deletion
                // is then skipped for this pass, and the registry is not rewritten.
                sweepComplete = false;
                LogService.Warning("Synchronize: balayage des uid interrompu ({Message}) — suppressions ignorées pour cette passe", ex.Message);
            }
            if (report.AlteredFamily.Count > 0) LogService.Warning("Synchronize: {Count} élément(s) hors périmètre ELTELOR mais porteurs d'un uid (famille renommée ou catégorie changée) — protégé(s) de la suppression : {Sample}", report.AlteredFamily.Count, string.Join(", ", report.AlteredFamily.Take(5)));

            // Suppressions : seules les réservations de ce document auteur, absentes d'un balayage
            // complet, tous worksets ouverts, et déjà vues par le registre de présence sont candidates.
            bool worksetsOpen = AllUserWorksetsOpen(doc);
            // The presence registry stored in the document decides whether an absent reservation
            // was ever seen in this model. Only a valid registry lets deletions through.
            var presence = SyncPresenceRegistry.TryRead(doc);
            var candidates = new List<ReservationEntry>();
            // The registry is rewritten only after a complete sweep with every user workset open,
            // since otherwise the present set could be missing elements. Pending delete uids are
            // included only on the path that actually queues deletions.
            void WriteRegistry(bool includePendingDeletes)
            {
                if (!sweepComplete || !worksetsOpen) return;
                var pendingUids = includePendingDeletes ? candidates.Select(c => c.Uid) : Enumerable.Empty<string>();
                SyncPresenceRegistry.Update(doc, presentUids, pendingUids);
            }
            int foreignLotAbsentSkipped = 0;
            int neverPresentSkipped = 0;
            foreach (var row in model.Reservations ?? new List<ReservationEntry>())
            {
                // A deletion candidate must be absent from the document, not already deleted on
                // the server, and authored by this document. Both author ids must be non-empty for
                // that comparison. A Be member also needs the row to be in their own lot.
                if (row == null || string.IsNullOrEmpty(row.Uid) || presentUids.Contains(row.Uid)) continue;
                if (row.Status?.Be == BeStatus.Deleted) continue;
                if (string.IsNullOrEmpty(row.AuthorDocId) || string.IsNullOrEmpty(docId) || !string.Equals(row.AuthorDocId, docId, StringComparison.OrdinalIgnoreCase)) continue;
                if (CloudSession.IsBe && !string.Equals(row.Lot ?? string.Empty, CloudSession.MyLotCode ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    foreignLotAbsentSkipped++;
                    continue;
                }
                // Skipping rows missing from a valid registry stops reservations that were never
                // placed in this model from being deleted just because they are absent.
                if (presence.IsValid && !presence.Uids.Contains(row.Uid))
                {
                    neverPresentSkipped++;
                    continue;
                }
                candidates.Add(row);
            }
            if (neverPresentSkipped > 0)
                LogService.Info("Synchronize: {Count} réservation(s) jamais présente(s) dans ce document — jamais candidates à la suppression (registre de présence)", neverPresentSkipped);
            if (foreignLotAbsentSkipped > 0)
                LogService.Info("Synchronize: {Count} réservation(s) d'un autre lot absente(s) du document — jamais candidates à la suppression (membre BE du lot {Lot})", foreignLotAbsentSkipped, CloudSession.MyLotCode);
            // With no candidates the registry is refreshed from the present set so the next pass
            // has a current baseline.
            if (candidates.Count == 0)
            {
                WriteRegistry(false);
                return LogAndReturn(jobs, live, report);
            }

            if (!sweepComplete)
            {
                LogService.Warning("Synchronize: balayage incomplet — {Count} suppression(s) ignorée(s) pour cette passe", candidates.Count);
                report.Notes.Add(LocalizationService.GetString("Sync_Note_DeletionsSkippedScanFailed"));
                return LogAndReturn(jobs, live, report);
            }
            // If the model was loaded against a different Revit document than the one scanned, no
            // deletions are made. The registry is still refreshed for the scanned document.
            var modelDocId = model.Project?.RevitDocumentUniqueId;
            if (!string.IsNullOrEmpty(modelDocId) && !string.IsNullOrEmpty(docId) && !string.Equals(modelDocId, docId, StringComparison.OrdinalIgnoreCase))
            {
                LogService.Warning("Synchronize: modèle chargé depuis le document {Model}, document scanné {Scanned} — {Count} suppression(s) ignorée(s)", modelDocId, docId, candidates.Count);
                report.Notes.Add(LocalizationService.GetString("Sync_Note_DeletionsSkippedDocMismatch"));
                WriteRegistry(false);
                return LogAndReturn(jobs, live, report);
            }
            if (!worksetsOpen)
            {
                LogService.Warning("Synchronize: workset(s) fermé(s) — {Count} suppression(s) ignorée(s) pour cette passe", candidates.Count);
                report.Notes.Add(LocalizationService.GetString("Sync_Note_DeletionsSkippedWorksets"));
                return LogAndReturn(jobs, live, report);
            }
            // A missing or invalidated registry blocks deletions for this pass. The registry is
            // then written so that a later pass has a valid one to check against.
            if (!presence.IsValid)
            {
                LogService.Warning("Synchronize: registre de présence absent ou invalidé — {Count} suppression(s) ignorée(s), détection armée pour la prochaine passe", candidates.Count);
                report.Notes.Add(LocalizationService.GetString("Sync_Note_DeletionsSkippedFirstScan"));
                WriteRegistry(false);
                return LogAndReturn(jobs, live, report);
            }
            // The registry is written, including the pending delete uids, before the Delete jobs
            // are queued.
            WriteRegistry(true);

            foreach (var srv in candidates)
            {
                // Each delete is marked with no motif of its own. A locked target gets its motif
                // from the dialog in Run, or the job is dropped if none is given.
                jobs.Add(new Job
                {
                    Kind = JobKind.Delete,
                    Label = Label(srv),
                    Target = srv,
                    TargetLocked = srv.Status?.IsLocked ?? false,
                    Action = ScActions.MarkDeleted(null, docId)
                });
            }
            return LogAndReturn(jobs, live, report);
        }
        /// <summary>
        /// Logs the pass totals and returns the jobs unchanged, so every return path of BuildJobs
        /// produces the same summary line.
        /// </summary>
        private static List<Job> LogAndReturn(List<Job> jobs, List<ReservationEntry> live, SyncReport report)
        {
            LogService.Info(
                "Synchronize: {Live} élément(s) scanné(s), {Jobs} action(s) à pousser, {Bad} exclu(s), {Altered} altéré(s), {Notes} note(s)",
                live.Count, jobs.Count, report.ExcludedBadFamily.Count, report.AlteredFamily.Count, report.Notes.Count);
            return jobs;
        }
        /// <summary>
        /// Returns true for a non-workshared document, false as soon as any user workset is closed,
        /// and false when the workset state cannot be read. Deletions then wait for a pass where
        /// the whole model is visible.
        /// </summary>
        private static bool AllUserWorksetsOpen(Document doc)
        {
            try
            {
                if (!doc.IsWorkshared) return true;   // pas de workset, rien de fermé possible
                foreach (Workset ws in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
                    if (!ws.IsOpen) return false;
                return true;
            }
            catch (Exception ex)
            {
                LogService.Warning("Synchronize: état des worksets illisible ({Message}) — suppressions ignorées", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Three identity parameters are always required. A shape of "cylinder", in any case, also
        /// requires the diameter parameter. Any other shape, null included, requires width and
        /// height under the names as written here. A lookup that throws counts as missing.
        /// </summary>
        private static List<string> MissingParameters(FamilyInstance fi, string shape)
        {
            var required = new List<string> { "ELTELOR_OPENING_NUMBER", "ELTELOR_OPENING_DISCIPLINE", "ELTELOR_OPENING_HOST" };
            if (string.Equals(shape, "cylinder", StringComparison.OrdinalIgnoreCase)) { required.Add("ELTELOR_OPENING_DIAMETER"); }
            else { required.Add("ELTELOR_OPENING_WIDTH"); required.Add("ELTELOR_OPENING_HEIGTH"); }
            var missing = new List<string>();
            foreach (var name in required) { try { if (fi.LookupParameter(name) == null) missing.Add(name); } catch { missing.Add(name); } }
            return missing;
        }

        /// <summary>
        /// Compares the live element with the server baseline. An origin that appears where the
        /// server had none counts as a change, while a live origin that is missing where the server
        /// has one does not. For example, dx = 0.002 and dy = 0.002 give about 0.00283 ft, which is
        /// below the threshold, so no move is reported. The dimensions are checked next.
        /// </summary>
        private static bool GeometryChanged(ReservationEntry live, ReservationEntry baseline)
        {
            var baseOrigin = baseline.ServerOriginXyz;
            var hasBaseOrigin = baseOrigin != null && baseOrigin.Length >= 3;
            var hasLiveOrigin = live.OriginXyz != null && live.OriginXyz.Length >= 3;
            if (!hasBaseOrigin)
            {
                if (hasLiveOrigin) return true;
            }
            else if (hasLiveOrigin)
            {
                var dx = live.OriginXyz[0] - baseOrigin[0];
                var dy = live.OriginXyz[1] - baseOrigin[1];
                var dz = live.OriginXyz[2] - baseOrigin[2];
                if (Math.Sqrt(dx * dx + dy * dy + dz * dz) > OriginThresholdFt) return true;
            }
            if (Differs(live.WidthCm, baseline.ServerWidthCm, DimensionToleranceCm)) return true;
            if (Differs(live.HeightCm, baseline.ServerHeightCm, DimensionToleranceCm)) return true;
            if (Differs(live.DiameterMm, baseline.ServerDiameterMm, DiameterToleranceMm)) return true;
            return false;
        }
        /// <summary>
        /// Two nulls are equal and a single null differs. Otherwise the gap must exceed the
        /// tolerance: a width of 60.04 against 60.00 gives 0.04, which does not exceed 0.05, so
        /// there is no change.
        /// </summary>
        private static bool Differs(double? live, double? baseline, double tolerance)
        {
            if (!live.HasValue && !baseline.HasValue) return false;
            if (live.HasValue != baseline.HasValue) return true;
            return Math.Abs(live.Value - baseline.Value) > tolerance;
        }

        // Un changement de N°, de niveau ou de type d'hôte par rapport aux valeurs du serveur.
        private static bool IdentityChanged(ReservationEntry live, ReservationEntry baseline)
        {
            // Comparisons are ordinal and case-sensitive, with null treated as empty. A change of
            // letter case alone therefore queues an Identity job.
            return !SameText(live.Number, baseline.ServerNumber)
                || !SameText(live.Level, baseline.ServerLevel)
                || !SameText(live.HostType, baseline.ServerHostType);
        }

        // Borne la longueur des textes de référence envoyés au serveur.
        private static string Clip(string value) => value == null || value.Length <= ReferenceTextMax ? value : value.Substring(0, ReferenceTextMax);


        /// <summary>
        /// Null and empty are treated as the same text. Everything else is compared with exact,
        /// case-sensitive ordinal equality.
        /// </summary>
        private static bool SameText(string a, string b) => string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal);

        /// <summary>
        /// Used in notes and rejections. A blank number falls back to "RSV" followed by the element
        /// id, so every row still has a label.
        /// </summary>
        private static string Label(ReservationEntry e) => string.IsNullOrWhiteSpace(e?.Number) ? $"RSV {e?.RevitElementId}" : e.Number;

        // ─── Doublons de numéros ─────────────────────────────────────────────────
        private static bool CheckDuplicateNumbers(List<ReservationEntry> live, OpeningModel model, SyncReport report)
        {
            // Uses every scanned row, excluded ones included, and each row's current in-memory
            // uid. Uids already cleared for copies or restored by readoption are reflected here
            // because the rows are shared with liveOk.
            var scannedNumbers = (live ?? new List<ReservationEntry>())
                .Where(e => e != null)
                .Select(e => new ScannedNumber
                {
                    ElementId = e.RevitElementId,
                    Uid = e.Uid,
                    RevitUniqueId = e.RevitUniqueId,
                    Number = e.Number
                })
                .ToList();

            // Server rows use their server-side number and carry a deleted flag, so
            // DuplicateNumberRule.Find can weigh rows that are deleted or absent from the active
            // model.
            var serverRows = (model?.Reservations ?? new List<ReservationEntry>())
                .Where(r => r != null && r.Version > 0 && !string.IsNullOrEmpty(r.Uid))
                .Select(r => new ServerRowNumber
                {
                    Uid = r.Uid,
                    RevitUniqueId = r.RevitUniqueId,
                    Number = r.ServerNumber,
                    IsDeleted = r.Status?.Be == BeStatus.Deleted
                })
                .ToList();

            var decision = DuplicateNumberRule.Find(scannedNumbers, serverRows);
            const int detailCap = 20;
            var andMore = LocalizationService.GetString("Sync_Dup_More");

            // A blocking decision stops the whole pass before anything is written. The caller
            // returns an empty job list and Run shows only the recap.
            if (decision.IsBlocked)
            {
                LogService.Warning("Synchronize bloqué : {Count} numéro(s) de réservation en double renumérotable(s) dans la maquette active — {Groups}",
                    decision.Blocking.Count,
                    string.Join(", ", decision.Blocking.Take(detailCap).Select(g => $"{g.Number}×{g.Count} (absentes {g.AbsentFromActiveDocument})")));

                report.BlockedByDuplicates = true;
                // Earlier notes, such as the readoption note, are cleared so the recap shows only
                // the duplicate lines that explain the block.
                report.Notes.Clear();
                report.DuplicateLines = DuplicateNumberRule.BlockingLines(decision.Blocking,
                    LocalizationService.GetString("Sync_DupBlocked_Line"),
                    LocalizationService.GetString("Sync_DupBlocked_AbsentOne"),
                    LocalizationService.GetString("Sync_DupBlocked_AbsentMany"),
                    andMore, detailCap);
                return true;
            }

            // Duplicates found only outside the active model do not stop the pass. They go to
            // InfoNotes, and at most the first 20 are listed.
            if (decision.NonBlocking.Count > 0)
            {
                LogService.Warning("Synchronize: {Count} numéro(s) en double hors de la maquette active (non bloquant) — {Groups}",
                    decision.NonBlocking.Count,
                    string.Join(", ", decision.NonBlocking.Take(detailCap).Select(g => g.Number)));
                report.InfoNotes.Add(string.Format(LocalizationService.GetString("Sync_Note_DupElsewhere"),
                    DuplicateNumberRule.NumberList(decision.NonBlocking, andMore, detailCap)));
            }
            return false;
        }

        // ─── Push + Pull ─────────────────────────────────────────────────────────

        private static bool StillOurs(string projectId, string authUserId)
        {
            // The project id is compared case-insensitively and the user id ordinally. A sign-out
            // counts as a change just like a switch to another account.
            if (!string.Equals(CloudSession.CurrentProjectId, projectId, StringComparison.OrdinalIgnoreCase))
            {
                LogService.Warning("Synchronize interrompu : le projet chargé a changé en cours de route");
                return false;
            }
            var now = CloudServices.Auth?.CurrentUser?.Id;
            if (CloudServices.Auth?.IsAuthenticated != true || !string.Equals(now, authUserId, StringComparison.Ordinal))
            {
                LogService.Warning("Synchronize interrompu : la session a changé en cours de route (compte différent ou déconnexion)");
                return false;
            }
            return true;
        }
        /// <summary>
        /// Runs on the thread pool. It first guarantees the SYN lot, then sends the jobs one at a
        /// time, logs a sync event and reloads the project. A Syn session then acknowledges new
        /// items, and a Be session may get a publish reminder. It stops early if StillOurs fails.
        /// Whatever the outcome, Finish is posted to the dispatcher and releases the flag.
        /// </summary>
        private static async Task PushPullAsync(string projectId, string authUserId, List<Job> jobs, SyncReport report)
        {
            // Verrous connus avant le push, pour l'alignement de l'épinglage après le pull.
            var previouslyLocked = LockedUidCache.Snapshot();

            var aborted = false;

            try
            {
                // This step may remove creates from the list when the SYN lot cannot be
                // guaranteed, so it has to run before the loop.
                await EnsureSynLotAsync(projectId, jobs, report).ConfigureAwait(false);

                // Jobs are awaited in list order, and the session is checked again before each
                // one, so a changed project or account stops the remaining jobs instead of sending
                // them under the wrong identity.
                foreach (var job in jobs)
                {
                    // Le projet ou la session a pu changer entre deux appels.
                    if (!StillOurs(projectId, authUserId)) { aborted = true; break; }
                    try
                    {
                        if (job.Kind == JobKind.Create)
                        {
                            var created = await CloudServices.Api.CreateReservationAsync(projectId, job.Payload).ConfigureAwait(false);
                            // A create that the server reports as already existing is counted
                            // apart from a new one. Both apply the returned row to the live entry
                            // on the UI thread.
                            if (created.Ok || created.Error == "already_exists")
                            {
                                if (created.Error == "already_exists") { LogService.Debug("Synchronize: {Uid} existait déjà côté serveur", job.Target?.Uid); report.AlreadyExisted++; }
                                else report.Created++;
                                var row = created.Value;
                                var target = job.Target;
                                if (row != null && target != null)
                                {
                                    RevitContextService.WpfDispatch.BeginInvoke(
                                        new Action(() => CloudModelAssembler.ApplyRow(target, row)));
                                }
                            }
                            else
                            {
                                LogService.Warning("Synchronize create refusé pour {Uid}: {Err}", job.Target?.Uid, created.Error);
                                report.Rejected.Add((job.Label, CloudProjectFlows.MapCloudError(created.Error)));
                            }
                            continue;
                        }
                        // A version conflict gets exactly one retry with the same action. Any
                        // other failure, or a second conflict, becomes a rejection with a mapped
                        // message.
                        var result = await CloudWriteService.ActAsync(job.Target, job.Action).ConfigureAwait(false);
                        if (!result.Ok && result.WasConflict)
                        {
                            // Conflit de version : une seconde tentative.
                            result = await CloudWriteService.ActAsync(job.Target, job.Action).ConfigureAwait(false);
                        }
                        if (result.Ok)
                        {
                            switch (job.Kind)
                            {
                                case JobKind.Geometry: report.Updated++; break;
                                case JobKind.Identity: report.IdentityUpdated++; break;
                                case JobKind.Reference: report.ReferenceUpdated++; break;
                                default: report.Deleted++; break;
                            }
                        }
                        else
                        {
                            LogService.Warning("Synchronize {Kind} refusé pour {Uid}: {Err}", job.Kind, job.Target?.Uid, result.Error);
                            report.Rejected.Add((job.Label, CloudProjectFlows.MapCloudError(result.Error)));
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception from a single job is reported as a network rejection, and
                        // the loop moves on to the next job.
                        LogService.Error(ex, "Synchronize: action {Kind} en échec", job.Kind);
                        report.Rejected.Add((job.Label, CloudProjectFlows.MapCloudError("network")));
                    }
                }

                // An aborted pass skips the sync log and the reload. The report still reaches
                // Finish, and there it gets a note that the session changed.
                if (aborted)
                {
                    // Pas de journalisation de la synchro : le rapport concerne la session qui l'a lancée.
                    report.Notes.Add(LocalizationService.GetString("Sync_Note_SessionChanged"));
                    return;
                }
                await LogSyncEventAsync(projectId, report).ConfigureAwait(false);
                if (!StillOurs(projectId, authUserId))
                {
                    report.Notes.Add(LocalizationService.GetString("Sync_Note_SessionChanged"));
                    return;
                }

                // The reload replaces the model. Its result decides whether the recap shows a pull
                // failure and whether the reminder is computed.
                var pulled = await CloudProjectLoader.LoadAsync(projectId).ConfigureAwait(false);
                report.Pulled = pulled;
                if (!pulled)
                {
                    LogService.Warning("Synchronize: relecture du projet échouée ({Err})", CloudProjectLoader.LastError);
                    report.Notes.Add(LocalizationService.GetString("Sync_Note_PullFailed"));
                }
                if (pulled && CloudSession.IsSyn)
                {
                    try
                    {
                        // A Syn session acknowledges new items after a successful reload. A
                        // positive count triggers a second reload so the acknowledged state is
                        // loaded.
                        var ack = await CloudServices.Api.AcknowledgeNewAsync(projectId).ConfigureAwait(false);
                        if (ack.Ok && ack.Value > 0) await CloudProjectLoader.LoadAsync(projectId).ConfigureAwait(false);
                        else if (!ack.Ok) LogService.Warning("Synchronize: acknowledgeNew échoué ({Err})", ack.Error);
                    }
                    catch (Exception ex) { LogService.Error(ex, "Synchronize: acknowledgeNew en échec"); }
                }
                // The last-sync time is stored even when the reload failed. The freshness stamp
                // has its own conditions.
                StampLastSync(projectId);
                if (pulled) await ComputeModelReminderAsync(projectId, authUserId, report).ConfigureAwait(false);
                StampSyncFreshness(projectId, report);
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "SynchronizeService.PushPullAsync failed");
            }
            finally
            {
                // Sur tous les chemins, la fin de synchro est rendue au thread UI.
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                {
                    Finish(projectId, report, previouslyLocked);
                }));
            }
        }

        /// <summary>
        /// Garantit côté serveur l'existence du lot SYN pour les créations qui en ont besoin.
        /// En cas d'échec, ces créations sont retirées de la passe et une note l'indique.
        /// </summary>
        private static async Task EnsureSynLotAsync(string projectId, List<Job> jobs, SyncReport report)
        {
            // Only creates that flagged the need trigger a server call. A "lot_exists_or_failed"
            // answer is treated like success. For example, with 2 pending creates and any other
            // error, both are removed from the pass and the note reports 2.
            var pending = jobs.Where(j => j.NeedsSynLot).ToList();
            if (pending.Count == 0) return;
            string error = null;
            try
            {
                var add = await CloudServices.Api.AddLotAsync(projectId, SynLotCode, LocalizationService.GetString("Sync_SynLotName"), null).ConfigureAwait(false);
                if (!add.Ok && add.Error != "lot_exists_or_failed") error = add.Error;
            }
            catch (Exception ex) { LogService.Error(ex, "Synchronize: création du lot {Lot} en échec", SynLotCode); error = "network"; }
            if (error == null)
            {
                foreach (var j in pending) j.NeedsSynLot = false;
                LogService.Info("Synchronize: lot {Lot} garanti côté serveur", SynLotCode);
                return;
            }
            var msg = string.Format(LocalizationService.GetString("Sync_Note_SynLotUnavailable"), pending.Count, SynLotCode);
            foreach (var j in pending) jobs.Remove(j);
            report.Notes.Add(msg);
            LogService.Warning("Synchronize: lot {Lot} indisponible ({Err}) — {Count} création(s) retenue(s)", SynLotCode, error, pending.Count);
        }

        /// <summary>
        /// Rappel de publication : selon les maquettes du lot et le seuil du projet, décide s'il faut
        /// rappeler au lot de publier sa maquette. Silencieux sur tout doute.
        /// </summary>
        private static async Task ComputeModelReminderAsync(string projectId, string authUserId, SyncReport report)
        {
            // Only Be sessions with a lot code get a reminder, and only if the session is
            // unchanged. The project threshold, the lot's model state and the remembered last
            // display all go to ShouldShow. The memory is written the moment the reminder is
            // attached to the report.
            try
            {
                var lot = CloudSession.MyLotCode;
                if (!CloudSession.IsBe || string.IsNullOrWhiteSpace(lot)) return;
                if (!StillOurs(projectId, authUserId)) return;
                var lots = await CloudServices.Api.ListLotModelsAsync(projectId).ConfigureAwait(false);
                if (!lots.Ok) { LogService.Warning("Synchronize: compteur des maquettes illisible ({Err}) — pas de rappel", lots.Error); return; }
                var state = ModelPublishReminder.ForLot(lots.Value, lot);
                var seuil = ModelPublishReminder.Threshold(CloudProjectLoader.SettingsFor(projectId));
                var key = ReminderKey(projectId, lot);
                if (!ModelPublishReminder.ShouldShow(state, seuil, ReadReminderMemory(key)))
                {
                    LogService.Debug("Synchronize: pas de rappel de publication ({Changed} / seuil {Threshold})", state?.Changed, seuil);
                    return;
                }
                report.ModelReminder = state;
                report.ModelReminderProjectId = projectId;
                UiSettingsStore.Set(key, state.BaselineKey + "|" + state.Changed);   // mémorisé dès qu'il est montré
                LogService.Info("Synchronize: rappel de publication de la maquette du lot {Lot} ({Changed} réservation(s), seuil {Threshold})", lot, state.Changed, seuil);
            }
            catch (Exception ex) { LogService.Error(ex, "Synchronize: calcul du rappel de publication en échec"); }
        }

        /// <summary>
        /// The lot is trimmed and upper-cased, so " ab " and "AB" share one key within a project.
        /// </summary>
        private static string ReminderKey(string projectId, string lot) => "synthesis.modelReminder." + projectId + "." + lot.Trim().ToUpperInvariant();

        // "<baseline>|<shownCount>" ; null sur tout doute.
        private static ReminderMemory ReadReminderMemory(string key)
        {
            // The text is split at the last '|' separator. For example, "k1|3" gives baseline "k1"
            // and count 3. A missing separator, an empty baseline or a count that is not a number
            // all return null.
            try
            {
                var raw = UiSettingsStore.Get(key);
                if (string.IsNullOrEmpty(raw)) return null;
                var i = raw.LastIndexOf('|');
                if (i <= 0 || !int.TryParse(raw.Substring(i + 1), out var count)) return null;
                return new ReminderMemory { BaselineKey = raw.Substring(0, i), LastShownCount = count };
            }
            catch (Exception ex) { LogService.Warning("Synchronize: mémoire du rappel illisible ({Message})", ex.Message); return null; }
        }
        /// <summary>
        /// Stores the current local time in round-trip "o" format under a per-project key. Failures
        /// are only logged.
        /// </summary>
        private static void StampLastSync(string projectId)
        {
            try
            {
                if (string.IsNullOrEmpty(projectId)) return;
                UiSettingsStore.Set("synthesis.lastSync." + projectId, System.DateTimeOffset.Now.ToString("o"));
            }
            catch (Exception ex) { LogService.Warning("Synchronize: horodatage non persisté ({Message})", ex.Message); }
        }

        /// <summary>
        /// The freshness stamp is written only after a clean pass, with no rejection, exclusion or
        /// altered family. The active document must still be bound to the same project, have the
        /// scanned title, and not be blocked for plugin writes.
        /// </summary>
        private static void StampSyncFreshness(string projectId, SyncReport report)
        {
            if (report.Rejected.Count > 0 || report.ExcludedBadFamily.Count > 0 || report.AlteredFamily.Count > 0) return;
            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                var doc = uiapp?.ActiveUIDocument?.Document;
                if (doc == null) return;
                if (!ProjectBindingService.TryGetProjectId(doc, out var boundProjectId) ||
                    !string.Equals(boundProjectId, projectId, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(doc.Title, report.AuthorDocTitle, StringComparison.OrdinalIgnoreCase))
                {
                    LogService.Debug("Estampille de synchro ignorée : document actif ≠ document synchronisé ({Bound}/{Title} ≠ {Project}/{Scanned})",
                        boundProjectId ?? "<aucun>", doc.Title, projectId, report.AuthorDocTitle ?? "<aucun>");
                    return;
                }
                if (DocumentOwnershipService.BlocksPluginWrites(doc))
                {
                    LogService.Warning("Estampille de synchro ignorée : maquette d'un autre lot ({Doc})", doc.Title);
                    return;
                }
                SyncStampRegistry.Write(doc);
            });
        }

        /// <summary>
        /// Sends the pass counters to the server as one summary, together with the author document
        /// id, title and Revit version. A refusal or an exception is only logged and never fails
        /// the pass.
        /// </summary>
        private static async Task LogSyncEventAsync(string projectId, SyncReport report)
        {
            try
            {
                var summary = new JObject
                {
                    ["scanned"] = report.Scanned,
                    ["created"] = report.Created,
                    ["already_existed"] = report.AlreadyExisted,
                    ["updated"] = report.Updated,
                    ["identity_updated"] = report.IdentityUpdated,
                    ["deleted"] = report.Deleted,
                    ["rejected"] = report.Rejected.Count,
                    ["reference_refreshed"] = report.ReferenceUpdated
                };
                var log = await CloudServices.Api.LogSyncAsync(projectId, summary,
                    report.AuthorDocId, report.AuthorDocTitle, report.RevitVersion).ConfigureAwait(false);
                if (!log.Ok) LogService.Warning("Synchronize: journalisation model_synced refusée ({Err})", log.Error);
            }
            catch (Exception ex) { LogService.Warning("Synchronize: journalisation model_synced en échec ({Message})", ex.Message); }
        }

        /// <summary>
        /// Runs on the dispatcher after the push. It rebuilds the lock cache from the reloaded
        /// model, aligns pins against the locks known before the push, then shows the recap.
        /// EndSync runs last in every case.
        /// </summary>
        private static void Finish(string projectId, SyncReport report, System.Collections.Generic.HashSet<string> previouslyLocked)
        {
            try
            {
                var model = MainViewModel.Instance?.CurrentModel;
                LockedUidCache.Rebuild(model);
                ApplyAutoPin(projectId, model, previouslyLocked);
                ShowRecap(projectId, report);
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "SynchronizeService.Finish failed");
            }
            finally
            {
                EndSync();
            }
        }

        /// <summary>
        /// Aligne l'épinglage sur le verrou serveur : une réservation verrouillée est épinglée, une
        /// réservation précédemment verrouillée est libérée. Les états déjà cohérents ne provoquent
        /// aucune écriture ; le document actif doit être lié au projet synchronisé.
        /// </summary>
        private static void ApplyAutoPin(string projectId, OpeningModel model, System.Collections.Generic.HashSet<string> previouslyLocked)
        {
            var known = previouslyLocked ?? new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keeps rows that are locked now, plus rows whose uid was locked before the push, so a
            // lock removed on the server leads to unpinning. Elements are matched by
            // RevitUniqueId.
            var wanted = (model?.Reservations ?? new System.Collections.Generic.List<ReservationEntry>())
                .Where(r => r != null && !string.IsNullOrEmpty(r.RevitUniqueId))
                .Select(r => (Uid: r.RevitUniqueId, RowUid: r.Uid, Locked: r.Status?.IsLocked ?? false))
                .Where(w => w.Locked || (!string.IsNullOrEmpty(w.RowUid) && known.Contains(w.RowUid)))
                .ToList();
            if (wanted.Count == 0) return;
            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                var tracked = new System.Collections.Generic.List<long>();
                try
                {
                    var doc = uiapp?.ActiveUIDocument?.Document;
                    if (doc == null) return;
                    if (!ProjectBindingService.TryGetProjectId(doc, out var boundProjectId) ||
                        !string.Equals(boundProjectId, projectId, StringComparison.OrdinalIgnoreCase))
                    {
                        LogService.Debug("Auto-pin ignoré : le document actif n'est pas lié au projet synchronisé ({Bound} ≠ {Project})",
                            boundProjectId ?? "<aucun>", projectId);
                        return;
                    }
                    if (DocumentOwnershipService.BlocksPluginWrites(doc))
                    {
                        LogService.Warning("Auto-pin ignoré : maquette d'un autre lot ({Doc})", doc.Title);
                        return;
                    }
                    var work = new System.Collections.Generic.List<(Element El, bool Want)>();
                    foreach (var w in wanted)
                    {
                        Element el = null;
                        // Elements are looked up by their Revit unique id. A row whose element is
                        // not in this document is skipped.
                        try { el = doc.GetElement(w.Uid); } catch { /* élément absent de ce document : rien à aligner ici */ }
                        if (el == null) continue;
                        // An element whose pin state already matches the lock, or whose pin state
                        // cannot be read, is left out, so an aligned model causes no transaction.
                        try { if (el.Pinned == w.Locked) continue; }
                        catch { continue; }
                        work.Add((el, w.Locked));
                        tracked.Add(RevitVersionHelper.GetId(el.Id));
                    }
                    if (work.Count == 0) return;

                    // Tracked elements are marked and the global write flag is set for the length
                    // of the transaction. Both are reset in the finally block, and the marks are
                    // cleared again in the outer catch.
                    foreach (var id in tracked) ReservationSyncService.MarkWriting(id);
                    RevitWriteService.IsWriting = true;
                    try
                    {
                        using (var tx = new Transaction(doc, "ELTELOR: Verrouillage des réservations"))
                        {
                            tx.Start();
                            foreach (var item in work)
                            {
                                try { item.El.Pinned = item.Want; }
                                catch (Exception ex) { LogService.Warning("Auto-pin ignoré pour {Id} : {Message}", item.El?.Id?.ToString(), ex.Message); }
                            }
                            tx.Commit();
                        }
                        LogService.Info("Synchronize: {Count} épinglage(s) alignés sur le verrou serveur", work.Count);
                    }
                    finally
                    {
                        RevitWriteService.IsWriting = false;
                        foreach (var id in tracked) ReservationSyncService.UnmarkWriting(id);
                    }
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "SynchronizeService.ApplyAutoPin failed");
                    foreach (var id in tracked) ReservationSyncService.UnmarkWriting(id);
                }
            });
        }

        private static void ShowRecap(string projectId, SyncReport report)
        {
            try
            {
                // When nothing happened, a plain message replaces the dialog. Pulled chooses
                // between the nothing-to-push text and the offline text.
                if (report.NothingHappened)
                {
                    Info(report.Pulled ? LocalizationService.GetString("Sync_NothingToPush") : LocalizationService.GetString("Sync_Offline"));
                    return;
                }
                // The recap is modal. Family repair and save run only after it closes, in that
                // order, when the user asked for them.
                var dialog = new SyncRecapDialog(report);
                try { new WindowInteropHelper(dialog).Owner = RevitContextService.MainWindowHandle; } catch { }
                dialog.ShowDialog();
                if (dialog.WantsFamilyRepair) RepairFamilies(projectId);
                if (dialog.WantsSave) SaveDocument(projectId);
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "SynchronizeService.ShowRecap failed");
            }
        }

        /// <summary>
        /// Repair runs on the Revit thread after the binding and ownership of the active document
        /// are checked again. The result message is posted back to the dispatcher and shown as a
        /// warning unless the repair reported no issues.
        /// </summary>
        private static void RepairFamilies(string projectId)
        {
            try
            {
                if (!RevitContextService.IsReady)
                {
                    LogService.Warning("Réparation des familles ELTELOR : pont Revit non initialisé");
                    Info(LocalizationService.GetString("Sync_NoDocument"), true);
                    return;
                }
                RevitContextService.InvokeOnRevitThread(uiapp =>
                {
                    string result;
                    // Every outcome except a repair without issues keeps the warning style.
                    bool warn = true;
                    try
                    {
                        var doc = uiapp?.ActiveUIDocument?.Document;
                        if (doc == null) { result = LocalizationService.GetString("Sync_NoDocument"); }
                        else if (!ProjectBindingService.TryGetProjectId(doc, out var boundProjectId) ||
                                 !string.Equals(boundProjectId, projectId, StringComparison.OrdinalIgnoreCase))
                        {
                            LogService.Warning("Réparation ignorée : document lié à {Bound}, projet synchronisé {Project}",
                                boundProjectId ?? "<aucun>", projectId);
                            result = LocalizationService.GetString("Sync_DocumentMismatch");
                        }
                        else if (DocumentOwnershipService.BlocksPluginWrites(doc))
                        {
                            LogService.Warning("Réparation refusée : maquette d'un autre lot ({Doc})", doc.Title);
                            result = LocalizationService.GetString(DocumentOwnershipService.BlockedTooltipKey(DocumentOwnershipService.DecisionFor(doc)));
                        }
                        else
                        {
                            var (repaired, failed, removed) = FamilyPlacementService.RepairEltelorFamilies(doc);
                            result = FamilyPlacementService.FormatRepairResult((repaired, failed, removed));
                            warn = FamilyPlacementService.RepairHadIssues((repaired, failed, removed));
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error(ex, "SynchronizeService.RepairFamilies (thread Revit) failed");
                        result = LocalizationService.GetString("Sync_ScanFailed");
                    }
                    var captured = result;
                    var isWarning = warn;
                    RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                    {
                        Info(captured, isWarning);
                    }));
                });
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "SynchronizeService.RepairFamilies failed");
            }
        }

        /// <summary>
        /// Saves the active document on the Revit thread once its binding to the synchronized
        /// project is confirmed. Only a successful save is shown as a plain information message.
        /// </summary>
        private static void SaveDocument(string projectId)
        {
            try
            {
                if (!RevitContextService.IsReady)
                {
                    LogService.Warning("Enregistrement de la maquette : pont Revit non initialisé");
                    Info(LocalizationService.GetString("Sync_NoDocument"), true);
                    return;
                }
                RevitContextService.InvokeOnRevitThread(uiapp =>
                {
                    string result;
                    bool warn = true;
                    try
                    {
                        var doc = uiapp?.ActiveUIDocument?.Document;
                        if (doc == null) { result = LocalizationService.GetString("Sync_NoDocument"); }
                        else if (!ProjectBindingService.TryGetProjectId(doc, out var boundProjectId) ||
                                 !string.Equals(boundProjectId, projectId, StringComparison.OrdinalIgnoreCase))
                        {
                            LogService.Warning("Enregistrement ignoré : document lié à {Bound}, projet synchronisé {Project}",
                                boundProjectId ?? "<aucun>", projectId);
                            result = LocalizationService.GetString("Sync_DocumentMismatch");
                        }
                        else
                        {
                            try { doc.Save(); result = LocalizationService.GetString("Sync_SaveDone"); warn = false; }
                            catch (Exception ex) { LogService.Error(ex, "SynchronizeService.SaveDocument: doc.Save() failed"); result = LocalizationService.GetString("Sync_SaveFailed"); }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogService.Error(ex, "SynchronizeService.SaveDocument (thread Revit) failed");
                        result = LocalizationService.GetString("Sync_ScanFailed");
                    }
                    var captured = result;
                    var isWarning = warn;
                    RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                    {
                        Info(captured, isWarning);
                    }));
                });
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "SynchronizeService.SaveDocument failed");
            }
        }

        /// <summary>
        /// Demande un motif pour les modifications de réservations verrouillées. La fenêtre n'est pas
        /// modale ; le motif saisi (ou null si elle est fermée sans confirmation) est transmis à
        /// <paramref name="onDone"/> à sa fermeture.
        /// </summary>
        private static void PromptLockedMotif(List<Job> lockedJobs, Action<string> onDone)
        {
            // The dialog lists the affected reservations, and picking one asks Revit to resolve
            // that reservation's selection with a no-op callback. When the dialog closes, onDone
            // gets the comment if it was confirmed and null otherwise.
            var dlg = new RejectionCommentDialog("Sync_LockedMotif_Title", "Sync_LockedMotif_Confirm");
            dlg.SetAffectedReservations(lockedJobs.Select(j => RejectionCommentDialog.AffectedItem.From(j.Target)),
                item =>
                {
                    if (item.Tag is ReservationEntry row)
                    {
                        RevitContextService.ResolveSelection(row, (_, __) => { });
                    }
                });
            try { new WindowInteropHelper(dlg).Owner = RevitContextService.MainWindowHandle; } catch { }
            dlg.Closed += (_, __) => onDone(dlg.Confirmed ? dlg.Comment : null);
            dlg.Show();
        }

        /// <summary>
        /// The flag is released first, then the error is posted to the dispatcher, so the message
        /// appears only after IsSyncing has turned false.
        /// </summary>
        private static void Abort(string message)
        {
            EndSync();
            RevitContextService.WpfDispatch.BeginInvoke(new Action(() => CloudProjectFlows.ShowError(message)));
        }
        /// <summary>
        /// Shows a message under the fixed caption, using warning severity when asked and
        /// information otherwise.
        /// </summary>
        private static void Info(string message, bool warning = false)
            => MessageDialog.Show(message, "Lordador Synthesis", warning ? MessageSeverity.Warning : MessageSeverity.Info);

        /// <summary>
        /// The flag moves from 0 to 1 atomically. A caller that finds it already at 1 gets false
        /// and must not release it.
        /// </summary>
        private static bool TryBeginSync()
        {
            if (System.Threading.Interlocked.CompareExchange(ref _syncing, 1, 0) != 0) return false;
            Notify(true);
            return true;
        }
        private static void EndSync()
        {
            // Exchange makes the release happen only once. A second call finds 0 and raises no
            // extra notification.
            if (System.Threading.Interlocked.Exchange(ref _syncing, 0) == 0) return; // déjà relâché
            Notify(false);
        }
        private static void Notify(bool value)
        {
            try
            {
                // A copy of the handler is taken before the null check, and the event is raised
                // asynchronously on the dispatcher. Failures are only logged.
                var h = SyncingChanged; if (h == null) return;
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() => h(value)));
            }
            catch (Exception ex) { LogService.Warning("SynchronizeService: notification IsSyncing échouée ({Message})", ex.Message); }
        }
    }
}
