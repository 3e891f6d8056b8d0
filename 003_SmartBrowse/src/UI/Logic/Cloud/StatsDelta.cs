namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>
/// Pure formatting helpers for the community stat/metric surfaces.
/// </summary>
public static class StatsDelta
{
    /// <summary>
    /// Rounded growth percentage of <paramref name="current"/> over
    /// <paramref name="previous"/>. Null when the previous total is zero — no
    /// meaningful baseline, so the caller shows the label alone rather than an
    /// infinite or misleading number.
    /// Midpoints round away from zero, so a growth of exactly 0.5% reads "+1%".
    /// </summary>
    public static int? Percent(long current, long previous)
        => previous == 0
            ? null
            : (int)System.Math.Round((current - previous) * 100d / previous,
                System.MidpointRounding.AwayFromZero);
}
