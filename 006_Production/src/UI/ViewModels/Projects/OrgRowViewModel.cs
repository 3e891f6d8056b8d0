using CommunityToolkit.Mvvm.ComponentModel;
using Production.Models;
using Production.Services.Data;
using Lordador.UI.Helpers;

namespace Production.UI.ViewModels.Projects;

/// <summary>
/// One coloured-mark row in the sidebar's Organisations section. Pre-resolved display text; the
/// colour comes from <see cref="ColourBrushKey"/>.
/// </summary>
/// <remarks>Presentation-only display wrapper; <see cref="Model"/> carries the underlying
/// <see cref="SqmOrgSummary"/>.</remarks>
public sealed partial class OrgRowViewModel : ObservableObject
{
    /// <summary>The underlying org aggregate.</summary>
    public SqmOrgSummary Model { get; }

    /// <summary>The initials mark (palette lookup key).</summary>
    public string Initials => Model.Initials;

    /// <summary>Display name.</summary>
    public string Name => Model.Name;

    /// <summary>Secondary line.</summary>
    public string SubLine { get; }

    /// <summary>Project count.</summary>
    public int ProjectCount => Model.ProjectCount;

    /// <summary>The mark's colour-pair resource key.</summary>
    public string ColourBrushKey { get; }

    /// <summary>
    /// Generates the notifying IsSelected property; selection is the only state on this row that
    /// changes after construction.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <param name="model">The org aggregate.</param>
    /// <param name="subLine">Secondary line text.</param>
    public OrgRowViewModel(SqmOrgSummary model, string subLine)
    {
        Model = model;
        SubLine = subLine;
        // The key comes from the initials, so two organisations with the same initials get the
        // same colour pair.
        ColourBrushKey = CategoryPalette.BrushKeyFor(model.Initials);
    }
}
