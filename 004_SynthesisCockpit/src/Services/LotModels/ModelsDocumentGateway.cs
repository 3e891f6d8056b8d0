/*
 * Runs each panel request on the Revit thread through RevitThread.RunAsync and hands the document
 * work to RevitLinkService. Each mutating call takes the DocKey captured by an earlier read and
 * re-checks it against the active document. On a mismatch, or with no document, it returns
 * outcomes carrying the refusal code and leaves the model untouched. Only the two read calls pass
 * the 30-second timeout; the mutating calls pass none. Family documents count as no document.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SynthesisCockpit.Services.Cloud.Logic.LotModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SynthesisCockpit.Services.LotModels
{
    /// <summary>
    /// The off-thread entry surface of the project models panel. Pure
    /// marshalling through <see cref="RevitThread"/>; the document work lives
    /// in <see cref="RevitLinkService"/>.
    /// </summary>
    internal static class ModelsDocumentGateway
    {
        // Upper bound on a document read on the Revit thread.
        private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);

        /// <summary>Refusal when the active document is no longer the one the
        ///     rows were read from.</summary>
        public const string ErrDocumentChanged = "document_changed";
        public const string ErrRevitUnavailable = "revit_unavailable";
        /// <summary>
        /// lotByUid is passed on to ReadLinks; Read replaces a null map with an empty dictionary.
        /// </summary>
        public static Task<ModelsDocInfo> ReadAsync(IReadOnlyDictionary<string, string> lotByUid)
        {
            return RevitThread.RunAsync(app => Read(app, lotByUid), ReadTimeout);
        }

        /// <summary>
        /// Gives the key that callers pass back to the mutating methods; it is an empty string when
        /// no project is active.
        /// </summary>
        public static Task<string> ActiveDocKeyAsync()
        {
            return RevitThread.RunAsync(app => DocKey(Doc(app)), ReadTimeout);
        }
        public static Task<IReadOnlyList<LinkOutcome>> CreateLinksAsync(string docKey, IReadOnlyList<string> paths)
        {
            return RevitThread.RunAsync<IReadOnlyList<LinkOutcome>>(app =>
            {
                var doc = Doc(app);
                string refusal = Refusal(doc, docKey);
                // On refusal each requested path gets its own failed outcome, so results still
                // line up one-to-one with paths and nothing is linked.
                if (refusal != null) return paths.Select(p => new LinkOutcome { Path = p, Error = refusal }).ToList();
                return RevitLinkService.CreateLinks(doc, paths);
            });
        }

        public static Task<LinkOutcome> ReloadAsync(string docKey, long typeId)
        {
            return OnTypeAsync(docKey, typeId, RevitLinkService.Reload);
        }

        public static Task<LinkOutcome> UnloadAsync(string docKey, long typeId)
        {
            return OnTypeAsync(docKey, typeId, RevitLinkService.Unload);
        }

        public static Task<IReadOnlyList<LinkOutcome>> RepointAsync(string docKey, IReadOnlyList<(long TypeId, string Path)> items)
        {
            return RevitThread.RunAsync<IReadOnlyList<LinkOutcome>>(app =>
            {
                var doc = Doc(app);
                string refusal = Refusal(doc, docKey);
                // The refusal is computed once before the loop, so either every item is refused or
                // each one goes to Repoint in order.
                var results = new List<LinkOutcome>();
                foreach (var item in items)
                {
                    if (refusal != null) results.Add(new LinkOutcome { TypeId = item.TypeId, Path = item.Path, Error = refusal });
                    else results.Add(RevitLinkService.Repoint(doc, item.TypeId, item.Path));
                }
                return results;
            });
        }

        /// <summary>
        /// Shared wrapper for single-type actions such as Reload and Unload: a refusal yields a
        /// failed outcome keyed by typeId, and act is never called.
        /// </summary>
        private static Task<LinkOutcome> OnTypeAsync(string docKey, long typeId,
            Func<Document, long, LinkOutcome> act)
        {
            return RevitThread.RunAsync(app =>
            {
                var doc = Doc(app);
                string refusal = Refusal(doc, docKey);
                return refusal == null ? act(doc, typeId)
                    : new LinkOutcome { TypeId = typeId, Error = refusal };
            });
        }

        /// <summary>
        /// Family documents are treated as absent, so callers get a no_document refusal or
        /// HasDocument false.
        /// </summary>
        private static Document Doc(UIApplication app)
        {
            var doc = app?.ActiveUIDocument?.Document;
            return doc != null && !doc.IsFamilyDocument ? doc : null;
        }

        /// <summary>
        /// Returns null when the call may proceed. The comparison is ordinal: a project saved after
        /// the read moves from a title: key to a path: key, so the call is refused as
        /// document_changed.
        /// </summary>
        private static string Refusal(Document doc, string docKey)
        {
            if (doc == null) return "no_document";
            string now = DocKey(doc);
            if (!string.Equals(now, docKey, StringComparison.Ordinal))
            {
                LogService.Warning("Maquettes du projet: active document changed since the rows were read ({Now} vs {Then})",
                    now, docKey);
                return ErrDocumentChanged;
            }
            return null;
        }

        /// <summary>Stable identity of the active document across reads: the
        ///     normalized on-disk path, or the title for an unsaved project.</summary>
        public static string DocKey(Document doc)
        {
            if (doc == null) return "";
            // The prefixes keep a path key and a title key apart; if reading the path throws, the
            // title key is used instead.
            try { return string.IsNullOrEmpty(doc.PathName) ? "title:" + doc.Title : "path:" + ModelFileLayout.NormalizePath(doc.PathName); }
            catch (Exception) { return "title:" + doc.Title; }
        }

        /// <summary>
        /// Guarded so that Read still returns info, with a null title, when the title cannot be
        /// read.
        /// </summary>
        private static string SafeTitle(Document doc)
        {
            try { return doc.Title; } catch (Exception) { return null; }
        }

        private static ModelsDocInfo Read(UIApplication app, IReadOnlyDictionary<string, string> lotByUid)
        {
            var doc = Doc(app);
            if (doc == null) return new ModelsDocInfo { HasDocument = false };

            var info = new ModelsDocInfo { HasDocument = true, DocKey = DocKey(doc), Title = SafeTitle(doc) };
            try
            {
                info.IsWorkshared = doc.IsWorkshared;
                if (doc.IsWorkshared)
                {
                    try
                    {
                        info.CentralPath = ModelPathUtils.ConvertModelPathToUserVisiblePath(
                            doc.GetWorksharingCentralModelPath());
                    }
                    catch (Exception ex) { LogService.Debug("ModelsDocumentGateway: central path unreadable ({Message})", ex.Message); }
                }
                // When the document isn't workshared or its central path can't be read, the local
                // path is used instead, which is empty for an unsaved project.
                if (string.IsNullOrEmpty(info.CentralPath)) info.CentralPath = doc.PathName;
            }
            catch (Exception ex) { LogService.Warning("ModelsDocumentGateway: document info unreadable ({Message})", ex.Message); }

            // Links are still read when the block above fails, because its exceptions are only
            // logged.
            info.Links = RevitLinkService.ReadLinks(doc, lotByUid ?? new Dictionary<string, string>());
            return info;
        }
    }
}
