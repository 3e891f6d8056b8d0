using System;
using System.Collections.Generic;
using System.Linq;

namespace Production.Services.Cloud
{
    /// <summary>
    /// Pure arithmetic shared by the analytics views: share-of-mix to a whole percent, and
    /// volume to the bar graph's 0..1 scale.
    /// </summary>
    internal static class AnalyticsMath
    {
        /// <summary>Share of the <paramref name="key"/> bucket in the mix, 0..1 (0 when absent or empty).</summary>
        public static double Share(IReadOnlyList<AnalyticsCount> mix, string key)
        {
            if (mix == null || mix.Count == 0) return 0;
            int total = mix.Sum(m => m.Count);
            // A total of zero or less yields 0 rather than dividing by it.
            if (total <= 0) return 0;
            AnalyticsCount hit = mix.FirstOrDefault(m => string.Equals(m.Key, key, StringComparison.Ordinal));
            return hit == null ? 0 : (double)hit.Count / total;
        }

        /// <summary>
        /// Halves round up: a share of 0.125 gives 12.5, which becomes 13 rather than 12.
        /// </summary>
        public static int Percent(double share) => (int)Math.Round(share * 100, MidpointRounding.AwayFromZero);

        /// <summary>Volume as a 0..1 fraction of the tallest bar; non-positive max yields 0 (no division by zero).</summary>
        public static double FractionOfMax(int count, int max) => max > 0 ? (double)count / max : 0;
    }
}
