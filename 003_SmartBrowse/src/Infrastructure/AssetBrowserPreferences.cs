/*
 * Stores one asset-browser flag in the shared UI settings store as the string "true" or "false".
 * It defaults off: only a stored "true", in any case, reads as true.
 */
using System;
using Lordador.UI.Helpers;

namespace SmartBrowse.Infrastructure;

// Preference backed by the shared Lordador.UI settings store.
internal static class AssetBrowserPreferences
{
    private const string HideOfflineSourcesKey = "smartbrowse.ab.hideOfflineSources";

    public static bool HideOfflineSources
    {
        get => string.Equals(UiSettingsStore.Get(HideOfflineSourcesKey), "true", StringComparison.OrdinalIgnoreCase);
        set => UiSettingsStore.Set(HideOfflineSourcesKey, value ? "true" : "false");
    }
}
