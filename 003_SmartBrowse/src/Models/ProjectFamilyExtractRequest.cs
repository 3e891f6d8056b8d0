namespace SmartBrowse.Models;

/// <summary>Inter-tab request to materialize one open-source family as RFA.</summary>
public sealed class ProjectFamilyExtractRequest
{
    public string SourceRvtPath { get; set; } = string.Empty;
    public string FamilyName { get; set; } = string.Empty;
    public string DestinationFolder { get; set; } = string.Empty;
    /// <summary>
    /// Left unset, Mode takes the enum's default value.
    /// </summary>
    public ExtractMode Mode { get; set; }
    /// <summary>
    /// When false, an existing RFA at the destination is not overwritten.
    /// </summary>
    public bool OverwriteRfaOnDisk { get; set; }
}

/// <summary>Outcome of one source family extract request.</summary>
public sealed class ProjectFamilyExtractResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Defaults to Error, so a result that is never filled in reads as failed.
    /// </summary>
    public ExtractStatus Status { get; set; } = ExtractStatus.Error;
    public string Message { get; set; } = string.Empty;
    public string SavedRfaPath { get; set; } = string.Empty;
    /// <summary>
    /// Stays zero unless the extract sets it.
    /// </summary>
    public long TypeId { get; set; }
}
