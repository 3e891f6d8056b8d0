/*
 * Loads community contribution statistics for the chosen period and family scope through the
 * client, then turns them into observable text, bars, rows and flags for a dashboard view.
 * Changing Period or ScopeFamilyId calls RequestLoad, which starts RunLoadsAsync through _loadGate
 * unless the view-model is detached. That loop repeats LoadOnceAsync while the gate asks for
 * another pass. Each pass captures the gate generation, period and scope, and drops its result if
 * any of them changed before the call returned. Otherwise Apply stores the stats and
 * RenderFromStats rebuilds every displayed value from _stats. Only unscoped loads refresh the
 * family cache and scope list, and ResetForAccountChange and Detach invalidate the gate so that
 * pending results are ignored.
 */
#nullable enable
namespace SmartBrowse.UI.ViewModels.Community;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Shared.Cloud;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

/// <summary>View-model for the user's community contribution statistics dashboard.</summary>
public sealed partial class CommunityDashboardViewModel : ObservableObject
{
    /// <summary>
    /// Upper bound passed to DashboardChart.LabelIndices; only bars whose index is returned there
    /// get ShowDateLabel set, so long series do not crowd the axis.
    /// </summary>
    private const int MaxChartLabels = 7;

    private readonly ICommunityContributionsClient _client;
    /// <summary>
    /// Coordinates RequestLoad, RunLoadsAsync, LoadOnceAsync, the account reset and Detach; its
    /// Generation lets a finished request tell whether it still counts.
    /// </summary>
    private readonly CatalogLoadGate _loadGate = new();

    /// <summary>
    /// Last applied stats, read by RenderFromStats and ReplyToUnanswered; Apply replaces a null
    /// result with an empty instance.
    /// </summary>
    private CommunityStats _stats = new();
    /// <summary>
    /// Families from the last unscoped load, kept while a single family is scoped so the scope
    /// list, HasAnyFamily and the advice still cover every family.
    /// </summary>
    private IReadOnlyList<CommunityStatsFamily> _allFamiliesCache = Array.Empty<CommunityStatsFamily>();
    /// <summary>
    /// Set once by Detach; it stops RequestLoad from starting work and ends the load loop after its
    /// current pass.
    /// </summary>
    private bool _detached;
    /// <summary>
    /// Set by the first applied result and cleared on account change; it separates the initial
    /// spinner from the empty and content states.
    /// </summary>
    private bool _hasLoadedOnce;
    /// <summary>
    /// Total caption that SetHoveredBar restores when the pointer leaves the chart.
    /// </summary>
    private string _defaultChartCaption = string.Empty;
    private DashboardBarPoint? _hoveredBar;

    /// <summary>
    /// The generated setter calls OnPeriodChanged only when the value actually differs, so picking
    /// the current period again does not reload.
    /// </summary>
    [ObservableProperty]
    private StatsPeriod _period = StatsPeriod.Days30;

    public ObservableCollection<DashboardScopeItem> ScopeItems { get; } = new();

    /// <summary>
    /// Empty means all families, and the client then receives null as the scope.
    /// </summary>
    [ObservableProperty]
    private string _scopeFamilyId = string.Empty;

    /// <summary>
    /// Starts true because the constructor requests a load straight away.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading = true;

    [ObservableProperty]
    private string _loadError = string.Empty;

    public ObservableCollection<DashboardBarPoint> Bars { get; } = new();

    [ObservableProperty]
    private string _chartCaption = string.Empty;

    [ObservableProperty]
    private string _myVersionsTitle = string.Empty;

    public ObservableCollection<DashboardVersionBar> MyVersionBars { get; } = new();

    public ObservableCollection<DashboardVersionBar> CommunityVersionBars { get; } = new();

    [ObservableProperty]
    private bool _hasAdvice;

    [ObservableProperty]
    private string _adviceText = string.Empty;

    public ObservableCollection<DashboardFamilyRow> FamilyRows { get; } = new();

    public ObservableCollection<DashboardFeedbackRow> FeedbackRows { get; } = new();

    [ObservableProperty]
    private bool _hasUnanswered;

    [ObservableProperty]
    private string _unansweredText = string.Empty;

    [ObservableProperty]
    private string _downloadsValueText = "0";

    [ObservableProperty]
    private bool _hasDownloadsDelta;

    [ObservableProperty]
    private string _downloadsDeltaText = string.Empty;

    [ObservableProperty]
    private string _likesValueText = "0";

    [ObservableProperty]
    private bool _hasLikesDelta;

    [ObservableProperty]
    private string _likesDeltaText = string.Empty;

    [ObservableProperty]
    private string _savesValueText = "0";

    [ObservableProperty]
    private bool _hasSavesDelta;

    [ObservableProperty]
    private string _savesDeltaText = string.Empty;

    /// <summary>
    /// A dash is shown until stats with at least one rating are rendered.
    /// </summary>
    [ObservableProperty]
    private string _ratingValueText = "–";

    [ObservableProperty]
    private string _ratingCountText = string.Empty;

    public CommunityDashboardViewModel(ICommunityContributionsClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        // Creating the view-model immediately issues a stats request with the 30-day, all-families
        // defaults.
        RequestLoad();
    }

    public event Action? PublishRequested;

    public event Action<string>? ManageRequested;

    public event Action<string>? OpenFamilyOnCommentsRequested;

    public bool IsPeriod7 => Period == StatsPeriod.Days7;

    public bool IsPeriod30 => Period == StatsPeriod.Days30;

    public bool IsPeriod12 => Period == StatsPeriod.Months12;

    partial void OnPeriodChanged(StatsPeriod value)
    {
        RaisePeriodFlags();
        RequestLoad();
    }

    partial void OnScopeFamilyIdChanged(string value)
    {
        UpdateScopeSelection();
        RequestLoad();
    }

    /// <summary>
    /// ShowInitialLoading depends on IsLoading but is computed, so its change is raised by hand.
    /// </summary>
    partial void OnIsLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowInitialLoading));
    }

    /// <summary>
    /// HasLoadError feeds all four computed visibility flags, so each is re-raised whenever the
    /// error text changes.
    /// </summary>
    partial void OnLoadErrorChanged(string value)
    {
        OnPropertyChanged(nameof(HasLoadError));
        OnPropertyChanged(nameof(ShowEmptyNoFamily));
        OnPropertyChanged(nameof(ShowContent));
        OnPropertyChanged(nameof(ShowInitialLoading));
    }

    private void RaisePeriodFlags()
    {
        OnPropertyChanged(nameof(IsPeriod7));
        OnPropertyChanged(nameof(IsPeriod30));
        OnPropertyChanged(nameof(IsPeriod12));
    }

    [RelayCommand]
    private void SetPeriod(string? key)
    {
        try
        {
            // Any key other than "7d" or "12m", including null, selects 30 days; for example "30d"
            // gives Days30.
            Period = key switch { "7d" => StatsPeriod.Days7, "12m" => StatsPeriod.Months12, _ => StatsPeriod.Days30 };
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Community Dashboard: set period {Key} failed", key);
        }
    }

    [RelayCommand]
    private void SelectScope(string? familyId)
    {
        try
        {
            // Null is treated as empty, which selects the all-families scope.
            ScopeFamilyId = familyId ?? string.Empty;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Community Dashboard: select scope {Id} failed", familyId);
        }
    }

    private void UpdateScopeSelection()
    {
        foreach (var item in ScopeItems)
        {
            // Ordinal match against ScopeFamilyId; the "All" item has an empty Id, so it is
            // selected exactly when no family is scoped.
            item.IsSelected = string.Equals(item.Id, ScopeFamilyId, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// True only before the first applied result; later reloads keep the old content on screen
    /// instead of the spinner.
    /// </summary>
    public bool ShowInitialLoading => IsLoading && !_hasLoadedOnce && !HasLoadError;

    public bool HasLoadError => LoadError.Length > 0;

    public bool HasAnyFamily => _allFamiliesCache.Count > 0;

    /// <summary>
    /// ShowEmptyNoFamily and ShowContent exclude each other; both are false before the first result
    /// and while an error is shown.
    /// </summary>
    public bool ShowEmptyNoFamily => _hasLoadedOnce && !HasLoadError && !HasAnyFamily;

    public bool ShowContent => _hasLoadedOnce && !HasLoadError && HasAnyFamily;

    // ---- Commands ----

    [RelayCommand]
    private void Publish()
    {
        try
        {
            PublishRequested?.Invoke();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Community Dashboard: publish request failed");
        }
    }

    [RelayCommand]
    private void OpenManage(string? familyId)
    {
        try
        {
            // Null or empty ids are ignored without raising the event.
            if (!string.IsNullOrEmpty(familyId))
                ManageRequested?.Invoke(familyId);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Community Dashboard: open Manage failed for {Id}", familyId);
        }
    }

    [RelayCommand]
    private void OpenFeedbackFamily(string? familyId)
    {
        try
        {
            if (!string.IsNullOrEmpty(familyId))
                OpenFamilyOnCommentsRequested?.Invoke(familyId);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Community Dashboard: open family from feedback failed for {Id}", familyId);
        }
    }

    /// <summary>Reply-to-unanswered → opens the family's editor on its Comments tab.</summary>
    [RelayCommand]
    private void ReplyToUnanswered()
    {
        try
        {
            // Only the first unanswered item is used; null stats, a null Unanswered or an empty
            // list raise nothing.
            var items = _stats?.Unanswered?.Items;
            var familyId = items is { Count: > 0 } ? items[0].FamilyId : string.Empty;
            if (!string.IsNullOrEmpty(familyId))
                OpenFamilyOnCommentsRequested?.Invoke(familyId);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Community Dashboard: reply-to-unanswered navigation failed");
        }
    }

    [RelayCommand]
    private async Task Reload()
    {
        await ReloadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Returns an already completed task, so awaiting it does not wait for the stats to arrive.
    /// </summary>
    public Task ReloadAsync()
    {
        RequestLoad();
        return Task.CompletedTask;
    }

    private void RequestLoad()
    {
        // Once Detach has run, no load starts.
        if (_detached)
            return;
        // When the gate refuses to begin, no second loop is started; IsLoading is set so the view
        // shows activity, and the running loop's CompleteAndContinue decides whether another pass
        // follows.
        if (!_loadGate.TryBegin())
        {
            IsLoading = true;
            return;
        }

        // Fire-and-forget: RunLoadsAsync catches its own exceptions.
        _ = RunLoadsAsync();
    }

    private async Task RunLoadsAsync()
    {
        try
        {
            // Runs one pass, then asks the gate whether another request arrived meanwhile,
            // stopping early if the view-model was detached.
            do
            {
                await LoadOnceAsync().ConfigureAwait(true);
            } while (_loadGate.CompleteAndContinue() && !_detached);
        }
        catch (Exception ex)
        {
            // Releases the gate after an unexpected failure so later RequestLoad calls can start a
            // new loop instead of being treated as queued; a request made meanwhile runs now.
            _loadGate.Abort();
            IsLoading = false;
            Serilog.Log.Error(ex, "Community Dashboard: load loop failed");
            // A request left pending when the loop failed is started now as a fresh loop.
            if (_loadGate.IsPending) RequestLoad();
        }
    }

    private async Task LoadOnceAsync()
    {
        // Captured before the await so the result can be compared against the state at the moment
        // it arrives.
        var gen = _loadGate.Generation;
        var period = Period;
        var scopeId = ScopeFamilyId;
        IsLoading = true;
        // Clearing the error makes HasLoadError false, so before the first success the spinner can
        // show again during a retry.
        LoadError = string.Empty;
        try
        {
            var stats = await _client.GetStatsAsync(period, string.IsNullOrEmpty(scopeId) ? null : scopeId)
                .ConfigureAwait(true);
            // A reset or Detach invalidated the gate while the request was in flight, so the
            // result is dropped.
            if (!_loadGate.IsCurrent(gen))
                return;
            // The user changed the period or scope during the await, and that change itself called
            // RequestLoad. For example, choosing 7d while a 30d request is running discards the
            // 30d result.
            if (period != Period || scopeId != ScopeFamilyId)
                return;
            Apply(stats, scopeId);
        }
        catch (Exception ex)
        {
            // Failures of stale requests are not logged or shown.
            if (!_loadGate.IsCurrent(gen))
                return;
            Serilog.Log.Error(ex, "Community Dashboard: stats load failed");
            LoadError = CloudText.L("MfgW_LoadError");
        }
        finally
        {
            // Only the current generation clears IsLoading, so a stale pass cannot hide the busy
            // state of a newer one.
            if (_loadGate.IsCurrent(gen))
                IsLoading = false;
        }
    }

    private void Apply(CommunityStats stats, string scopeId)
    {
        _stats = stats ?? new CommunityStats();
        _hasLoadedOnce = true;

        // The Families of a scoped result are not used for the cache, so the scope list keeps
        // every family while one is selected.
        if (string.IsNullOrEmpty(scopeId))
        {
            _allFamiliesCache = _stats.Families ?? Array.Empty<CommunityStatsFamily>();
            RebuildScopeItems();
        }

        RenderFromStats();
    }

    private void RebuildScopeItems()
    {
        // Rebuilds the list with the "All" item first (empty Id), then one item per cached family,
        // and then reapplies the current selection to the new items.
        ScopeItems.Clear();
        ScopeItems.Add(new DashboardScopeItem(string.Empty, CloudText.L("Comm_Dash_ScopeAll")));
        foreach (var f in _allFamiliesCache)
        {
            ScopeItems.Add(new DashboardScopeItem(f.Id ?? string.Empty, f.Name ?? string.Empty));
        }

        UpdateScopeSelection();
    }

    private void RenderFromStats()
    {
        var stats = _stats ?? new CommunityStats();
        var kpis = stats.Kpis ?? new CommunityStatsKpis();
        var culture = System.Globalization.CultureInfo.CurrentUICulture;

        DownloadsValueText = CompactNumber.Format(kpis.Downloads);
        // A null percentage hides the delta badge and leaves its text empty.
        var downloadsDelta = StatsDelta.Percent(kpis.Downloads, kpis.DownloadsPrev);
        HasDownloadsDelta = downloadsDelta.HasValue;
        DownloadsDeltaText = downloadsDelta.HasValue ? FormatDelta(downloadsDelta.Value) : string.Empty;

        LikesValueText = CompactNumber.Format(kpis.Likes);
        var likesDelta = StatsDelta.Percent(kpis.Likes, kpis.LikesPrev);
        HasLikesDelta = likesDelta.HasValue;
        LikesDeltaText = likesDelta.HasValue ? FormatDelta(likesDelta.Value) : string.Empty;

        SavesValueText = CompactNumber.Format(kpis.Saves);
        var savesDelta = StatsDelta.Percent(kpis.Saves, kpis.SavesPrev);
        HasSavesDelta = savesDelta.HasValue;
        SavesDeltaText = savesDelta.HasValue ? FormatDelta(savesDelta.Value) : string.Empty;

        // The average is shown with one decimal in invariant culture, for example 4.333 gives
        // "4.3"; a dash is shown when there are no ratings, whatever the average holds.
        RatingValueText = kpis.RatingCount > 0
            ? kpis.RatingAverage.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
            : "–";
        RatingCountText = CloudText.LF("Cloud_RatingsCount", kpis.RatingCount);

        BuildBars(stats, culture);

        MyVersionsTitle = CloudText.LF("Comm_Dash_MyVersionsTitleFmt", PeriodShortLabel());
        FillVersionBars(MyVersionBars, stats.MyByRevitVersion);
        FillVersionBars(CommunityVersionBars, stats.CommunityByRevitVersion);

        // Compares the Revit versions of all cached families with the community counts (cast to
        // int); a null result hides the advice.
        var advice = CommunityAdvice.Compute(
            _allFamiliesCache.Select(f => f.RevitVersion),
            (stats.CommunityByRevitVersion ?? Array.Empty<CommunityRevitVersionCount>())
                .Select(r => (r.Version, (int)r.Count)));
        HasAdvice = advice is not null;
        AdviceText = advice is null
            ? string.Empty
            : CloudText.LF("Comm_Dash_Advice", advice.FamilyCount, advice.Year, advice.Percent);

        BuildFamilyRows(stats);
        BuildFeedback(stats);

        // These flags depend on _hasLoadedOnce and the cache, which are not observable, so they
        // are raised here after every render.
        OnPropertyChanged(nameof(HasAnyFamily));
        OnPropertyChanged(nameof(ShowEmptyNoFamily));
        OnPropertyChanged(nameof(ShowContent));
        OnPropertyChanged(nameof(ShowInitialLoading));
    }

    private static string FormatDelta(int percent)
    {
        // Non-negative values get an explicit plus sign and negatives keep their own minus sign:
        // 12 gives "+12%", 0 gives "+0%", -5 gives "-5%".
        return (percent >= 0 ? "+" : string.Empty) + percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    private string PeriodShortLabel()
    {
        return Period switch
        {
            StatsPeriod.Days7 => CloudText.L("Comm_Dash_Period7d"),
            StatsPeriod.Months12 => CloudText.L("Comm_Dash_Period12m"),
            _ => CloudText.L("Comm_Dash_Period30d"),
        };
    }

    /// <summary>Called by the View while the chart pointer hovers a bar (or leaves with null).</summary>
    public void SetHoveredBar(DashboardBarPoint? point)
    {
        // Passing null restores the total caption built by BuildBars.
        _hoveredBar = point;
        ChartCaption = point?.HoverText ?? _defaultChartCaption;
    }

    private void BuildBars(CommunityStats s, System.Globalization.CultureInfo culture)
    {
        var series = s.Series ?? Array.Empty<CommunityStatsSeriesPoint>();
        // Heights are normalized from the raw counts; the index guard below falls back to 0 if
        // fewer heights come back than points.
        var heights = DashboardChart.NormalizeHeights(series.Select(p => p.Count).ToList());
        var indices = DashboardChart.LabelIndices(series.Count, MaxChartLabels);
        var indexSet = new HashSet<int>(indices);

        Bars.Clear();
        // Summed as long so large series do not overflow; for example counts 3, 0 and 5 give a
        // total of 8 for the default caption.
        long total = 0;
        for (var i = 0; i < series.Count; i++)
        {
            var p = series[i];
            total += p.Count;
            Bars.Add(new DashboardBarPoint
            {
                Date = p.Date,
                Count = p.Count,
                HeightFraction = i < heights.Count ? heights[i] : 0d,
                DateLabel = DashboardChart.AxisLabel(p.Date, s.Bucket, culture),
                ShowDateLabel = indexSet.Contains(i),
                HoverText = CloudText.LF(
                    "Comm_Dash_ChartHoverFmt",
                    DashboardChart.BucketLabel(p.Date, s.Bucket, culture),
                    p.Count.ToString(culture)),
            });
        }

        _defaultChartCaption = CloudText.LF("Comm_Dash_ChartTotalFmt", CompactNumber.Format(total));
        // The bars were just rebuilt, so any hovered bar is gone and the caption resets to the
        // total.
        _hoveredBar = null;
        ChartCaption = _defaultChartCaption;
    }

    private void FillVersionBars(ObservableCollection<DashboardVersionBar> target, IReadOnlyList<CommunityRevitVersionCount>? rows)
    {
        target.Clear();
        rows ??= Array.Empty<CommunityRevitVersionCount>();
        var fractions = DashboardChart.NormalizeHeights(rows.Select(r => r.Count).ToList());
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            target.Add(new DashboardVersionBar
            {
                Label = r.Version == "unknown" ? CloudText.L("Comm_Dash_VersionUnknown") : r.Version,
                ValueText = CompactNumber.Format(r.Count),
                Fraction = i < fractions.Count ? fractions[i] : 0d,
            });
        }
    }

    public bool HasFamilyRows => FamilyRows.Count > 0;

    private void BuildFamilyRows(CommunityStats s)
    {
        FamilyRows.Clear();
        var families = s.Families ?? Array.Empty<CommunityStatsFamily>();
        // Each family's share is its downloads over the total: 30 and 10 give 0.75 and 0.25. A
        // zero total gives every row 0 instead of dividing by zero.
        var totalDownloads = families.Sum(f => f.DownloadsPeriod);
        foreach (var f in families)
        {
            var share = totalDownloads > 0 ? (double)f.DownloadsPeriod / totalDownloads : 0d;
            FamilyRows.Add(new DashboardFamilyRow
            {
                Id = f.Id,
                Name = f.Name,
                DownloadsText = CompactNumber.Format(f.DownloadsPeriod),
                RatingText = f.RatingCount > 0
                    ? f.RatingAverage.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                    : "–",
                ShareFraction = share,
            });
        }

        // HasFamilyRows is computed from the collection count, so it is raised after the rebuild.
        OnPropertyChanged(nameof(HasFamilyRows));
    }

    public bool HasFeedback => FeedbackRows.Count > 0;

    private void BuildFeedback(CommunityStats s)
    {
        FeedbackRows.Clear();
        foreach (var item in s.RecentFeedback ?? Array.Empty<CommunityFeedbackItem>())
        {
            // Null feedback entries are skipped.
            if (item is null)
                continue;
            // Rating entries go in with the comment flag false, text built from the stars (0 when
            // missing) and the family name, and an empty body. Comment entries use the author,
            // falling back to a localized placeholder, together with the body.
            if (item.IsRating)
            {
                FeedbackRows.Add(new DashboardFeedbackRow(
                    item.FamilyId,
                    false,
                    CloudText.LF("Comm_Dash_FeedbackRating", item.Stars ?? 0, item.FamilyName),
                    string.Empty,
                    CloudText.Ago(item.CreatedAt)));
            }
            else
            {
                var author = string.IsNullOrEmpty(item.AuthorName)
                    ? CloudText.L("Comm_Dash_UnknownAuthor")
                    : item.AuthorName;
                FeedbackRows.Add(new DashboardFeedbackRow(
                    item.FamilyId,
                    true,
                    author,
                    item.Body ?? string.Empty,
                    CloudText.Ago(item.CreatedAt)));
            }
        }

        OnPropertyChanged(nameof(HasFeedback));

        var unanswered = s.Unanswered ?? new CommunityUnanswered();
        // The unanswered banner shows only for a positive count.
        HasUnanswered = unanswered.Count > 0;
        UnansweredText = unanswered.Count > 0
            ? CloudText.LF("Comm_Dash_UnansweredFmt", unanswered.Count)
            : string.Empty;
    }

    public void ResetForAccountChange()
    {
        try
        {
            // Invalidating the gate first ensures that a request still in flight for the previous
            // account cannot be applied.
            _loadGate.Invalidate();
            _stats = new CommunityStats();
            _allFamiliesCache = Array.Empty<CommunityStatsFamily>();
            _hasLoadedOnce = false;
            _hoveredBar = null;
            // Backing fields are written directly to skip the change hooks, which would call
            // RequestLoad; the notifications are raised by hand right after. No new load is
            // started here.
            _period = StatsPeriod.Days30;
            _scopeFamilyId = string.Empty;
            OnPropertyChanged(nameof(Period));
            OnPropertyChanged(nameof(ScopeFamilyId));
            RaisePeriodFlags();
            ScopeItems.Clear();
            // Rendering the empty stats clears every KPI, chart, row and banner from the previous
            // account.
            RenderFromStats();
            LoadError = string.Empty;
            IsLoading = false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Community Dashboard: account-change reset failed");
        }
    }

    public void RaiseLocalized()
    {
        try
        {
            // Re-renders every localized string from the cached _stats without a new request.
            // Family names come from the data, so only the "All" item needs its name refreshed.
            RenderFromStats();

            // The "All" scope item caches its label — refresh it.
            if (ScopeItems.Count > 0 && ScopeItems[0].Id.Length == 0)
                ScopeItems[0].Name = CloudText.L("Comm_Dash_ScopeAll");
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Community Dashboard: live language refresh failed");
        }
    }

    public void Detach()
    {
        // Repeated calls do nothing; the first one invalidates the gate so that pending results
        // are discarded and no further loads start.
        if (_detached)
            return;
        _detached = true;
        try
        {
            _loadGate.Invalidate();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Community Dashboard: detach failed");
        }
    }
}
