using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SmartBrowse.UI.ViewModels.Publish;

namespace SmartBrowse.UI.ViewModels.Publish;

/// <summary>One image tile. Exactly one carries <see cref="IsCover"/> at a time.</summary>
public sealed partial class PublishImageItem : ObservableObject
{
    [ObservableProperty]
    private bool _isCover;

    public string LocalPath { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public string ContentType { get; set; } = string.Empty;

    public long Length { get; set; }

    /// <summary>Local preview read off disk; null when the file could not be decoded.</summary>
    public ImageSource? Preview { get; set; }

    /// <summary>
    /// Raised from OnIsCoverChanged, since the generated property only notifies IsCover.
    /// </summary>
    public bool IsNotCover => !IsCover;

    partial void OnIsCoverChanged(bool value) => OnPropertyChanged(nameof(IsNotCover));
}
