using System.Collections.Generic;

namespace SmartBrowse.Models;

/// <summary>
/// Outcome of reading a source project: status, the families found, the file's version and the
/// running version, plus an error message when the read failed.
/// </summary>
public sealed class OpenSourceProjectResult
{
    /// <summary>
    /// Status is the only field the constructor takes without a null fallback.
    /// </summary>
    public ProjectReadOutcome Status { get; }
    public IReadOnlyList<ProjectFamilyRecord> Families { get; }
    public string FileVersion { get; }
    public string CurrentVersion { get; }
    public string Error { get; }

    public OpenSourceProjectResult(
        ProjectReadOutcome status,
        IReadOnlyList<ProjectFamilyRecord> families,
        string fileVersion,
        string currentVersion,
        string? error = null)
    {
        Status = status;
        // A null list or null strings are turned into empty values here, so readers never need
        // null checks, even on a failed read.
        Families = families ?? new List<ProjectFamilyRecord>();
        FileVersion = fileVersion ?? string.Empty;
        CurrentVersion = currentVersion ?? string.Empty;
        Error = error ?? string.Empty;
    }

    /// <summary>Alias of <see cref="CurrentVersion"/>.</summary>
    public string RevitVersion => CurrentVersion;
}
