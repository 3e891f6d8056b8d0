using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using SmartBrowse.Models;
using SmartBrowse.UI.Helpers;

namespace SmartBrowse.UI.ViewModels.AssetBrowser;

/// <summary>
/// Card view model for a .rfa file. Wraps the UI-free AssetRecord model and provides
/// WPF-friendly display properties (file size, date, folder, etc.).
/// </summary>
public partial class AssetCardViewModel : ObservableObject
{
    public AssetCardViewModel(AssetRecord model)
    {
        Model = model;
        _preview = model.Preview;
    }

    public AssetRecord Model { get; }

    [ObservableProperty] private ImageSource? _preview;
    [ObservableProperty] private bool _isSelected;
    [ObservableProperty] private bool _isVisible = true;

    // --- Display helpers ---

    public string Name => Model.Name;

    /// <summary>Last segment of RelativeFolder; empty for library root.</summary>
    public string FolderText
    {
        get
        {
            var rel = Model.RelativeFolder;
            if (string.IsNullOrEmpty(rel)) return string.Empty;

            // Both separator styles are split, so "Doors/Interior" and "Doors\Interior" each yield
            // "Interior"; a trailing separator yields an empty last segment.
            var normalized = rel.Split(new[] { '\\', '/' });
            return normalized.Length == 0 ? rel : normalized[^1];
        }
    }

    public string FolderTooltip => Model.RelativeFolder ?? string.Empty;

    /// <summary>
    /// Invariant culture keeps a dot decimal, e.g. 2.35 gives "2.4" (rounding), not "2,4".
    /// </summary>
    public string SizeText => Model.FileSizeMb.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                              + " " + SizeUnits.MB;

    /// <summary>
    /// DateTime.MinValue means no date was set, so the text is left empty.
    /// </summary>
    public string DateText => Model.LastModified > DateTime.MinValue
        ? Model.LastModified.ToString("dd/MM/yy", System.Globalization.CultureInfo.CurrentCulture)
        : string.Empty;

    public bool HasPreview => Preview != null;

    /// <summary>
    /// HasPreview is computed, so it needs its own change notice whenever Preview changes.
    /// </summary>
    partial void OnPreviewChanged(ImageSource? value) => OnPropertyChanged(nameof(HasPreview));
}
