using System;
using System.Collections.Generic;

namespace SynthesisCockpit.Services.Cloud.Logic.LotModels
{
    /// <summary>
    /// The NOT-RELOADED fact: a link SWAPPED in this session shows grey until THE RELOAD
    /// ARRIVES for the document. NotReloaded is authoritative locally — the CDE may know
    /// many published versions while the doc still points at the old file. Non-persistent
    /// and per-model. Keyed per document: a reload in one project must not clear the
    /// others.
    /// </summary>
    public static class NotReloadedLinks
    {
        private static readonly object Gate = new object();
        private static readonly HashSet<string> Swapped = new HashSet<string>(StringComparer.Ordinal); // model ids
        private static readonly HashSet<string> ClearedIn = new HashSet<string>(StringComparer.Ordinal); // docKey\nmodelId

        /// <summary>
        /// The newline separator cannot collide because ids are assumed not to contain one; the
        /// suffix match in MarkSwapped relies on the same form.
        /// </summary>
        private static string Key(string docKey, string modelId) => docKey + "\n" + modelId;

        /// <summary>The replace succeeded in this session — the grey must stay until the
        /// document RELOADS.</summary>
        public static void MarkSwapped(string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return;
            lock (Gate)
            {
                Swapped.Add(modelId);
                // A NEW swap re-arms every document — clearing is once per swap.
                ClearedIn.RemoveWhere(k => k.EndsWith("\n" + modelId, StringComparison.Ordinal));
            }
        }

        /// <summary>The reload ran in this document: its grey for the model goes out.</summary>
        public static void ClearForDocument(string docKey, string modelId)
        {
            if (string.IsNullOrEmpty(docKey) || string.IsNullOrEmpty(modelId)) return;
            lock (Gate)
            {
                // A clear without a prior swap is ignored, so a stray reload cannot pre-clear a
                // later swap.
                if (Swapped.Contains(modelId)) ClearedIn.Add(Key(docKey, modelId));
            }
        }

        /// <summary>true = the model was swapped and this document hasn't received the
        /// reload — grey + must reload, text "not reloaded".</summary>
        public static bool IsNotReloaded(string docKey, string modelId)
        {
            if (string.IsNullOrEmpty(modelId)) return false;
            lock (Gate)
            {
                if (!Swapped.Contains(modelId)) return false;
                // With no document key the state cannot be known per document, so any swapped
                // model reads as not reloaded.
                return string.IsNullOrEmpty(docKey) || !ClearedIn.Contains(Key(docKey, modelId));
            }
        }

        /// <summary>Test-only: the process-wide (static) grey state would otherwise leak
        /// between tests — a swap marked by another fixture would grey a row here.</summary>
        internal static void ClearAll()
        {
            lock (Gate) { Swapped.Clear(); ClearedIn.Clear(); }
        }

        /// <summary>Supersedes the computed grey: a not-yet-reloaded swap shows NotReloaded
        /// no matter how the light computed — the doc differs from the CDE, which is the
        /// more urgent fact.</summary>
        public static void Apply(IEnumerable<ModelRow> rows, Func<string, bool> isNotReloaded)
        {
            if (rows == null || isNotReloaded == null) return;
            foreach (var row in rows)
            {
                // Only Linked model rows are overridden; unlinked or untracked rows keep their
                // computed light.
                if (row != null && row.Kind == ModelRowKind.Published && row.Link == LinkState.Linked
                    && row.Model?.Id != null && isNotReloaded(row.Model.Id))
                {
                    row.NotReloaded = true;
                    row.Light = LinkLight.Grey;
                    // Nothing is "unpublished" in a doc awaiting its reload — the gap
                    // is the reload, and the reason cell says exactly that.
                    row.UnpublishedChanges = null;
                }
            }
        }
    }
}
