/*
 * Turns the stored asset records and library sources into dashboard display data: four stat cards,
 * donut segments that count assets per source, and bars for the ten largest top-level folders.
 * Update stores both lists and calls RebuildLocalizedContent, which recomputes every output from
 * those fields and then raises change notifications. The constructor runs the same rebuild over
 * empty lists, so bindings see zero values before any Update. All numbers are formatted in the
 * current culture.
 */
using System.Globalization;
using System.IO;
using SmartBrowse.Models;
using SmartBrowse.UI.Controls;
using SmartBrowse.UI.Helpers;
using SmartBrowse.UI.ViewModels.Common;
using Lordador.UI.Helpers;

namespace SmartBrowse.UI.ViewModels.AssetBrowser.Sections;

/// <summary>
/// Pestaña Dashboard — resumen general de la biblioteca indexada.
/// </summary>
public class DashboardSectionViewModel : LocalizedSectionViewModel
{
    /// <summary>
    /// Never null, because Update swaps a null argument for an empty array, so the rebuild can
    /// enumerate these lists without checks.
    /// </summary>
    private IReadOnlyList<AssetRecord> _assets = Array.Empty<AssetRecord>();
    private IReadOnlyList<LibrarySource> _sources = Array.Empty<LibrarySource>();

    private string _donutCenterValue = "0";

    public DashboardSectionViewModel()
    {
        RebuildLocalizedContent();
    }

    // ---- Flujo ------------------------------------------------------------
    public void Update(IReadOnlyList<AssetRecord> assets, IReadOnlyList<LibrarySource> sources)
    {
        _assets = assets ?? Array.Empty<AssetRecord>();
        _sources = sources ?? Array.Empty<LibrarySource>();
        RebuildLocalizedContent();
    }

    // ---- Contenido localizado ---------------------------------------------
    protected override void RebuildLocalizedContent()
    {
        var assets = _assets;
        int total = assets.Count;

        // Counts only sources that are both enabled and online, and appears only in the first
        // card's subtitle.
        int enabledOnline = _sources.Count(s => s.IsEnabled && s.IsOnline);
        // Directories are compared case-insensitively, so "C:\A\x.png" and "c:\a\y.png" count as
        // one folder, and assets whose directory resolves to empty are left out.
        int foldersCount = assets
            .Select(a => SafeDir(a.FilePath))
            .Where(d => d.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        int maxDepth = MaxDepth(assets);

        double totalMb = assets.Sum(a => a.FileSizeMb);

        StatCards = new[]
        {
            new StatCardItem(L("Dash_AB_Indexed"),
                N(total),
                LF("Dash_AB_IndexedSub", enabledOnline)),

            new StatCardItem(L("Dash_AB_Folders"),
                N(foldersCount),
                LF("Dash_AB_FoldersSub", maxDepth)),

            new StatCardItem(L("Dash_AB_LastIndex"),
                LastIndexValue(),
                LF("Dash_AB_IndexedSub", _sources.Count),
                isSmall: true),

            new StatCardItem(L("Dash_AB_TotalSize"),
                HumanSize(totalMb),
                LF("Dash_AB_TotalSizeSub", _sources.Count)),
        };

        // All outputs are assigned before any notification is raised, so a binding that reacts to
        // one property reads values from the same pass.
        _donutCenterValue = N(total);
        DonutSegments = BuildSourceSegments(assets, _sources, total);
        BarRows = BuildTopFolderBars(assets);

        OnPropertyChanged(nameof(StatCards));
        OnPropertyChanged(nameof(DonutSegments));
        OnPropertyChanged(nameof(BarRows));
        OnPropertyChanged(nameof(DonutCenterValue));
        // The label is localized, so it is notified as well, even though it is computed on read.
        OnPropertyChanged(nameof(DonutCenterLabel));
    }

    // ---- Helpers ----------------------------------------------------------
    private static string N(int value) => value.ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// The "0%" format multiplies by 100 and rounds, so 1 of 3 gives "33%", and a total of zero or
    /// less returns "0%" instead of dividing.
    /// </summary>
    private static string Pct(int value, int total)
    {
        if (total <= 0) return "0%";
        double ratio = (double)value / total;
        return ratio.ToString("0%", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Any exception from GetDirectoryName becomes an empty string, so callers treat the path as
    /// having no folder.
    /// </summary>
    private static string SafeDir(string path)
    {
        try { return string.IsNullOrEmpty(path) ? string.Empty : Path.GetDirectoryName(path) ?? string.Empty; }
        catch { return string.Empty; }
    }

    private int MaxDepth(IReadOnlyList<AssetRecord> assets)
    {
        if (assets.Count == 0) return 0;
        // ToDictionary throws if two sources share an Id.
        var byId = _sources.ToDictionary(s => s.Id, s => s.RootPath ?? string.Empty);

        int depth = 0;
        foreach (var asset in assets)
        {
            if (!byId.TryGetValue(asset.SourceId, out var root) || string.IsNullOrEmpty(root))
                continue;
            var dir = SafeDir(asset.FilePath);
            if (dir.Length <= root.Length) continue;
            // The root's length is cut from the front of the directory. For root "C:\Lib" and file
            // "C:\Lib\a\b\x.png" this leaves "a\b", which splits into a depth of 2. Files that sit
            // directly in the root are skipped one line earlier.
            var rel = dir.Substring(root.Length).Trim('\\', '/');
            if (rel.Length == 0) continue;
            var segments = rel.Split('\\', '/').Length;
            if (segments > depth) depth = segments;
        }
        return depth;
    }

    private string LastIndexValue()
    {
        var dates = _sources.Where(s => s.LastIndexedAt.HasValue)
                            .Select(s => s.LastIndexedAt!.Value)
                            .ToList();
        // With no source carrying a timestamp, the card shows a dash. Otherwise it shows the
        // latest date in day/month hour:minute form.
        if (dates.Count == 0) return "—";
        return dates.Max().ToString("dd/MM HH:mm", CultureInfo.CurrentCulture);
    }

    private static IReadOnlyList<DonutSegment> BuildSourceSegments(
        IReadOnlyList<AssetRecord> assets,
        IReadOnlyList<LibrarySource> sources,
        int total)
    {
        if (total == 0) return Array.Empty<DonutSegment>();

        var nameById = sources.ToDictionary(s => s.Id, s => s.Name ?? string.Empty);

        // Assets whose SourceId matches no source are labelled with a dash. Groups are sorted
        // largest first, and each percentage is taken against the overall total.
        var counts = assets.GroupBy(a => a.SourceId)
            .Select(g => new
            {
                Name = nameById.TryGetValue(g.Key, out var n) ? n : "—",
                Count = g.Count()
            })
            .OrderByDescending(x => x.Count)
            .ToList();

        var segments = new List<DonutSegment>();
        foreach (var c in counts)
        {
            segments.Add(new DonutSegment
            {
                Label = c.Name,
                Value = c.Count,
                BrushKey = CategoryPalette.BrushKeyFor(c.Name),
                DisplayValue = N(c.Count),
                Percent = Pct(c.Count, total)
            });
        }
        return segments;
    }

    private IReadOnlyList<BarRowItem> BuildTopFolderBars(IReadOnlyList<AssetRecord> assets)
    {
        // Ties in count are ordered by name, ignoring case in the current culture, and only the
        // first ten groups are kept.
        var topFolders = assets.GroupBy(a => TopFolder(a.RelativeFolder))
            .Select(g => new { Name = g.Key, Count = g.Count() })
            .OrderByDescending(x => x.Count)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .Take(10)
            .ToList();

        if (topFolders.Count == 0) return Array.Empty<BarRowItem>();

        var max = topFolders.Max(x => x.Count);
        var list = new List<BarRowItem>(topFolders.Count);
        foreach (var f in topFolders)
        {
            // Each fraction is relative to the largest bar, so counts of 40 and 10 give 1.0 and
            // 0.25.
            list.Add(new BarRowItem(
                f.Name,
                max > 0 ? (double)f.Count / max : 0,
                CategoryPalette.BrushKeyFor(f.Name),
                N(f.Count)));
        }
        return list;
    }

    private string TopFolder(string? rel)
    {
        // A folder that is empty or starts with a separator, such as "/Art", falls under the
        // localized unclassified label. "Art/Trees" maps to "Art".
        if (string.IsNullOrEmpty(rel)) return L("Category_Unclassified");
        var segments = rel.Split('\\', '/');
        if (segments.Length == 0 || segments[0].Length == 0) return L("Category_Unclassified");
        return segments[0];
    }

    private static string HumanSize(double mb)
    {
        // Values from 1024 MB upward switch to GB, so 1536 becomes "1.5" plus the GB unit, with
        // the culture's decimal separator.
        if (mb >= 1024)
            return (mb / 1024.0).ToString("0.0", CultureInfo.CurrentCulture) + " " + SizeUnits.GB;
        return mb.ToString("0.0", CultureInfo.CurrentCulture) + " " + SizeUnits.MB;
    }

    /// <summary>
    /// These lists are replaced whole on each rebuild rather than changed in place, and they start
    /// empty.
    /// </summary>
    public IReadOnlyList<StatCardItem> StatCards { get; private set; } = Array.Empty<StatCardItem>();
    public IReadOnlyList<DonutSegment> DonutSegments { get; private set; } = Array.Empty<DonutSegment>();
    public string DonutCenterValue => _donutCenterValue;
    public string DonutCenterLabel => L("Dash_Elements");
    public IReadOnlyList<BarRowItem> BarRows { get; private set; } = Array.Empty<BarRowItem>();

    /// <summary>
    /// An immutable card, where IsSmall is set only for the last-index card, whose value is a date
    /// string.
    /// </summary>
    public sealed class StatCardItem
    {
        public StatCardItem(string label, string value, string sub, bool isSmall = false)
        {
            Label = label;
            Value = value;
            Sub = sub;
            IsSmall = isSmall;
        }

        public string Label { get; }
        public string Value { get; }
        public string Sub { get; }
        public bool IsSmall { get; }
    }

    /// <summary>
    /// An immutable bar, whose Fraction lies between 0 and 1 relative to the top folder.
    /// </summary>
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
        public double Fraction { get; }
        public string BrushKey { get; }
        public string Value { get; }
    }
}
