using System;
using System.Collections.Generic;
using System.Linq;

namespace Production.Services.Data.Bcfzip
{
    /// <summary>
    /// What <see cref="ImportMapping"/> proposes, with the user's corrections laid over it.
    /// It is the whole of what the preview shows and the run reads: the run receives this object – either the
    /// program's proposal, or this with <see cref="With"/> applied.
    /// </summary>
    public sealed class ImportMappingTable
    {
        private readonly ImportCatalogue _catalogue;
        /// <summary>
        /// The first open key is read once when the table is built. Every table made by With copies
        /// the same catalogue, so it stays the same across remaps.
        /// </summary>
        private readonly string? _firstOpen;

        internal ImportMappingTable(IReadOnlyList<MappingRow> rows, ImportCatalogue catalogue)
        {
            Rows = rows.ToArray();
            _catalogue = catalogue;
            _firstOpen = catalogue.FirstOpenStatusKey;
        }

        public IReadOnlyList<MappingRow> Rows { get; }

        /// <summary>
        /// Whether the table can import at all. A database with <b>no open-category status</b> has nothing to file
        /// a fallen-back topic under, so the screen offers nothing to start.
        /// </summary>
        public bool CanImport => _firstOpen is not null;

        /// <summary>The definition a file topic ends up with: its own status' mapping, or the first open one.</summary>
        public string? StatusKeyFor(string? fileLabel)
        {
            // A status label absent from the table, including a blank or a null one, gets the
            // first open status. Priority and type give null in that case.
            var row = Find(MappingField.Status, fileLabel ?? "");
            return row is null ? _firstOpen : row.TargetKey;
        }

        /// <summary>The priority a file topic files under, or <c>null</c> where nothing maps.</summary>
        public string? PriorityKeyFor(string? fileLabel) => fileLabel is null ? null : Find(MappingField.Priority, fileLabel)?.TargetKey;

        /// <summary>The type a file topic files under, or <c>null</c> where nothing maps.</summary>
        public string? TypeFor(string? fileLabel) => fileLabel is null ? null : Find(MappingField.Type, fileLabel)?.TargetKey;

        /// <summary>
        /// This table with one row remapped. A status must name a definition this database gives a
        /// category; a priority must name one of its ranked definitions, a type one of its types --
        /// anything else leaves the table as it was.
        /// </summary>
        public ImportMappingTable With(MappingField field, string fileLabel, string? targetKey)
        {
            var row = Find(field, fileLabel);
            // A label with no row cannot be remapped, since With only replaces rows Propose made
            // and never adds one.
            if (row is null) return this;
            switch (field)
            {
                case MappingField.Status:
                    // A status target may not be null, or every topic carrying that label would be
                    // left with no status. Priority and type accept null to mean "nothing maps".
                    if (targetKey is null || _catalogue.CategoryOf(targetKey) is null) return this;
                    break;
                case MappingField.Priority:
                    if (targetKey is not null && _catalogue.RankOf(targetKey) is null) return this;
                    break;
                default:
                    // Types are checked here by ordinal, but Propose matched them ignoring case. A
                    // remap therefore has to use the catalogue's exact spelling.
                    if (targetKey is not null && !_catalogue.Types.Any(t => string.Equals(t, targetKey, StringComparison.Ordinal)))
                        return this;
                    break;
            }
            // The table is rebuilt, never changed in place, so a table the preview already showed
            // stays as it was.
            return new ImportMappingTable(
                Rows.Select(r => ReferenceEquals(r, row)
                    ? new MappingRow
                    {
                        Field = r.Field,
                        FileLabel = r.FileLabel,
                        TargetKey = targetKey,
                        Origin = MappingOrigin.User,
                        Occurrences = r.Occurrences,
                    }
                    : r).ToList(),
                _catalogue);
        }

        private MappingRow? Find(MappingField field, string label)
        {
            // The lookup trims and ignores case, matching how Count merged labels. So a topic's
            // raw label finds its row.
            var nlabel = label.Trim();
            foreach (var r in Rows)
            {
                if (r.Field == field && string.Equals(r.FileLabel, nlabel, StringComparison.OrdinalIgnoreCase))
                    return r;
            }
            return null;
        }
    }
}
