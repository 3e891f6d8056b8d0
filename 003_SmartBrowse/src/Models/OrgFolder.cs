namespace SmartBrowse.Models;

/// <summary>A folder of the organisation library. An empty ParentId is the root.</summary>
public sealed class OrgFolder
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ParentId { get; set; } = string.Empty;
    public int Count { get; set; }
    /// <summary>Set when the folder is in the trash.</summary>
    public DateTime? DeletedAt { get; set; }
}
