namespace SmartBrowse.UI.Logic.Showcase;

/// <summary>
/// Which screen of the windowless organisation showcase (ftr-0346.5) is showing.
/// </summary>
public enum OrgShowcaseState
{
    /// <summary>No account — Sign-in / Create account.</summary>
    NotSignedIn = 0,

    /// <summary>Signed in but holding no organisation seat — the "not an employee or consultant"
    /// redirect.</summary>
    NoSeat = 1,

    /// <summary>Signed in but the organisation is still unverified — publishing withheld until it
    /// is verified (ftr-0409.13).</summary>
    Unverified = 2,
}
