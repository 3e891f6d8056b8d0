using SynthesisCockpit.Services.Cloud.Logic.LotModels;

namespace SynthesisCockpit.Services.LotModels;

/// <summary>
/// Result of the off-thread file work (temporary file → swap into the final path).
/// </summary>
internal sealed class ModelFileResult
{
    /// <summary>
    /// Only SwappedExisting and Created count as success; every other outcome, or a cancellation,
    /// is a failure.
    /// </summary>
    public SwapOutcome Outcome { get; set; }
    public string? FinalPath { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// Structured detail of the outcome.
    /// </summary>
    public string Detail { get; set; }
    /// <summary>
    /// The temporary path is kept for diagnostics even after the swap.
    /// </summary>
    public string TempPath { get; set; }        // diagnostic
    public bool   Cancelled { get; set; }
    public bool   ManifestSaved { get; set; }
    public long   BytesWritten { get; set; }

    public bool Succeeded =>
        Outcome == SwapOutcome.Swapped ||
        Outcome == SwapOutcome.Created;
}
