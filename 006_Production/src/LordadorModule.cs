using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Lordador.Auth.Supabase;
using Lordador.UI.Controls;
using Lordador.UI.Helpers;
using Production.Commands;
using Production.Infrastructure.DI;
using Production.Infrastructure.Logging;
using Production.Models;
using Production.Services.Revit;
using Production.UI.Views.Showcase;
using Serilog;

namespace Production;

/// <summary>
/// The Production module the host starts: logging, the Revit bridge, the host context, the
/// services, and a ribbon panel with the BCF and Pointage buttons. Each startup step has its own
/// try/catch so one failing step does not stop the others; only the steps everything else rests
/// on (the shared sign-in and the services) leave the module without a ribbon.
/// </summary>
public sealed class LordadorModule
{
    private const string PanelKey = "Ribbon_Panel_Production";

    /// <summary>Set when a step everything rests on failed; CreateRibbon then adds nothing.</summary>
    private bool _initFailed;
    /// <summary>The logger this module made, closed on shutdown; null when the suite had one already.</summary>
    private bool _ownsLogger;
    /// <summary>The UI application seen on the last view activation, used when a document event comes.</summary>
    private UIApplication? _lastUi;

    public void Initialize(UIControlledApplication app)
    {
        try
        {
            try
            {
                // The suite's logger stays when the host already made one.
                if (Log.Logger == Serilog.Core.Logger.None && LoggingBootstrap.CreateLogger() is { } logger)
                {
                    Log.Logger = logger;
                    _ownsLogger = true;
                }
            }
            catch (Exception ex) { Console.Error.WriteLine("Production logging failed: " + ex.Message); }

            // Every cloud-backed service is built over the shared session the host initialised first.
            if (!SharedAuth.IsInitialized)
            {
                Log.Error("Production: shared authentication is not initialised; the module stays off");
                _initFailed = true;
                return;
            }

            try { ApplyProductionTokens(); }
            catch (Exception ex) { Log.Warning(ex, "Production: ThemeManager.SetTokenSources failed"); }

            try { RevitBridge.Initialize(); }
            catch (Exception ex) { Log.Error(ex, "Production: Revit bridge initialisation failed"); }

            try { WireMessageDialog(); }
            catch (Exception ex) { Log.Warning(ex, "Production: MessageDialog wiring failed"); }

            try
            {
                RevitHostContext.VersionNumber = app.ControlledApplication.VersionNumber;
                RevitHostContext.VersionName = app.ControlledApplication.VersionName;
                app.ViewActivated += OnViewActivated;
                app.ControlledApplication.DocumentOpened += OnDocumentOpened;
                app.ControlledApplication.DocumentClosed += OnDocumentClosed;
            }
            catch (Exception ex) { Log.Error(ex, "Production: Revit host context failed"); }

            try { ServiceLocator.Initialize(ProductionServices.BuildServices()); }
            catch (Exception ex)
            {
                Log.Error(ex, "Production: services could not be built");
                _initFailed = true;
                return;
            }

            Log.Information("Production module initialised (Revit {Version}).", RevitHostContext.VersionNumber);
        }
        catch (Exception ex)
        {
            _initFailed = true;
            Log.Error(ex, "Production: initialisation failed");
        }
    }

    public void CreateRibbon(UIControlledApplication app, string tabName)
    {
        if (_initFailed) return;

        var panel = app.CreateRibbonPanel(tabName, Text(PanelKey, "Production"));
        var assembly = System.Reflection.Assembly.GetExecutingAssembly().Location;

        var bcf = new PushButtonData("ProductionBcf", Text("Ribbon_Btn_ProductionBcf", "BCF"), assembly, typeof(BcfCommand).FullName)
        {
            ToolTip = Text("Ribbon_Tip_ProductionBcf", "Open the BCF issues of your projects"),
            AvailabilityClassName = typeof(ProductionCommandAvailability).FullName,
        };
        var pointage = new PushButtonData("ProductionPointage", Text("Ribbon_Btn_ProductionPointage", "Pointage"), assembly, typeof(PointageCommand).FullName)
        {
            ToolTip = Text("Ribbon_Tip_ProductionPointage", "Check in the work of the day"),
            AvailabilityClassName = typeof(ProductionCommandAvailability).FullName,
        };
        try { SetIcons(bcf, "Bcf"); SetIcons(pointage, "Pointage"); }
        catch (Exception ex) { Log.Warning(ex, "Production: ribbon icons could not be loaded"); }

        panel.AddItem(bcf);
        panel.AddItem(pointage);
    }

    public void Shutdown(UIControlledApplication app)
    {
        try
        {
            try
            {
                app.ViewActivated -= OnViewActivated;
                app.ControlledApplication.DocumentOpened -= OnDocumentOpened;
                app.ControlledApplication.DocumentClosed -= OnDocumentClosed;
            }
            catch (Exception ex) { Log.Debug(ex, "Production: event detach failed"); }

            try { CloseSurfaces(); }
            catch (Exception ex) { Log.Warning(ex, "Production: windows could not be closed"); }

            try { RevitBridge.Dispose(); }
            catch (Exception ex) { Log.Debug(ex, "Production: bridge dispose failed"); }

            Log.Information("Production module shut down.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Production: shutdown failed");
        }
        finally
        {
            if (_ownsLogger) Log.CloseAndFlush();
        }
    }

    private void OnViewActivated(object? sender, ViewActivatedEventArgs e)
    {
        if (sender is UIApplication ui) _lastUi = ui;
        RevitViewpointService.SeedActiveDocument(sender as UIApplication);
    }

    private void OnDocumentOpened(object? sender, DocumentOpenedEventArgs e) => SeedFrom(sender);

    private void OnDocumentClosed(object? sender, DocumentClosedEventArgs e) => SeedFrom(sender);

    private void SeedFrom(object? sender)
    {
        var ui = _lastUi ?? (sender is Application application ? new UIApplication(application) : null);
        RevitViewpointService.SeedActiveDocument(ui);
    }

    /// <summary>The host's rule: a key that comes back as itself has no text, so the fallback stands.</summary>
    private static string Text(string key, string fallback)
    {
        try
        {
            var text = LocalizationService.GetString(key);
            return string.IsNullOrEmpty(text) || text == key ? fallback : text;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Production: ribbon text {Key} unavailable", key);
            return fallback;
        }
    }

    // The WPF-touching steps sit in their own methods (NoInlining) so a load failure of a WPF
    // type surfaces inside the caller's try.

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void ApplyProductionTokens() =>
        ThemeManager.SetTokenSources(
            darkPackUri: "/Production;component/UI/Themes/Tokens.Production.Dark.xaml",
            lightPackUri: "/Production;component/UI/Themes/Tokens.Production.Light.xaml");

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void WireMessageDialog()
    {
        MessageDialog.UiDispatcher = RevitBridge.WpfDispatch;
        // Resolved when a dialog opens, so it sits over whichever Production window is current.
        MessageDialog.OwnerResolver = ProductionEntry.CurrentWindow;
        MessageDialog.DefaultTitle = "Lordador Production";
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SetIcons(PushButtonData data, string name)
    {
        data.Image = new System.Windows.Media.Imaging.BitmapImage(
            new Uri($"pack://application:,,,/Production;component/Resources/Icons/{name}16.png"));
        data.LargeImage = new System.Windows.Media.Imaging.BitmapImage(
            new Uri($"pack://application:,,,/Production;component/Resources/Icons/{name}32.png"));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void CloseSurfaces() => ProductionEntry.Shutdown();
}
