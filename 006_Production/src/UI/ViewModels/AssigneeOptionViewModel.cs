using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Models;
using Production.Services.Data;
using Lordador.UI.Helpers;

namespace Production.UI.ViewModels;

/// <summary>
/// One selectable person on the task card, rendered as a round avatar — the photo when there is
/// one, otherwise the same initials disc used everywhere else. The dropdown renders this rather
/// than a bare <see cref="string"/> so the menu scans as a row of faces.
/// </summary>
public sealed partial class AssigneeOptionViewModel : ObservableObject
{
    public Guid UserId { get; }
    public string Initials { get; }
    public string JobTitle { get; }
    public string? AvatarUrl { get; }
    /// <summary>The same stable initials-to-palette mapping the project card uses — see <see cref="AvatarViewModel.BrushKey"/>.</summary>
    public string ColourBrushKey { get; }

    /// <summary>
    /// False for the "Unassigned" and unresolved rows. They have no user behind them, so the
    /// avatar draws a flat disc instead of the person's category colour.
    /// </summary>
    public bool IsPerson { get; }

    /// <summary>
    /// Unresolved rows keep their real user id, so they are not Unassigned even though they are not
    /// people either.
    /// </summary>
    public bool IsUnassigned => UserId == Guid.Empty;

    [ObservableProperty]
    private string _displayName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasImage))]
    private ImageSource? _image;

    public bool HasImage => Image != null;

    private AssigneeOptionViewModel(
        Guid userId, string? displayName, string? initials, string? jobTitle, string? avatarUrl, bool isPerson)
    {
        UserId = userId;
        _displayName = displayName ?? string.Empty;
        // Blank initials become "?", so the palette key and disc always have text to show.
        Initials = string.IsNullOrWhiteSpace(initials) ? "?" : initials;
        JobTitle = jobTitle ?? string.Empty;
        AvatarUrl = avatarUrl;
        IsPerson = isPerson;
        // Built from the normalised initials, so a member with no initials shares the "?" colour
        // with the placeholder rows.
        ColourBrushKey = CategoryPalette.BrushKeyFor(Initials);
    }

    /// <summary>
    /// A null member still gives a row, but with an empty id, so it counts as Unassigned while
    /// claiming to be a person.
    /// </summary>
    public AssigneeOptionViewModel(SqmMember member)
        : this(member?.UserId    ?? Guid.Empty,     member?.DisplayName,
               member?.Initials, member?.JobTitle, member?.AvatarUrl, isPerson: true)
    {
    }

    public static AssigneeOptionViewModel Unassigned(string label) =>
        new(Guid.Empty, label, initials: "?", jobTitle: null, avatarUrl: null, isPerson: false);

    public static AssigneeOptionViewModel Unresolved(Guid userId, string label) =>
        new(userId, label, initials: "?", jobTitle: null, avatarUrl: null, isPerson: false);
}
