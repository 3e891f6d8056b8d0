using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Production.Models;
using Production.Services.Data;
using System.Windows.Media;

namespace Production.UI.ViewModels.Projects;

/// <summary>
/// One coloured-dot row in the sidebar's Espaces section (the companies list + the implicit All Espaces
/// row). Pre-resolved display text.
/// </summary>
/// <remarks>
/// Presentation-only display wrapper; <see cref="Model"/> carries the underlying
/// <see cref="SqmCompany"/>.
/// </remarks>
public sealed partial class EspaceRowViewModel : ObservableObject
{
    /// <summary>The underlying model (null on the implicit "All Espaces" row).</summary>
    public SqmCompany? Model { get; }

    /// <summary>The espace id backing the selection; null on All Espaces.</summary>
    public Guid? CompanyId => Model?.Id;

    /// <summary>True on the implicit "All Espaces" row.</summary>
    public bool IsAll => Model is null;

    /// <summary>Display name.</summary>
    public string Name { get; }

    /// <summary>Project count badge.</summary>
    public int ProjectCount { get; }

    /// <summary>The dot's fill, or null to fall back to the muted Text3Brush.</summary>
    public Brush? CustomBrush { get; }

    /// <summary>True when the dot has a parsed <see cref="CustomBrush"/>.</summary>
    public bool HasCustomBrush => CustomBrush is not null;

    /// <summary>Text3Brush resource name for the fallback fill.</summary>
    public string FallbackBrushKey => "Text3Brush";

    /// <summary>
    /// The toolkit generates the public IsSelected property with change notification from this
    /// field.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <param name="model">Null on the All Espaces row.</param>
    /// <param name="name">Display name.</param>
    /// <param name="projectCount">Project count badge.</param>
    public EspaceRowViewModel(SqmCompany? model, string name, int projectCount)
    {
        Model = model;
        Name = name;
        ProjectCount = projectCount;
        // The All Espaces row and colours that fail to parse leave CustomBrush null, which sends
        // the dot to the Text3Brush fallback.
        if (model is not null && EspaceFilter.TryParseColor(model.Color, out var r, out var g, out var b))
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Freezing makes the brush read-only and shareable across threads, and spares WPF from
            // tracking changes on it.
            brush.Freeze();
            CustomBrush = brush;
        }
    }
}
