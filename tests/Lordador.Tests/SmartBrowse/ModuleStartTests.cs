using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lordador.Auth.Supabase;
using Lordador.Licensing.Core;
using Lordador.UI.Helpers;
using SmartBrowse.Commands;
using SmartBrowse.Infrastructure;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Licensing;
using SmartBrowse.Services.Revit;
using SmartBrowse.UI.Data;

namespace Lordador.Tests.SmartBrowse;

/// <summary>
/// The module as the host starts it, on a stand-in Revit: services wired, licence on the Free
/// floor, the document context followed, the buttons made, and a command reporting what stops
/// its window here (WPF does not run on this machine).
/// </summary>
[Collection("SmartBrowseRevit")]
public sealed class ModuleStartTests : IDisposable
{
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ModuleStartTests()
    {
        // A fresh, empty per-user folder: no stored session, token or settings.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("sb-appdata-").FullName);
        UiSettingsStore.Set("smartbrowse.updates.checkOnStartup", "false");   // no call out at start
    }

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);

    [Fact]
    public async Task Start_wires_the_services_on_a_free_licence_and_follows_the_active_document()
    {
        var s = new RevitSession("Start.rvt");
        var (family, _) = s.AddFamily("Door Single", "Doors", "900x2100");
        var app = new UIControlledApplication(s.UiApp);
        var module = new global::SmartBrowse.LordadorModule();

        module.Initialize(app);
        try
        {
            Assert.Same(SharedAuth.Service, ServiceLocator.GetServiceOrDefault<ISupabaseAuthService>());

            // Licence: the Free floor, with what the code locks still locked.
            var license = ServiceLocator.GetService<ILicenseService>();
            Assert.Equal(Edition.Free, license.CurrentEdition);
            var access = ServiceLocator.GetService<BrowserAccessService>();
            foreach (var restricted in new[] { BrowserId.AssetBrowser, BrowserId.CommunityBrowse, BrowserId.OrgBrowse })
                Assert.True(access.IsLocked(restricted));
            Assert.False(license.IsModuleEntitled("smartbrowse.team_governance"));
            Assert.False(access.IsLocked(BrowserId.InternalFamilies));

            // Revit context follows the active document; a switch drops the cached family list.
            var other = new Document("Other.rvt", "", s.App);
            s.UiApp.Activate(other);
            Assert.Equal("Other.rvt", RevitContext.ActiveDocumentName);
            Assert.Equal(s.App.VersionNumber, RevitContext.VersionNumber);
            s.UiApp.Activate(s.Doc);
            // A family in the document reaches the Internal Families data source through the dispatcher.
            var families = await ServiceLocator.GetService<IInternalFamiliesDataSource>().GetLoadedFamiliesAsync();
            Assert.Equal(family.Id.Value, Assert.Single(families).FamilyId);
            var cache = ServiceLocator.GetService<ILoadedFamilyCacheService>();
            Assert.True(cache.IsValid);
            s.UiApp.Activate(other);
            Assert.False(cache.IsValid);
        }
        finally
        {
            module.Shutdown(app);
        }
    }

    [Fact]
    public void Ribbon_has_one_button_per_window_and_a_command_reports_why_its_window_cannot_open()
    {
        var s = new RevitSession();
        var app = new UIControlledApplication(s.UiApp);
        var module = new global::SmartBrowse.LordadorModule();
        module.Initialize(app);
        try
        {
            app.CreateRibbonTab("Lordador");   // the host makes the tab
            module.CreateRibbon(app, "Lordador");
            module.CreateAccountPanel(app, "Lordador");

            var classes = app.RibbonPanels.SelectMany(p => p.GetItems()).Select(i => ((PushButton)i).ClassName).ToList();
            Assert.Equal(new[]
            {
                typeof(OpenInternalFamiliesCommand), typeof(OpenAssetBrowserCommand), typeof(OpenProjectFamiliesCommand),
                typeof(OpenCommunityCommand), typeof(OpenManufacturersCommand), typeof(OpenOrganisationCommand),
                typeof(OpenAccountCommand), typeof(OpenSettingsCommand),
            }.Select(t => t.FullName), classes);

            string message = string.Empty;
            var result = new OpenAssetBrowserCommand().Execute(new ExternalCommandData(s.UiApp), ref message, new ElementSet());
            Assert.Equal(Result.Failed, result);
            Assert.StartsWith("Asset Browser:", message);
        }
        finally
        {
            module.Shutdown(app);
        }
    }
}
