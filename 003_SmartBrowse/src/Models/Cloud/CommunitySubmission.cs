using System;

namespace SmartBrowse.Models.Cloud;

/// <summary>Submission summary embedded in a contribution.</summary>
public sealed class CommunitySubmission
{
    /// <summary>True for the synthetic row the backend shows for contributions that predate the submissions ledger.</summary>
    public bool IsLegacy { get; set; }
    /// <summary>
    /// A legacy row still goes through these same fields.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? RevitVersion { get; set; }
    public string? Changelog { get; set; }
    /// <summary>
    /// ReasonCode picks a localized message; ReasonNote holds the moderator's free text.
    /// </summary>
    public string? ReasonCode { get; set; }
    public string? ReasonNote { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? SubmittedAt { get; set; }
    public DateTime? ReviewedAt { get; set; }
}
