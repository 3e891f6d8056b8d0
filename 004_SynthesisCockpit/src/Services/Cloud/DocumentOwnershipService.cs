using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Who owns the active Revit document within a cloud project — the single answer every Revit
    /// entry point asks. It resolves from three places, in order:
    /// (1) the in‑document owner registry (<see cref="DocumentOwnerRegistry"/>); (2) an
    /// <i>inference</i> from the opening model the server has shipped — a document written by a
    /// lot's own plugin almost always carries the uids of that lot's reservations, so an element
    /// with one of those uids is a witness that the document belongs to that lot; (3) a persisted
    /// claim (WS‑E).
    ///
    /// The inference exists because the registry did not always exist: a document worked on since
    /// before WS‑B carries none, and a tool that only knew "no registry ⇒ Unknown ⇒ block
    /// everything" turned every existing cloud project read‑only — which is how this feature was
    /// found in the field. When a document is provably populated with another lot's reservations
    /// the answer is still Foreign and nothing moves; the inference only ever refuses to escalate
    /// to <i>Unknown</i>, and only ever <i>lowers</i> to Mine when the registry is absent.
    ///
    /// Every read and write of the registry goes through this service. Callers never touch the
    /// DataStorage element directly.
    /// </summary>
    internal static class DocumentOwnershipService
    {
        /// <summary>
        /// This guards every collection below. It is held only around collection access, never
        /// around document reads or writes.
        /// </summary>
        private static readonly object Gate = new object();

        // Only the session‑owning entry points write this, and every
        // ExternalEvent handler that does so self‑resolves first, so the Document property getter
        // stays free of WPF dispatch and blocking file I/O.
        private static readonly Dictionary<string, OwnershipDecision> Cache =
            new Dictionary<string, OwnershipDecision>(StringComparer.Ordinal);

        // Documents whose write access was already refused — the banner's write buttons deep‑link
        // here, and a second empty registry is an answer, not a question still to be asked.
        private static readonly HashSet<string> Declined = new HashSet<string>(StringComparer.Ordinal);

        // Documents declared owner in this session even though the registry could not be written
        // then — closed before the project binding existed, or under ExternalEvent restrictions —
        // and the model is official. What that document carries stops being a premise of any
        // decision and must not keep denying its owner: only writing the registry, or another
        // authority entirely, lowers the answer again.
        private static readonly HashSet<string> JustBound = new HashSet<string>(StringComparer.Ordinal);

        // The journal entry has at most one send in flight per document: a takeover or
        // re‑declaration racing the previous send must not queue two of them.
        private static readonly HashSet<string> JournalInFlight = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// This holds the documents whose journal entry the server accepted in this session. A new
        /// Persist removes the entry so the next decision is sent.
        /// </summary>
        private static readonly HashSet<string> JournalSent = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// This is a single shared instance, so the reference check in PublishActive treats
        /// repeated "not bound" answers as unchanged.
        /// </summary>
        private static readonly OwnershipDecision NotBoundDecision = new OwnershipDecision(DocumentAccess.NotBound);

        // Only ever replaced on the Revit ExternalEvent thread (PublishActive dispatches to WPF);
        // read freely. A reference swap is atomic, so the bare volatile read is the whole story.
        private static volatile OwnershipDecision _active = NotBoundDecision;

        /// <summary>The latest decision for the active document. Read on the WPF thread.</summary>
        public static OwnershipDecision ActiveDecision => _active;

        /// <summary>Raised on the WPF thread after the active decision changed.</summary>
        public static event EventHandler ActiveDecisionChanged;

        /// <summary>The connected account's lot, the claim for which this session is working.</summary>
        public static string MyKey => DocumentOwnershipPolicy.KeyFor(CloudSession.MyRole, CloudSession.MyLotCode);

        private static string CacheKey(string docKey, string projectId)
        {
            // Example: docKey "abc" with project "P1" gives "abc|p1", and a null project gives
            // "abc|". The project part is lower‑cased to match the case‑insensitive project
            // comparisons used elsewhere.
            return docKey + "|" + (projectId ?? string.Empty).ToLowerInvariant();
        }

        /// <summary>
        /// Marks a document as declared owner in this session, for the next resolution to claim,
        /// and forgets its cached decision.
        /// </summary>
        public static void MarkJustBound(Document doc, string projectId)
        {
            string docKey = DocumentIdentity.SessionKey(doc);
            if (docKey == null) return;
            string cacheKey = CacheKey(docKey, projectId);
            lock (Gate)
            {
                JustBound.Add(cacheKey);
                Cache.Remove(cacheKey);
            }
        }

        /// <summary>
        /// The concurrent‑upsert guard. Read‑only while a question to the document's
        /// owner is open AND, through <see cref="DocumentOwnershipPolicy.Decide"/>, while a
        /// declared owner is not the connected user. Not connected ⇒ false.
        /// </summary>
        public static bool AllowsPluginWrites(Document doc)
        {
            try
            {
                var model = MainViewModel.Instance?.CurrentModel;
                return EnsureResolved(doc, model).AllowsPluginWrites;
            }
            catch (Exception ex)
            {
                LogService.Warning("DocumentOwnershipService.AllowsPluginWrites failed ({Message})", ex.Message);
                // If resolution fails, plugin writes are refused.
                return false;
            }
        }

        // ---- Per‑site blocking ---------------------------------
        // The single place that decides WHETHER a site is blocked. Every entry point calls this;
        // none re-derives it from the decision. Parameter‑first, transitional while
        // the 46 call sites are migrated one by one.

        /// <summary>
        /// Whether a site must refuse plugin writes against this document.
        /// Cloud project only — standalone mode does not go through ownership at all.
        /// </summary>
        public static bool BlocksPluginWrites(Document doc)
        {
            // Outside a cloud project this is always false, whatever the decision says.
            return CloudSession.IsCloudProject && !AllowsPluginWrites(doc);
        }

        /// <summary>
        /// <see cref="BlocksPluginWrites(Document)"/> against the active document, for the many
        /// call sites that have no document handy (ribbon tooltips, background‑thread guards and
        /// parameter help). Reads the cached active decision; it never resolves, so it is cheap
        /// and safe on any thread.
        /// </summary>
        public static bool BlocksActiveWrites => CloudSession.IsCloudProject && !ActiveDecision.AllowsPluginWrites;

        /// <summary>The decision for a document, resolved at a session‑owning entry point.</summary>
        public static OwnershipDecision DecisionFor(Document doc)
        {
            try
            {
                var model = MainViewModel.Instance?.CurrentModel;
                return EnsureResolved(doc, model);
            }
            catch (Exception ex)
            {
                LogService.Warning("DocumentOwnershipService.DecisionFor failed ({Message})", ex.Message);
                // A failure answers Unknown, which maps to the transient refusal wording rather
                // than a ban.
                return new OwnershipDecision(DocumentAccess.Unknown);
            }
        }

        // ---- Refusal wording by cause ----------------------------------
        // One string key per Access on each site. Key‑only: resolved where the string is
        // displayed — the caption in WPF, the tooltip in ribbon.cs — never from a .NET‑locale
        // HResult (CultureManager.Format). Centralised so the stocktake banner, the gating
        // tooltips and the sync refusal agree word for word.

        /// <summary>Refusal shown when a sync or write is blocked.</summary>
        public static string SyncBlockedMessageKey(OwnershipDecision d)
        {
            switch (d?.Access)
            {
                case DocumentAccess.Foreign:    return "Own_SyncBlocked";
                case DocumentAccess.Declined:   return "Own_Banner_Declined";
                case DocumentAccess.NotMember:  return "Banner_ReadOnlyNotMember";
                case DocumentAccess.NotBound:   return "Sync_DocumentMismatch";
                // transient, NOT a ban, never says Non lié.
                default:                        return "Own_Banner_Unknown";
            }
        }

        /// <summary>Tooltip carried by a write button that is greyed out.</summary>
        public static string BlockedTooltipKey(OwnershipDecision d)
        {
            switch (d?.Access)
            {
                case DocumentAccess.Foreign:    return "Own_Tooltip_Blocked";
                case DocumentAccess.Declined:   return "Own_Tooltip_Declined";
                case DocumentAccess.NotMember:  return "Banner_ReadOnlyNotMember";
                case DocumentAccess.NotBound:   return "Own_Tooltip_NotBound";
                default:                        return "Own_Tooltip_Unknown";
            }
        }

        /// <summary>
        /// Tooltip text for the active document, or null when it is not blocked — derived from
        /// <see cref="BlockedTooltipKey"/>, the same source the refusals use, so the wording
        /// cannot drift apart.
        /// </summary>
        public static string ActiveBlockedTooltip
        {
            get
            {
                // This is null whenever writes are not blocked, including outside a cloud project.
                return BlocksActiveWrites ? LocalizationService.GetString(BlockedTooltipKey(ActiveDecision)) : null;
            }
        }

        /// <summary>
        /// Asks the document's owner for authorisation, or — when the owner is declared gone
        /// — takes ownership. <paramref name="onDone"/> runs on the
        /// WPF thread with <c>true</c> when the connected user ends up allowed to write; a write
        /// succeeded does not require the elevation to still be in effect.
        ///
        /// The answer in a claim is never trusted from the UI: it is written back from the Revit
        /// thread and read through <see cref="DocumentOwnerRegistry.TryRead"/>, so a cancelled
        /// poll or a registry the user could not touch both answer <c>false</c>.
        /// </summary>
        public static void AskOrClaim(Action<bool> onDone)
        {
            // One question per session, and it always ends. The gate is claimed on the UI thread
            // by Interlocked, so a double‑click — or a second caller racing the first — can only
            // WAIT for the first answer, never start a second question. That second question is
            // what left the ReadOnly lock without an owner: one was left running behind a first
            // one that had already finished.
            long askGen;
            long gen = 0;
            bool entered = false;
            try
            {
                var decision = ActiveDecision;
                string me = MyKey;
                if (string.IsNullOrEmpty(me) || (!decision.CanAskOwnership && !decision.CanClaim))
                {
                    // There is nothing to ask or claim, so the caller gets the current answer
                    // without touching the gate.
                    Dispatch(onDone, decision.AllowsPluginWrites);
                    return;
                }

                gen = TryBeginAsk();
                if (gen == 0)
                {
                    LogService.Debug("Question de propriétaire déjà en cours — second appel ignoré");
                    // A second concurrent caller is answered false at once; only the running
                    // session can grant.
                    Dispatch(onDone, false);
                    return;
                }

                if (!RevitContextService.IsReady)
                {
                    LogService.Warning("Question de propriétaire impossible : pont Revit indisponible");
                    EndAsk(onDone, false, gen);
                    return;
                }

                entered = true;
                askGen = gen;
                try
                {
                    RevitContextService.InvokeOnRevitThread(uiapp =>
                        BeginAskOnUi(askGen, decision, me, uiapp, onDone));
                }
                catch (Exception invokeEx)
                {
                    // The handler was not queued, the caller is already awaiting — it must still
                    // hear an answer.
                    try { LogService.Warning("Question de propriétaire non planifiée ({Message})", invokeEx.Message); } catch { }
                    // The caller is still answered, with false, so it never waits forever.
                    Dispatch(onDone, false);
                }
            }
            catch (Exception ex)
            {
                try { LogService.Error(ex, "DocumentOwnershipService.AskOrClaim failed"); } catch { }
                // entered means the question was handed to the Revit thread, which then owns
                // ending it. Before that point, this method must release the gate itself.
                if (gen != 0 && !entered)
                    EndAsk(onDone, false, gen);   // the gate must not stay closed on a session that will never ask
                else
                    Dispatch(onDone, false);
            }
        }

        /// <summary>
        /// Takes the next ask slot, or returns 0 when a session is already running. A session whose
        /// WPF marshal never arrived leaves the gate closed — the failure mode this replaces — so a
        /// retry is also allowed once the held session has been older than any plausible user
        /// wait, which frees the gate without ever letting four documents race into four dialogs.
        /// </summary>
        private static long TryBeginAsk()
        {
            // The seed is bumped on every call, even one that then fails to take the gate. Each
            // caller therefore holds its own generation, and a stale callback can never match a
            // newer holder.
            long seed = Interlocked.Increment(ref _askGenSeed);
            // fast path: no session open — claim the gate with a single CAS.
            if (Interlocked.CompareExchange(ref _askHolder, seed, 0) == 0)
            {
                Interlocked.Exchange(ref _askingSince, Stopwatch.GetTimestamp());
                return seed;
            }

            // a session is running — take over only if it is long enough dead that no galaxy of
            // documents could have been waiting on it: a session whose WPF marshal never arrived
            // leaves the gate closed forever, and this reopens it, by exactly one caller.
            long holder = Interlocked.Read(ref _askHolder);
            long since = Interlocked.Read(ref _askingSince);
            // A holder that is still fresh is left alone and the caller is refused, so two live
            // sessions never ask at the same time.
            if (Stopwatch.GetTimestamp() - since < AskStaleTicks)
                return 0;
            // The CAS compares against the holder read just above. If two stale‑gate callers race,
            // only the one that still sees that same holder wins; the other gets 0.
            if (holder == 0 || Interlocked.CompareExchange(ref _askHolder, seed, holder) != holder)
                return 0;
            Interlocked.Exchange(ref _askingSince, Stopwatch.GetTimestamp());
            LogService.Warning("Question de propriétaire précédente jamais aboutie — reprise du verrou (génération {Old} → {New})",
                holder, seed);
            return seed;
        }

        private static bool IsCurrentAsk(long gen)
        {
            // Generation 0 means "no slot taken" and never counts as current, even while the gate
            // is free.
            return gen != 0 && Interlocked.Read(ref _askHolder) == gen;
        }

        private static void SupersededAsk(Action<bool> onDone, long gen, string stage)
        {
            // EndAsk, not bare: a stale callback must never release a gate another session owns.
            try { LogService.Warning("Question de propriétaire {Gen} remplacée — abandonnée {Stage}", gen, stage); } catch { }
            // This answers false, and releases the gate only if this generation still holds it.
            EndAsk(onDone, false, gen);
        }

        private static void Dispatch(Action<bool> onDone, bool granted)
        {
            // With no callback, there is nothing to dispatch.
            if (onDone == null) return;
            try
            {
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                {
                    try { onDone(granted); }
                    catch (Exception ex) { LogService.Error(ex, "AskOrClaim callback failed"); }
                }));
            }
            catch (Exception dispatchEx)
            {
                // The marshal itself was refused (application shutting down). There is no one left
                // to hear the answer — say so rather than vanish.
                LogService.Warning("Réponse à AskOrClaim non planifiée ({Message})", dispatchEx.Message);
            }
        }

        /// <summary>Ends an ask and releases its gate. Once only: a newer holder is never evicted.</summary>
        private static void EndAsk(Action<bool> onDone, bool granted, long gen)
        {
            if (gen != 0)
                Interlocked.CompareExchange(ref _askHolder, 0, gen);
            Dispatch(onDone, granted);
        }

        /// <summary>
        /// Stopwatch.Frequency is ticks per second, so this is 120 seconds in Stopwatch ticks. At a
        /// frequency of 10,000,000 that is 1,200,000,000 ticks. A held gate younger than that is
        /// never taken over.
        /// </summary>
        private static readonly long AskStaleTicks = Stopwatch.Frequency * 120;

        private static void BeginAskOnUi(long gen, OwnershipDecision decision, string me,
            UIApplication uiapp, Action<bool> onDone)
        {
            try
            {
                if (!IsCurrentAsk(gen))
                {
                    SupersededAsk(onDone, gen, "avant lecture du document");
                    return;
                }

                string key = null;
                string title = null;
                string project = null;
                try
                {
                    var doc = uiapp?.ActiveUIDocument?.Document;
                    key = DocumentIdentity.SessionKey(doc);
                    title = doc?.Title ?? string.Empty;
                    project = CloudSession.CurrentProjectId;
                }
                catch (Exception readEx)
                {
                    LogService.Warning("Lecture du document actif échouée avant la question de propriétaire ({Message})",
                        readEx.Message);
                }

                // With no identifiable active document, there is nothing to ask about; the ask
                // ends with false.
                if (key == null)
                {
                    EndAsk(onDone, false, gen);
                    return;
                }

                // Released first: the dialog blocks the Revit thread until the user answers, and the
                // answer re‑queues a Revit handler that ends this session. Asking while holding the
                // gate is how it becomes a device the app can never use again.
                var dKey = key; var dTitle = title; var dProject = project;
                // The dialog is shown from the WPF dispatcher, not from this Revit handler.
                RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                    AskOnUi(gen, decision, me, dKey, dTitle, dProject, onDone)));
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "Planification de la question de propriétaire échouée");
                EndAsk(onDone, false, gen);
            }
        }

        /// <summary>
        /// Values are read and written only through Interlocked.
        /// </summary>
        private static long _askHolder;   // generation currently allowed to ask (0 = free)
        private static long _askGenSeed;  // source of generation numbers
        /// <summary>
        /// The stale takeover in TryBeginAsk compares against this timestamp.
        /// </summary>
        private static long _askingSince; // Stopwatch timestamp when the holder claimed the gate

        private static void AskOnUi(long gen, OwnershipDecision decision, string me,
            string docKey, string docTitle, string projectId, Action<bool> onDone)
        {
            // This is set only on the claim path. An ask carries no previous owner.
            string previous = null;   // outer — read by the Revit handler after the try
            bool answer;
            if (!IsCurrentAsk(gen))
            {
                SupersededAsk(onDone, gen, "avant la question");
                return;
            }
            try
            {
                // A claim takes over from a declared owner. Otherwise, the user is asked to
                // declare an owner for a document that names none.
                if (decision.CanClaim)
                {
                    // A claim needs an authenticated cloud session. Offline, the user is told so
                    // and the ask ends with false, without a confirmation dialog.
                    if (!CloudServices.IsInitialized || !(CloudServices.Auth?.IsAuthenticated ?? false))
                    {
                        MessageDialog.Show(LocalizationService.GetString("Own_Claim_Offline"),
                            LocalizationService.GetString("Own_Ask_Title"),
                            MessageSeverity.Info);
                        EndAsk(onDone, false, gen);
                        return;
                    }
                    string owner = decision.OwnerLot;
                    previous = owner;
                    answer = MessageDialog.ConfirmDefaultNo(
                        string.Format(LocalizationService.GetString("Own_Claim_Body"), decision.OwnerLot, me),
                        LocalizationService.GetString("Own_Ask_Title"),
                        string.Format(LocalizationService.GetString("Own_Ask_Yes"), me),
                        LocalizationService.GetString("Own_Ask_No"),
                        MessageSeverity.Info);
                }
                else
                {
                    answer = MessageDialog.ConfirmDefaultNo(
                        string.Format(LocalizationService.GetString("Own_Ask_Body"), docTitle, me),
                        LocalizationService.GetString("Own_Ask_Title"),
                        string.Format(LocalizationService.GetString("Own_Ask_Yes"), me),
                        LocalizationService.GetString("Own_Ask_No"),
                        MessageSeverity.Question);
                }
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "Question de propriétaire échouée");
                EndAsk(onDone, false, gen);
                return;
            }
            // The dialog can stay open long enough for the stale‑gate takeover to happen, so the
            // generation is checked again after the user answers.
            if (!IsCurrentAsk(gen))
            {
                SupersededAsk(onDone, gen, "après la question");
                return;
            }
            if (!RevitContextService.IsReady)
            {
                LogService.Warning("Réponse de propriétaire non enregistrée : pont Revit indisponible");
                EndAsk(onDone, false, gen);
                return;
            }
            try
            {
                // These are copied into locals so the queued lambda captures fixed values.
                bool confirmed = answer; var previousOwner = previous;
                RevitContextService.InvokeOnRevitThread(uiapp =>
                    WriteAnswer(uiapp, gen, decision, me, docKey, projectId, previousOwner, "declared", confirmed, onDone));
            }
            catch (Exception invokeEx)
            {
                LogService.Warning("Enregistrement de la réponse non planifié ({Message})", invokeEx.Message);
                // The write was not queued, but the caller still hears false.
                Dispatch(onDone, false);
            }
        }

        private static void WriteAnswer(UIApplication uiapp, long gen, OwnershipDecision decision, string me,
            string docKey, string projectId, string previousOwner, string source, bool confirmed, Action<bool> onDone)
        {
            // This stays false on every early return. The finally then ends the ask with false.
            bool granted = false;
            try
            {
                if (!IsCurrentAsk(gen))
                {
                    LogService.Warning("Question de propriétaire {Gen} remplacée — réponse non enregistrée", gen);
                    return;
                }

                // The document, project and account are compared with the ones the dialog was
                // opened on. If any has changed, the answer is discarded.
                var doc = uiapp?.ActiveUIDocument?.Document;
                if (doc == null) return;
                if (!string.Equals(DocumentIdentity.SessionKey(doc), docKey, StringComparison.Ordinal))
                {
                    LogService.Warning("Déclaration de propriétaire annulée : le document actif a changé");
                    return;
                }
                // Null and empty project ids compare equal, without regard to case, consistent
                // with CacheKey.
                if (!string.Equals(CloudSession.CurrentProjectId ?? string.Empty, projectId ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase))
                {
                    LogService.Warning("Déclaration de propriétaire annulée : le projet ouvert a changé");
                    return;
                }
                string cacheKey = CacheKey(docKey, projectId);

                var model = MainViewModel.Instance?.CurrentModel;
                var nowKey = MyKey;
                if (!string.Equals(nowKey ?? string.Empty, me ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                {
                    LogService.Warning("Déclaration de propriétaire annulée : le compte connecté a changé ({Old} → {New})",
                        me ?? "<aucun>", nowKey ?? "<aucun>");
                    return;
                }

                // The cached decision is dropped so the resolve below re‑reads the registry,
                // instead of comparing the dialog's state against itself.
                lock (Gate) { Cache.Remove(cacheKey); }
                var now = EnsureResolved(doc, model);

                // The registry is read‑all/write‑all: a claim written on a state that no longer
                // holds would take the *newer* owner's record down with the rest. So the question
                // is only acted on if the ground is still where the dialog was opened on it.
                if (!StillTheStateAsked(decision, now))
                {
                    LogService.Warning("Réponse de propriétaire non enregistrée : l'état a changé pendant la question" +
                        " ({Asked}/{AskedOwner} → {Now}/{NowOwner})",
                        decision.Access, decision.OwnerLot ?? "<aucun>", now.Access, now.OwnerLot ?? "<aucun>");
                    // The user is shown the state that overtook the question.
                    PublishActive(now);
                    return;
                }

                if (!confirmed)
                {
                    if (!decision.CanClaim)
                        lock (Gate) { Declined.Add(docKey); Cache.Remove(cacheKey); }
                    PublishActive(EnsureResolved(doc, model));
                    return;
                }

                // `declared` is only sent when the owner is still declared — the resolve
                // above re‑read it. Otherwise the write is a takeover and the source says so.
                if (decision.CanClaim)
                    previousOwner = now.OwnerLot;   // what the registry says at write time, not what the dialog assumed

                // If the registry write fails, write access is not reopened and the user sees an
                // error. The finally still ends the ask with false.
                if (!Persist(doc, projectId, me, source, previousOwner))
                {
                    // The registry is still invisible; do not reopen write access on an
                    // optimistic local cache.
                    RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
                        CloudProjectFlows.ShowError(LocalizationService.GetString("Own_Write_Failed"))));
                    return;
                }

                // A successful declaration lifts an earlier refusal and drops the stale cached
                // decision before the final resolve.
                lock (Gate) { Declined.Remove(docKey); Cache.Remove(cacheKey); }
                var resolved = EnsureResolved(doc, model);
                PublishActive(resolved);
                // The caller is told true only if the freshly resolved decision actually allows
                // writes.
                granted = resolved.AllowsPluginWrites;
                LogService.Info("Propriétaire déclaré : {Doc} → {Owner} (ancien={Previous})",
                    doc.Title, me, previousOwner ?? "<aucun>");
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "Déclaration du propriétaire échouée");
            }
            finally
            {
                // Always — a handler that threw must not leave the gate closed, which is what made
                // a single failure freeze every later ask.
                EndAsk(onDone, granted, gen);
            }
        }

        // The question changes shape with what it is about: a claim is about an owner still being
        // named, an ask about a document that will never say so. Anything else has overtaken it.
        private static bool StillTheStateAsked(OwnershipDecision asked, OwnershipDecision now)
        {
            // A missing decision on either side counts as changed.
            if (asked == null || now == null)
                return false;
            if (asked.CanClaim)
                return now.Access == DocumentAccess.Foreign
                    && string.Equals(now.OwnerLot ?? string.Empty, asked.OwnerLot ?? string.Empty,
                        StringComparison.OrdinalIgnoreCase);
            // An ask is still valid only while asking is still possible.
            return now.CanAskOwnership;
        }

        /// <summary>
        /// Resolves ownership for <paramref name="doc"/>, answering from the cache when it holds a
        /// decision for this document and project. Revit thread.
        /// </summary>
        public static OwnershipDecision EnsureResolved(Document doc, OpeningModel model)
        {
            string docKey = DocumentIdentity.SessionKey(doc);
            // A document without a session key is never cached and always answers NotBound.
            if (docKey == null) return NotBoundDecision;
            // The project id is read once here, so the cache key and the resolution below agree on
            // it.
            string projectId = CloudSession.CurrentProjectId;   // one read per answer — never stored in the document
            string cacheKey = CacheKey(docKey, projectId);
            // lock held only around dictionary access — never around the blocking registry read
            // or the document write that follows. A registry scan inside this lock froze the whole
            // plugin whenever one project's model was not loaded, because every WPF call site
            // queued behind it. Two resolutions racing compute the same answer twice, which is
            // cheaper than every panel queueing behind one slow read.
            lock (Gate)
            {
                // The lock covers only the dictionary lookup. Resolve runs outside it.
                if (Cache.TryGetValue(cacheKey, out var hit)) return hit;
            }
            return Resolve(doc, model, docKey, projectId, cacheKey);
        }

        /// <summary>Clears the cache and resolves the active document on the Revit thread.</summary>
        public static void RequestResolve(bool force)
        {
            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                try
                {
                    var doc = uiapp?.ActiveUIDocument?.Document;
                    // With no active document, the UI is told NotBound.
                    if (doc == null) { PublishActive(NotBoundDecision); return; }
                    var key = DocumentIdentity.SessionKey(doc);
                    // Only a forced request drops the cached decision. Otherwise, the cached
                    // answer is republished as it is.
                    if (force && key != null)
                        lock (Gate) { Cache.Remove(CacheKey(key, CloudSession.CurrentProjectId)); }
                    PublishActive(EnsureResolved(doc, MainViewModel.Instance?.CurrentModel));
                }
                catch (Exception ex) { LogService.Error(ex, "DocumentOwnershipService.RequestResolve failed"); }
            });
        }

        /// <summary>
        /// Forgets everything this session had learned — caches, refusals and pending journal
        /// sends. Called when cloud mode is left, or the next project opened in the same session
        /// would inherit the previous project's refusals, and one which already journalled must
        /// not suppress the send when this project has the document waiting.
        /// </summary>
        public static void Reset()
        {
            lock (Gate)
            {
                // Refusals, JustBound marks and journal state are per project. They are all
                // dropped together so the next project starts clean.
                Cache.Clear();
                Declined.Clear();
                JustBound.Clear();
                JournalInFlight.Clear();
                JournalSent.Clear();
            }
            // After a reset, the UI shows NotBound until the next resolution.
            PublishActive(NotBoundDecision);
        }

        // ---- Resolution core -----------------------------------------------------------------

        private static OwnershipDecision Resolve(Document doc, OpeningModel model,
            string docKey, string projectId, string cacheKey)
        {
            // WS‑B.4: when the project's binding is not indexable in this session, the right
            // answer is transient — not a ban, not a bind prompt, no dialogs from a panel
            // refresh.
            bool haveBinding = !string.IsNullOrEmpty(projectId)
                && ProjectBindingService.TryGetProjectId(doc, out var boundId)
                && string.Equals(boundId, projectId, StringComparison.OrdinalIgnoreCase);

            // The registry is read only when the document is bound to the current project. Without
            // a binding, the record is treated as absent.
            var record = haveBinding ? DocumentOwnerRegistry.TryRead(doc, projectId) : null;
            bool readable = true;
            // Only worth reading the document when the registry is absent — a declared owner
            // settles the decision on its own, and an all‑uid collector over a large model is not
            // free.
            string inferred = haveBinding && record == null
                ? InferFromDocument(doc, model, projectId, out readable) : null;

            // Both flags are read in one lock, so they form a consistent pair for this decision.
            bool declined, justBound;
            lock (Gate) { declined = Declined.Contains(docKey); justBound = JustBound.Contains(cacheKey); }

            // A model that could not be read in this session decided nothing — keep the flag, so
            // the next resolution looks again, but do not claim on this answer.
            if (!readable && justBound)
            {
                LogService.Warning("Propriétaire non revendiqué pour {Doc} — les uid ne sont pas lisibles dans cette session, impossible de distinguer « maquette vierge » de « maquette d'un autre lot »", doc.Title);
                justBound = false;
            }

            var decision = DocumentOwnershipPolicy.Decide(
                haveBinding, MyKey, record?.OwnerLot, inferred, declined, justBound);

            // JustBound is cleared only once the registry write succeeds. A failed write keeps the
            // flag, so the next resolution tries to persist again.
            if (decision.PersistSource != null && Persist(doc, projectId, decision.OwnerLot, decision.PersistSource, null))
            {
                lock (Gate) { JustBound.Remove(cacheKey); }
            }
            else if (decision.AllowsPluginWrites && record != null && record.JournalPending)
            {
                // Signed but never journalled — best effort, never blocks the resolution.
                SendJournal(doc, projectId, record.Source,
                    string.IsNullOrWhiteSpace(record.PreviousOwner) ? null : record.PreviousOwner);
            }

            // A decision made while the document's uids could not be read is returned but not
            // cached, so the next call resolves from scratch.
            if (readable)
                lock (Gate) { Cache[cacheKey] = decision; }

            LogService.Info("Propriétaire de maquette : {Doc} → {Access} (propriétaire={Owner}, déduit={Inferred}, moi={Me})",
                doc.Title, decision.Access, decision.OwnerLot ?? "<inconnu>", decision.IsInferred, MyKey ?? "<aucun>");
            return decision;
        }

        /// <summary>
        /// Who the document's own content says it belongs to, when the registry is absent.
        /// Null when the opening model this session is not the one which project ships, when not a
        /// single element carries one of its uids, or when the populated lots disagree — a
        /// document shared between two lots must never be picked for either of them.
        /// </summary>
        private static string InferFromDocument(Document doc, OpeningModel model, string projectId, out bool readable)
        {
            // No inference across projects — it keys on uids.
            readable = true;
            try
            {
                // With no server model loaded, the uids cannot be matched. This counts as
                // unreadable, not as "no owner".
                if (model?.Reservations == null)
                {
                    readable = false;
                    LogService.Debug("Déduction du propriétaire impossible — aucun modèle serveur chargé pour {Doc}", doc.Title);
                    return null;
                }
                // A model from another project, or an empty project id, counts as unreadable: uids
                // are only compared within one project.
                if (!string.Equals(model.CloudProjectId ?? string.Empty, projectId ?? string.Empty,
                    StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(projectId))
                {
                    readable = false;
                    LogService.Debug("Déduction du propriétaire impossible — le modèle chargé ({ModelProject}) n'est pas celui du projet {Project}",
                        model.CloudProjectId ?? "<aucun>", projectId ?? "<aucun>");
                    return null;
                }

                // Deleted reservations carry the last lot that held the slot — their uids describe
                // the opening, not what the document is for.
                var byUid = model.Reservations
                    .Where(r => r != null && !string.IsNullOrEmpty(r.Uid)
                        && r.Status?.Be != BeStatus.Deleted)
                    .GroupBy(r => r.Uid, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().Lot, StringComparer.OrdinalIgnoreCase);
                // With no live reservations, there is nothing to match against. The result is null
                // while readable stays true, so this answer is cached.
                if (byUid.Count == 0) return null;

                // An element the plugin never recorded is unreadable, NOT irrelevant — and a
                // document where every match is "unreadable" says nothing, but one where SOME are
                // still answers.
                if (!ElementUidService.EnsureSchemaRegistered())
                {
                    readable = false;
                    LogService.Warning("Déduction du propriétaire impossible — schéma d'uid non enregistré dans cette session");
                    return null;
                }
                var witnesses = new List<string>();
                // Only placed family instances are scanned; element types are skipped.
                foreach (var el in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WhereElementIsNotElementType())
                {
                    if (ElementUidService.TryGetUid(el, out var uid) && !string.IsNullOrEmpty(uid)
                        && byUid.TryGetValue(uid, out var lot))
                        witnesses.Add(lot);
                }
                return DocumentOwnershipPolicy.InferOwner(witnesses);
            }
            catch (Exception ex)
            {
                // Any failure during the scan is treated as unreadable, so the result is not
                // cached and the owner is not claimed.
                readable = false;
                LogService.Warning("Déduction du propriétaire impossible ({Message}) — propriétaire inconnu", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Writes the registry and sends the journal entry. Returns false when the registry could
        /// not be written — the caller then does not act on a decision the document did not
        /// receive.
        /// </summary>
        private static bool Persist(Document doc, string projectId, string ownerLot, string source, string previousOwner)
        {
            // The setter fields stay null when cloud services are not initialized; the record is
            // still written.
            var user = CloudServices.IsInitialized ? CloudServices.Auth?.CurrentUser : null;
            var record = new OwnerRecord
            {
                ProjectId    = projectId,
                OwnerLot     = ownerLot,
                SetByUserId  = user?.Id,
                SetByName    = user?.DisplayName,
                SetAtUtc     = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                Source       = source,
                PreviousOwner = previousOwner,
                JournalPending = true,
            };

            // A registry write that fails sends no journal entry.
            if (!DocumentOwnerRegistry.Write(doc, record))
            {
                LogService.Warning("Propriétaire non enregistré dans {Doc} (écriture impossible maintenant)", doc.Title);
                return false;
            }

            // A newer decision means a newer journal entry worth sending — forget the prior one.
            string docKey = DocumentIdentity.SessionKey(doc);
            // A successful write is a new decision, so a previous "already sent" mark must not
            // suppress this new entry.
            if (docKey != null) lock (Gate) { JournalSent.Remove(CacheKey(docKey, projectId)); }
            SendJournal(doc, projectId, source, previousOwner);
            return true;
        }

        /// <summary>
        /// `document_owner_set`. Never blocks the caller and never
        /// fails the decision that triggered it: a journal that cannot be sent now is retried on a
        /// later resolution. The registry write therefore stands on its own first — it is what
        /// gates writes.
        /// </summary>
        private static void SendJournal(Document doc, string projectId, string source, string previousOwner)
        {
            string docKey = DocumentIdentity.SessionKey(doc);
            if (docKey == null) return;
            string sendKey = CacheKey(docKey, projectId);
            string title = doc.Title;

            lock (Gate)
            {
                // A send is skipped if one already succeeded in this session or is in flight. Both
                // are keyed per document and project.
                if (JournalSent.Contains(sendKey)) return;
                if (!JournalInFlight.Add(sendKey)) return;
            }

            // This is fire‑and‑forget: the resolution that triggered it returns without waiting
            // for the network.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                // While false, this task's finally releases the in‑flight mark. Once the Revit
                // handler has been queued, that handler's finally releases it instead, so the mark
                // is released exactly once.
                bool handedOff = false;   // on success ownership of sendKey passes to the Revit marshal
                try
                {
                    // An early return here leaves handedOff false, which frees the in‑flight mark
                    // for a later attempt.
                    if (!CloudServices.IsInitialized) return;
                    var result = await CloudServices.Api
                        .LogDocumentOwnerAsync(projectId, source, title, previousOwner).ConfigureAwait(false);
                    if (!result.Ok)
                    {
                        LogService.Warning("Journal document_owner_set refusé ({Error}) — renvoi au prochain passage", result.Error);
                        return;
                    }
                    // The send is recorded as done before the document is marked. If the mark
                    // never lands, a later resolution still does not send the entry again from
                    // this session.
                    lock (Gate) { JournalSent.Add(sendKey); }

                    if (!RevitContextService.IsReady)
                    {
                        // No marshal available — record the send so a later resolution does not thrash.
                        LogService.Warning("Journal document_owner_set accepté mais non marqué dans {Doc} (pont Revit indisponible)", title);
                        return;
                    }
                    // Clear JournalPending on the document: reading the registry from another
                    // workstation must be answerable without asking for a journal set the server
                    // already has.
                    handedOff = true;
                    try
                    {
                        RevitContextService.InvokeOnRevitThread(uiapp =>
                        {
                            try
                            {
                                var liveDoc = uiapp?.ActiveUIDocument?.Document;
                                if (liveDoc == null) return;
                                if (!string.Equals(DocumentIdentity.SessionKey(liveDoc), docKey, StringComparison.Ordinal))
                                    return;   // another project is open now — the next resolution gets it right
                                var record = DocumentOwnerRegistry.TryRead(liveDoc, projectId);
                                // Nothing is written unless the record still asks to be
                                // journalled. A record already cleared, or a different record now
                                // in place, stays as it is.
                                if (record == null || !record.JournalPending) return;
                                record.JournalPending = false;
                                // Declare any migration once journalled, so one open on another
                                // workstation does not report the same move again.
                                DocumentOwnerRegistry.Write(liveDoc, record);
                            }
                            catch (Exception ex) { LogService.Warning("Marquage journal du propriétaire échoué ({Message})", ex.Message); }
                            finally { lock (Gate) { JournalInFlight.Remove(sendKey); } }
                        });
                    }
                    catch (Exception invokeEx)
                    {
                        // Queuing failed, so the handler will never run; the outer finally must
                        // release the in‑flight mark.
                        handedOff = false;
                        LogService.Warning("Marquage journal du propriétaire non planifié ({Message})", invokeEx.Message);
                    }
                }
                catch (Exception ex)
                {
                    LogService.Warning("Journal document_owner_set en échec ({Message})", ex.Message);
                }
                finally
                {
                    if (!handedOff) lock (Gate) { JournalInFlight.Remove(sendKey); }
                }
            });
        }

        /// <summary>Publishes the active decision to the WPF layer (runs on UI thread).</summary>
        private static void PublishActive(OwnershipDecision decision)
        {
            RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
            {
                var next = decision ?? NotBoundDecision;
                // Publishing the same instance raises no event. That is why the shared
                // NotBoundDecision and cached decisions do not fire repeat change notifications.
                if (ReferenceEquals(_active, next)) return;
                _active = next;
                try { ActiveDecisionChanged?.Invoke(null, EventArgs.Empty); }
                catch (Exception ex) { LogService.Error(ex, "ActiveDecisionChanged handler failed"); }
            }));
        }
    }
}
