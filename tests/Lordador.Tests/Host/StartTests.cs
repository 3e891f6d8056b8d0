using Autodesk.Revit.UI;

namespace Lordador.Tests.Host;

/// <summary>The start as Revit does it: the stand-in Revit program reads Lordador.addin, loads
/// Lordador.Host.dll, calls OnStartup, raises ApplicationInitialized, prints the ribbon and calls
/// OnShutdown. WPF is absent here, so a module whose ribbon code touches WPF is reported as
/// failed by name; any other failure fails the test.</summary>
public class StartTests
{
    [Fact]
    public void OnStartup_BuildsTheTabAndEveryModuleStartsOrFailsOnlyForWpf()
    {
        var manifest = Path.Combine(AppContext.BaseDirectory, "Lordador.addin");
        var output = new StringWriter();
        int shownBefore = TaskDialog.Shown.Count;

        int exit = RevitHost.Program.Run(manifest, null, null, "Project1", output);

        var text = output.ToString();
        Assert.Equal(0, exit);
        Assert.Contains("Lordador.OnStartup -> Succeeded", text);
        Assert.Contains("[Ribbon] Tab 'Lordador'", text);
        Assert.Contains("Lordador.OnShutdown -> Succeeded", text);
        foreach (var module in new[] { "Library", "Synthesis", "Production" })
        {
            var failure = TaskDialog.Shown.Skip(shownBefore)
                .FirstOrDefault(d => d.MainInstruction.Contains($"The {module} module could not start"));
            if (failure != null)
                Assert.Matches(@"FileNotFoundException: Could not load file or assembly '(Presentation|WindowsBase|System\.Xaml)", failure.MainInstruction);
        }
        Assert.Matches(@"\[Ribbon\]   Panel '", text);
    }
}
