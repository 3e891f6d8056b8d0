using System;
using System.Collections.Generic;
using System.Linq;

namespace SynthesisCockpit.Services.Cloud.Logic.LotModels
{
    /// <summary>
    /// Side-effect-free action context read once by the coordinator per
    /// refresh (frame-independent): folder usable, a Revit document open,
    /// links signature-complete, any Revit write lock held.
    /// </summary>
    public sealed class ModelActionContext
    {
        public bool FolderUsable { get; set; }
        public bool HasDocument { get; set; }
        public bool LinksKnown { get; set; }
        public bool WritesBlocked { get; set; }
    }

    public sealed class ModelActionPlan
    {
        public List<ModelRow> Eligible { get; } = new List<ModelRow>();
        public List<(ModelRow Row, string Reason)> Skipped { get; } = new List<(ModelRow, string)>();
    }

    /// <summary>
    /// Pure per-row action eligibility + bulk skip reasons.
    /// Skip-reason keys are localization keys.
    /// </summary>
    public static class ModelRowRules
    {
        public const string SkipNotPublished = "Mdl_Skip_NotPublished";
        public const string SkipNoFile = "Mdl_Skip_NoFile";
        public const string SkipUpToDate = "Mdl_Skip_UpToDate";
        public const string SkipUseReplace = "Mdl_Skip_UseReplace";
        public const string SkipAlreadyLinked = "Mdl_Skip_AlreadyLinked";
        public const string SkipDownloadFirst = "Mdl_Skip_DownloadFirst";
        public const string SkipNotUntracked = "Mdl_Skip_NotUntracked";
        public const string SkipNoCandidate = "Mdl_Skip_NoCandidate";
        public const string SkipDuplicate = "Mdl_Skip_Duplicate";
        public const string SkipFolder = "Mdl_Skip_Folder";
        public const string SkipNoDocument = "Mdl_Skip_NoDocument";
        public const string SkipLinksUnknown = "Mdl_Skip_LinksUnknown";
        public const string SkipBlocked = "Mdl_Skip_Blocked";

        /// <summary>Local copy known AND the manifest current version equals the published one.</summary>
        public static bool IsLocalCurrent(ModelRow row)
            => row != null && row.Kind == ModelRowKind.Published
               && row.Local == LocalCopyState.Known
               && row.Model?.Current != null
               && row.LocalVersionNo == row.Model.Current.VersionNo;

        /// <summary>The published row an untracked link is replaceable by, if any.</summary>
        public static ModelRow CandidateRow(ModelRow row, IReadOnlyList<ModelRow> all)
        {
            if (row == null || row.Kind != ModelRowKind.Untracked
                || string.IsNullOrEmpty(row.ReplaceCandidateModelId) || all == null)
                return null;
            return all.FirstOrDefault(r => r.Kind == ModelRowKind.Published
                && r.Model != null && string.Equals(r.Model.Id,
                    row.ReplaceCandidateModelId, StringComparison.Ordinal));
        }

        /// <summary>Replace target already currently linked in another Revit entry.</summary>
        public static bool IsDuplicate(ModelRow row, IReadOnlyList<ModelRow> all)
        {
            var candidate = CandidateRow(row, all);
            if (candidate == null) return false;
            // A candidate already linked at its own path makes a replace a duplicate.
            if (candidate.Link == LinkState.Linked) return true;
            // Linked elsewhere by this very link type is not a duplicate; that is the link being
            // replaced.
            return candidate.Link == LinkState.LinkedElsewhere
                && candidate.LinkTypeId != row.LinkTypeId;
        }

        /// <summary>The reason key, or null when the action applies (single-row UI).</summary>
        public static string SkipReason(ModelAction action, ModelRow row,
            IReadOnlyList<ModelRow> all, ModelActionContext ctx)
        {
            // A null row gets the not-published key, so bulk plans always record a reason.
            if (row == null) return SkipNotPublished;
            ctx = ctx ?? new ModelActionContext();
            switch (action)
            {
                case ModelAction.Download:
                    if (row.Kind != ModelRowKind.Published) return SkipNotPublished;
                    // A reload-only row is checked before the file and up-to-date tests, because
                    // its local copy is already current and would otherwise skip as up to date.
                    if (IsReloadOnly(row)) return ReloadContextReason(ctx);
                    if (row.Model?.Current == null || row.Model.Current.FileDeleted)
                        return SkipNoFile;
                    if (IsLocalCurrent(row)) return SkipUpToDate;
                    // Download only needs the folder, not an open document.
                    if (!ctx.FolderUsable) return SkipFolder;
                    return null;
                case ModelAction.Link:
                    if (row.Kind != ModelRowKind.Published) return SkipNotPublished;
                    // Linked elsewhere points the user to Replace rather than adding a second
                    // link.
                    if (row.Link == LinkState.LinkedElsewhere) return SkipUseReplace;
                    if (row.Link == LinkState.Linked) return SkipAlreadyLinked;
                    if (!IsLocalCurrent(row)) return SkipDownloadFirst;
                    return ContextReason(ctx);
                case ModelAction.Replace:
                    if (row.Kind != ModelRowKind.Untracked) return SkipNotUntracked;
                    var cand = CandidateRow(row, all);
                    if (cand == null) return SkipNoCandidate;
                    if (IsDuplicate(row, all)) return SkipDuplicate;
                    // The replace needs the candidate's local copy to be current, not the
                    // untracked row's.
                    if (!IsLocalCurrent(cand)) return SkipDownloadFirst;
                    return ContextReason(ctx);
                default:
                    return SkipNotPublished;
            }
        }

        private static string ContextReason(ModelActionContext ctx)
        {
            // The order sets which key is reported when several conditions fail: the folder first,
            // then the write lock last.
            if (!ctx.FolderUsable) return SkipFolder;
            if (!ctx.HasDocument) return SkipNoDocument;
            if (!ctx.LinksKnown) return SkipLinksUnknown;
            if (ctx.WritesBlocked) return SkipBlocked;
            return null;
        }

        /// <summary>Reload needs no folder gate: only an open document, known
        /// links and no write lock.</summary>
        private static string ReloadContextReason(ModelActionContext ctx)
        {
            if (!ctx.HasDocument) return SkipNoDocument;
            if (!ctx.LinksKnown) return SkipLinksUnknown;
            if (ctx.WritesBlocked) return SkipBlocked;
            return null;
        }

        /// <summary>A published, linked, loaded row flagged not reloaded whose local copy is current.</summary>
        public static bool IsReloadOnly(ModelRow row)
            => row != null && row.Kind == ModelRowKind.Published
               && row.Link == LinkState.Linked && row.LinkTypeId.HasValue
               && row.NotReloaded && !row.LinkUnloaded
               && IsLocalCurrent(row);

        /// <summary>Bulk plan: eligible vs skipped-with-reason.</summary>
        public static ModelActionPlan Plan(ModelAction action,
            IEnumerable<ModelRow> checkedRows, IReadOnlyList<ModelRow> all,
            ModelActionContext ctx)
        {
            var plan = new ModelActionPlan();
            if (checkedRows == null) return plan;
            foreach (var row in checkedRows)
            {
                var reason = SkipReason(action, row, all, ctx);
                if (reason == null) plan.Eligible.Add(row);
                else plan.Skipped.Add((row, reason));
            }
            return plan;
        }

        /// <summary>Whether a model table row may be checked for a BULK operation:
        /// published rows always; untracked rows only when they have a distinct
        /// published replace candidate.</summary>
        public static bool IsCheckable(ModelRow row, IReadOnlyList<ModelRow> all)
        {
            if (row == null) return false;
            if (row.Kind == ModelRowKind.Published) return true;
            // Untracked rows need a candidate that isn't a duplicate; this mirrors the Replace
            // checks up to the local-copy test.
            return CandidateRow(row, all) != null && !IsDuplicate(row, all);
        }

        /// <summary>Localization key explaining why a row cannot be checked
        /// (tooltip), or null when it can.</summary>
        public static string UncheckableReason(ModelRow row, IReadOnlyList<ModelRow> all)
        {
            if (IsCheckable(row, all)) return null;
            // A null row is reported with the not-published key.
            if (row == null || row.Kind == ModelRowKind.Published) return SkipNotPublished;
            // the key is reused as a tooltip explanation on purpose
            if (CandidateRow(row, all) != null) return SkipDuplicate;
            return SkipNoCandidate;
        }

        /// <summary>Stable key for checked state across snapshot refreshes:
        /// model id for published rows, link type id (else path) for untracked
        /// rows — never row identity, which Refresh rebuilds each time.</summary>
        public static string RowKey(ModelRow row)
        {
            if (row == null) return "";
            // An untracked row with neither type id nor path gets "l:", so all such rows share one
            // key.
            return row.Kind == ModelRowKind.Published
                ? "m:" + row.Model?.Id
                : "l:" + (row.LinkTypeId?.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    ?? row.LinkPath ?? "");
        }
    }
}
