using System;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Permissions;

namespace SynthesisCockpit.Services.Authority;

/// <summary>
/// The current user's project role, lot and id. A cloud project answers from its membership
/// (<see cref="CloudSession"/>); otherwise the session's role, then the permission profile, then the
/// Revit user's role in the project file (.eltelor-project.json, as the permission facade's authority
/// reads it). Roles outside SYN and STR (a lot code, "BE", "CET", or none known) are BE.
/// </summary>
public static class RoleResolver
{
    public static ProjectRole Resolve()
    {
        if (CloudSession.IsCloudProject)
            return Map(CloudSession.MyRole);
        var role = SessionContext.CurrentUser?.Role;
        if (string.IsNullOrEmpty(role) || string.Equals(role, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
            role = PermissionService.CurrentUser?.Role;
        if (string.IsNullOrEmpty(role) || string.Equals(role, "UNKNOWN", StringComparison.OrdinalIgnoreCase))
            role = PermissionServiceFacade.Instance?.Authority.GetCurrentUserRole();
        return Map(role);
    }

    public static string ResolveLot()
    {
        if (CloudSession.IsCloudProject) return CloudSession.MyLotCode;
        return PermissionService.CurrentUser?.Lot;
    }

    public static string CurrentUserId()
        => SessionContext.CurrentUser?.Id
           ?? PermissionService.CurrentUser?.Id
           ?? Environment.UserName;

    internal static ProjectRole Map(string? role)
    {
        if (string.Equals(role, "syn", StringComparison.OrdinalIgnoreCase)) return ProjectRole.SYN;
        if (string.Equals(role, "str", StringComparison.OrdinalIgnoreCase)) return ProjectRole.STR;
        return ProjectRole.BE;
    }
}
