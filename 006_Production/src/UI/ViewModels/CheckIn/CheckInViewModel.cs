// Check-in form state machine.
//
// A page-local gen counter guards the async completions: if Load() is re-entered
// while awaits are in flight, the older context's results must not overwrite the
// newer one.

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using Production.Models;
using Production.Services;
using Production.Services.Data;
using Production.Services.Data.CheckInAttachments;
using Production.Services.Data.CheckInSchema;
using Production.Services.Data.Viewpoints;
using Production.Services.Revit;
using Production.UI.ViewModels.CheckIn.Fields;
using Serilog;

namespace Production.UI.ViewModels.CheckIn;

/// <summary>
/// The "cover the day" surface. It lets a member complete the day's work in one screen.
///
/// <para>
/// Touched fields are never dropped without asking through <see cref="ConfirmDiscard"/>,
/// which the cover page may replace so the prompt stays UI-only and testable.
/// </para>
/// </summary>
public sealed partial class CheckInViewModel : ObservableObject
{
    /// <summary>
    /// Thumbnail decode width in pixels; the upload always keeps the full image.
    /// </summary>
    private const int ThumbnailWidth = 180;

    /// <summary>
    /// More than this many refusal reasons and the toast stops listing them; the rest are
    /// counted instead of spelled out. Keeps the banner one screenful.
    /// </summary>
    private const int MaxListedRefusals = 6;

    private readonly ICheckInSource _checkIns;
    private readonly IProductionPortfolioSource _portfolio;
    private readonly IClock _clock;
    private readonly ProductionPreferences _prefs;
    private readonly IRevitViewpointService _revit;
    private readonly ICheckInBlobStore _blobs;

    /// <summary>
    /// Volatile, because continuations read it after awaits that may resume away from the UI
    /// thread.
    /// </summary>
    private volatile bool _closed;

    private int _contextGen;
    private SqmOrgSummary _org;
    private bool _espaceEmpty;
    private bool _espacesFailed;
    /// <summary>
    /// At most this many avatars are shown; the rest are counted in the "+N" badge.
    /// </summary>
    private const int OrgMemberAvatarCap = 5;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasOrgMemberOverflow))]
    [NotifyPropertyChangedFor(nameof(OrgMemberOverflowText))]
    private int _orgMemberOverflowCount;
    private int _schemaGen;
    private int _todayGen;
    private TodayTotals _todayTotals;
    private bool _todayKnown;

    /// <summary>
    /// A fresh id per opening. Every shot of an unsubmitted form lives under
    /// <c>check-ins/{orgId}/{draftId}/</c> in blob storage, and the close seam sweeps
    /// that folder.
    /// </summary>
    private readonly Guid _draftId = Guid.NewGuid();

    /// <summary>
    /// Every org any draft of mine touched, so the session close can sweep every folder
    /// I created — including one a refusal or a second pick abandoned. The set is tiny
    /// (one entry per distinct organisation).
    /// </summary>
    private readonly HashSet<Guid> _blobOrgs = new();

    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private IReadOnlyList<SqmProject> _allProjects = new List<SqmProject>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorking))]
    private bool _isBusy;

    /// <summary>Latest page-level error (one human sentence). Only the warning banner displays it.</summary>
    [ObservableProperty]
    private string _errorText;

    [ObservableProperty]
    private SqmMember _member;

    [ObservableProperty]
    private string _orgName = string.Empty;

    public ObservableCollection<AvatarViewModel> OrgMembers { get; } = new();

    public bool HasOrgMemberOverflow => OrgMemberOverflowCount > 0;

    public string OrgMemberOverflowText => "+" + OrgMemberOverflowCount;

    [ObservableProperty]
    private PickerOptionViewModel _selectedSpace;

    [ObservableProperty]
    private PickerOptionViewModel _selectedProject;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnyOverlayOpen))]
    private bool _isSpaceListOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnyOverlayOpen))]
    private bool _isProjectListOpen;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAnyOverlayOpen))]
    private bool _isCalendarOpen;

    /// <summary>
    /// Search appears only when the list has more than 8 options.
    /// </summary>
    public bool IsSpaceSearchVisible => Spaces.Count > 8;

    public bool IsProjectSearchVisible => Projects.Count > 8;

    public bool IsSpaceListEmpty => FilteredSpaces.Count == 0;

    public bool IsProjectListEmpty => FilteredProjects.Count == 0;

    public bool IsAnyOverlayOpen => IsSpaceListOpen || IsProjectListOpen || IsCalendarOpen;

    public int MissingCount => FieldSet.MissingCount(Fields);

    public bool HasMissingCount => MissingCount > 0;

    public string MissingCountText
    {
        get
        {
            var missing = MissingCount;
            // With nothing missing the footer text is empty rather than "0 missing".
            if (missing == 0) return string.Empty;
            return missing == 1 ? L("Pointage_MissingCountOne") : LF("Pointage_MissingCount", missing);
        }
    }

    /// <summary>
    /// The footer sentence being null is what enables send, so every blocking reason flows through
    /// MissingSentence.
    /// </summary>
    public bool CanSubmit => !IsSending && !IsBusy && !Submitted && MissingSentence() == null;

    public bool IsWorking => IsBusy || IsSending;

    [ObservableProperty]
    private string _spaceQuery = string.Empty;

    [ObservableProperty]
    private string _projectQuery = string.Empty;

    [ObservableProperty]
    private string _todaySummary = string.Empty;

    /// <summary>Drives the "Revit view" grabber's disabled/tooltip state. Refreshed when an
    /// image cell's menu opens.</summary>
    [ObservableProperty]
    private bool _hasActiveDocument;

    public ObservableCollection<PickerOptionViewModel> Spaces { get; } = new();

    public ObservableCollection<PickerOptionViewModel> Projects { get; } = new();

    public ObservableCollection<FieldViewModel> Fields { get; } = new();

    /// <summary>
    /// One observable tile collection per image field, keyed by the field's key.
    /// </summary>
    private readonly Dictionary<string, ObservableCollection<CheckInShotViewModel>>
        _shotsByField = new(StringComparer.Ordinal);

    public ObservableCollection<PickerOptionViewModel> FilteredSpaces { get; } = new();

    public ObservableCollection<PickerOptionViewModel> FilteredProjects { get; } = new();

    /// <summary>Resource key of the sentence to toast once the check-in lands.</summary>
    public string SentSentenceKey { get; private set; } = "Pointage_Sent";

    /// <summary>
    /// The owner for dialogs, supplied by the cover page. Evaluated only when a picker is
    /// opened. The default returns null, which never anchors a dialog to Revit's window.
    /// </summary>
    public Func<Window> DialogOwner { get; set; } = () => null;

    /// <summary>The month calendar opened from a date field's inline button.</summary>
    public MonthPickerViewModel Calendar { get; }

    /// <summary>True while the form holds unsent work.</summary>
    public bool HasDraft => FieldSet.HasDraft(Fields);

    /// <summary>
    /// Asks the member before anything of theirs is lost. Defaults to a confirmation dialog;
    /// when set to null, the loss goes ahead without asking.
    /// </summary>
    public Func<string, bool> ConfirmDiscard { get; set; }

    /// <summary>Raised to close the page; the argument tells whether the check-in was sent.</summary>
    public event EventHandler<bool> CloseRequested;

    /// <summary>The initial context load started by the constructor.</summary>
    public Task Loaded { get; }

    /// <summary>True once a check-in has landed; the form is locked until the page closes.</summary>
    public bool Submitted { get; private set; }

    /// <summary>Missing/error text for the footer, or null when send is allowed.</summary>
    [ObservableProperty]
    private string _missingText;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWorking))]
    private bool _isSending;

    [ObservableProperty]
    private string _formErrorText;

    /// <summary>"Showing a saved copy from 14:02 — connect to see today's form." Null unless served from cache.</summary>
    [ObservableProperty]
    private string _formNoticeText;

    /// <summary>Which snapshot the banner text was built for, so a culture switch rebuilds it instead of blanking it.</summary>
    private DateTimeOffset? _formCachedAt;

    private FormSchema _schema;
    private int _projectProgress;

    /// <summary>
    /// Set when the session closes while a send is in flight. The send's own completion
    /// falls short of <see cref="Detach"/>, so close cannot sweep the draft then; the
    /// send's tail does it once the send has finished.
    /// </summary>
    private bool _sweepAfterSend;

    /// <summary>The date field the calendar was opened for.</summary>
    private DateFieldVm _calendarField;

    /// <param name="checkIns">Check-in reads/writes.</param>
    /// <param name="portfolio">Org / projects / espaces / roster.</param>
    /// <param name="clock">Local date — Revit date rule.</param>
    /// <param name="prefs">UI preferences; never synced.</param>
    /// <param name="revit">Active-doc grab. Null off-Revit.</param>
    /// <param name="blobs">Shot blob store (the check-in feature's own bucket).</param>
    /// <param name="hasActiveDocument">Whether a real doc existed when the page was opened.</param>
    public CheckInViewModel(ICheckInSource checkIns, IProductionPortfolioSource portfolio,
        IClock clock, ProductionPreferences prefs, IRevitViewpointService revit,
        ICheckInBlobStore blobs, bool hasActiveDocument)
    {
        _checkIns = checkIns;
        _portfolio = portfolio;
        _clock = clock;
        _prefs = prefs;
        _revit = revit;
        _blobs = blobs;

        _hasActiveDocument = hasActiveDocument;

        // Both calendar bounds start on today's date; a date field narrows them when it opens the
        // calendar.
        Calendar = new MonthPickerViewModel(clock.Today, clock.Today);
        Calendar.DateChosen += OnDateChosen;

        // Default: ask the member, so nothing is thrown away silently.
        ConfirmDiscard = message => MessageDialog.Confirm(message, owner: DialogOwner?.Invoke());

        // Paired with Detach.
        LocalizationService.CultureChanged += OnCultureChanged;
        // Strings are resolved before the load starts, so the first state the page shows is
        // already localized.
        RebuildLocalizedContent();
        Loaded = LoadAsync();
    }

    partial void OnIsBusyChanged(bool value) => RaiseShotState();

    partial void OnSelectedProjectChanged(PickerOptionViewModel value) => RaiseFormState();

    partial void OnSpaceQueryChanged(string value) =>
        RefreshFiltered(Spaces, FilteredSpaces, value, SelectedSpace, nameof(IsSpaceListEmpty));

    partial void OnProjectQueryChanged(string value) =>
        RefreshFiltered(Projects, FilteredProjects, value, SelectedProject, nameof(IsProjectListEmpty));

    partial void OnHasActiveDocumentChanged(bool value) => RaiseShotState();

    partial void OnIsSendingChanged(bool value) => RaiseShotState();

    [RelayCommand]
    private void ToggleSpaceList()
    {
        // The intended state is read before CloseOverlays, which would otherwise reset it and make
        // the toggle always open.
        var open = !IsSpaceListOpen;
        CloseOverlays();
        // Each opening starts with an empty search and a full list.
        SpaceQuery = string.Empty;
        RefreshFiltered(Spaces, FilteredSpaces, string.Empty, SelectedSpace, nameof(IsSpaceListEmpty));
        IsSpaceListOpen = open;
    }

    [RelayCommand]
    private void ToggleProjectList()
    {
        var open = !IsProjectListOpen;
        CloseOverlays();
        ProjectQuery = string.Empty;
        RefreshFiltered(Projects, FilteredProjects, string.Empty, SelectedProject, nameof(IsProjectListEmpty));
        IsProjectListOpen = open;
    }

    [RelayCommand]
    private void ToggleCalendar()
    {
        var open = !IsCalendarOpen;
        CloseOverlays();
        IsCalendarOpen = open;
    }

    /// <summary>
    /// Opens the month calendar for a specific date field. A date field's inline button
    /// calls this instead of borrowing the form's single calendar: each date field answers
    /// for its own cell, and which dates it allows is governed by its own window.
    /// </summary>
    public void OpenCalendarFor(DateFieldVm field)
    {
        _calendarField = field;

        if (field != null)
            Calendar.SetBounds(field.Settings.AllowFuture, field.Settings.MaxPastDays);

        ToggleCalendar();
    }

    [RelayCommand]
    private void CloseOverlays()
    {
        IsSpaceListOpen = false;
        IsProjectListOpen = false;
        IsCalendarOpen = false;
    }

    [RelayCommand]
    private void ChooseSpace(PickerOptionViewModel option)
    {
        if (option?.Model is not SqmCompany espace)
            return;

        CloseOverlays();

        if (ReferenceEquals(option, SelectedSpace))
            return;

        var entries = CheckInContextRules.ProjectsOf(_allProjects, espace.Id);
        // Image fields are not counted: their shots live per field key and survive a rebuild, so
        // only typed values would be lost.
        var dropped = Fields.Count(f => f is { IsTouched: true } and not ImageFieldVm);

        // An espace without projects empties the form, so touched fields ask first.
        if (entries.Count == 0 && dropped > 0 && !AskToDropFields(dropped))
            return;

        SelectedSpace = option;
        // The espace is remembered before ApplyEspace so that a project pick inside it is already
        // stored under the right espace.
        _prefs.LastEspace = espace.Id.ToString("D");
        ApplyEspace(entries, ParseGuid(_prefs.LastProject));
    }

    /// <summary>
    /// Rebuilds the project list for an espace and lands on the remembered project, or on
    /// the first one. When there is nothing the member may charge to, the form clears and
    /// the reason stays on screen — no project, so no schema load.
    /// </summary>
    private void ApplyEspace(IReadOnlyList<CheckInProjectEntry> entries, Guid? preferredProject)
    {
        Projects.Clear();

        foreach (var entry in entries)
            Projects.Add(NewProjectOption(entry));

        var initial = CheckInContextRules.PickProject(entries, preferredProject);
        // The option is matched by reference to the project model, so each entry maps to exactly
        // the option built above.
        var option = initial == null
            ? null
            : Projects.FirstOrDefault(o => ReferenceEquals(o.Model, initial.Project));

        if (option != null)
        {
            _espaceEmpty = false;
            ChooseProject(option);
        }
        else
        {
            ShowEmptyEspace();
        }

        // Every espace of the org names its own project set, so the picker catalog
        // changes with it.
        RefreshFiltered(Projects, FilteredProjects, string.Empty, SelectedProject, nameof(IsProjectListEmpty));
        OnPropertyChanged(nameof(IsProjectSearchVisible));
    }

    private void ShowEmptyEspace()
    {
        // Bumping the counter drops any schema load still in flight, so it cannot refill the form
        // after it was cleared.
        _schemaGen++;

        _espaceEmpty = true;
        SelectedProject = null;
        _projectProgress = 0;
        _schema = null;

        // Fields belong to a schema; a list the member cannot charge from has none.
        ReplaceFields(new List<FieldViewModel>());
        SetFormNotice(null);

        FormErrorText = L("Pointage_NoProjectInEspace");
        RaiseFormState();
    }

    [RelayCommand]
    private void ChooseProject(PickerOptionViewModel option)
    {
        if (option?.Model is not SqmProject project)
            return;

        var previous = SelectedProject;

        SelectedProject = option;
        _prefs.LastProject = project.Id.ToString("D");
        _projectProgress = project.Progress;

        CloseOverlays();
        // The pre-increment makes this load the newest one; every older in-flight load now fails
        // its counter check. The previous option goes along so that a refused switch can put it
        // back.
        _ = LoadSchemaAsync(project.Id, previous, ++_schemaGen, _contextGen);
    }

    /// <summary>
    /// Loads the schema of the selected project and rebuilds the *document* zone.
    /// A switch is rejected while work is kept and will be lost.
    /// </summary>
    private async Task LoadSchemaAsync(Guid projectId, PickerOptionViewModel previous, int schemaGen, int contextGen)
    {
        SetBusy(contextGen, true);

        try
        {
            var outcome = await _checkIns.GetSchemaAsync(projectId, CancellationToken.None);

            // The result is checked against both counters twice. Here it drops a reply that a
            // newer project pick or a reload made stale. Inside Marshal it is checked again,
            // because BeginInvoke defers the work and another pick can land in between.
            if (schemaGen != _schemaGen || contextGen != _contextGen)
                return;

            var settled = SchemaLoadOutcome.From(outcome);

            Marshal(() =>
            {
                // Second check, run on the UI thread at the moment the queued work runs. Detach
                // bumps both counters, so a reply that arrives after close also stops here.
                if (schemaGen != _schemaGen || contextGen != _contextGen)
                    return;

                if (settled.Schema == null)
                {
                    ShowNoForm(settled);
                    return;
                }

                if (ApplySchema(settled.Schema, previous))
                    SetFormNotice(settled.CachedAt);
            });
        }
        catch (Exception ex)
        {
            // The source reports its failures; anything that reaches here is a bug and
            // still must not take the form with it.
            Log.Warning(ex, "Check-in schema load failed for {Project}", projectId);

            if (schemaGen == _schemaGen && contextGen == _contextGen)
                Marshal(() => ShowNoForm(SchemaLoadOutcome.From(null)));
        }
        finally
        {
            SetBusy(contextGen, false);
        }
    }

    private void ShowNoForm(SchemaLoadOutcome outcome)
    {
        _schema = null;

        // No fields belong to a project the day cannot be charged to.
        ReplaceFields(new List<FieldViewModel>());
        SetFormNotice(null);

        if (outcome.FailureCode != null)
            Log.Warning("Check-in schema refused: {Code}", outcome.FailureCode);

        FormErrorText = L(outcome.FailureKey ?? "Pointage_FormUnavailable");
        RaiseFormState();
    }

    private void SetFormNotice(DateTimeOffset? cachedAt)
    {
        _formCachedAt = cachedAt;
        FormNoticeText = cachedAt.HasValue
            ? LF("Pointage_FormFromCache", cachedAt.Value.LocalDateTime.ToString("g", CultureInfo.CurrentUICulture))
            : null;
    }

    /// <summary>
    /// Rebuilds the field zone. Returns false when a switch that would lose kept work is
    /// refused — the previous project is then restored everywhere it is shown.
    /// </summary>
    private bool ApplySchema(FormSchema schema, PickerOptionViewModel previousProject)
    {
        // The current fields are passed in so the rebuild can carry over values the new schema
        // still defines, and report the touched ones it must drop.
        var install = FieldViewModelFactory.Rebuild(schema, Fields, _clock);

        if (install.AsksToConfirm && !AskToDropFields(install.DroppedTouched.Count))
        {
            // The espace already follows the restored project, or its catalog would
            // show projects under the wrong espace.
            RestoreEspaceOf(previousProject);
            SelectedProject = previousProject;
            _projectProgress = (previousProject?.Model as SqmProject)?.Progress ?? _projectProgress;
            var restored = previousProject?.Model as SqmProject;
            // An empty string clears the stored project when there was none before.
            _prefs.LastProject = restored == null ? string.Empty : restored.Id.ToString("D");
            RefreshFiltered(Projects, FilteredProjects, ProjectQuery, SelectedProject, nameof(IsProjectListEmpty));

            return false;
        }

        // The schema is stored only after the member agreed, so a refused switch keeps the old
        // schema and fields.
        _schema = schema;
        FormErrorText = null;
        ReplaceFields(install.Fields);

        // Shots of fields the new schema no longer carries are deleted from the store.
        SweepOrphanShotFields();
        WireFields();
        RaiseFormState();
        return true;
    }

    /// <summary>
    /// Walks the espace picker back to the espace that actually owns <paramref name="kept"/>'s
    /// project, so a refused switch does not leave a foreign project selected.
    /// </summary>
    private void RestoreEspaceOf(PickerOptionViewModel kept)
    {
        if (kept?.Model is not SqmProject project)
            return;

        var current = (SelectedSpace?.Model as SqmCompany)?.Id;
        if (current.HasValue && current.Value == project.CompanyId)
            return;

        var espace = Spaces.FirstOrDefault(s => ((SqmCompany)s.Model).Id == project.CompanyId);
        if (espace == null)
            return;

        SelectedSpace = espace;
        _prefs.LastEspace = project.CompanyId.ToString("D");
        _espaceEmpty = false;

        Projects.Clear();
        foreach (var entry in CheckInContextRules.ProjectsOf(_allProjects, project.CompanyId))
            Projects.Add(ReferenceEquals(entry.Project, project) ? kept : NewProjectOption(entry));

        OnPropertyChanged(nameof(IsProjectSearchVisible));
    }

    private PickerOptionViewModel NewProjectOption(CheckInProjectEntry entry) =>
        PickerOptionViewModel.ForProject(entry.Project, entry.Label, entry.ShortName, entry.ParentName,
            entry.Code, SelectedSpace?.DotBrush);

    /// <summary>
    /// Whether the member agrees to discard kept work. No prompt host means go ahead;
    /// a prompt that cannot be shown means refuse.
    /// </summary>
    private bool AskToDropFields(int count)
    {
        // The delegate is copied once, so it is the same one that is checked for null and then
        // invoked.
        var ask = ConfirmDiscard;
        if (ask == null) return true;

        try
        {
            return ask(LF("Pointage_FieldsDroppedConfirm", count));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Check-in field-loss confirmation could not be shown");
            // A prompt that failed to show counts as "no", so nothing is lost without the member
            // seeing the question.
            return false;
        }
    }

    /// <summary>
    /// Swaps the field collection and keeps the handler wiring balanced — a rebuilt
    /// schema must not leave the discarded fields subscribed to the form.
    /// </summary>
    private void ReplaceFields(IEnumerable<FieldViewModel> fields)
    {
        // Handlers are removed before Clear, because afterwards the old fields are no longer
        // reachable.
        foreach (var old in Fields)
            old.PropertyChanged -= OnFieldChanged;

        Fields.Clear();
        foreach (var field in fields)
        {
            Fields.Add(field);
            field.PropertyChanged += OnFieldChanged;
        }
    }

    /// <summary>
    /// Wires the image cells, seeds the date and progress controls and the
    /// remembered work kind.
    /// </summary>
    private void WireFields()
    {
        RefreshFieldChrome();

        foreach (var field in Fields)
            switch (field)
            {
                case DateFieldVm date:
                    date.Seed(_clock.Today);
                    break;
                // Only a percent field seeded from "project.progress" gets the project's progress,
                // and also as the previous value it is compared with.
                case PercentFieldVm percent when string.Equals(percent.Settings.SeedFrom, "project.progress", StringComparison.Ordinal):
                    percent.PreviousValue = _projectProgress;
                    percent.Seed(_projectProgress);
                    break;
                case ImageFieldVm image:
                    WireImageField(image);
                    break;
            }

        // Runs after the fields are in place, because it looks up the work_kind field among them.
        SeedPreferredKind();
    }

    /// <summary>
    /// The member's last deliberately chosen <c>work_kind</c>.
    /// </summary>
    private void SeedPreferredKind()
    {
        FieldSet.SeedPreferred(WorkKindField(), _prefs.LastKind);
    }

    private EnumFieldVm WorkKindField()
    {
        foreach (var field in Fields)
        {
            if (string.Equals(field.Key, "work_kind", StringComparison.Ordinal))
                return field as EnumFieldVm;
        }

        return null;
    }

    /// <summary>
    /// Resolves every control's caption and hint into its bindable
    /// properties. Runs again whenever the UI language changes.
    /// </summary>
    private void RefreshFieldChrome()
    {
        foreach (var field in Fields)
        {
            field.DisplayLabel = string.IsNullOrEmpty(field.LabelKey) ? field.Label : L(field.LabelKey);

            // The row's hint is an accessibility surface, not decoration: a member must be
            // told why a field cannot be filled.
            if (field is UnknownFieldVm)
                field.DisplayHint = L("Pointage_Field_UnsupportedHint");

            if (field is DateFieldVm date)
                date.NotifyCultureChanged();
        }
    }

    /// <summary>
    /// Resolves one cell's shots collection, creating it on first use.
    /// </summary>
    private ObservableCollection<CheckInShotViewModel> ShotsOf(string fieldKey)
    {
        if (!_shotsByField.TryGetValue(fieldKey, out var shots))
        {
            // Collections outlive the schema: a rebuild that keeps a field key finds its existing
            // shots here.
            shots = [];
            _shotsByField[fieldKey] = shots;
        }

        return shots;
    }

    private IEnumerable<ImageFieldVm> ImageFields()
    {
        foreach (var field in Fields)
        {
            if (field is ImageFieldVm image)
                yield return image;
        }
    }

    /// <summary>
    /// Wires one image cell to its own shots and into the shared upload mechanism: a capture,
    /// an attach or a drop onto the cell goes through <see cref="AddShotAsync"/>, which checks
    /// the cell's <see cref="ImageFieldSettings.Max"/>.
    /// </summary>
    private void WireImageField(ImageFieldVm field)
    {
        var shots = ShotsOf(field.Key);

        field.Tiles = shots;
        field.CaptureRequested = () => CaptureViewAsync(field);
        field.AttachRequested = () => AttachImageAsync(field);
        field.DropRequested = paths => ImportPathsAsync(field, paths);
        field.RemoveRequested = tile =>
        {
            if (tile is CheckInShotViewModel shot)
                RemoveShot(field, shot);
        };
        field.MenuOpening = RefreshDocumentState;

        // Keys come from the shots that survived, so a rebuilt cell starts with the tiles already
        // staged.
        field.Seed(shots.Select(s => s.Key).Where(k => !string.IsNullOrEmpty(k)).ToList());

        // A new schema may lower Max; the trim below removes tiles the cell's keys no longer
        // carry.
        TrimTilesToKeys(field, shots);

        // Unsubscribing first keeps the wiring idempotent, so a collection rewired after a rebuild
        // raises once per change.
        shots.CollectionChanged -= OnShotsChanged;
        shots.CollectionChanged += OnShotsChanged;

        SyncImageField(field);
    }

    /// <summary>
    /// Removes the observed shots the field's key set no longer carries and deletes their
    /// blobs from the store.
    /// </summary>
    private void TrimTilesToKeys(ImageFieldVm field, ObservableCollection<CheckInShotViewModel> shots)
    {
        var kept = new HashSet<string>(field.Keys, StringComparer.Ordinal);
        // A null tile or a tile with no key is always dropped.
        var dropped = shots.Where(s => s == null || !kept.Contains(s.Key ?? string.Empty)).ToList();

        if (dropped.Count == 0)
            return;

        foreach (var tile in dropped)
        {
            shots.Remove(tile);

            var key = tile?.Key;
            // The delete is not awaited; the tile leaves the form either way.
            if (_blobs != null && !string.IsNullOrEmpty(key))
                _blobs.DeleteShotAsync(key, CancellationToken.None);
        }

        // For example, 2 tiles trimmed from a cell with Max 3 gives "2 … 3".
        ErrorText = LF("Pointage_ShotsOverLimit", dropped.Count, field.Settings.Max);
    }

    /// <summary>
    /// Deletes the observed shots of every image field the live schema does not carry.
    /// </summary>
    private void SweepOrphanShotFields()
    {
        var live = new HashSet<string>(ImageFields().Select(f => f.Key), StringComparer.Ordinal);

        foreach (var fieldKey in _shotsByField.Keys.Where(k => !live.Contains(k)).ToList())
        {
            var shots = _shotsByField[fieldKey];
            // The handler is removed before the entry goes, because these collections are no
            // longer shown.
            shots.CollectionChanged -= OnShotsChanged;

            foreach (var shot in shots)
            {
                if (_blobs != null && shot != null && !string.IsNullOrEmpty(shot.Key))
                    _blobs.DeleteShotAsync(shot.Key, CancellationToken.None);
            }

            _shotsByField.Remove(fieldKey);
        }
    }

    /// <summary>Whether the cell can take one more shot right now.</summary>
    public bool CanAddShot(ImageFieldVm field)
    {
        // A null field cannot take a shot. Sending and busy block every cell, not just the one in
        // use.
        return field is { CanAddMore: true } && !IsSending && !IsBusy;
    }

    /// <summary>
    /// Whether the "Capture Revit view" target can produce a viewpoint image. It renders the
    /// active document only, so it is disabled without <see cref="HasActiveDocument"/>
    /// and shares the budget with file adds.
    /// </summary>
    public bool CanCapture(ImageFieldVm field)
    {
        // Capture needs the same free slot as a file add, plus an open document.
        return CanAddShot(field) && HasActiveDocument;
    }

    private string AddShotTooltip(ImageFieldVm field)
    {
        // Busy is reported first, because a free slot does not help while work is in progress.
        return CanAddShot(field) ? null
            : IsSending || IsBusy ? L("Bcf_BusyTip")
            : LF("Pointage_ShotsOverLimit_Tip", field?.Settings.Max ?? 0);
    }

    private string CaptureTooltipOf(ImageFieldVm field)
    {
        if (CanCapture(field))
            return null;

        return !HasActiveDocument ? L("Pointage_CaptureDisabledNoDoc") : AddShotTooltip(field);
    }

    /// <summary>
    /// Refreshes <see cref="HasActiveDocument"/> from the Revit surface. Cheap and
    /// idempotent.
    /// </summary>
    public void RefreshDocumentState()
    {
        if (_revit == null) return;

        try
        {
            HasActiveDocument = _revit.HasActiveDocument;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Check-in document state refresh failed");
        }
    }

    /// <summary>
    /// Captures the active view and stages the snapshot for the given image cell.
    /// Bails up front when the cell is full or busy — never starts Revit
    /// work that would then be discarded. Failures surface one human sentence on the banner.
    /// </summary>
    public async Task CaptureViewAsync(ImageFieldVm field)
    {
        // The check runs before the busy flag is set, so a refused capture never sets or clears
        // busy.
        if (!CanCapture(field))
        {
            ErrorText = CaptureTooltipOf(field) ?? L("Bcf_BusyTip");
            return;
        }

        ErrorText = null;

        try
        {
            IsBusy = true;
            RaiseShotState();

            if (_revit == null)
            {
                Log.Warning("Check-in capture asked for with no Revit surface wired");
                ErrorText = L("Bcf_CaptureFailedNoBridge");
                return;
            }

            var result = await _revit.CaptureActiveViewAsync(CancellationToken.None);

            // The page closed during the capture, so the image is discarded without a message.
            if (_closed) return;

            if (result == null || !result.IsSuccess)
            {
                ErrorText = CaptureSentence(result);
                return;
            }

            var capture = result.Value;
            var sentence = await AddShotAsync(field, capture.SnapshotPng,
                CheckInShotKind.View, capture.SuggestedLabel);

            if (sentence != null && !_closed)
                ErrorText = sentence;
        }
        catch (BridgeNotReadyException ex)
        {
            Log.Warning(ex, "Check-in capture found the Revit bridge gone");
            if (!_closed) ErrorText = L("Bcf_CaptureFailedNoBridge");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Check-in capture threw");
            if (!_closed) ErrorText = L("Bcf_CaptureFailedExport");
        }
        finally
        {
            IsBusy = false;
            RaiseShotState();
        }
    }

    /// <summary>
    /// Opens the image picker and stages the chosen file(s) for the cell. Multi-select is
    /// capped by free budget, not by the picker; files past the image budget are
    /// refused with the limit hint.
    /// </summary>
    public async Task AttachImageAsync(ImageFieldVm field)
    {
        if (!CanAddShot(field))
        {
            ErrorText = AddShotTooltip(field) ?? L("Bcf_BusyTip");
            return;
        }

        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            CheckFileExists = true,
            Filter = L("Bcf_ImportFilter"),
        };

        var owner = DialogOwner?.Invoke();
        bool? picked;

        try
        {
            // With no owner the dialog is shown unanchored.
            picked = owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Check-in image picker could not be shown");
            ErrorText = L("Pointage_PickerFailed");
            return;
        }

        // Cancel, or a null result, imports nothing and leaves the banner as it was.
        if (picked != true) return;

        await ImportPathsAsync(field, dialog.FileNames);
    }

    /// <summary>
    /// The single upload mechanism for image cells. Every file is
    /// checked, read and put through <see cref="AddShotAsync"/>;
    /// a refused file (not an image, too large) does not stop the batch.
    /// </summary>
    /// <param name="field">The target cell, supplied by the caller.</param>
    public async Task ImportPathsAsync(ImageFieldVm field, string[] paths)
    {
        if (field == null || paths == null || paths.Length == 0)
            return;

        if (!CanAddShot(field))
        {
            ErrorText = AddShotTooltip(field) ?? L("Bcf_BusyTip");
            return;
        }

        ErrorText = null;

        var added = 0;
        var refusals = new List<string>();
        var limitReached = false;
        var shots = ShotsOf(field.Key);

        try
        {
            IsBusy = true;
            RaiseShotState();

            for (var i = 0; i < paths.Length; i++)
            {
                // Once the session is gone the remaining work is no longer wanted, and the
                // close path has already swept the draft folder. Nothing to refuse into.
                if (_closed) return;

                // Checked on every pass because each successful add grows `shots`. A batch of 10
                // files into a cell with Max 4 and 1 existing shot stops after 3 adds.
                if (shots.Count >= field.Settings.Max)
                {
                    limitReached = true;

                    // Everything past the cap reports uniformly — with the image budget
                    // spent there is no room that could have taken the file.
                    for (var skipped = i; skipped < paths.Length; skipped++)
                        refusals.Add(LF("Bcf_ImportFailed", SafeName(paths[skipped])));

                    break;
                }

                try
                {
                    var refusal = RefuseImage(paths[i]);
                    if (refusal != null)
                    {
                        refusals.Add(refusal);
                        continue;
                    }

                    byte[] bytes;
                    try
                    {
                        bytes = File.ReadAllBytes(paths[i]);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Check-in image read failed for {Path}", paths[i]);
                        refusals.Add(LF("Bcf_ImportUnreadable", SafeName(paths[i])));
                        continue;
                    }

                    var sentence = await AddShotAsync(field, bytes, CheckInShotKind.File,
                        SafeNameWithoutExtension(paths[i]));

                    if (sentence == null)
                    {
                        added++;
                        continue;
                    }

                    refusals.Add(sentence);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Check-in image could not be added: {Path}", paths[i]);
                    refusals.Add(LF("Bcf_ImportFailed", SafeName(paths[i])));
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Check-in image import threw");
            if (!_closed) ErrorText = L("Bcf_ErrGeneric");
            return;
        }
        finally
        {
            IsBusy = false;
            RaiseShotState();
        }

        if (_closed)
            return;

        if (refusals.Count == 0)
            return;

        // One file, nothing succeeded and budget was free: its sentence says exactly what
        // happened. Budget runs out mid-batch: the count makes the per-file reasons readable.
        ErrorText = refusals.Count == 1 && !limitReached
            ? refusals[0]
            : RefusalReport(added, refusals, limitReached, field.Settings.Max);
    }

    private string RefusalReport(int added, List<string> refusals, bool limitReached, int max)
    {
        // The header carries added and refused counts, for example "2 added, 3 refused", before
        // any per-file reasons.
        var builder = new StringBuilder(LF("Bcf_ImportSummary", added, refusals.Count));

        // Only the first 6 reasons are listed. With 9 refusals, 6 bullets appear and the summary
        // line still carries the full count of 9.
        for (var i = 0; i < refusals.Count && i < MaxListedRefusals; i++)
            builder.Append('\n').Append("• ").Append(refusals[i]);

        // The limit hint is added once at the end, not per file, so the reason the batch stopped
        // is stated a single time.
        if (limitReached)
            builder.Append('\n').Append(LF("Pointage_ShotsOverLimit_Tip", max));

        return builder.ToString();
    }

    /// <summary>
    /// A human sentence when the path is not an accepted image file, or null. Checked before
    /// reading the file so a video or HEIC clip is refused up front.
    /// </summary>
    private string RefuseImage(string path)
    {
        // An empty or whitespace path gets the unnamed sentence, since there is no name to print.
        if (string.IsNullOrWhiteSpace(path))
            return L("Bcf_ImportNotAnImage");

        string extension;
        try
        {
            extension = Path.GetExtension(path);
        }
        catch (ArgumentException)
        {
            return LF("Bcf_ImportNotAnImageNamed", SafeName(path));
        }

        if (!ImageAttachmentRules.IsSupportedExtension(extension))
            return LF("Bcf_ImportNotAnImageNamed", SafeName(path));

        try
        {
            var info = new FileInfo(path);

            if (!info.Exists)
                return LF("Bcf_ImportUnreadable", SafeName(path));

            // The size is checked on disk before reading, so an oversized file is never loaded
            // into memory.
            if (!BcfAttachmentLimits.Fits(info.Length))
                return LF("Bcf_ImportTooLarge", SafeName(path), Mib(info.Length), MaxMib());
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Check-in image could not be measured: {Path}", path);
            return LF("Bcf_ImportUnreadable", SafeName(path));
        }

        return null;
    }

    /// <summary>
    /// Decodes a captured or imported image, uploads it to its own prefixed blob key,
    /// and grows the <b>observed</b> tile set on the success path only. No local
    /// temp file — the bytes go straight to blob storage.
    /// </summary>
    /// <returns>Null for success, otherwise the sentence to surface.</returns>
    private async Task<string> AddShotAsync(ImageFieldVm field, byte[] bytes,
        CheckInShotKind kind, string label)
    {
        var org = _org;
        if (org == null)
        {
            Log.Warning("A check-in image was refused: no organisation is loaded");
            return L("Pointage_ErrLoad");
        }

        if (_blobs == null)
        {
            Log.Warning("A check-in image was refused: no blob store is wired");
            return L("Bcf_StoreFailedWrite");
        }

        // An empty buffer cannot be stored. A capture and a file get different sentences because
        // only the file has a name to show.
        if (bytes == null || bytes.LongLength == 0)
            return kind == CheckInShotKind.View
                ? L("Bcf_CaptureFailedExport")
                : LF("Bcf_ImportUnreadable", label);

        // The size is checked again on the bytes actually read. The earlier FileInfo check can be
        // passed by a file that grows before it is read, and captures never had that check.
        if (!BcfAttachmentLimits.Fits(bytes.Length))
            return LF("Bcf_ImportTooLarge", label, Mib(bytes.Length), MaxMib());

        // Decoding runs on the thread pool so a large image does not stall the UI. The result is
        // frozen in Decode, which makes it usable back on the UI thread.
        var image = await Task.Run(() => Decode(bytes, ThumbnailWidth));

        // Null here means "say nothing": the page is gone, and no blob has been written yet.
        if (_closed)
            return null;

        if (image == null)
            return kind == CheckInShotKind.View
                ? L("Bcf_CaptureFailedExport")
                : LF("Bcf_ImportNotAnImageNamed", label);

        var shotId = Guid.NewGuid();

        var write = await _blobs.PutShotAsync(org.OrgId, _draftId, field.Key, shotId, bytes,
            CancellationToken.None);

        if (write == null || !write.IsSuccess)
            return StoreSentence(write?.FailureCode, label, bytes.Length);

        // Continuations after the blob put are not tied to the UI thread. The set is locked here
        // and in SweepAllDraftFolders so that a close cannot read it half-written.
        lock (_blobOrgs)
        {
            _blobOrgs.Add(org.OrgId);
        }

        // The session closed during the upload; nothing will ever check this shot in,
        // so the draft folder is swept now.
        if (_closed)
        {
            SweepDraft(org.OrgId);
            return null;
        }

        string refusal = null;
        // Runs on the UI thread. The cap is checked again because other adds may have filled the
        // cell while this upload was in flight. In that case the blob is already written but no
        // tile is shown, and the limit sentence is returned instead.
        Action publish = () =>
        {
            if (_closed)
                return;

            var tiles = ShotsOf(field.Key);
            if (tiles.Count >= field.Settings.Max)
            {
                refusal = LF("Pointage_ShotsOverLimit_Tip", field.Settings.Max);
                return;
            }

            tiles.Add(new CheckInShotViewModel
            {
                Id = shotId,
                Key = write.Key,
                Kind = kind,
                Label = label,
                Image = image,
            });
        };

        // If we are already on the dispatcher, run inline so that `refusal` is set before the
        // return. Otherwise await InvokeAsync for the same guarantee.
        if (_ui.CheckAccess())
            publish();
        else
            await _ui.InvokeAsync(publish);

        // Null on success and also when the page closed during publish. Callers treat null as
        // "nothing to tell the member".
        return refusal;
    }

    /// <summary>Removes one staged tile from its cell.</summary>
    public void RemoveShot(ImageFieldVm field, CheckInShotViewModel shot)
    {
        if (field == null || shot == null)
            return;

        ShotsOf(field.Key).Remove(shot);

        var key = shot.Key;
        if (_blobs != null && !string.IsNullOrEmpty(key))
            _blobs.DeleteShotAsync(key, CancellationToken.None);
    }

    /// <summary>Re-evaluates every cell's capture state after a thumbnail change.</summary>
    private void RaiseShotState()
    {
        SyncImageFields();
        RaiseFormState();
    }

    /// <summary>
    /// Keeps each cell's key list and capture/add gates aligned with its own tiles.
    /// The whole set is synced rather than just the collection just mutated.
    /// </summary>
    private void SyncImageFields()
    {
        foreach (var field in ImageFields())
            SyncImageField(field);
    }

    private void SyncImageField(ImageFieldVm field)
    {
        var keys = ShotsOf(field.Key)
            .Select(s => s.Key)
            .Where(k => !string.IsNullOrEmpty(k))
            .ToList();

        // Only touch the bound key list when the contents actually moved.
        if (!keys.SequenceEqual(field.Keys, StringComparer.Ordinal))
        {
            field.Keys.Clear();
            foreach (var key in keys)
                field.Keys.Add(key);
        }

        field.IsAddEnabled = CanAddShot(field);
        field.AddTooltip = AddShotTooltip(field);
        field.IsCaptureEnabled = CanCapture(field);
        field.CaptureTooltip = CaptureTooltipOf(field);
        // The required flag is copied from the definition on every sync.
        field.IsRequired = field.Definition.IsRequired;
    }

    private string CaptureSentence(CaptureResult result)
    {
        // The too-large sentence takes the size the bridge measured, read in the member's
        // culture: a bare "bytes" number is not actionable.
        var key = result?.FailureKey;
        // A failed capture with no key, or a null result, is reported as the bridge being
        // unavailable.
        if (string.IsNullOrEmpty(key))
            return L("Bcf_CaptureFailedNoBridge");

        if (string.Equals(key, "Bcf_CaptureFailedTooLarge", StringComparison.Ordinal))
        {
            // The bridge reports the size as an invariant integer string. A missing or unparsable
            // detail shows as 0 rather than failing the sentence.
            var byteCount = long.TryParse(result.FailureDetail, NumberStyles.Integer, CultureInfo.InvariantCulture, out var measured)
                ? measured
                : 0;

            return LF("Bcf_CaptureFailedTooLarge", Mib(byteCount), MaxMib());
        }

        return L(key);
    }

    /// <summary>
    /// The sentence for a put the store refused. <paramref name="failureCode"/> is the
    /// store's stable code.
    /// </summary>
    private string StoreSentence(string failureCode, string label, long byteCount) => failureCode switch
    {
        "too_large" => LF("Bcf_ImportTooLarge", label, Mib(byteCount), MaxMib()),
        "bad_key" => L("Bcf_StoreFailedBadKey"),
        "not_found" => L("Bcf_StoreFailedNotFound"),
        _ => L("Bcf_StoreFailedWrite"),
    };

    /// <summary>A byte count as mebibytes, in the member's culture — never 18375091 bytes.</summary>
    private static string Mib(long byteCount) =>
        BcfAttachmentLimits.ToMebibytes(byteCount).ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>The per-image ceiling as mebibytes, for the limit-hint sentences.</summary>
    private static string MaxMib() => Mib(BcfAttachmentLimits.MaxAttachmentBytes);

    /// <summary>
    /// The member-facing name of a file: what the banner may print. Falls back to the
    /// path itself when it holds invalid characters.
    /// </summary>
    private static string SafeName(string path)
    {
        // Empty input prints "?" so the sentence still reads.
        if (string.IsNullOrEmpty(path)) return "?";

        try
        {
            return Path.GetFileName(path);
        }
        catch (ArgumentException)
        {
            // Invalid path characters make GetFileName throw, and the raw path is printed instead.
            return path;
        }
    }

    /// <summary>An imported file's default label: its file name without the extension.</summary>
    private static string SafeNameWithoutExtension(string path)
    {
        if (string.IsNullOrEmpty(path)) return "?";

        try
        {
            return Path.GetFileNameWithoutExtension(path);
        }
        catch (ArgumentException)
        {
            return path;
        }
    }

    /// <summary>Decodes bytes into a frozen thumbnail, or null when they are not an image.</summary>
    private static BitmapSource Decode(byte[] bytes, int decodeWidth)
    {
        try
        {
            var image = new BitmapImage();

            using var stream = new MemoryStream(bytes);
            image.BeginInit();
            // OnLoad reads the whole stream during EndInit. That lets the `using` dispose the
            // MemoryStream safely once this method returns.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = stream;

            // DecodePixelWidth keeps only a 180-pixel-wide thumbnail in memory. The full-size
            // bytes are the ones uploaded.
            if (decodeWidth > 0)
                image.DecodePixelWidth = decodeWidth;

            image.EndInit();
            // Freeze is required because the bitmap is created on a pool thread but bound on the
            // UI thread.
            image.Freeze();

            return image;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "A check-in image could not be decoded");
            return null;
        }
    }

    /// <summary>
    /// Hard-sweeps the session's folder. Best effort — a failure here must not turn a
    /// successful close into an error.
    /// </summary>
    private void SweepDraft(Guid orgId)
    {
        try
        {
            // The delete is not awaited; only exceptions thrown synchronously by the call are
            // caught here.
            _blobs?.DeleteDraftAsync(orgId, _draftId, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Check-in draft sweep failed");
        }
    }

    /// <summary>Sweeps every folder this session may have written into.</summary>
    private void SweepAllDraftFolders()
    {
        Guid[] orgs;
        // The org set is copied under the lock, and the deletes are issued outside it.
        lock (_blobOrgs)
        {
            orgs = _blobOrgs.ToArray();
        }

        foreach (var org in orgs)
            SweepDraft(org);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Nothing sent.
        CloseRequested?.Invoke(this, false);
    }

    private static string ReadRevitMetadata(Func<string> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Check-in: Revit metadata unavailable");
            return null;
        }
    }

    [RelayCommand]
    private async Task Submit()
    {
        if (!CanSubmit)
            return;

        // Snapshots are taken before any await, so that a pick or reload during the send cannot
        // change which project, org or schema the draft carries.
        var project = SelectedProject?.Model as SqmProject;
        var org = _org;
        var schema = _schema;

        // Any missing piece blocks the send with the generic sentence. The log records which
        // pieces were absent.
        if (project == null || org == null || Member == null || schema == null)
        {
            ErrorText = L("Pointage_ErrGeneric");
            Log.Warning("Check-in submit blocked: project={HasProject} org={HasOrg} member={HasMember} schema={HasSchema}",
                project != null, org != null, Member != null, schema != null);
            return;
        }

        // Every shot must be filed under this organisation's draft folder.
        var misfiled = 0;
        // Every staged key must sit under this org and this draft id. A shot uploaded while
        // another org was loaded would otherwise be checked in against the wrong organisation.
        foreach (var pair in _shotsByField)
        {
            foreach (var shot in pair.Value)
            {
                // A null tile also counts as misfiled, so the send is blocked rather than skipping
                // it.
                if (shot == null || !CheckInBlobKeys.BelongsToDraft(shot.Key, org.OrgId, _draftId))
                    misfiled++;
            }
        }

        if (misfiled > 0)
        {
            ErrorText = LF("Pointage_ShotOrgMismatch", misfiled);
            Log.Warning("Check-in submit blocked: {Count} image(s) are not filed under {Org}/{Draft}",
                misfiled, org.OrgId, _draftId);

            return;
        }

        // A schema change rejects the day on this send (bad_schema); the form is
        // re-read then.
        var sent = false;
        var schemaChanged = false;

        IsSending = true;
        ErrorText = null;

        try
        {
            var draft = new CheckInDraft
            {
                ClientId = _draftId,
                RevitModel = ReadRevitMetadata(() => _revit?.ActiveDocumentName),
                RevitVersion = ReadRevitMetadata(() => _revit?.ActiveRevitVersion),
                OrgId = org.OrgId,
                ProjectId = project.Id,
                MemberId = Member.UserId,
                SchemaId = schema.SchemaId,
                SchemaVersion = schema.Version,
                System = FieldSet.BuildSystem(Fields, _clock.Today),
                Values = FieldSet.BuildValues(Fields),
            };

            var outcome = await _checkIns.SubmitAsync(draft, CancellationToken.None);

            switch (outcome)
            {
                case DataResult<Models.CheckIn>.Ok ok:
                    // Submitted is set before CloseRequested so that CanSubmit is false and Detach
                    // skips the sweep when the page closes.
                    Submitted = true;
                    // An idempotent reply means this draft id was already accepted, so the member
                    // gets the "already sent" sentence instead of a second confirmation.
                    SentSentenceKey = ok.Value is { Idempotent: true } ? "Pointage_SentAlready" : "Pointage_Sent";
                    sent = true;
                    break;

                case DataResult<Models.CheckIn>.Offline:
                    ErrorText = L("Pointage_ErrOffline");
                    break;

                case DataResult<Models.CheckIn>.Forbidden:
                    ErrorText = L("Pointage_ErrForbidden");
                    break;

                case DataResult<Models.CheckIn>.NotFound:
                    ErrorText = L("Pointage_ErrNotFound");
                    break;

                // A `status` bad_value is handled like bad_schema: both mean the form the member
                // filled no longer matches the server's, so the form is re-read.
                case DataResult<Models.CheckIn>.Failed { Code: "bad_schema" } or
                    DataResult<Models.CheckIn>.Failed { Code: "bad_value", Detail: "status" }:
                    schemaChanged = true;
                    ErrorText = L("Pointage_ErrSchemaChanged");
                    Log.Warning("Check-in submit refused: bad_schema {Detail}; re-reading the form",
                        ((DataResult<Models.CheckIn>.Failed)outcome).Detail);
                    break;

                case DataResult<Models.CheckIn>.Failed failed:
                    ErrorText = ImageRefusalSentence(failed) ?? L("Pointage_ErrGeneric");
                    Log.Warning("Check-in submit failed: {Code} {Detail}", failed.Code, failed.Detail);
                    break;

                case DataResult<Models.CheckIn>.Conflict:
                    ErrorText = L("Pointage_ErrGeneric");
                    Log.Warning("Check-in submit returned Conflict on a create");
                    break;

                default:
                    ErrorText = L("Pointage_ErrGeneric");
                    Log.Warning("Check-in submit returned an unexpected result: {Result}", outcome?.GetType().Name);
                    break;
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Check-in submit threw");
            ErrorText = L("Pointage_ErrGeneric");
        }
        finally
        {
            IsSending = false;
        }

        // After the finally: the read returns the *current* schema.
        if (schemaChanged && !_closed && ReferenceEquals(SelectedProject?.Model, project))
            _ = LoadSchemaAsync(project.Id, SelectedProject, ++_schemaGen, _contextGen);

        // The session closed mid-send. Its own close fell short of the sweep, so this is
        // the one place left to reclaim the draft. Never on a success: the shots are held
        // server-side now.
        if (_sweepAfterSend)
        {
            // Cleared first so the sweep runs at most once for this close.
            _sweepAfterSend = false;
            if (!sent)
                SweepAllDraftFolders();
        }

        // Closing comes last, after the flags and sweep are settled. A throwing handler is only
        // logged because the check-in has already landed.
        if (sent)
        {
            try
            {
                CloseRequested?.Invoke(this, true);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Check-in close after a successful send threw");
            }
        }
    }

    /// <summary>
    /// The sentence for an <i>image</i> refusal: the stable store code attributed
    /// to the shot whose key it carries, so the member is told which image is not
    /// storable rather than handed a backend code. Null when the refusal is not image-shaped.
    /// </summary>
    private string ImageRefusalSentence(DataResult<Models.CheckIn>.Failed fail)
    {
        CheckInShotViewModel shot = null;

        // The store quotes the offending shot's key as the detail, so the sentence can name
        // that shot.
        if (!string.IsNullOrEmpty(fail.Detail))
        {
            foreach (var pair in _shotsByField)
            {
                shot = pair.Value.FirstOrDefault(s =>
                    s != null && string.Equals(s.Key, fail.Detail, StringComparison.Ordinal));

                if (shot != null)
                    break;
            }
        }

        // A null sentence key means the code is not about images; the caller then shows the
        // generic error.
        var sentenceKey = CheckInImageRefusals.SentenceKey(fail.Code, shot != null);
        if (sentenceKey == null)
            return null;

        if (shot == null)
            return L(sentenceKey);

        // A shot with no label is named by the generic "shots" caption so the sentence still reads
        // naturally.
        var caption = string.IsNullOrWhiteSpace(shot.Label)
            ? L("Pointage_Shots")
            : shot.Label;

        return LF(sentenceKey, caption);
    }

    private async Task LoadAsync()
    {
        // Each load claims a new generation. Every later step compares against it and quits once a
        // newer load or Detach has moved it.
        var gen = ++_contextGen;
        SetBusy(gen, true);

        try
        {
            IReadOnlyList<SqmOrgSummary> organisations;

            try
            {
                organisations = await _portfolio.GetOrganisationsAsync(CancellationToken.None);
                // A null list becomes empty and null entries are removed, so PickOrganisation only
                // ever sees real organisations.
                organisations = (organisations ?? new List<SqmOrgSummary>()).Where(o => o != null).ToList();

                var org = CheckInContextRules.PickOrganisation(organisations, ParseGuid(_prefs.LastOrg));

                if (organisations.Count > 1)
                    Log.Warning("Check-in: {Count} organisations returned for the account; using {Org}",
                        organisations.Count, org?.OrgId);

                // Checked before marshalling so that a stale load never writes _org, even briefly.
                if (gen != _contextGen) return;

                Marshal(() =>
                {
                    if (gen != _contextGen) return;
                    _org = org;
                    OrgName = org?.Name ?? string.Empty;
                    // The chosen org is remembered only when there is one, so an empty account
                    // does not erase the previous choice.
                    if (org != null) _prefs.LastOrg = org.OrgId.ToString("D");
                });

                // With no org there is nothing to load. The form stays empty and AddShotAsync
                // refuses images.
                if (org == null) return;

                await LoadForOrgAsync(org.OrgId, gen);
            }
            catch (Exception ex)
            {
                // The source reports its own failures; anything that reaches here is a
                // bug and still must not take the page with it.
                Log.Warning(ex, "Check-in context load failed");

                // The banner is set only for the current load; an error from a stale one would
                // mislead.
                if (gen == _contextGen)
                    Marshal(() => ErrorText = L("Pointage_ErrLoad"));
            }
        }
        finally
        {
            SetBusy(gen, false);
        }
    }

    /// <summary>
    /// The busy flag belongs to one generation. A stale load finishing late cannot clear the busy
    /// state of a newer one.
    /// </summary>
    private void SetBusy(int gen, bool busy) =>
        Marshal(() => { if (gen == _contextGen) IsBusy = busy; });

    /// <summary>
    /// Reads the org's projects, its espaces and the signed-in member, then lands the
    /// form on the remembered espace and project — or on the first one the member is
    /// allowed to charge to. The espace read degrades: when it fails every
    /// project is offered.
    /// </summary>
    private async Task LoadForOrgAsync(Guid orgId, int gen)
    {
        // All three reads are started before any await so they run concurrently. Awaiting them in
        // turn then costs about the time of the slowest.
        var rosterTask = _portfolio.GetOrgRosterAsync(orgId, CancellationToken.None);
        var projectsTask = _portfolio.GetProjectsAsync(orgId, CancellationToken.None);
        // This read catches its own failure and reports Failed, so a missing espace list still
        // leaves the projects usable.
        var companiesTask = ReadCompaniesAsync(orgId);

        var roster = await rosterTask;
        var member = roster?.Current;

        if (gen != _contextGen)
            return;

        // The member is published early so the header can show them while projects and espaces are
        // still arriving.
        Marshal(() => { if (gen == _contextGen) { Member = member; } });

        ShowOrgMembers(roster?.Members, gen);

        var loaded = await projectsTask;
        // A null project list is treated as empty, which leads to the empty-espace state rather
        // than a crash.
        var all = loaded ?? new List<SqmProject>();

        if (gen != _contextGen)
            return;

        var read = await companiesTask;
        var companies = read.List;
        var espacesFailed = read.Failed;

        if (gen != _contextGen)
            return;

        Marshal(() =>
        {
            if (gen != _contextGen)
                return;

            _allProjects = all;
            _espacesFailed = espacesFailed;

            Spaces.Clear();

            // Unfiltered, so the counts match the project list the member opens above them.
            var counts = EspaceFilter.CountsByEspace(all);
            foreach (var espace in companies)
                Spaces.Add(NewSpaceOption(espace, counts));

            var picked = CheckInContextRules.PickEspace(companies, all,
                ParseGuid(_prefs.LastEspace), ParseGuid(_prefs.LastProject));

            // A null pick (no espaces, or the read failed) selects the synthetic "all projects"
            // option. That option is not in Spaces and carries no model.
            SelectedSpace = picked == null ? AllProjectsOption() : Spaces.FirstOrDefault(s => ReferenceEquals(s.Model, picked));

            RefreshFiltered(Spaces, FilteredSpaces, string.Empty, SelectedSpace, nameof(IsSpaceListEmpty));
            OnPropertyChanged(nameof(IsSpaceSearchVisible));

            // ProjectsOf gets a null id in the "all projects" case, and the remembered project is
            // preferred when it is in the list.
            ApplyEspace(CheckInContextRules.ProjectsOf(all, picked?.Id), ParseGuid(_prefs.LastProject));
        });

        // Today's totals are fetched only for the current generation and do not block the form
        // from showing.
        if (gen == _contextGen)
            await RefreshTodayAsync(member);
    }

    /// <summary>
    /// The org's espaces, ordered for display, plus whether reading them failed.
    /// </summary>
    private async Task<(IReadOnlyList<SqmCompany> List, bool Failed)> ReadCompaniesAsync(Guid orgId)
    {
        try
        {
            var companies = await _portfolio.GetCompaniesAsync(orgId, CancellationToken.None);
            // Ordering happens here so that Spaces, the counts and PickEspace all see the same
            // order.
            return (EspaceFilter.Order(companies), false);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Check-in espaces load failed for {OrgId}; every project is offered", orgId);
            return (new List<SqmCompany>(), true);
        }
    }

    private void ShowOrgMembers(IReadOnlyList<SqmMember> members, int gen)
    {
        members ??= new List<SqmMember>();

        try
        {
            Marshal(() =>
            {
                if (gen != _contextGen) return;
                OrgMembers.Clear();

                // Null members are skipped both in the avatars and in the overflow count, so the
                // two always add up.
                var shown = members.Where(m => m != null).Take(OrgMemberAvatarCap).ToList();
                foreach (var member in shown)
                {
                    var avatar = new AvatarViewModel(member);
                    OrgMembers.Add(avatar);

                    if (!string.IsNullOrWhiteSpace(member.AvatarUrl))
                    {
                        AvatarPhotoLoader.Load(
                            member.AvatarUrl,
                            _ui,
                            () => gen == _contextGen,
                            img => avatar.Image = img);
                    }
                }

                // For example, 8 real members with a cap of 5 show 5 avatars and "+3". Math.Max
                // keeps the count at 0 or above.
                OrgMemberOverflowCount = Math.Max(0, members.Count(m => m != null) - shown.Count);
            });
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Check-in org members load failed");
        }
    }

    private async Task RefreshTodayAsync(SqmMember member)
    {
        if (member == null)
            return;

        // A separate counter is used for totals, because a second refresh can start without any
        // change of context.
        var gen = ++_todayGen;

        try
        {
            var totals = await _checkIns.GetTodayTotalsAsync(member.UserId, _clock.Today, CancellationToken.None);

            // A null answer is not an empty day — leave the line.
            if (totals == null)
                return;

            Marshal(() =>
            {
                if (gen != _todayGen) return;
                _todayTotals = totals;
                _todayKnown = true;
                TodaySummary = SummaryOf(totals);
            });
        }
        catch (Exception ex)
        {
            // A failure leaves the line empty; it is context, not a blocker.
            Log.Warning(ex, "Check-in today totals load failed");
        }
    }

    private static string SummaryOf(TodayTotals totals)
    {
        // A zero count is shown as the "none" sentence, even though hours could be present.
        if (totals == null || totals.Count == 0)
            return Localizer.Instance["Pointage_TodaySummaryNone"];

        var hours = HoursInput.Format(totals.Hours);

        return totals.Count == 1
            ? LF("Pointage_TodaySummaryOne", totals.Count, hours)
            : LF("Pointage_TodaySummary", totals.Count, hours);
    }

    private void OnDateChosen(object sender, DateTime date)
    {
        // The field the calendar was opened for wins, but only while it is still in the form.
        // After a schema rebuild the first date field takes the value instead.
        var target = _calendarField is { } opened && Fields.Contains(opened)
            ? opened
            : Fields.OfType<DateFieldVm>().FirstOrDefault();

        if (target != null)
            target.Value = date;

        IsCalendarOpen = false;
    }

    private void OnShotsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        RaiseShotState();
    }

    private void OnFieldChanged(object sender, PropertyChangedEventArgs e)
    {
        // Remember only a value the member deliberately chose. The prefilled default is not
        // a choice, and storing it would make every later day's guess inherit itself.
        if (sender is EnumFieldVm enumField && e.PropertyName == nameof(EnumFieldVm.SelectedCode) &&
            enumField.IsTouched &&
            string.Equals(enumField.Key, "work_kind", StringComparison.Ordinal) &&
            !string.IsNullOrEmpty(enumField.SelectedCode))
        {
            _prefs.LastKind = enumField.SelectedCode;
        }

        RaiseFormState();
    }

    /// <summary>
    /// Rebuilds a filtered option list and keeps each option's checkmark aligned with
    /// the committed selection.
    /// </summary>
    private void RefreshFiltered(ObservableCollection<PickerOptionViewModel> all,
        ObservableCollection<PickerOptionViewModel> filtered, string query,
        PickerOptionViewModel selected, string emptyProperty)
    {
        filtered.Clear();
        var term = (query ?? string.Empty).Trim();

        foreach (var option in all)
        {
            // IsCurrent is set on every option, hidden or not, so that clearing the query shows
            // the right checkmark without another pass.
            option.IsCurrent = ReferenceEquals(option, selected);

            // An empty or blank query keeps every option. Otherwise the term may match anywhere in
            // the label or the meta text, ignoring case.
            if (term.Length > 0 &&
                (option.Label ?? string.Empty).IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0 &&
                (option.Meta ?? string.Empty).IndexOf(term, StringComparison.OrdinalIgnoreCase) < 0)
                continue;

            filtered.Add(option);
        }

        // The filtered list changed, so its matching empty-state property is raised by name.
        OnPropertyChanged(emptyProperty);
    }

    public void RaiseFormState()
    {
        MissingText = MissingSentence();
        OnPropertyChanged(nameof(CanSubmit));
        OnPropertyChanged(nameof(MissingCount));
        OnPropertyChanged(nameof(HasMissingCount));
        OnPropertyChanged(nameof(MissingCountText));
        OnPropertyChanged(nameof(HasDraft));
    }

    private string MissingSentence()
    {
        if (SelectedProject?.Model is not SqmProject)
        {
            // No project and an empty espace gives the specific reason; otherwise the footer just
            // asks for a project.
            return _espaceEmpty
                ? L("Pointage_NoProjectInEspace")
                : L("Pointage_Missing_Project");
        }

        // A load error that is already on screen is reused, so the footer and the banner say the
        // same thing.
        if (_schema == null)
            return FormErrorText ?? L("Pointage_FormUnavailable");

        var missing = FieldSet.FirstMissing(Fields);
        return missing == null ? null : SentenceFor(missing);
    }

    private static string SentenceFor(FieldViewModel field)
    {
        if (field.MissingReason is not { } reason)
            return null;

        var label = string.IsNullOrEmpty(field.DisplayLabel) ? field.Key : field.DisplayLabel;

        return reason switch
        {
            MissingReasonKind.Required => LF("Pointage_Field_Required", label),
            MissingReasonKind.OutOfRange => LF("Pointage_Field_OutOfRange", label),
            MissingReasonKind.FutureDate => LF("Pointage_Field_FutureDate", label),
            MissingReasonKind.EnumOption => LF("Pointage_Field_EnumOption", label),
            MissingReasonKind.TooFewImages => LF("Pointage_Field_TooFewImages", label),
            MissingReasonKind.UnknownType => LF("Pointage_Field_UnknownType", label),
            _ => LF("Pointage_Field_Required", label),
        };
    }

    private void Marshal(Action action)
    {
        // Calls on the UI thread run at once, in order. Calls from elsewhere are queued, which is
        // why queued callers check the generation again inside.
        if (_ui.CheckAccess())
            action();
        else
            _ui.BeginInvoke(action);
    }

    private void OnCultureChanged(object sender, EventArgs e)
    {
        RebuildLocalizedContent();
    }

    /// <summary>
    /// Rebuilds every string the page resolves from the language service, so a culture
    /// switch updates the visible text without resetting the form.
    /// </summary>
    private void RebuildLocalizedContent()
    {
        RebuildSpaceMetas();

        RefreshFieldChrome();

        // The empty-espace reason is a resolved string, so it is re-resolved in the new language.
        if (_espaceEmpty)
            FormErrorText = L("Pointage_NoProjectInEspace");

        // A language switch rebuilds the catalog without changing the project, so the
        // remembered type must be applied again.
        SeedPreferredKind();

        // The notice is rebuilt from the stored snapshot time, so a culture switch reformats it
        // instead of clearing it.
        if (_formCachedAt.HasValue)
            SetFormNotice(_formCachedAt);

        RaiseFormState();

        // Only a known total is redrawn. An unknown day keeps its empty line rather than switching
        // to "none".
        if (_todayKnown)
            TodaySummary = SummaryOf(_todayTotals);
    }

    /// <summary>
    /// Re-reads the espace metadata strings, preserving the selection. Count labels and
    /// the "all projects" option are localized.
    /// </summary>
    private void RebuildSpaceMetas()
    {
        if (Spaces.Count == 0)
        {
            // With no espaces, only the "all projects" option can be selected; rebuild it
            // in the new culture.
            if (SelectedSpace is { Model: null })
                SelectedSpace = AllProjectsOption();
            return;
        }

        var selected = (SelectedSpace?.Model as SqmCompany)?.Id;
        var counts = EspaceFilter.CountsByEspace(_allProjects);

        // Spaces holds only espace options, so the cast holds. The "all projects" option is never
        // added to this list.
        var rebuilt = Spaces.Select(s => NewSpaceOption((SqmCompany)s.Model, counts)).ToList();

        Spaces.Clear();
        foreach (var option in rebuilt)
            Spaces.Add(option);

        // The selected instance was replaced; keep the same espace selected and
        // refresh the filtered list.
        SelectedSpace = selected is { } id ? Spaces.FirstOrDefault(s => ((SqmCompany)s.Model).Id == id) : null;

        RefreshFiltered(Spaces, FilteredSpaces, SpaceQuery, SelectedSpace, nameof(IsSpaceListEmpty));
    }

    private static PickerOptionViewModel NewSpaceOption(SqmCompany espace, IReadOnlyDictionary<Guid, int> counts)
    {
        // An espace absent from the counts shows 0 projects.
        counts.TryGetValue(espace.Id, out var count);

        Brush dot = null;
        if (EspaceFilter.TryParseColor(espace.Color, out var r, out var g, out var b))
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // The brush is frozen so the shared option can be used from any thread and bound
            // without change tracking.
            brush.Freeze();
            dot = brush;
        }

        return new PickerOptionViewModel(
            espace,
            espace.Name,
            LF(count == 1 ? "Pointage_ProjectCountOne" : "Pointage_ProjectCount", count),
            true,
            dot);
    }

    private PickerOptionViewModel AllProjectsOption()
    {
        return new PickerOptionViewModel(null, L("Proj_EspaceAll"),
            _espacesFailed ? L("Proj_EspacesUnavailable") : null);
    }

    /// <summary>
    /// Deterministic teardown: invalidates in-flight context and schema results (a slow
    /// portfolio or schema call that finishes after detach must not mutate a torn-down
    /// page), sweeps the unsent draft, unhooks the field and shot handlers, the calendar
    /// and the culture seam. The cover page calls it on session close.
    /// </summary>
    public void Detach()
    {
        // Bumping both counters first makes every pending completion (context, schema, busy flag)
        // see itself as stale. It therefore does not write to a torn-down page.
        _contextGen++;
        _schemaGen++;

        // Set before the sweep decision. Upload and import continuations read it after their
        // awaits, and stop instead of staging shots into a folder that is being deleted.
        _closed = true;

        if (!Submitted)
        {
            // A live send owns the draft folder until it finishes. Sweeping now could delete shots
            // the server is about to accept, so the send's tail decides instead.
            if (IsSending)
            {
                // The session closed under a live send. Its completion does the sweep.
                _sweepAfterSend = true;
            }
            else
            {
                // Hard sweep: delete the draft folder. Cleanup page-lifetime,
                // not control-lifetime.
                SweepAllDraftFolders();
            }
        }

        LocalizationService.CultureChanged -= OnCultureChanged;

        foreach (var field in Fields)
            field.PropertyChanged -= OnFieldChanged;

        foreach (var pair in _shotsByField)
            pair.Value.CollectionChanged -= OnShotsChanged;

        Calendar.DateChosen -= OnDateChosen;

        Calendar.Detach();
    }

    /// <summary>
    /// Empty, null or malformed stored text becomes null, meaning "no preference".
    /// </summary>
    private static Guid? ParseGuid(string text) =>
        Guid.TryParse(text, out var id) ? id : null;

    private static string L(string key) => Localizer.Instance[key];

    private static string LF(string key, params object[] args)
    {
        var format = Localizer.Instance[key];

        try
        {
            // A translation whose placeholders do not match the arguments shows its raw text
            // instead of throwing into the UI.
            return string.Format(format, args);
        }
        catch (FormatException)
        {
            return format;
        }
    }
}
