using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SynthesisCockpit.Services.Cloud.Logic.LotModels
{
    /// <summary>
    /// The typed model grammar. NO user-visible string is constant here: each cell carries
    /// the <i>key</i> of a text literal (<c>Mdl_*</c>, fr/en/it) resolved by the host's text
    /// resources. Counts ride as runtime arguments of the original template.
    ///
    /// The cells:
    ///   — Local row → the loaded version as number (v4); absent file; local copy unknown.
    ///   — Link row → link state: Not linked / Linked / Linked elsewhere / Untracked / Unknown.
    ///   — Version row → #no · ind. · date · uploader; file gone → "file deleted".
    ///   — Light → the REASON collapsed to its most important cause; counts of one kind
    ///     aggregate to xN.
    /// </summary>
    public static class ModelRowText
    {
        // Semantic cells (fr/en/it in the text resources, Mdl_*).
        public const string LocalAbsent    = "Mdl_Local_Absent";
        public const string LocalUnknown   = "Mdl_Local_Unknown";
        public const string LinkNotLinked  = "Mdl_Link_NotLinked";
        public const string LinkLinked     = "Mdl_Link_Linked";
        public const string LinkElsewhere  = "Mdl_Link_Elsewhere";
        public const string LinkUntracked  = "Mdl_Link_Untracked";
        public const string LinkUnknown    = "Mdl_Link_Unknown";
        public const string VersionNoFile  = "Mdl_Version_FileDeleted";
        public const string LightGreen     = "Mdl_Light_Green";
        public const string LightOneBehind   = "Mdl_Light_OneBehind";
        public const string LightNBehind     = "Mdl_Light_NBehind";
        public const string LightOneChanged  = "Mdl_Light_OneChanged";
        public const string LightNChanged    = "Mdl_Light_NChanged";
        public const string LightGreyUntracked = "Mdl_Light_GreyUntracked";
        public const string LightGreyUnknown   = "Mdl_Light_GreyUnknown";
        public const string StateNotReloaded   = "Mdl_State_NotReloaded";
        public const string StateLinkUnloaded  = "Mdl_State_LinkUnloaded";
        public const string StateLocalMissing  = "Mdl_State_LocalMissing";
        /// <summary>Unpublished changes — one, or many with the count as argument.</summary>
        public const string UnpublishedOne  = "Mdl_UnpublishedChanges1";
        public const string UnpublishedMany = "Mdl_UnpublishedChanges";

        /// <summary>"v4": invariant by construction (nobody localises v4), used by both columns.</summary>
        public static string VersionNumber(int versionNo) =>
            "v" + versionNo.ToString(CultureInfo.InvariantCulture);

        /// <summary>A version cell: "v4 · C2 · 10/05 · uploader" — number first, indice shown raw,
        /// uploadedAt rendered in the given zone (local zone when none is given).
        /// The uploader is trimmed and empties are tolerated.
        /// </summary>
        public static string VersionLabel(LotModelVersion v, string uploaderName, TimeZoneInfo zone)
        {
            // A null version yields an empty cell rather than a bare "v0", so callers need no null
            // check before joining.
            if (v == null) return string.Empty;
            // Indice and uploader are document/user values, so no culture in this method:
            // the date is formatted with InvariantCulture and the join is data-only.
            var parts = new List<string> { VersionNumber(v.VersionNo) };
            // Indice is trimmed and shown raw; a blank or whitespace-only indice adds no segment,
            // so no doubled separator appears.
            if (!string.IsNullOrWhiteSpace(v.Indice)) parts.Add(v.Indice.Trim());
            if (v.UploadedAtUtc.HasValue)
            {
                // UploadedAtUtc is re-stamped as Utc because a deserialised value may carry
                // Unspecified kind, which ConvertTimeFromUtc would otherwise reject or misread.
                var local = TimeZoneInfo.ConvertTimeFromUtc(
                    DateTime.SpecifyKind(v.UploadedAtUtc.Value, DateTimeKind.Utc),
                    zone ?? TimeZoneInfo.Local);
                // Day/month only, e.g. 23:30 UTC on 9 May shown in UTC+2 becomes "10/05": the zone
                // can move the date across midnight.
                parts.Add(local.ToString("dd/MM", CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrWhiteSpace(uploaderName)) parts.Add(uploaderName.Trim());
            // Only present parts are joined, e.g. number and uploader alone give "v4 ·
            // Alice"-style two-part cells.
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// The document's local version as a cell parameter — the same "v4" as the remote
        /// list, not a status phrase. Null for absent / unknown / not a model row; the caller
        /// supplies the "—" for those.
        /// </summary>
        public static string LocalLiteral(ModelRow row) =>
            row != null && row.Kind == ModelRowKind.Published && row.Local == LocalCopyState.Known && row.LocalVersionNo.HasValue
                ? VersionNumber(row.LocalVersionNo.Value)
                : null;

        /// <summary>Which LOCAL meta-state the cell states instead of a number — null when
        /// a number is shown (or when the row has no local column at all, e.g. untracked).</summary>
        public static string LocalKey(ModelRow row)
        {
            if (row == null || row.Kind != ModelRowKind.Published) return null;
            switch (row.Local)
            {
                case LocalCopyState.Absent:  return LocalAbsent;
                case LocalCopyState.Unknown: return LocalUnknown;
                // A Known copy with no version stamp is reported as Unknown, because a number
                // cannot be compared with the published list.
                default:                     // Known but unstamped (manual copy) = not comparable
                    return row.LocalVersionNo.HasValue ? null : LocalUnknown;
            }
        }

        /// <summary>The link cell key — Unknown when the row is missing or the links are not
        /// enumerated yet, Untracked for untracked rows.</summary>
        public static string LinkKey(ModelRow row, bool linksKnown)
        {
            if (row == null) return LinkUnknown;
            if (row.Kind == ModelRowKind.Untracked) return LinkUntracked;
            // Until links are enumerated every model row reads Unknown; returning NotLinked here
            // would state an absence that was never checked.
            if (!linksKnown) return LinkUnknown;   // not enumerated yet — never claim NotLinked
            switch (row.Link)
            {
                case LinkState.Linked:          return LinkLinked;
                case LinkState.LinkedElsewhere: return LinkElsewhere;
                // Any other link state, including unset values, falls back to NotLinked once links
                // are known.
                default:                        return LinkNotLinked;
            }
        }

        /// <summary>The reason for the row's light, COLLAPSED to its most important
        /// cause. The text literals come back so the UI composes the decorated segment;
        /// the count is an argument of the original template.
        /// The count uses <see cref="LotModelsSnapshot.ChangedSince"/>.</summary>
        public static IReadOnlyList<TextPart> LightReason(ModelRow row, LotModelsSnapshot snapshot)
        {
            var reasons = new List<TextPart>();
            if (row == null) return reasons;

            // Reality before metadata: an unloaded LINK is a blocking state, not a
            // modifier — the user must see "Unload".
            if (row.LinkUnloaded && row.Kind == ModelRowKind.Published && row.Link == LinkState.Linked)
            {
                reasons.Add(new TextPart(StateLinkUnloaded));
                return reasons;
            }

            // NotReloaded is a reason no matter how the light computed — the doc differs from
            // the CDE, which is the more urgent fact.
            if (row.NotReloaded) { reasons.Add(new TextPart(StateNotReloaded)); return reasons; }

            // None, Green and Grey each end here with at most one reason; only the remaining
            // lights reach the counting below.
            switch (row.Light)
            {
                case LinkLight.None:  return reasons;
                case LinkLight.Green: reasons.Add(new TextPart(LightGreen)); return reasons;
                case LinkLight.Grey:
                    if (row.Kind == ModelRowKind.Untracked) reasons.Add(new TextPart(LightGreyUntracked));
                    else if (row.Local == LocalCopyState.Absent) reasons.Add(new TextPart(StateLocalMissing));
                    else reasons.Add(new TextPart(LightGreyUnknown));
                    return reasons;
            }

            // Other lights: compose every condition that lights — behind the CDE
            // (1 = precise, N = aggregated), then changed since what you have (1 = precise).
            var latest = row.Model?.Current?.VersionNo ?? 0;
            // Behind is latest minus local, e.g. published v7 and local v4 give 3 and the
            // aggregated NBehind with argument 3; zero or negative adds nothing.
            var behind = row.LocalVersionNo.HasValue ? latest - row.LocalVersionNo.Value : 0;
            if (behind == 1) reasons.Add(new TextPart(LightOneBehind));
            else if (behind > 1) reasons.Add(new TextPart(LightNBehind, behind));

            // The changed count needs both a local stamp and a snapshot; without either it stays
            // null and no changed reason is added.
            var changed = row.LocalVersionNo.HasValue && snapshot != null
                ? snapshot.ChangedSince(row.Model?.Id, row.LocalVersionNo.Value)
                : (int?)null;
            if (changed == 1) reasons.Add(new TextPart(LightOneChanged));
            else if (changed > 1) reasons.Add(new TextPart(LightNChanged, changed.Value));

            return reasons;
        }

        /// <summary>The unpublished-changes cell text (null when shown under NotReloaded).</summary>
        public static TextPart Unpublished(ModelRow row)
        {
            // NotReloaded and unloaded rows already state their blocking reason, so the
            // unpublished cell stays empty for them.
            if (row == null || row.NotReloaded || row.LinkUnloaded) return null;
            // Null, zero and negative counts all mean nothing to show.
            if (!row.UnpublishedChanges.HasValue || row.UnpublishedChanges.Value <= 0) return null;
            if (row.UnpublishedChanges.Value == 1) return new TextPart(UnpublishedOne);
            return new TextPart(UnpublishedMany, row.UnpublishedChanges.Value);
        }
    }
}
