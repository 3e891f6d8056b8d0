using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Lordador.Auth.Supabase;
using Lordador.Licensing.Core;
using Lordador.UI.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SmartBrowse.Commands;
using SmartBrowse.EventHandlers;
using SmartBrowse.Infrastructure;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Infrastructure.Logging;
using SmartBrowse.Models;
using SmartBrowse.Services.Asset;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.Config;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.Services.Dialog;
using SmartBrowse.Services.Export;
using SmartBrowse.Services.Licensing;
using SmartBrowse.Services.Load;
using SmartBrowse.Services.ProjectReader;
using SmartBrowse.Services.Revit;
using SmartBrowse.Services.Updates;
using SmartBrowse.UI;
using SmartBrowse.UI.Data;

namespace SmartBrowse;

/// <summary>
/// The Library module the host starts: logging, the Revit context and its events, the shared
/// sign-in, the external-event handlers, the service container, licensing and the update check;
/// then one ribbon button per browser window. Each start-up step has its own try/catch so one
/// failing piece does not stop the others; when a step the buttons need fails, no button is
/// created.
/// </summary>
public sealed class LordadorModule
{
    /// <summary>The product slug the licence store and the account views use.</summary>
    public const string ProductSlug = "smart-browse";

    private static readonly HttpClient ConfigHttp = new HttpClient();

    private bool _initFailed;
    private ServiceProvider? _provider;
    private LoadedFamilyCacheService? _cache;
    private FamilyChangedNotifier? _notifier;
    private ISupabaseAuthService? _auth;
    private LicenseActivationService? _activation;
    private bool _eventsSubscribed;
    private string _activeDocumentKey = string.Empty;

    public void Initialize(UIControlledApplication app)
    {
        try
        {
            try
            {
                Log.Logger = LoggingBootstrap.CreateLogger();
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Log.CloseAndFlush();
            }
            catch (Exception ex) { Console.Error.WriteLine("SmartBrowse logging failed: " + ex.Message); }

            // Revit session: version and language (the enum name, e.g. "English_USA", is what the
            // Autodesk library locator is keyed on).
            try
            {
                var ca = app.ControlledApplication;
                RevitContext.VersionName = ca.VersionName ?? string.Empty;
                RevitContext.VersionNumber = ca.VersionNumber ?? string.Empty;
                RevitContext.LanguageName = ca.Language.ToString();
                RevitFamilyService.UpdateContext(string.Empty, RevitContext.VersionNumber, false);
            }
            catch (Exception ex) { Log.Error(ex, "SmartBrowse: Revit context failed"); }

            try
            {
                SharedAuth.Initialize(SupabaseConfig.BuildOptions());
                _auth = SharedAuth.Service;
            }
            catch (Exception ex)
            {
                _initFailed = true;
                Log.Error(ex, "SmartBrowse: shared auth initialisation failed");
                return;
            }

            // External-event handlers must be created here, in the Revit API context.
            ExternalEventDispatcher dispatcher;
            try
            {
                dispatcher = new ExternalEventDispatcher(CreateHandlers(), Log.Logger);
                _cache = new LoadedFamilyCacheService();
                _notifier = new FamilyChangedNotifier(_cache);
                _notifier.Subscribe(app.ControlledApplication);
            }
            catch (Exception ex)
            {
                _initFailed = true;
                Log.Error(ex, "SmartBrowse: external-event handlers failed");
                return;
            }

            // Licensing and services: one container for the whole module.
            try
            {
                var auth = _auth;
                bool persistedAtBoot = auth.HasPersistedSession;
                var options = new LicensingOptions
                {
                    ProductSlug = ProductSlug,
                    FreeModuleSlugs = BrowserAccessService.FreeModuleSlugs,
                    CurrentUserId = () => auth.CurrentUser?.Id,
                    HasPersistedSession = () => persistedAtBoot,
                };
                var store = new SecureEntitlementStore(ProductSlug);
                var validator = new EntitlementValidator();
                var license = new LicenseService(store, validator, options);
                var client = new SupabaseLicenseClient(auth);
                _activation = new LicenseActivationService(client, store, validator, license, options);

                var services = new ServiceCollection();
                RegisterServices(services, dispatcher, _cache, _notifier, auth,
                    options, store, validator, license, client, _activation);
                TryRegisterChartRenderer(services);
                services.AddSmartBrowseUiViewModels();
                _provider = services.BuildServiceProvider();
                ServiceLocator.Initialize(_provider);
            }
            catch (Exception ex)
            {
                _initFailed = true;
                Log.Error(ex, "SmartBrowse: service container failed");
                return;
            }

            try
            {
                app.ViewActivated += OnViewActivated;
                app.ControlledApplication.DocumentOpened += OnDocumentOpened;
                app.ControlledApplication.DocumentClosed += OnDocumentClosed;
                _eventsSubscribed = true;
            }
            catch (Exception ex) { Log.Error(ex, "SmartBrowse: Revit event subscription failed"); }

            // Sign-in changes keep the licence on the right user; nothing here grants access.
            try { _auth.AuthStateChanged += OnAuthStateChanged; }
            catch (Exception ex) { Log.Warning(ex, "SmartBrowse: auth state subscription failed"); }

            // The saved session is restored in the background, then the licences are refreshed.
            var activation = _activation;
            _ = Task.Run(async () =>
            {
                try
                {
                    bool restored = await SharedAuth.EnsureRestoredAsync().ConfigureAwait(false);
                    Log.Information("SmartBrowse session restore: {Restored}", restored);
                }
                catch (Exception ex) { Log.Warning(ex, "SmartBrowse: session restore failed"); }
                try { await activation.RefreshAllAsync().ConfigureAwait(false); }
                catch (Exception ex) { Log.Warning(ex, "SmartBrowse: licence refresh failed"); }
            });

            try { StartUpdateCheck(); }
            catch (Exception ex) { Log.Warning(ex, "SmartBrowse: update check failed to start"); }

            Log.Information("SmartBrowse started (Revit {Version}, {Language})",
                RevitContext.VersionNumber, RevitContext.LanguageName);
        }
        catch (Exception ex)
        {
            _initFailed = true;
            Log.Error(ex, "SmartBrowse module init failed");
        }
    }

    /// <summary>Every Revit external-event handler of the module, one per request type.</summary>
    private static List<IRevitEventHandler> CreateHandlers() => new()
    {
        new GetLoadedFamiliesEventHandler(),
        new ReloadLibraryEventHandler(),
        new PlaceInstanceEventHandler(),
        new DuplicateTypeEventHandler(),
        new RenameTypeEventHandler(),
        new DeleteTypeEventHandler(),
        new OpenTypePropertiesEventHandler(),
        new RenameFamilyEventHandler(),
        new SaveFamilyEventHandler(),
        new EditFamilyEventHandler(),
        new DeleteFamilyEventHandler(),
        new PurgeFamiliesEventHandler(),
        new ExportFamilyToTempEventHandler(),
        new ExtractLibraryMetadataEventHandler(),
        new ExtractProjectFamilyEventHandler(),
        new OpenSourceProjectEventHandler(),
        new CopyFamilyFromProjectEventHandler(),
        new CheckFamilyStatusEventHandler(),
        new LoadFamilyEventHandler(),
        new OpenExternalFamilyEventHandler(),
    };

    private static void RegisterServices(
        IServiceCollection services,
        ExternalEventDispatcher dispatcher,
        LoadedFamilyCacheService cache,
        FamilyChangedNotifier notifier,
        ISupabaseAuthService auth,
        LicensingOptions options,
        SecureEntitlementStore store,
        EntitlementValidator validator,
        LicenseService license,
        SupabaseLicenseClient licenseClient,
        LicenseActivationService activation)
    {
        string functionsUrl = SupabaseConfig.Url.TrimEnd('/') + "/functions/v1";

        services.AddSingleton<ILogger>(Log.Logger);
        // The one shared auth instance: the one InteractiveAuth restores and the windows watch.
        services.AddSingleton(auth);
        services.AddSingleton<ISettingsService, SettingsService>();
        services.AddSingleton<IDialogService, DialogService>();

        services.AddSingleton<IExternalEventDispatcher>(dispatcher);
        services.AddSingleton<ILoadedFamilyCacheService>(cache);
        services.AddSingleton<IFamilyChangedNotifier>(notifier);
        services.AddSingleton<IRevitFamilyService, RevitFamilyService>();
        services.AddSingleton<IInternalFamiliesDataSource, RevitInternalFamiliesDataSource>();
        services.AddSingleton<ILibraryMetadataService, LibraryMetadataService>();
        services.AddSingleton<ISmartLoadService, SmartLoadService>();

        services.AddSingleton<IAssetLibrarySource, AssetLibrarySource>();
        services.AddSingleton<IShellThumbnailService, ShellThumbnailService>();
        services.AddSingleton<IInventoryExportService>(sp => new InventoryExportService(sp.GetService<IChartImageRenderer>()));

        services.AddSingleton<IProjectFamiliesCacheStore, ProjectFamiliesCacheStore>();
        services.AddSingleton<IProjectFileReaderService, ProjectFileReaderService>();
        services.AddSingleton<IProjectFamilyExtractionService, ProjectFamilyExtractionService>();
        services.AddSingleton<IProjectFamiliesSource, RevitProjectFamiliesSource>();

        services.AddSingleton<IDalrebexApiClient, DalrebexApiClient>();
        services.AddSingleton<IFamilyCacheService, FamilyCacheService>();
        services.AddSingleton<IFamilyDetailClient, SupabaseFamilyDetailClient>();
        services.AddSingleton<IFamilySocialClient, SupabaseFamilySocialClient>();
        services.AddSingleton<ICommunityContributionsClient, SupabaseCommunityContributionsClient>();
        services.AddSingleton<ICreatorProfilesClient, SupabaseCreatorProfilesClient>();
        services.AddSingleton<IAccountOverviewClient, SupabaseAccountOverviewClient>();
        services.AddSingleton<IDalrebexBrowseSource, SupabaseDalrebexBrowseSource>();
        services.AddSingleton<IManufacturerBrowseSource, SupabaseManufacturerBrowseSource>();
        services.AddSingleton<IOrgBrowseSource, SupabasePrivateBrowseSource>();
        services.AddSingleton<IOrgLibraryClient, SupabaseOrgLibraryClient>();
        services.AddSingleton<IAboutInfoProvider>(_ =>
            new SupabaseAboutInfoProvider(ConfigHttp, functionsUrl, SupabaseConfig.PublishableKey,
                new AboutInfo(string.Empty, string.Empty, string.Empty, string.Empty, string.Empty,
                    string.Empty, string.Empty, string.Empty, string.Empty)));
        services.AddSingleton<IUpdateCheckService>(_ =>
            new UpdateCheckService(ConfigHttp, functionsUrl, SupabaseConfig.PublishableKey));

        services.AddSingleton(options);
        services.AddSingleton(store);
        services.AddSingleton(validator);
        services.AddSingleton<ILicenseService>(license);
        services.AddSingleton<ILicenseActivationClient>(licenseClient);
        services.AddSingleton(activation);
        services.AddSingleton(sp => new BrowserAccessService(sp.GetRequiredService<ILicenseService>()));
    }

    /// <summary>
    /// The chart renderer captures the current (UI) dispatcher, so it is built here on Revit's
    /// thread. Where WPF cannot load, exports simply have no dashboard sheet.
    /// </summary>
    private static void TryRegisterChartRenderer(IServiceCollection services)
    {
        try { RegisterChartRenderer(services); }
        catch (Exception ex) { Log.Warning(ex, "SmartBrowse: chart renderer unavailable"); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RegisterChartRenderer(IServiceCollection services) =>
        services.AddSingleton<IChartImageRenderer>(new WpfChartImageRenderer());

    private void StartUpdateCheck()
    {
        if (!UpdatePreferences.CheckOnStartup || _provider is null) return;
        var updates = _provider.GetRequiredService<IUpdateCheckService>();
        var ui = CaptureUiDispatcher();
        _ = Task.Run(async () =>
        {
            try
            {
                var info = await updates.CheckAsync().ConfigureAwait(false);
                if (info is null) return;
                void Notify()
                {
                    if (UpdateBalloon.Show(info)) updates.MarkNotified(info.Version);
                }
                if (ui is not null) ui(Notify); else Notify();
            }
            catch (Exception ex) { Log.Warning(ex, "SmartBrowse: update check failed"); }
        });
    }

    /// <summary>Posts to the dispatcher of the calling (Revit UI) thread; null where WPF is unavailable.</summary>
    private static Action<Action>? CaptureUiDispatcher()
    {
        try { return CaptureDispatcherCore(); }
        catch { return null; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Action<Action> CaptureDispatcherCore()
    {
        var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        return action => dispatcher.BeginInvoke(action);
    }

    // ── Revit document context ──────────────────────────────────────────────────────────────

    private void OnViewActivated(object? sender, ViewActivatedEventArgs e)
    {
        if (SourceReadScope.IsActive) return;
        try { SetActiveDocument(e.Document); }
        catch (Exception ex) { Log.Warning(ex, "SmartBrowse: ViewActivated handling failed"); }
    }

    private void OnDocumentOpened(object? sender, DocumentOpenedEventArgs e)
    {
        if (SourceReadScope.IsActive) return;
        try { SetActiveDocument(e.Document); }
        catch (Exception ex) { Log.Warning(ex, "SmartBrowse: DocumentOpened handling failed"); }
    }

    /// <summary>
    /// The closed document may have been the active one: the context is cleared, and the next
    /// ViewActivated sets whichever document Revit shows next.
    /// </summary>
    private void OnDocumentClosed(object? sender, DocumentClosedEventArgs e)
    {
        if (SourceReadScope.IsActive) return;
        try { SetActiveDocument(null); }
        catch (Exception ex) { Log.Warning(ex, "SmartBrowse: DocumentClosed handling failed"); }
    }

    private void SetActiveDocument(Document? doc)
    {
        string name = doc?.Title ?? string.Empty;
        RevitContext.ActiveDocumentName = name;
        RevitContext.HasActiveDocument = doc is not null;
        RevitFamilyService.UpdateContext(name, RevitContext.VersionNumber, doc is not null);

        // The loaded-family list belongs to one document: a switch makes it stale.
        string key = doc is null ? string.Empty : (doc.PathName is { Length: > 0 } p ? p : name);
        if (!string.Equals(key, _activeDocumentKey, StringComparison.OrdinalIgnoreCase))
        {
            _activeDocumentKey = key;
            _cache?.Invalidate();
        }
    }

    // ── Licence identity ────────────────────────────────────────────────────────────────────

    private void OnAuthStateChanged(object? sender, EventArgs e)
    {
        try
        {
            if (_activation is null || _auth is null) return;
            if (_auth.IsAuthenticated && _auth.CurrentUser?.Id is { Length: > 0 } userId)
                _activation.ClearIfDifferentUser(userId);
            else if (!_auth.IsAuthenticated)
                _activation.ClearOrgEntitlementIfAny();
        }
        catch (Exception ex) { Log.Warning(ex, "SmartBrowse: licence identity sync failed"); }
    }

    // ── Ribbon ──────────────────────────────────────────────────────────────────────────────

    public void CreateRibbon(UIControlledApplication app, string tabName)
    {
        if (_initFailed) return;
        try
        {
            var panel = app.CreateRibbonPanel(tabName, Text("Ribbon_Panel_Library", "Library"));
            AddButton(panel, "SB_InternalFamilies", Text("Ribbon_Btn_InternalFamilies", "Internal Families"),
                typeof(OpenInternalFamiliesCommand), typeof(ProjectDocumentAvailability));
            AddButton(panel, "SB_AssetBrowser", Text("Ribbon_Btn_AssetBrowser", "Asset Browser"),
                typeof(OpenAssetBrowserCommand));
            AddButton(panel, "SB_ProjectFamilies", Text("Ribbon_Btn_ProjectFamilies", "Project Families"),
                typeof(OpenProjectFamiliesCommand));
            AddButton(panel, "SB_Community", Text("Ribbon_Btn_Community", "Community"),
                typeof(OpenCommunityCommand));
            AddButton(panel, "SB_Manufacturers", Text("Ribbon_Btn_Manufacturers", "Manufacturers"),
                typeof(OpenManufacturersCommand));
            AddButton(panel, "SB_Organisation", Text("Ribbon_Btn_Organisation", "Organisation"),
                typeof(OpenOrganisationCommand));
        }
        catch (Exception ex) { Log.Error(ex, "SmartBrowse: ribbon creation failed"); }
    }

    public void CreateAccountPanel(UIControlledApplication app, string tabName)
    {
        if (_initFailed) return;
        try
        {
            var panel = app.CreateRibbonPanel(tabName, Text("Ribbon_Panel_Account", "Account"));
            AddButton(panel, "SB_Account", Text("Ribbon_Btn_Account", "Account"), typeof(OpenAccountCommand));
            AddButton(panel, "SB_Settings", Text("Ribbon_Btn_Settings", "Settings"), typeof(OpenSettingsCommand));
        }
        catch (Exception ex) { Log.Error(ex, "SmartBrowse: account panel creation failed"); }
    }

    private static void AddButton(RibbonPanel panel, string name, string text, Type command, Type? availability = null)
    {
        var data = new PushButtonData(name, text, Assembly.GetExecutingAssembly().Location, command.FullName);
        if (availability is not null) data.AvailabilityClassName = availability.FullName;
        data.ToolTip = text;
        try { SetIcons(data); }
        catch (Exception ex) { Log.Debug(ex, "SmartBrowse: ribbon icon unavailable for {Button}", name); }
        panel.AddItem(data);
    }

    /// <summary>Blank placeholder icons (no art ships with the module).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void SetIcons(PushButtonData data)
    {
        data.Image = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/SmartBrowse;component/Resources/Icons/Blank16.png"));
        data.LargeImage = new System.Windows.Media.Imaging.BitmapImage(
            new Uri("pack://application:,,,/SmartBrowse;component/Resources/Icons/Blank32.png"));
    }

    /// <summary>GetString echoes a key it has no entry for; the English default is used then.</summary>
    private static string Text(string key, string fallback)
    {
        try
        {
            var s = LocalizationService.GetString(key);
            return string.IsNullOrEmpty(s) || s == key ? fallback : s;
        }
        catch { return fallback; }
    }

    // ── Shutdown ────────────────────────────────────────────────────────────────────────────

    public void Shutdown(UIControlledApplication app)
    {
        try
        {
            if (_eventsSubscribed)
            {
                app.ViewActivated -= OnViewActivated;
                app.ControlledApplication.DocumentOpened -= OnDocumentOpened;
                app.ControlledApplication.DocumentClosed -= OnDocumentClosed;
                _eventsSubscribed = false;
            }
            try { _notifier?.Unsubscribe(app.ControlledApplication); } catch (Exception ex) { Log.Warning(ex, "SmartBrowse: notifier unsubscribe failed"); }
            try { if (_auth is not null) _auth.AuthStateChanged -= OnAuthStateChanged; } catch { }
            try { BrowserWindowManager.CloseAll(); } catch (Exception ex) { Log.Warning(ex, "SmartBrowse: closing windows failed"); }
            Log.Information("SmartBrowse shutdown.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "SmartBrowse shutdown failed");
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
