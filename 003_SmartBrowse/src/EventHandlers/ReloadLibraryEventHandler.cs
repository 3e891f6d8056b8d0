namespace SmartBrowse.EventHandlers;

public sealed class ReloadLibraryRequest
{
    public string FolderPath { get; set; } = string.Empty;
}

/// <summary>
/// Describes a family left out of a reload, with its instance count and the type that would have
/// been removed.
/// </summary>
public sealed class ReloadSkip
{
    public string Name        { get; set; } = string.Empty;
    public int    Instances   { get; set; }
    public string RemovedType { get; set; } = string.Empty;
}

/// <summary>
/// Replaced, Failed and Skipped are counts; the name lists give details for replaced and skipped
/// families only.
/// </summary>
public sealed class ReloadLibraryResult
{
    public int          Replaced      { get; set; }
    public int          Failed        { get; set; }
    public int          Skipped       { get; set; }
    public List<string> ReplacedNames  { get; set; } = new();
    public List<ReloadSkip> SkippedDetails { get; set; } = new();
    public string       Error         { get; set; } = string.Empty;
}
