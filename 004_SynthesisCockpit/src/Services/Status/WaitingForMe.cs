using System;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Authority;

namespace SynthesisCockpit.Services.Status;

/// <summary>
/// Which live reservations wait for the current user's decision: the SYN decides pending rows,
/// the STR decides rows the SYN approved, a BE reworks its lot's rows sent back or refused.
/// </summary>
public static class WaitingForMe
{
    public static bool AppliesToCurrentRole => SessionContext.CurrentUser != null || PermissionService.CurrentUser != null
                                               || Cloud.CloudSession.IsCloudProject;

    public static bool IsAwaitingMe(ReservationEntry r)
    {
        var st = r?.Status;
        if (st == null || st.Be == BeStatus.Deleted) return false;
        switch (RoleResolver.Resolve())
        {
            case ProjectRole.SYN: return st.Syn == SynStatus.Pending;
            case ProjectRole.STR: return st.Syn == SynStatus.Approved && st.Str == StrStatus.Pending;
            default:
                return (st.Syn == SynStatus.Revision || st.Syn == SynStatus.Rejected || st.Str == StrStatus.Rejected)
                       && string.Equals(r.Lot, RoleResolver.ResolveLot(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
