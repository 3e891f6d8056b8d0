using System;
using System.Collections.Generic;
using Production.Models;

namespace Production.Services.Data;

public sealed class ProjectsOrgLoadResult
{
    public IReadOnlyList<SqmProject> Projects { get; init; } = Array.Empty<SqmProject>();
    public IReadOnlyList<SqmCompany> Companies { get; init; } = Array.Empty<SqmCompany>();
    public bool EspacesFailed { get; init; }
    public IReadOnlyList<SqmStatusDef> StatusDefs { get; init; } = Array.Empty<SqmStatusDef>();
    /// <summary>
    /// Each default means a result built without these properties still hands consumers empty
    /// collections instead of null.
    /// </summary>
    public DatedRead<BcfSession> Sessions { get; init; } = DatedRead.Live<BcfSession>(Array.Empty<BcfSession>());

    /// <summary>
    /// The org's roster, read together with the caller's own membership.
    /// <see cref="CurrentMember"/> is the caller's row. Both are <c>null</c> when the
    /// roster read failed or returned nothing.
    /// </summary>
    public IReadOnlyList<SqmMember>? Members { get; init; }
    /// <summary>
    /// This comes from the same roster read, so it is null whenever Members is null. It can also be
    /// null on its own when the roster does not identify the caller.
    /// </summary>
    public SqmMember? CurrentMember { get; init; }

    /// <summary>
    /// True when the org roster read did not answer.
    /// </summary>
    public bool RosterReadFailed { get; init; }
}
