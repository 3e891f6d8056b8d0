using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SmartBrowse.UI.Logic.Cloud;

/// <summary>Výsledek doporučení podle verzí Revitu v komunitě.</summary>
public sealed class AdviceResult
{
    /// <summary>Nejnovější rok Revitu mezi mými publikovanými rodinami.</summary>
    public int Year { get; set; }

    /// <summary>Počet mých rodin publikovaných pro <see cref="Year"/>.</summary>
    public int FamilyCount { get; set; }

    /// <summary>Podíl komunity (v %) na verzích starších než <see cref="Year"/>.</summary>
    public int Percent { get; set; }
}

/// <summary>
/// Doporučení: pracuje-li významná část komunity ve starší verzi Revitu, než
/// pro jakou publikuji.
/// </summary>
public static class CommunityAdvice
{
    /// <summary>
    /// Spočítá doporučení z let mých publikovaných rodin a z rozložení komunity
    /// podle roku (<paramref name="community"/>). Null, nejsou-li data nebo je
    /// podíl starších verzí pod 10 %.
    /// </summary>
    public static AdviceResult? Compute(IEnumerable<string>? myPublishedRevitYears, IEnumerable<(string Year, int Count)>? community)
    {
        int[] mine = (myPublishedRevitYears ?? Enumerable.Empty<string>())
            .Select(RevitYear.Normalize)
            .Where(y => y.Length == 4)
            .Select(y => int.Parse(y, CultureInfo.InvariantCulture))
            .ToArray();
        if (mine.Length == 0) return null; // nic publikováno

        long total = 0;
        var perYear = new List<(int Year, int Count)>();
        foreach ((string yearText, int count) in community ?? Enumerable.Empty<(string Year, int Count)>())
        {
            // "unknown" is excluded from the total as well, so it does not dilute the percentage.
            if (yearText == "unknown") continue; // neznámý rok se nepočítá
            string y = RevitYear.Normalize(yearText);
            if (y.Length != 4) continue;
            int year = int.Parse(y, CultureInfo.InvariantCulture);
            // Counts are summed as long so that large community totals cannot overflow.
            total += count;
            perYear.Add((year, count));
        }
        if (total == 0) return null;

        int mostRecent = mine.Max();
        int recentCount = mine.Count(y => y == mostRecent);
        // Only strictly older years count toward the share. Example: 30 of 200 users older → 15%.
        // Rounding is away from zero, so 9.5% becomes 10 and passes the threshold.
        int older = (int)Math.Round(perYear.Where(r => r.Year < mostRecent).Sum(r => (long)r.Count) * 100.0 / total, MidpointRounding.AwayFromZero);
        if (older < 10) return null; // zanedbatelný podíl — bez doporučení

        return new AdviceResult { Year = mostRecent, FamilyCount = recentCount, Percent = older };
    }
}
