using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.ViewModels.Community;

/// <summary>
/// Manage-contributions screen — authenticated-user-only (the host gates on that;
/// this VM only carries the data). Loads the caller's OWN non-deleted
/// contributions (<c>ListAsync</c>), classifies each into its lifecycle tab via
/// <see cref="ContributionClassifier"/>, and detail is
/// <see cref="ContributionDetailViewModel"/>.
///
/// TO DO is a virtual section INSIDE the In-review tab (no dedicated tab count,
/// no 6th pill) — counted by the classifier in its own bucket.
///
/// Main-thread only: UI-bound state mutates on the STA main thread; async loads
/// resume on it (ConfigureAwait(true)).
///
/// Lifecycle: gate/reconcile + in-flight re-query de-dupe, Detach on the host
/// close path.
/// </summary>
public sealed partial class CommunityManageViewModel : ObservableObject
{
    private readonly ICommunityContributionsClient _client;
    private readonly CatalogLoadGate _loadGate = new();
    private int AccountGeneration => _loadGate.Generation;

    // Per-id row identity cache: the same family keeps the same
    // ContributionRowViewModel — and therefore the same bound preview
    // ImageSource — across every Apply/ListBox rebuild.
    private readonly Dictionary<string, ContributionRowViewModel> _rowCache = new(StringComparer.Ordinal);

    /// <summary>The caller's classified contributions.</summary>
    private List<ContributionView> _all = new();

    /// <summary>Id requested through <see cref="Select"/>, applied after the next
    /// list load.</summary>
    private string? _pendingSelectId;

    /// <summary>Raised on confirm-Publish. Manage passes no family.</summary>
    public event Action? PublishRequested;

    // ---------------------------------------------------------------- list phases

    /// <summary>True while the list load is running — drives the loading surface
    /// and gates the initial states.</summary>
    [ObservableProperty] private bool _isLoading = true;

    /// <summary>Localized terminal load-failure text. Cleared at the start of
    /// each list fetch.</summary>
    [ObservableProperty] private string _loadError = string.Empty;

    /// <summary>The filtered rows for the active tab — rebuilt on load and tab
    /// change (stable per-id identity).</summary>
    public ObservableCollection<ContributionRowViewModel> Rows { get; } = new();

    // ---------------------------------------------------------------- shared image cache

    /// <summary>The Contributions-scoped thumbnail loader (host-owned).
    /// Row/preview thumbnails are loaded EXPLICITLY at the assignment sites,
    /// keyed "cm:&lt;id&gt;".</summary>
    public CloudImageLoader Images { get; }

    // ---------------------------------------------------------------- detail

    /// <summary>The management detail for the selected contribution.</summary>
    public ContributionDetailViewModel Detail { get; }

    /// <summary>The signed-in user id, forwarded to <see cref="Detail"/>.</summary>
    public string CurrentUserId
    {
        get => Detail.CurrentUserId;
        set => Detail.CurrentUserId = value ?? string.Empty;
    }

    /// <summary>
    /// Fired when the detail panel asks to publish a NEW VERSION of a contribution.
    /// </summary>
    public event Action<CommunityContribution>? NewVersionRequested;

    /// <summary>
    /// Fired when the detail panel asks to upload a CORRECTED file for a refused or
    /// withdrawn submission.
    /// </summary>
    public event Action<CommunityContribution, CommunitySubmission>? CorrectedVersionRequested;

    /// <summary>
    /// Fired when the detail panel asks to resume an interrupted upload of a contribution.
    /// </summary>
    public event Action<CommunityContribution>? ResumeUploadRequested;

    /// <summary>
    /// Fired when the detail asks to show the contribution in the community catalog.
    /// </summary>
    public event Action<string>? ViewInCommunityRequested;

    public CommunityManageViewModel(ICommunityContributionsClient client, CloudImageLoader images)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        Images = images ?? throw new ArgumentNullException(nameof(images));
        _openedRefusals = SafeLoadOpenedRefusals();
        Detail = new ContributionDetailViewModel(client, new UploadManifestStore(UploadManifestStore.DefaultDirectory));
        Detail.ActionCompleted += OnDetailActionCompleted;
        Detail.RefusalOpened += OnRefusalOpened;
        Detail.NewVersionRequested += c => NewVersionRequested?.Invoke(c);
        Detail.CorrectedVersionRequested += (c, s) => CorrectedVersionRequested?.Invoke(c, s);
        Detail.ResumeUploadRequested += c => ResumeUploadRequested?.Invoke(c);
        Detail.ViewInCommunityRequested += id => ViewInCommunityRequested?.Invoke(id);
        RequestLoad();
    }

    /// <summary>
    /// Listener exceptions are logged, not rethrown, so a failing host handler cannot break the
    /// command.
    /// </summary>
    [RelayCommand]
    private void Publish()
    {
        try { PublishRequested?.Invoke(); }
        catch (Exception ex) { Log.Error(ex, "Community Manage: publish request failed"); }
    }

    /// <summary>Render-tree predicate for the non-blocking load-error banner.</summary>
    public bool HasLoadError => LoadError.Length > 0;

    /// <summary>True only for a COMPLETED, error-free load with no rows — the
    /// empty card form. Never true during loading.</summary>
    public bool IsListEmpty => !IsLoading && !HasLoadError && Rows.Count == 0;

    /// <summary>True only while a list load runs before any data has arrived —
    /// the sole surface for the loading indicator (no empty-state flicker).</summary>
    public bool ShowInitialLoading => IsLoading && !HasLoadError && _all.Count == 0;

    // ---------------------------------------------------------------- lifecycle tabs

    /// <summary>Per-tab count for the pill badges (All = every non-deleted
    /// contribution — withdrawn included).</summary>
    public int AllCount => _all.Count;
    public int PublishedCount => _all.Count(v => v.InPublished);
    public int InReviewCount => _all.Count(v => v.InReview);
    public int RejectedCount => _all.Count(v => v.InRejected);
    public int WithdrawnCount => _all.Count(v => v.InWithdrawn);

    /// <summary>Virtual TO DO count — shown INSIDE the In-review tab, no tab of
    /// its own. Never a projection of <see cref="InReviewCount"/>.</summary>
    public int ToDoCount => ContributionClassifier.ToDoCount(_all);

    [ObservableProperty]
    private ManageTab _tab = ManageTab.All;

    /// <summary>One-way tab membership exposed to the template: shared pill/row
    /// styles selected by flag.</summary>
    public bool IsTabAll => Tab == ManageTab.All;
    public bool IsTabPublished => Tab == ManageTab.Published;
    public bool IsTabInReview => Tab == ManageTab.InReview;
    public bool IsTabRejected => Tab == ManageTab.Rejected;
    public bool IsTabWithdrawn => Tab == ManageTab.Withdrawn;

    [RelayCommand]
    private void SetTab(string? key)
    {
        try
        {
            // Any unknown or null key falls back to the All tab.
            switch (key)
            {
                case "published": Tab = ManageTab.Published; break;
                case "inreview": Tab = ManageTab.InReview; break;
                case "rejected": Tab = ManageTab.Rejected; break;
                case "withdrawn": Tab = ManageTab.Withdrawn; break;
                default: Tab = ManageTab.All; break;
            }
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: set tab {Key} failed", key); }
    }

    // ---------------------------------------------------------------- hero band

    /// <summary>Hero-band tile values derived from the loaded (non-deleted) data —
    /// my-only by construction. "–" during the initial load only.</summary>
    public string BandPublishedText => ShowInitialLoading
        ? "–"
        : PublishedCount.ToString(CultureInfo.InvariantCulture);

    /// <summary>Σ downloads over ALL of my (non-deleted) contributions, compacted
    /// for the hero figure.</summary>
    public string BandDownloadsText => ShowInitialLoading
        ? "–"
        : CompactNumber.Format(ManageBandTotals.Compute(_all).Downloads);

    /// <summary>Σ likes over ALL of my (non-deleted) contributions,
    /// compacted.</summary>
    public string BandLikesText => ShowInitialLoading
        ? "–"
        : CompactNumber.Format(ManageBandTotals.Compute(_all).Likes);

    /// <summary>Gate for rendering the rating figure at all — false when no
    /// rating average exists.</summary>
    public bool BandHasRating => ManageBandTotals.Compute(_all).RatingAverage != null;

    /// <summary>The rating average, one decimal — "–" when there is none.</summary>
    public string BandRatingText
    {
        get
        {
            // Totals are recomputed on every read; a null average means no ratings, shown as "–".
            double? average = ManageBandTotals.Compute(_all).RatingAverage;
            return average == null
                ? "–"
                : average.Value.ToString("0.0", CultureInfo.InvariantCulture);
        }
    }

    // ---------------------------------------------------------------- selection

    /// <summary>The selected row (null = no actionable selection).</summary>
    [ObservableProperty]
    private ContributionRowViewModel? _selected;

    /// <summary>Id of the selected row ("" = none).</summary>
    public string SelectedFamilyId => Selected?.Id ?? string.Empty;

    private bool _detached;

    [RelayCommand]
    private void SelectRow(ContributionRowViewModel? row) => SelectCore(row?.View, userInitiated: true);

    /// <summary>
    /// Selection state write: marks the row, loads the detail and its thumbnail.
    /// </summary>
    private void SelectCore(ContributionView? view, bool userInitiated)
    {
        // RowFor may create and cache a row for a view not in the active tab; that row is selected
        // but not in Rows.
        Selected = view is null ? null : RowFor(view);
        foreach (ContributionRowViewModel row in Rows)
            row.IsSelected = row == Selected;

        Detail.Load(view, userInitiated);
        OnPropertyChanged(nameof(SelectedFamilyId));
        Detail.Preview = Selected?.Preview;
        // The clicked row's own thumbnail also renders in the detail, so load it
        // explicitly — cache-hit fast path when the row already decoded it.
        if (view is not null && !string.IsNullOrEmpty(view.Model?.ThumbnailUrl))
            LoadDetailThumbnail(view.Model.Id, view.Model.ThumbnailUrl);
    }

    /// <summary>Null-select reset (account-switch clear or disappearing
    /// selection).</summary>
    private void ClearSelectionCore()
    {
        Selected = null;
        foreach (ContributionRowViewModel row in Rows)
            row.IsSelected = false;
        Detail.Clear();
        OnPropertyChanged(nameof(SelectedFamilyId));
    }

    /// <summary>
    /// Records a family id to select and requests a list refresh; the selection is
    /// applied once the reloaded list arrives.
    /// </summary>
    public void Select(string familyId)
    {
        try
        {
            // Null and empty ids are ignored without a reload.
            familyId ??= string.Empty;
            if (familyId.Length == 0) return;
            _pendingSelectId = familyId;
            RequestLoad();
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: select {Id} failed", familyId); }
    }

    [RelayCommand] private async Task Reload() => await ReloadAsync().ConfigureAwait(true);

    public Task ReloadAsync()
    {
        RequestLoad();
        return Task.CompletedTask;
    }

    private void RequestLoad()
    {
        if (_detached)
            return;
        // A load is already in flight: the gate records the request so the running loop re-queries
        // once more, and the indicator stays up until that trailing pass ends.
        if (!_loadGate.TryBegin())
        {
            IsLoading = true;
            return;
        }
        _ = RunLoadsAsync();
    }

    private async Task RunLoadsAsync()
    {
        try
        {
            // Runs one load, then loops while the gate reports that another load was requested
            // mid-flight, so a burst of requests collapses into one trailing re-query instead of
            // overlapping fetches.
            do
            {
                await LoadOnceAsync().ConfigureAwait(true);
            }
            while (_loadGate.CompleteAndContinue() && !_detached);
        }
        catch (Exception ex)
        {
            // Aborting the gate lets a later RequestLoad begin again; without it an unexpected
            // fault would leave the gate stuck "in flight" and every request would only set
            // IsLoading. A request made meanwhile runs now.
            _loadGate.Abort();
            IsLoading = false;
            Log.Error(ex, "Community Manage: load loop failed");
            if (_loadGate.IsPending) RequestLoad();
        }
    }

    private async Task LoadOnceAsync()
    {
        // Captures the gate generation before the await; an account switch or Detach invalidates
        // the gate, and the result for the old generation is then dropped, not applied.
        int gen = AccountGeneration;
        IsLoading = true;
        LoadError = string.Empty;
        try
        {
            IReadOnlyList<CommunityContribution> list = await _client.ListAsync(default).ConfigureAwait(true);
            // A stale response (generation moved on) must not touch _all, Rows or the selection,
            // because those now belong to the next account or a closed screen.
            if (!_loadGate.IsCurrent(gen))
                return;
            ApplyList(list ?? Array.Empty<CommunityContribution>());
        }
        catch (Exception ex)
        {
            // Stale failures are swallowed silently so an old account's error never shows as a
            // banner for the new one.
            if (!_loadGate.IsCurrent(gen))
                return;
            Log.Error(ex, "Community Manage: list load failed");
            LoadError = CloudText.L("MfgW_LoadError");
        }
        finally
        {
            // Only the current generation may lower IsLoading; a stale pass finishing late would
            // otherwise hide the indicator of the load that superseded it.
            if (_loadGate.IsCurrent(gen))
                IsLoading = false;
        }
    }

    /// <summary>
    /// Snapshot order matters: FilteredViews and SelectedFamilyId both read state that the lines
    /// below replace, so they must be taken first.
    /// </summary>
    private void ApplyList(IReadOnlyList<CommunityContribution> list)
    {
        // PRE-LOAD snapshot for the reconcile: the ordered visible-slice ids and
        // the selected id, BEFORE either is rewritten below.
        List<string> previousOrder = FilteredViews().Select(v => v.Model?.Id ?? string.Empty).ToList();
        string previousSelectedId = SelectedFamilyId;
        _all = ContributionClassifier.ClassifyAll(list, _openedRefusals).ToList();
        // Reconcile the per-id row cache: a removed row must not remain reachable.
        var liveIds = new HashSet<string>(
            _all.Where(v => v.Model?.Id is not null).Select(v => v.Model!.Id), StringComparer.Ordinal);
        // The keys are copied with ToList before removal because a Dictionary cannot be changed
        // while enumerated.
        foreach (string staleId in _rowCache.Keys.Where(id => !liveIds.Contains(id)).ToList())
            _rowCache.Remove(staleId);
        // Rows are rebuilt before the selection is reconciled so SelectCore marks IsSelected on
        // the final row set.
        RebuildRows();
        RaiseCounts();
        ReconcileSelection(previousOrder, previousSelectedId);
    }

    private void RebuildRows()
    {
        Rows.Clear();
        foreach (ContributionView v in FilteredViews())
            Rows.Add(RowFor(v));
        foreach (ContributionRowViewModel row in Rows)
            row.IsSelected = row == Selected;
        OnPropertyChanged(nameof(IsListEmpty));
        OnPropertyChanged(nameof(ShowInitialLoading));
    }

    private IEnumerable<ContributionView> FilteredViews() => Tab switch
    {
        ManageTab.Published => _all.Where(v => v.InPublished),
        ManageTab.InReview => _all.Where(v => v.InReview),
        ManageTab.Rejected => _all.Where(v => v.InRejected),
        ManageTab.Withdrawn => _all.Where(v => v.InWithdrawn),
        _ => _all,
    };

    private ContributionRowViewModel RowFor(ContributionView v)
    {
        string id = v.Model?.Id ?? string.Empty;
        // A cached row is refreshed in place instead of replaced, keeping its bound Preview image
        // and avoiding a second thumbnail request. Rows with an empty id are never cached, so each
        // load builds a fresh one for them.
        if (id.Length > 0 && _rowCache.TryGetValue(id, out ContributionRowViewModel? cached))
        {
            cached.Apply(v);
            return cached;
        }
        var row = new ContributionRowViewModel(v, r => SelectCore(r.View, userInitiated: true));
        if (id.Length > 0)
            _rowCache[id] = row;
        // The thumbnail is requested only when the row is first created; cache hits reuse the
        // image already loaded.
        LoadRowThumbnail(row);
        return row;
    }

    /// <summary>Explicit row-thumb load. Account-generation-guarded; terminal
    /// states leave the placeholder art in place.</summary>
    private void LoadRowThumbnail(ContributionRowViewModel row)
    {
        if (row is null || string.IsNullOrEmpty(row.ThumbnailUrl)) return;
        int gen = AccountGeneration;
        string id = row.Id;
        // The key "cm:<id>" is shared with the detail load, so the detail preview of a row already
        // loaded hits the same cache entry. The cancel callback drops results once the account
        // generation changes.
        Images.Load("cm:" + id, row.ThumbnailUrl, 96,
            img => row.Preview = img,
            () => gen != AccountGeneration);
    }

    /// <summary>Explicit detail-thumb load, applied only while the detail still
    /// shows the same family id.</summary>
    private void LoadDetailThumbnail(string id, string url)
    {
        int gen = AccountGeneration;
        Images.Load("cm:" + id, url, 96,
            img => { if (Detail.FamilyId == id) Detail.Preview = img; },
            () => gen != AccountGeneration);
    }

    /// <summary>
    /// After a list load: applies a pending requested selection, else keeps the
    /// previously selected family, else falls back to a neighbour from the
    /// pre-load visible order, else clears the selection.
    /// </summary>
    private void ReconcileSelection(IReadOnlyList<string> previousOrder, string previousSelectedId)
    {
        // Order of precedence: an explicit Select request wins, then the same family kept, then a
        // neighbour from the old visible order, then no selection. The pending id is consumed
        // once, even when that family is not in the new list.
        if (!string.IsNullOrEmpty(_pendingSelectId))
        {
            string requestedId = _pendingSelectId;
            _pendingSelectId = null;
            ContributionView? requested = _all.FirstOrDefault(v => v.Model?.Id == requestedId);
            if (requested is not null)
            {
                // A requested selection counts as user-initiated; keeping or falling back is not,
                // so Detail.Load can tell the two apart.
                SelectCore(requested, userInitiated: true);
                return;
            }
        }
        if (string.IsNullOrEmpty(previousSelectedId))
            return;
        // The survivor is looked up in all contributions, not the active tab, so a family that
        // moved to another lifecycle stays selected even if its row is no longer visible.
        ContributionView? survivor = _all.FirstOrDefault(v => v.Model?.Id == previousSelectedId);
        if (survivor is not null)
        {
            SelectCore(survivor, userInitiated: false);
            return;
        }
        var visibleIds = new HashSet<string>(
            FilteredViews().Where(v => v.Model?.Id is not null).Select(v => v.Model!.Id), StringComparer.Ordinal);
        // The fallback runs against the pre-load order, but only ids still visible in the active
        // tab qualify, so the new selection is always a row on screen.
        string? fallbackId = ManageSelectionFallback.Resolve(previousOrder, previousSelectedId, visibleIds.Contains);
        ContributionView? fallback = fallbackId is null ? null : _all.FirstOrDefault(v => v.Model?.Id == fallbackId);
        if (fallback is not null)
        {
            SelectCore(fallback, userInitiated: false);
            return;
        }
        ClearSelectionCore();
    }

    // Opened refusals (first-open state) — owned by the signed-in USER:
    // persisted on disk and applied through the classifier.
    private HashSet<string> _openedRefusals;

    /// <summary>
    /// async void because it is an event handler; the try/catch keeps a faulted reload from
    /// reaching the dispatcher.
    /// </summary>
    private async void OnDetailActionCompleted()
    {
        try
        {
            await ReloadAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: reload after action failed"); }
    }

    private void OnRefusalOpened(string submissionId)
    {
        try
        {
            // Persist for THIS user, reclassify, push into the cached rows, and
            // recompute the counts.
            _openedRefusals = CommunityOpenedRefusals.MarkOpened(submissionId, _openedRefusals);
            // Reclassifies from the existing models only, with no fetch, so opening a refusal
            // updates the TO DO bucket and counts at once. Rows is not rebuilt, so tab membership
            // refreshes on the next load or tab change.
            _all = ContributionClassifier.ClassifyAll(_all.Select(v => v.Model), _openedRefusals).ToList();
            foreach (ContributionRowViewModel row in _rowCache.Values)
            {
                ContributionView? fresh = _all.FirstOrDefault(x => x.Model?.Id == row.Id);
                if (fresh is not null) row.Apply(fresh);
            }
            RaiseCounts();
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: mark refusal opened failed"); }
    }

    /// <summary>
    /// Clears every per-user surface on an account switch — the previous
    /// account's contributions, selection and detail state must not leak to the
    /// next one. STA main thread.
    /// </summary>
    public void ResetForAccountChange()
    {
        try
        {
            // Invalidating first makes any in-flight load for the previous account stale before
            // its state is cleared.
            _loadGate.Invalidate();
            _all = new List<ContributionView>();
            _rowCache.Clear();
            Rows.Clear();
            _pendingSelectId = null;
            // Runs after Rows.Clear so no old row is left marked selected, and after the pending
            // id is cleared so the next load cannot select a previous-account family.
            ClearSelectionCore();
            LoadError = string.Empty;
            IsLoading = false;
            // Images are keyed only by contribution id, so the cache is emptied to keep one
            // account's thumbnails from serving another.
            Images.Clear();
            RaiseCounts();
            OnPropertyChanged(nameof(IsListEmpty));
            OnPropertyChanged(nameof(ShowInitialLoading));
        }
        catch (Exception ex) { Log.Error(ex, "Community Manage: account-change reset failed"); }
    }

    /// <summary>Called on the host close path — stop listening; settle any
    /// in-flight indicator and invalidate its pending reloads. Idempotent.</summary>
    public void Detach()
    {
        // Repeat calls return here, so handlers are unsubscribed once. _detached also stops
        // RequestLoad and ends the load loop.
        if (_detached) return;
        _detached = true;
        try
        {
            _loadGate.Invalidate();
            Detail.ActionCompleted -= OnDetailActionCompleted;
            Detail.RefusalOpened -= OnRefusalOpened;
            IsLoading = false;
        }
        catch (Exception ex) { Log.Warning(ex, "Community Manage: detach failed"); }
    }

    /// <summary>Opened-refusals load fault-guarded — a corrupt/unreadable file
    /// must DEGRADE to an empty set, never take the screen down.</summary>
    private static HashSet<string> SafeLoadOpenedRefusals()
    {
        try { return CommunityOpenedRefusals.Load(); }
        catch (Exception ex)
        {
            Log.Warning(ex, "Community Manage: opened-refusals load failed");
            return new HashSet<string>(StringComparer.Ordinal);
        }
    }

    private void RaiseCounts()
    {
        OnPropertyChanged(nameof(AllCount));
        OnPropertyChanged(nameof(PublishedCount));
        OnPropertyChanged(nameof(InReviewCount));
        OnPropertyChanged(nameof(RejectedCount));
        OnPropertyChanged(nameof(WithdrawnCount));
        OnPropertyChanged(nameof(ToDoCount));
        OnPropertyChanged(nameof(BandPublishedText));
        OnPropertyChanged(nameof(BandDownloadsText));
        OnPropertyChanged(nameof(BandLikesText));
        OnPropertyChanged(nameof(BandHasRating));
        OnPropertyChanged(nameof(BandRatingText));
    }

    /// <summary>
    /// Live UI-language switch: re-resolves every displayed row and the detail
    /// strings so the screen RETRANSLATES without an account switch, refresh, or
    /// restart. Nothing is rebuilt and no request is issued. STA main thread.
    /// </summary>
    public void RaiseLocalized()
    {
        try
        {
            foreach (ContributionRowViewModel row in Rows)
                row.RaiseLocalized();
            Detail.RaiseLocalized();
        }
        catch (Exception ex) { Log.Warning(ex, "Community Manage: live language refresh failed"); }
    }

    /// <summary>
    /// The band texts depend on ShowInitialLoading, so a loading or error change must raise them
    /// too.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsListEmpty));
        OnPropertyChanged(nameof(ShowInitialLoading));
        RaiseCounts();
    }

    partial void OnLoadErrorChanged(string value)
    {
        OnPropertyChanged(nameof(HasLoadError));
        OnPropertyChanged(nameof(ShowInitialLoading));
        RaiseCounts();
    }

    /// <summary>
    /// A tab change rebuilds the rows from cached row view models, so no request is issued and
    /// images are kept.
    /// </summary>
    partial void OnTabChanged(ManageTab value)
    {
        RebuildRows();
        OnPropertyChanged(nameof(IsListEmpty));
        OnPropertyChanged(nameof(ShowInitialLoading));
        OnPropertyChanged(nameof(IsTabAll));
        OnPropertyChanged(nameof(IsTabPublished));
        OnPropertyChanged(nameof(IsTabInReview));
        OnPropertyChanged(nameof(IsTabRejected));
        OnPropertyChanged(nameof(IsTabWithdrawn));
    }
}
