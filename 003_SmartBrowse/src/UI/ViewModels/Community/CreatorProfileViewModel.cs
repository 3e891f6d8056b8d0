/*
 * Shows one creator's profile by fetching it by id or handle, then its cover banner, then the
 * creator's families. The families are fetched in cursor pages, sorted through CloudFamilyQuery,
 * and handed to a render pipeline that fills Families a page at a time. A generation counter ties
 * each asynchronous step to the opening that started it, so results that arrive after a newer
 * Load, Reset or Cancel are dropped. Computed flags such as IsNotFound and IsFamiliesEmpty have no
 * setters; the partial change hooks and the pipeline's StateChanged event raise them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Community
{
    public sealed partial class CreatorProfileViewModel : ObservableObject
    {
        /// <summary>
        /// Together with MaxFamilyPages this caps a profile at 10 requests of 200 families, so at
        /// most 2000 families are fetched.
        /// </summary>
        internal const int FamiliesPageSize = 200;
        internal const int MaxFamilyPages = 10;

        private readonly ICreatorProfilesClient _client;
        private readonly Func<CreatorProfile, CreatorCardViewModel> _cardFor;
        private readonly Func<CloudFamilyItem, CloudFamilyItemViewModel> _familyCard;
        private readonly CloudImageLoader _images;
        private readonly CardRenderPipeline<CloudFamilyItemViewModel> _pipe;
        /// <summary>
        /// Incremented by Load, Reset and Cancel. Each async step captures the value it started
        /// with and drops its result once the two no longer match.
        /// </summary>
        private int _gen;

        [ObservableProperty] private CreatorCardViewModel? _creator;
        [ObservableProperty] private ImageSource? _banner;
        [ObservableProperty] private bool _isLoading;
        [ObservableProperty] private bool _isFamiliesLoading;

        /// <summary>
        /// Holds every card for the current creator. Families holds only what the pipeline has put
        /// on screen so far.
        /// </summary>
        private List<CloudFamilyItemViewModel> _families = new();
        public ObservableCollection<CloudFamilyItemViewModel> Families { get; } = new();
        private string _userId = string.Empty;
        private string _handle = string.Empty;
        [ObservableProperty] private string _loadError = string.Empty;
        [ObservableProperty] private string _familiesError = string.Empty;
        [ObservableProperty] private FamilySort _sort = FamilySort.Recent;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsListView))]
        private bool _isGridView = true;
        [ObservableProperty] private string _profileEditUrl = string.Empty;

        public CreatorProfileViewModel(
            ICreatorProfilesClient client,
            Func<CreatorProfile, CreatorCardViewModel> cardFor,
            Func<CloudFamilyItem, CloudFamilyItemViewModel> familyCard,
            CloudImageLoader images,
            Action<Action> postBackground,
            Action<IReadOnlyList<CloudFamilyItemViewModel>, Func<bool>> loadThumbs)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _cardFor = cardFor ?? throw new ArgumentNullException(nameof(cardFor));
            _familyCard = familyCard ?? throw new ArgumentNullException(nameof(familyCard));
            _images = images ?? throw new ArgumentNullException(nameof(images));
            // The pipeline writes into Families and receives its source order through Reset.
            _pipe = new CardRenderPipeline<CloudFamilyItemViewModel>(Families, postBackground, loadThumbs, 30, 60);
            // HasMore, MoreText and IsFamiliesEmpty read pipeline state that is not observable, so
            // they are re-raised whenever the pipeline reports a change.
            _pipe.StateChanged += () =>
            {
                OnPropertyChanged(nameof(HasMore));
                OnPropertyChanged(nameof(MoreText));
                OnPropertyChanged(nameof(IsFamiliesEmpty));
            };
        }

        public event Action? BackRequested;

        public bool HasCreator => Creator is not null;
        public bool HasBanner => Banner is not null;
        public bool HasLoadError => !string.IsNullOrEmpty(LoadError);
        public bool HasFamiliesError => !string.IsNullOrEmpty(FamiliesError);

        public bool IsSortRecent => Sort == FamilySort.Recent;
        public bool IsSortPopular => Sort == FamilySort.Popular;
        public bool IsSortTopRated => Sort == FamilySort.TopRated;
        public bool IsListView => !IsGridView;

        /// <summary>
        /// The web rich-text editor is only reachable for your own profile with a server URL.
        /// </summary>
        public bool ShowEditOnWeb => Creator?.IsMe == true && !string.IsNullOrWhiteSpace(ProfileEditUrl);

        /// <summary>
        /// True only after loading has stopped with an error and no card. Only the
        /// creator_not_found path clears a known card, so other failures keep the placeholder and
        /// leave this false.
        /// </summary>
        public bool IsNotFound => !IsLoading && HasLoadError && Creator is null;

        public bool HasMore => _pipe.HasMore;
        public string MoreText => CloudText.LF("Browse_ShowMoreCards", _pipe.NextPageCount, _pipe.Remaining);
        public string FamiliesCountText => _families.Count.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// True once the load finished with zero families and no page failed.
        /// </summary>
        public bool IsFamiliesEmpty =>
            !IsFamiliesLoading && !HasFamiliesError && Creator is not null && _pipe.Total == 0;

        /// <summary>
        /// Opens a creator by id (preferred) or by handle. <paramref name="known"/> is the card
        /// already in hand, shown instantly until the authoritative fetch lands.
        /// </summary>
        public void Load(string? userId, string? handle, CreatorCardViewModel? known)
        {
            // Incremented before any await, so a LoadAsync still running for the previous creator
            // fails its gen check.
            var gen = ++_gen;
            _userId = userId ?? string.Empty;
            _handle = handle ?? string.Empty;
            _pipe.Cancel();
            _families = new List<CloudFamilyItemViewModel>();
            _pipe.Reset(_families);
            Banner = null;
            LoadError = string.Empty;
            FamiliesError = string.Empty;
            IsLoading = false;
            IsFamiliesLoading = false;
            // Writes the backing field instead of Sort so that OnSortChanged does not run Rebuild
            // here. The four notifications below stand in for that hook.
            _sort = FamilySort.Recent;
            OnPropertyChanged(nameof(Sort));
            OnPropertyChanged(nameof(IsSortRecent));
            OnPropertyChanged(nameof(IsSortPopular));
            OnPropertyChanged(nameof(IsSortTopRated));
            // The card passed in, which may be null, is shown at once and replaced when the fetch
            // succeeds.
            Creator = known;
            OnPropertyChanged(nameof(FamiliesCountText));
            // Not awaited. LoadAsync catches its own exceptions and reports them through
            // LoadError.
            _ = LoadAsync(gen);
        }

        [RelayCommand]
        private void Retry()
        {
            try
            {
                // Retries only when some identity is known. After a successful fetch _userId
                // already holds the normalized id, so a retry looks the creator up by id.
                if (_userId.Length > 0 || _handle.Length > 0)
                    Load(_userId, _handle, Creator);
            }
            catch (Exception ex) { Log.Error(ex, "Creator profile: retry failed"); }
        }

        /// <summary>Re-fetches the profile for the current identity — the surface reload.</summary>
        public void Reload() => Retry();

        private async Task LoadAsync(int gen)
        {
            IsLoading = true;
            try
            {
                // The handle is sent only when no id is known. For example, userId "" and handle
                // "abc" calls GetAsync("", "abc"), while userId "u1" sends a null handle.
                var result = await _client.GetAsync(_userId, _userId.Length > 0 ? null : _handle).ConfigureAwait(true);
                if (gen != _gen) return;
                if (!result.Ok || result.Value is null)
                {
                    Serilog.Log.Warning("Creator profile: get failed ({Code})", result.ErrorCode);
                    // Dropping the placeholder card lets IsNotFound turn true. Any other error
                    // code keeps the card and shows the generic load error.
                    if (result.ErrorCode == "creator_not_found") Creator = null;
                    LoadError = CloudText.L(result.ErrorCode == "creator_not_found"
                        ? "Comm_Cr_NotFound" : "Comm_Cr_LoadError");
                    return;
                }

                Creator = _cardFor(result.Value);
                _userId = result.Value.UserId; // addressed by handle — normalize to the id
                // The banner loads on its own through callbacks, so the families fetch below does
                // not wait for it.
                LoadBanner(gen);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Creator profile: load failed");
                // This return, and the ones inside try, skip the families fetch. Families load
                // only after the profile itself has loaded.
                if (gen == _gen) LoadError = CloudText.L("Comm_Cr_LoadError");
                return;
            }
            finally
            {
                // The finally block also runs for stale results, so the guard keeps this block
                // from clearing IsLoading for a newer opening.
                if (gen == _gen) IsLoading = false;
            }

            await LoadFamiliesAsync(gen).ConfigureAwait(true);
        }

        private void LoadBanner(int gen)
        {
            var creator = Creator;
            // A missing cover URL leaves Banner null and HasBanner false.
            if (creator is null || string.IsNullOrEmpty(creator.Model.CoverUrl)) return;
            // The cache key combines the "ucp:" prefix with the user id. Both the delivery
            // callback and the cancel predicate check the generation, so a cover for a creator
            // that is no longer shown is discarded.
            _images.Load("ucp:" + creator.UserId, creator.Model.CoverUrl, 1200,
                img => { if (gen == _gen) Banner = img; },
                () => gen != _gen);
        }

        private async Task LoadFamiliesAsync(int gen)
        {
            IsFamiliesLoading = true;
            try
            {
                var all = new List<CloudFamilyItem>();
                string? cursor = null;
                // The loop stops when a page reports no more results, or after MaxFamilyPages
                // pages even if the server has more.
                for (var page = 0; page < MaxFamilyPages; page++)
                {
                    var result = await _client.FamiliesAsync(_userId, cursor, FamiliesPageSize).ConfigureAwait(true);
                    if (gen != _gen) return;
                    if (!result.Ok || result.Value is null)
                    {
                        Serilog.Log.Warning("Creator profile: families failed ({Code})", result.ErrorCode);
                        // A failed page discards the pages already collected. _families stays
                        // empty and only the error shows.
                        FamiliesError = CloudText.L("Comm_Cr_LoadError");
                        return;
                    }
                    // Each page's families are appended to all through AppendUnique, keyed on Id.
                    CreatorDirectory.AppendUnique(all, result.Value.Families, f => f.Id);
                    if (!result.Value.HasMore) break;
                    cursor = result.Value.NextCursor;
                    // The warning is logged only when the last allowed page still reports more
                    // results, meaning the list was cut short.
                    if (page == MaxFamilyPages - 1)
                        Serilog.Log.Warning("Creator profile: family list capped at {Pages} pages", MaxFamilyPages);
                }

                // Families for which the card factory returns null are dropped before counting and
                // sorting.
                _families = all.Select(_familyCard).Where(f => f is not null).ToList();
                OnPropertyChanged(nameof(FamiliesCountText));
                Rebuild();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Creator profile: families load failed");
                if (gen == _gen) FamiliesError = CloudText.L("Comm_Cr_LoadError");
                return;
            }
            finally
            {
                if (gen == _gen) IsFamiliesLoading = false;
            }
        }

        private void Rebuild()
        {
            // Builds a lookup from Id to card so the sorted models can be mapped back to cards.
            // Empty ids are left out, and when an id repeats, the first card wins.
            var cards = _families.Where(f => !string.IsNullOrEmpty(f.Id))
                .GroupBy(f => f.Id).ToDictionary(g => g.Key, g => g.First());
            // The query runs with an empty FamilyFilter, so only the current Sort shapes the
            // order.
            var query = CloudFamilyQuery.Apply(_families.Select(f => f.Model), new FamilyFilter(), Sort,
                ManufacturerCategories.LocalizedLabel);
            var ordered = new List<CloudFamilyItemViewModel>(query.Count);
            foreach (var f in query)
                if (cards.TryGetValue(f.Id, out var card)) ordered.Add(card);
            _pipe.Reset(ordered);
        }

        [RelayCommand]
        private void Back()
        {
            try { BackRequested?.Invoke(); }
            catch (Exception ex) { Log.Error(ex, "Creator profile: back failed"); }
        }

        [RelayCommand]
        private void SetSort(string? key)
        {
            try
            {
                // Any unrecognised or null key falls back to Recent. Setting Sort runs
                // OnSortChanged, and with it Rebuild, only when the value actually changes.
                Sort = key switch
                {
                    "popular" => FamilySort.Popular,
                    "toprated" => FamilySort.TopRated,
                    _ => FamilySort.Recent
                };
            }
            catch (Exception ex) { Log.Error(ex, "Creator profile: sort failed for {Key}", key); }
        }

        [RelayCommand]
        private void SetView(string? mode)
        {
            // Any mode other than "list", including null, selects the grid.
            try { IsGridView = mode != "list"; }
            catch (Exception ex) { Log.Error(ex, "Creator profile: view change failed"); }
        }

        [RelayCommand]
        private void ShowMore()
        {
            try { _pipe.ShowMore(); }
            catch (Exception ex) { Log.Error(ex, "Creator profile: show more failed"); }
        }

        /// <summary>
        /// Opens the web rich-text editor for your own profile in the system browser.
        /// </summary>
        [RelayCommand]
        private void EditOnWeb()
        {
            // The command re-checks the condition itself, because it can be invoked whether or not
            // the button is visible.
            if (!ShowEditOnWeb) return;
            try { CloudFileOpener.OpenUrl(ProfileEditUrl); }
            catch (Exception ex) { Log.Warning(ex, "Creator profile: opening the web editor failed"); }
        }

        /// <summary>Clears the transient identity/content between openings.</summary>
        public void Reset()
        {
            // Orphans any in-flight load without starting a new one. Unlike Load, this leaves the
            // current Sort in place.
            _gen++;
            _pipe.Cancel();
            _families = new List<CloudFamilyItemViewModel>();
            _pipe.Reset(_families);
            _userId = string.Empty;
            _handle = string.Empty;
            Creator = null;
            Banner = null;
            IsLoading = false;
            IsFamiliesLoading = false;
            LoadError = string.Empty;
            FamiliesError = string.Empty;
            OnPropertyChanged(nameof(FamiliesCountText));
        }

        public void Cancel()
        {
            // Keeps whatever has already loaded but stops pending work. The loading flags are
            // cleared here because the gen-guarded finally blocks will now skip that.
            _gen++;
            _pipe.Cancel();
            IsLoading = false;
            IsFamiliesLoading = false;
        }

        public void RaiseLocalized()
        {
            Creator?.RaiseLocalized();
            // MoreText is built from a localized format, so it must be rebuilt when the language
            // changes.
            OnPropertyChanged(nameof(MoreText));
        }

        /// <summary>
        /// Raises every computed property that depends on Creator, IsLoading or LoadError.
        /// </summary>
        private void RaiseHeader()
        {
            OnPropertyChanged(nameof(HasCreator));
            OnPropertyChanged(nameof(HasLoadError));
            OnPropertyChanged(nameof(IsNotFound));
            OnPropertyChanged(nameof(ShowEditOnWeb));
            OnPropertyChanged(nameof(IsFamiliesEmpty));
        }

        partial void OnCreatorChanged(CreatorCardViewModel? value) => RaiseHeader();
        partial void OnBannerChanged(ImageSource? value) => OnPropertyChanged(nameof(HasBanner));
        partial void OnIsLoadingChanged(bool value) => RaiseHeader();
        partial void OnLoadErrorChanged(string value) => RaiseHeader();
        /// <summary>
        /// IsFamiliesEmpty depends on this flag, so a finished load can reveal the empty state.
        /// </summary>
        partial void OnIsFamiliesLoadingChanged(bool value) => OnPropertyChanged(nameof(IsFamiliesEmpty));
        partial void OnFamiliesErrorChanged(string value)
        {
            OnPropertyChanged(nameof(HasFamiliesError));
            OnPropertyChanged(nameof(IsFamiliesEmpty));
        }
        partial void OnSortChanged(FamilySort value)
        {
            OnPropertyChanged(nameof(IsSortRecent));
            OnPropertyChanged(nameof(IsSortPopular));
            OnPropertyChanged(nameof(IsSortTopRated));
            // Re-sorts the families already loaded without fetching them again.
            Rebuild();
        }
        /// <summary>
        /// A URL arriving after the card still has to update whether the edit button shows.
        /// </summary>
        partial void OnProfileEditUrlChanged(string value) => OnPropertyChanged(nameof(ShowEditOnWeb));
    }
}
