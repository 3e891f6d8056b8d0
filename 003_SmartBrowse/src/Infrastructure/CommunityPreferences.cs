/*
 * Holds two community-browse settings in the shared UI settings store. The version filter defaults
 * on and is cleared only by a stored "false". The view mode is stored as "list" or "grid", and
 * anything but "list", including nothing, means grid.
 */
using Lordador.UI.Helpers;

namespace SmartBrowse.Infrastructure;

internal static class CommunityPreferences
{
    private const string FilterKey = "smartbrowse.community.filterMyRevitVersion";
    private const string ViewModeKey = "smartbrowse.community.viewMode";

    public static bool FilterMyRevitVersion
    {
        get => !string.Equals(UiSettingsStore.Get(FilterKey), "false", System.StringComparison.OrdinalIgnoreCase);
        set => UiSettingsStore.Set(FilterKey, value ? "true" : "false");
    }

    public static bool ListViewByDefault
    {
        get => string.Equals(UiSettingsStore.Get(ViewModeKey), "list", System.StringComparison.OrdinalIgnoreCase);
        set => UiSettingsStore.Set(ViewModeKey, value ? "list" : "grid");
    }
}
