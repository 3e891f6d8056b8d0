using SmartBrowse.Infrastructure.DI;
using SmartBrowse.UI.ViewModels.Settings;
using SmartBrowse.UI.Views.Settings;

namespace SmartBrowse.Infrastructure;

/// <summary>
/// Opens the Settings window as a single reusable instance. Settings is a
/// utility, not a lockable browser, so it carries no entitlement gate.
/// </summary>
internal static class SettingsWindowHost
{
    private static SettingsWindow? _instance;

    internal static void ShowOrActivate()
    {
        // Single instance: a second call activates the open window rather than creating another.
        if (_instance is not null)
        {
            _instance.Activate();
            return;
        }

        _instance = new SettingsWindow(
            ServiceLocator.GetServiceOrDefault<SettingsWindowViewModel>() ?? new SettingsWindowViewModel());
        // Cleared on close so the next call creates a fresh window.
        _instance.Closed += (_, _) => _instance = null;
        BrowserWindowManager.Register(_instance);
        _instance.Show();
    }
}
