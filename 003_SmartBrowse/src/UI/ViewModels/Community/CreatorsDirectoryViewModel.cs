/*
 * A view model pages a creators directory through an injected fetch delegate, keyed by sort,
 * shaped search text and a cursor. Reload fetches a first page, and LoadMore appends the next page
 * using the cursor that Append saved. Both write results only if the generation counter _gen still
 * equals the value they captured before awaiting. Reset and Detach also bump _gen, so a fetch
 * still in flight is dropped when it returns. A sort change reloads at once, while a search change
 * restarts a 300 ms dispatcher timer whose tick reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Models.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Community;

/// <summary>
/// The creators directory: sort (followers / recent / families) × search ×
/// cursor pagination over the injected fetch.
/// Cards reuse <see cref="CreatorCardViewModel"/>.
///
/// Concurrency: <c>_gen</c> bumps on every reload AND Reset/Detach — a fetch
/// that comes back after logout can never repaint the next user's directory.
/// Search is debounced (300ms on the UI dispatcher); sort applies at once.
/// </summary>
public sealed partial class CreatorsDirectoryViewModel : ObservableObject
{
    public const int PageSize = 30;

    /// <summary>
    /// Arguments are sort, shaped query and cursor: ReloadAsync passes null for the first page and
    /// LoadMore passes the saved cursor.
    /// </summary>
    private readonly Func<CreatorSort, string, string, Task<CloudResult<CreatorPage>>> _fetch;
    private readonly Func<CreatorProfile, CreatorCardViewModel> _cardFor;
    private readonly Dispatcher _dispatcher;
    private DispatcherTimer? _searchDebounce;
    /// <summary>
    /// Holds NextCursor from the last appended page, or empty when the page had none; cleared by
    /// reload and reset.
    /// </summary>
    private string _cursor = string.Empty;
    /// <summary>
    /// Each load captures this before awaiting and ignores its reply if it changed meanwhile, e.g.
    /// a reload captures 4, Reset makes it 5, and the reply is discarded.
    /// </summary>
    private int _gen;
    private bool _loaded;
    private bool _suspend; // search reset during logout must not re-fire fetches

    public ObservableCollection<CreatorCardViewModel> Items { get; } = new();

    [ObservableProperty] private CreatorSort _sort = CreatorSort.Followers;
    [ObservableProperty] private string _search = string.Empty;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _isLoadingMore;
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private string _loadError = string.Empty;

    public CreatorsDirectoryViewModel(
        Func<CreatorSort, string, string, Task<CloudResult<CreatorPage>>> fetch,
        Func<CreatorProfile, CreatorCardViewModel> cardFor,
        Dispatcher dispatcher)
    {
        _fetch = fetch ?? throw new ArgumentNullException(nameof(fetch));
        _cardFor = cardFor ?? throw new ArgumentNullException(nameof(cardFor));
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public bool IsSortFollowers => Sort == CreatorSort.Followers;
    public bool IsSortRecent => Sort == CreatorSort.Recent;
    public bool IsSortFamilies => Sort == CreatorSort.Families;
    public bool HasLoadError => !string.IsNullOrEmpty(LoadError);
    /// <summary>
    /// _loaded turns true only after a first page succeeds, so a failed or unfinished first load
    /// never shows the empty state.
    /// </summary>
    public bool IsEmpty => _loaded && !IsLoading && !HasLoadError && Items.Count == 0;
    public bool HasSearch => CreatorDirectory.ShapeQuery(Search).Length > 0;

    public string EmptyText => CloudText.L(HasSearch ? "Comm_Cr_DirectoryNoMatch" : "Comm_Cr_DirectoryEmpty");
    public string CountText => CloudText.LF(HasMore ? "Comm_Cr_CountMore" : "Comm_Cr_Count", Items.Count);

    /// <summary>First-visit load.</summary>
    public void EnsureLoaded()
    {
        // _loaded stays false after a failed load, so the next visit tries again; the IsLoading
        // check avoids stacking a second first load.
        if (!_loaded && !IsLoading) Reload();
    }

    [RelayCommand] private void SetSort(string key)
    {
        // If FromKey throws, Sort keeps its old value and the error is only logged.
        try { Sort = CreatorDirectory.FromKey(key); }
        catch (Exception ex) { Log.Error(ex, "Creators: sort change failed for {Key}", key); }
    }

    [RelayCommand] private void Retry()
    {
        try { Reload(); }
        catch (Exception ex) { Log.Error(ex, "Creators: retry failed"); }
    }

    [RelayCommand]
    private async Task LoadMore()
    {
        // Single-flight: no stacked tail appends.
        if (!HasMore || IsLoadingMore || IsLoading) return;

        var gen = _gen;
        IsLoadingMore = true;
        try
        {
            var res = await _fetch(Sort, CreatorDirectory.ShapeQuery(Search), _cursor).ConfigureAwait(true);
            if (gen != _gen) return; // stale: superseded by a reload / reset
            // A failed page keeps the cards already shown and leaves the cursor and HasMore
            // unchanged, so the user can try LoadMore again.
            if (!res.Ok || res.Value == null) { LoadError = CloudText.L("Comm_Cr_LoadError"); return; }
            Append(res.Value);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Creators: load more failed");
            if (gen == _gen) LoadError = CloudText.L("Comm_Cr_LoadError");
        }
        finally
        {
            // A stale call leaves the flag alone because Reload, Reset and Detach already set
            // IsLoadingMore themselves.
            if (gen == _gen) IsLoadingMore = false;
        }
    }

    /// <summary>
    /// Fire-and-forget; ReloadAsync catches fetch exceptions and turns them into LoadError.
    /// </summary>
    public void Reload() { _ = ReloadAsync(); }

    private async Task ReloadAsync()
    {
        var gen = ++_gen;
        // Stops a pending search tick so the same text does not trigger a second reload.
        _searchDebounce?.Stop();
        IsLoading = true;
        // Needed because a superseded LoadMore skips its own reset of IsLoadingMore in its finally
        // block.
        IsLoadingMore = false;
        LoadError = string.Empty;
        try
        {
            var res = await _fetch(Sort, CreatorDirectory.ShapeQuery(Search), null).ConfigureAwait(true);
            if (gen != _gen) return;
            // Items are cleared only after a current reply arrives, so old cards stay visible
            // while reloading and a stale reply never wipes them.
            Items.Clear();
            _cursor = string.Empty;
            HasMore = false;
            if (!res.Ok || res.Value == null)
            {
                Log.Warning("Creators: directory load failed ({Code})", res.ErrorCode);
                LoadError = CloudText.L("Comm_Cr_LoadError");
                return;
            }
            Append(res.Value);
            _loaded = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Creators: directory load failed");
            if (gen == _gen) LoadError = CloudText.L("Comm_Cr_LoadError");
        }
        finally
        {
            if (gen == _gen) IsLoading = false;
            RaiseState();
        }
    }

    private void Append(CreatorPage page)
    {
        // Cards the factory returns as null are dropped, and AppendUnique is given UserId as the
        // key to compare cards by.
        var cards = page.Creators.Select(_cardFor).Where(c => c != null).ToList();
        CreatorDirectory.AppendUnique(Items, cards, c => c.UserId);
        _cursor = page.NextCursor ?? string.Empty;
        HasMore = page.HasMore;
        RaiseState();
    }

    /// <summary>Logout edge: everything back to empty; orphaned fetches die.</summary>
    public void Reset()
    {
        // Bumped first so every fetch still awaiting discards its result.
        _gen++;
        _searchDebounce?.Stop();
        // With _suspend set, OnSortChanged and OnSearchChanged neither reload nor start the timer,
        // so clearing the filters fetches nothing for the logged-out user.
        _suspend = true;
        try
        {
            Search = string.Empty;           // setter guarded by _suspend
            Sort = CreatorSort.Followers;
        }
        finally { _suspend = false; }
        Items.Clear();
        _cursor = string.Empty;
        _loaded = false;
        HasMore = false;
        IsLoading = false;
        IsLoadingMore = false;
        LoadError = string.Empty;
        RaiseState();
    }

    /// <summary>
    /// Drops in-flight results and the pending tick but keeps items, cursor and _loaded, so
    /// EnsureLoaded later shows the same list without refetching.
    /// </summary>
    public void Detach() { _gen++; _searchDebounce?.Stop(); IsLoading = false; IsLoadingMore = false; }

    /// <summary>Language flip: re-raise every card's localized text.</summary>
    public void RaiseLocalized()
    {
        foreach (var c in Items) c.RaiseLocalized();
        // EmptyText and CountText also come from CloudText, so they are re-raised with the cards.
        RaiseState();
    }

    private void RaiseState()
    {
        OnPropertyChanged(nameof(HasLoadError));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(HasSearch));
        OnPropertyChanged(nameof(EmptyText));
        OnPropertyChanged(nameof(CountText));
    }

    partial void OnSortChanged(CreatorSort value)
    {
        OnPropertyChanged(nameof(IsSortFollowers));
        OnPropertyChanged(nameof(IsSortRecent));
        OnPropertyChanged(nameof(IsSortFamilies));
        // Reload also stops any pending search tick, so a sort change folds in the current search
        // text.
        if (!_suspend) Reload();
    }

    /// <summary>Debounced (300ms): each keystroke resets, the final one reloads.</summary>
    partial void OnSearchChanged(string value)
    {
        if (_suspend) return;
        if (_searchDebounce == null)
        {
            // Created lazily on the first search edit and bound to the injected dispatcher; the
            // tick stops the timer so it fires once per burst of typing.
            _searchDebounce = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(300),
            };
            _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); Reload(); };
        }
        // Stop then Start restarts the interval: edits "a", "ab", "abc" 100 ms apart give one
        // reload 300 ms after "abc".
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    /// <summary>
    /// These values feed HasLoadError, IsEmpty and CountText, so each change re-raises the derived
    /// properties.
    /// </summary>
    partial void OnIsLoadingChanged(bool value) => RaiseState();
    partial void OnLoadErrorChanged(string value) => RaiseState();
    partial void OnHasMoreChanged(bool value) => RaiseState();
}
