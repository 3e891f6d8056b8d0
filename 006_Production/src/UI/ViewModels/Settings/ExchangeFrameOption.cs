using CommunityToolkit.Mvvm.ComponentModel;
using Lordador.UI.Helpers;
using Production.Services.Data.Viewpoints;

namespace Production.UI.ViewModels.Settings;

/// <summary>
/// One option in the BCF export coordinate-system picker. Exposes the stable
/// <see cref="ExchangeFrameKind"/> id plus a localised, presentation-only label.
/// </summary>
/// <remarks>
/// The label is resolved through <see cref="Localizer.Instance"/> at access time, so the combo box
/// follows a language switch once <see cref="RaiseLabelChanged"/> is called.
/// </remarks>
public sealed class ExchangeFrameOption : ObservableObject
{
    /// <summary>
    /// Only the key is stored, never the resolved text, so each Label read picks up the active
    /// culture instead of a string frozen at construction.
    /// </summary>
    private readonly string _key;

    /// <param name="kind">The picked frame kind.</param>
    /// <param name="labelKey">Localiser key for the display label.</param>
    public ExchangeFrameOption(ExchangeFrameKind kind, string labelKey)
    {
        Kind = kind;
        // The key is not checked here; what an unknown key yields is up to the Localizer indexer.
        _key = labelKey;
    }

    /// <summary>The picked frame kind (the stable id bound to the combo's SelectedItem).</summary>
    public ExchangeFrameKind Kind { get; }

    /// <summary>The display label, resolved live against the active culture.</summary>
    public string Label => Localizer.Instance[_key];

    /// <summary>
    /// Notifies WPF that <see cref="Label"/> changed.
    /// </summary>
    public void RaiseLabelChanged() => OnPropertyChanged(nameof(Label));
}
