using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Lordador.UI.Helpers;
using SmartBrowse.Commands;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Licensing;
using SmartBrowse.UI.ViewModels.AssetBrowser;

namespace Lordador.Tests.SmartBrowse;

/// <summary>The Library's entries as a Free user meets them, the module started on the stand-in Revit.</summary>
[Collection("SmartBrowseRevit")]
public sealed class LibraryJoinsTests : IDisposable
{
    private readonly string? _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public LibraryJoinsTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("sb-appdata-").FullName);
        UiSettingsStore.Set("smartbrowse.updates.checkOnStartup", "false");
    }

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);

    [Fact]
    public void A_free_users_Asset_Browser_press_stops_at_the_licence_gate_before_the_browser()
    {
        var s = new RevitSession();
        var app = new UIControlledApplication(s.UiApp);
        var module = new global::SmartBrowse.LordadorModule();
        module.Initialize(app);
        try
        {
            // What the press asks of the module's own container.
            var asked = new List<Type>();
            ServiceLocator.Initialize(new Asking(ServiceLocator.GetService<IServiceProvider>(), asked));

            string message = string.Empty;
            var result = new OpenAssetBrowserCommand().Execute(new ExternalCommandData(s.UiApp), ref message, new ElementSet());

            Assert.Contains(typeof(BrowserAccessService), asked);
            Assert.DoesNotContain(typeof(AssetBrowserWindowViewModel), asked);   // the browser is never built
            // The upgrade window shown instead cannot be built without WPF; the press says so.
            Assert.Equal(Result.Failed, result);
            Assert.StartsWith("Asset Browser:", message);
        }
        finally
        {
            module.Shutdown(app);
        }
    }

    private sealed class Asking(IServiceProvider inner, List<Type> asked) : IServiceProvider
    {
        public object? GetService(Type serviceType)
        {
            asked.Add(serviceType);
            return inner.GetService(serviceType);
        }
    }
}
