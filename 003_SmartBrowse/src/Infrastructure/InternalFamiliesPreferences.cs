/*
 * Keeps two internal-families flags in the shared UI settings store as "true" or "false". Both are
 * read and written through one shared pair of helpers keyed by setting name.
 */
using Lordador.UI.Helpers;

namespace SmartBrowse.Infrastructure;

internal static class InternalFamiliesPreferences
{
    // Both default ON: only an explicit "false" turns them off.
    public static bool ConfirmBeforeDelete
    {
        get => Get("smartbrowse.if.confirmBeforeDelete");
        set => Set("smartbrowse.if.confirmBeforeDelete", value);
    }

    public static bool IndexOnLoad
    {
        get => Get("smartbrowse.if.indexOnLoad");
        set => Set("smartbrowse.if.indexOnLoad", value);
    }

    /// <summary>
    /// Any stored value other than "false", compared without case, reads as true, and so does an
    /// unset key.
    /// </summary>
    private static bool Get(string key) =>
        !string.Equals(UiSettingsStore.Get(key), "false", System.StringComparison.OrdinalIgnoreCase);

    private static void Set(string key, bool v) => UiSettingsStore.Set(key, v ? "true" : "false");
}
