using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Cloud;
using Lordador.UI.Helpers;

namespace SynthesisCockpit.Services.LotModels
{
    /// <summary>
    /// Creates and manages the Revit links of the active model: one link per
    /// landed file, realized as a link <i>type</i> plus a link <i>instance</i>.
    ///
    /// A link instance is placed by shared coordinates first; when that
    /// placement is refused, the link falls back to origin-to-origin.
    /// </summary>
    internal static class RevitLinkService
    {
        // error codes ------------------------------------------------------

        public const string ErrBlocked = "blocked_by_owner";
        public const string ErrNoDocument = "no_document";
        public const string ErrInTransaction = "transaction_open";
        public const string ErrNotFound = "link_not_found";
        public const string ErrFileMissing = "file_missing";
        public const string ErrLinkTypeNotCreated = "link_type_not_created";
        public const string ErrLinkFailed = "link_failed";
        public const string ErrCommitFailed = "commit_failed";
        public const string ErrTransactionFailed = "transaction_failed";
        public const string ErrLoadFailed = "load_failed";
        public const string ErrUnknownLoadResult = "unknown_load_result";
        public const string ErrRevit = "revit_error";

        // read ---------------------------------------------------------------

        /// <summary>
        /// Every non-nested link of the document, with the lots whose elements
        /// sit inside each (resolved from the uids found in the linked document
        /// right now).
        /// </summary>
        public static IReadOnlyList<SynthesisCockpit.Services.Cloud.Logic.LotModels.DocLink> ReadLinks(
            Document doc, IReadOnlyDictionary<string, string> lotByUid)
        {
            var result = new List<SynthesisCockpit.Services.Cloud.Logic.LotModels.DocLink>();
            if (doc == null) return result;

            // A failure to enumerate instances leaves every link without lots but still listed;
            // the types loop below runs regardless.
            Dictionary<long, Document> docByType;
            try { docByType = LinkDocumentsByType(doc); }
            catch (Exception ex)
            {
                LogService.Warning("ReadLinks: link instances unreadable ({Message})", ex.Message);
                docByType = new Dictionary<long, Document>();
            }

            // Several link types can share one loaded document; caching per document scans each
            // linked model only once.
            var lotsByDoc = new Dictionary<Document, IReadOnlyCollection<string>>();

            var types = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkType))
                .Cast<RevitLinkType>();

            foreach (var type in types)
            {
                // A throwing link type is logged and skipped so one bad link never empties the
                // whole list.
                try
                {
                    // nested links live inside another link document and cannot
                    // carry elements of the active model
                    if (type.IsNestedLink) continue;

                    var typeId = type.Id.GetId();
                    var link = new SynthesisCockpit.Services.Cloud.Logic.LotModels.DocLink
                    {
                        TypeId = typeId,
                        Path = PathOf(type) ?? "",
                        IsLoaded = SafeIsLoaded(doc, type.Id)
                    };

                    // Unloaded links map to a null document and keep an empty LotCodesInside.
                    if (docByType.TryGetValue(typeId, out var linkDoc) && linkDoc != null)
                    {
                        if (!lotsByDoc.TryGetValue(linkDoc, out var lots))
                        {
                            lots = LotsInside(linkDoc, lotByUid);
                            lotsByDoc[linkDoc] = lots;
                        }
                        link.LotCodesInside = lots;
                    }

                    result.Add(link);
                }
                catch (Exception ex)
                {
                    LogService.Warning("ReadLinks: link type {Name} skipped ({Message})", type.Name, ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Link documents keyed by their type, taken from the link instances;
        /// the first instance that has a document wins.
        /// </summary>
        private static Dictionary<long, Document> LinkDocumentsByType(Document doc)
        {
            var docs = new Dictionary<long, Document>();
            var instances = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();

            foreach (var instance in instances)
            {
                var typeId = instance.GetTypeId().GetId();
                // A later instance only replaces an entry whose document was null, so a loaded
                // instance of the same type is preferred over an unloaded one.
                if (docs.TryGetValue(typeId, out var existing) && existing != null) continue;

                Document linkDoc = null;
                try { linkDoc = instance.GetLinkDocument(); }
                catch (Exception ex)
                {
                    LogService.Debug("ReadLinks: no link document for instance of type {TypeId} ({Message})", typeId, ex.Message);
                }
                docs[typeId] = linkDoc; // null when the document is not loaded
            }
            return docs;
        }

        /// <summary>The lots whose recorded elements are found in the linked document today.</summary>
        private static IReadOnlyCollection<string> LotsInside(
            Document linkDoc, IReadOnlyDictionary<string, string> lotByUid)
        {
            var lots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With no uid map there is nothing to match, so the scan of the linked model is
            // skipped entirely.
            if (lotByUid == null || lotByUid.Count == 0) return lots.ToList();

            var found = RevitReadService.ScanDocument(linkDoc, resolveHostNames: false);
            foreach (var e in found)
            {
                // Elements without a uid cannot be matched to a lot; lot codes are de-duplicated
                // case-insensitively.
                if (string.IsNullOrEmpty(e?.Uid)) continue;
                if (lotByUid.TryGetValue(e.Uid, out var code) && !string.IsNullOrEmpty(code))
                    lots.Add(code);
            }
            return lots.ToList();
        }

        private static bool SafeIsLoaded(Document doc, ElementId typeId)
        {
            // Any failure reads as unloaded rather than aborting the listing.
            try { return RevitLinkType.IsLoaded(doc, typeId); }
            catch (Exception ex)
            {
                LogService.Debug("ReadLinks: IsLoaded failed for type {TypeId} ({Message})", typeId.GetId(), ex.Message);
                return false;
            }
        }

        /// <summary>Visible path of the external reference a link type points at (null when none).</summary>
        public static string PathOf(RevitLinkType type)
        {
            try
            {
                var reference = type.GetExternalFileReference();
                var abs = reference?.GetAbsolutePath();
                // Null when the type has no external reference or the reference has no absolute
                // path.
                return abs == null ? null : ModelPathUtils.ConvertModelPathToUserVisiblePath(abs);
            }
            catch (Exception ex)
            {
                LogService.Debug("PathOf: no external reference for {Name} ({Message})", type.Name, ex.Message);
                return null;
            }
        }

        // create (mutation — main thread only) -------------------------------

        /// <summary>
        /// Creates one link per path inside a single transaction: a link type
        /// (<c>RevitLinkType.Create</c>) and an instance on top, each link in its
        /// own sub-transaction. A link that cannot be created does not lose the
        /// others; each outcome says what happened to that path.
        ///
        /// Placement: shared first. If the shared placement fails, the link falls
        /// back to origin-to-origin. Warnings raised meanwhile are recorded and
        /// deleted; coordinate warnings flag the links they concern.
        /// </summary>
        public static IReadOnlyList<LinkOutcome> CreateLinks(Document doc, IReadOnlyList<string> paths)
        {
            var outcomes = new List<LinkOutcome>();
            if (paths == null || paths.Count == 0) return outcomes;

            // Every path gets the same refusal code so callers receive one outcome per input path.
            string refusal = Refusal(doc, "CreateLinks", needsNoTransaction: true);
            if (refusal != null)
            {
                outcomes.AddRange(paths.Select(p => new LinkOutcome { Path = p, Error = refusal }));
                return outcomes;
            }

            var recorder = new WarningRecorder();

            using (var tx = new Transaction(doc, LocalizationService.GetString("Mdl_Tx_Link")))
            {
                try
                {
                    var opts = tx.GetFailureHandlingOptions();
                    // The recorder must be attached before Start so warnings raised by every link
                    // creation pass through it.
                    opts.SetFailuresPreprocessor(recorder);
                    tx.SetFailureHandlingOptions(opts);
                    tx.Start();

                    // Each CreateOne runs in its own sub-transaction, so a failed path leaves
                    // nothing behind while successful ones stay pending in this transaction.
                    foreach (var path in paths) outcomes.Add(CreateOne(doc, path));

                    // When no link succeeded the transaction is rolled back instead of committing
                    // an empty change.
                    if (outcomes.Any(o => o.Ok))
                    {
                        var status = tx.Commit();
                        // A commit that does not end Committed undoes all links, so every success
                        // is turned into a commit failure.
                        if (status != TransactionStatus.Committed)
                        {
                            LogService.Warning("CreateLinks: transaction ended {Status}", status);
                            foreach (var o in outcomes.Where(o => o.Ok))
                            {
                                o.Ok = false;
                                o.Error = ErrCommitFailed;
                                o.Detail = status.ToString();
                            }
                        }
                        else FlagCoordinateWarnings(outcomes, recorder.Recorded);
                    }
                    else tx.RollBack();
                }
                catch (Exception ex)
                {
                    LogService.Error(ex, "CreateLinks failed");
                    // Rollback is attempted only while the transaction is still open; a rollback
                    // error is logged and does not mask the original exception.
                    try { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); }
                    catch (Exception rbEx) { LogService.Warning("CreateLinks: rollback failed ({Message})", rbEx.Message); }
                    foreach (var o in outcomes.Where(o => o.Ok))
                    {
                        o.Ok = false;
                        o.Error = ErrTransactionFailed;
                        o.Detail = ex.Message;
                    }
                    // Paths not reached before the exception still get an outcome, keeping one
                    // outcome per input path.
                    foreach (var skipped in paths.Skip(outcomes.Count))
                        outcomes.Add(new LinkOutcome { Path = skipped, Error = ErrTransactionFailed, Detail = ex.Message });
                }
            }
            return outcomes;
        }

        /// <summary>
        /// Marks the outcomes a recorded coordinate warning was attributed to,
        /// without declaring the link failed: Revit still created it.
        ///
        /// When the warning's element ids match no link, the flag falls back to
        /// outcomes that were shared-placed and not already flagged.
        /// </summary>
        private static void FlagCoordinateWarnings(List<LinkOutcome> outcomes, IReadOnlyList<RecordedWarning> warnings)
        {
            foreach (var warning in warnings.Where(w => w.IsCoordinate))
            {
                // Warnings are matched by instance id or type id, both recorded in the outcome by
                // TryCreate.
                var exact = outcomes
                    .Where(o => o.Ok && (warning.ElementIds.Contains(o.InstanceId)
                                         || warning.ElementIds.Contains(o.TypeId)))
                    .ToList();

                if (exact.Count == 0)
                {
                    // the warning names no link: attribute it to the links that
                    // were actually shared-placed
                    exact = outcomes.Where(o => o.Ok && o.PlacedShared && !o.UsedOriginFallback).ToList();
                    LogService.Warning(
                        "CreateLinks: coordinate warning not attributable to a link ({Text}) — {Count} shared-placed link(s) flagged",
                        warning.Description, exact.Count);
                }

                foreach (var o in exact)
                {
                    // Only the first flag logs, so a link hit by several warnings is reported
                    // once.
                    if (!o.UsedOriginFallback)
                        LogService.Warning("Link {Path}: coordinate warning, placed origin to origin ({Text})", o.Path, warning.Description);
                    o.UsedOriginFallback = true;
                    // An existing detail, such as the shared refusal message, is kept rather than
                    // overwritten.
                    if (string.IsNullOrEmpty(o.Detail)) o.Detail = warning.Description;
                }
            }
        }

        /// <summary>One warning, as the preprocessor recorded it.</summary>
        private sealed class RecordedWarning
        {
            public Guid DefinitionId { get; set; }
            public string Description { get; set; }
            public HashSet<long> ElementIds { get; set; }
            public bool IsCoordinate { get; set; }
        }

        /// <summary>
        /// Records and deletes the warnings raised while links are created.
        /// </summary>
        private sealed class WarningRecorder : IFailuresPreprocessor
        {
            private readonly List<RecordedWarning> _recorded = new List<RecordedWarning>();

            /// <summary>What the preprocessor removed, kept for attribution after the commit.</summary>
            public IReadOnlyList<RecordedWarning> Recorded => _recorded;

            public FailureProcessingResult PreprocessFailures(FailuresAccessor accessor)
            {
                // The list is copied because DeleteWarning changes the accessor's messages while
                // looping.
                foreach (var fma in accessor.GetFailureMessages().ToList())
                {
                    // Errors are left alone; only warnings are recorded and deleted.
                    if (fma.GetSeverity() != FailureSeverity.Warning) continue;

                    var rec = new RecordedWarning { ElementIds = new HashSet<long>() };
                    // A message whose details cannot be read is still recorded and deleted, with
                    // whatever fields were filled.
                    try
                    {
                        rec.DefinitionId = fma.GetFailureDefinitionId()?.Guid ?? Guid.Empty;
                        rec.Description = fma.GetDescriptionText() ?? "";
                        foreach (var id in fma.GetFailingElementIds() ?? new List<ElementId>())
                            rec.ElementIds.Add(id.GetId());
                        foreach (var id in fma.GetAdditionalElementIds() ?? new List<ElementId>())
                            rec.ElementIds.Add(id.GetId());
                    }
                    catch (Exception ex) { LogService.Debug("CreateLinks: warning details unreadable ({Message})", ex.Message); }

                    rec.IsCoordinate = IsCoordinateText(rec.Description);
                    _recorded.Add(rec);

                    LogService.Info("CreateLinks: warning deleted [{Definition}] coordinate={IsCoordinate} {Text} (elements {Ids})",
                        rec.DefinitionId, rec.IsCoordinate, rec.Description,
                        string.Join(",", rec.ElementIds));

                    accessor.DeleteWarning(fma);
                }
                // Continue lets the transaction proceed now that the warnings are gone.
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Best effort: matches the warning text against coordinate markers in
        /// several Revit UI languages. A miss only leaves the link unflagged; it
        /// never declares a failure.
        /// </summary>
        private static readonly string[] CoordinateWarningMarkers =
            { "coordinate", "coordonn", "koordinat", "coorden", "origin-to-origin", "origin to origin",
              "origine à origine", "origine-à-origine" };

        private static bool IsCoordinateText(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var marker in CoordinateWarningMarkers)
                if (text.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        private enum CreateStep { Done, TypeFailed, PlacementFailed }

        /// <summary>
        /// One link for one path: shared placement first, origin to origin when
        /// the shared placement is refused.
        /// </summary>
        private static LinkOutcome CreateOne(Document doc, string path)
        {
            var outcome = new LinkOutcome { Path = path };
            // A blank or absent path is reported without touching the document.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                outcome.Error = ErrFileMissing;
                return outcome;
            }

            var step = TryCreate(doc, path, ImportPlacement.Shared, outcome);
            if (step == CreateStep.Done)
            {
                outcome.PlacedShared = true;
                return outcome;
            }
            // A type that could not be created fails the same way in origin mode, so no fallback
            // is tried.
            if (step == CreateStep.TypeFailed)
            {
                LogService.Warning("Link {Path}: link type not created ({Detail})", path, outcome.Detail);
                return outcome;
            }

            // The shared refusal reason is kept because the origin attempt overwrites Detail.
            var sharedDetail = outcome.Detail;
            LogService.Warning("Link {Path}: shared placement refused ({Detail}) — origin to origin", path, sharedDetail);
            if (TryCreate(doc, path, ImportPlacement.Origin, outcome) == CreateStep.Done)
            {
                outcome.UsedOriginFallback = true;
                // On fallback success Detail carries the shared refusal reason, explaining why
                // origin placement was used.
                outcome.Detail = sharedDetail;
                return outcome;
            }

            LogService.Warning("Link {Path}: origin placement failed too ({Detail})", path, outcome.Detail);
            return outcome;
        }

        /// <summary>
        /// Type and instance are made inside one <b>sub-transaction</b>; on
        /// failure it is rolled back, so a failed placement leaves no link type
        /// behind.
        /// </summary>
        private static CreateStep TryCreate(Document doc, string path, ImportPlacement placement, LinkOutcome outcome)
        {
            bool typeCreated = false;
            using (var st = new SubTransaction(doc))
            {
                try
                {
                    // Each attempt gets its own sub-transaction so the shared try's type is
                    // removed before the origin try creates a new one.
                    st.Start();
                    var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(path);
                    var result = RevitLinkType.Create(doc, modelPath, new RevitLinkOptions(true));
                    if (result == null || !result.ElementId.IsValidId())
                    {
                        outcome.Error = ErrLinkTypeNotCreated;
                        outcome.Detail = result?.LoadResult.ToString();
                        st.RollBack();
                        return CreateStep.TypeFailed;
                    }
                    typeCreated = true;

                    var instance = RevitLinkInstance.Create(doc, result.ElementId, placement);
                    st.Commit();

                    outcome.Ok = true;
                    outcome.TypeId = result.ElementId.GetId();
                    // An instance id of 0 means no instance was returned; coordinate matching then
                    // falls back to the type id.
                    outcome.InstanceId = instance != null ? instance.Id.GetId() : 0;
                    outcome.Error = null;
                    outcome.Detail = null;
                    return CreateStep.Done;
                }
                catch (Exception ex)
                {
                    // roll back whatever the sub-transaction still holds
                    outcome.Error = typeCreated ? ErrLinkFailed : ErrLinkTypeNotCreated;
                    outcome.Detail = ex.Message;
                    try { if (st.HasStarted() && !st.HasEnded()) st.RollBack(); }
                    catch (Exception rbEx) { LogService.Warning("Link {Path}: sub-transaction rollback failed ({Message})", path, rbEx.Message); }
                    // PlacementFailed is the only result that lets CreateOne retry with origin
                    // placement.
                    return typeCreated ? CreateStep.PlacementFailed : CreateStep.TypeFailed;
                }
            }
        }

        // reload / unload / repoint (mutation — main thread only) ------------

        public static LinkOutcome Reload(Document doc, long typeId)
            => OnType(doc, typeId, "Reload", (type, o) => { var load = type.Reload(); Report(load, o); });

        public static LinkOutcome Unload(Document doc, long typeId)
            => OnType(doc, typeId, "Unload", (type, o) => { type.Unload(null); o.Ok = true; });

        public static LinkOutcome Repoint(Document doc, long typeId, string newPath)
        {
            // The new file is checked before any guard or lookup so a missing file is reported
            // without touching the document.
            if (string.IsNullOrWhiteSpace(newPath) || !File.Exists(newPath))
                return new LinkOutcome { TypeId = typeId, Path = newPath, Error = ErrFileMissing };

            var outcome = OnType(doc, typeId, "Repoint", (type, o) =>
            {
                var modelPath = ModelPathUtils.ConvertUserVisiblePathToModelPath(newPath);
                var load = type.LoadFrom(modelPath, new WorksetConfiguration());
                Report(load, o);
            });

            // Path is replaced only on success; on failure it keeps the previous path read by
            // OnType.
            if (outcome.Ok) outcome.Path = newPath;
            return outcome;
        }

        private static void Report(LinkLoadResult load, LinkOutcome o)
        {
            if (load == null) { o.Ok = false; o.Error = ErrUnknownLoadResult; return; }
            // Any load result other than LinkLoaded counts as a failure and is kept in Detail.
            o.Ok = load.LoadResult == LinkLoadResultType.LinkLoaded;
            if (!o.Ok)
            {
                o.Error = ErrLoadFailed;
                o.Detail = load.LoadResult.ToString();
            }
        }

        /// <summary>
        /// Applies an operation to the link type of a document after the common
        /// guards — single place for the no-throw contract and the logging.
        /// </summary>
        private static LinkOutcome OnType(Document doc, long typeId, string what, Action<RevitLinkType, LinkOutcome> act)
        {
            var o = new LinkOutcome { TypeId = typeId };
            var refusal = Refusal(doc, what, needsNoTransaction: true);
            if (refusal != null) { o.Error = refusal; return o; }

            try
            {
                // An id that exists but is not a link type is reported as not found.
                if (!(doc.GetElement(typeId.MakeId()) is RevitLinkType type))
                {
                    o.Error = ErrNotFound;
                    return o;
                }
                o.Path = PathOf(type);
                act(type, o);
                if (o.Ok) LogService.Info("Link {What} done for {Path}", what, o.Path);
                else LogService.Warning("Link {What} for {Path}: {Error} ({Detail})", what, o.Path, o.Error, o.Detail);
            }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex)
            {
                o.Ok = false; o.Error = ErrRevit; o.Detail = ex.Message;
                LogService.Warning("Link {What} failed for {Path}: {Message}", what, o.Path, ex.Message);
            }
            catch (Exception ex)
            {
                o.Ok = false; o.Error = ErrRevit; o.Detail = ex.Message;
                LogService.Error(ex, "Link {What} failed for {Path}", what, o.Path);
            }
            return o;
        }

        // shared guards ------------------------------------------------------

        private static string Refusal(Document doc, string what, bool needsNoTransaction)
        {
            // Family documents are treated like no document, since they cannot hold project links.
            if (doc == null || doc.IsFamilyDocument) return ErrNoDocument;
            if (DocumentOwnershipService.BlocksPluginWrites(doc))
            {
                LogService.Warning("{What} ignoré : la maquette active appartient à un autre lot ou son propriétaire est inconnu ({Doc})",
                    what, doc.Title);
                return ErrBlocked;
            }
            // Refusing when the document is already modifiable keeps these operations from
            // starting a transaction inside another one.
            if (needsNoTransaction && doc.IsModifiable) return ErrInTransaction;
            return null;
        }
    }
}
