namespace SmartBrowse.Models;

/// <summary>Outcome of reading a source project.</summary>
public enum ProjectReadOutcome
{
    Success,
    Error,
    /// <summary>The file was saved by a newer Revit than the running one.</summary>
    VersionTooHigh
}
