using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Models;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.ViewModels.ManufacturerBrowse;

/// <summary>
/// Body of the Manufacturers page (idea-063): a chip rail + sort over the grid of
/// brand cards. Holds every <see cref="ManufacturerCardViewModel"/> once and derives
/// the visible set client-side from <see cref="Search"/>, the active chip and
/// <see cref="Sort"/>. No search result cache — toggling back re-renders instantly.
/// Cards are a tile-local projection only; the shared card is untouched.
/// </summary>
public sealed partial class ManufacturersPageViewModel : ObservableObject
{
    /// <summary>Chip rail — All first (Key "", Count = brand total), then one per category present.</summary>
    public ObservableCollection<ManufacturerChipViewModel> Chips { get; } = new();

    /// <summary>The derived, rendered brand cards.</summary>
    public ObservableCollection<ManufacturerCardViewModel> Items { get; } = new();

    /// <summary>
    /// Master list in payload order; Items is always rebuilt from it, so cards are never dropped by
    /// filtering, only hidden.
    /// </summary>
    private List<ManufacturerCardViewModel> _all = new();

    [ObservableProperty]
    private string _search = string.Empty;

    [ObservableProperty]
    private ManufacturerSort _sort;

    [ObservableProperty]
    private string _activeChip = string.Empty;   // "" = All

    /// <summary>True when the live catalogue has zero brands/families (an admin "no data" state, as distinct from
    /// "your filter matched nothing") — so Manufacturers shows the friendly empty state rather than a blank rail.</summary>
    [ObservableProperty]
    private bool _catalogueEmpty;

    public bool IsSortMostFollowed => Sort == ManufacturerSort.MostFollowed;
    public bool IsSortTopRated => Sort == ManufacturerSort.TopRated;
    public bool IsSortMostDownloaded => Sort == ManufacturerSort.MostDownloaded;
    public string CountText => CloudText.LF("MfgW_ManufacturersCount", Items.Count);
    public string HeaderCountsText => CloudText.LF("MfgW_HeaderCountsBrands", _all.Count, _all.Sum(b => b.FamiliesCount));
    public bool IsEmpty => Items.Count == 0;
    public bool ShowNoMatch => IsEmpty && !CatalogueEmpty;

    /// <summary>Feeds the full published brand set (tile payload) and rebuilds the rail + grid.</summary>
    public void SetBrands(IReadOnlyList<ManufacturerCardViewModel> brands)
    {
        // A null payload becomes an empty list, so the All chip shows 0 and the grid empties
        // rather than throwing.
        _all = (brands ?? new List<ManufacturerCardViewModel>()).ToList();

        Chips.Clear();
        // All chip counts every brand, so with 12 brands it reads 12 even if only 9 match a
        // category.
        Chips.Add(new ManufacturerChipViewModel(string.Empty, _all.Count));
        foreach (var kv in CatalogFacets.ManufacturerChips(_all.Select(b => b.Model), ManufacturerCategories.Vocabulary))
            Chips.Add(new ManufacturerChipViewModel(kv.Key, kv.Value));

        // A reposted filter can leave the old chip key missing — snap back to All.
        if (Chips.All(c => c.Key != ActiveChip)) _activeChip = string.Empty;
        // Runs even when the key survived, because the chip view-models are all new and start
        // inactive.
        foreach (var c in Chips) c.IsActive = c.Key == ActiveChip;
        // Raised by hand since the snap-back writes the field, which fires neither the change
        // event nor OnActiveChipChanged.
        OnPropertyChanged(nameof(ActiveChip));          // direct field write skips the partial hook
        OnPropertyChanged(nameof(HeaderCountsText));

        // Rebuild comes last so filtering sees the new brand list and the settled chip key.
        Rebuild();
    }

    [RelayCommand]
    private void SelectChip(ManufacturerChipViewModel? chip)
    {
        // A null chip parameter selects All. Setting the same key raises no change, so no rebuild
        // happens.
        try { ActiveChip = chip?.Key ?? string.Empty; }
        catch (Exception ex) { Serilog.Log.Error(ex, "Manufacturers chip selection failed"); }
    }

    [RelayCommand]
    private void SetSort(string? key)
    {
        try
        {
            // Any unknown or null key falls back to MostFollowed, so the sort is always one of the
            // three.
            Sort = key switch
            {
                "rated" => ManufacturerSort.TopRated,
                "downloaded" => ManufacturerSort.MostDownloaded,
                _ => ManufacturerSort.MostFollowed,
            };
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Manufacturers sort change failed for {Key}", key); }
    }

    /// <summary>Forwards a live language switch into the already-built brand cards (the grid is
    /// rebuilt client-side).</summary>
    public void RaiseLocalized()
    {
        foreach (var c in Chips) c.RaiseLocalized();
        foreach (var card in _all) card.RaiseLocalized();
        // Count texts are formatted strings, so they must be re-raised to pick up the new
        // language.
        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(HeaderCountsText));
    }

    partial void OnSearchChanged(string value) => Rebuild();

    /// <summary>
    /// The three sort flags are computed from Sort, so they are re-raised here before the grid
    /// rebuilds.
    /// </summary>
    partial void OnSortChanged(ManufacturerSort value)
    {
        OnPropertyChanged(nameof(IsSortMostFollowed));
        OnPropertyChanged(nameof(IsSortTopRated));
        OnPropertyChanged(nameof(IsSortMostDownloaded));
        Rebuild();
    }

    partial void OnActiveChipChanged(string value)
    {
        // A null value is treated as All, matching the empty key of the All chip.
        foreach (var c in Chips) c.IsActive = c.Key == (value ?? string.Empty);
        Rebuild();
    }

    partial void OnCatalogueEmptyChanged(bool value) => OnPropertyChanged(nameof(ShowNoMatch));

    private void Rebuild()
    {
        var needle = (Search ?? string.Empty).Trim();
        // Cards with a null or empty Id can never be shown; duplicate Ids resolve to the first
        // card in _all.
        var byId = _all.Where(b => !string.IsNullOrEmpty(b.Id))
                       .GroupBy(b => b.Id!).ToDictionary(g => g.Key, g => g.First());

        // Chip and search filters combine with AND; an empty chip or empty trimmed search lets
        // every brand pass that filter.
        var filtered = _all
            .Where(b => ActiveChip.Length == 0 || b.Model.DominantCategory == ActiveChip)
            .Where(b => needle.Length == 0
                     || Has(b.Name, needle) || Has(b.LocationText, needle) || Has(b.CategoryLabel, needle)
                     || Has(b.Description, needle)
                     || b.Model.TopTags.Any(t => Has(t, needle)));

        Items.Clear();
        // Sorting works on models, so each sorted model is mapped back to its card by Id. A model
        // with no matching card is skipped.
        foreach (var m in CatalogFacets.SortManufacturers(filtered.Select(b => b.Model), Sort))
            if (byId.TryGetValue(m.Id, out var vm)) Items.Add(vm);

        OnPropertyChanged(nameof(CountText));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ShowNoMatch));
    }

    /// <summary>
    /// The match is a case-insensitive substring test; null or empty fields never match.
    /// </summary>
    private static bool Has(string? hay, string needle)
        => !string.IsNullOrEmpty(hay) && hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
}
