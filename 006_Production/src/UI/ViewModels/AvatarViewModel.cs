using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Models;
using Production.Services.Data;
using Lordador.UI.Helpers;

namespace Production.UI.ViewModels;

/// <summary>
/// One disc of the avatar stack: the member's initials, display name and palette key, plus an
/// optional photo that replaces the initials once loaded.
/// </summary>
public sealed partial class AvatarViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImage))]
    private ImageSource? _image;
    public string Initials { get; }
    public string DisplayName { get; }
    public string BrushKey { get; }

    public bool HasImage => Image != null;

    public AvatarViewModel(string initials, string displayName)
    {
        Initials = initials ?? string.Empty;
        // With no display name, the initials stand in as the name.
        DisplayName = string.IsNullOrEmpty(displayName) ? Initials : displayName;
        // Built from the initials, so two members with the same initials share a colour.
        BrushKey = CategoryPalette.BrushKeyFor(Initials);
    }

    public AvatarViewModel(SqmMember member)
        : this(member?.Initials, member?.DisplayName)
    {
    }
}
