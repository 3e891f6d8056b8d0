using System;

namespace Lordador.Licensing.Core
{
    /// <summary>
    /// The actionable verdict of resolving a user's organization entitlement.
    /// </summary>
    public enum OrgEntitlementVerdict
    {
        /// <summary>Transient / ambiguous — preserve any cached org entitlement (offline policy).</summary>
        Unverified = 0,
        /// <summary>Verified active Team org seat — may repair a stale suspended flag.</summary>
        Granted,
        /// <summary>Verified no-seat / member removed (no_org, not_member, no_team_plan, org_not_found).</summary>
        NoSeat,
        /// <summary>Verified org suspended signal (org_suspended).</summary>
        Suspended,
    }

    /// <summary>
    /// Maps portal ResolveOrgEntitlementAsync error strings to actionable verdicts.
    /// </summary>
    public static class OrgEntitlementVerdicts
    {
        /// <summary>
        /// Classification contract (must stay in sync with the portal):
        ///   • Suspended — explicit org suspension (org_suspended).
        ///   • NoSeat — explicit removal or no active seat (no_org / not_member /
        ///     no_team_plan / org_not_found).
        ///   • Unverified — everything else: transient auth, invalid_response, network,
        ///     rate limit, unknown error → KEEP cache (offline policy).
        /// </summary>
        public static OrgEntitlementVerdict FromError(string error)
        {
            // Case-insensitive substring matching. Suspension is tested first, so a code matching
            // both lists counts as Suspended.
            string err = (error ?? string.Empty).ToLowerInvariant();
            if (err.Contains("org_suspended")) return OrgEntitlementVerdict.Suspended;
            if (err.Contains("no_org") || err.Contains("no_team_plan")
                || err.Contains("org_not_found") || err.Contains("not_member"))
                return OrgEntitlementVerdict.NoSeat;
            return OrgEntitlementVerdict.Unverified;
        }
    }
}
