namespace SmartBrowse.Models;

/// <summary>Outcome of reading a source project.</summary>
public enum ProjectReadOutcome
{
    Success,
    /// <summary>Same value as Success.</summary>
    Ok = Success,
    Error,
    /// <summary>The file was saved by a newer Revit than the running one.</summary>
    VersionTooHigh
}
