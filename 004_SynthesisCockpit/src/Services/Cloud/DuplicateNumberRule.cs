/*
 * Finds duplicate numbers within a lot by combining numbers scanned from the active document with
 * reserved rows from the server, then formats the groups for display. Find counts each non-blank
 * number by its normalized form, scanned items first, then server rows that match no scanned item.
 * A row present on both sides is counted once, in its scanned form. Groups shared by two or more
 * rows are split into Blocking (at least one in the active document) and NonBlocking.
 * BlockingLines and NumberList render those groups up to a cap, with a trailing "more" entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>Un &#233;l&#233;ment scann&#233; en contexte lot (IDs Revit encore valides).</summary>
    public sealed class ScannedNumber
    {
        public long ElementId;
        /// <summary>
        /// When non-empty, Find matches server rows to this item by Uid. RevitUniqueId is used for
        /// matching only when Uid is empty.
        /// </summary>
        public string Uid;
        public string RevitUniqueId;
        public string Number;
    }

    /// <summary>R&#233;servation c&#244;t&#233; serveur.</summary>
    public sealed class ServerRowNumber
    {
        public string Uid;
        public string RevitUniqueId;
        public string Number;
        /// <summary>
        /// Find skips deleted rows entirely, so they never count toward a duplicate.
        /// </summary>
        public bool IsDeleted;
    }

    /// <summary>Un groupe de doublons (nombre non vide partag&#233; par &gt;=2 lignes).</summary>
    public sealed class DuplicateNumberGroup
    {
        /// <summary>
        /// The trimmed raw form of the first occurrence seen, with scanned items read before server
        /// rows.
        /// </summary>
        public string Number;
        /// <summary>Lignes qui portent ce nombre.</summary>
        public int Count;
        /// <summary>Lignes dont le nombre est dans le document actif.</summary>
        public int InActiveDocument;
        /// <summary>
        /// Server-only rows. For example, Count 3 with InActiveDocument 1 gives 2.
        /// </summary>
        public int AbsentFromActiveDocument { get { return Count - InActiveDocument; } }
        /// <summary>Doublon touchant le document actif.</summary>
        public bool IsBlocking { get { return InActiveDocument > 0; } }
    }

    public sealed class DuplicateNumberResult
    {
        public List<DuplicateNumberGroup> Blocking = new List<DuplicateNumberGroup>();
        public List<DuplicateNumberGroup> NonBlocking = new List<DuplicateNumberGroup>();
        public bool IsBlocked { get { return Blocking.Count > 0; } }
    }

    /// <summary>
    /// Doublons de num&#233;ro sur le LOT (pas le projet). Nombre vide/blanc =
    /// l&#233;gitime, jamais un doublon. Normalisation TRIM+upper, stockage brut.
    /// Dans le document actif le num&#233;ro retenu est celui scann&#233;.
    /// </summary>
    public static class DuplicateNumberRule
    {
        /// <summary>
        /// Default cap for BlockingLines and NumberList.
        /// </summary>
        public const int DisplayCap = 20;

        /// <summary>
        /// Returns null for null or whitespace, so blank numbers never form a group. For example, "
        /// a12 " becomes "A12".
        /// </summary>
        public static string Normalize(string number)
        {
            if (string.IsNullOrWhiteSpace(number)) return null;
            return number.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// False whenever a is blank, even if b is blank too.
        /// </summary>
        public static bool SameNumber(string a, string b)
        {
            var na = Normalize(a);
            return na != null && string.Equals(na, Normalize(b), StringComparison.Ordinal);
        }

        public static DuplicateNumberResult Find(
            IEnumerable<ScannedNumber> scanned,
            IEnumerable<ServerRowNumber> serverRows)
        {
            var scannedList = (scanned ?? Enumerable.Empty<ScannedNumber>())
                .Where(s => s != null).ToList();
            var scannedUids = new HashSet<string>(
                scannedList.Where(s => !string.IsNullOrEmpty(s.Uid)).Select(s => s.Uid),
                StringComparer.OrdinalIgnoreCase);
            // Only scanned items without a Uid contribute here, so an item that has a Uid is never
            // matched by its RevitUniqueId.
            var scannedRevitIds = new HashSet<string>(
                scannedList.Where(s => string.IsNullOrEmpty(s.Uid) &&
                                       !string.IsNullOrEmpty(s.RevitUniqueId))
                           .Select(s => s.RevitUniqueId),
                StringComparer.OrdinalIgnoreCase);

            // Ordre d'apparition local d'abord (affichage), puis distant.
            var order = new List<string>();
            // Keyed by normalized number with ordinal comparison. The value holds the display form
            // plus local and remote counts.
            var groups = new Dictionary<string, (string display, int local, int remote)>(StringComparer.Ordinal);

            void AddNumber(string number, bool local)
            {
                var key = Normalize(number);
                if (key == null) return;
                if (!groups.TryGetValue(key, out var g))
                {
                    // The display form keeps its original case: " a12" is shown as "a12" but
                    // grouped under "A12".
                    g = (number.Trim(), 0, 0);
                    order.Add(key);
                }
                g = local ? (g.display, g.local + 1, g.remote)
                          : (g.display, g.local, g.remote + 1);
                // The tuple is a value type, so the updated copy must be written back to the
                // dictionary.
                groups[key] = g;
            }

            // Scanned numbers are added first, so they set both the display form and the output
            // order.
            foreach (var s in scannedList) AddNumber(s.Number, true);

            var seenServerUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in serverRows ?? Enumerable.Empty<ServerRowNumber>())
            {
                if (row == null || row.IsDeleted) continue;
                if (string.IsNullOrEmpty(row.Uid)) continue;          // lien impossible
                // A server row for an element already scanned is skipped, so the scanned number
                // wins even if the server holds an older value.
                if (scannedUids.Contains(row.Uid)) continue;          // ligne locale : la forme scann&#233;e gagne
                if (!string.IsNullOrEmpty(row.RevitUniqueId) &&
                    scannedRevitIds.Contains(row.RevitUniqueId)) continue;
                // Several server rows with the same Uid count once.
                if (!seenServerUids.Add(row.Uid)) continue;
                AddNumber(row.Number, false);
            }

            var result = new DuplicateNumberResult();
            foreach (var key in order)
            {
                var (display, local, remote) = groups[key];
                var count = local + remote;
                // A number carried by a single row is not a duplicate.
                if (count < 2) continue;
                var g = new DuplicateNumberGroup
                {
                    Number = display,
                    Count = count,
                    InActiveDocument = local
                };
                (g.IsBlocking ? result.Blocking : result.NonBlocking).Add(g);
            }
            return result;
        }

        public static List<string> BlockingLines(
            IReadOnlyList<DuplicateNumberGroup> groups,
            string lineFormat,
            string absentOne,
            string absentManyFormat,
            string moreFormat,
            int cap = DisplayCap)
        {
            var lines = new List<string>();
            if (groups == null) return lines;
            foreach (var g in groups.Take(cap))
            {
                // lineFormat receives {0} = Number and {1} = Count.
                var line = string.Format(lineFormat, g.Number, g.Count);
                // An absent count of 1 appends absentOne. A count of 3 appends absentManyFormat
                // formatted with 3. A count of 0 appends nothing.
                if (g.AbsentFromActiveDocument == 1) line += " " + absentOne;
                else if (g.AbsentFromActiveDocument > 1)
                    line += " " + string.Format(absentManyFormat, g.AbsentFromActiveDocument);
                lines.Add(line);
            }
            // For example, 25 groups with a cap of 20 give 20 lines plus moreFormat formatted with
            // 5.
            if (groups.Count > cap)
                lines.Add(string.Format(moreFormat, groups.Count - cap));
            return lines;
        }

        public static string NumberList(
            IReadOnlyList<DuplicateNumberGroup> groups,
            string moreFormat,
            int cap = DisplayCap)
        {
            // Returns an empty string when there are no groups. Otherwise the numbers are joined
            // with ", ", followed by the "more" text when over the cap.
            if (groups == null || groups.Count == 0) return string.Empty;
            var list = string.Join(", ", groups.Take(cap).Select(g => g.Number));
            if (groups.Count > cap) list += " " + string.Format(moreFormat, groups.Count - cap);
            return list;
        }
    }
}
