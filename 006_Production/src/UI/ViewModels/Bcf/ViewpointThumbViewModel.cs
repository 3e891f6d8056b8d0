/*
 * Wraps one BCF viewpoint for a thumbnail card. It exposes the model's guid and label, an optional
 * image whose presence shows as HasImage, and whether update and remove are available, with
 * tooltips for each, all set together by ApplyActionState.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Models;

namespace Production.UI.ViewModels.Bcf;

/// <summary>
/// Thumbnail card for one BCF viewpoint.
/// </summary>
public sealed partial class ViewpointThumbViewModel : ObservableObject
{
    public ViewpointThumbViewModel(BcfViewpoint model, bool isMine)
    {
        Model = model;
        IsMine = isMine;
    }

    public BcfViewpoint Model { get; }
    public Guid Guid => Model.Guid;
    public string Label => Model.Label;

    /// <summary>True when the viewpoint's author matches the local user.</summary>
    public bool IsMine { get; }

    [ObservableProperty] private BitmapSource? _image;

    public bool HasImage => Image != null;

    /// <summary>
    /// HasImage is computed from Image and raises no change notice of its own, so a new image must
    /// announce it here for bindings to refresh.
    /// </summary>
    partial void OnImageChanged(BitmapSource? value) => OnPropertyChanged(nameof(HasImage));

    [ObservableProperty] private bool _isSelected;

    [ObservableProperty] private bool _canUpdate;
    [ObservableProperty] private string _updateTooltip = null!;

    [ObservableProperty] private bool _canRemove;
    [ObservableProperty] private string _removeTooltip = null!;

    [ObservableProperty] private string _removeButtonTooltip = null!;

    /// <summary>
    /// A null refusal means the action is allowed. For example, a null removeRefusal makes
    /// CanRemove true and the remove button's tooltip falls back to removeActionLabel.
    /// </summary>
    public void ApplyActionState(string? updateRefusal, string? removeRefusal, string removeActionLabel)
    {
        RemoveButtonTooltip = removeRefusal ?? removeActionLabel;

        CanUpdate       = updateRefusal == null;
        UpdateTooltip   = updateRefusal!;

        CanRemove       = removeRefusal == null;
        RemoveTooltip   = removeRefusal!;
    }
}
