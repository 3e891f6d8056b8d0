using Lordador.UI.Helpers;

namespace SmartBrowse.Infrastructure;

// After-download placement. When ON (the default), a downloaded family with a
// placeable type opens the click-to-place prompt automatically.
internal static class PlacementPreferences
{
    private const string Key = "smartbrowse.placeAfterDownload";

    public static bool PlaceAfterDownload
    {
        // Default on: only "false" disables it.
        get => !string.Equals(UiSettingsStore.Get(Key), "false", System.StringComparison.OrdinalIgnoreCase);
        set => UiSettingsStore.Set(Key, value ? "true" : "false");
    }
}
