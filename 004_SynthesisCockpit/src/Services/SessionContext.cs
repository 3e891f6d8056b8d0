using System;
using SynthesisCockpit.Models;
using SynthesisCockpit.Models.Auth;

namespace SynthesisCockpit.Services;

/// <summary>
/// The Cockpit's identity and project holder: the signed-in user (restored from session.bin or
/// mirrored from the cloud sign-in) and the project they work on.
/// </summary>
public static class SessionContext
{
    private static readonly object _gate = new object();

    public static DalrebexUser? CurrentUser { get; private set; }
    public static DalrebexProject? CurrentProject { get; private set; }

    public static bool IsAuthenticated => CurrentUser?.IsTokenValid == true;
    public static bool HasProject => CurrentProject != null;
    /// <summary>Signed in and a project chosen.</summary>
    public static bool IsReady => IsAuthenticated && HasProject;

    public static void InitializeUser(DalrebexUser user)
    {
        lock (_gate) CurrentUser = user;
    }

    public static void InitializeProject(DalrebexProject project)
    {
        lock (_gate) CurrentProject = project;
    }

    /// <summary>
    /// Applies the user's membership of the loaded project: its role and lot become the session's,
    /// and the profile reaches <see cref="PermissionService"/> in its SYN/STR/CET/SITE/MOE vocabulary
    /// (a BE member, whose role here is its lot code or "BE", is a CET of that lot there).
    /// </summary>
    public static void ApplyProjectMembership(UserProfile membership)
    {
        if (membership == null) return;
        lock (_gate)
        {
            if (CurrentUser != null) CurrentUser.Role = membership.Role;
        }
        var role = membership.Role?.ToUpperInvariant();
        PermissionService.SetUser(new UserProfile
        {
            Id = membership.Id,
            Name = membership.Name,
            Email = membership.Email,
            DalrebexUsername = membership.DalrebexUsername,
            Initials = PermissionService.ComputeInitials(membership.Name ?? membership.Email ?? ""),
            Role = role is "SYN" or "STR" or "CET" or "SITE" or "MOE" ? role : "CET",
            Lot = membership.Lot,
        });
    }

    /// <summary>Copies the identity resolved by <see cref="PermissionService"/> into the session.</summary>
    public static void PopulateFromPermissionService()
    {
        var p = PermissionService.CurrentUser;
        if (p == null) return;
        lock (_gate)
        {
            CurrentUser = new DalrebexUser
            {
                Id = p.Id,
                DisplayName = p.Name,
                Email = p.Email ?? p.DalrebexUsername,
                Initials = p.Initials,
                Role = p.Role,
                Token = CurrentUser?.Token,
                TokenExpiry = CurrentUser?.TokenExpiry ?? default,
            };
        }
    }

    public static void ClearAll()
    {
        lock (_gate)
        {
            CurrentUser = null;
            CurrentProject = null;
        }
        PermissionService.SetUser(null);
    }
}
