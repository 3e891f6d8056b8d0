using Lordador.UI.Helpers;

namespace SmartBrowse.Infrastructure;

/// <summary>Project Families feature preferences.</summary>
internal static class ProjectFamiliesPreferences
{
    // Setting scope: section "pf", key "confirmRemove", default ON.
    public static bool ConfirmBeforeRemove
    {
        // Default on; only "false" disables it.
        get => !string.Equals(UiSettingsStore.Get("smartbrowse.pf.confirmRemove"), "false", System.StringComparison.OrdinalIgnoreCase);
        set => UiSettingsStore.Set("smartbrowse.pf.confirmRemove", value ? "true" : "false");
    }
}
