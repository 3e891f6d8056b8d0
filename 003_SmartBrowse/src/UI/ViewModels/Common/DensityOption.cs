/*
 * Pairs a column count with a localized label. The resource key is kept so that RefreshLabel can
 * look up the current text again after construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Lordador.UI.Helpers;
namespace SmartBrowse.UI.ViewModels.Common
{
public sealed partial class DensityOption : ObservableObject
{
    private readonly string _labelKey;

    public DensityOption(int columns, string labelKey)
    {
        Columns = columns;
        _labelKey = labelKey;
        _label = LocalizationService.GetString(labelKey);
    }

    public int Columns { get; }

    [ObservableProperty] private string _label;

    public void RefreshLabel()
    {
        Label = LocalizationService.GetString(_labelKey);
    }
}
}
