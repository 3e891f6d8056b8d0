/*
 * FreshnessResult holds one reservation's outcome: its state, axis offsets, paired cloud and link
 * dimensions, and derived flags for confirmation and recording. FreshnessSnapshot gathers a whole
 * scan's results, keyed by Uid, with counts for each non-matching state and the lots the scan did
 * not cover.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SynthesisCockpit.Services.Freshness;

public sealed class FreshnessResult
{
    public string? Uid;

    public FreshnessState State;

    public FreshnessSource Source;

    public FreshnessDirection Direction;

    public string? Lot;

    public string? DocTitle;

    public double DxMm;
    public double DyMm;
    public double DzMm;

    public bool DimsChanged;
    public bool ShapeChanged;

    public double? LinkWidthMm;
    public double? CloudWidthMm;
    public double? LinkHeightMm;
    public double? CloudHeightMm;
    public double? LinkDiameterMm;
    public double? CloudDiameterMm;

    public DateTime? SourceSyncedAtUtc;

    public DateTime? CloudUpdatedAtUtc;

    /// <summary>
    /// Unverifiable results are worth recording but do not need confirmation.
    /// </summary>
    public bool NeedsConfirmation =>
        State == FreshnessState.Divergent || State == FreshnessState.Missing;

    public bool IsWorthRecording =>
        State == FreshnessState.Divergent
        || State == FreshnessState.Missing
        || State == FreshnessState.Unverifiable;

    /// <summary>
    /// The largest absolute axis offset. For example, offsets 3, -7 and 2 give 7.
    /// </summary>
    public double MaxAxisDeviationMm =>
        Math.Max(Math.Abs(DxMm), Math.Max(Math.Abs(DyMm), Math.Abs(DzMm)));
}

public sealed class FreshnessSnapshot
{
    public bool ScanSucceeded;

    public DateTime ComputedAtUtc;

    public int DivergentCount;
    public int MissingCount;
    public int UnverifiableCount;

    public int TotalConsidered;

    /// <summary>
    /// False for an empty snapshot, even though nothing in it was verifiable.
    /// </summary>
    public bool NothingVerifiable => TotalConsidered > 0 && UnverifiableCount == TotalConsidered;

    public bool HasDeviations => (DivergentCount + MissingCount) > 0;

    /// <summary>
    /// Uid lookups ignore case, so uids that differ only in case share one entry.
    /// </summary>
    public Dictionary<string, FreshnessResult> ByUid =
        new(StringComparer.OrdinalIgnoreCase);

    public List<string> UncoveredLots = new();

    /// <summary>
    /// ScanSucceeded is false, all counts are zero and there are no results, only a timestamp.
    /// </summary>
    public static FreshnessSnapshot Failed() => new()
    {
        ScanSucceeded = false,
        ComputedAtUtc = DateTime.UtcNow
    };
}
