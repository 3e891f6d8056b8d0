namespace SmartBrowse.UI.Logic.Showcase;

/// <summary>
/// What the Manage add-ins button in the community's tab strip does at that moment — the one action
/// <see cref="OrgEntryGate.EntryActionFor"/> decides, so one button serves both profiles
/// (ftr-0346).
/// </summary>
public enum OrgEntryAction
{
    /// <summary>Nothing to block and nothing to refuse — the organisation window opens.</summary>
    OpenWindow = 0,

    /// <summary>Open the windowless showcase instead (ftr-0346.5).</summary>
    ShowShowcase = 3,

    /// <summary>Signed out — click again once signed in.</summary>
    SignInThenOpen = 1,

    /// <summary>The organisation exists but the account has lost its seat — contact the
    /// administrator. Nothing opens over the notice (ftr-0406).</summary>
    ShowSuspendedNotice = 2,
}
