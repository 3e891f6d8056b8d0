/*
 * Compares server reservation rows with the reservations actually placed in the active Revit
 * document and its loaded links, and builds a FreshnessSnapshot from the result. Each document is
 * read once into a DocIndex, which holds its title, its sync timestamp and its entries keyed by
 * UID with case ignored. Each row that is not deleted is looked up in the links first and then in
 * the active document, and FreshnessComparer produces its verdict. The verdicts are tallied per
 * state, and a row found nowhere is resolved by lot rules into either Absent or NotVerifiable. Any
 * exception ends the scan with FreshnessSnapshot.Failed().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.ViewModels;

namespace SynthesisCockpit.Services.Freshness
{
    /// <summary>
    /// Scanne le document actif ET chacun de ses liens Revit, en indexant chaque
    /// réservation par UID technique. Compare ensuite les poses Revit aux lignes
    /// serveur (le client lit, ne réécrit jamais).
    ///
    /// Verdict par réservation :
    ///   trouvée dans un lien ou dans le document actif → comparaison directe,
    ///   horodatée par le tampon de synchronisation du document ;
    ///   introuvable mais le modèle actif fait autorité pour son lot → Absente ;
    ///   introuvable mais un lien porte d'autres réservations du même lot → Absente ;
    ///   sinon → Invérifiable.
    /// </summary>
    internal static class LinkFreshnessScanner
    {
        /// <summary>
        /// `cloudRows` = lignes serveur ; `activeOwnerLot` sert à décider si le
        /// document actif fait autorité pour le lot d'une ligne introuvable.
        /// </summary>
        public static FreshnessSnapshot Scan(
            Autodesk.Revit.DB.Document activeDoc,
            IEnumerable<ReservationEntry> cloudRows,
            string activeOwnerLot = null)
        {
            var snap = new FreshnessSnapshot { ComputedAtUtc = DateTime.UtcNow };
            try
            {
                // A null document or row set gives a failed snapshot, not an empty successful one.
                if (activeDoc == null || cloudRows == null) return FreshnessSnapshot.Failed();
                var sw = System.Diagnostics.Stopwatch.StartNew();

                var indexes = new List<DocIndex>();
                // activeDoc is seeded into the set so that a link resolving to the same Document
                // object is not indexed again; several instances of one link also collapse to a
                // single index.
                var seenDocs = new HashSet<Autodesk.Revit.DB.Document> { activeDoc };
                // Position 0 is the active document. Later code relies on this through indexes[0]
                // and Skip(1).
                indexes.Add(BuildIndex(activeDoc));                        // [0] = doc actif
                foreach (var link in new Autodesk.Revit.DB.FilteredElementCollector(activeDoc)
                             .OfClass(typeof(Autodesk.Revit.DB.RevitLinkInstance))
                             .Cast<Autodesk.Revit.DB.RevitLinkInstance>())
                {
                    Autodesk.Revit.DB.Document linkDoc;
                    // A link that throws while its document is being fetched is skipped; a link
                    // with no loaded document returns null and is skipped on the next line.
                    try { linkDoc = link.GetLinkDocument(); }
                    catch { continue; }
                    if (linkDoc == null || !seenDocs.Add(linkDoc)) continue; // dédoublonnage (multi-instances)
                    indexes.Add(BuildIndex(linkDoc));
                }

                var nonNullIndexes = indexes.Where(i => i != null).ToList();
                var linkedIndexes = indexes.Skip(1).Where(i => i != null).ToList();     // porteurs consultés (actif exclu)
                // Rows with no UID or with a Be status of Deleted are left out of every count and
                // out of ByUid.
                var rows = cloudRows
                    .Where(r => r != null && !string.IsNullOrEmpty(r.Uid)
                                && r.Status?.Be != SynthesisCockpit.Models.BeStatus.Deleted)
                    .ToList();
                // A lot counts as covered when at least one of its rows is found in a link; hits
                // in the active document do not count. For example, if row A of lot "CVC" is found
                // in link L and row B of the same lot is found nowhere, B is reported absent from
                // L.
                var coveredLots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in rows)
                    foreach (var idx in linkedIndexes)
                        if (idx.ByUid.ContainsKey(r.Uid) && !string.IsNullOrEmpty(r.Lot))
                            { coveredLots.Add(r.Lot); break; }

                var unverifiableLots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var row in rows)
                {
                    snap.TotalConsidered++;
                    DocIndex hit = null; ReservationEntry foundRow = null;
                    // Links are searched before the active document, so a UID present in both is
                    // compared against the link's copy.
                    foreach (var idx in linkedIndexes)
                        if (idx.ByUid.TryGetValue(row.Uid, out foundRow)) { hit = idx; break; }
                    if (hit == null && indexes[0] != null &&
                        indexes[0].ByUid.TryGetValue(row.Uid, out foundRow))
                    {
                        hit = indexes[0];                                  // porteur actif
                    }

                    FreshnessResult res;
                    if (hit != null)
                    {
                        var isActive = ReferenceEquals(hit, indexes[0]);
                        var source = isActive ? FreshnessSource.ActiveDoc : FreshnessSource.Link;
                        res = FreshnessComparer.Compare(row, foundRow, source, hit.Title, hit.SyncedAtUtc);
                    }
                    else if (indexes[0] != null && OrphanArchiveRule.ActiveModelIsLotAuthority(row.Lot, activeOwnerLot))
                    {
                        // Le modèle actif fait autorité pour ce lot : l'absence y est constatée.
                        res = FreshnessComparer.Absent(row, indexes[0].Title, null, FreshnessSource.ActiveDoc);
                    }
                    else if (!string.IsNullOrEmpty(row.Lot) && coveredLots.Contains(row.Lot))
                        res = FreshnessComparer.Absent(row, LotDocTitle(linkedIndexes, rows, row.Lot), null, FreshnessSource.Link);
                    else
                        res = FreshnessComparer.NotVerifiable(row);

                    // If two rows share a UID, the later result overwrites the earlier one, but
                    // TotalConsidered and the counters still include both rows.
                    snap.ByUid[row.Uid] = res;
                    // Any state other than these three adds to no counter except TotalConsidered.
                    switch (res.State)
                    {
                        case FreshnessState.Divergent: snap.DivergentCount++; break;
                        case FreshnessState.Missing: snap.MissingCount++; break;
                        case FreshnessState.Unverifiable:
                            snap.UnverifiableCount++;
                            if (!string.IsNullOrEmpty(row.Lot)) unverifiableLots.Add(row.Lot);
                            break;
                    }
                }

                // The set removes duplicates, and the list is sorted ignoring case.
                snap.UncoveredLots = unverifiableLots
                    .OrderBy(l => l, StringComparer.OrdinalIgnoreCase).ToList();
                snap.ScanSucceeded = true;
                sw.Stop();
                // The document count includes the active document.
                LogService.Info("Fraîcheur : {Docs} document(s) indexés, {Total} réservation(s), {Div} divergente(s), {Miss} absente(s), {Unv} invérifiable(s) en {Ms} ms",
                    nonNullIndexes.Count, snap.TotalConsidered, snap.DivergentCount,
                    snap.MissingCount, snap.UnverifiableCount, sw.ElapsedMilliseconds);
                return snap;
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "LinkFreshnessScanner.Scan failed");
                return FreshnessSnapshot.Failed();
            }
        }

        private static DocIndex BuildIndex(Autodesk.Revit.DB.Document doc)
        {
            var idx = new DocIndex
            {
                Title = SafeTitle(doc),
                SyncedAtUtc = SyncStampRegistry.TryReadUtc(doc),
                ByUid = new Dictionary<string, ReservationEntry>(StringComparer.OrdinalIgnoreCase)
            };
            // If the read throws, the index keeps whatever entries were added before the failure
            // and still takes part in the scan.
            try
            {
                // Host names are not resolved, and when two entries share a UID (ignoring case)
                // the last one read wins.
                foreach (var e in RevitReadService.ScanDocument(doc, resolveHostNames: false))
                    if (e != null && !string.IsNullOrEmpty(e.Uid)) idx.ByUid[e.Uid] = e;
            }
            catch (Exception ex)
            {
                LogService.Warning("Fraîcheur : indexation de {Doc} échouée ({Message})", idx.Title, ex.Message);
            }
            return idx;
        }

        /// <summary>
        /// Returns the title of the first link, in row order, that holds any row of the lot. For a
        /// covered lot one always exists, because coverage was computed from these same rows and
        /// links.
        /// </summary>
        private static string LotDocTitle(List<DocIndex> indexes, List<ReservationEntry> rows, string lot)
        {
            foreach (var r in rows)
                if (string.Equals(r.Lot, lot, StringComparison.OrdinalIgnoreCase))
                    foreach (var idx in indexes)
                        if (idx.ByUid.ContainsKey(r.Uid)) return idx.Title;
            return string.Empty;
        }

        private static string SafeTitle(Autodesk.Revit.DB.Document doc)
        {
            // Reading the title can throw; the scan then falls back to an empty string.
            try { return doc?.Title ?? string.Empty; } catch { return string.Empty; }
        }

        private sealed class DocIndex
        {
            public string Title;
            public DateTime? SyncedAtUtc;
            public Dictionary<string, ReservationEntry> ByUid;
        }
    }
}
