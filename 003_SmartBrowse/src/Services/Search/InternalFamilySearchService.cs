using System;
using System.Collections.Generic;
using System.Linq;
using SmartBrowse.Models;
using SmartBrowse.Models.Enums;

namespace SmartBrowse.Services.Search
{
    /// <summary>
    /// Pure in-memory filter service.  Operates on the supplied snapshot; never calls Revit or returns Revit types.
    ///
    /// Rules:
    /// • The query ranks and never filters: every item that matches the other filters is returned.
    /// • Name + category both checked for the query's words.
    /// • Discipline == Unknown is treated as "no filter".
    /// </summary>
    public sealed class InternalFamilySearchService : IInternalFamilySearchService
    {
        /// <summary>
        /// Filters combine with AND. A null source throws. A null discipline or hasInstances skips
        /// that filter, and the result is always a new list, never the source itself.
        /// </summary>
        public IReadOnlyList<LoadedFamilyRecord> Search(
            IReadOnlyList<LoadedFamilyRecord> source,
            string?                          query,
            Discipline?                      discipline    = null,
            bool?                            hasInstances  = null)
        {
            IEnumerable<LoadedFamilyRecord> result = source.AsEnumerable();

            // ── Text ranking ──────────────────────────────────────────────────
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Ranks, never filters: families whose name or category holds more of the query's
                // words (ignoring case) come first, ties keep their order, and none is dropped. A
                // whitespace-only query is treated as empty.
                var words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                result = result.OrderByDescending(f => words.Count(w =>
                    f.Name.IndexOf(w,     StringComparison.OrdinalIgnoreCase) >= 0 ||
                    f.Category.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            // ── Discipline filter ─────────────────────────────────────────────
            if (discipline.HasValue && discipline.Value != Discipline.Unknown)
            {
                result = result.Where(f => f.Discipline == discipline.Value);
            }

            // ── Has-instances filter ──────────────────────────────────────────
            if (hasInstances.HasValue)
            {
                // True keeps only families with at least one placed instance, false keeps only
                // unplaced ones.
                result = hasInstances.Value
                    ? result.Where(f => f.InstanceCount > 0)
                    : result.Where(f => f.InstanceCount == 0);
            }

            // Materialised so that callers get a stable list even if the snapshot is replaced
            // later.
            return result.ToList();
        }
    }
}
