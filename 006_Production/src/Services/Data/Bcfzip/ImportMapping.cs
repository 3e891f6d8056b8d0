using System;
using System.Collections.Generic;
using System.Linq;
using Production.Models;

namespace Production.Services.Data.Bcfzip
{
    /// <summary>One row of the mapping table: a label the file used, the definition it falls to, and why.</summary>
    public sealed class MappingRow
    {
        public MappingField Field { get; init; }
        /// <summary>The label as the file used it – blank for "not stated".</summary>
        public string FileLabel { get; init; } = "";
        /// <summary>The target's key, or <c>null</c> where nothing maps.</summary>
        public string? TargetKey { get; init; }
        public MappingOrigin Origin { get; init; }
        /// <summary>How many file topics carry the label.</summary>
        public int Occurrences { get; init; }

        /// <summary>A row naming a fall-back is the one the screen highlights.</summary>
        public bool IsHighlighted => Origin == MappingOrigin.Fallback;
    }

    /// <summary>
    /// Maps a file's status, priority and type onto this database's own keys: the preview's
    /// mapping is the run's, so the two cannot drift apart. Everything here is pure.
    /// </summary>
    public static class ImportMapping
    {
        /// <summary>
        /// The mapping table a file proposes, ordered the way the screen presents it: by how many file topics carry
        /// the label, then by the label – so neither two builds nor two cultures read it differently.
        /// </summary>
        public static ImportMappingTable Propose(BcfArchive archive, ImportCatalogue catalogue)
        {
            // A missing status is counted as a blank label, so topics with no status still get a
            // row; it maps to the first open status. Blank priorities and types get no row.
            var statusLabels = Count(archive.Topics.Select(t => t.TopicStatus ?? ""));
            var priorityLabels = Count(archive.Topics.Where(t => Stated(t.Priority)).Select(t => t.Priority!));
            var typeLabels = Count(archive.Topics.Where(t => Stated(t.TopicType)).Select(t => t.TopicType!));

            var rows = new List<MappingRow>();
            // Rows go in status, priority, type order, and each group keeps Count's order.
            foreach (var (label, n) in statusLabels) rows.Add(StatusRow(label, n, catalogue));
            foreach (var (label, n) in priorityLabels) rows.Add(PriorityRow(label, n, catalogue));
            foreach (var (label, n) in typeLabels) rows.Add(TypeRow(label, n, catalogue));
            return new ImportMappingTable(rows, catalogue);
        }

        /// <summary>
        /// A label made only of whitespace counts as not stated.
        /// </summary>
        private static bool Stated(string? label) => label is not null && label.Trim().Length > 0;

        /// <summary>
        /// The distinct labels a list of them carries, counted, most-frequent first. The ordinal tie-break is what
        /// keeps the list the same to the user and to a test, whatever culture either one runs under.
        /// </summary>
        private static List<KeyValuePair<string, int>> Count(IEnumerable<string> labels)
        {
            var order = new List<string>();
            // Labels differing only in case or surrounding spaces are merged into one row. The
            // first spelling met is the one kept. For example, "Open", "open " and "OPEN" make one
            // row, "Open", with a count of 3.
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in labels)
            {
                var label = raw.Trim();
                if (counts.TryGetValue(label, out var n)) counts[label] = n + 1;
                else { counts[label] = 1; order.Add(label); }
            }
            // The sort is by count, then by ordinal key. The first-seen list fixes only which
            // spelling is kept, not where it falls.
            return order
                .Select(l => new KeyValuePair<string, int>(l, counts[l]))
                .OrderByDescending(kv => kv.Value)
                .ThenBy(kv => kv.Key, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>An exact label first; then a synonym; then the database's first open-category status.</summary>
        private static MappingRow StatusRow(string label, int n, ImportCatalogue c)
        {
            string? key = null;
            var origin = MappingOrigin.Fallback;
            // A blank label skips matching and falls through to the first open status.
            if (label.Length > 0)
            {
                // When several definitions share a label, the one with the lowest SortOrder wins,
                // then the lowest ordinal key. A match on either the label or the key counts as
                // exact.
                var exact = c.Statuses.Where(s => s is not null)
                    .OrderBy(s => s.SortOrder)
                    .ThenBy(s => s.Key, StringComparer.Ordinal)
                    .FirstOrDefault(s => string.Equals((s.Label ?? "").Trim(), label, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals((s.Key ?? "").Trim(), label, StringComparison.OrdinalIgnoreCase));
                if (exact is not null) { key = exact.Key; origin = MappingOrigin.Exact; }
                else
                {
                    var status = CategoryToStatus(ImportSynonyms.CategoryOf(label));
                    var mapped = status.HasValue ? BcfStatusMapping.ToKey(status.Value, c.Statuses) : null;
                    if (mapped is not null) { key = mapped; origin = MappingOrigin.Synonym; }
                }
            }
            return new MappingRow
            {
                Field = MappingField.Status,
                FileLabel = label,
                TargetKey = key ?? c.FirstOpenStatusKey,
                Origin = key is null ? MappingOrigin.Fallback : origin,
                Occurrences = n,
            };
        }

        /// <summary>An exact definition first; then the same word at whatever rank this database gave it.</summary>
        private static MappingRow PriorityRow(string label, int n, ImportCatalogue c)
        {
            string? key = null;
            var origin = MappingOrigin.Fallback;
            var exact = c.Priorities.Where(p => p is not null)
                .OrderBy(p => p.SortOrder)
                .ThenBy(p => p.Key, StringComparer.Ordinal)
                .FirstOrDefault(p => string.Equals((p.Label ?? "").Trim(), label, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals((p.Key ?? "").Trim(), label, StringComparison.OrdinalIgnoreCase));
            if (exact is not null) { key = exact.Key; origin = MappingOrigin.Exact; }
            else
            {
                var rank = ImportSynonyms.RankOf(label);
                // A synonym matches by rank, not by name, so a file's word such as "high" lands on
                // whatever this database ranks at that level.
                var ranked = rank is null ? null : c.Priorities.Where(p => p is not null && p.Rank == rank.Value)
                    .OrderBy(p => p.SortOrder)
                    .ThenBy(p => p.Key, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (ranked is not null) { key = ranked.Key; origin = MappingOrigin.Synonym; }
            }
            return new MappingRow
            {
                Field = MappingField.Priority,
                FileLabel = label,
                TargetKey = key,
                Origin = origin,
                Occurrences = n,
            };
        }

        /// <summary>A type maps only onto a label the database already carries -- no category to fall back to.</summary>
        private static MappingRow TypeRow(string label, int n, ImportCatalogue c)
        {
            // Type has no order to break ties. The first matching entry in the catalogue's list
            // wins.
            var exact = c.Types.FirstOrDefault(t => t is not null && string.Equals((t ?? "").Trim(), label, StringComparison.OrdinalIgnoreCase));
            return new MappingRow
            {
                Field = MappingField.Type,
                FileLabel = label,
                TargetKey = exact,
                Origin = exact is null ? MappingOrigin.Fallback : MappingOrigin.Exact,
                Occurrences = n,
            };
        }

        /// <summary>
        /// The category strings must match what ImportSynonyms.CategoryOf returns. Any other value
        /// gives no synonym.
        /// </summary>
        private static BcfTopicStatus? CategoryToStatus(string? category) => category switch
        {
            "open" => BcfTopicStatus.Open,
            "in_progress" => BcfTopicStatus.InProgress,
            "solved" => BcfTopicStatus.Solved,
            "closed" => BcfTopicStatus.Closed,
            _ => null,
        };
    }
}
