using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// One discipline entry in the navigation: its key and localized label, its family count and
/// whether it's the active discipline.
/// </summary>
public sealed partial class DisciplineNavItemViewModel : ObservableObject
{
    /// <summary>
    /// A null key becomes empty so Label lookup and bindings always get a string.
    /// </summary>
    public DisciplineNavItemViewModel(string key) => Key = key ?? string.Empty;

    public string Key { get; }

    public string Label => SmartBrowse.Models.ManufacturerDisciplines.LocalizedLabel(Key);

    [ObservableProperty]
    private int _count;

    /// <summary>
    /// Invariant culture keeps the count free of culture-specific digit grouping.
    /// </summary>
    public string CountText => Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    [ObservableProperty]
    private bool _isActive;

    public void RaiseLocalized() => OnPropertyChanged(nameof(Label));

    /// <summary>
    /// CountText is computed, so its change has to be raised whenever Count changes.
    /// </summary>
    partial void OnCountChanged(int value) => OnPropertyChanged(nameof(CountText));
}
