/*
 * Builds the reservations grid from the loaded model and drives the detail of the selected row.
 * Refresh refills Rows through Matches, where a row must pass the dashboard uid set, the active
 * lot chips, the level and the search text. Selecting a row asks Revit, asynchronously, whether
 * its element is in the active document and pinned. The answer is ignored if the selection has
 * moved on, and it gates the Revit commands. CommitChange logs an edit on the row, writes it to
 * the element and, for cloud projects, sends it to the server without waiting. The detail column
 * width persists in the UI settings store.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Permissions;

namespace SynthesisCockpit.ViewModels;

/// <summary>
/// The reservations tab: the grid of the loaded model's reservations, filtered by lot, level,
/// search text and a dashboard drill-down, and the detail of the selected row with its Revit
/// actions (select and zoom, isolate, pin) and its comment thread.
/// </summary>
public class ReservationListViewModel : ViewModelBase
{
    /// <summary>
    /// Settings key for the detail column width; it is read in the constructor and written by the
    /// DetailWidth setter.
    /// </summary>
    private const string DetailWidthKey = "synthesis.detailWidth";

    private OpeningModel _model;
    /// <summary>
    /// Null means no dashboard narrowing; an empty set hides every row.
    /// </summary>
    private HashSet<string> _focusUids;

    public ObservableCollection<ReservationEntry> Rows { get; } = new();
    public ObservableCollection<LotFilterChip> Lots { get; } = new();
    public ObservableCollection<LevelChip> Levels { get; } = new();

    public ICommand SelectAndZoomCommand { get; }
    public ICommand IsolateCommand { get; }
    public ICommand TogglePinnedCommand { get; }
    public ICommand ToggleLotCommand { get; }
    public ICommand ClearFocusCommand { get; }
    public ICommand OpenJournalCommand { get; }
    public ICommand SendHistoryCommentCommand { get; }

    /// <summary>Opens the journal filtered on a reservation (uid, number).</summary>
    public Action<string, string> JournalRequested { get; set; }

    public ReservationSiteCheckViewModel SiteCheck { get; set; }

    public ReservationListViewModel()
    {
        // The Revit commands stay disabled until the presence callback reports the element in the
        // active document.
        SelectAndZoomCommand = new RelayCommand(
            () => RevitContextService.SelectAndZoom(SelectedRow.RevitElementId, SelectedRow),
            () => SelectedRow != null && SelectedIsInActiveDoc);
        IsolateCommand = new RelayCommand(
            () => RevitContextService.IsolateInView(SelectedRow.RevitElementId),
            () => SelectedRow != null && SelectedIsInActiveDoc);
        // Pinning also needs the identity edit right, checked through CanEditIdentityNow.
        TogglePinnedCommand = new RelayCommand(TogglePinned,
            () => SelectedRow != null && SelectedIsInActiveDoc && CanEditIdentityNow(SelectedRow));
        ToggleLotCommand = new RelayCommand<LotFilterChip>(chip =>
        {
            if (chip == null) return;
            // With no active chip every lot is shown, so turning the last chip off widens the grid
            // to all lots.
            chip.IsActive = !chip.IsActive;
            Refresh();
        });
        // Clearing sets _focusUids before FocusLabel, because the label setter signals HasFocus,
        // which reads _focusUids.
        ClearFocusCommand = new RelayCommand(() => { _focusUids = null; FocusLabel = null; Refresh(); },
            () => _focusUids != null);
        OpenJournalCommand = new RelayCommand(() => JournalRequested?.Invoke(SelectedRow.Uid, SelectedRow.Number),
            () => SelectedRow != null && CloudSession.IsCloudProject);
        SendHistoryCommentCommand = new RelayCommand(SendComment,
            () => SelectedRow != null && !string.IsNullOrWhiteSpace(DraftComment) && CloudSession.IsCloudProject);
        // A saved width is used only when it parses as a positive invariant-culture number;
        // otherwise the default of 380 stays.
        if (double.TryParse(UiSettingsStore.Get(DetailWidthKey), NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && w > 0)
            _detailWidth = w;
    }

    // ── Filters ──────────────────────────────────────────────────────────────

    private string _filterLevel;
    /// <summary>Level name shown alone; null or the all-levels label shows every level.</summary>
    public string FilterLevel
    {
        get => _filterLevel;
        // Set returns true only on a real change, so typing the same value does not refilter.
        set { if (Set(ref _filterLevel, value)) Refresh(); }
    }

    private string _searchText;
    public string SearchText
    {
        get => _searchText;
        set { if (Set(ref _searchText, value)) Refresh(); }
    }

    private string _focusLabel;
    /// <summary>Label of the dashboard figure the grid is narrowed to; null when not narrowed.</summary>
    public string FocusLabel
    {
        get => _focusLabel;
        // HasFocus comes from _focusUids, not from the label, so callers set the uid set before
        // the label to signal the right value.
        private set { Set(ref _focusLabel, value); OnPropertyChanged(nameof(HasFocus)); }
    }
    public bool HasFocus => _focusUids != null;

    public int TotalCount => _model?.Reservations?.Count ?? 0;
    public int ShownCount => Rows.Count;

    // ── Selection / detail ──────────────────────────────────────────────────

    private ReservationEntry _selectedRow;
    public ReservationEntry SelectedRow
    {
        get => _selectedRow;
        set
        {
            if (!Set(ref _selectedRow, value)) return;
            // Presence is reset to false until the Revit callback answers, and a half-typed
            // comment does not follow the selection to another row.
            SelectedIsInActiveDoc = false;
            DraftComment = null;
            SiteCheck?.Show(value);
            InvalidateSelectionPresence();
            if (value != null) RevitContextService.ResolvePreview(value);
        }
    }

    private bool _selectedIsInActiveDoc;
    /// <summary>The selected reservation's element is in the active document.</summary>
    public bool SelectedIsInActiveDoc
    {
        get => _selectedIsInActiveDoc;
        private set => Set(ref _selectedIsInActiveDoc, value);
    }

    private bool _selectedIsPinned;
    public bool SelectedIsPinned
    {
        get => _selectedIsPinned;
        private set => Set(ref _selectedIsPinned, value);
    }

    private double _detailWidth = 380;
    /// <summary>Width of the detail column, kept across sessions.</summary>
    public double DetailWidth
    {
        get => _detailWidth;
        set
        {
            if (!Set(ref _detailWidth, value)) return;
            try { UiSettingsStore.Set(DetailWidthKey, value.ToString(CultureInfo.InvariantCulture)); }
            catch (Exception ex) { LogService.Debug("Detail width not saved: {Message}", ex.Message); }
        }
    }

    private string _draftComment;
    public string DraftComment
    {
        get => _draftComment;
        set => Set(ref _draftComment, value);
    }

    // ── Entry points ─────────────────────────────────────────────────────────

    public void Load(OpeningModel model)
    {
        // _focusUids is reset to null before FocusLabel is set, so the HasFocus change raised by
        // the label setter reports the cleared state.
        _model = model;
        _focusUids = null;
        FocusLabel = null;
        // RebuildLots already refreshes. The final Refresh runs again after the selection is
        // cleared and the level chips are built.
        RebuildLots(model?.Lots);
        RebuildLevels();
        SelectedRow = null;
        Refresh();
    }

    public void RebuildLots(List<LotEntry> lots)
    {
        // Active lot codes are collected before clearing, so a chip stays active across a rebuild
        // when its code reappears, compared case-insensitively.
        var active = new HashSet<string>(Lots.Where(l => l.IsActive).Select(l => l.Code), StringComparer.OrdinalIgnoreCase);
        Lots.Clear();
        foreach (var lot in lots ?? new List<LotEntry>())
            Lots.Add(new LotFilterChip { Code = lot.Code, ColorHex = lot.ColorHex, IsActive = active.Contains(lot.Code ?? "") });
        Refresh();
    }

    private void RebuildLevels()
    {
        Levels.Clear();
        // The first chip carries the same localized all-levels label that Matches treats as no
        // level filter.
        Levels.Add(new LevelChip { Name = LocalizationService.GetString("Filter_AllLevels"), IsAll = true });
        // Levels are grouped case-insensitively and ordered by each group's highest elevation;
        // reservations without a level get no chip.
        foreach (var g in (_model?.Reservations ?? new List<ReservationEntry>())
                     .Where(r => !string.IsNullOrEmpty(r.Level))
                     .GroupBy(r => r.Level, StringComparer.OrdinalIgnoreCase)
                     .OrderBy(g => g.Max(r => r.LevelElevation)))
            Levels.Add(new LevelChip { Name = g.Key, Elevation = g.Max(r => r.LevelElevation) });
    }

    /// <summary>Rebuilds the shown rows from the model and the filters, keeping the selection.</summary>
    public void Refresh()
    {
        // The selection is kept by reference and is cleared only when the refreshed filters hide
        // that row.
        var keep = _selectedRow;
        Rows.Clear();
        foreach (var r in (_model?.Reservations ?? new List<ReservationEntry>()).Where(Matches))
            Rows.Add(r);
        if (keep != null && !Rows.Contains(keep)) SelectedRow = null;
        OnPropertyChanged(nameof(TotalCount));
        OnPropertyChanged(nameof(ShownCount));
    }

    private bool Matches(ReservationEntry r)
    {
        if (r == null) return false;
        if (_focusUids != null && !_focusUids.Contains(r.Uid ?? "")) return false;
        var lots = Lots.Where(l => l.IsActive).Select(l => l.Code).ToList();
        // The active lot codes are gathered afresh for each row; an empty list lets every lot
        // through.
        if (lots.Count > 0 && !lots.Contains(r.Lot, StringComparer.OrdinalIgnoreCase)) return false;
        // Choosing the all-levels chip sets FilterLevel to its label, which this comparison treats
        // like no filter.
        if (!string.IsNullOrEmpty(_filterLevel) && _filterLevel != LocalizationService.GetString("Filter_AllLevels")
            && !string.Equals(r.Level, _filterLevel, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            // The search text is trimmed and matched as a case-insensitive substring of the
            // number, host type, host name or lot. For example, " 12 " matches number "A-120".
            var t = _searchText.Trim();
            return (r.Number ?? "").Contains(t, StringComparison.OrdinalIgnoreCase)
                   || (r.HostType ?? "").Contains(t, StringComparison.OrdinalIgnoreCase)
                   || (r.HostName ?? "").Contains(t, StringComparison.OrdinalIgnoreCase)
                   || (r.Lot ?? "").Contains(t, StringComparison.OrdinalIgnoreCase);
        }
        return true;
    }

    /// <summary>Selects a reservation, clearing the filters that hide it; false when the model lacks it.</summary>
    public bool FocusReservation(string uid)
    {
        var r = _model?.Reservations?.FirstOrDefault(x => string.Equals(x.Uid, uid, StringComparison.OrdinalIgnoreCase));
        if (r == null) return false;
        // Filters are cleared only when they would hide the reservation; otherwise the current
        // view is kept.
        if (!Matches(r))
        {
            _focusUids = null;
            FocusLabel = null;
            // Backing fields are set directly so each property setter does not run its own
            // Refresh; one Refresh follows.
            _searchText = null; OnPropertyChanged(nameof(SearchText));
            _filterLevel = null; OnPropertyChanged(nameof(FilterLevel));
            foreach (var l in Lots) l.IsActive = false;
            Refresh();
        }
        SelectedRow = r;
        return true;
    }

    /// <summary>Narrows the grid to a dashboard figure's reservations.</summary>
    public void ApplyDashboardFocus(string stat, string level, IEnumerable<string> uids, string labelKey)
    {
        // Null uids become an empty set, which hides every row. The given level replaces the level
        // filter, and the label falls back to the stat text when no key is given.
        _focusUids = new HashSet<string>(uids ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
        _filterLevel = level; OnPropertyChanged(nameof(FilterLevel));
        FocusLabel = string.IsNullOrEmpty(labelKey) ? stat : LocalizationService.GetString(labelKey);
        Refresh();
    }

    /// <summary>Re-reads, on the Revit thread, whether the selected row is in the active document.</summary>
    public void InvalidateSelectionPresence()
    {
        var row = _selectedRow;
        if (row == null) return;
        RevitContextService.ResolvePresence(row, (inDoc, pinned) =>
        {
            // A callback for a row that is no longer selected is dropped, so a slow answer cannot
            // mark the wrong row present.
            if (!ReferenceEquals(row, _selectedRow)) return;
            SelectedIsInActiveDoc = inDoc;
            SelectedIsPinned = pinned;
            // Commands whose can-execute reads presence are asked to re-evaluate now rather than
            // on the next input event.
            CommandManager.InvalidateRequerySuggested();
        });
    }

    // ── Editing ──────────────────────────────────────────────────────────────

    public bool CanEditIdentityNow(ReservationEntry entry)
    {
        // A read-only main view blocks every edit. Cloud projects ask the cloud policy per entry,
        // and local projects ask the permission facade, with false when it is absent.
        if (entry == null || MainViewModel.Instance?.IsReadOnly == true) return false;
        if (CloudSession.IsCloudProject) return CloudPermissionPolicy.CanEditIdentity(entry, _model);
        return PermissionServiceFacade.Instance?.CanEditReservation() ?? false;
    }

    /// <summary>Another live row of the model already carries this number.</summary>
    public bool IsNumberTaken(ReservationEntry entry, string typed)
    {
        if (string.IsNullOrWhiteSpace(typed)) return false;
        // The entry itself and rows deleted by SYN are ignored; the numbers are compared through
        // DuplicateNumberRule.SameNumber.
        return (_model?.Reservations ?? new List<ReservationEntry>()).Any(r =>
            !ReferenceEquals(r, entry) && !r.SynDeleted && DuplicateNumberRule.SameNumber(r.Number, typed));
    }

    /// <summary>
    /// Applies an inline edit: written to the element in the active document, logged on the row,
    /// and sent to the server for a cloud project.
    /// </summary>
    public void CommitChange(ReservationEntry entry, string paramName, string oldValue, string newValue)
    {
        if (entry == null) return;
        var now = DateTime.UtcNow;
        // Each edit is logged on the row with one UTC time, shared with ModifiedAt, the current
        // user and the source "cockpit".
        entry.ChangeLog.Add(new ChangeLogEntry
        {
            Parameter = paramName, OldValue = oldValue, NewValue = newValue,
            Source = "cockpit", ChangedAt = now, ChangedBy = Services.Authority.RoleResolver.CurrentUserId(),
        });
        entry.ModifiedAt = now;
        // The element is written for local and cloud projects alike; only cloud projects continue
        // to the server call.
        RevitContextService.WriteParameter(entry, paramName, newValue);
        if (!CloudSession.IsCloudProject) return;
        bool isNumber = paramName == RevitParameters.OpeningNumber;
        // A number edit fills the first argument of UpdateIdentity, and any other parameter's new
        // value goes in the third.
        var action = ScActions.UpdateIdentity(isNumber ? newValue : null, null, isNumber ? null : newValue, null, entry.AuthorDocId);
        // The server call is not awaited; SendAsync reports a failure itself.
        _ = SendAsync(entry, action);
    }

    private void SendComment()
    {
        var row = _selectedRow;
        var text = DraftComment?.Trim();
        if (row == null || string.IsNullOrEmpty(text)) return;
        // The draft is cleared before the send finishes and is not restored if the server refuses
        // it.
        DraftComment = null;
        _ = SendAsync(row, ScActions.Comment(text));
    }

    private void TogglePinned()
    {
        var row = _selectedRow;
        // The requested state is the opposite of the last known pin state. The answer is applied
        // only when the element was found and the row is still selected.
        RevitContextService.TogglePinned(row, !SelectedIsPinned, (found, pinned) =>
        {
            if (found && ReferenceEquals(row, _selectedRow)) SelectedIsPinned = pinned;
        });
    }

    private static async System.Threading.Tasks.Task SendAsync(ReservationEntry entry, Newtonsoft.Json.Linq.JObject action)
    {
        var outcome = await CloudWriteService.ActAsync(entry, action);
        // The warning is posted through the WPF dispatcher so the message is shown on the UI
        // thread.
        if (!outcome.Ok)
            RevitContextService.WpfDispatch.BeginInvoke(() => MainViewModel.Info(CloudProjectFlows.MapCloudError(outcome.Error), warning: true));
    }
}
