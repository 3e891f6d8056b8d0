using CommunityToolkit.Mvvm.ComponentModel;

namespace Production.UI.ViewModels.Annotation;

/// <summary>
/// A single colour chip in the annotation toolbox.
/// </summary>
public sealed partial class AnnotationColorOption : ObservableObject
{
    /// <summary>
    /// Init-only and never checked for null, so the creator must set both keys.
    /// </summary>
    public string Key      { get; init; } = null!;
    public string BrushKey { get; init; } = null!;

    /// <summary>
    /// Selection is observable so the chip can restyle itself when another colour is chosen.
    /// </summary>
    [ObservableProperty] private bool _isSelected;
}
