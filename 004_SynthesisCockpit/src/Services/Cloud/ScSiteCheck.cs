/*
 * Builds a site-check record from a server JSON row, reading each text field through a
 * type-checked helper, so non-string values become null instead of being cast. Photo keys are
 * copied in order, and thumbnail keys are paired with them by index. The photo count is taken from
 * the row or recomputed from the keys. DateOf accepts either a native date token or a date string.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Contrôle chantier d'une réservation, miroir des routes site.* du serveur.
    /// </summary>
    internal sealed class ScSiteCheck
    {
        public string Id;
        public string ReservationId;
        public string Number;
        public string LotCode;
        public string Level;
        public string HostName;
        public string Status;
        public int Photos;
        public string CheckedBy;
        public DateTime? CheckedAt;
        public string Note;
        public string RequestId;

        /// <summary>Clés serveur des photos, dans l'ordre reçu.</summary>
        public List<string> PhotoKeys = new List<string>();

        /// <summary>Clés des miniatures — parallèle à PhotoKeys ; null là où la miniature manque.</summary>
        public List<string> ThumbKeys = new List<string>();

        public static ScSiteCheck From(JObject j)
        {
            if (j == null) return null;
            var s = new ScSiteCheck
            {
                Id = S(j, "id"),
                ReservationId = S(j, "reservation_id"),
                Number = S(j, "number"),
                LotCode = S(j, "lot_code"),
                Level = S(j, "level"),
                HostName = S(j, "host_name"),
                Status = S(j, "status"),
                CheckedBy = S(j, "checked_by"),
                CheckedAt = DateOf(j["checked_at"]),
                Note = S(j, "note"),
                RequestId = S(j, "request_id")
            };
            // Non-string entries are kept as null placeholders so positions stay aligned with
            // thumb_keys; a missing or non-array photo_keys gives an empty list.
            foreach (var t in (j["photo_keys"] as JArray ?? new JArray()))
                s.PhotoKeys.Add(t.Type == JTokenType.String ? (string)t : null);
            var thumbs = j["thumb_keys"] as JArray;
            // Thumbnails are used only when both arrays have the same length; with 3 photo keys
            // and 2 thumb keys, every ThumbKeys entry is null, so ThumbKeys always has
            // PhotoKeys.Count entries.
            bool aligned = thumbs != null && thumbs.Count == s.PhotoKeys.Count;
            for (int i = 0; i < s.PhotoKeys.Count; i++)
            {
                string k = null;
                if (aligned && thumbs[i].Type == JTokenType.String) k = (string)thumbs[i];
                s.ThumbKeys.Add(string.IsNullOrWhiteSpace(k) ? null : k);
            }
            // Sans compteur entier, on compte les clés de photos non vides.
            var ph = j["photos"];
            // A negative integer count is clamped to 0; without an integer, keys ["a", null, " "]
            // count as 1.
            if (ph != null && ph.Type == JTokenType.Integer) s.Photos = Math.Max(0, (int)ph);
            else
            {
                s.Photos = 0;
                foreach (var k in s.PhotoKeys) if (!string.IsNullOrWhiteSpace(k)) s.Photos++;
            }
            return s;
        }

        /// <summary>
        /// Returns null for a missing key or any non-string token, so a number in a text column is
        /// never converted.
        /// </summary>
        private static string S(JObject j, string key)
        {
            var t = j[key];
            return t != null && t.Type == JTokenType.String ? (string)t : null;
        }

        private static DateTime? DateOf(JToken t)
        {
            if (t == null) return null;
            if (t.Type == JTokenType.Date) return (DateTime)t;
            DateTime d;
            // Strings are parsed with the invariant culture; a value without an offset is taken as
            // UTC, and one with an offset is adjusted to UTC. Unparseable strings and other token
            // types fall through to null.
            if (t.Type == JTokenType.String
                && DateTime.TryParse((string)t, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                    out d))
                return d;
            return null;
        }
    }
}
