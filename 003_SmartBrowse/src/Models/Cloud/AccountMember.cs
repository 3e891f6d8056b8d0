namespace SmartBrowse.Models.Cloud;

/// <summary>A member of an organisation as the account overview lists it.</summary>
public sealed class AccountMember
{
    public string Name { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public string Role { get; set; } = string.Empty;
    /// <summary>Invited but not yet joined.</summary>
    public bool Pending { get; set; }
    public bool IsMe { get; set; }
}
