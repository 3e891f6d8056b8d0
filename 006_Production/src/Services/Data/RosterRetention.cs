namespace Production.Services.Data;

/// <summary>
/// Two questions about retaining a roster. PURE — no locks, no I/O — so both are unit-testable.
/// <see cref="MayKeep"/> asks whether an existing roster may keep serving; <see cref="MustReportIncomplete"/>
/// asks whether a failed read leaves the roster incomplete.
/// </summary>
public static class RosterRetention
{
    /// <summary>
    /// Whether one holder's roster may be retained for one new holder. Retain only when BOTH holders are
    /// known and equal; an empty Guid is never a match.
    /// </summary>
    public static bool MayKeep(Guid heldForOrg, Guid loadingForOrg, Guid heldForUser, Guid loadingForUser)
        => loadingForOrg != Guid.Empty && heldForOrg == loadingForOrg
        && loadingForUser != Guid.Empty && heldForUser == loadingForUser;

    /// <summary>
    /// Whether a failed read left the roster incomplete: the read failed and the members or the current
    /// user are missing.
    /// </summary>
    public static bool MustReportIncomplete(bool readFailed, bool haveMembers, bool haveMe)
        => readFailed && !(haveMembers && haveMe);
}
