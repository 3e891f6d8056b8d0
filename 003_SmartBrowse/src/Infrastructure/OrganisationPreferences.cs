/*
 * Stores two organisation-library flags in the shared UI settings store with opposite defaults.
 * Folder-delete confirmation is on unless "false" is stored, while hiding deprecated families is
 * off unless "true" is stored.
 */
using Lordador.UI.Helpers;

namespace SmartBrowse.Infrastructure;

internal static class OrganisationPreferences
{
    public static bool ConfirmBeforeDeleteFolder
    {
        get => !string.Equals(UiSettingsStore.Get("smartbrowse.org.confirmDeleteFolder"), "false", System.StringComparison.OrdinalIgnoreCase);
        set => UiSettingsStore.Set("smartbrowse.org.confirmDeleteFolder", value ? "true" : "false");
    }

    public static bool HideDeprecatedFamilies
    {
        get => string.Equals(UiSettingsStore.Get("smartbrowse.org.hideDeprecated"), "true", System.StringComparison.OrdinalIgnoreCase);
        set => UiSettingsStore.Set("smartbrowse.org.hideDeprecated", value ? "true" : "false");
    }
}
