namespace SmartBrowse.Models;

/// <summary>
/// What the part atom of a family file tells: category, type names and the Revit version it was
/// saved with. Error is set when the file could not be read.
/// </summary>
public sealed class RfaPartAtom
{
    public string FilePath { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public List<string> TypeNames { get; set; } = new();
    public string Version { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}
