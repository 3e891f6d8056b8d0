using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Pure helpers for the dashboard graphic and summary copy. No WPF types: the
/// panel turns these values into rectangles and labels.
/// </summary>
public static class DashboardChart
{
    public static IReadOnlyList<double> NormalizeHeights(IReadOnlyList<long>? values)
    {
        if (values == null || values.Count == 0)
            return Array.Empty<double>();
        // Heights are relative to the largest value: values 2, 5, 10 give 0.2, 0.5, 1.0.
        long max = values.Max();
        // When everything is zero or negative, all bars are flat rather than dividing by a
        // non-positive max.
        if (max <= 0)
            return values.Select(_ => 0d).ToList();
        // Negative values clamp to 0 so a bar never points down.
        return values.Select(v => Math.Max(0, (double)v) / max).ToList();
    }

    /// <summary>
    /// Indices of bars that should show an axis label so dense months stay
    /// readable: first and last bucket, plus an even spread when result count
    /// is large. Returns at least index 0 when the series is non-empty.
    /// </summary>
    public static IReadOnlyList<int> LabelIndices(int count, int maxLabels)
    {
        if (count <= 0)
            return Array.Empty<int>();
        if (maxLabels <= 1 || count == 1)
            return new[] { 0 };
        if (count <= maxLabels)
            return Enumerable.Range(0, count).ToList();

        var idx = new List<int>();
        // The step spreads labels evenly from first to last: count 10 and maxLabels 4 give step 3,
        // so indices 0, 3, 6, 9.
        double step = (count - 1) / (double)(maxLabels - 1);
        for (int k = 0; k < maxLabels; k++)
        {
            int pos = (int)Math.Round(k * step, MidpointRounding.AwayFromZero);
            // Rounding can land twice on the same position; only the first is kept, so fewer than
            // maxLabels may come back.
            if (idx.Count == 0 || idx[^1] != pos)
                idx.Add(pos);
        }
        return idx;
    }

    /// <summary>
    /// Parses a server bucket day (yyyy-MM-dd) for display.
    /// </summary>
    public static DateTime? ParseWireDate(string? wireDate)
    {
        if (string.IsNullOrWhiteSpace(wireDate))
            return null;
        // An exact invariant format, so a wire date parses the same under any user culture.
        if (DateTime.TryParseExact(wireDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d))
            return d;
        return null;
    }

    /// <summary>
    /// Axis tick for a report day: the month name for monthly buckets,
    /// otherwise the day number.
    /// </summary>
    public static string AxisLabel(string? wireDate, string? bucket, CultureInfo culture)
    {
        var d = ParseWireDate(wireDate);
        if (d == null)
            return string.Empty;
        return string.Equals(bucket, "month", StringComparison.Ordinal)
            ? d.Value.ToString("MMM", culture)
            : d.Value.Day.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Summary panel label for a selected bucket.
    /// </summary>
    public static string BucketLabel(string? wireDate, string? bucket, CultureInfo culture)
    {
        var d = ParseWireDate(wireDate);
        if (d == null)
            return wireDate ?? string.Empty;
        return string.Equals(bucket, "month", StringComparison.Ordinal)
            ? d.Value.ToString("MMM yyyy", culture)
            : d.Value.ToString("d MMM", culture);
    }
}
