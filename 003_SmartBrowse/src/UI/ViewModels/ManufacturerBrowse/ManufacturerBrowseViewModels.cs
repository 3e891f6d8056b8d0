/*
 * Keeps one brand's families and collection tiles, and re-filters and re-sorts the families
 * through CloudFamilyQuery whenever the sort or the active collection changes. The reordered
 * view-models go to a paging pipeline that fills Families. Show loads a brand, resetting the tab,
 * the tiles and the active collection before one Rebuild. Clear cancels the pipeline and empties
 * everything. The settings section reads and writes two ManufacturerPreferences values and raises
 * its notifications only when a value actually changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.ViewModels.ManufacturerBrowse;

public sealed partial class ManufacturerProfileViewModel : ObservableObject
{
    private readonly CloudImageLoader _images;
    private readonly CardRenderPipeline<CloudFamilyItemViewModel> _pipe;
    /// <summary>
    /// The full, unfiltered list passed to Show. Rebuild always starts from it, and
    /// FamiliesCountText and HasNoFamilies count it rather than the filtered result.
    /// </summary>
    private List<CloudFamilyItemViewModel> _families = new();

    /// <summary>The cards currently rendered by the paging pipeline.</summary>
    public ObservableCollection<CloudFamilyItemViewModel> Families { get; } = new();
    public ObservableCollection<CollectionTileViewModel> Collections { get; } = new();

    [ObservableProperty] private ManufacturerCardViewModel? _brand;
    [ObservableProperty] private ProfileTab _tab = ProfileTab.Families;
    [ObservableProperty] private FamilySort _sort = FamilySort.Popular;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsListView))] private bool _isGridView = true;
    [ObservableProperty] private string _activeCollectionId = string.Empty;

    public ManufacturerProfileViewModel(
        CloudImageLoader images,
        Action<Action> postBackground,
        Action<IReadOnlyList<CloudFamilyItemViewModel>, Func<bool>> loadThumbs)
    {
        _images = images ?? throw new ArgumentNullException(nameof(images));
        // The pipeline writes the rendered page of cards into Families, so that collection is
        // never filled directly by this class.
        _pipe = new CardRenderPipeline<CloudFamilyItemViewModel>(Families, postBackground, loadThumbs, 30, 60);
        // These four properties are computed from pipeline state and raise nothing themselves, so
        // they are re-announced on every pipeline state change.
        _pipe.StateChanged += () =>
        {
            OnPropertyChanged(nameof(HasMore));
            OnPropertyChanged(nameof(MoreText));
            OnPropertyChanged(nameof(FamiliesCountText));
            OnPropertyChanged(nameof(IsEmpty));
        };
    }

    public event Action? BackRequested;

    public bool HasBrand => Brand != null;
    public bool IsFamiliesTab => Tab == ProfileTab.Families;
    public bool IsAboutTab => Tab == ProfileTab.About;
    public bool IsSortPopular => Sort == FamilySort.Popular;
    public bool IsSortRecent => Sort == FamilySort.Recent;
    public bool IsSortTopRated => Sort == FamilySort.TopRated;
    public bool IsListView => !IsGridView;

    /// <summary>Curated collections, excluding the synthetic "All" pill.</summary>
    public int RealCollectionCount => Collections.Count(c => !c.IsAll);
    /// <summary>
    /// Ignores the "All" tile, so a brand with two collections shows three tiles, a count of 2, and
    /// HasCollections true.
    /// </summary>
    public bool HasCollections => RealCollectionCount > 0;
    public string CollectionsCountText => RealCollectionCount.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public bool HasMore => _pipe.HasMore;
    public string MoreText => CloudText.LF("Browse_ShowMoreCards", _pipe.NextPageCount, _pipe.Remaining);
    public string FamiliesCountText => _families.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Total is the filtered count. When the active collection matches nothing, IsEmpty is true
    /// while HasNoFamilies stays false because the unfiltered list is not empty.
    /// </summary>
    public bool IsEmpty => _pipe.Total == 0;
    public bool HasNoFamilies => Brand != null && _families.Count == 0;

    public void Show(ManufacturerCardViewModel brand, IReadOnlyList<CloudFamilyItemViewModel> families)
    {
        Brand = brand;
        // A null list becomes empty, and the input is copied so later changes to the caller's list
        // do not affect Rebuild.
        _families = (families ?? new List<CloudFamilyItemViewModel>()).ToList();
        Tab = ProfileTab.Families;

        Collections.Clear();
        // "All" is synthesised (empty Id = the unscoped set).
        if (brand != null && brand.Model.Collections.Count > 0)
        {
            // The "All" tile is added only when the brand has at least one collection, and its
            // count is the whole family count rather than a collection count.
            Collections.Add(new CollectionTileViewModel(string.Empty, string.Empty, _families.Count, string.Empty));
            foreach (var c in brand.Model.Collections)
            {
                // Each cover is requested under the key "cc:" plus the collection Id, and the
                // callback assigns the image to this tile once it arrives.
                var tile = new CollectionTileViewModel(c.Id, c.Name, c.Count, c.CoverUrl);
                Collections.Add(tile);
                // Cover textures go through the shared per-key image loader.
                _images.Load("cc:" + c.Id, c.CoverUrl, 600,
                    img => tile.Cover = img, null);
            }
        }
        // Going through the property would skip its change handler when the value is already
        // empty, and otherwise trigger an extra Rebuild. That is why the tile flags and the change
        // notification are handled by hand just below.
        _activeCollectionId = string.Empty;   // direct field write — the Rebuild below renders the single true pass
        // This repeats what OnActiveCollectionIdChanged does, because the direct field write
        // bypassed it. Only the "All" tile ends up active.
        foreach (var c in Collections)
        {
            c.IsActive = c.IsAll;
        }
        OnPropertyChanged(nameof(ActiveCollectionId));
        OnPropertyChanged(nameof(HasCollections));
        OnPropertyChanged(nameof(CollectionsCountText));
        OnPropertyChanged(nameof(FamiliesCountText));
        OnPropertyChanged(nameof(HasNoFamilies));
        // Sort is not reset, so the new brand's families appear in the previously chosen order.
        Rebuild();
    }

    public void Clear()
    {
        // The pipeline is stopped before its input is replaced with an empty list.
        _pipe.Cancel();
        Brand = null;
        _families = new();
        Collections.Clear();
        _pipe.Reset(new List<CloudFamilyItemViewModel>());
        OnPropertyChanged(nameof(HasCollections));
        OnPropertyChanged(nameof(CollectionsCountText));
        OnPropertyChanged(nameof(HasNoFamilies));
    }

    public void Cancel() => _pipe.Cancel();

    [RelayCommand]
    private void Back()
    {
        try { BackRequested?.Invoke(); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Manufacturer profile back navigation failed"); }
    }

    [RelayCommand]
    private void SelectTab(string? tab)
    {
        // Any value other than "about", including null, selects the Families tab.
        try { Tab = tab == "about" ? ProfileTab.About : ProfileTab.Families; }
        catch (Exception ex) { Serilog.Log.Error(ex, "Manufacturer profile tab selection failed for {Tab}", tab); }
    }

    [RelayCommand]
    private void SelectCollection(CollectionTileViewModel? tile)
    {
        // A null tile selects the unscoped set. Because the generated setter ignores an equal
        // value, clicking the already-active tile does not rebuild.
        try { ActiveCollectionId = tile?.Id ?? string.Empty; }
        catch (Exception ex) { Serilog.Log.Error(ex, "Manufacturer profile collection selection failed"); }
    }

    [RelayCommand]
    private void SetSort(string? key)
    {
        try
        {
            // Unknown or null keys fall back to Popular.
            Sort = key switch { "recent" => FamilySort.Recent, "toprated" => FamilySort.TopRated, _ => FamilySort.Popular };
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Manufacturer profile sort change failed for {Key}", key); }
    }

    [RelayCommand]
    private void SetView(string? mode)
    {
        // Anything but "list" means grid view, and IsListView follows through the
        // NotifyPropertyChangedFor attribute.
        try { IsGridView = mode != "list"; }
        catch (Exception ex) { Serilog.Log.Error(ex, "Manufacturer profile view change failed for {Mode}", mode); }
    }

    [RelayCommand]
    private void ShowMore()
    {
        try { _pipe.ShowMore(); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Manufacturer profile show-more failed"); }
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        // Nothing is opened without a brand or when the brand reports no website. Failures are
        // only logged as warnings.
        if (Brand == null || !Brand.HasWebsite) return;
        try { CloudFileOpener.OpenUrl(Brand.Website); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Opening brand website failed"); }
    }

    [RelayCommand]
    private void OpenContact()
    {
        if (Brand == null || !Brand.HasContact) return;
        try { CloudFileOpener.OpenUrl(Brand.Contact); }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Opening brand contact failed"); }
    }

    /// <summary>
    /// Collection tiles and the brand re-read their own localized text. MoreText is re-raised
    /// because it is built from a localized format, while the count texts use invariant culture and
    /// need no refresh.
    /// </summary>
    public void RaiseLocalized()
    {
        foreach (var c in Collections)
        {
            c.RaiseLocalized();
        }
        Brand?.RaiseLocalized();
        OnPropertyChanged(nameof(MoreText));
    }

    partial void OnBrandChanged(ManufacturerCardViewModel? value) => OnPropertyChanged(nameof(HasBrand));
    partial void OnTabChanged(ProfileTab value) { OnPropertyChanged(nameof(IsFamiliesTab)); OnPropertyChanged(nameof(IsAboutTab)); }
    partial void OnSortChanged(FamilySort value)
    {
        OnPropertyChanged(nameof(IsSortPopular));
        OnPropertyChanged(nameof(IsSortRecent));
        OnPropertyChanged(nameof(IsSortTopRated));
        Rebuild();
    }
    /// <summary>
    /// A sort change rebuilds from the full list, so a filtered page always restarts under the new
    /// order.
    /// </summary>
    partial void OnActiveCollectionIdChanged(string value)
    {
        foreach (var c in Collections)
        {
            // A null value compares as empty, which marks the "All" tile active.
            c.IsActive = c.Id == (value ?? string.Empty);
        }
        Rebuild();
    }

    /// <summary>
    /// Filter and sort the full population through <see cref="CloudFamilyQuery"/>, then reorder the
    /// already-built view-models to match and hand them to the paging pipeline.
    /// </summary>
    private void Rebuild()
    {
        // Maps each non-empty Id to its first view-model. The query returns models, not
        // view-models, so any model with an empty Id finds no match and is left out.
        var byId = _families.Where(f => !string.IsNullOrEmpty(f.Id)).GroupBy(f => f.Id).ToDictionary(g => g.Key, g => g.First());
        var filter = new FamilyFilter { CollectionId = ActiveCollectionId };
        // Category labels are resolved through the localized label function so that label-based
        // sorting follows the current language.
        var ordered = CloudFamilyQuery.Apply(_families.Select(f => f.Model), filter, Sort, ManufacturerCategories.LocalizedLabel);
        var result = new List<CloudFamilyItemViewModel>(ordered.Count);
        foreach (var m in ordered)
        {
            if (byId.TryGetValue(m.Id, out var vm))
            {
                result.Add(vm);
            }
        }
        // The result replaces the pipeline's whole content, and it raises StateChanged for the
        // dependent properties.
        _pipe.Reset(result);
    }
}

/// <summary>
/// Manufacturers in-panel Settings section. Each toggle persists its preference and raises its change event.
/// </summary>
public class ManufacturerSettingsSectionViewModel : ObservableObject
{
    public event Action? NotifyNewProductsChanged;
    public event Action<bool>? FilterMyRevitVersionChanged;

    public bool NotifyNewProducts
    {
        get => ManufacturerPreferences.NotifyNewProducts;
        set
        {
            try
            {
                // An equal value returns early, so nothing is saved, raised or invoked. If saving
                // throws, the error is logged, and both the property change and the event are
                // skipped.
                if (value == ManufacturerPreferences.NotifyNewProducts)
                {
                    return;
                }
                ManufacturerPreferences.NotifyNewProducts = value;
                OnPropertyChanged(nameof(NotifyNewProducts));
                NotifyNewProductsChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Manufacturers: saving NotifyNewProducts failed");
            }
        }
    }

    /// <summary>
    /// This follows the same save-then-notify pattern, but its event carries the new value to
    /// subscribers.
    /// </summary>
    public bool FilterMyRevitVersion
    {
        get => ManufacturerPreferences.FilterMyRevitVersion;
        set
        {
            try
            {
                if (value == ManufacturerPreferences.FilterMyRevitVersion)
                {
                    return;
                }
                // The preference is stored before listeners are told, so handlers reading
                // ManufacturerPreferences already see the new value.
                ManufacturerPreferences.FilterMyRevitVersion = value;
                OnPropertyChanged(nameof(FilterMyRevitVersion));
                FilterMyRevitVersionChanged?.Invoke(value);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Manufacturers: saving FilterMyRevitVersion failed");
            }
        }
    }
}
