namespace SmartBrowse.Models;

/// <summary>
/// One library folder of the Asset Browser, persisted in settings.json (AssetBrowser.Sources).
/// </summary>
public sealed class LibrarySource
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string RootPath { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public bool IsOnline { get; set; } = true;
    public LibrarySourceType SourceType { get; set; } = LibrarySourceType.Local;
    public int FamilyCount { get; set; }
    public DateTime? LastIndexedAt { get; set; }
    public int Priority { get; set; }
}
