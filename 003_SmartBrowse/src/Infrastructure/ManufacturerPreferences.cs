/*
 * Stores two manufacturer-browse flags, new-product notifications and the Revit-version filter, in
 * the shared UI settings store. Each defaults on: only a stored "false", in any case, reads as
 * off.
 */
using Lordador.UI.Helpers;

namespace SmartBrowse.Infrastructure;

internal static class ManufacturerPreferences
{
    public static bool NotifyNewProducts
    {
        get => !string.Equals(UiSettingsStore.Get("smartbrowse.mfg.notifyNewProducts"), "false", System.StringComparison.OrdinalIgnoreCase);
        set => UiSettingsStore.Set("smartbrowse.mfg.notifyNewProducts", value ? "true" : "false");
    }

    public static bool FilterMyRevitVersion
    {
        get => !string.Equals(UiSettingsStore.Get("smartbrowse.mfg.filterMyRevitVersion"), "false", System.StringComparison.OrdinalIgnoreCase);
        set => UiSettingsStore.Set("smartbrowse.mfg.filterMyRevitVersion", value ? "true" : "false");
    }
}
