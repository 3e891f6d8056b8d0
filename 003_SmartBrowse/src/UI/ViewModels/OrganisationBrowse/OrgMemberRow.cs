using System.Windows.Media;

namespace SmartBrowse.UI.ViewModels.OrganisationBrowse;

/// <summary>One row of the organisation's member list (every member, unlike the five header avatars).</summary>
public sealed class OrgMemberRow
{
    /// <summary>Plain properties with no change events: set them before the row is bound.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>The role as the server names it ("owner", "admin", "member" …).</summary>
    public string Role { get; set; } = string.Empty;

    /// <summary>The role in the current language.</summary>
    public string RoleLabel { get; set; } = string.Empty;

    public string Initials { get; set; } = string.Empty;

    public Brush Fill { get; set; } = Brushes.Gray;
}
