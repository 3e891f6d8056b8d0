/*
 * Decides what the current user may do with an open document, based on their role, the stored
 * owner and an owner inferred from reservations. KeyFor turns a role and lot into the user's owner
 * key, and InferOwner derives a single lot from reservations. Decide combines these with session
 * flags into an OwnershipDecision. Lot strings are compared after trimming and uppercasing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SynthesisCockpit.Services.Cloud
{
    internal static class DocumentOwnershipPolicy
    {
        /// <summary>
        /// The syn and str roles map to fixed keys whatever the lotCode. The be role uses the
        /// normalized lot. Any other role, or be with a blank lot, gives null, which Decide treats
        /// as not a member.
        /// </summary>
        public static string KeyFor(string role, string lotCode)
        {
            switch ((role ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "syn": return "SYN";
                case "str": return "STR";
                case "be":
                    var l = Normalize(lotCode);
                    return string.IsNullOrEmpty(l) ? null : l;
                default: return null;
            }
        }

        /// <summary>
        /// Returns a lot only when the reservations name exactly one distinct non-blank lot, and
        /// Take(2) stops once a second one appears. For example, ["str", " STR", "syn"] normalizes
        /// to STR, STR, SYN and gives null, while ["str", null] gives STR.
        /// </summary>
        public static string InferOwner(IEnumerable<string> lotsOfPresentReservations)
        {
            if (lotsOfPresentReservations == null) return null;
            var lots = lotsOfPresentReservations.Select(Normalize)
                .Where(l => !string.IsNullOrEmpty(l)).Distinct(StringComparer.Ordinal).Take(2).ToList();
            return lots.Count == 1 ? lots[0] : null;
        }

        /// <summary>
        /// Precedence: not bound, then no user key, then the stored owner, then the inferred owner,
        /// then justBound, then the declined flag. A persist source is set only when the user
        /// becomes owner without a stored owner; an inferred match reports "bound" if justBound is
        /// set and "inferred" otherwise.
        /// </summary>
        public static OwnershipDecision Decide(bool isBound, string myKey, string storedOwner,
            string inferredOwner, bool declinedThisSession, bool justBound)
        {
            if (!isBound) return new OwnershipDecision(DocumentAccess.NotBound, null, false, null);
            string my = Normalize(myKey), stored = Normalize(storedOwner), inferred = Normalize(inferredOwner);
            // Without a user key, the stored owner takes precedence over the inferred one in the
            // reported lot.
            if (string.IsNullOrEmpty(my)) return new OwnershipDecision(DocumentAccess.NotMember, NullIfEmpty(stored ?? inferred), false, null);
            if (!string.IsNullOrEmpty(stored))
                return string.Equals(stored, my, StringComparison.Ordinal) ? new OwnershipDecision(DocumentAccess.Owner, stored, false, null) : new OwnershipDecision(DocumentAccess.Foreign, stored, false, null);
            if (!string.IsNullOrEmpty(inferred))
                return string.Equals(inferred, my, StringComparison.Ordinal) ? new OwnershipDecision(DocumentAccess.Owner, my, true, justBound ? "bound" : "inferred") : new OwnershipDecision(DocumentAccess.Foreign, inferred, true, null);
            if (justBound) return new OwnershipDecision(DocumentAccess.Owner, my, false, "bound");
            return declinedThisSession ? new OwnershipDecision(DocumentAccess.Declined, null, false, null) : new OwnershipDecision(DocumentAccess.Unknown, null, false, null);
        }

        private static string Normalize(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim().ToUpperInvariant();
        private static string NullIfEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;
    }

    internal sealed class OwnershipDecision
    {
        public OwnershipDecision(DocumentAccess access, string ownerLot = null, bool isInferred = false, string persistSource = null)
        { Access = access; OwnerLot = ownerLot; IsInferred = isInferred; PersistSource = persistSource; }
        public DocumentAccess Access { get; }
        public string OwnerLot { get; }
        public bool IsInferred { get; }
        public string PersistSource { get; }
        /// <summary>
        /// Only Owner allows writes; Unknown and Declined can be asked about ownership, and Foreign
        /// can be claimed.
        /// </summary>
        public bool AllowsPluginWrites => Access == DocumentAccess.Owner;
        public bool CanAskOwnership => Access == DocumentAccess.Unknown || Access == DocumentAccess.Declined;
        public bool CanClaim => Access == DocumentAccess.Foreign;
    }
}
