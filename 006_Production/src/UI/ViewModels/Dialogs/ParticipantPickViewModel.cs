namespace Production.UI.ViewModels.Dialogs;

using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Windows.Media;
using Production.Models;
using Production.Services.Data;
using Lordador.UI.Helpers;

/// <summary>
/// View-model for one member chip in a participant strip. The view
/// flips <c>IsPicked</c> on tap.
/// </summary>
public sealed partial class ParticipantPickViewModel : ObservableObject
{
    public ParticipantPickViewModel(SqmMember model, bool isPicked)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
        // Writing the field directly skips the generated setter, so constructing the chip never
        // raises PickChanged.
        _isPicked = isPicked;
        // The colour key comes from the initials, so members with the same initials share a
        // colour. It is fixed at construction.
        ColourBrushKey = CategoryPalette.BrushKeyFor(model.Initials);
    }

    public SqmMember Model { get; }
    public Guid UserId => Model.UserId;

    public string DisplayName => Model.DisplayName;
    public string Initials => Model.Initials;
    public string JobTitle => Model.JobTitle;
    public string ColourBrushKey { get; }

    /// <summary>Picked state.</summary>
    [ObservableProperty]
    private bool _isPicked;

    /// <summary>
    /// Avatar source. <c>null</c> means no image is available.
    /// </summary>
    [ObservableProperty]
    private ImageSource? _image;

    public bool HasImage => Image is not null;

    /// <summary>Raised when <see cref="IsPicked"/> changes.</summary>
    public event EventHandler? PickChanged;

    /// <summary>
    /// The generated setter calls this only when the value actually differs, so setting IsPicked to
    /// its current value raises no PickChanged.
    /// </summary>
    partial void OnIsPickedChanged(bool value)
        => PickChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// HasImage is computed, so binding views would not refresh without this explicit notification.
    /// </summary>
    partial void OnImageChanged(ImageSource? value)
        => OnPropertyChanged(nameof(HasImage));
}
