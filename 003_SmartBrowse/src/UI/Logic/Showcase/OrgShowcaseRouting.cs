using Lordador.Licensing.Core;

namespace SmartBrowse.UI.Logic.Showcase
{
    /// <summary>
    /// Outcome of the door: the action to take, plus the showcase state, which matters only when
    /// Action is ShowShowcase.
    /// </summary>
    public readonly struct OrgEntryDecision
    {
        public OrgEntryDecision(OrgEntryAction action, OrgShowcaseState state)
        {
            Action = action;
            State = state;
        }

        public OrgEntryAction Action { get; }
        public OrgShowcaseState State { get; }
    }

    /// <summary>
    /// Pure decision for the Organisation door: enter, show the suspended notice, or show the
    /// showcase in the state that matches the user and the last entitlement verdict.
    /// </summary>
    public static class OrgShowcaseRouting
    {
        public static OrgEntryDecision Decide(bool locked, bool signedIn, bool suspended,
            OrgEntitlementVerdict lastVerdict)
        {
            // Unlocked wins over everything, even a suspension; the state here is a filler that
            // callers entering directly do not read.
            if (!locked)
                // Unlocked: signed-in users enter directly, others authenticate on the way in.
                return new OrgEntryDecision(signedIn
                    ? OrgEntryAction.OpenWindow
                    : OrgEntryAction.SignInThenOpen, OrgShowcaseState.Unverified);
            // Suspension is checked before sign-in, so a suspended user sees the notice whether
            // signed in or not.
            if (suspended) return new OrgEntryDecision(OrgEntryAction.ShowSuspendedNotice, OrgShowcaseState.Unverified);
            // Nobody signed in means no verdict applies, so the last verdict is ignored.
            if (!signedIn) return new OrgEntryDecision(OrgEntryAction.ShowShowcase, OrgShowcaseState.NotSignedIn);
            // A signed-in user counts as not entitled unless the last check could not be run.
            return new OrgEntryDecision(OrgEntryAction.ShowShowcase,
                lastVerdict == OrgEntitlementVerdict.Unverified
                    ? OrgShowcaseState.Unverified : OrgShowcaseState.NoSeat);
        }
    }
}
