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
    /// • Empty query returns all items that match other filters.
    /// • Name + category both checked for query match.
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

            // ── Text filter ───────────────────────────────────────────────────
            if (!string.IsNullOrWhiteSpace(query))
            {
                // A substring match ignoring case: query "door" matches a name "Single Door" or a
                // category "Doors". A whitespace-only query is treated as empty.
                result = result.Where(f =>
                    f.Name.IndexOf(query,     StringComparison.OrdinalIgnoreCase) >= 0 ||
                    f.Category.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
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
