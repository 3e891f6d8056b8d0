using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// One image of a family in the gallery: its picture, its label and whether it's the current one.
/// </summary>
public sealed partial class GalleryImageViewModel : ObservableObject
{
    public GalleryImageViewModel(string label, bool isFallback, string? id = null)
    {
        _label = label ?? string.Empty;
        IsFallback = isFallback;
        Id = id ?? string.Empty;
    }

    private string _label;

    /// <summary>
    /// The image's label; null becomes empty. <see cref="LabelText"/> is what's shown.
    /// </summary>
    public string Label
    {
        get => _label;
        // Any label change re-raises LabelText and HasLabel, since both derive from it.
        set { _label = value ?? string.Empty; RaiseLocalized(); }
    }

    /// <summary>The image's ID on the server (empty when none was given).</summary>
    public string Id { get; }

    public bool IsFallback { get; }

    /// <summary>True once the full-size (non-thumbnail) picture has been downloaded into <see cref="Image"/>.</summary>
    public bool FullLoaded { get; set; }

    /// <summary>What's shown: the localized text for <see cref="Label"/>.</summary>
    public string LabelText => CloudText.ImageLabel(Label);

    /// <summary>
    /// CloudText.ImageLabel can yield empty text, which hides the label.
    /// </summary>
    public bool HasLabel => LabelText.Length > 0;

    [ObservableProperty]
    private System.Windows.Media.ImageSource? _image;

    [ObservableProperty]
    private bool _isCurrent;

    /// <summary>False until the picture has been set.</summary>
    public bool HasImage => Image != null;

    /// <summary>Re-localizes the shown label.</summary>
    public void RaiseLocalized() { OnPropertyChanged(nameof(LabelText)); OnPropertyChanged(nameof(HasLabel)); }

    /// <summary>
    /// HasImage is derived from Image, so each new picture re-raises it.
    /// </summary>
    partial void OnImageChanged(System.Windows.Media.ImageSource? value) => OnPropertyChanged(nameof(HasImage));
}
