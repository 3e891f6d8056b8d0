using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>
    /// Filtre serveur du fil. Type/acteur/r&#xE9;servation se combinent en AND ;
    /// since/until sont des jours LOCAUX &#xE0; 00:00 converties en UTC.
    /// </summary>
    internal sealed class EventQuery
    {
        public string Type { get; set; }
        public string ActorId { get; set; }
        public string ReservationId { get; set; }
        public DateTime? Since { get; set; }
        public DateTime? Until { get; set; }

        /// <summary>
        /// Faux si aucun crit&#xE8;re n&#x27;est saisi.
        /// </summary>
        public bool HasAnyFilter
        {
            get
            {
                // Whitespace-only text fields do not count as filters.
                return !IsBlank(Type) || !IsBlank(ActorId) || !IsBlank(ReservationId)
                       || Since.HasValue || Until.HasValue;
            }
        }

        /// <summary>Copie normalis&#xE9;e : Since &gt; Until &#xE9;change les deux.</summary>
        public EventQuery Normalized()
        {
            // A shallow copy is enough because every member is a string or a nullable value, so
            // the caller's query is never changed.
            var copy = (EventQuery)MemberwiseClone();
            if (copy.Since.HasValue && copy.Until.HasValue
                && copy.Until.Value.Date < copy.Since.Value.Date)
            {
                var t = copy.Since;
                copy.Since = copy.Until;
                copy.Until = t;
            }
            return copy;
        }

        static bool IsBlank(string s) => string.IsNullOrWhiteSpace(s);
    }

    /// <summary>
    /// Corps de l&#x27;action cloud &#xAB;&#xA0;events&#xA0;&#xBB; : projectId + filtres
    /// optionnels + cursor opaque + page. Filtres vides omis, jamais null&#xA0;; seul
    /// Type est une liste (un seul type aujourd&#x27;hui).
    /// </summary>
    internal static class EventQueryBuilder
    {
        public static JObject Build(string projectId, EventQuery query,
                                    string cursor, int pageSize, TimeZoneInfo zone)
        {
            var q = (query ?? new EventQuery()).Normalized();
            // The page size is clamped to 1..200; for example, 0 becomes 1 and 500 becomes 200.
            int page = pageSize < 1 ? 1 : pageSize > 200 ? 200 : pageSize;

            var body = new JObject
            {
                ["action"] = "events",
                ["projectId"] = projectId,
                ["pageSize"] = page
            };
            if (!string.IsNullOrEmpty(cursor)) body["cursor"] = cursor;
            if (!string.IsNullOrWhiteSpace(q.Type))
                body["types"] = new JArray(q.Type.Trim());
            if (!string.IsNullOrWhiteSpace(q.ActorId))
                body["actorId"] = q.ActorId.Trim();
            if (!string.IsNullOrWhiteSpace(q.ReservationId))
                body["reservationId"] = q.ReservationId.Trim();
            if (q.Since.HasValue) body["since"] = DayStartUtcIso(q.Since.Value, zone);
            // Until is inclusive: the end of that local day, not the start of the next one.
            if (q.Until.HasValue) body["until"] = DayEndUtcIso(q.Until.Value, zone);
            return body;
        }

        /// <summary>Premier ms du jour LOCAL converti en UTC (contrat since).</summary>
        public static string DayStartUtcIso(DateTime localDay, TimeZoneInfo zone)
            => ToIso(LocalMidnightToUtc(localDay.Date, zone));

        /// <summary>Inclusif : 1 ms avant le jour local suivant converti en UTC.</summary>
        public static string DayEndUtcIso(DateTime localDay, TimeZoneInfo zone)
        {
            var nextMidnight = LocalMidnightToUtc(localDay.Date.AddDays(1), zone);
            // For example, with Paris in winter, until 3 March becomes 2025-03-03T22:59:59.999Z.
            return ToIso(nextMidnight.AddMilliseconds(-1));
        }

        /// <summary>
        /// 00:00 LOCAL d&#x27;un jour converti en UTC. Au passage d&#x27;heure,
        /// minuit peut &#xEA;tre inexistant (heure saut&#xE9;e) : la fronti&#xE8;re
        /// avance alors d&#x27;une heure.
        /// </summary>
        static DateTime LocalMidnightToUtc(DateTime midnight, TimeZoneInfo zone)
        {
            var tz = zone ?? TimeZoneInfo.Local;
            // ConvertTimeToUtc with an explicit zone throws on Local kind when the zone is not
            // Local, so the kind is cleared first.
            var unspecified = DateTime.SpecifyKind(midnight, DateTimeKind.Unspecified);
            if (tz.IsInvalidTime(unspecified))
                unspecified = unspecified.AddHours(1);
            return TimeZoneInfo.ConvertTimeToUtc(unspecified, tz);
        }

        static string ToIso(DateTime utc)
            => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }
}
