namespace SmartBrowse.Models;

/// <summary>A source project (.rvt/.rte) listed in the Project Families browser.</summary>
public sealed class ProjectFileEntry
{
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public int FamilyCount { get; set; }
    public bool HasConflict { get; set; }
}
