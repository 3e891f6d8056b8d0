using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SmartBrowse.Infrastructure.DI;
using SmartBrowse.Models;
using SmartBrowse.Models.Cloud;
using SmartBrowse.Services.Cloud;
using SmartBrowse.Services.Load;
using SmartBrowse.Services.DalrebexBrowse;
using SmartBrowse.UI.Logic.Cloud;
using FamilyDetail = SmartBrowse.Models.Cloud.FamilyDetail;

namespace SmartBrowse.UI.ViewModels.Shared.Cloud;

/// <summary>
/// View model for one category chip in the Manufacturer Dalrebex
/// filter bar. The synthetic <see cref="Key"/> of "" is the unfiltered
/// "All families" chip. Count text is pre-formatted so the chip
/// template avoids string concatenation at bind time.
/// </summary>
public sealed partial class CategoryNavItemViewModel : ObservableObject
{
    /// <summary>
    /// A null key becomes "", so null and empty both make the "All families" chip.
    /// </summary>
    public CategoryNavItemViewModel(string key) { Key = key ?? string.Empty; }

    public string Key { get; }
    public bool IsAll => Key.Length == 0;
    public string Label => IsAll ? CloudText.L("Mfg_AllFamilies") : ManufacturerCategories.LocalizedLabel(Key);
    public string IconKey => IsAll ? "Icon.ViewGrid" : ManufacturerCategories.IconKeyFor(Key);

    [ObservableProperty]
    private int _count;

    [ObservableProperty]
    private bool _isActive;

    /// <summary>
    /// CountText is computed, so it needs its own change notice whenever Count changes.
    /// </summary>
    partial void OnCountChanged(int value) => OnPropertyChanged(nameof(CountText));

    /// <summary>
    /// Invariant culture keeps counts free of locale digit grouping, so 1234 shows as "1234" in
    /// every language.
    /// </summary>
    public string CountText => Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Label is computed from the current language and has no backing field; call this after a
    /// language switch so bindings reread it.
    /// </summary>
    public void RaiseLocalized() => OnPropertyChanged(nameof(Label));
}
