using System.Collections.Generic;

namespace SmartBrowse.Models.Cloud;

/// <summary>One product the signed-in account has a row for — one sidebar chip.</summary>
public sealed class AccountProduct
{
    /// <summary>Product key as the backend stores it — "family" | "catalog" | "pipe".</summary>
    public string Product { get; set; } = string.Empty;

    /// <summary>
    /// Null for rows that belong to no organization.
    /// </summary>
    public string? OrgId { get; set; }

    /// <summary>Organization logo — the chip's logo face.</summary>
    public string? OrgLogoUrl { get; set; }

    /// <summary>Org name for pipe/catalog chips, product label for family rows.</summary>
    public string OrgName { get; set; } = string.Empty;

    /// <summary>owner | admin — unused for family rows.</summary>
    public string? MyRole { get; set; }

    /// <summary>Owner / super admin may manage members — gates the chip's member-list access.</summary>
    public bool CanManage { get; set; }

    /// <summary>
    /// Access, MemberCount and ProjectCount are taken from the payload as sent. ProjectCount is
    /// null when the backend omits it.
    /// </summary>
    public bool Access { get; set; }
    public int MemberCount { get; set; }

    public int? ProjectCount { get; set; }

    /// <summary>Members behind the chip's popover list, in wire order.</summary>
    public List<AccountMember> Members { get; set; } = new();
}
