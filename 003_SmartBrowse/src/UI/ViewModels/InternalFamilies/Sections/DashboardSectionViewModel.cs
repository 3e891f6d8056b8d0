/*
 * Turns a snapshot of loaded family records into dashboard metrics: four stat cards, a used/unused
 * donut and one bar per category. Update swaps in a new snapshot and calls
 * RebuildLocalizedContent, which recomputes every metric from that snapshot and then raises change
 * notifications for each bound property. The constructor runs the same rebuild, so the bound
 * properties hold zero-valued content before the first Update. All numbers are formatted with the
 * current culture, and labels come from localized keys.
 */
using System;
using System.Collections.Generic;
using SmartBrowse.UI.Controls;
using SmartBrowse.Models;
using SmartBrowse.UI.ViewModels.Common;
using System.Globalization;
using System.Linq;
using Lordador.UI.Helpers;


namespace SmartBrowse.UI.ViewModels.InternalFamilies.Sections;

/// <summary>
/// Aggregated statistics for the loaded families (Dashboard screen): four stat cards,
/// the used/unused donut and the families-per-category bar list - all computed
/// from the current library snapshot.
/// </summary>
public class DashboardSectionViewModel : LocalizedSectionViewModel
{
    /// <summary>
    /// Starts empty so that the constructor's rebuild produces zero metrics instead of failing on
    /// null.
    /// </summary>
    private IReadOnlyList<LoadedFamilyRecord> _families = Array.Empty<LoadedFamilyRecord>();
    private string _donutCenterValue = "0";

    public DashboardSectionViewModel()
    {
        RebuildLocalizedContent();
    }

    /// <summary>Recomputes every metric from <paramref name="families"/>.</summary>
    public void Update(IReadOnlyList<LoadedFamilyRecord>? families)
    {
        // A null list is stored as an empty array, so the LINQ queries in the rebuild never see
        // null.
        _families = families ?? Array.Empty<LoadedFamilyRecord>();
        RebuildLocalizedContent();
    }

    protected override void RebuildLocalizedContent()
    {
        var fams = _families;
        int total = fams.Count;
        // A family counts as used when it has at least one instance; the unused count and the
        // unused type total both use the InstanceCount == 0 test.
        int totalInstances = fams.Sum(f => f.InstanceCount);
        int unused = fams.Count(f => f.InstanceCount == 0);
        int unusedTypes = fams.Where(f => f.InstanceCount == 0).Sum(f => f.TypeCount);
        int totalTypes = fams.Sum(f => f.TypeCount);
        // Category names are compared case-insensitively here, so "Doors" and "doors" count as one
        // category on the cards.
        int categories = fams.Select(f => f.Category).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        int usedCategories = fams.Where(f => f.InstanceCount > 0)
            .Select(f => f.Category).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // The average is zero for an empty snapshot, which avoids a division by zero; for example,
        // 25 types over 10 families gives 2.5, shown as "2.5".
        double avgTypes = total > 0 ? (double)totalTypes / total : 0;

        StatCards = new[]
        {
            new StatCardItem(L("Dash_IF_Loaded"), N(total), LF("Dash_IF_LoadedSub", categories)),
            new StatCardItem(L("Dash_IF_Placed"), N(totalInstances), LF("Dash_IF_PlacedSub", usedCategories)),
            new StatCardItem(L("Dash_IF_Unused"), N(unused), LF("Dash_IF_UnusedSub", unusedTypes), isDanger: true),
            new StatCardItem(L("Dash_IF_Types"), N(totalTypes), LF("Dash_IF_TypesSub", avgTypes.ToString("0.0", CultureInfo.CurrentCulture)))
        };

        // The donut centre shows the total family count, which is also the sum of the two
        // segments.
        _donutCenterValue = N(total);
        DonutSegments = BuildUsedUnusedSegments(fams, total);
        BarRows = BuildCategoryBars(fams);

        // The collection properties have private setters that raise no notifications, so each one
        // is announced here after it is reassigned.
        OnPropertyChanged(nameof(StatCards));
        OnPropertyChanged(nameof(DonutSegments));
        OnPropertyChanged(nameof(BarRows));
        OnPropertyChanged(nameof(DonutCenterValue));
        OnPropertyChanged(nameof(DonutCenterLabel));
    }

    /// <summary>
    /// Whole number with group separators, for example 12345 shows as "12,345" under an English
    /// culture.
    /// </summary>
    private static string N(int value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// A non-positive total yields "0%"; otherwise the ratio is formatted as a percentage, for
    /// example 1 of 4 gives "25%".
    /// </summary>
    private static string Pct(int value, int total) =>
        total <= 0 ? "0%" : ((double)value / total).ToString("0%", CultureInfo.CurrentCulture);

    /// <summary>Used (teal) vs unused (red) share of all loaded families.</summary>
    private static IReadOnlyList<DonutSegment> BuildUsedUnusedSegments(IReadOnlyList<LoadedFamilyRecord> fams, int total)
    {
        // With no families there is nothing to draw, so an empty list is returned.
        if (total == 0)
            return Array.Empty<DonutSegment>();

        int used = fams.Count(f => f.InstanceCount > 0);
        int unused = total - used;
        var list = new List<DonutSegment>(2);
        // A segment is added only when its count is positive, so a snapshot where every family is
        // placed yields a single teal segment.
        if (used > 0)
            list.Add(new DonutSegment
            {
                Label = L("Dash_IF_Used"),
                Value = used,
                BrushKey = "TealBrush",
                DisplayValue = N(used),
                Percent = Pct(used, total)
            });
        if (unused > 0)
            list.Add(new DonutSegment
            {
                Label = L("Dash_IF_UnusedLabel"),
                Value = unused,
                BrushKey = "DangerBrush",
                DisplayValue = N(unused),
                Percent = Pct(unused, total)
            });
        return list;
    }

    /// <summary>One bar per category, longest first, bars scaled against the largest category.</summary>
    private static IReadOnlyList<BarRowItem> BuildCategoryBars(IReadOnlyList<LoadedFamilyRecord> fams)
    {
        // An empty or null category is shown under the localized "Others" label. Groups are sorted
        // by count in descending order, and groups with equal counts are ordered by name, ignoring
        // case.
        var groups = fams
            .GroupBy(f => f.Category)
            .Select(g => new { Name = string.IsNullOrEmpty(g.Key) ? L("Common_Others") : g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        if (groups.Count == 0)
            return Array.Empty<BarRowItem>();

        // Every group holds at least one family, so max is at least 1; counts 8 and 4 give
        // fractions 1.0 and 0.5.
        int max = groups.Max(x => x.Count);
        return groups.Select(g => new BarRowItem(
            g.Name,
            max > 0 ? (double)g.Count / max : 0,
            CategoryPalette.BrushKeyFor(g.Name),
            N(g.Count))).ToList();
    }

    public IReadOnlyList<StatCardItem> StatCards { get; private set; } = Array.Empty<StatCardItem>();

    public IReadOnlyList<DonutSegment> DonutSegments { get; private set; } = Array.Empty<DonutSegment>();

    public string DonutCenterValue => _donutCenterValue;

    /// <summary>
    /// The label is looked up on every read, so it follows the current language.
    /// </summary>
    public string DonutCenterLabel => L("Dash_Families");

    public IReadOnlyList<BarRowItem> BarRows { get; private set; } = Array.Empty<BarRowItem>();

    /// <summary>One stat card of the KPI row.</summary>
    public sealed class StatCardItem
    {
        public StatCardItem(string label, string value, string sub, bool isDanger = false, bool isSmall = false)
        {
            Label = label;
            Value = value;
            Sub = sub;
            IsDanger = isDanger;
            IsSmall = isSmall;
        }

        public string Label { get; }
        public string Value { get; }
        public string Sub { get; }
        /// <summary>The card is highlighted in the danger colour (the "Unused" card).</summary>
        public bool IsDanger { get; }
        /// <summary>Renders the value in the smaller size.</summary>
        public bool IsSmall { get; }
    }

    /// <summary>One horizontal bar of the category usage chart.</summary>
    public sealed class BarRowItem
    {
        public BarRowItem(string label, double fraction, string brushKey, string value)
        {
            Label = label;
            Fraction = fraction;
            BrushKey = brushKey;
            Value = value;
        }

        public string Label { get; }
        /// <summary>Bar length as a 0..1 fraction of the longest bar.</summary>
        public double Fraction { get; }
        public string BrushKey { get; }
        public string Value { get; }
    }
}
