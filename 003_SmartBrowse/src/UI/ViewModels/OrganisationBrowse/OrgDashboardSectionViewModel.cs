/*
 * Turns the scope's loaded family list into dashboard data: four stat cards, a contributor donut,
 * monthly creation bars and a top-five download chart. Rebuild filters the list once, passes the
 * same list to each builder, then raises change notifications for every bound property. Rebuild
 * also runs through RebuildLocalizedContent, so localized labels follow the UI language. Card
 * totals prefer the scope's stats snapshot when one exists and fall back to figures computed from
 * the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SmartBrowse.Models;
using SmartBrowse.UI.Controls;
using SmartBrowse.UI.Helpers;
using SmartBrowse.UI.ViewModels.Common;

namespace SmartBrowse.UI.ViewModels.OrganisationBrowse;

/// <summary>
/// Dashboard for the Organisation Browse tab: real numbers off the already-loaded family list
/// (no endpoint needed) — KPIs, who publishes, the recent cadence and the most-downloaded
/// families. Recomputes on <see cref="OrganisationScopeViewModel.LibraryLoaded"/>.
/// </summary>
public sealed class OrgDashboardSectionViewModel : LocalizedSectionViewModel
{
    private readonly OrganisationScopeViewModel _scope;

    // Deterministic colour slots: contributors 0..n, time-bars and top-downloads cycle their own.
    private static readonly string[] Palette =
    {
        "TealBrush", "PurpleBrush", "LotCvcBrush", "LotPlbBrush",
        "LotCfoBrush", "LotCuiBrush", "LotSynBrush", "Text3Brush",
    };

    public OrgDashboardSectionViewModel(OrganisationScopeViewModel scope)
    {
        _scope = scope;
        if (_scope != null) _scope.LibraryLoaded += Rebuild;
        // Building once here gives bindings values before any library load; with no families every
        // chart list is empty and the Has* flags are false.
        RebuildLocalizedContent();
    }

    public IReadOnlyList<StatCardItem> StatCards { get; private set; } = Array.Empty<StatCardItem>();
    public IReadOnlyList<DonutSegment> ContributorSegments { get; private set; } = Array.Empty<DonutSegment>();
    public IReadOnlyList<BarRowItem> RecentActivity { get; private set; } = Array.Empty<BarRowItem>();
    public IReadOnlyList<BarRowItem> TopDownloads { get; private set; } = Array.Empty<BarRowItem>();
    public string ContributorTotalValue { get; private set; } = "0";

    protected override void RebuildLocalizedContent() => Rebuild();

    private void Rebuild()
    {
        // Soft-deleted families (DeletedAt set) are excluded from every figure, including the
        // list-based fallback totals.
        var fams = (_scope?.AllFamilies ?? new List<CloudFamily>())
            .Where(f => f != null && !f.DeletedAt.HasValue)
            .ToList();
        // May be null, in which case BuildCards falls back to list-derived counts.
        OrgLibraryStats stats = _scope?.StatsSnapshot;

        BuildCards(fams, stats);
        BuildContributorDonut(fams);
        BuildRecentActivity(fams);
        BuildTopDownloads(fams);

        // The builders assign properties without notifying, so these calls are what refresh the
        // view; the computed Has* flags need explicit notification too.
        OnPropertyChanged(nameof(StatCards));
        OnPropertyChanged(nameof(ContributorSegments));
        OnPropertyChanged(nameof(ContributorTotalValue));
        OnPropertyChanged(nameof(ContributorCenterLabel));
        OnPropertyChanged(nameof(RecentActivity));
        OnPropertyChanged(nameof(TopDownloads));
        OnPropertyChanged(nameof(HasContributorChart));
        OnPropertyChanged(nameof(HasRecentActivity));
        OnPropertyChanged(nameof(HasTopDownloads));
    }

    private void BuildCards(IReadOnlyList<CloudFamily> fams, OrgLibraryStats stats)
    {
        // Without stats, the total is the filtered list count, but "my families" has no list
        // fallback and shows 0.
        int total = stats?.OrgFamilyCount ?? fams.Count;
        int mine = stats?.MyFamilyCount ?? 0;
        // Downloads always come from the list, widened to long before summing so large totals
        // don't overflow int.
        long downloads = fams.Sum(f => (long)f.DownloadsCount);
        long bytes = stats?.StorageUsedBytes ?? fams.Sum(f => f.SizeBytes);

        StatCards = new[]
        {
            new StatCardItem(L("Dash_Org_TotalFamilies"), total.ToString("N0"), L("Dash_Org_TotalFamiliesSub")),
            new StatCardItem(L("PB_StatMyFamilies"), mine.ToString("N0"), L("Dash_Org_MyFamiliesSub")),
            new StatCardItem(L("Dash_PB_Downloads"), FormatCompact(downloads), L("Dash_PB_DownloadsSub")),
            new StatCardItem(L("Dash_Org_TotalSize"), FormatBytes(bytes), L("Dash_Org_TotalSizeSub"), isSmall: true),
        };
    }

    private void BuildContributorDonut(IReadOnlyList<CloudFamily> fams)
    {
        int total = fams.Count;
        // Blank publisher names fold into one localized unknown bucket. Groups sort by size, and
        // equal sizes keep the order in which their publisher first appears.
        var groups = fams
            .GroupBy(f => string.IsNullOrWhiteSpace(f.PublishedByName) ? L("Dash_Org_Unknown") : f.PublishedByName)
            .Select(g => new { Name = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Count)
            .ToList();

        var segs = new List<DonutSegment>();
        for (int i = 0; i < groups.Count; i++)
        {
            var g = groups[i];
            // Rounded shares need not add up to 100: three publishers with one family each all
            // show 33%.
            int pct = total > 0 ? (int)Math.Round(100.0 * g.Count / total) : 0;
            segs.Add(new DonutSegment
            {
                Label = g.Name,
                Value = g.Count,
                BrushKey = Palette[i % Palette.Length],
                DisplayValue = g.Count.ToString("N0"),
                Percent = pct + "%",
            });
        }
        ContributorSegments = segs;
        ContributorTotalValue = total.ToString("N0");
    }

    private void BuildRecentActivity(IReadOnlyList<CloudFamily> fams)
    {
        // Families with an unset CreatedAt are dropped, the rest are bucketed by the first day of
        // their creation month, and only the six most recent months are kept, newest first. Months
        // with no creations get no row.
        var months = fams
            .Where(f => f.CreatedAt != default)
            .GroupBy(f => new DateTime(f.CreatedAt.Year, f.CreatedAt.Month, 1))
            .Select(g => new { Month = g.Key, Count = g.Count() })
            .OrderByDescending(g => g.Month)
            .Take(6)
            .ToList();

        int max = months.Count > 0 ? months.Max(g => g.Count) : 0;
        var rows = new List<BarRowItem>();
        for (int i = 0; i < months.Count; i++)
        {
            var g = months[i];
            // Bars scale against the busiest month: counts of 4 and 2 give fractions 1.0 and 0.5.
            double fraction = max > 0 ? (double)g.Count / max : 0;
            rows.Add(new BarRowItem(MonthLabel(g.Month), fraction, Palette[i % Palette.Length], g.Count.ToString("N0")));
        }
        RecentActivity = rows;
    }

    private static string MonthLabel(DateTime month)
    {
        // "may 2026" → "May 2026"
        var culture = CultureInfo.CurrentUICulture;
        string s = month.ToString("MMM yyyy", culture);
        // Upper-cases only the first character using the UI culture; the empty check avoids
        // indexing an empty string.
        return string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], culture) + s.Substring(1);
    }

    private void BuildTopDownloads(IReadOnlyList<CloudFamily> fams)
    {
        // Only families with at least one download qualify, so fewer than five rows is possible.
        // Ties keep list order.
        var top = fams
            .Where(f => f.DownloadsCount > 0)
            .OrderByDescending(f => f.DownloadsCount)
            .Take(5)
            .ToList();

        int max = top.Count > 0 ? top.Max(f => f.DownloadsCount) : 0;
        var rows = new List<BarRowItem>();
        for (int i = 0; i < top.Count; i++)
        {
            var f = top[i];
            // The top family always gets fraction 1.0, and the others get their share of its
            // count.
            double fraction = max > 0 ? (double)f.DownloadsCount / max : 0;
            rows.Add(new BarRowItem(f.Name, fraction, Palette[i % Palette.Length], FormatCompact(f.DownloadsCount)));
        }
        TopDownloads = rows;
    }

    public string ContributorCenterLabel => L("Dash_Org_Families");
    public bool HasContributorChart => ContributorSegments.Count > 0;
    public bool HasRecentActivity => RecentActivity.Count > 0;
    public bool HasTopDownloads => TopDownloads.Count > 0;

    private static string FormatCompact(long n)
    {
        // 1,500 becomes "1.5k", 2,340,000 becomes "2.3M", and 999 stays "999". The decimal
        // separator follows the current culture.
        if (n >= 1_000_000) return (n / 1_000_000.0).ToString("0.#") + "M";
        if (n >= 1_000) return (n / 1_000.0).ToString("0.#") + "k";
        return n.ToString("N0");
    }

    private static string FormatBytes(long bytes)
    {
        // Zero or negative sizes show as zero in the MB unit.
        if (bytes <= 0) return "0 " + SizeUnits.MB;
        // Thresholds are binary (1024-based). The GB value always keeps one decimal, while MB and
        // KB drop a trailing zero, so 1,572,864 bytes gives "1.5 MB".
        if (bytes >= 1_073_741_824d) return (bytes / 1_073_741_824d).ToString("0.0") + " " + SizeUnits.GB;
        if (bytes >= 1_048_576d) return (bytes / 1_048_576d).ToString("0.#") + " " + SizeUnits.MB;
        return (bytes / 1024d).ToString("0.#") + " " + SizeUnits.KB;
    }

    /// <summary>KPI card for the org dashboard.</summary>
    public sealed class StatCardItem
    {
        /// <summary>
        /// None of the cards built in this class set isWarning.
        /// </summary>
        public StatCardItem(string label, string value, string sub, bool isWarning = false, bool isSmall = false)
        {
            Label = label;
            Value = value;
            Sub = sub;
            IsWarning = isWarning;
            IsSmall = isSmall;
        }

        public string Label { get; }
        public string Value { get; }
        public string Sub { get; }
        public bool IsWarning { get; }
        public bool IsSmall { get; }
    }

    /// <summary>A single labelled proportional bar row.</summary>
    public sealed class BarRowItem
    {
        /// <summary>
        /// Fraction is the bar length relative to the largest row. The builders here keep it
        /// between 0 and 1.
        /// </summary>
        public BarRowItem(string label, double fraction, string brushKey, string value)
        {
            Label = label;
            Fraction = fraction;
            BrushKey = brushKey;
            Value = value;
        }

        public string Label { get; }
        public double Fraction { get; }
        public string BrushKey { get; }
        public string Value { get; }
    }
}
