/*
 * Lists the site checks of the current cloud project in a filterable grid, and shows details and
 * photo tiles for the selected row. Load clears all state for a newly opened model. ReloadAsync
 * fetches checks from the cloud API off the UI thread, then applies the result on the WPF
 * dispatcher only if its generation number is still current and the project has not changed.
 * ApplyChecks stores the data and calls RebuildRows, which recomputes counters, never-checked
 * reservations, rows and filter chips, and restores the selection by key. Selecting a row
 * re-raises detail properties and starts a photo tile load, guarded by a photo generation counter
 * and a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Views;
using Serilog;

namespace SynthesisCockpit.ViewModels;

/// <summary>The ViewModel of the "Site checks" tab.</summary>
public class SiteChecksViewModel : ViewModelBase
{
    /// <summary>
    /// Source of reservations and lots for building rows; null until Load, in which case
    /// RebuildRows falls back to empty lists.
    /// </summary>
    private OpeningModel _model;
    private List<ScSiteCheck> _checks = new();
    /// <summary>
    /// Case-insensitive map from the last successful fetch, passed to ActorLabel.Resolve when
    /// turning CheckedBy into display text.
    /// </summary>
    private Dictionary<string, string> _actors = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reservation UIDs from SiteCheckLogic.NeverChecked, recomputed on every RebuildRows; its
    /// Count feeds the "never" chip.
    /// </summary>
    private List<string> _neverChecked = new();
    private SiteCheckCounters _counters = new();
    private bool _truncated;
    private bool _isLoading;
    private bool _hasLoadedOnce;
    private string _errorText;
    /// <summary>
    /// Filter code: "never" switches RebuildRows to reservation rows, and any other code is passed
    /// to SiteCheckLogic.MatchesFilter.
    /// </summary>
    private string _filter = "all";
    private SiteCheckRow _selectedRow;
    /// <summary>
    /// Bumped by Load and by each ReloadAsync; a reload's UI continuation compares its captured
    /// value and drops itself if a later load or reset happened. Example: reload A takes 5, a
    /// refresh takes 6, so A's result is discarded when it arrives.
    /// </summary>
    private int _generation;

    public ObservableCollection<SiteCheckRow> Rows { get; } = new();
    public ObservableCollection<SiteFilterChip> FilterChips { get; } = new();

    public ICommand RefreshCommand { get; }
    public ICommand SetFilterCommand { get; }
    public ICommand OpenReservationCommand { get; }
    public ICommand ShowInModelCommand { get; }
    public ICommand OpenRequestCommand { get; }

    // ── Photos ─────────────────────────────────────────────────────────────
    private readonly SitePhotoLoader _photos = new();
    internal SitePhotoLoader PhotoLoader => _photos;
    public ObservableCollection<SitePhotoViewModel> SelectedPhotos { get; } = new();
    public ICommand OpenPhotoCommand { get; }
    /// <summary>
    /// Cap on tiles shown in the panel; with 15 photos, 12 tiles are shown, PhotoOverflowText is
    /// "+3", and the viewer still gets all 15.
    /// </summary>
    internal const int MaxPanelPhotos = 12;
    private List<SitePhotoViewModel> _allPhotos = new();
    /// <summary>
    /// Volatile so the currency check handed to LoadTilesAsync reads the latest value from
    /// whichever thread evaluates it.
    /// </summary>
    private volatile int _photoGeneration;
    /// <summary>
    /// Replaced on each selection and photo reset; the previous source is cancelled so its tile
    /// downloads stop.
    /// </summary>
    private CancellationTokenSource _tileCts = new();
    public bool HasPhotos => SelectedPhotos.Count > 0;
    /// <summary>
    /// True only for a selected, checked row with no photos; with no selection or a never-checked
    /// row, neither photo state shows.
    /// </summary>
    public bool HasNoPhotos => _selectedRow != null && !_selectedRow.IsNeverChecked && SelectedPhotos.Count == 0;
    /// <summary>
    /// Null while the full list fits within MaxPanelPhotos.
    /// </summary>
    public string PhotoOverflowText => _allPhotos.Count > MaxPanelPhotos
        ? "+" + (_allPhotos.Count - MaxPanelPhotos) : null;

    // ── Jump target signalling to the panel ────────────────────────────────
    public Action<string> OpenReservationRequested { get; set; }
    /// <summary>
    /// Receives the selected row's RequestId; OpenRequest raises it only when CanOpenRequest holds.
    /// </summary>
    public Action<string> OpenRequestRequested { get; set; }

    public SiteChecksViewModel()
    {
        // Refresh starts the reload without awaiting it; ReloadAsync handles its own errors and UI
        // state.
        RefreshCommand = new RelayCommand(() => { _ = ReloadAsync(); }, null);
        SetFilterCommand = new RelayCommand<string>(SetFilter, null);
        // These commands are enabled only when the selected row carries a reservation UID;
        // RaiseDetail asks WPF to re-query the predicates when the selection changes.
        OpenReservationCommand = new RelayCommand(OpenReservation, () => HasReservationTarget);
        ShowInModelCommand = new RelayCommand(ShowInModel, () => HasReservationTarget);
        OpenRequestCommand = new RelayCommand(OpenRequest, () => CanOpenRequest);
        OpenPhotoCommand = new RelayCommand<SitePhotoViewModel>(OpenPhoto, p => p != null);

        // Status labels, chip captions and actor texts are localized when rows are built, so a
        // culture change rebuilds the rows; errors are logged because this runs inside an event
        // handler.
        LocalizationService.CultureChanged += (_, __) =>
        {
            try { RebuildRows(); RaiseAll(); }
            catch (Exception ex) { LogService.Error(ex, "SiteChecksViewModel culture refresh failed"); }
        };
    }

    // ── Counters ───────────────────────────────────────────────────────────
    public int CheckedCount => _counters.Checked;
    public int ConformingCount => _counters.Conforming;
    public int NonConformingCount => _counters.NonConforming;
    public int NotFoundCount => _counters.NotFound;
    public int PhotoCount => _counters.Photos;

    // ── States ─────────────────────────────────────────────────────────────
    public bool IsLoading
    {
        get => _isLoading;
        // Dependent properties are raised only when the value actually changes.
        private set { if (Set(ref _isLoading, value)) { OnPropertyChanged(nameof(IsInitialLoading)); OnPropertyChanged(nameof(IsEmpty)); } }
    }

    public string ErrorText
    {
        get => _errorText;
        private set { if (Set(ref _errorText, value)) { OnPropertyChanged(nameof(HasError)); OnPropertyChanged(nameof(IsEmpty)); } }
    }

    public bool HasError => !string.IsNullOrEmpty(_errorText);
    /// <summary>
    /// The spinner state applies only before the first completed load; later reloads keep the
    /// existing list visible.
    /// </summary>
    public bool IsInitialLoading => _isLoading && !_hasLoadedOnce;
    /// <summary>
    /// Requires a finished load with no error, and no checks as well as no rows; the "never" filter
    /// can show rows while there are zero checks, and that is not empty.
    /// </summary>
    public bool IsEmpty => !_isLoading && _hasLoadedOnce && _checks.Count == 0 && Rows.Count == 0 && !HasError;
    public bool IsTruncated => _truncated;
    public bool IsSyn => CloudSession.IsSyn;

    public SiteCheckRow SelectedRow
    {
        get => _selectedRow;
        // Row objects are recreated on every rebuild, so restoring the same key still assigns a
        // new reference and reloads that row's photos.
        set { if (Set(ref _selectedRow, value)) { RaiseDetail(); LoadSelectedPhotos(); } }
    }

    public bool HasSelection => _selectedRow != null;
    public bool HasNote => !string.IsNullOrWhiteSpace(_selectedRow?.Note);
    public bool HasRequest => !string.IsNullOrEmpty(_selectedRow?.RequestId);
    /// <summary>
    /// Opening a request also needs a Syn session, which OpenRequestTooltip explains when it is
    /// missing.
    /// </summary>
    public bool CanOpenRequest => HasRequest && IsSyn;

    public string OpenRequestTooltip => !IsSyn
        ? LocalizationService.GetString("Site_Detail_RequestSynOnly")
        : LocalizationService.GetString("Site_Detail_OpenRequest");

    private bool HasReservationTarget => !string.IsNullOrEmpty(_selectedRow?.ReservationUid);

    /// <summary>Key = reservation UID. The most recent check of each reservation wins.</summary>
    private Dictionary<string, ScSiteCheck> _latestByUid = new(StringComparer.OrdinalIgnoreCase);

    // ── Events ─────────────────────────────────────────────────────────────
    /// <summary>A refetch completed with the fresh data — the panel hands it to the Gantt.</summary>
    public event EventHandler ChecksChanged;

    /// <summary>The project of the last applied load; reset by Load.</summary>
    private string _loadedProjectId;

    /// <summary>
    /// False between a project switch and the next ApplyChecks, so LatestCheckFor and
    /// ProjectHasChecks do not report data from another project.
    /// </summary>
    public bool ChecksKnownForProject =>
        CloudSession.IsCloudProject
        && !string.IsNullOrEmpty(_loadedProjectId)
        && string.Equals(_loadedProjectId, CloudSession.CurrentProjectId, StringComparison.OrdinalIgnoreCase);

    public bool ProjectHasChecks => ChecksKnownForProject && _checks.Count > 0;

    internal ScSiteCheck LatestCheckFor(string reservationUid)
    {
        // Null both for an empty UID and when the loaded checks belong to a different project than
        // the one selected.
        if (string.IsNullOrEmpty(reservationUid) || !ChecksKnownForProject) return null;
        return _latestByUid.TryGetValue(reservationUid, out var c) ? c : null;
    }

    internal string CheckedByText(ScSiteCheck c)
    {
        // Uses the same resolution as the Checked-by column of RowFromCheck, but returns null
        // rather than "—" when CheckedBy is empty.
        if (string.IsNullOrEmpty(c?.CheckedBy)) return null;
        var resolved = ActorLabel.Resolve(c.CheckedBy, _actors, CloudServices.Auth?.CurrentUser?.Id);
        return EventTypeLabelConverter.ActorText(resolved.Kind, resolved.Text);
    }

    /// <summary>Retry after a cloud failure without a tab switch — but only while there is no valid
    /// load for the SELECTED project, and only one attempt per project.</summary>
    public void EnsureLoaded()
    {
        try
        {
            if (!CloudSession.IsCloudProject || !CloudServices.IsInitialized) return;
            var projectId = CloudSession.CurrentProjectId;
            // Skips when the checks are already known for this project or a load is running.
            if (string.IsNullOrEmpty(projectId) || ChecksKnownForProject || _isLoading) return;
            // One attempt per project: the marker stays set even if that load fails, so repeated
            // calls do nothing until Load clears it or another project is selected.
            if (string.Equals(_autoLoadAttemptedFor, projectId, StringComparison.OrdinalIgnoreCase)) return;
            _autoLoadAttemptedFor = projectId;
            _ = ReloadAsync();
        }
        catch (Exception ex) { LogService.Error(ex, "SiteChecksViewModel.EnsureLoaded failed"); }
    }

    /// <summary>Reveal-only: filter reset and selection — never a network load, sync or write.</summary>
    public void FocusReservation(string reservationUid)
    {
        try
        {
            // Kept so that, if the row is not in the grid yet, ApplyChecks selects it after the
            // next completed load.
            _pendingFocusUid = reservationUid;
            // Another filter could hide the row, so the view returns to "all"; it is rebuilt only
            // when the filter actually changes.
            if (_filter != "all") { _filter = "all"; RebuildRows(); }
            TrySelectPendingFocus();
        }
        catch (Exception ex) { LogService.Error(ex, "SiteChecksViewModel.FocusReservation failed"); }
    }

    private string _autoLoadAttemptedFor;
    private string _pendingFocusUid;

    private void TrySelectPendingFocus()
    {
        if (string.IsNullOrEmpty(_pendingFocusUid)) return;
        // Never-checked rows are skipped; under "all" the rows are ordered newest first, so this
        // picks the reservation's most recent check.
        var row = Rows.FirstOrDefault(r => !r.IsNeverChecked
            && string.Equals(r.ReservationUid, _pendingFocusUid, StringComparison.OrdinalIgnoreCase));
        if (row != null) SelectedRow = row;
    }

    private void RaiseChecksChanged()
    {
        // Handler errors are logged so they cannot abort Load or ApplyChecks midway.
        try { ChecksChanged?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { LogService.Error(ex, "SiteChecksViewModel.ChecksChanged handler failed"); }
    }

    // ── Load ───────────────────────────────────────────────────────────────

    /// <summary>Completely resets what is shown — otherwise a stale list carries across projects.</summary>
    public void Load(OpeningModel model)
    {
        try
        {
            _model = model;
            // Invalidates any reload in flight, so its result cannot land in the new model.
            _generation++;
            _checks = new List<ScSiteCheck>();
            _actors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _neverChecked = new List<string>();
            _counters = new SiteCheckCounters();
            _truncated = false;
            _hasLoadedOnce = false;
            // Backing fields are set directly; RaiseAll below announces every change in one pass.
            _isLoading = false;
            _errorText = null;
            _filter = "all";
            _latestByUid = new Dictionary<string, ScSiteCheck>(StringComparer.OrdinalIgnoreCase);
            // Clearing the loaded project makes ChecksKnownForProject false, and clearing the
            // attempt marker lets EnsureLoaded try again.
            _loadedProjectId = null;
            _autoLoadAttemptedFor = null;
            _pendingFocusUid = null;
            // Photo state is reset before RebuildRows so the panel does not keep tiles from the
            // old selection.
            ResetPhotoState();
            RebuildRows();
            RaiseAll();
            // Listeners are told about the now-empty data so they drop what they hold from the
            // previous project.
            RaiseChecksChanged();
        }
        catch (Exception ex) { LogService.Error(ex, "SiteChecksViewModel.Load failed"); }
    }

    /// <summary>Activation (tab click): always a refetch.</summary>
    public void Activate() => _ = ReloadAsync();

    public async System.Threading.Tasks.Task ReloadAsync()
    {
        var gen = ++_generation;

        // Outside a cloud project the load is marked done without fetching, so the empty state can
        // show instead of a spinner.
        if (!CloudSession.IsCloudProject || !CloudServices.IsInitialized)
        {
            IsLoading = false; _hasLoadedOnce = true; RaiseAll(); return;
        }

        // Captured so the continuation can detect a project switch during the request.
        var projectId = CloudSession.CurrentProjectId;
        OnReload();
        IsLoading = true;
        ErrorText = null;

        try
        {
            // With ConfigureAwait(false) the continuation may resume off the UI thread, so all
            // state changes go through OnUi.
            var res = await CloudServices.Api.ListSiteChecksAsync(projectId).ConfigureAwait(false);
            OnUi(() =>
            {
                if (gen != _generation) return;          // a newer load is in flight — don't overwrite it
                // Cleared before the project check so a project switch cannot leave the spinner
                // running.
                IsLoading = false;
                // A result requested for another project is discarded without touching the data.
                if (!string.Equals(CloudSession.CurrentProjectId, projectId, StringComparison.OrdinalIgnoreCase)) return;
                if (!res.Ok)
                {
                    LogService.Warning("SiteChecksViewModel: reload failed ({Error})", res.Error);
                    ErrorText = LocalizationService.GetString("Site_LoadFailed");
                    return;
                }
                // The tuple carries the checks, the actor names and the truncated flag, in that
                // order.
                ApplyChecks(res.Value.Item1, res.Value.Item2, res.Value.Item3);
            });
        }
        catch (Exception ex)
        {
            LogService.Error(ex, "SiteChecksViewModel.ReloadAsync failed");
            // Failures take the same generation guard as results, so an older failed load cannot
            // set an error over a newer one.
            OnUi(() => { if (gen != _generation) return; IsLoading = false; ErrorText = LocalizationService.GetString("Site_LoadFailed"); });
        }
    }

    private void ApplyChecks(List<ScSiteCheck> checks, Dictionary<string, string> actors, bool truncated)
    {
        // Null parts of the result become empty collections, so later code never checks for null.
        _checks = checks ?? new List<ScSiteCheck>();
        _actors = actors ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        _truncated = truncated;
        _hasLoadedOnce = true;
        _latestByUid = SiteCheckLogic.LatestByReservation(_checks, c => c.ReservationId, c => c.CheckedAt);
        // The caller has just checked that this equals the project the request was made for.
        _loadedProjectId = CloudSession.CurrentProjectId;
        RebuildRows();
        TrySelectPendingFocus();
        // The pending focus is consumed once, whether or not a matching row was found.
        _pendingFocusUid = null;
        RaiseAll();
        RaiseChecksChanged();
    }

    // ── Filters ────────────────────────────────────────────────────────────

    private void SetFilter(string code)
    {
        // An empty or null code means "all"; any other code is stored as given.
        try { _filter = string.IsNullOrEmpty(code) ? "all" : code; RebuildRows(); }
        catch (Exception ex) { LogService.Error(ex, "SiteChecksViewModel.SetFilter failed"); }
    }

    /// <summary>Rebuild the whole grid from the model.</summary>
    private void RebuildRows()
    {
        // Selection is restored by Key, "c:" plus the check id or "n:" plus the reservation UID;
        // if no row with that key passes the filter, the selection becomes null.
        var keepKey = _selectedRow?.Key;
        var reservations = _model?.Reservations ?? new List<ReservationEntry>();
        // Reservations without a UID are left out, and for duplicate UIDs the first entry wins.
        var byUid = reservations.Where(r => !string.IsNullOrEmpty(r.Uid))
            .GroupBy(r => r.Uid, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Lot colors are computed once per lot code (the first entry wins) and looked up for every
        // row.
        var lotColors = (_model?.Lots ?? new List<LotEntry>()).Where(l => !string.IsNullOrEmpty(l.Code))
            .GroupBy(l => l.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => SiteCheckLogic.LotColors(g.First().ColorHex), StringComparer.OrdinalIgnoreCase);

        // Counters are taken over all checks regardless of the filter, so chip counts do not
        // change when switching filters.
        _counters = SiteCheckLogic.Count(_checks.Select(c => (c.Status, c.Photos)));
        // The flag paired with each UID is true for reservations marked SynDeleted or whose
        // Version is not above zero.
        _neverChecked = SiteCheckLogic.NeverChecked(
            reservations.Select(r => (r.Uid, r.SynDeleted || !(r.Version > 0))),
            _checks.Select(c => c.ReservationId));

        var rows = new List<SiteCheckRow>();
        if (_filter == "never")
        {
            foreach (var uid in _neverChecked)
                if (byUid.TryGetValue(uid, out var reservation)) rows.Add(RowFromReservation(reservation, lotColors));
            // Never-checked rows sort by number, with a missing number sorting as an empty string.
            rows = rows.OrderBy(r => r.Number ?? string.Empty, StringComparer.OrdinalIgnoreCase).ToList();
        }
        else
        {
            foreach (var c in _checks)
                if (SiteCheckLogic.MatchesFilter(c.Status, _filter)) rows.Add(RowFromCheck(c, byUid, lotColors));
            // Newest check first; checks without a timestamp sort last via DateTime.MinValue.
            rows = rows.OrderByDescending(r => r.CheckedAtLocal ?? DateTime.MinValue).ToList();
        }

        Rows.Clear();
        foreach (var r in rows) Rows.Add(r);
        RebuildChips();
        SelectedRow = keepKey == null ? null : Rows.FirstOrDefault(r => r.Key == keepKey);
        RaiseCounters();
        OnPropertyChanged(nameof(IsEmpty));
    }

    private SiteCheckRow RowFromCheck(ScSiteCheck c, Dictionary<string, ReservationEntry> byUid,
        Dictionary<string, (string ColorHex, string BgColorHex)> lotColors)
    {
        // A null ReservationId looks up the empty string, which byUid never contains, so source
        // stays null.
        byUid.TryGetValue(c.ReservationId ?? string.Empty, out var source);
        var colors = ColorsFor(c.LotCode, lotColors);
        // Shown when the check has no CheckedBy.
        var actor = "—";
        if (!string.IsNullOrEmpty(c.CheckedBy))
        {
            var resolved = ActorLabel.Resolve(c.CheckedBy, _actors, CloudServices.Auth?.CurrentUser?.Id);
            actor = EventTypeLabelConverter.ActorText(resolved.Kind, resolved.Text);
        }
        return new SiteCheckRow
        {
            Key = "c:" + c.Id,
            ReservationUid = c.ReservationId,
            Number = string.IsNullOrWhiteSpace(c.Number) ? source?.Number : c.Number,
            LotCode = c.LotCode,
            LotColorHex = colors.ColorHex,
            LotBgColorHex = colors.BgColorHex,
            Level = c.Level,
            HostName = c.HostName,
            StatusCode = c.Status,
            StatusLabel = EventTypeLabelConverter.SiteStatusLabel(c.Status),
            PhotoCount = c.Photos,
            CheckedByName = actor,
            CheckedAtLocal = c.CheckedAt?.ToLocalTime(),
            Note = c.Note,
            RequestId = c.RequestId,
            IsNeverChecked = false,
            PhotoKeys = c.PhotoKeys,
            ThumbKeys = c.ThumbKeys,
        };
    }

    private static SiteCheckRow RowFromReservation(ReservationEntry e,
        Dictionary<string, (string ColorHex, string BgColorHex)> lotColors)
    {
        var colors = ColorsFor(e.Lot, lotColors);
        return new SiteCheckRow
        {
            Key = "n:" + e.Uid,
            ReservationUid = e.Uid,
            Number = e.Number,
            LotCode = e.Lot,
            LotColorHex = colors.ColorHex,
            LotBgColorHex = colors.BgColorHex,
            Level = e.Level,
            HostName = e.HostName,
            StatusCode = "never",
            StatusLabel = EventTypeLabelConverter.SiteStatusLabel("never"),
            CheckedByName = string.Empty,
            IsNeverChecked = true,
        };
    }

    private static (string ColorHex, string BgColorHex) ColorsFor(string lot,
        Dictionary<string, (string ColorHex, string BgColorHex)> lotColors)
        => lot != null && lotColors.TryGetValue(lot, out var c) ? c : SiteCheckLogic.LotColors(null);

    private void RebuildChips()
    {
        FilterChips.Clear();
        // Chip order is fixed; "all" shows the Checked counter and "never" shows the number of
        // never-checked reservations.
        FilterChips.Add(new SiteFilterChip("all", LocalizationService.GetString("Site_Filter_All"), _counters.Checked, _filter == "all"));
        FilterChips.Add(new SiteFilterChip("to_check", LocalizationService.GetString("Site_Filter_ToCheck"), _counters.ToCheck, _filter == "to_check"));
        FilterChips.Add(new SiteFilterChip("conforming", LocalizationService.GetString("Site_Kpi_Conforming"), _counters.Conforming, _filter == "conforming"));
        FilterChips.Add(new SiteFilterChip("non_conforming", LocalizationService.GetString("Site_Kpi_NonConforming"), _counters.NonConforming, _filter == "non_conforming"));
        FilterChips.Add(new SiteFilterChip("not_found", LocalizationService.GetString("Site_Kpi_NotFound"), _counters.NotFound, _filter == "not_found"));
        FilterChips.Add(new SiteFilterChip("never", LocalizationService.GetString("Site_Filter_Never"), _neverChecked.Count, _filter == "never"));
    }

    // ── Row actions ────────────────────────────────────────────────────────

    private void OpenReservation()
    {
        try
        {
            var uid = _selectedRow?.ReservationUid;
            if (string.IsNullOrEmpty(uid)) return;
            OpenReservationRequested?.Invoke(uid);
        }
        catch (Exception ex) { LogService.Error(ex, "SiteChecksViewModel.OpenReservation failed"); }
    }

    /// <summary>Show the selected reservation in the Revit model.</summary>
    private void ShowInModel()
    {
        try
        {
            var uid = _selectedRow?.ReservationUid;
            // The entry is looked up again in the model because a check row may refer to a
            // reservation that is not loaded.
            var entry = _model?.Reservations?.FirstOrDefault(r =>
                string.Equals(r.Uid, uid, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
            {
                MessageDialog.Warning(LocalizationService.GetString("Jnl_ReservationNotLoaded"), "Lordador Synthesis");
                return;
            }
            if (entry.SynDeleted)
            {
                MessageDialog.Info(LocalizationService.GetString("Site_ReservationDeleted"), "Lordador Synthesis");
                return;
            }
            ShowEntryInModel(entry);
        }
        catch (Exception ex) { LogService.Error(ex, "SiteChecksViewModel.ShowInModel failed"); }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ShowEntryInModel(ReservationEntry entry)
    {
        // When the callback reports inDoc nothing more is done; otherwise ShowReservation is
        // called, and if it fails the isolate-failed warning is shown.
        RevitContextService.ResolveSelection(entry, (inDoc, _) =>
        {
            if (inDoc) return;
            RevitContextService.ShowReservation(entry, ok =>
            {
                if (!ok) MessageDialog.Warning(LocalizationService.GetString("Msg_IsolateFailed"), "Lordador Synthesis");
            });
        });
    }

    private void OpenRequest()
    {
        try
        {
            // Checked again because the command can run after the Syn state or the selection has
            // changed.
            if (!CanOpenRequest) return;
            OpenRequestRequested?.Invoke(_selectedRow.RequestId);
        }
        catch (Exception ex) { LogService.Error(ex, "SiteChecksViewModel.OpenRequest failed"); }
    }

    // ── Photos ─────────────────────────────────────────────────────────────

    private void ResetPhotoState()
    {
        // Bumping the generation makes tile loads from the previous selection see themselves as
        // stale; the returned token is not needed here.
        _photoGeneration++;
        RenewTileCts();
        _allPhotos = new List<SitePhotoViewModel>();
        SelectedPhotos.Clear();
        _photos.Reset();
        RaisePhotos();
    }

    private void OnReload() => _photos.ClearUrls();

    /// <summary>Cancels the current tile download and returns the token of a fresh CTS.</summary>
    private CancellationToken RenewTileCts()
    {
        // The field gets a new source before the old one is cancelled, so _tileCts always holds a
        // live source; an already disposed source is ignored.
        var cts = _tileCts;
        _tileCts = new CancellationTokenSource();
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        return _tileCts.Token;
    }

    private void LoadSelectedPhotos()
    {
        // Captured for the currency check given to LoadTilesAsync; any later selection or reset
        // bumps the counter and stops this load from applying tiles.
        var gen = ++_photoGeneration;
        var ct = RenewTileCts();                       // cancels the previous selection's download
        SelectedPhotos.Clear();
        _allPhotos = new List<SitePhotoViewModel>();
        var row = _selectedRow;
        if (row != null && !row.IsNeverChecked)
        {
            var refs = SiteCheckLogic.PhotoRefs(row.PhotoKeys, row.ThumbKeys);
            for (int i = 0; i < refs.Count; i++)
                _allPhotos.Add(new SitePhotoViewModel(refs[i].OriginalKey, refs[i].ThumbKey, i));
            foreach (var p in _allPhotos.Take(MaxPanelPhotos)) SelectedPhotos.Add(p);
        }
        RaisePhotos();

        // The tile load is not awaited; it receives a copy of the visible list, so clearing
        // SelectedPhotos later does not change what it iterates.
        if (SelectedPhotos.Count > 0)
            _photos.LoadTilesAsync(SelectedPhotos.ToList(), CloudSession.CurrentProjectId, () => gen == _photoGeneration, ct);
    }

    private void RaisePhotos()
    {
        OnPropertyChanged(nameof(HasPhotos));
        OnPropertyChanged(nameof(HasNoPhotos));
        OnPropertyChanged(nameof(PhotoOverflowText));
    }

    private void OpenPhoto(SitePhotoViewModel photo)
    {
        // The viewer receives the full list, so photos beyond MaxPanelPhotos are still reachable.
        try { _photos.OpenViewer(_allPhotos, photo); }
        catch (Exception ex) { LogService.Error(ex, "SiteChecksViewModel.OpenPhoto failed"); }
    }

    // ── Raising ────────────────────────────────────────────────────────────

    private void RaiseCounters()
    {
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(ConformingCount));
        OnPropertyChanged(nameof(NonConformingCount));
        OnPropertyChanged(nameof(NotFoundCount));
        OnPropertyChanged(nameof(PhotoCount));
    }

    private void RaiseDetail()
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasNote));
        OnPropertyChanged(nameof(HasRequest));
        OnPropertyChanged(nameof(CanOpenRequest));
        OnPropertyChanged(nameof(OpenRequestTooltip));
        // Re-evaluates the enabled state of the selection-dependent commands.
        CommandManager.InvalidateRequerySuggested();
        RaisePhotos();
    }

    private void RaiseAll()
    {
        // Re-raises every bound state after bulk resets such as Load and ApplyChecks, where
        // backing fields were set directly.
        RaiseCounters();
        RaiseDetail();
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(IsInitialLoading));
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(ErrorText));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(IsTruncated));
        OnPropertyChanged(nameof(IsSyn));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void OnUi(Action action)
        => RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
        {
            try { action(); }
            catch (Exception ex) { LogService.Error(ex, "SiteChecksViewModel UI continuation failed"); }
        }));
}
