// The stand-in Revit program (not Autodesk's code): does Revit's part of starting an add-in only.
// It reads the manifest, loads the assembly named there, creates the application class, calls
// OnStartup with a stand-in UIControlledApplication, raises ApplicationInitialized, prints the
// ribbon it was given, runs the command of a button named with --press against an open stand-in
// document, and calls OnShutdown. Every TaskDialog is written to the console by the stand-in.
//
//   RevitHost [manifest.addin] [--addin-dir <dir>] [--press <ButtonName>] [--document <title>]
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
        string manifest = null, addinDir = null, press = null, docTitle = "Project1";
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--addin-dir": addinDir = args[++i]; break;
                case "--press": press = args[++i]; break;
                case "--document": docTitle = args[++i]; break;
                default: manifest = args[i]; break;
            }
        }
        manifest ??= DefaultManifest();
        if (manifest == null || !File.Exists(manifest))
        {
            Console.Error.WriteLine("Revit: no add-in manifest found" + (manifest == null ? "" : ": " + manifest));
            return 2;
        }
        return Run(manifest, addinDir, press, docTitle, Console.Out);
    }

    /// <summary>The manifest next to the host build output, else the one in the source tree.</summary>
    private static string DefaultManifest()
    {
        var here = AppContext.BaseDirectory;
        for (var dir = new DirectoryInfo(here); dir != null; dir = dir.Parent)
        {
            var built = Path.Combine(dir.FullName, "bin", "Lordador.Host", "debug", "Lordador.addin");
            if (File.Exists(built)) return built;
            var source = Path.Combine(dir.FullName, "001_LordadorHost", "Lordador.addin");
            if (File.Exists(source)) return source;
        }
        return null;
    }

    /// <summary>One Revit session: start the add-ins of the manifest, press a button, shut down.
    /// Returns 0 when every add-in started and the pressed command (if any) succeeded.</summary>
    public static int Run(string manifestPath, string addinDir, string press, string docTitle, TextWriter output)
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
            var asmPath = ResolveAssemblyPath((string)addin.Element("Assembly"), manifestPath, addinDir);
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
                ReportLoadFailure(output, name, className, asmPath, ex);
                exit = 1;
            }
        }

        output.WriteLine("[Revit] ApplicationInitialized");
        app.RaiseApplicationInitialized();
        ExternalEvent.RunPending(uiApp);
        PrintRibbon(output, uiCtl);

        if (press != null)
        {
            var doc = new Document(docTitle, "");
            uiApp.Activate(doc);
            if (Press(output, uiCtl, uiApp, press) != Result.Succeeded) exit = 1;
        }

        foreach (var (name, instance) in Enumerable.Reverse(started))
        {
            try { output.WriteLine($"[Revit] {name}.OnShutdown -> {instance.OnShutdown(uiCtl)}"); }
            catch (Exception ex) { ReportLoadFailure(output, name, instance.GetType().FullName, null, ex); exit = 1; }
        }
        UIApplication.Current = previousUi;
        TaskDialog.Output = previousOutput;
        return exit;
    }

    private static string ResolveAssemblyPath(string path, string manifestPath, string addinDir)
    {
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path)) return path;
        var baseDir = addinDir ?? Path.GetDirectoryName(Path.GetFullPath(manifestPath));
        return Path.GetFullPath(Path.Combine(baseDir, path));
    }

    private static void PrintRibbon(TextWriter output, UIControlledApplication uiCtl)
    {
        foreach (var tab in uiCtl.RibbonTabs.Prepend("Add-Ins"))
        {
            var panels = uiCtl.GetRibbonPanels(tab);
            if (tab == "Add-Ins" && panels.Count == 0) continue;
            output.WriteLine($"[Ribbon] Tab '{tab}'");
            foreach (var panel in panels)
            {
                output.WriteLine($"[Ribbon]   Panel '{panel.Name}'");
                foreach (var item in panel.Items)
                    output.WriteLine(item == null ? "[Ribbon]     ---" : $"[Ribbon]     {Describe(item)}");
            }
        }
    }

    private static string Describe(RibbonItem item) => item switch
    {
        PushButton b => $"Button '{b.Name}' \"{b.ItemText}\" -> {b.ClassName}",
        PulldownButton p => $"{p.GetType().Name} '{p.Name}' \"{p.ItemText}\": " +
                            string.Join(", ", p.Buttons.Select(b => $"'{b.Name}' -> {b.ClassName}")),
        _ => $"{item.GetType().Name} '{item.Name}'",
    };

    private static IEnumerable<PushButton> AllButtons(UIControlledApplication uiCtl) =>
        uiCtl.RibbonPanels.SelectMany(p => p.Items).SelectMany(i => i switch
        {
            PushButton b => new[] { b },
            PulldownButton p => p.Buttons.AsEnumerable(),
            _ => Array.Empty<PushButton>(),
        });

    /// <summary>Runs the IExternalCommand behind a button, as a click in Revit does.</summary>
    public static Result Press(TextWriter output, UIControlledApplication uiCtl, UIApplication uiApp, string buttonName)
    {
        var button = AllButtons(uiCtl).FirstOrDefault(b => b.Name == buttonName || b.ItemText == buttonName);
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
            ExternalEvent.RunPending(uiApp);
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
    private static void ReportLoadFailure(TextWriter output, string name, string className, string asmPath, Exception ex)
    {
        var inner = ex is TargetInvocationException { InnerException: { } ie } ? ie : ex;
        new TaskDialog("External Tools - Failed to Initialize")
        {
            MainInstruction = $"Failed to initialize the add-in \"{name}\" because the assembly \"{asmPath}\" or the class \"{className}\" failed.",
            MainContent = Summarize(inner),
        }.Show();
    }

    private static string Summarize(Exception ex)
    {
        var s = ex.GetType().FullName + ": " + ex.Message;
        // A WPF type reached on a machine without WPF: name the assembly Revit would have loaded.
        if (ex is FileNotFoundException fnf && fnf.FileName != null) s += "\n(assembly not available here: " + fnf.FileName + ")";
        return s;
    }
}
