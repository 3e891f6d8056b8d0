/*
 * Drives a WPF browse screen over a manufacturer catalogue. It loads the catalogue from an
 * IManufacturerBrowseSource, turns each manufacturer and family into one cached card view-model
 * keyed by id, and projects those cards into either three Discover sections or a flat filtered and
 * sorted list fed to a paging render pipeline. Navigation state lives in observable properties
 * (Page, Origin, Tab, the facets, the search text and two filter toggles) whose change hooks call
 * Rebuild, so multi-property changes set _suspend first and rebuild once afterwards. A load gate
 * carries an account generation, so late catalogue results and image callbacks from a previous
 * account are dropped, and ResetForAccountChange empties everything synchronously. The detail
 * panel, the manufacturers page and the profile share the same card graph through id lookups, and
 * RaisePageFlags refreshes most computed flags together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.ViewModels.ManufacturerBrowse
{
    /// <summary>
    /// Manufacturers v2 host: Discover / Results / Manufacturers / Profile pages,
    /// a side rail, tabs and a family detail panel.
    /// </summary>
    public sealed partial class ManufacturerBrowseViewModel : ObservableObject
    {
        /// The dispatcher this view-model was created on; pipeline callbacks and the
        /// search debounce run on it.
        private readonly System.Windows.Threading.Dispatcher _dispatcher
            = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        // ---- Data ---------------------------------------------------------------

        private readonly IManufacturerBrowseSource _source;
        /// <summary>
        /// Pages the flat family list into Results. It marshals through the dispatcher, asks
        /// LoadThumbs for previews, and its StateChanged event drives the paging and count flags.
        /// </summary>
        private readonly SmartBrowse.UI.Logic.Cloud.CardRenderPipeline<CloudFamilyItemViewModel> _results;
        /// <summary>
        /// The three For You sections are created once in the constructor and refilled by
        /// BuildSections on each For You rebuild.
        /// </summary>
        private readonly DiscoverSectionViewModel _trending;
        private readonly DiscoverSectionViewModel _fromFollowed;
        private readonly DiscoverSectionViewModel _updated;
        private readonly System.EventHandler _cultureHandler;
        /// <summary>
        /// Id lookups handed to the detail panel. Detach clears them only while the panel still
        /// holds these exact delegates.
        /// </summary>
        private readonly System.Func<string, CloudFamilyItemViewModel> _familyResolver;
        private readonly System.Func<string, ManufacturerCardViewModel> _manufacturerResolver;
        /// <summary>
        /// One family card per id, compared ordinally and therefore case-sensitively. Families with
        /// an empty id are never stored here, so every CardFor call builds them a fresh card, and
        /// resolvers and selection never find them.
        /// </summary>
        private readonly Dictionary<string, CloudFamilyItemViewModel> _cards
            = new(System.StringComparer.Ordinal);
        /// <summary>
        /// One brand card per manufacturer id, with the same ordinal and empty-id rules as _cards.
        /// </summary>
        private readonly Dictionary<string, ManufacturerCardViewModel> _brands
            = new(System.StringComparer.Ordinal);
        /// <summary>
        /// Replaced wholesale by ApplyCatalog and by the account reset. The counts, rail counters,
        /// sections and flat lists are all derived from it.
        /// </summary>
        private List<CloudManufacturer> _catalog = new();
        /// The cards of the For You section opened through "View all".
        private List<CloudFamilyItemViewModel> _seeAllSource = new();
        /// <summary>
        /// Resource keys of the section last opened through View all. While they are empty,
        /// PageTitle and PageSubtitle fall through to their later cases.
        /// </summary>
        private string _seeAllTitleKey = string.Empty;
        private string _seeAllSubtitleKey = string.Empty;
        /// The page to return to when the open Profile is left through Back, instead
        /// of unconditionally flooring at Manufacturers.
        private MfgPage _pageBeforeProfile = MfgPage.Manufacturers;
        /// <summary>
        /// Serialises catalogue loads and owns the account generation that late results are checked
        /// against.
        /// </summary>
        private readonly CatalogLoadGate _loadGate = new CatalogLoadGate();
        /// <summary>
        /// Last recorded rating per family. OnSocialChanged uses it to tell a real rating change
        /// from a repeat.
        /// </summary>
        private readonly RatingSnapshot _ratings = new RatingSnapshot();
        /// <summary>
        /// Set once by Detach. After that, RequestLoad, the load loop and the search debounce stop
        /// acting.
        /// </summary>
        private bool _detached;
        /// <summary>
        /// While true, Rebuild returns at once, so each property hook fired during a batch of
        /// assignments does not rebuild on its own. Every place that sets it clears it in a finally
        /// and then rebuilds or raises flags once.
        /// </summary>
        private bool _suspend;
        /// <summary>
        /// Created on the first keystroke that is not suspended, then reused and restarted on later
        /// keystrokes.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _searchDebounce;

        /// <summary>
        /// Read before each load and each thumbnail request; a different value afterwards means the
        /// account changed in between.
        /// </summary>
        private int AccountGeneration => _loadGate.Generation;

        // ---- Child view-models --------------------------------------------------

        public CloudImageLoader Images { get; }
        /// <summary>
        /// Injected by the host and shared with it; this class wires its resolvers and events and
        /// unhooks them in Detach.
        /// </summary>
        public CloudFamilyDetailViewModel Detail { get; }
        /// <summary>
        /// Receives the brand cards from each ApplyCatalog and the catalogue-empty verdict from
        /// RaisePageFlags.
        /// </summary>
        public ManufacturersPageViewModel ManufacturersPage { get; }
        public ManufacturerProfileViewModel Profile { get; }

        // ---- Templated collections ----------------------------------------------

        public ObservableCollection<CloudFamilyItemViewModel> Results { get; }
            = new ObservableCollection<CloudFamilyItemViewModel>();
        /// <summary>
        /// Always holds exactly the three sections added in the constructor, in trending, followed,
        /// updated order.
        /// </summary>
        public ObservableCollection<DiscoverSectionViewModel> Sections { get; }
            = new ObservableCollection<DiscoverSectionViewModel>();
        /// <summary>
        /// Suggested brands, at most four, refilled only while For You sections are built.
        /// </summary>
        public ObservableCollection<ManufacturerCardViewModel> ToFollow { get; }
            = new ObservableCollection<ManufacturerCardViewModel>();
        /// <summary>
        /// Followed brands ordered by name, ignoring case, rebuilt by RefreshFollowedBrands.
        /// </summary>
        public ObservableCollection<ManufacturerCardViewModel> FollowedBrands { get; }
            = new ObservableCollection<ManufacturerCardViewModel>();
        /// <summary>
        /// The first entry is the all-families item, followed by one entry per category vocabulary
        /// key.
        /// </summary>
        public ObservableCollection<CategoryNavItemViewModel> CategoryNav { get; }
            = new ObservableCollection<CategoryNavItemViewModel>();
        public ObservableCollection<DisciplineNavItemViewModel> DisciplineNav { get; }
            = new ObservableCollection<DisciplineNavItemViewModel>();
        /// <summary>
        /// Eight placeholder values, 0 through 7, for the skeleton grid to repeat while
        /// IsSkeletonVisible is true.
        /// </summary>
        public IReadOnlyList<int> SkeletonItems { get; } = Enumerable.Range(0, 8).ToList();

        // ---- State --------------------------------------------------------------

        /// <summary>True from construction until the first catalogue result - the
        /// skeleton grid must cover that gap, not only later reloads.</summary>
        [ObservableProperty] private bool _isLoading = true;
        /// <summary>
        /// Empty means no error. LoadOnceAsync clears it at the start of every load attempt and
        /// sets the localized message on failure.
        /// </summary>
        [ObservableProperty] private string _loadError = string.Empty;
        public bool HasLoadError => !string.IsNullOrEmpty(LoadError);

        [ObservableProperty] private MfgPage _page = MfgPage.Discover;
        [ObservableProperty] private MfgTab _tab;
        [ObservableProperty] private string _activeCategory = string.Empty;
        [ObservableProperty] private string _activeDiscipline = string.Empty;
        [ObservableProperty] private string _searchText = string.Empty;
        /// <summary>
        /// The constructor seeds it from the saved preference, and only while a running year is
        /// known.
        /// </summary>
        [ObservableProperty] private bool _compatibleFilterOn;
        [ObservableProperty] private bool _ratingFilterOn;
        [ObservableProperty] private bool _isGridView = true;
        /// <summary>
        /// None for plain browsing; otherwise the rail list (Following, Saved or SeeAll) shown on
        /// the Results page.
        /// </summary>
        [ObservableProperty] private MfgListOrigin _origin;
        /// <summary>
        /// Public and settable from outside; the account reset zeroes it, and its hook raises the
        /// badge flags.
        /// </summary>
        [ObservableProperty] private int _followingNewCount;

        /// <summary>
        /// Null-safe test for an active category or discipline. Navigate sets at most one of the
        /// two and clears the other.
        /// </summary>
        private bool HasFacet => (ActiveCategory ?? string.Empty).Length > 0
            || (ActiveDiscipline ?? string.Empty).Length > 0;

        // ---- Computed display state ---------------------------------------------

        public string RunningYear => RevitYear.Normalize(RevitContext.VersionNumber);
        /// <summary>
        /// With no running year, the compatible filter passes a null year, so the chip cannot
        /// narrow anything.
        /// </summary>
        public bool HasRunningYear => RunningYear.Length > 0;
        public string CompatibleChipText => CloudText.LF("MfgW_ChipCompatible", RunningYear);

        public bool IsDiscoverPage => Page == MfgPage.Discover;
        public bool IsResultsPage => Page == MfgPage.Results;
        /// <summary>
        /// Discover and Results are the family pages; Manufacturers and Profile show brands
        /// instead.
        /// </summary>
        public bool IsFamiliesPage => Page == MfgPage.Discover || Page == MfgPage.Results;
        public bool IsManufacturersPage => Page == MfgPage.Manufacturers;
        public bool IsProfilePage => Page == MfgPage.Profile;
        /// <summary>
        /// Whitespace-only input does not count as a search. For example, "  " gives false, which
        /// keeps For You sections on screen.
        /// </summary>
        public bool HasSearch => (SearchText ?? string.Empty).Trim().Length > 0;

        /// For You carries the sections; a search or a facet turns it into a flat list.
        public bool IsForYouSections => Page == MfgPage.Discover && Tab == MfgTab.ForYou
            && !HasSearch && !HasFacet;
        /// <summary>
        /// Example: Discover on the ForYou tab with the search "chair" makes IsForYouSections
        /// false, so this becomes true and Rebuild takes the flat-list path.
        /// </summary>
        public bool IsFlatList => IsFamiliesPage && !IsForYouSections;
        public bool IsSeeAll => Page == MfgPage.Results && Origin == MfgListOrigin.SeeAll;

        /// Tabs only on the family lists.
        public bool ShowTabs => IsFamiliesPage && !IsSeeAll && !ShowCatalogueEmpty;
        /// <summary>
        /// A facet view hides the For You tab; Navigate also moves its tab off ForYou.
        /// </summary>
        public bool ShowForYouTab => Page == MfgPage.Discover && !HasFacet;

        /// <summary>
        /// The first tab maps to MfgTab.All either way. CurrentSort sorts that tab by relevance
        /// while searching and by name or update date otherwise.
        /// </summary>
        public string FirstTabLabel => CloudText.L(HasSearch ? "MfgW_TabRelevance" : "MfgW_TabAll");
        /// The Following view keeps its own tab row for search mode (the row is what
        /// reaches the relevance term); browsing there is always newest-first.
        public bool ShowAllTab => Origin != MfgListOrigin.Following || HasSearch;

        public bool IsTabAll => Tab == MfgTab.All;
        public bool IsTabForYou => Tab == MfgTab.ForYou;
        public bool IsTabPopular => Tab == MfgTab.Popular;
        public bool IsTabRecent => Tab == MfgTab.Recent;
        public bool IsTabTopRated => Tab == MfgTab.TopRated;
        public bool IsListView => !IsGridView;

        /// <summary>
        /// Rail highlight: Discover lights only without a facet, so a category or discipline view
        /// lights its own rail item instead.
        /// </summary>
        public bool IsNavDiscover => Page == MfgPage.Discover && !HasFacet;
        public bool IsNavManufacturers => Page == MfgPage.Manufacturers || Page == MfgPage.Profile;
        public bool IsNavFollowing => Page == MfgPage.Results && Origin == MfgListOrigin.Following;
        public bool IsNavSaved => Page == MfgPage.Results && Origin == MfgListOrigin.Saved;

        /// <summary>
        /// Example: two brands with 3 and 5 families give ManufacturerCount 2 and FamilyCount 8.
        /// </summary>
        public int ManufacturerCount => _catalog.Count;
        public int FamilyCount => _catalog.Sum(m => m.Families.Count);
        /// <summary>
        /// Counts only cards in the cache, so families with an empty id never add to it.
        /// </summary>
        public int SavedCount => _cards.Values.Count(c => c.IsSaved);

        public bool HasFollowingNew => FollowingNewCount > 0;
        public string FollowingNewText => CloudText.LF("MfgW_NewCount", FollowingNewCount);

        /// Brand-grid header count: "1 254 families • 159 manufacturers".
        public string HeaderCountsText => CloudText.LF("MfgW_HeaderCounts", FamilyCount, ManufacturerCount);

        /// <summary>
        /// Precedence: Following, then Saved, then a View-all section with a title key, then the
        /// Discover facet, with category checked before discipline; otherwise the generic title.
        /// </summary>
        public string PageTitle
        {
            get
            {
                if (Page == MfgPage.Results && Origin == MfgListOrigin.Following)
                {
                    return CloudText.L("MfgW_NavFollowing");
                }
                if (Page == MfgPage.Results && Origin == MfgListOrigin.Saved)
                {
                    return CloudText.L("MfgW_NavSaved");
                }
                if (IsSeeAll && _seeAllTitleKey.Length > 0)
                {
                    return CloudText.L(_seeAllTitleKey);
                }
                if (Page == MfgPage.Discover)
                {
                    if ((ActiveCategory ?? string.Empty).Length > 0)
                    {
                        return ManufacturerCategories.LocalizedLabel(ActiveCategory);
                    }
                    if ((ActiveDiscipline ?? string.Empty).Length > 0)
                    {
                        return ManufacturerDisciplines.LocalizedLabel(ActiveDiscipline);
                    }
                }
                return CloudText.L("TopBar_Manufacturer");
            }
        }

        /// <summary>
        /// Same precedence as PageTitle, but facets have no subtitle of their own and fall back to
        /// the Discover subtitle.
        /// </summary>
        public string PageSubtitle
        {
            get
            {
                if (Page == MfgPage.Results && Origin == MfgListOrigin.Following)
                {
                    return CloudText.L("MfgW_FollowingSubtitle");
                }
                if (Page == MfgPage.Results && Origin == MfgListOrigin.Saved)
                {
                    return CloudText.L("MfgW_SavedSubtitle");
                }
                if (IsSeeAll && _seeAllSubtitleKey.Length > 0)
                {
                    return CloudText.L(_seeAllSubtitleKey);
                }
                return CloudText.L("MfgW_DiscoverSubtitle");
            }
        }

        /// <summary>
        /// The banner over the Following list appears only when at least one brand is followed.
        /// </summary>
        public bool ShowFollowedBanner => Page == MfgPage.Results
            && Origin == MfgListOrigin.Following && FollowedBrands.Count > 0;
        /// <summary>
        /// Only a flat list pages; For You sections never offer "show more".
        /// </summary>
        public bool HasMoreResults => IsFlatList && _results.HasMore;
        /// <summary>
        /// Built from the pipeline's next-page size and its remaining count, so it changes after
        /// every ShowMore.
        /// </summary>
        public string MoreResultsText => CloudText.LF(
            "Browse_ShowMoreCards", _results.NextPageCount, _results.Remaining);
        /// Flat results show the filtered count; For You sections show the whole
        /// catalogue's family count.
        public string ResultsCountText => CloudText.LF(
            "Mfg_FamiliesCount", IsForYouSections ? FamilyCount : _results.Total);

        /// Whole catalogue empty (zero brands, never loaded, or a failed load): one
        /// computation so this page and the manufacturers page cannot disagree about it.
        private bool _catalogLoaded;
        public bool IsCatalogueEmpty => SmartBrowse.UI.Logic.Cloud.CatalogueEmptiness.IsEmpty(
            _catalogLoaded, HasLoadError, _catalog.Count, _catalog.Sum(m => m.Families.Count));
        /// The onboarding empty-state is its own page, not a row inside a filter.
        public bool ShowCatalogueEmpty => IsCatalogueEmpty && !IsLoading
            && IsFamiliesPage && Origin == MfgListOrigin.None;
        /// <summary>
        /// The chips hide exactly when the onboarding empty page replaces the family lists.
        /// </summary>
        public bool ShowFilterChips => !ShowCatalogueEmpty;

        /// <summary>
        /// The filtered-empty row is suppressed while loading, on a load error, and when the whole
        /// catalogue is empty and the onboarding page shows instead.
        /// </summary>
        public bool IsResultsEmpty => !IsLoading && !HasLoadError
            && IsFlatList && _results.Total == 0 && !ShowCatalogueEmpty;
        /// <summary>
        /// For You counts as empty only when every section is hidden and there are no brands to
        /// suggest.
        /// </summary>
        public bool IsDiscoverEmpty => !IsLoading && !HasLoadError
            && IsForYouSections
            && Sections.All(s => !s.IsVisible) && ToFollow.Count == 0
            && !ShowCatalogueEmpty;
        public bool ShowToFollow => IsForYouSections && ToFollow.Count > 0;

        /// <summary>
        /// Following distinguishes "follows nothing" from "followed brands have no families"; any
        /// other origin uses the generic no-results text.
        /// </summary>
        public string EmptyText => Origin switch
        {
            MfgListOrigin.Following => FollowedBrands.Count == 0
                ? CloudText.L("MfgW_FollowingEmpty")
                : CloudText.L("MfgW_FollowingNoFamilies"),
            MfgListOrigin.Saved => CloudText.L("MfgW_SavedEmpty"),
            _ => CloudText.L("MfgW_EmptyResults"),
        };

        /// <summary>
        /// The label pairs with EmptyAction: Following goes to the brand grid, Saved goes to
        /// Discover, and anything else clears the filters.
        /// </summary>
        public string EmptyActionText => Origin switch
        {
            MfgListOrigin.Following => CloudText.L("MfgW_BrowseManufacturers"),
            MfgListOrigin.Saved => CloudText.L("MfgW_NavDiscover"),
            _ => CloudText.L("MfgW_ClearFilters"),
        };

        /// <summary>
        /// The skeleton shows only when nothing is loaded yet. A reload over an existing catalogue
        /// keeps the old cards visible.
        /// </summary>
        public bool IsSkeletonVisible => IsLoading && _catalog.Count == 0;
        public bool IsDetailOpen => Detail.IsOpen;

        // ---- Construction / detach ----------------------------------------------

        public ManufacturerBrowseViewModel(
            IManufacturerBrowseSource source,
            CloudFamilyDetailViewModel detail,
            CloudImageLoader images)
        {
            // All three dependencies are required; a null throws before any handler is attached.
            _source = source ?? throw new System.ArgumentNullException(nameof(source));
            Detail = detail ?? throw new System.ArgumentNullException(nameof(detail));
            Images = images ?? throw new System.ArgumentNullException(nameof(images));
            // Marshals onto the captured Dispatcher rather than onto the callers'
            // thread: the observable collections below are not cross-thread safe.
            System.Action<System.Action> marshal = a => _dispatcher.InvokeAsync(a, System.Windows.Threading.DispatcherPriority.Background);
            // Results is filled only through this pipeline, which owns paging and cancellation of
            // pending work.
            _results = new SmartBrowse.UI.Logic.Cloud.CardRenderPipeline<CloudFamilyItemViewModel>(
                Results, marshal, LoadThumbs, 30, 60);
            // The pipeline's paging and totals live outside this class, so their dependent flags
            // are re-raised on each pipeline change.
            _results.StateChanged += () =>
            {
                OnPropertyChanged(nameof(HasMoreResults));
                OnPropertyChanged(nameof(MoreResultsText));
                OnPropertyChanged(nameof(ResultsCountText));
                OnPropertyChanged(nameof(IsResultsEmpty));
            };

            // The full catalogue page and the brand profile are owned here and built
            // once.
            ManufacturersPage = new ManufacturersPageViewModel();
            // The profile renders family cards through the same marshal and thumbnail loader as
            // the Results grid.
            Profile = new ManufacturerProfileViewModel(images, marshal, LoadThumbs);
            // Back from the profile is handled here so the page it was opened from can be
            // restored.
            Profile.BackRequested += OnProfileBack;

            // Each section gets SeeAll as its "View all" callback, which receives the section
            // itself.
            _trending = new DiscoverSectionViewModel("MfgW_SecTrending",
                "MfgW_SecTrendingSub", SeeAll);
            _fromFollowed = new DiscoverSectionViewModel("MfgW_SecFollowed",
                "MfgW_SecFollowedSub", SeeAll);
            _updated = new DiscoverSectionViewModel("MfgW_SecUpdated",
                "MfgW_SecUpdatedSub", SeeAll);
            Sections.Add(_trending);
            Sections.Add(_fromFollowed);
            Sections.Add(_updated);

            // The all-families entry starts lit; RefreshCategoryActiveState takes over once flags
            // are raised.
            CategoryNav.Add(new CategoryNavItemViewModel(string.Empty) { IsActive = true });
            foreach (string c in ManufacturerCategories.Vocabulary)
            {
                CategoryNav.Add(new CategoryNavItemViewModel(c));
            }
            foreach (string d in ManufacturerDisciplines.Keys)
            {
                DisciplineNav.Add(new DisciplineNavItemViewModel(d));
            }

            // A null or empty id and an unknown id both resolve to null.
            _familyResolver = id =>
                (!string.IsNullOrEmpty(id) && _cards.TryGetValue(id, out CloudFamilyItemViewModel f)) ? f : null;
            _manufacturerResolver = id =>
                (!string.IsNullOrEmpty(id) && _brands.TryGetValue(id, out ManufacturerCardViewModel b)) ? b : null;
            // The detail panel resolves families and brands by id through the same
            // card graph.
            Detail.FamilyResolver = _familyResolver;
            Detail.ManufacturerResolver = _manufacturerResolver;
            // Keep every card's Selected flag in step with whatever the detail panel is
            // showing, including drill-in, which lands on another card by id.
            Detail.ItemShown += OnDetailItemShown;
            // Closing clears every card's selected flag.
            Detail.Closed += OnDetailClosed;
            // Save and rating changes made in the panel can change the Saved list, the saved count
            // or a rating-dependent list.
            Detail.SocialChanged += OnSocialChanged;
            // Only IsOpen is forwarded, so the host sees IsDetailOpen change however the panel was
            // opened or closed.
            Detail.PropertyChanged += OnDetailPropertyChanged;

            // The compatible chip starts from the saved preference.
            _compatibleFilterOn = HasRunningYear && ManufacturerPreferences.FilterMyRevitVersion;

            // Held on a field so Detach removes exactly the same handler.
            _cultureHandler = (_, __) => RaiseLocalized();
            LocalizationService.CultureChanged += _cultureHandler;
            // Runs last, after every collection and handler exists, because the load's
            // continuation rebuilds the lists.
            RequestLoad();
        }

        /// <summary>
        /// Idempotent: a second call returns at once. Failures while unhooking are logged as
        /// warnings and never rethrown to the host.
        /// </summary>
        public void Detach()
        {
            if (_detached)
            {
                return;
            }
            _detached = true;
            try
            {
                LocalizationService.CultureChanged -= _cultureHandler;
                Detail.ItemShown -= OnDetailItemShown;
                Detail.Closed -= OnDetailClosed;
                Detail.SocialChanged -= OnSocialChanged;
                Detail.PropertyChanged -= OnDetailPropertyChanged;
                // Another host may have installed its own resolver on the shared panel since, and
                // that one is left in place.
                if (Detail.FamilyResolver == _familyResolver)
                {
                    Detail.FamilyResolver = null;
                }
                if (Detail.ManufacturerResolver == _manufacturerResolver)
                {
                    Detail.ManufacturerResolver = null;
                }
                // An in-flight load no longer applies its result.
                _loadGate.Invalidate();
                // Stops a pending search rebuild, then cancels page and profile rendering and
                // drops the recorded ratings.
                _searchDebounce?.Stop();
                _results.Cancel();
                Profile.Cancel();
                _ratings.Clear();
                // Clears the loading state so a detached view shows no spinner; the invalidated
                // load will not clear it itself.
                IsLoading = false;
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Warning(ex, "Manufacturers v2: detach failed");
            }
        }

        /// <summary>Back triggered from the Profile view: return to the page the
        /// profile was opened from (Manufacturers by default).</summary>
        private void OnProfileBack()
        {
            try
            {
                // OpenManufacturer never records Profile as the previous page, and this guard
                // keeps Back from ever landing on Profile itself.
                Page = _pageBeforeProfile == MfgPage.Profile ? MfgPage.Manufacturers : _pageBeforeProfile;
                // The page being returned to may hold lists built before the profile opened, so
                // they are rebuilt for the current state.
                Rebuild();
            }
            catch (System.Exception ex)
            {
                Serilog.Log.Error(ex, "Manufacturers v2: back from profile failed");
            }
        }

        // ---- Detail selection ---------------------------------------------------

        private void OnDetailItemShown(CloudFamilyItemViewModel item)
        {
            // Reference equality marks exactly one cached card selected. A card outside the cache
            // leaves all of them unselected.
            foreach (CloudFamilyItemViewModel card in _cards.Values)
            {
                card.IsSelected = ReferenceEquals(card, item);
            }
            OnPropertyChanged(nameof(IsDetailOpen));
        }

        private void OnDetailClosed()
        {
            foreach (CloudFamilyItemViewModel card in _cards.Values)
            {
                card.IsSelected = false;
            }
            OnPropertyChanged(nameof(IsDetailOpen));
        }

        private void OnDetailPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other panel property changes are ignored here.
            if (e.PropertyName == nameof(CloudFamilyDetailViewModel.IsOpen))
            {
                OnPropertyChanged(nameof(IsDetailOpen));
            }
        }

        // ---- Host-injected handlers ---------------------------------------------

        /// <summary>Runs the host's download flow for a family card.</summary>
        public System.Func<CloudFamilyItemViewModel, string, Task> DownloadHandler { get; set; }

        /// <summary>(brand, follow) -> the result of the call; null when there is
        /// nothing to apply.</summary>
        public System.Func<ManufacturerCardViewModel, bool, Task<FollowResult?>> FollowHandler { get; set; }

        /// <summary>
        /// Raised after each applied catalogue and after an account reset, once the lists and
        /// counts reflect the new state.
        /// </summary>
        public event Action CatalogChanged;

        /// <summary>Host notice for the browser's localized snackbar rail.</summary>
        public event Action<string> Notice;

        // ---- Commands -----------------------------------------------------------

        [RelayCommand]
        private void NavigateDiscover()
        {
            // Commands catch and log their own exceptions, so a failure never reaches the bound
            // control.
            try { Navigate(MfgPage.Discover, MfgListOrigin.None, string.Empty, string.Empty); }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: navigate Discover failed"); }
        }

        [RelayCommand]
        private void NavigateFollowing()
        {
            try { Navigate(MfgPage.Results, MfgListOrigin.Following, string.Empty, string.Empty); }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: navigate Following failed"); }
        }

        [RelayCommand]
        private void NavigateSaved()
        {
            try { Navigate(MfgPage.Results, MfgListOrigin.Saved, string.Empty, string.Empty); }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: navigate Saved failed"); }
        }

        [RelayCommand]
        private void NavigateManufacturers()
        {
            try
            {
                // Bypasses Navigate, so Origin, the facets and the tab are kept. The profile's
                // pending work is cancelled before the page switches.
                Profile.Cancel();
                Page = MfgPage.Manufacturers;
            }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: navigate Manufacturers failed"); }
        }

        [RelayCommand]
        private void SelectCategory(CategoryNavItemViewModel item)
        {
            // A null item selects the all-families entry; choosing a category clears any
            // discipline.
            try { Navigate(MfgPage.Discover, MfgListOrigin.None, item?.Key ?? string.Empty, string.Empty); }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: select category failed"); }
        }

        [RelayCommand]
        private void SelectDiscipline(DisciplineNavItemViewModel item)
        {
            // Choosing a discipline clears any category, so the two facet modes never combine.
            try { Navigate(MfgPage.Discover, MfgListOrigin.None, string.Empty, item?.Key ?? string.Empty); }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: select discipline failed"); }
        }

        /// <summary>Single navigation path for rail items: every facet and origin are
        /// set with rebuilds suspended, then the page is rebuilt once.</summary>
        private void Navigate(MfgPage page, MfgListOrigin origin, string category, string discipline)
        {
            // Each assignment below fires a change hook; with _suspend set, their Rebuild calls
            // return at once and only the page flags are raised.
            _suspend = true;
            try
            {
                Origin = origin;
                ActiveCategory = category ?? string.Empty;
                ActiveDiscipline = discipline ?? string.Empty;
                // Leaving Discover while on ForYou falls back to Popular, because only Discover
                // shows a For You tab. Following keeps the tab, and CurrentSort's default case
                // then sorts by update date.
                if (page != MfgPage.Discover && Tab == MfgTab.ForYou && origin != MfgListOrigin.Following)
                {
                    Tab = MfgTab.Popular;
                }
                // HasFacet already reflects the facets set above. Example: arriving from Results,
                // or entering plain Discover, resets to All, while switching from one category to
                // another on Discover keeps the current tab.
                if (page == MfgPage.Discover && ((Page != MfgPage.Discover) || !HasFacet))
                {
                    // A fresh Discover entry lands on the All tab.
                    Tab = MfgTab.All;
                }
                if (page == MfgPage.Discover && HasFacet && Tab == MfgTab.ForYou)
                {
                    // Each facet view keeps its own tab row.
                    Tab = MfgTab.All;
                }
                // Set last so the tab rules above compare against the page being left.
                Page = page;
            }
            finally
            {
                _suspend = false;
            }
            // Runs after _suspend is cleared, giving exactly one rebuild for the whole navigation.
            Rebuild();
        }

        [RelayCommand]
        private void SetTab(string key)
        {
            try
            {
                // Unknown or null keys mean All. Assigning the tab it already has raises no change
                // and triggers no rebuild.
                Tab = key switch
                {
                    "foryou" => MfgTab.ForYou,
                    "popular" => MfgTab.Popular,
                    "recent" => MfgTab.Recent,
                    "toprated" => MfgTab.TopRated,
                    _ => MfgTab.All,
                };
            }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: set tab {Key} failed", key); }
        }

        [RelayCommand]
        private void ClearFilters()
        {
            try { ClearFiltersCore(); }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: clear filters failed"); }
        }

        /// Core shared with the empty-state action.
        private void ClearFiltersCore()
        {
            // Batched like Navigate: five resets fire their hooks, but none of them rebuild.
            _suspend = true;
            try
            {
                SearchText = string.Empty;
                ActiveCategory = string.Empty;
                ActiveDiscipline = string.Empty;
                CompatibleFilterOn = false;
                RatingFilterOn = false;
            }
            finally
            {
                _suspend = false;
            }
            // A debounce timer started by earlier typing could still fire a second rebuild, so it
            // is stopped before the single rebuild.
            _searchDebounce?.Stop();
            Rebuild();
        }

        [RelayCommand]
        private void EmptyAction()
        {
            try
            {
                // Follows the three empty-state texts: Following goes to the brand grid, Saved
                // goes to Discover, and any other list clears filters in place.
                if (Origin == MfgListOrigin.Following)
                {
                    NavigateManufacturers();
                }
                else if (Origin == MfgListOrigin.Saved)
                {
                    NavigateDiscover();
                }
                else
                {
                    ClearFiltersCore();
                }
            }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: empty-state action failed"); }
        }

        [RelayCommand]
        private void ShowMoreResults()
        {
            // Reveals the next page of the current flat list without rebuilding it.
            try { _results.ShowMore(); }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: show more failed"); }
        }

        [RelayCommand]
        private void SetView(string mode)
        {
            // Any mode other than "list", including null, selects the grid.
            try { IsGridView = mode != "list"; }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: set view failed"); }
        }

        [RelayCommand]
        private void Reload()
        {
            // Goes through the gate, so a reload during a running load is queued rather than run
            // in parallel.
            try { RequestLoad(); }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: reload failed"); }
        }

        /// <summary>For You "View all": the section's full list as a Results page.</summary>
        private void SeeAll(DiscoverSectionViewModel section)
        {
            try
            {
                if (section == null) { return; }
                // The list is captured now, as the cards for the section's full list. ApplyCatalog
                // later re-maps it onto the fresh cards, and BuildFlatList narrows it.
                _seeAllSource = section.FullList.Select(CardFor).ToList();
                _seeAllTitleKey = section.TitleKey;
                _seeAllSubtitleKey = section.SubtitleKey;
                // Clears the facets as well, so the View-all list is never narrowed by category or
                // discipline.
                Navigate(MfgPage.Results, MfgListOrigin.SeeAll, string.Empty, string.Empty);
            }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: see all failed"); }
        }

        /// <summary>A brand tile / followed-rail chip / detail brand: open its full
        /// profile with that brand's families.</summary>
        public void OpenManufacturer(ManufacturerCardViewModel brand)
        {
            try
            {
                if (brand == null)
                {
                    return;
                }
                // Moving from one profile to another keeps the page the first profile was opened
                // from, so Back leaves the profile chain entirely.
                if (Page != MfgPage.Profile)
                {
                    _pageBeforeProfile = Page;
                }
                // The families go through CardFor, so the profile shows the same card objects as
                // the grids and their selection and save state stay shared.
                Profile.Show(brand, brand.Model.Families.Select(CardFor).ToList());
                // Only the page flags follow from this change; the family lists are not rebuilt.
                Page = MfgPage.Profile;
            }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: open manufacturer failed"); }
        }

        /// <summary>Open a brand's profile by its id, exactly the tile path
        /// (<see cref="OpenManufacturer"/>). Does nothing for an unknown id.</summary>
        public void OpenManufacturerById(string manufacturerId)
        {
            // Id lookup is ordinal and case-sensitive; a null, empty or unknown id leaves the page
            // unchanged.
            if (!string.IsNullOrEmpty(manufacturerId)
                && _brands.TryGetValue(manufacturerId, out ManufacturerCardViewModel brand))
            {
                OpenManufacturer(brand);
            }
        }

        /// <summary>Open a family's detail by its id, on the given tab.</summary>
        public Task OpenFamilyAsync(string familyId, DetailTab tab)
            => Detail.ShowByIdAsync(familyId, tab);

        // ---- Loading ------------------------------------------------------------

        private void RequestLoad()
        {
            // After Detach no load starts, including ones queued through the gate.
            if (_detached)
            {
                return;
            }
            // A call during an in-flight load only arms the gate, and the load repeats
            // once afterwards.
            if (!_loadGate.TryBegin())
            {
                // Shows the loading state now; the running loop repeats the load once it finishes
                // the current one.
                IsLoading = true;
                return;
            }
            // Started without awaiting; RunLoadsAsync catches and logs its own failures.
            RunLoadsAsync();
        }

        private async Task RunLoadsAsync()
        {
            try
            {
                // Each pass loads once. CompleteAndContinue reports whether another request
                // arrived meanwhile, and detaching stops the loop after the current pass.
                do { await LoadOnceAsync().ConfigureAwait(true); }
                while (_loadGate.CompleteAndContinue() && !_detached);
            }
            catch (System.Exception ex)
            {
                // Releases the gate after an unexpected failure so a later RequestLoad can start
                // again; a request made meanwhile runs now.
                _loadGate.Abort();
                IsLoading = false;
                Serilog.Log.Error(ex, "Manufacturers v2: catalogue load loop failed");
                // A request queued before the failure is started again instead of being lost.
                if (_loadGate.IsPending) RequestLoad();
            }
        }

        private async Task LoadOnceAsync()
        {
            // Captured before awaiting, so every check below compares against the generation this
            // load started under.
            int loadAccountGeneration = AccountGeneration;
            IsLoading = true;
            // A retry starts without the previous error, so the error row disappears while
            // loading.
            LoadError = string.Empty;
            try
            {
                // The continuation returns to this (UI) context - required for the
                // ObservableCollection updates below.
                var catalog = await _source.GetCatalogAsync(default).ConfigureAwait(true);
                if (!_loadGate.IsCurrent(loadAccountGeneration))
                {
                    // The account changed mid-load: the result belongs to the previous
                    // identity and is dropped.
                    return;
                }
                // A null catalogue is treated as empty, which still marks it loaded and can show
                // the onboarding page.
                ApplyCatalog(catalog ?? new List<CloudManufacturer>());
            }
            catch (System.Exception ex)
            {
                if (!_loadGate.IsCurrent(loadAccountGeneration))
                {
                    return;
                }
                Serilog.Log.Error(ex, "Manufacturers v2: catalogue load failed");
                // The previous catalogue stays in place; only the error flag and message change.
                LoadError = CloudText.L("MfgW_LoadError");
            }
            finally
            {
                // A superseded load leaves IsLoading alone, since the reset or the newer load owns
                // it now.
                if (_loadGate.IsCurrent(loadAccountGeneration))
                {
                    IsLoading = false;
                }
                // Runs even for a dropped result, so flags reflect whatever state the reset left
                // behind.
                RaisePageFlags();
            }
        }

        private void ApplyCatalog(IReadOnlyList<CloudManufacturer> catalog)
        {
            // Copied into a new list, so later changes to the source's list do not reach _catalog.
            _catalog = catalog.ToList();
            _catalogLoaded = true;
            // The open family's id is captured before the cache is cleared, so the panel can be
            // re-homed onto the new card below.
            string openId = Detail.Item?.Id;

            // Wholesale rebuild: the card graph is rebuilt rather than patched field
            // by field.
            _cards.Clear();
            _brands.Clear();
            // Fills both caches. When ids repeat, the first manufacturer or family seen keeps the
            // card.
            foreach (CloudManufacturer m in _catalog)
            {
                BrandFor(m);
                foreach (CloudFamilyItem f in m.Families)
                {
                    CardFor(f);
                }
            }
            // BrandFor returns the cards cached just above, so this page shares the rail's and the
            // resolvers' objects.
            ManufacturersPage.SetBrands(_catalog.Select(BrandFor).ToList());
            RefreshCategoryCounts();
            RefreshFollowedBrands();
            // Brand images load for every cached brand, not only the visible ones.
            LoadBrandImages(_brands.Values.ToList());
            // The profile resolves its brand through the shared graph, so a rebuild
            // re-homes it like the detail item below; otherwise an open profile would
            // keep the superseded card objects.
            if (Page == MfgPage.Profile && Profile.Brand != null
                && _brands.TryGetValue(Profile.Brand.Id, out ManufacturerCardViewModel livePb))
            {
                Profile.Show(livePb, livePb.Model.Families.Select(CardFor).ToList());
            }
            if (IsSeeAll)
            {
                // Cards whose family disappeared from the new catalogue are dropped, and the rest
                // are swapped for the fresh card with the same id.
                _seeAllSource = _seeAllSource.Where(
                    c => c != null && !string.IsNullOrEmpty(c.Id) && _cards.ContainsKey(c.Id))
                    .Select(c => _cards[c.Id]).ToList();
            }
            if (!string.IsNullOrEmpty(openId))
            {
                if (_cards.TryGetValue(openId, out CloudFamilyItemViewModel live))
                {
                    // The panel reopens on the fresh card and keeps its current tab; a family
                    // missing from the new catalogue closes it instead.
                    Detail.Show(live, Detail.ActiveTab);
                }
                else
                {
                    Detail.Close();
                }
            }
            RaiseCounts();
            // Rebuilds after the caches, profile, View-all list and detail are consistent, then
            // tells the host.
            Rebuild();
            CatalogChanged?.Invoke();
        }

        /// <summary>
        /// A null family gives a null card, which LoadThumbs and the View-all re-map skip.
        /// </summary>
        private CloudFamilyItemViewModel CardFor(CloudFamilyItem f)
        {
            if (f == null) { return null; }
            // One card per family id.
            if (!string.IsNullOrEmpty(f.Id)
                && _cards.TryGetValue(f.Id, out CloudFamilyItemViewModel reused))
            {
                return reused;
            }
            // The card's open callback shows the detail on the Overview tab. Its download callback
            // passes a null second argument and does nothing when the host set no DownloadHandler.
            var card = new CloudFamilyItemViewModel(
                f,
                item => Detail.Show(item, DetailTab.Overview),
                item => DownloadHandler == null ? Task.CompletedTask : DownloadHandler(item, null))
            {
                // Hover warms the first gallery image.
                HoverPreloader = item => Detail.Gallery.PreloadFirst(item.Model),
            };
            if (!string.IsNullOrEmpty(f.Id))
            {
                _cards[f.Id] = card;
            }
            return card;
        }

        /// <summary>
        /// The brand card's follow callback yields a null result when the host set no
        /// FollowHandler; follow-state changes come back through OnFollowChanged.
        /// </summary>
        private ManufacturerCardViewModel BrandFor(CloudManufacturer m)
        {
            // One card per id, reused while the graph lives.
            ManufacturerCardViewModel card;
            if (!string.IsNullOrEmpty(m.Id)
                && _brands.TryGetValue(m.Id, out card))
            {
                return card;
            }
            card = new ManufacturerCardViewModel(
                m,
                OpenManufacturer,
                (brand, follow) => FollowHandler == null ? Task.FromResult<FollowResult?>(null) : FollowHandler(brand, follow),
                OnFollowChanged);
            if (!string.IsNullOrEmpty(m.Id))
            {
                _brands[m.Id] = card;
            }
            return card;
        }

        // ---- Filtering & rendering ----------------------------------------------

        private void Rebuild()
        {
            // Suspended callers rebuild once themselves after clearing the flag.
            if (_suspend)
            {
                return;
            }
            try
            {
                // Record the catalogue's current ratings before filtering or sorting
                // by them.
                _ratings.Record(_catalog.SelectMany(m => m.Families));

                // For You empties the flat pipeline, so paging flags and the flat-list empty state
                // turn off.
                if (IsForYouSections)
                {
                    BuildSections();
                    _results.Reset(new List<CloudFamilyItemViewModel>());
                }
                else if (IsFamiliesPage)
                {
                    _results.Reset(BuildFlatList());
                }
            }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: rebuild failed"); }
            // Raised even when building failed, so the visible flags never lag behind Page and
            // Tab.
            RaisePageFlags();
        }

        /// <summary>The live Results filter (SeeAll uses the narrower internal one).</summary>
        private SmartBrowse.UI.Logic.Cloud.FamilyFilter CurrentFilter()
        {
            // Category and discipline are exclusive through Navigate. In discipline mode, Category
            // is empty and the discipline's category list does the filtering.
            return new SmartBrowse.UI.Logic.Cloud.FamilyFilter
            {
                // The primary facet.
                Category = ActiveCategory,
                // Discipline mode filters by the categories of the discipline.
                Categories = (ActiveDiscipline ?? string.Empty).Length > 0
                    ? ManufacturerDisciplines.CategoriesOf(ActiveDiscipline) : null,
                Search = (SearchText ?? string.Empty).Trim(),
                CompatibleYear = CompatibleFilterOn && HasRunningYear ? RunningYear : null,
                MinRating45 = RatingFilterOn,
            };
        }

        /// <summary>
        /// Example: the All tab sorts by Relevance with a search, by Updated on Following without
        /// one, and by Name otherwise. ForYou also falls into this default case.
        /// </summary>
        private FamilySort CurrentSort()
        {
            switch (Tab)
            {
                case MfgTab.Popular: return FamilySort.Popular;
                case MfgTab.Recent: return FamilySort.Recent;
                case MfgTab.TopRated: return FamilySort.TopRated;
                default:
                    if (HasSearch)
                    {
                        return FamilySort.Relevance;
                    }
                    return Origin == MfgListOrigin.Following ? FamilySort.Updated : FamilySort.Name;
            }
        }

        private IReadOnlyList<CloudFamilyItemViewModel> BuildFlatList()
        {
            IEnumerable<CloudFamilyItem> pool = _catalog.SelectMany(m => m.Families);
            // View all ignores the facets and the tab sort: it keeps the section's own order and
            // only drops non-matching cards.
            if (Page == MfgPage.Results && Origin == MfgListOrigin.SeeAll)
            {
                // The section's full list, narrowed by search, compatibility and rating.
                var narrow = new SmartBrowse.UI.Logic.Cloud.FamilyFilter
                {
                    Search = (SearchText ?? string.Empty).Trim(),
                    CompatibleYear = CompatibleFilterOn && HasRunningYear ? RunningYear : null,
                    MinRating45 = RatingFilterOn,
                };
                return _seeAllSource
                    .Where(c => SmartBrowse.UI.Logic.Cloud.CloudFamilyQuery.Matches(
                        c.Model, narrow, ManufacturerCategories.LocalizedLabel))
                    .ToList();
            }
            // Builds a set of followed brand ids. Families with a null manufacturer id are
            // compared as an empty string.
            if (Page == MfgPage.Results && Origin == MfgListOrigin.Following)
            {
                // Families of the followed brands only.
                HashSet<string> followed = new HashSet<string>(
                    _catalog.Where(m => m.Following).Select(m => m.Id),
                    System.StringComparer.Ordinal);
                pool = pool.Where(f => followed.Contains(f.ManufacturerId ?? string.Empty));
            }
            else if (Page == MfgPage.Results && Origin == MfgListOrigin.Saved)
            {
                pool = pool.Where(f => f.ISaved);
            }
            // Filter and sort run on the catalogue models; only the result is mapped to cached
            // cards.
            return SmartBrowse.UI.Logic.Cloud.CloudFamilyQuery.Apply(pool, CurrentFilter(), CurrentSort(), ManufacturerCategories.LocalizedLabel)
                .Select(CardFor).ToList();
        }

        private void BuildSections()
        {
            // The sections honour only the compatibility and rating toggles; search and facets
            // lead to the flat list instead.
            var filter = new SmartBrowse.UI.Logic.Cloud.FamilyFilter
            {
                CompatibleYear = CompatibleFilterOn && HasRunningYear ? RunningYear : null,
                MinRating45 = RatingFilterOn,
            };
            DiscoverResult result = DiscoverSections.Build(
                _catalog, filter, ManufacturerCategories.LocalizedLabel);
            _trending.Fill(result.Trending, CardFor);
            _fromFollowed.Fill(result.FromFollowed, CardFor);
            _updated.Fill(result.RecentlyUpdated, CardFor);

            ToFollow.Clear();
            // Takes the first four suggestions in the order DiscoverSections returned them.
            foreach (CloudManufacturer m in result.ToFollow.Take(4))
            {
                ToFollow.Add(BrandFor(m));
            }
            // Thumbnails for the section cards, account-gated: one that resolved after
            // a sign-in rebuild must not land on the new account's cards.
            int loadAccountGeneration = AccountGeneration;
            // The section cards are requested together, with a supersede check against the
            // generation read just before.
            LoadThumbs(Sections.SelectMany(s => s.Cards).ToList(), () => loadAccountGeneration != AccountGeneration);
        }

        /// <summary>
        /// Any superseded check passed by the caller adds to the account check below, and either
        /// one being true cancels the write.
        /// </summary>
        private void LoadThumbs(IReadOnlyList<CloudFamilyItemViewModel> cards, System.Func<bool> superseded)
        {
            // Captured per request: a load that resolved after an account swap must
            // not write into the freshly rebuilt cards.
            int loadAccountGeneration = AccountGeneration;
            foreach (CloudFamilyItemViewModel c in cards)
            {
                // Null cards and cards that already have a preview are skipped, so repeated
                // rebuilds do not reload images.
                if (c == null || c.Preview != null) { continue; }
                CloudFamilyItemViewModel card = c;
                // The key is the card id with an "f:" prefix.
                Images.Load("f:" + c.Id, c.ThumbnailUrl, 344,
                    img => card.Preview = img,
                    () => loadAccountGeneration != AccountGeneration || (superseded?.Invoke() ?? false));
            }
        }

        private void LoadBrandImages(IReadOnlyList<ManufacturerCardViewModel> brands)
        {
            foreach (ManufacturerCardViewModel b in brands)
            {
                ManufacturerCardViewModel brand = b;
                // Logo and cover requests use "l:" and "c:" key prefixes, keeping them apart from
                // each other and from family thumbnails.
                Images.Load("l:" + b.Id, b.Model.LogoUrl, 160, img => brand.Logo = img, null);
                Images.Load("c:" + b.Id, b.Model.CoverUrl, 1200, img => brand.Cover = img, null);
            }
        }

        // ---- Counters & rail ----------------------------------------------------

        private void RefreshCategoryCounts()
        {
            // Counts families per category vocabulary key across the whole catalogue, ignoring the
            // active filters.
            Dictionary<string, int> counts = SmartBrowse.UI.Logic.Cloud.CatalogFacets.CategoryCounts(
                _catalog.SelectMany(m => m.Families), ManufacturerCategories.Vocabulary);
            foreach (CategoryNavItemViewModel i in CategoryNav)
            {
                // The all entry shows the total family count; a category with no families shows 0.
                i.Count = i.IsAll ? FamilyCount
                    : counts.TryGetValue(i.Key, out int n) ? n : 0;
            }
            // Discipline counts are derived from the category counts.
            Dictionary<string, int> disc = ManufacturerDisciplines.Counts(counts);
            // Disciplines absent from the derived counts show 0.
            foreach (DisciplineNavItemViewModel i in DisciplineNav)
            {
                i.Count = disc.TryGetValue(i.Key, out int n) ? n : 0;
            }
        }

        private void RefreshFollowedBrands()
        {
            // Rebuilt from the catalogue's Following flags, so it also reflects a follow made
            // through any card.
            FollowedBrands.Clear();
            foreach (CloudManufacturer m in _catalog.Where(x => x.Following)
                                                    .OrderBy(x => x.Name, System.StringComparer.OrdinalIgnoreCase))
            {
                FollowedBrands.Add(BrandFor(m));
            }
            // Both depend on the followed-brand count.
            OnPropertyChanged(nameof(ShowFollowedBanner));
            OnPropertyChanged(nameof(EmptyText));
        }

        /// <summary>A brand's follow state moved: refresh the rail and, when the
        /// change alters a visible list, rebuild it.</summary>
        private void OnFollowChanged(ManufacturerCardViewModel brand)
        {
            // The rail always refreshes; the lists rebuild only where follow state shapes them.
            RefreshFollowedBrands();
            // Only the For You sections and the Following list depend on follow state.
            bool listChanges = IsForYouSections
                || (Page == MfgPage.Results && Origin == MfgListOrigin.Following);
            if (listChanges)
            {
                Rebuild();
            }
        }

        private void OnSocialChanged(CloudFamilyItemViewModel item)
        {
            // Raised for every social change, since a save can happen from any page.
            OnPropertyChanged(nameof(SavedCount));
            // On the Saved list any change may add or remove a family, so it rebuilds without the
            // rating check.
            if (Page == MfgPage.Results && Origin == MfgListOrigin.Saved)
            {
                Rebuild();
                return;
            }
            if (item == null)
            {
                return;
            }
            // A rating vote can move a family across the rating filter or the
            // rating-based sort - but only an actual change, and only where it is
            // visible. The snapshot records the new value either way.
            bool ratingVisible = (IsFlatList && Tab == MfgTab.TopRated) || (IsFamiliesPage && RatingFilterOn);
            if (_ratings.TryUpdate(item.Id, item.Model.RatingAverage, item.Model.RatingCount) && ratingVisible)
            {
                Rebuild();
            }
        }

        // ---- Account change reset -----------------------------------------------

        /// <summary>Drop everything the previous account loaded the moment the
        /// catalogue identity changes. Synchronous, so the page never holds the old
        /// account's catalogue or identity-bearing vote flags.</summary>
        public void ResetForAccountChange()
        {
            try { ResetForAccountChangeCore(); }
            catch (System.Exception ex) { Serilog.Log.Error(ex, "Manufacturers v2: account-change reset failed"); }
        }

        private void ResetForAccountChangeCore()
        {
            // Supersedes any in-flight load.
            _loadGate.Invalidate();
            _results.Cancel();
            Profile.Clear();
            _searchDebounce?.Stop();
            // Closes the panel and drops the old account's voted/saved state.
            Detail.Reset();

            // Every cache is dropped rather than patched, so no card carrying the old account's
            // save or vote state survives.
            _catalog = new List<CloudManufacturer>();
            _catalogLoaded = false;
            _cards.Clear();
            _brands.Clear();
            _seeAllSource = new List<CloudFamilyItemViewModel>();
            _ratings.Clear();
            _seeAllTitleKey = string.Empty;
            _seeAllSubtitleKey = string.Empty;
            _pageBeforeProfile = MfgPage.Manufacturers;
            // The image cache is cleared together with the cards; pending thumbnail writes are
            // also dropped by the generation check.
            Images.Clear();

            // Facets, origin, tab and page go back to their defaults with rebuilds suspended;
            // Page's hook still raises flags.
            _suspend = true;
            try
            {
                SearchText = string.Empty;
                ActiveCategory = string.Empty;
                ActiveDiscipline = string.Empty;
                Origin = MfgListOrigin.None;
                Tab = MfgTab.All;
                Page = MfgPage.Discover;
            }
            finally { _suspend = false; }

            // Stopped again after the batch, as the suspended SearchText change never starts the
            // timer.
            _searchDebounce?.Stop();
            FollowingNewCount = 0;
            LoadError = string.Empty;
            // Cleared here because the invalidated load will not clear it.
            IsLoading = false;
            ManufacturersPage.SetBrands(new List<ManufacturerCardViewModel>());
            FollowedBrands.Clear();
            ToFollow.Clear();
            foreach (DiscoverSectionViewModel s in Sections)
            {
                s.Clear();
            }
            // Results is emptied through the pipeline, so its paging state and counts reset with
            // it.
            _results.Reset(new List<CloudFamilyItemViewModel>());
            // All counters fall to zero against the now empty catalogue.
            RefreshCategoryCounts();
            RaiseCounts();
            RaisePageFlags();
            CatalogChanged?.Invoke();
        }

        /// <summary>
        /// Counts are computed on read and have no hooks of their own, so every catalogue swap
        /// raises them here.
        /// </summary>
        private void RaiseCounts()
        {
            OnPropertyChanged(nameof(ManufacturerCount));
            OnPropertyChanged(nameof(FamilyCount));
            OnPropertyChanged(nameof(SavedCount));
            OnPropertyChanged(nameof(HeaderCountsText));
        }

        /// <summary>Exactly one facet chip lit while browsing; none elsewhere.</summary>
        private void RefreshCategoryActiveState()
        {
            // Browsing means a family page with no rail origin; on Following, Saved, View all,
            // Manufacturers or Profile, no facet chip lights.
            bool browsing = IsFamiliesPage && Origin == MfgListOrigin.None;
            string category = ActiveCategory ?? string.Empty;
            string discipline = ActiveDiscipline ?? string.Empty;
            foreach (CategoryNavItemViewModel i in CategoryNav)
            {
                // The primary facet lights in category mode only.
                i.IsActive = browsing && discipline.Length == 0
                    && string.Equals(i.Key, category, System.StringComparison.Ordinal);
            }
            foreach (DisciplineNavItemViewModel i in DisciplineNav)
            {
                i.IsActive = browsing && discipline.Length > 0
                    && string.Equals(i.Key, discipline, System.StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Nearly every display flag is computed from Page, Origin, Tab, facets, search, loading
        /// and the pipeline, so all of them are raised together rather than tracked one by one.
        /// </summary>
        private void RaisePageFlags()
        {
            RefreshCategoryActiveState();
            foreach (string p in new[]
            {
                nameof(IsDiscoverPage), nameof(IsResultsPage), nameof(IsFamiliesPage), nameof(IsManufacturersPage),
                nameof(IsProfilePage), nameof(HasSearch), nameof(IsForYouSections), nameof(IsFlatList),
                nameof(IsSeeAll), nameof(ShowTabs), nameof(ShowForYouTab), nameof(ShowAllTab),
                nameof(FirstTabLabel), nameof(IsTabAll), nameof(IsTabForYou), nameof(IsTabPopular),
                nameof(IsTabRecent), nameof(IsTabTopRated), nameof(IsNavDiscover), nameof(IsNavManufacturers),
                nameof(IsNavFollowing), nameof(IsNavSaved), nameof(PageTitle), nameof(PageSubtitle),
                nameof(ShowFollowedBanner), nameof(HasMoreResults), nameof(ResultsCountText),
                nameof(IsResultsEmpty), nameof(IsDiscoverEmpty), nameof(ShowToFollow), nameof(EmptyText),
                nameof(EmptyActionText), nameof(IsSkeletonVisible), nameof(IsListView), nameof(CompatibleChipText),
                nameof(IsCatalogueEmpty), nameof(ShowCatalogueEmpty), nameof(ShowFilterChips),
            })
            {
                OnPropertyChanged(p);
            }
            if (ManufacturersPage != null)
            {
                // The manufacturers page gets the same emptiness verdict, but only once loading
                // has finished.
                ManufacturersPage.CatalogueEmpty = IsCatalogueEmpty && !IsLoading;
            }
        }

        private void RaiseLocalized()
        {
            try
            {
                // Every cached card, section, nav item and child page refreshes its own localized
                // text before this class's formatted strings and flags.
                foreach (CloudFamilyItemViewModel c in _cards.Values)
                {
                    c.RaiseLocalized();
                }
                foreach (ManufacturerCardViewModel b in _brands.Values)
                {
                    b.RaiseLocalized();
                }
                foreach (DiscoverSectionViewModel s in Sections)
                {
                    s.RaiseLocalized();
                }
                foreach (CategoryNavItemViewModel c in CategoryNav)
                {
                    c.RaiseLocalized();
                }
                foreach (DisciplineNavItemViewModel d in DisciplineNav)
                {
                    d.RaiseLocalized();
                }
                ManufacturersPage.RaiseLocalized();
                Profile.RaiseLocalized();
                Detail.RaiseLocalized();
                OnPropertyChanged(nameof(FollowingNewText));
                OnPropertyChanged(nameof(HeaderCountsText));
                OnPropertyChanged(nameof(MoreResultsText));
                RaisePageFlags();
            }
            catch (System.Exception ex)
            {
                // A failed refresh is only logged; the previous language's text stays on screen.
                Serilog.Log.Warning(ex, "Manufacturers v2: live language refresh failed");
            }
        }

        // ---- Property change hooks ----------------------------------------------

        partial void OnIsLoadingChanged(bool value)
        {
            // Skeleton, empty states and the manufacturers-page verdict all depend on loading.
            RaisePageFlags();
        }

        partial void OnLoadErrorChanged(string value)
        {
            OnPropertyChanged(nameof(HasLoadError));
        }

        partial void OnPageChanged(MfgPage value)
        {
            RaisePageFlags();
        }

        partial void OnTabChanged(MfgTab value)
        {
            // Tab, facet and toggle changes rebuild at once, unless _suspend holds the rebuild
            // back for a batch.
            Rebuild();
        }

        partial void OnActiveCategoryChanged(string value)
        {
            Rebuild();
        }

        partial void OnActiveDisciplineChanged(string value)
        {
            Rebuild();
        }

        partial void OnSearchTextChanged(string value)
        {
            // Flags update on every keystroke, so the tab label and the For You check follow the
            // text before the list rebuilds.
            RaisePageFlags();
            if (_suspend || _detached)
            {
                return;
            }
            // Typing rebuilds once the input pauses.
            if (_searchDebounce == null)
            {
                // Created on the captured dispatcher, so its tick, and the rebuild it runs, happen
                // on the view-model's thread.
                _searchDebounce = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, _dispatcher)
                {
                    Interval = System.TimeSpan.FromMilliseconds(300),
                };
                _searchDebounce.Tick += (_, __) =>
                {
                    // Stopped first so the timer fires once per pause rather than repeating.
                    _searchDebounce.Stop();
                    Rebuild();
                };
            }
            // Restarting on each keystroke pushes the deadline back. Example: typing "door" with
            // keys under 300 ms apart rebuilds once, 300 ms after the "r".
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        partial void OnCompatibleFilterOnChanged(bool value)
        {
            Rebuild();
        }

        partial void OnRatingFilterOnChanged(bool value)
        {
            Rebuild();
        }

        partial void OnIsGridViewChanged(bool value)
        {
            // The profile's grid or list layout follows this page's choice.
            Profile.IsGridView = value;
            OnPropertyChanged(nameof(IsListView));
        }

        partial void OnOriginChanged(MfgListOrigin value)
        {
            // A new origin changes the title, rail highlight and empty texts, but does not rebuild
            // by itself.
            RaisePageFlags();
        }

        partial void OnFollowingNewCountChanged(int value)
        {
            // Both badge properties are computed from the count and have no hooks of their own.
            OnPropertyChanged(nameof(HasFollowingNew));
            OnPropertyChanged(nameof(FollowingNewText));
        }
    }
}
