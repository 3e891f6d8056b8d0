using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Lordador.UI.Helpers;
using SmartBrowse.Models;

namespace SmartBrowse.UI.ViewModels.InternalFamilies;

/// <summary>Wrapper над LoadedFamilyRecord for the Browse section card list. Adds IsSelected for the Manage toolbar.</summary>
public partial class InternalFamilyCardViewModel : ObservableObject
{
    /// <summary>
    /// The card projects the record without copying it, so RaiseModelChanged is needed after the
    /// record is mutated.
    /// </summary>
    public InternalFamilyCardViewModel(LoadedFamilyRecord model)
    {
        Model = model;
    }

    public LoadedFamilyRecord Model { get; }

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>False when the toolbar search filters this card out (idea-068 — restores the search box the
    /// standalone Внутренние окно had alongside its selection bar). Selection is preserved across a hide.</summary>
    [ObservableProperty]
    private bool _isVisible = true;

    public string Name => Model.Name;
    public string Category => Model.Category;
    public int InstanceCount => Model.InstanceCount;
    public int TypeCount => Model.TypeCount;
    /// <summary>
    /// Shows the instance count as a multiplier, for example "× 3" for three placed instances.
    /// </summary>
    public string MetricText => $"× {Model.InstanceCount}";
    /// <summary>
    /// One type picks the singular resource and any other count, 0 included, the plural.
    /// </summary>
    public string TypesText => string.Format(
        LocalizationService.GetString(Model.TypeCount == 1 ? "Purge_TypeSingular" : "Purge_TypePlural"),
        Model.TypeCount);
    /// <summary>
    /// A family with zero placed instances counts as unused.
    /// </summary>
    public bool IsUnused => Model.InstanceCount == 0;
    public ImageSource? Preview => Model.Preview;
    public bool HasPreview => Preview is not null;

    /// <summary>Called after a "mutating" toolbar action (Purge/Merge/Reload/Transfer).</summary>
    public void RaiseModelChanged()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(InstanceCount));
        OnPropertyChanged(nameof(TypeCount));
        OnPropertyChanged(nameof(MetricText));
        OnPropertyChanged(nameof(TypesText));
        OnPropertyChanged(nameof(IsUnused));
    }
}
