/*
 * Starts and stops the suite's modules inside Revit and adds two side tasks: a duplicate-install
 * warning and a ribbon accent line. Run initialises localisation first, because the tab name and
 * every Text lookup read LocalizationService. It then creates the tab, sets up shared auth and
 * starts each module through TryModule, so one failing module shows a dialog while the others
 * still load. Each started module is kept in a static field that Stop and CreateAccountPanel read,
 * and Stop tears the modules down in reverse start order. The duplicate check runs from a one-shot
 * ApplicationInitialized handler and reports through Serilog and a warning dialog.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Autodesk.Revit.DB.Events;
using Autodesk.Windows;
using Lordador.Auth.Supabase;
using Lordador.UI.Helpers;
using RibbonPanel = Autodesk.Windows.RibbonPanel;
using RibbonTab = Autodesk.Windows.RibbonTab;
using UIControlledApplication = Autodesk.Revit.UI.UIControlledApplication;
using UIResult = Autodesk.Revit.UI.Result;

namespace Lordador.Host
{
    /// <summary>Startup and shutdown of the suite. Host/Application.cs is the
    /// IExternalApplication entry point and only delegates to this class.</summary>
    internal static class HostBootstrap
    {
        /// <summary>
        /// Default tab title. Run replaces it with the localised name before any module builds its
        /// ribbon, and every Start method and the accent styling read it, so it must be settled
        /// first.
        /// </summary>
        private static string _tabName = "Lordador";

        // Each module instance is held as object.
        private static object _library;    // SmartBrowse.LordadorModule
        private static object _synthesis;  // SynthesisCockpit.LordadorModule
        private static object _production; // Production.LordadorModule

        /// <summary>
        /// With inlining off, a referenced type that can't load fails when this method is first
        /// compiled. The exception is then raised at the call, inside the caller's try block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static UIResult Run(UIControlledApplication app)
        {
            try
            {
                // If localisation fails to initialise, later lookups that throw or return the key
                // fall back to the English defaults passed to Text.
                try { InitSharedLocalization(app); } catch { }
                // If GetString returns the key "Ribbon_Tab" unchanged or an empty string, the tab
                // is named "Lordador".
                _tabName = ResolveTabName();
                // A failure to create the tab is ignored, and the modules still receive _tabName
                // to place their panels.
                try { app.CreateRibbonTab(_tabName); } catch { }
                // Auth is set up before any module starts.
                try { InitSharedAuth(); } catch { }

                // Library starts first and unconditionally. CreateAccountPanel later reads the
                // _library field it sets, so if this start fails there is no Account panel.
                TryModule("Library", () => StartLibraryModule(app));
                // ShipFlags values are constants, so when one is false its module is never started
                // or stopped.
                if (ShipFlags.ShowSynthesis) TryModule("Synthesis", () => StartSynthesisModule(app));
                if (ShipFlags.ShowProduction) TryModule("Production", () => StartProductionModule(app));
                // The localised panel name is only used in the failure dialog if building the
                // Account panel throws.
                TryModule(Text("Ribbon_Panel_Account", "Account"), () => CreateAccountPanel(app));
                // Armed last, so a failure here cannot affect anything already built.
                try { ArmDuplicateInstallCheck(app); } catch { }

                // Returns Succeeded even when some modules failed, because TryModule has already
                // reported those.
                return UIResult.Succeeded;
            }
            catch (Exception ex)
            {
                // Per-module failures are already isolated above; this is the
                // last resort.
                try
                {
                    // The error dialog is guarded itself, so a failure while showing it still
                    // returns Failed.
                    Autodesk.Revit.UI.TaskDialog.Show(
                        Text("Suite_StartupErrorTitle", "Lordador — startup error"),
                        Describe(ex));
                }
                catch { }
                return UIResult.Failed;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static UIResult Stop(UIControlledApplication app)
        {
            // Production and Synthesis stop before Library, the reverse of start order. Each stop
            // is isolated, so one failing shutdown doesn't skip the rest.
            if (ShipFlags.ShowProduction) TryModule("Production", () => StopProductionModule(app));
            if (ShipFlags.ShowSynthesis) TryModule("Synthesis", () => StopSynthesisModule(app));
            TryModule("Library", () => StopLibraryModule(app));
            return UIResult.Succeeded;
        }

        /// <summary>A module shouldn't be able to take the whole add-in down
        /// with it: an exception inside one module's startup or ribbon build is
        /// contained to that module and reported by name.</summary>
        private static bool TryModule(string name, Action action)
        {
            // The bool result is not read by any caller here.
            try { action(); return true; }
            catch (Exception ex)
            {
                try
                {
                    // The message combines the localised failure line with the exception type,
                    // message and shortened stack.
                    Autodesk.Revit.UI.TaskDialog.Show("Lordador",
                        FormatModuleFailed(name) + "\n\n" + Describe(ex));
                }
                catch { }
                return false;
            }
        }

        private static string FormatModuleFailed(string name)
        {
            // Single format argument: the module name.
            var tpl = Text("Suite_ModuleFailed",
                "The {0} module could not start and has been disabled.");
            // A translated template with a bad placeholder such as "{1}" throws FormatException,
            // so the name is appended in parentheses instead.
            try { return string.Format(tpl, name); }
            catch (FormatException) { return tpl + " (" + name + ")"; }
        }

        private static string Describe(Exception ex)
        {
            // StackTrace is null for an exception that was never thrown. Traces are cut to their
            // first 1200 characters, so a 5000-character trace keeps only its head.
            var stack = ex.StackTrace ?? "";
            if (stack.Length > 1200) stack = stack.Substring(0, 1200);
            return ex.GetType().Name + ": " + ex.Message + "\n" + stack;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitSharedLocalization(UIControlledApplication app)
        {
            string revitLanguage = null;
            // The Revit language enum's name is passed as text. If reading it throws, null is
            // passed and LocalizationService chooses its own default.
            try { revitLanguage = app.ControlledApplication.Language.ToString(); } catch { }
            LocalizationService.Initialize(revitLanguage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InitSharedAuth()
        {
            // One shared auth instance and one session location for the whole suite.
            SharedAuth.Initialize(new SupabaseAuthOptions
            {
                Url = CloudEndpoint.Resolve("https://YOUR_PROJECT_ID.supabase.co"),
                PublishableKey = "YOUR_SUPABASE_PUBLISHABLE_KEY",
                SessionFilePath = SharedAuth.SuiteSessionFilePath
            });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ResolveTabName()
        {
            try
            {
                var name = LocalizationService.GetString("Ribbon_Tab");
                // Same rule as Text: an empty result or the unchanged key means no translation was
                // found.
                return string.IsNullOrEmpty(name) || name == "Ribbon_Tab" ? "Lordador" : name;
            }
            catch { return "Lordador"; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartLibraryModule(UIControlledApplication app)
        {
            var module = new SmartBrowse.LordadorModule();
            module.Initialize(app);
            module.CreateRibbon(app, _tabName);
            // The field is assigned only after Initialize and CreateRibbon both succeed. If either
            // throws, it stays null, so Stop skips Shutdown and no Account panel is built.
            _library = module;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StopLibraryModule(UIControlledApplication app)
        {
            (_library as SmartBrowse.LordadorModule)?.Shutdown(app);
            // Clearing the field makes a second Stop call a no-op, because the null-conditional
            // call skips Shutdown.
            _library = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartSynthesisModule(UIControlledApplication app)
        {
            var module = new SynthesisCockpit.LordadorModule();
            module.Initialize(app);
            module.CreateRibbon(app, _tabName);
            // Same pattern as the Library module: the field is set only after a full start.
            _synthesis = module;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StopSynthesisModule(UIControlledApplication app)
        {
            (_synthesis as SynthesisCockpit.LordadorModule)?.Shutdown(app);
            _synthesis = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartProductionModule(UIControlledApplication app)
        {
            var module = new Production.LordadorModule();
            module.Initialize(app);
            module.CreateRibbon(app, _tabName);
            // Same pattern: the field stays null if Initialize or CreateRibbon throws.
            _production = module;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StopProductionModule(UIControlledApplication app)
        {
            (_production as Production.LordadorModule)?.Shutdown(app);
            _production = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CreateAccountPanel(UIControlledApplication app)
        {
            var library = _library as SmartBrowse.LordadorModule;
            // When Library failed to start, the Account panel is silently left out and no extra
            // dialog appears.
            if (library == null) return;
            // The Account panel is built by the Library module.
            library.CreateAccountPanel(app, _tabName);
        }

        /// <summary>The duplicate-install check runs once, after Revit has
        /// finished initialising, rather than during OnStartup: arm a one-shot
        /// handler.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ArmDuplicateInstallCheck(UIControlledApplication app)
        {
            // The handler is armed at most once: not after the check has run, and not while a
            // subscription is still held.
            if (_dupCheckDone || _dupCheckApp != null) return;
            _dupCheckApp = app.ControlledApplication;
            _dupCheckApp.ApplicationInitialized += OnApplicationInitializedDuplicateCheck;
        }

        private static Autodesk.Revit.ApplicationServices.ControlledApplication _dupCheckApp;
        private static bool _dupCheckDone;

        private static void OnApplicationInitializedDuplicateCheck(
            object sender, ApplicationInitializedEventArgs e)
        {
            try
            {
                var capp = _dupCheckApp;
                // The handler unsubscribes itself through the stored application, so it runs for
                // the first ApplicationInitialized only.
                _dupCheckApp = null;
                if (capp != null)
                    capp.ApplicationInitialized -= OnApplicationInitializedDuplicateCheck;
                if (_dupCheckDone) return;
                // The check is marked done before it runs, so a check that throws is still not
                // retried.
                _dupCheckDone = true;
                RunDuplicateInstallCheck(capp);
            }
            catch { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RunDuplicateInstallCheck(
            Autodesk.Revit.ApplicationServices.ControlledApplication capp)
        {
            DuplicateInstall dup = null;
            string ownPath = null;
            string year = null;
            try
            {
                ownPath = typeof(HostBootstrap).Assembly.Location;
                // VersionNumber gives the Revit year, for example "2027". If reading it fails,
                // year is null, and Detect then returns null when the running copy is the App
                // Store channel.
                try { year = capp?.VersionNumber; } catch { year = null; }
                // File.Exists and the common and per-user app data folders are passed in, so
                // Detect can probe both channels' canonical locations.
                dup = DuplicateInstallDetector.Detect(ownPath, year, System.IO.File.Exists,
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            }
            catch (Exception ex) { LogDuplicateCheckFailure(ex); return; }

            // The result is logged whether or not a duplicate was found.
            LogDuplicateCheckResult(ownPath, year, dup);
            if (dup == null) return;
            try { ShowDuplicateInstallDialog(dup); }
            catch (Exception ex) { LogDuplicateCheckFailure(ex); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowDuplicateInstallDialog(DuplicateInstall dup)
        {
            var body = Text("Install_Duplicate_Body",
                "Lordador is installed twice on this computer: once from the Autodesk App Store and once with the lordador.example installer. Revit loads only one of them.\n\nApp Store version:\n{0}\n\nlordador.example version:\n{1}\n\nPlease uninstall one of them. lordador.example version: Windows Settings > Apps. App Store version: Autodesk App Store, or Windows Settings > Apps.");
            string content;
            // The body has two placeholders: {0} is the App Store location and {1} is the site
            // location. A broken translation falls back to appending both paths.
            try { content = string.Format(body, dup.StoreLocation, dup.SiteLocation); }
            catch (FormatException) { content = body + "\n\n" + dup.StoreLocation + "\n" + dup.SiteLocation; }
            var td = new Autodesk.Revit.UI.TaskDialog(
                Text("Install_Duplicate_Title", "Lordador"))
            {
                MainInstruction = Text("Install_Duplicate_Instruction",
                    "Lordador is installed twice"),
                MainContent = content,
                MainIcon = Autodesk.Revit.UI.TaskDialogIcon.TaskDialogIconWarning,
                CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Close
            };
            // Show blocks until the user closes the dialog, which offers only a Close button.
            td.Show();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string Text(string key, string fallback)
        {
            try
            {
                var text = LocalizationService.GetString(key);
                // Falls back when the lookup throws, returns empty, or returns the key itself. For
                // example, "Install_Duplicate_Title" returned unchanged yields "Lordador".
                return string.IsNullOrEmpty(text) || text == key ? fallback : text;
            }
            catch { return fallback; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LogDuplicateCheckResult(string ownPath, string year, DuplicateInstall dup)
        {
            try
            {
                // Structured Serilog templates. No duplicate logs at Information level, and a
                // duplicate logs at Warning level with the running channel and both locations.
                if (dup == null)
                    Serilog.Log.Information(
                        "Duplicate install check: none (own={OwnPath}, year={Year})",
                        ownPath, year);
                else
                    Serilog.Log.Warning(
                        "Duplicate install check: Lordador installed twice (running={Running}, store={Store}, site={Site})",
                        dup.OwnIsStore ? "store" : "site", dup.StoreLocation, dup.SiteLocation);
            }
            catch { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void LogDuplicateCheckFailure(Exception ex)
        {
            try { Serilog.Log.Warning(ex, "Duplicate install check skipped"); }
            catch { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyAccent(string panelKey, string hex)
        {
            try
            {
                var panelTitle = LocalizationService.GetString(panelKey);
                // Only a translated title is used. If the lookup returns the key, no panel is
                // painted.
                if (!string.IsNullOrEmpty(panelTitle) && panelTitle != panelKey)
                    RibbonStyler.ApplyLine(_tabName, panelTitle, hex);
            }
            catch { }
        }
    }

    /// <summary>The suite's ribbon accent: a thin coloured line across a
    /// panel's title bar. The panel area itself (CustomPanelBackground) stays
    /// at the default Revit chrome.</summary>
    internal static class RibbonStyler
    {
        /// <summary>Height of the accent line within the brush's 1x1 viewbox.</summary>
        private const double LineThickness = 0.16;

        public static void ApplyLine(string tabTitle, string panelTitle, string hexColor)
        {
            // ColorConverter parses strings such as "#RRGGBB". An invalid string throws here,
            // outside ApplyAccentLine's try, and is caught by ApplyAccent's catch.
            var color = (Color)ColorConverter.ConvertFromString(hexColor);
            ApplyAccentLine(tabTitle, panelTitle, new SolidColorBrush(color));
        }

        private static void ApplyAccentLine(string tabTitle, string panelTitle, Brush lineFill)
        {
            try
            {
                var ribbon = ComponentManager.Ribbon;
                // ComponentManager.Ribbon is null until the ribbon exists, in which case nothing
                // is styled.
                if (ribbon == null) return;

                foreach (RibbonTab tab in ribbon.Tabs)
                {
                    // Ordinal comparison, so the localised titles must match exactly, including
                    // case.
                    if (!string.Equals(tab.Title, tabTitle, StringComparison.Ordinal)) continue;
                    foreach (RibbonPanel panel in tab.Panels)
                    {
                        // Panels without Source data have no title to compare and are skipped.
                        if (panel.Source == null) continue;
                        if (!string.Equals(panel.Source.Title, panelTitle, StringComparison.Ordinal)) continue;
                        // Only the thin title-bar line — CustomPanelBackground
                        // is deliberately left untouched; see the class comment.
                        panel.CustomPanelTitleBarBackground = BuildThinLine(lineFill);
                    }
                }
            }
            catch { /* Silent fail if styling is unavailable */ }
        }

        /// <summary>A line across the panel's top edge. The brush is stretched
        /// to the panel's full width (Fill stretch), so the line spans the panel
        /// regardless of the brush's small 1x1 viewbox; LineThickness sets its
        /// height.</summary>
        private static Brush BuildThinLine(Brush fill)
        {
            // A rectangle spanning the full viewbox width and 0.16 of its height. With Fill
            // stretch over the whole title bar, a 30-pixel-tall bar gets a line about 4.8 pixels
            // tall.
            var geometry = new System.Windows.Media.RectangleGeometry(
                new System.Windows.Rect(0, 0, 1, LineThickness));

            var drawing = new System.Windows.Media.GeometryDrawing(fill, null, geometry);
            var brush = new System.Windows.Media.DrawingBrush(drawing)
            {
                Stretch = System.Windows.Media.Stretch.Fill,
                Viewbox = new System.Windows.Rect(0, 0, 1, 1), // Define the source shape
                ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Viewport = new System.Windows.Rect(0, 0, 1, 1), // Define the target area
                ViewportUnits = System.Windows.Media.BrushMappingMode.RelativeToBoundingBox // Stretch to full panel size
            };

            // Freezing makes the brush immutable before it is handed to the ribbon. Each matching
            // panel still gets its own new brush.
            brush.Freeze();
            return brush;
        }
    }
}
