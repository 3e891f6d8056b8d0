namespace SmartBrowse.Models;

/// <summary>
/// Outcome of loading a family file: TypeId is the type to place (0 when none).
/// </summary>
public sealed class FamilyLoadResult
{
    public bool Success { get; set; }
    public bool Cancelled { get; set; }
    public string Message { get; set; } = string.Empty;
    public long TypeId { get; set; }
}

/// <summary>Outcome of opening a family file in the family editor.</summary>
public sealed class OpenExternalFamilyResult
{
    public bool Success { get; set; }
    public string Error { get; set; } = string.Empty;
}
