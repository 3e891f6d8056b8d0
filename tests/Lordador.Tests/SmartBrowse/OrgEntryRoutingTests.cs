using Lordador.Licensing.Core;
using SmartBrowse.UI.Logic.Showcase;

namespace Lordador.Tests.SmartBrowse;

/// <summary>The Organisation door: which window (or notice) a user is sent to.</summary>
public sealed class OrgEntryRoutingTests
{
    [Theory]
    [InlineData(false, true, false, OrgEntitlementVerdict.Unverified, OrgEntryAction.OpenWindow, null)]
    [InlineData(false, false, false, OrgEntitlementVerdict.Unverified, OrgEntryAction.SignInThenOpen, null)]
    [InlineData(true, true, true, OrgEntitlementVerdict.Granted, OrgEntryAction.ShowSuspendedNotice, null)]
    [InlineData(true, false, false, OrgEntitlementVerdict.NoSeat, OrgEntryAction.ShowShowcase, OrgShowcaseState.NotSignedIn)]
    [InlineData(true, true, false, OrgEntitlementVerdict.NoSeat, OrgEntryAction.ShowShowcase, OrgShowcaseState.NoSeat)]
    [InlineData(true, true, false, OrgEntitlementVerdict.Unverified, OrgEntryAction.ShowShowcase, OrgShowcaseState.Unverified)]
    public void Decide_routes_each_user_to_one_surface(bool locked, bool signedIn, bool suspended,
        OrgEntitlementVerdict verdict, OrgEntryAction action, OrgShowcaseState? state)
    {
        var d = OrgShowcaseRouting.Decide(locked, signedIn, suspended, verdict);
        Assert.Equal(action, d.Action);
        if (state is not null) Assert.Equal(state, d.State);
    }
}
