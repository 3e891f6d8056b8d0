using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Lordador.Auth.Supabase;
using Lordador.UI.Controls;
using Production.Models;
using Production.Services;
using Production.Services.Cloud;
using Production.Services.Data;
using Production.Services.Data.Bcfzip;
using Production.Services.Data.Viewpoints;
using Production.Services.Revit;
using Production.UI.ViewModels.Dialogs;
using Production.UI.ViewModels.Import;
using Production.UI.Views.Dialogs;
using Serilog;
using Lordador.UI.Helpers;

namespace Production.UI.ViewModels.Bcf;

public sealed partial class BcfViewModel : SectionViewModelBase
{
    private readonly IBcfTopicSource _topics;
    private readonly IProductionPortfolioSource _portfolio;
    private readonly IRevitViewpointService _revit;
    private readonly IClock _clock;
    private readonly ProductionPreferences _prefs;
    private readonly IBcfDefinitionsSource _definitions;
    private readonly IViewpointBlobStore _blobs;
    private readonly BcfImportCoordinator _import;
    private readonly IBcfImportSink _sink;
    /// <summary>
    /// Captured at construction, so the view model must be created on the UI thread for Marshal and
    /// UiResume to reach it.
    /// </summary>
    private readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
    private readonly DispatcherTimer _searchDebounce;
    /// <summary>
    /// Keyed by snapshot key with ordinal comparison, the same comparison the thumbnail loop uses
    /// for grouping and matching.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _topicThumbs = new(StringComparer.Ordinal);

    private int _thumbGen;
    private int _topicAvatarGen;

    /// <summary>
    /// These lists are replaced on each load, never changed in place.
    /// </summary>
    private IReadOnlyList<BcfTopic> _all = new List<BcfTopic>();
    private IReadOnlyList<SqmMember> _members = new List<SqmMember>();
    private IReadOnlyList<SqmMember> _projectMembers = new List<SqmMember>();
    private BcfBreadcrumbContext _context = BcfBreadcrumbContext.Empty;
    private BcfSession? _session;
    private SqmMember? _currentMember;
    private Guid _rosterOrgId;
    private Guid _rosterUserId;
    private Task? _loadTask;
    private int _detailGen;
    private int _topicsGen;
    private bool _isCreatingIssue;
    private bool _isImporting;

    [ObservableProperty] private TopicFilter _filter = TopicFilter.All;
    [ObservableProperty] private TopicCardViewModel? _selectedTopic;
    [ObservableProperty] private TopicDetailViewModel? _detail;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _sessionName = string.Empty;
    [ObservableProperty] private string _breadcrumbLabel = string.Empty;
    [ObservableProperty] private string _breadcrumbTopicsLabel = string.Empty;
    [ObservableProperty] private string _syncedLabel = string.Empty;
    [ObservableProperty] private string _topicCountLabel = string.Empty;
    [ObservableProperty] private string _filterAllLabel = string.Empty;
    [ObservableProperty] private string _filterOpenLabel = string.Empty;
    [ObservableProperty] private string _filterProgressLabel = string.Empty;
    [ObservableProperty] private string _filterSolvedLabel = string.Empty;
    [ObservableProperty] private string _filterAllCount = string.Empty;
    [ObservableProperty] private string _filterOpenCount = string.Empty;
    [ObservableProperty] private string _filterProgressCount = string.Empty;
    [ObservableProperty] private string _filterSolvedCount = string.Empty;
    [ObservableProperty] private string _messagesCountLabel = string.Empty;
    [ObservableProperty] private double _cardMinHeight = 92;

    /// <summary>When the topic list last came from a successful read.</summary>
    private DateTimeOffset? _readAt;
    /// <summary>
    /// When the rows on screen are a local snapshot - the portal is unreachable and no
    /// live read has come back yet. Null means the list is live or has never failed.
    /// </summary>
    private DateTimeOffset? _readCapturedAt;
    private string _loadFailure = string.Empty;
    private bool _rosterUnavailable;

    internal BcfViewModel(IBcfTopicSource topics, IProductionPortfolioSource portfolio,
        IRevitViewpointService revit, IClock clock, ProductionPreferences prefs,
        IBcfDefinitionsSource definitions, ViewpointArtefactWriter viewpointWriter,
        ViewpointArtefactReader viewpointReader, IViewpointBlobStore blobs,
        BcfImportCoordinator import, IBcfImportSink sink,
        BcfAttachmentFileCache? attachmentFiles = null)
    {
        _import = import;
        _sink = sink;
        _topics = topics;
        _portfolio = portfolio;
        _revit = revit;
        _clock = clock;
        _prefs = prefs;
        _definitions = definitions;
        _blobs = blobs;
        CardMinHeight = _prefs.TopicCardMinHeight;

        Decision = new DecisionViewModel(topics, prefs, definitions);
        Decision.TopicChanged += OnTopicChanged;

        Viewpoints = new ViewpointPanelViewModel(topics, revit, viewpointWriter, viewpointReader, prefs);
        Viewpoints.ViewpointsChanged += OnViewpointsChanged;

        Conversation = new ConversationViewModel(topics, revit, Viewpoints, attachmentFiles);
        Conversation.CommentAdded += OnCommentAdded;
        // The thread thumbnail renders off the view plate arriving; give the summaries
        // their picture once the plate lands.
        Viewpoints.ThumbnailDecoded += (_, _) => Conversation.RefreshAttachments();

        // Keeps the References 'View' row in step with the panel's origin view.
        Viewpoints.PropertyChanged += OnViewpointsPropertyChanged;

        // Each keystroke restarts the 300 ms interval, so the list is rebuilt once typing pauses.
        _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); RebuildTopics(); };
    }

    public ObservableCollection<TopicCardViewModel> Topics { get; } = [];
    public ObservableCollection<BreadcrumbSegment> BreadcrumbSegments { get; } = [];
    public DecisionViewModel Decision { get; }
    public ConversationViewModel Conversation { get; }
    public ViewpointPanelViewModel Viewpoints { get; }
    public bool HasSession => _session is not null;
    /// <summary>The signed-in account. A seam for tests; the live read is below.</summary>
    internal Func<Guid> SignedInUserReader { get; set; } = CurrentSignedInUserId;
    /// <summary>Another window of this document holds the import lock.</summary>
    internal Func<bool> ImportBlockedElsewhere { get; set; } = () => false;

    public bool HasSelection => SelectedTopic is not null;
    public bool IsAllFilter => Filter == TopicFilter.All;
    public bool IsOpenFilter => Filter == TopicFilter.Open;
    public bool IsInProgressFilter => Filter == TopicFilter.InProgress;
    public bool IsSolvedFilter => Filter == TopicFilter.Solved;
    public bool CanCreateIssue => HasSession && !_isCreatingIssue;
    public event EventHandler? BackToProjectsRequested;

    /// <summary>The org the import writes into; empty without a session.</summary>
    private Guid ImportOrgId() => _session?.OrgId ?? Guid.Empty;

    private string? ImportRefusalKey()
        => ImportAccess.RefusalKey(ImportRole(),
            _import is not null && _sink is not null && _sink.MayWriteTo(ImportOrgId()));
    private string? ImportRole()
        => ImportEntryRules.RoleToUse(_currentMember?.Role, _rosterOrgId, ImportOrgId(),
            _rosterUserId, SignedInUserReader());

    /// <summary>
    /// Import needs a session, no import running here or in another window of the document, no
    /// refusal from the access rules and a resolved role.
    /// </summary>
    public bool CanImport => ImportEntryRules.CanImportIntoSession(
        HasSession, _isImporting || ImportBlockedElsewhere(), ImportRefusalKey(), ImportRole() is not null);

    /// <summary>True while a chosen <c>.bcfzip</c> is merging in.</summary>
    public bool IsImporting => _isImporting;

    /// <summary>Called when another window of the same document locks or releases it.</summary>
    public void RefreshImportState() => RaiseImportState();

    /// <summary>
    /// Reloads the topic list and re-reads the seat - the Import button's enable state
    /// leans on the roster, and a grant that landed after this screen opened would
    /// otherwise never reach it. The window calls this when the portfolio returns.
    /// </summary>
    public Task ReloadTopicsAsync() => LoadTopicsAsync();

    public string ImportTooltip
    {
        get
        {
            var reason = ImportEntryRules.TooltipKey(ImportRefusalKey(),
                _isImporting || ImportBlockedElsewhere(), ImportRole() is not null);
            // No reason means no tooltip, so the binding receives null.
            return reason is null ? null! : L(reason);
        }
    }

    private void RaiseImportState()
    {
        OnPropertyChanged(nameof(CanImport));
        OnPropertyChanged(nameof(ImportTooltip));
        ImportIntoSessionCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanDeleteTopics));
        OnPropertyChanged(nameof(DeleteTopicsTooltip));
    }

    /// <summary>
    /// Seat-level UX only - every write is re-checked on the caller role. Disabled on a
    /// confirmed modeleur seat, and while the user is unresolved (signed out / roster not
    /// yet loaded) to match the server gate instead of waiting for 42501. Resolved
    /// manager+ seats stay enabled even when another creator owns the topic.
    /// </summary>
    public bool CanDeleteTopics => _currentMember is not null && _currentMember.Role != "modeleur";

    /// <summary>Tooltip: actionable <c>Action_Delete</c> copy enabled, else reason.</summary>
    public string DeleteTopicsTooltip
        => CanDeleteTopics ? L("Action_Delete")
            : _currentMember is null ? L("Bcf_DeleteUnknownMember")
            : L("Bcf_DeleteForbiddenTip");

    [RelayCommand]
    private async Task DeleteTopicFromList(TopicCardViewModel? card)
    {
        // Ignored while the decision panel is saving, and whenever the seat may not delete.
        if (card?.Model is null || !CanDeleteTopics || Decision.IsSaving) return;
        if (_prefs.ConfirmDelete
            && !MessageDialog.Confirm(
                L("Bcf_DeleteConfirm"), null, null, null, MessageSeverity.Danger, null)) return;
        // The list is reloaded only when the deletion was reported as successful.
        if (DecisionViewModel.ReportDeleteResult(
                await _topics.DeleteTopicAsync(card.Model.Id, CancellationToken.None)))
            _ = LoadTopicsAsync();
    }

    /// <summary>BIM 360/ACC topic-type vocabulary already seen in this session, fed to the create dialog.</summary>
    public IReadOnlyList<string> KnownTopicTypes => _all
        .Select(t => t.TopicType)
        .Where(t => !string.IsNullOrWhiteSpace(t))
        .ToList()!;

    /// <summary>The window that owns the dialogs opened from this screen.</summary>
    public Func<System.Windows.Window?> DialogOwner
    {
        get => _dialogOwner;
        // A null owner is replaced by a function returning null, and the viewpoint panel shares
        // the same owner.
        set { _dialogOwner = value ?? (() => null); Viewpoints.DialogOwner = _dialogOwner; }
    }
    private Func<System.Windows.Window?> _dialogOwner = () => null;

    /// <summary>Shows a session and starts loading its topics.</summary>
    public void LoadSession(BcfSession? session, BcfBreadcrumbContext? context = null)
    {
        _session = session;
        _context = context ?? BcfBreadcrumbContext.Empty;
        SessionName = session?.Name ?? string.Empty;
        OnPropertyChanged(nameof(HasSession));
        OnPropertyChanged(nameof(CanCreateIssue));
        CreateIssueCommand.NotifyCanExecuteChanged();
        RaiseImportState();
        // A new session drops every topic load still in flight for the previous one.
        _topicsGen++;
        _loadTask = LoadTopicsAsync();
    }

    /// <summary>So the opener can wait for the topic list before picking one out of it.</summary>
    public Task WaitForLoadAsync() => _loadTask ?? Task.CompletedTask;

    /// <summary>Clears everything the previous account left on screen.</summary>
    public void ResetForAccountChange()
    {
        // A failure in the purge is logged instead of propagating into the account change.
        try { ResetForAccountChangeCore(); }
        catch (Exception ex) { Log.Error(ex, "Production: la purge de l'écran BCF a échoué"); }
    }

    private void ResetForAccountChangeCore()
    {
        // Bumping the generations drops every load still in flight for the old account.
        _topicsGen++;
        _detailGen++;
        _thumbGen++;
        _topicAvatarGen++;
        _searchDebounce.Stop();
        _session = null;
        _loadTask = null;
        _context = BcfBreadcrumbContext.Empty;
        _all = new List<BcfTopic>();
        _members = new List<SqmMember>();
        _projectMembers = new List<SqmMember>();
        _currentMember = null;
        _rosterOrgId = Guid.Empty;
        _rosterUserId = Guid.Empty;
        _isCreatingIssue = false;
        _topicThumbs.Clear();
        _loadFailure = string.Empty;
        _readAt = null;
        _readCapturedAt = null;
        _rosterUnavailable = false;
        SyncedLabel = string.Empty;
        ErrorText = string.Empty;
        IsBusy = false;
        SelectedTopic = null;
        Detail = null;
        Topics.Clear();
        BreadcrumbSegments.Clear();
        SessionName = string.Empty;
        Decision.ResetForAccountChange();
        Conversation.ResetForAccountChange();
        Viewpoints.ResetForAccountChange();
        SearchText = string.Empty;
        Filter = TopicFilter.All;
        // Clearing SearchText restarted the debounce timer through OnSearchTextChanged; it is
        // stopped again so no delayed rebuild runs after the reset.
        _searchDebounce.Stop();
        // With the list emptied this rebuild also clears the selection, the detail and the
        // viewpoint panel.
        RebuildTopics();
        FilterAllCount = string.Empty;
        FilterOpenCount = string.Empty;
        FilterProgressCount = string.Empty;
        FilterSolvedCount = string.Empty;
        TopicCountLabel = string.Empty;
        BreadcrumbTopicsLabel = string.Empty;
        BreadcrumbLabel = string.Empty;
        MessagesCountLabel = string.Empty;
        OnPropertyChanged(nameof(HasSession));
        OnPropertyChanged(nameof(CanCreateIssue));
        CreateIssueCommand.NotifyCanExecuteChanged();
        RaiseImportState();
    }

    /// <summary>Selects a topic now in the list; the list is rebuilt first when a filter hid it.</summary>
    public bool SelectTopicById(Guid topicId)
    {
        var card = Topics.FirstOrDefault(c => c.Model.Id == topicId);
        // A topic loaded but hidden by the filter or the search is revealed; an id not in the
        // loaded list returns false.
        if (card is null && _all.Any(t => t.Id == topicId))
        {
            // Setting Filter already rebuilds the list through OnFilterChanged.
            Filter = TopicFilter.All;
            SearchText = string.Empty;
            // The search change only starts the debounce timer, so this explicit rebuild makes the
            // card available before the lookup below; the timer will rebuild once more later.
            RebuildTopics();
            card = Topics.FirstOrDefault(c => c.Model.Id == topicId);
        }
        if (card is null) return false;
        SelectTopic(card);
        return true;
    }

    [RelayCommand]
    private async Task Refresh()
    {
        _definitions.Invalidate();
        await LoadTopicsAsync();
    }

    [RelayCommand]
    private void Back() => BackToProjectsRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void SetFilter(string? filter)
    {
        // An unknown or null filter name leaves the current filter unchanged.
        if (!Enum.TryParse<TopicFilter>(filter, ignoreCase: true, out var parsed)) return;
        Filter = parsed;
    }

    [RelayCommand]
    private void SelectTopic(TopicCardViewModel? card)
    {
        if (card is null) return;
        foreach (var c in Topics)
            c.IsSelected = ReferenceEquals(c, card);
        SelectedTopic = card;
        _ = ReloadDetailAsync();
    }

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportIntoSession()
    {
        if (!CanImport) return;
        // The importer writes into the session on screen - never whichever session a
        // concurrent list load left behind, and never an empty id.
        var session = _session;
        // An empty org id means no session, or a session without an organisation; nothing is
        // imported in either case.
        var orgId = ImportOrgId();
        if (orgId == Guid.Empty) return;
        // The signed-in account is read directly from the SDK rather than the roster's
        // Current member: that member picks its match off the same field, so it cannot
        // be the independent witness the check needs.
        var account = SignedInUserReader();
        // The flag disables the Import command for the whole run, file dialog included, so a
        // second click cannot start another import.
        _isImporting = true;
        RaiseImportState();
        try
        {
            // With no owner window the dialog is shown unowned.
            var owner = DialogOwner?.Invoke();
            var dialog = new OpenFileDialog
            {
                Filter = L("Import_FileFilter"),
                CheckFileExists = true,
                Multiselect = false,
            };
            var chosen = owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            if (chosen != true) return;

            var path = dialog.FileName;
            var (archive, warning) = await Task.Run(() => BcfImportCoordinator.ReadFile(path));
            // The file is read on a worker thread; this returns to the UI thread before dialogs
            // and state changes.
            await new UiResume(_ui);
            if (archive is null)
            {
                MessageDialog.Warning(
                    (warning ?? new UiLine("Import_ErrFile")).Format(L), null, owner!);
                return;
            }
            // Sign-out or an account switch during the file dialog must not commit the
            // chosen package into someone else's target.
            if (!StillShowing(session!, account)) return;

            await _import.RunAsync(new ImportRequest
            {
                Owner = owner, FilePath = path, Archive = archive,
                OrgId = orgId, BcfId = session!.Id, IsNewSession = false,
                UserId = account,
            });
            // The importer's own dialogs may have left the UI thread; the checks below and the
            // list reload need it.
            await new UiResume(_ui);
            // A session or account switch during the import leaves the list alone.
            if (!StillShowing(session, account)) return;
            await LoadTopicsAsync();
        }
        catch (Exception ex)
        {
            // Surfaces what fails outside the importer's own dialogs rather than letting
            // the command end in an unhandled exception.
            Log.Warning(ex, "BCF import into the open session failed");
            Marshal(() => ErrorText = L("Bcf_ErrGeneric"));
        }
        finally
        {
            // On every exit - refusals and exceptions included - so the button never
            // stranded-disables.
            await new UiResume(_ui);
            _isImporting = false;
            RaiseImportState();
        }
    }

    /// <summary>True while the window still shows this session, for this account.</summary>
    private bool StillShowing(BcfSession session, Guid account)
        => ReferenceEquals(session, _session) && account == SignedInUserReader();

    [RelayCommand]
    private async Task CreateIssue()
    {
        if (!CanCreateIssue) return;
        // The flag blocks re-entry while the dialog is open, since CanCreateIssue turns false.
        _isCreatingIssue = true;
        OnPropertyChanged(nameof(CanCreateIssue));
        try
        {
            // A session without an org id falls back to the first loaded topic's org; with no
            // topics the dialog receives Guid.Empty.
            var orgId = _session!.OrgId != Guid.Empty ? _session.OrgId
                : _all.Count > 0 ? _all[0].OrgId : Guid.Empty;
            // Assignee choices come from the project members and the org roster.
            var assigneeChoices = AssigneeCandidates.Compute(
                _projectMembers, _members, [_currentMember]);
            var vm = new CreateTopicDialogViewModel(_topics, _definitions, _session, orgId, _context,
                KnownTopicTypes, _revit, assigneeChoices, _currentMember);
            if (!CreateTopicDialog.ShowFor(DialogOwner?.Invoke(), vm) || vm.Created is null) return;

            // Captures the current view for the new topic; a failure there does not undo
            // the creation.
            var captureOrg = _session.OrgId != Guid.Empty ? _session.OrgId : vm.Created.OrgId;
            try { await Viewpoints.CaptureForNewTopicAsync(vm.Created, captureOrg); }
            catch (Exception ex) { Log.Warning(ex, "Creation capture threw"); }
            // The list is reloaded before selecting so the new topic's card exists.
            await LoadTopicsAsync();
            // SelectTopicById clears the filter and search when they would hide the new topic.
            SelectTopicById(vm.Created.Id);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Create topic dialog failed");
            ErrorText = L("Bcf_ErrGeneric");
        }
        finally
        {
            _isCreatingIssue = false;
            OnPropertyChanged(nameof(CanCreateIssue));
        }
    }

    private async Task LoadTopicsAsync()
    {
        if (_session is null) return;
        // Captured before any await so the callbacks below can tell whether an account reset
        // or a session change happened while the reads were in flight.
        var gen = _topicsGen;
        // Read before the awaits so the roster is tagged with the account that started this load,
        // not whoever is signed in when the results land.
        var rosterUserId = SignedInUserReader();
        IsBusy = true;
        try
        {
            var read = await _topics.GetTopicsAsync(_session.ProjectId, _session.Id);
            var orgId = _session.OrgId != Guid.Empty ? _session.OrgId
                : read.Count > 0 ? read[0].OrgId : Guid.Empty;
            IReadOnlyList<SqmMember>? freshMembers = null;
            SqmMember? freshMe = null;
            var rosterReadFailed = false;
            // No organisation, from the session or the first topic, means no roster read;
            // ApplyRoster then decides what is kept.
            if (orgId != Guid.Empty)
            {
                try
                {
                    var roster = await _portfolio.GetOrgRosterAsync(orgId);
                    freshMembers = roster?.Members;
                    freshMe = roster?.Current;
                }
                catch (Exception ex)
                {
                    rosterReadFailed = true;
                    Log.Warning(ex, "Org roster load failed for {OrgId}; the topic list stands alone", orgId);
                }
            }
            IReadOnlyList<SqmMember> projectMembers = new List<SqmMember>();
            try
            {
                var alsoOnOrg = await _portfolio.GetProjectMembersAsync(_session.ProjectId);
                // A null result keeps the empty list, so project members are never null.
                projectMembers = alsoOnOrg ?? projectMembers;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Project members load failed for {ProjectId}; the org roster stands in",
                    _session.ProjectId);
            }

            // The results are applied on the UI thread because they update bound collections and
            // properties.
            Marshal(() =>
            {
                // The generation was captured before the awaits and is bumped by the account
                // reset and by a session change, so a load that started for the previous account
                // or session is dropped here instead of repainting the list with its rows.
                if (gen != Volatile.Read(ref _topicsGen)) return;
                _all = read;
                _projectMembers = projectMembers;
                // The roster is applied before the list is rebuilt so cards and search use the new
                // members.
                var rosterLost = ApplyRoster(orgId, rosterUserId, freshMembers, freshMe, rosterReadFailed);
                _loadFailure = string.Empty;
                // A live read sets this back to null, which removes the offline note.
                _readCapturedAt = read.CapturedAt;
                // Only a live read updates the sync time; a stale snapshot keeps the time of the
                // last live read.
                if (!read.IsStale) _readAt = _clock.Now;
                _rosterUnavailable = rosterLost;
                ApplyLoadStatus();
                RebuildTopics();
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "BCF topics load failed");
            Marshal(() =>
            {
                if (gen != Volatile.Read(ref _topicsGen)) return;
                // On failure the previous rows stay on screen; only the status banner changes.
                _loadFailure = ex.Message;
                ApplyLoadStatus();
            });
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Carries a known roster across a refresh that could not read it again: while the
    /// user and the organisation are the same as the load that produced them, a fresh
    /// read with nothing to contradict it wearing an empty list erases knowledge we
    /// still hold, not information. Returns whether a known roster ended up empty.
    /// </summary>
    private bool ApplyRoster(Guid orgId, Guid loadingUserId, IReadOnlyList<SqmMember>? freshMembers,
        SqmMember? freshMe, bool readFailed)
    {
        // A previous roster may be kept only when both the organisation and the loading user match
        // the ones it was recorded for; any change of either discards it.
        var keep = RosterRetention.MayKeep(_rosterOrgId, orgId, _rosterUserId, loadingUserId);
        // Members count as known when this read returned them or when the previous list may be
        // kept; a kept list can itself be empty.
        var gotMembers = freshMembers is not null || keep;
        // The current member counts as known only when it was read now or when a kept, non-null
        // member exists.
        var gotMe = freshMe is not null || (keep && _currentMember is not null);
        _currentMember = freshMe ?? (keep ? _currentMember : null);
        _members = freshMembers ?? (keep ? _members : []);
        // The roster's org and user are cleared together when nothing is known, so the next load
        // cannot keep stale data under an unrelated identity.
        _rosterOrgId = gotMembers || gotMe ? orgId : Guid.Empty;
        _rosterUserId = gotMembers || gotMe ? loadingUserId : Guid.Empty;
        // The role behind the Import and Delete states may have changed with the roster.
        RaiseImportState();
        return RosterRetention.MustReportIncomplete(readFailed, gotMembers, gotMe);
    }

    /// <summary>
    /// Who is signed in right now. The roster's <see cref="SqmOrgRoster.Current"/>
    /// is that same account resolved off the same feed, so it cannot witness whether the
    /// account changed since the list was loaded; this reader can.
    /// </summary>
    internal static Guid CurrentSignedInUserId()
    {
        try
        {
            // Before the auth service is initialised, or when the id is missing, blank or not a
            // Guid, the result is Guid.Empty, which never matches a signed-in account.
            if (!SharedAuth.IsInitialized) return Guid.Empty;
            var raw = SharedAuth.Service.CurrentUser?.Id;
            return !string.IsNullOrWhiteSpace(raw) && Guid.TryParse(raw, out var id)
                ? id : Guid.Empty;
        }
        catch { return Guid.Empty; }
    }

    /// <summary>
    /// Composes the sync label and the status banner from the last load: its failure,
    /// the offline snapshot note and the roster note.
    /// </summary>
    private void ApplyLoadStatus()
    {
        // The stale note takes precedence over the sync time while a snapshot is shown; with
        // neither, the label keeps its previous text.
        if (_readCapturedAt is not null)
            SyncedLabel = L("Bcf_SyncedStale");
        else if (_readAt is not null)
            SyncedLabel = LF("Bcf_Synced", _readAt.Value.ToLocalTime().ToString("HH:mm"));

        // The snapshot note precedes the roster note.
        ApplyStatus(_loadFailure,
            _readCapturedAt is null ? string.Empty : LF("Prod_OfflineSnapshot", Moment(_readCapturedAt.Value)),
            _rosterUnavailable ? L("Prod_RosterUnavailable") : string.Empty);
    }

    /// <summary>
    /// Loads every visible card's picture. A key shared by several cards is read once,
    /// and the decoded image is kept for the session, latched per generation.
    /// </summary>
    private async Task LoadTopicThumbnailsAsync(int generation)
    {
        // Cards are grouped by snapshot key so that, for example, three cards sharing one key
        // cause a single read; the first card's source key is used for the whole group.
        var keyToSource = Topics
            .Where(c => !string.IsNullOrEmpty(c.ThumbnailKey))
            .GroupBy(c => c.ThumbnailKey!, StringComparer.Ordinal)
            .Select(g => new KeyValuePair<string, string?>(
                g.Key, g.First().ThumbnailSourceKey))
            .ToList();
        if (keyToSource.Count == 0) return;
        // Cached images are painted before any read, so only the missing keys wait on storage.
        Attach(generation);   // paint whatever is already cached, immediately
        // Keys already in the session cache are not read again.
        var missing = keyToSource.Where(p => !_topicThumbs.ContainsKey(p.Key)).ToList();
        if (missing.Count == 0) return;

        // The missing thumbnails are read one by one off the UI thread.
        await Task.Run(async () =>
        {
            foreach (var p in missing)
            {
                // Checked before each read so a superseded loop stops fetching instead of
                // finishing the whole list.
                if (generation != Volatile.Read(ref _thumbGen)) return;
                var key = p.Key;
                try
                {
                    var image = await ReadTopicThumbAsync(key, p.Value).ConfigureAwait(false);
                    if (image is null) continue;
                    Marshal(() =>
                    {
                        // Checked again on the UI thread because a rebuild may have run between
                        // the read and this callback; the superseded image is then neither cached
                        // nor shown.
                        if (generation != Volatile.Read(ref _thumbGen)) return; // superseded
                        _topicThumbs[key] = image;
                        foreach (var card in Topics)
                            if (string.Equals(card.ThumbnailKey, key, StringComparison.Ordinal)) card.Thumbnail = image;
                    });
                }
                catch (Exception ex) { Log.Debug(ex, "Topic thumbnail could not be loaded: {Key}", key); }
            }
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// The image the card shows: the source image when it can be read and decoded,
    /// otherwise the snapshot.
    /// </summary>
    private async Task<BitmapSource?> ReadTopicThumbAsync(string snapshotKey, string? sourceKey)
    {
        // A source key equal to the snapshot key would read the same blob twice, so it is skipped
        // and only the snapshot read runs.
        if (!string.IsNullOrEmpty(sourceKey)
            && !string.Equals(sourceKey, snapshotKey, StringComparison.Ordinal))
        {
            var plate = DecodeThumb(
                await _blobs.ReadAsync(sourceKey, CancellationToken.None).ConfigureAwait(false));
            if (plate is not null) return plate;
            Log.Debug("Topic thumbnail {SourceKey} is unavailable; the snapshot stands in", sourceKey);
        }
        return DecodeThumb(
            await _blobs.ReadAsync(snapshotKey, CancellationToken.None).ConfigureAwait(false));
    }

    private void Attach(int generation)
    {
        if (generation != Volatile.Read(ref _thumbGen)) return;
        foreach (var card in Topics)
            if (!string.IsNullOrEmpty(card.ThumbnailKey)
                && _topicThumbs.TryGetValue(card.ThumbnailKey, out var img)) card.Thumbnail = img;
    }

    private static BitmapSource? DecodeThumb(byte[]? bytes)
    {
        // Null or empty bytes yield no image rather than a decode failure.
        if (bytes is not { Length: > 0 }) return null;
        try
        {
            var img = new BitmapImage();
            using var ms = new MemoryStream(bytes);
            img.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so disposing the memory stream
            // afterwards is allowed.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = ms;
            // Decoding to 96 pixels wide keeps the cached card images small whatever size the
            // stored image is.
            img.DecodePixelWidth = 96;
            img.EndInit();
            // Freezing is required because this runs on a worker thread and the image is later
            // handed to the UI thread.
            img.Freeze();
            return img;
        }
        catch (Exception ex) when (ex is NotSupportedException or ArgumentException or FileFormatException or IOException)
        { Log.Debug(ex, "A topic thumbnail could not be decoded"); return null; }
    }

    /// <summary>Rebuilds the list cards (image / density / status change) while keeping the selected topic.</summary>
    public void ApplyDensity()
    {
        CardMinHeight = _prefs.TopicCardMinHeight;
        RebuildTopics();
    }

    private void RebuildTopics()
    {
        // The selected id and version are read before the list is cleared, because clearing drops
        // the cards they come from.
        var currentId = SelectedTopic?.Model.Id;
        var currentUpdatedAt = SelectedTopic?.Model.UpdatedAt;
        Topics.Clear();
        // Each rebuild takes a new avatar generation; an avatar callback from an earlier rebuild
        // sees a different value and does not set its image.
        var avatarGen = ++_topicAvatarGen;
        foreach (var topic in _all.Where(Passes))
        {
            var t = topic;
            var member = MemberOf(t.AssignedTo);
            // A pending capture leads over the stored keys; a landed view plate takes
            // the place of the snapshot that stood in for it.
            var shown = PlatePartition.CardImageFor(
                TopicCardImage.FromKeys(t.ThumbnailKey, t.ThumbnailSourceKey),
                Conversation.PendingSnapshotKey, Viewpoints.FirstPlateImage);
            var card = new TopicCardViewModel(
                t, TimeLabel(t.UpdatedAt),
                member?.Initials ?? "?",
                CategoryPalette.BrushKeyFor(member?.Initials ?? t.LotCode ?? "?"),
                CardMinHeight, shown?.SnapshotKey, shown?.SourceKey);
            Topics.Add(card);
            // The avatar photo loads async; the guard drops the late image when a later
            // rebuild (filter/load/capture) replaced this card, so it never gets a stale fill.
            if (!string.IsNullOrWhiteSpace(member?.AvatarUrl))
                AvatarPhotoLoader.Load(member.AvatarUrl, _ui,
                    () => avatarGen == _topicAvatarGen, img => card.AssigneeImage = img);
        }
        RebuildCounters();
        // Incrementing here supersedes any thumbnail loop still running from an earlier rebuild;
        // that loop stops at its next generation check.
        _ = LoadTopicThumbnailsAsync(Interlocked.Increment(ref _thumbGen));
        // Falls back to the first visible card when the previous selection is filtered out or
        // gone.
        var keep = Topics.FirstOrDefault(c => currentId is not null && c.Model.Id == currentId.Value)
                   ?? Topics.FirstOrDefault();
        // An empty list clears the selection, the detail and the viewpoint panel together so none
        // keeps pointing at a removed topic.
        if (keep is null)
        {
            SelectedTopic = null;
            Detail = null;
            Viewpoints.Clear();
            return;
        }
        // A newer version of the selected topic, or another topic, is selected afresh so
        // the panels do not keep acting on what they captured before.
        var updatedAt = keep.Model.UpdatedAt;
        // Same topic, same UpdatedAt and a detail already showing it: only the selection marks and
        // SelectedTopic are refreshed.
        if (keep.Model.Id == currentId && updatedAt == currentUpdatedAt
            && Detail?.Topic?.Id == currentId)
        {
            // Same topic, same server version: the panel was not stale, so re-pointing it
            // would only rebuild its PropertyGrids and reset text the user is holding.
            foreach (var c in Topics) c.IsSelected = ReferenceEquals(c, keep);
            SelectedTopic = keep;
            return;
        }
        // Any other case goes through SelectTopic, which reloads the detail.
        SelectTopic(keep);
    }

    partial void OnSearchTextChanged(string value)
    {
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    partial void OnFilterChanged(TopicFilter value)
    {
        OnPropertyChanged(nameof(IsAllFilter));
        OnPropertyChanged(nameof(IsOpenFilter));
        OnPropertyChanged(nameof(IsInProgressFilter));
        OnPropertyChanged(nameof(IsSolvedFilter));
        RebuildTopics();
    }

    partial void OnSelectedTopicChanged(TopicCardViewModel? value)
    {
        // Every selection change invalidates detail reads still in flight for the previous card.
        _detailGen++;
        OnPropertyChanged(nameof(HasSelection));
    }

    private bool Passes(BcfTopic t)
    {
        switch (Filter)
        {
            case TopicFilter.Open: if (t.TopicStatus != BcfTopicStatus.Open) return false; break;
            case TopicFilter.InProgress: if (t.TopicStatus != BcfTopicStatus.InProgress) return false; break;
            case TopicFilter.Solved: if (t.TopicStatus != BcfTopicStatus.Solved) return false; break;
        }
        // The '#'/'@' prefix is a styling hint the search brackets carry, not part of the needle.
        var q = SearchText?.TrimStart('#', '@').Trim();
        if (string.IsNullOrEmpty(q)) return true;
        if ((t.Ref ?? string.Empty).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if ((t.Title ?? string.Empty).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        var member = MemberOf(t.AssignedTo);
        // An unassigned topic, or one whose assignee is not in the roster, matches only on ref or
        // title.
        if (member is null) return false;
        return (member.DisplayName ?? string.Empty).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0
            || (member.Initials ?? string.Empty).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private async Task ReloadDetailAsync()
    {
        var card = SelectedTopic;
        if (card is null) { Detail = null; return; }
        // Captured before the await so a selection change during the read can be detected.
        var gen = _detailGen;
        try
        {
            var read = await _topics.GetTopicDetailAsync(card.Model.Id);
            Marshal(() =>
            {
                // A detail read started before a later selection change is discarded.
                if (gen != Volatile.Read(ref _detailGen)) return;
                // Never let a late read repaint the panel with another card's topic.
                if (read?.Topic is null || read.Topic.Id != SelectedTopic?.Model.Id) return;
                ApplyDetail(read);
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Topic detail load failed");
            Marshal(() =>
            {
                // Only the newest detail read may clear the panels on failure.
                if (gen != Volatile.Read(ref _detailGen)) return;
                // Never let a failed read leave the panel editing the topic it selected
                // first - a status tap would then re-tap an unrelated issue.
                Detail = null;
                Decision.Clear();
                Conversation.Clear();
                Viewpoints.Clear();
                ErrorText = L("Bcf_DetailLoadFailed");
            });
        }
    }

    private void ApplyDetail(BcfTopicDetail detail)
    {
        var t = detail.Topic;
        // The 'View' row is filled in from the viewpoint panel once it knows the origin view.
        var references = new List<ReferenceRow>
        {
            new() { Label = L("Bcf_RefModel"), Value = t.ModelName ?? "—" },
            new() { Label = L("Bcf_RefView"), Value = "—" },
            new() { Label = L("Bcf_RefCreated"), Value = DisplayDates.Day(t.CreatedAt, TimeZoneInfo.Local) },
            new() { Label = L("Bcf_RefRevit"), Value = t.RevitVersion ?? "—" },
        };
        var history = detail.History.Select((h, index) => new HistoryItemViewModel
        {
            Text = HistoryText(h),
            WhoWhen = $"{ActorShortName(h.ActorId)} · {DisplayDates.DayTime(h.At, _clock.Now, TimeZoneInfo.Local)}",
            DotBrushKey = HistoryDotKey(h.Kind),
            IsLast = index == detail.History.Count - 1,
        }).ToList();
        Detail = new TopicDetailViewModel(detail, BuildLotLevel(t), references, history);

        // A session without an org id falls back to the topic's own org.
        var orgId = _session is not null && _session.OrgId != Guid.Empty ? _session.OrgId : t.OrgId;
        Viewpoints.Load(t, orgId, detail.Viewpoints, detail.Comments,
            Conversation.PendingViewpointId, _currentMember);
        // The panel load may raise no notification; refresh the 'View' row directly.
        RefreshViewReferenceRow();
        var meta = AuthorAttribution.Of(t.ExternalAuthor,
            _members.FirstOrDefault(m => m.UserId == t.CreatedBy));
        // The permission and tooltip are read once, so the decision panel gets both from the same
        // roster state.
        var canDelete = CanDeleteTopics;
        var deleteTooltip = DeleteTopicsTooltip;
        var choices = AssigneeCandidates.Compute(
            _projectMembers, _members, [MemberOf(t.AssignedTo)]);
        Decision.Load(t, AuthorDisplay.Name(meta), AuthorDisplay.Initials(meta), canDelete, deleteTooltip,
            meta.Member?.AvatarUrl, choices, meta.IsExternal);
        Conversation.Load(t, detail.Comments, detail.Viewpoints, _members, _currentMember,
            detail.History, detail.Attachments);

        MessagesCountLabel = LF("Bcf_MessagesCount",
            ThreadRules.VisibleMessageCount(detail.Comments));
    }

    public string? NextRefFor(Guid projectId)
    {
        // The number after the highest stored ref of the project; null when none parses.
        var maxRef = 0;
        bool any = false;
        foreach (var t in _all)
        {
            if (t.ProjectId != projectId || string.IsNullOrEmpty(t.Ref)) continue;
            var dash = t.Ref.LastIndexOf('-');
            // A ref is numbered by the digits after its last dash: "BCF-007" gives 7, while a ref
            // without a dash or with a non-numeric tail is skipped.
            if (dash < 0 || !int.TryParse(t.Ref.AsSpan(dash + 1), out var n)) continue;
            any = true;
            if (n > maxRef) maxRef = n;
        }
        // Refs ending in 7 and 12 give "BCF-013"; the three-digit padding is a minimum, so 999
        // gives "BCF-1000".
        return any ? $"BCF-{maxRef + 1:000}" : null;
    }

    private void OnCommentAdded(object? sender, EventArgs e) => _ = ReloadDetailAsync();

    private void OnViewpointsChanged(object? sender, EventArgs e)
    {
        // The saved viewpoint's bytes and summary were just replaced: drop ONLY the selected
        // topic's cached mini render so it re-reads the fresh thumbnail from the resolved
        // guid - never the whole session cache, which would flash every other card's image
        // off and back on (the same multi-card flicker this cache exists to prevent).
        var resavedKey = SelectedTopic?.ThumbnailKey;
        // Only the selected topic's cache entry is dropped, so the other cards keep their images.
        if (!string.IsNullOrEmpty(resavedKey)) _topicThumbs.Remove(resavedKey);
        // Both the list and the detail are reloaded, since the card image and the viewpoint panel
        // depend on the replaced viewpoint.
        _ = LoadTopicsAsync();
        _ = ReloadDetailAsync();
    }

    private void OnTopicChanged(object? sender, BcfTopic server)
    {
        _ = LoadTopicsAsync();
    }

    private void OnViewpointsPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property may have changed, so the row is
        // refreshed then too.
        if (e is null || string.IsNullOrEmpty(e.PropertyName)
            || string.Equals(e.PropertyName, nameof(ViewpointPanelViewModel.SelectedOriginViewName), StringComparison.Ordinal))
            RefreshViewReferenceRow();
    }

    /// <summary>
    /// Repaint the single 'View' row in place from the panel's origin name. Replacing the
    /// element (rather than mutating a shared ViewModel) is what actually notifies the
    /// binding; a row already showing that name is left as it is.
    /// </summary>
    private void RefreshViewReferenceRow()
    {
        // The 'View' row is the second reference row; the method does nothing without a detail or
        // with fewer rows.
        if (Detail is null || Detail.ReferenceRows.Count <= ViewReferenceRowIndex) return;
        var capture = Viewpoints.SelectedOriginViewName ?? "—";
        var row = Detail.ReferenceRows[ViewReferenceRowIndex];
        // An unchanged value leaves the row alone, avoiding a needless replacement in the
        // collection.
        if (string.Equals(row.Value, capture, StringComparison.Ordinal)) return;
        Detail.ReferenceRows[ViewReferenceRowIndex] =
            new ReferenceRow { Label = row.Label, Value = capture };
    }

    /// <summary>Position of the 'View' row among the references.</summary>
    private const int ViewReferenceRowIndex = 1;

    private SqmMember? MemberOf(Guid? userId)
    {
        if (userId is null) return null;
        return _members.FirstOrDefault(m => m.UserId == userId.Value);
    }

    // True while RebuildLocalizedContent is running, so a nested language change does
    // not rebuild the list again.
    private bool _rebuildingLocalizedContent;

    protected override void RebuildLocalizedContent()
    {
        // A language change raised while the list is being rebuilt does not start a second
        // rebuild.
        if (_rebuildingLocalizedContent) return;
        _rebuildingLocalizedContent = true;
        try { RebuildTopics(); }
        finally { _rebuildingLocalizedContent = false; }
        // The status banner was composed from the old catalog at the last load/save
        // outcome; without this it stayed in the old language until the next event.
        // The failure and snapshot components are kept verbatim (already localized or
        // raw server detail).
        ApplyLoadStatus();
        OnPropertyChanged(nameof(ImportTooltip));
        Viewpoints.RebuildLocalizedContent();
        // The detail is reloaded so the history and references are rebuilt in the new language.
        _ = ReloadDetailAsync();
    }

    public override void DetachLocalization()
    {
        base.DetachLocalization();
        Decision.DetachLocalization();
        Conversation.DetachLocalization();
        Viewpoints.DetachLocalization();
    }

    private static string BuildLotLevel(BcfTopic t)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(t.LotCode)) parts.Add(t.LotCode);
        if (!string.IsNullOrEmpty(t.LevelName)) parts.Add(t.LevelName);
        return string.Join(" · ", parts);
    }

    private string HistoryText(BcfHistoryEntry h) => h.Kind switch
    {
        BcfHistoryKind.Created => L("Hist_Created"),
        BcfHistoryKind.Imported => L("Hist_Imported"),
        BcfHistoryKind.CommentAdded => L("Hist_CommentAdded"),
        BcfHistoryKind.ViewpointAdded => L("Hist_ViewpointAdded"),
        BcfHistoryKind.StatusChanged => LF("Hist_StatusChanged",
            L(BcfEnums.LabelKey(BcfEnums.StatusFromStored(h.Payload)))),
        BcfHistoryKind.PriorityChanged => LF("Hist_PriorityChanged",
            L(BcfEnums.LabelKey(BcfEnums.PriorityFromStored(h.Payload)))),
        BcfHistoryKind.AssigneeChanged => LF("Hist_AssigneeChanged",
            Guid.TryParse(h.Payload, out var assignee) ? ActorShortName(assignee) : h.Payload ?? "—"),
        BcfHistoryKind.DueDateChanged => LF("Hist_DueDateChanged", h.Payload ?? "—"),
        BcfHistoryKind.TitleChanged => LF("Hist_TitleChanged", h.Payload ?? "—"),
        BcfHistoryKind.DescriptionChanged => L("Hist_DescriptionChanged"),
        BcfHistoryKind.TopicTypeChanged => LF("Hist_TopicTypeChanged", h.Payload ?? "—"),
        BcfHistoryKind.AttachmentAdded => LF("Hist_AttachmentAdded", h.Payload ?? "—"),
        _ => string.Empty
    };

    private string ActorShortName(Guid id)
    {
        var m = _members.FirstOrDefault(x => x.UserId == id);
        // An actor missing from the org roster is shown as a dash.
        if (m is null) return "—";
        var parts = (m.DisplayName ?? string.Empty).Split(' ');
        // A two-word name becomes the first word plus the second's initial, "First L."; a
        // single-word name is returned unchanged.
        return parts.Length > 1 && parts[1].Length > 0 ? $"{parts[0]} {parts[1][..1]}." : m.DisplayName;
    }

    private static string HistoryDotKey(BcfHistoryKind kind) => kind switch
    {
        BcfHistoryKind.AssigneeChanged => "PurpleBrush",
        BcfHistoryKind.StatusChanged => "BcfInProgressBrush",
        BcfHistoryKind.ViewpointAdded or BcfHistoryKind.AttachmentAdded => "BcfOpenBrush",
        BcfHistoryKind.CommentAdded => "BcfSolvedBrush",
        _ => "BcfClosedBrush"
    };

    private string TimeLabel(DateTimeOffset at)
    {
        var tz = TimeZoneInfo.Local;
        var local = DisplayDates.ToLocalSafe(at, tz);
        var today = DisplayDates.ToLocalSafe(_clock.Now, tz).Date;
        // Today shows the time, yesterday a localised word, anything older a short day; both dates
        // are taken in the local time zone.
        if (local.Date == today) return local.ToString("HH:mm");
        if (local.Date == today.AddDays(-1)) return L("Proj_Yesterday");
        return DisplayDates.ShortDay(at, _clock.Now, tz);
    }

    private void RebuildCounters()
    {
        FilterAllLabel = L("Bcf_FilterAll");
        FilterOpenLabel = L("Bcf_FilterOpen");
        FilterProgressLabel = L("Bcf_FilterInProgress");
        FilterSolvedLabel = L("Bcf_FilterSolved");
        FilterAllCount = _all.Count.ToString();
        FilterOpenCount = _all.Count(t => t.TopicStatus == BcfTopicStatus.Open).ToString();
        FilterProgressCount = _all.Count(t => t.TopicStatus == BcfTopicStatus.InProgress).ToString();
        FilterSolvedCount = _all.Count(t => t.TopicStatus == BcfTopicStatus.Solved).ToString();
        TopicCountLabel = LF("Bcf_IssuesCount", Topics.Count);
        RebuildBreadcrumb();
    }

    private void RebuildBreadcrumb()
    {
        BreadcrumbTopicsLabel = LF("Bcf_BreadcrumbTopics", _all.Count);
        var path = new List<BreadcrumbSegment>();
        void Add(string? text, bool mono)
        {
            // Empty parts are skipped, so the separator appears only between parts that are shown.
            if (string.IsNullOrEmpty(text)) return;
            path.Add(new BreadcrumbSegment
            {
                Separator = path.Count == 0 ? string.Empty : " / ",
                Text = text,
                IsMono = mono,
            });
        }
        Add(_context.OrgName, false);
        Add(_context.ProjectRoot, true);
        Add(_context.ProjectName, true);
        // The session name stands in only when the context gives no org, root or project name.
        if (path.Count == 0) Add(SessionName, false);
        BreadcrumbSegments.Clear();
        foreach (var segment in path) BreadcrumbSegments.Add(segment);
        // Segments "Org", "Root" and "Project" with a topics label "12 topics" give "Org / Root /
        // Project 12 topics".
        BreadcrumbLabel = string.Concat(path.Select(x => x.Separator + x.Text))
            + (path.Count == 0 ? string.Empty : " ") + BreadcrumbTopicsLabel;
    }

    private void Marshal(Action action)
    {
        // Runs inline on the UI thread; from any other thread the action is queued and this
        // returns before it runs.
        if (_ui.CheckAccess()) action();
        else _ = _ui.BeginInvoke(action);
    }
}
