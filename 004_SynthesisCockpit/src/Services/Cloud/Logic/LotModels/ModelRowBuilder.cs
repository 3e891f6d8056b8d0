using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SynthesisCockpit.Services.Cloud.Logic.LotModels
{
    /// <summary>
    /// A loaded/unloaded Revit link flattened for the pure builder
    /// (RevitLinkType + its top-level RevitLinkInstance, paths normalized by
    /// the caller).
    /// </summary>
    public sealed class DocLink
    {
        public long TypeId { get; set; }
        public string Path { get; set; } // normalized (ModelFileLayout.NormalizePath)
        public bool IsLoaded { get; set; }
        /// <summary>Normalized lot codes of the type's instances
        /// (order independent; at most one used).</summary>
        public IReadOnlyCollection<string> LotCodesInside { get; set; } = new string[0];
    }

    /// <summary>One row of the unified models table.</summary>
    public sealed class ModelRow
    {
        public ModelRowKind Kind { get; set; }
        public string LotCode { get; set; }
        public LotModel Model { get; set; }
        public LocalCopyState Local { get; set; }
        public int? LocalVersionNo { get; set; }
        public LinkState Link { get; set; }
        public long? LinkTypeId { get; set; }
        public string LinkPath { get; set; }
        public LinkLight Light { get; set; }
        public int? UnpublishedChanges { get; set; }
        public string ReplaceCandidateModelId { get; set; }
        public bool NotReloaded { get; set; }
        public bool LinkUnloaded { get; set; }
    }

    /// <summary>
    /// Pure row builder for the synthesis-models unified table:
    /// published models ⨝ local copies, linked into the current Revit
    /// file, replace candidates for untracked links.
    /// </summary>
    public static class ModelRowBuilder
    {
        /// <summary>
        /// Only one trailing suffix is stripped: "A_v3 - copy" loses " - copy" but keeps "_v3".
        /// </summary>
        private static readonly Regex SuffixRx = new Regex(
            @"(_v\d+| \(v\d+\)| - copie| - copy)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <param name="links">Type-level (signature equality ran in the caller);
        /// unloaded links included.</param>
        /// <param name="probe">path → (exists, sizeBytes).</param>
        public static IReadOnlyList<ModelRow> Build(
            LotModelsSnapshot snapshot,
            ModelsManifest manifest,
            string folder,
            IReadOnlyList<DocLink> links,
            Func<string, (bool Exists, long Size)> probe)
        {
            // Retired models neither produce rows nor serve as replace candidates.
            var active = snapshot.Models.Where(m => !m.IsRetired).ToList();
            links = links ?? new List<DocLink>();
            manifest = manifest ?? new ModelsManifest();
            var rows = new List<ModelRow>();
            // Each link matches at most one model, so two models resolving to the same path leave
            // the second unlinked.
            var matchedLinks = new HashSet<DocLink>();
            var publishedNoLink = new List<ModelRow>();

            // Pass 1: every published & active model.
            foreach (var m in active.OrderBy(m => m.LotCode ?? "", StringComparer.OrdinalIgnoreCase)
                .ThenBy(m => m.Name ?? "", StringComparer.OrdinalIgnoreCase))
            {
                var row = new ModelRow { Kind = ModelRowKind.Published, LotCode = m.LotCode, Model = m };
                var entry = manifest.Find(m.Id);
                var relative = ModelFileLayout.LocalRelativePath(m.LotCode, m.Name);
                // manifest path first, else deterministic convention;
                // a manifest path that escapes the folder falls through to
                // the convention.
                if (entry != null && !string.IsNullOrEmpty(entry.RelativePath)
                    && ModelFileLayout.ResolveInFolder(folder, entry.RelativePath) == null)
                    entry = null;
                string local = entry != null && !string.IsNullOrEmpty(entry.RelativePath)
                    ? ModelFileLayout.ResolveInFolder(folder, entry.RelativePath) : null;
                if (local == null)
                    local = ModelFileLayout.ResolveInFolder(folder, relative)
                        ?? Path.Combine(folder, relative);
                var (exists, size) = probe(local);
                if (entry != null)
                {
                    if (!exists)
                    {
                        row.Local = LocalCopyState.Absent; // stale manifest entry
                    }
                    else if (size == entry.SizeBytes)
                    {
                        row.Local = LocalCopyState.Known;
                        row.LocalVersionNo = entry.VersionNo;
                    }
                    else
                    {
                        row.Local = LocalCopyState.Unknown;
                    }
                }
                else
                {
                    row.Local = exists ? LocalCopyState.Unknown : LocalCopyState.Absent;
                }

                var normLocal = ModelFileLayout.NormalizePath(local);
                var link = links.FirstOrDefault(l => !matchedLinks.Contains(l)
                    && ModelFileLayout.NormalizePath(l.Path) == normLocal);
                if (link != null)
                {
                    matchedLinks.Add(link);
                    row.Link = LinkState.Linked;
                    row.LinkTypeId = link.TypeId;
                    row.LinkPath = link.Path;
                    // An unloaded link is grey and skips the version light and unpublished-change
                    // lookup.
                    if (!link.IsLoaded)
                    {
                        row.LinkUnloaded = true;
                        row.Light = LinkLight.Grey;
                        rows.Add(row);
                        continue;
                    }
                    int current = m.Current?.VersionNo ?? 0;
                    // Without a known local version the change count is null and the light rule
                    // gets no number.
                    int? changed = row.LocalVersionNo.HasValue
                        ? snapshot.ChangedSince(m.Id, row.LocalVersionNo.Value) : null;
                    row.Light = LinkLightRule.Compute(true, row.LocalVersionNo, current, changed);
                    // Unpublished changes are reported only on a green light, and only when the
                    // count is known and above zero.
                    if (row.Light == LinkLight.Green && m.Current != null)
                    {
                        var unpub = snapshot.ChangedSince(m.Id, m.Current.VersionNo);
                        if (unpub.HasValue && unpub.Value > 0) row.UnpublishedChanges = unpub.Value;
                    }
                }
                else
                {
                    row.Link = LinkState.NotLinked;
                    row.Light = LinkLight.None;
                    publishedNoLink.Add(row);
                }
                rows.Add(row);
            }

            // Pass 2: Untracked links (and replace candidates).
            var untracked = new List<ModelRow>();
            // Untracked links are sorted by path so the row order stays stable between refreshes.
            foreach (var link in links.Where(l => !matchedLinks.Contains(l))
                .OrderBy(l => l.Path ?? "", StringComparer.OrdinalIgnoreCase))
            {
                var candidate = ReplaceCandidate(active, link);
                untracked.Add(new ModelRow
                {
                    Kind = ModelRowKind.Untracked,
                    LinkTypeId = link.TypeId,
                    LinkPath = link.Path,
                    Link = LinkState.Linked,
                    Light = LinkLight.Grey,
                    Local = LocalCopyState.Unknown,
                    ReplaceCandidateModelId = candidate?.Id,
                });
            }
            // A published model whose candidate is already a distinct linked row
            // is "linked elsewhere" on the model side too.
            foreach (var p in publishedNoLink)
            {
                var dup = untracked.FirstOrDefault(
                    u => u.ReplaceCandidateModelId == p.Model.Id);
                // Only the first untracked link naming this model is recorded as where it is
                // linked.
                if (dup != null)
                {
                    p.Link = LinkState.LinkedElsewhere;
                    p.LinkTypeId = dup.LinkTypeId;
                    p.LinkPath = dup.LinkPath;
                    p.Light = LinkLight.None;
                }
            }
            // Published rows come first in lot then name order, followed by untracked rows.
            var all = new List<ModelRow>(rows);
            all.AddRange(untracked);
            return all;
        }

        /// <summary>
        /// Name heuristic with a document fallback: strip common
        /// revision suffixes; if exactly one active model has that stem, it is
        /// the candidate. Several stem matches are ambiguous. With no stem
        /// match, fall back to the document traceability: when the instances
        /// inside the link carry exactly one shared lot code, the candidate is
        /// the single active model published under that lot. Ambiguity stays
        /// null (no guessing).
        /// </summary>
        private static LotModel ReplaceCandidate(
            List<LotModel> active, DocLink link)
        {
            string stem = Path.GetFileNameWithoutExtension(link.Path ?? "") ?? "";
            string stripped = SuffixRx.Replace(stem, "");
            var byStem = active
                .Where(m =>
                {
                    string mStem = Path.GetFileNameWithoutExtension(m.Name ?? "") ?? "";
                    return string.Equals(mStem, stripped, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(mStem, stem, StringComparison.OrdinalIgnoreCase);
                })
                .ToList();
            if (byStem.Count == 1) return byStem[0];
            // Two or more stem matches stop here, even when the lot codes inside the link would
            // single one out.
            if (byStem.Count > 1) return null; // ambiguous stem: no traceability fallback

            // Blank codes are dropped and duplicates merged ignoring case, so {"A1","a1"} counts
            // as one lot.
            var lots = (link.LotCodesInside ?? new string[0])
                .Where(c => !string.IsNullOrEmpty(c)).Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (lots.Count != 1) return null;
            var byLot = active
                .Where(m => string.Equals(m.LotCode, lots[0], StringComparison.OrdinalIgnoreCase))
                .ToList();
            // One lot carrying several active models can not be disambiguated
            // by document alone either (e.g. published PDF vs DWG) -- no guess.
            return byLot.Count == 1 ? byLot[0] : null;
        }
    }
}
