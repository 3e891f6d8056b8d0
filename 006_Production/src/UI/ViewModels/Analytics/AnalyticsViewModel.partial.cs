/*
 * Fetches analytics for one project and period from an IAnalyticsSource and turns them into
 * display strings and bound collections for a statistics section. Load stores the project id and
 * starts a fetch. Any change to Period also starts a fetch, whether it comes from SetPeriod,
 * CyclePeriod or the setter. Results are applied on the dispatcher captured at construction, and
 * only if the project and period still match those of the request. RebuildLocalizedContent
 * rebuilds every label from the cached data without refetching. ResetForAccountChange puts all
 * state back to its defaults.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Serilog;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Production.Models;
using Production.Services.Data;

namespace Production.UI.ViewModels.Analytics;

/// <summary>
/// Section Statistiques du projet : compteurs, ancienneté des sujets, répartition par
/// statut et priorité, avancement des sessions, sur la période choisie.
/// </summary>
public sealed partial class AnalyticsViewModel : SectionViewModelBase
{
    private readonly IAnalyticsSource _source;
    private readonly IClock _clock;
    private Guid _projectId;
    private BcfAnalytics? _data;
    [ObservableProperty] private AnalyticsPeriod _period;
    /// <summary>
    /// Dispatcher of the thread that builds the view model. LoadAsync sends results to it so the
    /// bound collections change on that thread.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    /// <summary>
    /// Guard that stops RebuildCore from re-entering itself while it is already filling the
    /// collections.
    /// </summary>
    private bool _rebuildingLocalizedContent;

    /// <summary>
    /// These are computed from _data, so every place that changes _data raises their change
    /// notifications by hand.
    /// </summary>
    public bool HasReview => _data?.NextReviewDate is not null;
    public bool HasData => _data is not null;

    [ObservableProperty] private string _subtitleLabel = string.Empty;
    [ObservableProperty] private string _reviewPillLabel = string.Empty;
    [ObservableProperty] private string _periodLabel = string.Empty;
    [ObservableProperty] private string _ageScopeLabel = string.Empty;
    [ObservableProperty] private string _medianAgeLabel = string.Empty;
    [ObservableProperty] private string _stale7Label = string.Empty;
    [ObservableProperty] private string _stale7PctLabel = string.Empty;
    [ObservableProperty] private string _stale30Label = string.Empty;
    [ObservableProperty] private string _stale30PctLabel = string.Empty;
    [ObservableProperty] private string _priorityHeaderLabel = string.Empty;
    [ObservableProperty] private string _progressScopeLabel = string.Empty;

    public ObservableCollection<KpiTileViewModel> Kpis { get; } = new();
    public ObservableCollection<AgeBucket> AgeBuckets { get; } = new();
    public ObservableCollection<StatusCount> StatusMix { get; } = new();
    public ObservableCollection<PriorityCount> PriorityMix { get; } = new();
    public ObservableCollection<SessionProgress> Sessions { get; } = new();

    public AnalyticsViewModel(IAnalyticsSource source, IClock clock)
    {
        _source = source;
        _clock = clock;
        // Period starts at its default value and OnPeriodChanged fires only on a change, so the
        // first label is set here.
        PeriodLabel = L(PeriodKey(Period));
    }

    public void Load(Guid projectId)
    {
        _projectId = projectId;
        // Fire-and-forget. LoadAsync catches failures from the fetch itself and reports them
        // through ErrorText.
        _ = LoadAsync();
    }

    [RelayCommand]
    private async Task Refresh() => await LoadAsync();

    [RelayCommand]
    private void SetPeriod(string? period)
    {
        // Matches names without regard to case, so "last7days" selects Last7Days. A null or
        // unrecognised string leaves Period as it is.
        if (Enum.TryParse(period, ignoreCase: true, out AnalyticsPeriod next))
            Period = next;
    }

    [RelayCommand]
    private void CyclePeriod()
    {
        // Order is SincePhaseStart, Last30Days, Last7Days, All. All and any other value go back to
        // SincePhaseStart.
        Period = Period switch
        {
            AnalyticsPeriod.SincePhaseStart => AnalyticsPeriod.Last30Days,
            AnalyticsPeriod.Last30Days => AnalyticsPeriod.Last7Days,
            AnalyticsPeriod.Last7Days => AnalyticsPeriod.All,
            _ => AnalyticsPeriod.SincePhaseStart
        };
    }

    private async Task LoadAsync()
    {
        // Without a project nothing is fetched, and the current data stays shown.
        if (_projectId == Guid.Empty) return;
        // Project and period are captured before the await so Apply can tell whether the context
        // changed while the request was in flight.
        var project = _projectId;
        var period = Period;
        IsBusy = true;
        try
        {
            var data = await _source.GetProjectAnalyticsAsync(project, period, CancellationToken.None);
            void Apply()
            {
                // Example: if the user switches from Last30Days to Last7Days during a fetch, the
                // Last30Days result arrives with a period that no longer matches and is dropped.
                if (project != _projectId || period != Period) return; // un autre contexte a remplacé entre-temps
                _data = data;
                ErrorText = string.Empty;
                RebuildLocalizedContent();
                OnPropertyChanged(nameof(HasReview));
                OnPropertyChanged(nameof(HasData));
            }
            // If the continuation already runs on the UI thread, Apply runs at once. Otherwise
            // BeginInvoke queues it, so the finally block may clear IsBusy before the data is
            // applied.
            if (_ui.CheckAccess()) Apply();
            else _ui.BeginInvoke((Action)Apply);
        }
        catch (Exception ex)
        {
            // The exception message is shown as is, and the previously shown data is kept.
            ErrorText = ex.Message;
            Log.Warning(ex, "Analytics load failed");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Purge synchrone lors d'un changement/déconnexion.</summary>
    public void ResetForAccountChange()
    {
        // A failed purge is logged and swallowed so the account change that called it can
        // continue.
        try { ResetForAccountChangeCore(); }
        catch (Exception ex) { Log.Error(ex, "Production: la purge Analytics a échoué"); }
    }

    private void ResetForAccountChangeCore()
    {
        _projectId = Guid.Empty;
        _data = null;
        // Setting Period here runs OnPeriodChanged and so LoadAsync. Because _projectId was
        // already cleared, that load returns at once. Reordering these steps would start a fetch
        // for the old project.
        Period = AnalyticsPeriod.SincePhaseStart;
        Kpis.Clear();
        AgeBuckets.Clear();
        StatusMix.Clear();
        PriorityMix.Clear();
        Sessions.Clear();
        SubtitleLabel = string.Empty;
        ReviewPillLabel = string.Empty;
        AgeScopeLabel = string.Empty;
        MedianAgeLabel = string.Empty;
        Stale7Label = string.Empty;
        Stale7PctLabel = string.Empty;
        Stale30Label = string.Empty;
        Stale30PctLabel = string.Empty;
        PriorityHeaderLabel = string.Empty;
        ProgressScopeLabel = string.Empty;
        // Needed when Period was already SincePhaseStart: then no change fires and OnPeriodChanged
        // does not refresh the label.
        PeriodLabel = L(PeriodKey(Period));
        ErrorText = string.Empty;
        IsBusy = false;
        OnPropertyChanged(nameof(HasReview));
        OnPropertyChanged(nameof(HasData));
    }

    protected override void RebuildLocalizedContent()
    {
        // The period label is refreshed even when there is no data yet, because it does not depend
        // on _data.
        PeriodLabel = L(PeriodKey(Period));
        if (_data is null) return;
        if (_rebuildingLocalizedContent) return;
        _rebuildingLocalizedContent = true;
        try
        {
            RebuildCore();
        }
        finally
        {
            _rebuildingLocalizedContent = false;
        }
    }

    private void RebuildCore()
    {
        AgeBuckets.Clear();
        // The collections are get-only and bound, so they are cleared and refilled in place rather
        // than replaced.
        foreach (var bucket in _data!.AgeBuckets) AgeBuckets.Add(bucket);
        StatusMix.Clear();
        foreach (var status in _data.StatusMix) StatusMix.Add(status);
        PriorityMix.Clear();
        foreach (var priority in _data.PriorityMix) PriorityMix.Add(priority);
        // One reading of the clock serves all sessions, so their relative labels share the same
        // reference time.
        var now = _clock.Now;
        Sessions.Clear();
        // Each session is copied with an added UpdatedLabel. A session with no UpdatedAt gets an
        // empty label.
        foreach (var session in _data.Sessions)
            Sessions.Add(new SessionProgress
            {
                ProjectName = session.ProjectName,
                ProjectBrushKey = session.ProjectBrushKey,
                SessionName = session.SessionName,
                Resolved = session.Resolved,
                Total = session.Total,
                Percent = session.Percent,
                UpdatedAt = session.UpdatedAt,
                UpdatedLabel = session.UpdatedAt is { } at ? RelativeTime.Label(now - at) : string.Empty,
                IsComplete = session.IsComplete
            });

        SubtitleLabel = LF("ProdStat_Subtitle", _data.Scope, _data.SessionCount, _data.TotalTopics, _data.Phase);
        AgeScopeLabel = LF("ProdStat_AgeScope", _data.OpenTopics);
        PriorityHeaderLabel = LF("ProdStat_PriorityHeader", _data.OpenTopics);
        ProgressScopeLabel = LF("ProdStat_ProgressScope", _data.Scope);
        MedianAgeLabel = LF("ProdStat_Days", Round(_data.MedianAgeDays));
        Stale7Label = _data.StaleOver7.ToString(CultureInfo.CurrentUICulture);
        Stale7PctLabel = Percent(_data.StaleOver7Pct);
        Stale30Label = _data.StaleOver30.ToString(CultureInfo.CurrentUICulture);
        Stale30PctLabel = Percent(_data.StaleOver30Pct);
        // The review pill text is empty when there is no next review date, which matches HasReview
        // being false.
        ReviewPillLabel = _data.NextReviewDate is { } nextReview
            ? LF("ProdStat_ReviewPill", ReviewDay(nextReview), _data.NextReviewTopics)
            : string.Empty;

        // Three tiles are always added, and a fourth only when Unassigned has a value.
        Kpis.Clear();
        // Example: OpenDeltaWeek of -3 gives "↓", a trend text built from 3, the solved brush and
        // the backlog-down caption. A delta of zero shows no arrow but still uses the solved
        // brush.
        Kpis.Add(new KpiTileViewModel
        {
            Label = L("ProdStat_KpiOpen"),
            Value = _data.OpenTopics.ToString(CultureInfo.CurrentUICulture),
            Unit = $"/ {_data.TotalTopics.ToString(CultureInfo.CurrentUICulture)}",
            BrushKey = "BcfOpenBrush",
            TrendGlyph = _data.OpenDeltaWeek < 0 ? "↓" : _data.OpenDeltaWeek > 0 ? "↑" : string.Empty,
            TrendText = LF("ProdStat_ThisWeek", Math.Abs(_data.OpenDeltaWeek)),
            TrendBrushKey = _data.OpenDeltaWeek <= 0 ? "BcfSolvedBrush" : "PrioMajorBrush",
            TrendCaption = L(_data.OpenDeltaWeek <= 0 ? "ProdStat_BacklogDown" : "ProdStat_BacklogUp")
        });
        // The brush is the same whatever the sign of the change. Only the arrow follows the sign,
        // and the text uses the absolute value rounded to whole days.
        Kpis.Add(new KpiTileViewModel
        {
            Label = L("ProdStat_KpiMedianAge"),
            Value = Round(_data.MedianAgeDays),
            Unit = L("ProdStat_DaysUnit"),
            BrushKey = "BcfInProgressBrush",
            TrendGlyph = _data.MedianAgeDeltaDays > 0 ? "↑" : _data.MedianAgeDeltaDays < 0 ? "↓" : string.Empty,
            TrendText = LF("ProdStat_DaysShort", Round(Math.Abs(_data.MedianAgeDeltaDays))),
            TrendBrushKey = "BcfInProgressBrush",
            TrendCaption = L("ProdStat_VsLastWeek")
        });
        // This tile has no arrow. Its trend line shows the stale share of the open backlog as a
        // percentage.
        Kpis.Add(new KpiTileViewModel
        {
            Label = L("ProdStat_KpiStale7"),
            Value = _data.StaleOver7.ToString(CultureInfo.CurrentUICulture),
            Unit = L("ProdStat_TopicsUnit"),
            BrushKey = "ProdOrangeBrush",
            TrendGlyph = string.Empty,
            TrendText = Percent(_data.StaleOver7Pct),
            TrendBrushKey = "ProdOrangeBrush",
            TrendCaption = L("ProdStat_OfOpenBacklog")
        });
        // A null Unassigned hides this tile; zero still shows it.
        if (_data.Unassigned is { } unassigned)
            Kpis.Add(new KpiTileViewModel
            {
                Label = L("ProdStat_KpiUnassigned"),
                Value = unassigned.ToString(CultureInfo.CurrentUICulture),
                Unit = L("ProdStat_TopicsUnit"),
                BrushKey = "PrioCriticalBrush",
                TrendGlyph = string.Empty,
                TrendText = L("ProdStat_ToQualify"),
                TrendBrushKey = "PrioCriticalBrush",
                TrendCaption = L("ProdStat_BeforeReview")
            });
    }

    /// <summary>
    /// Abbreviated day name followed by the short date, both in the current UI culture.
    /// </summary>
    private static string ReviewDay(DateTime date)
    {
        var culture = CultureInfo.CurrentUICulture;
        return date.ToString("ddd ", culture) + date.ToString("d", culture);
    }

    /// <summary>
    /// The "0" format gives a whole number, so 4.6 becomes "5".
    /// </summary>
    private static string Round(double value) =>
        value.ToString("0", CultureInfo.CurrentUICulture);

    /// <summary>
    /// The value is rounded to a whole number before being placed in the localized percent pattern.
    /// </summary>
    private static string Percent(double value) =>
        LF("ProdStat_Percent", value.ToString("0", CultureInfo.CurrentUICulture));

    /// <summary>
    /// SincePhaseStart, and any value not listed, falls back to the phase label.
    /// </summary>
    private static string PeriodKey(AnalyticsPeriod period) => period switch
    {
        AnalyticsPeriod.Last7Days => "ProdStat_PeriodLast7",
        AnalyticsPeriod.Last30Days => "ProdStat_PeriodLast30",
        AnalyticsPeriod.All => "ProdStat_PeriodAll",
        _ => "ProdStat_PeriodPhase"
    };

    /// <summary>
    /// Runs only after Period actually changes. It updates the label, then refetches for the new
    /// period.
    /// </summary>
    partial void OnPeriodChanged(AnalyticsPeriod value)
    {
        PeriodLabel = L(PeriodKey(value));
        _ = LoadAsync();
    }
}

/// <summary>Tuile de compteur : valeur, unité, ligne de tendance colorée.</summary>
public sealed class KpiTileViewModel
{
    public required string Label { get; init; }
    public required string Value { get; init; }
    public required string Unit { get; init; }
    public required string BrushKey { get; init; }
    /// <summary>
    /// Optional trend fields. RebuildCore sets all four, and an empty glyph means no arrow is
    /// shown.
    /// </summary>
    public string? TrendText { get; init; }
    public string? TrendBrushKey { get; init; }
    public string? TrendCaption { get; init; }
    public string? TrendGlyph { get; init; }
}
