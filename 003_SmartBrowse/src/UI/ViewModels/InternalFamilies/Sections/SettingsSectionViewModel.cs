using SmartBrowse.Infrastructure;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartBrowse.UI.ViewModels.InternalFamilies.Sections;

/// <summary>
/// Behaviour switches for Internal Families, backed by <see cref="InternalFamiliesPreferences"/>
/// (per-user, persisted) - the application-behaviour groups of the Settings screen.
/// </summary>
public class SettingsSectionViewModel : ObservableObject
{
    /// <summary>Auto-index the loaded families for search when the command opens.</summary>
    public bool IndexOnLoad
    {
        get => InternalFamiliesPreferences.IndexOnLoad;
        set
        {
            // Compares against the stored preference so an unchanged value neither writes the
            // preference nor raises a change.
            if (value == IndexOnLoad)
                return;

            InternalFamiliesPreferences.IndexOnLoad = value;
            OnPropertyChanged(nameof(IndexOnLoad));
        }
    }

    /// <summary>Ask before deleting an unused family from the project.</summary>
    public bool ConfirmBeforeDelete
    {
        get => InternalFamiliesPreferences.ConfirmBeforeDelete;
        set
        {
            if (value == ConfirmBeforeDelete)
                return;

            InternalFamiliesPreferences.ConfirmBeforeDelete = value;
            OnPropertyChanged(nameof(ConfirmBeforeDelete));
        }
    }

    /// <summary>Open the placement dialog right after the download finishes.</summary>
    public bool PlaceAfterDownload
    {
        // This switch is stored in PlacementPreferences, not InternalFamiliesPreferences, so it is
        // shared with the placement settings.
        get => PlacementPreferences.PlaceAfterDownload;
        set
        {
            if (value == PlacementPreferences.PlaceAfterDownload)
                return;

            PlacementPreferences.PlaceAfterDownload = value;
            OnPropertyChanged(nameof(PlaceAfterDownload));
        }
    }
}
