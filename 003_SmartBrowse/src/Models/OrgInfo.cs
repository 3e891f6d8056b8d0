using SmartBrowse.Models.Cloud;

namespace SmartBrowse.Models;

/// <summary>Header of the organisation library: the org, its plan, the caller's rights and its members.</summary>
public sealed class OrgInfo
{
    public string? Name { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
    public string? LogoUrl { get; set; }
    public List<AccountMember> Members { get; set; } = new();
}
