using System;
using System.Collections.Generic;
using System.Linq;

namespace SynthesisCockpit.Services.Cloud
{
    /// <summary>R&#233;servation candidate au rattachement d&#x27;une demande.</summary>
    public sealed class LinkCandidate
    {
        public string ReservationId;
        public string LotCode;
        public bool IsDeleted;
    }

    /// <summary>Demande sur le projet.</summary>
    public sealed class LinkRequestInfo
    {
        public string RequestId;
        public string Type;
        public string Status;
        public string ReservationId;
    }

    /// <summary>
    /// R&#232;gles pures du rattachement d&#x27;une demande : liables,
    /// libell&#233;s d&#x27;auteur pour l&#x27;affichage neutre.
    /// </summary>
    public static class RequestLinking
    {
        public const string TypeModification = "modification";
        public const string TypeNewReservation = "new_reservation";

        /// <summary>
        /// R&#233;servations proposables pour une demande. Demande LOT : les
        /// r&#233;servations de son lot. Projet entier : toutes les r&#233;servations.
        /// Dans les deux cas : non deleted, d&#233;j&#224; mat&#233;rialis&#233;e par une AUTRE
        /// demande exclue. La demande courante ne s&#x27;exclut pas elle-m&#234;me.
        /// </summary>
        public static IReadOnlyList<LinkCandidate> Linkable(
            IEnumerable<LinkCandidate> reservations,
            string requestLotCode,
            IEnumerable<LinkRequestInfo> requests,
            string currentRequestId,
            bool allLots)
        {
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in requests ?? Enumerable.Empty<LinkRequestInfo>())
            {
                if (r == null || string.IsNullOrEmpty(r.ReservationId)) continue;
                // The current request is skipped so that its own linked reservation stays
                // selectable.
                if (string.Equals(r.RequestId, currentRequestId, StringComparison.OrdinalIgnoreCase)) continue;
                // Only materialized new-reservation requests use up a reservation; a modification
                // request never takes one.
                if (!string.Equals(r.Type, TypeNewReservation, StringComparison.OrdinalIgnoreCase)) continue;
                if (!string.Equals(r.Status, "materialized", StringComparison.OrdinalIgnoreCase)) continue;
                used.Add(r.ReservationId);
            }

            var list = new List<LinkCandidate>();
            foreach (var x in reservations ?? Enumerable.Empty<LinkCandidate>())
            {
                if (x == null || string.IsNullOrEmpty(x.ReservationId)) continue;
                if (x.IsDeleted) continue;
                if (used.Contains(x.ReservationId)) continue;
                // A null lot equals an empty lot here, so a request without a lot matches
                // reservations without a lot.
                if (!allLots &&
                    !string.Equals(x.LotCode ?? "", requestLotCode ?? "", StringComparison.OrdinalIgnoreCase))
                    continue;
                list.Add(x);
            }
            return list;
        }

        /// <summary>
        /// Libell&#233; factuel d&#x27;un auteur de demande : son nom s&#x27;il r&#233;sout (recherche
        /// exacte puis insensible &#224; la casse), le libell&#233; neutre sinon.
        /// </summary>
        public static string ResolveAuthorName(string authorId,
                                               IReadOnlyDictionary<string, string> membersById,
                                               string removedLabel)
        {
            // A missing author or a missing member map shows the neutral label, not an empty name.
            if (string.IsNullOrEmpty(authorId) || membersById == null) return removedLabel;

            // The exact lookup comes first; the case-insensitive scan is the fallback and returns
            // the first matching key in dictionary order.
            if (membersById.TryGetValue(authorId, out var exact) && !string.IsNullOrWhiteSpace(exact))
                return exact;

            foreach (var kv in membersById)
            {
                if (!string.Equals(kv.Key, authorId, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!string.IsNullOrWhiteSpace(kv.Value)) return kv.Value;
            }

            return removedLabel;
        }
    }
}
