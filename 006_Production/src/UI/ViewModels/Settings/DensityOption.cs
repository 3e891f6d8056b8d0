namespace Production.UI.ViewModels.Settings;

/// <summary>
/// One selectable row in the default issuing-density list: the saved key paired
/// with the label to render.
/// </summary>
public sealed class DensityOption
{
    /// <summary>
    /// Key is the value saved as the default density; Label is only for display.
    /// </summary>
    public string Key { get; init; }
    public string Label { get; init; }
}
