/*
 * Keeps the moderation-notification flag in the shared UI settings store; it defaults on, so only
 * a stored "false", in any case, turns it off.
 */
using Lordador.UI.Helpers;

namespace SmartBrowse.Infrastructure;

internal static class CloudNotificationPreferences
{
    public static bool ShowModeration
    {
        get => !string.Equals(UiSettingsStore.Get("smartbrowse.cloud.notifyModeration"), "false", System.StringComparison.OrdinalIgnoreCase);
        set => UiSettingsStore.Set("smartbrowse.cloud.notifyModeration", value ? "true" : "false");
    }
}
