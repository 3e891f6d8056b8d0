using System;
using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Serilog;
using SmartBrowse.Infrastructure;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Services.Licensing;
using SmartBrowse.UI.Upgrade;
using SmartBrowse.UI.ViewModels.AssetBrowser;
using SmartBrowse.UI.ViewModels.InternalFamilies;
using SmartBrowse.UI.ViewModels.ManufacturerBrowse;
using SmartBrowse.UI.ViewModels.ProjectFamilies;
using SmartBrowse.UI.Views.Account;
using SmartBrowse.UI.Views.AssetBrowser;
using SmartBrowse.UI.Views.InternalFamilies;
using SmartBrowse.UI.Views.ManufacturerBrowse;
using SmartBrowse.UI.Views.ProjectFamilies;

namespace SmartBrowse.Commands;

/// <summary>
/// Shared body of the ribbon commands: runs the opening and turns any failure into what Revit
/// shows for a failed command (the message and Result.Failed).
/// </summary>
internal static class CommandRunner
{
    public static Result Run(string name, Action open, ref string message)
    {
        try
        {
            open();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "{Command} failed", name);
            message = $"{name}: {ex.GetType().Name}: {ex.Message}";
            return Result.Failed;
        }
    }
}

/// <summary>Enabled when a project (not a family) document is active.</summary>
public sealed class ProjectDocumentAvailability : IExternalCommandAvailability
{
    public bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories) =>
        applicationData?.ActiveUIDocument?.Document is { IsFamilyDocument: false };
}

/// <summary>
/// Internal Families: one window for the session. Closing it hides it (it keeps its state), so
/// the button shows the same instance again; only BrowserWindowManager.CloseAll really closes it.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class OpenInternalFamiliesCommand : IExternalCommand
{
    private static InternalFamiliesWindow? _instance;

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        CommandRunner.Run("Internal Families", Open, ref message);

    private static void Open()
    {
        if (_instance is null) Create(ServiceLocator.GetService<InternalFamiliesWindowViewModel>());
        ShowInstance();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Create(InternalFamiliesWindowViewModel vm)
    {
        var window = new InternalFamiliesWindow(vm);
        window.Closed += (_, _) => _instance = null;
        BrowserWindowManager.Register(window);
        _instance = window;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowInstance()
    {
        if (_instance!.WindowState == System.Windows.WindowState.Minimized)
            _instance.WindowState = System.Windows.WindowState.Normal;
        _instance.Show();
        _instance.Activate();
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenAssetBrowserCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        CommandRunner.Run("Asset Browser", Open, ref message);

    /// <summary>Gated as Community is: a locked browser shows its upgrade window instead.</summary>
    private static void Open()
    {
        if (ServiceLocator.GetServiceOrDefault<BrowserAccessService>()?.IsLocked(BrowserId.AssetBrowser) == true)
            ShowUpgrade(new UpgradeOverlayViewModel(BrowserId.AssetBrowser, null));
        else
            Show(ServiceLocator.GetService<AssetBrowserWindowViewModel>());
    }

    /// <summary>Kept apart so the view model is resolved before any window type is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Show(AssetBrowserWindowViewModel vm)
    {
        var window = new AssetBrowserWindow(vm);
        BrowserWindowManager.Register(window);
        window.Show();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowUpgrade(UpgradeOverlayViewModel pitch)
    {
        var upgrade = new UpgradeWindow(pitch);
        // Registered so CloseAll also closes the upgrade window.
        BrowserWindowManager.Register(upgrade);
        upgrade.Show();
    }
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenProjectFamiliesCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        CommandRunner.Run("Project Families", () => Show(ServiceLocator.GetService<ProjectFamiliesWindowViewModel>()), ref message);

    /// <summary>Kept apart so the view model is resolved before any window type is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Show(ProjectFamiliesWindowViewModel vm)
    {
        var window = new ProjectFamiliesWindow(vm);
        BrowserWindowManager.Register(window);
        window.Show();
    }
}

/// <summary>Community: the host gates sign-in and licence, and rethrows what fails.</summary>
[Transaction(TransactionMode.Manual)]
public sealed class OpenCommunityCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        CommandRunner.Run("Community", CommunityWindowHost.Show, ref message);
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenManufacturersCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        CommandRunner.Run("Manufacturers", () => Show(ServiceLocator.GetService<ManufacturerBrowseWindowViewModel>()), ref message);

    /// <summary>Kept apart so the view model is resolved before any window type is loaded.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Show(ManufacturerBrowseWindowViewModel vm)
    {
        var window = new ManufacturerBrowseWindow(vm);
        BrowserWindowManager.Register(window);
        window.Show();
    }
}

/// <summary>Organisation: routed by OrgBrowseEntry (window, sign-in, suspended notice or showcase).</summary>
[Transaction(TransactionMode.Manual)]
public sealed class OpenOrganisationCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        CommandRunner.Run("Organisation", OrgBrowseEntry.Request, ref message);
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenAccountCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        CommandRunner.Run("Account", () =>
        {
            var window = new AccountWindow();
            BrowserWindowManager.Register(window);
            window.Show();
        }, ref message);
}

[Transaction(TransactionMode.Manual)]
public sealed class OpenSettingsCommand : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) =>
        CommandRunner.Run("Settings", SettingsWindowHost.ShowOrActivate, ref message);
}
