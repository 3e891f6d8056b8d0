/*
 * Acts as the root view model of the cockpit. It owns one instance of each feature view model,
 * swaps CurrentView between them on navigation, and passes a loaded OpeningModel to all of them. A
 * model queued by the document-opening path through SetPendingModel is taken once, under a lock,
 * by the constructor, and is loaded only when its cloud project matches the current session.
 * LoadModel then syncs the active Revit document, asks for an ownership decision, loads the
 * bundled families and requests a freshness scan; CloseModel undoes this by loading an empty model
 * everywhere and resetting the shared services. Top-bar state (account, avatar, lot chip, member
 * chips, sync stamp) is read from static session services and refreshed by raising PropertyChanged
 * when auth, sync, ownership or project events fire, with background results sent back through the
 * WPF dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Lordador.Auth.Supabase;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using SynthesisCockpit.Helpers;
using SynthesisCockpit.Models;
using SynthesisCockpit.Services;
using SynthesisCockpit.Services.Authority;
using SynthesisCockpit.Services.Cloud;
using SynthesisCockpit.Services.Freshness;
using SynthesisCockpit.Views;

namespace SynthesisCockpit.ViewModels;

/// <summary>
/// The constructor wires every cross-tab callback and event subscription, so the sub-view models
/// must already exist when it runs; their property initialisers create them first. Instance points
/// at the most recently constructed cockpit.
/// </summary>
public class MainViewModel : ViewModelBase
{
    // Static fields for communication between the document-opened path and startup screen
    private static OpeningModel? _pendingModel;
    /// <summary>
    /// The read-only flag and message belong to _pendingModel. They are written, read and cleared
    /// together under _pendingLock, so a consumer never pairs one model with another call's flag or
    /// message.
    /// </summary>
    private static bool _pendingReadOnly;
    private static string? _pendingReadOnlyMessage;
    private static readonly object _pendingLock = new();

    /// <summary>
    /// Assigned at the start of the constructor; a second construction replaces the reference.
    /// </summary>
    public static MainViewModel? Instance { get; private set; }

    // Sub-ViewModels
    public ReservationListViewModel ReservationListVM { get; } = new ReservationListViewModel();
    /// <summary>
    /// Each feature view model is created once with the cockpit and reused across project loads;
    /// LoadModel and CloseModel reload them rather than replacing them.
    /// </summary>
    public DashboardViewModel DashboardVM { get; } = new DashboardViewModel();
    public JournalViewModel JournalVM { get; } = new JournalViewModel();
    public SiteChecksViewModel SiteChecksVM { get; } = new SiteChecksViewModel();
    public NotificationViewModel NotificationVM { get; } = new NotificationViewModel();
    public SettingsViewModel SettingsVM { get; } = new SettingsViewModel();
    public RequestsViewModel RequestsVM { get; } = new RequestsViewModel();
    public HomeProjectsViewModel HomeProjects { get; } = new HomeProjectsViewModel();
    // Members of the currently-loaded cloud project, shown in the TopBar (read-only, fed from the model).
    public ObservableCollection<ProjectMemberChipViewModel> ProjectMembers { get; } = new();

    /// <summary>
    /// A single slot, not a queue: a later call overwrites an earlier one that was never consumed.
    /// In this class only the constructor takes the slot, so a model queued after the cockpit
    /// exists waits for the next construction or for ClearPendingModel.
    /// </summary>
    public static void SetPendingModel(OpeningModel model, bool readOnly = false, string? readOnlyMessage = null)
    {
        lock (_pendingLock)
        {
            _pendingModel = model;
            _pendingReadOnly = readOnly;
            _pendingReadOnlyMessage = readOnlyMessage;
        }
    }

    // Called on sign-out / project close so a pending model queued for one session
    // cannot leak into a later session.
    public static void ClearPendingModel()
    {
        // had is captured inside the lock so the log line can be written outside it, and only when
        // a model was actually dropped.
        bool had;
        lock (_pendingLock)
        {
            had = _pendingModel != null;
            _pendingModel = null;
            _pendingReadOnly = false;
            _pendingReadOnlyMessage = null;
        }
        if (had) LogService.Info("MainViewModel: pending model purged (sign-out)");
    }

    /// <summary>
    /// Null before the first load and after CloseModel. HasProject, the project name, the member
    /// chips, the lot brush and several command guards all read it.
    /// </summary>
    public OpeningModel? CurrentModel { get; private set; }

    // Role resolved through RoleResolver.
    public bool IsSyn => RoleResolver.Resolve() == Models.ProjectRole.SYN;

    // Écran actif du cockpit ; vaut "startup" tant qu'aucun projet n'est démarré,
    // "reservations" après le chargement d'un modèle.
    private string _currentScreen = "startup";
    /// <summary>
    /// NavigateTo stores the requested key here exactly as given, even an unknown key that falls
    /// back to the reservation view. The screen name can therefore differ from the view shown;
    /// CloseModel is what resets it to "startup".
    /// </summary>
    public string CurrentScreen
    {
        get => _currentScreen;
        private set => Set(ref _currentScreen, value);
    }

    private ViewModelBase? _currentView;
    public ViewModelBase? CurrentView
    {
        get => _currentView;
        private set => Set(ref _currentView, value);
    }

    private bool _isStarted;
    /// <summary>
    /// Gates NavigateTo. LoadModel sets it to true before navigating, and CloseModel sets it back
    /// to false.
    /// </summary>
    public bool IsStarted
    {
        get => _isStarted;
        private set => Set(ref _isStarted, value);
    }

    private string? _statusMessage;
    public string? StatusMessage
    {
        get => _statusMessage;
        set => Set(ref _statusMessage, value);
    }

    // IsReadOnly : consultation seule, indépendamment de l'état du réseau.
    private bool _isReadOnly;
    /// <summary>
    /// Besides driving the banner, this value is part of the SynchronizeCommand guard and makes
    /// EnsureEltelorFamilies skip loading families.
    /// </summary>
    public bool IsReadOnly
    {
        get => _isReadOnly;
        set => Set(ref _isReadOnly, value);
    }

    private string? _readOnlyMessage;
    public string? ReadOnlyMessage
    {
        get => _readOnlyMessage;
        set => Set(ref _readOnlyMessage, value);
    }

    // === Cloud auth display + account menu (Lordador Connect) ===
    public bool IsAuthenticated => CloudServices.IsInitialized && (CloudServices.Auth?.IsAuthenticated == true);
    /// <summary>
    /// Returns an empty string when the cloud services are not initialised or no user is signed in,
    /// so bindings never reach into an absent auth client.
    /// </summary>
    public string UserDisplayName => CloudServices.IsInitialized ? (CloudServices.Auth?.CurrentUser?.DisplayName ?? string.Empty) : string.Empty;
    // Email affiché dans le menu compte.
    public string UserEmail => CloudServices.IsInitialized ? (CloudServices.Auth?.CurrentUser?.Email ?? string.Empty) : string.Empty;

    // Initials of the signed-in user for the TopBar chip, computed from the display name.
    public string UserInitials => PermissionService.ComputeInitials(UserDisplayName);

    // Email shown as a muted secondary line — hidden when it just duplicates the
    // display name.
    public string UserEmailSecondary =>
        string.Equals(UserEmail, UserDisplayName, StringComparison.OrdinalIgnoreCase) ? string.Empty : UserEmail;

    private bool _isAccountOpen;
    public bool IsAccountOpen
    {
        get => _isAccountOpen;
        set => Set(ref _isAccountOpen, value);
    }

    // === Avatar (přebíráme User.AvatarUrl ze session) ===
    // null pokud není nebo se nepovedlo načíst — XAML fallback zobrazuje letters chip
    private ImageSource? _userAvatarImage;
    public ImageSource? UserAvatarImage
    {
        get => _userAvatarImage;
        private set
        {
            // Set returns false when the value is unchanged, so HasAvatar and ShowInitialsChip are
            // re-notified only on a real change.
            if (!Set(ref _userAvatarImage, value)) return;
            OnPropertyChanged(nameof(HasAvatar));
            OnPropertyChanged(nameof(ShowInitialsChip));
        }
    }
    public bool HasAvatar => UserAvatarImage != null;

    /// <summary>
    /// True only while signed in without a loaded picture. Because it also depends on
    /// IsAuthenticated, RaiseAuthProps notifies it explicitly.
    /// </summary>
    public bool ShowInitialsChip => IsAuthenticated && !HasAvatar;

    /// <summary>
    /// URL behind the current UserAvatarImage. It is written only when a downloaded image is
    /// applied, and RefreshAvatarAsync compares against it to skip a second download.
    /// </summary>
    private string? _loadedAvatarUrl;

    // Fallback colour for the LOT chip when the active BE has no per-lot colour.
    private const string FallbackLotColorHex = "#FF00C9A7";

    /// <summary>
    /// NormalizedRole trims and lowercases the session role, so " SYN " maps to the synthesis
    /// label. A BE without a lot code yields "BE " with nothing after it.
    /// </summary>
    public string RoleText
    {
        get
        {
            switch (NormalizedRole)
            {
                case "syn": return "Synthèse";
                case "be": return "BE " + (CloudSession.MyLotCode ?? string.Empty);
                case "str": return "Structure";
                default: return string.Empty;
            }
        }
    }

    public string RevitVersionText =>
        string.IsNullOrEmpty(RevitContextService.RevitVersionNumber) ? "Revit" : "Revit " + RevitContextService.RevitVersionNumber;

    /// <summary>
    /// Unlike RoleText, a BE with no lot code gets an empty chip instead of a bare prefix, because
    /// the guarded case falls through to default.
    /// </summary>
    public string LotChipText
    {
        get
        {
            switch (NormalizedRole)
            {
                case "syn": return "Synthèse";
                case "str": return "Structure";
                case "be" when !string.IsNullOrEmpty(CloudSession.MyLotCode): return "Lot " + CloudSession.MyLotCode;
                default: return string.Empty;
            }
        }
    }

    /// <summary>
    /// Read fresh from the session on every access; a null role becomes an empty string and lands
    /// in each switch's default branch.
    /// </summary>
    private static string NormalizedRole => (CloudSession.MyRole ?? string.Empty).Trim().ToLowerInvariant();

    // Brush that paints the LOT chip in the active BE's lot colour.
    public Brush LotChipBrush
    {
        // Only a BE with a lot code can change the colour. For example, session lot "cvc" matches
        // a model lot with code "CVC" case-insensitively and uses its ColorHex. A missing lot, a
        // blank colour, or any non-BE role keeps the fallback. A new frozen brush is built on
        // every read.
        get
        {
            string hex = FallbackLotColorHex;
            if (CloudSession.IsBe && !string.IsNullOrEmpty(CloudSession.MyLotCode))
            {
                var lot = CurrentModel?.Lots?.FirstOrDefault(l =>
                    string.Equals(l?.Code, CloudSession.MyLotCode, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(lot?.ColorHex)) hex = lot!.ColorHex!;
            }
            return BuildFrozenBrush(hex);
        }
    }

    /// <summary>
    /// ColorConverter throws on text that is not a colour. The catch logs the bad value and returns
    /// the fallback colour instead. Freezing makes the brush read-only, so it can be used from any
    /// thread.
    /// </summary>
    private static Brush BuildFrozenBrush(string hex)
    {
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }
        catch (Exception ex)
        {
            LogService.Warning("MainViewModel.BuildFrozenBrush: couleur de lot invalide '{Hex}' ({Message})", hex, ex.Message);
            var fallback = new SolidColorBrush((Color)ColorConverter.ConvertFromString(FallbackLotColorHex));
            fallback.Freeze();
            return fallback;
        }
    }

    // True when a cloud project is loaded, drives TopBar disabled state on the sync CTA.
    public bool HasProject => CurrentModel != null;

    // True when the active document is another BE's lot model or was declined — the
    // sync CTA is gated the same way.
    public bool SyncBlockedByOwnership
    {
        get
        {
            // Only Foreign and Declined block syncing; every other access value returns false.
            var access = DocumentOwnershipService.ActiveDecision.Access;
            return access == DocumentAccess.Foreign || access == DocumentAccess.Declined;
        }
    }

    // Current cloud project's name for the top-bar titlebar.
    public string CurrentProjectName => CurrentModel?.Project?.Name ?? string.Empty;

    // MembersChip: the first chips with their deterministic color; the overflow chip appears
    // when the project counts more members than ProjectMemberCap.
    private int _projectMemberOverflowCount;
    /// <summary>
    /// The overflow count is written only by RebuildProjectMembers, which raises both overflow
    /// properties afterwards. With 8 users, 5 chips are shown and the text reads "+3".
    /// </summary>
    public bool HasProjectMemberOverflow => _projectMemberOverflowCount > 0;
    public string ProjectMemberOverflowText => "+" + _projectMemberOverflowCount;

    /// <summary>
    /// Maximum number of member chips; users beyond it are counted into the overflow text instead.
    /// </summary>
    private const int ProjectMemberCap = 5;

    // Recomputes the chips from the loaded model's users (RaiseProjectProps runs on project
    // load AND close, so the TopBar clears when no project is loaded).
    private void RebuildProjectMembers()
    {
        // Clear-then-add on every call, so a project with no users, or no project at all, leaves
        // an empty chip row and a zero overflow.
        try
        {
            // Dispatcher-bound collection: callers run on the UI thread (project load/close).
            ProjectMembers.Clear();
            var users = CurrentModel?.Users;
            if (users == null || users.Count == 0) { _projectMemberOverflowCount = 0; }
            else
            {
                foreach (var u in users.Take(ProjectMemberCap))
                {
                    if (u == null) continue;
                    // A blank Name falls back to Email, so a user with only an email still gets a
                    // readable label and initials.
                    var display = !string.IsNullOrWhiteSpace(u.Name) ? u.Name : u.Email;
                    // The colour key prefers Id, then Email, then the display text, then "?", so a
                    // user keeps the same palette colour across rebuilds.
                    var key = u.Id ?? u.Email ?? display ?? "?";
                    var chip = new ProjectMemberChipViewModel
                    {
                        UserId = u.Id,
                        DisplayName = display ?? string.Empty,
                        Initials = PermissionService.ComputeInitials(display),
                        Brush = MemberColorPalette.BrushForKey(key)
                    };
                    ProjectMembers.Add(chip);
                    // Not awaited: the chip shows its initials at once, and the image is filled in
                    // later if one is found.
                    RequestMemberAvatarAsync(chip, u.AvatarUrl);
                }
                // Math.Max keeps the overflow from going negative; with 3 users, 3 − 5 = −2
                // becomes 0 and no overflow chip appears.
                _projectMemberOverflowCount = Math.Max(0, users.Count - ProjectMemberCap);
            }
            OnPropertyChanged(nameof(HasProjectMemberOverflow));
            OnPropertyChanged(nameof(ProjectMemberOverflowText));
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.RebuildProjectMembers failed"); }
    }

    // A cached photo wins immediately; otherwise the photo is fetched from the URL in the background.
    private void RequestMemberAvatarAsync(ProjectMemberChipViewModel chip, string? avatarUrl)
    {
        try
        {
            // A cached image keyed by UserId is used without any network call; only when there is
            // none and a URL is present does a download start.
            if (chip == null) return;
            // 1) Cached photo wins immediately.
            var cached = AvatarHelper.TryGetPhoto(chip.UserId);
            if (cached != null) { chip.Image = cached; return; }
            // 2) No cache — fetch the photo from the URL in the background.
            if (string.IsNullOrWhiteSpace(avatarUrl)) return;
            // The discarded task catches its own exceptions inside LoadMemberAvatarAsync, so a
            // failed download only logs a warning and the chip keeps its initials.
            _ = LoadMemberAvatarAsync(chip, avatarUrl);
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.RequestMemberAvatarAsync failed"); }
    }

    /// <summary>
    /// Downloads the image bytes, stores them in the avatar cache under the chip's UserId, and
    /// decodes them into a frozen bitmap on the background thread. The bitmap is then assigned on
    /// the UI thread, but only if the chip still belongs to the current roster.
    /// </summary>
    private async System.Threading.Tasks.Task LoadMemberAvatarAsync(ProjectMemberChipViewModel chip, string url)
    {
        try
        {
            // The shared client has a 10-second timeout. EnsureSuccessStatusCode turns a
            // non-success status into an exception, which lands in the warning catch below.
            using var response = await _avatarHttp.GetAsync(url).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            AvatarHelper.TrySaveToCache(chip.UserId, data);
            var bitmap = new BitmapImage();
            using (var ms = new MemoryStream(data))
            {
                bitmap.BeginInit();
                // OnLoad decodes the whole stream during EndInit, so the MemoryStream can be
                // disposed right after. Freezing is what lets the bitmap cross from the background
                // thread to the dispatcher.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
            }
            bitmap.Freeze();
            RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Je chip ještě v kolekci? Pokud ne (jiný projekt), bitmap se nepřiřadí.
                    if (!ProjectMembers.Contains(chip)) return;
                    chip.Image = bitmap;
                }
                catch (Exception ex) { LogService.Error(ex, "MainViewModel.LoadMemberAvatarAsync assign failed"); }
            }));
        }
        catch (Exception ex) { LogService.Warning("MainViewModel.LoadMemberAvatarAsync failed for {Url}: {Message}", url, ex.Message); }
    }

    // === Notifications ===
    private bool _isBellOpen;
    public bool IsBellOpen
    {
        get => _isBellOpen;
        // Opening the bell panel triggers a notification reload. Closing it, or setting the same
        // value again, does nothing more.
        set { if (!Set(ref _isBellOpen, value)) return; if (value) NotificationVM.LoadAsync();}
    }

    /// <summary>
    /// Relayed from NotificationVM; the constructor re-raises this property on the dispatcher
    /// whenever the inner BellCount changes.
    /// </summary>
    public int BellCount => NotificationVM.BellCount;

    // Last successful synchronization stamp for the current project.
    // Empty before the first successful sync.
    public string LastSyncText
    {
        // The stamp is stored per project under "synthesis.lastSync." plus the project id and
        // shown as local hours and minutes after the localised label. For example, a stored stamp
        // of 14:05 UTC reads as the label followed by 16:05 in a UTC+2 zone.
        get
        {
            try
            {
                if (!CloudSession.IsCloudProject) return string.Empty;
                var raw = UiSettingsStore.Get("synthesis.lastSync." + CloudSession.CurrentProjectId);
                if (string.IsNullOrEmpty(raw)) return string.Empty;
                // RoundtripKind keeps the stored offset, so ToLocalTime converts correctly. Text
                // that cannot be parsed yields an empty stamp rather than an exception.
                if (!DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                    return string.Empty;
                return LocalizationService.GetString("Sync_LastSync") + " " + dt.ToLocalTime().ToString("HH:mm");
            }
            catch (Exception ex)
            {
                LogService.Error(ex, "MainViewModel.LastSyncText failed");
                return string.Empty;
            }
        }
    }

    // === Menu role-gate visibility ===
    public bool CanAccessFieldUi => PermissionService.CanAccessField();
    public bool CanConfigSettingsUi => PermissionService.CanConfigSettings();
    /// <summary>
    /// Follows the resolved role rather than a PermissionService check, so only SYN sees the
    /// requests menu and can open requests from the site-check tab.
    /// </summary>
    public bool CanAccessRequestsUi => IsSyn;

    // === Commands ===
    public System.Windows.Input.ICommand NavigateCommand { get; }
    public System.Windows.Input.ICommand RefreshProjectCommand { get; }
    public System.Windows.Input.ICommand ConnectCommand { get; }
    public System.Windows.Input.ICommand LogoutCommand { get; }
    public System.Windows.Input.ICommand CreateProjectWebCommand { get; }
    public System.Windows.Input.ICommand SynchronizeCommand { get; }
    public System.Windows.Input.ICommand ToggleBellCommand { get; }
    public System.Windows.Input.ICommand ToggleAccountCommand { get; }
    public System.Windows.Input.ICommand OpenModelsCommand { get; }

    /// <summary>
    /// Order matters: Instance and the commands come first, then the cross-tab callbacks, then the
    /// event subscriptions, and the pending model is consumed last. This way LoadModel runs with
    /// every callback and handler already in place.
    /// </summary>
    public MainViewModel()
    {
        Instance = this;

        NavigateCommand = new RelayCommand<string>(NavigateTo);
        // Can-execute lambdas read static session and sync state that WPF cannot observe, which is
        // why the sync and ownership handlers call CommandManager.InvalidateRequerySuggested.
        OpenModelsCommand = new RelayCommand(ProjectModelsWindow.ShowOrActivate, () => HasProject && CloudSession.IsCloudProject);
        // Refresh = re-load the project from the cloud on demand.
        RefreshProjectCommand = new RelayCommand(RefreshProject, () => HasProject && CloudSession.IsCloudProject && !SynchronizeService.IsSyncing);
        ConnectCommand = new RelayCommand(OnConnect);
        LogoutCommand = new RelayCommand(OnLogout);
        CreateProjectWebCommand = new RelayCommand(OnCreateProjectWeb);
        // Sync is enabled only when all six conditions hold: a project is loaded, it is a cloud
        // project, no sync is running, the user is signed in, the cockpit is not read-only, and
        // the document is not blocked by ownership.
        SynchronizeCommand = new RelayCommand(() => SynchronizeService.Run(CurrentModel), () => HasProject && CloudSession.IsCloudProject && !SynchronizeService.IsSyncing && IsAuthenticated && !IsReadOnly && !SyncBlockedByOwnership);
        ToggleBellCommand = new RelayCommand(() => { IsBellOpen = !IsBellOpen;}, () => CloudSession.IsCloudProject);
        // When signed out, the account button forces the menu closed and opens the sign-in flow
        // instead of toggling the menu.
        ToggleAccountCommand = new RelayCommand(() => { if (IsAuthenticated) IsAccountOpen = !IsAccountOpen; else { IsAccountOpen = false; OnConnect(); }});
        CurrentView = ReservationListVM;

        // The dashboard focus is applied before navigating, so the reservation list is already
        // filtered when it becomes the visible view.
        DashboardVM.DrillDownRequested = d =>
        {
            ReservationListVM.ApplyDashboardFocus(d.Stat, d.Level, d.Uids, d.LabelKey);
            NavigateTo("reservations");
        };

        ScEvent.FieldLabel = EventTypeLabelConverter.FieldLabel;
        JournalVM.OpenReservationRequested = OpenReservationFromElsewhere;
        SiteChecksVM.OpenReservationRequested = OpenReservationFromElsewhere;
        RequestsVM.OpenReservationRequested = OpenReservationFromElsewhere;
        // The site-check tab opens the request tab.
        SiteChecksVM.OpenRequestRequested = OpenRequestFromSiteCheck;

        // The Site tab callback checks CanAccessFieldUi again, so a role without field access
        // stays on the current screen even if the action is offered.
        ReservationListVM.SiteCheck = new ReservationSiteCheckViewModel(SiteChecksVM)
        {
            OpenRequestRequested = OpenRequestFromSiteCheck,
            OpenSiteTabRequested = uid =>
            {
                try
                {
                    if (!CanAccessFieldUi) return;
                    SiteChecksVM.FocusReservation(uid);
                    NavigateTo("chantier");
                }
                catch (Exception ex) { LogService.Error(ex, "MainViewModel: open Site tab failed for {Uid}", uid); }
            }
        };
        // The journal is filtered to one reservation before the view switch, matching the
        // drill-down order above.
        ReservationListVM.JournalRequested = (uid, number) => { JournalVM.FilterByReservation(uid, number); NavigateTo("journal");};
        // The auth event is marshalled to the WPF dispatcher before bindings are raised. The
        // subscription is made only if the cloud services were initialised when the cockpit was
        // constructed.
        if (CloudServices.IsInitialized)
            CloudServices.Auth!.AuthStateChanged += (_, _) => RevitContextService.WpfDispatch.BeginInvoke(new System.Action(RaiseAuthProps));
        SynchronizeService.SyncingChanged += OnSyncingChanged;
        // An ownership change can enable or disable the sync command, so the computed property is
        // re-notified and WPF is asked to re-query command states.
        DocumentOwnershipService.ActiveDecisionChanged += (_, _) =>
        {
            try
            {
                OnPropertyChanged(nameof(SyncBlockedByOwnership));
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            }
            catch (Exception ex) { LogService.Error(ex, "MainViewModel: ownership change handler failed"); }
        };
        // Only BellCount changes are forwarded, and each is posted to the dispatcher because
        // NotificationVM may raise it from another thread.
        NotificationVM.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(NotificationViewModel.BellCount)) return;
            RevitContextService.WpfDispatch.BeginInvoke(new System.Action(() => OnPropertyChanged(nameof(BellCount))));
        };
        // Starts loading the avatar for a session that already exists when the cockpit is built;
        // later changes come through RaiseAuthProps.
        RefreshAvatarAsync();

        // Charger le modèle en attente si l'ouverture du document en a sauvegardé un
        OpeningModel? pendingModel;
        bool pendingReadOnly;
        string? pendingReadOnlyMessage;

        // Take-and-clear in one locked step, so a queued model is consumed exactly once even if
        // SetPendingModel or ClearPendingModel runs at the same time.
        lock (_pendingLock)
        {
            pendingModel           = _pendingModel;
            pendingReadOnly        = _pendingReadOnly;
            pendingReadOnlyMessage = _pendingReadOnlyMessage;
            _pendingModel          = null;
            _pendingReadOnly       = false;
            _pendingReadOnlyMessage = null;
        }

        // Authenticated, idle session with no pending project → Home roster.
        bool openHome = pendingModel == null && IsAuthenticated && !HasProject;

        if (pendingModel != null)
        {
            // Garde-fou : ne jamais charger un modèle d'un projet que
            // la session courante ne couvre pas.
            var model = pendingModel;
            bool ro = pendingReadOnly;
            string? roMsg = pendingReadOnlyMessage;

            // A cloud model whose project id differs, ignoring case, from the session's project is
            // dropped, and the decision falls back to whether the Home roster should open.
            if (model.IsCloud && !string.Equals(model.CloudProjectId, CloudSession.CurrentProjectId, StringComparison.OrdinalIgnoreCase))
            {
                LogService.Warning(
                    "Modèle en attente ignoré: projet cloud {ModelProject} sans session correspondante (session={SessionProject})",
                    model.CloudProjectId, CloudSession.CurrentProjectId ?? "(aucune)");
                // Recomputed because the pending model was rejected; with a signed-in user and
                // nothing loaded, the Home roster opens as if no model had been queued.
                openHome = IsAuthenticated && !HasProject;
            }
            else
            {
                // LoadModel sets IsReadOnly itself; the follow-up call only adds the read-only
                // message that travelled with the pending model.
                LoadModel(model, ro);
                if (ro) UpdateReadOnlyState(true, roMsg!);
            }
        }

        // Reached only when nothing was loaded and the user is signed in, so the Home screen
        // fetches the project roster.
        if (openHome)
            HomeProjects.OnHomeEntered();
    }

    /// <summary>
    /// Unlike the other handlers, failures here are logged and rethrown, so callers learn that the
    /// load did not finish. A cloud model for a project other than the session's returns early and
    /// changes no state.
    /// </summary>
    public void LoadModel(OpeningModel model, bool readOnly = false)
    {
        try
        {
            if (model != null && model.IsCloud &&
                !string.Equals(model.CloudProjectId, CloudSession.CurrentProjectId, StringComparison.OrdinalIgnoreCase))
            {
                LogService.Warning(
                    "LoadModel ignoré: projet cloud {ModelProject} sans session correspondante (session={SessionProject})",
                    model.CloudProjectId, CloudSession.CurrentProjectId ?? "(aucune)");
                return;
            }

            CurrentModel = model;
            IsReadOnly = readOnly;
            // A read-only load keeps the previous message until UpdateReadOnlyState supplies one;
            // a writable load clears it.
            if (!readOnly) ReadOnlyMessage = string.Empty;
            // Must be set before NavigateTo below, which returns early while the cockpit is not
            // started.
            IsStarted = true;

            // Every feature view model is loaded before navigation and before the project
            // properties are raised, so the first visible screen already shows the new model's
            // data.
            ReservationListVM.Load(model);
            DashboardVM.Load(model);
            JournalVM.Load(model);
            SiteChecksVM.Load(model);
            NotificationVM.Load(model);
            SettingsVM.Load(model);
            RequestsVM.Load(model);

            NavigateTo("reservations");
            RaiseProjectProps();
            // Rebuilt only after the feature view models hold the new model.
            LockedUidCache.Rebuild(model);

            LogService.Info("Model chargé dans MainViewModel. {Count} RSV.", model.Reservations.Count);

            // Ask the shared resolver which maquette this document is.
            DocumentOwnershipService.RequestResolve(force: true);

            // Auto-sync into the active Revit document (skipped when no doc is active)
            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                // Runs on the Revit API thread and does nothing when no document is active. After
                // FullSync changes the in-memory rows, the list and dashboard refresh is posted
                // back to the UI thread.
                var doc = uiapp.ActiveUIDocument?.Document;
                if (doc == null) return;
                ReservationSyncService.FullSync(doc, model);
                // Views and rows may have changed in-memory, so refresh them.
                RevitContextService.WpfDispatch.BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        ReservationListVM.Refresh();
                        DashboardVM.Refresh();
                    }
                    catch (Exception ex) { LogService.Error(ex, "Post-FullSync refresh failed"); }
                }));
            });

            // Bundled ELTELOR families.
            EnsureEltelorFamilies();

            // Request a freshness scan of the loaded model.
            FreshnessService.RequestScan(model);
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.LoadModel failed"); throw; }
    }

    // Loads the bundled ELTELOR families into the bound document and shows a first-use notice
    // with the present/missing split.
    //
    // Shown ONCE per document (UiSettingsStore). A file that cannot be identified is never
    // marked as dismissed.
    private static readonly HashSet<string> _familiesEnsured = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Shared by the account-avatar and member-avatar downloads; a slow server fails after 10
    /// seconds instead of leaving a download pending.
    /// </summary>
    private static readonly HttpClient _avatarHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// Families are loaded at most once per document key per session, tracked in _familiesEnsured.
    /// The notice is shown at most once per document key, tracked persistently in UiSettingsStore.
    /// A document is skipped entirely when it is not bound to the loaded project or when its plugin
    /// writes are blocked.
    /// </summary>
    private void EnsureEltelorFamilies()
    {
        try
        {
            // Captured on the calling thread before the switch to the Revit thread, so the binding
            // guard compares against the project loaded at call time.
            var projectId = CloudSession.CurrentProjectId;
            // Non-cloud sessions, read-only sessions and a Revit context that is not ready only
            // log and return, without queueing any Revit work.
            if (!CloudSession.IsCloudProject || IsReadOnly || !RevitContextService.IsReady)
            {
                LogService.Debug("Chargement des familles ELTELOR ignoré (cloud={Cloud}, lectureSeule={ReadOnly}, revitPrêt={Ready})",
                    CloudSession.IsCloudProject, IsReadOnly, RevitContextService.IsReady);
                return;
            }

            RevitContextService.InvokeOnRevitThread(uiapp =>
            {
                try
                {
                    var doc = uiapp?.ActiveUIDocument?.Document;
                    if (doc == null) return;

                    // Guard: the active document must be bound to the loaded project.
                    if (!ProjectBindingService.TryGetProjectId(doc, out var bound)
                        || !string.Equals(bound, projectId, StringComparison.OrdinalIgnoreCase))
                    {
                        LogService.Debug(
                            "Chargement des familles ELTELOR ignoré : le document actif n'est pas lié au projet chargé ({Bound} ≠ {Project})",
                            bound ?? "<aucun>", projectId);
                        return;
                    }

                    // A document whose plugin writes are blocked gets nothing at all, not even a notice.
                    if (DocumentOwnershipService.BlocksPluginWrites(doc))
                    {
                        LogService.Info(
                            "Chargement des familles ELTELOR ignoré : maquette d'un autre lot ou propriétaire inconnu ({Doc})",
                            doc.Title);
                        return;
                    }

                    // With an empty key, the session set is not consulted: families are loaded on
                    // every call and no notice is ever recorded.
                    var doc_key = DocumentIdentity.Key(doc);
                    // HashSet.Add returns false for a key already seen, so a document reloaded in
                    // the same session skips the family check.
                    if (!string.IsNullOrEmpty(doc_key) && !_familiesEnsured.Add(doc_key))
                    { LogService.Debug("Familles ELTELOR déjà vérifiées pour ce document cette session."); return; }

                    // Families are loaded before the notice checks, so a document whose notice was
                    // already dismissed still gets its families once per session.
                    var result = FamilyPlacementService.EnsureAllEltelorFamiliesLoaded(doc);

                    if (string.IsNullOrEmpty(doc_key))
                    { LogService.Info("Familles ELTELOR chargées ; notice non affichée (document sans identifiant exploitable)."); return; }

                    var prefKey = "synthesis.famNotice." + doc_key;
                    // Any stored value counts as dismissed; the notice is written as "true" only
                    // after it has been shown.
                    if (!string.IsNullOrEmpty(UiSettingsStore.Get(prefKey)))
                    { LogService.Debug("Notice familles ELTELOR déjà affichée pour ce document."); return; }

                    if (result.missingTotal > 0)
                        LogService.Warning("Familles ELTELOR officielles introuvables dans l'installation du plugin : {Missing}", result.missingTotal);

                    // For example, 12 families loaded and 3 reused give 15 present; with 2
                    // missing, the notice appends the missing sentence and uses the warning style.
                    var present = result.loadedOfficial + result.reusedOfficial;
                    var missing = result.missingTotal;

                    RevitContextService.WpfDispatch.BeginInvoke(new System.Action(() =>
                    {
                        try
                        {
                            var txt = string.Format(LocalizationService.GetString("Fam_Notice_Body"), present);
                            if (missing > 0)
                                txt += string.Format(LocalizationService.GetString("Fam_Notice_Missing"), missing);
                            MainViewModel.Info(txt, LocalizationService.GetString("Fam_Notice_Title"), warning: missing > 0);

                            // Stored only after the dialog returns. If storing fails, the notice
                            // appears again in a later session.
                            try { UiSettingsStore.Set(prefKey, "true"); }
                            catch (Exception ex) { LogService.Error(ex, "Persistance de la notice familles ELTELOR échouée"); }
                        }
                        catch (Exception ex) { LogService.Error(ex, "Affichage de la notice familles ELTELOR échoué"); }
                    }));
                }
                catch (Exception ex) { LogService.Error(ex, "Chargement des familles ELTELOR échoué"); }
            });
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.EnsureEltelorFamilies failed"); }
    }

    /// <summary>
    /// Shows an ownerless dialog; warning only chooses the severity, and the default title is used
    /// when none is given.
    /// </summary>
    public static void Info(string message, string title = "Lordador Synthesis", bool warning = false)
    {
        MessageDialog.Show(
            message,
            title,
            warning ? MessageSeverity.Warning : MessageSeverity.Info,
            owner: null);
    }

    /// <summary>
    /// Ignored until a model is loaded. Unknown keys show the reservation list, and Journal and
    /// SiteChecks are activated each time they become current.
    /// </summary>
    public void NavigateTo(string screen)
    {
        try
        {
            if (!IsStarted) return;
            switch (screen)
            {
                case "reservations": CurrentView = ReservationListVM; break;
                case "dashboard":    CurrentView = DashboardVM;        break;
                case "journal":      CurrentView = JournalVM;          break;
                case "demandes":     CurrentView = RequestsVM;         break;
                case "chantier":     CurrentView = SiteChecksVM;       break;
                case "settings":     CurrentView = SettingsVM;         break;
                default:             CurrentView = ReservationListVM;  break;
            }
            CurrentScreen = screen;
            if (CurrentView == JournalVM) JournalVM.Activate();
            else if (CurrentView == SiteChecksVM) SiteChecksVM.Activate();
        }
        catch (Exception ex) { LogService.Error(ex, "NavigateTo '{Screen}' failed", screen); }
    }

    /// Opens a request from the site-check tab; only available to SYN.
    private void OpenRequestFromSiteCheck(string requestId)
    {
        try
        {
            // Non-SYN roles get no feedback here; the request is silently ignored.
            if (!CanAccessRequestsUi) return;
            // FocusRequest returns false when the request is not in the loaded data; the user then
            // gets a warning and the screen does not change.
            if (!RequestsVM.FocusRequest(requestId))
            { Info(LocalizationService.GetString("Site_RequestNotLoaded"), warning: true); return; }
            NavigateTo("demandes");
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.OpenRequestFromSiteCheck failed for {Id}", requestId); }
    }
    private void OpenReservationFromElsewhere(string uid)
    {
        try
        {
            // The same pattern as for requests: the reservation must be in the loaded model before
            // the view switches to the list.
            if (!ReservationListVM.FocusReservation(uid))
            { Info(LocalizationService.GetString("Jnl_ReservationNotLoaded"), warning: true); return; }
            NavigateTo("reservations");
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.OpenReservationFromElsewhere failed for {Uid}", uid); }
    }

    /// Reset the loaded model and every feature VM to an empty state. Called from the
    /// sign-out / close-project paths.
    public void CloseModel()
    {
        // Feature view models receive an empty OpeningModel rather than null, while CurrentModel
        // itself becomes null so that HasProject turns false. Failures are logged and swallowed,
        // so a sign-out always proceeds.
        try
        {
            var empty = new OpeningModel();
            CurrentModel = null;
            ReservationListVM.Load(empty);
            DashboardVM.Load(empty);
            JournalVM.Load(empty);
            SiteChecksVM.Load(empty);
            NotificationVM.Load(empty);
            SettingsVM.Load(empty);
            RequestsVM.Load(empty);
            UpdateReadOnlyState(false, null);
            CurrentView = ReservationListVM;
            // Returning to startup with IsStarted false makes NavigateTo ignore further requests
            // until the next LoadModel.
            CurrentScreen = "startup";
            IsStarted = false;
            OpnService.DetachCurrent();
            LockedUidCache.Clear();
            DocumentOwnershipService.Reset();
            FreshnessService.Reset();
            // RaiseProjectProps runs after every reset, so the chips, lot brush and permissions
            // re-read an empty state.
            HomeProjects.Reset();
            RaiseProjectProps();
            LogService.Info("MainViewModel: modèle purgé (sign-out / fermeture projet).");
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.CloseModel failed"); }
    }

    /// <summary>
    /// The project id is captured before Task.Run, so the background load targets the project
    /// current at click time. The load runs on the thread pool, and any error dialog is posted back
    /// to the UI thread.
    /// </summary>
    private void RefreshProject()
    {
        try
        {
            if (!CloudSession.IsCloudProject) return; // only when a project is loaded
            var projectId = CloudSession.CurrentProjectId;
            _ = Task.Run(async () =>
            {
                try
                {
                    // LoadAsync returns false on failure and leaves a reason in LastError.
                    // "session_changed" means the signed-in account changed during the load, so it
                    // is logged without a dialog.
                    if (!await CloudProjectLoader.LoadAsync(projectId).ConfigureAwait(false))
                    {
                        var err = CloudProjectLoader.LastError;
                        if (err == "session_changed")
                        {
                            // Not a failure of THIS project: the signed-in account changed mid-load. No error modal.
                            LogService.Info("RefreshProject skipped: the signed-in account changed mid-load");
                            return;
                        }
                        RevitContextService.WpfDispatch.BeginInvoke(new Action(() => CloudProjectFlows
                            .ShowError(string.Format(LocalizationService.GetString("Msg_ErrorRefreshProject"), err))));
                    }
                }
                catch (Exception ex) { LogService.Error(ex, "RefreshProject failed"); }
            });
        }
        catch (Exception ex) { LogService.Error(ex, "RefreshProjectCommand failed"); }
    }

    /// <summary>
    /// The sign-in dialog is shown, then the bindings are raised directly; AuthStateChanged also
    /// triggers RaiseAuthProps, so the same refresh can run twice.
    /// </summary>
    private void OnConnect()
    {
        try
        {
            // Shared sign-in flow.
            CockpitInteractiveAuth.ShowSignIn(owner: null);
            RaiseAuthProps();
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.OnConnect failed"); }
    }

    /// <summary>
    /// The menu is closed before sign-out starts. The sign-out task is discarded, so this method
    /// returns before sign-out completes.
    /// </summary>
    private void OnLogout()
    {
        try
        {
            IsAccountOpen = false;
            // Shared sign-out flow.
            _ = CockpitInteractiveAuth.SignOutAsync();
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.OnLogout failed"); }
    }

    /// <summary>
    /// UseShellExecute lets the operating system open the web app address in the default browser; a
    /// failure is only logged.
    /// </summary>
    private void OnCreateProjectWeb()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://webapp.example/app/synthesis",
                UseShellExecute = true
            });
        }
        catch (Exception ex) { Serilog.Log.Error(ex, "Open Synthesis web app failed"); }
    }

    // Refreshes the last-sync stamp and command states when a sync starts or ends.
    private void OnSyncingChanged(bool isSyncing)
    {
        // Runs on both sync start and sync end. LastSyncText re-reads the stored stamp, and the
        // re-query re-evaluates the refresh and sync commands, whose guards read IsSyncing.
        try
        {
            OnPropertyChanged(nameof(LastSyncText));
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
            // Fin de sync → on recharge les notifications.
            if (!isSyncing) { NotificationVM.RecomputeBellCount(); NotificationVM.LoadAsync(); }
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.OnSyncingChanged failed"); }
    }

    /// <summary>
    /// Also opens the Home roster when a session appears while no project is loaded, closes the
    /// account menu, and re-checks the avatar for the current user.
    /// </summary>
    private void RaiseAuthProps()
    {
        try
        {
            OnPropertyChanged(nameof(IsAuthenticated));
            // Session restored → fetch the roster for the Home screen.
            if (IsAuthenticated && !HasProject) HomeProjects.OnHomeEntered();
            OnPropertyChanged(nameof(UserDisplayName));
            OnPropertyChanged(nameof(UserEmail));
            OnPropertyChanged(nameof(UserEmailSecondary));
            OnPropertyChanged(nameof(UserInitials));
            OnPropertyChanged(nameof(ShowInitialsChip));
            IsAccountOpen = false;
            RefreshAvatarAsync();
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.RaiseAuthProps failed"); }
    }

    // === Account avatar (Lordador Connect) ===
    // Reads the avatar URL of the signed-in user, downloads the bitmap and applies it to the UI.
    private void RefreshAvatarAsync()
    {
        // No URL clears the avatar; the same URL with an image already shown is skipped; anything
        // else starts a background download.
        try
        {
            var url    = CloudServices.IsInitialized ? CloudServices.Auth?.CurrentUser?.AvatarUrl : null;
            if (string.IsNullOrWhiteSpace(url)) { _loadedAvatarUrl = null; UserAvatarImage = null; return; }
            // Already have this avatar for this user
            if (UserAvatarImage != null && string.Equals(url, _loadedAvatarUrl, StringComparison.Ordinal)) return;
            // The download below stamps the cache with the user the URL came from.
            var userSnapshot = CloudServices.IsInitialized ? CloudServices.Auth?.CurrentUser : null;
            // The user id is read together with the URL so the cached bytes are stored under the
            // user the URL belongs to, even if the session changes during the download.
            _ = LoadAvatarAsync(url, userSnapshot?.Id);
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.RefreshAvatarAsync failed"); }
    }

    // On failure the TopBar falls back to the letters chip.
    private async System.Threading.Tasks.Task LoadAvatarAsync(string url, string? userId = null)
    {
        // Uses the same download, cache and decode steps as the member avatars. Before the image
        // is applied, the current user's URL is compared with the downloaded one.
        try
        {
            using var response = await _avatarHttp.GetAsync(url).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            AvatarHelper.TrySaveToCache(userId, data);
            var bitmap = new BitmapImage();
            using (var ms = new MemoryStream(data))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = ms;
                bitmap.EndInit();
            }
            bitmap.Freeze();
            RevitContextService.WpfDispatch.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Only assign if the URL still matches what the user has now (no stale applies).
                    var current = CloudServices.IsInitialized ? CloudServices.Auth?.CurrentUser?.AvatarUrl : null;
                    // If the account or picture changed during the download, the URLs differ and
                    // the stale image is dropped without touching _loadedAvatarUrl.
                    if (!string.Equals(current, url, StringComparison.Ordinal)) return;
                    _loadedAvatarUrl = url;
                    UserAvatarImage = bitmap;
                }
                catch (Exception ex) { LogService.Error(ex, "MainViewModel.LoadAvatarAsync assign failed"); }
            }));
        }
        catch (Exception ex) { LogService.Warning("MainViewModel.LoadAvatarAsync failed for {Url}: {Message}", url, ex.Message); }
    }

    /// <summary>
    /// Shared by load and close. It re-notifies every project-derived and role-derived binding and
    /// rebuilds the member chips from CurrentModel.
    /// </summary>
    private void RaiseProjectProps()
    {
        try
        {
            OnPropertyChanged(nameof(HasProject));
            OnPropertyChanged(nameof(CurrentProjectName));
            RebuildProjectMembers();
            OnPropertyChanged(nameof(RoleText));
            OnPropertyChanged(nameof(LotChipText));
            OnPropertyChanged(nameof(LotChipBrush));
            OnPropertyChanged(nameof(IsSyn));
            OnPropertyChanged(nameof(CanAccessRequestsUi));
            OnPropertyChanged(nameof(CanAccessFieldUi));
            OnPropertyChanged(nameof(CanConfigSettingsUi));
            OnPropertyChanged(nameof(LastSyncText));
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.RaiseProjectProps failed"); }
    }

    /// <summary>
    /// Refresh the reservation list and the dashboard from the in-memory model.
    /// </summary>
    public void RefreshReservations()
    {
        try
        {
            // Re-reads the in-memory model only; nothing is fetched from the cloud.
            ReservationListVM.Refresh();
            DashboardVM.Refresh();
        }
        catch (Exception ex) { LogService.Error(ex, "RefreshReservations failed"); }
    }

    /// <summary>
    /// Refresh the Lot filter combos and the dashboard after lot changes.
    /// </summary>
    public void RefreshLots()
    {
        try
        {
            // Passes null when no model is loaded, so the lot filter rebuilds from whatever
            // RebuildLots does with no lots.
            ReservationListVM.RebuildLots(CurrentModel?.Lots);
            DashboardVM.Refresh();
        }
        catch (Exception ex) { LogService.Error(ex, "RefreshLots failed"); }
    }

    /// <summary>
    /// Filtrer Reservations table na Level.
    /// </summary>
    public void FilterByLevel(string levelName)
    {
        // Setting the filter property is the whole action; the screen is not switched, so callers
        // navigate separately if needed.
        try { ReservationListVM.FilterLevel = levelName; }
        catch (Exception ex) { LogService.Error(ex, "FilterByLevel '{Level}' failed", levelName); }
    }

    /// <summary>
    /// Set IsReadOnly + ReadOnlyMessage from outside the VM.
    /// </summary>
    public void UpdateReadOnlyState(bool isReadOnly, string? message)
    {
        try
        {
            // A null message is stored as an empty string, so a binding to ReadOnlyMessage never
            // receives null from this path.
            IsReadOnly = isReadOnly;
            ReadOnlyMessage = message ?? string.Empty;
            LogService.Info("MainViewModel: IsReadOnly={IsRO} Message='{Msg}'", isReadOnly, message);
        }
        catch (Exception ex) { LogService.Error(ex, "MainViewModel.UpdateReadOnlyState failed"); }
    }
}
