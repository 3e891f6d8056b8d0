/*
 * Drives the preview window of a BCF import, from choosing a field correspondence to running the
 * import. Phase, mapping table and plan are its only deciding state: every enable, tooltip and
 * footer line is derived from them through ImportRunRules.Controls and FooterLine, so each change
 * sets them and then calls ShowPhase or ShowPlan. Choosing a correspondence replaces the table and
 * recomputes the plan on the thread pool. Start hands the plan to the run delegate, sends progress
 * back through the window's dispatcher, and when the run ends it keeps the report and raises
 * CloseRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.UI.Helpers;
using Production.Services.Data.Bcfzip;

namespace Production.UI.ViewModels.Import;

internal sealed partial class BcfImportPreviewViewModel : ObservableObject
{
    private readonly BcfArchive _archive;
    private readonly ImportCatalogue _catalogue;
    /// <summary>
    /// Builds a plan from a mapping table; ReplanAsync calls it on the thread pool, never on the
    /// window's thread.
    /// </summary>
    private readonly Func<ImportMappingTable, BcfImportPlan> _planFor;
    private readonly Func<BcfImportPlan, IProgress<ImportProgress>, CancellationToken, Task<BcfImportReport>> _run;
    /// <summary>
    /// Filled lazily by ChoicesOf, so the choice list of each field is built once and shared by the
    /// constructor and ShowMapping.
    /// </summary>
    private readonly Dictionary<MappingField, IReadOnlyList<MappingChoice>> _choices = new();
    /// <summary>
    /// Captured when the view model is built, so it must be built on the window's thread; every
    /// progress post and UiResume goes back to it.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private ImportMappingTable _mapping;
    private BcfImportPlan _plan;
    private ImportPhase _phase;
    private ImportProgress _progress;
    /// <summary>
    /// Raised by each replan; a replan that finds a different number when it returns drops its
    /// plan.
    /// </summary>
    private int _planGeneration;
    /// <summary>
    /// Made on each start, cancelled by Stop and disposed once the run has finished.
    /// </summary>
    private CancellationTokenSource _stop;

    [ObservableProperty] private IReadOnlyList<ImportLineViewModel> _summaryLines = new List<ImportLineViewModel>();
    [ObservableProperty] private IReadOnlyList<ImportLineViewModel> _notStoredLines = new List<ImportLineViewModel>();
    [ObservableProperty] private bool _hasNotStored;

    [ObservableProperty] private bool _canStart;
    [ObservableProperty] private string _startTooltip;
    [ObservableProperty] private bool _showsChoice;
    [ObservableProperty] private bool _showsStop;
    [ObservableProperty] private bool _canStop;
    [ObservableProperty] private string _progressLine = "";
    [ObservableProperty] private bool _progressHighlighted;
    [ObservableProperty] private bool _showsProgressBar;
    [ObservableProperty] private double _progressPercent;

    public string FrameLine { get; } = "";

    /// <param name="frameLabelKey">The frame being imported, as a localisation key, or null when the window has no such frame.</param>
    public BcfImportPreviewViewModel(
        BcfArchive archive,
        string fileName,
        ImportCatalogue catalogue,
        ImportMappingTable mapping,
        BcfImportPlan plan,
        Func<ImportMappingTable, BcfImportPlan> planFor,
        Func<BcfImportPlan, IProgress<ImportProgress>, CancellationToken, Task<BcfImportReport>> run,
        string frameLabelKey = null)
    {
        _archive = archive ?? throw new ArgumentNullException(nameof(archive));
        _catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));
        _mapping = mapping ?? throw new ArgumentNullException(nameof(mapping));
        _plan = plan ?? throw new ArgumentNullException(nameof(plan));
        _planFor = planFor ?? throw new ArgumentNullException(nameof(planFor));
        _run = run ?? throw new ArgumentNullException(nameof(run));

        if (frameLabelKey != null)
        {
            // If the localised frame line is not a valid format for one argument, string.Format
            // throws and the line is shown unformatted.
            try
            {
                FrameLine = string.Format(L("Import_FrameLine"), L(frameLabelKey));
            }
            catch (FormatException)
            {
                FrameLine = L("Import_FrameLine");
            }
        }

        FileLine = ImportPreviewRules.FileChosen(fileName ?? "", archive).Format(L);

        // Rows are built in the table's order; ShowMapping later pairs them with the table's rows
        // by index.
        var rows = new List<MappingRowViewModel>(mapping.Rows.Count);
        foreach (var row in mapping.Rows)
        {
            var choices = ChoicesOf(row.Field);
            rows.Add(new MappingRowViewModel(
                row,
                fieldLabel: L(ImportRunRules.FieldLabelKey(row.Field)),
                fileLabel: ImportRunRules.FileLabel(row, L),
                choices,
                selected: ImportRunRules.Chosen(choices, row.TargetKey),
                chosen: OnChosen));
        }

        MappingRows = rows;

        ShowPlan();
        ShowPhase();
    }

    public string FileLine { get; }

    /// <summary>Whether the window has a frame line to show.</summary>
    public bool HasFrameLine => FrameLine.Length > 0;

    public IReadOnlyList<MappingRowViewModel> MappingRows { get; }

    public BcfImportReport Report { get; private set; }

    public BcfImportPlan PlanUsed { get; private set; }

    public event EventHandler CloseRequested;

    [RelayCommand]
    private void Start() => StartAsync();

    [RelayCommand]
    private void Stop()
    {
        try
        {
            if (!Controls().CanStop) return;
            // The phase moves to Stopping before cancelling, so the controls show the stop while
            // the run has yet to notice the token.
            _phase = ImportPhase.Stopping;
            ShowPhase();
            _stop?.Cancel();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "BCF import: the stop could not be asked");
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        if (TryClose()) CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public bool TryClose()
    {
        // When closing is refused, the run is asked to stop and false is returned, so Cancel
        // raises CloseRequested only once closing is allowed.
        if (Controls().MayClose) return true;
        Stop();
        return false;
    }

    private async Task StartAsync()
    {
        Task<BcfImportReport> running = null;

        try
        {
            var plan = _plan;
            // The plan is read once; a null plan, left by a failed replan, or refused controls
            // make Start do nothing.
            if (plan == null || !Controls().CanStart) return;

            _stop = new CancellationTokenSource();
            _progress = null;
            _phase = ImportPhase.Running;
            ShowPhase();

            try
            {
                // Progress goes through UiProgress, so OnProgress runs on the window's thread
                // whatever thread the run reports from.
                running = _run(plan, new UiProgress(_ui, OnProgress), _stop.Token);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "BCF import: the run could not be started");
                _phase = ImportPhase.Failed;
                ShowPhase();
                return;
            }

            // Set only once the run has started, so a run that could not start leaves it null.
            PlanUsed = plan;

            BcfImportReport report = null;
            try
            {
                // A faulted or cancelled run is logged and leaves the report null, yet the phase
                // still becomes Finished and the window closes; the await does not come back on
                // the window's thread, so UiResume returns there before properties change.
                report = await running.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "BCF import: the run faulted");
            }

            await new UiResume(_ui);

            Report = report;
            _phase = ImportPhase.Finished;
            ShowPhase();

            _stop.Dispose();
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "BCF import: the preview failed around the run");
            await new UiResume(_ui);
            // Once the run has begun its outcome is unknown, so the phase is ClosedUnknown and the
            // window closes; before that it is Failed and the window stays open.
            _phase = running != null ? ImportPhase.ClosedUnknown : ImportPhase.Failed;
            TryShowPhase();
            if (running != null) CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnChosen(MappingRowViewModel row, MappingChoice choice)
    {
        try
        {
            // When editing is refused the table is kept, and ShowMapping puts each row back to the
            // table's choice, undoing the selection in the view.
            if (Controls().CanEditMapping) _mapping = _mapping.With(row.Field, row.FileKey, choice.Key);

            ShowMapping();
            // Not awaited; ReplanAsync catches its own errors.
            ReplanAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "BCF import: the correspondence could not be changed");
            _plan = null;
            _phase = ImportPhase.Failed;
            TryShowPhase();
        }
    }

    /// <summary>Recomputes the plan with the chosen table. The plan is computed off the thread, and the generation keeps a plan that
    /// lost its place from showing its figures under another choice.</summary>
    private async Task ReplanAsync()
    {
        ImportMappingTable mapping;

        try
        {
            if (!Controls().CanEditMapping) return;

            // Two quick choices take generations 1 and 2; if plan 1 comes back after the second
            // choice, 1 differs from 2 and only plan 2 is shown.
            var generation = ++_planGeneration;
            mapping = _mapping;
            _phase = ImportPhase.Planning;
            ShowPhase();

            BcfImportPlan plan = null;
            try
            {
                // The table is copied into a local first, so a later choice cannot change the
                // table this computation uses.
                plan = await Task.Run(() => _planFor(mapping)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "BCF import: the plan could not be computed");
            }

            await new UiResume(_ui);

            if (generation != _planGeneration) return;

            _plan = plan;
            // A failed computation leaves the plan null, which Controls and StartAsync see as no
            // plan; ShowPlan skips null, so the last figures stay listed.
            _phase = plan != null ? ImportPhase.Ready : ImportPhase.Failed;
            ShowPlan();
            ShowPhase();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "BCF import: the preview could not be refreshed");
            await new UiResume(_ui);
            _plan = null;
            _phase = ImportPhase.Failed;
            TryShowPhase();
        }
    }

    private void OnProgress(ImportProgress progress)
    {
        try
        {
            _progress = progress;
            ShowFooter();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "BCF import: the progress could not be shown");
        }
    }

    /// <summary>
    /// Recomputed on every call from phase, table and plan; nothing is cached.
    /// </summary>
    private ImportControls Controls() => ImportRunRules.Controls(_phase, _mapping, _plan);

    private IReadOnlyList<MappingChoice> ChoicesOf(MappingField field)
    {
        if (!_choices.TryGetValue(field, out var choices))
        {
            choices = ImportRunRules.Choices(field, _catalogue, L);
            _choices[field] = choices;
        }

        return choices;
    }

    private void ShowMapping()
    {
        var rows = _mapping.Rows;
        // The loop stops at the shorter of the two lists.
        for (int i = 0; i < MappingRows.Count && i < rows.Count; i++)
        {
            MappingRows[i].Show(ImportRunRules.Chosen(ChoicesOf(rows[i].Field), rows[i].TargetKey), rows[i].IsHighlighted);
        }
    }

    private void ShowPlan()
    {
        var plan = _plan;
        if (plan == null) return;

        SummaryLines = ImportLineViewModel.Of(ImportPreviewRules.Summary(_archive, plan), L);
        NotStoredLines = ImportLineViewModel.Of(ImportPreviewRules.NotStored(_archive, plan), L);
        HasNotStored = NotStoredLines.Count > 0;
    }

    private void ShowPhase()
    {
        var controls = Controls();

        CanStart = controls.CanStart;
        // Without a refusal key the tooltip is null.
        StartTooltip = controls.StartRefusalKey != null ? L(controls.StartRefusalKey) : null;
        ShowsChoice = controls.ShowsChoice;
        ShowsStop = controls.ShowsStop;
        CanStop = controls.CanStop;

        foreach (var row in MappingRows) row.CanEdit = controls.CanEditMapping;

        ShowFooter();
    }

    private void ShowFooter()
    {
        var line = ImportRunRules.FooterLine(_phase, _mapping, _plan, _progress);
        ProgressLine = line == null ? "" : line.Format(L);
        ProgressHighlighted = line != null && line.Highlighted;

        // A fraction of 0.4 shows the bar at 40; a null fraction hides the bar and sets the
        // percent to 0.
        var fraction = ImportRunRules.ProgressFraction(_phase, _progress);
        ShowsProgressBar = fraction.HasValue;
        ProgressPercent = (fraction ?? 0) * 100d;
    }

    private void TryShowPhase()
    {
        try
        {
            ShowPhase();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "BCF import: the state of the preview could not be shown");
        }
    }

    private static string L(string key) => Localizer.Instance[key];

    /// <summary>Posts each progress update to the thread of the window.</summary>
    private sealed class UiProgress : IProgress<ImportProgress>
    {
        private readonly Dispatcher _ui;
        private readonly Action<ImportProgress> _show;

        public UiProgress(Dispatcher ui, Action<ImportProgress> show)
        {
            _ui = ui;
            _show = show;
        }

        public void Report(ImportProgress value)
        {
            // Null reports are dropped; BeginInvoke queues the update without waiting, so the
            // run's thread is not blocked by the window.
            if (value == null) return;
            _ui.BeginInvoke(DispatcherPriority.Normal, _show, value);
        }
    }
}

internal sealed class ImportLineViewModel
{
    private ImportLineViewModel(string text, bool highlighted)
    {
        Text = text;
        Highlighted = highlighted;
    }

    public string Text { get; }

    public bool Highlighted { get; }

    /// <summary>
    /// Each line is localised once, in order; an empty list gives an empty result.
    /// </summary>
    public static IReadOnlyList<ImportLineViewModel> Of(IReadOnlyList<UiLine> lines, Func<string, string> localize)
    {
        var result = new List<ImportLineViewModel>(lines.Count);
        foreach (var line in lines) result.Add(new ImportLineViewModel(line.Format(localize), line.Highlighted));
        return result;
    }
}
