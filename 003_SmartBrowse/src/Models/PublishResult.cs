namespace SmartBrowse.Models;

/// <summary>
/// One upload's outcome. On success <see cref="FamilyId"/> is the community catalogue uuid and
/// <see cref="TempRfaPath"/> the RFA bytes ready to delete.
/// </summary>
public sealed class PublishResult
{
    /// <summary>
    /// FamilyId and TempRfaPath are meaningful only when Success is true; otherwise they stay
    /// empty.
    /// </summary>
    public bool Success { get; set; }
    public string FamilyId { get; set; } = string.Empty;
    public string TempRfaPath { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
