/*
 * Checks one cloud reservation row against the element found locally and labels it Missing,
 * Unverifiable, Match or Divergent. The result records per-axis origin offsets in millimetres and
 * whether dimensions or shape changed. Compare does the full check. Absent and NotVerifiable build
 * results directly when no local element exists or nothing can be checked. For missing or
 * divergent rows, Direction compares the cloud edit time with the source sync time to say which
 * side is stale.
 */
using System;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;

namespace SynthesisCockpit.Services.Freshness;

internal static class FreshnessComparer
{
    /// <summary>
    /// This tolerance applies to the largest single-axis offset (MaxAxisDeviationMm), not to the 3D
    /// distance.
    /// </summary>
    public const double OriginToleranceMm = 5.0;

    /// <summary>
    /// Millimetres, applied on its own to width and height (converted from cm) and to diameter.
    /// </summary>
    public const double DimToleranceMm = 1.0;

    public static FreshnessResult Compare(
        ReservationEntry? cloudRow,
        ReservationEntry? found,
        FreshnessSource source,
        string? docTitle,
        DateTime? sourceSyncedAtUtc)
    {
        var r = new FreshnessResult
        {
            Uid = cloudRow?.Uid,
            Lot = cloudRow?.Lot,
            Source = source,
            DocTitle = docTitle ?? string.Empty,
            SourceSyncedAtUtc = sourceSyncedAtUtc,
            CloudUpdatedAtUtc = ToUtc(cloudRow?.ModifiedAt)
        };

        // With either side absent there is nothing to measure. Direction still runs with diverges
        // true, so the timestamps can still name a stale side.
        if (cloudRow == null || found == null)
        {
            r.State = FreshnessState.Missing;
            r.Direction = Direction(r, true);
            return r;
        }

        // Without a server origin or a server shape, the cloud row has no reference to compare
        // against.
        if (cloudRow.ServerOriginXyz == null && cloudRow.ServerShape == null)
        {
            r.State = FreshnessState.Unverifiable;
            r.Direction = FreshnessDirection.Unknown;
            return r;
        }

        var cloud = cloudRow.ServerOriginXyz;
        var local = found.OriginXyz;
        // Offsets stay zero if either origin is null or has fewer than three values, so such a row
        // can only diverge on dimensions or shape. Coordinates are in feet: a local X 0.02 ft past
        // the cloud gives about 6.1 mm.
        if (cloud != null && local != null && cloud.Length >= 3 && local.Length >= 3)
        {
            r.DxMm = FeetToMm(local[0] - cloud[0]);
            r.DyMm = FeetToMm(local[1] - cloud[1]);
            r.DzMm = FeetToMm(local[2] - cloud[2]);
        }

        // Widths and heights are in cm, so ×10 gives mm, and a null stays null. For example, 60.0
        // cm against 60.05 cm is 600 against 600.5 mm, which is within the 1 mm tolerance.
        r.DimsChanged =
            DimDiffers(cloudRow.ServerWidthCm * 10.0, found.WidthCm * 10.0) ||
            DimDiffers(cloudRow.ServerHeightCm * 10.0, found.HeightCm * 10.0) ||
            DimDiffers(cloudRow.ServerDiameterMm, found.DiameterMm);
        // The paired values are filled only when something changed, so on a match they stay null.
        if (r.DimsChanged)
        {
            r.CloudWidthMm = cloudRow.ServerWidthCm * 10.0;
            r.LinkWidthMm = found.WidthCm * 10.0;
            r.CloudHeightMm = cloudRow.ServerHeightCm * 10.0;
            r.LinkHeightMm = found.HeightCm * 10.0;
            r.CloudDiameterMm = cloudRow.ServerDiameterMm;
            r.LinkDiameterMm = found.DiameterMm;
        }

        // A null shape counts as empty, so null against "" is no change, and letter case is
        // ignored.
        r.ShapeChanged = !string.Equals(cloudRow.ServerShape ?? string.Empty,
                                        found.Shape ?? string.Empty,
                                        StringComparison.OrdinalIgnoreCase);

        // Origin drift has to exceed 5 mm on a single axis; for example a 4 mm shift on each of
        // the three axes is still a Match.
        var diverges = r.MaxAxisDeviationMm > OriginToleranceMm || r.DimsChanged || r.ShapeChanged;
        r.State = diverges ? FreshnessState.Divergent : FreshnessState.Match;
        r.Direction = Direction(r, diverges);
        return r;
    }

    /// <summary>
    /// Gives the same result as Compare's missing branch, for callers that already know no local
    /// element exists. Source defaults to Link.
    /// </summary>
    public static FreshnessResult Absent(
        ReservationEntry? cloudRow,
        string? docTitle,
        DateTime? sourceSyncedAtUtc,
        FreshnessSource source = FreshnessSource.Link)
    {
        var r = new FreshnessResult
        {
            Uid = cloudRow?.Uid,
            Lot = cloudRow?.Lot,
            Source = source,
            DocTitle = docTitle ?? string.Empty,
            State = FreshnessState.Missing,
            SourceSyncedAtUtc = sourceSyncedAtUtc,
            CloudUpdatedAtUtc = ToUtc(cloudRow?.ModifiedAt)
        };
        r.Direction = Direction(r, true);
        return r;
    }

    /// <summary>
    /// No Source, DocTitle or sync time is set, so Direction keeps its default value.
    /// </summary>
    public static FreshnessResult NotVerifiable(ReservationEntry? cloudRow) => new()
    {
        Uid = cloudRow?.Uid,
        Lot = cloudRow?.Lot,
        State = FreshnessState.Unverifiable,
        CloudUpdatedAtUtc = ToUtc(cloudRow?.ModifiedAt)
    };

    /// <summary>
    /// Returns Unknown without a divergence or without either timestamp. A cloud edit strictly
    /// later than the source sync means the link is behind. An equal or earlier one is put down to
    /// the author not having synced.
    /// </summary>
    private static FreshnessDirection Direction(FreshnessResult r, bool diverges)
    {
        if (!diverges) return FreshnessDirection.Unknown;
        if (r.SourceSyncedAtUtc == null || r.CloudUpdatedAtUtc == null)
            return FreshnessDirection.Unknown;
        return r.CloudUpdatedAtUtc.Value > r.SourceSyncedAtUtc.Value
            ? FreshnessDirection.LinkBehindCloud
            : FreshnessDirection.AuthorNotSynced;
    }

    /// <summary>
    /// Both null means unchanged and exactly one null means changed. Otherwise the gap must exceed
    /// 1 mm, so 1.0 mm exactly is still equal.
    /// </summary>
    private static bool DimDiffers(double? cloudMm, double? foundMm)
    {
        if (cloudMm == null && foundMm == null) return false;
        if (cloudMm == null || foundMm == null) return true;
        return Math.Abs(cloudMm.Value - foundMm.Value) > DimToleranceMm;
    }

    /// <summary>
    /// Converts feet to centimetres through GeometryHelper, then multiplies by ten.
    /// </summary>
    private static double FeetToMm(double ft) => GeometryHelper.FeetToCm(ft) * 10.0;

    /// <summary>
    /// ToUniversalTime treats an Unspecified kind as local time.
    /// </summary>
    private static DateTime? ToUtc(DateTime? v) => v?.ToUniversalTime();
}
