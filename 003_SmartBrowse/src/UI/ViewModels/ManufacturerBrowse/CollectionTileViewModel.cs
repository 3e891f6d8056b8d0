using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SmartBrowse.UI.ViewModels.Shared.Cloud;

namespace SmartBrowse.UI.ViewModels.ManufacturerBrowse;

/// <summary>
/// One tile in the left rail's installed-collections list: a saved filter
/// (or the virtual "All Families" tile) with its cover and computed count.
/// </summary>
public sealed partial class CollectionTileViewModel : ObservableObject
{
    public CollectionTileViewModel(string id, string name, int count, string coverUrl)
    {
        Id = id ?? string.Empty;
        _name = name ?? string.Empty;
        Count = count;
        CoverUrl = coverUrl ?? string.Empty;
    }

    // Stable identity independent of the localized name shown in the UI.
    // A plain fact, not display prose, so it raises no property change.
    public string Id { get; }
    /// <summary>
    /// An empty Id marks the virtual "All Families" tile. A null id passed to the ctor becomes
    /// empty, so it counts as All too.
    /// </summary>
    public bool IsAll => Id.Length == 0;
    readonly string _name;
    /// <summary>
    /// Only the All tile is localized. Saved-filter names are shown as given.
    /// </summary>
    public string Name => IsAll ? CloudText.L("Mfg_AllFamilies") : _name;

    public int Count { get; }
    /// <summary>
    /// Invariant culture keeps the digits the same whatever the UI language.
    /// </summary>
    public string CountText => Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Thumbnail URL; empty → no preview.</summary>
    public string CoverUrl { get; }

    [ObservableProperty] private ImageSource _cover;
    [ObservableProperty] private bool _isActive;

    public bool HasCover => Cover != null;
    /// <summary>
    /// HasCover is derived from Cover, so it is raised whenever Cover changes.
    /// </summary>
    partial void OnCoverChanged(ImageSource value) => OnPropertyChanged(nameof(HasCover));

    /// <summary>
    /// Re-reads the one localized display field after the language changes.
    /// </summary>
    public void RaiseLocalized() => OnPropertyChanged(nameof(Name));
}
