/*
 * Holds display data for one member of an avatar strip, where only the image notifies bindings
 * when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace SmartBrowse.UI.ViewModels.OrganisationBrowse;

/// <summary>
/// View model pro team member v avatar strip.
/// </summary>
public sealed partial class OrgMemberAvatar : ObservableObject
{
    /// <summary>
    /// These plain properties raise no change notification, so values set after binding won't reach
    /// the view.
    /// </summary>
    public string Initials { get; set; } = string.Empty;
    public Brush Fill { get; set; } = Brushes.Gray;
    public string Name { get; set; } = string.Empty;

    [ObservableProperty]
    private ImageSource? _image;

    public bool HasImage => Image is not null;

    /// <summary>
    /// HasImage is computed from Image, so bindings to it update only through this extra
    /// notification.
    /// </summary>
    partial void OnImageChanged(ImageSource? value) => OnPropertyChanged(nameof(HasImage));
}
