namespace SmartBrowse.Models;

/// <summary>
/// Outcome of a source project open or refresh. The service resolves
/// only the id, family count and failed count; the view model owns all
/// user-facing messages.
/// </summary>
public sealed class SourceMutationResult
{
    /// <summary>
    /// On failure only ErrorKey is set, so SourceId is empty and both counts are zero.
    /// </summary>
    public bool Success { get; set; }
    public string SourceId { get; set; } = string.Empty;
    public int FamilyCount { get; set; }
    public int FailedCount { get; set; }
    public string? ErrorKey { get; set; }

    /// <summary>
    /// ErrorKey is a key for the view model to turn into a message, never display text.
    /// </summary>
    public static SourceMutationResult Fail(string errorKey) =>
        new() { ErrorKey = errorKey };

    /// <summary>
    /// A partial open can succeed with FailedCount above zero. For example, Ok(id, 40, 3) reports
    /// 40 families found and 3 that failed.
    /// </summary>
    public static SourceMutationResult Ok(string sourceId, int familyCount, int failed = 0) =>
        new() { Success = true, SourceId = sourceId, FamilyCount = familyCount, FailedCount = failed };
}
