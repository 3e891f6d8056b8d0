/*
 * Loads the followed creators and a paged feed of their families for the following page.
 * ReloadAsync pages through the followed creators, then fetches the first feed page, and only then
 * replaces Creators and hands the merged feed to the render pipeline bound to Families. ShowMore
 * first lets the pipeline show cards it already holds, then fetches the next feed page by cursor.
 * Reload, Reset and Cancel each bump a generation counter so that answers to older requests are
 * dropped. Computed flags are raised by hand.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;
namespace SmartBrowse.UI.ViewModels.Community
{
public sealed partial class FollowingPageViewModel : ObservableObject
{
    /// <summary>
    /// At most 10 × 100 = 1,000 followed profiles are requested per reload.
    /// </summary>
    internal const int FeedPageSize = 60;
    internal const int CreatorsPageSize = 100;
    internal const int MaxCreatorPages = 10;
    private readonly ICreatorProfilesClient _client;
    private readonly Func<Models.Cloud.CreatorProfile, CreatorCardViewModel> _cardFor;
    private readonly Func<Models.Cloud.CloudFamilyItem, CloudFamilyItemViewModel> _familyCard;
    private readonly List<CloudFamilyItemViewModel> _feed = new();
    private readonly CardRenderPipeline<CloudFamilyItemViewModel> _pipe;
    private bool _feedHasMore;
    private string _feedCursor = string.Empty;

    /// <summary>
    /// _loaded becomes true only after a full successful load, and _stale forces the next
    /// EnsureLoaded to reload.
    /// </summary>
    private bool _loaded;
    private bool _stale;
    private int _gen;

    public FollowingPageViewModel(
        ICreatorProfilesClient client,
        Func<Models.Cloud.CreatorProfile, CreatorCardViewModel> cardFor,
        Func<Models.Cloud.CloudFamilyItem, CloudFamilyItemViewModel> familyCard,
        Action<Action> postBackground,
        Action<IReadOnlyList<CloudFamilyItemViewModel>, Func<bool>> loadThumbs)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _cardFor = cardFor ?? throw new ArgumentNullException(nameof(cardFor));
        _familyCard = familyCard ?? throw new ArgumentNullException(nameof(familyCard));
        _pipe = new CardRenderPipeline<CloudFamilyItemViewModel>(
            Families, postBackground, loadThumbs, 30, FeedPageSize);
        _pipe.StateChanged += RaiseFeedState;
    }

    public ObservableCollection<CreatorCardViewModel> Creators { get; } = new();
    public ObservableCollection<CloudFamilyItemViewModel> Families { get; } = new();

    public event Action? BrowseCreatorsRequested;

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isLoadingMore;
    [ObservableProperty] private string _loadError = string.Empty;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsListView))]
    private bool _isGridView = true;

    /// <summary>
    /// HasLoadError, IsEmpty and the other computed flags read IsLoading and LoadError, so a change
    /// re-raises them all.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        RaiseAll();
    }

    partial void OnLoadErrorChanged(string value)
    {
        RaiseAll();
    }

    public bool HasLoadError => !string.IsNullOrEmpty(LoadError);
    public bool IsListView => !IsGridView;
    public bool HasCreators => Creators.Count > 0;
    /// <summary>
    /// IsEmpty and IsFeedEmpty are never both true: one needs zero creators, the other at least one
    /// creator and an empty feed.
    /// </summary>
    public bool IsEmpty => _loaded && !IsLoading && !HasLoadError && Creators.Count == 0;
    public bool IsFeedEmpty => _loaded && !IsLoading && !HasLoadError && Creators.Count > 0 && _feed.Count == 0;
    public bool HasMoreFamilies => _pipe.HasMore || _feedHasMore;
    public string MoreText => _pipe.HasMore
        ? CloudText.LF("Browse_ShowMoreCards", _pipe.NextPageCount, _pipe.Remaining)
        : CloudText.L("Comm_Cr_LoadMore");
    public string CreatorsCountText => Creators.Count.ToString(CultureInfo.InvariantCulture);

    public void EnsureLoaded()
    {
        // Reloads only when nothing has been loaded yet or the data was marked stale, and never
        // while a load is running.
        if (_loaded && !_stale) return;
        if (IsLoading) return;
        Reload();
    }

    public void MarkStale()
    {
        _stale = true;
    }

    public void Reload()
    {
        // Fire and forget: ReloadAsync catches its own exceptions and reports them through
        // LoadError.
        _ = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Example: this run takes generation 1, and Reset bumps _gen to 2 before FollowingAsync
        // returns. Then gen != _gen and the result is dropped, while finally leaves IsLoading as
        // the newer state set it.
        var gen = ++_gen;
        _stale = false;
        IsLoading = true;
        IsLoadingMore = false;
        LoadError = string.Empty;
        try
        {
            var creators = new List<Models.Cloud.CreatorProfile>();
            string? cursor = null;
            // Stops early when the server reports no more pages, and stops after ten pages even if
            // more remain.
            for (var page = 0; page < MaxCreatorPages; page++)
            {
                var resp = await _client.FollowingAsync(cursor, CreatorsPageSize).ConfigureAwait(true);
                if (gen != _gen) return;
                if (!resp.Ok || resp.Value == null)
                {
                    Fail("following", resp.ErrorCode);
                    return;
                }
                CreatorDirectory.AppendUnique(creators, resp.Value.Creators, c => c.UserId);
                if (!resp.Value.HasMore) break;
                cursor = resp.Value.NextCursor;
            }

            var feed = await _client.FeedAsync(null, FeedPageSize).ConfigureAwait(true);
            if (gen != _gen) return;
            if (!feed.Ok || feed.Value == null)
            {
                Fail("feed", feed.ErrorCode);
                return;
            }

            // Collections are replaced only after every creator page and the first feed page
            // succeeded, so a failed request keeps the previous content.
            Creators.Clear();
            foreach (var card in creators.Select(_cardFor).Where(c => c != null))
                Creators.Add(card!);

            _feed.Clear();
            CreatorDirectory.AppendUnique(_feed,
                feed.Value.Families.Select(_familyCard).Where(f => f != null)!,
                f => f!.Id);
            _feedCursor = feed.Value.NextCursor ?? string.Empty;
            _feedHasMore = feed.Value.HasMore;
            // The pipeline receives a snapshot of _feed, not the list itself.
            _pipe.Reset(_feed.ToList());
            _loaded = true;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Following: load failed");
            if (gen == _gen) LoadError = CloudText.L("Comm_Cr_LoadError");
        }
        finally
        {
            if (gen == _gen) IsLoading = false;
            RaiseAll();
        }
    }

    /// <summary>
    /// Setting LoadError also re-raises all computed flags through OnLoadErrorChanged.
    /// </summary>
    private void Fail(string what, string? code)
    {
        Serilog.Log.Warning("Following: {What} failed ({Code})", what, code);
        LoadError = CloudText.L("Comm_Cr_LoadError");
    }

    [RelayCommand]
    private void Retry()
    {
        try { Reload(); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Following: retry failed"); }
    }

    [RelayCommand]
    private void BrowseCreators()
    {
        try { BrowseCreatorsRequested?.Invoke(); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Following: browse creators failed"); }
    }

    [RelayCommand]
    private void SetView(string? mode)
    {
        // Any value other than "list", including null, selects the grid.
        try { IsGridView = mode != "list"; }
        catch (Exception ex) { Serilog.Log.Error(ex, "Following: view change failed"); }
    }

    [RelayCommand]
    private async Task ShowMore()
    {
        // Cards the pipeline still holds are shown before another page is requested.
        if (_pipe.HasMore)
        {
            try { _pipe.ShowMore(); }
            catch (Exception ex) { Serilog.Log.Error(ex, "Following: show more failed"); }
            return;
        }
        // Skips when the server has no more pages, or when a page or full load is already running.
        if (!_feedHasMore || IsLoadingMore || IsLoading) return;

        // The generation is read, not bumped, so a page fetch never cancels a reload. A reload,
        // Reset or Cancel started meanwhile makes this page be discarded.
        var gen = _gen;
        IsLoadingMore = true;
        try
        {
            var resp = await _client.FeedAsync(_feedCursor, FeedPageSize).ConfigureAwait(true);
            if (gen != _gen) return;
            if (!resp.Ok || resp.Value == null)
            {
                Fail("feed page", resp.ErrorCode);
                return;
            }
            CreatorDirectory.AppendUnique(_feed,
                resp.Value.Families.Select(_familyCard).Where(f => f != null)!,
                f => f!.Id);
            _feedCursor = resp.Value.NextCursor ?? string.Empty;
            _feedHasMore = resp.Value.HasMore;
            // Extend gets the whole merged feed, not just the new page.
            _pipe.Extend(_feed.ToList());
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Following: next feed page failed");
            if (gen == _gen) LoadError = CloudText.L("Comm_Cr_LoadError");
        }
        finally
        {
            if (gen == _gen) IsLoadingMore = false;
            RaiseFeedState();
        }
    }

    public void Reset()
    {
        // Bumping the generation drops any in-flight load, and clearing _loaded makes the next
        // EnsureLoaded fetch again.
        _gen++;
        _pipe.Cancel();
        Creators.Clear();
        _feed.Clear();
        _pipe.Reset(new List<CloudFamilyItemViewModel>());
        _feedCursor = string.Empty;
        _feedHasMore = false;
        _loaded = false;
        _stale = false;
        IsLoading = false;
        IsLoadingMore = false;
        LoadError = string.Empty;
        RaiseAll();
    }

    public void Cancel()
    {
        // Loaded content stays. Only an interrupted load marks the page stale, so the next
        // EnsureLoaded restarts it.
        _gen++;
        _pipe.Cancel();
        if (IsLoading) _stale = true;
        IsLoadingMore = false;
        IsLoading = false;
    }

    public void RaiseLocalized()
    {
        foreach (var c in Creators)
            c.RaiseLocalized();
        RaiseFeedState();
    }

    /// <summary>
    /// These flags depend on the pipeline and _feed, which raise nothing themselves, so they are
    /// raised here and on every pipeline StateChanged.
    /// </summary>
    private void RaiseFeedState()
    {
        OnPropertyChanged(nameof(HasMoreFamilies));
        OnPropertyChanged(nameof(MoreText));
        OnPropertyChanged(nameof(IsFeedEmpty));
    }

    private void RaiseAll()
    {
        OnPropertyChanged(nameof(HasLoadError));
        OnPropertyChanged(nameof(HasCreators));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(CreatorsCountText));
        RaiseFeedState();
    }
}
}
