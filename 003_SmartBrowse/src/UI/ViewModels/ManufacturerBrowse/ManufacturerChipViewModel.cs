using CommunityToolkit.Mvvm.ComponentModel;
using SmartBrowse.Models;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.ViewModels.ManufacturerBrowse;

/// <summary>
/// A category filter chip. The empty key is the synthetic "All" chip; every other chip maps to a
/// <see cref="ManufacturerCategories"/> key and shows its count.
/// </summary>
public sealed partial class ManufacturerChipViewModel : ObservableObject
{
    public ManufacturerChipViewModel(string key, int count)
    {
        // Null becomes the empty key, which makes it the "All" chip.
        Key = key ?? string.Empty;
        Count = count;
    }

    public string Key { get; }

    public int Count { get; }

    /// <summary>
    /// Computed on each read, so RaiseLocalized only has to raise Label for a language switch to
    /// show.
    /// </summary>
    public string Label => Key.Length == 0 ? CloudText.L("Mfg_View_All") : ManufacturerCategories.LocalizedLabel(Key);

    /// <summary>
    /// Invariant culture so counts never carry culture-specific digit grouping.
    /// </summary>
    public string CountText => Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    [ObservableProperty] private bool _isActive;

    /// <summary>Re-read the localized label after an in-place language switch.</summary>
    public void RaiseLocalized() => OnPropertyChanged(nameof(Label));
}
