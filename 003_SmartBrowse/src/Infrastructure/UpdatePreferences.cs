using Lordador.UI.Helpers;

namespace SmartBrowse.Infrastructure;

/// <summary>Checks-for-updates preferences (Settings › General).</summary>
internal static class UpdatePreferences
{
    /// <summary>Whether SmartBrowse checks for a new version on startup.</summary>
    public static bool CheckOnStartup
    {
        // Default on; only "false" disables the startup check.
        get =>
            !string.Equals(UiSettingsStore.Get("smartbrowse.updates.checkOnStartup"), "false", System.StringComparison.OrdinalIgnoreCase);
        set => UiSettingsStore.Set("smartbrowse.updates.checkOnStartup", value ? "true" : "false");
    }
}
