/*
 * Reads fields from an event's JSON payload without throwing on missing or mistyped values. A null
 * payload yields null, false or an empty list. Str is the base accessor: it accepts only string
 * tokens, trims them, and returns null for blank. Int accepts only integer tokens between 0 and
 * int.MaxValue. QuoteText, SyncCounters and DecisionOutcome build on these accessors, and
 * IsValidationReset uses WasLocked for delete requests.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Extraction centralis&#xE9;e du payload d&#x27;un &#xE9;v&#xE9;nement.
    /// Lecture seule, sans r&#xE9;seau.
    /// </summary>
    internal static class EventPayload
    {
        /// <summary>
        /// The order sets priority: the first non-blank string wins. For example, text "  " with
        /// comment "ok" gives "ok".
        /// </summary>
        static readonly string[] QuoteKeys = { "text", "comment", "reason" };
        /// <summary>
        /// This order is the order SyncCounters returns.
        /// </summary>
        static readonly string[] CounterKeys = { "scanned", "created", "updated",
                                                 "identity_updated", "deleted", "rejected" };
        /// <summary>Champs de model_synced exposables en contr&#xF4;les m&#xE9;tier.</summary>
        static readonly HashSet<string> KnownFields = new HashSet<string>
        {
            "number", "level", "host_type", "host_name", "grid_ref",
            "bottom_above_level_mm", "author_doc_title"
        };

        /// <summary>
        /// Matching is case-sensitive, since the set uses the default string comparer.
        /// </summary>
        public static bool IsKnownField(string field)
            => field != null && KnownFields.Contains(field);

        /// <summary>text/comment/reason, dans cet ordre.</summary>
        public static string QuoteText(JObject p)
        {
            foreach (var k in QuoteKeys)
            {
                var v = Str(p, k);
                if (v != null) return v;
            }
            return null;
        }

        /// <summary>Vrai seulement si wasLocked est le bool&#xE9;en true.</summary>
        public static bool WasLocked(JObject p)
        {
            var t = p?["wasLocked"];
            // A string "true" or the number 1 gives false: only a real boolean token counts.
            return t != null && t.Type == JTokenType.Boolean && (bool)t;
        }

        public static string Str(JObject p, string key)
        {
            var t = p?[key];
            // A number or boolean under the key gives null rather than being converted to text.
            if (t == null || t.Type != JTokenType.String) return null;
            var s = ((string)t)?.Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// Entier attendu non n&#xE9;gatif (compteurs, mm). Un &#x27;{}&#x27;, une cha&#xEE;ne ou une
        /// valeur h&#xE9;t&#xE9;rog&#xE8;ne retombent &#224; null : l&#x27;absence, jamais 0.
        /// </summary>
        public static int? Int(JObject p, string key)
        {
            var t = p?[key];
            // A float such as 3.0 is not an Integer token and gives null.
            if (t == null || t.Type != JTokenType.Integer) return null;
            long v = (long)t;
            // For example, -1 or 3000000000 give null, and 5 gives 5.
            return (v >= 0 && v <= int.MaxValue) ? (int?)v : null;
        }

        /// <summary>
        /// Compteurs de synchro pr&#xE9;sents, dans l&#x27;ordre d&#x27;affichage.
        /// </summary>
        public static List<KeyValuePair<string, int>> SyncCounters(JObject p)
        {
            var list = new List<KeyValuePair<string, int>>();
            if (p == null) return list;
            foreach (var k in CounterKeys)
            {
                var v = Int(p, k);
                // Absent or invalid counters are left out rather than listed as 0.
                if (v.HasValue) list.Add(new KeyValuePair<string, int>(k, v.Value));
            }
            return list;
        }

        /// <summary>
        /// decisionOutcome d&#xE9;riv&#xE9; d&#x27;un &#233;v&#xE9;nement de d&#xE9;cision (jamais de champ
        /// serveur).
        /// </summary>
        public static string DecisionOutcome(string type, JObject p)
        {
            // Other event types give null even if they carry "to".
            if (type != "syn_decision" && type != "str_decision") return null;
            // Matching ignores case: "Approved" gives "approved". Any other value gives null.
            switch (Str(p, "to")?.ToLowerInvariant())
            {
                case "approved":
                    return "approved";
                case "rejected":
                    return "rejected";
                case "pending":
                    return "pending";
                default:
                    return null;
            }
        }

        public static bool IsValidationReset(string type, JObject p)
        {
            switch (type)
            {
                case "geometry_changed":
                case "modification_accepted":
                    return true;
                case "delete_requested":
                    // A delete request resets validation only when its payload has wasLocked set
                    // to boolean true.
                    return WasLocked(p);
                default:
                    return false;
            }
        }
    }
}
