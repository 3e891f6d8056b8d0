/*
 * Holds one check-in shot's identity, kind, label and optional bitmap, and keeps HasImage in step
 * with Image.
 */
namespace Production.UI.ViewModels.CheckIn;

using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Windows.Media.Imaging;
using Production.Models;

/// <summary>
/// View-model for one shot in the Day Check-In form.
/// </summary>
public sealed partial class CheckInShotViewModel : ObservableObject
{
    public Guid Id { get; init; }
    public string Key { get; set; }
    public CheckInShotKind Kind { get; init; }

    [ObservableProperty] private string _label;
    [ObservableProperty] private BitmapSource? _image;
    public bool HasImage => Image is not null;
    /// <summary>
    /// HasImage is computed from Image, so without this hook its bindings would not refresh when
    /// Image is set or cleared.
    /// </summary>
    partial void OnImageChanged(BitmapSource? value) => OnPropertyChanged(nameof(HasImage));
}
