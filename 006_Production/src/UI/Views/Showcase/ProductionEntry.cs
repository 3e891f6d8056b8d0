using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Production.Infrastructure.DI;
using Production.Models;
using Production.Services;
using Production.Services.Data;
using Production.Services.Data.Access;
using Production.Services.Data.CheckInAttachments;
using Production.Services.Revit;
using Production.UI.ViewModels;
using Production.UI.ViewModels.CheckIn;
using Production.UI.Views.CheckIn;
using Serilog;

namespace Production.UI.Views.Showcase;

/// <summary>
/// The one entry both ribbon commands go through. It owns the <see cref="ProductionEntryCoordinator"/>
/// over the registered access probe and is its host surfaces: the showcase for a user with no
/// window worth showing, otherwise the Production window (BCF) or the check-in window. A recheck
/// asked by the showcase (sign-in, session change) runs the same decision again.
/// </summary>
public static class ProductionEntry
{
    private static ProductionEntryCoordinator? _coordinator;
    private static IntPtr _ownerHandle;
    private static ProductionWindow? _window;
    private static CheckInWindow? _checkIn;

    /// <summary>Checks access, then shows the showcase or opens the window of <paramref name="entryPoint"/>.</summary>
    public static void Request(IntPtr ownerHandle, ProductionEntryPoint entryPoint)
    {
        _ownerHandle = ownerHandle;
        var coordinator = _coordinator ??= Create();
        _ = coordinator.RequestAsync(entryPoint);
    }

    /// <summary>
    /// For the module's shutdown: stops the entry, closes the showcase, the Production window and
    /// the check-in window, and detaches their view models.
    /// </summary>
    public static void Shutdown()
    {
        ShowcaseWindowHost.RecheckRequested -= OnRecheckRequested;
        _coordinator?.Dispose();
        _coordinator = null;
        ShowcaseWindowHost.CloseInstance();
        var checkIn = _checkIn;
        _checkIn = null;
        try { checkIn?.Close(); }
        catch (Exception ex) { Log.Debug(ex, "Production entry: the check-in window could not be closed"); }
        var window = _window;
        _window = null;
        try { window?.CloseForShutdown(); }
        catch (Exception ex) { Log.Debug(ex, "Production entry: the Production window could not be closed"); }
    }

    /// <summary>The Production window a dialog with no owner of its own sits over: the active one, else a shown one.</summary>
    internal static Window? CurrentWindow()
    {
        Window?[] open = { _checkIn, _window };
        return open.FirstOrDefault(w => w is { IsActive: true }) ?? open.FirstOrDefault(w => w is { IsVisible: true });
    }

    private static ProductionEntryCoordinator Create()
    {
        // The commands run on Revit's UI thread, whose dispatcher the decisions are posted back to.
        var ui = Dispatcher.CurrentDispatcher;
        var coordinator = new ProductionEntryCoordinator(
            ServiceLocator.GetService<IProductionAccessProbe>(),
            new Surfaces(),
            action => ui.BeginInvoke(action));
        ShowcaseWindowHost.RecheckRequested += OnRecheckRequested;
        return coordinator;
    }

    private static void OnRecheckRequested(ProductionEntryPoint origin) =>
        _ = _coordinator?.RequestAsync(origin, fromShowcase: true);

    private static void OpenProductionWindow()
    {
        if (_window is null)
        {
            _window = new ProductionWindow(ServiceLocator.GetService<ProductionWindowViewModel>());
            SetOwner(_window);
        }
        Present(_window);
    }

    private static void OpenCheckInWindow()
    {
        if (_checkIn is not null)
        {
            Present(_checkIn);
            return;
        }
        var vm = new CheckInViewModel(
            ServiceLocator.GetService<ICheckInSource>(),
            ServiceLocator.GetService<IProductionPortfolioSource>(),
            ServiceLocator.GetService<IClock>(),
            ServiceLocator.GetService<ProductionPreferences>(),
            ServiceLocator.GetService<IRevitViewpointService>(),
            ServiceLocator.GetService<ICheckInBlobStore>(),
            hasActiveDocument: RevitHostContext.HasActiveDocument);
        var window = new CheckInWindow(vm);
        SetOwner(window);
        // A check-in page lives for one session of the form; the next request builds a fresh one.
        window.Closed += (_, _) => { if (ReferenceEquals(_checkIn, window)) _checkIn = null; };
        _checkIn = window;
        Present(window);
    }

    private static void SetOwner(Window window)
    {
        if (_ownerHandle != IntPtr.Zero) new WindowInteropHelper(window).Owner = _ownerHandle;
    }

    private static void Present(Window window)
    {
        if (!window.IsVisible) window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }

    /// <summary>The coordinator's view of the host: what each decision shows.</summary>
    private sealed class Surfaces : IProductionEntrySurfaces
    {
        public void ShowShowcase(ProductionEntryPoint origin, ProductionAccessKind kind) =>
            ShowcaseWindowHost.ShowOrUpdate(_ownerHandle, origin, kind);

        public void CloseShowcase() => ShowcaseWindowHost.CloseInstance();

        public void OpenWindow(ProductionEntryPoint origin)
        {
            try
            {
                if (origin == ProductionEntryPoint.CheckIn) OpenCheckInWindow();
                else OpenProductionWindow();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Production entry: the {Origin} window could not be opened", origin);
            }
        }
    }
}
