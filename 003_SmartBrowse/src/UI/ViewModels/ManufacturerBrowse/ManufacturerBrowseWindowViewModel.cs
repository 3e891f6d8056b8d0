using System.Net.Http;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SmartBrowse.Infrastructure;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.Load;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Data;
using SmartBrowse.UI.Logic.Cloud;
using SmartBrowse.UI.ViewModels.Common;
using SmartBrowse.UI.ViewModels.Shared.Cloud;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace SmartBrowse.UI.ViewModels.ManufacturerBrowse;

/// <summary>
/// DataContext for <c>ManufacturerBrowseWindow</c>: the standalone
/// "browse manufacturer families" flow. Owns the browse view model, the
/// settings section and the notifications feed, and bridges the shared card
/// to the family-detail panel.
/// </summary>
public sealed class ManufacturerBrowseWindowViewModel : ShellViewModelBase
{
    readonly IDalrebexApiClient _api;
    /// <summary>
    /// The handlers are kept as fields so Detach can unsubscribe the same delegate instances. A new
    /// lambda would not match and would stay attached.
    /// </summary>
    readonly System.Action _catalogChangedHandler;
    readonly System.Action _notifyChangedHandler;
    readonly System.Action<bool> _filterChangedHandler;

    /// <summary>
    /// Design-time / parameterless ctor. The shared detail client + social
    /// client are unavailable placeholders.
    /// </summary>
    public ManufacturerBrowseWindowViewModel()
        : this(new EmptyManufacturerBrowseSource(),
               new SmartBrowse.UI.Data.Cloud.UnavailableFamilyDetailClient(),
               new SmartBrowse.UI.Data.Cloud.UnavailableFamilySocialClient())
    {
    }

    /// <summary>
    /// Captured when the object is created, so it must be constructed on the UI thread. Every later
    /// marshal and the image loader use this dispatcher.
    /// </summary>
    readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    public ManufacturerBrowseWindowViewModel(IManufacturerBrowseSource source,
                                             IFamilyDetailClient detailClient,
                                             IFamilySocialClient socialClient)
    {
        var imageLoader = new CloudImageLoader(_dispatcher, 4);
        var detailVm = new CloudFamilyDetailViewModel(detailClient, socialClient, imageLoader)
        {
            // Revit version; backend wants a plain year token.
            RunningYear = () => RevitYear.Normalize(RevitContext.VersionNumber),
            HostScope = "manufacturer",
        };
        Browse = new ManufacturerBrowseViewModel(source, detailVm, imageLoader);
        Downloads = new CloudDownloadChain();
        // Downloads is read when the handler runs, not when it is bound. So after the production
        // ctor replaces the chain, both handlers reach the new chain.
        Browse.DownloadHandler = (item, versionId) => Downloads.DownloadAsync(item, versionId);
        detailVm.DownloadHandler = (item, versionId) => Downloads.DownloadAsync(item, versionId);
        Browse.Notice += ShowNotice;

        _catalogChangedHandler = () =>
        {
            OnPropertyChanged(nameof(StatusCounts));
        };
        Browse.CatalogChanged += _catalogChangedHandler;

        Settings = new ManufacturerSettingsSectionViewModel();
        _notifyChangedHandler = OnNotifyNewProductsChanged;
        _filterChangedHandler = OnFilterMyRevitVersionChanged;
        Settings.NotifyNewProductsChanged += _notifyChangedHandler;
        Settings.FilterMyRevitVersionChanged += _filterChangedHandler;

        AttachNotifications(new CloudNotificationsViewModel());
    }

    /// <summary>Production ctor: the real basic/advanced source, follow, and detail client.</summary>
    public ManufacturerBrowseWindowViewModel(IManufacturerBrowseSource source,
                                             IDalrebexApiClient api,
                                             IFamilyCacheService cache,
                                             ISmartLoadService load,
                                             IFamilyDetailClient detailClient,
                                             IFamilySocialClient socialClient)
        : this(source, detailClient, socialClient)
    {
        _api = api;
        // This replaces the placeholder chain created by the chained ctor. The setter raises
        // Downloads so the window re-binds to the live chain.
        Downloads = new CloudDownloadChain(api, cache, load, detailClient,
            () => RevitYear.Normalize(RevitContext.VersionNumber));
        Browse.FollowHandler = (brand, follow) => FollowAsync(brand?.Id, follow);
        Browse.Detail.RateHandler = RateAsync;
        // This replaces the placeholder feed attached by the chained ctor. Notifications then
        // points only at the api-backed feed.
        AttachNotifications(new CloudNotificationsViewModel(
            () => _api.GetCloudNotificationsAsync("manufacturer", false),
            () => _api.MarkManufacturerNotificationsSeenAsync("manufacturer"),
            NavigateNotification,
            "manufacturer"));
        // When signed out, no badge is fetched here. OnAccountChanged fetches it when the user
        // later signs in.
        if (IsSignedIn)
        {
            // Not awaited. The ctor returns before the badge arrives.
            Notifications.LoadBadgeAsync();
        }
    }

    public ManufacturerBrowseViewModel Browse { get; }

    /// <summary>
    /// Notification feed of this window, scoped to manufacturer entries.
    /// </summary>
    public CloudNotificationsViewModel Notifications { get; private set; }

    /// <summary>
    /// The embedded Settings section: new-product notifications and the
    /// "my Revit version" filter default.
    /// </summary>
    public ManufacturerSettingsSectionViewModel Settings { get; }

    /// <summary>
    /// The download chain. Observable so the window can re-point the notice
    /// bar at the live chain's banner.
    /// </summary>
    CloudDownloadChain _downloads;
    public CloudDownloadChain Downloads
    {
        get { return _downloads; }
        private set { _downloads = value; OnPropertyChanged(nameof(Downloads)); }
    }

    // ---- window chrome ----------------------------------------------------

    public override string BrowserTitle => L("TopBar_Manufacturer");

    public override string TopbarSubtitle => L("Sub_Manufacturer");

    /// <summary>StatusFoot left counts — the family / manufacturer line.</summary>
    public override string StatusCounts => Browse == null
        ? string.Empty
        : LF("MfgW_StatusCounts", Browse.FamilyCount, Browse.ManufacturerCount);

    /// <summary>
    /// StatusFoot right label — the active Revit document name, or empty when
    /// there is none.
    /// </summary>
    public string StatusDocument => RevitContext.ActiveDocumentName ?? string.Empty;

    /// <summary>
    /// The right footer block is shown only when there is a document name to
    /// show.
    /// </summary>
    public bool HasStatusDocument => StatusDocument.Length > 0;

    public override void ReloadCloudContent()
    {
        try
        {
            var browse = Browse;
            if (browse == null) return;
            // Any failure is logged and swallowed, so callers such as OnAccountChanged keep going.
            browse.ReloadCommand.Execute(null);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Manufacturers: reload failed");
        }
    }

    /// <summary>
    /// Sign-in / sign-out drops the notifications and the browse state keyed
    /// to the prior account, on the VM's dispatcher. On sign-in the incoming
    /// account's content and badge are then fetched once.
    /// </summary>
    protected override void OnAccountChanged(string previousUserId, string newUserId)
    {
        // Account events can arrive on any thread. The call is re-queued on the VM's dispatcher
        // and this invocation returns before the purge runs.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(
                new System.Action(() => OnAccountChanged(previousUserId, newUserId)));
            return;
        }
        // A queued call can run after Detach. Once detached it does nothing.
        if (_detached)
            return;

        try
        {
            Notifications?.Reset();
            Browse?.ResetForAccountChange();
            OnPropertyChanged(nameof(StatusCounts));

            // A null or empty new id means sign-out. The old state is purged, but nothing is
            // fetched.
            if (string.IsNullOrEmpty(newUserId))
                return;

            ReloadCloudContent();
            Notifications?.LoadBadgeAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Manufacturers: account-change purge failed");
        }
    }

    /// <summary>
    /// Refreshes the localized chrome plus the active-document footer after a
    /// language change.
    /// </summary>
    protected override void RaiseLocalizedChrome()
    {
        base.RaiseLocalizedChrome();
        OnPropertyChanged(nameof(StatusDocument));
        OnPropertyChanged(nameof(HasStatusDocument));
        // Notifications are localized at fetch time; re-materialize them from
        // the cached feed without a network round trip.
        try
        {
            // A failure here is logged so the rest of the chrome refresh still counts as done.
            Notifications?.Refilter();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Manufacturers: notification relocalize failed");
        }
    }

    bool _detached;

    public void Detach()
    {
        // Idempotent. A second call returns without unsubscribing twice.
        if (_detached) return;
        _detached = true;
        try
        {
            Notifications?.Reset();
            Browse.Notice -= ShowNotice;
            Browse.CatalogChanged -= _catalogChangedHandler;
            Settings.NotifyNewProductsChanged -= _notifyChangedHandler;
            Settings.FilterMyRevitVersionChanged -= _filterChangedHandler;
            Browse.Detach();
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Manufacturers: window VM detach failed");
        }
    }

    void AttachNotifications(CloudNotificationsViewModel n)
    {
        Notifications = n;
        n.FeedApplied += () =>
        {
            // The feed may complete after Detach. Browse is no longer updated then.
            if (_detached) return;
            Browse.FollowingNewCount = n.NewFamiliesCount;
        };
        OnPropertyChanged(nameof(Notifications));
    }

    void OnNotifyNewProductsChanged()
    {
        // Re-filter the materialized feed in place — no refetch.
        try { Notifications?.Refilter(); }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Manufacturers: notification refilter failed");
        }
    }

    void OnFilterMyRevitVersionChanged(bool on)
    {
        // The compatibility filter turns on only when the running Revit year is known. Otherwise
        // it stays off even if the setting is on.
        try { Browse.CompatibleFilterOn = on && Browse.HasRunningYear; }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Manufacturers: applying the Revit filter default failed");
        }
    }

    void NavigateNotification(CloudNotification n)
    {
        if (n == null) return;
        // Ignore entries that belong to another surface.
        if (!NotificationSurface.Matches("manufacturer", n)) return;
        ActiveSection = SectionBrowse;
        // Replies are checked before the plain family case, so a reply with a family opens on
        // Comments rather than Overview.
        if (n.IsReply && !string.IsNullOrEmpty(n.FamilyId))
        {
            // Fire-and-forget. OpenFamilySafeAsync catches and logs, so no exception escapes
            // unobserved.
            _ = OpenFamilySafeAsync(n.FamilyId, DetailTab.Comments);
            return;
        }
        if (!string.IsNullOrEmpty(n.FamilyId))
        {
            _ = OpenFamilySafeAsync(n.FamilyId);
            return;
        }
        // Used only when the entry carries no family id.
        if (!string.IsNullOrEmpty(n.ManufacturerId))
            Browse.OpenManufacturerById(n.ManufacturerId);
    }

    async Task OpenFamilySafeAsync(string familyId, DetailTab tab = DetailTab.Overview)
    {
        try { await Browse.OpenFamilyAsync(familyId, tab).ConfigureAwait(true); }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Manufacturers: opening family {Id} from a notification failed", familyId);
        }
    }

    async Task<RatingResult?> RateAsync(string id, int stars)
    {
        // Null means no request was made or it failed. _api is null when the design-time or
        // three-argument ctor is used.
        if (string.IsNullOrWhiteSpace(id) || _api == null) return null;
        try { return await _api.RateFamilyAsync(id, stars).ConfigureAwait(true); }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Manufacturers: rate-family failed for {Id}", id);
            return null;
        }
    }

    async Task<FollowResult?> FollowAsync(string id, bool follow)
    {
        // A brand with no Id makes id null, so no request is sent and null is returned.
        if (string.IsNullOrWhiteSpace(id) || _api == null) return null;
        try
        {
            return await _api.FollowManufacturerAsync(id, follow).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Manufacturers: follow-manufacturer failed for {Id}", id);
            return null;
        }
    }

    void ShowNotice(string text) => Downloads?.ShowNotice(text);
}
