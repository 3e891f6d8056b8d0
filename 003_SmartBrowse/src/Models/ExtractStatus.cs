namespace SmartBrowse.Models;

/// <summary>Outcome of one source family extract.</summary>
public enum ExtractStatus
{
    Ok,
    Error,
    Cancelled,
    NoActiveProject,
    SourceVersionTooHigh,
    FamilyNotFound
}
