using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lordador.Auth.Supabase;
using Lordador.UI.Helpers;
using Production.Models;
using Production.Services.Cloud;
using Production.Services.Data;
using Production.UI.ViewModels.Analytics;
using Production.UI.ViewModels.Bcf;
using Production.UI.ViewModels.Dialogs;
using Production.UI.ViewModels.Import;
using Production.UI.ViewModels.Projects;
using Production.UI.ViewModels.Settings;
using Serilog;

namespace Production.UI.ViewModels;

/// <summary>Shell-level state: the active section, the top bar context, the notification bell and the user menu.</summary>
public sealed partial class ProductionWindowViewModel : ObservableObject
{
    public bool HasUserImage => UserImage is not null;
    public bool HasOrgMemberOverflow => OrgMemberOverflowCount > 0;
    public string OrgMemberOverflowText => "+" + OrgMemberOverflowCount;

    public ProjectsViewModel Projects { get; }
    public BcfViewModel Bcf { get; }
    public AnalyticsViewModel Analytics { get; }
    public SettingsViewModel SettingsVm { get; }
    public string ProductName => Localizer.Instance["Prod_AppName"];
    public string RevitVersionLine =>
        (string.IsNullOrEmpty(RevitHostContext.VersionName) ? "Autodesk Revit" : RevitHostContext.VersionName)
        + " · Lordador " + AppVersion;

    public static string AppVersion
    {
        get
        {
            Version? v = typeof(ProductionWindowViewModel).Assembly.GetName().Version;
            return v is null ? "1.1.0" : v.Major + "." + v.Minor + "." + v.Build;
        }
    }
    public string UserTooltip => !IsAuthenticated || string.IsNullOrEmpty(UserEmail) ? Localizer.Instance["Prod_Status_SignedOut"] : UserEmail;
    public string UserBrushKey => IsAuthenticated && !string.IsNullOrEmpty(UserInitials) && UserInitials != "?"
        ? CategoryPalette.BrushKeyFor(UserInitials) : "Bg3Brush";

    // Consumed by the left rail to highlight the active section.
    public bool IsProjectsActive => ActiveSection == ProductionSection.Projects;
    public bool IsBcfActive => ActiveSection == ProductionSection.Bcf;
    public bool IsAnalyticsActive => ActiveSection == ProductionSection.Analytics;
    public bool IsSettingsActive => ActiveSection == ProductionSection.Settings;

    private readonly INotificationSource _notifications;
    private readonly IProductionPortfolioSource _portfolio;
    private readonly IBcfSessionSource _sessionSource;
    private readonly IClock _clock;
    private IReadOnlyList<ProductionNotification> _notificationRows = new List<ProductionNotification>();
    [ObservableProperty] private ProductionSection _activeSection;
    [ObservableProperty] private object _activeSectionViewModel = null!;
    [ObservableProperty] private string _orgName = string.Empty;
    [ObservableProperty] private string _contextPill = string.Empty;
    [ObservableProperty] private bool _isNotificationsOpen;
    [ObservableProperty] private bool _isScrimVisible;
    [ObservableProperty] private int _unreadCount;
    [ObservableProperty] private bool _isAuthenticated;
    [ObservableProperty] private string _userEmail = string.Empty;
    [ObservableProperty] private string _userInitials = "?";
    [ObservableProperty] private ImageSource? _userImage;
    private int _userAvatarGen;
    [ObservableProperty] private SqmOrgSummary? _currentOrg;
    [ObservableProperty] private SqmProject? _currentProject;
    [ObservableProperty] private BcfSession? _currentSession;
    [ObservableProperty] private Guid? _activeTopicId;

    /// <summary>At most this many org member avatars are fetched and displayed; the rest collapse into the overflow count.</summary>
    private const int OrgMemberAvatarCap = 5;

    /// <summary>Members of the open organisation not shown above the cap (for example for an org of 1 001 people, 996). 0 when none.</summary>
    [ObservableProperty]
    private int _orgMemberOverflowCount;
    public ObservableCollection<AvatarViewModel> OrgMembers { get; } = [];
    public ObservableCollection<NotificationRowViewModel> Notifications { get; } = [];
    private int _notificationsGen;

    /// <summary>Supplies the owner window for the dialogs opened from the shell.</summary>
    public Func<Window?> DialogOwner { get; set; } = () => null;
    /// <summary>
    /// Latest request stamp: a reply from an older request is dropped when a newer one finished first.
    /// </summary>
    private int _notificationLoadGen;
    private ProductionSection _previousSection = ProductionSection.Projects;

    private readonly System.Windows.Threading.Dispatcher _ui = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    private readonly BcfImportCoordinator? _import;
    private readonly IBcfImportSink? _importSink;
    private bool _newSessionImportRunning;

    /// <summary>
    /// User id the loaded data belongs to. An auth change to another user id purges
    /// the window and, when someone is signed in, reloads their data.
    /// </summary>
    private string _appliedAuthUserId = string.Empty;
    /// <summary>Latest org-members request stamp; a reply from a stale org is dropped.</summary>
    private int _orgMembersGen;

    internal ProductionWindowViewModel(
        ProjectsViewModel projects,
        BcfViewModel bcf,
        AnalyticsViewModel analytics,
        SettingsViewModel settings,
        INotificationSource notifications,
        IProductionPortfolioSource portfolio,
        IBcfSessionSource sessionSource,
        IClock clock,
        BcfImportCoordinator? import = null,
        IBcfImportSink? importSink = null)
    {
        _import = import;
        _importSink = importSink;
        _sessionSource = sessionSource;
        _clock = clock;
        Projects = projects;
        Bcf = bcf;
        Analytics = analytics;
        SettingsVm = settings;
        _notifications = notifications;
        _portfolio = portfolio;
        ActiveSectionViewModel = projects;

        Projects.ContextChanged += (_, ctx) =>
        {
            CurrentOrg = ctx.Org;
            CurrentProject = ctx.Project;
            if (ActiveSection == ProductionSection.Analytics && ctx.Project is not null)
                Analytics.Load(RootOf(ctx.Project.Id));
        };
        Projects.SessionOpenRequested += (_, session) =>
        {
            CurrentSession = session;
            // The selected row wins; without one the current project is kept.
            CurrentProject = Projects.SelectedRow?.Model ?? CurrentProject;
            Bcf.LoadSession(session, BuildBreadcrumb());
            ActiveSection = ProductionSection.Bcf;
            Analytics.Load(RootOf(session.ProjectId));
        };
        Projects.CreateSessionRequested += (_, project) => RequestCreateSession(project);
        // The BCF section's own import is blocked while a new-session import runs here.
        Bcf.ImportBlockedElsewhere = () => _newSessionImportRunning;
        Bcf.BackToProjectsRequested += (_, _) => ActiveSection = ProductionSection.Projects;
        SettingsVm.CloseRequested += (_, _) => ActiveSection = _previousSection;
        SettingsVm.DensityChanged += (_, _) => Bcf.ApplyDensity();

        try
        {
            if (SharedAuth.IsInitialized)
            {
                SharedAuth.Service.AuthStateChanged += OnAuthStateChanged;
                ApplyAuthState();
                // The applied id is recorded after the first auth read, so the first event
                // compares against the user already shown instead of purging.
                _appliedAuthUserId = CurrentAuthUserId();
            }
        }
        catch { /* non-fatal */ }
        _notifications.Changed += OnNotificationsChanged;
        LocalizationService.CultureChanged += OnCultureChanged;
        _ = LoadNotificationsAsync();
    }

    partial void OnActiveSectionChanging(ProductionSection oldValue, ProductionSection newValue)
    {
        // Settings is never remembered as the previous section, so closing it always returns to a
        // content section.
        if (oldValue != ProductionSection.Settings) _previousSection = oldValue;
    }

    partial void OnActiveSectionChanged(ProductionSection value)
    {
        // Analytics is reloaded for the selected project's root each time the section is entered.
        if (value == ProductionSection.Analytics && Projects.SelectedRow is not null)
            Analytics.Load(RootOf(Projects.SelectedRow.Model.Id));
        switch (value)
        {
            case ProductionSection.Bcf:
                ActiveSectionViewModel = Bcf;
                break;
            case ProductionSection.Analytics:
                ActiveSectionViewModel = Analytics;
                break;
            case ProductionSection.Settings:
                ActiveSectionViewModel = SettingsVm;
                _ = SettingsVm.RefreshExchangeFrameAsync();
                break;
            default:
                ActiveSectionViewModel = Projects;
                break;
        }
        OnPropertyChanged(nameof(IsProjectsActive));
        OnPropertyChanged(nameof(IsBcfActive));
        OnPropertyChanged(nameof(IsAnalyticsActive));
        OnPropertyChanged(nameof(IsSettingsActive));
    }

    partial void OnIsNotificationsOpenChanged(bool value) => CloseOverlaysCommand.NotifyCanExecuteChanged();

    partial void OnIsAuthenticatedChanged(bool value)
    {
        OnPropertyChanged(nameof(UserTooltip));
        OnPropertyChanged(nameof(UserBrushKey));
    }

    partial void OnUserEmailChanged(string value) => OnPropertyChanged(nameof(UserTooltip));

    partial void OnUserInitialsChanged(string value) => OnPropertyChanged(nameof(UserBrushKey));

    partial void OnUserImageChanged(ImageSource? value) => OnPropertyChanged(nameof(HasUserImage));

    partial void OnCurrentOrgChanged(SqmOrgSummary? value)
    {
        RefreshContext();
        _ = LoadOrgMembersAsync();
    }

    partial void OnCurrentProjectChanged(SqmProject? value) => RefreshContext();

    partial void OnOrgMemberOverflowCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasOrgMemberOverflow));
        OnPropertyChanged(nameof(OrgMemberOverflowText));
    }

    [RelayCommand]
    private void Navigate(string? section)
    {
        // Unknown or null section names are ignored and the active section stays as it is.
        if (!Enum.TryParse<ProductionSection>(section, ignoreCase: true, out var target)) return;
        ActiveSection = target;
    }

    [RelayCommand]
    private void ToggleNotifications()
    {
        IsNotificationsOpen = !IsNotificationsOpen;
        IsScrimVisible = IsNotificationsOpen;
    }

    [RelayCommand(CanExecute = nameof(CanCloseOverlays))]
    private void CloseOverlays()
    {
        IsNotificationsOpen = false;
        IsScrimVisible = false;
    }

    private bool CanCloseOverlays() => IsNotificationsOpen;

    [RelayCommand]
    private async Task MarkAllNotificationsRead()
    {
        // The ids come from the visible rows; mark-all sends nothing when none are unread.
        var unreadIds = Notifications.Where(n => n.IsUnread).Select(n => n.Model.Id).ToArray();
        if (unreadIds.Length == 0) return;
        await _notifications.MarkReadAsync(unreadIds);
    }

    [RelayCommand]
    private async Task OpenNotification(NotificationRowViewModel row)
    {
        var notification = row?.Model;
        if (notification is null) return;
        var account = _appliedAuthUserId;
        try
        {
            CloseOverlays();
            if (notification.SessionId != Guid.Empty)
            {
                if (CurrentSession?.Id != notification.SessionId)
                {
                    var sessions = await _sessionSource.GetSessionsAsync(notification.ProjectId);
                    // The account is captured before the await; if the signed-in user changed
                    // while sessions were fetched, the reply belongs to the previous account and
                    // is dropped before it touches the window.
                    if (!string.Equals(account, _appliedAuthUserId, StringComparison.Ordinal)) return;
                    var session = sessions.FirstOrDefault(s => s.Id == notification.SessionId);
                    if (session is not null)
                    {
                        // Two breadcrumb levels : when the session is scoped to an
                        // étude (multi-project), use the parent root as ProjectRoot so
                        // the breadcrumb shows the root crumb separately from the study
                        // crumb, instead of collapsing them into one.
                        var studyProject = session.SubprojectId is Guid sub
                            ? (Projects.FindProject(sub) ?? Projects.FindProject(notification.ProjectId))
                            : Projects.FindProject(notification.ProjectId);
                        if (studyProject is not null) CurrentProject = studyProject;
                        CurrentSession = session;
                        Bcf.LoadSession(session, BuildBreadcrumb(studyProject));
                        await Bcf.WaitForLoadAsync();
                        // Checked again after the session load, because Bcf.WaitForLoadAsync gives
                        // another auth change a chance to purge the window in between.
                        if (!string.Equals(account, _appliedAuthUserId, StringComparison.Ordinal)) return;
                    }
                }
            }

            // The account check is repeated here for the path that skipped both awaits, so topic
            // selection and mark-read never run for a user who is no longer signed in.
            if (!string.Equals(account, _appliedAuthUserId, StringComparison.Ordinal)) return;
            // When the topic cannot be selected, the section and active topic stay unchanged and
            // the notification stays unread.
            if (!Bcf.SelectTopicById(notification.TopicId)) return;
            ActiveTopicId = notification.TopicId;
            ActiveSection = ProductionSection.Bcf;
            if (notification.IsUnread)
                await _notifications.MarkReadAsync(new[] { notification.Id });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Opening a notification failed");
        }
    }

    private BcfBreadcrumbContext BuildBreadcrumb(SqmProject? project = null)
    {
        project ??= CurrentProject;
        // When the project has no parent, or the parent is unknown, the root crumb falls back to
        // the project's reference code.
        var root = Projects.FindProject(project?.ParentId)?.Name;
        if (string.IsNullOrEmpty(root)) root = project?.RefCode ?? string.Empty;
        return new BcfBreadcrumbContext
        {
            OrgName = CurrentOrg?.Name ?? string.Empty,
            // The parent project's name when the study is a subproject, else the project's code.
            ProjectRoot = root,
            ProjectName = project?.Name ?? string.Empty,
        };
    }

    // Help is not wired in Production yet: hide the shortcut instead of showing a dead entry.
    public bool IsHelpAvailable => false;

    private void RequestCreateSession(SqmProject project)
    {
        if (project is null) return;
        if (_newSessionImportRunning || Bcf.IsImporting)
        {
            // The create button is normally disabled while an import runs, this
            // guards any other entry point.
            Log.Warning("Production: nouvelle session BCF refusée, un import est en cours");
            Lordador.UI.Controls.MessageDialog.Warning(Lordador.UI.Helpers.Localizer.Instance["Import_Running"], null, DialogOwner?.Invoke());
            return;
        }
        // Scrim while the modal dialog is open, so it dims the app like other modals.
        // The notification popup keeps its own visibility rule afterwards.
        var importHandedOff = false;
        var account = _appliedAuthUserId;
        try
        {
            IsScrimVisible = true;
            var vm = new CreateBcfDialogViewModel(_sessionSource, _portfolio, project, BuildBreadcrumb(project), Bcf.NextRefFor,
                _import is not null ? _importSink : null);
            var ok = Views.Dialogs.CreateBcfDialog.ShowFor(DialogOwner?.Invoke(), vm);
            // The dialog is modal, so the account can change while it is open; a session created
            // under the previous account is not adopted into the current window.
            if (ok && vm.Created is not null && !string.Equals(account, _appliedAuthUserId, StringComparison.Ordinal))
            {
                Log.Warning("Production: session BCF créée sous un compte qui a changé pendant le formulaire ; non adoptée");
                return;
            }
            if (ok && vm.Created is not null)
            {
                CurrentProject = project;
                CurrentSession = vm.Created;
                Bcf.LoadSession(vm.Created, BuildBreadcrumb(project));
                ActiveSection = ProductionSection.Bcf;
                _ = Projects.RefreshCommand.ExecuteAsync(null);

                // Revit: the first import runs from the dialog, so the browsing flow does
                // no further validation. The whole import is now handed off to the
                // ImportCoordinator: it owns the temp lifetime and the no-archive
                // cleanup, and survives the BCF section being created after.
                if (vm.CarriedImportArchive is not null && _import is not null)
                {
                    // The flag is set before the fire-and-forget import starts, so
                    // Bcf.ImportBlockedElsewhere already reports true when RefreshImportState runs
                    // on the next line.
                    importHandedOff = true;
                    _newSessionImportRunning = true;
                    // The BCF section may already exist (opened before, with its Import
                    // button disabled): re-evaluate its import state now.
                    Bcf.RefreshImportState();
                    // The captured account travels with the import, so its tail can tell whether
                    // the user changed while it ran.
                    _ = ImportIntoNewSessionAsync(vm, project, account);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Create BCF dialog failed");
            // A failure before the hand-off leaves nothing to undo; after it, the flag would
            // otherwise stay true with no import left to clear it.
            if (importHandedOff)
            {
                // A failure after the hand-off would otherwise leave the
                // BCF section import state deadlocked.
                _newSessionImportRunning = false;
                Bcf.RefreshImportState();
                importHandedOff = false;
            }
        }
        finally
        {
            // After a hand-off the scrim stays up until ImportIntoNewSessionAsync resets it in its
            // finally block; otherwise it returns to the notification popup's own rule.
            if (!importHandedOff) IsScrimVisible = IsNotificationsOpen;
        }
    }

    /// <summary>Drives the dialog's import through <see cref="BcfImportCoordinator"/>.</summary>
    private async Task ImportIntoNewSessionAsync(CreateBcfDialogViewModel vm, SqmProject project, string account)
    {
        try
        {
            var created = vm.Created!;
            // Org binding : the role being re-checked is the one judged when the role lock
            // was committed, and the lock validated its anchor against that org.
            // An unknown org (no summary loaded at the time) never re-evaluates against
            // a different one.
            if (created.OrgId == Guid.Empty || created.OrgId != vm.ImportJudgedOrg)
            {
                Log.Warning("Production: import non lance, l'organisation de la session creee n'est pas celle dont le role a ete juge");
                Lordador.UI.Controls.MessageDialog.Warning(Lordador.UI.Helpers.Localizer.Instance["Import_OrgNotAllowed"], null, DialogOwner?.Invoke());
                return;
            }
            var outcome = await _import!.RunAsync(new ImportRequest
            {
                Owner = DialogOwner?.Invoke(),
                FilePath = vm.CarriedImportFilePath,
                Archive = vm.CarriedImportArchive,
                OrgId = created.OrgId,
                BcfId = created.Id,
                IsNewSession = true,
                UserId = vm.ImportJudgedFor,
            });
            // The tail touches the BCF section, which may have been disposed while
            // the import was still running: marshal to the shell dispatcher.
            await new UiResume(_ui);
            // Nothing is reloaded for a user who is no longer signed in, but the finally block
            // below still clears the import flag.
            if (!string.Equals(account, _appliedAuthUserId, StringComparison.Ordinal))
            {
                Log.Warning("Production: import terminé sous un compte qui a changé ; rien n'est rechargé");
                return;
            }
            // The session is closed only when it is still the open one; if the user moved to
            // another session meanwhile, that view is left alone.
            if (outcome.SessionRemoved)
            {
                if (CurrentSession?.Id == created.Id)
                {
                    CurrentSession = null;
                    Bcf.LoadSession(null, null);
                    ActiveSection = ProductionSection.Projects;
                }
            }
            else if (CurrentSession?.Id == created.Id)
            {
                // The session stays open, but everything it used to look like changed
                // under it: a replace with zero topics leaves it empty with its old
                // file and date. Reload the topics, the footer date and the status.
                await Bcf.ReloadTopicsAsync();
            }
            // The project list is refreshed in both outcomes, so a removed or updated session
            // shows up in the counts.
            await Projects.RefreshCommand.ExecuteAsync(null);
        }
        catch (Exception ex)
        {
            // The import itself reported through its own choices ; this guards the
            // rest so it can never go unobserved.
            Log.Warning(ex, "Production: la suite d'import d'une nouvelle session a échoué");
        }
        finally
        {
            // Whatever happened, the section keeps working : back on the loaded
            // session when there is one. This covers the failure path too,
            // otherwise the BCF section stayed stuck on empty/Failed.
            await new UiResume(_ui);
            _newSessionImportRunning = false;
            Bcf.RefreshImportState();
            IsScrimVisible = IsNotificationsOpen;
        }
    }

    private void RefreshContext()
    {
        OrgName = CurrentOrg?.Name ?? string.Empty;
        SettingsVm.ProjectName = CurrentProject?.Name ?? string.Empty;
        var initials = CurrentOrg?.Initials;
        var code = CurrentProject?.RefCode;
        // The pill is empty only when both parts are missing; a single missing part shows as "—",
        // for example "AB / —".
        ContextPill = string.IsNullOrEmpty(initials) && string.IsNullOrEmpty(code)
            ? string.Empty
            : $"{initials ?? "—"} / {(string.IsNullOrEmpty(code) ? "—" : code)}";
    }

    private async Task LoadOrgMembersAsync()
    {
        var org = CurrentOrg;
        // The stamp is taken before the await. A reply whose stamp is no longer the latest is
        // dropped, so a fast switch between organisations never shows the first organisation's
        // members.
        var gen = ++_orgMembersGen;
        // With no organisation there is nothing to fetch: the strip is emptied and the overflow
        // count reset.
        if (org is null) { Marshal(() => { OrgMembers.Clear(); OrgMemberOverflowCount = 0; }); return; }
        try
        {
            var members = await _portfolio.GetOrgMembersAsync(org.OrgId);
            Marshal(() =>
            {
                // The stamp is compared on the UI thread, the same thread that raises it, so the
                // check and the list rebuild cannot interleave with another org change.
                if (gen != _orgMembersGen) return;
                OrgMembers.Clear();
                // Only the first slots load an avatar ; the rest is a count.
                var visible = members.Take(OrgMemberAvatarCap).ToList();
                foreach (var m in visible)
                {
                    var vm = new AvatarViewModel(m);
                    OrgMembers.Add(vm);
                    if (!string.IsNullOrWhiteSpace(m.AvatarUrl))
                        LoadOrgMemberAvatarAsync(vm, m.AvatarUrl!, gen);
                }
                // The overflow is the total minus the rows shown, for example 8 members give 5
                // avatars and an overflow of 3. Math.Max keeps it at 0 when the list is shorter
                // than the cap.
                OrgMemberOverflowCount = Math.Max(0, members.Count - visible.Count);
            });
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Org members load failed");
        }
    }

    /// <summary>
    /// The avatar is applied only while its generation is still current, so a late photo never
    /// lands on a row from a replaced member list.
    /// </summary>
    private void LoadOrgMemberAvatarAsync(AvatarViewModel target, string url, int generation)
        => AvatarPhotoLoader.Load(url, _ui, () => generation == _orgMembersGen, img => target.Image = img);

    private void Marshal(Action action)
    {
        // Already on the UI thread the action runs at once; otherwise it is queued without
        // waiting.
        if (_ui.CheckAccess()) action();
        else _ui.BeginInvoke(action);
    }

    /// <summary>Root project id in the tree, used to load shared analytic metrics.</summary>
    private Guid RootOf(Guid projectId) => Projects.FindProject(projectId)?.ParentId ?? projectId;

    private async Task LoadNotificationsAsync()
    {
        // Every reload raises the stamp, so when two loads overlap only the newest reply is
        // applied, whichever finishes first.
        var generation = ++_notificationLoadGen;
        try
        {
            var list = await _notifications.GetAsync();
            void Apply()
            {
                if (generation != _notificationLoadGen) return;
                _notificationRows = list;
                ApplyNotificationRows();
            }
            if (_ui.CheckAccess()) Apply();
            else _ui.BeginInvoke((Action)Apply);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Notification load failed");
        }
    }

    private void ApplyNotificationRows()
    {
        // A separate stamp for the row set: avatar fetches started for rows that were since
        // rebuilt are discarded on arrival.
        var generation = ++_notificationsGen;
        Notifications.Clear();
        foreach (var n in _notificationRows)
        {
            // The relative label is computed from the injected clock at build time and only
            // refreshed by RefreshNotificationRows.
            var row = new NotificationRowViewModel(n, RelativeTime.Label(_clock.Now - n.OccurredAt));
            Notifications.Add(row);
            if (!string.IsNullOrWhiteSpace(n.ActorAvatarUrl))
                AvatarPhotoLoader.Load(
                    n.ActorAvatarUrl,
                    _ui,
                    () => generation == _notificationsGen,
                    img => row.ActorImage = img);
        }
        // The count comes from the source rows, not the view models, so it matches what was just
        // applied.
        UnreadCount = _notificationRows.Count(n => n.IsUnread);
    }

    private void RefreshNotificationRows()
    {
        foreach (var row in Notifications)
        {
            row.TimeLabel = RelativeTime.Label(_clock.Now - row.Model.OccurredAt);
            row.RebuildSentence();
        }
    }

    /// <summary>Guards the culture rebuild against re-entry.</summary>
    private bool _rebuildingLocalizedContent;

    /// <summary>
    /// Re-renders the existing notification rows in place (time label and sentence)
    /// and refreshes the localized shell texts.
    /// </summary>
    private void OnCultureChanged(object? sender, EventArgs e)
    {
        // The flag only stops re-entry on the same call stack; it is reset in finally so one
        // failed rebuild does not block later culture changes.
        if (_rebuildingLocalizedContent) return;
        _rebuildingLocalizedContent = true;
        try
        {
            RefreshNotificationRows();
            OnPropertyChanged(nameof(ProductName));
            OnPropertyChanged(nameof(UserTooltip));
        }
        finally
        {
            _rebuildingLocalizedContent = false;
        }
    }

    private void OnNotificationsChanged(object? sender, EventArgs e) => _ = LoadNotificationsAsync();

    private void OnAuthStateChanged(object? sender, EventArgs e)
    {
        // SupabaseAuthService may raise this off the UI thread during silent refresh
        // or sign-out flows ; PropertyChanged listeners are WPF bindings, so marshal
        // back to the dispatcher before mutating observable state.
        if (_ui.CheckAccess()) OnAuthStateChangedCore();
        else _ui.BeginInvoke((Action)OnAuthStateChangedCore);
    }

    private void OnAuthStateChangedCore()
    {
        try
        {
            ApplyAuthState();
            var current = CurrentAuthUserId();
            var decision = AccountChangeDecision.Decide(_appliedAuthUserId, current);
            // Nothing happens when the user id is unchanged, for example on a silent token
            // refresh.
            if (decision == AccountChangeAction.Nothing) return;
            Log.Information("Production: changement de compte detecte, purge de la fenetre (rechargement : {Reload})",
                decision == AccountChangeAction.PurgeAndReload);
            // The new id is stored before the purge and reload, so in-flight requests that
            // captured the old id see a mismatch and drop their results.
            _appliedAuthUserId = current;
            PurgeAccountState();
            if (decision == AccountChangeAction.PurgeAndReload) ReloadForAccount();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Production: le traitement du changement d'authentification a echoue");
        }
    }

    private static string CurrentAuthUserId()
    {
        try
        {
            if (!SharedAuth.IsInitialized) return string.Empty;
            var service = SharedAuth.Service;
            return service.IsAuthenticated ? AccountChangeDecision.Normalise(service.CurrentUser?.Id) : string.Empty;
        }
        catch { return string.Empty; }
    }

    /// <summary>Clears everything a session may have loaded, whatever the change reveals next.</summary>
    private void PurgeAccountState()
    {
        // Raising every stamp voids any notification, row avatar or member reply still in flight
        // from the previous account. unchecked keeps a wrapped counter from throwing.
        unchecked { _notificationLoadGen++; _notificationsGen++; _orgMembersGen++; }
        IsNotificationsOpen = false;
        IsScrimVisible = false;
        Notifications.Clear();
        _notificationRows = new List<ProductionNotification>();
        UnreadCount = 0;
        ActiveTopicId = null;
        CurrentSession = null;
        // Clearing CurrentOrg triggers OnCurrentOrgChanged, which empties the member strip under a
        // fresh stamp.
        CurrentProject = null;
        CurrentOrg = null;

        // Each section purges on its own, so one that throws does not leave the others holding the
        // previous account's data.
        PurgeSection("Projets", () => Projects.ResetForAccountChange());
        PurgeSection("BCF", () => Bcf.ResetForAccountChange());
        PurgeSection("Analytics", () => Analytics.ResetForAccountChange());

        // The shell returns to Projects, and the remembered section is reset so closing Settings
        // cannot lead back to a purged view.
        ActiveSection = ProductionSection.Projects;
        _previousSection = ProductionSection.Projects;
    }

    private static void PurgeSection(string name, Action purge)
    {
        try { purge(); }
        catch (Exception ex) { Log.Error(ex, "Production: la purge de la section {Section} a echoue", name); }
    }

    /// <summary>Reloads the data owned by the signed-in account, each source on its own.</summary>
    private void ReloadForAccount()
    {
        // Each reload is separately guarded, so a failure to start one does not stop the other.
        try { _ = Projects.RefreshCommand.ExecuteAsync(null); }
        catch (Exception ex) { Log.Error(ex, "Production: le rechargement des projets a echoue"); }
        try { _ = LoadNotificationsAsync(); }
        catch (Exception ex) { Log.Error(ex, "Production: le rechargement de la cloche a echoue"); }
    }

    private void ApplyAuthState()
    {
        // Compteur indépendant : un ApplyAuthState sur auth-event ne doit PAS invalider
        // un fetch d'avatar participant encore en vol (même mécanisme que la cloche notifications).
        var avatarGen = ++_userAvatarGen;
        // The old picture is cleared at once; a new one appears only if its fetch finishes under
        // the current generation.
        UserImage = null;
        try
        {
            var auth = SharedAuth.Service;
            IsAuthenticated = auth.IsAuthenticated;
            UserEmail = auth.CurrentUser?.Email ?? string.Empty;
            UserInitials = InitialsOf(UserEmail);
            var url = auth.CurrentUser?.AvatarUrl;
            if (!string.IsNullOrWhiteSpace(url))
                AvatarPhotoLoader.Load(url, _ui, () => avatarGen == _userAvatarGen, img => UserImage = img);
        }
        catch { IsAuthenticated = false; UserInitials = "?"; }
    }

    /// <summary>
    /// Examples: "jane.doe@x" gives "JD", "admin@x" gives "AD", "a@x" gives "A", an empty address
    /// gives "?".
    /// </summary>
    private static string InitialsOf(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return "?";
        var local = email.Split('@')[0];
        var parts = local.Split(['.', '-', '_']);
        // Separators at the start, as in ".doe", leave an empty first part and fall back to the
        // first two characters.
        if (parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0)
            return (char.ToUpperInvariant(parts[0][0]).ToString() + char.ToUpperInvariant(parts[1][0]));
        return local.Length >= 2 ? local[..2].ToUpperInvariant() : local.ToUpperInvariant();
    }

    /// <summary>Call from the window via <c>Closed</c>: unsubscribes the shell and its sections from the shared events.</summary>
    public void Detach()
    {
        try { if (SharedAuth.IsInitialized) SharedAuth.Service.AuthStateChanged -= OnAuthStateChanged; }
        catch { /* non-fatal */ }
        _notifications.Changed -= OnNotificationsChanged;
        LocalizationService.CultureChanged -= OnCultureChanged;
        Projects.DetachLocalization();
        Bcf.DetachLocalization();
        Analytics.DetachLocalization();
        SettingsVm.DetachLocalization();
    }
}
