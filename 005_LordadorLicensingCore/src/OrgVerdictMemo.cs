using System;

namespace Lordador.Licensing.Core
{
    /// <summary>
    /// The most recent org-entitlement verdict, scoped by user. Lets callers tell
    /// "org verification currently unavailable" from a verified non-Team verdict,
    /// while a switched login can't carry another user's verdict forward.
    /// </summary>
    public sealed class OrgVerdictMemo
    {
        /// <summary>
        /// The lock keeps each verdict and its user id paired; a reader never sees one without the
        /// other.
        /// </summary>
        private readonly object _gate = new object();
        private OrgEntitlementVerdict _verdict = OrgEntitlementVerdict.Unverified;
        private string _userId = string.Empty;

        /// <summary>
        /// Record verdict for the user the memory is scoped to. Unverified means the caller
        /// must treat the verdict as "no opinion": read paths must not force a clamp to Free.
        /// </summary>
        public void Record(OrgEntitlementVerdict verdict, string userId)
        {
            lock (_gate)
            {
                _verdict = verdict;
                // A verdict recorded with no user is stored under an empty id, which For never
                // returns.
                _userId = userId ?? string.Empty;
            }
        }

        /// <summary>
        /// The verdict visible for <paramref name="currentUserId"/>. Any other user (or
        /// unknown identity) → Unverified, so stale/cross-user memory can't influence reads.
        /// Safe to read when org verification has not run (returns Unverified).
        /// </summary>
        public OrgEntitlementVerdict For(string currentUserId)
        {
            lock (_gate)
            {
                // An empty id on either side reads as Unverified, as does any mismatch under
                // ordinal, case-sensitive comparison.
                if (string.IsNullOrEmpty(currentUserId) || string.IsNullOrEmpty(_userId)
                    || !string.Equals(_userId, currentUserId, StringComparison.Ordinal))
                    return OrgEntitlementVerdict.Unverified;
                return _verdict;
            }
        }

        /// <summary>Clean boundary reset (logout / identity change) — next resolve re-verifies.</summary>
        public void Reset()
        {
            lock (_gate)
            {
                _verdict = OrgEntitlementVerdict.Unverified;
                _userId = string.Empty;
            }
        }
    }
}
