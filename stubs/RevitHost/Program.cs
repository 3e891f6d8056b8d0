// The stand-in Revit program (not Autodesk's code): does Revit's part of starting an add-in only.
// It reads the manifest, loads the assembly named there, creates the application class, calls
// OnStartup with a stand-in UIControlledApplication, raises ApplicationInitialized, prints the
// ribbon it was given, runs the command of a button named with --press against an open stand-in
// document, and calls OnShutdown. Every TaskDialog is written to the console by the stand-in.
//
//   RevitHost [manifest.addin] [--press <ButtonName>]
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace RevitHost;

public static class Program
{
    public static int Main(string[] args)
    {
        string manifest = null, press = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--press") press = args[++i];
            else manifest = args[i];
        }
        manifest ??= DefaultManifest();
        if (manifest == null || !File.Exists(manifest))
        {
            Console.Error.WriteLine("Revit: no add-in manifest found" + (manifest == null ? "" : ": " + manifest));
            return 2;
        }
        return Run(manifest, press, Console.Out);
    }

    /// <summary>001's manifest as its build copies it, next to Lordador.Host.dll in the same artifacts folder.</summary>
    private static string DefaultManifest()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var built = Path.Combine(dir.FullName, "bin", "Lordador.Host", "debug", "Lordador.addin");
            if (File.Exists(built)) return built;
        }
        return null;
    }

    /// <summary>One Revit session: start the add-ins of the manifest, press a button, shut down.
    /// Returns 0 when every add-in started and the pressed command (if any) succeeded.</summary>
    public static int Run(string manifestPath, string press, TextWriter output)
    {
        var previousOutput = TaskDialog.Output;
        var previousUi = UIApplication.Current;
        TaskDialog.Output = output;
        var app = new RevitApplication();
        var uiApp = new UIApplication(app);
        var uiCtl = new UIControlledApplication(uiApp);
        UIApplication.Current = uiApp;
        int exit = 0;

        var started = new List<(string Name, IExternalApplication App)>();
        foreach (var addin in XDocument.Load(manifestPath).Descendants("AddIn"))
        {
            if ((string)addin.Attribute("Type") != "Application") continue;
            var name = (string)addin.Element("Name") ?? "?";
            // A relative assembly path is relative to the manifest's folder.
            var asmPath = Path.GetFullPath((string)addin.Element("Assembly"), Path.GetDirectoryName(Path.GetFullPath(manifestPath)));
            var className = (string)addin.Element("FullClassName");
            output.WriteLine($"[Revit] Loading add-in '{name}': {className} from {asmPath}");
            try
            {
                var asm = Assembly.LoadFrom(asmPath);
                var instance = (IExternalApplication)Activator.CreateInstance(
                    asm.GetType(className, throwOnError: true));
                var result = instance.OnStartup(uiCtl);
                output.WriteLine($"[Revit] {name}.OnStartup -> {result}");
                if (result != Result.Succeeded) exit = 1;
                started.Add((name, instance));
            }
            catch (Exception ex)
            {
                ReportLoadFailure(name, className, asmPath, ex);
                exit = 1;
            }
        }

        output.WriteLine("[Revit] ApplicationInitialized");
        app.RaiseApplicationInitialized();
        PrintRibbon(output, uiCtl);

        if (press != null)
        {
            uiApp.Activate(new Document());
            if (Press(output, uiCtl, uiApp, press) != Result.Succeeded) exit = 1;
        }

        foreach (var (name, instance) in Enumerable.Reverse(started))
        {
            try { output.WriteLine($"[Revit] {name}.OnShutdown -> {instance.OnShutdown(uiCtl)}"); }
            catch (Exception ex) { ReportLoadFailure(name, instance.GetType().FullName, null, ex); exit = 1; }
        }
        UIApplication.Current = previousUi;
        TaskDialog.Output = previousOutput;
        return exit;
    }

    private static void PrintRibbon(TextWriter output, UIControlledApplication uiCtl)
    {
        foreach (var tab in uiCtl.RibbonTabs)
        {
            output.WriteLine($"[Ribbon] Tab '{tab}'");
            foreach (var panel in uiCtl.RibbonPanels.Where(p => p.TabName == tab))
            {
                output.WriteLine($"[Ribbon]   Panel '{panel.Name}'");
                foreach (var b in panel.Items.Cast<PushButton>())
                    output.WriteLine($"[Ribbon]     Button '{b.Name}' \"{b.ItemText}\" -> {b.ClassName}");
            }
        }
    }

    /// <summary>Runs the IExternalCommand behind a button, as a click in Revit does.</summary>
    private static Result Press(TextWriter output, UIControlledApplication uiCtl, UIApplication uiApp, string buttonName)
    {
        var button = uiCtl.RibbonPanels.SelectMany(p => p.Items).Cast<PushButton>()
            .FirstOrDefault(b => b.Name == buttonName || b.ItemText == buttonName);
        if (button == null)
        {
            output.WriteLine($"[Revit] No button named '{buttonName}' on the ribbon.");
            return Result.Failed;
        }
        output.WriteLine($"[Revit] Press '{button.Name}': {button.ClassName}");
        try
        {
            var asm = Assembly.LoadFrom(button.AssemblyName);
            if (!string.IsNullOrEmpty(button.AvailabilityClassName))
            {
                var availability = (IExternalCommandAvailability)Activator.CreateInstance(
                    asm.GetType(button.AvailabilityClassName, throwOnError: true));
                if (!availability.IsCommandAvailable(uiApp, new CategorySet()))
                {
                    output.WriteLine($"[Revit] '{button.Name}' is not available now.");
                    return Result.Cancelled;
                }
            }
            var command = (IExternalCommand)Activator.CreateInstance(asm.GetType(button.ClassName, throwOnError: true));
            string message = "";
            var result = command.Execute(new ExternalCommandData(uiApp), ref message, new ElementSet());
            output.WriteLine($"[Revit] {button.Name} -> {result}" + (string.IsNullOrEmpty(message) ? "" : ": " + message));
            if (result == Result.Failed && !string.IsNullOrEmpty(message))
                TaskDialog.Show("Error - cannot be ignored", message);
            return result;
        }
        catch (Exception ex)
        {
            // Revit shows an exception escaping a command in its "External Tool Failure" dialog.
            var inner = ex is TargetInvocationException { InnerException: { } ie } ? ie : ex;
            new TaskDialog("External Tool Failure")
            {
                MainInstruction = $"External Command Failure for {button.ClassName}",
                MainContent = Summarize(inner),
            }.Show();
            return Result.Failed;
        }
    }

    /// <summary>Revit's report of an add-in that failed to load or to start.</summary>
    private static void ReportLoadFailure(string name, string className, string asmPath, Exception ex)
    {
        var inner = ex is TargetInvocationException { InnerException: { } ie } ? ie : ex;
        new TaskDialog("External Tools - Failed to Initialize")
        {
            MainInstruction = $"Failed to initialize the add-in \"{name}\" because the assembly \"{asmPath}\" or the class \"{className}\" failed.",
            MainContent = Summarize(inner),
        }.Show();
    }

    private static string Summarize(Exception ex) => ex.GetType().FullName + ": " + ex.Message;
}
