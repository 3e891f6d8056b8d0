using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.Load;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Data.Cloud;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Common;
using SmartBrowse.UI.ViewModels.Shared.Cloud;
using System.Windows.Threading;
using Lordador.Auth.Supabase;
using Serilog;

namespace SmartBrowse.UI.ViewModels.Community;

/// <summary>
/// ViewModel for the public Community window: Dashboard / Browse / My
/// Contributions / Settings, plus a signed-out state.
/// </summary>
public sealed partial class CommunityBrowseWindowViewModel : ShellViewModelBase
{
    /// <summary>Cloud API client (rating, notifications); null on the
    /// design-time / empty ctors.</summary>
    private readonly IDalrebexApiClient? _api;

    /// <summary>The Browse grid model (Community Edition).</summary>
    public CommunityBrowseViewModel Browse { get; }

    /// <summary>
    /// Bell notification centre (Community). <c>get; private set</c>: the production
    /// ctor replaces it with a feed via <c>_api</c>; only the design-time / empty
    /// ctor keeps this empty default.
    /// </summary>
    public CloudNotificationsViewModel Notifications { get; private set; }

    /// <summary>The in-window Settings section model.</summary>
    public CommunitySettingsSectionViewModel Settings { get; }
    /// <summary>
    /// Downloads wiring (open .rfa -> Logbook -> save dialog -> log). The empty
    /// chain is replaced by the full one in the production ctor.
    /// </summary>
    public CloudDownloadChain Downloads { get => _downloads; private set { _downloads = value; OnPropertyChanged(); } }

    /// <summary>
    /// This field is assigned through the Downloads setter in both ctors, so it is never read as
    /// null after construction.
    /// </summary>
    private CloudDownloadChain _downloads = null!;

    /// <summary>My Contributions (drafts + submissions).</summary>
    public CommunityManageViewModel Manage { get; }

    /// <summary>
    /// "To do" triage count (approved contributions with new activity), shown as a
    /// red badge on the Manage entry. Driven by Manage via its
    /// <c>ToDoCount</c> property-change. 0 hides the badge.
    /// </summary>
    [ObservableProperty] private int _manageToDoCount;

    /// <summary>Badge shown only when there's something to respond to.</summary>
    public bool HasManageToDo => ManageToDoCount > 0;

    /// <summary>Badge text: the number up to 99, then "99+".</summary>
    public string ManageToDoText => ManageToDoCount > 99 ? "99+" : ManageToDoCount.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// HasManageToDo and ManageToDoText are computed from ManageToDoCount, so they are re-raised on
    /// every change. For example, 120 shows "99+" and 0 hides the badge.
    /// </summary>
    partial void OnManageToDoCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasManageToDo));
        OnPropertyChanged(nameof(ManageToDoText));
    }

    /// <summary>For you (dashboard).</summary>
    public CommunityDashboardViewModel Dashboard { get; }

    /// <summary>Hosting window asks to switch to Browse + open the publish wizard.</summary>
    public event System.EventHandler? PublishRequested;

    /// <summary>Open the wizard for a new release of an existing contribution.</summary>
    public event System.Action<CommunityContribution>? NewVersionRequested;

    /// <summary>Open the wizard for a corrected resubmission.</summary>
    public event System.Action<CommunityContribution, CommunitySubmission>? CorrectedVersionRequested;

    /// <summary>Resume the original upload (lost files).</summary>
    public event System.Action<CommunityContribution>? ResumeUploadRequested;

    public CommunityBrowseWindowViewModel() : this(new EmptyDalrebexBrowseSource(), new UnavailableFamilyDetailClient(), new UnavailableFamilySocialClient(), new UnavailableCommunityContributionsClient(), new UnavailableCreatorProfilesClient())
    {
    }

    /// <summary>The window's Dispatcher (ctor = UI thread), used to marshal
    /// account changes arriving on background threads.</summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    /// <summary>Test / design-time ctor with a throwaway image pipeline.</summary>
    public CommunityBrowseWindowViewModel(
        IDalrebexBrowseSource source,
        IFamilyDetailClient detailClient,
        IFamilySocialClient socialClient,
        ICommunityContributionsClient contributionsClient,
        ICreatorProfilesClient creatorsClient)
    {
        // Browse and its detail share one image loader. Manage gets its own loader, so the two
        // sections keep separate loads.
        var images = new CloudImageLoader(_dispatcher, maxParallel: 4);
        var detail = new CloudFamilyDetailViewModel(detailClient, socialClient, images)
        {
            RunningYear = () => RevitYear.Normalize(Infrastructure.RevitContext.VersionNumber),
            // Own-contribution long-descriptions jump to My contributions to edit them.
            ManageHandler = NavigateToManage,
            // Keep the context menu / heart menu on the Community window.
            HostScope = "community",
        };
        Browse = new CommunityBrowseViewModel(source, detail, images, creatorsClient);
        Downloads = new CloudDownloadChain();
        // Both download entry points go through the Downloads property at call time, not a
        // captured chain. The production ctor's replacement chain is therefore picked up without
        // rewiring these lambdas.
        Browse.DownloadHandler = (item, versionId) => Downloads.DownloadAsync(item, versionId);
        detail.DownloadHandler = (item, versionId) => Downloads.DownloadAsync(item, versionId);
        // Catalog changes refresh the status-bar count.
        _catalogChangedHandler = () => OnPropertyChanged(nameof(StatusCounts));
        Browse.CatalogChanged += _catalogChangedHandler;
        _publishHandler = () => PublishRequested?.Invoke(this, System.EventArgs.Empty);
        Browse.PublishRequested += _publishHandler;
        Settings = new CommunitySettingsSectionViewModel(creatorsClient);

        // Handlers are stored before subscribing so Detach can unsubscribe the very same delegate
        // instances.
        _filterChangedHandler = OnFilterMyRevitVersionChanged;
        _viewChangedHandler = OnListViewByDefaultChanged;
        _moderationChangedHandler = OnShowModerationChanged;
        Settings.FilterMyRevitVersionChanged += _filterChangedHandler;
        Settings.ListViewByDefaultChanged += _viewChangedHandler;
        Settings.ShowModerationChanged += _moderationChangedHandler;

        // My Contributions (submissions list).
        var manageImages = new CloudImageLoader(_dispatcher, maxParallel: 4);
        Manage = new CommunityManageViewModel(contributionsClient, manageImages)
        {
            CurrentUserId = CurrentSignedInUserId(),
        };
        _managePublishHandler = () => PublishRequested?.Invoke(this, System.EventArgs.Empty);
        Manage.PublishRequested += _managePublishHandler;
        // "View in Community" from a version's menu.
        Manage.ViewInCommunityRequested += OnManageViewInCommunityRequested;
        // Open the wizard to edit an existing contribution (new release /
        // corrected resubmission) — the hosting window subscribes to both.
        _manageNewVersionHandler = c => NewVersionRequested?.Invoke(c);
        _manageCorrectedHandler = (c, s) => CorrectedVersionRequested?.Invoke(c, s);
        // Resume the original upload (lost files).
        _manageResumeHandler = c => ResumeUploadRequested?.Invoke(c);
        Manage.NewVersionRequested += _manageNewVersionHandler;
        Manage.CorrectedVersionRequested += _manageCorrectedHandler;
        Manage.ResumeUploadRequested += _manageResumeHandler;
        _manageChangedHandler = OnManagePropertyChanged;
        Manage.PropertyChanged += _manageChangedHandler;

        // For you (dashboard).
        Dashboard = new CommunityDashboardViewModel(contributionsClient);
        _dashboardPublishHandler = () => PublishRequested?.Invoke(this, System.EventArgs.Empty);
        Dashboard.PublishRequested += _dashboardPublishHandler;
        // Stats row → My Contributions (same hop as the version-card menu).
        _dashboardManageHandler = NavigateToManage;
        Dashboard.ManageRequested += _dashboardManageHandler;
        // Feedback rows → the family tile with its detail on Comments.
        _dashboardOpenCommentsHandler = OnDashboardOpenFamilyOnComments;
        Dashboard.OpenFamilyOnCommentsRequested += _dashboardOpenCommentsHandler;

        Notifications = new CloudNotificationsViewModel();

        // Rebuild the "Following" summary when a feed applies.
        _feedAppliedHandler = OnFeedApplied;

        // Keep the derived chrome properties in step with ActiveSection / IsSignedIn.
        PropertyChanged += OnSelfPropertyChanged;
    }

    /// <summary>Production ctor: API-backed downloads, rating and notifications.</summary>
    public CommunityBrowseWindowViewModel(
        IDalrebexBrowseSource source,
        IDalrebexApiClient api,
        IFamilyCacheService cache,
        ISmartLoadService load,
        IFamilyDetailClient detailClient,
        IFamilySocialClient socialClient,
        ICommunityContributionsClient contributionsClient,
        ICreatorProfilesClient creatorsClient)
        : this(source, detailClient, socialClient, contributionsClient, creatorsClient)
    {
        _api = api;
        // Replace the empty chain with the full download pipeline.
        Downloads = new CloudDownloadChain(
            api, cache, load, detailClient,
            runningYear: () => RevitYear.Normalize(Infrastructure.RevitContext.VersionNumber));
        // Rating: same endpoint as Browse, but no local mirror here.
        Browse.Detail.RateHandler = RateAsync;
        // Reporting a family another user published: the report dialog's choice goes to report-family.
        Browse.Detail.ReportHandler = (familyId, reportType, description) => api.ReportFamilyAsync(familyId, reportType, description);
        // Notifications is replaced after the base ctor has already built the empty one. The
        // explicit OnPropertyChanged below makes bindings pick up the new instance.
        Notifications = new CloudNotificationsViewModel(
            () => _api.GetCloudNotificationsAsync("community", true, default),
            () => _api.MarkManufacturerNotificationsSeenAsync("community", default),
            NavigateNotification, "community");
        Notifications.FeedApplied += _feedAppliedHandler;
        OnPropertyChanged(nameof(Notifications));
        // Badge and prefs loads start without being awaited, so the ctor returns immediately.
        if (IsSignedIn)
        {
            // Badge and notification prefs only for signed-in users.
            Notifications.LoadBadgeAsync();
            Settings.LoadNotifPrefsAsync();
        }
    }

    /// <summary>
    /// These delegates are kept in fields only so Detach can remove the exact instances added in
    /// the ctors.
    /// </summary>
    private readonly System.Action _catalogChangedHandler, _publishHandler, _managePublishHandler;
    private readonly System.Action<bool> _filterChangedHandler, _viewChangedHandler;
    private readonly System.Action _moderationChangedHandler;
    private readonly PropertyChangedEventHandler _manageChangedHandler;
    private readonly System.Action _dashboardPublishHandler;
    private readonly System.Action<string> _dashboardManageHandler;
    private readonly System.Action<string> _dashboardOpenCommentsHandler;
    private readonly System.Action<CommunityContribution> _manageNewVersionHandler;
    private readonly System.Action<CommunityContribution, CommunitySubmission> _manageCorrectedHandler;
    private readonly System.Action<CommunityContribution> _manageResumeHandler;
    private readonly System.Action _feedAppliedHandler;
    private bool _detached;

    /// <summary>Reloads My Contributions and the dashboard after a publish.</summary>
    public void RefreshAfterPublish()
    {
        // After Detach, a late publish completion must not reload sections of a closed window.
        if (_detached) return;
        try
        {
            // Re-pull the section models so a just-submitted contribution appears and
            // stale version/approval state clears in place — no window reopen.
            if (Manage?.ReloadCommand is { } manageReload) manageReload.Execute(null);
            if (Dashboard?.ReloadCommand is { } dashboardReload) dashboardReload.Execute(null);
        }
        catch (System.Exception ex) { Log.Error(ex, "Community: reload after publish failed"); }
    }

    /// <summary>Eyebrow over the Browse content bar (Community: family catalog).</summary>
    public override string BrowserTitle => L("Comm_Title");

    /// <summary>Heading per in-window section.</summary>
    public override string TopbarSubtitle => ActiveSection switch
    {
        SectionDashboard => L("Comm_Sub_Dashboard"),
        SectionManage => L("Comm_Sub_Manage"),
        SectionSettings => L("Comm_Sub_Settings"),
        _ => L("Comm_Sub_Browse"),
    };

    protected override string ManageSectionTitle => L("Comm_Nav_Manage");

    /// <summary>Status bar: Community family catalog count.</summary>
    public override string StatusCounts =>
        Browse != null ? LF("Comm_StatusCounts", Browse.FamilyCount) : string.Empty;

    /// <summary>
    /// Signed-out panel: shown on every section except Settings, which keeps
    /// its own signed-out chrome.
    /// </summary>
    public bool ShowSignedOutPanel => IsSignedOut && ActiveSection != SectionSettings;
    /// <summary>The active Revit document name for the status bar
    /// ("Revit ready · {doc}").</summary>
    public string StatusDocument => Infrastructure.RevitContext.ActiveDocumentName ?? string.Empty;
    public bool HasStatusDocument => StatusDocument.Length > 0;
    public string StatusRevitDocument =>
        HasStatusDocument ? $"{StatusRevit} · {StatusDocument}" : StatusRevit;

    public void RefreshDocumentStatus()
    {
        OnPropertyChanged(nameof(StatusDocument));
        OnPropertyChanged(nameof(HasStatusDocument));
        OnPropertyChanged(nameof(StatusRevit));
        OnPropertyChanged(nameof(StatusRevitDocument));
    }

    /// <summary>"View in Community" / To do — switch to My contributions and select the
    /// family.</summary>
    public void NavigateToManage(string? familyId)
    {
        try
        {
            IsAccountOpen = false;
            ActiveSection = SectionManage;
            // The section switches even with no id, which is how OpenMyContributions uses it.
            // Selection is only attempted for a non-empty family id.
            if (!string.IsNullOrEmpty(familyId)) Manage?.Select(familyId);
        }
        catch (System.Exception ex) { Log.Error(ex, "Community: navigate to Manage failed for {Id}", familyId); }
    }

    private void OnManageViewInCommunityRequested(string? familyId)
    {
        try
        {
            ActiveSection = SectionBrowse;
            // The section switches first, so an empty id still lands on Browse. The open is
            // fire-and-forget, and its errors are logged inside OpenFamilySafeAsync.
            if (string.IsNullOrEmpty(familyId)) return;
            _ = OpenFamilySafeAsync(familyId!, DetailTab.Overview);
        }
        catch (System.Exception ex) { Log.Error(ex, "Community: view-in-Community failed for {Id}", familyId); }
    }

    private void OnManagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CommunityManageViewModel.ToDoCount))
            ManageToDoCount = Manage?.ToDoCount ?? 0;
    }

    private void OnDashboardOpenFamilyOnComments(string familyId)
    {
        try
        {
            ActiveSection = SectionBrowse;
            if (string.IsNullOrEmpty(familyId)) return;
            _ = OpenFamilySafeAsync(familyId, DetailTab.Comments);
        }
        catch (System.Exception ex) { Log.Error(ex, "Community: Dashboard feedback navigation failed for {Id}", familyId); }
    }

    /// <summary>Current Supabase session user id, or empty when not signed
    /// in. Best-effort: a service lookup failure must not break construction.</summary>
    private static string CurrentSignedInUserId()
    {
        try
        {
            // An unregistered service or a signed-out session both yield an empty string. Callers
            // treat empty as "no user".
            if (ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>() is { IsAuthenticated: true } auth)
                return auth.CurrentUser?.Id ?? string.Empty;
            return string.Empty;
        }
        catch (System.Exception ex)
        {
            Log.Warning(ex, "Community: reading the signed-in user id failed");
            return string.Empty;
        }
    }

    /// <summary>Dashboard stat card "My contributions" / version-card menu (any state) → the in-window management page.</summary>
    [RelayCommand]
    private void OpenMyContributions() => NavigateToManage(null);

    /// <summary>Opens the signed-in user's creator profile in Browse.</summary>
    [RelayCommand]
    private void OpenMyProfile()
    {
        try
        {
            IsAccountOpen = false;
            var userId = CurrentSignedInUserId();
            // When signed out, this only closes the account menu and stays on the current section.
            if (string.IsNullOrEmpty(userId)) return;
            ActiveSection = SectionBrowse;
            Browse.OpenCreatorProfile(userId, null);
        }
        catch (System.Exception ex) { Log.Error(ex, "Community: open my profile failed"); }
    }
    /// <summary>Account dropdown "Settings" row → in-window Settings.</summary>
    [RelayCommand]
    private void OpenSettingsFromMenu()
    {
        try { IsAccountOpen = false; ActiveSection = SectionSettings; }
        catch (System.Exception ex) { Log.Error(ex, "Community: open settings from the account menu failed"); }
    }

    public override void ReloadCloudContent()
    {
        try
        {
            (Browse as CommunityBrowseViewModel)?.ReloadCommand.Execute(null);
            Manage?.ReloadCommand.Execute(null);
            Dashboard?.ReloadCommand.Execute(null);
            // The notification-prefs load is not awaited, so its failures are not caught by this
            // try.
            Settings?.LoadNotifPrefsAsync();
        }
        catch (System.Exception ex) { Log.Error(ex, "Community: reload failed"); }
    }

    /// <summary>
    /// Per-window purge on account change: clears the previous account's
    /// contributions / notifications and the To do triage; on sign-in reloads
    /// them for the new account. Marshaled onto the Dispatcher — token refresh
    /// lands on background threads.
    /// </summary>
    protected override void OnAccountChanged(string? previousUserId, string? newUserId)
    {
        // Account changes can arrive on background threads, such as during a token refresh. This
        // re-posts the call onto the UI dispatcher captured in the ctor, so every reset below
        // touches the section models on the thread that owns them. BeginInvoke does not block the
        // caller. If the window detaches before the posted call runs, the _detached check below
        // drops it.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(() => OnAccountChanged(previousUserId, newUserId));
            return;
        }
        // Once Detach has run, the reused VM is unwired from the closed window. The purge and
        // reload are skipped so a closed window never refetches data.
        if (_detached) return;
        try
        {
            // The order here is to clear every section first, then hand Manage the new user id,
            // then zero the badge. This way nothing from the previous account stays visible, even
            // when the reload below fails or is skipped on sign-out.
            Notifications?.Reset();
            Browse?.ResetForAccountChange();
            Manage?.ResetForAccountChange();
            Dashboard?.ResetForAccountChange();
            Settings?.ResetNotifPrefs();
            if (Manage != null) Manage.CurrentUserId = newUserId ?? string.Empty;
            ManageToDoCount = 0;
            OnPropertyChanged(nameof(StatusCounts));
            // Sign-out: nothing to reload.
            if (string.IsNullOrEmpty(newUserId)) return;
            // Sign-in: reload the content and the bell badge for the new account.
            ReloadCloudContent();
            Notifications?.LoadBadgeAsync();
        }
        catch (System.Exception ex) { Log.Error(ex, "Community: account-change purge failed"); }
    }

    /// <summary>
    /// Localized chrome refresh after a culture change.
    /// </summary>
    protected override void RaiseLocalizedChrome()
    {
        base.RaiseLocalizedChrome();
        // Document part rides the localized "Revit ready" noun.
        OnPropertyChanged(nameof(StatusDocument));
        OnPropertyChanged(nameof(HasStatusDocument));
        // Translated notification summaries (Community copy).
        try { Notifications?.Refilter(); }
        catch (System.Exception ex) { Log.Warning(ex, "Community: notification relocalize failed"); }
        try { Manage?.RaiseLocalized(); }
        catch (System.Exception ex) { Log.Warning(ex, "Community: Manage relocalize failed"); }
        try { Dashboard?.RaiseLocalized(); }
        catch (System.Exception ex) { Log.Warning(ex, "Community: Dashboard relocalize failed"); }
    }

    /// <summary>
    /// The hosting window calls this on closing so the shared VM can be reused
    /// across opens WITHOUT the previous window's one-shot delegates still
    /// wired to the closed window's temp events.
    /// </summary>
    public void Detach()
    {
        if (_detached) return;
        // The flag is set before unhooking. That way a second call, or an account change already
        // queued on the dispatcher, becomes a no-op even if an unsubscribe below throws.
        _detached = true;
        try
        {
            // Every handler is unsubscribed through the stored delegate field. A fresh lambda or
            // method-group conversion would be a different instance for lambdas, and -= would then
            // silently leave the original hooked.
            PropertyChanged -= OnSelfPropertyChanged;
            if (Notifications != null) Notifications.FeedApplied -= _feedAppliedHandler;
            Notifications?.Reset();
            Browse.CatalogChanged -= _catalogChangedHandler;
            Browse.PublishRequested -= _publishHandler;
            Settings.FilterMyRevitVersionChanged -= _filterChangedHandler;
            Settings.ListViewByDefaultChanged -= _viewChangedHandler;
            Settings.ShowModerationChanged -= _moderationChangedHandler;
            // Drop the detail's deep-link back into this window.
            if (Browse.Detail.ManageHandler == (System.Action<string?>)NavigateToManage) Browse.Detail.ManageHandler = null;
            Browse.Detach();
            Manage.PublishRequested -= _managePublishHandler;
            Manage.ViewInCommunityRequested -= OnManageViewInCommunityRequested;
            Manage.NewVersionRequested -= _manageNewVersionHandler;
            Manage.CorrectedVersionRequested -= _manageCorrectedHandler;
            Manage.ResumeUploadRequested -= _manageResumeHandler;
            Manage.PropertyChanged -= _manageChangedHandler;
            Manage.Detach();
            Dashboard.PublishRequested -= _dashboardPublishHandler;
            Dashboard.ManageRequested -= _dashboardManageHandler;
            Dashboard.OpenFamilyOnCommentsRequested -= _dashboardOpenCommentsHandler;
            Dashboard.Detach();
        }
        catch (System.Exception ex) { Log.Warning(ex, "Community: window VM detach failed"); }
    }

    /// <summary>Re-raises the section heading and signed-out panel on section / sign-in changes.</summary>
    private void OnSelfPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ActiveSection))
            OnPropertyChanged(nameof(TopbarSubtitle));
        if (e.PropertyName == nameof(ActiveSection) || e.PropertyName == nameof(IsSignedIn))
            OnPropertyChanged(nameof(ShowSignedOutPanel));
    }

    /// <summary>Settings "Filter by my Revit version by default" (Community): only
    /// applies when the running year is known.</summary>
    private void OnFilterMyRevitVersionChanged(bool on)
    {
        // The filter only turns on when a running year is known. Without one, the setting is
        // stored but the filter stays off.
        try { Browse.CompatibleFilterOn = on && Browse.HasRunningYear; }
        catch (System.Exception ex) { Log.Error(ex, "Community: applying the Revit filter default failed"); }
    }

    /// <summary>Settings "List view by default" (Community).</summary>
    private void OnListViewByDefaultChanged(bool list)
    {
        try { Browse.IsGridView = !list; }
        catch (System.Exception ex) { Log.Error(ex, "Community: applying the default view failed"); }
    }

    /// <summary>The Settings "Show moderation notifications" toggle flipped (already
    /// persisted) → just re-filter what's displayed.</summary>
    private void OnShowModerationChanged()
    {
        try { Notifications?.Refilter(); }
        catch (System.Exception ex) { Log.Error(ex, "Community: notification refilter failed"); }
    }

    /// <summary>Rebuild the "Following" count (a new feed was stored).</summary>
    private void OnFeedApplied()
    {
        // A feed can still arrive after Detach, and then the Browse pill is left untouched.
        if (_detached) return;
        // Community: the Following pill shows the creator-new count.
        try { Browse.FollowingNewCount = Notifications?.CreatorFamiliesCount ?? 0; }
        catch (System.Exception ex) { Log.Warning(ex, "Community: Following pill update failed"); }
    }

    /// <summary>Community notification click: moderation rows jump to My contributions;
    /// other rows open the family (replies on Comments).</summary>
    private void NavigateNotification(CloudNotification? n)
    {
        if (n == null) return;
        // Defence in depth: only act on this surface's rows.
        if (!NotificationSurface.Matches("community", n)) return;
        // Moderation rows go to My contributions regardless of the reply flag. Other rows open on
        // Comments only when they are replies.
        if (n.IsModeration)
        {
            NavigateToManage(n.FamilyId);
            return;
        }

        ActiveSection = SectionBrowse;
        if (string.IsNullOrEmpty(n.FamilyId)) return;
        _ = OpenFamilySafeAsync(n.FamilyId, n.IsReply ? DetailTab.Comments : DetailTab.Overview);
    }

    private async Task OpenFamilySafeAsync(string familyId, DetailTab tab)
    {
        // ConfigureAwait(true) resumes on the UI thread, and the catch keeps the fire-and-forget
        // callers from losing exceptions silently.
        try { await Browse.OpenFamilyAsync(familyId, tab).ConfigureAwait(true); }
        catch (System.Exception ex) { Log.Error(ex, "Community: opening family {Id} from a notification failed", familyId); }
    }

    /// <summary>Rating (Community): a thin wrapper over the shared endpoint
    /// (no local mirror); null when the rating could not be sent.</summary>
    private async Task<RatingResult?> RateAsync(string id, int stars)
    {
        // A blank id, or the design-time ctor without an API, returns null just like a failed
        // send, so the caller sees one "not sent" outcome.
        if (string.IsNullOrWhiteSpace(id) || _api is null) return null;
        try { return await _api.RateFamilyAsync(id, stars).ConfigureAwait(true); }
        catch (System.Exception ex)
        {
            Log.Error(ex, "Community: rate-family failed for {Id}", id);
            return null;
        }
    }
}
