using System.Diagnostics;
using Autodesk.Revit.UI;
using CloudStandIn;
using Lordador.Auth.Supabase;

namespace Lordador.Tests.Host;

/// <summary>The start as Revit does it: the stand-in Revit program reads Lordador.addin, loads
/// Lordador.Host.dll, calls OnStartup, raises ApplicationInitialized, prints the ribbon and calls
/// OnShutdown. Each of the three modules must have started and put its buttons on the tab, and the
/// duplicate-install check armed at startup must report a second (App Store) install. With
/// LORDADOR_CLOUD_URL pointing at the cloud stand-in, every request the start sends (its background
/// update check included) goes to that stand-in and to no other host.</summary>
[Collection("Cloud")]
public class StartTests
{
    [Fact]
    public async Task OnStartup_BuildsTheTabWithEveryModulesPanel_AndCallsOnlyTheConfiguredCloud()
    {
        string? oldUrl = Environment.GetEnvironmentVariable(CloudEndpoint.VariableName), oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        string scratch = Directory.CreateTempSubdirectory("host-appdata-").FullName;
        await using var cloud = await CloudStandInServer.StartAsync();
        using var sent = new SentRequests();
        Environment.SetEnvironmentVariable(CloudEndpoint.VariableName, cloud.BaseUrl);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", scratch);   // no stored session, settings or logs of the real user
        try
        {
            var manifest = Path.Combine(AppContext.BaseDirectory, "Lordador.addin");
            // The App Store bundle of a second install, in the user's application data.
            var bundle = Directory.CreateDirectory(Path.Combine(scratch, "Autodesk", "ApplicationPlugins", "Lordador.bundle"));
            File.WriteAllText(Path.Combine(bundle.FullName, "PackageContents.xml"), "");
            var output = new StringWriter();
            int shownBefore = TaskDialog.Shown.Count;

            int exit = RevitHost.Program.Run(manifest, null, output);

            var text = output.ToString();
            Assert.Equal(0, exit);
            Assert.Contains("Lordador.OnStartup -> Succeeded", text);
            Assert.Contains("[Ribbon] Tab 'Lordador'", text);
            foreach (var module in new[] { "SmartBrowse", "SynthesisCockpit", "Production" })
                Assert.Contains($" -> {module}.Commands.", text);
            Assert.DoesNotContain(TaskDialog.Shown.Skip(shownBefore), d => d.MainInstruction.Contains("could not start"));
            if (!OperatingSystem.IsWindows())   // XDG_CONFIG_HOME is the application data folder on Linux only
                Assert.Contains(TaskDialog.Shown.Skip(shownBefore), d => d.MainInstruction == "Lordador is installed twice");
            Assert.Contains("Lordador.OnShutdown -> Succeeded", text);

            // The Library's update check runs in the background after the start returns.
            for (int i = 0; i < 100 && !sent.Uris.Any(u => u.AbsolutePath == "/functions/v1/app-config"); i++) await Task.Delay(100);
            Assert.Contains(sent.Uris, u => u.AbsolutePath == "/functions/v1/app-config");
            Assert.All(sent.Uris, u => Assert.Equal(new Uri(cloud.BaseUrl).Authority, u.Authority));
        }
        finally
        {
            Environment.SetEnvironmentVariable(CloudEndpoint.VariableName, oldUrl);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            try { Directory.Delete(scratch, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>Every HttpClient request sent from this test's flow (and the tasks it starts), read
    /// from .NET's own HttpClient diagnostics.</summary>
    private sealed class SentRequests : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>, IDisposable
    {
        private static readonly AsyncLocal<SentRequests?> Current = new();
        private readonly List<IDisposable> _subscriptions = new();
        private readonly List<Uri> _uris = new();

        public SentRequests()
        {
            Current.Value = this;
            var all = DiagnosticListener.AllListeners.Subscribe(this);
            lock (_subscriptions) _subscriptions.Add(all);
        }

        public Uri[] Uris { get { lock (_uris) return _uris.ToArray(); } }

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener") lock (_subscriptions) _subscriptions.Add(listener.Subscribe(this));
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            if (e.Key == "System.Net.Http.HttpRequestOut.Start" && Current.Value == this
                && e.Value?.GetType().GetProperty("Request")?.GetValue(e.Value) is HttpRequestMessage { RequestUri: { } uri })
                lock (_uris) _uris.Add(uri);
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }

        public void Dispose()
        {
            Current.Value = null;
            lock (_subscriptions) _subscriptions.ForEach(s => s.Dispose());
        }
    }
}
