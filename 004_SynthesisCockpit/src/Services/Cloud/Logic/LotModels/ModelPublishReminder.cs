using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SynthesisCockpit.Services.Cloud.Logic.LotModels
{
    /// <summary>
    /// Pure publish-reminder rule (reminder-banner spec):
    /// the publish state of ONE lot and the show/hide decision for the banner.
    /// </summary>
    public static class ModelPublishReminder
    {
        public const int DefaultThreshold = 10;
        public const int MinThreshold = 1;
        public const int MaxThreshold = 1000;

        /// <summary>The threshold from the studio settings.json, defaulting.</summary>
        public static int Threshold(JObject settings)
        {
            var jt = settings?["modelAlertThreshold"];
            if (jt == null) return DefaultThreshold;
            double v;
            // An integer token is read as long before the range check, so a value like 5000000000
            // is rejected by the bounds rather than wrapping in an int cast.
            if (jt.Type == JTokenType.Integer) v = (long)jt;
            else if (jt.Type == JTokenType.Float) v = (double)jt;
            else return DefaultThreshold; // not a number
            // A fractional value such as 12.5 is rejected as a whole, not rounded; 12.0 passes and
            // becomes 12.
            if (double.IsNaN(v) || double.IsInfinity(v) || Math.Floor(v) != v) return DefaultThreshold;
            // Out-of-range values fall back to the default instead of clamping, so 0 or 1001 give
            // 10, not 1 or 1000.
            if (v < MinThreshold || v > MaxThreshold) return DefaultThreshold;
            return (int)v;
        }

        /// <summary>
        /// The publish state of one lot — the newest ACTIVE model's current
        /// version vs its published changes — or null when the lot has no
        /// active model and no changes (nothing to remind about).
        /// A lot whose only models are retired yields null.
        /// </summary>
        public static LotPublishState ForLot(LotModelsSnapshot snap, string lotCode)
        {
            // A blank lot code never matches anything; lot codes compare trimmed and
            // case-insensitively on both sides.
            if (snap == null || string.IsNullOrWhiteSpace(lotCode)) return null;
            var target = lotCode.Trim();

            // The lot's newest active model with a current version.
            var newest = snap.Models
                .Where(m => m != null && !m.IsRetired
                    && string.Equals(m.LotCode?.Trim(), target, StringComparison.OrdinalIgnoreCase)
                    && m.Current != null)
                .Select(m => (Model: m, Ver: m.Current))
                .OrderByDescending(x => x.Ver.UploadedAtUtc ?? DateTime.MinValue)
                .ThenByDescending(x => x.Ver.VersionNo)
                .FirstOrDefault();

            // The tuple default has a null Model, so this tests whether any active model with a
            // current version matched.
            if (newest.Model != null)
            {
                int? changed = snap.ChangedSince(newest.Model.Id, newest.Ver.VersionNo);
                // An unknown change count hides the reminder rather than showing zero or a guessed
                // number.
                if (changed == null) return null; // offline / incomplete — never fake a count
                return new LotPublishState
                {
                    LotCode = newest.Model.LotCode,
                    Changed = changed.Value,
                    ModelName = newest.Model.Name,
                    VersionNo = newest.Ver.VersionNo,
                    VersionDateUtc = newest.Ver.UploadedAtUtc,
                    BaselineKey = newest.Ver.Id ?? newest.Model.Id + "#" + newest.Ver.VersionNo,
                };
            }

            // No active model: changes are recorded lot-wide.
            var orphan = snap.Changes.FirstOrDefault(c => c != null && c.ModelId == null
                && string.Equals(c.LotCode?.Trim(), target, StringComparison.OrdinalIgnoreCase));
            // Only the first lot-wide change record is used; a lot with neither an active model
            // nor such a record yields no state.
            if (orphan == null) return null;
            return new LotPublishState
            {
                LotCode = orphan.LotCode,
                NeverPublished = true,
                Changed = orphan.ChangedReservations,
                BaselineKey = "none",
            };
        }

        /// <summary>
        /// Show the banner only when the count grew past the baseline (or
        /// crossed the threshold for the first time). A smaller count is
        /// silent; a fresh publish (new baseline) shows once if still ≥ threshold.
        /// </summary>
        public static bool ShouldShow(LotPublishState state, int threshold, ReminderMemory memory)
        {
            // A threshold below 1 is raised to 1, so a count of zero never shows the banner.
            if (state == null || state.Changed < Math.Max(MinThreshold, threshold)) return false;
            // The baseline key changes with each new published version, so a publish resets the
            // memory and the next crossing shows once.
            if (memory == null || !string.Equals(memory.BaselineKey, state.BaselineKey, StringComparison.Ordinal))
                return true; // first crossing (or reset by a publish): nag once
            // With the same baseline, only growth shows: last shown 12, now 12 or 11 stays silent,
            // 13 shows.
            return state.Changed > memory.LastShownCount;
        }
    }
}
