/*
 * Runs the community browse page. It loads the family catalogue from the browse source and keeps
 * one card view model per family id. It shows those cards either as Discover sections or as a
 * paged flat list, and it switches between the families, saved, see-all, creators, following and
 * profile pages. Data flows RequestLoad → RunLoadsAsync → LoadOnceAsync → ApplyCatalog → Rebuild →
 * BuildSections or BuildFlatList → the render pipeline → LoadThumbs. The shared `_suspend` flag
 * batches multi-property changes into one Rebuild. The load gate's generation lets an account
 * change or Detach discard stale loads and thumbnail requests. The host must call Detach when the
 * page leaves so the global and detail subscriptions are dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using Serilog;

using SmartBrowse.Infrastructure;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.ViewModels.Community;

public sealed partial class CommunityBrowseViewModel : ObservableObject
{
    /// <summary>
    /// Catalogue provider; its GetCatalogAsync result is the only input ApplyCatalog receives.
    /// </summary>
    private readonly IDalrebexBrowseSource _source;
    /// <summary>
    /// Card pool keyed by family id with ordinal comparison, rebuilt from scratch on each
    /// ApplyCatalog. Sections, flat results, see-all and the detail resolver all read it, so one
    /// family shows as one shared card instance. Families with an empty id are never stored.
    /// </summary>
    private readonly Dictionary<string, CloudFamilyItemViewModel> _cards = new(StringComparer.Ordinal);

    /// <summary>
    /// Non-null families from the last applied load; source for counts, category facets, sections
    /// and the flat list.
    /// </summary>
    private List<CloudFamilyItem> _catalog = new();
    /// <summary>
    /// Cards captured from a section's full list when See all is opened; ApplyCatalog remaps them
    /// onto the new pool's instances.
    /// </summary>
    private List<CloudFamilyItemViewModel> _seeAllSource = new();
    /// <summary>
    /// Localization keys used by PageTitle and PageSubtitle only while IsSeeAll; empty means the
    /// generic title or subtitle applies.
    /// </summary>
    private string _seeAllTitleKey = string.Empty;
    private string _seeAllSubtitleKey = string.Empty;
    /// <summary>
    /// Feeds Results in batches; its Total, HasMore, NextPageCount and Remaining back the results
    /// counter and the show-more properties.
    /// </summary>
    private readonly CardRenderPipeline<CloudFamilyItemViewModel> _results;
    /// <summary>
    /// Serializes catalogue loads and carries the account generation; Invalidate moves the
    /// generation so results from in-flight work are ignored.
    /// </summary>
    private readonly CatalogLoadGate _loadGate = new();
    /// <summary>
    /// Rating snapshot recorded on each Rebuild; OnSocialChanged asks it whether a card's rating
    /// really changed before re-sorting.
    /// </summary>
    private readonly RatingSnapshot _ratings = new();

    private readonly DiscoverSectionViewModel _trending;
    private readonly DiscoverSectionViewModel _updated;
    /// <summary>
    /// Kept as a field so Detach can unsubscribe the same delegate instance from the static culture
    /// event.
    /// </summary>
    private readonly EventHandler _cultureHandler;
    /// <summary>
    /// Kept so Detach can clear Detail.FamilyResolver only while it still holds this instance.
    /// </summary>
    private readonly Func<string, CloudFamilyItemViewModel?> _familyResolver;
    /// <summary>
    /// Set once by Detach; RequestLoad, the load loop and the search debounce stop when it is set.
    /// </summary>
    private bool _detached;
    /// <summary>
    /// While true, Rebuild returns at once. Callers set it around several property writes, because
    /// Tab and ActiveCategory changes would each trigger a Rebuild. They then call Rebuild once
    /// after clearing it.
    /// </summary>
    private bool _suspend;
    /// <summary>
    /// False until the first ApplyCatalog and again after an account reset. It is passed to
    /// CatalogueEmptiness so a not-yet-loaded catalogue can be told apart from a loaded empty one.
    /// </summary>
    private bool _catalogLoaded;
    /// <summary>
    /// Snapshotted before async work or thumbnail requests; a mismatch later means the account
    /// changed or the gate was invalidated.
    /// </summary>
    private int AccountGeneration => _loadGate.Generation;
    /// <summary>
    /// Created lazily on the first search edit that is not suspended.
    /// </summary>
    private DispatcherTimer? _searchDebounce;
    /// <summary>
    /// Category and origin saved on the first entry into a profile, restored by
    /// NavigateBackFromProfile.
    /// </summary>
    private string _profileReturnCategory = string.Empty;
    private CommListOrigin _profileReturnOrigin = CommListOrigin.None;
    /// <summary>
    /// Handler fields hold the exact delegates subscribed on Creators so Detach can remove them.
    /// </summary>
    private readonly Action<string, string> _profileRequestedHandler;
    private readonly Action _followsChangedHandler;
    private readonly PropertyChangedEventHandler _creatorsChangedHandler;
    private readonly Action _profileBackHandler;
    private readonly Action _browseCreatorsHandler;
    /// <summary>UI thread (binding sources touched here must be read on it).</summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    /// <summary>
    /// Written only by the render pipeline; other code resets it through `_results`.
    /// </summary>
    public ObservableCollection<CloudFamilyItemViewModel> Results { get; } = new();
    public ObservableCollection<DiscoverSectionViewModel> Sections { get; } = new();
    public ObservableCollection<CategoryNavItemViewModel> CategoryNav { get; } = new();
    /// <summary>
    /// Eight placeholder indices the view repeats as skeleton cards while IsSkeletonVisible.
    /// </summary>
    public IReadOnlyList<int> SkeletonItems { get; } = Enumerable.Range(0, 8).ToList();

    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty]
    private string _loadError = string.Empty;

    [ObservableProperty]
    private CommTab _tab = CommTab.All;

    /// <summary>Empty = All Families.</summary>
    [ObservableProperty]
    private string _activeCategory = string.Empty;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _compatibleFilterOn;

    [ObservableProperty]
    private bool _ratingFilterOn;

    [ObservableProperty]
    private bool _isGridView;

    /// <summary>Where the results grid was opened from.</summary>
    [ObservableProperty]
    private CommListOrigin _origin = CommListOrigin.None;

    /// <summary>Unseen follow-feed count.</summary>
    [ObservableProperty]
    private int _followingNewCount;

    /// <summary>
    /// Wiring order matters. The pipeline, sections, category nav, detail hooks and Creators are
    /// all set up before RequestLoad runs last, so the first catalogue applies into a fully wired
    /// model. The two preference-driven flags are written to their backing fields, which skips the
    /// generated change hooks and the Rebuild they would trigger against an empty catalogue.
    /// </summary>
    public CommunityBrowseViewModel(
        IDalrebexBrowseSource source,
        CloudFamilyDetailViewModel detail,
        CloudImageLoader images,
        ICreatorProfilesClient creators)
    {
        // Each injected dependency is required; a null fails construction.
        _source = source ?? throw new ArgumentNullException(nameof(source));
        Detail = detail ?? throw new ArgumentNullException(nameof(detail));
        Images = images ?? throw new ArgumentNullException(nameof(images));

        // Render work is posted at Background priority on the UI dispatcher, so paging into
        // Results stays off the input path. Cards are appended 30 at a time, 60 per page.
        void Marshal(Action onUi) => _dispatcher.InvokeAsync(onUi, DispatcherPriority.Background);
        // LoadThumbs is handed to the pipeline as its thumbnail loader, so rendered cards request
        // previews with the same generation checks used for sections.
        _results = new CardRenderPipeline<CloudFamilyItemViewModel>(
            Results, Marshal, LoadThumbs, batchSize: 30, pageSize: 60);
        // These four properties read pipeline state, so they are raised whenever the pipeline
        // reports a change.
        _results.StateChanged += () =>
        {
            OnPropertyChanged(nameof(HasMoreResults));
            OnPropertyChanged(nameof(MoreResultsText));
            OnPropertyChanged(nameof(ResultsCountText));
            OnPropertyChanged(nameof(IsResultsEmpty));
        };

        // The first two arguments are localization keys that SeeAll later copies into the see-all
        // title and subtitle fields.
        _trending = new DiscoverSectionViewModel("MfgW_SecTrending", "MfgW_SecTrendingSub", SeeAll);
        _updated = new DiscoverSectionViewModel("MfgW_SecUpdated", "MfgW_SecUpdatedSub", SeeAll);
        Sections.Add(_trending);
        Sections.Add(_updated);

        // The first nav entry has the empty key that stands for All Families;
        // RefreshCategoryActiveState lights it when ActiveCategory is empty.
        CategoryNav.Add(new CategoryNavItemViewModel(string.Empty) { IsActive = true });
        foreach (var category in ManufacturerCategories.Vocabulary)
        {
            CategoryNav.Add(new CategoryNavItemViewModel(category));
        }

        Detail.ShowPublisher = true;
        // Resolves ids against the current card pool; a null or empty id, or one missing from the
        // pool, yields null.
        _familyResolver = id => !string.IsNullOrEmpty(id) && _cards.TryGetValue(id, out var card) ? card : null;
        Detail.FamilyResolver = _familyResolver;
        Detail.ItemShown += OnDetailItemShown;
        Detail.Closed += OnDetailClosed;
        Detail.SocialChanged += OnSocialChanged;
        Detail.PropertyChanged += OnDetailPropertyChanged;
        Detail.PublisherProfileHandler = OpenCreatorProfile;

        // Creators receives ResolveCard rather than CardFor, so cards it builds for unknown
        // families never enter the catalogue pool.
        Creators = new CommunityCreatorsViewModel(
            creators ?? throw new ArgumentNullException(nameof(creators)),
            Images, _dispatcher,
            ResolveCard, LoadThumbs);
        _profileRequestedHandler = OpenCreatorProfile;
        Creators.ProfileRequested += _profileRequestedHandler;
        _followsChangedHandler = OnFollowsChanged;
        Creators.FollowsChanged += _followsChangedHandler;
        // Only HasSuggested is forwarded, as ShowSuggestedCreators; other Creators property
        // changes are ignored here.
        _creatorsChangedHandler = (_, e) =>
        {
            if (e.PropertyName == nameof(CommunityCreatorsViewModel.HasSuggested))
            {
                OnPropertyChanged(nameof(ShowSuggestedCreators));
            }
        };
        Creators.PropertyChanged += _creatorsChangedHandler;
        _profileBackHandler = NavigateBackFromProfile;
        Creators.Profile.BackRequested += _profileBackHandler;
        _browseCreatorsHandler = NavigateCreatorsCore;
        Creators.Following.BrowseCreatorsRequested += _browseCreatorsHandler;

        // The compatible filter starts on only when a running year exists and the stored
        // preference asks for it.
        _compatibleFilterOn = HasRunningYear && CommunityPreferences.FilterMyRevitVersion;
        _isGridView = !CommunityPreferences.ListViewByDefault;

        // Culture switches re-raise every localized string this page composes.
        _cultureHandler = (_, _) => RaiseLocalized();
        LocalizationService.CultureChanged += _cultureHandler;

        RequestLoad();
    }

    /// <summary>Host-detach hook: drops global subscriptions so the tab's closures
    /// stop running against a discarded tree once it is out of the visual tree.
    /// Idempotent; owned VMs detach with the tab.</summary>
    public void Detach()
    {
        // A second call returns at once, so Detach is idempotent.
        if (_detached)
        {
            return;
        }

        // Marked before teardown, so an exception partway through still leaves the model detached
        // and later loads refuse to start.
        _detached = true;
        try
        {
            LocalizationService.CultureChanged -= _cultureHandler;
            Detail.ItemShown -= OnDetailItemShown;
            Detail.Closed -= OnDetailClosed;
            Detail.SocialChanged -= OnSocialChanged;
            Detail.PropertyChanged -= OnDetailPropertyChanged;
            // The resolver is cleared only if it is still this instance, so one installed by
            // another owner of the shared detail panel survives.
            if (Equals(Detail.FamilyResolver, _familyResolver))
            {
                Detail.FamilyResolver = null;
            }

            Detail.PublisherProfileHandler = null;
            Creators.ProfileRequested -= _profileRequestedHandler;
            Creators.FollowsChanged -= _followsChangedHandler;
            Creators.PropertyChanged -= _creatorsChangedHandler;
            Creators.Profile.BackRequested -= _profileBackHandler;
            Creators.Following.BrowseCreatorsRequested -= _browseCreatorsHandler;
            Creators.Detach();
            // A confirmed detach must not let a now-orphaned load re-populate the
            // model or flash an empty/error state at the next host instance.
            _loadGate.Invalidate();
            // Pending search, render batches and rating state are stopped or cleared so no queued
            // work touches the discarded tree.
            _searchDebounce?.Stop();
            _results.Cancel();
            _ratings.Clear();
            IsLoading = false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Community: detach failed");
        }
    }

    /// <summary>
    /// Marks only the shown instance as selected by reference. An item built outside the pool, such
    /// as one from ResolveCard, selects no card.
    /// </summary>
    private void OnDetailItemShown(CloudFamilyItemViewModel item)
    {
        foreach (var card in _cards.Values)
        {
            card.IsSelected = ReferenceEquals(card, item);
        }
        OnPropertyChanged(nameof(IsDetailOpen));
    }

    /// <summary>
    /// Clears selection on every pooled card when the panel closes.
    /// </summary>
    private void OnDetailClosed()
    {
        foreach (var card in _cards.Values)
        {
            card.IsSelected = false;
        }
        OnPropertyChanged(nameof(IsDetailOpen));
    }

    /// <summary>
    /// Only IsOpen is forwarded; it backs IsDetailOpen.
    /// </summary>
    private void OnDetailPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CloudFamilyDetailViewModel.IsOpen))
        {
            OnPropertyChanged(nameof(IsDetailOpen));
        }
    }

    /// <summary>View injects the download executor for the detail-panel button and
    /// cards' quick-download button.</summary>
    public Func<CloudFamilyItemViewModel, string?, Task>? DownloadHandler { get; set; }

    /// <summary>Raised after the catalogue changes so the shell refreshes its
    /// counter without coupling back into the page.</summary>
    public event Action? CatalogChanged;

    /// <summary>Raised when the user asks to publish a family.</summary>
    public event Action? PublishRequested;

    public CloudFamilyDetailViewModel Detail { get; }
    public CommunityCreatorsViewModel Creators { get; }
    public CloudImageLoader Images { get; }

    public bool HasLoadError => !string.IsNullOrEmpty(LoadError);

    /// <summary>
    /// Empty when the host reports no usable version; HasRunningYear then stays false and the
    /// compatible filter cannot turn on.
    /// </summary>
    public string RunningYear => RevitYear.Normalize(RevitContext.VersionNumber);
    public bool HasRunningYear => RunningYear.Length > 0;
    public string CompatibleChipText => CloudText.LF("MfgW_ChipCompatible", RunningYear);

    /// <summary>
    /// Trims before testing, so a search of only spaces counts as no search.
    /// </summary>
    public bool HasSearch => (SearchText ?? string.Empty).Trim().Length > 0;
    /// <summary>
    /// Sections mode needs all four conditions. For example, Tab ForYou with category "X" gives a
    /// flat list, and Navigate normally resets that tab to All.
    /// </summary>
    public bool IsForYouSections => Origin == CommListOrigin.None
        && Tab == CommTab.ForYou
        && !HasSearch
        && ActiveCategory.Length == 0;
    public bool IsFlatList => !IsForYouSections;
    public bool IsSeeAll => Origin == CommListOrigin.SeeAll;
    /// <summary>
    /// Tabs are hidden on See all and whenever the catalogue empty-state owns the results area.
    /// </summary>
    public bool ShowTabs => !IsSeeAll && !ShowCatalogueEmpty;
    // Hidden while the catalogue is empty so the shell's empty-state replaces the
    // whole results area instead of leaving an orphaned control strip above it.
    public bool ShowFilterChips => !ShowCatalogueEmpty;
    /// <summary>
    /// The For You tab is offered only on the unfiltered Discover home.
    /// </summary>
    public bool ShowForYouTab => Origin == CommListOrigin.None && ActiveCategory.Length == 0;
    /// <summary>
    /// With a search active, the first tab reads as Relevance because CurrentSort then sorts All by
    /// relevance.
    /// </summary>
    public string FirstTabLabel => CloudText.L(HasSearch ? "MfgW_TabRelevance" : "MfgW_TabAll");
    public bool IsTabAll => Tab == CommTab.All;
    public bool IsTabForYou => Tab == CommTab.ForYou;
    public bool IsTabPopular => Tab == CommTab.Popular;
    public bool IsTabRecent => Tab == CommTab.Recent;
    public bool IsTabTopRated => Tab == CommTab.TopRated;
    public bool IsListView => !IsGridView;

    /// <summary>The sidebar entry that visually owns the current page — the Creators
    /// profile never marks its own Creators item active (it carries its own back
    /// button instead), so a profile opened from Following keeps Following lit.</summary>
    private CommListOrigin NavOrigin => Origin == CommListOrigin.Profile ? _profileReturnOrigin : Origin;

    /// <summary>
    /// Discover is lit only when no category is chosen; a category page lights its category entry
    /// instead.
    /// </summary>
    public bool IsNavDiscover => NavOrigin == CommListOrigin.None && ActiveCategory.Length == 0;
    public bool IsNavSaved => NavOrigin == CommListOrigin.Saved;
    public bool IsNavCreators => NavOrigin == CommListOrigin.Creators;
    public bool IsNavFollowing => NavOrigin == CommListOrigin.Following;

    // Explicit page membership: a new Origin must not default into the Families
    // grid. SeeAll keeps its Families filter deliberately.
    public bool IsFamiliesPage => Origin is CommListOrigin.None or CommListOrigin.Saved or CommListOrigin.SeeAll;
    public bool IsCreatorsPage => Origin == CommListOrigin.Creators;
    public bool IsFollowingPage => Origin == CommListOrigin.Following;
    public bool IsProfilePage => Origin == CommListOrigin.Profile;
    /// <summary>
    /// Suggested creators appear only on the unfiltered Discover home after loading finishes, and
    /// only if Creators has suggestions.
    /// </summary>
    public bool ShowSuggestedCreators => Origin == CommListOrigin.None
        && ActiveCategory.Length == 0
        && !HasSearch
        && !IsLoading
        && Creators != null
        && Creators.HasSuggested;

    /// <summary>
    /// Drives the badge; zero hides it.
    /// </summary>
    public bool HasFollowingNew => FollowingNewCount > 0;
    public string FollowingNewText => CloudText.LF("MfgW_NewCount", FollowingNewCount);

    /// <summary>Mirrors the catalogue's loaded/empty state; load errors and
    /// skeleton ownership win elsewhere.</summary>
    public bool IsCatalogueEmpty => CatalogueEmptiness.IsEmpty(_catalogLoaded, HasLoadError, 0, _catalog.Count);

    /// <summary>True when the results slot shows the catalogue empty-state (copy +
    /// its primary action), so a conflicting secondary control strip is suppressed.</summary>
    public bool ShowCatalogueEmpty => IsCatalogueEmpty && !IsLoading && IsFamiliesPage && Origin == CommListOrigin.None;

    /// <summary>
    /// Empty-by-filter state for flat lists. It stays off while loading, on error, and when the
    /// catalogue empty-state already covers the area.
    /// </summary>
    public bool IsResultsEmpty => !IsLoading && !HasLoadError && IsFlatList && _results.Total == 0 && !ShowCatalogueEmpty;
    /// <summary>Discover body with no visible section; the catalogue's empty copy
    /// takes precedence when the catalogue has no families.</summary>
    public bool IsDiscoverEmpty => !IsLoading && !HasLoadError && IsForYouSections
        && Sections.All(s => !s.IsVisible) && !ShowCatalogueEmpty;

    /// <summary>
    /// Counts the whole applied catalogue, not the filtered results.
    /// </summary>
    public int FamilyCount => _catalog.Count;
    /// <summary>
    /// Recounted over the pool on every read, so it reflects save toggles without extra
    /// bookkeeping.
    /// </summary>
    public int SavedCount => _cards.Values.Count(c => c.IsSaved);
    public string HeaderCountsText => CloudText.LF("Mfg_FamiliesCount", FamilyCount);

    /// <summary>The page heading names the current context rather than the global
    /// "Community" tab title: Saved/See-all derive it from their origin, any other
    /// filtered list shows the chosen category, and only the unfiltered Discover
    /// home keeps the generic title.</summary>
    public string PageTitle
    {
        get
        {
            if (Origin == CommListOrigin.Saved)
            {
                return CloudText.L("MfgW_NavSaved");
            }
            if (IsSeeAll && _seeAllTitleKey.Length > 0)
            {
                return CloudText.L(_seeAllTitleKey);
            }
            return ActiveCategory.Length > 0
                ? ManufacturerCategories.LocalizedLabel(ActiveCategory)
                : CloudText.L("Comm_Title");
        }
    }

    /// <summary>
    /// Saved wins first, then a see-all subtitle key; category pages share the generic Discover
    /// subtitle.
    /// </summary>
    public string PageSubtitle
    {
        get
        {
            if (Origin == CommListOrigin.Saved)
            {
                return CloudText.L("MfgW_SavedSubtitle");
            }
            return IsSeeAll && _seeAllSubtitleKey.Length > 0
                ? CloudText.L(_seeAllSubtitleKey)
                : CloudText.L("Comm_DiscoverSubtitle");
        }
    }
    /// <summary>
    /// Show more is offered only for flat lists; sections mode leaves the pipeline empty.
    /// </summary>
    public bool HasMoreResults => IsFlatList && _results.HasMore;
    public string MoreResultsText => CloudText.LF("Browse_ShowMoreCards", _results.NextPageCount, _results.Remaining);
    /// <summary>
    /// In sections mode the pipeline is reset to empty, so the count uses the whole catalogue
    /// instead of the pipeline total.
    /// </summary>
    public string ResultsCountText => CloudText.LF("Mfg_FamiliesCount", IsForYouSections ? _catalog.Count : _results.Total);
    /// <summary>Empty-by-filter copy. Saved says "...in Community"; the general
    /// filtered empty has no such promise, so it uses the filter-only copy.</summary>
    public string EmptyText => Origin == CommListOrigin.Saved
        ? CloudText.L("MfgW_SavedEmpty")
        : CloudText.L("MfgW_EmptyResults");
    /// <summary>
    /// Pairs with EmptyAction: Saved offers the way back to Discover, other lists offer to clear
    /// filters.
    /// </summary>
    public string EmptyActionText => Origin == CommListOrigin.Saved ? CloudText.L("MfgW_NavDiscover") : CloudText.L("MfgW_ClearFilters");
    /// <summary>
    /// A reload over an existing catalogue keeps the old cards visible instead of the skeleton.
    /// </summary>
    public bool IsSkeletonVisible => IsLoading && _catalog.Count == 0;
    public bool IsDetailOpen => Detail.IsOpen;

    /// <summary>
    /// Each command body catches and logs its own exceptions, so a failure never escapes into the
    /// binding or input pipeline.
    /// </summary>
    [RelayCommand]
    private void NavigateDiscover()
    {
        try
        {
            Navigate(CommListOrigin.None, string.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: navigate Discover failed");
        }
    }

    [RelayCommand]
    private void NavigateSaved()
    {
        try
        {
            Navigate(CommListOrigin.Saved, string.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: navigate Saved failed");
        }
    }

    [RelayCommand]
    private void SelectCategory(CategoryNavItemViewModel? item)
    {
        try
        {
            // A null item or key selects All Families.
            Navigate(CommListOrigin.None, item?.Key ?? string.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: select category failed");
        }
    }

    [RelayCommand]
    private void Publish()
    {
        try
        {
            PublishRequested?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: publish request failed");
        }
    }

    [RelayCommand]
    private void NavigateCreators()
    {
        try
        {
            NavigateCreatorsCore();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: navigate Creators failed");
        }
    }

    /// <summary>
    /// Shared by the Creators command and the Following page's browse request, which has no
    /// try/catch of its own here.
    /// </summary>
    private void NavigateCreatorsCore()
    {
        Navigate(CommListOrigin.Creators, string.Empty);
        // The directory is loaded on demand the first time the page is entered.
        Creators.Directory.EnsureLoaded();
    }

    [RelayCommand]
    private void NavigateFollowing()
    {
        try
        {
            Navigate(CommListOrigin.Following, string.Empty);
            Creators.Following.EnsureLoaded();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: navigate Following failed");
        }
    }

    /// <summary>Shared opener for every profile route (owner open button, suggested
    /// and directory rows, detail-panel owner): remembers the return origin only on
    /// the first entry so back-navigation does not chain pages.</summary>
    public void OpenCreatorProfile(string userId, string handle)
    {
        try
        {
            // Ignored only when both id and handle are empty; either one is enough to open a
            // profile.
            if (string.IsNullOrEmpty(userId) && string.IsNullOrEmpty(handle))
            {
                return;
            }
            // Example: Following → profile A → profile B keeps Following as the return origin, so
            // Back leaves the profile pages in one step.
            if (Origin != CommListOrigin.Profile)
            {
                _profileReturnOrigin = Origin;
                _profileReturnCategory = ActiveCategory ?? string.Empty;
            }
            // The profile is opened before Origin switches, so the page becomes visible with its
            // request already started.
            Creators.OpenProfile(userId, handle);
            _suspend = true;
            try
            {
                Origin = CommListOrigin.Profile;
            }
            finally
            {
                _suspend = false;
            }
            RaisePageFlags();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: open creator profile {Id} failed", userId);
        }
    }

    /// <summary>
    /// Card owner opener; a null card does nothing.
    /// </summary>
    private void OpenOwner(CloudFamilyItemViewModel? item)
    {
        if (item is null)
        {
            return;
        }
        OpenCreatorProfile(item.Model.OwnerId, item.Model.OwnerHandle);
    }

    /// <summary>Returns to the origin list and revalidates a followed-derived origin
    /// so a change made on the profile page (unfollow) shows immediately.</summary>
    private void NavigateBackFromProfile()
    {
        try
        {
            // Read first, since Navigate changes Origin, which is the value that would otherwise
            // be saved again.
            var origin = _profileReturnOrigin;
            Creators.Profile.Cancel();
            // The saved category is restored only when returning to Discover; other origins have
            // no category.
            Navigate(origin, origin == CommListOrigin.None ? _profileReturnCategory : string.Empty);
            // Following and Creators lists are asked to load again so changes made on the profile
            // show.
            if (origin == CommListOrigin.Following)
            {
                Creators.Following.EnsureLoaded();
            }
            else if (origin == CommListOrigin.Creators)
            {
                Creators.Directory.EnsureLoaded();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: back from profile failed");
        }
    }

    /// <summary>
    /// Follow changes refresh the Following list only while that page is visible.
    /// </summary>
    private void OnFollowsChanged()
    {
        if (Origin == CommListOrigin.Following)
        {
            Creators.Following.EnsureLoaded();
        }
    }

    /// <summary>
    /// Changes page and category under `_suspend`, then rebuilds once. Example: on Discover with
    /// Popular, picking category "X" keeps Popular. Coming from Saved to Discover resets to All. A
    /// For You tab left on a category or non-Discover page falls back to All.
    /// </summary>
    private void Navigate(CommListOrigin origin, string category)
    {
        // Captured before Origin changes, because the tab-reset rule depends on where navigation
        // started.
        var fromDiscover = Origin == CommListOrigin.None;
        _suspend = true;
        try
        {
            Origin = origin;
            ActiveCategory = category ?? string.Empty;
            if (origin == CommListOrigin.None)
            {
                // Entering Discover from another page, or landing on the
                // unfiltered home, resets the tab; picking a category while
                // already on Discover keeps it.
                if (!fromDiscover || ActiveCategory.Length == 0)
                {
                    Tab = CommTab.All;
                }
            }
            if (Tab == CommTab.ForYou && (origin != CommListOrigin.None || ActiveCategory.Length > 0))
            {
                Tab = CommTab.All;
            }
        }
        finally
        {
            _suspend = false;
        }
        // The Tab and ActiveCategory hooks fired inside the suspended block returned early, so
        // this single call applies the new state.
        Rebuild();
    }

    [RelayCommand]
    private void SetTab(string? key)
    {
        try
        {
            switch (key)
            {
                case "foryou": Tab = CommTab.ForYou; break;
                case "popular": Tab = CommTab.Popular; break;
                case "recent": Tab = CommTab.Recent; break;
                case "toprated": Tab = CommTab.TopRated; break;
                default: Tab = CommTab.All; break;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: set tab {Key} failed", key);
        }
    }

    [RelayCommand]
    private void ClearFilters()
    {
        try
        {
            ClearFiltersCore();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: clear filters failed");
        }
    }

    /// <summary>
    /// Origin and tab are kept; only search, category and the two filter chips reset. The search
    /// hook sees `_suspend` and starts no timer, and any pending tick is stopped before the single
    /// Rebuild.
    /// </summary>
    private void ClearFiltersCore()
    {
        _suspend = true;
        try
        {
            SearchText = string.Empty;
            ActiveCategory = string.Empty;
            CompatibleFilterOn = false;
            RatingFilterOn = false;
        }
        finally
        {
            _suspend = false;
        }
        _searchDebounce?.Stop();
        Rebuild();
    }

    /// <summary>Empty-state primary action for filter misses: Saved browses Discover;
    /// any other filtered surface clears filters.</summary>
    [RelayCommand]
    private void EmptyAction()
    {
        try
        {
            // Calls the command method, so a Saved miss goes through its own error logging and
            // full navigation.
            if (Origin == CommListOrigin.Saved)
            {
                NavigateDiscover();
            }
            else
            {
                ClearFiltersCore();
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: empty-state action failed");
        }
    }

    [RelayCommand]
    private void ShowMoreResults()
    {
        try
        {
            // Appends the next page from the pipeline without re-filtering.
            _results.ShowMore();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: show more failed");
        }
    }

    [RelayCommand]
    private void SetView(string? mode)
    {
        try
        {
            // Any value other than "list", including null, selects grid view.
            IsGridView = mode != "list";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: set view failed");
        }
    }

    [RelayCommand]
    private void Reload()
    {
        try
        {
            // The catalogue reload runs on every page; the switch adds the refresh for the page
            // currently shown.
            RequestLoad();
            switch (Origin)
            {
                case CommListOrigin.Creators:
                    Creators.Directory.Reload();
                    break;
                case CommListOrigin.Following:
                    Creators.Following.Reload();
                    break;
                case CommListOrigin.Profile:
                    Creators.Profile.Reload();
                    break;
                default:
                    // Families/Saved/SeeAll catalogue refresh also refreshes the
                    // context counter loaded on page entry.
                    Creators.Following.MarkStale();
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: reload failed");
        }
    }

    /// <summary>
    /// Snapshots the section's full list as pool cards. The list keeps the section's order, since
    /// BuildFlatList does not sort See all. A null section does nothing.
    /// </summary>
    private void SeeAll(DiscoverSectionViewModel? section)
    {
        try
        {
            if (section is null)
            {
                return;
            }
            // CardFor adds a card for any family not yet in the pool, so the snapshot and the pool
            // share instances.
            _seeAllSource = section.FullList.Select(CardFor).ToList();
            _seeAllTitleKey = section.TitleKey;
            _seeAllSubtitleKey = section.SubtitleKey;
            Navigate(CommListOrigin.SeeAll, string.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: see all failed");
        }
    }

    /// <summary>Opens a family's detail without changing the browse state the user
    /// sees. Origin/scroll are untouched.</summary>
    public Task OpenFamilyAsync(string familyId, DetailTab tab)
        => Detail.ShowByIdAsync(familyId, tab);

    // --- Load & catalogue ---

    private void RequestLoad()
    {
        if (_detached)
        {
            return;
        }
        if (!_loadGate.TryBegin())
        {
            // Busy-coalesce: the in-flight load owns IsLoading and will chain this.
            IsLoading = true;
            return;
        }
        _ = RunLoadsAsync();
    }

    /// <summary>
    /// Loads repeatedly while the gate reports a queued request and the model is not detached. An
    /// exception escaping the loop aborts the gate so later RequestLoad calls can begin again.
    /// </summary>
    private async Task RunLoadsAsync()
    {
        try
        {
            do
            {
                await LoadOnceAsync();
            }
            while (_loadGate.CompleteAndContinue() && !_detached);
        }
        catch (Exception ex)
        {
            _loadGate.Abort();
            IsLoading = false;
            Log.Error(ex, "Community: catalogue load loop failed");
        }
    }

    /// <summary>Loads the catalogue once for the current account generation.</summary>
    private async Task LoadOnceAsync()
    {
        var accountGeneration = AccountGeneration;
        IsLoading = true;
        LoadError = string.Empty;
        try
        {
            var catalog = await _source.GetCatalogAsync();
            // Sign-out / account switch supersedes this fetch — do not repopulate the
            // old catalogue after purge, and keep IsLoading owned by the new generation.
            if (!_loadGate.IsCurrent(accountGeneration))
            {
                return;
            }
            // A null catalogue is applied as an empty one, which marks the catalogue as loaded.
            ApplyCatalog(catalog ?? new List<CloudFamilyItem>());
            // Social discovery loads after the catalogue is applied, so a creators
            // outage can never blank the catalogue.
            _ = Creators.LoadSuggestedAsync();
        }
        catch (Exception ex)
        {
            if (!_loadGate.IsCurrent(accountGeneration))
            {
                return;
            }
            Log.Error(ex, "Community: catalogue load failed");
            LoadError = CloudText.L("MfgW_LoadError");
        }
        finally
        {
            // Only the current generation clears shared ownership; a superseded load
            // must not flash the new account's skeleton off mid-fetch.
            if (_loadGate.IsCurrent(accountGeneration))
            {
                IsLoading = false;
            }

            RaisePageFlags();
        }
    }

    private void ApplyCatalog(IReadOnlyList<CloudFamilyItem> catalog)
    {
        // Null entries are dropped so later projections need no null checks.
        _catalog = catalog.Where(f => f != null).ToList();
        _catalogLoaded = true;
        // The open item's id is read before the pool is cleared, because the old card instance is
        // about to be replaced.
        var openId = Detail.Item?.Id;

        // Build the card index once per load (sections / results / see-all
        // reference it).
        _cards.Clear();
        // New card instances are created for every load, so previews and selection start fresh.
        // With duplicate ids the first family in catalogue order owns the pooled card.
        foreach (var family in _catalog)
        {
            CardFor(family);
        }

        RefreshCategoryCounts();
        if (IsSeeAll)
        {
            // See-all cards are remapped by id onto the new pool; ids that vanished, empty ids and
            // nulls are dropped.
            _seeAllSource = _seeAllSource.Where(c => c != null && !string.IsNullOrEmpty(c.Id) && _cards.ContainsKey(c.Id)).Select(c => _cards[c.Id]).ToList();
        }
        // Keep the open detail panel alive on refresh.
        if (!string.IsNullOrEmpty(openId))
        {
            // Re-shows the panel on the new instance with the same tab; if the family disappeared,
            // the panel closes.
            if (_cards.TryGetValue(openId, out var card))
            {
                Detail.Show(card, Detail.ActiveTab);
            }
            else
            {
                Detail.Close();
            }
        }
        // Counts are raised before Rebuild, and CatalogChanged fires last so the shell reads the
        // final state.
        RaiseCounts();
        Rebuild();
        CatalogChanged?.Invoke();
    }

    /// <summary>Finds-or-creates the shared card for a catalogue family.</summary>
    private CloudFamilyItemViewModel? CardFor(CloudFamilyItem? family)
    {
        if (family is null)
        {
            return null;
        }
        if (!string.IsNullOrEmpty(family.Id) && _cards.TryGetValue(family.Id, out var existing))
        {
            return existing;
        }
        var card = NewCard(family);
        if (!string.IsNullOrEmpty(family.Id))
        {
            _cards[family.Id] = card;
        }
        return card;
    }

    /// <summary>
    /// Clicking a card opens the detail on Overview. The quick download passes null as the second
    /// argument and completes at once when no handler is set. Hovering preloads the first gallery
    /// image.
    /// </summary>
    private CloudFamilyItemViewModel NewCard(CloudFamilyItem family) => new(
        family,
        item => Detail.Show(item, DetailTab.Overview),
        item => DownloadHandler?.Invoke(item, null) ?? Task.CompletedTask)
    {
        OwnerOpener = OpenOwner,
        HoverPreloader = c => Detail.Gallery.PreloadFirst(c.Model),
    };

    /// <summary>Used by suggested-creator fetches: never adds to the catalogue card
    /// pool, and existing pool cards are preferred for stable item state.</summary>
    private CloudFamilyItemViewModel? ResolveCard(CloudFamilyItem? family)
    {
        if (family is null)
        {
            return null;
        }
        if (!string.IsNullOrEmpty(family.Id) && _cards.TryGetValue(family.Id, out var existing))
        {
            return existing;
        }
        return NewCard(family);
    }

    // --- Filtering & projection ---

    private void Rebuild()
    {
        if (_suspend)
        {
            return;
        }
        // Page dispatch before any projection: Creators/Following/Profile never
        // build Discover sections or flat result pages behind their own surfaces.
        if (!IsFamiliesPage)
        {
            RaisePageFlags();
            return;
        }
        try
        {
            _ratings.Record(_catalog);
            if (IsForYouSections)
            {
                BuildSections();
                _results.Reset([]);
            }
            else
            {
                _results.Reset(BuildFlatList());
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: rebuild failed");
        }
        RaisePageFlags();
    }

    /// <summary>
    /// Null means no version filter: the chip is off, or there is no running year.
    /// </summary>
    private string? CompatibleYear()
        => CompatibleFilterOn && HasRunningYear ? RunningYear : null;

    /// <summary>Filter for the active category, search and filter chips.</summary>
    private FamilyFilter CurrentFilter() => new()
    {
        Category = ActiveCategory,
        Search = (SearchText ?? string.Empty).Trim(),
        CompatibleYear = CompatibleYear(),
        MinRating45 = RatingFilterOn,
        UseMinRevitVersion = true,
    };

    /// <summary>
    /// All and For You fall back to Relevance when searching, otherwise Name. Example: Tab All with
    /// search "door" sorts by relevance.
    /// </summary>
    private FamilySort CurrentSort() => Tab switch
    {
        CommTab.Popular => FamilySort.Popular,
        CommTab.Recent => FamilySort.Recent,
        CommTab.TopRated => FamilySort.TopRated,
        _ => HasSearch ? FamilySort.Relevance : FamilySort.Name,
    };

    private IReadOnlyList<CloudFamilyItemViewModel> BuildFlatList()
    {
        // See all ignores the category and keeps the section's order, applying only the search and
        // chip filters to its snapshot.
        if (IsSeeAll)
        {
            var narrow = CurrentFilter();
            narrow.Category = null;
            return _seeAllSource.Where(c => CloudFamilyQuery.Matches(c.Model, narrow, ManufacturerCategories.LocalizedLabel)).ToList();
        }
        IEnumerable<CloudFamilyItem> source = _catalog;
        if (Origin == CommListOrigin.Saved)
        {
            // Saved narrows by the model's ISaved flag before the shared filter and sort run.
            source = source.Where(f => f.ISaved);
        }
        return CloudFamilyQuery
            .Apply(source, CurrentFilter(), CurrentSort(), ManufacturerCategories.LocalizedLabel)
            .Select(CardFor)
            .ToList();
    }

    /// <summary>
    /// Sections use only the chip filters; category and search are absent because sections show
    /// only on the unfiltered home.
    /// </summary>
    private void BuildSections()
    {
        var filter = new FamilyFilter
        {
            CompatibleYear = CompatibleYear(),
            MinRating45 = RatingFilterOn,
            UseMinRevitVersion = true,
        };
        var sections = DiscoverSections.BuildFlat(_catalog, filter, ManufacturerCategories.LocalizedLabel);
        _trending.Fill(sections.Trending, CardFor);
        _updated.Fill(sections.RecentlyUpdated, CardFor);
        // Capture the generation at fill so an account switch made while panels
        // are still visible cannot keep loading stale thumbnails.
        var acct = AccountGeneration;
        LoadThumbs(Sections.SelectMany(s => s.Cards).ToList(), () => acct != AccountGeneration);
    }

    /// <summary>
    /// Requests previews for cards that have none yet, keyed by "f:" plus the id at size 344. Each
    /// request is dropped if the account generation moves or the caller's superseded check returns
    /// true.
    /// </summary>
    private void LoadThumbs(IReadOnlyList<CloudFamilyItemViewModel> cards,
        Func<bool>? superseded = null)
    {
        // Captured once per call, so every request from this call shares the same generation test.
        var acct = AccountGeneration;
        foreach (var card in cards)
        {
            if (card is null || card.Preview is not null)
            {
                continue;
            }
            var captured = card;
            Images.Load("f:" + card.Id, card.ThumbnailUrl, 344,
                img => captured.Preview = img,
                // A superseded account generation or a superseded caller drops
                // this request.
                () => acct != AccountGeneration || (superseded?.Invoke() ?? false));
        }
    }

    /// <summary>
    /// The All entry shows the catalogue size; a category missing from the facet counts shows 0.
    /// </summary>
    private void RefreshCategoryCounts()
    {
        var counts = CatalogFacets.CategoryCounts(_catalog, ManufacturerCategories.Vocabulary);
        foreach (var nav in CategoryNav)
        {
            nav.Count = nav.IsAll ? _catalog.Count : counts.TryGetValue(nav.Key, out var n) ? n : 0;
        }
    }

    /// <summary>
    /// Saved counts are re-raised on any social change. On the Saved page the list is rebuilt so an
    /// unsaved row drops out.
    /// </summary>
    private void OnSocialChanged(CloudFamilyItemViewModel? item)
    {
        OnPropertyChanged(nameof(SavedCount));
        if (Origin == CommListOrigin.Saved)
        {
            // The row disappears on unsave.
            Rebuild();
            return;
        }
        // A rating changes this card's place in rating-derived lists.
        if (item is null)
        {
            return;
        }
        // Re-sorting matters only for the flat Top Rated list or when the rating filter is on.
        var ordering = (IsFlatList && Tab == CommTab.TopRated) || RatingFilterOn;
        // TryUpdate runs first and on every change, so the snapshot stays current even when no
        // rebuild is needed.
        if (_ratings.TryUpdate(item.Id, item.Model.RatingAverage, item.Model.RatingCount) && ordering)
        {
            Rebuild();
        }
    }

    // --- Housekeeping ---

    /// <summary>Cloud account identity changed (sign-in/out/switch): purge every
    /// account-owned artifact so the next account never inherits a prior account's
    /// catalogue, saved/status overlays, thumbnails, or detail panel.</summary>
    public void ResetForAccountChange()
    {
        try
        {
            ResetForAccountChangeCore();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Community: account-change reset failed");
        }
    }

    private void ResetForAccountChangeCore()
    {
        // New token BEFORE any teardown: an in-flight catalogue load from the
        // prior account cannot win the next IsLoading transition.
        _loadGate.Invalidate();
        // Render batches, search and the detail panel are stopped before state is cleared, so none
        // of them writes old-account data afterwards.
        _results.Cancel();
        _searchDebounce?.Stop();
        Detail.Reset();
        _catalog = new List<CloudFamilyItem>();
        _catalogLoaded = false;
        _cards.Clear();
        _seeAllSource = new List<CloudFamilyItemViewModel>();
        _ratings.Clear();
        _seeAllTitleKey = string.Empty;
        _seeAllSubtitleKey = string.Empty;
        Creators.ResetForAccountChange();
        _profileReturnOrigin = CommListOrigin.None;
        _profileReturnCategory = string.Empty;
        FollowingNewCount = 0;
        Images.Clear();
        // Suspended so the Tab and ActiveCategory hooks do not rebuild against a half-cleared
        // model; the explicit resets below replace that rebuild.
        _suspend = true;
        try
        {
            SearchText = string.Empty;
            ActiveCategory = string.Empty;
            Origin = CommListOrigin.None;
            Tab = CommTab.All;
        }
        finally
        {
            _suspend = false;
        }
        _searchDebounce?.Stop();
        LoadError = string.Empty;
        IsLoading = false;
        // Sections and the flat pipeline are emptied directly because Rebuild is not called here.
        foreach (var section in Sections)
        {
            section.Clear();
        }
        _results.Reset([]);
        // With the catalogue empty, every category count becomes 0 and the counters and flags
        // re-read the cleared state.
        RefreshCategoryCounts();
        RaiseCounts();
        RaisePageFlags();
        CatalogChanged?.Invoke();
    }

    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(FamilyCount));
        OnPropertyChanged(nameof(SavedCount));
        OnPropertyChanged(nameof(HeaderCountsText));
    }

    /// <summary>
    /// Category highlighting applies only on the Discover origin. Saved, See all, Creators,
    /// Following and Profile light no category.
    /// </summary>
    private void RefreshCategoryActiveState()
    {
        var inFamilies = Origin == CommListOrigin.None;
        var category = ActiveCategory ?? string.Empty;
        foreach (var nav in CategoryNav)
        {
            nav.IsActive = inFamilies && nav.Key == category;
        }
    }

    /// <summary>
    /// Raises every computed page property at once; a new computed property that depends on page
    /// state must be added to this list or the view will not refresh it.
    /// </summary>
    private void RaisePageFlags()
    {
        RefreshCategoryActiveState();
        foreach (var p in new[]
        {
            nameof(HasSearch), nameof(IsForYouSections), nameof(IsFlatList), nameof(IsSeeAll), nameof(ShowTabs), nameof(ShowForYouTab),
            nameof(FirstTabLabel), nameof(IsTabAll), nameof(IsTabForYou), nameof(IsTabPopular), nameof(IsTabRecent), nameof(IsTabTopRated),
            nameof(IsNavDiscover), nameof(IsNavSaved), nameof(PageTitle), nameof(PageSubtitle),
            nameof(HasMoreResults), nameof(ResultsCountText), nameof(IsResultsEmpty), nameof(IsDiscoverEmpty), nameof(EmptyText), nameof(EmptyActionText),
            nameof(IsSkeletonVisible), nameof(IsListView), nameof(CompatibleChipText),
            nameof(IsNavCreators), nameof(IsNavFollowing),
            nameof(IsFamiliesPage), nameof(IsCreatorsPage), nameof(IsFollowingPage), nameof(IsProfilePage),
            nameof(ShowSuggestedCreators),
            nameof(IsCatalogueEmpty), nameof(ShowCatalogueEmpty), nameof(ShowFilterChips),
        })
        {
            OnPropertyChanged(p);
        }
    }

    /// <summary>Localized VM-composed strings must follow a same-process language
    /// switch.</summary>
    private void RaiseLocalized()
    {
        // A failure while refreshing localized text is logged as a warning and does not stop the
        // culture switch.
        try
        {
            foreach (var card in _cards.Values)
            {
                card.RaiseLocalized();
            }
            foreach (var section in Sections)
            {
                section.RaiseLocalized();
            }
            foreach (var nav in CategoryNav)
            {
                nav.RaiseLocalized();
            }
            Detail.RaiseLocalized();
            Creators.RaiseLocalized();
            OnPropertyChanged(nameof(FollowingNewText));
            OnPropertyChanged(nameof(HeaderCountsText));
            OnPropertyChanged(nameof(MoreResultsText));
            RaisePageFlags();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Community: live language refresh failed");
        }
    }

    // --- Property change hooks ---

    partial void OnIsLoadingChanged(bool value) => RaisePageFlags();

    partial void OnLoadErrorChanged(string value) => OnPropertyChanged(nameof(HasLoadError));

    /// <summary>
    /// Tab and category changes rebuild directly unless a caller has suspended rebuilding.
    /// </summary>
    partial void OnTabChanged(CommTab value) => Rebuild();

    partial void OnActiveCategoryChanged(string value) => Rebuild();

    /// <summary>
    /// Page flags update on each keystroke, while the rebuild is debounced by 300 ms. Example:
    /// typing "door" within 300 ms restarts the timer four times and rebuilds once, 300 ms after
    /// the last key.
    /// </summary>
    partial void OnSearchTextChanged(string value)
    {
        RaisePageFlags();
        if (_suspend || _detached)
        {
            return;
        }
        if (_searchDebounce is null)
        {
            _searchDebounce = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(300),
            };
            // The tick stops the timer first, so each burst of typing causes exactly one Rebuild.
            _searchDebounce.Tick += (_, _) =>
            {
                _searchDebounce.Stop();
                Rebuild();
            };
        }
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    /// <summary>
    /// Filter chip changes rebuild immediately; there is no debounce.
    /// </summary>
    partial void OnCompatibleFilterOnChanged(bool value) => Rebuild();

    partial void OnRatingFilterOnChanged(bool value) => Rebuild();

    /// <summary>
    /// Only the view mode flag changes; results are not rebuilt.
    /// </summary>
    partial void OnIsGridViewChanged(bool value) => OnPropertyChanged(nameof(IsListView));

    /// <summary>
    /// Origin changes only raise flags; Navigate and the other callers that change Origin rebuild
    /// or refresh as needed.
    /// </summary>
    partial void OnOriginChanged(CommListOrigin value) => RaisePageFlags();

    /// <summary>
    /// Keeps the badge visibility and text in step with the count.
    /// </summary>
    partial void OnFollowingNewCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasFollowingNew));
        OnPropertyChanged(nameof(FollowingNewText));
    }
}
